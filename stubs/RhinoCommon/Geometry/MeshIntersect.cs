// Stand-in for RhinoCommon (Rhino can't be had here): mesh intersections, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        public static Point3d[] MeshLine(Mesh mesh, Line line) => MeshLine(mesh, line, out int[] _);
        /// <summary>Points where the segment crosses the mesh, ordered along the line; hits on shared edges are reported once.</summary>
        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            faceIds = null; if (mesh == null || !line.IsValid) return null;
            var hits = new List<(double t, int face)>(); var d = line.Direction; var lb = line.BoundingBox;
            var tree = mesh.FaceTree(out var tris);
            tree.Query(b => MeshBuild.Overlaps(b, lb) && SegmentHitsBox(line, b), i =>
            {
                var t = tris[i];
                if (MeshBuild.RayTriangle(line.From, d, mesh.V[t.A], mesh.V[t.B], mesh.V[t.C], out double s) && s >= -1e-12 && s <= 1 + 1e-12) hits.Add((RhinoMath.Clamp(s, 0, 1), t.Face));
                return true;
            });
            hits.Sort((a, b) => a.t.CompareTo(b.t));
            var pts = new List<Point3d>(); var ids = new List<int>(); double tol = 1e-10 * Math.Max(1.0, line.Length);
            foreach (var h in hits)
            {
                var p = line.PointAt(h.t);
                if (pts.Count > 0 && pts[pts.Count - 1].DistanceTo(p) <= tol) continue;
                pts.Add(p); ids.Add(h.face);
            }
            faceIds = ids.ToArray(); return pts.ToArray();
        }

        static bool SegmentHitsBox(Line l, BoundingBox b)
        {
            double t0 = 0, t1 = 1; var o = l.From; var d = l.Direction;
            for (int k = 0; k < 3; k++)
            {
                double lo = b.Min[k] - 1e-9, hi = b.Max[k] + 1e-9;
                if (Math.Abs(d[k]) < 1e-300) { if (o[k] < lo || o[k] > hi) return false; continue; }
                double a = (lo - o[k]) / d[k], c = (hi - o[k]) / d[k]; if (a > c) { var x = a; a = c; c = x; }
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, c); if (t0 > t1) return false;
            }
            return true;
        }

        public static Point3d[] MeshPolyline(Mesh mesh, PolylineCurve curve, out int[] faceIds)
        {
            faceIds = new int[0]; if (mesh == null || curve == null || !curve.TryGetPolyline(out Polyline pl)) return new Point3d[0];
            var pts = new List<Point3d>(); var ids = new List<int>();
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                var seg = new Line(pl[i], pl[i + 1]); if (!seg.IsValid) continue;
                var hit = MeshLine(mesh, seg, out int[] f); if (hit == null) continue;
                for (int k = 0; k < hit.Length; k++) { if (pts.Count > 0 && pts[pts.Count - 1].DistanceTo(hit[k]) < 1e-10) continue; pts.Add(hit[k]); ids.Add(f[k]); }
            }
            faceIds = ids.ToArray(); return pts.ToArray();
        }

        /// <summary>Intersection segments of every crossing triangle pair.</summary>
        static Line[] MeshMeshSegments(Mesh meshA, Mesh meshB)
        {
            if (meshA == null || meshB == null) return new Line[0];
            var res = new List<Line>(); var tree = meshB.FaceTree(out var tb);
            foreach (var ta in meshA.Triangles())
            {
                Point3d a0 = meshA.V[ta.A], a1 = meshA.V[ta.B], a2 = meshA.V[ta.C]; var box = MeshBuild.TriangleBox(a0, a1, a2);
                tree.Query(b => MeshBuild.Overlaps(b, box), j =>
                {
                    var t = tb[j];
                    if (MeshBuild.TriTri(a0, a1, a2, meshB.V[t.A], meshB.V[t.B], meshB.V[t.C], out Line seg) && seg.From.DistanceTo(seg.To) > 0) res.Add(seg);
                    return true;
                });
            }
            return res.ToArray();
        }

        /// <summary>Intersection polylines: the triangle segments chained end to end within the tolerance.</summary>
        public static Polyline[] MeshMeshAccurate(Mesh meshA, Mesh meshB, double tolerance)
        {
            var segs = MeshMeshSegments(meshA, meshB); if (segs.Length == 0) return null;
            return Chain(segs.ToList(), Math.Max(tolerance, 1e-9)).ToArray();
        }

        static List<Polyline> Chain(List<Line> segs, double tol)
        {
            // segments running along an edge shared by two triangles come twice: keep one
            var seen = new HashSet<string>(); var unique = new List<Line>();
            string Key(Point3d p) => $"{Math.Round(p.X / tol)},{Math.Round(p.Y / tol)},{Math.Round(p.Z / tol)}";
            foreach (var l in segs) { string a = Key(l.From), b = Key(l.To); if (a == b) continue; if (seen.Add(string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a)) unique.Add(l); }
            segs = unique;
            var res = new List<Polyline>(); var used = new bool[segs.Count];
            var pts = new List<(Point3d p, int seg, bool start)>(); for (int i = 0; i < segs.Count; i++) { pts.Add((segs[i].From, i, true)); pts.Add((segs[i].To, i, false)); }
            var tree = new BoxTree(pts.Select(x => { var b = new BoundingBox(x.p, x.p); b.Inflate(tol); return b; }).ToList());
            int FindNext(Point3d p)
            {
                int found = -1; var q = new BoundingBox(p, p);
                tree.Query(b => MeshBuild.Overlaps(b, q), k => { if (!used[pts[k].seg] && pts[k].p.DistanceTo(p) <= tol) { found = k; return false; } return true; });
                return found;
            }
            for (int s = 0; s < segs.Count; s++)
            {
                if (used[s]) continue; used[s] = true; var pl = new List<Point3d> { segs[s].From, segs[s].To };
                for (int dir = 0; dir < 2; dir++)
                {
                    while (true)
                    {
                        var end = dir == 0 ? pl[pl.Count - 1] : pl[0]; int k = FindNext(end); if (k < 0) break;
                        var e = pts[k]; used[e.seg] = true; var other = e.start ? segs[e.seg].To : segs[e.seg].From;
                        if (dir == 0) pl.Add(other); else pl.Insert(0, other);
                        if (pl[0].DistanceTo(pl[pl.Count - 1]) <= tol && pl.Count > 3) break;
                    }
                }
                if (pl.Count > 3 && pl[0].DistanceTo(pl[pl.Count - 1]) <= tol) pl[pl.Count - 1] = pl[0];
                res.Add(new Polyline(pl));
            }
            return res;
        }

        /// <summary>Section of the mesh by the plane, chained through the topology edges it crosses.</summary>
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            if (mesh == null || mesh.F.Count == 0) return null;
            var t = mesh.Topo; int ntv = t.TtoV.Length; var pos = new Point3d[ntv]; var side = new double[ntv];
            for (int i = 0; i < ntv; i++) { pos[i] = mesh.V[t.TtoV[i][0]]; side[i] = plane.DistanceTo(pos[i]); if (side[i] == 0) side[i] = 1e-300; }
            var links = new Dictionary<int, List<int>>();
            void Link(int a, int b) { if (!links.TryGetValue(a, out var l)) links[a] = l = new List<int>(); l.Add(b); }
            for (int fi = 0; fi < mesh.F.Count; fi++)
            {
                var crossing = new List<int>();
                foreach (int e in t.FE[fi]) { if (e < 0) continue; var p = t.E[e]; if (side[p.I] > 0 != side[p.J] > 0) crossing.Add(e); }
                for (int k = 0; k + 1 < crossing.Count; k += 2) { Link(crossing[k], crossing[k + 1]); Link(crossing[k + 1], crossing[k]); }
            }
            if (links.Count == 0) return null;
            Point3d At(int e) { var p = t.E[e]; double s = side[p.I] / (side[p.I] - side[p.J]); return pos[p.I] + s * (pos[p.J] - pos[p.I]); }
            var visited = new HashSet<(int, int)>(); var res = new List<Polyline>();
            bool Free(int a, int b) => !visited.Contains((a, b));
            void Use(int a, int b) { visited.Add((a, b)); visited.Add((b, a)); }
            // open chains first (start at an end), then closed loops
            foreach (var start in links.Keys.OrderBy(k => links[k].Count == 1 ? 0 : 1).ToList())
            {
                while (links[start].Any(n => Free(start, n)))
                {
                    var chain = new List<int> { start }; int cur = start;
                    while (true)
                    {
                        int next = links[cur].FirstOrDefault(n => Free(cur, n)); if (!links[cur].Any(n => Free(cur, n))) break;
                        Use(cur, next); chain.Add(next); cur = next; if (cur == start) break;
                    }
                    res.Add(new Polyline(chain.Select(At)));
                }
            }
            return res.ToArray();
        }
    }
}
