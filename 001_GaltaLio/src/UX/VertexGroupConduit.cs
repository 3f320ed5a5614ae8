/*
 * Draws a vertex group of a mesh or SubD as a point cloud, with each point coloured from its
 * weight. Assign Mesh or SubD before Current, because setting Current rebuilds the cloud at once
 * from whichever geometry is present. PostDrawObjects only draws that cached cloud and does no
 * rebuilding per frame.
 */
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino;
using System.Drawing;
using Callavo;

namespace GaltaLio.UX
{
    internal class VertexGroupConduit : Callavo.CallavoDisplayConduit
    {
        VertexGroup m_vertexGroup;
        PointCloud m_ptCloud;
        /// <summary>
        /// This property is write-only, and each assignment rebuilds the cached cloud.
        /// </summary>
        public VertexGroup Current
        { 
            set
            {
                m_vertexGroup = value;
                SetCurrentVertexGroup(value);
            }
        }

        public Mesh Mesh
        {
            get;
            set;
        }

        public SubD SubD
        {
            get;
            set;
        }

        public VertexGroupConduit(RhinoDoc doc) : base(doc)        
        { }

        private void SetCurrentVertexGroup(VertexGroup group)
        {
            // convert the vertex group into a weight colored point cloud
            Eto.Drawing.Bitmap bmp = Resources.CurveMapBitmap;
            PointCloud cloud = new PointCloud();
            if (Mesh is Mesh mesh)
            {
                // Indices and Weights are parallel lists, so Weights[i] belongs to vertex
                // Indices[i]. If both Mesh and SubD are set, Mesh is used.
                for (int i = 0; i < m_vertexGroup.Indices.Count; i++)
                {
                    int vidx = m_vertexGroup.Indices[i];
                    Color c = ColorUtils.BlendColors(m_vertexGroup.Weights[i], true, true, Color.GreenYellow, Color.DarkRed);
                    cloud.Add(mesh.Vertices[vidx], c);
                }
            }
            else if (SubD is SubD subd)
            {
                for (int i = 0; i < m_vertexGroup.Indices.Count; i++)
                {
                    int vidx = m_vertexGroup.Indices[i];
                    Color c = ColorUtils.BlendColors(m_vertexGroup.Weights[i], true, true, Color.GreenYellow, Color.DarkRed);
                    // SubD vertices are looked up by id and ids with no vertex are skipped, so the
                    // cloud can hold fewer points than the group.
                    SubDVertex vertex = subd.Vertices.Find(vidx);
                    if (vertex is not null)
                    {
                        cloud.Add(vertex.ControlNetPoint, c);
                    }
                }
            }

            m_ptCloud = cloud;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (IsValidDoc(e) == false) return;

            base.PostDrawObjects(e);

            if (m_vertexGroup is null) return;

            if (m_ptCloud is not null)
            {
                e.Display.DrawPointCloud(m_ptCloud, 10);
            }
        }
    }
}
