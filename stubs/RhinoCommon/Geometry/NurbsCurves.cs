// Stand-in for RhinoCommon (Rhino can't be had here): NURBS and Bezier curves, written from what the project calls.
// Rational evaluation by basis functions (with derivatives), knot insertion, trimming, degree elevation, interpolation and least-squares rebuilds are real.
// Knots follow Rhino's convention: CV count + degree - 1 values, without the two superfluous end knots.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct ControlPoint
    {
        public ControlPoint(Point3d pt) { Location = pt; Weight = 1.0; }
        public ControlPoint(Point3d pt, double weight) { Location = pt; Weight = weight; }
        public ControlPoint(double x, double y, double z) : this(new Point3d(x, y, z)) { }
        public ControlPoint(double x, double y, double z, double weight) : this(new Point3d(x, y, z), weight) { }
        public ControlPoint(Point4d pt) { Weight = pt.W; Location = new Point3d(pt); }
        public Point3d Location { get; set; }
        public double Weight { get; set; }
        public static ControlPoint Unset => new ControlPoint(Point3d.Unset, RhinoMath.UnsetValue);
        internal Point4d Homogeneous => new Point4d(Location.X * Weight, Location.Y * Weight, Location.Z * Weight, Weight);
    }

    public partial class NurbsCurve
    {
        internal readonly List<ControlPoint> m_cv = new List<ControlPoint>(); internal readonly List<double> m_k = new List<double>();
        internal int m_order; bool m_rational; readonly int m_dim;
        public NurbsCurve(int degree, int pointCount) : this(3, false, degree + 1, pointCount) { }
        public NurbsCurve(int dimension, bool rational, int order, int pointCount)
        {
            m_dim = dimension; m_rational = rational; m_order = Math.Max(2, order);
            for (int i = 0; i < pointCount; i++) m_cv.Add(new ControlPoint(Point3d.Origin));
            if (pointCount > 0) for (int i = 0; i < pointCount + m_order - 2; i++) m_k.Add(Math.Max(0, Math.Min(i - (m_order - 2), pointCount - m_order + 1)));
        }
        public NurbsCurve(NurbsCurve other) { m_cv.AddRange(other.m_cv); m_k.AddRange(other.m_k); m_order = other.m_order; m_rational = other.m_rational; m_dim = other.m_dim; }
        public NurbsCurvePointList Points => new NurbsCurvePointList(this);
        public NurbsCurveKnotList Knots => new NurbsCurveKnotList(this);
        public int Order => m_order;
        public override int Degree => m_order - 1;
        public int Dimension => m_dim;
        public bool IsRational => m_rational || m_cv.Any(c => c.Weight != 1.0);
        internal void SetRational() { m_rational = true; }
        int N => m_cv.Count; int P => m_order - 1;
        public override bool IsValid => N >= m_order && m_k.Count == N + m_order - 2 && Domain.IsIncreasing && m_cv.All(c => c.Location.IsValid && c.Weight > 0);
        public override bool IsPeriodic
        {
            get
            {
                int p = P; if (N < 2 * p || p < 2 || m_k[0] == m_k[p - 1]) return false;
                for (int i = 0; i < p; i++) if (m_cv[i].Location.DistanceTo(m_cv[N - p + i].Location) > RhinoMath.ZeroTolerance) return false;
                return true;
            }
        }
        public override Interval Domain
        {
            get => N >= m_order ? new Interval(m_k[P - 1], m_k[N - 1]) : Interval.Unset;
            set { var d = Domain; for (int i = 0; i < m_k.Count; i++) m_k[i] = value.ParameterAt(d.NormalizedParameterAt(m_k[i])); Invalidate(); }
        }
        internal override int SamplesPerSpan => P == 1 ? 1 : 2 * P + 2;
        internal override bool IsLinearKind => P == 1;
        internal override bool IsLinearKindTwoPoint() => P == 1 && N == 2;

        // ---- evaluation ----
        [NonSerialized] double[] m_full;
        internal override void Invalidate() { base.Invalidate(); m_full = null; }
        internal double[] FullKnots() { if (m_full != null && m_full.Length == m_k.Count + 2) return m_full; var u = new double[m_k.Count + 2]; u[0] = m_k[0]; for (int i = 0; i < m_k.Count; i++) u[i + 1] = m_k[i]; u[u.Length - 1] = m_k[m_k.Count - 1]; return m_full = u; }
        internal static int FindSpan(double[] u, int n, int p, double t)
        {
            if (t >= u[n]) { int k = n - 1; while (k > p && u[k] >= u[n]) k--; return k; }
            if (t <= u[p]) { int k = p; while (k < n - 1 && u[k + 1] <= u[p]) k++; return k; }
            int lo = p, hi = n; while (hi - lo > 1) { int m = (lo + hi) / 2; if (t < u[m]) hi = m; else lo = m; }
            return lo;
        }
        /// <summary>Basis function values and derivatives (rows 0..nd) at span i (NURBS Book A2.3).</summary>
        internal static double[,] DersBasis(double[] u, int i, int p, double t, int nd)
        {
            var ndu = new double[p + 1, p + 1]; var left = new double[p + 1]; var right = new double[p + 1]; ndu[0, 0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - u[i + 1 - j]; right[j] = u[i + j] - t; double saved = 0;
                for (int r = 0; r < j; r++) { ndu[j, r] = right[r + 1] + left[j - r]; double tmp = ndu[j, r] != 0 ? ndu[r, j - 1] / ndu[j, r] : 0; ndu[r, j] = saved + right[r + 1] * tmp; saved = left[j - r] * tmp; }
                ndu[j, j] = saved;
            }
            nd = Math.Min(nd, p); var ders = new double[nd + 1, p + 1]; for (int j = 0; j <= p; j++) ders[0, j] = ndu[j, p];
            var a = new double[2, p + 1];
            for (int r = 0; r <= p; r++)
            {
                int s1 = 0, s2 = 1; a[0, 0] = 1;
                for (int k = 1; k <= nd; k++)
                {
                    double d = 0; int rk = r - k, pk = p - k;
                    if (r >= k) { a[s2, 0] = ndu[pk + 1, rk] != 0 ? a[s1, 0] / ndu[pk + 1, rk] : 0; d = a[s2, 0] * ndu[rk, pk]; }
                    int j1 = rk >= -1 ? 1 : -rk, j2 = r - 1 <= pk ? k - 1 : p - r;
                    for (int j = j1; j <= j2; j++) { a[s2, j] = ndu[pk + 1, rk + j] != 0 ? (a[s1, j] - a[s1, j - 1]) / ndu[pk + 1, rk + j] : 0; d += a[s2, j] * ndu[rk + j, pk]; }
                    if (r <= pk) { a[s2, k] = ndu[pk + 1, r] != 0 ? -a[s1, k - 1] / ndu[pk + 1, r] : 0; d += a[s2, k] * ndu[r, pk]; }
                    ders[k, r] = d; int tt = s1; s1 = s2; s2 = tt;
                }
            }
            int f = p; for (int k = 1; k <= nd; k++) { for (int j = 0; j <= p; j++) ders[k, j] *= f; f *= p - k; }
            return ders;
        }
        /// <summary>Point and derivatives up to nd (Euclidean).</summary>
        internal Vector3d[] Eval(double t, int nd)
        {
            var res = new Vector3d[nd + 1]; if (N < m_order) { for (int i = 0; i <= nd; i++) res[i] = Vector3d.Unset; return res; }
            int p = P; var u = FullKnots(); int span = FindSpan(u, N, p, t); var ders = DersBasis(u, span, p, t, nd);
            var aw = new Vector3d[nd + 1]; var w = new double[nd + 1];
            for (int k = 0; k <= Math.Min(nd, p); k++) for (int j = 0; j <= p; j++) { var cv = m_cv[span - p + j]; double b = ders[k, j] * cv.Weight; aw[k] += b * (Vector3d)cv.Location; w[k] += b; }
            res[0] = aw[0] / w[0]; if (nd >= 1) res[1] = (aw[1] - w[1] * res[0]) / w[0]; if (nd >= 2) res[2] = (aw[2] - 2 * w[1] * res[1] - w[2] * res[0]) / w[0];
            return res;
        }
        public override Point3d PointAt(double t) => (Point3d)Eval(t, 0)[0];
        internal override Vector3d D1(double t) => Eval(t, 1)[1];
        internal override Vector3d D2(double t) => Eval(t, 2)[2];
        internal override void Eval2(double t, out Point3d p, out Vector3d d1, out Vector3d d2) { var e = Eval(t, 2); p = (Point3d)e[0]; d1 = e[1]; d2 = e[2]; }
        internal override void LeftRightD1(double t, out Vector3d left, out Vector3d right)
        {
            right = D1(t); var d = Domain; double h = 1e-10 * Math.Max(1, d.Length); var l = Trim(d.T0, t) as NurbsCurve; left = l != null ? l.D1(t) : D1(t - h);
        }
        internal override double[] SpanBreaks() { var d = Domain; var r = new List<double> { d.T0 }; foreach (var k in m_k) if (k > r[r.Count - 1] && k < d.T1) r.Add(k); r.Add(d.T1); return r.ToArray(); }
        public Point3dList GrevillePoints() => new Point3dList(GrevilleParameters().Select(PointAt));
        public double[] GrevilleParameters() { int p = P; var d = Domain; return Enumerable.Range(0, N).Select(i => RhinoMath.Clamp(Enumerable.Range(i, p).Average(j => m_k[Math.Min(j, m_k.Count - 1)]), d.T0, d.T1)).ToArray(); }
        public override bool TryGetPolyline(out Polyline polyline, out double[] parameters)
        {
            polyline = null; parameters = null; if (P != 1 || !IsValid) return false;
            polyline = new Polyline(m_cv.Select(c => c.Location)); parameters = m_k.ToArray(); return true;
        }

        // ---- editing ----
        internal override void TransformInner(Transform xf) { for (int i = 0; i < N; i++) { var c = m_cv[i]; c.Location = xf * c.Location; m_cv[i] = c; } }
        internal override void ReverseInner() { m_cv.Reverse(); var k = m_k.Select(x => -x).Reverse().ToList(); m_k.Clear(); m_k.AddRange(k); }
        internal override Curve DupInner() => new NurbsCurve(this);
        public override NurbsCurve ToNurbsCurve() => CopyBaseTo(new NurbsCurve(this));
        internal override bool SetEndInner(Point3d p, bool start)
        {
            if (N == 0 || (IsPeriodic && P > 1)) return false; int i = start ? 0 : N - 1; var c = m_cv[i];
            if (P > 1 && (start ? m_k[0] != m_k[P - 1] : m_k[N - 1] != m_k[m_k.Count - 1])) return false;
            c.Location = p; m_cv[i] = c; Invalidate(); return true;
        }
        static void InsertKnot(List<double> u, List<Point4d> pw, int p, double t, int r)
        {
            if (r <= 0) return; int n = pw.Count; int k = u.FindLastIndex(x => x <= t); int s = u.Count(x => x == t); if (s + r > p) r = p - s; if (r <= 0) return;
            k = Math.Min(k, n - 1 + (s > 0 ? 1 : 0)); var rw = new Point4d[p + 1]; var q = new Point4d[n + r];
            for (int i = 0; i <= k - p; i++) q[i] = pw[i];
            for (int i = k - s; i < n; i++) q[i + r] = pw[i];
            for (int i = 0; i <= p - s; i++) rw[i] = pw[k - p + i];
            int L = 0;
            for (int j = 1; j <= r; j++)
            {
                L = k - p + j;
                for (int i = 0; i <= p - j - s; i++) { double a = (t - u[L + i]) / (u[i + k + 1] - u[L + i]); rw[i] = Lerp4(rw[i], rw[i + 1], a); }
                q[L] = rw[0]; q[k + r - j - s] = rw[p - j - s];
            }
            for (int i = L + 1; i < k - s; i++) q[i] = rw[i - L];
            for (int j = 0; j < r; j++) u.Insert(k + 1, t);
            pw.Clear(); pw.AddRange(q);
        }
        static Point4d Lerp4(Point4d a, Point4d b, double t) => new Point4d((1 - t) * a.X + t * b.X, (1 - t) * a.Y + t * b.Y, (1 - t) * a.Z + t * b.Z, (1 - t) * a.W + t * b.W);
        internal override Curve TrimInner(double t0, double t1)
        {
            int p = P; var u = FullKnots().ToList(); var pw = m_cv.Select(c => c.Homogeneous).ToList(); double eps = 1e-12 * Math.Max(1, Domain.Length);
            t0 = Snap(u, t0, eps); t1 = Snap(u, t1, eps);
            InsertKnot(u, pw, p, t0, p - u.Count(x => x == t0)); InsertKnot(u, pw, p, t1, p - u.Count(x => x == t1));
            int sa = u.FindLastIndex(x => x == t0) - p, ea = u.FindIndex(x => x == t1) - 1;
            var c = new NurbsCurve(m_dim, IsRational, m_order, 0);
            for (int i = sa; i <= ea; i++) c.m_cv.Add(new ControlPoint(pw[i]));
            for (int i = sa + 1; i <= ea + p; i++) c.m_k.Add(u[i]);
            return c;
        }
        static double Snap(List<double> u, double t, double eps) { foreach (var x in u) if (Math.Abs(x - t) <= eps) return x; return t; }
        public bool IncreaseDegree(int desiredDegree)
        {
            int p = P; if (desiredDegree < p) return false; if (desiredDegree == p) return true;
            var d = Domain; var br = SpanBreaks(); var parts = new List<NurbsCurve>();
            for (int i = 1; i < br.Length; i++)
            {
                var bz = (NurbsCurve)TrimInner(br[i - 1], br[i]); var pw = bz.m_cv.Select(c => c.Homogeneous).ToList();
                for (int q = p; q < desiredDegree; q++)
                {
                    var e = new List<Point4d> { pw[0] };
                    for (int j = 1; j <= q; j++) { double a = (double)j / (q + 1); e.Add(Lerp4(pw[j], pw[j - 1], a)); }
                    e.Add(pw[q]); pw = e;
                }
                var nb = new NurbsCurve(m_dim, IsRational, desiredDegree + 1, 0); nb.m_cv.AddRange(pw.Select(x => new ControlPoint(x)));
                for (int j = 0; j < desiredDegree; j++) nb.m_k.Add(br[i - 1]); for (int j = 0; j < desiredDegree; j++) nb.m_k.Add(br[i]); parts.Add(nb);
            }
            var joined = JoinSegments(parts); m_cv.Clear(); m_cv.AddRange(joined.m_cv); m_k.Clear(); m_k.AddRange(joined.m_k); m_order = desiredDegree + 1; Invalidate(); return true;
        }
        /// <summary>Joins end-to-end NURBS pieces (their domains already consecutive) into one clamped curve.</summary>
        internal static NurbsCurve JoinSegments(List<NurbsCurve> pieces)
        {
            pieces = pieces.Where(x => x != null && x.IsValid).ToList(); if (pieces.Count == 0) return null; int p = pieces.Max(x => x.P);
            var res = new NurbsCurve(3, pieces.Any(x => x.IsRational), p + 1, 0); double shift = 0;
            for (int s = 0; s < pieces.Count; s++)
            {
                var c = new NurbsCurve(pieces[s]); c.IncreaseDegree(p); var d = c.Domain; c = (NurbsCurve)c.TrimInner(d.T0, d.T1);
                if (s > 0) { double t0 = res.m_k[res.m_k.Count - 1]; if (c.Domain.T0 != t0) { shift = t0 - c.Domain.T0; for (int i = 0; i < c.m_k.Count; i++) c.m_k[i] += shift; } }
                if (s == 0) { res.m_cv.AddRange(c.m_cv); res.m_k.AddRange(c.m_k); continue; }
                double w = res.m_cv[res.m_cv.Count - 1].Weight / c.m_cv[0].Weight; var last = res.m_cv[res.m_cv.Count - 1];
                res.m_cv[res.m_cv.Count - 1] = new ControlPoint(0.5 * (last.Location + c.m_cv[0].Location), last.Weight);
                for (int i = 1; i < c.m_cv.Count; i++) res.m_cv.Add(new ControlPoint(c.m_cv[i].Location, c.m_cv[i].Weight * w));
                res.m_k.AddRange(c.m_k.Skip(p));
            }
            return res;
        }

        // ---- construction ----
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var pts = points?.ToList(); if (pts == null || pts.Count < 2 || degree < 1) return null;
            if (!periodic)
            {
                int p = Math.Min(degree, pts.Count - 1), n = pts.Count; var c = new NurbsCurve(3, false, p + 1, n);
                for (int i = 0; i < n; i++) c.m_cv[i] = new ControlPoint(pts[i]); return c;
            }
            if (pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) <= RhinoMath.ZeroTolerance) pts.RemoveAt(pts.Count - 1);
            int q = Math.Min(degree, pts.Count - 1); if (pts.Count < 3) return Create(false, degree, pts);
            var pc = new NurbsCurve(3, false, q + 1, 0); for (int i = 0; i < pts.Count + q; i++) pc.m_cv.Add(new ControlPoint(pts[i % pts.Count]));
            for (int i = 0; i < pc.m_cv.Count + q - 1; i++) pc.m_k.Add(i - (q - 1));
            return pc;
        }
        public static NurbsCurve CreateFromPolyline(Polyline polyline) => polyline == null || polyline.Count < 2 ? null : new PolylineCurve(polyline).ToNurbsCurve();
        public static NurbsCurve CreateFromCircle(Circle circle) => CreateFromArc(new Arc(circle, 2 * Math.PI));
        public static NurbsCurve CreateFromArc(Arc arc)
        {
            int segs = Math.Max(1, (int)Math.Ceiling(arc.Angle / (Math.PI / 2) - 1e-9)); double da = arc.Angle / segs, w = Math.Cos(da / 2), a0 = arc.AngleDomain.T0;
            var c = new NurbsCurve(3, true, 3, 2 * segs + 1); var pl = arc.Plane; double r = arc.Radius;
            for (int s = 0; s <= segs; s++)
            {
                double a = a0 + s * da; c.m_cv[2 * s] = new ControlPoint(arc.PointAt(a));
                if (s < segs) { double m = a + da / 2; c.m_cv[2 * s + 1] = new ControlPoint(pl.Origin + (r / w) * (Math.Cos(m) * pl.XAxis + Math.Sin(m) * pl.YAxis), w); }
            }
            c.m_k.Clear(); for (int s = 0; s <= segs; s++) { double k = a0 + s * da; c.m_k.Add(k); c.m_k.Add(k); }
            return c;
        }
        public static NurbsCurve CreateSubDFriendly(Curve curve) => curve == null ? null : LeastSquares(curve, Math.Max(4, Math.Min(64, curve.SpanCount + 3)), 3, false);
        internal static NurbsCurve FitThrough(Curve c)
        {
            if (c == null || !c.IsValid) return null; var d = c.Domain; var ts = c.AdaptiveParams(1e-6 * Math.Max(1, c.GetBoundingBox(false).Diagonal.Length), 0, 0, 0);
            var n = Interpolate(ts.Select(c.PointAt), 3, CurveKnotStyle.Chord, Vector3d.Unset, Vector3d.Unset); if (n != null) n.Domain = d; return n;
        }

        /// <summary>Global interpolation (NURBS Book 9.2), optional end tangents, periodic styles closed and smooth.</summary>
        internal static NurbsCurve Interpolate(IEnumerable<Point3d> points, int degree, CurveKnotStyle style, Vector3d startTangent, Vector3d endTangent)
        {
            var q = new List<Point3d>(); if (points == null) return null;
            foreach (var pt in points) if (pt.IsValid && (q.Count == 0 || q[q.Count - 1].DistanceTo(pt) > RhinoMath.ZeroTolerance)) q.Add(pt);
            bool periodic = style == CurveKnotStyle.UniformPeriodic || style == CurveKnotStyle.ChordPeriodic || style == CurveKnotStyle.ChordSquareRootPeriodic;
            if (periodic && q.Count > 3 && q[0].DistanceTo(q[q.Count - 1]) <= RhinoMath.ZeroTolerance) q.RemoveAt(q.Count - 1);
            if (q.Count < 2 || degree < 1) return null;
            double Gap(Point3d a, Point3d b) => style == CurveKnotStyle.Uniform || style == CurveKnotStyle.UniformPeriodic ? 1 : style == CurveKnotStyle.ChordSquareRoot || style == CurveKnotStyle.ChordSquareRootPeriodic ? Math.Sqrt(a.DistanceTo(b)) : a.DistanceTo(b);
            if (periodic && q.Count >= 3) return InterpolatePeriodic(q, Math.Min(degree, q.Count - 1), Gap);
            bool st = startTangent.IsValid && !startTangent.IsZero, et = endTangent.IsValid && !endTangent.IsZero; int n = q.Count;
            var ub = new double[n]; for (int i = 1; i < n; i++) ub[i] = ub[i - 1] + Gap(q[i - 1], q[i]);
            int m = n + (st ? 1 : 0) + (et ? 1 : 0); int p = Math.Min(degree, m - 1);
            if (p == 1 || m == 2) { var lc = new NurbsCurve(3, false, 2, n); for (int i = 0; i < n; i++) { lc.m_cv[i] = new ControlPoint(q[i]); lc.m_k[i] = ub[i]; } return lc; }
            var ext = new List<double>(); if (st) ext.Add(ub[0]); ext.AddRange(ub); if (et) ext.Add(ub[n - 1]);
            var k = new List<double>(); for (int j = 0; j < p; j++) k.Add(ub[0]);
            for (int j = 1; j <= m - p - 1; j++) k.Add(Enumerable.Range(j, p).Average(i => ext[i]));
            for (int j = 0; j < p; j++) k.Add(ub[n - 1]);
            var c = new NurbsCurve(3, false, p + 1, m); c.m_k.Clear(); c.m_k.AddRange(k); var u = c.FullKnots();
            var a = new double[m, m]; var b = new double[m, 3]; int row = 0; double speed = ub[n - 1] > 0 ? q.Zip(q.Skip(1), (x, y) => x.DistanceTo(y)).Sum() / ub[n - 1] : 1;
            void PointRow(double t, Point3d pt) { int sp = FindSpan(u, m, p, t); var nb = DersBasis(u, sp, p, t, 0); for (int j = 0; j <= p; j++) a[row, sp - p + j] = nb[0, j]; b[row, 0] = pt.X; b[row, 1] = pt.Y; b[row, 2] = pt.Z; row++; }
            void TanRow(bool atStart, Vector3d tan) { tan.Unitize(); tan *= speed; if (atStart) { double f = (u[p + 1] - u[1]) / p; a[row, 0] = -1; a[row, 1] = 1; b[row, 0] = f * tan.X; b[row, 1] = f * tan.Y; b[row, 2] = f * tan.Z; } else { double f = (u[m + p - 1] - u[m - 1]) / p; a[row, m - 2] = -1; a[row, m - 1] = 1; b[row, 0] = f * tan.X; b[row, 1] = f * tan.Y; b[row, 2] = f * tan.Z; } row++; }
            PointRow(ub[0], q[0]); if (st) TanRow(true, startTangent);
            for (int i = 1; i < n - 1; i++) PointRow(ub[i], q[i]);
            if (et) TanRow(false, endTangent); PointRow(ub[n - 1], q[n - 1]);
            if (!Solve(a, b)) return null;
            for (int i = 0; i < m; i++) c.m_cv[i] = new ControlPoint(new Point3d(b[i, 0], b[i, 1], b[i, 2]));
            c.m_cv[0] = new ControlPoint(q[0]); c.m_cv[m - 1] = new ControlPoint(q[n - 1]); return c;
        }
        static NurbsCurve InterpolatePeriodic(List<Point3d> q, int p, Func<Point3d, Point3d, double> gap)
        {
            int n = q.Count; var ub = new double[n + 1]; for (int i = 1; i <= n; i++) ub[i] = ub[i - 1] + gap(q[i - 1], q[i % n]); double T = ub[n];
            double Tk(int j) { int w = (int)Math.Floor((double)j / n); int r = j - w * n; double x = p % 2 == 1 ? ub[r] : 0.5 * (ub[r] + ub[r + 1]); return x + w * T; }
            var c = new NurbsCurve(3, false, p + 1, n + p); c.m_k.Clear(); for (int i = 0; i < n + 2 * p - 1; i++) c.m_k.Add(Tk(i - p + 1));
            double shift = c.m_k[p - 1]; for (int i = 0; i < c.m_k.Count; i++) c.m_k[i] -= shift;
            var u = c.FullKnots(); int m = n + p; var a = new double[n, n]; var b = new double[n, 3];
            for (int k = 0; k < n; k++)
            {
                double t = ub[k] - shift; if (t < 0) t += T; int sp = FindSpan(u, m, p, t); var nb = DersBasis(u, sp, p, t, 0);
                for (int j = 0; j <= p; j++) a[k, (sp - p + j) % n] += nb[0, j];
                b[k, 0] = q[k].X; b[k, 1] = q[k].Y; b[k, 2] = q[k].Z;
            }
            if (!Solve(a, b)) return null;
            for (int i = 0; i < m; i++) c.m_cv[i] = new ControlPoint(new Point3d(b[i % n, 0], b[i % n, 1], b[i % n, 2]));
            return c;
        }
        /// <summary>Least-squares fit of a clamped, uniform-knot curve to arc-length samples (NURBS Book 9.4.1).</summary>
        internal static NurbsCurve LeastSquares(Curve src, int n, int degree, bool preserveTangents)
        {
            if (src == null || !src.IsValid || n < 2 || degree < 1) return null; int p = Math.Min(degree, n - 1); var d = src.Domain; int M = Math.Max(8 * n, 64);
            var qs = new Point3d[M + 1]; var us = new double[M + 1];
            for (int k = 0; k <= M; k++) { src.NormalizedLengthParameter((double)k / M, out double t); qs[k] = src.PointAt(t); us[k] = d.ParameterAt((double)k / M); }
            qs[0] = src.PointAtStart; qs[M] = src.PointAtEnd;
            var c = new NurbsCurve(3, false, p + 1, n); for (int i = 0; i < c.m_k.Count; i++) c.m_k[i] = d.ParameterAt(c.m_k[i] / (n - p)); var u = c.FullKnots();
            var fixedCv = new Point3d?[n]; fixedCv[0] = qs[0]; fixedCv[n - 1] = qs[M];
            if (preserveTangents && n >= 4 && p >= 2) { double L = src.GetLength(), s = L / ((n - p) * (double)p); fixedCv[1] = qs[0] + s * src.TangentAtStart; fixedCv[n - 2] = qs[M] - s * src.TangentAtEnd; }
            var free = Enumerable.Range(0, n).Where(i => fixedCv[i] == null).ToList(); var idx = new int[n]; for (int i = 0; i < n; i++) idx[i] = free.IndexOf(i);
            if (free.Count > 0)
            {
                var a = new double[free.Count, free.Count]; var b = new double[free.Count, 3];
                for (int k = 0; k <= M; k++)
                {
                    int sp = FindSpan(u, n, p, us[k]); var nb = DersBasis(u, sp, p, us[k], 0); var r = (Vector3d)qs[k];
                    for (int j = 0; j <= p; j++) { int ci = sp - p + j; if (fixedCv[ci] != null) r -= nb[0, j] * (Vector3d)fixedCv[ci].Value; }
                    for (int j = 0; j <= p; j++)
                    {
                        int ri = idx[sp - p + j]; if (ri < 0) continue; b[ri, 0] += nb[0, j] * r.X; b[ri, 1] += nb[0, j] * r.Y; b[ri, 2] += nb[0, j] * r.Z;
                        for (int jj = 0; jj <= p; jj++) { int cj = idx[sp - p + jj]; if (cj >= 0) a[ri, cj] += nb[0, j] * nb[0, jj]; }
                    }
                }
                for (int i = 0; i < free.Count; i++) if (a[i, i] == 0) a[i, i] = 1e-12;
                if (!Solve(a, b)) return null;
                foreach (var i in free) fixedCv[i] = new Point3d(b[idx[i], 0], b[idx[i], 1], b[idx[i], 2]);
            }
            for (int i = 0; i < n; i++) c.m_cv[i] = new ControlPoint(fixedCv[i].Value);
            return c;
        }
        /// <summary>Gaussian elimination with partial pivoting (skips zero entries), in place; the solution replaces b.</summary>
        internal static bool Solve(double[,] a, double[,] b)
        {
            int n = a.GetLength(0), m = b.GetLength(1);
            for (int c = 0; c < n; c++)
            {
                int piv = c; for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-300) return false;
                if (piv != c) { for (int j = 0; j < n; j++) { var t = a[c, j]; a[c, j] = a[piv, j]; a[piv, j] = t; } for (int j = 0; j < m; j++) { var t = b[c, j]; b[c, j] = b[piv, j]; b[piv, j] = t; } }
                var nz = new List<int>(); for (int j = c + 1; j < n; j++) if (a[c, j] != 0) nz.Add(j);
                for (int r = c + 1; r < n; r++)
                {
                    double f = a[r, c]; if (f == 0) continue; f /= a[c, c]; a[r, c] = 0;
                    foreach (var j in nz) a[r, j] -= f * a[c, j]; for (int j = 0; j < m; j++) b[r, j] -= f * b[c, j];
                }
            }
            for (int c = n - 1; c >= 0; c--) for (int j = 0; j < m; j++) { double s = b[c, j]; for (int k = c + 1; k < n; k++) if (a[c, k] != 0) s -= a[c, k] * b[k, j]; b[c, j] = s / a[c, c]; }
            return true;
        }

        internal override double[] Serialize()
        {
            var v = new List<double> { m_order, N, IsRational ? 1 : 0 }; foreach (var c in m_cv) v.AddRange(new[] { c.Location.X, c.Location.Y, c.Location.Z, c.Weight });
            v.AddRange(m_k); return v.ToArray();
        }
        internal static NurbsCurve Deserialize(double[] v, ref int k)
        {
            int order = (int)v[k++], n = (int)v[k++]; bool rat = v[k++] != 0; var c = new NurbsCurve(3, rat, order, 0);
            for (int i = 0; i < n; i++) { c.m_cv.Add(new ControlPoint(new Point3d(v[k], v[k + 1], v[k + 2]), v[k + 3])); k += 4; }
            for (int i = 0; i < n + order - 2; i++) c.m_k.Add(v[k++]); return c;
        }
    }

    public class BezierCurve : IDisposable
    {
        readonly List<Point3d> m_cv;
        public BezierCurve(IEnumerable<Point3d> controlPoints) { m_cv = controlPoints.ToList(); }
        public Point3d PointAt(double t) { var q = m_cv.ToArray(); for (int k = 1; k < q.Length; k++) for (int i = 0; i < q.Length - k; i++) q[i] = q[i] + t * (q[i + 1] - q[i]); return q[0]; }
        public NurbsCurve ToNurbsCurve() => m_cv.Count < 2 ? null : NurbsCurve.Create(false, m_cv.Count - 1, m_cv);
        public static BezierCurve CreateLoftedBezier(IEnumerable<Point3d> points)
        {
            var q = points.ToList(); int n = q.Count; if (n < 2) return null; var a = new double[n, n]; var b = new double[n, 3];
            for (int k = 0; k < n; k++)
            {
                double t = (double)k / (n - 1);
                for (int i = 0; i < n; i++) a[k, i] = Binomial(n - 1, i) * Math.Pow(t, i) * Math.Pow(1 - t, n - 1 - i);
                b[k, 0] = q[k].X; b[k, 1] = q[k].Y; b[k, 2] = q[k].Z;
            }
            if (!NurbsCurve.Solve(a, b)) return null;
            return new BezierCurve(Enumerable.Range(0, n).Select(i => new Point3d(b[i, 0], b[i, 1], b[i, 2])));
        }
        static double Binomial(int n, int k) { double r = 1; for (int i = 1; i <= k; i++) r = r * (n - k + i) / i; return r; }
        /// <summary>
        /// Does nothing in this stub, which holds only a managed list of points. RhinoCommon's
        /// BezierCurve wraps a native curve that Dispose releases.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Rhino.Geometry.Collections
{
    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        readonly NurbsCurve m_owner;
        internal NurbsCurvePointList(NurbsCurve owner) { m_owner = owner; }
        public int Count => m_owner.m_cv.Count;
        public ControlPoint this[int index] { get => m_owner.m_cv[index]; set { m_owner.m_cv[index] = value; if (value.Weight != 1.0) m_owner.SetRational(); m_owner.Invalidate(); } }
        public bool SetPoint(int index, Point3d point) { this[index] = new ControlPoint(point, m_owner.m_cv[index].Weight); return true; }
        public bool SetPoint(int index, Point3d point, double weight) { this[index] = new ControlPoint(point, weight); return true; }
        public bool SetPoint(int index, double x, double y, double z) => SetPoint(index, new Point3d(x, y, z));
        public bool SetPoint(int index, double x, double y, double z, double weight) => SetPoint(index, new Point3d(x, y, z), weight);
        public bool GetPoint(int index, out Point3d point) { point = m_owner.m_cv[index].Location; return true; }
        public Polyline ControlPolygon() => new Polyline(m_owner.m_cv.Select(c => c.Location));
        public IEnumerator<ControlPoint> GetEnumerator() => m_owner.m_cv.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurveKnotList : IEnumerable<double>
    {
        readonly NurbsCurve m_owner;
        internal NurbsCurveKnotList(NurbsCurve owner) { m_owner = owner; }
        public int Count => m_owner.m_k.Count;
        public double this[int index] { get => m_owner.m_k[index]; set { m_owner.m_k[index] = value; m_owner.Invalidate(); } }
        public IEnumerator<double> GetEnumerator() => m_owner.m_k.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
