/*
 * Holds display state for previewing a mesh divided into regions. SplitMeshDrawData keeps its own
 * copy of the mesh and colours its vertices by role, and SplitMeshConduit draws that copy shaded
 * after the document objects. Callers set the mesh, the regions from a ConstrainGroup, and the
 * handle vertices; every setter repaints all colours from scratch. ConstrainGroup holds index sets
 * for faces and vertices, and LocalUndo bundles a gumball frame, a point list and an axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Callavo;
using Rhino.Display;
using Rhino.Input.Custom;
using Rhino;
using Rhino.FileIO;
using System.IO.Compression;
using System.Collections;
using Rhino.UI.Gumball;
using Rhino.DocObjects;
using Rhino.Commands;

namespace GaltaLio
{
    public class SplitMeshDrawData
    {
        Mesh m_mesh;
        readonly System.Drawing.Color m_borderColor = System.Drawing.Color.Red;
        readonly System.Drawing.Color m_unconstrainColor = System.Drawing.Color.Cyan;
        readonly System.Drawing.Color m_constrainColor = System.Drawing.Color.Orange;
        readonly System.Drawing.Color m_handleColor = System.Drawing.Color.SpringGreen;
        readonly DisplayMaterial m_defaultMaterial = new DisplayMaterial();

        /// <summary>
        /// m_holeFaces is assigned before SetMesh because SetMesh reads it when building the face
        /// list.
        /// </summary>
        public SplitMeshDrawData(Mesh mesh, List<int> fillHoleFaces)
        {
            m_holeFaces = fillHoleFaces;
            SetMesh(mesh);
        }

        /// <summary>
        /// Built in SetMesh and passed to DrawMeshShaded as the faces to draw.
        /// </summary>
        int[] m_allFaces = new int[0];
        List<int> m_holeFaces = new List<int>();
        /// <summary>
        /// These sets hold topology vertex indices; ApplyVertexColor maps each one to its mesh
        /// vertices.
        /// </summary>
        HashSet<int> m_constrainVerts = new HashSet<int>();
        HashSet<int> m_borderVerts = new HashSet<int>();
        List<int> m_handleVerts = new List<int>();

        public void SetMesh(Mesh mesh)
        {
            // Colours are applied to this duplicate, not to the caller's mesh.
            m_mesh = mesh.DuplicateMesh();
            m_allFaces = new int[m_mesh.Faces.Count];
            for (int i = 0; i < m_mesh.Faces.Count; i++)
            {
                if (!m_holeFaces.Contains(i))
                    m_allFaces[i] = i;
            }
            ApplyVertexColor();
        }

        /// <summary>
        /// A null group is ignored and the previous regions stay.
        /// </summary>
        public void SetRegions(ConstrainGroup constrains)
        {
            if (constrains == null)
                return;

            // Copies the sets, so later edits to the group do not change what is drawn.
            m_constrainVerts = new HashSet<int>(constrains.ConstrainedVerts);
            m_borderVerts = new HashSet<int>(constrains.VerticesOnBorder);

            ApplyVertexColor();
        }

        public void SetHandles(IEnumerable<int> handles)
        {
            m_handleVerts = new List<int>(handles);

            ApplyVertexColor();
        }

        /// <summary>
        /// Every vertex starts cyan and is then painted border, constrained, then handle colour. A
        /// later loop overwrites an earlier one, so a vertex that is both border and handle ends up
        /// green.
        /// </summary>
        private void ApplyVertexColor()
        {
            m_mesh.VertexColors.CreateMonotoneMesh(m_unconstrainColor);

            foreach (var bIndex in m_borderVerts)
            {
                int[] meshVerts= m_mesh.TopologyVertices.MeshVertexIndices(bIndex);
                foreach (var meshV in meshVerts)
                    m_mesh.VertexColors[meshV] = m_borderColor;
            }

            foreach (var cIndex in m_constrainVerts)
            {
                int[] meshVerts = m_mesh.TopologyVertices.MeshVertexIndices(cIndex);
                foreach (var meshV in meshVerts)
                    m_mesh.VertexColors[meshV] = m_constrainColor;
            }

            foreach (var hIndex in m_handleVerts)
            {
                int[] meshVerts = m_mesh.TopologyVertices.MeshVertexIndices(hIndex);
                foreach (var meshV in meshVerts)
                    m_mesh.VertexColors[meshV] = m_handleColor;
            }
        }

        /// <summary>
        /// Enables shading, vertex colours, lighting and mesh wires on the pipeline attributes
        /// before drawing.
        /// </summary>
        public void Draw(DisplayPipeline display)
        {
            if (m_mesh != null)
            {
                display.DisplayPipelineAttributes.ShadingEnabled = true;
                display.DisplayPipelineAttributes.ShadeVertexColors = true;
                display.EnableLighting(true);
                display.DisplayPipelineAttributes.MeshSpecificAttributes.ShowMeshWires = true;
                display.DrawMeshShaded(m_mesh, m_defaultMaterial, m_allFaces);
            }
        }

    }
    /// <summary>
    /// Enabled on construction and disabled by Dispose, so a using block limits how long the split
    /// preview is shown.
    /// </summary>
    class SplitMeshConduit : CallavoDisplayConduit, IDisposable
    {
        SplitMeshDrawData m_drawData;

        public SplitMeshConduit(RhinoDoc doc, SplitMeshDrawData drawData) : base(doc)
        {
            m_drawData = drawData;
            Enabled = true;
        }

        public void Dispose()
        {
            Enabled = false;
        }
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!IsValidDoc(e))
                return;

            base.PostDrawObjects(e);

            if (m_drawData != null)
            {
                m_drawData.Draw(e.Display);
            }
        }
    }

    public class LocalUndo
    {
        internal GumballFrame Frame;
        internal List<Tuple<int, Point3d>> PointsInfo;
        internal Vector3d FixedAxis;
    }

    public class ConstrainGroup
    {
        /// <summary>
        /// Passes the unconstrained and constrained face sets, then the vertex sets, to
        /// MathUtils.Swap; BoundaryFacesIndices and VerticesOnBorder are left as they are.
        /// </summary>
        public void Invert()
        {
            MathUtils.Swap(ref UnconstrainedFaces, ref ConstrainedFaces);
            MathUtils.Swap(ref UnconstrainedVerts, ref ConstrainedVerts);
        }

        public HashSet<int> BoundaryFacesIndices = new HashSet<int>();
        public HashSet<int> UnconstrainedFaces = new HashSet<int>();
        public HashSet<int> ConstrainedFaces = new HashSet<int>();
        public HashSet<int> UnconstrainedVerts = new HashSet<int>();
        public HashSet<int> ConstrainedVerts = new HashSet<int>();
        public HashSet<int> VerticesOnBorder = new HashSet<int>();
    }


}
