// Stand-in for RhinoCommon (Rhino can't be had here): planes, transforms, boxes and intervals, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PlaneFitResult { Success = 0, Inconclusive = 1, Failure = -1 }

    public struct Plane : IEquatable<Plane>
    {
        Point3d m_origin; Vector3d m_x, m_y, m_z;
        public Plane(Point3d origin, Vector3d normal)
        {
            m_origin = origin; m_z = normal; m_z.Unitize();
            m_x = new Vector3d(); m_x.PerpendicularTo(m_z); m_x.Unitize();
            m_y = Vector3d.CrossProduct(m_z, m_x); m_y.Unitize();
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            m_origin = origin; m_x = xDirection; m_x.Unitize();
            m_y = yDirection - (yDirection * m_x) * m_x; m_y.Unitize();
            m_z = Vector3d.CrossProduct(m_x, m_y); m_z.Unitize();
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        public Plane(Plane other) { this = other; }
        public Plane(double a, double b, double c, double d) : this(new Point3d(0, 0, 0), new Vector3d(a, b, c))
        {
            double l = new Vector3d(a, b, c).Length; m_origin = (-d / (l * l)) * (Point3d)new Vector3d(a, b, c);
        }
        public Point3d Origin { get => m_origin; set => m_origin = value; }
        public double OriginX { get => m_origin.X; set => m_origin.X = value; }
        public double OriginY { get => m_origin.Y; set => m_origin.Y = value; }
        public double OriginZ { get => m_origin.Z; set => m_origin.Z = value; }
        public Vector3d XAxis { get => m_x; set => m_x = value; }
        public Vector3d YAxis { get => m_y; set => m_y = value; }
        public Vector3d ZAxis { get => m_z; set => m_z = value; }
        public Vector3d Normal => m_z;
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane Unset => new Plane { m_origin = Point3d.Unset, m_x = Vector3d.Unset, m_y = Vector3d.Unset, m_z = Vector3d.Unset };
        /// <summary>
        /// This stub tests only that the origin, X axis and Z axis are valid and that X and Z have
        /// unit length. It never looks at YAxis and never checks that the axes are perpendicular,
        /// so a skewed frame set through the axis setters still counts as valid. RhinoCommon's
        /// Plane.IsValid also requires an orthonormal frame.
        /// </summary>
        public bool IsValid => m_origin.IsValid && m_x.IsValid && m_z.IsValid && Math.Abs(m_z.Length - 1) < 1e-6 && Math.Abs(m_x.Length - 1) < 1e-6;
        public Point3d PointAt(double u, double v) => m_origin + u * m_x + v * m_y;
        public Point3d PointAt(double u, double v, double w) => m_origin + u * m_x + v * m_y + w * m_z;
        public Point3d ClosestPoint(Point3d p) { var d = p - m_origin; return p - (d * m_z) * m_z; }
        public bool ClosestParameter(Point3d p, out double s, out double t) { var d = p - m_origin; s = d * m_x; t = d * m_y; return true; }
        public double DistanceTo(Point3d p) => (p - m_origin) * m_z;
        public double ValueAt(Point3d p) => (p - m_origin) * m_z;
        public double[] GetPlaneEquation() => new[] { m_z.X, m_z.Y, m_z.Z, -(m_z * (Vector3d)m_origin) };
        public bool RemapToPlaneSpace(Point3d p, out Point3d local) { var d = p - m_origin; local = new Point3d(d * m_x, d * m_y, d * m_z); return true; }
        public bool Transform(Transform xf)
        {
            var o = xf * m_origin; var x = xf * (m_origin + m_x) - o; var y = xf * (m_origin + m_y) - o;
            if (x.IsTiny() || y.IsTiny()) return false;
            this = new Plane(o, x, y); return true;
        }
        public bool Translate(Vector3d d) { m_origin += d; return true; }
        public bool Rotate(double angle, Vector3d axis) => Rotate(angle, axis, m_origin);
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public bool Rotate(double sinAngle, double cosAngle, Vector3d axis) => Transform(Geometry.Transform.Rotation(sinAngle, cosAngle, axis, m_origin));
        public void Flip() { var t = m_x; m_x = m_y; m_y = t; m_z = -m_z; }
        public bool ExtendThroughBox(BoundingBox box, out Interval s, out Interval t)
        {
            double s0 = double.MaxValue, s1 = double.MinValue, t0 = double.MaxValue, t1 = double.MinValue;
            foreach (var c in box.GetCorners()) { ClosestParameter(c, out double a, out double b); s0 = Math.Min(s0, a); s1 = Math.Max(s1, a); t0 = Math.Min(t0, b); t1 = Math.Max(t1, b); }
            s = new Interval(s0, s1); t = new Interval(t0, t1); return box.IsValid;
        }
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) => FitPlaneToPoints(points, out plane, out double _);
        /// <summary>
        /// This stub never returns PlaneFitResult.Inconclusive. For collinear points the smallest
        /// eigenvalue of the scatter matrix repeats, and the Jacobi loop picks one of the possible
        /// normals and reports Success. RhinoCommon can report Inconclusive when the fit is not
        /// unique.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            var pts = points.ToList(); plane = Unset; maximumDeviation = 0;
            if (pts.Count < 3 || pts.Any(p => !p.IsValid)) return PlaneFitResult.Failure;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var m = new double[3, 3];
            foreach (var p in pts) { var d = p - c; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j]; }
            var normal = SmallestEigenvector(m);
            if (!normal.IsValid || normal.IsTiny()) return PlaneFitResult.Failure;
            plane = new Plane(c, normal);
            foreach (var p in pts) maximumDeviation = Math.Max(maximumDeviation, Math.Abs(plane.DistanceTo(p)));
            return PlaneFitResult.Success;
        }
        internal static Vector3d SmallestEigenvector(double[,] m)
        {
            // Jacobi rotations on the symmetric 3x3 matrix
            var a = (double[,])m.Clone(); var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-15) break;
                for (int p = 0; p < 2; p++) for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-300) continue;
                    double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int k = 0; k < 3; k++) { double akp = a[k, p], akq = a[k, q]; a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq; }
                    for (int k = 0; k < 3; k++) { double apk = a[p, k], aqk = a[q, k]; a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk; }
                    for (int k = 0; k < 3; k++) { double vkp = v[k, p], vkq = v[k, q]; v[k, p] = c * vkp - s * vkq; v[k, q] = s * vkp + c * vkq; }
                }
            }
            int min = 0; for (int i = 1; i < 3; i++) if (a[i, i] < a[min, min]) min = i;
            return new Vector3d(v[0, min], v[1, min], v[2, min]);
        }
        internal static Vector3d LargestEigenvector(double[,] m)
        {
            var n = new double[3, 3]; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) n[i, j] = -m[i, j];
            return SmallestEigenvector(n);
        }
        public bool EpsilonEquals(Plane o, double eps) => m_origin.EpsilonEquals(o.m_origin, eps) && m_x.EpsilonEquals(o.m_x, eps) && m_y.EpsilonEquals(o.m_y, eps) && m_z.EpsilonEquals(o.m_z, eps);
        public static bool operator ==(Plane a, Plane b) => a.m_origin == b.m_origin && a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane o) => this == o;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => m_origin.GetHashCode() ^ m_z.GetHashCode();
        public override string ToString() => $"Origin={m_origin} XAxis={m_x}, YAxis={m_y}, ZAxis={m_z}";
        public Plane Clone() => this;
    }

    public struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
        public Transform(double diagonal) : this() { M00 = M11 = M22 = diagonal; M33 = 1.0; }
        public Transform(Transform value) { this = value; }
        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform();
        public static Transform Unset { get { var t = new Transform(); for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) t[i, j] = RhinoMath.UnsetValue; return t; } }
        public double this[int row, int column]
        {
            // The stub looks up row * 4 + column with no bounds check, so out-of-range indices
            // alias other entries instead of throwing as RhinoCommon does. For example, [0, 4]
            // gives 4, which reads M10, and [-1, 0] or [3, 4] fall to the default and read M33.
            get { switch (row * 4 + column) { case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03; case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13; case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23; case 12: return M30; case 13: return M31; case 14: return M32; default: return M33; } }
            set { switch (row * 4 + column) { case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break; case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break; case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break; case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break; } }
        }
        public bool IsValid { get { for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (!RhinoMath.IsValidDouble(this[i, j])) return false; return true; } }
        public bool IsIdentity => this == Identity;
        public bool IsZero { get { for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (this[i, j] != 0) return false; return true; } }
        public double Determinant =>
            M00 * Minor3(1, 2, 3, 1, 2, 3) - M01 * Minor3(1, 2, 3, 0, 2, 3) + M02 * Minor3(1, 2, 3, 0, 1, 3) - M03 * Minor3(1, 2, 3, 0, 1, 2);
        double Minor3(int r0, int r1, int r2, int c0, int c1, int c2) =>
            this[r0, c0] * (this[r1, c1] * this[r2, c2] - this[r1, c2] * this[r2, c1]) - this[r0, c1] * (this[r1, c0] * this[r2, c2] - this[r1, c2] * this[r2, c0]) + this[r0, c2] * (this[r1, c0] * this[r2, c1] - this[r1, c1] * this[r2, c0]);
        public bool IsRigid(double tol) { var x = this * Vector3d.XAxis; var y = this * Vector3d.YAxis; var z = this * Vector3d.ZAxis; return Math.Abs(x.Length - 1) < tol && Math.Abs(y.Length - 1) < tol && Math.Abs(z.Length - 1) < tol && Math.Abs(x * y) < tol; }
        /// <summary>
        /// Only the sign of the determinant is tested, so this stub never returns NotSimilarity. A
        /// non-uniform scale reports OrientationPreserving, and so does a singular matrix, whose
        /// determinant of 0 is not negative. RhinoCommon returns NotSimilarity when the matrix is
        /// not a similarity.
        /// </summary>
        public TransformSimilarityType SimilarityType => Determinant < 0 ? TransformSimilarityType.OrientationReversing : TransformSimilarityType.OrientationPreserving;
        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Translation(double dx, double dy, double dz) { var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t; }
        public static Transform Scale(Point3d anchor, double factor) => Translation((Vector3d)anchor) * Diagonal(factor, factor, factor) * Translation(-(Vector3d)anchor);
        public static Transform Scale(Plane plane, double xFactor, double yFactor, double zFactor) => ChangeBasis(plane, Plane.WorldXY) * Diagonal(xFactor, yFactor, zFactor) * ChangeBasis(Plane.WorldXY, plane);
        public static Transform Diagonal(double d0, double d1, double d2) { var t = Identity; t.M00 = d0; t.M11 = d1; t.M22 = d2; return t; }
        public static Transform Diagonal(Vector3d d) => Diagonal(d.X, d.Y, d.Z);
        public static Transform Rotation(double angle, Point3d center) => Rotation(angle, Vector3d.ZAxis, center);
        public static Transform Rotation(double angle, Vector3d axis, Point3d center) => Rotation(Math.Sin(angle), Math.Cos(angle), axis, center);
        public static Transform Rotation(double sinAngle, double cosAngle, Vector3d axis, Point3d center)
        {
            axis.Unitize(); double x = axis.X, y = axis.Y, z = axis.Z, c = cosAngle, s = sinAngle, t = 1 - c;
            var r = Identity;
            r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
            r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
            r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
            return Translation((Vector3d)center) * r * Translation(-(Vector3d)center);
        }
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            if (!startDirection.Unitize() || !endDirection.Unitize()) return Identity;
            var axis = Vector3d.CrossProduct(startDirection, endDirection); double s = axis.Length, c = startDirection * endDirection;
            if (s < 1e-12) { if (c > 0) return Identity; axis.PerpendicularTo(startDirection); return Rotation(0, -1, axis, rotationCenter); }
            return Rotation(s, c, axis, rotationCenter);
        }
        public static Transform Rotation(Vector3d x0, Vector3d y0, Vector3d z0, Vector3d x1, Vector3d y1, Vector3d z1) => ChangeBasis(x1, y1, z1, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis) * ChangeBasis(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, x0, y0, z0);
        public static Transform RotationZYX(double yaw, double pitch, double roll) => Rotation(yaw, Vector3d.ZAxis, Point3d.Origin) * Rotation(pitch, Vector3d.YAxis, Point3d.Origin) * Rotation(roll, Vector3d.XAxis, Point3d.Origin);
        public static Transform Mirror(Plane mirrorPlane) => Mirror(mirrorPlane.Origin, mirrorPlane.Normal);
        public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
        {
            var n = normalToMirrorPlane; n.Unitize(); var t = Identity;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) t[i, j] = (i == j ? 1 : 0) - 2 * n[i] * n[j];
            double d = 2 * (n * (Vector3d)pointOnMirrorPlane);
            t.M03 = d * n.X; t.M13 = d * n.Y; t.M23 = d * n.Z; return t;
        }
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.Normal; var t = Identity;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) t[i, j] = (i == j ? 1 : 0) - n[i] * n[j];
            double d = n * (Vector3d)plane.Origin; t.M03 = d * n.X; t.M13 = d * n.Y; t.M23 = d * n.Z; return t;
        }
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => ChangeBasis(plane1, Plane.WorldXY) * ChangeBasis(Plane.WorldXY, plane0);
        /// <summary>Maps coordinates relative to plane0 into coordinates relative to plane1.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // p = o0 + a x0 + b y0 + c z0 -> coordinates in plane1 frame
            var toWorld = Identity;
            toWorld.M00 = plane0.XAxis.X; toWorld.M01 = plane0.YAxis.X; toWorld.M02 = plane0.ZAxis.X; toWorld.M03 = plane0.Origin.X;
            toWorld.M10 = plane0.XAxis.Y; toWorld.M11 = plane0.YAxis.Y; toWorld.M12 = plane0.ZAxis.Y; toWorld.M13 = plane0.Origin.Y;
            toWorld.M20 = plane0.XAxis.Z; toWorld.M21 = plane0.YAxis.Z; toWorld.M22 = plane0.ZAxis.Z; toWorld.M23 = plane0.Origin.Z;
            var fromWorld = Identity;
            fromWorld.M00 = plane1.XAxis.X; fromWorld.M01 = plane1.XAxis.Y; fromWorld.M02 = plane1.XAxis.Z;
            fromWorld.M10 = plane1.YAxis.X; fromWorld.M11 = plane1.YAxis.Y; fromWorld.M12 = plane1.YAxis.Z;
            fromWorld.M20 = plane1.ZAxis.X; fromWorld.M21 = plane1.ZAxis.Y; fromWorld.M22 = plane1.ZAxis.Z;
            var o = (Vector3d)plane1.Origin; fromWorld.M03 = -(plane1.XAxis * o); fromWorld.M13 = -(plane1.YAxis * o); fromWorld.M23 = -(plane1.ZAxis * o);
            return fromWorld * toWorld;
        }
        public static Transform ChangeBasis(Vector3d initialBasisX, Vector3d initialBasisY, Vector3d initialBasisZ, Vector3d finalBasisX, Vector3d finalBasisY, Vector3d finalBasisZ)
        {
            var a = Identity; var b = Identity;
            for (int i = 0; i < 3; i++) { a[i, 0] = initialBasisX[i]; a[i, 1] = initialBasisY[i]; a[i, 2] = initialBasisZ[i]; b[i, 0] = finalBasisX[i]; b[i, 1] = finalBasisY[i]; b[i, 2] = finalBasisZ[i]; }
            b.TryGetInverse(out Transform bi); return bi * a;
        }
        public static Transform Shear(Plane plane, Vector3d x, Vector3d y, Vector3d z)
        {
            var t = Identity; for (int i = 0; i < 3; i++) { t[i, 0] = x[i]; t[i, 1] = y[i]; t[i, 2] = z[i]; }
            return ChangeBasis(plane, Plane.WorldXY) * t * ChangeBasis(Plane.WorldXY, plane);
        }
        public static Transform Multiply(Transform a, Transform b) => a * b;
        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i, j] = s; }
            return r;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03, y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13, z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33; if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform m, Vector3d v) => new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
        public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (a[i, j] != b[i, j]) return false; return true; }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public Transform Transpose() { var r = new Transform(); for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = this[j, i]; return r; }
        public bool TryGetInverse(out Transform inverse)
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int piv = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-14) { inverse = ZeroTransformation; return false; }
                for (int j = 0; j < 8; j++) { var t = a[c, j]; a[c, j] = a[piv, j]; a[piv, j] = t; }
                double d = a[c, c]; for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++) if (r != c) { double f = a[r, c]; if (f != 0) for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j]; }
            }
            inverse = new Transform(); for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) inverse[i, j] = a[i, j + 4]; return true;
        }
        public Point3d[] TransformList(IEnumerable<Point3d> points) { var m = this; return points.Select(p => m * p).ToArray(); }
        public void GetEulerZYZ(out double a, out double b, out double c) { b = Math.Acos(RhinoMath.Clamp(M22, -1, 1)); a = Math.Atan2(M12, M02); c = Math.Atan2(M21, -M20); }
        public bool GetYawPitchRoll(out double yaw, out double pitch, out double roll) { pitch = Math.Asin(-RhinoMath.Clamp(M20, -1, 1)); yaw = Math.Atan2(M10, M00); roll = Math.Atan2(M21, M22); return true; }
        /// <summary>
        /// The tolerance argument is never read, and the upper 3x3 block is not checked for being a
        /// scaled rotation. Dilation is the cube root of the absolute determinant: for Diagonal(1,
        /// 8, 1) the determinant is 8, so dilation is 2 and the result is true, although the
        /// transform is not a similarity. RhinoCommon tests the matrix against the tolerance.
        /// </summary>
        public bool DecomposeSimilarity(out Vector3d translation, out double dilation, out Transform rotation, double tolerance)
        {
            translation = new Vector3d(M03, M13, M23); dilation = Math.Pow(Math.Abs(Determinant), 1.0 / 3.0);
            rotation = this; rotation.M03 = rotation.M13 = rotation.M23 = 0; if (dilation > 0) for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) rotation[i, j] /= dilation;
            return dilation > 0;
        }
        public bool Equals(Transform o) => this == o;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => M00.GetHashCode() ^ M11.GetHashCode() ^ M03.GetHashCode();
        public override string ToString() => $"R0=({M00},{M01},{M02},{M03}), R1=({M10},{M11},{M12},{M13}), R2=({M20},{M21},{M22},{M23}), R3=({M30},{M31},{M32},{M33})";
    }

    public enum TransformSimilarityType { NotSimilarity = 0, OrientationPreserving = 1, OrientationReversing = -1 }

    public struct Interval : IEquatable<Interval>
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public Interval(Interval other) { T0 = other.T0; T1 = other.T1; }
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        /// <summary>
        /// Every index other than 0 reads or writes T1, so [5] or [-1] silently addresses the end
        /// value. RhinoCommon's Interval indexer throws for indices other than 0 and 1.
        /// </summary>
        public double this[int i] { get => i == 0 ? T0 : T1; set { if (i == 0) T0 = value; else T1 = value; } }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => T0 < T1;
        public bool IsDecreasing => T0 > T1;
        public bool IsSingleton => T0 == T1;
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => T1 != T0 ? (t - T0) / (T1 - T0) : 0;
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public bool IncludesParameter(double t, bool strict) => strict ? t > Min && t < Max : IncludesParameter(t);
        public void Grow(double t) { if (!IsValid) { T0 = T1 = t; return; } if (T0 <= T1) { if (t < T0) T0 = t; if (t > T1) T1 = t; } else { if (t > T0) T0 = t; if (t < T1) T1 = t; } }
        public void MakeIncreasing() { if (T0 > T1) Swap(); }
        public void Swap() { var t = T0; T0 = T1; T1 = t; }
        public static Interval FromUnion(Interval a, Interval b) => new Interval(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max));
        public static Interval FromIntersection(Interval a, Interval b) { double lo = Math.Max(a.Min, b.Min), hi = Math.Min(a.Max, b.Max); return lo <= hi ? new Interval(lo, hi) : Unset; }
        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public static Interval operator +(Interval a, double d) => new Interval(a.T0 + d, a.T1 + d);
        public static Interval operator *(Interval a, double d) => new Interval(a.T0 * d, a.T1 * d);
        public bool Equals(Interval o) => this == o;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => $"{T0},{T1}";
    }

    public struct BoundingBox
    {
        Point3d m_min, m_max;
        public BoundingBox(Point3d min, Point3d max) { m_min = min; m_max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) { m_min = new Point3d(minX, minY, minZ); m_max = new Point3d(maxX, maxY, maxZ); }
        public BoundingBox(IEnumerable<Point3d> points) : this(points, Rhino.Geometry.Transform.Identity) { }
        public BoundingBox(IEnumerable<Point3f> points) : this(points.Select(p => (Point3d)p), Rhino.Geometry.Transform.Identity) { }
        public BoundingBox(IEnumerable<Point3d> points, Transform xform) { m_min = new Point3d(1, 1, 1); m_max = new Point3d(-1, -1, -1); foreach (var p in points) Union(xform * p); }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public Point3d Min { get => m_min; set => m_min = value; }
        public Point3d Max { get => m_max; set => m_max = value; }
        public Point3d Center => 0.5 * (m_min + m_max);
        public Vector3d Diagonal => m_max - m_min;
        public bool IsValid => m_min.IsValid && m_max.IsValid && m_min.X <= m_max.X && m_min.Y <= m_max.Y && m_min.Z <= m_max.Z;
        public double Area { get { var d = Diagonal; return IsValid ? 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X) : 0; } }
        public double Volume { get { var d = Diagonal; return IsValid ? d.X * d.Y * d.Z : 0; } }
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { m_min = m_max = p; return; }
            m_min = new Point3d(Math.Min(m_min.X, p.X), Math.Min(m_min.Y, p.Y), Math.Min(m_min.Z, p.Z));
            m_max = new Point3d(Math.Max(m_max.X, p.X), Math.Max(m_max.Y, p.Y), Math.Max(m_max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (!b.IsValid) return; Union(b.m_min); Union(b.m_max); }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { var r = a; r.Union(b); return r; }
        public static BoundingBox Union(BoundingBox a, Point3d p) { var r = a; r.Union(p); return r; }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            var r = new BoundingBox(new Point3d(Math.Max(a.m_min.X, b.m_min.X), Math.Max(a.m_min.Y, b.m_min.Y), Math.Max(a.m_min.Z, b.m_min.Z)), new Point3d(Math.Min(a.m_max.X, b.m_max.X), Math.Min(a.m_max.Y, b.m_max.Y), Math.Min(a.m_max.Z, b.m_max.Z)));
            return r.IsValid ? r : Empty;
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict ? p.X > m_min.X && p.X < m_max.X && p.Y > m_min.Y && p.Y < m_max.Y && p.Z > m_min.Z && p.Z < m_max.Z : p.X >= m_min.X && p.X <= m_max.X && p.Y >= m_min.Y && p.Y <= m_max.Y && p.Z >= m_min.Z && p.Z <= m_max.Z);
        public bool Contains(BoundingBox b) => Contains(b.m_min) && Contains(b.m_max);
        public void Inflate(double amount) => Inflate(amount, amount, amount);
        public void Inflate(double x, double y, double z) { if (!IsValid) return; m_min -= new Vector3d(x, y, z); m_max += new Vector3d(x, y, z); }
        public Point3d ClosestPoint(Point3d p) => new Point3d(RhinoMath.Clamp(p.X, m_min.X, m_max.X), RhinoMath.Clamp(p.Y, m_min.Y, m_max.Y), RhinoMath.Clamp(p.Z, m_min.Z, m_max.Z));
        public Point3d PointAt(double tx, double ty, double tz) => new Point3d(m_min.X + tx * (m_max.X - m_min.X), m_min.Y + ty * (m_max.Y - m_min.Y), m_min.Z + tz * (m_max.Z - m_min.Z));
        public Point3d Corner(bool minX, bool minY, bool minZ) => new Point3d(minX ? m_min.X : m_max.X, minY ? m_min.Y : m_max.Y, minZ ? m_min.Z : m_max.Z);
        public Point3d[] GetCorners() => new[] { Corner(true, true, true), Corner(false, true, true), Corner(false, false, true), Corner(true, false, true), Corner(true, true, false), Corner(false, true, false), Corner(false, false, false), Corner(true, false, false) };
        public Line[] GetEdges() { var c = GetCorners(); return new[] { new Line(c[0], c[1]), new Line(c[1], c[2]), new Line(c[2], c[3]), new Line(c[3], c[0]), new Line(c[4], c[5]), new Line(c[5], c[6]), new Line(c[6], c[7]), new Line(c[7], c[4]), new Line(c[0], c[4]), new Line(c[1], c[5]), new Line(c[2], c[6]), new Line(c[3], c[7]) }; }
        public bool Transform(Transform xf) { if (!IsValid) return false; this = new BoundingBox(GetCorners(), xf); return true; }
        public Brep ToBrep() => IsValid ? Brep.CreateFromBox(this) : null;
        public override string ToString() => $"{m_min} - {m_max}";
    }

    public struct Box
    {
        public Box(Plane plane, Interval x, Interval y, Interval z) { Plane = plane; X = x; Y = y; Z = z; }
        public Box(Plane plane, BoundingBox b) { Plane = plane; X = new Interval(b.Min.X, b.Max.X); Y = new Interval(b.Min.Y, b.Max.Y); Z = new Interval(b.Min.Z, b.Max.Z); }
        public static Box Unset => new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);
        public Box(BoundingBox b) { Plane = Plane.WorldXY; X = new Interval(b.Min.X, b.Max.X); Y = new Interval(b.Min.Y, b.Max.Y); Z = new Interval(b.Min.Z, b.Max.Z); }
        public Box(Plane plane, IEnumerable<Point3d> points)
        {
            Plane = plane; var b = BoundingBox.Empty;
            foreach (var p in points) { plane.RemapToPlaneSpace(p, out Point3d l); b.Union(l); }
            X = new Interval(b.Min.X, b.Max.X); Y = new Interval(b.Min.Y, b.Max.Y); Z = new Interval(b.Min.Z, b.Max.Z);
        }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
        public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        public Point3d PointAt(double x, double y, double z) => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));
        public Point3d[] GetCorners() => new[] { Plane.PointAt(X.T0, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T1, Z.T1), Plane.PointAt(X.T0, Y.T1, Z.T1) };
        /// <summary>
        /// Only the plane is transformed, and Plane.Transform re-unitizes the mapped axes, so the
        /// X, Y and Z intervals keep their old values. Under Transform.Scale(Point3d.Origin, 2), a
        /// box spanning 0 to 1 on each axis keeps its unit size, and only its origin moves.
        /// RhinoCommon refits the intervals to the transformed corners, so such a scale changes the
        /// box's size.
        /// </summary>
        public bool Transform(Transform xf) { var p = Plane; if (!p.Transform(xf)) return false; Plane = p; return true; }
        public Brep ToBrep() => Brep.CreateFromBox(this);
    }

    public struct Quaternion
    {
        public double A, B, C, D;
        public Quaternion(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }
        public static Quaternion Identity => new Quaternion(1, 0, 0, 0);
        public static Quaternion Rotation(double angle, Vector3d axis) { axis.Unitize(); double s = Math.Sin(angle / 2); return new Quaternion(Math.Cos(angle / 2), s * axis.X, s * axis.Y, s * axis.Z); }
        public static Quaternion Rotation(Plane plane0, Plane plane1)
        {
            var q = new Quaternion(); q.SetRotation(plane0, plane1); return q;
        }
        public void SetRotation(Plane plane0, Plane plane1)
        {
            var r = Transform.Identity;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) r[i, j] = plane1.XAxis[i] * plane0.XAxis[j] + plane1.YAxis[i] * plane0.YAxis[j] + plane1.ZAxis[i] * plane0.ZAxis[j];
            this = FromMatrix(r);
        }
        static Quaternion FromMatrix(Transform m)
        {
            double tr = m.M00 + m.M11 + m.M22; Quaternion q;
            if (tr > 0) { double s = Math.Sqrt(tr + 1.0) * 2; q = new Quaternion(0.25 * s, (m.M21 - m.M12) / s, (m.M02 - m.M20) / s, (m.M10 - m.M01) / s); }
            else if (m.M00 > m.M11 && m.M00 > m.M22) { double s = Math.Sqrt(1.0 + m.M00 - m.M11 - m.M22) * 2; q = new Quaternion((m.M21 - m.M12) / s, 0.25 * s, (m.M01 + m.M10) / s, (m.M02 + m.M20) / s); }
            else if (m.M11 > m.M22) { double s = Math.Sqrt(1.0 + m.M11 - m.M00 - m.M22) * 2; q = new Quaternion((m.M02 - m.M20) / s, (m.M01 + m.M10) / s, 0.25 * s, (m.M12 + m.M21) / s); }
            else { double s = Math.Sqrt(1.0 + m.M22 - m.M00 - m.M11) * 2; q = new Quaternion((m.M10 - m.M01) / s, (m.M02 + m.M20) / s, (m.M12 + m.M21) / s, 0.25 * s); }
            return q;
        }
        public double Length => Math.Sqrt(A * A + B * B + C * C + D * D);
        public bool Unitize() { double l = Length; if (l <= 0) return false; A /= l; B /= l; C /= l; D /= l; return true; }
        public bool GetRotation(out double angle, out Vector3d axis)
        {
            var q = this; q.Unitize(); angle = 2 * Math.Acos(RhinoMath.Clamp(q.A, -1, 1)); axis = new Vector3d(q.B, q.C, q.D);
            if (!axis.Unitize()) axis = Vector3d.ZAxis; return true;
        }
        public bool GetRotation(out Transform xform) { GetRotation(out double a, out Vector3d ax); xform = Transform.Rotation(a, ax, Point3d.Origin); return true; }
        public bool GetRotation(out Plane plane) { GetRotation(out Transform xf); plane = Plane.WorldXY; plane.Transform(xf); return true; }
        public Vector3d Rotate(Vector3d v) { GetRotation(out Transform xf); return xf * v; }
        public static Quaternion operator *(Quaternion p, Quaternion q) => new Quaternion(p.A * q.A - p.B * q.B - p.C * q.C - p.D * q.D, p.A * q.B + p.B * q.A + p.C * q.D - p.D * q.C, p.A * q.C - p.B * q.D + p.C * q.A + p.D * q.B, p.A * q.D + p.B * q.C - p.C * q.B + p.D * q.A);
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; set; }
        public Vector3d Direction { get; set; }
        public Point3d PointAt(double t) => Position + t * Direction;
    }
}
