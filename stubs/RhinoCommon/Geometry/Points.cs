// Stand-in for RhinoCommon (Rhino can't be had here): points and vectors, written from what the project calls.
using System;
using System.Collections.Generic;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public const float UnsetSingle = -1.234321E+38f;
        public const int UnsetIntIndex = -2147483647;
        public const double ZeroTolerance = 2.3283064365386963E-10;
        public const double SqrtEpsilon = 1.490116119385E-08;
        public const double Epsilon = 2.2204460492503131E-16;
        public const double DefaultAngleTolerance = Math.PI / 180.0;
        public const double TwoPI = 2.0 * Math.PI;
        public const double HalfPI = 0.5 * Math.PI;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static bool IsValidSingle(float x) => x != UnsetSingle && !float.IsNaN(x) && !float.IsInfinity(x);
        public static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        /// <summary>
        /// Two NaNs count as equal in this stub, and two equal infinities do not, because their
        /// difference is NaN. RhinoCommon is the other way round: it returns false when either
        /// value is NaN and true for matching infinities.
        /// </summary>
        public static bool EpsilonEquals(double x, double y, double epsilon) => Math.Abs(x - y) <= epsilon || (double.IsNaN(x) && double.IsNaN(y));
        public static bool EpsilonEquals(float x, float y, float epsilon) => Math.Abs(x - y) <= epsilon;
        public static double Wrap(double value, double min, double max) { double r = max - min; while (value < min) value += r; while (value > max) value -= r; return value; }
        public static double UnitScale(UnitSystem from, UnitSystem to) => UnitSystemScale.Meters(from) / UnitSystemScale.Meters(to);
    }

    public enum UnitSystem { None = 0, Angstroms = 12, Nanometers = 13, Microns = 1, Millimeters = 2, Centimeters = 3, Decimeters = 14, Meters = 4, Dekameters = 15, Hectometers = 16, Kilometers = 5, Megameters = 17, Gigameters = 18, Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Yards = 19, Miles = 10, PrinterPoints = 20, PrinterPicas = 21, NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, CustomUnits = 11, Unset = 255 }

    static class UnitSystemScale
    {
        public static double Meters(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Angstroms: return 1e-10;
                case UnitSystem.Nanometers: return 1e-9;
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Decimeters: return 1e-1;
                case UnitSystem.Kilometers: return 1e3;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                case UnitSystem.Mils: return 0.0000254;
                case UnitSystem.Microinches: return 0.0000000254;
                // Meters rightly falls through to 1.0 here. So do Dekameters, Hectometers,
                // Megameters, Gigameters, PrinterPoints, PrinterPicas, NauticalMiles,
                // AstronomicalUnits, LightYears and Parsecs, so UnitScale between any two of them
                // gives 1.0 in this stub. RhinoCommon uses their true sizes, for example 10 m for
                // a dekameter and 1852 m for a nautical mile.
                default: return 1.0;
            }
        }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public Point3d(Point3f p) { X = p.X; Y = p.Y; Z = p.Z; }
        public Point3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public Point3d(Point4d p) { double w = p.W != 0 ? 1.0 / p.W : 1.0; X = p.X * w; Y = p.Y * w; Z = p.Z * w; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        /// <summary>
        /// Any index other than 0 or 1 reads and writes Z in this stub, so index 5 silently changes
        /// Z. RhinoCommon throws IndexOutOfRangeException for indices outside 0 to 2. The Vector3d,
        /// Point3f and Vector3f indexers below behave the same way.
        /// </summary>
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double MaximumCoordinate => Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
        public double MinimumCoordinate => Math.Min(Math.Abs(X), Math.Min(Math.Abs(Y), Math.Abs(Z)));
        public double DistanceTo(Point3d o) => Math.Sqrt(DistanceToSquared(o));
        public double DistanceToSquared(Point3d o) { double dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z; return dx * dx + dy * dy + dz * dz; }
        public void Transform(Transform xf) { this = xf * this; }
        public void Interpolate(Point3d a, Point3d b, double t) { this = a + t * (b - a); }
        public bool EpsilonEquals(Point3d o, double eps) => RhinoMath.EpsilonEquals(X, o.X, eps) && RhinoMath.EpsilonEquals(Y, o.Y, eps) && RhinoMath.EpsilonEquals(Z, o.Z, eps);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Vector3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3f b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d a) => new Point3d(-a.X, -a.Y, -a.Z);
        public static Point3d operator *(Point3d a, double t) => new Point3d(a.X * t, a.Y * t, a.Z * t);
        public static Point3d operator *(double t, Point3d a) => new Point3d(a.X * t, a.Y * t, a.Z * t);
        public static Point3d operator /(Point3d a, double t) => new Point3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static bool operator <(Point3d a, Point3d b) => a.CompareTo(b) < 0;
        public static bool operator >(Point3d a, Point3d b) => a.CompareTo(b) > 0;
        public static Point3d Add(Point3d a, Vector3d b) => a + b;
        public static Point3d Add(Point3d a, Point3d b) => a + b;
        public static Vector3d Subtract(Point3d a, Point3d b) => a - b;
        public static Point3d Subtract(Point3d a, Vector3d b) => a - b;
        public static Point3d Multiply(Point3d a, double t) => a * t;
        public static Point3d Divide(Point3d a, double t) => a / t;
        public static explicit operator Point3d(Vector3d v) => new Point3d(v);
        public static implicit operator Point3d(Point3f p) => new Point3d(p);
        public static implicit operator Point3d(ControlPoint p) => p.Location;
        public static implicit operator Point4d(Point3d p) => new Point4d(p.X, p.Y, p.Z, 1.0);
        public static Point3d[] CullDuplicates(IEnumerable<Point3d> pts, double tol)
        {
            var res = new List<Point3d>();
            foreach (var p in pts) { bool dup = false; foreach (var q in res) if (q.DistanceTo(p) <= tol) { dup = true; break; } if (!dup) res.Add(p); }
            return res.ToArray();
        }
        public static Point3d[] SortAndCullPointList(IEnumerable<Point3d> pts, double tol) { var l = new List<Point3d>(CullDuplicates(pts, tol)); l.Sort(); return l.ToArray(); }
        public static bool ArePointsCoplanar(IEnumerable<Point3d> pts, double tol) => Plane.FitPlaneToPoints(pts, out Plane pl, out double dev) == PlaneFitResult.Success && dev <= tol;
        public int CompareTo(Point3d o) => X < o.X ? -1 : X > o.X ? 1 : Y < o.Y ? -1 : Y > o.Y ? 1 : Z < o.Z ? -1 : Z > o.Z ? 1 : 0;
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        public string ToString(string format, IFormatProvider provider) => string.Format(provider, "{0},{1},{2}", X.ToString(format, provider), Y.ToString(format, provider), Z.ToString(format, provider));
        public static bool TryParse(string s, out Point3d p)
        {
            p = Unset; var parts = s.Split(',');
            if (parts.Length != 3) return false;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out double x) && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out double y) && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out double z)) { p = new Point3d(x, y, z); return true; }
            return false;
        }
    }

    public struct Point4d
    {
        public double X, Y, Z, W;
        public Point4d(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    }

    public struct Vector3d : IEquatable<Vector3d>, IComparable<Vector3d>
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public Vector3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public Vector3d(Vector3f v) { X = v.X; Y = v.Y; Z = v.Z; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsUnitVector => Math.Abs(Length - 1.0) <= RhinoMath.SqrtEpsilon;
        public double MaximumCoordinate => Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
        public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);
        public bool IsTiny(double tol) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
        public bool Unitize() { double l = Length; if (l <= 0 || !IsValid) return false; X /= l; Y /= l; Z /= l; return true; }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xf) { this = xf * this; }
        public bool Rotate(double angle, Vector3d axis) { if (!axis.IsValid || axis.IsZero) return false; this = Rhino.Geometry.Transform.Rotation(angle, axis, Point3d.Origin) * this; return true; }
        public bool PerpendicularTo(Vector3d v)
        {
            int i, j, k; double a, b;
            if (Math.Abs(v.Y) > Math.Abs(v.X)) { if (Math.Abs(v.Z) > Math.Abs(v.Y)) { i = 2; j = 1; k = 0; a = v.Z; b = -v.Y; } else if (Math.Abs(v.Z) >= Math.Abs(v.X)) { i = 1; j = 2; k = 0; a = v.Y; b = -v.Z; } else { i = 1; j = 0; k = 2; a = v.Y; b = -v.X; } }
            else if (Math.Abs(v.Z) > Math.Abs(v.X)) { i = 2; j = 0; k = 1; a = v.Z; b = -v.X; }
            else if (Math.Abs(v.Z) > Math.Abs(v.Y)) { i = 0; j = 2; k = 1; a = v.X; b = -v.Z; }
            else { i = 0; j = 1; k = 2; a = v.X; b = -v.Y; }
            var r = new Vector3d(); r[i] = b; r[j] = a; r[k] = 0; this = r; return a != 0;
        }
        public int IsParallelTo(Vector3d o) => IsParallelTo(o, RhinoMath.DefaultAngleTolerance);
        public int IsParallelTo(Vector3d o, double angleTol)
        {
            double l = Length * o.Length; if (l <= 0) return 0;
            double c = (this * o) / l, ct = Math.Cos(angleTol);
            return c >= ct ? 1 : c <= -ct ? -1 : 0;
        }
        public bool IsPerpendicularTo(Vector3d o) => IsPerpendicularTo(o, RhinoMath.DefaultAngleTolerance);
        public bool IsPerpendicularTo(Vector3d o, double angleTol) { double l = Length * o.Length; return l > 0 && Math.Abs((this * o) / l) <= Math.Sin(angleTol); }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            double d = RhinoMath.Clamp(a * b, -1.0, 1.0); return Math.Acos(d);
        }
        public static double VectorAngle(Vector3d a, Vector3d b, Vector3d normal)
        {
            double ang = VectorAngle(a, b); if (ang == RhinoMath.UnsetValue) return ang;
            return CrossProduct(a, b) * normal < 0 ? 2 * Math.PI - ang : ang;
        }
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            a = a - (a * plane.ZAxis) * plane.ZAxis; b = b - (b * plane.ZAxis) * plane.ZAxis;
            return VectorAngle(a, b, plane.ZAxis);
        }
        public static bool AreParallel(Vector3d a, Vector3d b) => a.IsParallelTo(b) != 0;
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d Multiply(Vector3d a, double t) => a * t;
        public static Vector3d Multiply(double t, Vector3d a) => a * t;
        public static Vector3d Add(Vector3d a, Vector3d b) => a + b;
        public static Vector3d Subtract(Vector3d a, Vector3d b) => a - b;
        public static Vector3d Divide(Vector3d a, double t) => a / t;
        public static Vector3d Negate(Vector3d a) => -a;
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v);
        public bool EpsilonEquals(Vector3d o, double eps) => RhinoMath.EpsilonEquals(X, o.X, eps) && RhinoMath.EpsilonEquals(Y, o.Y, eps) && RhinoMath.EpsilonEquals(Z, o.Z, eps);
        public int CompareTo(Vector3d o) => X < o.X ? -1 : X > o.X ? 1 : Y < o.Y ? -1 : Y > o.Y ? 1 : Z < o.Z ? -1 : Z > o.Z ? 1 : 0;
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point3f : IEquatable<Point3f>
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Point3f Origin => new Point3f(0, 0, 0);
        public static Point3f Unset => new Point3f(RhinoMath.UnsetSingle, RhinoMath.UnsetSingle, RhinoMath.UnsetSingle);
        public bool IsValid => RhinoMath.IsValidSingle(X) && RhinoMath.IsValidSingle(Y) && RhinoMath.IsValidSingle(Z);
        public float this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public double DistanceTo(Point3f o) => ((Point3d)this).DistanceTo(o);
        public double DistanceToSquared(Point3f o) => ((Point3d)this).DistanceToSquared(o);
        public void Transform(Transform xf) { var p = xf * (Point3d)this; X = (float)p.X; Y = (float)p.Y; Z = (float)p.Z; }
        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        public static Point3f operator +(Point3f a, Vector3f b) => new Point3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3f operator +(Point3f a, Point3f b) => new Point3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3f operator -(Point3f a, Vector3f b) => new Point3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3f operator *(Point3f a, float t) => new Point3f(a.X * t, a.Y * t, a.Z * t);
        public static Point3f operator *(float t, Point3f a) => new Point3f(a.X * t, a.Y * t, a.Z * t);
        public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);
        public bool EpsilonEquals(Point3f o, float eps) => RhinoMath.EpsilonEquals(X, o.X, eps) && RhinoMath.EpsilonEquals(Y, o.Y, eps) && RhinoMath.EpsilonEquals(Z, o.Z, eps);
        public bool Equals(Point3f o) => this == o;
        public override bool Equals(object obj) => obj is Point3f p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => ((Point3d)this).ToString();
    }

    public struct Vector3f : IEquatable<Vector3f>
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3f Zero => new Vector3f(0, 0, 0);
        public static Vector3f XAxis => new Vector3f(1, 0, 0);
        public static Vector3f YAxis => new Vector3f(0, 1, 0);
        public static Vector3f ZAxis => new Vector3f(0, 0, 1);
        public static Vector3f Unset => new Vector3f(RhinoMath.UnsetSingle, RhinoMath.UnsetSingle, RhinoMath.UnsetSingle);
        public float this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public float SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidSingle(X) && RhinoMath.IsValidSingle(Y) && RhinoMath.IsValidSingle(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool Unitize() { float l = Length; if (l <= 0) return false; X /= l; Y /= l; Z /= l; return true; }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xf) { var v = xf * (Vector3d)this; X = (float)v.X; Y = (float)v.Y; Z = (float)v.Z; }
        public static Vector3f CrossProduct(Vector3f a, Vector3f b) => new Vector3f(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        public static float operator *(Vector3f a, Vector3f b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3f operator *(Vector3f a, float t) => new Vector3f(a.X * t, a.Y * t, a.Z * t);
        public static Vector3f operator *(float t, Vector3f a) => new Vector3f(a.X * t, a.Y * t, a.Z * t);
        public static Vector3f operator /(Vector3f a, float t) => new Vector3f(a.X / t, a.Y / t, a.Z / t);
        public static Vector3f operator +(Vector3f a, Vector3f b) => new Vector3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3f operator -(Vector3f a, Vector3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3f operator -(Vector3f a) => new Vector3f(-a.X, -a.Y, -a.Z);
        public static bool operator ==(Vector3f a, Vector3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);
        public bool Equals(Vector3f o) => this == o;
        public override bool Equals(object obj) => obj is Vector3f v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => ((Vector3d)this).ToString();
    }

    public struct Point2d : IEquatable<Point2d>, IComparable<Point2d>
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(Point3d p) { X = p.X; Y = p.Y; }
        public Point2d(Vector2d v) { X = v.X; Y = v.Y; }
        public Point2d(Point2f p) { X = p.X; Y = p.Y; }
        public static Point2d Origin => new Point2d(0, 0);
        public static Point2d Unset => new Point2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        /// <summary>
        /// Any index other than 0 reads and writes Y in this stub, and Point2f does likewise.
        /// RhinoCommon throws IndexOutOfRangeException for indices other than 0 and 1.
        /// </summary>
        public double this[int i] { get => i == 0 ? X : Y; set { if (i == 0) X = value; else Y = value; } }
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);
        public double DistanceTo(Point2d o) => Math.Sqrt(DistanceToSquared(o));
        public double DistanceToSquared(Point2d o) { double dx = X - o.X, dy = Y - o.Y; return dx * dx + dy * dy; }
        public void Transform(Transform xf) { var p = xf * new Point3d(X, Y, 0); X = p.X; Y = p.Y; }
        public bool EpsilonEquals(Point2d o, double eps) => RhinoMath.EpsilonEquals(X, o.X, eps) && RhinoMath.EpsilonEquals(Y, o.Y, eps);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Point2d operator +(Point2d a, Point2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Point2d operator -(Point2d a, Vector2d b) => new Point2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator -(Point2d a) => new Point2d(-a.X, -a.Y);
        public static Point2d operator *(Point2d a, double t) => new Point2d(a.X * t, a.Y * t);
        public static Point2d operator *(double t, Point2d a) => new Point2d(a.X * t, a.Y * t);
        public static Point2d operator /(Point2d a, double t) => new Point2d(a.X / t, a.Y / t);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public static explicit operator Point2d(Vector2d v) => new Point2d(v);
        public static implicit operator Point2d(Point2f p) => new Point2d(p);
        public int CompareTo(Point2d o) => X < o.X ? -1 : X > o.X ? 1 : Y < o.Y ? -1 : Y > o.Y ? 1 : 0;
        public bool Equals(Point2d o) => this == o;
        public override bool Equals(object obj) => obj is Point2d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public struct Point2f : IEquatable<Point2f>
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
        public Point2f(double x, double y) { X = (float)x; Y = (float)y; }
        public static Point2f Unset => new Point2f(RhinoMath.UnsetSingle, RhinoMath.UnsetSingle);
        public bool IsValid => RhinoMath.IsValidSingle(X) && RhinoMath.IsValidSingle(Y);
        public float this[int i] { get => i == 0 ? X : Y; set { if (i == 0) X = value; else Y = value; } }
        public double DistanceTo(Point2f o) => ((Point2d)this).DistanceTo(o);
        public static explicit operator Point2f(Point2d p) => new Point2f((float)p.X, (float)p.Y);
        public static Point2f operator +(Point2f a, Point2f b) => new Point2f(a.X + b.X, a.Y + b.Y);
        public static Vector2f operator -(Point2f a, Point2f b) => new Vector2f(a.X - b.X, a.Y - b.Y);
        public static Point2f operator +(Point2f a, Vector2f b) => new Point2f(a.X + b.X, a.Y + b.Y);
        public static Point2f operator *(Point2f a, float t) => new Point2f(a.X * t, a.Y * t);
        public static Point2f operator *(float t, Point2f a) => new Point2f(a.X * t, a.Y * t);
        public static Point2f operator /(Point2f a, float t) => new Point2f(a.X / t, a.Y / t);
        public static bool operator ==(Point2f a, Point2f b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2f a, Point2f b) => !(a == b);
        public bool Equals(Point2f o) => this == o;
        public override bool Equals(object obj) => obj is Point2f p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => ((Point2d)this).ToString();
    }

    public struct Vector2d : IEquatable<Vector2d>
    {
        public double X, Y;
        public Vector2d(double x, double y) { X = x; Y = y; }
        public static Vector2d Zero => new Vector2d(0, 0);
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public static Vector2d Unset => new Vector2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double SquareLength => X * X + Y * Y;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);
        public bool IsZero => X == 0 && Y == 0;
        public bool IsTiny(double tol) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol;
        public bool Unitize() { double l = Length; if (l <= 0) return false; X /= l; Y /= l; return true; }
        public bool Rotate(double angle) { double c = Math.Cos(angle), s = Math.Sin(angle); double x = c * X - s * Y; Y = s * X + c * Y; X = x; return true; }
        public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
        public static Vector2d operator *(Vector2d a, double t) => new Vector2d(a.X * t, a.Y * t);
        public static Vector2d operator *(double t, Vector2d a) => new Vector2d(a.X * t, a.Y * t);
        public static Vector2d operator /(Vector2d a, double t) => new Vector2d(a.X / t, a.Y / t);
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
        public static explicit operator Vector2d(Point2d p) => new Vector2d(p.X, p.Y);
        public bool Equals(Vector2d o) => this == o;
        public override bool Equals(object obj) => obj is Vector2d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public struct Vector2f
    {
        public float X, Y;
        public Vector2f(float x, float y) { X = x; Y = y; }
        public static double Multiply(Vector2f a, Vector2f b) => a.X * b.X + a.Y * b.Y;
        public static Vector2f operator *(Vector2f a, float t) => new Vector2f(a.X * t, a.Y * t);
    }
}
