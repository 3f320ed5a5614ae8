using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Callavo
{
    /// <summary>
    /// The mesh-repair kernel: welding, cleaning, orienting, hole filling and remeshing. The mesh is read into
    /// plain arrays of triangles (quads are split), worked on there, and written back as a new compacted mesh
    /// with its vertex normals recomputed; texture coordinates are carried along when the mesh has them.
    /// </summary>
    public static class MeshVoodoo
    {
        /// <summary>Removes faces with a repeated or missing vertex and the vertices no face uses.</summary>
        public static void Compact(Mesh mesh)
        {
            int n = mesh.Vertices.Count;
            var bad = new List<int>();
            for (int i = 0; i < mesh.Faces.Count; i++)
                if (!mesh.Faces[i].IsValid(n)) bad.Add(i);
            if (bad.Count > 0) mesh.Faces.DeleteFaces(bad, false);
            mesh.Vertices.CullUnused();
        }

        /// <summary>
        /// The repair chain: weld within tol, drop degenerate and duplicate faces, collapse edges shorter than
        /// minEdgeLength, orient, remove hidden triangles (removeMode 0 none, 1 interior, 2 occluded), erode thin
        /// boundary faces for erosionIterations and fill the holes left.
        /// </summary>
        public static Mesh AutoRepair(Mesh mesh, double tol, double minEdgeLength, int erosionIterations, int removeMode)
        {
            var s = Read(mesh);
            Weld(s, tol);
            Clean(s);
            while (Collapse(s, minEdgeLength, double.MaxValue, false)) { }
            Clean(s);
            Orient(s);
            RemoveHidden(s, removeMode);
            Erode(s, erosionIterations);
            Fill(s, MeanEdgeLength(s), true);
            return Write(s);
        }

        /// <summary>Fills every boundary loop and refines the fill towards the target edge length.</summary>
        public static Mesh FillHoles(Mesh mesh, double targetEdgeLength)
        {
            var s = Read(mesh);
            Weld(s, 0);
            Clean(s);
            Fill(s, targetEdgeLength > 0 ? targetEdgeLength : MeanEdgeLength(s), true);
            return Write(s);
        }

        /// <summary>Isotropic remesh towards the mesh's mean edge length; boundaries and sharp vertices stay.</summary>
        public static Mesh FastRemesh(Mesh mesh, int iterations)
        {
            var s = Read(mesh);
            Weld(s, 0);
            Clean(s);
            Remesh(s, MeanEdgeLength(s), iterations, true);
            Clean(s);
            return Write(s);
        }

        /// <summary>Gives each connected piece one winding; closed pieces face outwards.</summary>
        public static Mesh OrientTriangles(Mesh mesh)
        {
            var s = Read(mesh);
            Weld(s, 0);
            Clean(s);
            Orient(s);
            return Write(s);
        }

        /// <summary>Merges vertices within tol of each other, then closes what is still open with flat fills.</summary>
        public static Mesh StrongWeld(Mesh mesh, double tol)
        {
            var s = Read(mesh);
            Weld(s, tol);
            Clean(s);
            Fill(s, 0, false);
            return Write(s);
        }

        /// <summary>Triangles as vertex index triples (-1 marks a removed one), with a flag for those a pass may change.</summary>
        class Soup
        {
            public readonly List<Point3d> P = new List<Point3d>();
            public List<Point2f> UV;
            public readonly List<int> T = new List<int>();
            public readonly List<bool> Free = new List<bool>();
            public int Count => Free.Count;
            public bool Alive(int t) => T[3 * t] >= 0;
            public int Add(int a, int b, int c, bool free = true) { T.Add(a); T.Add(b); T.Add(c); Free.Add(free); return Free.Count - 1; }
            public int AddVertex(Point3d p, Point2f uv) { P.Add(p); UV?.Add(uv); return P.Count - 1; }
            public int[] Corners(int t) => new[] { T[3 * t], T[3 * t + 1], T[3 * t + 2] };
            public void Kill(int t) { T[3 * t] = T[3 * t + 1] = T[3 * t + 2] = -1; }
            public Vector3d Normal(int t) => Vector3d.CrossProduct(P[T[3 * t + 1]] - P[T[3 * t]], P[T[3 * t + 2]] - P[T[3 * t]]);
            public Point2f Mid(int a, int b) => UV == null ? new Point2f(0f, 0f) : new Point2f((UV[a].X + UV[b].X) / 2, (UV[a].Y + UV[b].Y) / 2);
        }

        static Soup Read(Mesh mesh)
        {
            var m = mesh.DuplicateMesh();
            Compact(m);
            var s = new Soup();
            s.P.AddRange(m.Vertices.ToPoint3dArray());
            if (m.TextureCoordinates.Count == s.P.Count) s.UV = m.TextureCoordinates.ToList();
            foreach (var f in m.Faces)
            {
                if (f.IsTriangle) s.Add(f.A, f.B, f.C);
                else if (s.P[f.A].DistanceTo(s.P[f.C]) <= s.P[f.B].DistanceTo(s.P[f.D])) { s.Add(f.A, f.B, f.C); s.Add(f.A, f.C, f.D); }
                else { s.Add(f.A, f.B, f.D); s.Add(f.B, f.C, f.D); }
            }
            return s;
        }

        static Mesh Write(Soup s)
        {
            var mesh = new Mesh();
            var map = Enumerable.Repeat(-1, s.P.Count).ToArray();
            for (int t = 0; t < s.Count; t++)
            {
                if (!s.Alive(t)) continue;
                for (int k = 0; k < 3; k++)
                {
                    int v = s.T[3 * t + k];
                    if (map[v] >= 0) continue;
                    map[v] = mesh.Vertices.Add(s.P[v]);
                    if (s.UV != null) mesh.TextureCoordinates.Add(s.UV[v]);
                }
                mesh.Faces.AddFace(map[s.T[3 * t]], map[s.T[3 * t + 1]], map[s.T[3 * t + 2]]);
            }
            mesh.Normals.ComputeNormals();
            Compact(mesh);
            return mesh;
        }

        static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>Spreads the edge keys over the hash range: long's own hash (high ^ low half) puts neighbouring vertex pairs together.</summary>
        class KeyComparer : IEqualityComparer<long>
        {
            public static readonly KeyComparer Instance = new KeyComparer();
            public bool Equals(long x, long y) => x == y;
            public int GetHashCode(long key) => unchecked((int)((ulong)(key * -7046029254386353131L) >> 32));
        }

        /// <summary>Each undirected edge with the triangles on it.</summary>
        static Dictionary<long, List<int>> EdgeMap(Soup s)
        {
            var map = new Dictionary<long, List<int>>(KeyComparer.Instance);
            for (int t = 0; t < s.Count; t++)
            {
                if (!s.Alive(t)) continue;
                for (int k = 0; k < 3; k++)
                {
                    long key = Key(s.T[3 * t + k], s.T[3 * t + (k + 1) % 3]);
                    if (!map.TryGetValue(key, out var list)) map[key] = list = new List<int>(2);
                    list.Add(t);
                }
            }
            return map;
        }

        static List<int>[] VertexFaces(Soup s)
        {
            var vf = new List<int>[s.P.Count];
            for (int i = 0; i < vf.Length; i++) vf[i] = new List<int>();
            for (int t = 0; t < s.Count; t++)
                if (s.Alive(t)) for (int k = 0; k < 3; k++) vf[s.T[3 * t + k]].Add(t);
            return vf;
        }

        static bool Runs(Soup s, int t, int a, int b)
        {
            for (int k = 0; k < 3; k++) if (s.T[3 * t + k] == a && s.T[3 * t + (k + 1) % 3] == b) return true;
            return false;
        }

        static int Opposite(Soup s, int t, int a, int b)
        {
            for (int k = 0; k < 3; k++) { int v = s.T[3 * t + k]; if (v != a && v != b) return v; }
            return -1;
        }

        static void FlipFace(Soup s, int t) { int b = s.T[3 * t + 1]; s.T[3 * t + 1] = s.T[3 * t + 2]; s.T[3 * t + 2] = b; }

        static void Purge(Soup s)
        {
            int n = 0;
            for (int t = 0; t < s.Count; t++)
            {
                if (!s.Alive(t)) continue;
                for (int k = 0; k < 3; k++) s.T[3 * n + k] = s.T[3 * t + k];
                s.Free[n++] = s.Free[t];
            }
            s.T.RemoveRange(3 * n, s.T.Count - 3 * n);
            s.Free.RemoveRange(n, s.Free.Count - n);
        }

        static double MeanEdgeLength(Soup s)
        {
            double sum = 0; int n = 0;
            foreach (long key in EdgeMap(s).Keys) { sum += s.P[(int)(key >> 32)].DistanceTo(s.P[(int)(key & 0xffffffff)]); n++; }
            return n > 0 ? sum / n : 1;
        }

        /// <summary>Greedy clustering on a spatial hash: a vertex joins the first cluster whose seed lies within tol; a cluster ends at its mean.</summary>
        static void Weld(Soup s, double tol)
        {
            tol = Math.Max(tol, 0);
            double cell = Math.Max(tol, 1e-9);
            var grid = new Dictionary<(long, long, long), List<int>>();
            var seeds = new List<int>(); var sums = new List<Vector3d>(); var counts = new List<int>();
            var cluster = new int[s.P.Count];
            for (int i = 0; i < s.P.Count; i++)
            {
                var p = s.P[i];
                long x = (long)Math.Floor(p.X / cell), y = (long)Math.Floor(p.Y / cell), z = (long)Math.Floor(p.Z / cell);
                int found = -1;
                for (long dx = -1; dx <= 1 && found < 0; dx++)
                    for (long dy = -1; dy <= 1 && found < 0; dy++)
                        for (long dz = -1; dz <= 1 && found < 0; dz++)
                            if (grid.TryGetValue((x + dx, y + dy, z + dz), out var list))
                                foreach (int c in list) if (s.P[seeds[c]].DistanceTo(p) <= tol) { found = c; break; }
                if (found < 0)
                {
                    found = seeds.Count; seeds.Add(i); sums.Add(Vector3d.Zero); counts.Add(0);
                    if (!grid.TryGetValue((x, y, z), out var list)) grid[(x, y, z)] = list = new List<int>();
                    list.Add(found);
                }
                cluster[i] = found; sums[found] += (Vector3d)p; counts[found]++;
            }
            var uv = s.UV?.ToList();
            s.P.Clear(); s.UV?.Clear();
            for (int c = 0; c < seeds.Count; c++) { s.P.Add((Point3d)(sums[c] / counts[c])); s.UV?.Add(uv[seeds[c]]); }
            for (int i = 0; i < s.T.Count; i++) if (s.T[i] >= 0) s.T[i] = cluster[s.T[i]];
        }

        /// <summary>Drops triangles that use a vertex twice and triangles over the same three vertices as an earlier one.</summary>
        static void Clean(Soup s)
        {
            var seen = new HashSet<(int, int, int)>();
            for (int t = 0; t < s.Count; t++)
            {
                if (!s.Alive(t)) continue;
                int a = s.T[3 * t], b = s.T[3 * t + 1], c = s.T[3 * t + 2];
                if (a == b || b == c || c == a) { s.Kill(t); continue; }
                var v = new[] { a, b, c };
                Array.Sort(v);
                if (!seen.Add((v[0], v[1], v[2]))) s.Kill(t);
            }
            Purge(s);
        }

        /// <summary>
        /// Breadth-first over the manifold edges: a neighbour running along the shared edge the same way is flipped.
        /// A closed piece is then turned outwards by its signed volume; an open one keeps the winding most of its area had.
        /// </summary>
        static void Orient(Soup s)
        {
            var edges = EdgeMap(s);
            var seen = new bool[s.Count]; var flipped = new bool[s.Count];
            for (int seed = 0; seed < s.Count; seed++)
            {
                if (seen[seed] || !s.Alive(seed)) continue;
                var piece = new List<int> { seed }; seen[seed] = true; bool closed = true;
                for (int i = 0; i < piece.Count; i++)
                {
                    int t = piece[i];
                    for (int k = 0; k < 3; k++)
                    {
                        int a = s.T[3 * t + k], b = s.T[3 * t + (k + 1) % 3];
                        var list = edges[Key(a, b)];
                        if (list.Count != 2) { closed = false; continue; }
                        int u = list[0] == t ? list[1] : list[0];
                        if (seen[u]) continue;
                        seen[u] = true; piece.Add(u);
                        if (Runs(s, u, a, b)) { FlipFace(s, u); flipped[u] = true; }
                    }
                }
                double measure = 0;
                foreach (int t in piece)
                    measure += closed ? (Vector3d)s.P[s.T[3 * t]] * Vector3d.CrossProduct((Vector3d)s.P[s.T[3 * t + 1]], (Vector3d)s.P[s.T[3 * t + 2]])
                                      : (flipped[t] ? -1 : 1) * s.Normal(t).Length;
                if (measure < 0) foreach (int t in piece) FlipFace(s, t);
            }
        }

        /// <summary>Closed loops of boundary edges, each walked against its triangle's winding so a fill continues that winding.</summary>
        static List<List<int>> BoundaryLoops(Soup s)
        {
            var next = new Dictionary<int, List<int>>();
            foreach (var e in EdgeMap(s))
            {
                if (e.Value.Count != 1) continue;
                int a = (int)(e.Key >> 32), b = (int)(e.Key & 0xffffffff);
                if (Runs(s, e.Value[0], b, a)) { int x = a; a = b; b = x; }
                if (!next.TryGetValue(b, out var list)) next[b] = list = new List<int>();
                list.Add(a);
            }
            var loops = new List<List<int>>();
            foreach (int start in next.Keys.ToList())
            {
                var path = new List<int> { start };
                var at = new Dictionary<int, int> { [start] = 0 };
                int v = start;
                while (next.TryGetValue(v, out var outs) && outs.Count > 0)
                {
                    int w = outs[outs.Count - 1]; outs.RemoveAt(outs.Count - 1);
                    if (at.TryGetValue(w, out int i))
                    {
                        // back at a vertex of the path: the part from it is one loop (a pinched boundary gives several)
                        loops.Add(path.GetRange(i, path.Count - i));
                        for (int j = i + 1; j < path.Count; j++) at.Remove(path[j]);
                        path.RemoveRange(i + 1, path.Count - i - 1);
                    }
                    else { at[w] = path.Count; path.Add(w); }
                    v = w;
                }
            }
            return loops.Where(l => l.Count >= 3).ToList();
        }

        /// <summary>Ear clipping in the loop's best-fit plane, the sharpest ear first, never along an edge the mesh has; what cannot be clipped gets a fan around its centre.</summary>
        static void FillLoop(Soup s, List<int> loop)
        {
            var n = Vector3d.Zero; var centre = Vector3d.Zero;
            for (int i = 0; i < loop.Count; i++)
            {
                Point3d p = s.P[loop[i]], q = s.P[loop[(i + 1) % loop.Count]];
                n += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
                centre += (Vector3d)p;
            }
            centre /= loop.Count;
            n.Unitize();
            var u = Vector3d.CrossProduct(n, Math.Abs(n.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis); u.Unitize();
            var w = Vector3d.CrossProduct(n, u);
            var xy = loop.Select(i => { var d = s.P[i] - (Point3d)centre; return new Point2d(d * u, d * w); }).ToList();
            double Cross(Point2d a, Point2d b, Point2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            var idx = Enumerable.Range(0, loop.Count).ToList();
            var edges = EdgeMap(s);
            while (idx.Count > 3)
            {
                int best = -1; double bestAngle = double.MaxValue;
                for (int k = 0; k < idx.Count; k++)
                {
                    int i0 = idx[(k + idx.Count - 1) % idx.Count], i1 = idx[k], i2 = idx[(k + 1) % idx.Count];
                    if (Cross(xy[i0], xy[i1], xy[i2]) <= 0 || edges.ContainsKey(Key(loop[i0], loop[i2]))) continue;
                    bool empty = true;
                    foreach (int j in idx)
                        if (j != i0 && j != i1 && j != i2 && Cross(xy[i0], xy[i1], xy[j]) >= 0 && Cross(xy[i1], xy[i2], xy[j]) >= 0 && Cross(xy[i2], xy[i0], xy[j]) >= 0) { empty = false; break; }
                    if (!empty) continue;
                    Vector2d d0 = xy[i0] - xy[i1], d2 = xy[i2] - xy[i1];
                    double angle = Math.Atan2(Math.Abs(d0.X * d2.Y - d0.Y * d2.X), d0.X * d2.X + d0.Y * d2.Y);
                    if (angle < bestAngle) { bestAngle = angle; best = k; }
                }
                if (best < 0) break;
                s.Add(loop[idx[(best + idx.Count - 1) % idx.Count]], loop[idx[best]], loop[idx[(best + 1) % idx.Count]]);
                idx.RemoveAt(best);
            }
            if (idx.Count == 3) { s.Add(loop[idx[0]], loop[idx[1]], loop[idx[2]]); return; }
            var c = Vector3d.Zero;
            foreach (int i in idx) c += (Vector3d)s.P[loop[i]];
            int ci = s.AddVertex((Point3d)(c / idx.Count), s.Mid(loop[idx[0]], loop[idx[idx.Count / 2]]));
            for (int k = 0; k < idx.Count; k++) s.Add(loop[idx[k]], loop[idx[(k + 1) % idx.Count]], ci);
        }

        /// <summary>Orients, fills every hole, refines the fills towards the edge length if asked (the rest stays), and orients again.</summary>
        static void Fill(Soup s, double edgeLength, bool refine)
        {
            Orient(s);
            for (int t = 0; t < s.Count; t++) s.Free[t] = false;
            foreach (var loop in BoundaryLoops(s)) FillLoop(s, loop);
            if (refine) Remesh(s, edgeLength, 3, false);
            Clean(s);
            Orient(s);
        }

        /// <summary>
        /// Vertices a pass may not move or remove: on a boundary or non-manifold edge, on a face that is not free,
        /// and (for features) where a face turns more than about 45 degrees from the vertex normal.
        /// </summary>
        static bool[] Pinned(Soup s, Dictionary<long, List<int>> edges, bool features)
        {
            var pin = new bool[s.P.Count];
            foreach (var e in edges)
                if (e.Value.Count != 2 || e.Value.Any(t => !s.Free[t])) pin[(int)(e.Key >> 32)] = pin[(int)(e.Key & 0xffffffff)] = true;
            if (!features) return pin;
            var vn = new Vector3d[s.P.Count];
            var fn = new Vector3d[s.Count];
            for (int t = 0; t < s.Count; t++)
            {
                if (!s.Alive(t)) continue;
                fn[t] = s.Normal(t); fn[t].Unitize();
                for (int k = 0; k < 3; k++) vn[s.T[3 * t + k]] += fn[t];
            }
            for (int v = 0; v < vn.Length; v++) vn[v].Unitize();
            for (int t = 0; t < s.Count; t++)
                if (s.Alive(t)) for (int k = 0; k < 3; k++) if (fn[t] * vn[s.T[3 * t + k]] < 0.7) pin[s.T[3 * t + k]] = true;
            return pin;
        }

        /// <summary>Split long edges, collapse short ones, flip towards valence 6 (4 on a boundary) and smooth; only free faces change.</summary>
        static void Remesh(Soup s, double edgeLength, int iterations, bool tangential)
        {
            for (int it = 0; it < iterations; it++)
            {
                while (Split(s, 4.0 / 3.0 * edgeLength)) { }
                while (Collapse(s, 0.8 * edgeLength, 4.0 / 3.0 * edgeLength, tangential)) { }
                Flip(s);
                Smooth(s, tangential);
            }
        }

        /// <summary>Splits edges of free triangles longer than maxLength at their midpoint, longest first and each triangle at most once a pass (a fill's rim edge splits its outer triangle too, which keeps its shape).</summary>
        static bool Split(Soup s, double maxLength)
        {
            var edges = EdgeMap(s);
            var used = new bool[s.Count]; bool any = false;
            double Length(long key) => s.P[(int)(key >> 32)].DistanceTo(s.P[(int)(key & 0xffffffff)]);
            foreach (var e in edges.Where(e => Length(e.Key) > maxLength).OrderByDescending(e => Length(e.Key)))
            {
                if (e.Value.Any(t => used[t]) || e.Value.All(t => !s.Free[t])) continue;
                int a = (int)(e.Key >> 32), b = (int)(e.Key & 0xffffffff);
                int m = s.AddVertex(0.5 * (s.P[a] + s.P[b]), s.Mid(a, b));
                foreach (int t in e.Value)
                {
                    used[t] = true;
                    int x = Runs(s, t, a, b) ? a : b, y = x == a ? b : a, c = Opposite(s, t, a, b);
                    s.T[3 * t] = x; s.T[3 * t + 1] = m; s.T[3 * t + 2] = c;
                    s.Add(m, y, c, s.Free[t]);
                }
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Collapses edges shorter than minLength into their pinned end or midpoint when the one-rings share only the
        /// edge's opposite vertices, no triangle turns over and no new edge exceeds maxLength; one collapse per one-ring a pass.
        /// </summary>
        static bool Collapse(Soup s, double minLength, double maxLength, bool features)
        {
            var edges = EdgeMap(s);
            var vf = VertexFaces(s);
            var pin = Pinned(s, edges, features);
            var locked = new bool[s.P.Count]; bool any = false;
            var mark = new int[s.P.Count]; int stamp = 0;
            foreach (var e in edges)
            {
                int a = (int)(e.Key >> 32), b = (int)(e.Key & 0xffffffff);
                if (locked[a] || locked[b] || s.P[a].DistanceTo(s.P[b]) >= minLength) continue;
                if (pin[b]) { if (pin[a]) continue; int x = a; a = b; b = x; }
                var target = pin[a] ? s.P[a] : 0.5 * (s.P[a] + s.P[b]);
                int shared = 0; stamp += 2;
                foreach (int t in vf[a]) foreach (int v in s.Corners(t)) mark[v] = stamp;
                foreach (int t in vf[b]) foreach (int v in s.Corners(t)) if (mark[v] == stamp) { mark[v] = stamp + 1; shared++; }
                if (shared != e.Value.Count + 2) continue;
                bool ok = true;
                foreach (int v in new[] { a, b })
                    foreach (int t in vf[v])
                    {
                        if (e.Value.Contains(t)) continue;
                        var before = s.Normal(t);
                        var old = s.P[v]; s.P[v] = target; var after = s.Normal(t); s.P[v] = old;
                        if (before * after <= 0 && before.Length > 0) ok = false;
                        for (int k = 0; k < 3; k++) if (s.T[3 * t + k] != v && s.P[s.T[3 * t + k]].DistanceTo(target) > maxLength) ok = false;
                    }
                if (!ok) continue;
                foreach (int t in vf[a].Concat(vf[b])) foreach (int v in s.Corners(t)) locked[v] = true;
                foreach (int t in vf[b])
                    if (e.Value.Contains(t)) s.Kill(t);
                    else for (int k = 0; k < 3; k++) if (s.T[3 * t + k] == b) s.T[3 * t + k] = a;
                if (s.UV != null && !pin[a]) s.UV[a] = s.Mid(a, b);
                s.P[a] = target;
                any = true;
            }
            Purge(s);
            return any;
        }

        /// <summary>Flips an edge between two free triangles when it lowers the valence deviation of its four vertices and the surface keeps its shape.</summary>
        static void Flip(Soup s)
        {
            var edges = EdgeMap(s);
            var valence = new int[s.P.Count]; var boundary = new bool[s.P.Count];
            foreach (var e in edges)
            {
                int a = (int)(e.Key >> 32), b = (int)(e.Key & 0xffffffff);
                valence[a]++; valence[b]++;
                if (e.Value.Count == 1) boundary[a] = boundary[b] = true;
            }
            int Deviation(int v, int d) => Math.Abs(valence[v] + d - (boundary[v] ? 4 : 6));
            var locked = new bool[s.P.Count];
            foreach (var e in edges)
            {
                if (e.Value.Count != 2) continue;
                int t1 = e.Value[0], t2 = e.Value[1];
                int a = (int)(e.Key >> 32), b = (int)(e.Key & 0xffffffff);
                if (!s.Free[t1] || !s.Free[t2] || locked[a] || locked[b]) continue;
                if (!Runs(s, t1, a, b)) { int x = a; a = b; b = x; }
                if (!Runs(s, t2, b, a)) continue;
                int c = Opposite(s, t1, a, b), d = Opposite(s, t2, a, b);
                if (locked[c] || locked[d] || edges.ContainsKey(Key(c, d))) continue;
                if (Deviation(a, -1) + Deviation(b, -1) + Deviation(c, 1) + Deviation(d, 1) >= Deviation(a, 0) + Deviation(b, 0) + Deviation(c, 0) + Deviation(d, 0)) continue;
                var n1 = s.Normal(t1); var n2 = s.Normal(t2);
                var m1 = Vector3d.CrossProduct(s.P[d] - s.P[a], s.P[c] - s.P[a]); var m2 = Vector3d.CrossProduct(s.P[b] - s.P[d], s.P[c] - s.P[d]);
                if (!n1.Unitize() || !n2.Unitize() || !m1.Unitize() || !m2.Unitize() || n1 * n2 < 0.8 || m1 * m2 < 0.8 || m1 * (n1 + n2) <= 0 || m2 * (n1 + n2) <= 0) continue;
                s.T[3 * t1] = a; s.T[3 * t1 + 1] = d; s.T[3 * t1 + 2] = c;
                s.T[3 * t2] = d; s.T[3 * t2 + 1] = b; s.T[3 * t2 + 2] = c;
                valence[a]--; valence[b]--; valence[c]++; valence[d]++;
                locked[a] = locked[b] = locked[c] = locked[d] = true;
            }
        }

        /// <summary>Moves each unpinned vertex half way to its neighbours' centroid, only within its tangent plane when asked.</summary>
        static void Smooth(Soup s, bool tangential)
        {
            var edges = EdgeMap(s);
            var pin = Pinned(s, edges, tangential);
            var sum = new Vector3d[s.P.Count]; var count = new int[s.P.Count]; var normal = new Vector3d[s.P.Count];
            foreach (long key in edges.Keys)
            {
                int a = (int)(key >> 32), b = (int)(key & 0xffffffff);
                sum[a] += (Vector3d)s.P[b]; sum[b] += (Vector3d)s.P[a]; count[a]++; count[b]++;
            }
            for (int t = 0; t < s.Count; t++)
                if (s.Alive(t)) for (int k = 0; k < 3; k++) normal[s.T[3 * t + k]] += s.Normal(t);
            var moved = s.P.ToArray();
            for (int v = 0; v < s.P.Count; v++)
            {
                if (pin[v] || count[v] == 0) continue;
                var d = (Point3d)(sum[v] / count[v]) - s.P[v];
                if (tangential && normal[v].Unitize()) d -= (d * normal[v]) * normal[v];
                moved[v] = s.P[v] + 0.5 * d;
            }
            s.P.Clear(); s.P.AddRange(moved);
        }

        /// <summary>Each iteration removes the boundary triangles with two open edges, or with one open edge and a sliver shape.</summary>
        static void Erode(Soup s, int iterations)
        {
            for (int it = 0; it < iterations; it++)
            {
                var edges = EdgeMap(s);
                var gone = new List<int>();
                for (int t = 0; t < s.Count; t++)
                {
                    if (!s.Alive(t)) continue;
                    int open = 0; double sq = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        int a = s.T[3 * t + k], b = s.T[3 * t + (k + 1) % 3];
                        if (edges[Key(a, b)].Count == 1) open++;
                        sq += s.P[a].DistanceToSquared(s.P[b]);
                    }
                    double quality = sq > 0 ? 2 * Math.Sqrt(3) * s.Normal(t).Length / sq : 0;
                    if (open >= 2 || open == 1 && quality < 0.1) gone.Add(t);
                }
                if (gone.Count == 0) break;
                foreach (int t in gone) s.Kill(t);
            }
            Purge(s);
        }

        /// <summary>
        /// Mode 1 removes interior triangles: the winding number (signed crossings of outward triangles) is at least one on
        /// both sides. Mode 2 removes occluded triangles: no axis ray from either side gets out without meeting another triangle.
        /// </summary>
        static void RemoveHidden(Soup s, int mode)
        {
            if ((mode != 1 && mode != 2) || s.Count == 0) return;
            var box = new BoundingBox(s.P);
            var grids = Enumerable.Range(0, 3).Select(ax => new AxisGrid(s, ax, box)).ToArray();
            double eps = 1e-6 * Math.Max(box.Diagonal.Length, 1e-9);
            var gone = new List<int>();
            for (int t = 0; t < s.Count; t++)
            {
                var n = s.Normal(t);
                if (!n.Unitize()) continue;
                var c = (Point3d)(((Vector3d)s.P[s.T[3 * t]] + (Vector3d)s.P[s.T[3 * t + 1]] + (Vector3d)s.P[s.T[3 * t + 2]]) / 3);
                bool hidden = true;
                foreach (int side in new[] { 1, -1 })
                {
                    var q = c + side * eps * n;
                    if (mode == 1)
                    {
                        int inside = 0;
                        for (int ax = 0; ax < 3; ax++) if (grids[ax].Winding(q, side * n[ax] >= 0 ? 1 : -1, t) >= 1) inside++;
                        if (inside < 2) hidden = false;
                    }
                    else
                        for (int ax = 0; ax < 3; ax++)
                            foreach (int dir in new[] { 1, -1 })
                                if (dir * side * n[ax] >= 0 && grids[ax].Crossings(q, dir, t) == 0) hidden = false;
                }
                if (hidden) gone.Add(t);
            }
            foreach (int t in gone) s.Kill(t);
            Purge(s);
        }

        /// <summary>Triangles binned by their extent across one axis, so a ray along that axis meets only those of its cell.</summary>
        class AxisGrid
        {
            readonly Soup m_s;
            readonly int m_ax, m_u, m_v, m_nu, m_nv;
            readonly double m_u0, m_v0, m_cell;
            readonly List<int>[] m_cells;

            public AxisGrid(Soup s, int ax, BoundingBox box)
            {
                m_s = s; m_ax = ax; m_u = (ax + 1) % 3; m_v = (ax + 2) % 3;
                m_u0 = box.Min[m_u]; m_v0 = box.Min[m_v];
                double du = box.Max[m_u] - m_u0, dv = box.Max[m_v] - m_v0;
                m_cell = Math.Max(Math.Max(du, dv) / Math.Max(1, Math.Sqrt(s.Count)), 1e-9);
                m_nu = (int)(du / m_cell) + 1; m_nv = (int)(dv / m_cell) + 1;
                m_cells = new List<int>[m_nu * m_nv];
                for (int t = 0; t < s.Count; t++)
                {
                    if (!s.Alive(t)) continue;
                    var pts = s.Corners(t).Select(v => s.P[v]).ToArray();
                    int u0 = Cell(pts.Min(p => p[m_u]), m_u0, m_nu), u1 = Cell(pts.Max(p => p[m_u]), m_u0, m_nu);
                    int v0 = Cell(pts.Min(p => p[m_v]), m_v0, m_nv), v1 = Cell(pts.Max(p => p[m_v]), m_v0, m_nv);
                    for (int i = u0; i <= u1; i++)
                        for (int j = v0; j <= v1; j++) (m_cells[i * m_nv + j] ?? (m_cells[i * m_nv + j] = new List<int>())).Add(t);
                }
            }

            int Cell(double x, double x0, int n) => Math.Min(n - 1, Math.Max(0, (int)((x - x0) / m_cell)));

            /// <summary>Sum over the triangles the ray from q along dir times the axis crosses: +1 leaving (normal along the ray), -1 entering.</summary>
            public int Winding(Point3d q, int dir, int skip) => Cross(q, dir, skip, true);
            public int Crossings(Point3d q, int dir, int skip) => Cross(q, dir, skip, false);

            int Cross(Point3d q, int dir, int skip, bool signed)
            {
                // a small odd offset keeps the ray off the triangles' shared edges
                q[m_u] += 0.618034e-7 * m_cell; q[m_v] += 0.414214e-7 * m_cell;
                var list = m_cells[Cell(q[m_u], m_u0, m_nu) * m_nv + Cell(q[m_v], m_v0, m_nv)];
                if (list == null) return 0;
                int sum = 0;
                foreach (int t in list)
                {
                    if (t == skip) continue;
                    Point3d a = m_s.P[m_s.T[3 * t]], b = m_s.P[m_s.T[3 * t + 1]], c = m_s.P[m_s.T[3 * t + 2]];
                    double area = (b[m_u] - a[m_u]) * (c[m_v] - a[m_v]) - (b[m_v] - a[m_v]) * (c[m_u] - a[m_u]);
                    if (area == 0) continue;
                    double wa = ((b[m_u] - q[m_u]) * (c[m_v] - q[m_v]) - (b[m_v] - q[m_v]) * (c[m_u] - q[m_u])) / area;
                    double wb = ((c[m_u] - q[m_u]) * (a[m_v] - q[m_v]) - (c[m_v] - q[m_v]) * (a[m_u] - q[m_u])) / area;
                    double wc = 1 - wa - wb;
                    if (wa < 0 || wb < 0 || wc < 0) continue;
                    double depth = wa * a[m_ax] + wb * b[m_ax] + wc * c[m_ax];
                    if ((depth - q[m_ax]) * dir <= 0) continue;
                    sum += signed ? Math.Sign(area) * dir : 1;
                }
                return sum;
            }
        }
    }
}
