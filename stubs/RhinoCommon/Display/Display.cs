// Stand-in for RhinoCommon (Rhino can't be had here): display conduits and the pipeline, written from what the project calls.
// Conduits are enabled and disabled as in Rhino; a redraw calls the enabled conduits' bounding-box and draw methods; the pipeline draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { ActivePoint = 3, X = 4, RoundSimple = 5, RoundControlPoint = 6, RoundActivePoint = 7 }

    public partial class DisplayConduit
    {
        static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();
        static DisplayConduit() { RhinoView.RedrawHook = Redraw; }
        protected DisplayConduit() { }

        public bool Enabled
        {
            get => s_enabled.Contains(this);
            set { if (value == Enabled) return; if (value) s_enabled.Add(this); else s_enabled.Remove(this); }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>
        /// What a redraw of a view does with the conduits (set as the view's redraw hook): each enabled conduit gets
        /// CalculateBoundingBox, then PreDrawObjects, PostDrawObjects, DrawForeground and DrawOverlay. An exception in a
        /// conduit is reported on the error output and the redraw goes on.
        /// </summary>
        internal static void Redraw(RhinoView view) => Redraw(view?.Document, view?.ActiveViewport);
        internal static void Redraw(RhinoDoc doc, RhinoViewport viewport)
        {
            foreach (var c in s_enabled.ToArray())
            {
                if (!c.Enabled) continue;
                var pipeline = new DisplayPipeline(viewport);
                var bb = new CalculateBoundingBoxEventArgs(viewport, pipeline, doc);
                var e = new DrawEventArgs(viewport, pipeline, doc);
                try
                {
                    c.CalculateBoundingBox(bb);
                    c.PreDrawObjects(e);
                    c.PostDrawObjects(e);
                    c.DrawForeground(e);
                    c.DrawOverlay(e);
                }
                catch (Exception ex) { Console.Error.WriteLine("Display conduit " + c.GetType().Name + " failed: " + ex); }
            }
        }
    }

    public partial class DrawEventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display, RhinoDoc doc) { Viewport = viewport; Display = display; RhinoDoc = doc; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc { get; }
    }

    public partial class CalculateBoundingBoxEventArgs
    {
        BoundingBox m_box = BoundingBox.Empty;
        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport, DisplayPipeline display, RhinoDoc doc) : base(viewport, display, doc) { }
        /// <summary>
        /// The included boxes are gathered but never read, so they change nothing; in Rhino they
        /// widen the box the view uses to place its clipping planes.
        /// </summary>
        public void IncludeBoundingBox(BoundingBox box) { m_box.Union(box); }
    }

    /// <summary>The drawing pipeline of a redraw: the Draw calls draw nothing.</summary>
    public partial class DisplayPipeline
    {
        internal DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }

        public RhinoViewport Viewport { get; }
        public DisplayPipelineAttributes DisplayPipelineAttributes { get; } = new DisplayPipelineAttributes();
        public int DefaultCurveThickness => 1;

        /// <summary>
        /// These settings are neither applied nor kept, so push and pop calls need not match here.
        /// </summary>
        public void EnableLighting(bool enable) { }
        public void PushDepthTesting(bool enable) { }
        public void PopDepthTesting() { }

        public void DrawPoint(Point3d point) { }
        public void DrawPoint(Point3d point, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, Color strokeColor, Color fillColor, float radius, float strokeWidth, float secondarySize, float rotationRadians, bool diameterIsInPixels, bool autoScaleForDpi) { }
        public void DrawActivePoint(Point3d point) { }
        public void DrawPointCloud(PointCloud cloud, float size) { }
        public void DrawLine(Line line, Color color) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawLine(Point3d from, Point3d to, Color color) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawDottedLine(Point3d from, Point3d to, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawPolygon(IEnumerable<Point3d> points, Color color, bool filled) { }
        public void DrawArrow(Line line, Color color) { }
        public void DrawArrow(Line line, Color color, double screenSize, double relativeSize) { }
        public void DrawArrowHead(Point3d tip, Vector3d direction, Color color, double screenSize, double worldSize) { }
        public void DrawCircle(Circle circle, Color color) { }
        public void DrawBox(Box box, Color color, int thickness) { }
        public void DrawCurve(Curve curve, Color color) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material, int[] faceIndices) { }
        public void DrawMeshFalseColors(Mesh mesh) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawExtrusionWires(Extrusion extrusion, Color color, int wireDensity) { }
        public void DrawDot(Point3d worldPosition, string text) { }
        public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height) { }
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) { }
    }

    public class DisplayPipelineAttributes
    {
        public class MeshDisplayAttributes
        {
            public bool ShowMeshWires { get; set; }
        }
        public string EnglishName { get; internal set; } = "Wireframe";
        public Guid Id { get; internal set; }
        public bool ShadingEnabled { get; set; }
        public bool ShadeVertexColors { get; set; }
        public MeshDisplayAttributes MeshSpecificAttributes { get; } = new MeshDisplayAttributes();
    }

    /// <summary>The built-in display modes by id or name.</summary>
    public class DisplayModeDescription
    {
        // The stand-in's own id values.
        public static Guid WireframeId => new Guid("3c1f6a10-0000-4000-8000-0000000000d1");
        public static Guid RenderedId => new Guid("3c1f6a10-0000-4000-8000-0000000000d3");
        public static Guid AmbientOcclusionId => new Guid("3c1f6a10-0000-4000-8000-0000000000d4");

        /// <summary>
        /// Only these four modes exist; the names of Rhino's other modes, such as Ghosted or
        /// Technical, give null from FindByName here.
        /// </summary>
        static readonly List<DisplayModeDescription> s_modes = new[]
        {
            ("Wireframe", WireframeId, false), ("Shaded", new Guid("3c1f6a10-0000-4000-8000-0000000000d2"), true), ("Rendered", RenderedId, true), ("Arctic", AmbientOcclusionId, true)
        }.Select(m => new DisplayModeDescription(m.Item1, m.Item2, m.Item3)).ToList();

        DisplayModeDescription(string name, Guid id, bool shaded) { m_attributes = new DisplayPipelineAttributes { EnglishName = name, Id = id, ShadingEnabled = shaded }; }
        readonly DisplayPipelineAttributes m_attributes;
        public Guid Id => m_attributes.Id;
        public string EnglishName => m_attributes.EnglishName;
        public static DisplayModeDescription GetDisplayMode(Guid id) => s_modes.FirstOrDefault(m => m.Id == id);
        public static DisplayModeDescription FindByName(string englishName) => s_modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public partial class DisplayMaterial
    {
        public DisplayMaterial() { }
        /// <summary>
        /// The diffuse colour is dropped, here and in the next constructor; Rhino's material keeps
        /// it as its Diffuse colour.
        /// </summary>
        public DisplayMaterial(Color diffuse) { }
        public DisplayMaterial(Color diffuse, double transparency) { Transparency = transparency; }
        public double Transparency { get; set; }
        Texture m_front, m_back;
        /// <summary>Keeps the texture for the front or back face; false (and nothing kept) when the file does not exist.</summary>
        public bool SetBitmapTexture(string filename, bool front)
        {
            if (!System.IO.File.Exists(filename)) return false;
            return SetBitmapTexture(new Texture { FileName = filename }, front);
        }
        public bool SetBitmapTexture(Texture texture, bool front)
        {
            if (texture == null) return false;
            if (front) m_front = texture; else m_back = texture;
            return true;
        }
        public Texture GetBitmapTexture(bool front) => front ? m_front : m_back;
    }

    public struct Color4f
    {
        public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }
        public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
        public float L => 0.299f * R + 0.587f * G + 0.114f * B;
        public static Color4f Black => new Color4f(0, 0, 0, 1);
        public static Color4f White => new Color4f(1, 1, 1, 1);
        static int Byte(float v) => (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
        internal Color AsSystemColor() => Color.FromArgb(Byte(A), Byte(R), Byte(G), Byte(B));
        internal Color4f BlendTo(float t, Color4f col) => new Color4f(R + (col.R - R) * t, G + (col.G - G) * t, B + (col.B - B) * t, A + (col.A - A) * t);
    }
}
