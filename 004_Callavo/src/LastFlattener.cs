/*
 * Flattens a 3D shoe-last mesh into 2D pattern pieces and derives construction curves on them.
 * CutLastMesh offsets the last by Thickness, cuts it at a height, separates the sole band with a
 * lofted border mesh, splits the upper along the heel and last centre lines, and unrolls each part
 * with an ARAP solver; the result is cached until Thickness, Height or ProjectedBottomCurve
 * changes. Generate, the public entry point, tweens the two flat side outlines into an averaged
 * outline, then builds bottom and side notches, heel and collar height lines, collar curves, a
 * mirror line and an eyestay curve. Results are published through the Curves and Meshes
 * dictionaries under the string keys declared here, and for a right shoe the curves, intersection
 * points and flat meshes are mirrored at the end. Several helpers reverse or transform their
 * inputs in place, so the order of steps inside Generate matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Geometry.Morphs;
using Rhino.Collections;
using Rhino.UI;


namespace Callavo
{
    // ArpapDeformer: good example of a deformer that can switch between rigid and smooth modes
    // see https://github.com/mcneel/rhino-developer-samples/blob/5.x/opennurbssamples/SampleCsArapDeformer.cs
    // SpaceMorph usage: see this question on maptransform the topic on building a skateboard deck
    // https://discourse.mcneel.com/t/morph-skateboard-deck-using-spacemorph/38675

    public class LastFlattener
    {

        // MARK: - Enums
        [Flags]
        private enum NotchSemantic
        {
            /// <summary>
            /// Flags are OR-ed into dictionary keys such as Side|Left|Front; GetNotchPoints uses
            /// Central for the two endpoints of the first bottom-curve piece and Side for the six
            /// points measured along both pieces.
            /// </summary>
            Central = 1 << 0,
            Side = 1 << 1,
            Left = 1 << 2,
            Right = 1 << 3,
            Front = 1 << 4,
            Middle = 1 << 5,
            Back = 1 << 6,
        }

        // MARK: - Constants
        const int CornerThreshold = 55;
        /// <summary>
        /// Used for curve intersections, tweening, pulling onto the mesh and closing curves, in
        /// model units.
        /// </summary>
        const double Tolerance = 0.01;
        /// <summary>
        /// Serves both as fit tolerance in RefitThroughCP and as a points-per-length factor in
        /// GetTweenPoints, where 0.2 gives one division per 5 units of curve length.
        /// </summary>
        const double LargeTolerance = 0.2;
        const double AlmostSamePointTolerance = 1.5;

        // Dictionary keys
        public const string LateralCrvsKey = "Lateral";
        /// <summary>
        /// Lateral, Medial and Bottom key both dictionaries (meshes in Meshes, curve lists in
        /// Curves); the Flat keys are used only in Meshes and the remaining keys only in Curves.
        /// </summary>
        public const string MedialCrvsKey = "Medial";
        public const string BottomCrvsKey = "Bottom";
        public const string TopCutCrvsKey = "TopCut";
        public const string OtherCrvsKey = "Curve";
        public const string ConstructionCrvsKey = "ConstructionCrv";
        public const string MirrorCrvKey = "MirrorCrv";
        public const string PreTweenCurvesKey = "OriginalCurvesToTween";
        public const string FlatLeftKey = "FlatLeft";
        public const string FlatRightKey = "FlatRight";
        public const string FlatBottomKey = "FlatBottom";

        // MARK: - Static
        static readonly Curve m_notchLine = new LineCurve(new Point3d(0, -2, 0), new Point3d(0, 2, 0));

        [Conditional("DEBUG")]
        private void DebugCurve(Curve crv, string text)
        {
            RhinoDoc.ActiveDoc.Objects.Add(crv);
            RhinoDoc.ActiveDoc.Objects.AddTextDot(text, crv.PointAtNormalizedLength(0.5));
        }

        // MARK: - private fields
        Dictionary<string, List<Curve>> m_curves;
        /// <summary>
        /// Filled in three places: CutLastMesh stores the 3D side and bottom parts, ReflowSide the
        /// deformed flat sides, and Generate the flat bottom.
        /// </summary>
        Dictionary<string, Mesh> m_meshes;
        Mesh m_last;
        /// <summary>
        /// Bottom outline rebuilt in the constructor; GetProjectedBottomCurve derives the projected
        /// curve from it when none is supplied.
        /// </summary>
        Curve m_bottomCrv;
        /// <summary>
        /// CreateCuttingPlanes reverses these lines in place so both run toward +Y, and the
        /// bottom-curve pieces are later oriented against m_lastCenterLine.
        /// </summary>
        LineCurve m_lastCenterLine;
        LineCurve m_heelCenterLine;
        /// <summary>
        /// m_bottomSplits and m_lastSplits together form the CutLastMesh cache; it is reused only
        /// when both are non-null, and the Thickness, Height and ProjectedBottomCurve setters clear
        /// them.
        /// </summary>
        List<Curve> m_bottomSplits;
        Mesh[][] m_lastSplits;
        /// <summary>
        /// Cache for GetNotchPoints; also cleared by the two notch distance setters, because the
        /// points are measured with those distances.
        /// </summary>
        Dictionary<NotchSemantic, Point3d> m_notchPoints;
        double m_thickness;
        double m_height;
        /// <summary>
        /// A null value makes GetProjectedBottomCurve compute and store a projection; a non-null
        /// value is returned as is.
        /// </summary>
        Curve m_projectedBottomCrv;
        double m_frontNotchDist;
        double m_heelNotchDist;
        /// <summary>
        /// Signed angle in radians written by CreateMirrorLine and exposed in degrees through
        /// MirrorRotation.
        /// </summary>
        double m_mirrorRotation;

        // MARK: - public properties

        public Dictionary<string, List<Curve>> Curves
        {
            // Generate swaps in a new dictionary once the cut succeeds, so a reference taken from
            // an earlier run keeps the old lists.
            get { return m_curves; }
        }

        public Dictionary<string, Mesh> Meshes
        {
            get { return m_meshes; }
        }

        /// <summary>
        /// Decides which part is stored under the Lateral or Medial key, the sign of the mirror
        /// rotation, and whether Generate mirrors all output at the end.
        /// </summary>
        public bool IsLeftShoe { get; set; }

        public double Thickness
        {
            get { return m_thickness; }
            set
            {
                // Caches are dropped only on an actual change, so assigning the same value keeps
                // the previous cut and flattening.
                if (m_thickness != value)
                {
                    m_bottomSplits = null;
                    m_lastSplits = null;
                    m_notchPoints = null;
                }

                m_thickness = value;
            }
        }

        /// <summary>
        /// CutLastTop places its horizontal cut plane Height above the top of the offset mesh, so a
        /// negative value moves the cut downward.
        /// </summary>
        public double Height
        {
            get { return m_height; }
            set
            {
                if (m_height != value)
                {
                    m_bottomSplits = null;
                    m_lastSplits = null;
                    m_notchPoints = null;
                }

                m_height = value;
            }
        }

        public Curve ProjectedBottomCurve
        {
            get { return m_projectedBottomCrv; }
            set
            {
                // Unlike the numeric setters, every assignment clears the caches, including
                // assigning the same curve; assigning null makes the next cut project a new curve
                // from the bottom outline.
                m_bottomSplits = null;
                m_lastSplits = null;
                m_notchPoints = null;
                m_projectedBottomCrv = value;
            }
        }

        public double FrontNotchDistance
        {
            get { return m_frontNotchDist; }
            set
            {
                // The cut meshes don't depend on the notch distances, so only the notch point
                // cache is dropped here.
                if (m_frontNotchDist != value)
                {
                    // this also invalide side notch curves
                    m_notchPoints = null;
                }

                m_frontNotchDist = value;
            }
        }

        public double HeelNotchDistance
        {
            get { return m_heelNotchDist; }
            set
            {
                if (m_heelNotchDist != value)
                {
                    // this also invalide side notch curves
                    m_notchPoints = null;
                }

                m_heelNotchDist = value;
            }
        }

        /// <summary>
        /// Counts of points in the tweened point arrays, read by GetTweenedCurve; with all three at
        /// their default of 0 the tweened curve passes through every side point and no middle
        /// point.
        /// </summary>
        public int DistanceBlendToTween;
        public int HeelAvgCurve;
        public int ToeAvgCurve;

        public double MirrorRotation
        {
            // Stays 0 until Generate reaches CreateMirrorLine; converted from radians on each
            // read.
            get { return RhinoMath.ToDegrees(m_mirrorRotation); }
        }

        /// <summary>
        /// Remains Unset unless Generate finds overlapping stretches between the two tweened sides;
        /// it is not reset at the start of a later run.
        /// </summary>
        private Point3d m_fstIsectPt = Point3d.Unset;
        public Point3d FirstIntersect
        {
            get { return m_fstIsectPt; }
        }

        private Point3d m_sndIsectPt = Point3d.Unset;
        public Point3d SecondIntersect
        {
            get { return m_sndIsectPt; }
        }
        /// <summary>
        /// Number of ARAP steps per Squish call; CutLastMesh sizes the flattening progress meter as
        /// Iterations * 3 for its three Squish calls.
        /// </summary>
        public int Iterations { get; set; } = 10;

        // MARK: - Miscellaneous Extra data
        public double HeelHeight = 80;
        /// <summary>
        /// The two collar heights are Y offsets of the collar height lines in
        /// CreateCollarHeightLines; HeelHeight above is the straight-line distance from the heel
        /// bottom point to the heel height point.
        /// </summary>
        public double LeftCollarHeight = 66;
        public double RightCollarHeight = 61;
        /// <summary>
        /// DistanceFromFront is the gap CreateCollarCurves keeps from the front curve,
        /// MoveMirrorLine a Y shift of the mirror line, FitMirrorLine the number of front points
        /// skipped in the mirror fit, and the eyestay values place the eyestay in
        /// CreateEyestayCurve.
        /// </summary>
        public double DistanceFromFront = 18;
        public double MoveMirrorLine = 0;
        public int FitMirrorLine = 1;
        public double EyestayToeDist = 80;
        public double EyestayRadius = 9;

        // MARK: - Public interface
        public LastFlattener(Mesh last, Curve bottomCrv, LineCurve lastCenterLine, LineCurve heelCenterLine)
        {
            // Only stores inputs; the bottom curve is rebuilt to 60 control points of degree 3 and
            // all geometry work waits until Generate.
            m_last = last;

            m_bottomCrv = bottomCrv.Rebuild(60, 3, true);
            m_lastCenterLine = lastCenterLine;
            m_heelCenterLine = heelCenterLine;

            m_curves = new Dictionary<string, List<Curve>>();
            m_meshes = new Dictionary<string, Mesh>();
        }

        /// <summary>
        /// Public entry function
        /// </summary>
        /// <returns></returns>
        public bool Generate()
        {
            // Runs the whole pipeline and returns false, after writing a message in most cases, at
            // the first step that fails; on success Curves and Meshes hold the results.
            var cuts = CutLastMesh(out List<Curve> bottomCrvSplits);
            // CutLastMesh returns null on any failure; a usable result has three rows, each
            // holding a 3D part and its flattened part.
            if (cuts == null || cuts.Length != 3 || cuts[1].Length != 2 || cuts[2].Length != 2)
            {
                RhinoApp.WriteLine(I18n.Tr("Failed to cut last mesh, please try to change the thickness"));
                return false;
            }

            // Must come before GetTweenPoints, which adds the pre-tween curves into this new
            // dictionary.
            m_curves = new Dictionary<string, List<Curve>>();

            // Row 0 is the first side, row 1 the second side, row 2 the bottom; index 0 is the 3D
            // part and index 1 the flattened one, so the local names here don't match those roles
            // one to one.
            var heel = cuts[0][1];
            var lateral = cuts[1][0];
            var medial = cuts[1][1];
            var bottom = cuts[2][0];
            var flatBottom = cuts[2][1];

            // Notch points lie on the 3D bottom-curve pieces returned by the cut.
            var notchPts = GetNotchPoints(bottomCrvSplits);
            var bottomNotches = CreateBottomNotches(notchPts, bottom, flatBottom, out Curve bottomNotchCrv);

            // Stored before the optional mirror so the mirror step can swap in a copy.
            m_meshes[FlatBottomKey] = flatBottom;

            // Returns three equal-length point arrays: first side outline, averaged middle outline
            // and second side outline, all ordered along +X.
            var tweenRaw = GetTweenPoints(heel, medial, out var heelTween, out var topTween, out var frontTween);
            if (tweenRaw == null)
                return false;
            // Both sides are blended against the same middle array, so their toe and heel sections
            // coincide.
            var tweenLateral = GetTweenedCurve(tweenRaw[0], tweenRaw[1]);
            var tweenMedial = GetTweenedCurve(tweenRaw[2], tweenRaw[1]);
            if (tweenLateral == null || tweenMedial == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot tween lateral or medial curve, check tweening parameters"));
                return false;
            }

            // When the tweened sides share overlapping stretches, the end of the first overlap and
            // the start of the last one become FirstIntersect and SecondIntersect.
            var pointIntersect = Intersection.CurveCurve(tweenLateral, tweenMedial, Tolerance, Tolerance);
            if (pointIntersect.Count > 2)
            {
                var evt = pointIntersect[0];
                if (evt.IsOverlap)
                    m_fstIsectPt = evt.PointA2;
                evt = pointIntersect[pointIntersect.Count - 1];
                if (evt.IsOverlap)
                    m_sndIsectPt = evt.PointA;
            }

            // Central notches are dropped; each side notch point is located on the 3D second side
            // and evaluated at the same mesh point of its flattened copy, which shares its faces.
            var filtNotchPts = new Dictionary<NotchSemantic, Point3d>();
            foreach (var valuePair in notchPts)
            {
                if (!valuePair.Key.HasFlag(NotchSemantic.Central))
                {
                    // Points more than 5 units from the mesh get no mesh point and so no side
                    // notch.
                    var mIdx = lateral.ClosestMeshPoint(valuePair.Value, 5);
                    if (mIdx != null)
                    {
                        filtNotchPts.Add(valuePair.Key, medial.PointAt(mIdx));
                    }
                }
            }

            // The same flat points feed both sides; each curve uses its own closest point to them.
            var lateralNotches = CreateSideNotches(filtNotchPts, tweenLateral);
            var medialNotches = CreateSideNotches(filtNotchPts, tweenMedial);

            Curve rightBackNotch = null;
            // HasFlag with a combined value needs both Side and Back set, which both the left and
            // right back keys satisfy; the first such entry is used.
            foreach (var kvp in medialNotches)
            {
                if (kvp.Key.HasFlag(NotchSemantic.Side | NotchSemantic.Back))
                {
                    rightBackNotch = kvp.Value;
                    break;
                }
            }

            if (rightBackNotch == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot generate right back notch"));
                return false;
            }

            // The toe point is the single crossing of the front tween with the first tweened side;
            // zero or several crossings abort.
            pointIntersect = Intersection.CurveCurve(frontTween, tweenLateral, Tolerance, Tolerance);
            if (pointIntersect == null || pointIntersect.Count != 1)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot find intersection for front and bottom curves"));
                return false;
            }

            var toePt = pointIntersect[0].PointA;

            // Also yields the heel bottom point used to anchor the collar height lines.
            var heelHeightCrv = CreateHeelHeightLine(heelTween, tweenLateral, out var heelBotPt, out var heelHeightPt);
            if (heelHeightCrv == null)
                return false;
            var collarCrvsHeight = CreateCollarHeightLines(rightBackNotch, heelBotPt);
            var collarCrvs = CreateCollarCurves(frontTween, toePt, heelHeightPt, collarCrvsHeight);

            if (heelHeightCrv == null || collarCrvs == null || collarCrvsHeight == null)
                return false;

            // Running from the toe to the end of the first collar curve, this guide only fixes the
            // direction the mirror line and the front curve are given.
            var mirrorGuideLine = new LineCurve(toePt, collarCrvs[0].PointAtEnd);
            // CreateMirrorLine may reverse frontTween in place, which also affects the duplicates
            // made below and the curve stored under OtherCrvsKey.
            var mirrorCrv = CreateMirrorLine(frontTween, mirrorGuideLine);
            if (mirrorCrv == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Failed to create medial mirror line"));
                return false;
            }

            // Duplicates keep the mirror transform below from moving the curves stored under
            // OtherCrvsKey and the side lists.
            var constructionCrvs = new List<Curve>
            {
                topTween.DuplicateCurve(),
                heelTween.DuplicateCurve(),
                frontTween.DuplicateCurve()
            };

            // May return null; it is then left out of the construction list.
            Curve eyestayCrv = CreateEyestayCurve(toePt, mirrorCrv, collarCrvs[0].PointAtEnd);

            // Left shoes mirror the second side with its notches, right shoes the first side with
            // its notches.
            if (IsLeftShoe)
            {
                constructionCrvs.Add(tweenMedial.DuplicateCurve());
                foreach (var sidePair in medialNotches)
                {
                    constructionCrvs.Add(sidePair.Value.DuplicateCurve());
                }
            }
            else
            {
                constructionCrvs.Add(tweenLateral.DuplicateCurve());
                foreach (var sidePair in lateralNotches)
                {
                    constructionCrvs.Add(sidePair.Value.DuplicateCurve());
                }
            }

            // The plane contains the mirror line and the world Z axis, so reflecting across it
            // mirrors the construction curves across the mirror line in the XY plane.
            var mirrorPlane = new Plane(mirrorCrv.PointAtStart, mirrorCrv.TangentAtStart, Vector3d.ZAxis);
            var mirrorTransform = Transform.Mirror(mirrorPlane);
            foreach (var crv in constructionCrvs)
            {
                crv.Transform(mirrorTransform);
            }

            var crvsToAdd = new List<Curve>();
            crvsToAdd.AddRange(collarCrvs);
            if (eyestayCrv != null)
                crvsToAdd.Add(eyestayCrv);

            // For a right shoe the first and second side curves swap keys, matching the mesh key
            // swap in CutLastMesh.
            if (IsLeftShoe)
            {
                m_curves[LateralCrvsKey] = new List<Curve>(lateralNotches.Values);
                m_curves[LateralCrvsKey].Add(tweenLateral);
                m_curves[MedialCrvsKey] = new List<Curve>(medialNotches.Values);
                m_curves[MedialCrvsKey].Add(tweenMedial);
            }
            else
            {
                m_curves[MedialCrvsKey] = new List<Curve>(lateralNotches.Values);
                m_curves[MedialCrvsKey].Add(tweenLateral);
                m_curves[LateralCrvsKey] = new List<Curve>(medialNotches.Values);
                m_curves[LateralCrvsKey].Add(tweenMedial);
            }


            // The list returned by CreateBottomNotches is stored directly and the edge curve is
            // appended to it.
            m_curves[BottomCrvsKey] = bottomNotches;
            m_curves[BottomCrvsKey].Add(bottomNotchCrv);

            m_curves[MirrorCrvKey] = new List<Curve> { mirrorCrv };
            m_curves[MirrorCrvKey].AddRange(constructionCrvs);

            m_curves[ConstructionCrvsKey] = crvsToAdd;
            m_curves[OtherCrvsKey] = new List<Curve>
            {
                heelTween, topTween, frontTween
            };

            // Right shoes are mirrored across the vertical plane x = X of the second tweened
            // side's midpoint; with that X at 100, a point at x = 130 moves to x = 70.
            if (!IsLeftShoe)
            {
                var mirrorPt = tweenMedial.PointAtNormalizedLength(0.5).X;
                var mirror2DplaneTf = Transform.Mirror(new Plane(new Point3d(mirrorPt, 0, 0), Vector3d.XAxis));

                foreach (var crvList in m_curves.Values)
                {
                    foreach (var crv in crvList)
                    {
                        crv.Transform(mirror2DplaneTf);
                    }
                }

                m_fstIsectPt.Transform(mirror2DplaneTf);
                m_sndIsectPt.Transform(mirror2DplaneTf);

                m_meshes[FlatLeftKey].Transform(mirror2DplaneTf);
                m_meshes[FlatRightKey].Transform(mirror2DplaneTf);
                // The flat bottom is also held in the CutLastMesh cache, so it is copied before
                // mirroring; the flat side meshes come fresh from ReflowSide on each run and are
                // mirrored in place.
                m_meshes[FlatBottomKey] = m_meshes[FlatBottomKey].DuplicateMesh();
                m_meshes[FlatBottomKey].Transform(mirror2DplaneTf);
            }

            return true;
        }

        // MARK: - Private Helper Methods

        private Mesh CutLastTop()
        {
            // Builds an offset copy of the last by moving each vertex along its normal by
            // Thickness, keeping the faces, then cuts it with a horizontal plane and keeps the
            // piece with most faces; null when the split fails.
            var mesh = new Mesh();

            for (int i = 0; i < m_last.Vertices.Count; i++)
            {
                var vertex = m_last.Vertices[i];
                var normal = m_last.Normals[i];
                // Assumes one normal per vertex in the last mesh; a negative Thickness moves
                // vertices against the normals.
                var finalPos = vertex + normal * (float)Thickness;
                mesh.Vertices.Add(finalPos);
            }

            mesh.Faces.AddFaces(m_last.Faces);
            mesh.Normals.ComputeNormals();
            var bbox = mesh.GetBoundingBox(true);
            // Example: offset mesh top at z = 120 and Height = -30 puts the cut plane at z = 90.
            var center = new Point3d(0, 0, bbox.Max.Z + Height);
            var plane = new Plane(center, Vector3d.ZAxis);

            if (mesh.DisjointMeshCount > 1)
            {
                // An angle tolerance just above pi radians welds coincident vertices whatever the
                // crease angle, joining parts that only touch.
                mesh.Weld(3.15);
            }

            var splits = mesh.Split(plane);

            if (splits == null)
                return null;

            // The top part is the bigger one
            return MathUtils.GetArgMax(splits, x => x.Faces.Count);
        }

        /// <summary>
        /// Returns the cached or user-supplied curve when present; otherwise triangulates the
        /// bottom outline, projects that mesh onto the last along Z and pulls its boundary onto the
        /// last, caching the closed result.
        /// </summary>
        private Curve GetProjectedBottomCurve()
        {
            if (m_projectedBottomCrv != null)
                return m_projectedBottomCrv;

            var bbox = m_bottomCrv.GetBoundingBox(false);
            var bCopy = m_bottomCrv.Rebuild(100, 3, false);
            // Offsets by 10 toward the side holding the outline's bounding-box centre; only the
            // first curve after joining is used.
            var offsets = bCopy.Offset(bbox.Center, Vector3d.ZAxis, 10, 0.1, CurveOffsetCornerStyle.None);
            offsets = Curve.JoinCurves(offsets);
            if (offsets.Length > 1)
            {
                Log.Error("More than one curve generated when offseting");
            }

            // The triangulated outline is moved so its bounding-box centre matches the outline's
            // before projection.
            var bottom = AM_API.TriangulateMesh(m_bottomCrv, new List<Curve>(), new List<Curve>(), 2, out var badBottomIdx, true);
            var bboxBottom = bottom.GetBoundingBox(false);
            bottom.Translate(bbox.Center - bboxBottom.Center);

            var projection = MeshUtils.Project(bottom.DuplicateMesh(), new List<Mesh>() { m_last }, Vector3d.ZAxis,
                                               offsets[0]);

            var projectedCrvs = projection.GetNakedEdges();
            if (projectedCrvs.Length != 1)
            {
                Log.Error("More than one naked edge found in strobel projection");
            }

            // Pulling the boundary polyline onto the last puts the curve on the mesh surface; it
            // is closed if the pull leaves a gap.
            var newBottom = m_last.PullCurve(new PolylineCurve(projectedCrvs[0]), Tolerance);
            if (!newBottom.IsClosed)
                newBottom.MakeClosed(Tolerance);
            m_projectedBottomCrv = newBottom;
            return newBottom;
        }

        /// <summary>
        /// Joins the last and heel centre lines at their crossing into a bent cutting line, builds
        /// two vertical quads from it for splitting meshes, and splits the projected bottom curve
        /// where it crosses the matching extrusions; returns null and no pieces if the lines don't
        /// cross.
        /// </summary>
        private Mesh[] CreateCuttingPlanes(out List<Curve> crvs)
        {
            // Only the direction of this line matters: both centre lines are made to run toward
            // +Y.
            var md = new LineCurve(Point3d.Origin, new Point3d(0, 297, 0));
            if (!Curve.DoDirectionsMatch(m_lastCenterLine, md))
            {
                m_lastCenterLine.Reverse();
            }

            if (!Curve.DoDirectionsMatch(m_heelCenterLine, md))
            {
                m_heelCenterLine.Reverse();
            }

            // Extending both ends by 30 lets the lines meet even when their crossing lies just
            // beyond their drawn ends.
            var lnCrv = m_lastCenterLine.Extend(CurveEnd.Both, 30, CurveExtensionStyle.Line);
            var heCrv = m_heelCenterLine.Extend(CurveEnd.Both, 30, CurveExtensionStyle.Line);

            var intersect = Intersection.CurveCurve(lnCrv, heCrv, Tolerance, Tolerance);
            if (intersect.Count < 1)
            {
                crvs = null;
                return null;
            }

            if (intersect.Count > 1)
            {
                Log.Error("More than one intersection with heel and last centers");
            }

            // Keeps the last line from the crossing to its +Y end and the heel line from its start
            // to the crossing, so the two pieces meet at the crossing.
            var lastTop = lnCrv.Trim(intersect[0].ParameterA, lnCrv.Domain.T1);
            var heelTop = heCrv.Trim(heCrv.Domain.T0, intersect[0].ParameterB);

            var lastPlane = new Mesh();
            var heelPlane = new Mesh();

            // Each profile is lowered by 300 and swept up by 600, giving walls spanning 300 below
            // to 300 above the profile's height.
            var translation = new Vector3d(0, 0, 300);
            lastTop.Transform(Transform.Translation(-translation));
            heelTop.Transform(Transform.Translation(-translation));

            var lastSrf = Surface.CreateExtrusion(lastTop, translation * 2);
            var heelSrf = Surface.CreateExtrusion(heelTop, translation * 2);

            lastPlane.Vertices.Add(lastTop.PointAtStart);
            lastPlane.Vertices.Add(lastTop.PointAtEnd);
            lastPlane.Vertices.Add(lastTop.PointAtEnd + translation * 2);
            lastPlane.Vertices.Add(lastTop.PointAtStart + translation * 2);
            lastPlane.Faces.AddFace(0, 1, 2, 3);

            heelPlane.Vertices.Add(heelTop.PointAtStart);
            heelPlane.Vertices.Add(heelTop.PointAtEnd);
            heelPlane.Vertices.Add(heelTop.PointAtEnd + translation * 2);
            heelPlane.Vertices.Add(heelTop.PointAtStart + translation * 2);
            heelPlane.Faces.AddFace(0, 1, 2, 3);

            // The projected bottom curve is cut at every parameter where it meets either wall; a
            // closed curve crossed twice gives two pieces.
            var projected = GetProjectedBottomCurve();
            var extra = new HashSet<IntersectionEvent>(Intersection.CurveSurface(projected, lastSrf, Tolerance, Tolerance));
            extra.UnionWith(new HashSet<IntersectionEvent>(Intersection.CurveSurface(projected, heelSrf, Tolerance, Tolerance)));

            var bottomSplitParams = new List<double>();

            foreach (var evt in extra)
            {
                bottomSplitParams.Add(evt.ParameterA);
            }

            var bottomSplits = projected.Split(bottomSplitParams);

            crvs = new List<Curve>(bottomSplits.Length);
            // Every piece is turned to run toward +Y, so its start is at the heel end;
            // GetNotchPoints measures heel distances from there.
            foreach (var splitCrv in bottomSplits)
            {
                if (!Curve.DoDirectionsMatch(splitCrv, m_lastCenterLine))
                {
                    splitCrv.Reverse();
                }

                crvs.Add(splitCrv);
            }

            return new[] { lastPlane, heelPlane };
        }

        /// <summary>
        /// Offsets a planar closed curve by a signed amount, falling back to a side-point offset
        /// when the plane offset doesn't yield exactly one curve; multiple pieces are joined when
        /// possible and the first curve is closed and returned, or null if no offset exists.
        /// </summary>
        private Curve RobustOffset(Curve botCrv, double amount)
        {
            // Attempt to offset form the middle
            var crvs = botCrv.Offset(Plane.WorldXY, amount, 0.02, CurveOffsetCornerStyle.Smooth);

            // The fallback picks the side by a far +X point for positive amounts and the origin
            // for negative ones, offsetting by the absolute amount.
            if (crvs == null || crvs.Length != 1)
            {
                // We couldn't offset using the middle point. Attempt to offset in region where
                // there are no parts of the bottom curve. We use the pullback curve here because 
                // it shouldn't have parts near the axes
                var axis = (amount >= 0) ? new Point3d(1000, 0, 0) : new Point3d(0, 0, 0);
                crvs = botCrv?.Offset(axis, Vector3d.ZAxis, Math.Abs(amount), 0.05, CurveOffsetCornerStyle.Smooth);
                
                if (crvs == null || crvs.Length < 1)
                {
                    RhinoApp.WriteLine(I18n.Tr("Failed to offset bottom curve"));
                    return null;
                }
            }

            // attempt to join the curves. If we created four segments or so, this may fail
            if (crvs != null && crvs.Length >= 2)
            {
                // Joined curves replace the pieces only when joining yields a single curve.
                var maybeJoined = Curve.JoinCurves(crvs, 0.1, true);
                if (maybeJoined != null && maybeJoined.Length == 1)
                {
                    crvs = maybeJoined;
                }
            }

            var offsettedCrv = crvs[0];
            offsettedCrv.MakeClosed(0.1);
            return offsettedCrv;
        }

        /// <summary>
        /// Builds a splitting mesh around the projected bottom curve: a 5-unit offset on one side
        /// raised by 5 and one on the other side lowered by 5 are lofted through the curve, giving
        /// a band that crosses the last surface along the curve.
        /// </summary>
        private Mesh CreateSoleBorder()
        {
            var projectedCurve = GetProjectedBottomCurve();
            if (projectedCurve == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot project the bottom curve on the last, please check them"));
                return null;
            }
            // Control point count is a tenth of the length, so a 600-unit curve is rebuilt with 60
            // points; a failed rebuild falls back to the projected curve.
            var rebuilded = projectedCurve.Rebuild(Convert.ToInt32(projectedCurve.GetLength() * 0.1), 3, true);
            if (rebuilded == null)
                rebuilded = projectedCurve;

            // Matching a reversed circle in the XY plane gives the curve a fixed winding, so the
            // signs of the offsets below always land on the same sides.
            var st = new Circle(Plane.WorldXY, 300);
            st.Reverse();
            if (!Curve.DoDirectionsMatch(rebuilded, st.ToNurbsCurve()))
            {
                rebuilded.Reverse();
            }

            var bottom = RobustOffset(rebuilded, 5);
            var upper = RobustOffset(rebuilded, -5);
            if (bottom == null || upper == null)
                return null;

            bottom.Translate(0, 0, 5);
            upper.Translate(0, 0, -5);

            // All three curves are rebuilt to 35 control points so the loft gets compatible
            // sections.
            rebuilded = rebuilded.Rebuild(35, 3, false);
            bottom = bottom.Rebuild(35, 3, false);
            upper = upper.Rebuild(35, 3, false);
            
            var borderBreps = Brep.CreateFromLoftRebuild(new List<Curve>() {bottom, rebuilded, upper},
                Point3d.Unset, Point3d.Unset, LoftType.Tight, false, 100);

            if (borderBreps == null || borderBreps.Length == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Failed to create bottom splitting geometry, check the bottom curve"));
                return null;
            }

            var borderSplitSrf = borderBreps[0];

            // We need to mesh the surface to be able to split the last mesh
            var mp = new MeshingParameters();
            // Edge lengths between 4.5 and 5.5 control the density of the splitting mesh.
            mp.MinimumEdgeLength = 4.5;
            mp.MaximumEdgeLength = 5.5;

            return Mesh.CreateFromBrep(borderSplitSrf, mp)?[0];
        }

        /// <summary>
        /// Cuts the last into a bottom and two side parts, flattens each, and returns rows of {3D
        /// part, flat part}; results and bottom-curve pieces are cached until the geometry settings
        /// change, and any failure returns null.
        /// </summary>
        private Mesh[][] CutLastMesh(out List<Curve> bottomCrvSplits)
        {
            // A cache hit skips all mesh work, including the Meshes updates made further down.
            if (m_bottomSplits != null && m_lastSplits != null)
            {
                bottomCrvSplits = m_bottomSplits;
                return m_lastSplits;
            }

            // The progress meter runs 0 to 10 and each stage advances it by one, including inside
            // Remesh.
            StatusBar.ShowProgressMeter(0, 10, "Preparing last mesh...", true, true);

            var top = CutLastTop();
            if (top == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Please increase negative cut height"));
                bottomCrvSplits = new List<Curve>();
                return null;
            }

            var border = CreateSoleBorder();
            
            if (border == null)
            {
                bottomCrvSplits = new List<Curve>();
                return null;
            }

            StatusBar.UpdateProgressMeter(1, false);
            RhinoApp.Wait();

            // Now that we have cut the mesh, we need to identify the two parts
            top = Remesh(top, 3000, out _);
            top.RebuildNormals();
            // The border mesh must split the remeshed top into exactly two parts, above and below
            // the sole line.
            var splitMeshes = top.Split(border);
            // The border outputs two meshes
            if (splitMeshes == null || splitMeshes.Length != 2)
            {
                RhinoApp.WriteLine(I18n.Tr("Failed to cut bottom part"));
                bottomCrvSplits = new List<Curve>();
                return null;
            }

            StatusBar.UpdateProgressMeter(1, false);
            RhinoApp.Wait();
            // The part with the higher area centroid becomes the upper, the other the bottom.
            var mass1 = AreaMassProperties.Compute(splitMeshes[0]);
            var mass2 = AreaMassProperties.Compute(splitMeshes[1]);

            StatusBar.UpdateProgressMeter(1, false);
            RhinoApp.Wait();

            // The one with higher mass in the z axis is the top, and the other one is bottom
            Mesh upper;
            Mesh bottom;

            if (mass1.Centroid.Z > mass2.Centroid.Z)
            {
                upper = splitMeshes[0];
                bottom = splitMeshes[1];
            }
            else
            {
                upper = splitMeshes[1];
                bottom = splitMeshes[0];
            }

            // Decimate, triangulate and fix normals of the bottom mesh (it's fine to bake them)
            bottom = Remesh(bottom, 2000, out _);
            bottom.UnifyNormals();

            // Also produces the bottom-curve pieces used later for notch points.
            var splittingPlanes = CreateCuttingPlanes(out bottomCrvSplits);

            StatusBar.UpdateProgressMeter(1, false);
            RhinoApp.Wait();

            // The two cutting walls must divide the upper into exactly two sides; the one with
            // smaller centroid X is treated as the first side.
            var sides = upper.Split(splittingPlanes);

            if (sides == null || sides.Length != 2)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot split the upper in two sections, check last and heel center"));
                return null;
            }

            StatusBar.UpdateProgressMeter(1, false);
            RhinoApp.Wait();

            var massSide1 = AreaMassProperties.Compute(sides[0]);
            var massSide2 = AreaMassProperties.Compute(sides[1]);

            StatusBar.UpdateProgressMeter(1, false);
            RhinoApp.Wait();

            // the one with lower x moment is the lateral side, and the other one being the medial side
            Mesh lateralSide;
            Mesh medialSide;

            if (massSide1.Centroid.X < massSide2.Centroid.X)
            {
                lateralSide = sides[0];
                medialSide = sides[1];
            }
            else
            {
                lateralSide = sides[1];
                medialSide = sides[0];
            }

            lateralSide = Remesh(lateralSide, 2000, out _);
            lateralSide.UnifyNormals();
            medialSide = Remesh(medialSide, 2000, out _);
            medialSide.UnifyNormals();

            // For a right shoe the parts are stored under swapped keys so Lateral and Medial keep
            // their meaning per shoe.
            if (IsLeftShoe)
            {
                m_meshes[LateralCrvsKey] = lateralSide;
                m_meshes[MedialCrvsKey] = medialSide;
            }
            else
            {
                m_meshes[LateralCrvsKey] = medialSide;
                m_meshes[MedialCrvsKey] = lateralSide;
            }

            m_meshes[BottomCrvsKey] = bottom;

            StatusBar.UpdateProgressMeter(1, false);
            RhinoApp.Wait();

            StatusBar.HideProgressMeter();
            // The meter is reset for the three Squish calls, each advancing it Iterations times.
            StatusBar.ShowProgressMeter(0, Iterations * 3, "Flattening...", true, true);
            var xAxisAlign = Math.PI / 2;
            // The right-hand rotation applies first, so the copies turn 90 degrees about Y and
            // then 90 degrees about Z; the bottom is flattened without this rotation.
            var move = Transform.Rotation(xAxisAlign, Vector3d.ZAxis, Point3d.Origin) *
                       Transform.Rotation(xAxisAlign, Vector3d.YAxis, Point3d.Origin);
            Mesh lateralTfm = lateralSide.DuplicateMesh();
            Mesh medialTfm = medialSide.DuplicateMesh();

            lateralTfm.Transform(move);
            medialTfm.Transform(move);

            // The first side and the bottom are flattened facing up, the second side facing down.
            var flatLeft = Squish(lateralTfm, true);
            var flatRight = Squish(medialTfm, false);
            var flatBottom = Squish(bottom, true);


            UnwrapUtils.CopyTexCoord(lateralSide, lateralTfm);
            UnwrapUtils.CopyTexCoord(medialSide, medialTfm);

            StatusBar.HideProgressMeter();

            // Each flat side is turned so its principal direction lies along world X.
            var orientedLateral = OrientMesh(flatLeft);
            var orientedMedial = OrientMesh(flatRight);

            if (orientedLateral == null || orientedMedial == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot find correct orientation for flat meshes"));
                orientedLateral = flatLeft.DuplicateMesh();
                orientedMedial = flatRight.DuplicateMesh();
            }

            // The bottom is turned by the angle between world X and the principal direction of its
            // first boundary, about the origin.
            var op = AutoMesh.AM_Util.GetPrincipalDirection(new PolylineCurve(flatBottom.GetNakedEdges()[0]));
            var orientedBottom = flatBottom.DuplicateMesh();
            orientedBottom.Rotate(-Vector3d.VectorAngle(Vector3d.XAxis, op, Plane.WorldXY), Vector3d.ZAxis, Point3d.Origin);


            // Flat pieces are moved 350 along X, and the bottom also 200 along -Y, so they sit
            // apart from the 3D model.
            orientedLateral.Translate(350, 0, 0);
            orientedMedial.Translate(350, 0, 0);
            orientedBottom.Translate(350, -200, 0);

            var flatMeshCol = new[]
            {
                new[] { lateralSide, orientedLateral },
                new[] { medialSide, orientedMedial },
                new[] { bottom, orientedBottom }
            };

            // Storing both fields enables the cache check at the top.
            m_lastSplits = flatMeshCol;
            m_bottomSplits = bottomCrvSplits;
            return flatMeshCol;
        }

        /// <summary>
        /// Merges duplicate vertices and welds the input in place, quad-remeshes it toward
        /// targetCount quads, then returns a triangulated copy; when remeshing fails the welded
        /// input itself is triangulated in the copy and returned through quadMesh.
        /// </summary>
        private Mesh Remesh(Mesh mesh, int targetCount, out Mesh quadMesh)
        {
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Vertices.CullUnused();
            // A weld angle of 2*pi merges every coincident vertex regardless of crease angle.
            mesh.Weld(2 * Math.PI);

            var param = new QuadRemeshParameters
            {
                TargetQuadCount = targetCount,
                AdaptiveSize = 70,
                AdaptiveQuadCount = false,
                DetectHardEdges = false
            };

            quadMesh = mesh.QuadRemesh(param);

            StatusBar.UpdateProgressMeter(1, false);
            RhinoApp.Wait();

            if (quadMesh == null)
                quadMesh = mesh;

            var ret = quadMesh.DuplicateMesh();
            ret.Faces.ConvertQuadsToTriangles();
            ret.RebuildNormals();

            return ret;
        }

        /// <summary>
        /// Flattens a single connected mesh into the XY plane with the ARAP solver, writes scaled
        /// flat coordinates as texture coordinates on both meshes, flips the result to face up or
        /// down as requested and aligns it to two reference vertices of the input.
        /// </summary>
        private Mesh Squish(Mesh input, bool shouldLookUp)
        {
            var subMeshesFlat = MeshUtils.ExplodeMesh(input);

            // Meshes that explode into several parts are returned unchanged, unflattened.
            if (subMeshesFlat.Length != 1)
            {
                return input;
            }

            var subMesh = subMeshesFlat[0];
            subMesh.Compact();

            var inputBbox = input.GetBoundingBox(false);
            var inputBboxCenter = inputBbox.Center;
            int idx = 0;
            // The scan moves idx forward and otherIdx backward past vertices left of the
            // bounding-box centre in X and stops once both sit on vertices at or right of it;
            // these two indices anchor the final alignment.
            int otherIdx = input.Vertices.Count - 1;

            for (int i = 0; i < input.Vertices.Count; i++)
            {
                int count = 0;

                var point = input.Vertices[idx];
                if (point.X < inputBboxCenter.X)
                {
                    idx += 1;
                }
                else
                {
                    count += 1;
                }

                point = input.Vertices[otherIdx];
                if (point.X < inputBboxCenter.X)
                {
                    otherIdx -= 1;
                }
                else
                {
                    count += 1;
                }

                if (count == 2)
                {
                    break;
                }
            }

            // The solver writes two floats per vertex, u then v, into this array; no vertices are
            // pinned.
            var mapping = new float[input.Vertices.Count * 2]; // Passed as uv output
            using (UnwrapUtils.Arap apf = UnwrapUtils.Arap.Create(input.Vertices.ToFloatArray(), input.Vertices.Count,
                input.Faces.ToIntArray(true), input.Faces.Count,
                Array.Empty<float>(), Array.Empty<uint>(), mapping, // pinned indices and values
                false, 1.0
            ))
            {
                if (apf == null)
                {
                    return subMesh;
                }

                // Each of the Iterations steps refines the mapping and advances the progress meter
                // by one.
                for (int i = 0; i < Iterations; ++i)
                {
                    apf.Step();
                    StatusBar.UpdateProgressMeter(1, false);
                    RhinoApp.Wait();
                }
            }

            Mesh mesh = new Mesh();
            input.TextureCoordinates.Clear();

            for (int i = 0; i < input.Vertices.Count; ++i)
            {
                mesh.Vertices.Add(mapping[i * 2], mapping[i * 2 + 1], 0);
                // Coordinates are scaled by 1/300 for texture space, so a flat point at (150, 60)
                // gets texture coordinates (0.5, 0.2).
                mesh.TextureCoordinates.Add(mapping[i * 2] * 0.0033333334f, mapping[i * 2 + 1] * 0.0033333334f);
                input.TextureCoordinates.Add(mapping[i * 2] * 0.0033333334f, mapping[i * 2 + 1] * 0.0033333334f);
            }

            mesh.Faces.AddFaces(input.Faces);
            mesh.Compact();
            mesh.RebuildNormals();

            // When the first vertex normal's facing disagrees with shouldLookUp, the mesh is
            // turned 180 degrees about X through its bounding-box centre to face the other way.
            if ((mesh.Normals[0].Z > 0) ^ shouldLookUp)
            {
                // Avoid potential defects from the above algo
                inputBbox = mesh.GetBoundingBox(false);
                mesh.Rotate(Math.PI, Vector3d.XAxis, inputBbox.Center);
            }

            // Align the mesh with the input mesh
            var align1 = input.Vertices[idx];
            // The input's positions with Z dropped and the flat positions of the same two vertex
            // indices define the alignment; vertex order is unchanged by the flattening, so the
            // indices still match.
            var align2 = input.Vertices[otherIdx];
            align1.Z = 0;
            align2.Z = 0;

            var alignto1 = mesh.Vertices[idx];
            var alignto2 = mesh.Vertices[otherIdx];

            var transform = MathUtils.Align(align1, align2, alignto1, alignto2, Plane.WorldXY);
            mesh.Transform(transform);

            return mesh;
        }

        private List<Point3d> ExtractMeshCorners(Mesh mesh, double angle)
        {
            var naked = mesh.GetNakedEdges();
            var ret = new List<Point3d>();

            foreach (var line in naked)
            {
                for (int index = 0; index < line.Count - 2 + Convert.ToInt32(line.IsClosed); index++)
                {
                    int other = (index + 1) % (line.Count - 1);
                    int other2 = (index + 2) % (line.Count - 1);
                    var v1 = (Vector3d)line[other] - (Vector3d)line[index];
                    var v2 = (Vector3d)line[other2] - (Vector3d)line[other];
                    if (Vector3d.VectorAngle(v1, v2) > Math.PI - angle)
                    {
                        ret.Add(line[other]);
                    }
                }
            }

            return ret;
        }

        private Point3d RemapPointByIndex(Point3f point, Mesh src, Mesh tgt)
        {
            if (src.Vertices.Count != tgt.Vertices.Count)
                return point;

            var verts = src.Vertices;
            int foundIdx = -1;
            double mindist = 10;

            for (int i = 0; i < verts.Count; i++)
            {
                double dist = verts[i].DistanceTo(point);
                if (dist < mindist)
                {
                    mindist = dist;
                    foundIdx = i;
                }
            }

            if (foundIdx >= 0)
                return tgt.Vertices[foundIdx];
            return point;
        }

        /// <summary>
        /// Rotates a copy about Z around its first vertex by minus the angle from world X to the
        /// principal direction, which brings that direction onto the X axis.
        /// </summary>
        private Mesh OrientMesh(Mesh left)
        {
            var inertia = AutoMesh.AM_Util.GetPrincipalDirection(left);
            var angle = -Vector3d.VectorAngle(Vector3d.XAxis, inertia, Plane.WorldXY);
            var ret = left.DuplicateMesh();
            ret.Rotate(angle, Vector3d.ZAxis, left.Vertices[0]);
            return ret;
        }

        /// <summary>
        /// Places eight notch points on the first two bottom-curve pieces and caches them; each
        /// piece runs heel to toe. Example: a 250-long piece with FrontNotchDistance 30 and
        /// HeelNotchDistance 40 gets back at 40, front at 220 and middle at (250 - 30 + 40) / 2 =
        /// 130.
        /// </summary>
        private Dictionary<NotchSemantic, Point3d> GetNotchPoints(List<Curve> crvs)
        {
            if (m_notchPoints != null)
                return m_notchPoints;

            // The central notches are the heel-end start and toe-end end of the first piece only.
            var noticeCrvSt = crvs[0].PointAtStart;
            var noticeCrvEnd = crvs[0].PointAtEnd;

            var backNotchPts = new List<Point3d>(crvs.Count);
            crvs.ForEach(crv => backNotchPts.Add(crv.PointAtLength(HeelNotchDistance)));

            var frontNotchPts = new List<Point3d>(crvs.Count);
            crvs.ForEach(crv => frontNotchPts.Add(crv.PointAtLength(crv.GetLength() - FrontNotchDistance)));

            var middleNotchPts = new List<Point3d>(crvs.Count);
            crvs.ForEach(crv =>
            {
                var middlePos = (crv.GetLength() - FrontNotchDistance + HeelNotchDistance) * 0.5;
                middleNotchPts.Add(crv.PointAtLength(middlePos));
            });

            // Index 0 feeds the Left keys and index 1 the Right keys.
            var dictPts = new Dictionary<NotchSemantic, Point3d>
            {
                { NotchSemantic.Central | NotchSemantic.Front, noticeCrvEnd },
                { NotchSemantic.Side | NotchSemantic.Left | NotchSemantic.Front, frontNotchPts[0] },
                { NotchSemantic.Side | NotchSemantic.Right | NotchSemantic.Front, frontNotchPts[1] },
                { NotchSemantic.Side | NotchSemantic.Left | NotchSemantic.Middle, middleNotchPts[0] },
                { NotchSemantic.Side | NotchSemantic.Right | NotchSemantic.Middle, middleNotchPts[1] },
                { NotchSemantic.Side | NotchSemantic.Left | NotchSemantic.Back, backNotchPts[0] },
                { NotchSemantic.Side | NotchSemantic.Right | NotchSemantic.Back, backNotchPts[1] },
                { NotchSemantic.Central | NotchSemantic.Back, noticeCrvSt },
            };

            m_notchPoints = dictPts;
            return dictPts;
        }

        /// <summary>
        /// Maps each notch point onto the flat bottom and builds a 4-unit line across a fitted
        /// curve through the flat bottom's boundary at the nearest spot, each line ending outside
        /// the boundary; the fitted curve is also returned.
        /// </summary>
        private List<Curve> CreateBottomNotches(Dictionary<NotchSemantic, Point3d> notchPts, Mesh bottom, Mesh flatBottom,
                                                out Curve edgeCurve)
        {
            // Find points projected in bottom
            var flatPoints = new List<Point3d>();
            foreach (var valuePair in notchPts)
            {
                // Points more than 3 units from the 3D bottom are skipped; the mesh point is
                // evaluated on the flat copy, which shares the faces.
                var closestMeshIdx = bottom.ClosestMeshPoint(valuePair.Value, 3);
                if (closestMeshIdx != null)
                {
                    flatPoints.Add(flatBottom.PointAt(closestMeshIdx));
                }
            }

            // Create curve closest the borda of flat to push the notches in
            var bottomEdge = flatBottom.GetNakedEdges();
            var bottomEdgePoints = new List<Point3d>();

            foreach (var line in bottomEdge)
            {
                bottomEdgePoints.AddRange(line);
            }

            // All boundary points of all naked edges are interpolated in order into one curve,
            // then refitted with 0.1 tolerance.
            edgeCurve =
                Curve.CreateInterpolatedCurve(bottomEdgePoints, 3,
                                              CurveKnotStyle.Chord);
            edgeCurve = edgeCurve.Fit(3, 0.1, 0.1);
            var ret = new List<Curve>();

            // Closest to the last this can get
            if (edgeCurve == null)
                return ret;

            foreach (var bottomPt in flatPoints)
            {
                edgeCurve.ClosestPoint(bottomPt, out double param);
                edgeCurve.FrameAt(param, out var planeAtBorder);

                // The line runs from 2 units on one side of the boundary to 2 units on the other,
                // along the frame's Y axis.
                var ln = new LineCurve(planeAtBorder.PointAt(0, -2), planeAtBorder.PointAt(0, 2));
                // If the end lies inside or on the boundary, reversing makes the line finish
                // outside.
                if (edgeCurve.Contains(ln.PointAtEnd, Plane.WorldXY, Tolerance) != PointContainment.Outside)
                {
                    ln.Reverse();
                }

                ret.Add(ln);
            }

            return ret;
        }

        /// <summary>
        /// Cuts each naked boundary of the mesh into pieces between sharp corners (turns above
        /// CornerThreshold degrees), drops pieces that close on themselves and returns the rest
        /// sorted by midpoint Y.
        /// </summary>
        private List<Curve> GetSortedSplits(Mesh mesh)
        {
            var edges = mesh.GetNakedEdges();
            var tmpSrcList = new List<Curve>();

            foreach (var edge in edges)
            {
                int lastSharpPoint = -1;
                // Boundary polylines repeat their first point at the end, so countNoLast is the
                // number of segments.
                var countNoLast = edge.Count - 1;

                // The loop compares segment j-1 with segment j+1's predecessor, i.e. the turn at
                // vertex (j+1) mod n; once the first corner is found the bound is pushed to a full
                // lap past it so the last piece closes back at that corner.
                for (int i = countNoLast, j = -1; j < i; j++)
                {
                    var l1 = edge.SegmentAt((j + countNoLast) % countNoLast);
                    var l2 = edge.SegmentAt((j + 1) % countNoLast);
                    // Example: with CornerThreshold 55, a turn of 60 degrees between consecutive
                    // segments is a corner and a turn of 40 degrees is not.
                    if (Vector3d.VectorAngle(l1.Direction, l2.Direction) > RhinoMath.ToRadians(CornerThreshold))
                    {
                        if (lastSharpPoint != -1)
                        {
                            var intervali = new List<Point3d>();


                            // A j at or past countNoLast means the piece crosses the polyline's
                            // seam, so its points come from the tail and then the head of the
                            // list.
                            if (j >= countNoLast)
                            {
                                intervali.AddRange(edge.GetRange(lastSharpPoint, countNoLast - lastSharpPoint));
                                intervali.AddRange(edge.GetRange(0, j % countNoLast + 2));
                            }
                            else
                            {
                                intervali.AddRange(edge.GetRange(lastSharpPoint, j + 2 - lastSharpPoint));
                            }

                            tmpSrcList.Add(new PolylineCurve(intervali));
                        }
                        else
                        {
                            // skip the first detection of a sharp point because we want to make 
                            // sure that the beginning of our interval always contains sharp point
                            // otherwise a segment could potentially have a curve with two endpoints
                            // in the sole as opposed to one sharp endpoint and another endpoint in the 
                            // sole
                            i = j + 1 + countNoLast;
                        }

                        // Each corner starts the next piece.
                        lastSharpPoint = (j + 1) % countNoLast;
                    }
                }
            }

            // A boundary with one corner yields a single piece from that corner back to itself; it
            // is removed here.
            for (int i = tmpSrcList.Count - 1; i >= 0; i--)
            {
                if (tmpSrcList[i].PointAtStart.EpsilonEquals(tmpSrcList[i].PointAtEnd, Tolerance))
                {
                    tmpSrcList.RemoveAt(i);
                }
            }

            // Sorting by midpoint Y fixes the roles GetTweenPoints reads: index 0 lowest and index
            // 3 highest.
            Comparison<Curve> sortAlgo = (crv1, crv2) =>
            {
                var pt1 = crv1.PointAtNormalizedLength(0.5);
                var pt2 = crv2.PointAtNormalizedLength(0.5);
                return pt1.Y.CompareTo(pt2.Y);
            };

            tmpSrcList.Sort(sortAlgo);

            return tmpSrcList;
        }

        /// <summary>
        /// Extends the curve 5 units at both ends, interpolates a cubic through its control polygon
        /// and refits it within LargeTolerance, giving a smoother curve that passes through the
        /// control points.
        /// </summary>
        private Curve RefitThroughCP(Curve crv)
        {
            var extended = crv.Extend(CurveEnd.Both, 5, CurveExtensionStyle.Line);
            var cpCloudPts = extended.ToNurbsCurve().Points.ControlPolygon();
            return Curve.CreateInterpolatedCurve(cpCloudPts, 3, CurveKnotStyle.Chord)
                        .Fit(3, LargeTolerance, LargeTolerance);
        }

        /// <summary>
        /// Creates curves for front, heel and lateral sides. It always tweens to right side in case of right shoe
        /// </summary>
        /// <returns>front to heel curves for each side</returns>
        private Point3d[][] GetTweenPoints(Mesh flatLeft, Mesh flatRight, out Curve heelTween, out Curve topTween,
                                           out Curve frontTween)
        {
            // Cuts both flat side meshes into four boundary pieces, aligns the second side to the
            // first, tweens matching pieces, deforms both flat meshes onto the tweened pieces and
            // samples both reflowed outlines and their tween into equal-length point arrays; null
            // on any failure.
            heelTween = null;
            topTween = null;
            frontTween = null;

            var splitsLateral = GetSortedSplits(flatLeft);
            var splitsMedial = GetSortedSplits(flatRight);

            // Both sides must yield exactly four pieces for the fixed indices below.
            if (splitsLateral.Count != splitsMedial.Count || splitsLateral.Count != 4)
            {
                RhinoApp.WriteLine("Cannot split side meshes");
                return null;
            }

            // find farthest extremes
            var insFrontLeft = splitsLateral[0].PointAtStart;
            // The endpoints of piece 0 are ordered so the one with larger X comes first on each
            // side.
            var insRearLeft = splitsLateral[0].PointAtEnd;
            var insFrontRight = splitsMedial[0].PointAtStart;
            var insRearRight = splitsMedial[0].PointAtEnd;

            if (insFrontLeft.X < insRearLeft.X)
            {
                var tmp = insFrontLeft;
                insFrontLeft = insRearLeft;
                insRearLeft = tmp;
            }

            if (insFrontRight.X < insRearRight.X)
            {
                var tmp = insFrontRight;
                insFrontRight = insRearRight;
                insRearRight = tmp;
            }

            // flip them so they align
            var align = MathUtils.Align(insFrontLeft, insRearLeft, insFrontRight, insRearRight, Plane.WorldXY);
            // The transform is applied to the second side's pieces and mesh alike, keeping them
            // consistent for ReflowSide, which matches mesh vertices against these pieces.
            for (int i = 0; i < splitsLateral.Count; ++i)
            {
                splitsMedial[i].Transform(align);
            }

            flatRight.Transform(align);

            // Store curves for debug
            m_curves[PreTweenCurvesKey] = new List<Curve>
            {
                splitsLateral[1], splitsLateral[2], splitsLateral[3], // Left side
                splitsMedial[1], splitsMedial[2], splitsMedial[3], // Right Side
            };


            // make sure everything has same direction and mirror right hand side AFTER
            var mirrorY = new LineCurve(Point3d.Origin, new Point3d(1000, 0, 0));
            // Every first-side piece is turned to run toward +X, the direction of the line
            // declared above.
            foreach (var item in splitsLateral)
            {
                if (!Curve.DoDirectionsMatch(item, mirrorY))
                {
                    item.Reverse();
                }
            }

            // Tweening needs both curves running the same way; a single tween curve lies midway
            // between them.
            if (!Curve.DoDirectionsMatch(splitsLateral[3], splitsMedial[3]))
            {
                splitsMedial[3].Reverse();
            }

            var tweenBottoms = Curve.CreateTweenCurvesWithMatching(splitsLateral[3], splitsMedial[3], 1, Tolerance);
            if (tweenBottoms == null || tweenBottoms.Length != 1)
            {
                RhinoApp.WriteLine("Cannot tween top curve");
                return null;
            }

            // separate heel from front curves
            Curve backCurveLeft, backCurveRight;
            Curve frontCurveLeft, frontCurveRight;
            // On each side, the piece of 1 and 2 with smaller midpoint X is taken as front and the
            // other as back.
            if (splitsLateral[1].PointAtNormalizedLength(0.5).X < splitsLateral[2].PointAtNormalizedLength(0.5).X)
            {
                frontCurveLeft = splitsLateral[1];
                backCurveLeft = splitsLateral[2];
            }
            else
            {
                frontCurveLeft = splitsLateral[2];
                backCurveLeft = splitsLateral[1];
            }

            if (splitsMedial[1].PointAtNormalizedLength(0.5).X < splitsMedial[2].PointAtNormalizedLength(0.5).X)
            {
                frontCurveRight = splitsMedial[1];
                backCurveRight = splitsMedial[2];
            }
            else
            {
                frontCurveRight = splitsMedial[2];
                backCurveRight = splitsMedial[1];
            }

            if (!Curve.DoDirectionsMatch(backCurveLeft, backCurveRight))
            {
                backCurveRight.Reverse();
            }

            if (!Curve.DoDirectionsMatch(frontCurveLeft, frontCurveRight))
            {
                frontCurveRight.Reverse();
            }

            // Front and heel pieces are tweened pairwise after their directions are matched.
            var heelTweens = Curve.CreateTweenCurvesWithMatching(backCurveLeft, backCurveRight, 1, Tolerance);
            var frontTweens = Curve.CreateTweenCurvesWithMatching(frontCurveLeft, frontCurveRight, 1, Tolerance);

            if (heelTweens == null || heelTweens.Length != 1 || frontTweens == null || frontTweens.Length != 1)
            {
                RhinoApp.WriteLine("Cannot tween heel or front curve");
                return null;
            }

            // reflow the side curves to match perfectly the tweened curves
            var lateralReflow =
                ReflowSide(heelTweens[0], backCurveLeft, tweenBottoms[0], splitsLateral[3], frontTweens[0],
                           frontCurveLeft, flatLeft, FlatLeftKey);
            // Each side's mesh is deformed so its heel, top and front boundaries land on the
            // tweened curves; the returned curve is that side's remaining lowest boundary piece.
            var tweenedMedial = ReflowSide(heelTweens[0], backCurveRight, tweenBottoms[0], splitsMedial[3],
                                           frontTweens[0], frontCurveRight, flatRight, FlatRightKey);

            // The tweened curves returned to Generate are smoothed copies.
            heelTween = RefitThroughCP(heelTweens[0]);
            topTween = RefitThroughCP(tweenBottoms[0]);
            frontTween = RefitThroughCP(frontTweens[0]);

            // Both reflowed outlines are extended 5 units at each end so their tween and
            // intersections reach past the corners.
            var extendedLateral = lateralReflow.Extend(CurveEnd.Both, 5, CurveExtensionStyle.Line);
            var extendedMedial = tweenedMedial.Extend(CurveEnd.Both, 5, CurveExtensionStyle.Line);

            // Not sure if o side is left or right, so make sure it's going in same direction
            // as mirror axis
            if (!Curve.DoDirectionsMatch(extendedLateral, mirrorY))
            {
                extendedLateral.Reverse();
            }

            if (!Curve.DoDirectionsMatch(extendedMedial, mirrorY))
            {
                extendedMedial.Reverse();
            }

            var wholeCrv = Curve.CreateTweenCurvesWithMatching(extendedLateral, extendedMedial, 1, Tolerance);
            if (wholeCrv == null || wholeCrv.Length != 1)
            {
                RhinoApp.WriteLine("Cannot tween whole curve");
                return null;
            }

            // The middle curve is also turned toward +X so all three arrays are indexed in the
            // same direction.
            var bottom = wholeCrv[0];
            if (!Curve.DoDirectionsMatch(bottom, mirrorY))
            {
                bottom.Reverse();
            }

            // then split it by n
            var cnt = (int)Math.Round(bottom.GetLength() * LargeTolerance);
            // Example: a 295-long middle curve gives cnt = round(295 * 0.2) = 59 segments, so each
            // array holds 60 points.
            extendedLateral.DivideByCount(cnt, true, out Point3d[] Apts);
            bottom.DivideByCount(cnt, true, out Point3d[] Bpts);
            extendedMedial.DivideByCount(cnt, true, out Point3d[] Cpts);

            return new[] { Apts, Bpts, Cpts };
        }

        /// <summary>
        /// Builds one outline from side points in the middle and averaged points at the toe and
        /// heel, leaving DistanceBlendToTween points out at each transition, then interpolates
        /// them; null when the arrays differ in length.
        /// </summary>
        private Curve GetTweenedCurve(Point3d[] sidePts, Point3d[] middlePts)
        {
            if (sidePts.Length != middlePts.Length)
                return null;
            var cnt = sidePts.Length;
            var pointList = new List<Point3d>(cnt);

            // Side Section
            {
                // Example with 60 points, DistanceBlendToTween 5, ToeAvgCurve 3, HeelAvgCurve 4:
                // side points 8 to 50 are used, middle points 0 to 2 and 56 to 59, and indices 3
                // to 7 and 51 to 55 are skipped.
                int segmentA = DistanceBlendToTween + ToeAvgCurve;
                int segmentB = cnt - (DistanceBlendToTween + HeelAvgCurve + ToeAvgCurve + DistanceBlendToTween);
                for (int i = 0; i < segmentB; ++i)
                {
                    pointList.Add(sidePts[segmentA + i]);
                }
            }

            // Toe section
            {
                int segmentC = ToeAvgCurve;
                for (int i = 0; i < segmentC; ++i)
                {
                    pointList.Add(middlePts[i]);
                }
            }

            {
                // Heel section
                var segmentD = cnt - HeelAvgCurve;
                var segmentE = HeelAvgCurve;
                for (int i = 0; i < segmentE; ++i)
                {
                    pointList.Add(middlePts[segmentD + i]);
                }
            }

            pointList.Sort((a, b) =>
                               a.X.CompareTo(b.X)); // This is necessary because Rhino decided that CreateInterpolatedCurve
                                                    // should work with unordered list of points. In case we don't sort
                                                    // we get some result that looks like the more points you provide, 
                                                    // the more the curve look like a rectangle

            return Curve.CreateInterpolatedCurve(pointList, 3, CurveKnotStyle.Chord);
        }

        /// <summary>
        /// Places one 4-unit notch line per point, centred on the nearest spot of a refitted side
        /// curve and crossing it along the local frame's Y axis; each line runs from lower to
        /// higher world Y.
        /// </summary>
        private Dictionary<NotchSemantic, Curve> CreateSideNotches(Dictionary<NotchSemantic, Point3d> notchPts,
                                                                   Curve sideCrv)
        {
            var crvs = new Dictionary<NotchSemantic, Curve>();

            var crvFit = sideCrv.Fit(3, 0.1, 0.1);
            foreach (var valuePair in notchPts)
            {
                crvFit.ClosestPoint(valuePair.Value, out var paramAt);
                crvFit.FrameAt(paramAt, out var frame);
                // Mapping world XY onto the frame turns the template line along world Y into a
                // line along the frame's Y axis, perpendicular to the tangent.
                var t = Transform.PlaneToPlane(Plane.WorldXY, frame);
                var crv = m_notchLine.DuplicateCurve();
                crv.Transform(t);
                if (crv.PointAtStart.Y > crv.PointAtEnd.Y)
                {
                    crv.Reverse();
                }

                crvs.Add(valuePair.Key, crv);
            }

            return crvs;
        }

        /// <summary>
        /// Finds the heel bottom point where the heel curve meets the side outline, then the heel
        /// height point on the heel curve at straight distance HeelHeight from it, and returns a
        /// 12-unit line along X centred there; each crossing must be unique or null is returned.
        /// </summary>
        private Curve CreateHeelHeightLine(Curve heelTween, Curve adjustedLeft, out Point3d heelBotPt,
                                           out Point3d heelHeightPt)
        {
            var intersect = Intersection.CurveCurve(heelTween, adjustedLeft, Tolerance, Tolerance);

            if (intersect == null || intersect.Count != 1)
            {
                heelBotPt = Point3d.Unset;
                heelHeightPt = Point3d.Unset;
                return null;
            }

            heelBotPt = intersect[0].PointA;

            // Example: with HeelHeight 80 the circle has radius 80, so the chosen heel point lies
            // exactly 80 units from the bottom point.
            var heelConst = new Circle(heelBotPt, HeelHeight);
            var circ = heelConst.ToNurbsCurve();
            intersect = Intersection.CurveCurve(heelTween, circ, Tolerance, Tolerance);

            if (intersect == null || intersect.Count != 1)
            {
                heelHeightPt = Point3d.Unset;
                return null;
            }

            heelHeightPt = intersect[0].PointA;

            var vec = new Vector3d(6, 0, 0); // HARDCODED: Heel width
            return new LineCurve(heelHeightPt - vec, heelHeightPt + vec);
        }

        /// <summary>
        /// Builds the eyestay from a point measured along the mirror line: a cubic bend to a pad
        /// point 10 units to one side, joined to a straight line to the collar end; null when the
        /// join fails or is invalid.
        /// </summary>
        private Curve CreateEyestayCurve(Point3d toePt, Curve mirroLine, Point3d collarEndPoint)
        {
            mirroLine.ClosestPoint(toePt, out var paramAt);
            var toeMirrorPt = mirroLine.PointAt(paramAt);
            var mirrorVec = mirroLine.TangentAtStart;
            // With the defaults, the point sits 80 + 9 = 89 along the mirror tangent from the
            // toe's projection onto the mirror line.
            var finalToePt = toeMirrorPt + mirrorVec * (EyestayToeDist + EyestayRadius);

            // Tangent crossed with Z lies in the XY plane at right angles to the mirror line.
            var toCollar = Vector3d.CrossProduct(mirroLine.TangentAtStart, Vector3d.ZAxis);
            var padBottom = finalToePt + 10 * toCollar;

            var lineToCollar = new Line(padBottom, collarEndPoint);

            // Stepping back by EyestayRadius puts the start of the bend EyestayToeDist (80 by
            // default) from the toe projection.
            var heelTweenPt = finalToePt - EyestayRadius * mirrorVec;

            // HARDCODED: 10 for reference, should be tangent with padding bottom
            var eyestayPad
                = Curve.CreateInterpolatedCurve(new[] { heelTweenPt, padBottom },
                                                        3, CurveKnotStyle.Chord, toCollar,
                                                        lineToCollar.Direction);

            // The bend's end tangent equals the straight line's direction, so the joined curve has
            // no kink at the pad point.
            var crvs = Curve.JoinCurves(new[] { eyestayPad, lineToCollar.ToNurbsCurve() }, Tolerance);
            if (crvs.Length != 1)
            {
                return null;
            }

            if (!crvs[0].IsValid)
            {
                return null;
            }

            return crvs[0];
        }

        /// <summary>
        /// Both height lines are parallel copies of one line through the heel bottom point and the
        /// midpoint of the back notch, extended 20 units behind and 50 ahead, shifted along +Y by
        /// each collar height.
        /// </summary>
        private Curve[] CreateCollarHeightLines(Curve rightBackNotch, Point3d heelBotPt)
        {
            // Construct line representing the highest point of the padding top
            var coiOrigin = new LineCurve(heelBotPt, rightBackNotch.PointAtNormalizedLength(0.5));

            var paddingLimitLine = coiOrigin.Extend(CurveEnd.Start, 20, CurveExtensionStyle.Line)
                                            .Extend(CurveEnd.End, 50, CurveExtensionStyle.Line);

            var paddingLimitLineLeft = paddingLimitLine.DuplicateCurve();
            paddingLimitLineLeft.Translate(Vector3d.YAxis * LeftCollarHeight);

            var paddingLimitLineRight = paddingLimitLine.DuplicateCurve();
            paddingLimitLineRight.Translate(Vector3d.YAxis * RightCollarHeight);

            return new Curve[] { paddingLimitLineLeft, paddingLimitLineRight };
        }

        /// <summary>
        /// Builds two collar curves from the heel height point through a point on each collar
        /// height line to a point near the front curve, adding a fourth point when the front curve
        /// is farther than DistanceFromFront; null when trimming fails.
        /// </summary>
        private Curve[] CreateCollarCurves(Curve frontTween, Point3d toePt, Point3d heelHeightPt, Curve[] collarHeightCrvs)
        {
            var toeLineInitial = new LineCurve(heelHeightPt, toePt);
            // use domain to make it easier to define the length
            toeLineInitial.Domain = new Interval(0, 1);

            // With the domain set to [0, 1], trimming to 0.3 keeps the first 30% of the line: a
            // 200-long heel-to-toe line gives 60 units, extended below to 70.
            var toeLine = toeLineInitial.Trim(0, 0.3);

            if (toeLine == null)
            {
                return null;
            }

            toeLine = toeLine.Extend(CurveEnd.End, 10, CurveExtensionStyle.Line);

            // The frame at the end of the extended line provides the direction toward the front
            // curve.
            toeLine.FrameAt(toeLine.Domain.T1, out Plane frame);

            var collarHeightCrvCntrdPt = toeLine.PointAtNormalizedLength(0.5);

            // The midpoint of that short line is projected onto each height line to get the collar
            // top points.
            collarHeightCrvs[0].ClosestPoint(collarHeightCrvCntrdPt, out var rectParam);
            var collarTopPointLeft = collarHeightCrvs[0].PointAt(rectParam);

            collarHeightCrvs[1].ClosestPoint(collarHeightCrvCntrdPt, out rectParam);
            var collarTopPointRight = collarHeightCrvs[1].PointAt(rectParam);

            // A point 10 units along the frame's Y axis is projected onto the front curve; the
            // panel limit lies 20 units from it toward that curve.
            var limitPt = frame.PointAt(0, 10);
            frontTween.ClosestPoint(limitPt, out double iparam);
            var intersectingFront = frontTween.PointAt(iparam);

            var toVec = intersectingFront - limitPt;
            toVec.Unitize();
            var panelTopFrontLimit = limitPt + toVec * 20;
            double diff = (intersectingFront - panelTopFrontLimit).Length;

            var newCurveList = new List<Point3d> { heelHeightPt, collarTopPointLeft, panelTopFrontLimit };
            var newCurveList2 = new List<Point3d> { heelHeightPt, collarTopPointRight, panelTopFrontLimit };

            // The limit is |d - 20| from the front, where d is the projection distance; with d =
            // 50 the gap is 30 > 18, so a point 18 short of the front is added, while with d = 30
            // the gap is 10 and none is.
            if (diff > DistanceFromFront)
            {
                var off = intersectingFront - toVec * DistanceFromFront;
                newCurveList.Add(off);
                newCurveList2.Add(off);
            }

            var curve1 =
                Curve.CreateInterpolatedCurve(newCurveList, 3, CurveKnotStyle.Chord);
            var curve2 =
                Curve.CreateInterpolatedCurve(newCurveList2, 3, CurveKnotStyle.Chord);

            return new Curve[] { curve1, curve2 };
        }

        /// <summary>
        /// Fits straight lines to the front curve, stores the mirror rotation from the partial fit
        /// and returns the partial fit extended on both ends and shifted by MoveMirrorLine.
        /// </summary>
        private Curve CreateMirrorLine(Curve frontCrv, Curve guideLine)
        {
            // Reverses the caller's curve in place to follow the guide line.
            if (!Curve.DoDirectionsMatch(frontCrv, guideLine))
            {
                frontCrv.Reverse();
            }

            frontCrv.DivideByCount(50, true, out Point3d[] frontPoints);

            var pointsToFit = new List<Point3d>(50);
            // 50 divisions give 51 points; with FitMirrorLine 1 the partial fit uses 51 - 2 - 8 =
            // 41 points, indices 1 to 41.
            for (int i = 0; i < frontPoints.Length - FitMirrorLine * 2 - 8; i++) // HARDCODE: 8 is the padding line thickness
            {
                pointsToFit.Add(frontPoints[FitMirrorLine + i]);
            }

            // The non-short-circuit & runs both fits, which also leaves both out variables
            // assigned for use below.
            if (!(Line.TryFitLineToPoints(pointsToFit, out var fitMirrorLinePre) &
                  Line.TryFitLineToPoints(frontPoints, out var fitMirrorLine)))
            {
                return null;
            }

            var fitCurve = new LineCurve(fitMirrorLinePre);
            if (!Curve.DoDirectionsMatch(fitCurve, guideLine))
            {
                fitCurve.Reverse();
            }

            var fitCurveActual = new LineCurve(fitMirrorLine);
            if (!Curve.DoDirectionsMatch(fitCurveActual, guideLine))
            {
                fitCurveActual.Reverse();
            }

            fitMirrorLinePre = new Line(fitCurve.PointAtStart, fitCurve.PointAtEnd);
            // Gives the direction's signed angle from X: a line at 10 degrees yields 190 - 180 =
            // 10 degrees, one at 350 degrees yields 170 - 180 = -10 degrees.
            m_mirrorRotation = Vector3d.VectorAngle(Vector3d.XAxis, -fitMirrorLinePre.Direction) - Math.PI;

            if (!IsLeftShoe)
            {
                m_mirrorRotation = -m_mirrorRotation;
            }

            // Example: a 60-long full fit and 48-long partial fit give an extension of 20 + 6 = 26
            // at the start and 126 at the end.
            var paramStart =
                20 + 0.5 * (fitCurveActual.GetLength() - fitCurve.GetLength());
            var paramEnd = paramStart + 100; // HARDCODED: +100 to fit
            var finalCurve = fitCurve.Extend(CurveEnd.Start, paramStart, CurveExtensionStyle.Line)
                .Extend(CurveEnd.End, paramEnd, CurveExtensionStyle.Line);

            finalCurve.Translate(0, MoveMirrorLine, 0);

            return finalCurve;
        }

        /// <summary>
        /// Moves mesh vertices lying within 0.1 of the original heel, top or front boundary to the
        /// matching point on the tweened curve via flow morphs, then deforms a copy with ARAP so
        /// the rest follows; the copy is stored under key and its lowest boundary piece returned.
        /// </summary>
        private Curve ReflowSide(Curve heelCrv, Curve originHeel, Curve topCrv, Curve originTop, Curve frontCrv,
                                 Curve originFront, Mesh m, string key)
        {
            var targetPoints = new List<Point3d>();
            var idxPoints = new List<int>();

            var cpMorph1 = new FlowSpaceMorph(originHeel, heelCrv, false);
            var cpMorph2 = new FlowSpaceMorph(originTop, topCrv, false);
            var cpMorph3 = new FlowSpaceMorph(originFront, frontCrv, false);

            for (int i = 0; i < m.Vertices.Count; ++i)
            {
                var v = m.Vertices[i];

                // A vertex is matched to the first original curve within 0.1, in heel, top, front
                // order; vertices near none stay unconstrained.
                if (originHeel.ClosestPoint(v, out var paramCP, 0.1))
                {
                    var cpCrv = originHeel.PointAt(paramCP);
                    targetPoints.Add(cpMorph1.MorphPoint(cpCrv));
                    idxPoints.Add(i);
                }
                else if (originTop.ClosestPoint(v, out var paramCP2, 0.1))
                {
                    var cpCrv = originTop.PointAt(paramCP2);
                    targetPoints.Add(cpMorph2.MorphPoint(cpCrv));
                    idxPoints.Add(i);
                }
                else if (originFront.ClosestPoint(v, out var paramCP3, 0.1))
                {
                    var cpCrv = originFront.PointAt(paramCP3);
                    targetPoints.Add(cpMorph3.MorphPoint(cpCrv));
                    idxPoints.Add(i);
                }
            }

            var copyM = m.DuplicateMesh();

            // The deformer runs five steps, each returning the updated copy.
            using (ArapDeformer deformer = new ArapDeformer(copyM, m, targetPoints, idxPoints))
            {
                deformer.Prepare();

                for (int i = 0; i < 5; ++i)
                    copyM = deformer.Step(copyM, false);
            }

            m_meshes[key] = copyM;

            return GetSortedSplits(copyM)[0];
        }
    }
}
