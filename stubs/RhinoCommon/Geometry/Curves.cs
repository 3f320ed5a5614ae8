// Stand-in for RhinoCommon (Rhino can't be had here): curves (base Curve, LineCurve, PolylineCurve, ArcCurve, PolyCurve), written from what the project calls.
// Evaluation, length, closest point, division, trimming, joining and planar offsets are real; curve booleans and mesh projection are done on sampled polylines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>
    /// Models planar and 3D curves as an abstract Curve whose subclasses (line, polyline, arc,
    /// chain of segments) supply only domain, evaluation, first derivative, span breaks, trim,
    /// reverse, transform and copy, while the base builds everything else on top of them. The base
    /// keeps a cached sample set of parameters, points and running arc length, measured with
    /// 8-point Gauss-Legendre quadrature and halved until two estimates agree. Length lookup,
    /// length-to-parameter inversion, closest point, division and containment all read that cache.
    /// Every mutator must therefore call Invalidate, or later queries would use stale samples.
    /// </summary>
    public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }
    public enum Continuity { None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5, C0_locus_continuous = 6, C1_locus_continuous = 7, C2_locus_continuous = 8, G1_locus_continuous = 9, G2_locus_continuous = 10, Cinfinity_continuous = 11, Gsmooth_continuous = 12 }

    public abstract partial class Curve
    {
        // ---- what each curve kind supplies ----
        public abstract Interval Domain { get; set; }
        public abstract Point3d PointAt(double t);
        internal abstract Vector3d D1(double t);
        /// <summary>Sorted parameters where the curve may bend sharply (vertices, knots); includes both domain ends.</summary>
        internal abstract double[] SpanBreaks();
        internal abstract Curve TrimInner(double t0, double t1);
        internal abstract void ReverseInner();
        internal abstract void TransformInner(Transform xf);
        internal abstract Curve DupInner();
        internal virtual int SamplesPerSpan => 8;
        internal virtual bool IsLinearKind => false;
        internal virtual void Eval2(double t, out Point3d p, out Vector3d d1, out Vector3d d2) { p = PointAt(t); d1 = D1(t); d2 = D2(t); }
        internal virtual Vector3d D2(double t)
        {
            var d = Domain; double h = 1e-5 * Math.Max(d.Length, 1e-9);
            double a = Math.Max(d.Min, t - h), b = Math.Min(d.Max, t + h); return b > a ? (D1(b) - D1(a)) / (b - a) : Vector3d.Zero;
        }

        public override ObjectType ObjectType => ObjectType.Curve;
        public virtual int Degree => 3;
        public virtual int SpanCount => Math.Max(1, SpanBreaks().Length - 1);
        public override bool IsValid => Domain.IsValid && Domain.IsIncreasing;
        public virtual bool IsClosed => IsValid && !IsLinearKindTwoPoint() && PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance;
        internal virtual bool IsLinearKindTwoPoint() => false;
        public virtual bool IsPeriodic => false;
        public Point3d PointAtStart => IsValid ? PointAt(Domain.T0) : Point3d.Unset;
        public Point3d PointAtEnd => IsValid ? PointAt(Domain.T1) : Point3d.Unset;
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);
        public Vector3d TangentAt(double t)
        {
            var v = D1(t); if (v.Length <= 1e-14) v = D2(t);
            if (v.Length <= 1e-14) { var d = Domain; double h = 1e-6 * d.Length; v = PointAt(Math.Min(d.Max, t + h)) - PointAt(Math.Max(d.Min, t - h)); }
            v.Unitize(); return v;
        }
        internal Vector3d CurvatureAt(double t)
        {
            var d1 = D1(t); var d2 = D2(t); double l2 = d1.SquareLength; if (l2 <= 1e-28) return Vector3d.Zero;
            return (d2 - ((d1 * d2) / l2) * d1) / l2;
        }
        public bool FrameAt(double t, out Plane plane)
        {
            var x = TangentAt(t); var k = CurvatureAt(t); var y = k - (k * x) * x;
            if (!y.Unitize()) { y = new Vector3d(); y.PerpendicularTo(x); y.Unitize(); }
            plane = new Plane(PointAt(t), x, y); return x.IsValid && !x.IsZero;
        }

        // ---- duplication, transform, box ----
        public Curve DuplicateCurve() => CopyBaseTo(DupInner());
        public override GeometryBase Duplicate() => DuplicateCurve();
        public override bool Transform(Transform xf) { TransformInner(xf); Invalidate(); return true; }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty; var s = Samples(); foreach (var p in s.P) b.Union(p);
            if (accurate && !IsLinearKind && IsValid) foreach (var t in DenseParams(4)) b.Union(PointAt(t));
            return b;
        }
        public bool Reverse() { ReverseInner(); Invalidate(); return true; }
        public virtual NurbsCurve ToNurbsCurve() => NurbsCurve.FitThrough(this);
        public NurbsCurve ToNurbsCurve(Interval subdomain) => Trim(subdomain)?.ToNurbsCurve();
        public bool SetStartPoint(Point3d p) => SetEndInner(p, true);
        public bool SetEndPoint(Point3d p) => SetEndInner(p, false);
        internal virtual bool SetEndInner(Point3d p, bool start) => false;

        // ---- cached samples: parameters, points and running length ----
        internal sealed class SampleSet
        {
            public double[] T; public Point3d[] P; public double[] L; BoundingBox[] m_chunks; public const int Chunk = 32;
            public BoundingBox[] Chunks
            {
                get
                {
                    if (m_chunks != null) return m_chunks; int n = Math.Max(1, (P.Length - 1 + Chunk - 1) / Chunk); var r = new BoundingBox[n];
                    for (int c = 0; c < n; c++) { var b = BoundingBox.Empty; for (int i = c * Chunk; i <= Math.Min(P.Length - 1, (c + 1) * Chunk); i++) b.Union(P[i]); r[c] = b; }
                    return m_chunks = r;
                }
            }
        }
        [NonSerialized] SampleSet m_samples;
        internal virtual void Invalidate() { m_samples = null; }
        internal SampleSet Samples()
        {
            if (m_samples != null) return m_samples; if (!IsValid) return new SampleSet { T = new[] { 0.0 }, P = new[] { Point3d.Unset }, L = new[] { 0.0 } };
            var ts = DenseParams(SamplesPerSpan); var s = new SampleSet { T = ts.ToArray(), P = new Point3d[ts.Count], L = new double[ts.Count] };
            for (int i = 0; i < ts.Count; i++) s.P[i] = PointAt(ts[i]);
            for (int i = 1; i < ts.Count; i++) s.L[i] = s.L[i - 1] + (IsLinearKind ? s.P[i - 1].DistanceTo(s.P[i]) : ArcLength(ts[i - 1], ts[i]));
            return m_samples = s;
        }
        List<double> DenseParams(int perSpan)
        {
            var br = SpanBreaks(); var ts = new List<double> { br[0] };
            for (int i = 1; i < br.Length; i++) { if (br[i] <= br[i - 1]) continue; for (int k = 1; k <= perSpan; k++) ts.Add(br[i - 1] + (br[i] - br[i - 1]) * k / perSpan); }
            return ts;
        }
        static readonly double[] s_gx = { -0.9602898564975363, -0.7966664774136267, -0.5255324099163290, -0.1834346424956498, 0.1834346424956498, 0.5255324099163290, 0.7966664774136267, 0.9602898564975363 };
        static readonly double[] s_gw = { 0.1012285362903763, 0.2223810344533745, 0.3137066458778873, 0.3626837833783620, 0.3626837833783620, 0.3137066458778873, 0.2223810344533745, 0.1012285362903763 };
        double Gauss(double a, double b) { double m = 0.5 * (a + b), h = 0.5 * (b - a), s = 0; for (int i = 0; i < 8; i++) s += s_gw[i] * D1(m + h * s_gx[i]).Length; return s * h; }
        internal double ArcLength(double a, double b, int depth = 0)
        {
            if (b <= a) return 0; double whole = Gauss(a, b), m = 0.5 * (a + b), halves = Gauss(a, m) + Gauss(m, b);
            if (depth >= 10 || Math.Abs(whole - halves) <= 1e-12 * Math.Max(1, halves)) return halves;
            return ArcLength(a, m, depth + 1) + ArcLength(m, b, depth + 1);
        }

        // ---- length ----
        public double GetLength() { var s = Samples(); return s.L[s.L.Length - 1]; }
        /// <summary>
        /// The fractional tolerance is ignored here and the cached sampled length is returned,
        /// whereas RhinoCommon uses the tolerance to control how precisely the length is computed.
        /// </summary>
        public double GetLength(double fractionalTolerance) => GetLength();
        public double GetLength(Interval subdomain) { double a = Math.Max(subdomain.Min, Domain.Min), b = Math.Min(subdomain.Max, Domain.Max); return b > a ? LengthAt(b) - LengthAt(a) : 0; }
        double LengthAt(double t)
        {
            var s = Samples(); int i = Array.BinarySearch(s.T, t); if (i >= 0) return s.L[i];
            i = ~i; if (i <= 0) return 0; if (i >= s.T.Length) return s.L[s.L.Length - 1];
            return s.L[i - 1] + (IsLinearKind ? s.P[i - 1].DistanceTo(PointAt(t)) : ArcLength(s.T[i - 1], t));
        }
        public bool LengthParameter(double segmentLength, out double t)
        {
            var s = Samples(); double total = s.L[s.L.Length - 1]; t = Domain.T0;
            if (segmentLength < -1e-9 * Math.Max(1, total) || segmentLength > total * (1 + 1e-9) + 1e-12) return false;
            segmentLength = RhinoMath.Clamp(segmentLength, 0, total);
            int i = Array.BinarySearch(s.L, segmentLength); if (i >= 0) { t = s.T[i]; return true; }
            i = ~i; if (i >= s.T.Length) { t = Domain.T1; return true; }
            double a = s.T[i - 1], b = s.T[i], r = segmentLength - s.L[i - 1], seg = s.L[i] - s.L[i - 1];
            if (IsLinearKind || seg <= 0) { t = seg > 0 ? a + (b - a) * r / seg : a; return true; }
            double lo = a, hi = b, x = a + (b - a) * r / seg;
            for (int k = 0; k < 60; k++)
            {
                double f = ArcLength(a, x) - r; if (Math.Abs(f) <= 1e-12 * Math.Max(1, total)) break;
                if (f > 0) hi = x; else lo = x;
                double sp = D1(x).Length; double xn = sp > 0 ? x - f / sp : 0.5 * (lo + hi); x = xn > lo && xn < hi ? xn : 0.5 * (lo + hi);
            }
            t = x; return true;
        }
        public bool NormalizedLengthParameter(double s, out double t) => LengthParameter(s * GetLength(), out t);
        public Point3d PointAtLength(double length) => LengthParameter(length, out double t) ? PointAt(t) : Point3d.Unset;
        public Point3d PointAtNormalizedLength(double length) => PointAtLength(RhinoMath.Clamp(length, 0, 1) * GetLength());

        // ---- closest point ----
        public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0.0);
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = Domain.T0; if (!IsValid || !testPoint.IsValid) return false;
            t = ClosestParameter(testPoint);
            return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }
        internal virtual double ClosestParameter(Point3d p)
        {
            var s = Samples(); int n = s.T.Length; if (n == 1) return s.T[0];
            int[] bi = { -1, -1, -1 }; double[] bd = { double.MaxValue, double.MaxValue, double.MaxValue }; var bu = new double[3];
            var chunks = s.Chunks; var order = new double[chunks.Length]; var idx = new int[chunks.Length];
            for (int c = 0; c < chunks.Length; c++) { order[c] = chunks[c].ClosestPoint(p).DistanceToSquared(p); idx[c] = c; }
            Array.Sort(order, idx);
            for (int oc = 0; oc < idx.Length && order[oc] < bd[2]; oc++)
            {
                int c = idx[oc];
                for (int i = c * SampleSet.Chunk; i < Math.Min(n - 1, (c + 1) * SampleSet.Chunk); i++)
                {
                    var a = s.P[i]; var d = s.P[i + 1] - a; var w = p - a; double l2 = d.SquareLength, u = l2 > 0 ? RhinoMath.Clamp((w * d) / l2, 0, 1) : 0; double dist = (w - u * d).SquareLength;
                    if (dist >= bd[2]) continue; int k = 2; while (k > 0 && dist < bd[k - 1]) { bd[k] = bd[k - 1]; bi[k] = bi[k - 1]; bu[k] = bu[k - 1]; k--; } bd[k] = dist; bi[k] = i; bu[k] = u;
                }
            }
            double best = double.MaxValue, bt = s.T[0];
            for (int c = 0; c < 3 && bi[c] >= 0; c++)
            {
                if (c > 0 && bd[c] > 4 * bd[0] + 1e-20) break; int i = bi[c]; if ((c > 0 && Math.Abs(i - bi[0]) <= 2) || (c > 1 && Math.Abs(i - bi[1]) <= 2)) continue;
                double t = RefineClosest(p, s.T[Math.Max(0, i - 1)], s.T[Math.Min(n - 1, i + 2)], s.T[i] + (s.T[i + 1] - s.T[i]) * bu[c]);
                double d = PointAt(t).DistanceToSquared(p); if (d < best) { best = d; bt = t; }
            }
            return bt;
        }
        double RefineClosest(Point3d p, double lo, double hi, double t)
        {
            if (IsLinearKind) return t;
            double F(double x) { Eval2(x, out Point3d c, out Vector3d v, out _); return v * (c - p); }
            double flo = F(lo), fhi = F(hi);
            if (flo >= 0 && fhi <= 0) return PointAt(lo).DistanceToSquared(p) <= PointAt(hi).DistanceToSquared(p) ? lo : hi;
            if (flo >= 0) return lo; if (fhi <= 0) return hi;
            double a = lo, b = hi; t = RhinoMath.Clamp(t, a, b);
            for (int k = 0; k < 100; k++)
            {
                Eval2(t, out Point3d c, out Vector3d d1, out Vector3d d2); var r = c - p; double f = d1 * r; if (f == 0) break;
                if (f < 0) a = t; else b = t;
                double df = d2 * r + d1 * d1, tn = df > 0 ? t - f / df : 0.5 * (a + b);
                if (!(tn > a && tn < b)) tn = 0.5 * (a + b);
                if (Math.Abs(tn - t) <= 1e-14 * Math.Max(1, Math.Abs(t)) || b - a <= 1e-14 * Math.Max(1, Math.Abs(b))) { t = tn; break; }
                t = tn;
            }
            return t;
        }

        // ---- division ----
        public double[] DivideByCount(int segmentCount, bool includeEnds) => DivideByCount(segmentCount, includeEnds, out Point3d[] _);
        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            points = null; if (segmentCount < 1 || !IsValid) return null;
            double total = GetLength(); bool closed = IsClosed; var ts = new List<double>();
            for (int k = 0; k <= segmentCount; k++)
            {
                if (!includeEnds && (k == 0 || k == segmentCount)) continue; if (closed && k == segmentCount) continue;
                double t = k == 0 ? Domain.T0 : k == segmentCount ? Domain.T1 : (LengthParameter(total * k / segmentCount, out double u) ? u : Domain.T1);
                ts.Add(t);
            }
            points = ts.Select(PointAt).ToArray(); return ts.ToArray();
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds) => DivideByLength(segmentLength, includeEnds, false, out Point3d[] _);
        public double[] DivideByLength(double segmentLength, bool includeEnds, out Point3d[] points) => DivideByLength(segmentLength, includeEnds, false, out points);
        public double[] DivideByLength(double segmentLength, bool includeEnds, bool reverse) => DivideByLength(segmentLength, includeEnds, reverse, out Point3d[] _);
        public double[] DivideByLength(double segmentLength, bool includeEnds, bool reverse, out Point3d[] points)
        {
            points = null; if (segmentLength <= 0 || !IsValid) return null;
            double total = GetLength(); if (segmentLength > total * (1 + 1e-12)) return null;
            var c = this; if (reverse) { c = DuplicateCurve(); c.Reverse(); }
            var ts = new List<double>(); if (includeEnds) ts.Add(c.Domain.T0);
            for (int k = 1; ; k++)
            {
                double s = k * segmentLength; if (s > total * (1 + 1e-10)) break;
                if (Math.Abs(s - total) <= 1e-10 * Math.Max(1, total)) { if (!c.IsClosed) ts.Add(c.Domain.T1); break; }
                if (c.LengthParameter(s, out double t)) ts.Add(t);
            }
            points = ts.Select(c.PointAt).ToArray();
            if (reverse) ts = ts.Select(t => -t).ToList();
            return ts.ToArray();
        }

        // ---- polylines ----
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            if (!IsValid) return null; var ts = AdaptiveParams(tolerance, angleTolerance, minimumLength, maximumLength);
            var pc = new PolylineCurve(ts.Select(PointAt)); pc.SetParams(ts); return pc;
        }
        internal List<double> AdaptiveParams(double tol, double angTol, double minEdge, double maxEdge)
        {
            if (tol <= 0) tol = 1e-3 * Math.Max(1, GetBoundingBox(false).Diagonal.Length);
            var br = SpanBreaks(); var res = new List<double> { br[0] };
            for (int i = 1; i < br.Length; i++)
            {
                double a = br[i - 1], b = br[i]; if (b <= a) continue;
                int n0 = IsLinearKind ? 1 : 4; double chord = PointAt(a).DistanceTo(PointAt(b));
                if (maxEdge > 0) n0 = Math.Max(n0, (int)Math.Ceiling((IsLinearKind ? chord : GetLength(new Interval(a, b))) / maxEdge - 1e-9));
                for (int k = 1; k <= n0; k++) { double s0 = a + (b - a) * (k - 1) / n0, s1 = a + (b - a) * k / n0; if (!IsLinearKind) Refine(s0, s1, tol, angTol, minEdge, maxEdge, 0, res); res.Add(s1); }
            }
            return res;
        }
        void Refine(double a, double b, double tol, double angTol, double minEdge, double maxEdge, int depth, List<double> res)
        {
            if (depth > 14) return; var pa = PointAt(a); var pb = PointAt(b); double m = 0.5 * (a + b); var pm = PointAt(m); double chord = pa.DistanceTo(pb);
            if (minEdge > 0 && chord < 2 * minEdge) return;
            bool split = new Line(pa, pb).DistanceTo(pm, true) > tol || new Line(pa, pb).DistanceTo(PointAt(a + 0.25 * (b - a)), true) > tol || (maxEdge > 0 && chord > maxEdge);
            if (!split && angTol > 0) split = Vector3d.VectorAngle(TangentAt(a), TangentAt(b)) > angTol;
            if (!split) return; Refine(a, m, tol, angTol, minEdge, maxEdge, depth + 1, res); res.Add(m); Refine(m, b, tol, angTol, minEdge, maxEdge, depth + 1, res);
        }
        /// <summary>A polyline close to the curve within tolerance, with the curve parameter of each vertex.</summary>
        internal Polyline Approximate(double tol, out List<double> ts)
        {
            if (TryGetPolyline(out Polyline pl, out double[] pr)) { ts = pr.ToList(); return pl; }
            ts = AdaptiveParams(tol, 0, 0, 0); return new Polyline(ts.Select(PointAt));
        }
        public virtual bool TryGetPolyline(out Polyline polyline) => TryGetPolyline(out polyline, out double[] _);
        public virtual bool TryGetPolyline(out Polyline polyline, out double[] parameters) { polyline = null; parameters = null; return false; }
        public bool IsPolyline() => TryGetPolyline(out Polyline _);
        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public bool IsLinear(double tolerance) { var l = new Line(PointAtStart, PointAtEnd); return l.IsValid && Samples().P.All(p => l.DistanceTo(p, true) <= tolerance); }
        public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance);
        public virtual bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = new Circle(); if (!IsClosed) return false; var pts = DenseParams(8).Select(PointAt).ToList();
            if (!Circle.TryFitCircleToPoints(pts, out circle)) return false; var c = circle; return pts.All(p => Math.Abs(c.Center.DistanceTo(p) - c.Radius) <= Math.Max(tolerance, 1e-9 * c.Radius) && Math.Abs(c.Plane.DistanceTo(p)) <= Math.Max(tolerance, 1e-9));
        }

        // ---- planarity and orientation ----
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out Plane _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset; if (!IsValid) return false; var pts = DenseParams(IsLinearKind ? 1 : 4).Select(PointAt).ToList();
            var dir = PointAtEnd - PointAtStart; if (dir.IsTiny()) dir = pts.Select(p => p - pts[0]).OrderByDescending(v => v.Length).First();
            if (Plane.FitPlaneToPoints(pts, out Plane pl, out double dev) != PlaneFitResult.Success || dev > Math.Max(tolerance, 1e-12 * Math.Max(1, GetBoundingBox(false).Diagonal.Length)))
            {
                if (!IsLinear(Math.Max(tolerance, 1e-10))) return false;
                var x = dir; x.Unitize(); var y = new Vector3d(); y.PerpendicularTo(x); plane = new Plane(PointAtStart, x, y); return true;
            }
            if (pl.ZAxis * Vector3d.ZAxis < 0 || (Math.Abs(pl.ZAxis.Z) < 1e-12 && pl.ZAxis.X + pl.ZAxis.Y < 0)) pl.Flip();
            pl.Origin = PointAtStart; plane = pl; return true;
        }
        public bool IsInPlane(Plane testPlane) => IsInPlane(testPlane, RhinoMath.ZeroTolerance);
        public bool IsInPlane(Plane testPlane, double tolerance) { if (!IsValid) return false; double tol = Math.Max(tolerance, 1e-12); return DenseParams(IsLinearKind ? 1 : 4).All(t => Math.Abs(testPlane.DistanceTo(PointAt(t))) <= tol); }
        public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Plane.WorldXY);
        public CurveOrientation ClosedCurveOrientation(Vector3d upDirection) => ClosedCurveOrientation(new Plane(Point3d.Origin, upDirection));
        public CurveOrientation ClosedCurveOrientation(Transform xform) { var c = DuplicateCurve(); c.Transform(xform); return c.ClosedCurveOrientation(); }
        public CurveOrientation ClosedCurveOrientation(Plane plane)
        {
            if (!IsClosed) return CurveOrientation.Undefined; double a = SignedArea(plane);
            return a > 1e-14 ? CurveOrientation.CounterClockwise : a < -1e-14 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }
        internal double SignedArea(Plane plane)
        {
            var pl = Approximate(1e-4 * Math.Max(1, GetBoundingBox(false).Diagonal.Length), out _); double a = 0;
            for (int i = 0; i < pl.Count; i++) { plane.ClosestParameter(pl[i], out double x0, out double y0); plane.ClosestParameter(pl[(i + 1) % pl.Count], out double x1, out double y1); a += x0 * y1 - x1 * y0; }
            return 0.5 * a;
        }
        public PointContainment Contains(Point3d testPoint) => Contains(testPoint, Plane.WorldXY, RhinoMath.ZeroTolerance);
        public PointContainment Contains(Point3d testPoint, Plane plane) => Contains(testPoint, plane, RhinoMath.ZeroTolerance);
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !testPoint.IsValid) return PointContainment.Unset;
            var flat = ProjectToPlane(this, plane); var q = plane.ClosestPoint(testPoint);
            if (flat.ClosestPoint(q, out double t) && flat.PointAt(t).DistanceTo(q) <= Math.Max(tolerance, 1e-12)) return PointContainment.Coincident;
            var pl = flat.Approximate(Math.Max(tolerance * 0.1, 1e-6 * Math.Max(1, GetBoundingBox(false).Diagonal.Length)), out _);
            return Polygon2d.Inside(pl, plane, q) ? PointContainment.Inside : PointContainment.Outside;
        }

        // ---- editing ----
        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);
        public Curve Trim(double t0, double t1)
        {
            if (!IsValid) return null; var d = Domain; double eps = 1e-12 * Math.Max(1, d.Length);
            t0 = RhinoMath.Clamp(t0, d.Min, d.Max); t1 = RhinoMath.Clamp(t1, d.Min, d.Max);
            if (Math.Abs(t1 - t0) <= eps) return null;
            if (t0 < t1) return CopyBaseTo(TrimInner(t0, t1));
            if (!IsClosed) return null;
            var a = t0 < d.T1 - eps ? TrimInner(t0, d.T1) : null; var b = t1 > d.T0 + eps ? TrimInner(d.T0, t1) : null;
            if (a == null) return b; if (b == null) return a;
            if (a is PolylineCurve pa && b is PolylineCurve pb)
            {
                var pts = pa.ToPolyline(); pts.AddRange(pb.ToPolyline().Skip(1)); var ts = new List<double>(); for (int i = 0; i < pa.PointCount; i++) ts.Add(pa.Parameter(i));
                for (int i = 1; i < pb.PointCount; i++) ts.Add(pb.Parameter(i) + d.Length); var r = new PolylineCurve(pts, ts); return CopyBaseTo(r);
            }
            var pc = new PolyCurve(); pc.AppendSegment(a); pc.AppendSegment(b); pc.Domain = new Interval(t0, t1 + d.Length); return CopyBaseTo(pc);
        }
        public Curve[] Split(double t) => Split(new[] { t });
        public Curve[] Split(IEnumerable<double> t)
        {
            if (!IsValid || t == null) return new Curve[0]; var d = Domain; double eps = 1e-9 * Math.Max(1, d.Length);
            var ps = t.Where(x => x > d.T0 + eps && x < d.T1 - eps).Distinct().OrderBy(x => x).ToList(); if (ps.Count == 0) return new Curve[0];
            var res = new List<Curve>(); bool closed = IsClosed && ps.Count > 1;
            if (!closed) { ps.Insert(0, d.T0); ps.Add(d.T1); }
            for (int i = 0; i + 1 < ps.Count; i++) { var c = Trim(ps[i], ps[i + 1]); if (c != null) res.Add(c); }
            if (closed) { var c = Trim(ps[ps.Count - 1], ps[0]); if (c != null) res.Add(c); }
            return res.ToArray();
        }
        public Curve Extend(Interval domain) => Extend(domain.T0, domain.T1);
        public virtual Curve Extend(double t0, double t1)
        {
            var d = Domain; if (t0 >= d.T0 && t1 <= d.T1) return Trim(t0, t1);
            double ls = t0 < d.T0 ? (d.T0 - t0) * D1(d.T0).Length : 0, le = t1 > d.T1 ? (t1 - d.T1) * D1(d.T1).Length : 0;
            return ExtendByLength(ls, le);
        }
        /// <summary>
        /// The extension style is ignored in this stub: both ends are always extended with straight
        /// tangent lines joined into a PolyCurve. RhinoCommon honours Arc and Smooth styles.
        /// </summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style) => side == CurveEnd.None ? DuplicateCurve() : ExtendByLength(side == CurveEnd.Start || side == CurveEnd.Both ? length : 0, side == CurveEnd.End || side == CurveEnd.Both ? length : 0);
        internal virtual Curve ExtendByLength(double startLength, double endLength)
        {
            if (!IsValid || IsClosed) return null; var pc = new PolyCurve();
            if (startLength > 0) pc.AppendSegment(new LineCurve(PointAtStart - startLength * TangentAtStart, PointAtStart));
            pc.AppendSegment(DuplicateCurve());
            if (endLength > 0) pc.AppendSegment(new LineCurve(PointAtEnd, PointAtEnd + endLength * TangentAtEnd));
            return pc;
        }
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true; double gap = PointAtStart.DistanceTo(PointAtEnd); if (tolerance > 0 && gap > tolerance) return false;
            bool ok = SetEndPoint(PointAtStart); Invalidate(); return ok && IsClosed;
        }
        public virtual bool ChangeClosedCurveSeam(double t) => false;
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue; double eps = 1e-9 * Math.Max(1, Domain.Length);
            foreach (var b in SpanBreaks())
            {
                if (b <= Math.Min(t0, t1) + eps || b >= Math.Max(t0, t1) - eps) continue;
                if (IsDiscontinuity(continuityType, b)) { t = b; return true; }
            }
            return false;
        }
        internal virtual bool IsDiscontinuity(Continuity c, double t)
        {
            if (c == Continuity.None) return false; var d = Domain; double h = 1e-9 * Math.Max(1, d.Length);
            Vector3d left = Vector3d.Zero, right = Vector3d.Zero; LeftRightD1(t, out left, out right); var pl = PointAt(t - h); var pr = PointAt(t + h);
            bool c0 = pl.DistanceTo(pr) <= 1e-6 * Math.Max(1, left.Length + right.Length);
            if (c == Continuity.C0_continuous || c == Continuity.C0_locus_continuous) return !c0;
            if (c == Continuity.C1_continuous || c == Continuity.C2_continuous || c == Continuity.C1_locus_continuous || c == Continuity.C2_locus_continuous) return !c0 || (left - right).Length > 1e-8 * Math.Max(1, left.Length);
            return !c0 || Vector3d.VectorAngle(left, right) > RhinoMath.DefaultAngleTolerance;
        }
        internal virtual void LeftRightD1(double t, out Vector3d left, out Vector3d right) { double h = 1e-9 * Math.Max(1, Domain.Length); left = D1(t - h); right = D1(t + h); }
        public Curve[] DuplicateSegments() => ExplodeInner();
        internal virtual Curve[] ExplodeInner() => new[] { DuplicateCurve() };
        public bool RemoveShortSegments(double tolerance) => RemoveShortInner(tolerance);
        internal virtual bool RemoveShortInner(double tolerance) => false;

        // ---- rebuild and fit ----
        public NurbsCurve Rebuild(int pointCount, int degree, bool preserveTangents) => NurbsCurve.LeastSquares(this, pointCount, degree, preserveTangents);
        /// <summary>
        /// The angle tolerance is ignored here. The loop only raises the control-point count of a
        /// least-squares rebuild until the sampled deviation is within fitTolerance, with a
        /// fallback of 1e-3 when fitTolerance is not positive. RhinoCommon also uses the angle
        /// tolerance when fitting.
        /// </summary>
        public Curve Fit(int degree, double fitTolerance, double angleTolerance)
        {
            if (!IsValid) return null; if (fitTolerance <= 0) fitTolerance = 1e-3; degree = Math.Max(1, degree);
            NurbsCurve best = null;
            for (int n = degree + 1; n <= 1024; n = Math.Max(n + 1, (int)(n * 1.5)))
            {
                best = Rebuild(n, degree, true); if (best == null) return null;
                double dev = DenseParams(4).Select(PointAt).Max(p => { best.ClosestPoint(p, out double u); return best.PointAt(u).DistanceTo(p); });
                if (dev <= fitTolerance) break;
            }
            return best;
        }

        // ---- offsets (planar, on a sampled polyline) ----
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle) => OffsetInner(plane.ZAxis, distance, tolerance);
        /// <summary>
        /// The corner style is ignored here as well. The side is chosen from the sign of the
        /// direction point's offset along tangent × normal at its closest point, and the offset is
        /// then the same sampled polyline as in OffsetInner.
        /// </summary>
        public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (!IsValid || !directionPoint.IsValid) return null; ClosestPoint(directionPoint, out double t);
            var side = Vector3d.CrossProduct(TangentAt(t), normal); double s = (directionPoint - PointAt(t)) * side;
            return OffsetInner(normal, s >= 0 ? Math.Abs(distance) : -Math.Abs(distance), tolerance);
        }
        Curve[] OffsetInner(Vector3d normal, double distance, double tolerance)
        {
            if (!IsValid || !normal.Unitize()) return null; if (distance == 0) return new[] { DuplicateCurve() };
            var pl = Approximate(Math.Max(tolerance, 1e-6) * 0.25, out _); bool closed = IsClosed && pl.Count > 3;
            if (closed && pl[0].DistanceTo(pl[pl.Count - 1]) <= 1e-12) pl.RemoveAt(pl.Count - 1);
            for (int i = pl.Count - 1; i > 0; i--) if (pl[i].DistanceTo(pl[i - 1]) <= 1e-12) pl.RemoveAt(i);
            int n = pl.Count; if (n < 2) return null; var res = new Polyline();
            Vector3d Side(int i) { var d = pl[(i + 1) % n] - pl[i]; var s = Vector3d.CrossProduct(d, normal); s.Unitize(); return s; }
            int segs = closed ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
                if (!hasPrev) { res.Add(pl[i] + distance * Side(i)); continue; }
                var sp = Side((i - 1 + segs) % segs); if (!hasNext) { res.Add(pl[i] + distance * sp); continue; }
                var sn = Side(i % segs); var bis = sp + sn; double c = bis.Length; if (c < 1e-9) { res.Add(pl[i] + distance * sn); continue; }
                bis /= c; double cosHalf = bis * sn; res.Add(pl[i] + (distance / Math.Max(cosHalf, 0.25)) * bis);
            }
            if (closed) res.Add(res[0]);
            return new Curve[] { new PolylineCurve(res) };
        }

        // ---- mesh projection ----
        public PolylineCurve PullToMesh(Mesh mesh, double tolerance)
        {
            if (mesh == null || !IsValid) return null; var pl = Dense(Math.Max(tolerance, 1e-6), mesh.GetBoundingBox(false).Diagonal.Length / 200); var res = new Polyline();
            foreach (var p in pl) { var q = mesh.ClosestPoint(p); if (q.IsValid && (res.Count == 0 || res[res.Count - 1].DistanceTo(q) > 1e-12)) res.Add(q); }
            return res.Count >= 2 ? new PolylineCurve(res) : null;
        }
        Polyline Dense(double tol, double maxEdge) => new Polyline(AdaptiveParams(tol, 0, 0, maxEdge).Select(PointAt));
        public static Curve[] ProjectToMesh(Curve curve, Mesh mesh, Vector3d direction, double tolerance) => ProjectToMesh(new[] { curve }, new[] { mesh }, direction, tolerance);
        public static Curve[] ProjectToMesh(Curve curve, IEnumerable<Mesh> meshes, Vector3d direction, double tolerance) => ProjectToMesh(new[] { curve }, meshes, direction, tolerance);
        public static Curve[] ProjectToMesh(IEnumerable<Curve> curves, IEnumerable<Mesh> meshes, Vector3d direction, double tolerance)
        {
            var res = new List<Curve>(); if (curves == null || meshes == null || !direction.Unitize()) return res.ToArray(); var ms = meshes.Where(m => m != null).ToList();
            foreach (var c in curves)
            {
                if (c == null || !c.IsValid) continue; var pl = c.Dense(Math.Max(tolerance, 1e-6) * 0.5, ms.Max(m => m.GetBoundingBox(false).Diagonal.Length) / 200);
                foreach (var m in ms)
                {
                    var box = m.GetBoundingBox(false); double reach = box.Diagonal.Length + pl.BoundingBox.Diagonal.Length + box.Center.DistanceTo(pl.BoundingBox.Center); var run = new Polyline();
                    foreach (var p in pl)
                    {
                        var hits = Intersect.Intersection.MeshLine(m, new Line(p - reach * direction, p + reach * direction));
                        if (hits != null && hits.Length > 0) { var q = hits.OrderBy(h => Math.Abs((h - p) * direction)).First(); if (run.Count == 0 || run[run.Count - 1].DistanceTo(q) > 1e-12) run.Add(q); }
                        else { if (run.Count >= 2) res.Add(new PolylineCurve(run)); run = new Polyline(); }
                    }
                    if (run.Count >= 2) res.Add(new PolylineCurve(run));
                }
            }
            return res.ToArray();
        }
        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null) return null; var c = curve is ArcCurve || curve is PolyCurve pc && pc.HasArcs ? (Curve)curve.ToNurbsCurve() : curve.DuplicateCurve();
            c.Transform(Geometry.Transform.PlanarProjection(plane)); return c;
        }

        // ---- statics: creation ----
        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points) => CreateControlPointCurve(points, 3);
        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree)
        {
            var pts = points?.ToList(); return pts == null || pts.Count < 2 ? null : NurbsCurve.Create(false, Math.Min(degree, pts.Count - 1), pts);
        }
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => CreateInterpolatedCurve(points, degree, CurveKnotStyle.Uniform);
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots) => NurbsCurve.Interpolate(points, degree, knots, Vector3d.Unset, Vector3d.Unset);
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots, Vector3d startTangent, Vector3d endTangent) => NurbsCurve.Interpolate(points, degree, knots, startTangent, endTangent);
        public static Curve[] CreateTweenCurvesWithMatching(Curve curve0, Curve curve1, int numCurves) => CreateTweenCurvesWithMatching(curve0, curve1, numCurves, RhinoMath.SqrtEpsilon);
        /// <summary>
        /// The tolerance is ignored and no structural matching takes place in this stub. Both
        /// curves are simply resampled at 64 equal arc-length steps and blended point by point.
        /// </summary>
        public static Curve[] CreateTweenCurvesWithMatching(Curve curve0, Curve curve1, int numCurves, double tolerance) => Tween(curve0, curve1, numCurves, 64);
        /// <summary>
        /// The tolerance argument is ignored here; only numSamples, raised to at least 2, controls
        /// the blend.
        /// </summary>
        public static Curve[] CreateTweenCurvesWithSampling(Curve curve0, Curve curve1, int numCurves, int numSamples, double tolerance) => Tween(curve0, curve1, numCurves, numSamples);
        static Curve[] Tween(Curve c0, Curve c1, int numCurves, int samples)
        {
            if (c0 == null || c1 == null || numCurves < 1 || !c0.IsValid || !c1.IsValid) return new Curve[0]; samples = Math.Max(samples, 2);
            int deg = Math.Max(c0.Degree, c1.Degree); bool closed = c0.IsClosed && c1.IsClosed; var res = new Curve[numCurves];
            var p0 = Enumerable.Range(0, samples + 1).Select(k => c0.PointAtNormalizedLength((double)k / samples)).ToList(); var p1 = Enumerable.Range(0, samples + 1).Select(k => c1.PointAtNormalizedLength((double)k / samples)).ToList();
            for (int j = 1; j <= numCurves; j++)
            {
                double f = (double)j / (numCurves + 1); var pts = p0.Select((p, k) => p + f * (p1[k] - p)).ToList();
                res[j - 1] = deg == 1 ? new PolylineCurve(pts) : NurbsCurve.Interpolate(pts, Math.Min(3, deg), closed ? CurveKnotStyle.ChordPeriodic : CurveKnotStyle.Chord, Vector3d.Unset, Vector3d.Unset);
            }
            return res;
        }

        // ---- statics: joining and comparison ----
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 0.0, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            if (inputCurves == null) return new Curve[0]; double tol = Math.Max(joinTolerance, RhinoMath.SqrtEpsilon);
            var pool = inputCurves.Where(c => c != null && c.IsValid).Select(c => c.DuplicateCurve()).ToList(); var used = new bool[pool.Count]; var res = new List<Curve>();
            // end points sorted by x, so a lookup scans only the tolerance band
            var ends = new List<(double x, Point3d p, int i, bool start)>();
            for (int i = 0; i < pool.Count; i++) if (!pool[i].IsClosed) { ends.Add((pool[i].PointAtStart.X, pool[i].PointAtStart, i, true)); ends.Add((pool[i].PointAtEnd.X, pool[i].PointAtEnd, i, false)); }
            ends.Sort((u, v) => u.x.CompareTo(v.x)); var xs = ends.Select(e => e.x).ToArray();
            (int i, bool rev) Find(Point3d at, bool atEnd)
            {
                int lo = Array.BinarySearch(xs, at.X - tol); if (lo < 0) lo = ~lo; while (lo > 0 && xs[lo - 1] >= at.X - tol) lo--;
                int bi = -1; bool brev = false; double bd = double.MaxValue;
                for (int k = lo; k < xs.Length && xs[k] <= at.X + tol; k++)
                {
                    var e = ends[k]; if (used[e.i]) continue; double d = e.p.DistanceTo(at); if (d > tol) continue;
                    bool rev = atEnd ? !e.start : e.start; if (rev && preserveDirection) continue;
                    if (d < bd || (d == bd && !rev && brev)) { bd = d; bi = e.i; brev = rev; }
                }
                return (bi, brev);
            }
            for (int s = 0; s < pool.Count; s++)
            {
                if (used[s]) continue; used[s] = true; var chain = new LinkedList<Curve>(); chain.AddLast(pool[s]);
                if (!pool[s].IsClosed)
                {
                    for (bool atEnd = true; ;)
                    {
                        var (bi, rev) = Find(atEnd ? chain.Last.Value.PointAtEnd : chain.First.Value.PointAtStart, atEnd);
                        if (bi < 0) { if (atEnd) { atEnd = false; continue; } break; }
                        used[bi] = true; if (rev) pool[bi].Reverse(); if (atEnd) chain.AddLast(pool[bi]); else chain.AddFirst(pool[bi]);
                        if (chain.Last.Value.PointAtEnd.DistanceTo(chain.First.Value.PointAtStart) <= tol) break;
                    }
                }
                res.Add(Chain(chain.ToList(), tol));
            }
            return res.ToArray();
        }
        static Curve Chain(List<Curve> parts, double tol)
        {
            if (parts.Count == 1) return parts[0];
            bool close = parts[parts.Count - 1].PointAtEnd.DistanceTo(parts[0].PointAtStart) <= tol;
            if (parts.All(p => p.TryGetPolyline(out _)))
            {
                var pts = new Polyline(); foreach (var p in parts) { p.TryGetPolyline(out Polyline pl); pts.AddRange(pts.Count == 0 ? pl : pl.Skip(1)); }
                if (close) pts[pts.Count - 1] = pts[0]; return new PolylineCurve(pts);
            }
            var pc = new PolyCurve(); foreach (var p in parts) pc.Append(p);
            if (close && pc.PointAtEnd.DistanceTo(pc.PointAtStart) > RhinoMath.ZeroTolerance) pc.SetEndPoint(pc.PointAtStart); return pc;
        }
        public static bool DoDirectionsMatch(Curve curveA, Curve curveB)
        {
            if (curveA == null || curveB == null || !curveA.IsValid || !curveB.IsValid) return false; double s = 0;
            for (int k = 0; k <= 16; k++)
            {
                curveA.NormalizedLengthParameter(k / 16.0, out double ta); var p = curveA.PointAt(ta);
                curveB.ClosestPoint(p, out double tb); s += curveA.TangentAt(ta) * curveB.TangentAt(tb);
            }
            return s >= 0;
        }
        /// <summary>
        /// The tolerance is ignored in this stub. Distances come from closest-point queries at 16
        /// samples per span, taken in both directions, so the reported extremes are only as good as
        /// that sampling, whereas RhinoCommon computes them to the given tolerance.
        /// </summary>
        public static bool GetDistancesBetweenCurves(Curve curveA, Curve curveB, double tolerance, out double maxDistance, out double maxDistanceParameterA, out double maxDistanceParameterB, out double minDistance, out double minDistanceParameterA, out double minDistanceParameterB)
        {
            maxDistance = minDistance = maxDistanceParameterA = maxDistanceParameterB = minDistanceParameterA = minDistanceParameterB = RhinoMath.UnsetValue;
            if (curveA == null || curveB == null || !curveA.IsValid || !curveB.IsValid) return false; double mx = -1, mn = double.MaxValue; var r = new double[4];
            void Scan(Curve a, Curve b, bool swap)
            {
                foreach (var t in a.DenseParams(16))
                {
                    var p = a.PointAt(t); b.ClosestPoint(p, out double u); double d = b.PointAt(u).DistanceTo(p);
                    double ta = swap ? u : t, tb = swap ? t : u;
                    if (d > mx) { mx = d; r[0] = ta; r[1] = tb; }
                    if (d < mn) { mn = d; r[2] = ta; r[3] = tb; }
                }
            }
            Scan(curveA, curveB, false); Scan(curveB, curveA, true);
            maxDistanceParameterA = r[0]; maxDistanceParameterB = r[1]; minDistanceParameterA = r[2]; minDistanceParameterB = r[3];
            maxDistance = mx; minDistance = mn; return true;
        }
        public static bool PlanarCurveCollision(Curve curveA, Curve curveB, Plane plane, double tolerance)
        {
            if (curveA == null || curveB == null) return false; var a = ProjectToPlane(curveA, plane); var b = ProjectToPlane(curveB, plane);
            return Intersect.Intersection.CurveCurve(a, b, Math.Max(tolerance, 1e-9), Math.Max(tolerance, 1e-9)).Count > 0;
        }

        // ---- planar curve booleans: nested closed curves only; crossing curves fail (null) ----
        public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, bool combineRegions, double tolerance)
        {
            var cs = curves?.Where(c => c != null).Select(c => ProjectToPlane(c, plane)).ToList(); if (cs == null || cs.Count == 0 || cs.Any(c => !c.IsClosed)) return null;
            for (int i = 0; i < cs.Count; i++) for (int j = i + 1; j < cs.Count; j++) if (Intersect.Intersection.CurveCurve(cs[i], cs[j], tolerance, tolerance).Count > 0) return null;
            var areas = cs.Select(c => Math.Abs(c.SignedArea(plane))).ToList(); var parent = new int[cs.Count];
            for (int i = 0; i < cs.Count; i++)
            {
                parent[i] = -1; double best = double.MaxValue;
                for (int j = 0; j < cs.Count; j++) if (j != i && areas[j] > areas[i] && areas[j] < best && cs[j].Contains(cs[i].PointAtStart, plane, tolerance) == PointContainment.Inside) { best = areas[j]; parent[i] = j; }
            }
            int Depth(int i) { int d = 0; while (parent[i] >= 0) { i = parent[i]; d++; } return d; }
            var r = new CurveBooleanRegions(plane);
            for (int i = 0; i < cs.Count; i++)
            {
                if (combineRegions && Depth(i) % 2 == 1) continue; var outer = cs[i].DuplicateCurve(); if (outer.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise) outer.Reverse();
                var region = new List<Curve> { outer }; var src = new List<int> { i };
                for (int j = 0; j < cs.Count; j++) if (parent[j] == i) { var h = cs[j].DuplicateCurve(); if (h.ClosedCurveOrientation(plane) == CurveOrientation.CounterClockwise) h.Reverse(); region.Add(h); src.Add(j); }
                r.Add(region, src);
            }
            return r;
        }

        // ---- text form, for CommonObject.ToJSON/FromJSON ----
        internal string ToJsonText() => "{\"type\":\"" + GetType().Name + "\",\"data\":\"" + string.Join(" ", Serialize().Select(x => x.ToString("R", CultureInfo.InvariantCulture))) + "\"}";
        internal virtual double[] Serialize() => ToNurbsCurve().Serialize();
        internal static Curve FromJsonText(string json)
        {
            if (string.IsNullOrEmpty(json)) return null; int a = json.IndexOf("\"type\":\""), b = json.IndexOf("\"data\":\""); if (a < 0 || b < 0) return null;
            string type = json.Substring(a + 8, json.IndexOf('"', a + 8) - a - 8); string data = json.Substring(b + 8, json.IndexOf('"', b + 8) - b - 8);
            var v = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray(); int k = 0;
            return Deserialize(type, v, ref k);
        }
        internal static Curve Deserialize(string type, double[] v, ref int k)
        {
            Point3d P(ref int i) { var p = new Point3d(v[i], v[i + 1], v[i + 2]); i += 3; return p; }
            switch (type)
            {
                case "LineCurve": { var a = P(ref k); var b = P(ref k); var c = new LineCurve(a, b); c.Domain = new Interval(v[k], v[k + 1]); k += 2; return c; }
                case "PolylineCurve": { int n = (int)v[k++]; var pts = new List<Point3d>(); var ts = new List<double>(); for (int i = 0; i < n; i++) { pts.Add(P(ref k)); ts.Add(v[k++]); } var c = new PolylineCurve(pts); c.SetParams(ts); return c; }
                case "ArcCurve": { var o = P(ref k); var x = P(ref k); var y = P(ref k); double r = v[k++], a0 = v[k++], a1 = v[k++]; var c = new ArcCurve(new Arc(new Circle(new Plane(o, (Vector3d)x, (Vector3d)y), r), new Interval(a0, a1))); c.Domain = new Interval(v[k], v[k + 1]); k += 2; return c; }
                case "PolyCurve": { int n = (int)v[k++]; var pc = new PolyCurve(); for (int i = 0; i < n; i++) { int tn = (int)v[k++]; pc.AppendSegment(Deserialize(tn == 0 ? "LineCurve" : tn == 1 ? "PolylineCurve" : tn == 2 ? "ArcCurve" : tn == 3 ? "PolyCurve" : "NurbsCurve", v, ref k)); } pc.Domain = new Interval(v[k], v[k + 1]); k += 2; return pc; }
                default: return NurbsCurve.Deserialize(v, ref k);
            }
        }
        internal static int TypeCode(Curve c) => c is LineCurve ? 0 : c is PolylineCurve ? 1 : c is ArcCurve ? 2 : c is PolyCurve ? 3 : 4;
    }


    /// <summary>Regions of a planar curve boolean: each region is an outer boundary (counter-clockwise) followed by its holes (clockwise).</summary>
    public partial class CurveBooleanRegions : IDisposable
    {
        readonly List<List<Curve>> m_regions = new List<List<Curve>>(); readonly List<List<int>> m_sources = new List<List<int>>();
        internal CurveBooleanRegions(Plane plane) { Plane = plane; }
        internal void Add(List<Curve> region, List<int> sources) { m_regions.Add(region); m_sources.Add(sources); }
        public Plane Plane { get; }
        public int RegionCount => m_regions.Count;
        public int BoundaryCount(int regionIndex) => m_regions[regionIndex].Count;
        public Curve[] RegionCurves(int regionIndex) => m_regions[regionIndex].Select(c => c.DuplicateCurve()).ToArray();
        public void Dispose() { }
    }
    /// <summary>Used by Mesh.Smooth.</summary>
    public enum SmoothingCoordinateSystem { World = 0, CPlane = 1, Object = 2 }

    /// <summary>Point-in-polygon in a plane (even-odd rule).</summary>
    static class Polygon2d
    {
        public static bool Inside(IList<Point3d> pl, Plane plane, Point3d q)
        {
            plane.ClosestParameter(q, out double qx, out double qy); bool inside = false; int n = pl.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                plane.ClosestParameter(pl[i], out double xi, out double yi); plane.ClosestParameter(pl[j], out double xj, out double yj);
                if ((yi > qy) != (yj > qy) && qx < (xj - xi) * (qy - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }
    }

    public partial class LineCurve
    {
        Line m_line; Interval m_dom;
        public LineCurve() : this(new Line(Point3d.Origin, new Point3d(1, 0, 0))) { }
        public LineCurve(Line line) { m_line = line; m_dom = new Interval(0, line.Length); }
        public LineCurve(Line line, double t0, double t1) { m_line = line; m_dom = new Interval(t0, t1); }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public LineCurve(Point2d from, Point2d to) : this(new Line(new Point3d(from.X, from.Y, 0), new Point3d(to.X, to.Y, 0))) { }
        public LineCurve(LineCurve other) { m_line = other.m_line; m_dom = other.m_dom; }
        public Line Line { get => m_line; set { m_line = value; Invalidate(); } }
        public override Interval Domain { get => m_dom; set { m_dom = value; Invalidate(); } }
        public override int Degree => 1;
        public override bool IsValid => m_line.IsValid && m_dom.IsIncreasing;
        internal override bool IsLinearKind => true;
        internal override bool IsLinearKindTwoPoint() => true;
        internal override int SamplesPerSpan => 1;
        public override Point3d PointAt(double t) => m_line.PointAt(m_dom.NormalizedParameterAt(t));
        internal override Vector3d D1(double t) => m_line.Direction / m_dom.Length;
        internal override Vector3d D2(double t) => Vector3d.Zero;
        internal override double[] SpanBreaks() => new[] { m_dom.T0, m_dom.T1 };
        internal override Curve TrimInner(double t0, double t1) => new LineCurve(new Line(PointAt(t0), PointAt(t1)), t0, t1);
        internal override void ReverseInner() { m_line.Flip(); m_dom = new Interval(-m_dom.T1, -m_dom.T0); }
        internal override void TransformInner(Transform xf) => m_line.Transform(xf);
        internal override Curve DupInner() => new LineCurve(this);
        internal override double ClosestParameter(Point3d p) => m_dom.ParameterAt(RhinoMath.Clamp(m_line.ClosestParameter(p), 0, 1));
        internal override bool SetEndInner(Point3d p, bool start) { if (start) m_line.From = p; else m_line.To = p; Invalidate(); return true; }
        public override bool TryGetPolyline(out Polyline polyline, out double[] parameters) { polyline = new Polyline(new[] { m_line.From, m_line.To }); parameters = new[] { m_dom.T0, m_dom.T1 }; return true; }
        public override NurbsCurve ToNurbsCurve() { var n = new NurbsCurve(3, false, 2, 2); n.Points.SetPoint(0, m_line.From); n.Points.SetPoint(1, m_line.To); n.Knots[0] = m_dom.T0; n.Knots[1] = m_dom.T1; return n; }
        internal override Curve ExtendByLength(double s, double e) { var d = m_line.UnitTangent; var l = new Line(m_line.From - s * d, m_line.To + e * d); double sc = m_dom.Length / m_line.Length; return new LineCurve(l, m_dom.T0 - s * sc, m_dom.T1 + e * sc); }
        internal override double[] Serialize() => new[] { m_line.FromX, m_line.FromY, m_line.FromZ, m_line.ToX, m_line.ToY, m_line.ToZ, m_dom.T0, m_dom.T1 };
    }

    public partial class PolylineCurve
    {
        readonly List<Point3d> m_pts = new List<Point3d>(); readonly List<double> m_t = new List<double>();
        public PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points) { m_pts.AddRange(points); for (int i = 0; i < m_pts.Count; i++) m_t.Add(i); }
        public PolylineCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters) { m_pts.AddRange(points); m_t.AddRange(parameters); }
        public PolylineCurve(PolylineCurve other) { m_pts.AddRange(other.m_pts); m_t.AddRange(other.m_t); }
        internal void SetParams(IList<double> ts) { m_t.Clear(); m_t.AddRange(ts); Invalidate(); }
        public int PointCount => m_pts.Count;
        public Point3d Point(int index) => m_pts[index];
        public void SetPoint(int index, Point3d point) { m_pts[index] = point; Invalidate(); }
        public double Parameter(int index) => m_t[index];
        public void SetParameter(int index, double parameter) { m_t[index] = parameter; Invalidate(); }
        public Polyline ToPolyline() => new Polyline(m_pts);
        public override Interval Domain
        {
            get => m_t.Count > 0 ? new Interval(m_t[0], m_t[m_t.Count - 1]) : Interval.Unset;
            set { var d = Domain; for (int i = 0; i < m_t.Count; i++) m_t[i] = value.ParameterAt(d.NormalizedParameterAt(m_t[i])); Invalidate(); }
        }
        public override int Degree => 1;
        public override bool IsValid => m_pts.Count >= 2 && m_t.Count == m_pts.Count && Domain.IsIncreasing && m_pts.Skip(1).Any(p => p.DistanceTo(m_pts[0]) > 0);
        public override bool IsClosed => m_pts.Count >= 4 && m_pts[0].DistanceTo(m_pts[m_pts.Count - 1]) <= RhinoMath.ZeroTolerance;
        internal override bool IsLinearKind => true;
        internal override int SamplesPerSpan => 1;
        int Seg(double t) { int i = m_t.BinarySearch(t); if (i < 0) i = ~i - 1; return RhinoMath.Clamp(i, 0, m_t.Count - 2); }
        public override Point3d PointAt(double t)
        {
            if (m_pts.Count == 0) return Point3d.Unset; if (m_pts.Count == 1) return m_pts[0]; int i = Seg(t); double dt = m_t[i + 1] - m_t[i];
            return dt > 0 ? m_pts[i] + ((t - m_t[i]) / dt) * (m_pts[i + 1] - m_pts[i]) : m_pts[i];
        }
        internal override Vector3d D1(double t)
        {
            if (m_pts.Count < 2) return Vector3d.Zero; int i = Seg(t);
            for (int k = i; k < m_pts.Count - 1; k++) if (m_pts[k + 1] != m_pts[k]) return (m_pts[k + 1] - m_pts[k]) / (m_t[k + 1] - m_t[k]);
            for (int k = i - 1; k >= 0; k--) if (m_pts[k + 1] != m_pts[k]) return (m_pts[k + 1] - m_pts[k]) / (m_t[k + 1] - m_t[k]);
            return Vector3d.Zero;
        }
        internal override Vector3d D2(double t) => Vector3d.Zero;
        internal override void LeftRightD1(double t, out Vector3d left, out Vector3d right)
        {
            int i = m_t.BinarySearch(t); if (i <= 0 || i >= m_t.Count - 1) { base.LeftRightD1(t, out left, out right); return; }
            left = (m_pts[i] - m_pts[i - 1]) / (m_t[i] - m_t[i - 1]); right = (m_pts[i + 1] - m_pts[i]) / (m_t[i + 1] - m_t[i]);
        }
        internal override double[] SpanBreaks() => m_t.ToArray();
        internal override double ClosestParameter(Point3d p)
        {
            double best = double.MaxValue, bt = m_t.Count > 0 ? m_t[0] : 0;
            for (int i = 0; i + 1 < m_pts.Count; i++)
            {
                var l = new Line(m_pts[i], m_pts[i + 1]); double s = RhinoMath.Clamp(l.ClosestParameter(p), 0, 1); double d = l.PointAt(s).DistanceToSquared(p);
                if (d < best) { best = d; bt = m_t[i] + s * (m_t[i + 1] - m_t[i]); }
            }
            return bt;
        }
        internal override Curve TrimInner(double t0, double t1)
        {
            var pts = new List<Point3d> { PointAt(t0) }; var ts = new List<double> { t0 };
            for (int i = 0; i < m_t.Count; i++) if (m_t[i] > t0 && m_t[i] < t1) { pts.Add(m_pts[i]); ts.Add(m_t[i]); }
            pts.Add(PointAt(t1)); ts.Add(t1); return new PolylineCurve(pts, ts);
        }
        internal override void ReverseInner() { m_pts.Reverse(); m_t.Reverse(); for (int i = 0; i < m_t.Count; i++) m_t[i] = -m_t[i]; }
        internal override void TransformInner(Transform xf) { for (int i = 0; i < m_pts.Count; i++) m_pts[i] = xf * m_pts[i]; }
        internal override Curve DupInner() => new PolylineCurve(this);
        internal override bool SetEndInner(Point3d p, bool start) { if (m_pts.Count == 0) return false; m_pts[start ? 0 : m_pts.Count - 1] = p; Invalidate(); return true; }
        public override bool TryGetPolyline(out Polyline polyline, out double[] parameters) { polyline = new Polyline(m_pts); parameters = m_t.ToArray(); return m_pts.Count >= 2; }
        public override NurbsCurve ToNurbsCurve()
        {
            if (m_pts.Count < 2) return null; var n = new NurbsCurve(3, false, 2, m_pts.Count);
            for (int i = 0; i < m_pts.Count; i++) { n.Points.SetPoint(i, m_pts[i]); n.Knots[i] = m_t[i]; }
            return n;
        }
        internal override Curve[] ExplodeInner() { var r = new List<Curve>(); for (int i = 0; i + 1 < m_pts.Count; i++) r.Add(new LineCurve(new Line(m_pts[i], m_pts[i + 1]), m_t[i], m_t[i + 1])); return r.ToArray(); }
        internal override bool RemoveShortInner(double tolerance)
        {
            bool closed = IsClosed; int before = m_pts.Count;
            for (int i = m_pts.Count - 1; i > 0 && m_pts.Count > 2; i--) if (m_pts[i].DistanceTo(m_pts[i - 1]) <= tolerance) { int r = i == m_pts.Count - 1 ? i - 1 : i; m_pts.RemoveAt(r); m_t.RemoveAt(r); }
            if (closed && m_pts.Count > 1) m_pts[m_pts.Count - 1] = m_pts[0]; Invalidate(); return m_pts.Count != before;
        }
        public override bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false; var d = Domain; var a = TrimInner(t, d.T1) as PolylineCurve; var b = TrimInner(d.T0, t) as PolylineCurve;
            if (t <= d.T0 || t >= d.T1) return true; var pts = a.m_pts.Concat(b.m_pts.Skip(1)).ToList(); double shift = d.T1 - d.T0;
            var ts = a.m_t.Concat(b.m_t.Skip(1).Select(x => x + shift)).ToList(); m_pts.Clear(); m_pts.AddRange(pts); m_t.Clear(); m_t.AddRange(ts); Invalidate(); return true;
        }
        internal override Curve ExtendByLength(double s, double e)
        {
            if (!IsValid || IsClosed) return null; var c = new PolylineCurve(this);
            if (s > 0) { var d = TangentAtStart; c.m_pts[0] = c.m_pts[0] - s * d; c.m_t[0] = m_t[0] - s * (m_t[1] - m_t[0]) / Math.Max(1e-300, m_pts[0].DistanceTo(m_pts[1])); }
            if (e > 0) { int n = m_pts.Count - 1; var d = TangentAtEnd; c.m_pts[n] = c.m_pts[n] + e * d; c.m_t[n] = m_t[n] + e * (m_t[n] - m_t[n - 1]) / Math.Max(1e-300, m_pts[n].DistanceTo(m_pts[n - 1])); }
            c.Invalidate(); return c;
        }
        internal override double[] Serialize() { var v = new List<double> { m_pts.Count }; for (int i = 0; i < m_pts.Count; i++) v.AddRange(new[] { m_pts[i].X, m_pts[i].Y, m_pts[i].Z, m_t[i] }); return v.ToArray(); }
    }

    public partial class ArcCurve
    {
        Arc m_arc; Interval m_dom;
        public ArcCurve() : this(new Circle(1.0)) { }
        public ArcCurve(Arc arc) { m_arc = arc; m_dom = arc.AngleDomain; }
        public ArcCurve(Arc arc, double t0, double t1) { m_arc = arc; m_dom = new Interval(t0, t1); }
        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }
        public ArcCurve(Circle circle, double t0, double t1) : this(new Arc(circle, 2 * Math.PI), t0, t1) { }
        public ArcCurve(ArcCurve other) { m_arc = other.m_arc; m_dom = other.m_dom; }
        public Arc Arc => m_arc;
        public override Interval Domain { get => m_dom; set { m_dom = value; Invalidate(); } }
        public override int Degree => 2;
        public override bool IsValid => m_arc.IsValid && m_dom.IsIncreasing;
        public override bool IsClosed => m_arc.IsCircle;
        double Ang(double t) => m_arc.AngleDomain.ParameterAt(m_dom.NormalizedParameterAt(t));
        public override Point3d PointAt(double t) => m_arc.PointAt(Ang(t));
        internal override Vector3d D1(double t) { double a = Ang(t), s = m_arc.Angle / m_dom.Length; var pl = m_arc.Plane; return (m_arc.Radius * s) * (-Math.Sin(a) * pl.XAxis + Math.Cos(a) * pl.YAxis); }
        internal override Vector3d D2(double t) { double a = Ang(t), s = m_arc.Angle / m_dom.Length; var pl = m_arc.Plane; return (-m_arc.Radius * s * s) * (Math.Cos(a) * pl.XAxis + Math.Sin(a) * pl.YAxis); }
        internal override double[] SpanBreaks() { int n = Math.Max(1, (int)Math.Ceiling(m_arc.Angle / (Math.PI / 8) - 1e-9)); return Enumerable.Range(0, n + 1).Select(k => m_dom.ParameterAt((double)k / n)).ToArray(); }
        internal override int SamplesPerSpan => 2;
        internal override double ClosestParameter(Point3d p)
        {
            m_arc.Plane.ClosestParameter(p, out double u, out double v); double a = Math.Atan2(v, u); var ad = m_arc.AngleDomain;
            while (a < ad.T0) a += 2 * Math.PI; while (a > ad.T0 + 2 * Math.PI) a -= 2 * Math.PI;
            if (a > ad.T1) a = p.DistanceTo(m_arc.PointAt(ad.T0)) <= p.DistanceTo(m_arc.PointAt(ad.T1)) ? ad.T0 : ad.T1;
            return m_dom.ParameterAt(ad.NormalizedParameterAt(a));
        }
        internal override Curve TrimInner(double t0, double t1) { var a = m_arc; a.AngleDomain = new Interval(Ang(t0), Ang(t1)); return new ArcCurve(a, t0, t1); }
        internal override void ReverseInner() { m_arc.Reverse(); m_dom = new Interval(-m_dom.T1, -m_dom.T0); }
        internal override void TransformInner(Transform xf) => m_arc.Transform(xf);
        internal override Curve DupInner() => new ArcCurve(this);
        public override bool TryGetCircle(out Circle circle, double tolerance) { circle = new Circle(m_arc.Plane, m_arc.Radius); return m_arc.IsCircle; }
        public override NurbsCurve ToNurbsCurve() { var n = NurbsCurve.CreateFromArc(m_arc); n.Domain = m_dom; return n; }
        internal override bool SetEndInner(Point3d p, bool start) => false;
        public override bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false; double shift = Ang(t) - m_arc.AngleDomain.T0; m_arc.AngleDomain = new Interval(m_arc.AngleDomain.T0 + shift, m_arc.AngleDomain.T1 + shift);
            m_dom = new Interval(t, t + m_dom.Length); Invalidate(); return true;
        }
        internal override double[] Serialize() { var pl = m_arc.Plane; return new[] { pl.OriginX, pl.OriginY, pl.OriginZ, pl.XAxis.X, pl.XAxis.Y, pl.XAxis.Z, pl.YAxis.X, pl.YAxis.Y, pl.YAxis.Z, m_arc.Radius, m_arc.AngleDomain.T0, m_arc.AngleDomain.T1, m_dom.T0, m_dom.T1 }; }
    }

    public partial class PolyCurve
    {
        readonly List<Curve> m_segs = new List<Curve>(); readonly List<double> m_t = new List<double>();
        public PolyCurve() { }
        public PolyCurve(PolyCurve other) { foreach (var s in other.m_segs) m_segs.Add(s.DuplicateCurve()); m_t.AddRange(other.m_t); }
        public int SegmentCount => m_segs.Count;
        internal bool HasArcs => m_segs.Any(s => s is ArcCurve || s is PolyCurve p && p.HasArcs);
        internal override Curve[] ExplodeInner() => m_segs.SelectMany(s => s.ExplodeInner()).ToArray();
        public bool Append(Line line) => Append(new LineCurve(line));
        public bool Append(Arc arc) => Append(new ArcCurve(arc));
        public bool Append(Curve curve)
        {
            if (curve == null || !curve.IsValid) return false; if (m_segs.Count > 0 && (IsClosed || curve.IsClosed)) return false;
            if (curve is PolyCurve pc) { foreach (var s in pc.m_segs) if (!Append(s)) return false; return true; }
            var c = curve.DuplicateCurve();
            double gap = m_segs.Count > 0 ? c.PointAtStart.DistanceTo(PointAtEnd) : 0;
            if (gap > 0 && !c.SetStartPoint(PointAtEnd) && gap > RhinoMath.ZeroTolerance) { var n = c.ToNurbsCurve(); n.SetStartPoint(PointAtEnd); c = n; }
            return Add(c);
        }
        public bool AppendSegment(Curve curve) { if (curve == null || !curve.IsValid) return false; if (m_segs.Count > 0 && (IsClosed || curve.IsClosed)) return false; return Add(curve.DuplicateCurve()); }
        bool Add(Curve c)
        {
            if (m_segs.Count == 0) { m_t.Add(c.Domain.T0); m_t.Add(c.Domain.T1); } else m_t.Add(m_t[m_t.Count - 1] + c.Domain.Length);
            m_segs.Add(c); Invalidate(); return true;
        }
        public override Interval Domain
        {
            get => m_t.Count > 0 ? new Interval(m_t[0], m_t[m_t.Count - 1]) : Interval.Unset;
            set { var d = Domain; for (int i = 0; i < m_t.Count; i++) m_t[i] = value.ParameterAt(d.NormalizedParameterAt(m_t[i])); Invalidate(); }
        }
        public override int Degree => m_segs.Count == 0 ? 0 : m_segs.Max(s => s.Degree);
        public override bool IsValid => m_segs.Count > 0 && m_segs.All(s => s.IsValid) && Domain.IsIncreasing;
        public override bool IsClosed => m_segs.Count > 0 && (m_segs.Count > 1 || !m_segs[0].IsLinearKindTwoPoint()) && IsValid && PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance;
        internal override bool IsLinearKind => m_segs.All(s => s.IsLinearKind);
        internal override int SamplesPerSpan => IsLinearKind ? 1 : 8;
        int Seg(double t) { int i = m_t.BinarySearch(t); if (i < 0) i = ~i - 1; return RhinoMath.Clamp(i, 0, m_segs.Count - 1); }
        double Local(int i, double t) => m_segs[i].Domain.ParameterAt(new Interval(m_t[i], m_t[i + 1]).NormalizedParameterAt(t));
        double Scale(int i) => m_segs[i].Domain.Length / (m_t[i + 1] - m_t[i]);
        public override Point3d PointAt(double t) { if (m_segs.Count == 0) return Point3d.Unset; int i = Seg(t); return m_segs[i].PointAt(Local(i, t)); }
        internal override Vector3d D1(double t) { int i = Seg(t); return m_segs[i].D1(Local(i, t)) * Scale(i); }
        internal override Vector3d D2(double t) { int i = Seg(t); double s = Scale(i); return m_segs[i].D2(Local(i, t)) * (s * s); }
        internal override double[] SpanBreaks()
        {
            var r = new List<double>();
            for (int i = 0; i < m_segs.Count; i++) { var sd = m_segs[i].Domain; var loc = new Interval(m_t[i], m_t[i + 1]); foreach (var b in m_segs[i].SpanBreaks()) { double x = loc.ParameterAt(sd.NormalizedParameterAt(b)); if (r.Count == 0 || x > r[r.Count - 1]) r.Add(x); } }
            return r.ToArray();
        }
        internal override Curve TrimInner(double t0, double t1)
        {
            var pc = new PolyCurve();
            for (int i = 0; i < m_segs.Count; i++)
            {
                double a = Math.Max(t0, m_t[i]), b = Math.Min(t1, m_t[i + 1]); if (b - a <= 1e-14 * Math.Max(1, Math.Abs(b))) continue;
                var piece = m_segs[i].Trim(Local(i, a), Local(i, b)); if (piece == null) continue; piece.Domain = new Interval(a, b); pc.AppendSegment(piece);
            }
            return pc;
        }
        internal override void ReverseInner()
        {
            m_segs.Reverse(); foreach (var s in m_segs) s.Reverse(); m_t.Reverse(); for (int i = 0; i < m_t.Count; i++) m_t[i] = -m_t[i];
        }
        internal override void TransformInner(Transform xf) { foreach (var s in m_segs) s.Transform(xf); }
        internal override Curve DupInner() => new PolyCurve(this);
        internal override bool SetEndInner(Point3d p, bool start)
        {
            if (m_segs.Count == 0) return false; var s = start ? m_segs[0] : m_segs[m_segs.Count - 1];
            if (!s.SetEndInner(p, start)) { var n = s.ToNurbsCurve(); n.SetEndInner(p, start); m_segs[start ? 0 : m_segs.Count - 1] = n; }
            Invalidate(); return true;
        }
        public override bool TryGetPolyline(out Polyline polyline, out double[] parameters)
        {
            polyline = null; parameters = null; if (m_segs.Count == 0 || !IsLinearKind) return false; var pl = new Polyline(); var ts = new List<double>(); var br = SpanBreaks();
            foreach (var b in br) { pl.Add(PointAt(b)); ts.Add(b); }
            polyline = pl; parameters = ts.ToArray(); return true;
        }
        public override NurbsCurve ToNurbsCurve() => NurbsCurve.JoinSegments(m_segs.Select((s, i) => { var n = s.ToNurbsCurve(); if (n != null) n.Domain = new Interval(m_t[i], m_t[i + 1]); return n; }).ToList());
        public override bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false; var d = Domain; if (t <= d.T0 || t >= d.T1) return true;
            var a = (PolyCurve)TrimInner(t, d.T1); var b = (PolyCurve)TrimInner(d.T0, t); m_segs.Clear(); m_t.Clear();
            foreach (var s in a.m_segs) AppendSegment(s); foreach (var s in b.m_segs) AppendSegment(s); Domain = new Interval(t, t + d.Length); return true;
        }
        internal override double[] Serialize()
        {
            var v = new List<double> { m_segs.Count }; foreach (var s in m_segs) { v.Add(TypeCode(s)); v.AddRange(s.Serialize()); }
            v.Add(m_t[0]); v.Add(m_t[m_t.Count - 1]); return v.ToArray();
        }
    }
}
