/*
 * Lays stitching along a curve on a Brep by walking the curve by arc length. Linear patterns read
 * pattern.Data as dash/space pairs, while shape patterns place the polylines of
 * pattern.ShapeCurves on a frame built over each shape-length chord of the curve. Every dash or
 * shape segment becomes a thread mesh through BuildDash, and when stitching.Holes is set
 * AddHolesToMesh adds hole meshes next to it. Both meshes are built up with Mesh.Append and get
 * face normals once at the end. Endpoints of the dashes that were built are recorded in
 * StitchingPoints, which this overload clears on entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Callavo
{
    public partial class StitchingBuilder
    {
        /// <summary>
        /// Endpoints of the built dashes or shape segments, stored as from/to pairs in build order.
        /// </summary>
        public List<Point3d> StitchingPoints { get; private set; } = new List<Point3d>();

        public StitchingBuilder()
        {
        }

        /// <summary>
        /// Returns the thread mesh, or null when an input is missing or invalid or no face was
        /// built. holesMesh is created only when stitching.Holes is set and the input checks pass.
        /// Normals come from surface.ClosestPoint limited to ProjectionMaxDistance, and world Z is
        /// used when no point is found within that distance.
        /// </summary>
        public Mesh Build(Brep surface, Curve crv, Stitching stitching, out Mesh holesMesh)
        {
            holesMesh = null;
            StitchingPoints.Clear();
            if (surface == null || crv == null || !crv.IsValid || stitching == null || stitching.Pattern == null)
            {
                return null;
            }
            var pattern = stitching.Pattern;
            // Half the thread diameter. It is passed to FindHolesInfo, and a space longer than
            // three of these (1.5 thread diameters) gets a hole at each dash end instead of one
            // hole in the gap.
            double border = stitching.ThreadDiam / 2;
            List<StitchingPattern.HolesPolylineInfo> vecHolesInfo = null;
            Mesh sewing = new Mesh();
            if (stitching.Holes)
            {
                holesMesh = new Mesh();
                // Hole flags for the shape segments are computed once here and reused for every
                // repetition of the shape.
                if (pattern.StitchingType == StitchingPattern.EType.Shape)
                    vecHolesInfo = StitchingPattern.FindHolesInfo(pattern.ShapeCurves, pattern.Length, border);
            }

            double curveLength = crv.GetLength();
            double shapeLength = pattern.Length;
            double curveLengthParameter = 0;
            int index = 0;
            Point3d previousDashEndPoint = Point3d.Unset;
            Vector3d previousDashEndNormal = Vector3d.Unset;
            // Each pass lays one full repetition of the pattern; index counts these passes and is
            // handed to BuildDash.
            while (curveLengthParameter < curveLength)
            {
                if (pattern.StitchingType == StitchingPattern.EType.Linear)
                {
                    // Data is read in (dash, space) pairs, so it must hold an even count. The loop
                    // also stops partway through the pattern once the curve is used up.
                    for (int i = 0; i < pattern.Data.Count && curveLengthParameter < curveLength; i += 2)
                    {
                        // EndSpace trims each dash at both ends. Example: at parameter 8 with dash
                        // 3 and EndSpace 0.5 on a curve 10 long, the dash starts at 8.5; since 8+3
                        // is not below 10, its end is pulled back to 9.5 below.
                        double dashFromParameter = curveLengthParameter + stitching.EndSpace;
                        Point3d dashFrom = crv.PointAtLength(dashFromParameter);
                        if (!surface.ClosestPoint(dashFrom, out _, out _, out _, out _, stitching.ProjectionMaxDistance, out Vector3d dashFromNormal))
                            dashFromNormal = Vector3d.ZAxis;
                        bool buildDash = true;
                        double dashLength = pattern.Data[i];
                        // Abs keeps the space positive whatever sign Data stores for it.
                        double spaceLength = Math.Abs(pattern.Data[i + 1]);

                        double dashEndOnCurve = curveLengthParameter + dashLength - stitching.EndSpace;
                        Point3d dashEnd = crv.PointAtEnd;
                        // A dash that would run past the curve keeps crv.PointAtEnd here, and the
                        // end check below detects that.
                        if (curveLengthParameter + dashLength < curveLength)
                            dashEnd = crv.PointAtLength(dashEndOnCurve);
                        if (!surface.ClosestPoint(dashEnd, out _, out _, out _, out _, stitching.ProjectionMaxDistance, out Vector3d dashEndNormal))
                            dashEndNormal = Vector3d.ZAxis;
                        if (dashFrom == Point3d.Unset || dashEnd == Point3d.Unset)
                            buildDash = false;
                        // Clamp the final dash to EndSpace before the curve end, and drop it if it
                        // would be shorter than 0.01.
                        if (dashEnd == crv.PointAtEnd)
                        {
                            dashEndOnCurve = curveLength - stitching.EndSpace;
                            dashEnd = crv.PointAtLength(dashEndOnCurve);
                            if (dashEndOnCurve < dashFromParameter + 0.01)
                                buildDash = false;
                        }

                        if (buildDash)
                            sewing.Append(BuildDash(stitching, dashFrom, dashEnd, dashFromNormal, dashEndNormal, index));
                        if (stitching.Holes)
                        {
                            double holeRadius = spaceLength;
                            Vector3d dashDir = dashEnd - dashFrom;
                            dashDir.Unitize();
                            // With ThreadDiam 1 the border is 0.5. A space of 2 then gets two
                            // holes of radius 1, each 1.5 beyond a dash end, while a space of 1
                            // takes the else branch and gets one hole of radius 1.
                            if (spaceLength > 3 * border && buildDash)
                            {
                                holeRadius = stitching.ThreadDiam;
                                holesMesh.Append(AddHolesToMesh(dashFrom - 1.5 * holeRadius * dashDir,
                                    dashEnd - dashFrom, dashFromNormal, holeRadius));
                                holesMesh.Append(AddHolesToMesh(dashEnd + 1.5 * holeRadius * dashDir,
                                    dashEnd - dashFrom, dashEndNormal, holeRadius));
                            }
                            else
                            {
                                // The first dash has no previous end, so its hole sits one space
                                // length behind the dash start. Later holes sit midway between
                                // this start and the previous dash end, using the averaged normal.
                                Point3d holeCenter = dashFrom - spaceLength * dashDir;
                                Vector3d holeNormal = dashFromNormal;
                                if (previousDashEndPoint != Point3d.Unset)
                                {
                                    // After space there is hole
                                    holeCenter = 0.5 * (dashFrom + previousDashEndPoint);
                                    holeNormal = 0.5 * (dashFromNormal + previousDashEndNormal);
                                    holeNormal.Unitize();
                                }

                                double nextCurveLengthParameter = curveLengthParameter + dashLength + spaceLength;
                                bool lastDash = nextCurveLengthParameter >= curveLength;
                                // The final dash still gets its leading hole even when the dash
                                // itself was dropped as too short.
                                if ((buildDash || lastDash) && dashFrom != Point3d.Unset)
                                {
                                    holesMesh.Append(AddHolesToMesh(holeCenter, dashEnd - dashFrom, holeNormal, holeRadius));
                                }
                            }
                        }

                        // The previous end is updated even for a dropped dash, so the next gap
                        // hole is centred against it.
                        curveLengthParameter += dashLength + spaceLength;
                        previousDashEndPoint = dashEnd;
                        previousDashEndNormal = dashEndNormal;
                        if (buildDash)
                        {
                            StitchingPoints.Add(dashFrom);
                            StitchingPoints.Add(dashEnd);
                        }
                    }
                }
                else if (pattern.StitchingType == StitchingPattern.EType.Shape)
                {
                    // Shape repetitions start without EndSpace; trimming is applied to each
                    // polyline segment below.
                    double dashFromParameter = curveLengthParameter;
                    Point3d dashFrom = crv.PointAtLength(dashFromParameter);
                    bool buildDash = true;
                    double shapeLen = shapeLength;
                    double dashEndOnCurve = curveLengthParameter + shapeLen;
                    Point3d dashEnd = crv.PointAtEnd;
                    if (curveLengthParameter + shapeLen < curveLength)
                        dashEnd = crv.PointAtLength(dashEndOnCurve);
                    if (dashEnd == crv.PointAtEnd)
                    {
                        dashEndOnCurve = curveLength;
                        dashEnd = crv.PointAtLength(dashEndOnCurve);
                        buildDash = dashEndOnCurve >= dashFromParameter + 0.01;
                    }

                    if (!surface.ClosestPoint(dashFrom, out _, out _, out _, out _, stitching.ProjectionMaxDistance, out Vector3d ptPrevNormal))
                        ptPrevNormal = Vector3d.ZAxis;
                    if (!surface.ClosestPoint(dashEnd, out _, out _, out _, out _, stitching.ProjectionMaxDistance, out Vector3d ptNextNormal))
                        ptNextNormal = Vector3d.ZAxis;
                    if (dashFrom == Point3d.Unset || dashEnd == Point3d.Unset)
                        buildDash = false;

                    Vector3d eccentricityDir = 0.5 * (ptPrevNormal + ptNextNormal);
                    // The averaged end normal crossed with the chord gives a vector lying across
                    // the chord on the surface. The plane's X therefore runs along the chord and
                    // its Y runs across it, and the polyline X/Y coordinates are placed in that
                    // frame.
                    Vector3d normal = Vector3d.CrossProduct(eccentricityDir, dashEnd - dashFrom);

                    Plane holePlane = new Plane(dashFrom, dashEnd - dashFrom, normal);
                    for (int indexCurve = 0; indexCurve < pattern.ShapeCurves.Count; indexCurve++)
                    {
                        Polyline curve = pattern.ShapeCurves[indexCurve];
                        // A dropped repetition still runs this loop but adds nothing.
                        if (buildDash)
                        {
                            for (int indexSegment = 0; indexSegment < curve.SegmentCount; indexSegment++)
                            {
                                // True only for the first segment of the whole stitch; it keeps
                                // the nearby-offset start hole round there.
                                bool firstElement = indexCurve == 0 && indexSegment == 0 && curveLengthParameter == 0;
                                Line segment = curve.SegmentAt(indexSegment);
                                Point3d segmentFrom = holePlane.PointAt(segment.FromX, segment.FromY);
                                Point3d segmentTo = holePlane.PointAt(segment.ToX, segment.ToY);

                                Vector3d segDir = segmentTo - segmentFrom;
                                segDir.Unitize();
                                segmentFrom += stitching.EndSpace * segDir;
                                segmentTo -= stitching.EndSpace * segDir;

                                if (!surface.ClosestPoint(segmentFrom, out _, out _, out _, out _, stitching.ProjectionMaxDistance, out Vector3d dashFromNormal))
                                    dashFromNormal = Vector3d.ZAxis;
                                if (!surface.ClosestPoint(segmentTo, out _, out _, out _, out _, stitching.ProjectionMaxDistance, out Vector3d ptToNormal))
                                    ptToNormal = Vector3d.ZAxis;

                                sewing.Append(BuildDash(stitching, segmentFrom, segmentTo, dashFromNormal, ptToNormal, index));
                                double holeRadius = stitching.ThreadDiam;

                                if (stitching.Holes && vecHolesInfo != null)
                                {
                                    double radius = holeRadius;
                                    var curveInfo = vecHolesInfo[indexCurve];
                                    // m_holesInfo holds two entries per segment: the even index is
                                    // its start and the odd index is its end.
                                    var holeInfo0 = curveInfo.m_holesInfo[indexSegment * 2];
                                    var holeInfo1 = curveInfo.m_holesInfo[indexSegment * 2 + 1];
                                    bool doFirstHole = holeInfo0.FirstNearby;
                                    bool doSecondHole = !holeInfo1.HasNearby;
                                    // The repetition counts as last when one thread diameter past
                                    // its end reaches the curve end. Its final segment then gets
                                    // the closing hole even when a neighbour would otherwise
                                    // supply it.
                                    bool lastDash = curveLengthParameter + shapeLen + radius >= curveLength;
                                    if (!doSecondHole && indexSegment == curve.SegmentCount - 1 && lastDash)
                                        doSecondHole = true;

                                    Vector3d dashDir = dashEnd - dashFrom;
                                    dashDir.Unitize();
                                    double endRadius = GetEndRadius(stitching);
                                    radius = stitching.ThreadDiam;
                                    // Holes are pushed past the trimmed segment ends by
                                    // GetEndRadius, for example by ThreadDiam/2 for the Rounded
                                    // style.
                                    Point3d holePointStart = segmentFrom - segDir * endRadius;
                                    Point3d holePointEnd = segmentTo + segDir * endRadius;
                                    if (doFirstHole)
                                    {
                                        double nearbyOffsetFactor = 1;
                                        // A nearby hole moves the start hole back by half the
                                        // stored offset, in a frame with X along the segment and Y
                                        // along the start normal. Away from the first element, an
                                        // offset with 1.5 × length above ThreadDiam sets the
                                        // factor to 0, which AddHolesToMesh turns into its 1.76
                                        // stretch. Example: ThreadDiam 1 with offset length 0.8
                                        // gives 1.2 > 1, so the hole is stretched.
                                        if (holeInfo0.NearbyOffset != Vector3d.Unset)
                                        {
                                            Plane second = new Plane(holePointStart, segmentTo - segmentFrom, ptPrevNormal);
                                            holePointStart = second.PointAt(-holeInfo0.NearbyOffset.X / 2.0, -holeInfo0.NearbyOffset.Y / 2.0);
                                            if (!firstElement && 1.5 * holeInfo0.NearbyOffset.Length > radius)
                                                nearbyOffsetFactor = 0;
                                        }
                                        holesMesh.Append(AddHolesToMesh(holePointStart, segmentTo - segmentFrom, ptPrevNormal, radius, nearbyOffsetFactor));
                                    }
                                    if (doSecondHole)
                                    {
                                        // The end hole is passed factor 1, which makes a plain
                                        // circle.
                                        holesMesh.Append(AddHolesToMesh(holePointEnd, segmentTo - segmentFrom, ptNextNormal, radius, 1));
                                    }
                                }
                                StitchingPoints.Add(segmentFrom);
                                StitchingPoints.Add(segmentTo);
                            }
                        }
                    }
                    curveLengthParameter += shapeLength;
                }

                index++;
            }
            // An empty thread mesh gives null, while holesMesh, if it was created, is still
            // returned through the out parameter.
            if (sewing.Faces.Count == 0)
                return null;
          holesMesh?.FaceNormals.ComputeFaceNormals();
            sewing.FaceNormals.ComputeFaceNormals();

            return sewing;
        }

        /// <summary>
        /// Builds one hole as an 8-triangle fan: a centre vertex plus eight rim vertices on an
        /// ellipse. The ellipse's axis along dirHole is eccentricity × holeRadius and its cross
        /// axis, normalHole × dirHole, is holeRadius. The rim is lifted holeRadius/8 along the
        /// plane normal, so the hole is a shallow cone. Example: radius 1 with eccentricity left at
        /// 0 gives semi-axes 1.76 and 1 and a rim height of 0.125.
        /// </summary>
        private static Mesh AddHolesToMesh(Point3d centerHole, Vector3d dirHole, Vector3d normalHole, double holeRadius, double eccentricity = 0)
        {
            Mesh mesh = new Mesh();
            Plane plane = new Plane(centerHole, dirHole, Vector3d.CrossProduct(normalHole, dirHole));
            int centerIndex = mesh.Vertices.Add(centerHole);
            mesh.TextureCoordinates.Add(0.5, 0.5);

            int segments = 8;
            double z = holeRadius / segments;
            double angleInc = 2 * Math.PI / segments;
            int[] indices = new int[segments];
            if (eccentricity == 0)
                eccentricity = 1.76;
            for (int i = 0; i < segments; i++)
            {
                double angle = i * angleInc;
                double cosAngle = Math.Cos(angle);
                double sinAngle = Math.Sin(angle);
                Point3d target = plane.PointAt(eccentricity * holeRadius * cosAngle, holeRadius * sinAngle, z);
                indices[i] = mesh.Vertices.Add(target);
                // Rim texture coordinates map the unit circle into the 0..1 square around the
                // centre's (0.5, 0.5).
                mesh.TextureCoordinates.Add(0.5 * (1 + cosAngle), 0.5 * (1 + sinAngle));
            }

            for (int i = 0; i < segments; i++)
            {
                int i0 = centerIndex;
                int i1 = indices[i];
                // The modulo closes the fan by joining the last rim vertex back to the first.
                int i2 = indices[(i + 1) % segments];
                int faceIndex = mesh.Faces.AddFace(i0, i1, i2);
            }
            return mesh;
        }
    }
}
