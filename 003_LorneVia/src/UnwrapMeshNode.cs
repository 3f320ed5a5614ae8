/*
 * Grasshopper component that flattens a mesh into 2D. ExplodeMesh splits the input into pieces,
 * and each piece is parametrized on its own while progress text is shown as the component message.
 * The piece's flat vertex positions, scaled by 1/canvasSize, become its UVs. The flat pieces and
 * the UV-carrying 3D copies are appended into two combined output meshes. A piece whose
 * parametrization returns null is left out of both.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Linq;

namespace LorneVia
{
    public class UnwrapMeshNode : GH_Component
    {
        private int m_inMesh;
        private int m_inIterations;
        private int m_inCanvasSize;

        private int m_outMesh;
        private int m_outMeshApply;

        public UnwrapMeshNode()
          : base("Unwrap Mesh", "unw", "Perform a 2D parametrization of a 3D mesh (i.e. unwraps it)", CallavoCat.Callavo, CallavoCat.MeshTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddMeshParameter("Input mesh", "m", "Mesh to unwrap", GH_ParamAccess.item);
            m_inIterations = pManager.AddIntegerParameter("Iterations", "it", "Number of iterations of the unwrapping", GH_ParamAccess.item, 10);
            m_inCanvasSize = pManager.AddNumberParameter("Canvas size", "size", "", GH_ParamAccess.item, 500.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddMeshParameter("Output mesh", "uv", "2D mesh", GH_ParamAccess.item);
            m_outMeshApply = pManager.AddMeshParameter("Mesh applied", "am", "3D mesh with texture coords", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            int iter = 10;
            double canvasSize = 500.0;

            DA.GetData(m_inMesh, ref mesh);
            DA.GetData(m_inIterations, ref iter);
            DA.GetData(m_inCanvasSize, ref canvasSize);

            // For example, a canvas size of 500 gives a scale of 0.002, so a flat vertex at (250,
            // 125) becomes UV (0.5, 0.25). A canvas size of 0 makes the scale infinite.
            double uvScale = 1.0 / canvasSize;

            Mesh[] meshes = Callavo.MeshUtils.ExplodeMesh(mesh);

            Mesh uvMesh3d = new Mesh();
            Mesh applyMesh = new Mesh();

            for (int i = 0; i < meshes.Length; i++)
            {
                // The progress callback sets the component Message and expires the display, so the
                // text is redrawn while the piece is being processed.
                Mesh uvMesh = Callavo.UnwrapUtils.Generate2DParametrization(meshes[i], iter, new Callavo.TextProgressReporter((string msg) =>
                {
                    Message = msg;
                    this.OnDisplayExpired(true);
                }));
                if (uvMesh == null)
                    continue;
                Mesh applyMeshTmp = meshes[i].DuplicateMesh();
                applyMeshTmp.TextureCoordinates.Clear();

                uvMesh.TextureCoordinates.Clear();

                // The loop indexes uvMesh.Vertices by the piece's vertex index. It therefore
                // relies on the flat mesh keeping the piece's vertex order and having at least as
                // many vertices.
                for (int it = 0; it < applyMeshTmp.Vertices.Count; it++)
                {
                    Point3f vert = uvMesh.Vertices[it];
                    // Both meshes receive the same scaled coordinates, so a texture maps onto the
                    // flat mesh and the 3D copy identically.
                    applyMeshTmp.TextureCoordinates.Add(vert.X * uvScale, vert.Y * uvScale);
                    uvMesh.TextureCoordinates.Add(vert.X * uvScale, vert.Y * uvScale);
                }

                // Append keeps each piece as a separate island inside one output mesh.
                uvMesh3d.Append(uvMesh);
                applyMesh.Append(applyMeshTmp);
            }

            DA.SetData(m_outMesh, uvMesh3d);
            DA.SetData(m_outMeshApply, applyMesh);
        }

        protected override System.Drawing.Bitmap Icon => Icons.UnwrapIcon;

        public override Guid ComponentGuid => new Guid("6D3E9D20-5287-4AC1-92B8-149529BD95D9");
    }
}
