/*
 * Draws a private copy of a mesh in per-vertex false colors after the scene objects are drawn. The
 * constructor paints every vertex in the inverse of the highlight color. SetData then paints the
 * chosen faces' vertices in the highlight color and enables drawing, and Dispose disables it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace GaltaLio
{
    public class MeshPreviewConduit : DisplayConduit, IDisposable
    {
        public Mesh PreviewMesh;
        public Color FaceColor;

        public MeshPreviewConduit(Mesh mesh, HashSet<int> highlightFaceIndices, Color faceColor)
        {
            PreviewMesh = mesh.DuplicateMesh();
            // Inverts each channel; for example, highlight (255, 0, 0) gives base (0, 255, 255).
            Color finalColor = Color.FromArgb(255, 255 - faceColor.R, 255 - faceColor.G, 255 - faceColor.B);
            PreviewMesh.VertexColors.CreateMonotoneMesh(finalColor);

            SetData(highlightFaceIndices, faceColor);
        }

        public void Dispose()
        {
            Enabled = false;
        }

        public void SetData(HashSet<int> highlightFaceIndices, Color? faceColor=null)
        {
            if(faceColor !=null)
            {
                FaceColor = faceColor.Value;
            }

            foreach (int faceIndex in highlightFaceIndices)
            {
                // Goes from each face to its topology vertices and then to every mesh vertex at
                // that spot, so split vertices along seams are colored too.
                foreach (int f in PreviewMesh.TopologyVertices.IndicesFromFace(faceIndex))
                {
                    foreach (int i in PreviewMesh.TopologyVertices.MeshVertexIndices(f))
                    {
                        PreviewMesh.VertexColors[i] = FaceColor;
                    }
                }
            }

            Enabled = true;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);
            e.Display.DrawMeshFalseColors(PreviewMesh);
        }
    }
}
