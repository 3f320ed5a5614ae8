/*
 * Grasshopper component that hands one mesh, a thickness amount and a cap flag to
 * Callavo.MeshUtils.Thicken and outputs the single mesh it returns.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;

namespace LorneVia
{
    public class ThickenMeshNode : GH_Component
    {
        private int m_inMesh;
        private int m_inAmount;
        private int m_inCapped;

        private int m_outGeometries;

        public ThickenMeshNode()
          : base("ThickenMesh", "TM", "Thicken a planar mesh to have solid volume", CallavoCat.Callavo, CallavoCat.MeshTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddMeshParameter("Mesh", "m", "Mesh to thicken", GH_ParamAccess.item);
            m_inAmount = pManager.AddNumberParameter("Amount", "a", "Amount to thicken", GH_ParamAccess.item, 1.0);
            m_inCapped = pManager.AddBooleanParameter("Cap", "c", "If true then close the mesh", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outGeometries = pManager.AddMeshParameter("outputGeos", "outgeo", "Output thicker meshes", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh inMesh = null;
            // These fallbacks match the registered defaults of 1.0 and false, so an unwired input
            // behaves the same either way.
            double amount = 1.0;
            var capped = false;

            DA.GetData(m_inMesh, ref inMesh);
            DA.GetData(m_inAmount, ref amount);
            DA.GetData(m_inCapped, ref capped);

            // The double amount goes through Convert.ToSingle, so a value such as 0.1 arrives as
            // the nearest float.
            Mesh outMesh = Callavo.MeshUtils.Thicken(inMesh, System.Convert.ToSingle(amount), capped);
            // Whatever Thicken returns is set as the one output item.
            DA.SetData(m_outGeometries, outMesh);
        }

        protected override System.Drawing.Bitmap Icon => Icons.ThickenIcon;

        public override Guid ComponentGuid => new Guid("57ab5066-246c-4d42-b432-9997f9beb2da");
    }
}
