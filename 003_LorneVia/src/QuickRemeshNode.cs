/*
 * Remeshes one mesh with MeshVoodoo.FastRemesh for a given number of iterations. SolveInstance
 * reads the mesh and the iteration count, defaulting to 2. It compacts the input, remeshes it,
 * compacts the new mesh and writes it to the single output.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
    public class QuickRemeshNode : GH_Component
    {
        private int m_inMesh;
        private int m_inIterations;
        private int m_outMesh;

        public QuickRemeshNode() : base("Simple remesh", "SimpleRm", "Remesh tool", CallavoCat.Callavo, CallavoCat.MagicTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddGeometryParameter("Mesh", "m", "Mesh to remesh", GH_ParamAccess.item);
            // The default of 2 iterations is repeated in the local variable, so both paths start
            // from the same count.
            m_inIterations = pManager.AddIntegerParameter("Iterations", "it", "Algorithm iterations", GH_ParamAccess.item, 2);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddGeometryParameter("Output mesh", "outm", "Output mesh", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            int iterations = 2;
            DA.GetData(m_inMesh, ref mesh);
            DA.GetData(m_inIterations, ref iterations);

            // Compact is applied to the input before FastRemesh and to the mesh FastRemesh returns
            // before it is output.
            MeshVoodoo.Compact(mesh);
            Mesh remesh = MeshVoodoo.FastRemesh(mesh, iterations);
            MeshVoodoo.Compact(remesh);

            DA.SetData(m_outMesh, remesh);
        }


        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.RemeshIcon; }
        }
        public override Guid ComponentGuid => new Guid("cca6790e-0b68-451e-8221-e2d6da2d0d29");

    }
}
