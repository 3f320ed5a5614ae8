/*
 * Hidden command that colours meshes by Gaussian curvature. The user picks meshes, breps or SubDs,
 * and UvUtils turns each one into a mapping mesh. Each vertex of that mesh is coloured by sampling
 * a colour-ramp bitmap that the constructor loads once. The coloured mesh is then added to the
 * document as a new object.
 */
using Callavo;
using System;
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
    [CommandStyle(Style.Hidden)]
    public class PaintCurvatureCmd : ExceptionSafeCommand
    {
        private Eto.Drawing.Bitmap m_bmp;

        static public PaintCurvatureCmd Instance { get; private set; }

        public PaintCurvatureCmd()
        {
            Instance = this;
            m_bmp = Resources.CurveMapBitmap;
        }

        public override string EnglishName
        {
            get { return "B_PaintCurvature"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] Refs;
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.SubD;
                // GetMultiple(0, 0) lets the user select any number of objects; any other result,
                // such as pressing Escape, cancels the command.
                GetResult res = go.GetMultiple(0, 0);
                if (res != GetResult.Object)
                    return Result.Cancel;

                Refs = go.Objects();
            }

            for (int i = 0; i < Refs.Length; ++i)
            {
                Mesh mappingMesh = UvUtils.GetMappingMesh(Refs[i].Object(), true, false);
                PaintMesh(mappingMesh);
                doc.Objects.Add(mappingMesh);
            }

            return Result.Success;
        }

        private void PaintMesh(Mesh mesh)
        {
            double[] curvature;
            double[] rawCurvature = MeshUtils.ComputeGaussianCurvature(mesh, out curvature);
            int bmpResolution = m_bmp.Width;
            mesh.VertexColors.Clear();
            using (LockBitmap lockBitmap = new LockBitmap(m_bmp))
            {
                lockBitmap.LockBits();
                for (int i = 0; i < mesh.Vertices.Count; ++i)
                {
                    // The curvature value is scaled by the bitmap width and clamped to a valid
                    // column. For example, 0.5 on a 256-pixel-wide ramp reads column 128, and
                    // negative values read column 0.
                    int coordinate = (int)(curvature[i] * bmpResolution);
                    if (coordinate < 0) coordinate = 0;
                    if (coordinate >= bmpResolution) coordinate = bmpResolution - 1;
                    Eto.Drawing.Color color = lockBitmap.GetPixel(coordinate, 1);
                    mesh.VertexColors.Add(color.Rb, color.Gb, color.Bb);
                }
            }
        }
    }
}
