/*
 * Builds one free end of a lace, starting from a constraint's gateway and running to an exit
 * plane. Build must run first: it stores the constraint, the start plane and the end type, and
 * then lets the type-specific builder compute the centre curve m_curve. BuildSamplePoints walks
 * that curve and creates a frame for each sample, along with fold, torsion and shrink values for
 * the chosen end type. BuildObjects3d rebuilds those samples, hands them with the lace thickness
 * to a LacePieceBuilder, and places a cylindrical aglet on the last sample. Objects3d exposes both
 * results, and either one may be null.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Callavo.Laces
{
    public partial class LacesExtremity
    {
        /// <summary>
        /// Unset makes Build fail.
        /// </summary>
        public enum EEndType { Unset, Open, Inside, Tied };
        private EEndType m_endType;
        private bool m_start;
        private Curve m_curve = null;
        private LacesConstraint m_constraint;
        private bool m_hasAglets = true;
        /// <summary>
        /// Scale factor for the control-point offsets in BuildOpened and BuildInside.
        /// </summary>
        private double m_dim = 2;
        private Plane m_startPlane;

        private GeometryBase m_object3d = null;
        private GeometryBase m_agletObject = null;
        private List<LacesSampleInfo> m_samples = new List<LacesSampleInfo>();
        /// <summary>
        /// The aglet cylinder's radius and its length along the curve. BuildOpened also trims this
        /// length off the end of the curve.
        /// </summary>
        private double m_agletsRadius = 0.7;
        private double m_agletsDim = 5;

        #region Properties
        public EEndType EndType 
        { 
            get { return m_endType; }
            set { m_endType = value; }
        }
        /// <summary>
        /// Applied only to the first sample frame.
        /// </summary>
        public Vector2d Shrink
        { get; set; } = new Vector2d(1, 1);

        public Curve MainCurve { get { return m_curve; } }

        public GeometryBase[] Objects3d { get { return new GeometryBase[] { m_object3d, m_agletObject }; } }
        #endregion

        public LacesExtremity()
        {

        }

        /// <summary>
        /// Stores every argument before dispatching, so that BuildSamplePoints and BuildObjects3d
        /// can use them later. A value outside the declared enum members returns true without
        /// building anything.
        /// </summary>
        public bool Build(bool start, LacesConstraint constraint, Plane exitPlane, EEndType type, bool hasAglets)
        {
            m_hasAglets = hasAglets;
            m_endType = type;
            m_start = start;
            m_startPlane = exitPlane;
            m_constraint = constraint;

            switch (type)
            {
                case EEndType.Open: return BuildOpened(exitPlane);
                case EEndType.Inside: return BuildInside(exitPlane);
                case EEndType.Tied: return BuildTied(exitPlane);
                case EEndType.Unset: return false;
                default: return true;
            }
        }

        /// <summary>
        /// Returns false only when no curve exists yet. If division fails, the samples are left
        /// empty and the method still returns true.
        /// </summary>
        private bool BuildSamplePoints()
        {
            if (m_curve == null)
                return false;

            m_samples.Clear();

            double length = m_curve.GetLength();
            double samplingLentgth = 2.5;
            // Roughly one sample per 2.5 units, with a floor of 1. A length of 10 gives 4.49, so 4
            // segments and 5 parameters, because ends are included. A length of 1 gives 0, which
            // is raised to 1 segment and 2 parameters.
            int nbSamples = (int)(length / samplingLentgth + 0.49 );
            nbSamples = Math.Max(nbSamples, 1);
            // The first frame's normal is derived from the start plane's Y axis. Each later frame
            // reuses the previous normal, so the frames follow the curve without sudden twists.
            Vector3d prevNormal = m_startPlane.YAxis;

            double[] t = m_curve.DivideByCount(nbSamples, true);
            if (t != null)
            {
                int nbDivideByTwo = t.Length / 2;
                for (int i = 0; i < t.Length; i++)
                {
                    Point3d pt = m_curve.PointAt(t[i]);
                    Vector3d tgt = m_curve.TangentAt(t[i]);
                    tgt.Unitize();
                    // Two cross products remove the previous normal's component along the tangent.
                    // This keeps the normal perpendicular to the current tangent and close to the
                    // previous normal.
                    Vector3d cP = Vector3d.CrossProduct(tgt, prevNormal);
                    cP.Unitize();
                    Vector3d normal = Vector3d.CrossProduct(cP, tgt);

                    LacesSampleInfo info = new LacesSampleInfo();
                    info.Plane = new Plane(pt, tgt, normal);
                    info.Param_t = t[i];

                    if (i == 0)
                        info.Shrink = Shrink;

                    // Open ends fold around the middle sample. With 5 parameters the middle is
                    // index 2, so indices 1 and 3 fold by -30° and index 2 folds by -45°.
                    if (m_endType == EEndType.Open)
                    {
                        // Add some fold
                        if (i == nbDivideByTwo - 1 || i == nbDivideByTwo + 1)
                            info.FoldAngle = RhinoMath.ToRadians(-30);
                        else if (i == nbDivideByTwo)
                            info.FoldAngle = RhinoMath.ToRadians(-45);
                    }
                    else if (m_endType == EEndType.Inside)
                    {
                        // The twist direction is mirrored between the start end and the finish
                        // end. Sample 2 is half-twisted, and every later sample is fully twisted
                        // by 90°.
                        double torsionSign = m_start ? -1 : 1;
                        if (i == 2)
                            info.TorsionAngle = RhinoMath.ToRadians(torsionSign * 45);
                        else if (i > 2)
                            info.TorsionAngle = RhinoMath.ToRadians(torsionSign * 90);
                    }

                    m_samples.Add(info);
                    prevNormal = normal;
                }

                // The last frame always gets a 75° fold and half shrink, which overrides any
                // earlier value. With only 2 parameters on an open end, the -45° fold at index 1
                // is replaced by 75°.
                LacesSampleInfo lastSampleInfo= m_samples.Last();
                lastSampleInfo.FoldAngle = RhinoMath.ToRadians(75);
                lastSampleInfo.Shrink = new Vector2d(0.5, 0.5);
            }

            return true;
        }

        /// <summary>
        /// Fails only when the sample rebuild fails. With no lace or no section, the piece is built
        /// with a thickness of zero.
        /// </summary>
        public bool BuildObjects3d(Lace lace)
        {
            if (!BuildSamplePoints())
                return false;

            double thickness = 0.0;
            if (lace != null && lace.Section != null)
            {
                // Called for its side effect of turning the section counter-clockwise before the
                // piece builder uses it.
                lace.GetSectionPolyline();
                thickness = lace.Thickness;
            }

            LacePieceBuilder lacePieceBuilder = new LacePieceBuilder(thickness, m_samples, true);
            m_object3d = lacePieceBuilder.Build(lace);

            // The aglet is placed at the last sample, so it depends on the samples just rebuilt.
            m_agletObject = BuildAglet(m_agletsRadius, m_agletsDim);

            return true;
        }

        /// <summary>
        /// Gateway index 1 supplies the lace's exit point. The control points then bend out
        /// sideways, run along -Y of the exit plane, and drop down in world Z. With m_dim = 2, the
        /// steps are 6 along X and -Y, then 12 along -Y, then 12 down.
        /// </summary>
        private bool BuildOpened(Plane exitPlane)
        {
            Curve[] edges;
            Line[] lines;
            Plane[] planes;
            m_constraint.GetGateway(out edges, out lines, out planes);
            Curve cSurface = edges[1];
            Plane lacesExit = planes[1];

            // Determine the plane
            Vector3d xPlane = exitPlane.XAxis;
            Vector3d yPlane = exitPlane.YAxis;
            // Negating X sends the start end and the finish end out to opposite sides.
            if (m_start)
                xPlane = -xPlane;


            double shortRadius = 6;
            List<Point3d> pts = new List<Point3d>();
            pts.Add(exitPlane.Origin);
            pts.Add(lacesExit.Origin);
            pts.Add(pts[1] + 0.5 * shortRadius * m_dim * xPlane - 0.5 * shortRadius * m_dim * yPlane);
            pts.Add(pts[2] - shortRadius * m_dim * yPlane);
            pts.Add(pts[3] - shortRadius * m_dim * Vector3d.ZAxis);
            Curve c = Curve.CreateControlPointCurve(pts);

            // When a surface exists, the curve is extended down onto it. A plane through the curve
            // end cuts the surface, a 500-unit vertical drop finds the surface point below, and a
            // straight segment joins the curve end to the cut piece lying below that hit.
            if (m_constraint.Surfaces.Count > 0)
            {
                // The plane's X axis follows the end tangent, and its Y axis points from the first
                // control point to the fourth.
                Plane p = new Plane(c.PointAtEnd, c.TangentAtEnd, pts[3] - pts[0]);
                GeometryBase go = m_constraint.Surfaces.First().Value;
                if (go is Mesh)
                {
                    Polyline[] pls = Intersection.MeshPlane(go as Mesh, p);
                    if (pls != null)
                    {
                        // The first intersection polyline is used, oriented so that it starts
                        // nearest the curve end.
                        Polyline pl = pls[0];
                        if (pl[0].DistanceTo(c.PointAtEnd) > pl[pl.Count - 1].DistanceTo(c.PointAtEnd))
                            pl.Reverse();

                        Line line = new Line(c.PointAtEnd, c.PointAtEnd - 500 * Vector3d.ZAxis);
                        Point3d[] pts2 = Intersection.MeshLine((Mesh)go, line);
                        PolylineCurve pc = new PolylineCurve(pl);
                        if (pts2 != null && pts2.Length > 0 && pc.ClosestPoint(pts2[0], out double param))
                        {
                            // Of the split pieces, the first one whose midpoint lies below the hit
                            // point is kept.
                            Curve[] cs = pc.Split(param);
                            for (int i = 0; i < cs.Length; i++)
                            {
                                Point3d ptTest = cs[i].PointAt(cs[i].Domain.Mid);
                                if (ptTest.Z < pts2[0].Z)
                                {
                                    pc = cs[i] as PolylineCurve;
                                    break;
                                }
                            }
                        }

                        // Only the connecting segment is joined, not the surface piece itself. The
                        // joined result ends at the piece's start point.
                        Curve l = new LineCurve(c.PointAtEnd, pc.Point(0));
                        Curve[] cs2 = Curve.JoinCurves(new Curve[] { c, l }, 0.1);
                        if (cs2 != null)
                            m_curve = cs2[0];
                    }
                }
                else if (go is Brep)
                {
                    // The Brep branch follows the same steps as the mesh branch, using a 0.01
                    // intersection tolerance.
                    if (Intersection.BrepPlane(go as Brep, p, 0.01, out Curve[] cs, out Point3d[] pts2) && cs != null && cs.Length > 0)
                    {
                        Curve cTest = cs[0];
                        if (cTest.PointAtStart.DistanceTo(c.PointAtEnd) > cTest.PointAtEnd.DistanceTo(c.PointAtEnd))
                            cTest.Reverse();

                        Line line2 = new Line(c.PointAtEnd, c.PointAtEnd - 500 * Vector3d.ZAxis);
                        if (Intersection.CurveBrep(new LineCurve(line2), go as Brep, 0.01, out Curve[] cs2, out pts2) && pts2.Length > 0
                            && cTest.ClosestPoint(pts2[0], out double param))
                        {
                            Curve[] cs3 = cTest.Split(param);
                            for (int i = 0; i < cs3.Length; i++)
                            {
                                Point3d ptTest = cs3[i].PointAt(cs3[i].Domain.Mid);
                                if (ptTest.Z < pts2[0].Z)
                                {
                                    cTest = cs3[i];
                                    break;
                                }
                            }
                        }

                        Curve l = new LineCurve(c.PointAtEnd, cTest.PointAtStart);
                        Curve[] cs4 = Curve.JoinCurves(new Curve[] { c, l }, 0.1);
                        if (cs4 != null)
                            m_curve = cs4[0];
                    }
                }

                if (m_curve != null && m_hasAglets)
                {
                    double length = m_curve.GetLength();
                    // The end is trimmed only when the aglet is shorter than half the curve. A
                    // length of 40 with an aglet of 5 keeps the curve up to arc length 35.
                    if (m_agletsDim > 0 && m_agletsDim < 0.5 * length)
                    {
                        if (m_curve.LengthParameter(length - m_agletsDim, out double t))
                        {
                            Curve t2 = m_curve.Trim(new Interval(m_curve.Domain.Min, t));
                            if (t2 != null)
                                m_curve = t2;
                        }
                    }
                }
            }

            // Without surfaces, or if every intersection fails, the plain control-point curve is
            // used.
            if (m_curve == null)
                m_curve = c;

            // Fills the samples right away; BuildObjects3d rebuilds them later.
            BuildSamplePoints();

            return true;
        }

        /// <summary>
        /// Six control points: exit, gateway, 4·m_dim sideways, 15·m_dim down the exit plane's -Z,
        /// then two drops of 4·m_dim in world -Z. No samples are built here.
        /// </summary>
        private bool BuildInside(Plane exitPlane)
        {
            Curve[] edges;
            Line[] lines;
            Plane[] planes;
            m_constraint.GetGateway(out edges, out lines, out planes);
            Curve cSurface = edges[1];
            Plane lacesExit = planes[1];

            // Determine the plane
            Vector3d zPlane = exitPlane.ZAxis;
            Vector3d xPlane = exitPlane.XAxis;
            if (m_start)
                xPlane = -xPlane;

            List<Point3d> pts = new List<Point3d>() {
                exitPlane.Origin,
                lacesExit.Origin,
                lacesExit.Origin + 4 * m_dim * xPlane,
                lacesExit.Origin + 4 * m_dim * xPlane - 15 * m_dim * zPlane,
                };
            pts.Add(pts[3] - 4 * m_dim * Vector3d.ZAxis);
            pts.Add(pts[4] - 4 * m_dim * Vector3d.ZAxis);
            Curve c = Curve.CreateControlPointCurve(pts);

            {
                // An existing curve is kept, so calling this again does not replace the curve.
                if (m_curve == null)
                    m_curve = c;
            }

            return true;
        }

        /// <summary>
        /// Returns null until samples exist.
        /// </summary>
        public Mesh BuildAglet(double radius, double dim)
        {
            if (m_samples.Count == 0)
                return null;

            // An 8-sided, 2-segment cylinder along world Z, capped at only one end.
            Mesh m = Mesh.CreateFromCylinder(new Cylinder(new Circle(radius), dim), 2, 8, true, false);
            LacesSampleInfo info = m_samples.Last();
            Plane plane = info.Plane;
            // The target plane's normal, YAxis × ZAxis, equals the sample's X axis, so the
            // cylinder lies along the curve tangent. Its base is moved back by 10% of its length,
            // which is 0.5 for a length of 5, so that it overlaps the lace end.
            Transform t = Transform.ChangeBasis(new Plane(plane.Origin - 0.1 * dim * plane.XAxis, plane.YAxis, plane.ZAxis), Plane.WorldXY);
            m.Transform(t);

            return m;
        }
    }
}
