/*
 * Force-closes one mesh within a tolerance using MeshVoodoo.StrongWeld. SolveInstance reads the
 * mesh and the tolerance, defaulting to 0.1. It compacts the input, welds it, compacts the welded
 * mesh and writes it to the single output.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
    public class SealMeshNode : GH_Component
    {
        private int m_inMesh;
        private int m_inTolerance;
        private int m_outMesh;

        public SealMeshNode() : base("Seal mesh", "SealM", "Force close a mesh with a given tolerance", CallavoCat.Callavo, CallavoCat.MagicTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddGeometryParameter("Mesh", "m", "Mesh to remesh", GH_ParamAccess.item);
            // The default of 0.1 is also the local default in SolveInstance, so a failed read
            // keeps the same tolerance.
            m_inTolerance = pManager.AddNumberParameter("Tolerance", "tol", "Tolerance for the closing", GH_ParamAccess.item, 1e-01);
        }
            


        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddGeometryParameter("Output mesh", "outm", "Output mesh", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            double tol = 1e-01;
            DA.GetData(m_inMesh, ref mesh);
            DA.GetData(m_inTolerance, ref tol);

            // The input is compacted before StrongWeld, and the result is compacted again before
            // it is output.
            MeshVoodoo.Compact(mesh);
            Mesh result = MeshVoodoo.StrongWeld(mesh, tol);
            MeshVoodoo.Compact(result);

            DA.SetData(m_outMesh, result);
        }


        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.WeldVerticesIcon; }
        }
        public override Guid ComponentGuid => new Guid("562f39cd-2872-4cca-9af5-fb5775cbda0a");

    }
}
