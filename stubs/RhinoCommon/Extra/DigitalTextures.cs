// Stand-in for RhinoCommon (Rhino can't be had here): splitting a mesh along polylines that lie on it, written from what
// GaltaLio's digital textures call (Mesh.SplitWithProjectedPolylines).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Mesh
    {
        /// <summary>
        /// Cuts the faces each polyline segment crosses along the plane through the segment and the mesh normal beside it,
        /// then returns the parts the polylines separate: faces that share an edge lying on no polyline stay together.
        /// Segments off the mesh cut nothing; with nothing to separate, the one part is the whole mesh.
        /// </summary>
        internal Mesh[] SplitAlongPolylines(IEnumerable<PolylineCurve> curves, double tolerance)
        {
            if (curves == null || F.Count == 0) return null;
            double tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
            var segments = new List<Line>();
            foreach (var pl in curves.Where(c => c != null).Select(c => c.ToPolyline()))
                for (int i = 0; i + 1 < pl.Count; i++) if (pl[i].DistanceTo(pl[i + 1]) > tol) segments.Add(new Line(pl[i], pl[i + 1]));
            var polys = F.Where(f => f.IsValid(V.Count)).Select(f => Enumerable.Range(0, f.CornerCount).Select(k => V[f[k]]).ToList()).ToList();
            foreach (var s in segments)
            {
                if (ClosestPoint(s.PointAt(0.5), out _, out Vector3d normal, 0) < 0) continue;
                var m = Vector3d.CrossProduct(s.Direction, normal);
                if (!m.Unitize()) continue;
                polys = polys.SelectMany(p => CutPolygon(p, s, m, tol)).ToList();
            }
            // Cut points are computed the same way from both faces of an edge, so equal positions weld exactly.
            var all = new Mesh(); var index = new Dictionary<Point3d, int>();
            int Vert(Point3d p) { if (!index.TryGetValue(p, out int i)) { i = all.V.Count; all.V.Add(p); index[p] = i; } return i; }
            foreach (var poly in polys)
            {
                var idx = poly.Select(Vert).ToList();
                if (idx.Count == 4) all.F.Add(new MeshFace(idx[0], idx[1], idx[2], idx[3]));
                else for (int k = 1; k + 1 < idx.Count; k++) all.F.Add(new MeshFace(idx[0], idx[k], idx[k + 1]));
            }
            bool OnPolyline(Point3d p) => segments.Any(s => s.DistanceTo(p, true) <= tol);
            var parent = Enumerable.Range(0, all.F.Count).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            var edges = new Dictionary<(int, int), int>();
            for (int fi = 0; fi < all.F.Count; fi++)
            {
                var f = all.F[fi]; int n = f.CornerCount;
                for (int k = 0; k < n; k++)
                {
                    int a = f[k], b = f[(k + 1) % n]; var key = a < b ? (a, b) : (b, a);
                    if (!edges.TryGetValue(key, out int other)) { edges[key] = fi; continue; }
                    var pa = all.V[a]; var pb = all.V[b];
                    if (OnPolyline(pa) && OnPolyline(pb) && OnPolyline(0.5 * (pa + pb))) continue;
                    int ra = Find(fi), rb = Find(other); if (ra != rb) parent[rb] = ra;
                }
            }
            var parts = Enumerable.Range(0, all.F.Count).GroupBy(Find).Select(g => all.SubMesh(g)).ToArray();
            foreach (var part in parts) part.Normals.ComputeNormals();
            return parts;
        }

        /// <summary>The polygon's two sides of the plane through the segment with normal m, when the chord runs along the segment; else the polygon.</summary>
        static IEnumerable<List<Point3d>> CutPolygon(List<Point3d> poly, Line segment, Vector3d m, double tol)
        {
            var d = poly.Select(p => (p - segment.From) * m).ToArray();
            if (d.All(x => x >= -tol) || d.All(x => x <= tol)) return new[] { poly };
            var sides = new[] { new List<Point3d>(), new List<Point3d>() }; var chord = new List<Point3d>();
            for (int i = 0; i < poly.Count; i++)
            {
                int j = (i + 1) % poly.Count;
                if (d[i] >= -tol) sides[0].Add(poly[i]);
                if (d[i] <= tol) sides[1].Add(poly[i]);
                if (Math.Abs(d[i]) <= tol) chord.Add(poly[i]);
                if (d[i] > tol && d[j] < -tol || d[i] < -tol && d[j] > tol)
                {
                    // Interpolated from the lesser end point, so the face on the other side of the edge gets the same point.
                    bool swap = Less(poly[j], poly[i]); Point3d p = swap ? poly[j] : poly[i], q = swap ? poly[i] : poly[j];
                    double dp = swap ? d[j] : d[i], dq = swap ? d[i] : d[j];
                    var x = p + dp / (dp - dq) * (q - p);
                    sides[0].Add(x); sides[1].Add(x); chord.Add(x);
                }
            }
            var t = chord.Select(x => segment.ClosestParameter(x)).ToList();
            bool along = chord.All(x => segment.DistanceTo(x, false) <= tol) && t.Max() > 1e-9 && t.Min() < 1 - 1e-9;
            return along ? sides.Where(s => s.Count >= 3).ToArray() : new[] { poly };
        }

        static bool Less(Point3d a, Point3d b) => a.X != b.X ? a.X < b.X : a.Y != b.Y ? a.Y < b.Y : a.Z < b.Z;
    }
}
