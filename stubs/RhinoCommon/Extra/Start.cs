// Stand-in for RhinoCommon (Rhino can't be had here): the panel registry joined to the document, written from what the project calls.
using System;
namespace Rhino.UI
{
    public static partial class Panels
    {
        /// <summary>Per-document panels belong to the active document, know its serial number and close with it.</summary>
        static Panels()
        {
            ActiveDocument = () => RhinoDoc.ActiveDoc;
            SerialNumberOf = document => (document as RhinoDoc)?.RuntimeSerialNumber ?? 0;
            RhinoDoc.CloseDocument += (s, e) => CloseDocument(e.Document);
        }
    }
}

namespace Rhino.UI
{
    /// <summary>Eto's 2D affine matrix, with real math: x' = Xx x + Xy y + X0, y' = Yx x + Yy y + Y0; angles in degrees; Translate, Scale, Rotate and Skew prepend, as Eto's do.</summary>
    sealed class HeadlessMatrixHandler : Eto.Drawing.Matrix.IHandler
    {
        float[] m = { 1, 0, 0, 1, 0, 0 };

        public void Create() => m = new float[] { 1, 0, 0, 1, 0, 0 };
        public void Create(float xx, float yx, float xy, float yy, float x0, float y0) => m = new[] { xx, yx, xy, yy, x0, y0 };
        public float[] Elements => (float[])m.Clone();
        public float Xx { get => m[0]; set => m[0] = value; }
        public float Yx { get => m[1]; set => m[1] = value; }
        public float Xy { get => m[2]; set => m[2] = value; }
        public float Yy { get => m[3]; set => m[3] = value; }
        public float X0 { get => m[4]; set => m[4] = value; }
        public float Y0 { get => m[5]; set => m[5] = value; }
        public object ControlObject => this;

        /// <summary>a then b: the matrix that applies a first, then b.</summary>
        static float[] Then(float[] a, float[] b) => new[]
        {
            b[0] * a[0] + b[2] * a[1], b[1] * a[0] + b[3] * a[1], b[0] * a[2] + b[2] * a[3], b[1] * a[2] + b[3] * a[3],
            b[0] * a[4] + b[2] * a[5] + b[4], b[1] * a[4] + b[3] * a[5] + b[5],
        };
        void Pre(params float[] n) => m = Then(n, m);
        static float[] Rotation(float degrees)
        {
            double r = degrees * Math.PI / 180;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new[] { c, s, -s, c, 0, 0 };
        }
        static float[] At(float[] n, float cx, float cy) => Then(Then(new float[] { 1, 0, 0, 1, -cx, -cy }, n), new float[] { 1, 0, 0, 1, cx, cy });

        public void Translate(float offsetX, float offsetY) => Pre(1, 0, 0, 1, offsetX, offsetY);
        public void Scale(float scaleX, float scaleY) => Pre(scaleX, 0, 0, scaleY, 0, 0);
        public void ScaleAt(float scaleX, float scaleY, float centerX, float centerY) => Pre(At(new[] { scaleX, 0, 0, scaleY, 0, 0 }, centerX, centerY));
        public void Rotate(float angle) => Pre(Rotation(angle));
        public void RotateAt(float angle, float centerX, float centerY) => Pre(At(Rotation(angle), centerX, centerY));
        public void Skew(float skewX, float skewY) => Pre(1, (float)Math.Tan(skewY * Math.PI / 180), (float)Math.Tan(skewX * Math.PI / 180), 1, 0, 0);
        public void Append(Eto.Drawing.IMatrix matrix) => m = Then(m, matrix.Elements);
        public void Prepend(Eto.Drawing.IMatrix matrix) => m = Then(matrix.Elements, m);
        public void Invert()
        {
            float det = m[0] * m[3] - m[1] * m[2];
            if (det == 0) return;
            m = new[] { m[3] / det, -m[1] / det, -m[2] / det, m[0] / det, (m[2] * m[5] - m[3] * m[4]) / det, (m[1] * m[4] - m[0] * m[5]) / det };
        }
        public Eto.Drawing.PointF TransformPoint(Eto.Drawing.Point point) => TransformPoint((Eto.Drawing.PointF)point);
        public Eto.Drawing.PointF TransformPoint(Eto.Drawing.PointF p) => new Eto.Drawing.PointF(m[0] * p.X + m[2] * p.Y + m[4], m[1] * p.X + m[3] * p.Y + m[5]);
        public Eto.Drawing.IMatrix Clone() => new HeadlessMatrixHandler { m = Elements };
        public void Dispose() { }
    }
}
