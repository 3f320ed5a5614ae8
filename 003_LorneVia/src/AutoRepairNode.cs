/*
 * Repairs one mesh with MeshVoodoo.AutoRepair. SolveInstance reads the mesh and four settings: a
 * repair tolerance, a minimum edge length for collapsing, an erosion iteration count and an
 * integer remove mode. The input is compacted first. The repaired mesh is compacted again before
 * it is written to the single output.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
    public class AutoRepairNode : GH_Component
    {
        private int m_inMesh;
        /// <summary>
        /// These indices are set in RegisterInputParams in the order the pManager Add calls run,
        /// not the order they are declared here.
        /// </summary>
        private int m_inRepairTol, m_inErosionIterations, m_inMinEdgeTolerance, m_inRemoveMode;
        private int m_outMesh;

        public AutoRepairNode() : base("Auto-repair mesh", "AutoRepair", "Automatically repair a mesh from the input data", CallavoCat.Callavo, CallavoCat.MagicTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddGeometryParameter("Mesh", "m", "Mesh to repair", GH_ParamAccess.item);
            m_inRepairTol = pManager.AddNumberParameter("Repair tolerance", "t", "Tolerance used for the repair", GH_ParamAccess.item, 1e-06);
            m_inMinEdgeTolerance = pManager.AddNumberParameter("Min edge", "minE", "Minimum edge tolerance for collapsing", GH_ParamAccess.item, 1e-04);
            m_inErosionIterations = pManager.AddIntegerParameter("Erosion iterations", "eIt", "Erosion iterations for the repair", GH_ParamAccess.item, 5);
            // Remove mode is an integer code: 0 none, 1 internal triangles, 2 occluded. The value
            // is passed on unchecked, so numbers outside 0 to 2 reach AutoRepair as they are.
            m_inRemoveMode = pManager.AddIntegerParameter("Remove mode", "rem", "0 - none, 1 - interal triangles, 2 - occluded", 
                GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddGeometryParameter("Repaired mesh", "rm", "Repaired mesh",GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            DA.GetData(m_inMesh, ref mesh);

            // These locals repeat the registered defaults (5 iterations, mode 0, 1e-06 tolerance,
            // 1e-04 minimum edge).
            int erosionIterations = 5;
            int removeMode = 0;
            double tol = 1e-06, minEdgeLength = 1e-04;

            DA.GetData(m_inRemoveMode, ref removeMode);
            DA.GetData(m_inErosionIterations, ref erosionIterations);
            DA.GetData(m_inRepairTol, ref tol);
            DA.GetData(m_inMinEdgeTolerance, ref minEdgeLength);


            MeshVoodoo.Compact(mesh);
            // The arguments go in the order tolerance, min edge length, erosion iterations, remove
            // mode, which differs from the order the inputs are read. Keep that order when
            // editing.
            Mesh repaired = MeshVoodoo.AutoRepair(mesh, tol, minEdgeLength, erosionIterations, removeMode);
            MeshVoodoo.Compact(repaired);

            // The output is registered as a list but receives one mesh through SetData.
            DA.SetData(m_outMesh, repaired);
        }


        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.MeshRepairIcon; }
        }
        public override Guid ComponentGuid => new Guid("ab620d74-90a1-41f6-8e00-bcf70cc15cd3");

    }
}
