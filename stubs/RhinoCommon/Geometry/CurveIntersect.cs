// Stand-in for RhinoCommon (Rhino can't be had here): curve, line and plane intersections, written from what the project calls.
// Curves are intersected as close polylines (box-pruned segment pairs), then refined on the real curves; Brep intersections are kernel work and fail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public partial class IntersectionEvent
    {
        public bool IsPoint { get; internal set; } = true;
        public bool IsOverlap => !IsPoint;
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
        internal static IntersectionEvent Point(Curve a, double ta, Curve b, double tb) => new IntersectionEvent { PointA = a.PointAt(ta), PointA2 = a.PointAt(ta), PointB = b.PointAt(tb), PointB2 = b.PointAt(tb), ParameterA = ta, ParameterB = tb, OverlapA = new Interval(ta, ta), OverlapB = new Interval(tb, tb) };
    }

    public partial class CurveIntersections : IEnumerable<IntersectionEvent>, IDisposable
    {
        readonly List<IntersectionEvent> m_events = new List<IntersectionEvent>();
        internal CurveIntersections() { }
        internal CurveIntersections(IEnumerable<IntersectionEvent> events) { m_events.AddRange(events); }
        public int Count => m_events.Count;
        public IntersectionEvent this[int index] => m_events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => m_events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Nothing is released here, while RhinoCommon frees the native event list on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public static partial class Intersection
    {
        // ---- lines and planes ----
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b)
        {
            a = b = 0; var d1 = lineA.Direction; var d2 = lineB.Direction; var r = lineA.From - lineB.From;
            double aa = d1 * d1, bb = d1 * d2, cc = d2 * d2, dd = d1 * r, ee = d2 * r, den = aa * cc - bb * bb;
            if (aa <= 0 || cc <= 0 || Math.Abs(den) <= 1e-14 * aa * cc) return false;
            a = (bb * ee - cc * dd) / den; b = (aa * ee - bb * dd) / den; return true;
        }
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            if (!LineLine(lineA, lineB, out a, out b)) return false;
            if (finiteSegments) SegSeg(lineA.From, lineA.To, lineB.From, lineB.To, out a, out b);
            return tolerance <= 0 || lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= tolerance;
        }
        /// <summary>Closest points of two finite segments (parameters in [0,1]).</summary>
        internal static void SegSeg(Point3d p1, Point3d q1, Point3d p2, Point3d q2, out double s, out double t)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2; double a = d1 * d1, e = d2 * d2, f = d2 * r;
            if (a <= 1e-300 && e <= 1e-300) { s = t = 0; return; }
            if (a <= 1e-300) { s = 0; t = RhinoMath.Clamp(f / e, 0, 1); return; }
            double c = d1 * r; if (e <= 1e-300) { t = 0; s = RhinoMath.Clamp(-c / a, 0, 1); return; }
            double b = d1 * d2, den = a * e - b * b; s = den > 1e-14 * a * e ? RhinoMath.Clamp((b * f - c * e) / den, 0, 1) : 0;
            t = (b * s + f) / e; if (t < 0) { t = 0; s = RhinoMath.Clamp(-c / a, 0, 1); } else if (t > 1) { t = 1; s = RhinoMath.Clamp((b - c) / a, 0, 1); }
        }

        // ---- curves ----
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) => new CurveIntersections(CurveCurveEvents(curveA, curveB, tolerance, overlapTolerance, false));
        public static CurveIntersections CurveSelf(Curve curve, double tolerance) => new CurveIntersections(CurveCurveEvents(curve, curve, tolerance, tolerance, true));
        public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
        {
            if (curve == null || !curve.IsValid || !line.IsValid) return new CurveIntersections();
            double lo = double.MaxValue, hi = double.MinValue; foreach (var c in curve.GetBoundingBox(false).GetCorners()) { double t = line.ClosestParameter(c); lo = Math.Min(lo, t); hi = Math.Max(hi, t); }
            lo -= 1; hi += 1; var lc = new LineCurve(new Line(line.PointAt(lo), line.PointAt(hi)), lo, hi);
            return new CurveIntersections(CurveCurveEvents(curve, lc, tolerance, overlapTolerance, false));
        }
        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            var res = new List<IntersectionEvent>(); if (curve == null || !curve.IsValid || !plane.IsValid) return new CurveIntersections(); double tol = Math.Max(tolerance, 1e-12);
            var pl = curve.Approximate(tol * 0.25, out List<double> ts); var d = pl.Select(p => plane.DistanceTo(p)).ToList();
            double F(double t) => plane.DistanceTo(curve.PointAt(t));
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                if (Math.Abs(d[i]) <= tol && Math.Abs(d[i + 1]) <= tol)
                {
                    int j = i; while (j + 1 < pl.Count && Math.Abs(d[j + 1]) <= tol) j++;
                    if (pl[i].DistanceTo(pl[j]) > tol) { var e = IntersectionEvent.Point(curve, ts[i], curve, ts[j]); e.IsPoint = false; e.ParameterB = 0; e.OverlapA = new Interval(ts[i], ts[j]); e.PointA2 = pl[j]; e.PointB = plane.ClosestPoint(e.PointA); e.PointB2 = plane.ClosestPoint(pl[j]); res.Add(e); i = j; continue; }
                }
                if (d[i] == 0 || (d[i] < 0) != (d[i + 1] < 0) || Math.Abs(d[i]) <= tol)
                {
                    double a = ts[i], b = ts[i + 1], fa = F(a), fb = F(b), t;
                    if (Math.Abs(fa) <= tol && (Math.Abs(fa) <= Math.Abs(fb) || (fa < 0) == (fb < 0))) t = a;
                    else if ((fa < 0) == (fb < 0)) continue;
                    else { for (int k = 0; k < 100 && b - a > 1e-15 * Math.Max(1, Math.Abs(b)); k++) { double m = 0.5 * (a + b), fm = F(m); if ((fm < 0) == (fa < 0)) { a = m; fa = fm; } else b = m; } t = 0.5 * (a + b); }
                    if (res.Count > 0 && res[res.Count - 1].IsPoint && curve.PointAt(res[res.Count - 1].ParameterA).DistanceTo(curve.PointAt(t)) <= tol) continue;
                    var p = curve.PointAt(t); res.Add(new IntersectionEvent { ParameterA = t, PointA = p, PointA2 = p, PointB = plane.ClosestPoint(p), PointB2 = plane.ClosestPoint(p), OverlapA = new Interval(t, t) });
                }
            }
            if (Math.Abs(d[d.Count - 1]) <= tol && (res.Count == 0 || curve.PointAt(res[res.Count - 1].IsPoint ? res[res.Count - 1].ParameterA : res[res.Count - 1].OverlapA.T1).DistanceTo(pl[pl.Count - 1]) > tol))
            { var p = pl[pl.Count - 1]; res.Add(new IntersectionEvent { ParameterA = ts[ts.Count - 1], PointA = p, PointA2 = p, PointB = plane.ClosestPoint(p), PointB2 = plane.ClosestPoint(p) }); }
            return new CurveIntersections(res);
        }

        static List<IntersectionEvent> CurveCurveEvents(Curve a, Curve b, double tolerance, double overlapTolerance, bool self)
        {
            var res = new List<IntersectionEvent>(); if (a == null || b == null || !a.IsValid || !b.IsValid) return res;
            double tol = Math.Max(tolerance, 1e-10), otol = Math.Max(overlapTolerance, tol);
            var pa = a.Approximate(tol * 0.25, out List<double> ta); Polyline pb; List<double> tb;
            if (self) { pb = pa; tb = ta; } else pb = b.Approximate(tol * 0.25, out tb);
            bool closedA = a.IsClosed; int na = pa.Count - 1, nb = pb.Count - 1;
            var pts = new List<(double sa, double sb)>(); var ovs = new List<(double a0, double a1, double b0, double b1)>();
            void Pair(int i, int j)
            {
                if (self && (j <= i + 1 || (closedA && i == 0 && j == na - 1))) return;
                var p1 = pa[i]; var q1 = pa[i + 1]; var p2 = pb[j]; var q2 = pb[j + 1]; var d1 = q1 - p1; var d2 = q2 - p2;
                double l1 = d1.Length, l2 = d2.Length;
                if (l1 > 0 && l2 > 0 && Vector3d.CrossProduct(d1, d2).Length <= 1e-6 * l1 * l2 && new Line(p2, q2).DistanceTo(p1, false) <= otol && new Line(p2, q2).DistanceTo(q1, false) <= otol)
                {
                    var u = d1 / l1; double s0 = RhinoMath.Clamp((p2 - p1) * u / l1, 0, 1), s1 = RhinoMath.Clamp((q2 - p1) * u / l1, 0, 1);
                    if (Math.Abs(s1 - s0) * l1 > tol)
                    {
                        double lo = Math.Min(s0, s1), hi = Math.Max(s0, s1); var l2l = new Line(p2, q2);
                        double bl = RhinoMath.Clamp(l2l.ClosestParameter(p1 + lo * d1), 0, 1), bh = RhinoMath.Clamp(l2l.ClosestParameter(p1 + hi * d1), 0, 1);
                        ovs.Add((ta[i] + lo * (ta[i + 1] - ta[i]), ta[i] + hi * (ta[i + 1] - ta[i]), tb[j] + bl * (tb[j + 1] - tb[j]), tb[j] + bh * (tb[j + 1] - tb[j]))); return;
                    }
                }
                SegSeg(p1, q1, p2, q2, out double s, out double t);
                if ((p1 + s * d1).DistanceTo(p2 + t * d2) <= tol) pts.Add((ta[i] + s * (ta[i + 1] - ta[i]), tb[j] + t * (tb[j + 1] - tb[j])));
            }
            BoundingBox Box(Polyline pl, int i0, int i1) { var bb = BoundingBox.Empty; for (int k = i0; k <= i1; k++) bb.Union(pl[k]); bb.Inflate(otol); return bb; }
            void Rec(int a0, int a1, int b0, int b1)
            {
                var ba = Box(pa, a0, a1 + 1); var bbx = Box(pb, b0, b1 + 1);
                if (ba.Min.X > bbx.Max.X || bbx.Min.X > ba.Max.X || ba.Min.Y > bbx.Max.Y || bbx.Min.Y > ba.Max.Y || ba.Min.Z > bbx.Max.Z || bbx.Min.Z > ba.Max.Z) return;
                if (a1 - a0 < 4 && b1 - b0 < 4) { for (int i = a0; i <= a1; i++) for (int j = b0; j <= b1; j++) Pair(i, j); return; }
                if (a1 - a0 >= b1 - b0) { int m = (a0 + a1) / 2; Rec(a0, m, b0, b1); Rec(m + 1, a1, b0, b1); }
                else { int m = (b0 + b1) / 2; Rec(a0, a1, b0, m); Rec(a0, a1, m + 1, b1); }
            }
            if (na > 0 && nb > 0) Rec(0, na - 1, 0, nb - 1);
            // merge overlaps that touch
            ovs.Sort((x, y) => x.a0.CompareTo(y.a0)); var merged = new List<(double a0, double a1, double b0, double b1)>();
            foreach (var o in ovs)
            {
                if (merged.Count > 0 && a.PointAt(merged[merged.Count - 1].a1).DistanceTo(a.PointAt(o.a0)) <= tol) { var m = merged[merged.Count - 1]; merged[merged.Count - 1] = (m.a0, Math.Max(m.a1, o.a1), m.b0, o.b1); }
                else merged.Add(o);
            }
            foreach (var o in merged)
            {
                var e = new IntersectionEvent { IsPoint = false, ParameterA = o.a0, ParameterB = o.b0, OverlapA = new Interval(o.a0, o.a1), OverlapB = new Interval(o.b0, o.b1), PointA = a.PointAt(o.a0), PointA2 = a.PointAt(o.a1), PointB = b.PointAt(o.b0), PointB2 = b.PointAt(o.b1) };
                res.Add(e);
            }
            bool linear = a.IsLinearKind && b.IsLinearKind;
            bool Leaves(double s0, double s1, Point3d q, bool inner) { double lo = Math.Min(s0, s1), hi = Math.Max(s0, s1); for (int k = 0; k <= na; k++) if ((ta[k] > lo && ta[k] < hi) == inner && pa[k].DistanceTo(q) > tol) return true; return false; }
            foreach (var c in pts)
            {
                double sa = c.sa, sb = c.sb; if (!linear) Refine(a, b, ref sa, ref sb);
                var p = a.PointAt(sa); if (p.DistanceTo(b.PointAt(sb)) > tol) { sa = c.sa; sb = c.sb; p = a.PointAt(sa); }
                if (merged.Any(o => sa >= o.a0 - 1e-12 && sa <= o.a1 + 1e-12)) continue;
                if (self && (!Leaves(sa, sb, p, true) || (closedA && !Leaves(sa, sb, p, false)))) continue; // both ends of a loop must leave the point, else it is one spot (or the seam)
                if (res.Any(e => e.IsPoint && e.PointA.DistanceTo(p) <= tol && (!self || Math.Abs(e.ParameterB - sb) <= 1e-9 * Math.Max(1, a.Domain.Length) || e.PointB.DistanceTo(b.PointAt(sb)) <= tol))) continue;
                if (self && sa > sb) { var tt = sa; sa = sb; sb = tt; }
                res.Add(IntersectionEvent.Point(a, sa, b, sb));
            }
            res.Sort((x, y) => x.ParameterA.CompareTo(y.ParameterA)); return res;
        }
        static void Refine(Curve a, Curve b, ref double s, ref double t)
        {
            var da = a.Domain; var db = b.Domain;
            for (int k = 0; k < 12; k++)
            {
                var f = a.PointAt(s) - b.PointAt(t); var ua = a.D1(s); var ub = b.D1(t);
                double m00 = ua * ua, m01 = -(ua * ub), m11 = ub * ub, g0 = ua * f, g1 = -(ub * f), det = m00 * m11 - m01 * m01;
                if (Math.Abs(det) <= 1e-20 * Math.Max(1e-300, m00 * m11)) break;
                double ds = (m11 * g0 - m01 * g1) / det, dt = (m00 * g1 - m01 * g0) / det;
                double ns = RhinoMath.Clamp(s - ds, da.Min, da.Max), nt = RhinoMath.Clamp(t - dt, db.Min, db.Max);
                if ((a.PointAt(ns) - b.PointAt(nt)).Length > f.Length) break; s = ns; t = nt;
                if (Math.Abs(ds) + Math.Abs(dt) <= 1e-15 * (1 + Math.Abs(s) + Math.Abs(t))) break;
            }
        }

        // ---- curve / surface: real for extrusions (and planar surfaces), empty otherwise ----
        public static CurveIntersections CurveSurface(Curve curve, Surface surface, double tolerance, double overlapTolerance)
        {
            var res = new List<IntersectionEvent>(); if (curve == null || surface == null || !curve.IsValid) return new CurveIntersections();
            if (surface is Extrusion ex && ex.Profile != null)
            {
                var dir = ex.PathDirection; double len = dir.Length; if (!dir.Unitize()) return new CurveIntersections();
                var pl = new Plane(ex.Profile.PointAtStart, dir); var proj = Transform.PlanarProjection(pl);
                var a2 = curve.ToNurbsCurve(); a2.Transform(proj); var b2 = Curve.ProjectToPlane(ex.Profile, pl);
                foreach (var e in CurveCurveEvents(a2, b2, tolerance, overlapTolerance, false))
                {
                    // Overlap events are dropped, so a curve lying along the extrusion wall yields
                    // no event here, while Rhino reports it as an overlap.
                    if (!e.IsPoint) continue; var pa = curve.PointAt(e.ParameterA); var pb = ex.Profile.PointAt(e.ParameterB); double v = (pa - pb) * dir;
                    if (v < -tolerance || v > len + tolerance) continue; v = RhinoMath.Clamp(v, 0, len);
                    res.Add(new IntersectionEvent { ParameterA = e.ParameterA, ParameterB = e.ParameterB, PointA = pa, PointA2 = pa, PointB = pb + v * dir, PointB2 = pb + v * dir, OverlapA = new Interval(e.ParameterA, e.ParameterA) });
                }
            }
            return new CurveIntersections(res);
        }
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints) { overlapCurves = new Curve[0]; intersectionPoints = new Point3d[0]; return false; }
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints, out double[] curveParameters) { curveParameters = new double[0]; return CurveBrep(curve, brep, tolerance, out overlapCurves, out intersectionPoints); }
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints) { intersectionCurves = null; intersectionPoints = null; return false; }
        public static bool BrepSurface(Brep brep, Surface surface, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints) { intersectionCurves = null; intersectionPoints = null; return false; }
    }
}
