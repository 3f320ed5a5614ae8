// Stand-in for Rhino's own Eto platform (Rhino can't be had here): drawing on bitmaps through System.Drawing, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto;
using Eto.Drawing;
using SD = System.Drawing;
using SDD = System.Drawing.Drawing2D;

namespace Rhino.UI
{
    /// <summary>
    /// Graphics on an Eto bitmap: System.Drawing draws on a copy of the bitmap's pixels (libgdiplus does not draw into
    /// outside memory), which Flush and Dispose copy back.
    /// </summary>
    sealed class HeadlessGraphicsHandler : Graphics.IHandler, IDisposable
    {
        HeadlessBitmapHandler m_target;
        SD.Bitmap m_canvas;
        SD.Graphics m_g;
        readonly Stack<SDD.Matrix> m_saved = new Stack<SDD.Matrix>();
        ImageInterpolation m_interpolation;

        public string ID { get; set; }
        public Widget Widget { get; set; }
        public IntPtr NativeHandle => IntPtr.Zero;
        public void Initialize() { }
        public void HandleEvent(string id, bool defaultEvent) { }
        public void UnhandleEvent(string id) { }

        internal static SD.Color Sd(Color c) => SD.Color.FromArgb(c.ToArgb());
        internal static Color ToEto(SD.Color c) => Color.FromArgb(c.ToArgb());
        static SD.PointF[] Sd(IEnumerable<PointF> points) => points.Select(p => new SD.PointF(p.X, p.Y)).ToArray();
        static SD.RectangleF Sd(RectangleF r) => new SD.RectangleF(r.X, r.Y, r.Width, r.Height);
        static SD.Pen Sd(Pen pen) => (SD.Pen)pen.ControlObject;
        static SD.Brush Sd(Brush brush) => (SD.Brush)brush.ControlObject;
        static SDD.GraphicsPath Sd(IGraphicsPath path) => (SDD.GraphicsPath)((IControlObjectSource)path).ControlObject;
        /// <summary>
        /// Only the font's size carries over, so every font draws and measures as generic
        /// sans-serif at regular style. Eto's platforms use the font's own family and style, so
        /// text widths measured here can differ from theirs.
        /// </summary>
        static SD.Font Sd(Font font) => new SD.Font(SD.FontFamily.GenericSansSerif, font.Size);
        internal static SDD.Matrix Sd(IMatrix m) => new SDD.Matrix(m.Xx, m.Yx, m.Xy, m.Yy, m.X0, m.Y0);

        public void CreateFromImage(Bitmap image)
        {
            m_target = (HeadlessBitmapHandler)image.Handler;
            using (var pixels = m_target.Wrap()) m_canvas = pixels.Clone(new SD.Rectangle(0, 0, pixels.Width, pixels.Height), pixels.PixelFormat);
            m_g = SD.Graphics.FromImage(m_canvas);
            AntiAlias = true;
        }

        public void Flush()
        {
            m_g.Flush();
            m_target.Load(m_canvas);
        }

        public void Dispose()
        {
            if (m_g == null) return;
            Flush();
            m_g.Dispose();
            m_canvas.Dispose();
            m_g = null;
        }

        /// <summary>
        /// This is fixed at 1, so points and pixels are always the same size; on Eto's platforms
        /// the value follows the screen's scaling.
        /// </summary>
        public float PointsPerPixel => 1f;
        public bool IsRetained => false;
        public PixelOffsetMode PixelOffsetMode
        {
            get => m_g.PixelOffsetMode == SDD.PixelOffsetMode.Half ? PixelOffsetMode.Half : PixelOffsetMode.None;
            set => m_g.PixelOffsetMode = value == PixelOffsetMode.Half ? SDD.PixelOffsetMode.Half : SDD.PixelOffsetMode.None;
        }
        public bool AntiAlias
        {
            get => m_g.SmoothingMode == SDD.SmoothingMode.AntiAlias;
            set => m_g.SmoothingMode = value ? SDD.SmoothingMode.AntiAlias : SDD.SmoothingMode.None;
        }
        public ImageInterpolation ImageInterpolation
        {
            get => m_interpolation;
            set
            {
                m_interpolation = value;
                m_g.InterpolationMode = value == ImageInterpolation.None ? SDD.InterpolationMode.NearestNeighbor
                    : value == ImageInterpolation.High ? SDD.InterpolationMode.HighQualityBicubic : SDD.InterpolationMode.Bilinear;
            }
        }

