// Stand-in for RhinoCommon (Rhino can't be had here): geometry helpers behind the mesh, its intersections and RTree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>Bounding-box hierarchy over a fixed set of boxes (item index = position in the list).</summary>
    internal sealed class BoxTree
    {
        struct Node { public BoundingBox Box; public int Left, Right, Start, Count; }
        readonly List<Node> m_nodes = new List<Node>();
        readonly int[] m_items;
        readonly BoundingBox[] m_boxes;
        double[] m_key;

        public BoxTree(IList<BoundingBox> boxes)
        {
            m_boxes = boxes.ToArray(); m_items = Enumerable.Range(0, m_boxes.Length).Where(i => m_boxes[i].IsValid).ToArray();
            m_key = new double[m_items.Length]; if (m_items.Length > 0) Build(0, m_items.Length); m_key = null;
        }

        int Build(int start, int count)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            for (int i = start; i < start + count; i++)
            {
                var b = m_boxes[m_items[i]]; Point3d lo = b.Min, hi = b.Max;
                if (lo.X < x0) x0 = lo.X; if (lo.Y < y0) y0 = lo.Y; if (lo.Z < z0) z0 = lo.Z; if (hi.X > x1) x1 = hi.X; if (hi.Y > y1) y1 = hi.Y; if (hi.Z > z1) z1 = hi.Z;
            }
            var box = new BoundingBox(x0, y0, z0, x1, y1, z1);
            int id = m_nodes.Count; m_nodes.Add(new Node { Box = box, Left = -1, Right = -1, Start = start, Count = count });
            if (count <= 4) return id;
            var d = box.Diagonal; int axis = d.X >= d.Y && d.X >= d.Z ? 0 : d.Y >= d.Z ? 1 : 2;
            for (int i = start; i < start + count; i++) { var b = m_boxes[m_items[i]]; m_key[i] = b.Min[axis] + b.Max[axis]; }
            Array.Sort(m_key, m_items, start, count);
            int half = count / 2; int l = Build(start, half); int r = Build(start + half, count - half);
            var n = m_nodes[id]; n.Left = l; n.Right = r; m_nodes[id] = n; return id;
        }

        /// <summary>Visits every item whose box passes the test; the visitor returns false to stop.</summary>
        public bool Query(Func<BoundingBox, bool> test, Func<int, bool> visit)
        {
            if (m_nodes.Count == 0) return true;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var n = m_nodes[stack.Pop()]; if (!test(n.Box)) continue;
                if (n.Left < 0) { for (int i = n.Start; i < n.Start + n.Count; i++) if (test(m_boxes[m_items[i]]) && !visit(m_items[i])) return false; }
                else { stack.Push(n.Right); stack.Push(n.Left); }
            }
            return true;
        }

        /// <summary>Nearest-item search: itemDistSq returns an item's squared distance; best shrinks as closer items are found.</summary>
        public void Nearest(Point3d p, ref double best, Func<int, double> itemDistSq)
        {
            if (m_nodes.Count == 0) return;
            var heap = new SortedSet<(double, int)> { (BoxDistSq(m_nodes[0].Box, p), 0) };
            while (heap.Count > 0)
            {
                var top = heap.Min; heap.Remove(top); if (top.Item1 > best) break;
                var n = m_nodes[top.Item2];
                if (n.Left < 0) { for (int i = n.Start; i < n.Start + n.Count; i++) { int it = m_items[i]; if (BoxDistSq(m_boxes[it], p) <= best) { double d = itemDistSq(it); if (d < best) best = d; } } }
                else { heap.Add((BoxDistSq(m_nodes[n.Left].Box, p), n.Left)); heap.Add((BoxDistSq(m_nodes[n.Right].Box, p), n.Right)); }
            }
        }

        public static double BoxDistSq(BoundingBox b, Point3d p) => b.ClosestPoint(p).DistanceToSquared(p);
    }

    /// <summary>Hashing for index pairs packed in a long (the default long hash collides for nearby pairs).</summary>
    internal sealed class PairKey : IEqualityComparer<long>
    {
        public static readonly PairKey Comparer = new PairKey();
        public bool Equals(long a, long b) => a == b;
        public int GetHashCode(long k) { unchecked { ulong h = (ulong)k * 0x9E3779B97F4A7C15UL; return (int)(h >> 32) ^ (int)h; } }
    }

    internal static class MeshBuild
    {
        public static BoundingBox TriangleBox(Point3d a, Point3d b, Point3d c) =>
            new BoundingBox(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z)), Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z)));
        public static bool Overlaps(BoundingBox a, BoundingBox b) =>
            a.Min.X <= b.Max.X && a.Max.X >= b.Min.X && a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y && a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;

        /// <summary>Closest point on triangle abc with its barycentric weights (u for a, v for b, w for c).</summary>
        public static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double u, out double v, out double w)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { u = 1; v = w = 0; return a; }
            var bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { v = 1; u = w = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double t = d1 / (d1 - d3); u = 1 - t; v = t; w = 0; return a + t * ab; }
            var cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { w = 1; u = v = 0; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double t = d2 / (d2 - d6); u = 1 - t; w = t; v = 0; return a + t * ac; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { double t = (d4 - d3) / ((d4 - d3) + (d5 - d6)); v = 1 - t; w = t; u = 0; return b + t * (c - b); }
            double denom = va + vb + vc;
            if (Math.Abs(denom) < 1e-300) { u = 1; v = w = 0; return a; }
            v = vb / denom; w = vc / denom; u = 1 - v - w; return a + v * ab + w * ac;
        }

        /// <summary>Line (parameter t along from-to) against triangle; both sides count.</summary>
        public static bool RayTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c, out double t)
        {
            t = 0; var e1 = b - a; var e2 = c - a; var pv = Vector3d.CrossProduct(d, e2); double det = e1 * pv;
            double scale = Math.Max(1e-300, e1.Length * e2.Length * d.Length); if (Math.Abs(det) < 1e-14 * scale) return false;
            double inv = 1.0 / det; var tv = o - a; double u = (tv * pv) * inv; const double eps = 1e-12; if (u < -eps || u > 1 + eps) return false;
            var qv = Vector3d.CrossProduct(tv, e1); double v = (d * qv) * inv; if (v < -eps || u + v > 1 + eps) return false;
            t = (e2 * qv) * inv; return true;
        }

        /// <summary>Intersection segment of two triangles (a single point gives a zero-length line).</summary>
        public static bool TriTri(Point3d a0, Point3d a1, Point3d a2, Point3d b0, Point3d b1, Point3d b2, out Line segment)
        {
            segment = Line.Unset;
            var pa = new List<Point3d>(); ClipTriangleByTriangle(a0, a1, a2, b0, b1, b2, pa); ClipTriangleByTriangle(b0, b1, b2, a0, a1, a2, pa);
            if (pa.Count == 0) return false;
            // the intersection points are collinear: keep the two extremes
            Point3d s = pa[0], e = pa[0]; double best = -1;
            for (int i = 0; i < pa.Count; i++) for (int j = i + 1; j < pa.Count; j++) { double d = pa[i].DistanceToSquared(pa[j]); if (d > best) { best = d; s = pa[i]; e = pa[j]; } }
            segment = new Line(s, e); return true;
        }

        /// <summary>Adds the points where triangle a's edges pierce triangle b.</summary>
        static void ClipTriangleByTriangle(Point3d a0, Point3d a1, Point3d a2, Point3d b0, Point3d b1, Point3d b2, List<Point3d> hits)
        {
            var n = Vector3d.CrossProduct(b1 - b0, b2 - b0); if (n.IsTiny(1e-300)) return;
            var ta = new[] { a0, a1, a2 };
            for (int k = 0; k < 3; k++)
            {
                var p = ta[k]; var q = ta[(k + 1) % 3]; double dp = (p - b0) * n, dq = (q - b0) * n;
                if (dp > 0 && dq > 0 || dp < 0 && dq < 0) continue;
                if (dp == 0 && dq == 0) continue; // coplanar edges are not reported
                double t = dp / (dp - dq); var x = p + t * (q - p);
                var c = ClosestOnTriangle(x, b0, b1, b2, out double _, out double _, out double _);
                double size = Math.Max(b0.DistanceTo(b1), Math.Max(b1.DistanceTo(b2), b2.DistanceTo(b0)));
                if (c.DistanceTo(x) <= 1e-9 * Math.Max(size, 1e-12)) hits.Add(x);
            }
        }

        /// <summary>Ear clipping of a simple polygon (no repeated closing point); triangles as index triples.</summary>
        public static List<Tuple<int, int, int>> EarClip(IList<Point3d> pts)
        {
            int n = pts.Count; if (n < 3) return null;
            if (Plane.FitPlaneToPoints(pts, out Plane pl) != PlaneFitResult.Success) return null;
            var uv = pts.Select(p => { pl.ClosestParameter(p, out double u, out double v); return new Point2d(u, v); }).ToList();
            double area = 0; for (int i = 0; i < n; i++) { var p = uv[i]; var q = uv[(i + 1) % n]; area += p.X * q.Y - q.X * p.Y; }
            var idx = Enumerable.Range(0, n).ToList(); if (area < 0) idx.Reverse();
            double Cross(Point2d o, Point2d a, Point2d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var res = new List<Tuple<int, int, int>>(); int guard = 0;
            while (idx.Count > 3 && guard++ < 10 * n * n)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if (Cross(uv[a], uv[b], uv[c]) <= 0) continue;
                    bool inside = false;
                    foreach (int k in idx) { if (k == a || k == b || k == c) continue; if (Cross(uv[a], uv[b], uv[k]) >= 0 && Cross(uv[b], uv[c], uv[k]) >= 0 && Cross(uv[c], uv[a], uv[k]) >= 0) { inside = true; break; } }
                    if (inside) continue;
                    res.Add(area < 0 ? Tuple.Create(c, b, a) : Tuple.Create(a, b, c)); idx.RemoveAt(i); clipped = true; break;
                }
                if (!clipped) { int a = idx[0], b = idx[1], c = idx[2]; res.Add(area < 0 ? Tuple.Create(c, b, a) : Tuple.Create(a, b, c)); idx.RemoveAt(1); }
            }
            if (idx.Count == 3) res.Add(area < 0 ? Tuple.Create(idx[2], idx[1], idx[0]) : Tuple.Create(idx[0], idx[1], idx[2]));
            return res;
        }

        /// <summary>Bowyer-Watson Delaunay triangulation of 2D points; counter-clockwise triangles.</summary>
        public static List<Tuple<int, int, int>> Delaunay(IList<Point2d> pts)
        {
            int n = pts.Count; if (n < 3) return null;
            double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y), maxX = pts.Max(p => p.X), maxY = pts.Max(p => p.Y);
            double d = Math.Max(maxX - minX, maxY - minY) * 20 + 1; double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            var all = pts.ToList(); all.Add(new Point2d(cx - d, cy - d)); all.Add(new Point2d(cx + d, cy - d)); all.Add(new Point2d(cx, cy + d));
            var tris = new List<int[]> { new[] { n, n + 1, n + 2 } };
            bool InCircle(int[] t, Point2d p)
            {
                var a = all[t[0]]; var b = all[t[1]]; var c = all[t[2]];
                double ax = a.X - p.X, ay = a.Y - p.Y, bx = b.X - p.X, by = b.Y - p.Y, cx2 = c.X - p.X, cy2 = c.Y - p.Y;
                return (ax * ax + ay * ay) * (bx * cy2 - cx2 * by) - (bx * bx + by * by) * (ax * cy2 - cx2 * ay) + (cx2 * cx2 + cy2 * cy2) * (ax * by - bx * ay) > 0;
            }
            for (int i = 0; i < n; i++)
            {
                var p = all[i]; var bad = tris.Where(t => InCircle(t, p)).ToList();
                var edges = new Dictionary<(int, int), int>();
                foreach (var t in bad) for (int k = 0; k < 3; k++) { int a = t[k], b = t[(k + 1) % 3]; var key = a < b ? (a, b) : (b, a); edges[key] = edges.TryGetValue(key, out int c) ? c + 1 : 1; }
                foreach (var t in bad) tris.Remove(t);
                foreach (var t in bad) for (int k = 0; k < 3; k++) { int a = t[k], b = t[(k + 1) % 3]; var key = a < b ? (a, b) : (b, a); if (edges[key] == 1) tris.Add(new[] { a, b, i }); }
            }
            return tris.Where(t => t[0] < n && t[1] < n && t[2] < n).Select(t => Tuple.Create(t[0], t[1], t[2])).ToList();
        }

        /// <summary>Eigenvalues and unit eigenvectors of a symmetric 3x3 matrix (Jacobi rotations).</summary>
        public static Tuple<double, Vector3d>[] SymmetricEigen(double[,] m)
        {
            var a = (double[,])m.Clone(); var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-300) break;
                for (int p = 0; p < 2; p++) for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-300) continue;
                    double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1)), c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int k = 0; k < 3; k++) { double akp = a[k, p], akq = a[k, q]; a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq; }
                    for (int k = 0; k < 3; k++) { double apk = a[p, k], aqk = a[q, k]; a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk; }
                    for (int k = 0; k < 3; k++) { double vkp = v[k, p], vkq = v[k, q]; v[k, p] = c * vkp - s * vkq; v[k, q] = s * vkp + c * vkq; }
                }
            }
            return Enumerable.Range(0, 3).Select(i => { var e = new Vector3d(v[0, i], v[1, i], v[2, i]); e.Unitize(); return Tuple.Create(a[i, i], e); }).ToArray();
        }

        public static List<Point3d> SampleCurve(Curve curve, int count)
        {
            if (curve == null) return null;
            if (curve.TryGetPolyline(out Polyline pl)) { var l = pl.ToList(); if (l.Count > 1 && l[0].DistanceTo(l[l.Count - 1]) < 1e-12) l.RemoveAt(l.Count - 1); return l; }
            var d = curve.Domain; var r = new List<Point3d>(); bool closed = curve.IsClosed; int n = Math.Max(2, count);
            for (int i = 0; i < n; i++) r.Add(curve.PointAt(d.ParameterAt(closed ? (double)i / n : (double)i / (n - 1))));
            return r;
        }
        public static double CurveLength(Curve curve) => curve == null ? 0 : curve.GetLength();

        /// <summary>Cuts the faces whose corners' signed distances change sign along their zero (a face with a NaN distance stays whole; a corner nearer than SqrtEpsilon is on the cut)
        /// and returns the connected parts, the two sides of a cut apart.</summary>
        public static Mesh[] SplitAlong(Mesh m, Func<int, double> distance)
        {
            var d = Enumerable.Range(0, m.V.Count).Select(v => { double x = distance(v); return Math.Abs(x) < RhinoMath.SqrtEpsilon ? 0 : x; }).ToArray(); var tv = m.Topo.VtoT;
            var r = m.DuplicateMesh(); r.F.Clear(); r.FN.Clear();
            // vertices meet where their places do: (topology vertex or edge, side), side -1 off the cut
            var place = tv.Select(t => (t, t, -1)).ToList(); var made = new Dictionary<(int, int, int), int>();
            int Vert(int a, int b, int side)
            {
                if (a == b && d[a] != 0) return a;
                if (a > b) (a, b) = (b, a);
                if (made.TryGetValue((a, b, side), out int i)) return i;
                double s = a == b ? 0 : d[a] / (d[a] - d[b]); made[(a, b, side)] = i = r.V.Count; r.V.Add(r.Store(m.V[a] + s * (m.V[b] - m.V[a])));
                if (r.N.Count == i) { var n = (Vector3d)m.N[a] + s * ((Vector3d)m.N[b] - (Vector3d)m.N[a]); n.Unitize(); r.N.Add((Vector3f)n); }
                if (r.TC.Count == i) r.TC.Add(new Point2f(m.TC[a].X + (float)s * (m.TC[b].X - m.TC[a].X), m.TC[a].Y + (float)s * (m.TC[b].Y - m.TC[a].Y)));
                if (r.VC.Count == i) r.VC.Add(m.VC[a]);
                place.Add((Math.Min(tv[a], tv[b]), Math.Max(tv[a], tv[b]), side)); return i;
            }
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                var f = m.F[fi]; if (!f.IsValid(m.V.Count)) continue; var c = Enumerable.Range(0, f.CornerCount).Select(k => f[k]).ToArray();
                bool above = c.Any(v => d[v] > 0), below = c.Any(v => d[v] < 0);
                if (!above || !below || c.Any(v => double.IsNaN(d[v])))
                {
                    var w = c.Select(v => Vert(v, v, above || !below ? 0 : 1)).ToArray();
                    r.F.Add(w.Length == 3 ? new MeshFace(w[0], w[1], w[2]) : new MeshFace(w[0], w[1], w[2], w[3])); continue;
                }
                for (int side = 0; side < 2; side++)
                {
                    var poly = new List<int>();
                    for (int k = 0; k < c.Length; k++)
                    {
                        int a = c[k], b = c[(k + 1) % c.Length];
                        if (side == 0 ? d[a] >= 0 : d[a] <= 0) poly.Add(Vert(a, a, side));
                        if (d[a] * d[b] < 0) poly.Add(Vert(a, b, side));
                    }
                    for (int k = 1; k + 1 < poly.Count; k++) r.F.Add(new MeshFace(poly[0], poly[k], poly[k + 1]));
                }
            }
            var parent = Enumerable.Range(0, r.F.Count).ToArray(); var owner = new Dictionary<(int, int, int), int>();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            for (int fi = 0; fi < r.F.Count; fi++)
                for (int k = 0; k < r.F[fi].CornerCount; k++) { var w = place[r.F[fi][k]]; if (!owner.TryGetValue(w, out int g)) owner[w] = fi; else { int x = Find(g), y = Find(fi); if (x != y) parent[y] = x; } }
            r.TopologyChanged();
            return Enumerable.Range(0, r.F.Count).GroupBy(Find).Select(g => r.SubMesh(g)).ToArray();
        }
    }
}
