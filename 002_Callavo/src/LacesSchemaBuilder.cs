/*
 * Builds the rails of a lace threaded through an ordered list of constraints (such as eyelets and
 * tunnels) lying on support geometry, then turns those rails into sampled pieces, a ribbon mesh
 * and per-piece meshes. CreateRails walks each pair of consecutive constraints. For each pair it
 * picks a cutting plane, intersects it with the constraint supports and the global supports, and
 * fits a rail curve through the section curves. It then samples that rail into oriented frames
 * stored in a new LacePiece. Once every piece exists, it averages the Y axes where pieces meet and
 * records crossings between non-adjacent pieces. The pieces, their crossings and the supports are
 * instance state that BuildExtremities, CreateRibbon and CreateLacePieces read later, so
 * CreateRails has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
namespace Callavo
{
    /// <summary>
    /// One builder holds one lace layout: CreateRails only appends to the piece and intersection
    /// lists, and nothing in the class clears them.
    /// </summary>
    public class LacesSchemaBuilder
    {
        /// <summary>
        /// With the Conditional attribute, calls to this method, including the evaluation of their
        /// arguments, are removed from builds that do not define DEBUG. The point is added only
        /// when it is set; the segment is always added.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugAdd(Point3d pt, Line segment)
        {
            if (pt != Point3d.Unset)
                DebugObjects.Add(new Point(pt));
            DebugObjects.Add(new LineCurve(segment));
        }
        /// <summary>
        /// When true, BuildLacesPieces writes fold angles into samples near constraints, and
        /// BuildExtremities passes the flag on to the extremity builder.
        /// </summary>
        private bool m_laceFoldable = false;
        public LacesExtremity.EEndType LacesExtremityType { get; set; } = LacesExtremity.EEndType.Open;
        /// <summary>
        /// direction from rail to rail; while it is Unset, SidePoints falls back to a fixed vector.
        /// </summary>
        private Vector3d m_railTransversal = Vector3d.Unset; //direction from rail to rail

        /// <summary>
        /// Used as the side offset in SidePoints and as the half-width of the ribbon in
        /// CreateRibbon; multiplied by m_laceLoopRadiusFactor it gives the loop radius round
        /// tunnels.
        /// </summary>
        private double m_dimRibbon = 2;
        /// <summary>
        /// Compared with a tunnel's radius to decide how far the start or end plane of a piece is
        /// pulled inside the tunnel.
        /// </summary>
        private double m_thicknessRibbon = 1;

        /// <summary>
        /// Shared thickness: pushed into every constraint by CreateRails, it is the default search
        /// distance of GetPointOnGeometry, the tolerance in FindPiecesIntersections and the
        /// thickness of the ribbon and piece meshes.
        /// </summary>
        private double m_thickness = 1;
        /// <summary>
        /// Loop radius round a tunnel is this factor times m_dimRibbon, so the defaults give 0.6 *
        /// 2 = 1.2.
        /// </summary>
        private double m_laceLoopRadiusFactor = 0.6;
        private double m_limitDegreeAngle = 150;
        private int m_numAngleStep = 16;

        /// <summary>
        /// Global support surfaces keyed by object id; CreateRails replaces the whole dictionary,
        /// and only Mesh and Brep values take part in the intersections and projections below.
        /// </summary>
        private Dictionary<Guid, GeometryBase> m_supports = new Dictionary<Guid, GeometryBase>();
        /// <summary>
        /// Pieces in creation order; each piece's Index equals its position, because it is set to
        /// the count just before the piece is added.
        /// </summary>
        private List<LacePiece> m_pieces = new List<LacePiece>();
        /// <summary>
        /// Each entry holds two pieces that are not neighbours and the point where their curves
        /// cross; CreateLacePieces hands the list to each piece to compute its offsets.
        /// </summary>
        private List<Tuple<LacePiece, LacePiece, Point3d>> m_piecesIntersections = new List<Tuple<LacePiece, LacePiece, Point3d>>();
        /// <summary>
        /// The extremities stay null until BuildExtremities builds them, and only for an end of the
        /// lace that leaves from Outside.
        /// </summary>
        private LacesExtremity m_lacesExtr0;
        private LacesExtremity m_lacesExtr1;

        /// <summary>
        /// Filled only by DebugAdd, so it stays empty in builds without DEBUG.
        /// </summary>
        public List<GeometryBase> DebugObjects { get; } = new List<GeometryBase>();
        /// <summary>
        /// The other settings keep their field defaults: thickness 1, loop radius factor 0.6.
        /// </summary>
        public LacesSchemaBuilder(double dimRibbon, double thickRibbon, bool laceFoldable)
        {
            m_dimRibbon = dimRibbon;
            m_laceFoldable = laceFoldable;
            m_thicknessRibbon = thickRibbon;
        }
        public List<LacePiece> Pieces { get { return m_pieces; } }
        public List<Tuple<LacePiece, LacePiece, Point3d>> PiecesIntersections { get { return m_piecesIntersections; } }
        public LacesExtremity LacesExtr0 { get { return m_lacesExtr0; } }
        public LacesExtremity LacesExtr1 { get { return m_lacesExtr1; } }

        /// <summary>
        /// The setter silently ignores values of 0.5 or less and keeps the previous factor.
        /// </summary>
        public double LaceLoopRadiusFactor
        {
            get { return m_laceLoopRadiusFactor; }
            set { if (value > 0.5) { m_laceLoopRadiusFactor = value; } }
        }

        /// <summary>
        /// Static, so the sample step is shared by every builder in the process.
        /// </summary>
        static private double m_sampleStep = 5;
        /// <summary>
        /// Only values above 1 are accepted; smaller ones leave the step unchanged.
        /// </summary>
        static public double SampleStep
        {
            get { return m_sampleStep; }
            set { if (value > 1) { m_sampleStep = value; } }
        }
        /// <summary>
        /// Returns two points: one beside the entering gateway line and one beside the exiting
        /// gateway line, each pushed sideways by m_dimRibbon. The sideways direction is the part of
        /// the transversal vector that lies in each gateway plane, so each side gets its own
        /// direction, and sign picks the side.
        /// </summary>
        internal Point3d[] SidePoints(Plane[] planes, Line[] directions, int exitIdx, double sign)
        {
            //remember: sign is -1 or +1
            int enterIdx = exitIdx == 0 ? 1 : 0;
            Line pnt1Line = directions[enterIdx];
            Line pnt2Line = directions[exitIdx]; //remember direction have always the direction oriented outside the surface
            Vector3d sideNormal0 = Vector3d.Zero;
            Vector3d sideNormal1 = Vector3d.Zero;

            // the fallback vector is used only while no rail transversal has been set
            Vector3d transversal = m_railTransversal;
            if (transversal == Vector3d.Unset)
                transversal = new Vector3d(-1, 0.25, 0); //X:location on straight direction, Y:location on side direction

            Point3d remapPt;
            // Remapping origin + transversal into plane space and evaluating PointAt with only X
            // and Y drops the out-of-plane part, so the difference from the origin is the
            // transversal projected onto the plane.
            planes[enterIdx].RemapToPlaneSpace(planes[enterIdx].Origin + new Point3d(transversal), out remapPt);
            Point3d pt = planes[enterIdx].PointAt(remapPt.X, remapPt.Y);

            sideNormal0 = pt - planes[enterIdx].Origin;
            sideNormal0.Unitize();

            planes[exitIdx].RemapToPlaneSpace(planes[exitIdx].Origin + new Point3d(transversal), out remapPt);
            pt = planes[exitIdx].PointAt(remapPt.X, remapPt.Y);

            sideNormal1 = pt - planes[exitIdx].Origin;
            sideNormal1.Unitize();

            // Example: a gateway plane equal to WorldXY, the fallback vector (-1, 0.25, 0)
            // unitized to about (-0.970, 0.243, 0), sign -1 and m_dimRibbon 2 move the point by
            // about (1.940, -0.485, 0).
            Point3d sidePt0 = pnt1Line.From + sign * m_dimRibbon * sideNormal0;
            Point3d sidePt1 = pnt2Line.From + sign * m_dimRibbon * sideNormal1;
            return new Point3d[] { sidePt0, sidePt1 };
        }
        /// <summary>
        /// Projects pt onto the first support that has a point within maximumDistance and reports
        /// that point and its normal. Supports are tried in dictionary order, so the result is the
        /// first hit, not necessarily the nearest. On failure both outputs stay Unset and the
        /// method returns false.
        /// </summary>
        private bool GetPointOnGeometry(Point3d pt, double maximumDistance, Dictionary<Guid, GeometryBase> supports, out Vector3d normal, out Point3d ptOnSurface)
        {
            // zero means use the shared thickness as the search radius
            if (maximumDistance == 0)
                maximumDistance = m_thickness;
            normal = Vector3d.Unset;
            ptOnSurface = Point3d.Unset;
            foreach (var keyValue in supports)
            {
                if (keyValue.Value is Mesh)
                {
                    Mesh mesh = keyValue.Value as Mesh;
                    // Mesh.ClosestPoint returns the face index, and -1 when no face lies within
                    // the search distance.
                    if (mesh.ClosestPoint(pt, out Point3d onSrf, out Vector3d nor, maximumDistance) == -1)
                        continue;
                    normal = nor;
                    ptOnSurface = onSrf;
                    return true;
                }
                if (keyValue.Value is Brep)
                {
                    Brep brep = keyValue.Value as Brep;
                    if (brep.ClosestPoint(pt, out Point3d onSrf, out ComponentIndex ci, out double s, out double t, maximumDistance, out Vector3d nor))
                    {
                        normal = nor;
                        ptOnSurface = onSrf;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Creates at most one piece per pair of consecutive constraints, so n constraints give up
        /// to n - 1 pieces; a pair with a null constraint gives no piece. The result is true in
        /// every case that returns.
        /// </summary>
        public bool CreateRails(List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constraintsWithDirs, Dictionary<Guid, GeometryBase> supports = null)
        {
            // Every constraint gets the current thickness before any gateway or surface point is
            // read from it.
            foreach (Tuple<LacesConstraint, LacesConstraint.EPosition> constrWithDirs in constraintsWithDirs)
            {
                LacesConstraint constr = constrWithDirs.Item1;
                if (constr != null)
                    constr.UpdateSurfaceThickness(m_thickness);
            }
            // A null argument leaves the builder with no global supports, so only the constraint
            // supports are intersected.
            m_supports = supports ?? new Dictionary<Guid, GeometryBase>();
            bool textureSignNormal = false;
            // With textureSignNormal false, BuildLacesPieces negates this before each piece, so
            // the pieces alternate +1, -1, +1... unless a tunnel at the end of a pair forces +1.
            double signNormal = -1; //the euler angle rotation about Z axis (always the same for each piece, it's sign change could change the normal orientation)
            for (int i = 0; i < constraintsWithDirs.Count - 1; i++)
            {
                Tuple<LacesConstraint, LacesConstraint.EPosition> constrWithDirs0 = constraintsWithDirs[i];
                Tuple<LacesConstraint, LacesConstraint.EPosition> constrWithDirs1 = constraintsWithDirs[i + 1];
                LacesConstraint constr0 = constrWithDirs0.Item1;
                LacesConstraint constr1 = constrWithDirs1.Item1;
                LacesConstraint.EPosition posConstr0 = constrWithDirs0.Item2;
                LacesConstraint.EPosition posConstr1 = constrWithDirs1.Item2;
                // A null constraint skips the pair, so no piece is made and the sign does not flip
                // for it.
                if (constr0 != null && constr1 != null)
                {
                    // create a plane relative to constrains centers and directions
                    int exitIdx0 = posConstr0 == LacesConstraint.EPosition.Outside ? 0 : 1; //is the index of surface from which came out the gateway line
                    int enterIdx0 = exitIdx0 == 0 ? 1 : 0;
                    int exitIdx1 = posConstr1 == LacesConstraint.EPosition.Outside ? 0 : 1;
                    int enterIdx1 = exitIdx1 == 0 ? 1 : 0;

                    //get constraints gateway
                    constr0.GetGateway(out Curve[] path0PointSrf, out Line[] directions0, out Plane[] planes0);
                    constr1.GetGateway(out Curve[] path1PointSrf, out Line[] directions1, out Plane[] planes1);

                    // surface points and normals on the exit side of the first constraint and the
                    // enter side of the second; the normals feed the frame below
                    constr0.GetPointOnSurfaces(exitIdx0, out Point3d locInSrf0, out Vector3d nor0, false);
                    constr1.GetPointOnSurfaces(enterIdx1, out Point3d locInSrf1, out Vector3d nor1, false);

                    //construct new frame    
                    Plane frame = Plane.Unset;
                    List<Tuple<Point3d, Vector3d>> startSamples = null;
                    List<Tuple<Point3d, Vector3d>> endSamples = null;
                    List<Curve> splittedCurves = new List<Curve>();
                    List<Point3d> samplePoints = new List<Point3d>();
                    Curve bezierCrv = null;
                    List<Curve> totalCurves = new List<Curve>();

                    // When either end is a tunnel, the cutting plane comes from the best straight
                    // segment between the tunnel loops, and the end point of that segment replaces
                    // the second surface point.
                    if (constr0 is LacesTunnel || constr1 is LacesTunnel)
                    {
                        frame = FindTunnelIntersections(constr0, constr1, exitIdx0, enterIdx1, out Point3d endStraight, out startSamples, out endSamples);
                        locInSrf1 = endStraight;
                        Curve railCurve = FindIntersectionsOnConstraintSupport(frame, constr0, constr1, locInSrf0, locInSrf1,
                                                                               splittedCurves, samplePoints, out bezierCrv, 1.0);
                        totalCurves.Add(railCurve);
                    }
                    else
                    {
                        // Without tunnels, both constraints are sampled on surface index 1, and
                        // those points replace the exit and enter points read above.
                        constr0.GetPointOnSurfaces(1, out locInSrf0, out Vector3d srfNor0, false);
                        constr1.GetPointOnSurfaces(1, out locInSrf1, out Vector3d srfNor1, false);

                        Vector3d frameZ = locInSrf1 - locInSrf0;
                        frameZ.Unitize();
                        Vector3d frameNormal = 0.5 * (nor1 + nor0);
                        frameNormal.Unitize();
                        // The plane's X axis runs from the first point to the second and its Y
                        // axis is the mean surface normal, so the plane stands across the surface
                        // along the line joining the constraints.
                        frame = new Plane(locInSrf0, frameZ, frameNormal);

                        //construct bezier curves (they will be placed at another position)
                        Curve railCurve = FindIntersectionsOnConstraintSupport(frame, constr0, constr1, locInSrf0, locInSrf1,
                                                                               splittedCurves, samplePoints, out bezierCrv, 1.0);
                        totalCurves.Add(railCurve);
                    }

                    //build the sample list for this tuple
                    LacePiece piece = BuildLacesPieces(totalCurves, constrWithDirs0, constrWithDirs1, textureSignNormal, ref signNormal, startSamples, endSamples);
                    if (piece != null)
                    {
                        piece.SplittedCurves = splittedCurves;
                        piece.SamplePoints = samplePoints;
                        piece.RailsPlane = frame;
                        //translate bezier curve to origin
                        bezierCrv.Transform(Transform.PlaneToPlane(piece.RailsPlane, Plane.WorldXY));
                        piece.BezierCurve = bezierCrv;
                    }
                }
            }
            //fix torsions of pieces 
            FixSamplesTorsions();

            //find lace pieces intersections
            FindPiecesIntersections();
            return true;
        }
        private void DrawPlane(Plane plane)
        {
        }
        /// <summary>
        /// Samples the rail curves of one constraint pair into a new LacePiece. Each sample is
        /// projected onto the nearest support near the curve and given a frame whose X is the
        /// tangent and whose Y is the surface normal. Tunnel ends get frames along the tunnel
        /// gateway, and eyelet ends get an extra sample one eye width from the end. Samples with a
        /// zero Y axis are then filled in by quaternion slerp, and the start and end planes are
        /// set. The piece is registered in m_pieces before it is returned.
        /// </summary>
        private LacePiece BuildLacesPieces(List<Curve> totalCurves,
                                         Tuple<LacesConstraint, LacesConstraint.EPosition> constraintTuple0,
                                         Tuple<LacesConstraint, LacesConstraint.EPosition> constraintTuple1,
                                         bool textureSignNormal, ref double signNormal,
                                         List<Tuple<Point3d, Vector3d>> startSamples,
                                         List<Tuple<Point3d, Vector3d>> endSamples)
        {
            double sampleStep = SampleStep;
            bool laceFoldable = m_laceFoldable;
            LacesConstraint constr0 = constraintTuple0.Item1;
            LacesConstraint constr1 = constraintTuple1.Item1;
            var pos0 = constraintTuple0.Item2;
            var pos1 = constraintTuple1.Item2;

            //now build rails
            //remember: sign is -1 or +1

            if (!textureSignNormal)
                signNormal = -signNormal;
            // a tunnel at the end forces +1, and the next piece flips from there
            if (constr1 is LacesTunnel)
                signNormal = 1;

            var enterIdx0 = pos0 == LacesConstraint.EPosition.Outside ? 0 : 1;
            var exitIdx0 = enterIdx0 == 0 ? 1 : 0;

            var enterIdx1 = pos1 == LacesConstraint.EPosition.Outside ? 0 : 1;
            var exitIdx1 = enterIdx1 == 0 ? 1 : 0;

            constr0.GetGateway(out Curve[] path0PointSrf, out Line[] directions0, out Plane[] planes0);
            constr1.GetGateway(out Curve[] path1PointSrf, out Line[] directions1, out Plane[] planes1);

            // world points where the gateway lines start on the first and second constraint, used
            // for eyelet checks and eyelet end planes
            var globPt0 = directions0[enterIdx0].From;
            var globPt1 = directions1[exitIdx1].From;

            constr0.GetPointOnSurfaces(enterIdx0, out Point3d locInSfr0, out Vector3d nor0, true);
            constr1.GetPointOnSurfaces(exitIdx1, out Point3d locInSfr1, out Vector3d nor1, true);
            // Makes the two normals point the same way, so the end-plane choices below compare
            // like with like.
            if (Vector3d.Multiply(nor0, nor1) < 0)
                nor1 = -nor1;

            // Registered before any sample exists, so Index is the count of pieces made before
            // this one.
            LacePiece piece = new LacePiece(constraintTuple0, constraintTuple1, totalCurves);
            piece.Index = m_pieces.Count;
            m_pieces.Add(piece);
            piece.SignNormal = signNormal;

            List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constrPos = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>() { constraintTuple0 };
            constrPos.Add(constraintTuple1);

            for (int j = 0; j < totalCurves.Count; j++)
            {
                Curve currCurve = totalCurves[j];
                double curveLength = currCurve.GetLength();
                // Adding 0.49 before truncating rounds to the nearest count, with exact halves
                // going down: length 52 with step 5 gives 10.89, so 10 segments, while length 52.6
                // gives 11. A very short curve still gets one segment.
                int numSamples = (int)(curveLength / sampleStep + 0.49);
                numSamples = Math.Max(numSamples, 1);
                // With ends included, DivideByCount returns one more parameter than segments, so
                // the first and last curve points are both sampled.
                double[] t = currCurve.DivideByCount(numSamples, true);
                if (t == null)
                    continue;

                for (int i = 0; i < t.Length; i++)           
                {
                    Point3d pt = currCurve.PointAt(t[i]);
                    // The curve point is replaced by its projection on the nearest support close
                    // to the curve, and normalZ gets that surface's normal; with no match the
                    // point stays and the normal stays zero.
                    pt = GetMinimumDistancePoint(constrPos, currCurve, pt, out Vector3d normalZ);

                    bool addSample = true;
                    if (piece.Samples.Count != 0)
                    {
                        Point3d lastLocation = piece.Samples[piece.Samples.Count - 1].Location;
                        // A point closer than a fifth of the step to the last kept sample is
                        // dropped: with step 5, samples closer than 1 are skipped.
                        if (!(lastLocation.DistanceTo(pt) > 0.2 * sampleStep))
                            addSample = false;
                    }

                    if (addSample)
                    {
                        normalZ.Unitize();

                        Vector3d frmXAxis = currCurve.TangentAt(t[i]);
                        frmXAxis.Unitize();

                        var sideSample = new LacesSampleInfo();
                        sideSample.Param_t = t[i];

                        //form a plane with center Pt, X tang, Z normal
                        Plane framePlane = new Plane(pt, frmXAxis, normalZ);
                        // The first sample of a piece leaving a tunnel sits on the gateway origin
                        // and points along the gateway plane's Z axis, reversed unless the
                        // position is Outside, instead of using the projected point.
                        if (piece.Samples.Count == 0 && constr0 is LacesTunnel)
                        {                      
                            if (pos0 == LacesConstraint.EPosition.Outside)
                                sideSample.Plane = new Plane(planes0[enterIdx0].Origin, planes0[enterIdx0].ZAxis, planes0[enterIdx0].XAxis);
                            else
                                sideSample.Plane = new Plane(planes0[enterIdx0].Origin, -planes0[enterIdx0].ZAxis, planes0[enterIdx0].XAxis);

                            if (laceFoldable)
                                sideSample.FoldAngle = signNormal * piece.StartFoldedAngle;

                            piece.Samples.Add(sideSample);
                        }
                        else if ( (i == t.Length - 1 && j == totalCurves.Count - 1) && constr1 is LacesTunnel)
                        {                     
                            if (pos1 == LacesConstraint.EPosition.Outside)
                                sideSample.Plane = new Plane(planes1[exitIdx1].Origin, planes1[exitIdx1].ZAxis, planes1[exitIdx1].XAxis);
                            else
                                sideSample.Plane = new Plane(planes1[exitIdx1].Origin, -planes1[exitIdx1].ZAxis, planes1[exitIdx1].XAxis);
                            if (laceFoldable)
                                sideSample.FoldAngle = signNormal * piece.EndFoldedAngle;
                            piece.Samples.Add(sideSample);
                        }
                        else
                        {
                            if (laceFoldable)
                            {
                                // The first parameter lies inside the starting constraint; its
                                // fold is 30 degrees, with the sign set by the exit index (index 0
                                // gives negative), times the piece's normal sign.
                                if (i == 0) //smallest number, i.e. inside constraint at starting point
                                {
                                    int sign = exitIdx0 == 0 ? -1 : 1;
                                    piece.StartFoldedAngle = sign * RhinoMath.ToRadians(30);
                                    sideSample.FoldAngle = signNormal * piece.StartFoldedAngle;
                                }
                                else if (i == t.Length - 1) //highest number, i.e. inside constraint at final point
                                {
                                    int sign = exitIdx1 == 0 ? 1 : -1;
                                    piece.EndFoldedAngle = sign * RhinoMath.ToRadians(30);
                                    sideSample.FoldAngle = signNormal * piece.EndFoldedAngle;
                                }
                            }
                            sideSample.Plane = framePlane;
                            piece.Samples.Add(sideSample);
                        }
                    }

                    // Near a starting eyelet, one more sample is added one eye width along the
                    // curve, as long as that point is within four eye widths of the gateway start;
                    // it lands right after the first sample.
                    if (i == 0 && j == 0 && constr0 is LacesEyelet)
                    {
                        LacesEyelet loop = constr0 as LacesEyelet;
                        // The eye width is the largest X of the eyelet's 2D curve bounding box.
                        double eyeWidth = loop.Curve2d.GetBoundingBox(false).Max.X;
                        Point3d checkPt = currCurve.PointAtLength(eyeWidth);
                        double distToStart = globPt0.DistanceTo(checkPt);

                        if (distToStart < eyeWidth * 4)
                        {
                            if (GetMinimumDistancePoint(constrPos, currCurve, checkPt, out Vector3d checkNormalZ) != Point3d.Unset)
                            {
                                checkNormalZ.Unitize();
                                currCurve.ClosestPoint(checkPt, out double checkParam);
                                Vector3d checkTang = currCurve.TangentAt(checkParam);
                                checkTang.Unitize();

                                LacesSampleInfo newSideSample = new LacesSampleInfo();
                                newSideSample.Plane = new Plane(checkPt, checkTang, checkNormalZ);
                                newSideSample.Param_t = checkParam;
                                piece.Samples.Add(newSideSample);
                            }
                        }
                    }
                    // The same extra sample at the far end goes one eye width before the curve end
                    // and is inserted just before the last sample, so the last sample stays the
                    // final one.
                    if (i == t.Length - 1 && j == totalCurves.Count - 1 && constr1 is LacesEyelet)
                    {
                        LacesEyelet loop = constr1 as LacesEyelet;
                        double eyeWidth = loop.Curve2d.GetBoundingBox(false).Max.X;
                        Point3d checkPt = currCurve.PointAtLength(currCurve.GetLength() - eyeWidth);
                        if (checkPt.DistanceTo(globPt1) < eyeWidth * 4)
                        {
                            if (GetMinimumDistancePoint(constrPos, currCurve, checkPt, out Vector3d checkNormalZ) != Point3d.Unset)
                            {
                                checkNormalZ.Unitize();
                                currCurve.ClosestPoint(checkPt, out double checkParam);
                                Vector3d checkTang = currCurve.TangentAt(checkParam);
                                checkTang.Unitize();

                                LacesSampleInfo newSideSample = new LacesSampleInfo();
                                newSideSample.Plane = new Plane(checkPt, checkTang, checkNormalZ);
                                newSideSample.Param_t = checkParam;
                                piece.Samples.Insert(piece.Samples.Count - 1, newSideSample);
                            }
                        }
                    }
                }
                //build planes based on verses
                for (int i = 1; i < piece.Samples.Count; i++)
                {
                    // Samples whose Y axis is zero get a Y axis interpolated by quaternion slerp
                    // between the last good sample before them and the first good one after them.
                    // Only the Y axis is replaced; the origin and X axis stay. A run with no good
                    // sample after it is left as it is.
                    if (piece.Samples[i].Plane.YAxis == Vector3d.Zero)
                    {
                        for (int s = i + 1; s < piece.Samples.Count; s++)
                        {
                            if (piece.Samples[s].Plane.YAxis != Vector3d.Zero)
                            {
                                Plane f0 = piece.Samples[i - 1].Plane;
                                Plane f1 = piece.Samples[s].Plane;

                                Quaternion q0 = Quaternion.Rotation(Plane.WorldXY, f0);
                                Quaternion q1 = Quaternion.Rotation(Plane.WorldXY, f1);

                                // Example: a good sample at i-1, zero axes at i and i+1 and a good
                                // one at s = i+2 give den = 1/3, so the two samples get slerp
                                // weights 1/3 and 2/3.
                                var den = 1d / (s - i + 1);
                                var quatStart = new g4.Quaterniond(q0.A, q0.B, q0.C, q0.D);
                                var quatEnd = new g4.Quaterniond(q1.A, q1.B, q1.C, q1.D);
                                for (int ss = i; ss < s; ss++)
                                {
                                    double slerpT = den * (ss - i + 1);

                                    //slerp these two
                                    var slerp = g4.Quaterniond.Slerp(quatStart, quatEnd, slerpT);
                                    Quaternion newQ = new Quaternion(slerp.x, slerp.y, slerp.z, slerp.w);
                                    // The rotation is turned back into a plane only to read its Y
                                    // axis; Plane(origin, x, y) then makes it orthogonal to the
                                    // kept X axis.
                                    newQ.GetRotation(out Plane setPlane);

                                    Point3d origS = piece.Samples[ss].Plane.Origin;
                                    Vector3d xAxS = piece.Samples[ss].Plane.XAxis;
                                    Vector3d yAxS = setPlane.YAxis;

                                    piece.Samples[ss].Plane = new Plane(origS, xAxS, yAxS);
                                }
                                break;
                            }
                        }
                    }
                }

                //get the plane of first sample
                //to draw the helix ribbon around the first constraint plane

                Plane planeStart = piece.Samples[0].Plane;
                // 30 degrees, converted with ToRadians where it is used
                double alphaRad = 30;

                // From an eyelet, the start plane sits on the gateway point with X along the
                // surface normal and is moved back half the thickness against that normal, so with
                // thickness 1 it moves 0.5.
                if (constr0 is LacesEyelet)
                {
                    planeStart = new Plane(globPt0, nor0, Vector3d.CrossProduct(planeStart.ZAxis, nor0));
                    planeStart.Translate(-0.5 * m_thickness * planeStart.XAxis);
                }
                else if(constr0 is LacesTunnel)
                {
                    LacesTunnel tunnel = constr0 as LacesTunnel;
                    // Only when half the ribbon thickness is smaller than the tunnel radius is the
                    // start pulled in by the difference: radius 3 and ribbon thickness 1 move the
                    // origin 2.5 against the first sample's Y axis.
                    if (m_thicknessRibbon / 2.0 < tunnel.Radius)
                    {
                        double movAmnt = tunnel.Radius - m_thicknessRibbon / 2.0;
                        planeStart.Origin -= movAmnt * planeStart.YAxis;
                        piece.StartFoldedAngle = - signNormal * RhinoMath.ToRadians(alphaRad);
                        if (laceFoldable)
                            piece.Samples[0].FoldAngle = piece.StartFoldedAngle;
                    }
                }
                piece.StartPlane = planeStart;

                Plane planeEnd = piece.Samples[piece.Samples.Count - 1].Plane;

                // After a tunnel start the first position counts as Outside for the eyelet
                // end-plane choice below.
                if (constr0 is LacesTunnel)
                {
                    pos0 = LacesConstraint.EPosition.Outside;
                }

                // At an eyelet end, the plane's X axis is the eyelet surface normal, flipped when
                // the first position is Outside and again when the two positions differ. The plane
                // is then moved half the thickness along that axis, mirroring the start case.
                if (constr1 is LacesEyelet)
                {
                    constr0.GetPointOnSurfaces(1, out locInSfr0, out var nor01, true);
                    constr1.GetPointOnSurfaces(1, out locInSfr1, out var nor11, true);
                    if (pos0 == LacesConstraint.EPosition.Outside)
                        nor11 = -nor11;
                    if (pos0 == pos1)
                        planeEnd = new Plane(globPt1, nor11, Vector3d.CrossProduct(planeEnd.ZAxis, nor11));
                    else
                        planeEnd = new Plane(globPt1, -nor11, Vector3d.CrossProduct(planeEnd.ZAxis, -nor11));

                    planeEnd.Translate(0.5 * m_thickness * planeEnd.XAxis);
                }
                else if (constr1 is LacesTunnel)
                {
                    LacesTunnel tunnel = constr1 as LacesTunnel;
                    // Same pull-in as at the start, applied to the end plane and the last sample.
                    if (m_thicknessRibbon / 2.0 < tunnel.Radius)
                    {
                        double movAmnt = tunnel.Radius - m_thicknessRibbon / 2.0;
                        planeEnd.Origin -= movAmnt * planeEnd.YAxis;
                        piece.EndFoldedAngle = -signNormal*RhinoMath.ToRadians(alphaRad);
                        if (laceFoldable)
                            piece.Samples.Last().FoldAngle = piece.EndFoldedAngle;
                    }
                }

                piece.EndPlane = planeEnd;
            }

            return piece;
        }
        /// <summary>
        /// Keeps only the section pieces whose midpoints project strictly inside the Bezier's 0..1
        /// parameter range, turns each kept piece to run the same way as the Bezier, and sorts them
        /// by where their midpoints project along it.
        /// </summary>
        private void RemovePiecesOutsideConstraints(Curve bezierCrv, List<Curve> splittedCurves)
        {
            for (int i = 0; i < splittedCurves.Count; i++)
            {
                Curve crv = splittedCurves[i];
                Point3d pt = crv.PointAt(crv.Domain.Mid);
                if (bezierCrv.ClosestPoint(pt, out double param))
                {
                    // Projecting onto an end parameter means the midpoint lies beyond that end of
                    // the Bezier, outside the span between the constraints.
                    if (param <= 0 || param >= 1)
                    {
                        splittedCurves.RemoveAt(i);
                        i--;
                    }                  
                }           
                else
                {
                    splittedCurves.RemoveAt(i);
                    i--;
                }

                if (Vector3d.Multiply(bezierCrv.TangentAt(param), crv.TangentAt(crv.Domain.Mid)) < 0)
                    crv.Reverse();
            }

            // Sorting by projected parameter puts the pieces in order from the start constraint to
            // the end constraint.
            if (splittedCurves.Count > 1)
            {
                //sort pieces
                splittedCurves.Sort((c1, c2) =>
                {
                    Point3d pt = c1.PointAt(c1.Domain.Mid);
                    bezierCrv.ClosestPoint(pt, out double param0);
                    pt = c2.PointAt(c2.Domain.Mid);
                    bezierCrv.ClosestPoint(pt, out double param1);
                    return param0.CompareTo(param1);
                });
            }
        }
        /// <summary>
        /// Builds the rail between two constraints lying in railsPlane. A cubic Bezier tangent to
        /// the supports at both ends is the guide. Section curves from cutting the constraint
        /// supports and the global supports with the plane are trimmed to it, and a guide point is
        /// swapped for a section point where one is close. The result is an interpolated cubic in
        /// world coordinates. scs and samplePoints, when given, receive the section curves and
        /// guide points in the plane's local frame.
        /// </summary>
        private Curve FindIntersectionsOnConstraintSupport(Plane railsPlane, LacesConstraint startConstraint, LacesConstraint endConstraint,
                                                           Point3d ptOnSrf0, Point3d ptOnSrf1, List<Curve> scs, List<Point3d> samplePoints,
                                                           out Curve bezierCrv, double tol = 1)
        {
            // For eyelets the constraint location is used instead of the passed surface point.
            if (startConstraint is LacesEyelet)
                ptOnSrf0 = startConstraint.GetLocation();
            if (endConstraint is LacesEyelet)
                ptOnSrf1 = endConstraint.GetLocation();

            startConstraint.GetPointOnConstraintSupport(ptOnSrf0, out Point3d loc0, out Vector3d normal0);
            endConstraint.GetPointOnConstraintSupport(ptOnSrf1, out Point3d loc1, out Vector3d normal1);

            // Points five units along each normal give the normal's direction once both points are
            // flattened into the plane.
            double mult = 5.0;
            railsPlane.RemapToPlaneSpace(ptOnSrf0, out Point3d bPt00);
            railsPlane.RemapToPlaneSpace(ptOnSrf0 + mult * normal0, out Point3d bPt01);
            // Zeroing Z flattens all four points into the plane's XY, so the Bezier is built in 2D
            // plane space.
            bPt00.Z = bPt01.Z = 0;
            railsPlane.RemapToPlaneSpace(ptOnSrf1, out Point3d bPt10);
            railsPlane.RemapToPlaneSpace(ptOnSrf1 + mult * normal1, out Point3d bPt11);
            bPt10.Z = bPt11.Z = 0;

            Vector3d bzrDirEnd0 = bPt10 - bPt00;
            // Crossing the flattened normal with Z turns it 90 degrees in the plane. With the
            // normal along local +Y, the start handle points along +X toward the end and the end
            // handle along -X back toward the start, so the curve leaves each end tangent to the
            // surface.
            Vector3d bzrDirNor0 = Vector3d.CrossProduct(bPt01 - bPt00, Vector3d.ZAxis);
            Vector3d bzrDirNor1 = Vector3d.CrossProduct(Vector3d.ZAxis, bPt11 - bPt10);
            bzrDirNor0.Unitize();
            bzrDirNor1.Unitize();

            // Both handles are a third of the chord length: ends 30 apart put the control points
            // 10 from each end.
            double third0 = bzrDirEnd0.Length / 3.0;
            Point3d ctrlPt1 = bPt00 + third0 * bzrDirNor0;
            Point3d ctrlPt2 = bPt10 + third0 * bzrDirNor1;
            //this build a point with Z=0, you have to align it on planes point from origin and normal align the same 
            bezierCrv = new BezierCurve(new Point3d[] { bPt00, ctrlPt1, ctrlPt2, bPt10 }).ToNurbsCurve();
            // moves the planar Bezier from WorldXY into the rails plane, so it lies in world
            // coordinates like the section curves
            bezierCrv.Transform(Transform.PlaneToPlane(Plane.WorldXY, railsPlane));

            var srfList = CollectConstraintSupports(startConstraint, endConstraint);
            // Constraint supports are cut with a tolerance of 1 for splitting at the end points;
            // the global supports below use 10.
            List<Curve> intCurves = Intersect(railsPlane, ptOnSrf0, ptOnSrf1, srfList, tol);
            RemovePiecesOutsideConstraints(bezierCrv, intCurves);

            tol = 10;
            List<Curve> intCurves2 = Intersect(railsPlane, ptOnSrf0, ptOnSrf1, m_supports, tol);
            RemovePiecesOutsideConstraints(bezierCrv, intCurves2);

            // With two or more trimmed constraint sections, the guide becomes an interpolated
            // cubic through the ends of the first and last section.
            if (intCurves.Count >= 2)
            {
                Curve c0 = intCurves[0];
                Curve c1 = intCurves[intCurves.Count - 1];
                Point3d[] ctrlPts4 = new Point3d[]
                {
                    c0.PointAtStart,
                    c0.PointAtEnd,
                    c1.PointAtStart,
                    c1.PointAtEnd,
                };
                // When the inner ends lie within 1 of each other, they are moved 10% of their
                // domains inward so the interpolation does not get two near-duplicate points.
                if (ctrlPts4[1].DistanceTo(ctrlPts4[2]) < 1)
                {
                    ctrlPts4[1] = c0.PointAt(c0.Domain.Max - 0.1 * c0.Domain.Length);
                    ctrlPts4[2] = c1.PointAt(c1.Domain.Min + 0.1 * c1.Domain.Length);
                }
                bezierCrv = Curve.CreateInterpolatedCurve(ctrlPts4, 3, CurveKnotStyle.Chord).ToNurbsCurve();
            }

            // Global support sections join the constraint sections before the guide points are
            // pushed onto them.
            intCurves.AddRange(intCurves2);
            if (scs != null)
            {
                scs.Clear();
                // The copies go into the plane's local frame, matching the local Bezier stored in
                // CreateRails.
                Transform transf2 = Transform.PlaneToPlane(railsPlane, Plane.WorldXY);
                foreach (var icrv in intCurves)
                {
                    var scrv = icrv.DuplicateCurve();
                    scrv.Transform(transf2);
                    scs.Add(scrv);
                }
            }
            // The guide points, each pushed onto the section curves where a hit is close, become
            // the points the rail is interpolated through.
            List<Point3d> refPts = FindPointsOnPlane(intCurves, bezierCrv, railsPlane);

            if (samplePoints != null)
            {
                foreach (var pt in refPts)
                {
                    railsPlane.RemapToPlaneSpace(pt, out Point3d remapPt);
                    samplePoints.Add(remapPt);                  
                }
            }

            // Degree-3 interpolation runs through every guide point, including the exact Bezier
            // start and end.
            var iCrv = Curve.CreateInterpolatedCurve(refPts, 3);
            return iCrv;
        }
        /// <summary>
        /// Samples the guide curve in 32 equal lengths plus both ends. From each inner point it
        /// casts a line across the curve inside the plane and moves to the farthest section-curve
        /// hit along it. A hit 20 or more away is ignored and the guide point is kept.
        /// </summary>
        private List<Point3d> FindPointsOnPlane(List<Curve> curvesOnPlane, Curve bezierCurve, Plane plane)
        {
            List<Point3d> pts = new List<Point3d>();
            double length = bezierCurve.GetLength();
            int segNum = 32;

            // A guide shorter than 1e-5 gets no inner points, so only its start and end are
            // returned.
            List<double> parameters = length <= 1e-5 ? new List<double>() : new List<double>(bezierCurve.DivideByLength(length / segNum, false));
            pts.Add(bezierCurve.PointAtStart);
            foreach (double param in parameters)
            {
                Point3d basePoint = bezierCurve.PointAt(param);
                Vector3d tangent = bezierCurve.TangentAt(param);
                // The plane normal crossed with the tangent lies in the plane and is perpendicular
                // to the guide, so the line runs across the guide.
                Vector3d curveDir = Vector3d.CrossProduct(plane.Normal, tangent);
                double paramCurveDir = 0;
                Line line = new Line(basePoint, curveDir);
                List<double> lineIntersections = IntersectLineCurves(curvesOnPlane, line);
                // With no hit the parameter stays 0, so the new point is the base point itself.
                if (lineIntersections.Count != 0)
                    paramCurveDir = MathUtils.Max(lineIntersections);
                Point3d newPt = line.PointAt(paramCurveDir);
                double paramBasePoint = basePoint.DistanceTo(newPt);

                // Hits 20 or more away from the guide are treated as a different part of the
                // surface and the guide point is used instead.
                if (paramBasePoint < 20)
                {
                    pts.Add(newPt);
                }
                else
                {
                    pts.Add(basePoint);
                }
            }
            pts.Add(bezierCurve.PointAtEnd);
            return pts;
        }
        /// <summary>
        /// Returns the line parameter of every intersection event between the line and each curve,
        /// using a tolerance of 1 for both intersections and overlaps.
        /// </summary>
        private List<double> IntersectLineCurves(List<Curve> curves, Line line)
        {
            List<double> csps = new List<double>();
            for (int i = 0; i < curves.Count; i++)
            {
                var intersectedCrvs = Intersection.CurveLine(curves[i], line, 1, 1);
                if (intersectedCrvs != null && intersectedCrvs.Count != 0)
                {
                    foreach (var ev in intersectedCrvs)
                    {
                        csps.Add(ev.ParameterB);
                    }
                }
            }
            return csps;
        }
        private void DrawCurve(Curve curve)
        {
        }
        private void DrawPoint(Point3d point)
        {
        }
        private void DrawRectangle(Plane plane)
        {
        }
        private void DrawLine(Point3d pt, Vector3d dir)
        {
        }
        /// <summary>
        /// Cuts every Mesh or Brep support with the plane and keeps only the section curves that
        /// pass near one of the two constraint points, split at those points; other geometry types
        /// are skipped.
        /// </summary>
        private List<Curve> Intersect(Plane plane, Point3d ptOnSrf0, Point3d ptOnSrf1, Dictionary<Guid, GeometryBase> supports, double tol = 1)
        {
            List<Curve> intCurves = new List<Curve>();
            List<Curve> curves = new List<Curve>();
            foreach (var keyValue in supports)
            {
                if (keyValue.Value is Mesh)
                {
                    Mesh meshSrf = keyValue.Value as Mesh;
                    Polyline[] pls = Intersection.MeshPlane(meshSrf, plane);
                    if (pls != null)
                    {
                        foreach (var pl in pls)
                        {
                            // only valid mesh section polylines become curves
                            if (pl.IsValid)
                                curves.Add(new PolylineCurve(pl));
                        }
                    }
                }
                else if (keyValue.Value is Brep)
                {
                    Brep brepSrf = keyValue.Value as Brep;
                    // the Brep section uses its own fixed tolerance of 0.01, separate from tol
                    if (Intersection.BrepPlane(brepSrf, plane, 0.01, out Curve[] crv, out Point3d[] pts))
                        curves.AddRange(crv);
                }
            }

            intCurves = SplitCurvesAtConstraints(curves, ptOnSrf0, ptOnSrf1, tol);

            return intCurves;
        }
        /// <summary>
        /// Splits each curve where it passes within tol of pt0 or pt1. Curves near neither point
        /// are dropped, and so is a curve for which Split returns nothing.
        /// </summary>
        private List<Curve> SplitCurvesAtConstraints(List<Curve> intersectionCurves, Point3d pt0, Point3d pt1, double tol = 1)
        {
            List<Curve> intCurves = new List<Curve>();
            foreach (var intCrv in intersectionCurves)
            {
                //split in correspondence of ptOnSrf0 or ptOnSrf1
                var splitParams = new List<double>();

                // The tolerance restricts the closest point search, so a curve farther than tol
                // from the point gives no split there.
                if (intCrv.ClosestPoint(pt0, out double param, tol))
                    splitParams.Add(param);
                if (intCrv.ClosestPoint(pt1, out param, tol))
                    splitParams.Add(param);

                if (splitParams.Count != 0)
                {
                    Curve[] spcrvs = intCrv.Split(splitParams);
                    if (spcrvs != null && spcrvs.Length != 0)
                        intCurves.AddRange(spcrvs);
                }
            }
            return intCurves;
        }
        #region pieces Intersections 
        /// <summary>
        /// Returns the closest point on any support, global or of the first two constraints, that
        /// also lies within 0.5 of crv, and that surface's normal. With no such surface the input
        /// point comes back unchanged with a zero normal. Only the first two entries of the
        /// constraint list are read.
        /// </summary>
        private Point3d GetMinimumDistancePoint(List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constraints, Curve crv, Point3d pt, out Vector3d normal)
        {
            List<GeometryBase> srfs = new List<GeometryBase>();
            srfs.AddRange(m_supports.Values);
            List<GeometryBase> constrSrfs = new List<GeometryBase>(CollectConstraintSupports(constraints[0].Item1, constraints[1].Item1).Values);
            srfs.AddRange(constrSrfs);
            double minDist = double.MaxValue;
            Point3d point = pt;
            normal = Vector3d.Zero;
            foreach (var srf in srfs)
            {
                // each support is searched within a distance of 12000
                double maxDist = 12000;
                Vector3d nor = new Vector3d();
                Point3d onSrf = Point3d.Unset;
                if (srf is Mesh)
                {
                    Mesh mesh = srf as Mesh;
                    mesh.ClosestPoint(pt, out onSrf, out nor, maxDist);
                }
                else if (srf is Brep)
                {
                    Brep brep = srf as Brep;
                    brep.ClosestPoint(pt, out onSrf, out ComponentIndex ci, out double s, out double t, maxDist, out nor);
                }
                double constraintLineRad = 0.5;
                // Rejects surface points farther than 0.5 from the rail curve, so a support lying
                // elsewhere on the plane's line cannot pull the sample away.
                if (crv.ClosestPoint(onSrf, out double param))
                {
                    if (crv.PointAt(param).DistanceTo(onSrf) > constraintLineRad)
                        continue;
                }
                double dist = onSrf.DistanceTo(pt);
                if (dist < minDist)
                {
                    minDist = dist;
                    point = onSrf;
                    normal = nor;
                }
            }
            return point;
        }

        /// <summary>
        /// Picks the straight segment that joins two constraints where at least one is a tunnel. A
        /// tunnel end is sampled as a half circle of nine points with tangents in a section plane
        /// beside the tunnel exit, and a non-tunnel end is a single point. The pair whose joining
        /// line best matches both tangents gives the segment, and the frame returned has X along
        /// the segment and Y along the mean surface normal. Loop points before the chosen ones go
        /// to startSamples and endSamples.
        /// </summary>
        private Plane FindTunnelIntersections(LacesConstraint constraint0, LacesConstraint constraint1,int exitIdx0, int enterIdx1,
                                                                                                                                out Point3d endStraight,
                                                                                                                                out List<Tuple<Point3d, Vector3d>> startSamples, 
                                                                                                                                out List<Tuple<Point3d, Vector3d>> endSamples)
        {
            startSamples = null;
            endSamples = null;
            constraint0.GetGateway(out Curve[] path0PointSrf, out Line[] directions0, out Plane[] planes0);
            constraint1.GetGateway(out Curve[] path1PointSrf, out Line[] directions1, out Plane[] planes1);

            constraint0.GetPointOnSurfaces(exitIdx0, out Point3d locSrf0, out Vector3d normalSrf0, true);
            constraint1.GetPointOnSurfaces(enterIdx1, out Point3d locSrf1, out Vector3d normalSrf1, true);

            // flips the second normal so both surface normals point the same way before they are
            // crossed with the directions
            if (Vector3d.Multiply(normalSrf0, normalSrf1) < 0)
                normalSrf1 = -normalSrf1;

            Vector3d ortho0 = Vector3d.CrossProduct(normalSrf0, directions0[exitIdx0].Direction);
            Vector3d ortho1 = Vector3d.CrossProduct(normalSrf1, directions1[enterIdx1].Direction);

            // Each section plane has X along the gateway direction and Y perpendicular to both
            // that direction and the surface normal.
            Plane sectionPln0 = new Plane(locSrf0, directions0[exitIdx0].Direction, ortho0);
            Plane sectionPln1 = new Plane(locSrf1, directions1[enterIdx1].Direction, ortho1);

            sectionPln0.RemapToPlaneSpace(locSrf1, out Point3d localSecPoint0);
            sectionPln1.RemapToPlaneSpace(locSrf0, out Point3d localSecPoint1);

            int numCircle = 8;
            double ptStep = Math.PI / numCircle;
            // loop radius: with the defaults 0.6 * 2 = 1.2
            double loopRad = m_laceLoopRadiusFactor * m_dimRibbon;

            // The loop turns toward the side where the other constraint lies, judged by the sign
            // of its local Y.
            double sense0 = localSecPoint0.Y > 0 ? 1 : -1;
            Vector2d ctrIn0 = new Vector2d(0, sense0 * loopRad);
            double angOffset0 = -sense0 * Math.PI / 2;

            List<Tuple<Point3d, Vector3d>> locSamples0 = new List<Tuple<Point3d, Vector3d>>();

            if (constraint0 is LacesTunnel)
            {
                // With sense +1 and radius 1.2, i = 0 gives local point (0, 0) with tangent (1,
                // 0); i = 4 gives (1.2, 1.2) with tangent (0, 1); i = 8 gives (0, 2.4) with
                // tangent (-1, 0). The nine points with i from 0 to 8 cover half a circle in steps
                // of pi/8.
                for (int i = 0; i <= numCircle; i++)
                {
                    double ang_i = angOffset0 + sense0 * ptStep * i;
                    Point3d ptOut0 = sectionPln0.PointAt(ctrIn0.X + loopRad * Math.Cos(ang_i), ctrIn0.Y + loopRad * Math.Sin(ang_i));
                    Vector3d verse0 = sense0 * (sectionPln0.PointAt(-Math.Sin(ang_i), Math.Cos(ang_i)) - sectionPln0.Origin);
                    verse0.Unitize();

                    Line locLine0 = new Line(ptOut0, verse0);
                    locSamples0.Add(new Tuple<Point3d, Vector3d>(ptOut0, locLine0.Direction));
                }
            }
            else
            {
                // A non-tunnel end is one point with a zero direction, so its angle term counts as
                // 0.
                locSamples0.Add(new Tuple<Point3d, Vector3d>(locSrf0, Vector3d.Zero));
            }

            double sense1 = localSecPoint1.Y > 0 ? 1 : -1;
            Vector2d ctrIn1 = new Vector2d(0, sense1 * loopRad);
            double angOffset1 = - sense1 * Math.PI / 2;

            List<Tuple<Point3d, Vector3d>> locSamples1 = new List<Tuple<Point3d, Vector3d>>();

            if (constraint1 is LacesTunnel)
            {
                for (int i = 0; i <= numCircle; i++)
                {
                    double ang_i = angOffset1 + sense1 * ptStep * i;
                    Point3d ptOut1 = sectionPln1.PointAt(ctrIn1.X + loopRad * Math.Cos(ang_i), ctrIn1.Y + loopRad * Math.Sin(ang_i));
                    Vector3d verse1 = sense1 * (sectionPln1.PointAt(-Math.Sin(ang_i), Math.Cos(ang_i)) - sectionPln1.Origin);
                    verse1.Unitize();

                    Line locLine1 = new Line(ptOut1, verse1);

                    locSamples1.Add(new Tuple<Point3d, Vector3d>(ptOut1, locLine1.Direction));
                }
            }
            else
            {
                locSamples1.Add(new Tuple<Point3d, Vector3d>(locSrf1, Vector3d.Zero));
            }

            Tuple<int, int> threePntInd = new Tuple<int, int>(-1, -1);
            double threePntDef = double.MaxValue;
            // Tests every pair of loop points and keeps the one with the smallest combined angle
            // between each tangent and the line to the other end.
            for (int i = 0; i < locSamples0.Count; i++)
            {
                var tup0 = locSamples0[i];
                for (int j = 0; j < locSamples1.Count; j++)
                {
                    var tup1 = locSamples1[j];
                    Vector3d loc0VerseLoc1 = tup1.Item1 - tup0.Item1;
                    loc0VerseLoc1.Unitize();
                    double angle0 = 0;
                    double angle1 = 0;
                    if (tup0.Item2 != Vector3d.Zero)
                        angle0 = Vector3d.VectorAngle(tup0.Item2, loc0VerseLoc1);
                    if (tup1.Item2 != Vector3d.Zero)
                        angle1 = Vector3d.VectorAngle(tup1.Item2, - loc0VerseLoc1);

                    // The angles are combined as a Euclidean length, so one large angle weighs
                    // more than two moderate ones.
                    var mod = Math.Sqrt(angle0 * angle0 + angle1 * angle1);
                    if (mod < threePntDef)
                    {
                        threePntDef = mod;
                        threePntInd = new Tuple<int, int>(i, j);
                    }
                }
            }

            Plane newSrfPlane = Plane.Unset;
            endStraight = Point3d.Unset;
            if (threePntInd.Item1 != -1)
            {
                var locPt = locSamples0[threePntInd.Item1].Item1;
                endStraight = locSamples1[threePntInd.Item2].Item1;

                startSamples = new List<Tuple<Point3d, Vector3d>>();
                endSamples = new List<Tuple<Point3d, Vector3d>>();

                // loop points before the chosen one, in loop order
                for (int i = 0; i < threePntInd.Item1; i++)
                    startSamples.Add(locSamples0[i]);

                for (int i = 0; i < threePntInd.Item2; i++)
                    endSamples.Add(locSamples1[i]);

                var srfsList = CollectConstraintSupports(constraint0, constraint1);
                // Normals are taken from the first constraint support found within the shared
                // thickness of each end point; the point outputs are ignored.
                GetPointOnGeometry(locPt, 0, srfsList, out Vector3d startNormal, out Point3d _);
                GetPointOnGeometry(endStraight, 0, srfsList, out Vector3d endNormal, out Point3d _);
                Vector3d xAxis = endStraight - locPt;
                Vector3d zAxis = 0.5 * (startNormal + endNormal);
                xAxis.Unitize();
                zAxis.Unitize();
                newSrfPlane = new Plane(locPt, xAxis, zAxis);           
            }
            return newSrfPlane;
        }
        #endregion
        /// <summary>
        /// Where one piece ends and the next starts, both planes get the normalized mean of the two
        /// Y axes; the second is flipped back when the axes pointed opposite ways. Origins and X
        /// axes stay. Example: Y axes (0, 1, 0) and (0, -0.8, 0.6) have a negative dot product. The
        /// second is negated to (0, 0.8, -0.6), the mean becomes (0, 0.949, -0.316), and the next
        /// piece's start gets its negation.
        /// </summary>
        private void FixSamplesTorsions()
        {
            for (int i = 1; i < m_pieces.Count; ++i)
            {
                LacePiece p0 = m_pieces[i - 1];
                LacePiece p1 = m_pieces[i];

                Plane plane0 = p0.EndPlane;
                Plane plane1 = p1.StartPlane;

                Vector3d y0 = plane0.YAxis;
                Vector3d y1 = plane1.YAxis;
                double signEndStart = 1;
                if (Vector3d.Multiply(y0, y1) < 0)
                {
                    signEndStart = -1;
                    y1 = - y1;
                }
                    
                Vector3d subY = 0.5 * (y0 + y1);
                subY.Unitize();
                p0.EndPlane = new Plane(plane0.Origin, plane0.XAxis, subY);
                p1.StartPlane = new Plane(plane1.Origin, plane1.XAxis, signEndStart * subY);
            }
        }
        /// <summary>
        /// Records every point where the curves of two pieces at least two apart in order cross,
        /// storing the point on the first piece's curve.
        /// </summary>
        private void FindPiecesIntersections()
        {
            for (int i = 0; i < m_pieces.Count - 1; ++i)
            {
                LacePiece p0 = m_pieces[i];

                // j starts at i + 2 because neighbouring pieces share a constraint and meet there
                // anyway.
                for (int j = i + 2; j < m_pieces.Count; ++j)
                {
                    LacePiece p1 = m_pieces[j];

                    foreach (var p0crv in p0.Curves)
                    {
                        foreach (var p1crv in p1.Curves)
                        {
                            // The shared thickness is the intersection tolerance and half of it
                            // the overlap tolerance; overlap events are not recorded.
                            var intr = Intersection.CurveCurve(p0crv, p1crv, m_thickness, m_thickness / 2);
                            if (intr != null)
                            {
                                foreach (var intEvent in intr)
                                {
                                    if (intEvent.IsPoint)
                                    {
                                        m_piecesIntersections.Add(new Tuple<LacePiece, LacePiece, Point3d>(p0, p1, intEvent.PointA));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #region utilities
        /// <summary>
        /// Merges both constraints' surfaces by id; a surface present in both is kept once, taking
        /// the end constraint's value.
        /// </summary>
        private Dictionary<Guid, GeometryBase> CollectConstraintSupports(LacesConstraint start, LacesConstraint end)
        {
            Dictionary<Guid, GeometryBase> srfs = new Dictionary<Guid, GeometryBase>();
            //creates constraints supports, skip duplicates
            foreach (var keyValue in start.Surfaces)
            {
                srfs[keyValue.Key] = keyValue.Value;
            }
            foreach (var keyValue in end.Surfaces)
            {
                srfs[keyValue.Key] = keyValue.Value;
            }
            return srfs;
        }
        #endregion
        /// <summary>
        /// An extremity is built only for a lace end whose first or last piece sits at Outside;
        /// with no pieces nothing is built, and true is returned in every case.
        /// </summary>
        public bool BuildExtremities(Lace lace)
        {
            LacesExtremity.EEndType endType = LacesExtremityType;
            if (m_pieces.Count > 0 && m_pieces[0].StartPosition == LacesConstraint.EPosition.Outside)
            {
                m_lacesExtr0 = new LacesExtremity(lace);
                m_lacesExtr0.Build(true, m_pieces, endType, m_laceFoldable, true);
            }
            if (m_pieces.Count > 0 && m_pieces[m_pieces.Count - 1].EndPosition == LacesConstraint.EPosition.Outside)
            {
                m_lacesExtr1 = new LacesExtremity(lace);
                m_lacesExtr1.Build(false, m_pieces, endType, m_laceFoldable, true);
            }
            return true;
        }
        #region ribbon helper
        /// <summary>
        /// Builds a flat strip for every piece from three vertices per sample: a centre point and
        /// two points at plus and minus m_dimRibbon along the frame's Z axis. All are shifted along
        /// Y by a fraction of half the thickness. Pieces share no vertices, so each forms its own
        /// strip in the one mesh.
        /// </summary>
        public Mesh CreateRibbon()
        {
            Mesh meshRib = new Mesh();
            foreach (var piece in m_pieces)
            {            
                var samples = piece.Samples;

                double[] offset = new double[samples.Count];

                var signOff = piece.StartPosition == LacesConstraint.EPosition.Outside ? 1 : -1;
                // When both ends sit at the same position, the offset runs from signOff toward the
                // opposite sign, weighted by the fraction of cumulative sample distance covered.
                if (piece.StartPosition == piece.EndPosition)
                {
                    double totalDist = 0;
                    for (int i = 0; i < samples.Count - 1; i++)
                    {
                        offset[i] = totalDist;

                        var dist = samples[i].Location.DistanceTo(samples[i + 1].Location);
                        totalDist += (dist);
                    }
                    offset[samples.Count - 1] = totalDist;
                    var newSign = signOff > 0 ? -1 : 1;
                    for (int i = 0; i < offset.Length; i++)
                    {
                        var off = offset[i] / totalDist;
                        offset[i] = LacePiece.Interpolate(signOff, newSign, off, false);
                    }
                }
                else
                {
                    // Pieces that change position keep a constant offset on the side of their
                    // start.
                    for (int i = 0; i < offset.Length; i++)
                    {
                        offset[i] = signOff;
                    }
                }

                int numRibVert = meshRib.Vertices.Count;
                for (int i = 0; i < samples.Count; i++)
                {
                    var currFrame = samples[i].Plane;

                    // Example: offset 1 and thickness 1 shift the strip 0.5 along Y; with
                    // m_dimRibbon 2 and SignNormal 1, the two side points sit at Z +2 and -2.
                    double dirThi = offset[i] * m_thickness / 2.0;
                    //which rail to fold on
                    Point3d pt0 = currFrame.PointAt(0, dirThi, 0);
                    Point3d pt1 = currFrame.PointAt(0, dirThi, piece.SignNormal * m_dimRibbon);
                    Point3d pt2 = currFrame.PointAt(0, dirThi, -piece.SignNormal * m_dimRibbon);

                    meshRib.Vertices.Add(pt0);
                    meshRib.Vertices.Add(pt1);
                    meshRib.Vertices.Add(pt2);
                }

                for (int i = 0; i < samples.Count - 1; i++)
                {
                    // numRibVert is the vertex count before this piece, so indices point into this
                    // piece's own block of three per sample.
                    var ind = 3 * i + numRibVert;
                    var ind1 = 3 * (i + 1) + numRibVert;
                    meshRib.Faces.AddFace(ind, ind1, ind1 + 1, ind + 1);
                    // The second half lies on the other side of the centre line, so listing its
                    // quad in reverse order makes it face the same way as the first half.
                    meshRib.Faces.AddFace(ind1, ind, ind + 2, ind1 + 2);
                }
            }
            return meshRib;
        }
        #endregion
        #region build meshes
        /// <summary>
        /// Moves the mesh's V coordinates up by dy and then raises dy by the mesh's largest
        /// original V plus the spacing, so successive meshes stack in texture space: a first mesh
        /// with largest V 1.0 makes the next one start at 1.01.
        /// </summary>
        private void RepositionMeshTexture(Mesh mesh, ref float dy, float space = 0.01f)
        {
            float maxY = 0;
            for (int i = 0; i < mesh.TextureCoordinates.Count; i++)
            {
                var textCord = mesh.TextureCoordinates[i];
                maxY = Math.Max(maxY, textCord.Y);
                mesh.TextureCoordinates.SetTextureCoordinate(i, textCord.X, textCord.Y + dy);
            }
            dy += maxY + space;
        }
        /// <summary>
        /// Builds one mesh per piece, plus, when asked, meshes for the lace sections inside
        /// constraints: the first piece's start constraint and every piece's end constraint. When
        /// joining is asked and the joined mesh is valid, a single mesh is returned; otherwise the
        /// separate meshes are.
        /// </summary>
        public Mesh[] CreateLacePieces(Lace lace, 
                                       bool piecesInConstraints,
                                       bool joinPieces,
                                       bool forceMinIndexPriority = false)
        {
            //get the section curve (if exists)
            PolylineCurve sectPoly = null;
            if(lace != null && lace.Section != null)
            {
                sectPoly = lace.GetSectionPolyline();
            }

            List<Mesh> meshes = new List<Mesh>();


            bool makeTextureUV = true;
            float dYText = 0;

            for (int k = 0; k < m_pieces.Count; k++)
            {
                var piece = m_pieces[k];
                var samples = piece.Samples;
                // Shrinks are updated from the section polyline, which is null when the lace has
                // no section, before offsets are computed.
                piece.UpdateShrinks(sectPoly);


                // Offsets come from the recorded crossings, so CreateRails must have filled
                // m_piecesIntersections first.
                piece.GetOffsets(m_piecesIntersections, forceMinIndexPriority);
                // Integer halving: with 5 pieces, indices 2, 3 and 4 get their intersection
                // offsets negated.
                if(forceMinIndexPriority && piece.Index >= m_pieces.Count / 2)
                {
                    for (int i = 0; i < piece.Samples.Count; i++)
                    {
                        piece.Samples[i].IntersectionOffset = -piece.Samples[i].IntersectionOffset;
                    }
                }

                LacePieceBuilder builder = new LacePieceBuilder(m_thickness, samples);

                // The extremity planes are set before Build, which makes the mesh with the piece's
                // normal sign.
                builder.SetExtremityPlanes(piece, lace, shrinkOffset: false, smooth: false);
                Mesh msh = builder.Build(lace, piece.SignNormal);
                if (msh != null)
                {
                    meshes.Add(msh);
                    if (makeTextureUV)
                    {
                        RepositionMeshTexture(msh, ref dYText);
                    }
                }

                /* center in constraint section */
                if (piecesInConstraints)
                {
                    // Only the first piece adds its start constraint, because every other start
                    // constraint is the previous piece's end, already added.
                    if(piece == m_pieces[0])
                    {
                        var piIC0 = BuildPieceInConstraint(lace, piece, false);
                        if (piIC0 != null)
                            meshes.Add(piIC0);
                    }

                    var piIC1 = BuildPieceInConstraint(lace, piece, true);
                    if (piIC1 != null)
                        meshes.Add(piIC1);
                }
            }

            // join all the lace piece
            if (joinPieces)
            {
                // Meshes are appended as they are, without welding shared vertices.
                var lMesh = new Mesh();
                foreach(var piece in meshes)
                    lMesh.Append(piece);

                if(lMesh.IsValid)
                    return new Mesh[] { lMesh };
            }

            return meshes.ToArray();
        }
        /// <summary>
        /// Builds the mesh of the lace part running inside the start or end constraint of a piece,
        /// using that piece's shrink and the fold angle of its nearest sample. It returns null when
        /// the constraint gives no curve or fewer than two samples come back.
        /// </summary>
        private Mesh BuildPieceInConstraint(Lace lace, LacePiece piece, bool end)
        {
            var constr = end ? piece.EndConstraint : piece.StartConstraint;
            var curve = constr.GetPieceCurve();
            if (curve == null)
                return null;

            var tnl = constr as LacesTunnel;
            
            var pieceSamples = new List<LacesSampleInfo>();
            var shrink = end ? piece.EndShrink : piece.StartShrink;
            LacesSampleInfo sistSample = end ? piece.Samples.Last() : piece.Samples[0];
            double sampleStep = SampleStep;
            // Curved tunnels are sampled four times as densely: a step of 5 becomes 1.25.
            if (tnl.IsCurved)
                sampleStep /= 4.0;

            pieceSamples = tnl.GetInsidePieceSamples(lace, sampleStep, shrink,sistSample.FoldAngle);
            if(pieceSamples.Count > 1)
            {
                LacePieceBuilder builder = new LacePieceBuilder(m_thickness, pieceSamples);
                // A folded entry sample gives the builder a base offset of 0.5.
                if (pieceSamples[0].FoldAngle != 0)
                    builder.BaseOffset = 0.5;

                return builder.Build(lace, 1, true);
            }

            return null;
        }
        #endregion
    }
}
