// Stand-in for RhinoCommon (Rhino can't be had here): points, text, dimensions, dots, block references, component indices and hidden-line drawing, written from what the project calls.
// Hidden-line drawing is kernel work: Compute returns null.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public partial class Point
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override bool IsValid => Location.IsValid;
        public override bool Transform(Transform xf) { Location = xf * Location; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override GeometryBase Duplicate() => CopyBaseTo(new Point(Location));
    }

    [Flags]
    public enum TextJustification
    {
        None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144,
        BottomLeft = Bottom | Left, BottomCenter = Bottom | Center, BottomRight = Bottom | Right,
        MiddleLeft = Middle | Left, MiddleCenter = Middle | Center, MiddleRight = Middle | Right,
        TopLeft = Top | Left, TopCenter = Top | Center, TopRight = Top | Right
    }

    public abstract partial class AnnotationBase
    {
        public override ObjectType ObjectType => ObjectType.Annotation;
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = "";
        public double TextHeight { get; set; } = 1.0;
        public Font Font { get; set; } = new Font("Arial");
        public Guid DimensionStyleId { get; set; }
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        /// <summary>
        /// Only the plane is moved, so a scaling transform leaves TextHeight unchanged here, while
        /// Rhino scales annotation text along with the object.
        /// </summary>
        public override bool Transform(Transform xf) { var p = Plane; p.Transform(xf); Plane = p; return true; }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // Width is guessed as 0.6 of the text height per character, and the box always grows
            // from the plane origin toward +x and +y whatever the Justification or font; Rhino
            // measures the laid-out text.
            double w = Math.Max(1, PlainText?.Length ?? 0) * 0.6 * TextHeight; var pl = Plane;
            return new BoundingBox(new[] { pl.Origin, pl.PointAt(w, 0), pl.PointAt(w, TextHeight), pl.PointAt(0, TextHeight) });
        }
        internal T CopyAnnotationTo<T>(T a) where T : AnnotationBase { a.Plane = Plane; a.PlainText = PlainText; a.TextHeight = TextHeight; a.Font = Font; a.DimensionStyleId = DimensionStyleId; a.Justification = Justification; return CopyBaseTo(a); }
    }

    public partial class TextEntity
    {
        public TextEntity() { }
        /// <summary>
        /// The wrapped and rectWidth arguments are ignored, so text never wraps here, unlike Rhino,
        /// which wraps to the given width when wrapped is true.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            var t = new TextEntity { PlainText = text ?? "", Plane = plane };
            if (style != null) { t.TextHeight = style.TextHeight; t.Font = style.Font ?? t.Font; t.DimensionStyleId = style.Id; }
            if (rotationRadians != 0) { var p = t.Plane; p.Rotate(rotationRadians, p.ZAxis); t.Plane = p; }
            return t;
        }
        public string Text { get => PlainText; set => PlainText = value; }
        public override GeometryBase Duplicate() => CopyAnnotationTo(new TextEntity());
    }

    public class LinearDimension : AnnotationBase
    {
        public LinearDimension() { }
        public LinearDimension(Plane dimensionPlane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
        { Plane = dimensionPlane; ExtensionLine1End = extensionLine1End; ExtensionLine2End = extensionLine2End; DimensionLinePoint = pointOnDimensionLine; }
        public Point2d ExtensionLine1End { get; set; }
        public Point2d ExtensionLine2End { get; set; }
        public Point2d DimensionLinePoint { get; set; }
        public double ArrowSize { get; set; } = 1.0;
        public double LengthFactor { get; set; } = 1.0;
        public bool Aligned { get; set; }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // The box covers only the three defining points, while Rhino's also takes in the
            // dimension text and arrowheads.
            var pl = Plane; return new BoundingBox(new[] { pl.PointAt(ExtensionLine1End.X, ExtensionLine1End.Y), pl.PointAt(ExtensionLine2End.X, ExtensionLine2End.Y), pl.PointAt(DimensionLinePoint.X, DimensionLinePoint.Y) });
        }
        public override GeometryBase Duplicate() { var d = CopyAnnotationTo(new LinearDimension()); d.ExtensionLine1End = ExtensionLine1End; d.ExtensionLine2End = ExtensionLine2End; d.DimensionLinePoint = DimensionLinePoint; d.ArrowSize = ArrowSize; d.LengthFactor = LengthFactor; d.Aligned = Aligned; return d; }
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override ObjectType ObjectType => ObjectType.TextDot;
        public override bool Transform(Transform xf) { Point = xf * Point; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override GeometryBase Duplicate() => CopyBaseTo(new TextDot(Text, Point));
    }

    public partial class InstanceReferenceGeometry
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public override bool Transform(Transform xf) { Xform = xf * Xform; return true; }
        /// <summary>
        /// An empty box is always returned here, unlike Rhino, which gives the box of the block
        /// definition's geometry moved by Xform.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
        public override GeometryBase Duplicate() => CopyBaseTo(new InstanceReferenceGeometry(ParentIdefId, Xform));
    }

    /// <summary>A planar region filled with a pattern: its outer boundary curve and inner (hole) curves.</summary>
    public class Hatch : GeometryBase
    {
        readonly List<Curve> m_loops = new List<Curve>(); int m_outer;
        Hatch() { }
        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; } = 1.0;
        public Plane Plane { get; private set; } = Plane.WorldXY;
        public override ObjectType ObjectType => ObjectType.Hatch;
        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance) => Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, tolerance);
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            var cs = curves?.Where(c => c != null).ToList(); if (cs == null || cs.Count == 0 || !cs[0].TryGetPlane(out Plane pl, Math.Max(tolerance, RhinoMath.ZeroTolerance))) return null;
            var regions = Curve.CreateBooleanRegions(cs, pl, true, Math.Max(tolerance, RhinoMath.ZeroTolerance)); if (regions == null) return null;
            var res = new List<Hatch>();
            for (int i = 0; i < regions.RegionCount; i++) { var h = new Hatch { PatternIndex = hatchPatternIndex, PatternRotation = rotationRadians, PatternScale = scale, Plane = pl, m_outer = 1 }; h.m_loops.AddRange(regions.RegionCurves(i)); res.Add(h); }
            return res.ToArray();
        }
        public override bool Transform(Transform xf) { foreach (var c in m_loops) c.Transform(xf); var p = Plane; p.Transform(xf); Plane = p; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) { var b = BoundingBox.Empty; foreach (var c in m_loops.Take(m_outer)) b.Union(c.GetBoundingBox(accurate)); return b; }
        public override GeometryBase Duplicate() { var h = new Hatch { PatternIndex = PatternIndex, PatternRotation = PatternRotation, PatternScale = PatternScale, Plane = Plane, m_outer = m_outer }; h.m_loops.AddRange(m_loops.Select(c => c.DuplicateCurve())); return CopyBaseTo(h); }
    }

    public enum SilhouetteType { None = 0, Projecting = 1, TangentProjects = 2, Tangent = 4, Crease = 8, Boundary = 16, NonManifold = 32, SectionCut = 64, MiscellaneousFeature = 128, DraftCurve = 256 }
}
