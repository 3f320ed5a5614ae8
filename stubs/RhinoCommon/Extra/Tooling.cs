// Stand-in for RhinoCommon (Rhino can't be had here): the hidden-line drawing the tooling blueprint calls, written from
// what Callavo's ToolingDrawer calls. Meshes get real edge classification and visibility in a parallel view; Brep and
// other surface hidden lines are kernel work and give no segments.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;

namespace Rhino.Geometry
{
    public class HiddenLineDrawingParameters
    {
        internal readonly List<GeometryBase> m_geometry = new List<GeometryBase>();
        internal RhinoViewport m_viewport;
        public double AbsoluteTolerance { get; set; } = 0.001;
        public bool IncludeTangentEdges { get; set; } = true;
        public bool IncludeTangentSeams { get; set; } = true;
        public bool IncludeHiddenCurves { get; set; } = true;
        public bool SetViewport(RhinoViewport viewport) { m_viewport = viewport; return viewport != null; }
        public bool AddGeometry(GeometryBase geometry, Transform xform, object tag)
        {
            if (geometry == null) return false;
            var g = geometry.Duplicate(); g.Transform(xform); m_geometry.Add(g); return true;
        }
    }

    public class HiddenLineDrawingObjectCurve
    {
        public SilhouetteType SilhouetteType { get; internal set; }
    }

    public class HiddenLineDrawingSegment
    {
        public enum Visibility { Unset = 0, Visible = 1, Hidden = 2, Duplicate = 3, Projecting = 4 }
        public Visibility SegmentVisibility { get; internal set; }
        public HiddenLineDrawingObjectCurve ParentCurve { get; internal set; }
        /// <summary>The segment in view coordinates: x and y along the camera's axes from its target, z towards the camera.</summary>
        public Curve CurveGeometry { get; internal set; }
    }

    /// <summary>
    /// The outline of meshes in a parallel view: boundary, crease (faces meeting at more than a degree), silhouette
    /// (one face towards the camera, one away) and non-manifold edges. An edge is visible when a face beside it faces
    /// the camera (or it is a boundary) and nothing lies between its midpoint and the camera.
    /// </summary>
    public class HiddenLineDrawing : IDisposable
    {
        readonly List<HiddenLineDrawingSegment> m_segments = new List<HiddenLineDrawingSegment>();
        HiddenLineDrawing() { }
        public IEnumerable<HiddenLineDrawingSegment> Segments => m_segments;
        public void Dispose() { }

        public static HiddenLineDrawing Compute(HiddenLineDrawingParameters parameters, bool multipleThreads)
        {
            var vp = parameters?.m_viewport;
            if (vp == null) return null;
            var toView = Transform.PlaneToPlane(new Plane(vp.CameraTarget, vp.CameraX, vp.CameraY), Plane.WorldXY);
            var toCamera = vp.CameraZ;
            var meshes = parameters.m_geometry.OfType<Mesh>().ToList();
            var all = BoundingBox.Empty;
            foreach (var m in meshes) all.Union(m.GetBoundingBox(false));
            double tol = Math.Max(parameters.AbsoluteTolerance, RhinoMath.ZeroTolerance), far = all.Diagonal.Length + tol;
            var hld = new HiddenLineDrawing();
            foreach (var mesh in meshes)
            {
                var normals = Enumerable.Range(0, mesh.Faces.Count).Select(i => FaceNormal(mesh, mesh.Faces[i])).ToArray();
                var edges = mesh.TopologyEdges;
                for (int e = 0; e < edges.Count; e++)
                {
                    var faces = edges.GetConnectedFaces(e);
                    var type = faces.Length == 1 ? SilhouetteType.Boundary : faces.Length > 2 ? SilhouetteType.NonManifold
                        : normals[faces[0]] * normals[faces[1]] < Math.Cos(RhinoMath.ToRadians(1)) ? SilhouetteType.Crease
                        : (normals[faces[0]] * toCamera > 0) != (normals[faces[1]] * toCamera > 0) ? SilhouetteType.Tangent : SilhouetteType.None;
                    if (type == SilhouetteType.None) continue;
                    var line = edges.EdgeLine(e);
                    var curve = new LineCurve(line); curve.Transform(toView);
                    if (new Vector3d(curve.PointAtEnd.X - curve.PointAtStart.X, curve.PointAtEnd.Y - curve.PointAtStart.Y, 0).Length <= tol) continue;
                    var mid = line.PointAt(0.5);
                    bool visible = (faces.Length == 1 || faces.Any(f => normals[f] * toCamera > RhinoMath.SqrtEpsilon))
                        && !meshes.Any(m => Intersect.Intersection.MeshLine(m, new Line(mid + toCamera * tol, mid + toCamera * far))?.Length > 0);
                    if (!visible && !parameters.IncludeHiddenCurves) continue;
                    hld.m_segments.Add(new HiddenLineDrawingSegment
                    {
                        CurveGeometry = curve,
                        ParentCurve = new HiddenLineDrawingObjectCurve { SilhouetteType = type },
                        SegmentVisibility = visible ? HiddenLineDrawingSegment.Visibility.Visible : HiddenLineDrawingSegment.Visibility.Hidden,
                    });
                }
            }
            return hld;
        }

        static Vector3d FaceNormal(Mesh mesh, MeshFace f)
        {
            Point3d a = mesh.Vertices[f.A], b = mesh.Vertices[f.B], c = mesh.Vertices[f.C], d = mesh.Vertices[f.D];
            var n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
            n.Unitize();
            return n;
        }
    }
}
