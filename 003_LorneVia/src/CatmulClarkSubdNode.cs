/*
 * Applies Catmull-Clark subdivision to a mesh a given number of times, with each pass taking the
 * previous pass's result. The edge smoothing and skip-edge flags are passed unchanged to every
 * pass. Normals are rebuilt once on the final mesh before it is output.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using Callavo;

namespace LorneVia
{
    public class CatmulClarkSubdNode : GH_Component
    {
        int m_inOriginalMesh;
        int m_inIterations;
        int m_inEdgeSmoothing;
        int m_inSkipEdge;
        int m_outMesh;

        public CatmulClarkSubdNode() : base("Catmul-Clark subd", "CCSubd", "Performs a catmul-clark subdivision", CallavoCat.Callavo,CallavoCat.MeshTools) { }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inOriginalMesh = pManager.AddMeshParameter("Original mesh",
                                                                "m",
                                                                "Mesh to subdivide",
                                                                GH_ParamAccess.item);
            m_inIterations = pManager.AddIntegerParameter("Iterations",
                                                   "it",
                                                   "Number of iterations",
                                                   GH_ParamAccess.item,
                                                   2);
            m_inEdgeSmoothing = pManager.AddBooleanParameter("EdgeSmoothing",
                                                              "es",
                                                              "Edge smoothing",
                                                              GH_ParamAccess.item,
                                                              true);
            m_inSkipEdge = pManager.AddBooleanParameter("SkipEdge",
                                                        "ske",
                                                        "Skip edge smoothing",
                                                        GH_ParamAccess.item,
                                                        true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddMeshParameter("out",
                                                  "o",
                                                  "Subdivided mesh",
                                                  GH_ParamAccess.item);
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh originalMesh = null;
            int iterations = 2;
            // These locals only matter when GetData finds no data. The registered defaults are 2
            // iterations, with edge smoothing true and skip edge true.
            bool edgeSmoothing = false, skipEdge = true;

            DA.GetData(m_inIterations, ref iterations);
            DA.GetData(m_inOriginalMesh, ref originalMesh);
            DA.GetData(m_inEdgeSmoothing, ref edgeSmoothing);
            DA.GetData(m_inSkipEdge, ref skipEdge);

            // Starts from the input mesh itself. With zero or negative iterations the loop does
            // not run, and the input mesh is what gets its normals rebuilt and output.
            Mesh subdivMesh= originalMesh;
            // The mesh grows with every pass. For example, 2 iterations means two chained calls to
            // MeshUtils.CatmulClarkSubdiv.
            for(int it = 0; it < iterations; it++)
            {
                subdivMesh = MeshUtils.CatmulClarkSubdiv(subdivMesh, edgeSmoothing, skipEdge);
            }
            // Rebuilt once, after all passes, rather than inside the loop.
            subdivMesh.RebuildNormals();

            DA.SetData(m_outMesh, subdivMesh);
        }
        protected override System.Drawing.Bitmap Icon => Icons.CcSubdIcon;
        public override Guid ComponentGuid => new Guid("215BADE4-F5FC-465D-9881-0D6FE7C37D9B");
    }
}
