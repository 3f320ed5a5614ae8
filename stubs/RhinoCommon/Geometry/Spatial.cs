// Stand-in for RhinoCommon (Rhino can't be had here): RTree, point clouds and space morphs, written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>
    /// Spatial search through an RTree that rebuilds its box hierarchy on the first search after
    /// any insert or clear, point clouds whose items read and write the cloud's shared point list,
    /// and space morphs that move each point, vertex or control point through MorphPoint.
    /// </summary>
    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id, object tag) { Id = id; Tag = tag; }
        public int Id { get; }
        public bool Cancel { get; set; }
        public object Tag { get; set; }
        public Sphere SearchSphere { get; set; }
    }

    /// <summary>Spatial search over boxes and points; the hierarchy is rebuilt lazily after inserts and removals.</summary>
    public partial class RTree : IDisposable
    {
        readonly List<(BoundingBox Box, int Id)> m_items = new List<(BoundingBox, int)>();
        BoxTree m_tree;

        public RTree() { }
        public bool Insert(Point3d point, int elementId) => Insert(new BoundingBox(point, point), elementId);
        public bool Insert(Point3f point, int elementId) => Insert((Point3d)point, elementId);
        public bool Insert(BoundingBox box, int elementId) { if (!box.IsValid) return false; m_items.Add((box, elementId)); m_tree = null; return true; }
        public void Clear() { m_items.Clear(); m_tree = null; }
        BoxTree Tree => m_tree ?? (m_tree = new BoxTree(m_items.Select(x => x.Box).ToList()));

        /// <summary>Calls back for each element whose box meets the sphere; a callback may cancel or shrink the search.</summary>
        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback) => Search(sphere, callback, null);
        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback, object tag)
        {
            if (callback == null || !sphere.IsValid && sphere.Radius != 0) return false;
            var s = sphere; bool any = false;
            Tree.Query(b => b.ClosestPoint(s.Center).DistanceTo(s.Center) <= s.Radius, i =>
            {
                var e = new RTreeEventArgs(m_items[i].Id, tag) { SearchSphere = s };
                any = true; callback(this, e); s = e.SearchSphere; return !e.Cancel;
            });
            return any;
        }
        public static RTree CreateMeshFaceTree(Mesh mesh)
        {
            if (mesh == null) return null; var t = new RTree();
            for (int i = 0; i < mesh.F.Count; i++) t.Insert(mesh.Faces.GetFaceBoundingBox(i), i);
            return t;
        }
        /// <summary>
        /// Dispose does nothing in this stub, while RhinoCommon's RTree releases its native tree
        /// here.
        /// </summary>
        public void Dispose() { }
    }

    public class PointCloudItem
    {
        readonly PointCloud m_cloud;
        internal PointCloudItem(PointCloud cloud, int index) { m_cloud = cloud; Index = index; }
        public int Index { get; }
        public Point3d Location { get => m_cloud.P[Index]; set => m_cloud.P[Index] = value; }
        public double X { get => Location.X; set => Location = new Point3d(value, Y, Z); }
        public double Y { get => Location.Y; set => Location = new Point3d(X, value, Z); }
        public double Z { get => Location.Z; set => Location = new Point3d(X, Y, value); }
    }

    public partial class PointCloud : IEnumerable<PointCloudItem>
    {
        internal readonly List<Point3d> P = new List<Point3d>();
        internal readonly List<Color> C = new List<Color>();
        public PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points) { P.AddRange(points); }
        public PointCloud(PointCloud other) { P.AddRange(other.P); C.AddRange(other.C); }
        public override ObjectType ObjectType => ObjectType.PointSet;
        public int Count => P.Count;
        public PointCloudItem this[int index] => index >= 0 && index < P.Count ? new PointCloudItem(this, index) : throw new IndexOutOfRangeException();
        public void Add(Point3d point) { P.Add(point); if (C.Count > 0) C.Add(Color.Black); }
        public void Add(Point3d point, Color color) { P.Add(point); while (C.Count < P.Count - 1) C.Add(Color.Black); C.Add(color); }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < P.Count; i++) P[i] = xform * P[i];
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(P);
        public override GeometryBase Duplicate() => CopyBaseTo(new PointCloud(this));
        public IEnumerator<PointCloudItem> GetEnumerator() { for (int i = 0; i < P.Count; i++) yield return new PointCloudItem(this, i); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Base of point-by-point deformations: Morph moves every vertex or control point through MorphPoint.</summary>
    public abstract partial class SpaceMorph
    {
        /// <summary>
        /// PreserveStructure is stored but never read in this stub, so NURBS surfaces and brep
        /// faces always morph only through their control points, whereas Rhino may refit such
        /// geometry when it is false.
        /// </summary>
        public bool PreserveStructure { get; set; }
        public abstract Point3d MorphPoint(Point3d point);

        /// <summary>Meshes, points and point clouds morph for real, NURBS surfaces and breps through their control points (faces made NURBS); other geometry reports false.</summary>
        public bool Morph(GeometryBase geometry)
        {
            switch (geometry)
            {
                case NurbsSurface s:
                    for (int i = 0; i < s.m_cv.GetLength(0); i++) for (int j = 0; j < s.m_cv.GetLength(1); j++) { var c = s.m_cv[i, j]; c.Location = MorphPoint(c.Location); s.m_cv[i, j] = c; }
                    return true;
                case Brep b:
                    foreach (var f in b.m_faces) { var s = f.m_srf as NurbsSurface ?? f.m_srf.ToNurbsSurface(); if (s == null || !Morph(s)) return false; f.m_srf = s; }
                    foreach (var e in b.m_edges) { var c = e.m_crv.ToNurbsCurve(); if (c == null) return false; for (int i = 0; i < c.Points.Count; i++) c.Points.SetPoint(i, MorphPoint(c.Points[i].Location)); e.m_crv = c; e.Invalidate(); }
                    return true;
                case Mesh m:
                    for (int i = 0; i < m.V.Count; i++) m.V[i] = m.Store(MorphPoint(m.V[i]));
                    m.GeometryChanged(); if (m.N.Count > 0) { m.N.Clear(); m.Normals.ComputeNormals(); } if (m.FN.Count > 0) m.FaceNormals.ComputeFaceNormals();
                    return true;
                case Point p: p.Location = MorphPoint(p.Location); return true;
                case PointCloud pc: for (int i = 0; i < pc.P.Count; i++) pc.P[i] = MorphPoint(pc.P[i]); return true;
                default: return false;
            }
        }
    }
}

