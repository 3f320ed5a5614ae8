// Stand-in for RhinoCommon (Rhino can't be had here): component indices and the sphere, cylinder and torus primitives, written from what the project calls.
using System;

namespace Rhino.Geometry
{
    public enum ComponentIndexType
    {
        InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3,
        MeshVertex = 11, MeshTopologyVertex = 12, MeshTopologyEdge = 13, MeshFace = 14,
        SubdVertex = 71, SubdEdge = 72, SubdFace = 73
    }

    public struct ComponentIndex : IEquatable<ComponentIndex>
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
        public bool Equals(ComponentIndex o) => ComponentIndexType == o.ComponentIndexType && Index == o.Index;
        public override bool Equals(object obj) => obj is ComponentIndex c && Equals(c);
        public override int GetHashCode() => ((int)ComponentIndexType * 397) ^ Index;
        public static bool operator ==(ComponentIndex a, ComponentIndex b) => a.Equals(b);
        public static bool operator !=(ComponentIndex a, ComponentIndex b) => !a.Equals(b);
        public override string ToString() => $"{ComponentIndexType}({Index})";
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { EquatorialPlane = new Plane(center, Vector3d.XAxis, Vector3d.YAxis); Radius = radius; }
        public Plane EquatorialPlane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => EquatorialPlane.Origin;
        public bool IsValid => EquatorialPlane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
        public BoundingBox BoundingBox { get { var c = Center; var r = new Vector3d(Radius, Radius, Radius); return new BoundingBox(c - r, c + r); } }
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BasePlane = baseCircle.Plane; Radius = baseCircle.Radius; Height1 = 0; Height2 = height; }
        public Plane BasePlane { get; set; }
        public double Radius { get; set; }
        public double Height1 { get; set; }
        public double Height2 { get; set; }
        public bool IsFinite => Height1 != Height2;
        public bool IsValid => BasePlane.IsValid && Radius > 0;
    }

    public struct Torus
    {
        public Torus(Plane basePlane, double majorRadius, double minorRadius) { Plane = basePlane; MajorRadius = majorRadius; MinorRadius = minorRadius; }
        public Plane Plane { get; set; }
        public double MajorRadius { get; set; }
        public double MinorRadius { get; set; }
        public bool IsValid => Plane.IsValid && MajorRadius > 0 && MinorRadius > 0;
        /// <summary>Building the rational surface belongs to the surface kernel; the stand-in returns null.</summary>
        public NurbsSurface ToNurbsSurface() => null;
    }

    public partial class Mesh
    {
        /// <summary>Cylinder side as a grid of quads, with optional triangle-fan caps.</summary>
        public static Mesh CreateFromCylinder(Cylinder cylinder, int vertical, int around, bool capBottom, bool capTop)
        {
            if (!cylinder.IsValid || !cylinder.IsFinite || around < 3 || vertical < 1) return null;
            var pl = cylinder.BasePlane; var m = new Mesh(); double r = cylinder.Radius;
            for (int j = 0; j <= vertical; j++)
            {
                double h = cylinder.Height1 + (cylinder.Height2 - cylinder.Height1) * j / vertical;
                for (int i = 0; i <= around; i++) { double a = 2 * Math.PI * (i % around) / around; m.V.Add(m.Store(pl.PointAt(r * Math.Cos(a), r * Math.Sin(a), h))); m.TC.Add(new Point2f((double)i / around, (double)j / vertical)); }
            }
            for (int j = 0; j < vertical; j++) for (int i = 0; i < around; i++) { int a = j * (around + 1) + i; m.F.Add(new MeshFace(a, a + 1, a + around + 2, a + around + 1)); }
            void Cap(double h, bool top)
            {
                int c = m.V.Count; m.V.Add(m.Store(pl.PointAt(0, 0, h))); m.TC.Add(new Point2f(0.5, 0.5)); int s = m.V.Count;
                for (int i = 0; i < around; i++) { double a = 2 * Math.PI * i / around; m.V.Add(m.Store(pl.PointAt(r * Math.Cos(a), r * Math.Sin(a), h))); m.TC.Add(new Point2f(0.5 + 0.5 * Math.Cos(a), 0.5 + 0.5 * Math.Sin(a))); }
                for (int i = 0; i < around; i++) { int a = s + i, b = s + (i + 1) % around; m.F.Add(top ? new MeshFace(c, a, b) : new MeshFace(c, b, a)); }
            }
            bool up = cylinder.Height2 >= cylinder.Height1;
            if (capBottom) Cap(cylinder.Height1, !up);
            if (capTop) Cap(cylinder.Height2, up);
            if (!up) for (int i = 0; i < vertical * around; i++) m.F[i] = m.F[i].Flip();
            m.Normals.ComputeNormals(); return m;
        }

        public static Mesh CreateFromTorus(Torus torus, int vertical, int around)
        {
            if (!torus.IsValid || vertical < 3 || around < 3) return null;
            var pl = torus.Plane; var m = new Mesh();
            for (int j = 0; j <= vertical; j++)
            {
                double v = 2 * Math.PI * (j % vertical) / vertical;
                for (int i = 0; i <= around; i++)
                {
                    double u = 2 * Math.PI * (i % around) / around; double rr = torus.MajorRadius + torus.MinorRadius * Math.Cos(v);
                    m.V.Add(m.Store(pl.PointAt(rr * Math.Cos(u), rr * Math.Sin(u), torus.MinorRadius * Math.Sin(v)))); m.TC.Add(new Point2f((double)i / around, (double)j / vertical));
                }
            }
            for (int j = 0; j < vertical; j++) for (int i = 0; i < around; i++) { int a = j * (around + 1) + i; m.F.Add(new MeshFace(a, a + 1, a + around + 2, a + around + 1)); }
            m.Normals.ComputeNormals(); return m;
        }
    }

    /// <summary>SubD meshing density taken from meshing parameters.</summary>
    public class SubDDisplayParameters
    {
        public const int DefaultDensity = 4;
        /// <summary>
        /// The given SubD is ignored and DefaultDensity is always returned in this stub, whereas
        /// RhinoCommon can adapt the display density to the SubD it is given.
        /// </summary>
        public uint DisplayDensity(SubD subd) => DefaultDensity;
    }

    /// <summary>Settings for Mesh.WithDisplacement (render-kernel work in the stand-in).</summary>
    public class MeshDisplacementInfo
    {
        public MeshDisplacementInfo(Rhino.Render.RenderTexture texture, Rhino.DocObjects.TextureMapping mapping) { Texture = texture; Mapping = mapping; }
        public Rhino.Render.RenderTexture Texture { get; }
        public Rhino.DocObjects.TextureMapping Mapping { get; }
        public double Black { get; set; }
        public double White { get; set; } = 1;
        public int MemoryLimit { get; set; }
        public double SweepPitch { get; set; }
    }
}
