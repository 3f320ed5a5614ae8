// Stand-in for RhinoCommon (Rhino can't be had here): surfaces, Breps and SubDs, written from what the project calls.
// NURBS surfaces and extrusions evaluate for real (tensor de Boor, closest point); Breps hold faces and edges (boxes, single surfaces, planar regions).
// Lofts and pipes are interpolated through sampled points; other solid-modelling kernel work (booleans, trims, joins that merge, SubD limit surfaces) returns Rhino's failure value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Brep keeps its faces and edges in two lists that refer to each other by index. Each face's
    /// outer loop lists edge indices, and each edge lists the indices of the faces that use it. So
    /// AddEdge must create the edges before AddFace links a face to them. BrepFace and BrepEdge
    /// forward every evaluation to the surface or curve they wrap. The face, edge and SubD list
    /// classes are live views over the owner's lists, not copies.
    /// </summary>
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }
    public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

    public abstract partial class Surface
    {
        public override ObjectType ObjectType => ObjectType.Surface;
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        internal virtual void Derivs(double u, double v, out Vector3d du, out Vector3d dv)
        {
            var a = Domain(0); var b = Domain(1); double hu = 1e-6 * Math.Max(a.Length, 1e-9), hv = 1e-6 * Math.Max(b.Length, 1e-9);
            double u0 = Math.Max(a.Min, u - hu), u1 = Math.Min(a.Max, u + hu), v0 = Math.Max(b.Min, v - hv), v1 = Math.Min(b.Max, v + hv);
            du = (PointAt(u1, v) - PointAt(u0, v)) / (u1 - u0); dv = (PointAt(u, v1) - PointAt(u, v0)) / (v1 - v0);
        }
        internal abstract Surface DupInner();
        internal abstract void TransformInner(Transform xf);
        public virtual int Degree(int direction) => 3;
        public virtual bool IsClosed(int direction)
        {
            var a = Domain(0); var b = Domain(1);
            for (int k = 0; k <= 4; k++) { double s = direction == 0 ? b.ParameterAt(k / 4.0) : a.ParameterAt(k / 4.0); var p0 = direction == 0 ? PointAt(a.T0, s) : PointAt(s, b.T0); var p1 = direction == 0 ? PointAt(a.T1, s) : PointAt(s, b.T1); if (p0.DistanceTo(p1) > RhinoMath.ZeroTolerance) return false; }
            return true;
        }
        public virtual bool SetDomain(int direction, Interval domain) => false;
        public override bool IsValid => Domain(0).IsIncreasing && Domain(1).IsIncreasing;
        public Vector3d NormalAt(double u, double v) { Derivs(u, v, out Vector3d du, out Vector3d dv); var n = Vector3d.CrossProduct(du, dv); n.Unitize(); return n; }
        public virtual Curve IsoCurve(int direction, double constantParameter)
        {
            var d = Domain(direction == 0 ? 0 : 1); var pts = Enumerable.Range(0, 33).Select(k => direction == 0 ? PointAt(d.ParameterAt(k / 32.0), constantParameter) : PointAt(constantParameter, d.ParameterAt(k / 32.0)));
            var c = NurbsCurve.Interpolate(pts, 3, CurveKnotStyle.Uniform, Vector3d.Unset, Vector3d.Unset); if (c != null) c.Domain = d; return c;
        }
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var a = Domain(0); var b = Domain(1); u = a.T0; v = b.T0; if (!testPoint.IsValid || !IsValid) return false; double best = double.MaxValue; const int n = 24;
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++) { double s = a.ParameterAt((double)i / n), t = b.ParameterAt((double)j / n); double d = PointAt(s, t).DistanceToSquared(testPoint); if (d < best) { best = d; u = s; v = t; } }
            for (int k = 0; k < 40; k++)
            {
                Derivs(u, v, out Vector3d du, out Vector3d dv); var r = testPoint - PointAt(u, v);
                double a00 = du * du, a01 = du * dv, a11 = dv * dv, b0 = du * r, b1 = dv * r, det = a00 * a11 - a01 * a01; if (Math.Abs(det) < 1e-300) break;
                double nu = RhinoMath.Clamp(u + (a11 * b0 - a01 * b1) / det, a.Min, a.Max), nv = RhinoMath.Clamp(v + (a00 * b1 - a01 * b0) / det, b.Min, b.Max);
                if (PointAt(nu, nv).DistanceToSquared(testPoint) > r.SquareLength) { nu = 0.5 * (u + nu); nv = 0.5 * (v + nv); if (PointAt(nu, nv).DistanceToSquared(testPoint) > r.SquareLength) break; }
                bool done = Math.Abs(nu - u) + Math.Abs(nv - v) <= 1e-14 * (1 + Math.Abs(u) + Math.Abs(v)); u = nu; v = nv; if (done) break;
            }
            return true;
        }
        public Brep ToBrep() => Brep.CreateFromSurface(this);
        public virtual NurbsSurface ToNurbsSurface()
        {
            // The result is interpolated through a 17 by 17 grid of samples, so it matches the
            // surface only at those samples, unlike Rhino, which converts surfaces with an exact
            // NURBS form exactly.
            var a = Domain(0); var b = Domain(1); const int n = 16; var pts = new List<Point3d>();
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++) pts.Add(PointAt(a.ParameterAt((double)i / n), b.ParameterAt((double)j / n)));
            var s = NurbsSurface.CreateThroughPoints(pts, n + 1, n + 1, 3, 3, false, false); s?.SetDomain(0, a); s?.SetDomain(1, b); return s;
        }
        public static Surface CreateExtrusion(Curve profile, Vector3d direction) => profile == null || !profile.IsValid || direction.IsTiny() ? null : new Extrusion(profile.DuplicateCurve(), direction);
        public override GeometryBase Duplicate() => CopyBaseTo(DupInner());
        public override bool Transform(Transform xf) { TransformInner(xf); return true; }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var a = Domain(0); var b = Domain(1); var bb = BoundingBox.Empty; int n = accurate ? 32 : 8;
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++) bb.Union(PointAt(a.ParameterAt((double)i / n), b.ParameterAt((double)j / n)));
            return bb;
        }
    }

    public partial class NurbsSurface
    {
        internal ControlPoint[,] m_cv; internal List<double> m_ku = new List<double>(), m_kv = new List<double>(); internal int m_ou, m_ov;
        internal NurbsSurface(int orderU, int orderV, int countU, int countV)
        {
            m_ou = orderU; m_ov = orderV; m_cv = new ControlPoint[countU, countV];
            for (int i = 0; i < countU + orderU - 2; i++) m_ku.Add(Math.Max(0, Math.Min(i - (orderU - 2), countU - orderU + 1)));
            for (int i = 0; i < countV + orderV - 2; i++) m_kv.Add(Math.Max(0, Math.Min(i - (orderV - 2), countV - orderV + 1)));
        }
        internal static NurbsSurface CreateBilinear(Point3d p00, Point3d p10, Point3d p11, Point3d p01)
        {
            var s = new NurbsSurface(2, 2, 2, 2); s.m_cv[0, 0] = new ControlPoint(p00); s.m_cv[1, 0] = new ControlPoint(p10); s.m_cv[1, 1] = new ControlPoint(p11); s.m_cv[0, 1] = new ControlPoint(p01);
            s.SetDomain(0, new Interval(0, p00.DistanceTo(p10))); s.SetDomain(1, new Interval(0, p00.DistanceTo(p01))); return s;
        }
        public bool IsRational => m_cv.Cast<ControlPoint>().Any(c => c.Weight != 1.0);
        int Nu => m_cv.GetLength(0); int Nv => m_cv.GetLength(1);
        public override int Degree(int direction) => (direction == 0 ? m_ou : m_ov) - 1;
        public override Interval Domain(int direction) => direction == 0 ? new Interval(m_ku[m_ou - 2], m_ku[Nu - 1]) : new Interval(m_kv[m_ov - 2], m_kv[Nv - 1]);
        public override bool SetDomain(int direction, Interval domain)
        {
            var k = direction == 0 ? m_ku : m_kv; var d = Domain(direction); if (!domain.IsIncreasing) return false;
            for (int i = 0; i < k.Count; i++) k[i] = domain.ParameterAt(d.NormalizedParameterAt(k[i])); return true;
        }
        static double[] Full(List<double> k) { var u = new double[k.Count + 2]; u[0] = k[0]; for (int i = 0; i < k.Count; i++) u[i + 1] = k[i]; u[u.Length - 1] = k[k.Count - 1]; return u; }
        void Eval(double u, double v, out Point3d p, out Vector3d du, out Vector3d dv)
        {
            int pu = m_ou - 1, pv = m_ov - 1; var ku = Full(m_ku); var kv = Full(m_kv);
            int su = NurbsCurve.FindSpan(ku, Nu, pu, u), sv = NurbsCurve.FindSpan(kv, Nv, pv, v);
            var bu = NurbsCurve.DersBasis(ku, su, pu, u, 1); var bv = NurbsCurve.DersBasis(kv, sv, pv, v, 1);
            Vector3d s = Vector3d.Zero, su_ = Vector3d.Zero, sv_ = Vector3d.Zero; double w = 0, wu = 0, wv = 0;
            for (int i = 0; i <= pu; i++) for (int j = 0; j <= pv; j++)
            {
                var c = m_cv[su - pu + i, sv - pv + j]; var x = (Vector3d)c.Location * c.Weight;
                double b00 = bu[0, i] * bv[0, j], b10 = bu[1, i] * bv[0, j], b01 = bu[0, i] * bv[1, j];
                s += b00 * x; su_ += b10 * x; sv_ += b01 * x; w += b00 * c.Weight; wu += b10 * c.Weight; wv += b01 * c.Weight;
            }
            p = (Point3d)(s / w); du = (su_ - wu * (Vector3d)p) / w; dv = (sv_ - wv * (Vector3d)p) / w;
        }
        public override Point3d PointAt(double u, double v) { Eval(u, v, out Point3d p, out _, out _); return p; }
        internal override void Derivs(double u, double v, out Vector3d du, out Vector3d dv) => Eval(u, v, out _, out du, out dv);
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            bool uVaries = direction == 0; int p = (uVaries ? m_ov : m_ou) - 1; var kn = Full(uVaries ? m_kv : m_ku); int nc = uVaries ? Nv : Nu, no = uVaries ? Nu : Nv;
            int sp = NurbsCurve.FindSpan(kn, nc, p, constantParameter); var b = NurbsCurve.DersBasis(kn, sp, p, constantParameter, 0);
            var c = new NurbsCurve(3, IsRational, uVaries ? m_ou : m_ov, no); var k = uVaries ? m_ku : m_kv; for (int i = 0; i < k.Count; i++) c.Knots[i] = k[i];
            for (int i = 0; i < no; i++)
            {
                var h = Vector3d.Zero; double w = 0;
                for (int j = 0; j <= p; j++) { var cv = uVaries ? m_cv[i, sp - p + j] : m_cv[sp - p + j, i]; h += b[0, j] * cv.Weight * (Vector3d)cv.Location; w += b[0, j] * cv.Weight; }
                c.Points[i] = new ControlPoint((Point3d)(h / w), w);
            }
            return c;
        }
        public override bool IsClosed(int direction)
        {
            int n = direction == 0 ? Nu : Nv, m = direction == 0 ? Nv : Nu;
            for (int j = 0; j < m; j++) { var a = direction == 0 ? m_cv[0, j] : m_cv[j, 0]; var b = direction == 0 ? m_cv[n - 1, j] : m_cv[j, n - 1]; if (a.Location.DistanceTo(b.Location) > RhinoMath.ZeroTolerance) return false; }
            return true;
        }
        public override NurbsSurface ToNurbsSurface() => (NurbsSurface)DupInner();
        internal override Surface DupInner() { var s = new NurbsSurface(m_ou, m_ov, Nu, Nv); s.m_cv = (ControlPoint[,])m_cv.Clone(); s.m_ku = m_ku.ToList(); s.m_kv = m_kv.ToList(); return s; }
        internal override void TransformInner(Transform xf) { for (int i = 0; i < Nu; i++) for (int j = 0; j < Nv; j++) { var c = m_cv[i, j]; c.Location = xf * c.Location; m_cv[i, j] = c; } }
        public NurbsSurface Rebuild(int uDegree, int vDegree, int uPointCount, int vPointCount)
        {
            var a = Domain(0); var b = Domain(1); var pts = new List<Point3d>();
            for (int i = 0; i < uPointCount; i++) for (int j = 0; j < vPointCount; j++) pts.Add(PointAt(a.ParameterAt((double)i / (uPointCount - 1)), b.ParameterAt((double)j / (vPointCount - 1))));
            var s = CreateThroughPoints(pts, uPointCount, vPointCount, uDegree, vDegree, false, false); s?.SetDomain(0, a); s?.SetDomain(1, b); return s;
        }
        /// <summary>Interpolates a u-major grid of points (rows along v, then the row CVs along u), uniform parameters.</summary>
        public static NurbsSurface CreateThroughPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree, bool uClosed, bool vClosed)
        {
            var pts = points?.ToList(); if (pts == null || uCount < 2 || vCount < 2 || pts.Count < uCount * vCount) return null;
            var rows = new List<NurbsCurve>();
            for (int i = 0; i < uCount; i++) { var r = NurbsCurve.Interpolate(pts.Skip(i * vCount).Take(vCount), vDegree, vClosed ? CurveKnotStyle.UniformPeriodic : CurveKnotStyle.Uniform, Vector3d.Unset, Vector3d.Unset); if (r == null) return null; rows.Add(r); }
            int nv = rows[0].Points.Count; if (rows.Any(r => r.Points.Count != nv)) return null; var cols = new List<NurbsCurve>();
            for (int j = 0; j < nv; j++) { var c = NurbsCurve.Interpolate(rows.Select(r => r.Points[j].Location), uDegree, uClosed ? CurveKnotStyle.UniformPeriodic : CurveKnotStyle.Uniform, Vector3d.Unset, Vector3d.Unset); if (c == null) return null; cols.Add(c); }
            int nu = cols[0].Points.Count; if (cols.Any(c => c.Points.Count != nu)) return null;
            var s = new NurbsSurface(cols[0].Order, rows[0].Order, nu, nv); s.m_ku = cols[0].Knots.ToList(); s.m_kv = rows[0].Knots.ToList();
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) s.m_cv[i, j] = cols[j].Points[i];
            return s;
        }
    }

    public partial class Extrusion
    {
        internal Curve Profile; internal Vector3d PathDirection;
        internal Extrusion(Curve profile, Vector3d direction) { Profile = profile; PathDirection = direction; }
        public override ObjectType ObjectType => ObjectType.Extrusion;
        public static Extrusion CreateCylinderExtrusion(Cylinder cylinder, bool capBottom, bool capTop)
        {
            // capBottom and capTop are ignored here and no caps are ever made, unlike Rhino, which
            // caps the chosen ends.
            if (!cylinder.IsValid) return null; var pl = cylinder.BasePlane; pl.Origin = pl.Origin + cylinder.Height1 * pl.ZAxis;
            return new Extrusion(new ArcCurve(new Circle(pl, cylinder.Radius)), pl.ZAxis * (cylinder.Height2 - cylinder.Height1));
        }
        public override Interval Domain(int direction) => direction == 0 ? Profile.Domain : new Interval(0, PathDirection.Length);
        public override int Degree(int direction) => direction == 0 ? Profile.Degree : 1;
        public override bool IsClosed(int direction) => direction == 0 && Profile.IsClosed;
        public override Point3d PointAt(double u, double v) { double l = PathDirection.Length; return Profile.PointAt(u) + (l > 0 ? v / l : 0) * PathDirection; }
        internal override void Derivs(double u, double v, out Vector3d du, out Vector3d dv) { du = Profile.D1(u); var d = PathDirection; d.Unitize(); dv = d; }
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            if (direction == 1) { var p = Profile.PointAt(constantParameter); return new LineCurve(new Line(p, p + PathDirection), 0, PathDirection.Length); }
            var c = Profile.DuplicateCurve(); var d = PathDirection; d.Unitize(); c.Translate(constantParameter * d); return c;
        }
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = Profile.Domain.T0; v = 0; if (!testPoint.IsValid) return false; var d = PathDirection; double l = d.Length; if (!d.Unitize()) return false;
            for (int k = 0; k < 30; k++)
            {
                Profile.ClosestPoint(testPoint - v * d, out double nu); double nv = RhinoMath.Clamp((testPoint - Profile.PointAt(nu)) * d, 0, l);
                bool done = Math.Abs(nu - u) <= 1e-13 * (1 + Math.Abs(u)) && Math.Abs(nv - v) <= 1e-13 * (1 + l); u = nu; v = nv; if (done) break;
            }
            return true;
        }
        internal override Surface DupInner() => new Extrusion(Profile.DuplicateCurve(), PathDirection);
        internal override void TransformInner(Transform xf) { var b = xf * (Profile.PointAtStart + PathDirection); Profile.Transform(xf); PathDirection = b - Profile.PointAtStart; }
        /// <summary>
        /// splitKinkyFaces is ignored in this stub, unlike Rhino, where true splits faces at kinks.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces) => Brep.CreateFromSurface(this);
    }

    public class BrepLoop
    {
        internal readonly Brep m_brep; internal readonly List<int> m_edges;
        internal BrepLoop(Brep brep, IEnumerable<int> edges) { m_brep = brep; m_edges = edges.ToList(); }
        public Brep Brep => m_brep;
        public Curve To3dCurve() { var j = Curve.JoinCurves(m_edges.Select(i => m_brep.m_edges[i].DuplicateCurve()), 1e-6); return j.Length > 0 ? j[0] : null; }
    }

    public class BrepFace : Surface
    {
        internal Surface m_srf; internal Brep m_brep; internal int m_index; internal BrepLoop m_outer; internal bool m_trimmed;
        internal BrepFace(Brep brep, int index, Surface srf) { m_brep = brep; m_index = index; m_srf = srf; }
        public int FaceIndex => m_index;
        public Brep Brep => m_brep;
        public bool OrientationIsReversed { get; set; }
        public BrepLoop OuterLoop => m_outer;
        public int[] AdjacentFaces() => m_brep.m_edges.Where(e => e.m_faces.Contains(m_index)).SelectMany(e => e.m_faces).Where(f => f != m_index).Distinct().ToArray();
        /// <summary>
        /// This stub returns an untrimmed brep of the whole underlying surface, so a trimmed planar
        /// face comes back as its full bounding rectangle. Rhino keeps the face's trims.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes) => Brep.CreateFromSurface(m_srf.DupInner());
        public override Interval Domain(int direction) => m_srf.Domain(direction);
        public override Point3d PointAt(double u, double v) => m_srf.PointAt(u, v);
        internal override void Derivs(double u, double v, out Vector3d du, out Vector3d dv) => m_srf.Derivs(u, v, out du, out dv);
        public override int Degree(int direction) => m_srf.Degree(direction);
        public override bool IsClosed(int direction) => m_srf.IsClosed(direction);
        public override Curve IsoCurve(int direction, double constantParameter) => m_srf.IsoCurve(direction, constantParameter);
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => m_srf.ClosestPoint(testPoint, out u, out v);
        public override NurbsSurface ToNurbsSurface() => m_srf.ToNurbsSurface();
        internal override Surface DupInner() => m_srf.DupInner();
        internal override void TransformInner(Transform xf) => m_srf.TransformInner(xf);
    }

    public class BrepEdge : Curve
    {
        internal Curve m_crv; internal Brep m_brep; internal int m_index; internal List<int> m_faces = new List<int>();
        internal BrepEdge(Brep brep, int index, Curve crv) { m_brep = brep; m_index = index; m_crv = crv; }
        public int EdgeIndex => m_index;
        public Brep Brep => m_brep;
        public int[] AdjacentFaces() => m_faces.ToArray();
        public EdgeAdjacency Valence => m_faces.Count == 0 ? EdgeAdjacency.None : m_faces.Count == 1 ? EdgeAdjacency.Naked : m_faces.Count == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold;
        public override Interval Domain { get => m_crv.Domain; set => m_crv.Domain = value; }
        public override int Degree => m_crv.Degree;
        public override bool IsClosed => m_crv.IsClosed;
        public override bool IsValid => m_crv.IsValid;
        public override Point3d PointAt(double t) => m_crv.PointAt(t);
        internal override Vector3d D1(double t) => m_crv.D1(t);
        internal override Vector3d D2(double t) => m_crv.D2(t);
        internal override double[] SpanBreaks() => m_crv.SpanBreaks();
        internal override int SamplesPerSpan => m_crv.SamplesPerSpan;
        internal override bool IsLinearKind => m_crv.IsLinearKind;
        internal override Curve TrimInner(double t0, double t1) => m_crv.TrimInner(t0, t1);
        internal override void ReverseInner() => m_crv.ReverseInner();
        internal override void TransformInner(Transform xf) => m_crv.TransformInner(xf);
        internal override Curve DupInner() => m_crv.DupInner();
        public override bool TryGetPolyline(out Polyline polyline, out double[] parameters) => m_crv.TryGetPolyline(out polyline, out parameters);
        public override NurbsCurve ToNurbsCurve() => m_crv.ToNurbsCurve();
    }

    public partial class Brep
    {
        internal readonly List<BrepFace> m_faces = new List<BrepFace>(); internal readonly List<BrepEdge> m_edges = new List<BrepEdge>(); bool m_solid;
        public Brep() { }
        public override ObjectType ObjectType => ObjectType.Brep;
        public override bool HasBrepForm => true;
        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        /// <summary>
        /// Only breps from CreateFromBox, and their duplicates, report true here. Rhino works this
        /// out from the topology, so a brep made from a closed surface can be solid there.
        /// </summary>
        public bool IsSolid => m_solid;
        public override bool IsValid => m_faces.Count > 0 && m_faces.All(f => f.m_srf.IsValid);
        public void Flip() { foreach (var f in m_faces) f.OrientationIsReversed = !f.OrientationIsReversed; }
        public Brep DuplicateBrep()
        {
            var b = new Brep { m_solid = m_solid };
            foreach (var f in m_faces) b.m_faces.Add(new BrepFace(b, f.m_index, f.m_srf.DupInner()) { OrientationIsReversed = f.OrientationIsReversed, m_trimmed = f.m_trimmed });
            foreach (var e in m_edges) b.m_edges.Add(new BrepEdge(b, e.m_index, e.m_crv.DuplicateCurve()) { m_faces = e.m_faces.ToList() });
            for (int i = 0; i < m_faces.Count; i++) if (m_faces[i].m_outer != null) b.m_faces[i].m_outer = new BrepLoop(b, m_faces[i].m_outer.m_edges);
            return CopyBaseTo(b);
        }
        public override GeometryBase Duplicate() => DuplicateBrep();
        public override bool Transform(Transform xf) { foreach (var f in m_faces) f.m_srf.TransformInner(xf); foreach (var e in m_edges) { e.m_crv.Transform(xf); e.Invalidate(); } return true; }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty; foreach (var e in m_edges) bb.Union(e.m_crv.GetBoundingBox(accurate));
            foreach (var f in m_faces) if (f.m_outer == null) bb.Union(f.m_srf.GetBoundingBox(accurate)); return bb;
        }
        /// <summary>
        /// Joins nothing and always returns 0 in this stub, unlike Rhino, which joins naked edges
        /// within the tolerance and returns how many it joined.
        /// </summary>
        public int JoinNakedEdges(double tolerance) => 0;
        /// <summary>
        /// Always returns false without changing the brep in this stub, unlike Rhino, which
        /// attempts a repair.
        /// </summary>
        public bool Repair(double tolerance) => false;
        public Point3d ClosestPoint(Point3d testPoint) => ClosestPoint(testPoint, out Point3d p, out _, out _, out _, 0, out _) ? p : Point3d.Unset;
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            // Only faces are searched, and on their untrimmed surfaces. The point can therefore
            // fall outside a trimmed face, and ci is always a face index. Rhino respects trims and
            // can also report an edge or vertex.
            closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = RhinoMath.UnsetValue; normal = Vector3d.Unset; double best = double.MaxValue;
            foreach (var f in m_faces)
            {
                if (!f.ClosestPoint(testPoint, out double u, out double v)) continue; var p = f.PointAt(u, v); double d = p.DistanceTo(testPoint);
                if (d < best) { best = d; closestPoint = p; s = u; t = v; ci = new ComponentIndex(ComponentIndexType.BrepFace, f.m_index); normal = f.NormalAt(u, v); if (f.OrientationIsReversed) normal = -normal; }
            }
            return best < double.MaxValue && (maximumDistance <= 0 || best <= maximumDistance);
        }
        internal void AddFace(Surface srf, IEnumerable<int> outerEdges) { var f = new BrepFace(this, m_faces.Count, srf); m_faces.Add(f); var es = outerEdges.ToList(); f.m_outer = new BrepLoop(this, es); foreach (var e in es) m_edges[e].m_faces.Add(f.m_index); }
        internal int AddEdge(Curve c) { m_edges.Add(new BrepEdge(this, m_edges.Count, c)); return m_edges.Count - 1; }

        public static Brep CreateFromBox(BoundingBox box) => box.IsValid ? CreateFromBox(box.GetCorners()) : null;
        public static Brep CreateFromBox(Box box) => box.IsValid ? CreateFromBox(box.GetCorners()) : null;
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners?.ToArray(); if (c == null || c.Length != 8) return null; var b = new Brep { m_solid = true };
            var ei = new Dictionary<(int, int), int>();
            int E(int i, int j) { var k = (Math.Min(i, j), Math.Max(i, j)); if (!ei.TryGetValue(k, out int e)) { e = b.AddEdge(new LineCurve(c[k.Item1], c[k.Item2])); ei[k] = e; } return e; }
            foreach (var q in new[] { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } })
                b.AddFace(NurbsSurface.CreateBilinear(c[q[0]], c[q[1]], c[q[2]], c[q[3]]), new[] { E(q[0], q[1]), E(q[1], q[2]), E(q[2], q[3]), E(q[3], q[0]) });
            return b;
        }
        public static Brep CreateFromSurface(Surface surface)
        {
            if (surface == null || !surface.IsValid) return null; var s = surface.DupInner(); var b = new Brep(); var a = s.Domain(0); var d = s.Domain(1); var es = new List<int>();
            if (!s.IsClosed(1)) es.Add(b.AddEdge(s.IsoCurve(0, d.T0)));
            if (!s.IsClosed(0)) es.Add(b.AddEdge(s.IsoCurve(1, a.T1)));
            if (!s.IsClosed(1)) es.Add(b.AddEdge(s.IsoCurve(0, d.T1)));
            if (!s.IsClosed(0)) es.Add(b.AddEdge(s.IsoCurve(1, a.T0)));
            b.AddFace(s, es.Where(e => b.m_edges[e] != null && b.m_edges[e].m_crv != null && b.m_edges[e].m_crv.GetLength() > RhinoMath.ZeroTolerance)); return b;
        }
        /// <summary>A planar face (a rectangle of the curve's plane covering it) bounded by the closed planar curve's segments; holes are not cut.</summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var res = new List<Brep>(); if (inputLoops == null) return null;
            foreach (var c in inputLoops)
            {
                if (c == null || !c.IsClosed || !c.TryGetPlane(out Plane pl, Math.Max(tolerance, RhinoMath.ZeroTolerance))) return null;
                var bb = c.GetBoundingBox(pl); var b = new Brep();
                var es = c.DuplicateSegments().Select(s => b.AddEdge(s)).ToList();
                b.AddFace(NurbsSurface.CreateBilinear(pl.PointAt(bb.Min.X, bb.Min.Y), pl.PointAt(bb.Max.X, bb.Min.Y), pl.PointAt(bb.Max.X, bb.Max.Y), pl.PointAt(bb.Min.X, bb.Max.Y)), es); b.m_faces[0].m_trimmed = true; res.Add(b);
            }
            return res.Count > 0 ? res.ToArray() : null;
        }
        /// <summary>Breps that would need merging along shared edges are kernel work: each input comes back as its own piece.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) => brepsToJoin?.Where(b => b != null).Select(b => b.DuplicateBrep()).ToArray();
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => null;
        /// <summary>A surface interpolated through the curves, each curve resampled at rebuildPointCount points evenly by length; end points are not lofted to.</summary>
        public static Brep[] CreateFromLoftRebuild(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed, int rebuildPointCount)
        {
            var cs = curves?.Where(c => c != null && c.IsValid).ToList(); if (cs == null || cs.Count < 2 || rebuildPointCount < 2) return new Brep[0];
            bool ring = cs.All(c => c.IsClosed); var pts = new List<Point3d>();
            foreach (var c in cs) { c.DivideByCount(ring ? rebuildPointCount : rebuildPointCount - 1, true, out Point3d[] p); pts.AddRange(p); }
            // loftType is ignored here, so a Straight or Tight loft gives the same surface as
            // Normal, unlike Rhino.
            var s = NurbsSurface.CreateThroughPoints(pts, cs.Count, rebuildPointCount, Math.Min(3, cs.Count - (closed ? 0 : 1)), 3, closed, ring);
            return s == null ? new Brep[0] : new[] { CreateFromSurface(s) };
        }
        /// <summary>A tube of the radius around the rail: circles in frames carried along the rail without twist, interpolated; no caps.</summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            if (rail == null || !rail.IsValid || radius <= 0) return new Brep[0];
            // localBlending, fitRail and both tolerances are ignored in this stub. The radius
            // stays constant along the rail.
            var ts = rail.DivideByCount(Math.Max(8, (int)Math.Ceiling(rail.GetLength() / radius)), true); const int m = 16; var pts = new List<Point3d>(); var x = Vector3d.Unset;
            foreach (var t in ts)
            {
                var tan = rail.TangentAt(t); if (!x.IsValid) { x = tan; x.PerpendicularTo(tan); } x -= (x * tan) * tan; x.Unitize(); var y = Vector3d.CrossProduct(tan, x);
                for (int k = 0; k < m; k++) pts.Add(rail.PointAt(t) + radius * (Math.Cos(2 * Math.PI * k / m) * x + Math.Sin(2 * Math.PI * k / m) * y));
            }
            var s = NurbsSurface.CreateThroughPoints(pts, ts.Length, m, 3, 3, rail.IsClosed, true);
            return s == null ? new Brep[0] : new[] { CreateFromSurface(s) };
        }
        public static Brep CopyTrimCurves(BrepFace trimSource, Surface surfaceSource, double tolerance) => null;
    }

    public class SubDCreationOptions
    {
        public enum InteriorCreaseOption { Unset = 0, None = 1, AtMeshCrease = 2, AtMeshEdge = 3, AtMeshDoubleEdge = 4 }
        public InteriorCreaseOption InteriorCreaseTest { get; set; } = InteriorCreaseOption.None;
        public bool InterpolateMeshVertices { get; set; }
    }

    public class SubDVertex
    {
        internal SubDVertex(uint id, Point3d p) { Id = id; ControlNetPoint = p; }
        public uint Id { get; }
        public Point3d ControlNetPoint { get; internal set; }
    }
    public class SubDEdge
    {
        internal SubDEdge(uint id, SubDVertex a, SubDVertex b) { Id = id; VertexFrom = a; VertexTo = b; }
        public uint Id { get; }
        public SubDVertex VertexFrom { get; }
        public SubDVertex VertexTo { get; }
    }
    public class SubDFace
    {
        readonly SubDVertex[] m_v;
        internal SubDFace(uint id, SubDVertex[] v) { Id = id; m_v = v; }
        public uint Id { get; }
        public int VertexCount => m_v.Length;
        public int EdgeCount => m_v.Length;
        public SubDVertex VertexAt(int index) => m_v[index];
    }

    /// <summary>A SubD keeps the control net it was made from; its limit surface is kernel work.</summary>
    public partial class SubD
    {
        internal Mesh m_net; readonly List<SubDVertex> m_v = new List<SubDVertex>(); readonly List<SubDEdge> m_e = new List<SubDEdge>(); readonly List<SubDFace> m_f = new List<SubDFace>();
        public SubD() { }
        public override ObjectType ObjectType => ObjectType.SubD;
        public override bool HasBrepForm => false;
        public override bool IsValid => m_net != null && m_v.Count > 0;
        /// <summary>The control net (vertex i is SubD vertex id i + 1); for Mesh.CreateFromSubDControlNet.</summary>
        internal Mesh ControlNetMesh => m_net;
        public SubDVertexList Vertices => new SubDVertexList(m_v);
        public SubDEdgeList Edges => new SubDEdgeList(m_e);
        public SubDFaceList Faces => new SubDFaceList(m_f);
        public static SubD CreateFromMesh(Mesh mesh) => CreateFromMesh(mesh, null);
        public static SubD CreateFromMesh(Mesh mesh, SubDCreationOptions options)
        {
            // options is ignored here, so InterpolateMeshVertices and the crease test change
            // nothing and the mesh itself becomes the control net. In Rhino these options change
            // the control net and creases.
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0) return null; var s = new SubD { m_net = mesh.DuplicateMesh() }; s.Build(); return s;
        }
        void Build()
        {
            m_v.Clear(); m_e.Clear(); m_f.Clear();
            for (int i = 0; i < m_net.Vertices.Count; i++) m_v.Add(new SubDVertex((uint)(i + 1), m_net.Vertices[i]));
            var edges = new Dictionary<(int, int), SubDEdge>();
            for (int f = 0; f < m_net.Faces.Count; f++)
            {
                var mf = m_net.Faces[f]; var idx = mf.IsQuad ? new[] { mf.A, mf.B, mf.C, mf.D } : new[] { mf.A, mf.B, mf.C };
                m_f.Add(new SubDFace((uint)(f + 1), idx.Select(i => m_v[i]).ToArray()));
                for (int k = 0; k < idx.Length; k++)
                {
                    int a = idx[k], b = idx[(k + 1) % idx.Length]; var key = (Math.Min(a, b), Math.Max(a, b)); 
                    if (!edges.ContainsKey(key)) { var e = new SubDEdge((uint)(edges.Count + 1), m_v[key.Item1], m_v[key.Item2]); edges[key] = e; m_e.Add(e); }
                }
            }
        }
        /// <summary>The control net is the quads between the curves' control points (equal counts; closed curves wrap, and a closed loft returns to the first curve).</summary>
        public static SubD CreateFromLoft(IEnumerable<NurbsCurve> curves, bool closed, bool addCorners, bool addCreases, int divisions)
        {
            // addCorners, addCreases and divisions are ignored in this stub, unlike Rhino, where
            // they add corners and creases and set the subdivision density.
            var cs = curves?.ToList(); if (cs == null || cs.Count < 2 || cs.Any(c => c == null)) return null; bool wrap = cs.All(c => c.IsClosed);
            var rows = cs.Select(c => c.Points.Select(p => p.Location).Take(c.Points.Count - (c.IsPeriodic ? c.Degree : wrap ? 1 : 0)).ToList()).ToList();
            int n = rows[0].Count, nr = rows.Count; if (n < 2 || rows.Any(r => r.Count != n)) return null; var m = new Mesh();
            foreach (var p in rows.SelectMany(r => r)) m.Vertices.Add(p);
            for (int i = 0; i < nr - (closed ? 0 : 1); i++) for (int j = 0; j < n - (wrap ? 0 : 1); j++)
                m.Faces.AddFace(i * n + j, i * n + (j + 1) % n, (i + 1) % nr * n + (j + 1) % n, (i + 1) % nr * n + j);
            return CreateFromMesh(m);
        }
        /// <summary>
        /// Always returns null in this stub, unlike Rhino, which converts the SubD to a brep.
        /// </summary>
        public Brep ToBrep() => null;
        public override GeometryBase Duplicate() { var s = new SubD { m_net = m_net?.DuplicateMesh() }; if (s.m_net != null) s.Build(); return CopyBaseTo(s); }
        public override bool Transform(Transform xf) { if (m_net == null) return false; m_net.Transform(xf); for (int i = 0; i < m_v.Count; i++) m_v[i].ControlNetPoint = m_net.Vertices[i]; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => m_net?.GetBoundingBox(accurate) ?? BoundingBox.Empty;
    }

}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep m_b; internal BrepFaceList(Brep b) { m_b = b; }
        public int Count => m_b.m_faces.Count;
        public BrepFace this[int index] => m_b.m_faces[index];
        public void Flip(bool onlyReversedFaces) { foreach (var f in m_b.m_faces) if (!onlyReversedFaces || f.OrientationIsReversed) f.OrientationIsReversed = !f.OrientationIsReversed; }
        public IEnumerator<BrepFace> GetEnumerator() => m_b.m_faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly Brep m_b; internal BrepEdgeList(Brep b) { m_b = b; }
        public int Count => m_b.m_edges.Count;
        public BrepEdge this[int index] => m_b.m_edges[index];
        public IEnumerator<BrepEdge> GetEnumerator() => m_b.m_edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class SubDVertexList : IEnumerable<SubDVertex>
    {
        readonly List<SubDVertex> m_v; internal SubDVertexList(List<SubDVertex> v) { m_v = v; }
        public int Count => m_v.Count;
        public SubDVertex Find(int id) => id >= 1 && id <= m_v.Count ? m_v[id - 1] : null;
        public SubDVertex Find(uint id) => Find((int)id);
        public IEnumerator<SubDVertex> GetEnumerator() => m_v.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class SubDEdgeList : IEnumerable<SubDEdge>
    {
        readonly List<SubDEdge> m_e; internal SubDEdgeList(List<SubDEdge> e) { m_e = e; }
        public int Count => m_e.Count;
        public SubDEdge Find(int id) => id >= 1 && id <= m_e.Count ? m_e[id - 1] : null;
        public SubDEdge Find(uint id) => Find((int)id);
        public IEnumerator<SubDEdge> GetEnumerator() => m_e.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class SubDFaceList : IEnumerable<SubDFace>
    {
        readonly List<SubDFace> m_f; internal SubDFaceList(List<SubDFace> f) { m_f = f; }
        public int Count => m_f.Count;
        public SubDFace Find(int id) => id >= 1 && id <= m_f.Count ? m_f[id - 1] : null;
        public SubDFace Find(uint id) => Find((int)id);
        public IEnumerator<SubDFace> GetEnumerator() => m_f.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