namespace Rhino.Geometry.Morphs
{
    /// <summary>
    /// Re-maps space along one curve onto another: a point's position along the first curve (by normalized length) and
    /// its offset in the curve's frame there are carried to the same normalized length on the second curve.
    /// </summary>
    public partial class FlowSpaceMorph
    {
        readonly Polyline m_from, m_to; readonly double[] m_fromLen, m_toLen;
        public FlowSpaceMorph(Curve curve0, Curve curve1, bool preserveStructure)
        {
            m_from = Sample(curve0); m_to = Sample(curve1); m_fromLen = Lengths(m_from); m_toLen = Lengths(m_to); PreserveStructure = preserveStructure;
        }

        static Polyline Sample(Curve c)
        {
            // Each curve becomes 400 samples in this stub, so the flow follows polyline segments
            // and their tangents rather than the exact curves that Rhino's flow morph uses.
            var pts = MeshBuild.SampleCurve(c, 400); if (pts == null) return new Polyline();
            if (c.IsClosed && pts.Count > 1 && pts[0] != pts[pts.Count - 1]) pts.Add(pts[0]);
            return new Polyline(pts);
        }
        static double[] Lengths(Polyline p) { var l = new double[p.Count]; for (int i = 1; i < p.Count; i++) l[i] = l[i - 1] + p[i - 1].DistanceTo(p[i]); return l; }

        static void FrameAt(Polyline p, double[] len, double s, out Point3d origin, out Vector3d tangent)
        {
            double total = len[len.Length - 1], target = s * total; int i = 1; while (i < p.Count - 1 && len[i] < target) i++;
            double seg = len[i] - len[i - 1], t = seg > 0 ? (target - len[i - 1]) / seg : 0;
            origin = p[i - 1] + t * (p[i] - p[i - 1]); tangent = p[i] - p[i - 1]; tangent.Unitize();
        }

        /// <summary>Rotation-minimizing frame: the tangent turned from the first curve's direction onto the second's.</summary>
        public override Point3d MorphPoint(Point3d point)
        {
            if (m_from.Count < 2 || m_to.Count < 2) return point;
            double t = m_from.ClosestParameter(point); int i = RhinoMath.Clamp((int)Math.Floor(t), 0, m_from.Count - 2);
            double along = m_fromLen[i] + (t - i) * (m_fromLen[i + 1] - m_fromLen[i]); double total0 = m_fromLen[m_fromLen.Length - 1], total1 = m_toLen[m_toLen.Length - 1];
            if (total0 <= 0 || total1 <= 0) return point;
            FrameAt(m_from, m_fromLen, along / total0, out Point3d o0, out Vector3d t0);
            FrameAt(m_to, m_toLen, along / total0, out Point3d o1, out Vector3d t1);
            var offset = point - o0; var rot = Transform.Rotation(t0, t1, Point3d.Origin);
            return o1 + rot * offset;
        }
    }
}