        public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) => m_g.DrawLine(Sd(pen), startx, starty, endx, endy);
        public void DrawLines(Pen pen, IEnumerable<PointF> points) => m_g.DrawLines(Sd(pen), Sd(points));
        public void DrawPolygon(Pen pen, IEnumerable<PointF> points) => m_g.DrawPolygon(Sd(pen), Sd(points));
        public void DrawRectangle(Pen pen, float x, float y, float width, float height) => m_g.DrawRectangle(Sd(pen), x, y, width, height);
        public void FillRectangle(Brush brush, float x, float y, float width, float height) => m_g.FillRectangle(Sd(brush), x, y, width, height);
        public void FillEllipse(Brush brush, float x, float y, float width, float height) => m_g.FillEllipse(Sd(brush), x, y, width, height);
        public void DrawEllipse(Pen pen, float x, float y, float width, float height) => m_g.DrawEllipse(Sd(pen), x, y, width, height);
        public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) => m_g.DrawArc(Sd(pen), x, y, width, height, startAngle, sweepAngle);
        public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) => m_g.FillPie(Sd(brush), x, y, width, height, startAngle, sweepAngle);
        public void FillPath(Brush brush, IGraphicsPath path) => m_g.FillPath(Sd(brush), Sd(path));
        public void DrawPath(Pen pen, IGraphicsPath path) => m_g.DrawPath(Sd(pen), Sd(path));
        public void Clear(SolidBrush brush) => m_g.Clear(brush == null ? SD.Color.Transparent : Sd(brush.Color));

        public void DrawImage(Image image, float x, float y) => DrawImage(image, x, y, image.Width, image.Height);
        public void DrawImage(Image image, float x, float y, float width, float height) => DrawImage(image, new RectangleF(0, 0, image.Width, image.Height), new RectangleF(x, y, width, height));
        public void DrawImage(Image image, RectangleF source, RectangleF destination)
        {
            using (var pixels = ((HeadlessBitmapHandler)image.Handler).Wrap()) m_g.DrawImage(pixels, Sd(destination), Sd(source), SD.GraphicsUnit.Pixel);
        }

        public void DrawText(Font font, Brush brush, float x, float y, string text)
        {
            using (var f = Sd(font)) m_g.DrawString(text, f, Sd(brush), x, y);
        }
        public void DrawText(FormattedText formattedText, PointF location) => DrawText(formattedText.Font, formattedText.ForegroundBrush, location.X, location.Y, formattedText.Text);
        public SizeF MeasureString(Font font, string text)
        {
            using (var f = Sd(font)) { var size = m_g.MeasureString(text, f); return new SizeF(size.Width, size.Height); }
        }

        public void TranslateTransform(float offsetX, float offsetY) => m_g.TranslateTransform(offsetX, offsetY);
        public void RotateTransform(float angle) => m_g.RotateTransform(angle);
        public void ScaleTransform(float scaleX, float scaleY) => m_g.ScaleTransform(scaleX, scaleY);
        public void MultiplyTransform(IMatrix matrix) => m_g.MultiplyTransform(Sd(matrix));
        public void SaveTransform() => m_saved.Push(m_g.Transform);
        public void RestoreTransform() => m_g.Transform = m_saved.Pop();
        public IMatrix CurrentTransform => Matrix.Create(m_g.Transform.Elements);

        public RectangleF ClipBounds { get { var r = m_g.ClipBounds; return new RectangleF(r.X, r.Y, r.Width, r.Height); } }
        public void SetClip(RectangleF rectangle) => m_g.SetClip(Sd(rectangle));
        public void SetClip(IGraphicsPath path) => m_g.SetClip(Sd(path));
        public void ResetClip() => m_g.ResetClip();
    }

    /// <summary>A solid brush is a System.Drawing solid brush.</summary>
    sealed class HeadlessSolidBrushHandler : SolidBrush.IHandler
    {
        public object Create(Color color) => new SD.SolidBrush(HeadlessGraphicsHandler.Sd(color));
        public Color GetColor(SolidBrush widget) => HeadlessGraphicsHandler.ToEto(((SD.SolidBrush)widget.ControlObject).Color);
        public void SetColor(SolidBrush widget, Color color) => ((SD.SolidBrush)widget.ControlObject).Color = HeadlessGraphicsHandler.Sd(color);
    }

    /// <summary>A pen is a System.Drawing pen of its brush's colour; lines are drawn solid.</summary>
    sealed class HeadlessPenHandler : Pen.IHandler
    {
        static SD.Pen P(Pen pen) => (SD.Pen)pen.ControlObject;
        public object Create(Brush brush, float thickness) => new SD.Pen((SD.Brush)brush.ControlObject, thickness);
        public Brush GetBrush(Pen widget) => new SolidBrush(HeadlessGraphicsHandler.ToEto(P(widget).Color));
        public float GetThickness(Pen widget) => P(widget).Width;
        public void SetThickness(Pen widget, float thickness) => P(widget).Width = thickness;
        public PenLineJoin GetLineJoin(Pen widget) => (PenLineJoin)P(widget).LineJoin;
        public void SetLineJoin(Pen widget, PenLineJoin lineJoin) => P(widget).LineJoin = (SDD.LineJoin)lineJoin;
        public PenLineCap GetLineCap(Pen widget) => P(widget).StartCap == SDD.LineCap.Round ? PenLineCap.Round : P(widget).StartCap == SDD.LineCap.Square ? PenLineCap.Square : PenLineCap.Butt;
        public void SetLineCap(Pen widget, PenLineCap lineCap) => P(widget).StartCap = P(widget).EndCap
            = lineCap == PenLineCap.Round ? SDD.LineCap.Round : lineCap == PenLineCap.Square ? SDD.LineCap.Square : SDD.LineCap.Flat;
        public float GetMiterLimit(Pen widget) => P(widget).MiterLimit;
        public void SetMiterLimit(Pen widget, float miterLimit) => P(widget).MiterLimit = miterLimit;
        /// <summary>
        /// The dash style is dropped, whereas Eto's platforms stroke the pen with the dashes it
        /// asks for.
        /// </summary>
        public void SetDashStyle(Pen widget, DashStyle dashStyle) { }
    }

    /// <summary>A path is a System.Drawing path; MoveTo starts a figure at a point that the next LineTo starts from.</summary>
    sealed class HeadlessGraphicsPathHandler : GraphicsPath.IHandler
    {
        readonly SDD.GraphicsPath m_path;
        PointF m_current;
        public HeadlessGraphicsPathHandler() : this(new SDD.GraphicsPath()) { }
        HeadlessGraphicsPathHandler(SDD.GraphicsPath path) { m_path = path; }

        public object ControlObject => m_path;
        public void Dispose() => m_path.Dispose();
        public RectangleF Bounds { get { var r = m_path.GetBounds(); return new RectangleF(r.X, r.Y, r.Width, r.Height); } }
        public FillMode FillMode { get => (FillMode)m_path.FillMode; set => m_path.FillMode = (SDD.FillMode)value; }
        public bool IsEmpty => m_path.PointCount == 0;
        public PointF CurrentPoint => m_current;
        void Added() { var p = m_path.GetLastPoint(); m_current = new PointF(p.X, p.Y); }

        public void AddLine(float startX, float startY, float endX, float endY) { m_path.AddLine(startX, startY, endX, endY); Added(); }
        public void AddLines(IEnumerable<PointF> points) { m_path.AddLines(points.Select(p => new SD.PointF(p.X, p.Y)).ToArray()); Added(); }
        public void LineTo(float x, float y) => AddLine(m_current.X, m_current.Y, x, y);
        public void MoveTo(float x, float y) { m_path.StartFigure(); m_current = new PointF(x, y); }
        public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle) { m_path.AddArc(x, y, width, height, startAngle, sweepAngle); Added(); }
        public void AddBezier(PointF start, PointF control1, PointF control2, PointF end) { m_path.AddBezier(start.X, start.Y, control1.X, control1.Y, control2.X, control2.Y, end.X, end.Y); Added(); }
        public void AddCurve(IEnumerable<PointF> points, float tension) { m_path.AddCurve(points.Select(p => new SD.PointF(p.X, p.Y)).ToArray(), tension); Added(); }
        public void AddEllipse(float x, float y, float width, float height) { m_path.AddEllipse(x, y, width, height); Added(); }
        public void AddRectangle(float x, float y, float width, float height) { m_path.AddRectangle(new SD.RectangleF(x, y, width, height)); Added(); }
        public void AddPath(IGraphicsPath path, bool connect) { m_path.AddPath((SDD.GraphicsPath)((IControlObjectSource)path).ControlObject, connect); Added(); }
        public void Transform(IMatrix matrix) => m_path.Transform(HeadlessGraphicsHandler.Sd(matrix));
        public void StartFigure() => m_path.StartFigure();
        public void CloseFigure() => m_path.CloseFigure();
        public IGraphicsPath Clone() => new HeadlessGraphicsPathHandler((SDD.GraphicsPath)m_path.Clone()) { m_current = m_current };
        public bool FillContains(PointF point) => m_path.IsVisible(point.X, point.Y);
        public bool StrokeContains(Pen pen, PointF point) => m_path.IsOutlineVisible(point.X, point.Y, (SD.Pen)pen.ControlObject);
    }
}
