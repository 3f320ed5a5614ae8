// Stand-in for RhinoCommon (Rhino can't be had here): lines, polylines, circles and arcs, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) { From = new Point3d(x0, y0, z0); To = new Point3d(x1, y1, z1); }
        public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
        public Line(Point3d start, Vector3d direction, double length) { var d = direction; d.Unitize(); From = start; To = start + length * d; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double FromX { get => From.X; set => From = new Point3d(value, From.Y, From.Z); }
        public double FromY { get => From.Y; set => From = new Point3d(From.X, value, From.Z); }
        public double FromZ { get => From.Z; set => From = new Point3d(From.X, From.Y, value); }
        public double ToX { get => To.X; set => To = new Point3d(value, To.Y, To.Z); }
        public double ToY { get => To.Y; set => To = new Point3d(To.X, value, To.Z); }
        public double ToZ { get => To.Z; set => To = new Point3d(To.X, To.Y, value); }
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length { get => From.DistanceTo(To); set { var d = UnitTangent; To = From + value * d; } }
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = To - From; d.Unitize(); return d; } }
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public Point3d PointAt(double t) => From + t * (To - From);
        public Point3d PointAtLength(double l) => From + l * UnitTangent;
        public double ClosestParameter(Point3d p) { var d = To - From; double l2 = d.SquareLength; return l2 > 0 ? ((p - From) * d) / l2 : 0; }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment) { double t = ClosestParameter(p); if (limitToFiniteSegment) t = RhinoMath.Clamp(t, 0, 1); return PointAt(t); }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        public double MinimumDistanceTo(Point3d p) => DistanceTo(p, true);
        public double MinimumDistanceTo(Line l) { Intersect.Intersection.LineLine(this, l, out double a, out double b, 0, true); return PointAt(a).DistanceTo(l.PointAt(b)); }
        public bool Transform(Transform xf) { From = xf * From; To = xf * To; return true; }
        public void Flip() { var t = From; From = To; To = t; }
        public bool Extend(double startLength, double endLength) { var d = UnitTangent; From -= startLength * d; To += endLength * d; return true; }
        public bool ExtendThroughBox(BoundingBox box) { double r = box.Diagonal.Length + From.DistanceTo(box.Center) + To.DistanceTo(box.Center); return Extend(r, r); }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, 1, new[] { From, To });
        public static bool TryFitLineToPoints(IEnumerable<Point3d> points, out Line fitLine)
        {
            var pts = points.ToList(); fitLine = Unset; if (pts.Count < 2) return false;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var m = new double[3, 3]; foreach (var p in pts) { var d = p - c; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j]; }
            var dir = Plane.LargestEigenvector(m); if (!dir.Unitize()) return false;
            double t0 = double.MaxValue, t1 = double.MinValue; foreach (var p in pts) { double t = (p - c) * dir; t0 = Math.Min(t0, t); t1 = Math.Max(t1, t); }
            fitLine = new Line(c + t0 * dir, c + t1 * dir); return true;
        }
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line o) => this == o;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ (To.GetHashCode() * 31);
        public override string ToString() => $"{From},{To}";
    }

    public class Polyline : Rhino.Collections.Point3dList
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsValid => Count >= 2 && SegmentCount > 0;
        public bool IsClosed => Count > 2 && this[0] == this[Count - 1];
        public bool IsClosedWithinTolerance(double tol) => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= tol;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset; if (Count == 1) return this[0];
            int i = (int)Math.Floor(t); if (i < 0) i = 0; if (i > Count - 2) i = Count - 2;
            return new Line(this[i], this[i + 1]).PointAt(t - i);
        }
        public Vector3d TangentAt(double t) { int i = RhinoMath.Clamp((int)Math.Floor(t), 0, Count - 2); return new Line(this[i], this[i + 1]).UnitTangent; }
        public double ClosestParameter(Point3d p)
        {
            double best = double.MaxValue, bt = 0;
            for (int i = 0; i + 1 < Count; i++) { var l = new Line(this[i], this[i + 1]); double t = RhinoMath.Clamp(l.ClosestParameter(p), 0, 1); double d = l.PointAt(t).DistanceToSquared(p); if (d < best) { best = d; bt = i + t; } }
            return bt;
        }
        public Point3d ClosestPoint(Point3d p) => PointAt(ClosestParameter(p));
        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
        public Line[] GetSegments() { var r = new Line[SegmentCount]; for (int i = 0; i < r.Length; i++) r[i] = SegmentAt(i); return r; }
        public Point3d CenterPoint()
        {
            if (Count == 0) return Point3d.Unset; double l = 0; var c = new Vector3d();
            for (int i = 1; i < Count; i++) { double s = this[i - 1].DistanceTo(this[i]); c += s * (Vector3d)(0.5 * (this[i - 1] + this[i])); l += s; }
            return l > 0 ? (Point3d)(c / l) : this[0];
        }
        public BoundingBox BoundingBox => new BoundingBox(this);
        public new Polyline Duplicate() => new Polyline(this);
        public int DeleteShortSegments(double tol)
        {
            int removed = 0;
            for (int i = Count - 1; i > 0; i--) if (this[i].DistanceTo(this[i - 1]) <= tol && Count > 2) { RemoveAt(i == Count - 1 ? i - 1 : i); removed++; }
            return removed;
        }
        public int CollapseShortSegments(double tol) => DeleteShortSegments(tol);
        /// <summary>
        /// This stub never reads includeSeam, so the start/end vertex of a closed polyline is never
        /// merged; in RhinoCommon that flag allows merging across the seam.
        /// </summary>
        public int MergeColinearSegments(double angleTol, bool includeSeam)
        {
            int removed = 0;
            for (int i = Count - 2; i >= 1; i--)
            {
                var a = this[i] - this[i - 1]; var b = this[i + 1] - this[i];
                if (Vector3d.VectorAngle(a, b) <= angleTol) { RemoveAt(i); removed++; }
            }
            return removed;
        }
        public void Smooth(double amount)
        {
            var c = ToArray(); bool closed = IsClosed;
            for (int i = 0; i < Count; i++)
            {
                if (!closed && (i == 0 || i == Count - 1)) continue;
                int a = i == 0 ? Count - 2 : i - 1, b = i == Count - 1 ? 1 : i + 1;
                this[i] = c[i] + amount * (0.5 * (c[a] + c[b]) - c[i]);
            }
            if (closed) this[Count - 1] = this[0];
        }
        public Polyline Trim(Interval domain)
        {
            var r = new Polyline(); double t0 = domain.Min, t1 = domain.Max; r.Add(PointAt(t0));
            for (int i = (int)Math.Floor(t0) + 1; i < t1; i++) r.Add(this[i]); r.Add(PointAt(t1)); return r;
        }
        public Polyline[] BreakAtAngles(double angle)
        {
            var res = new List<Polyline>(); var cur = new Polyline(); if (Count > 0) cur.Add(this[0]);
            for (int i = 1; i < Count; i++)
            {
                cur.Add(this[i]);
                if (i < Count - 1 && Vector3d.VectorAngle(this[i] - this[i - 1], this[i + 1] - this[i]) > angle) { res.Add(cur); cur = new Polyline(); cur.Add(this[i]); }
            }
            if (cur.Count > 1) res.Add(cur); return res.ToArray();
        }
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromPolyline(this);
        public Point3d[] GetCorners() => ToArray();
        public static Polyline CreateInscribedPolygon(Circle circle, int sideCount) { var p = new Polyline(); for (int i = 0; i <= sideCount; i++) p.Add(circle.PointAt(2 * Math.PI * i / sideCount)); return p; }
        public static Polyline CreateCircumscribedPolygon(Circle circle, int sideCount) { var c = circle; c.Radius = circle.Radius / Math.Cos(Math.PI / sideCount); return CreateInscribedPolygon(c, sideCount); }
        public Mesh ToMesh() => null;
    }

    public struct Circle
    {
        Plane m_plane;
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Plane plane, double radius) { m_plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public Circle(Plane plane, Point3d center, double radius) { m_plane = plane; m_plane.Origin = center; Radius = radius; }
        public Circle(Point3d a, Point3d b, Point3d c)
        {
            var ab = b - a; var ac = c - a; var n = Vector3d.CrossProduct(ab, ac); double d = 2 * n.SquareLength;
            var center = a + (Vector3d.CrossProduct(n, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, n) * ab.SquareLength) / d;
            m_plane = new Plane(center, a - center, Vector3d.CrossProduct(n, a - center)); Radius = center.DistanceTo(a);
        }
        public Circle(Point3d startPoint, Vector3d tangentAtP, Point3d pointOnCircle)
        {
            var arc = new Arc(startPoint, tangentAtP, pointOnCircle); m_plane = arc.Plane; Radius = arc.Radius;
        }
        public Plane Plane { get => m_plane; set => m_plane = value; }
        public double Radius { get; set; }
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
        public Point3d Center { get => m_plane.Origin; set => m_plane.Origin = value; }
        public Vector3d Normal => m_plane.ZAxis;
        public double Circumference => 2 * Math.PI * Radius;
        public bool IsValid => Radius > 0 && m_plane.IsValid;
        /// <summary>
        /// The box is built from 64 sampled points, not computed exactly as in RhinoCommon, so it
        /// can fall slightly short when the circle's extreme points lie between samples.
        /// </summary>
        public BoundingBox BoundingBox { get { var b = BoundingBox.Empty; for (int i = 0; i < 64; i++) b.Union(PointAt(i * Math.PI / 32)); return b; } }
        public Point3d PointAt(double t) => m_plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = -Math.Sin(t) * m_plane.XAxis + Math.Cos(t) * m_plane.YAxis; v.Unitize(); return v; }
        public bool ClosestParameter(Point3d p, out double t) { m_plane.ClosestParameter(p, out double u, out double v); t = Math.Atan2(v, u); if (t < 0) t += 2 * Math.PI; return true; }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out double t); return PointAt(t); }
        public bool Transform(Transform xf) { var o = xf * Center; var r = (xf * (Center + Radius * m_plane.XAxis)).DistanceTo(o); if (!m_plane.Transform(xf)) return false; Radius = r; return true; }
        public bool Translate(Vector3d d) => m_plane.Translate(d);
        public void Reverse() { m_plane.YAxis = -m_plane.YAxis; m_plane.ZAxis = -m_plane.ZAxis; }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromCircle(this);
        /// <summary>
        /// This stub ignores both degree and cvCount and returns the default NURBS form;
        /// RhinoCommon builds a curve with the requested degree and control-point count.
        /// </summary>
        public NurbsCurve ToNurbsCurve(int degree, int cvCount) => ToNurbsCurve();
        public static bool TryFitCircleToPoints(IEnumerable<Point3d> points, out Circle circle)
        {
            var pts = points.ToList(); circle = new Circle(); if (pts.Count < 3) return false;
            if (Plane.FitPlaneToPoints(pts, out Plane pl) != PlaneFitResult.Success) return false;
            // algebraic (Kasa) fit in plane coordinates
            double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0, sz = 0; int n = pts.Count;
            foreach (var p in pts) { pl.ClosestParameter(p, out double x, out double y); double z = x * x + y * y; sx += x; sy += y; sxx += x * x; syy += y * y; sxy += x * y; sxz += x * z; syz += y * z; sz += z; }
            var a = new double[3, 3] { { sxx, sxy, sx }, { sxy, syy, sy }, { sx, sy, n } }; var bvec = new[] { sxz, syz, sz };
            var sol = Solve3(a, bvec); if (sol == null) return false;
            double cx = sol[0] / 2, cy = sol[1] / 2, r2 = sol[2] + cx * cx + cy * cy; if (r2 <= 0) return false;
            circle = new Circle(new Plane(pl.PointAt(cx, cy), pl.XAxis, pl.YAxis), Math.Sqrt(r2)); return true;
        }
        internal static double[] Solve3(double[,] a, double[] b)
        {
            double det(double[,] m) => m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            double d = det(a); if (Math.Abs(d) < 1e-300) return null; var r = new double[3];
            for (int c = 0; c < 3; c++) { var m = (double[,])a.Clone(); for (int i = 0; i < 3; i++) m[i, c] = b[i]; r[c] = det(m) / d; }
            return r;
        }
    }

    public struct Arc
    {
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Plane plane, Point3d center, double radius, double angleRadians) { var p = plane; p.Origin = center; Plane = p; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            var c = new Circle(startPoint, pointOnInterior, endPoint); Plane = c.Plane; Radius = c.Radius;
            c.ClosestParameter(pointOnInterior, out double tm); c.ClosestParameter(endPoint, out double te);
            if (tm > te) { var p = Plane; p.YAxis = -p.YAxis; p.ZAxis = -p.ZAxis; Plane = p; c.Plane = p; c.ClosestParameter(endPoint, out te); }
            AngleDomain = new Interval(0, te);
        }
        public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
        {
            var chord = pointB - pointA; var n = Vector3d.CrossProduct(tangentA, chord); var toCenter = Vector3d.CrossProduct(n, tangentA); toCenter.Unitize();
            double r = chord.SquareLength / (2 * (toCenter * chord)); var center = pointA + r * toCenter; r = Math.Abs(r);
            var pl = new Plane(center, pointA - center, tangentA); Plane = pl; Radius = r;
            new Circle(pl, r).ClosestParameter(pointB, out double te); AngleDomain = new Interval(0, te);
        }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public double Angle { get => AngleDomain.Length; set => AngleDomain = new Interval(AngleDomain.T0, AngleDomain.T0 + value); }
        public double AngleDegrees => RhinoMath.ToDegrees(Angle);
        public Point3d Center => Plane.Origin;
        public bool IsValid => Radius > 0 && Plane.IsValid && Angle > 0;
        public bool IsCircle => Math.Abs(Angle - 2 * Math.PI) < 1e-9;
        public double Length => Radius * Angle;
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public Point3d PointAt(double t) => new Circle(Plane, Radius).PointAt(t);
        public Vector3d TangentAt(double t) => new Circle(Plane, Radius).TangentAt(t);
        /// <summary>
        /// Like Circle.BoundingBox in this stub, the box comes from 65 sampled points across
        /// AngleDomain, not the exact box RhinoCommon gives, so it can be slightly too small.
        /// </summary>
        public BoundingBox BoundingBox() { var b = Geometry.BoundingBox.Empty; for (int i = 0; i <= 64; i++) b.Union(PointAt(AngleDomain.ParameterAt(i / 64.0))); return b; }
        public double ClosestParameter(Point3d p) { new Circle(Plane, Radius).ClosestParameter(p, out double t); while (t < AngleDomain.T0) t += 2 * Math.PI; return t > AngleDomain.T1 ? (p.DistanceTo(StartPoint) < p.DistanceTo(EndPoint) ? AngleDomain.T0 : AngleDomain.T1) : t; }
        public Point3d ClosestPoint(Point3d p) => PointAt(ClosestParameter(p));
        public bool Transform(Transform xf) { var c = new Circle(Plane, Radius); if (!c.Transform(xf)) return false; Plane = c.Plane; Radius = c.Radius; return true; }
        public void Reverse() { var p = Plane; p.YAxis = -p.YAxis; p.ZAxis = -p.ZAxis; Plane = p; AngleDomain = new Interval(-AngleDomain.T1, -AngleDomain.T0); }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromArc(this);
    }
}

namespace Rhino.Geometry
{
    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            plane.ClosestParameter(cornerA, out double x0, out double y0); plane.ClosestParameter(cornerB, out double x1, out double y1);
            Plane = plane; X = new Interval(x0, x1); Y = new Interval(y0, y1);
        }
        public Plane Plane { get; }
        public Interval X { get; }
        public Interval Y { get; }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public Point3d Corner(int index) => Plane.PointAt(index == 1 || index == 2 ? X.T1 : X.T0, index >= 2 ? Y.T1 : Y.T0);
        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
    }
}
