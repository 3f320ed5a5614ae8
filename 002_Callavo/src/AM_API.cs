using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Callavo
{
    /// <summary>
    /// Constrained triangulation of planar outlines. The outline, holes and guides are sampled at
    /// the edge length, the inside is filled with a triangular lattice, and the points are joined by
    /// a Delaunay triangulation (Lawson flips). Outline, hole and guide segments are then forced
    /// into it by edge flips (Sloan). Triangles outside the outline or inside a hole are dropped.
    /// Lattice points are smoothed, and the mesh is returned on the plane of the outline.
    /// </summary>
    public static class AM_API
    {
        const int Interior = 0, OnOuter = 1, OnHole = 2, OnGuide = 4;

        /// <summary>
        /// Triangulates the inside of a closed planar curve, leaving out the holes. Every sample
        /// taken along a guide is a vertex, and the guide's segments are mesh edges.
        /// prescribedIndices gets the indices of the vertices that lie on guides; outline and hole
        /// vertices are not in it. Guides are always cut to the meshed area: inside the outline and
        /// outside the holes. So onlyUseExteriorGuides, which asks for that, changes nothing here.
        /// Returns null for an open, degenerate or strongly non-planar outline, or a self-crossing
        /// boundary.
        /// </summary>
        public static Mesh TriangulateMesh(Curve outer, List<Curve> holes, List<Curve> guides, double edgeLength, out HashSet<int> prescribedIndices, bool onlyUseExteriorGuides)
        {
            prescribedIndices = new HashSet<int>();
            if (outer == null || !outer.IsClosed || !(edgeLength > 0)) return null;
            var outerPts = Sample(outer, edgeLength, true);
            if (outerPts == null) return null;
            var holePts = new List<List<Point3d>>();
            foreach (var h in holes ?? new List<Curve>())
            {
                if (h == null || !h.IsClosed) continue;
                var pts = Sample(h, edgeLength, true);
                if (pts != null) holePts.Add(pts);
            }
            var guidePts = new List<List<Point3d>>();
            var guideClosed = new List<bool>();
            foreach (var g in guides ?? new List<Curve>())
            {
                if (g == null) continue;
                var pts = Sample(g, edgeLength, g.IsClosed);
                if (pts == null) continue;
                guidePts.Add(pts);
                guideClosed.Add(g.IsClosed);
            }
            Plane? plane = null;
            double tol = PlanarTolerance(outerPts);
            if (outer.TryGetPlane(out Plane p, tol)) plane = p;
            return Build(plane, outerPts, holePts, guidePts, guideClosed, edgeLength, prescribedIndices, null);
        }

        /// <summary>
        /// Same as TriangulateMesh for polylines. Every input vertex is kept (longer segments are
        /// split evenly), so pieces that share a border stay vertex to vertex. noTriFaceIndices may
        /// come in null. It is replaced by a new set holding the faces that touch a hole boundary,
        /// the faces next to the areas left untriangulated.
        /// </summary>
        public static Mesh TriangulateMeshFromPolylines(Polyline outer, List<Polyline> holes, List<Polyline> guides, double edgeLength, ref HashSet<int> noTriFaceIndices)
        {
            noTriFaceIndices = new HashSet<int>();
            if (outer == null || outer.Count < 4 || !(edgeLength > 0)) return null;
            var outerPts = Sample(outer, edgeLength, true);
            if (outerPts == null || outer[0].DistanceTo(outer[outer.Count - 1]) > PlanarTolerance(outerPts)) return null;
            var holePts = new List<List<Point3d>>();
            foreach (var h in holes ?? new List<Polyline>())
            {
                var pts = h == null ? null : Sample(h, edgeLength, true);
                if (pts != null) holePts.Add(pts);
            }
            var guidePts = new List<List<Point3d>>();
            var guideClosed = new List<bool>();
            foreach (var g in guides ?? new List<Polyline>())
            {
                if (g == null || g.Count < 2) continue;
                bool closed = g.Count > 3 && g[0].DistanceTo(g[g.Count - 1]) < 1e-9 * (1 + g.Length);
                var pts = Sample(g, edgeLength, closed);
                if (pts == null) continue;
                guidePts.Add(pts);
                guideClosed.Add(closed);
            }
            return Build(null, outerPts, holePts, guidePts, guideClosed, edgeLength, new HashSet<int>(), noTriFaceIndices);
        }

        // ---- sampling -------------------------------------------------------------------------

        static double PlanarTolerance(List<Point3d> pts)
        {
            double size = 0;
            for (int i = 1; i < pts.Count; i++) size = Math.Max(size, pts[0].DistanceTo(pts[i]));
            return Math.Max(1e-6, 1e-5 * size);
        }

        // Polylines keep their corners and get long segments split evenly; other curves are divided
        // evenly by count. Closed results drop the repeated end point.
        static List<Point3d> Sample(Curve c, double h, bool closed)
        {
            if (c.TryGetPolyline(out Polyline pl)) return Sample(pl, h, closed);
            double len = c.GetLength();
            if (!(len > 0)) return null;
            int n = Math.Max(closed ? 3 : 1, (int)Math.Round(len / h));
            if (c.DivideByCount(n, true, out Point3d[] pts) == null || pts == null) return null;
            var res = new List<Point3d>(pts);
            if (closed && res.Count > 1 && res[0].DistanceTo(res[res.Count - 1]) < 1e-9 * len) res.RemoveAt(res.Count - 1);
            return closed && res.Count < 3 ? null : res;
        }

        static List<Point3d> Sample(Polyline pl, double h, bool closed)
        {
            var src = new List<Point3d>();
            for (int i = 0; i < pl.Count; i++) src.Add(pl[i]);
            if (closed && src.Count > 1 && src[0].DistanceTo(src[src.Count - 1]) < 1e-9 * (1 + pl.Length)) src.RemoveAt(src.Count - 1);
            if (src.Count < (closed ? 3 : 1)) return null;
            var res = new List<Point3d>();
            int segs = closed ? src.Count : src.Count - 1;
            for (int i = 0; i < segs; i++)
            {
                Point3d a = src[i], b = src[(i + 1) % src.Count];
                int n = Math.Max(1, (int)Math.Round(a.DistanceTo(b) / h));
                for (int k = 0; k < n; k++) res.Add(a + (b - a) * ((double)k / n));
            }
            if (!closed) res.Add(src[src.Count - 1]);
            return res;
        }

        // ---- meshing --------------------------------------------------------------------------

        static Mesh Build(Plane? givenPlane, List<Point3d> outer, List<List<Point3d>> holes, List<List<Point3d>> guides, List<bool> guideClosed,
            double edgeLength, HashSet<int> onGuide, HashSet<int> holeFaces)
        {
            // Plane: the curve's own, or a least-squares fit. A fit is accepted while the outline
            // stays within a fifth of its size of it (a shoe bottom curve, say), and is then projected.
            double size = 0;
            for (int i = 1; i < outer.Count; i++) size = Math.Max(size, outer[0].DistanceTo(outer[i]));
            if (!(size > 0)) return null;
            Plane plane;
            if (givenPlane.HasValue) plane = givenPlane.Value;
            else if (Plane.FitPlaneToPoints(outer, out plane, out double dev) != PlaneFitResult.Success || !(dev <= 0.2 * size)) return null;
            if (plane.ZAxis.Z < 0 || (plane.ZAxis.Z == 0 && plane.ZAxis.Y < 0) || (plane.ZAxis.Z == 0 && plane.ZAxis.Y == 0 && plane.ZAxis.X < 0))
                plane = new Plane(plane.Origin, plane.YAxis, plane.XAxis);
            double planeTol = PlanarTolerance(outer);

            // 2D coordinates, centred and scaled to about [-1, 1].
            var o2 = To2d(plane, outer);
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var q in o2) { minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X); minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y); }
            double cx = 0.5 * (minX + maxX), cy = 0.5 * (minY + maxY), s = 0.5 * Math.Max(maxX - minX, maxY - minY);
            if (!(s > 0)) return null;
            var m = new Mesher(edgeLength / s);
            double h = m.H;
            Func<List<Point2d>, List<Point2d>> norm = l => l.ConvertAll(q => new Point2d((q.X - cx) / s, (q.Y - cy) / s));
            o2 = norm(o2);
            if (Math.Abs(Area(o2)) < 1e-10) return null;

            // Holes: kept when wholly inside the outline and clear of the holes already kept.
            var h2 = new List<List<Point2d>>();
            var h3 = new List<List<Point3d>>();
            foreach (var hole in holes)
            {
                var q2 = norm(To2d(plane, hole));
                if (Math.Abs(Area(q2)) < 1e-10) continue;
                bool ok = q2.TrueForAll(q => InPoly(o2, q));
                foreach (var prev in h2) ok = ok && !q2.Exists(q => InPoly(prev, q)) && !prev.Exists(q => InPoly(q2, q));
                if (!ok) continue;
                h2.Add(q2);
                h3.Add(hole);
            }

            // Boundary vertices and segments.
            var border = new List<int[]>();
            Func<List<Point2d>, List<Point3d>, int, bool> addLoop = (l2, l3, flag) =>
            {
                var idx = new List<int>();
                for (int i = 0; i < l2.Count; i++)
                {
                    int v = m.AddVertex(l2[i].X, l2[i].Y, Keep(plane, l3[i], planeTol), flag, 1e-9);
                    if (idx.Count == 0 || idx[idx.Count - 1] != v) idx.Add(v);
                }
                if (idx.Count > 1 && idx[0] == idx[idx.Count - 1]) idx.RemoveAt(idx.Count - 1);
                if (idx.Count < 3) return false;
                for (int i = 0; i < idx.Count; i++) border.Add(new[] { idx[i], idx[(i + 1) % idx.Count] });
                return true;
            };
            if (!addLoop(o2, outer, OnOuter)) return null;
            for (int i = 0; i < h2.Count; i++) addLoop(h2[i], h3[i], OnHole);
            foreach (var e in border) m.AddSegment(e[0], e[1]);
            Func<Point2d, bool> inside = q => InPoly(o2, q) && !h2.Exists(l => InPoly(l, q));

            // Guides, cut to the meshed area: a sample too close to the boundary is moved to the
            // nearest boundary vertex, or dropped, which breaks the guide there.
            var guideSegs = new List<int[]>();
            for (int g = 0; g < guides.Count; g++)
            {
                var q2 = norm(To2d(plane, guides[g]));
                var idx = new int[q2.Count];
                for (int i = 0; i < q2.Count; i++)
                {
                    var q = q2[i];
                    idx[i] = inside(q) && !m.NearSegment(q.X, q.Y, 0.4 * h)
                        ? m.AddVertex(q.X, q.Y, plane.PointAt(q.X * s + cx, q.Y * s + cy), OnGuide, 0.3 * h)
                        : m.NearestVertex(q.X, q.Y, 0.5 * h);
                    if (idx[i] >= 0) m.Flags[idx[i]] |= OnGuide;
                }
                int n = guideClosed[g] ? idx.Length : idx.Length - 1;
                for (int i = 0; i < n; i++)
                {
                    int a = idx[i], b = idx[(i + 1) % idx.Length];
                    if (a >= 0 && b >= 0 && a != b) guideSegs.Add(new[] { a, b });
                }
            }
            foreach (var e in guideSegs) m.AddSegment(e[0], e[1]);
            for (int v = Mesher.First; v < m.X.Count; v++) if (m.Flags[v] == OnGuide) m.AddSegment(v, v);

            // Interior: triangular lattice rows, cut by the boundary with a scanline and kept
            // at least 0.45 edge lengths away from every boundary and guide.
            var b2 = new List<Point2d[]>();
            foreach (var e in border) b2.Add(new[] { new Point2d(m.X[e[0]], m.Y[e[0]]), new Point2d(m.X[e[1]], m.Y[e[1]]) });
            double dy = h * Math.Sqrt(3) / 2, bottom = (minY - cy) / s, left = (minX - cx) / s;
            int row = 0;
            for (double y = bottom + dy; y < (maxY - cy) / s; y += dy, row++)
            {
                var xs = new List<double>();
                foreach (var e in b2)
                    if ((e[0].Y <= y) != (e[1].Y <= y)) xs.Add(e[0].X + (y - e[0].Y) * (e[1].X - e[0].X) / (e[1].Y - e[0].Y));
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    double x0 = left + ((row & 1) == 0 ? h : 0.5 * h);
                    x0 += Math.Ceiling((xs[k] - x0) / h) * h;
                    for (double x = x0; x < xs[k + 1]; x += h)
                        if (!m.NearSegment(x, y, 0.45 * h)) m.AddVertex(x, y, Point3d.Unset, Interior, -1);
                }
            }

            // Triangulate, force the boundary (a failure means the boundary crosses itself), then
            // the guides (a guide that crosses the boundary or another guide is skipped there).
            if (!m.InsertAll()) return null;
            foreach (var e in border)
                if (!m.Enforce(e[0], e[1], true)) return null;
            foreach (var e in guideSegs) m.Enforce(e[0], e[1], false);
            var keep = m.Classify();
            m.FlipToDelaunay(keep);
            for (int it = 0; it < 3; it++) { m.Smooth(keep); m.FlipToDelaunay(keep); }

            // Mesh on the plane; input vertices keep their own 3D points.
            var mesh = new Mesh();
            var map = new int[m.X.Count];
            for (int i = 0; i < map.Length; i++) map[i] = -1;
            for (int t = 0; t < keep.Length; t++)
            {
                if (!keep[t]) continue;
                var f = new int[3];
                bool touchesHole = false;
                for (int k = 0; k < 3; k++)
                {
                    int v = m.V[3 * t + k];
                    if (map[v] < 0)
                    {
                        var p = m.P3[v].IsValid ? m.P3[v] : plane.PointAt(m.X[v] * s + cx, m.Y[v] * s + cy);
                        map[v] = mesh.Vertices.Add(p.X, p.Y, p.Z);
                        if ((m.Flags[v] & OnGuide) != 0) onGuide.Add(map[v]);
                    }
                    f[k] = map[v];
                    touchesHole |= (m.Flags[v] & OnHole) != 0;
                }
                int face = mesh.Faces.AddFace(f[0], f[1], f[2]);
                if (touchesHole && holeFaces != null) holeFaces.Add(face);
            }
            if (mesh.Faces.Count == 0) return null;
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        static List<Point2d> To2d(Plane plane, List<Point3d> pts)
        {
            var res = new List<Point2d>(pts.Count);
            foreach (var p in pts)
            {
                plane.ClosestParameter(p, out double u, out double v);
                res.Add(new Point2d(u, v));
            }
            return res;
        }

        // An input point is kept as given when it lies on the plane, and projected otherwise.
        static Point3d Keep(Plane plane, Point3d p, double tol)
        {
            if (Math.Abs((p - plane.Origin) * plane.ZAxis) <= tol) return p;
            plane.ClosestParameter(p, out double u, out double v);
            return plane.PointAt(u, v);
        }

        static double Area(List<Point2d> l)
        {
            double a = 0;
            for (int i = 0; i < l.Count; i++) { var p = l[i]; var q = l[(i + 1) % l.Count]; a += p.X * q.Y - q.X * p.Y; }
            return 0.5 * a;
        }

        static bool InPoly(List<Point2d> l, Point2d q)
        {
            bool inside = false;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                if ((l[i].Y > q.Y) != (l[j].Y > q.Y) && q.X < l[j].X + (q.Y - l[j].Y) * (l[i].X - l[j].X) / (l[i].Y - l[j].Y))
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Triangle mesh with neighbour links. Triangle t has vertices V[3t..3t+2] counter-clockwise,
        /// and N[3t+k] is the triangle across the edge opposite V[3t+k] (-1 for none). Vertices
        /// 0..2 are the corners of a large enclosing triangle.
        /// </summary>
        sealed class Mesher
        {
            public const int First = 3;
            const double Eps = 1e-11;
            public readonly double H;
            public readonly List<double> X = new List<double>(), Y = new List<double>();
            public readonly List<Point3d> P3 = new List<Point3d>();
            public readonly List<int> Flags = new List<int>(), V = new List<int>(), N = new List<int>(), VT = new List<int>();
            public readonly HashSet<long> Fixed = new HashSet<long>(), Border = new HashSet<long>();
            readonly Dictionary<long, List<int>> m_vertexGrid = new Dictionary<long, List<int>>(), m_segGrid = new Dictionary<long, List<int>>();
            readonly List<int> m_segs = new List<int>();
            int m_last;
            uint m_rnd = 2463534242;

            public Mesher(double h)
            {
                H = h;
                AddRaw(-30, -30); AddRaw(30, -30); AddRaw(0, 30);
                SetTri(0, 0, 1, 2, -1, -1, -1);
            }

            // Keys mix both halves: a long hashes as low ^ high, so (a << 32) | b would crowd the buckets.
            public static long Key(int a, int b) => a < b ? a * 1000000007L + b : b * 1000000007L + a;
            static long CellKey(long i, long j) => i * 2654435761L + j;
            long Cell(double x, double y) => CellKey((long)Math.Floor(x / H), (long)Math.Floor(y / H));

            void AddRaw(double x, double y) { X.Add(x); Y.Add(y); P3.Add(Point3d.Unset); Flags.Add(Interior); VT.Add(0); }

            // Adds a vertex, or returns one already within mergeRadius (at most H) of it.
            public int AddVertex(double x, double y, Point3d p3, int flag, double mergeRadius)
            {
                if (mergeRadius > 0)
                {
                    int near = NearestVertex(x, y, mergeRadius);
                    if (near >= 0) { Flags[near] |= flag; return near; }
                }
                AddRaw(x, y);
                P3[P3.Count - 1] = p3;
                Flags[Flags.Count - 1] = flag;
                int v = X.Count - 1;
                long c = Cell(x, y);
                if (!m_vertexGrid.TryGetValue(c, out var list)) m_vertexGrid[c] = list = new List<int>();
                list.Add(v);
                return v;
            }

            public int NearestVertex(double x, double y, double r)
            {
                int best = -1;
                double bd = r * r;
                long ix = (long)Math.Floor(x / H), iy = (long)Math.Floor(y / H);
                for (long i = ix - 1; i <= ix + 1; i++)
                    for (long j = iy - 1; j <= iy + 1; j++)
                        if (m_vertexGrid.TryGetValue(CellKey(i, j), out var list))
                            foreach (int v in list)
                            {
                                double d = (X[v] - x) * (X[v] - x) + (Y[v] - y) * (Y[v] - y);
                                if (d <= bd) { bd = d; best = v; }
                            }
                return best;
            }

            // Segments (or single points, a == b) that interior points keep away from.
            public void AddSegment(int a, int b)
            {
                int s = m_segs.Count / 2;
                m_segs.Add(a); m_segs.Add(b);
                long x0 = (long)Math.Floor(Math.Min(X[a], X[b]) / H), x1 = (long)Math.Floor(Math.Max(X[a], X[b]) / H);
                long y0 = (long)Math.Floor(Math.Min(Y[a], Y[b]) / H), y1 = (long)Math.Floor(Math.Max(Y[a], Y[b]) / H);
                for (long i = x0; i <= x1; i++)
                    for (long j = y0; j <= y1; j++)
                    {
                        long c = CellKey(i, j);
                        if (!m_segGrid.TryGetValue(c, out var list)) m_segGrid[c] = list = new List<int>();
                        list.Add(s);
                    }
            }

            public bool NearSegment(double x, double y, double r)
            {
                long ix = (long)Math.Floor(x / H), iy = (long)Math.Floor(y / H);
                for (long i = ix - 1; i <= ix + 1; i++)
                    for (long j = iy - 1; j <= iy + 1; j++)
                        if (m_segGrid.TryGetValue(CellKey(i, j), out var list))
                            foreach (int s in list)
                            {
                                int a = m_segs[2 * s], b = m_segs[2 * s + 1];
                                double ex = X[b] - X[a], ey = Y[b] - Y[a], l2 = ex * ex + ey * ey;
                                double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - X[a]) * ex + (y - Y[a]) * ey) / l2)) : 0;
                                double dx = X[a] + t * ex - x, dy = Y[a] + t * ey - y;
                                if (dx * dx + dy * dy < r * r) return true;
                            }
                return false;
            }

            // ---- predicates and topology ----

            double Orient(int a, int b, int c) => (X[b] - X[a]) * (Y[c] - Y[a]) - (Y[b] - Y[a]) * (X[c] - X[a]);

            // Signed distance of c from the line a-b, positive on the left.
            double Side(int a, int b, int c)
            {
                double l = Math.Sqrt((X[b] - X[a]) * (X[b] - X[a]) + (Y[b] - Y[a]) * (Y[b] - Y[a]));
                return l > 0 ? Orient(a, b, c) / l : 0;
            }

            // True when d is inside the circle through the counter-clockwise a, b, c.
            bool InCircle(int a, int b, int c, int d)
            {
                double adx = X[a] - X[d], ady = Y[a] - Y[d], bdx = X[b] - X[d], bdy = Y[b] - Y[d], cdx = X[c] - X[d], cdy = Y[c] - Y[d];
                double t1 = (adx * adx + ady * ady) * (bdx * cdy - cdx * bdy);
                double t2 = (bdx * bdx + bdy * bdy) * (cdx * ady - adx * cdy);
                double t3 = (cdx * cdx + cdy * cdy) * (adx * bdy - bdx * ady);
                return t1 + t2 + t3 > 1e-10 * (Math.Abs(t1) + Math.Abs(t2) + Math.Abs(t3));
            }

            void SetTri(int t, int a, int b, int c, int na, int nb, int nc)
            {
                while (V.Count < 3 * t + 3) { V.Add(-1); N.Add(-1); }
                V[3 * t] = a; V[3 * t + 1] = b; V[3 * t + 2] = c;
                N[3 * t] = na; N[3 * t + 1] = nb; N[3 * t + 2] = nc;
                VT[a] = t; VT[b] = t; VT[c] = t;
            }

            void Relink(int t, int from, int to)
            {
                if (t < 0) return;
                for (int k = 0; k < 3; k++) if (N[3 * t + k] == from) N[3 * t + k] = to;
            }

            int IndexOf(int t, int v) => V[3 * t] == v ? 0 : V[3 * t + 1] == v ? 1 : V[3 * t + 2] == v ? 2 : -1;
            int NeighbourIndex(int t, int n) => N[3 * t] == n ? 0 : N[3 * t + 1] == n ? 1 : 2;
            public int TriCount => V.Count / 3;

            // Flips the edge opposite V[3t+k]: (a,b,c)+(d,c,b) become (a,b,d)+(d,c,a).
            void Flip(int t, int k)
            {
                int a = V[3 * t + k], b = V[3 * t + (k + 1) % 3], c = V[3 * t + (k + 2) % 3];
                int u = N[3 * t + k], j = NeighbourIndex(u, t), d = V[3 * u + j];
                int nCA = N[3 * t + (k + 1) % 3], nAB = N[3 * t + (k + 2) % 3];
                int nBD = N[3 * u + (j + 1) % 3], nDC = N[3 * u + (j + 2) % 3];
                SetTri(t, a, b, d, nBD, u, nAB);
                SetTri(u, d, c, a, nCA, t, nDC);
                Relink(nBD, u, t);
                Relink(nCA, t, u);
            }

            bool CanFlip(int t, int k, out int d)
            {
                d = -1;
                int u = N[3 * t + k];
                if (u < 0) return false;
                int a = V[3 * t + k], b = V[3 * t + (k + 1) % 3], c = V[3 * t + (k + 2) % 3];
                d = V[3 * u + NeighbourIndex(u, t)];
                return Orient(a, d, b) * Orient(a, d, c) < 0 && Orient(b, c, a) * Orient(b, c, d) < 0;
            }

            // ---- Delaunay insertion ----

            uint Next() { m_rnd ^= m_rnd << 13; m_rnd ^= m_rnd >> 17; m_rnd ^= m_rnd << 5; return m_rnd; }

            int Locate(int p, out int edge)
            {
                int t = m_last;
                for (int steps = 0; steps < 4 * TriCount + 64; steps++)
                {
                    int k0 = (int)(Next() % 3);
                    bool moved = false;
                    edge = -1;
                    for (int j = 0; j < 3 && !moved; j++)
                    {
                        int k = (k0 + j) % 3;
                        double side = Side(V[3 * t + (k + 1) % 3], V[3 * t + (k + 2) % 3], p);
                        if (side < -Eps)
                        {
                            if (N[3 * t + k] < 0) return -1;
                            t = N[3 * t + k];
                            moved = true;
                        }
                        else if (side <= Eps) edge = k;
                    }
                    if (!moved) return t;
                }
                edge = -1;
                return -1;
            }

            // Points go in along a Hilbert curve, so each one lands next to the last.
            public bool InsertAll()
            {
                double x0 = double.MaxValue, y0 = double.MaxValue, w = 0;
                for (int p = First; p < X.Count; p++) { x0 = Math.Min(x0, X[p]); y0 = Math.Min(y0, Y[p]); }
                for (int p = First; p < X.Count; p++) w = Math.Max(w, Math.Max(X[p] - x0, Y[p] - y0));
                var order = new int[X.Count - First];
                var keys = new long[order.Length];
                for (int i = 0; i < order.Length; i++)
                {
                    order[i] = First + i;
                    keys[i] = Hilbert((int)((X[First + i] - x0) / (w + 1e-300) * 65535), (int)((Y[First + i] - y0) / (w + 1e-300) * 65535));
                }
                Array.Sort(keys, order);
                foreach (int p in order)
                {
                    int t = Locate(p, out int k);
                    if (t < 0) return false;
                    if (k < 0) InsertInTriangle(t, p);
                    else InsertOnEdge(t, k, p);
                }
                return true;
            }

            static long Hilbert(int x, int y)
            {
                long d = 0;
                for (int n = 1 << 15; n > 0; n >>= 1)
                {
                    int rx = (x & n) > 0 ? 1 : 0, ry = (y & n) > 0 ? 1 : 0;
                    d += (long)n * n * ((3 * rx) ^ ry);
                    if (ry == 0)
                    {
                        if (rx == 1) { x = 65535 - x; y = 65535 - y; }
                        int tmp = x; x = y; y = tmp;
                    }
                }
                return d;
            }

            void InsertInTriangle(int t, int p)
            {
                int a = V[3 * t], b = V[3 * t + 1], c = V[3 * t + 2];
                int nBC = N[3 * t], nCA = N[3 * t + 1], nAB = N[3 * t + 2];
                int t2 = TriCount, t3 = TriCount + 1;
                SetTri(t, a, b, p, t2, t3, nAB);
                SetTri(t2, b, c, p, t3, t, nBC);
                SetTri(t3, c, a, p, t, t2, nCA);
                Relink(nBC, t, t2);
                Relink(nCA, t, t3);
                m_last = t;
                Legalize(new[] { t, 2, t2, 2, t3, 2 });
            }

            void InsertOnEdge(int t, int k, int p)
            {
                int a = V[3 * t + k], b = V[3 * t + (k + 1) % 3], c = V[3 * t + (k + 2) % 3];
                int u = N[3 * t + k];
                if (u < 0) { InsertInTriangle(t, p); return; }
                int j = NeighbourIndex(u, t), d = V[3 * u + j];
                int nCA = N[3 * t + (k + 1) % 3], nAB = N[3 * t + (k + 2) % 3];
                int nBD = N[3 * u + (j + 1) % 3], nDC = N[3 * u + (j + 2) % 3];
                int t3 = TriCount, t4 = TriCount + 1;
                SetTri(t, a, b, p, t3, t4, nAB);
                SetTri(t3, b, d, p, u, t, nBD);
                SetTri(u, d, c, p, t4, t3, nDC);
                SetTri(t4, c, a, p, t, u, nCA);
                Relink(nBD, u, t3);
                Relink(nCA, t, t4);
                m_last = t;
                Legalize(new[] { t, 2, t3, 2, u, 2, t4, 2 });
            }

            // Lawson flips around a new point, which is V[3t+k] of every (t, k) on the stack.
            void Legalize(int[] start)
            {
                var stack = new Stack<int>(start);
                while (stack.Count > 0)
                {
                    int k = stack.Pop(), t = stack.Pop();
                    if (!CanFlip(t, k, out int d) || !InCircle(V[3 * t], V[3 * t + 1], V[3 * t + 2], d)) continue;
                    int u = N[3 * t + k];
                    Flip(t, k);
                    stack.Push(t); stack.Push(0);
                    stack.Push(u); stack.Push(2);
                }
            }

            // ---- constraints ----

            bool FindEdge(int a, int b, out int t, out int k)
            {
                int t0 = VT[a];
                t = t0;
                for (int guard = 0; guard < 1000 && t >= 0; guard++)
                {
                    int i = IndexOf(t, a);
                    if (V[3 * t + (i + 1) % 3] == b) { k = (i + 2) % 3; return true; }
                    if (V[3 * t + (i + 2) % 3] == b) { k = (i + 1) % 3; return true; }
                    t = N[3 * t + (i + 1) % 3];
                    if (t == t0) break;
                }
                k = -1;
                return false;
            }

            bool Between(int a, int b, int c) => (X[c] - X[a]) * (X[b] - X[a]) + (Y[c] - Y[a]) * (Y[b] - Y[a]) > 0;

            // Makes a-b an edge by flipping the edges that cross it. A vertex lying on a-b splits it.
            // Fails when a-b crosses an edge that is already fixed. Border edges are walls for Classify.
            public bool Enforce(int a, int b, bool border, int depth = 0)
            {
                if (a == b) return true;
                if (depth > 50) return false;
                if (FindEdge(a, b, out _, out _)) return Fix(a, b, border);
                // The triangle around a through which a-b leaves.
                int t = VT[a], u = -1, v = -1, found = -1;
                for (int guard = 0; guard < 1000; guard++)
                {
                    int i = IndexOf(t, a);
                    u = V[3 * t + (i + 1) % 3]; v = V[3 * t + (i + 2) % 3];
                    double su = Side(a, b, u), sv = Side(a, b, v);
                    if (Math.Abs(su) <= Eps && Between(a, b, u)) return Enforce(a, u, border, depth + 1) && Enforce(u, b, border, depth + 1);
                    if (Math.Abs(sv) <= Eps && Between(a, b, v)) return Enforce(a, v, border, depth + 1) && Enforce(v, b, border, depth + 1);
                    if (su < 0 && sv > 0) { found = N[3 * t + i]; break; }
                    t = N[3 * t + (i + 1) % 3];
                    if (t < 0) return false;
                }
                if (found < 0) return false;
                // Walk along a-b and collect the crossed edges (u on the right, v on the left).
                var cross = new List<int[]>();
                t = found;
                for (int guard = 0; ; guard++)
                {
                    if (guard > 100000 || Fixed.Contains(Key(u, v))) return false;
                    cross.Add(new[] { u, v });
                    int w = V[3 * t] != u && V[3 * t] != v ? V[3 * t] : V[3 * t + 1] != u && V[3 * t + 1] != v ? V[3 * t + 1] : V[3 * t + 2];
                    if (w == b) break;
                    double sw = Side(a, b, w);
                    if (Math.Abs(sw) <= Eps) return Enforce(a, w, border, depth + 1) && Enforce(w, b, border, depth + 1);
                    int gone;
                    if (sw < 0) { gone = u; u = w; } else { gone = v; v = w; }
                    t = N[3 * t + IndexOf(t, gone)];
                    if (t < 0) return false;
                }
                // Flip them away (Sloan): a crossing edge whose quad is not convex waits its turn.
                var queue = new Queue<int[]>(cross);
                for (int guard = 0; queue.Count > 0; guard++)
                {
                    if (guard > 100 * cross.Count + 1000) return false;
                    var e = queue.Dequeue();
                    if (!FindEdge(e[0], e[1], out int tt, out int kk)) continue;
                    if (!CanFlip(tt, kk, out int d)) { queue.Enqueue(e); continue; }
                    int c = V[3 * tt + kk];
                    Flip(tt, kk);
                    if (c != a && c != b && d != a && d != b && Orient(a, b, c) * Orient(a, b, d) < 0 && Orient(c, d, a) * Orient(c, d, b) < 0)
                        queue.Enqueue(new[] { c, d });
                }
                return FindEdge(a, b, out _, out _) && Fix(a, b, border);
            }

            bool Fix(int a, int b, bool border)
            {
                Fixed.Add(Key(a, b));
                if (border) Border.Add(Key(a, b));
                return true;
            }

            // ---- result ----

            // Parity of boundary crossings from the enclosing triangle: odd is inside the outline
            // and outside every hole.
            public bool[] Classify()
            {
                int n = TriCount;
                var depth = new int[n];
                for (int i = 0; i < n; i++) depth[i] = -1;
                var deque = new LinkedList<int>();
                for (int t = 0; t < n; t++)
                    if (V[3 * t] < First || V[3 * t + 1] < First || V[3 * t + 2] < First) { depth[t] = 0; deque.AddLast(t); }
                while (deque.Count > 0)
                {
                    int t = deque.First.Value;
                    deque.RemoveFirst();
                    for (int k = 0; k < 3; k++)
                    {
                        int u = N[3 * t + k];
                        if (u < 0 || depth[u] >= 0) continue;
                        bool wall = Border.Contains(Key(V[3 * t + (k + 1) % 3], V[3 * t + (k + 2) % 3]));
                        depth[u] = depth[t] + (wall ? 1 : 0);
                        if (wall) deque.AddLast(u); else deque.AddFirst(u);
                    }
                }
                var keep = new bool[n];
                for (int t = 0; t < n; t++) keep[t] = depth[t] % 2 == 1;
                return keep;
            }

            // Constrained Delaunay: flips every free edge between two kept triangles that fails
            // the circle test.
            public void FlipToDelaunay(bool[] keep)
            {
                var stack = new Stack<int>();
                for (int t = 0; t < keep.Length; t++) if (keep[t]) for (int k = 0; k < 3; k++) { stack.Push(t); stack.Push(k); }
                for (int guard = 0; stack.Count > 0 && guard < 50 * keep.Length + 1000; guard++)
                {
                    int k = stack.Pop(), t = stack.Pop();
                    int u = N[3 * t + k];
                    if (u < 0 || !keep[u] || Fixed.Contains(Key(V[3 * t + (k + 1) % 3], V[3 * t + (k + 2) % 3]))) continue;
                    if (!CanFlip(t, k, out int d) || !InCircle(V[3 * t], V[3 * t + 1], V[3 * t + 2], d)) continue;
                    Flip(t, k);
                    stack.Push(t); stack.Push(0); stack.Push(t); stack.Push(2);
                    stack.Push(u); stack.Push(0); stack.Push(u); stack.Push(2);
                }
            }

            // Moves each lattice point to the mean of its neighbours while its triangles stay
            // well oriented.
            public void Smooth(bool[] keep)
            {
                // Kept triangles of each vertex, packed: those of v are tris[start[v] .. start[v + 1]).
                var start = new int[X.Count + 1];
                for (int t = 0; t < keep.Length; t++) if (keep[t]) for (int k = 0; k < 3; k++) start[V[3 * t + k] + 1]++;
                for (int v = 0; v < X.Count; v++) start[v + 1] += start[v];
                var fill = (int[])start.Clone();
                var tris = new int[start[X.Count]];
                for (int t = 0; t < keep.Length; t++) if (keep[t]) for (int k = 0; k < 3; k++) tris[fill[V[3 * t + k]]++] = t;
                double minArea = 0.05 * H * H;
                for (int v = First; v < X.Count; v++)
                {
                    if (Flags[v] != Interior || start[v] == start[v + 1]) continue;
                    double sx = 0, sy = 0;
                    int cnt = 0;
                    for (int i = start[v]; i < start[v + 1]; i++)
                        for (int k = 0; k < 3; k++) { int w = V[3 * tris[i] + k]; if (w != v) { sx += X[w]; sy += Y[w]; cnt++; } }
                    double ox = X[v], oy = Y[v];
                    X[v] = sx / cnt; Y[v] = sy / cnt;
                    for (int i = start[v]; i < start[v + 1]; i++)
                        if (Orient(V[3 * tris[i]], V[3 * tris[i] + 1], V[3 * tris[i] + 2]) < minArea) { X[v] = ox; Y[v] = oy; break; }
                }
            }
        }
    }
}
