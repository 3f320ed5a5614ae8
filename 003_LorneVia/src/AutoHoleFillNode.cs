/*
 * Fills holes in one mesh. SolveInstance reads the mesh and a target edge length, runs
 * MeshVoodoo.Compact on the input, and passes it to MeshVoodoo.FillHoles with that length. It then
 * compacts the returned mesh and writes it to the output.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
    public class AutoHoleFillNode : GH_Component
    {
        private int m_inMesh;
        private int m_inTargetEdgeLength;
        private int m_outMesh;

        public AutoHoleFillNode() : base("Auto hole fill", "Holefill", "Automatically fill holes", CallavoCat.Callavo, CallavoCat.MagicTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddGeometryParameter("Mesh", "m", "Mesh to remesh", GH_ParamAccess.item);
            // The registered default of 0.5 equals the local default in SolveInstance, so both
            // paths give the same length.
            m_inTargetEdgeLength = pManager.AddNumberParameter("Target edge length", "edgelength", "Target edge length", GH_ParamAccess.item, 0.5);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Although registered with list access, the output is filled with a single mesh
            // through SetData.
            m_outMesh = pManager.AddGeometryParameter("Output mesh", "outm", "Output mesh", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            double targetEdgeLength = 0.5;
            DA.GetData(m_inMesh, ref mesh);
            DA.GetData(m_inTargetEdgeLength, ref targetEdgeLength);

            // Compact runs on the input before FillHoles and again on the mesh FillHoles returns.
            MeshVoodoo.Compact(mesh);
            Mesh result = MeshVoodoo.FillHoles(mesh, targetEdgeLength);
            MeshVoodoo.Compact(result);

            DA.SetData(m_outMesh, result);
        }


        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.FillHolesIcon; }
        }
        public override Guid ComponentGuid => new Guid("3a9969df-679b-4175-9e09-a45e7379d4b5");

    }
}
