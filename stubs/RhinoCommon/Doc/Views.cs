// Stand-in for RhinoCommon (Rhino can't be had here): the document's view table, its one view and that view's parallel-projection viewport, written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum CoordinateSystem { World = 0, Camera = 1, Clip = 2, Screen = 3 }
    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7, TwoPointPerspective = 8 }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable : IEnumerable<Rhino.Display.RhinoView>
    {
        readonly RhinoDoc m_doc;
        readonly List<Rhino.Display.RhinoView> m_views = new List<Rhino.Display.RhinoView>();
        Rhino.Display.RhinoView m_active;
        internal ViewTable(RhinoDoc doc) { m_doc = doc; m_active = new Rhino.Display.RhinoView(doc, "Top"); m_views.Add(m_active); }
        public RhinoDoc Document => m_doc;
        public Rhino.Display.RhinoView ActiveView { get => m_active; set { if (value != null && m_views.Contains(value)) m_active = value; } }
        public bool RedrawEnabled { get; set; } = true;
        /// <summary>
        /// Only the flag is stored here: redrawDocument is ignored, so re-enabling never redraws,
        /// whereas in Rhino passing true redraws the document.
        /// </summary>
        public void EnableRedraw(bool enable, bool redrawDocument, bool redrawLayers) => RedrawEnabled = enable;
        /// <summary>Redraws every view: each one runs the enabled conduits through the display hook.</summary>
        public void Redraw() { if (RedrawEnabled) foreach (var v in m_views.ToList()) v.Redraw(); }
        public Rhino.Display.RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) => includeStandardViews ? m_views.ToArray() : new Rhino.Display.RhinoView[0];
        public Rhino.Display.RhinoView[] GetStandardRhinoViews() => m_views.ToArray();
        /// <summary>
        /// compareCaptions is ignored in this stub, which matches only the main viewport's name,
        /// case-insensitively.
        /// </summary>
        public Rhino.Display.RhinoView Find(string mainViewportName, bool compareCaptions) => m_views.FirstOrDefault(v => string.Equals(v.MainViewport.Name, mainViewportName, StringComparison.OrdinalIgnoreCase));
        public Rhino.Display.RhinoView Find(Guid mainViewportId) => m_views.FirstOrDefault(v => v.MainViewport.Id == mainViewportId);
        public IEnumerator<Rhino.Display.RhinoView> GetEnumerator() => m_views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        /// <summary>Set by the display code: what a redraw of a view runs (the enabled conduits' bounding-box and draw calls).</summary>
        internal static Action<RhinoView> RedrawHook;

        internal RhinoView(RhinoDoc doc, string name) { Document = doc; MainViewport = new RhinoViewport(this, name); }
        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport => MainViewport;
        public Guid ActiveViewportID => MainViewport.Id;
        public uint RuntimeSerialNumber { get; } = (uint)System.Threading.Interlocked.Increment(ref s_serial);
        static int s_serial;
        public bool Maximized { get; set; }
        public bool Floating { get; set; }
        public System.Drawing.Size Size { get => MainViewport.Size; set => MainViewport.Size = value; }
        public System.Drawing.Rectangle ClientRectangle => new System.Drawing.Rectangle(System.Drawing.Point.Empty, Size);
        public System.Drawing.Rectangle ScreenRectangle => ClientRectangle;
        /// <summary>
        /// There is no window in this stub, so the handle is always zero, where Rhino gives the
        /// view's window handle.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public bool IsPageView => false;
        public int RedrawCount { get; private set; }
        public void Redraw() { RedrawCount++; RedrawHook?.Invoke(this); }
        /// <summary>
        /// Both conversions return the point unchanged, since this stub's view sits at the screen
        /// origin; Rhino offsets by the window's position on screen.
        /// </summary>
        public System.Drawing.Point ClientToScreen(System.Drawing.Point clientPoint) => clientPoint;
        public System.Drawing.Point ScreenToClient(System.Drawing.Point screenPoint) => screenPoint;
        /// <summary>Nothing is painted here, so the capture is a blank picture of the view's size.</summary>
        public System.Drawing.Bitmap CaptureToBitmap() => CaptureToBitmap(Size);
        public System.Drawing.Bitmap CaptureToBitmap(System.Drawing.Size size) => new System.Drawing.Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        public override string ToString() => MainViewport.Name;
    }

    /// <summary>A viewport with a parallel projection: camera frame, frustum width in world units and the pixel size.</summary>
    public partial class RhinoViewport
    {
        Point3d m_location = new Point3d(0, 0, 100), m_target = Point3d.Origin;
        Vector3d m_up = Vector3d.YAxis;
        double m_frustumHalfWidth = 50, m_near = 0.01, m_far = 1000;
        Plane m_cplane = Plane.WorldXY;
        readonly Stack<Tuple<Point3d, Point3d, Vector3d, double>> m_previous = new Stack<Tuple<Point3d, Point3d, Vector3d, double>>();

        internal RhinoViewport(RhinoView parent, string name) { ParentView = parent; Name = name; }
        public RhinoViewport() { Name = "Top"; }
        public RhinoView ParentView { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(1000, 800);
        public System.Drawing.Rectangle Bounds => new System.Drawing.Rectangle(System.Drawing.Point.Empty, Size);
        /// <summary>
        /// The projection is always parallel in this stub: ChangeToPerspectiveProjection changes
        /// nothing and returns false, whereas Rhino switches the viewport to a perspective
        /// projection.
        /// </summary>
        public bool IsParallelProjection => true;
        public bool IsPerspectiveProjection => false;
        public bool IsPlanView => CameraDirection.IsParallelTo(-m_cplane.ZAxis, 1e-6) == 1;
        public bool ChangeToParallelProjection(bool symmetricFrustum) => true;
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength) => false;

        public Point3d CameraLocation => m_location;
        public Point3d CameraTarget => m_target;
        public Vector3d CameraDirection { get { var d = m_target - m_location; d.Unitize(); return d; } }
        public Vector3d CameraUp { get => m_up; set { var u = value; if (u.Unitize()) m_up = u; } }
        public Vector3d CameraX { get { var x = Vector3d.CrossProduct(CameraDirection, m_up); x.Unitize(); return x; } }
        public Vector3d CameraY { get { var y = Vector3d.CrossProduct(CameraZ, CameraX); y.Unitize(); return y; } }
        public Vector3d CameraZ => -CameraDirection;
        public bool GetCameraFrame(out Plane frame) { frame = new Plane(m_location, CameraX, CameraY); return true; }
        void PushPrevious() => m_previous.Push(Tuple.Create(m_location, m_target, m_up, m_frustumHalfWidth));
        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            PushPrevious();
            if (updateTargetLocation) m_target += cameraLocation - m_location;
            m_location = cameraLocation; FixUp();
        }
        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            PushPrevious();
            if (updateCameraLocation) m_location += targetLocation - m_target;
            m_target = targetLocation; FixUp();
        }
        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            var d = cameraDirection; if (!d.Unitize()) return;
            PushPrevious();
            double dist = m_location.DistanceTo(m_target);
            if (updateTargetLocation) m_target = m_location + d * dist; else m_location = m_target - d * dist;
            FixUp();
        }
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation) { PushPrevious(); m_target = targetLocation; m_location = cameraLocation; FixUp(); }
        void FixUp()
        {
            // keep the up vector perpendicular to the direction
            var d = CameraDirection;
            var up = m_up - d * (m_up * d);
            if (!up.Unitize()) { up = Math.Abs(d.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis; up = up - d * (up * d); up.Unitize(); }
            m_up = up;
        }
        public bool PreviousViewProjection()
        {
            if (m_previous.Count == 0) return false;
            var p = m_previous.Pop(); m_location = p.Item1; m_target = p.Item2; m_up = p.Item3; m_frustumHalfWidth = p.Item4; return true;
        }

        public Plane ConstructionPlane() => m_cplane;
        public void SetConstructionPlane(Plane plane) => m_cplane = plane;
        public void SetConstructionPlane(Rhino.DocObjects.ConstructionPlane cplane) { if (cplane != null) m_cplane = cplane.Plane; }
        public bool SetToPlanView(Point3d planeOrigin, Vector3d planeXaxis, Vector3d planeYaxis, bool setConstructionPlane)
        {
            var plane = new Plane(planeOrigin, planeXaxis, planeYaxis);
            if (!plane.IsValid) return false;
            PushPrevious();
            double dist = Math.Max(m_location.DistanceTo(m_target), 100);
            m_target = planeOrigin; m_location = planeOrigin + plane.ZAxis * dist; m_up = plane.YAxis;
            if (setConstructionPlane) m_cplane = plane;
            return true;
        }
        public bool SetProjection(DocObjects.DefinedViewportProjection projection, string viewName, bool updateConstructionPlane)
        {
            Vector3d dir, up;
            switch (projection)
            {
                case DocObjects.DefinedViewportProjection.Top: dir = -Vector3d.ZAxis; up = Vector3d.YAxis; break;
                case DocObjects.DefinedViewportProjection.Bottom: dir = Vector3d.ZAxis; up = -Vector3d.YAxis; break;
                case DocObjects.DefinedViewportProjection.Left: dir = Vector3d.XAxis; up = Vector3d.ZAxis; break;
                case DocObjects.DefinedViewportProjection.Right: dir = -Vector3d.XAxis; up = Vector3d.ZAxis; break;
                case DocObjects.DefinedViewportProjection.Front: dir = Vector3d.YAxis; up = Vector3d.ZAxis; break;
                case DocObjects.DefinedViewportProjection.Back: dir = -Vector3d.YAxis; up = Vector3d.ZAxis; break;
                // Both perspective cases only aim the camera along the diagonal (-1, 1, -1) and
                // keep the parallel projection, unlike Rhino, which makes the viewport
                // perspective.
                case DocObjects.DefinedViewportProjection.Perspective: case DocObjects.DefinedViewportProjection.TwoPointPerspective: dir = new Vector3d(-1, 1, -1); up = Vector3d.ZAxis; break;
                default: return false;
            }
            dir.Unitize();
            PushPrevious();
            double dist = Math.Max(m_location.DistanceTo(m_target), 100);
            m_location = m_target - dir * dist; m_up = up; FixUp();
            if (!string.IsNullOrEmpty(viewName)) Name = viewName;
            if (updateConstructionPlane)
            {
                var x = CameraX; var y = CameraY;
                m_cplane = projection == DocObjects.DefinedViewportProjection.Perspective || projection == DocObjects.DefinedViewportProjection.TwoPointPerspective ? Plane.WorldXY : new Plane(Point3d.Origin, x, y);
            }
            return true;
        }

        // ---- zoom
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            PushPrevious();
            var d = CameraDirection; double dist = Math.Max(box.Diagonal.Length, 1.0) * 2;
            m_target = box.Center; m_location = m_target - d * dist;
            double aspect = Size.Height > 0 ? (double)Size.Width / Size.Height : 1.0;
            double radius = Math.Max(box.Diagonal.Length / 2, 1e-3);
            m_frustumHalfWidth = aspect >= 1 ? radius * aspect : radius;
            m_near = 0.01; m_far = dist * 2 + radius * 2;
            return true;
        }
        public bool ZoomExtents() => ParentView?.Document != null && ZoomBoundingBox(ParentView.Document.Objects.BoundingBoxVisible);
        /// <summary>
        /// This stub frames every visible object, not just the selected ones as Rhino's
        /// ZoomExtentsSelected does.
        /// </summary>
        public bool ZoomExtentsSelected() => ZoomExtents();
        public bool Magnify(double magnificationFactor, bool mode) { if (magnificationFactor <= 0) return false; m_frustumHalfWidth /= magnificationFactor; return true; }
        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            double hh = HalfHeight; left = -m_frustumHalfWidth; right = m_frustumHalfWidth; bottom = -hh; top = hh; nearDistance = m_near; farDistance = m_far; return true;
        }
        double HalfHeight => Size.Width > 0 ? m_frustumHalfWidth * Size.Height / Size.Width : m_frustumHalfWidth;
        public BoundingBox GetFrustumBoundingBox()
        {
            var inv = GetXform(DocObjects.CoordinateSystem.Clip, DocObjects.CoordinateSystem.World);
            var bb = BoundingBox.Empty;
            for (int i = 0; i < 8; i++) bb.Union(inv * new Point3d((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            return bb;
        }

        // ---- coordinate systems: world -> camera frame -> clip cube [-1,1]^3 -> screen pixels
        Transform WorldToCamera()
        {
            GetCameraFrame(out var frame);
            return Transform.ChangeBasis(Plane.WorldXY, frame);
        }
        Transform CameraToClip()
        {
            var t = Transform.Identity;
            t[0, 0] = 1.0 / m_frustumHalfWidth;
            t[1, 1] = 1.0 / HalfHeight;
            // camera z is negative in front of the camera: -near -> -1, -far -> 1
            double depth = m_far - m_near;
            t[2, 2] = -2.0 / depth; t[2, 3] = -(m_far + m_near) / depth;
            return t;
        }
        Transform ClipToScreen()
        {
            var t = Transform.Identity;
            t[0, 0] = Size.Width / 2.0; t[0, 3] = Size.Width / 2.0;
            t[1, 1] = -Size.Height / 2.0; t[1, 3] = Size.Height / 2.0;
            t[2, 2] = 0.5; t[2, 3] = 0.5;
            return t;
        }
        Transform ToScreenFrom(DocObjects.CoordinateSystem cs)
        {
            switch (cs)
            {
                case DocObjects.CoordinateSystem.World: return ClipToScreen() * CameraToClip() * WorldToCamera();
                case DocObjects.CoordinateSystem.Camera: return ClipToScreen() * CameraToClip();
                case DocObjects.CoordinateSystem.Clip: return ClipToScreen();
                default: return Transform.Identity;
            }
        }
        public Transform GetXform(DocObjects.CoordinateSystem sourceSystem, DocObjects.CoordinateSystem destinationSystem)
        {
            var toScreen = ToScreenFrom(sourceSystem);
            var destToScreen = ToScreenFrom(destinationSystem);
            return destToScreen.TryGetInverse(out var inv) ? inv * toScreen : Transform.Unset;
        }
        public Point2d WorldToClient(Point3d worldPoint) { var p = GetXform(DocObjects.CoordinateSystem.World, DocObjects.CoordinateSystem.Screen) * worldPoint; return new Point2d(p.X, p.Y); }
        public Line ClientToWorld(Point2d clientPoint) { GetFrustumLine(clientPoint.X, clientPoint.Y, out var line); return line; }
        public Line ClientToWorld(System.Drawing.Point clientPoint) => ClientToWorld(new Point2d(clientPoint.X, clientPoint.Y));
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            var inv = GetXform(DocObjects.CoordinateSystem.Screen, DocObjects.CoordinateSystem.World);
            worldLine = new Line(inv * new Point3d(screenX, screenY, 0), inv * new Point3d(screenX, screenY, 1));
            return worldLine.IsValid;
        }
        /// <summary>Pixels per world unit at a point (the same everywhere in a parallel projection).</summary>
        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit) { pixelsPerUnit = Size.Width / (2.0 * m_frustumHalfWidth); return true; }
        /// <summary>A transform that maps the pick box (3 pixels around the point) to the clip cube [-1,1].</summary>
        public Transform GetPickTransform(int clientX, int clientY) => GetPickTransform(new System.Drawing.Rectangle(clientX - 3, clientY - 3, 6, 6));
        public Transform GetPickTransform(System.Drawing.Point clientPoint) => GetPickTransform(clientPoint.X, clientPoint.Y);
        public Transform GetPickTransform(System.Drawing.Rectangle clientRectangle)
        {
            var toBox = Transform.Identity;
            double w = Math.Max(clientRectangle.Width, 1), h = Math.Max(clientRectangle.Height, 1);
            toBox[0, 0] = 2.0 / w; toBox[0, 3] = -(2.0 * clientRectangle.Left / w) - 1.0;
            toBox[1, 1] = -2.0 / h; toBox[1, 3] = (2.0 * clientRectangle.Top / h) + 1.0;
            toBox[2, 2] = 2.0; toBox[2, 3] = -1.0;
            return toBox * GetXform(DocObjects.CoordinateSystem.World, DocObjects.CoordinateSystem.Screen);
        }
        public override string ToString() => Name;
    }
}

namespace Rhino.DocObjects
{
    public class ConstructionPlane
    {
        public ConstructionPlane() { }
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string Name { get; set; } = "";
        public double GridSpacing { get; set; } = 1.0;
        public int GridLineCount { get; set; } = 70;
    }
}
