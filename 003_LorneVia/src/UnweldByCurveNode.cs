/*
 * Grasshopper component that passes a mesh, a curve and a search tolerance to
 * Callavo.MeshUtils.UnweldByCurve and outputs the mesh it returns as one item.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;

namespace LorneVia
{
    public class UnweldByCurveNode : GH_Component
    {
        private int m_inMesh;
        private int m_inCurve;
        private int m_inSearchTol;

        private int m_outMesh;

        public UnweldByCurveNode() : base("Unweld by curve", "UnlwedCrv", "Unweld a mesh using a curve", CallavoCat.Callavo, CallavoCat.MeshTools)
        {
        }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so changing
        /// the string stops existing files from finding this node.
        /// </summary>
        public override Guid ComponentGuid => System.Guid.Parse("6f495ae9-f7c9-4f85-9f68-14522f3587ee");

        protected override System.Drawing.Bitmap Icon => Icons.UnweldIcon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddMeshParameter("mesh", "m", "The mesh to unweld", GH_ParamAccess.item);
            m_inCurve = pManager.AddCurveParameter("curve", "crv", "Curve to use for unwelding", GH_ParamAccess.item);
            m_inSearchTol = pManager.AddNumberParameter("search tolerance", "tol", "Search tolerance around the curve to unweld", GH_ParamAccess.item, 2.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh=pManager.AddMeshParameter("unwelded", "unm", "Unwelded mesh", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            Curve curve = null;
            // The 2.0 fallback matches the registered default, so an unwired tolerance gives the
            // same value either way.
            double searchTol = 2.0;

            DA.GetData(m_inMesh, ref mesh);
            DA.GetData(m_inCurve, ref curve);
            DA.GetData(m_inSearchTol, ref searchTol);

            // The tolerance is passed as a double, unlike the float conversions in the other
            // nodes.
            Mesh unweldedMesh = Callavo.MeshUtils.UnweldByCurve(mesh, curve, searchTol);

            DA.SetData(m_outMesh, unweldedMesh);
        }
    }
}
