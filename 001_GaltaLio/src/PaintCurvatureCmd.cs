/*
 * Hidden command that colors meshes by Gaussian curvature. The user selects SubD, mesh or Brep
 * objects, and each one is converted to a mapping mesh through UvUtils. PaintMesh then sets one
 * vertex color per vertex, taken from a row of the curve-map bitmap, and the colored mesh is added
 * to the document as a new object.
 */
using System;
using Callavo;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GaltaLio
{
    [CommandStyle(Style.Hidden)]
    public class PaintCurvatureCmd : ExceptionSafeCommand
    {
        private Bitmap m_bmp;
        public PaintCurvatureCmd()
        {
            Instance = this;
            m_bmp = Resources.CurveMapBitmap;
        }

        public static PaintCurvatureCmd Instance { get; private set; }

        public override string EnglishName => "B_PaintCurvature";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] objs;
            using (var go = new Rhino.Input.Custom.GetObject
            {
                GeometryFilter = ObjectType.SubD | ObjectType.Mesh | ObjectType.Brep
            })
            {
                // With 0, 0 as the limits, the user may select any number of objects; anything
                // other than an object result cancels the command.
                var rc = go.GetMultiple(0, 0);
                if (rc != Rhino.Input.GetResult.Object)
                {
                    return Result.Cancel;
                }
                objs = go.Objects();
            }
            foreach (var obj in objs)
            {
                var mesh = UvUtils.GetMappingMesh(obj.Object(), true, false);
                PaintMesh(mesh);
                // Adds the colored mesh as a new object; the selected objects stay in the document
                // unchanged.
                doc.Objects.Add(mesh);
            }
            return Result.Success;
        }

        private void PaintMesh(Mesh mesh)
        {
            double[] cvs;
            var curv = MeshUtils.ComputeGaussianCurvature(mesh, out cvs);

            int ncolors = m_bmp.Width;

            // Clearing the colors first makes each Add below line up with the vertex of the same
            // index.
            mesh.VertexColors.Clear();

            using (var lb = new LockBitmap(m_bmp))
            {
                lb.LockBits();

                for (int i = 0; i < mesh.Vertices.Count; ++i)
                {
                    // cvs is indexed per vertex and scaled by the bitmap width. With a width of
                    // 256, a value of 0.5 picks column 128, 1.2 gives 307 and is clamped to 255,
                    // and a negative value is clamped to 0.
                    int i1 = (int)(cvs[i] * ncolors);
                    i1 = Math.Max(i1, 0);
                    i1 = Math.Min(i1, ncolors - 1);
                    // Every color is sampled from pixel row 1 of the bitmap.
                    var pixel = lb.GetPixel(i1, 1);
                    mesh.VertexColors.Add(pixel.Rb, pixel.Gb, pixel.Bb);
                }
            }
        }
    }
}
