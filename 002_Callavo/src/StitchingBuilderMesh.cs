/*
 * Performs the same stitching walk as the Brep overload, but against a Mesh. Normals come from
 * Mesh.ClosestPoint, which returns -1 when no point lies within ProjectionMaxDistance. With
 * stitching.ProjectOnMesh set, the dash and segment endpoints are also snapped onto the mesh
 * points returned by those queries. Linear patterns take dash/space pairs from pattern.Data, and
 * shape patterns place pattern.ShapeCurves on a frame built over each shape-length chord. Every
 * piece goes through BuildDash and AddHolesToMesh, and both meshes get face normals once at the
 * end.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Callavo
{
    public partial class StitchingBuilder
    {
        /// <summary>
        /// Returns the thread mesh, or null for missing or invalid input or when no face was built.
        /// holesMesh is created only when stitching.Holes is set.
        /// </summary>
        public Mesh Build(Mesh mesh, Curve crv, Stitching stitching, out Mesh holesMesh)
        {
            holesMesh = null;
            if (mesh == null || crv == null || !crv.IsValid || stitching == null || stitching.Pattern == null)
            {
                return null;
            }

            var pattern = stitching.Pattern;
            // Half the thread diameter; spaces wider than three of these get two end holes instead
            // of one gap hole.
            double border = stitching.ThreadDiam / 2;
            List<StitchingPattern.HolesPolylineInfo> vecHolesInfo = null;
            Mesh sewing = new Mesh();
            if (stitching.Holes)
            {
                holesMesh = new Mesh();
                // Shape hole flags are computed once and reused for every repetition.
                if (pattern.StitchingType == StitchingPattern.EType.Shape)
                    vecHolesInfo = StitchingPattern.FindHolesInfo(pattern.ShapeCurves, pattern.Length, border);
            }

            double curveLength = crv.GetLength();
            double shapeLength = pattern.Length;
            // End point and normal of the last dash, Unset until the first dash; they centre the
            // next gap hole.
            Point3d previousPrevDashEndPoint = Point3d.Unset;
            Vector3d previousPrevDashEndNormal = Vector3d.Unset;
            double curveLengthParameter = 0;
            int index = 0;
            // One pass per pattern repetition; index counts the passes.
            while (curveLengthParameter < curveLength)
            {
                if (pattern.StitchingType == StitchingPattern.EType.Linear)
                {
                    // Pairs are read as (dash, space), so Data needs an even count; the loop stops
                    // early once the curve is used up.
                    for (int i = 0; i < pattern.Data.Count && curveLengthParameter < curveLength; i += 2)
                    {
                        double dashFromParameter = curveLengthParameter + stitching.EndSpace;
                        Point3d dashFrom = crv.PointAtLength(dashFromParameter);
                        // The on-mesh point is kept for the ProjectOnMesh snap below; the normal
                        // falls back to world Z when the query reports -1.
                        if (mesh.ClosestPoint(dashFrom, out Point3d dashFromOnMesh, out Vector3d dashFromNormal, stitching.ProjectionMaxDistance) == -1)
                            dashFromNormal = Vector3d.ZAxis;
                        bool buildDash = true;
                        double dashLength = pattern.Data[i];
                        double spaceLength = Math.Abs(pattern.Data[i + 1]);

                        // Example with EndSpace 0.2: at parameter 1 with dash 2, the dash spans
                        // 1.2 to 2.8 along the curve.
                        double dashEndOnCurve = curveLengthParameter + dashLength - stitching.EndSpace;
                        Point3d dashEnd = crv.PointAtEnd;
                        if (curveLengthParameter + dashLength < curveLength)
                            dashEnd = crv.PointAtLength(dashEndOnCurve);
                        if (mesh.ClosestPoint(dashEnd, out Point3d dashEndOnMesh, out Vector3d dashEndNormal, stitching.ProjectionMaxDistance) == -1)
                            dashEndNormal = Vector3d.ZAxis;
                        // In the end-of-curve case below, this flag is reassigned from the length
                        // test alone.
                        buildDash = !(dashFrom == Point3d.Unset || dashEnd == Point3d.Unset);
                        // A dash reaching the curve end is clamped to EndSpace before it and kept
                        // only if it is at least 0.01 long.
                        if (dashEnd == crv.PointAtEnd)
                        {
                            dashEndOnCurve = curveLength - stitching.EndSpace;
                            dashEnd = crv.PointAtLength(dashEndOnCurve);
                            buildDash = !(dashEndOnCurve < dashFromParameter + 0.01);
                        }

                        if (stitching.ProjectOnMesh)
                        {
                            // The snap happens after the closest-point query, so the trimmed curve
                            // positions decide which mesh points are used. A failed query leaves
                            // the curve points in place.
                            if (dashFromOnMesh != Point3d.Unset)
                                dashFrom = dashFromOnMesh;
                            if (dashEndOnMesh != Point3d.Unset)
                                dashEnd = dashEndOnMesh;
                        }

                        if (buildDash)
                            sewing.Append(BuildDash(stitching, dashFrom, dashEnd, dashFromNormal, dashEndNormal, index));
                        if (stitching.Holes)
                        {
                            double holeRadius = spaceLength;
                            Vector3d dashDir = dashEnd - dashFrom;
                            dashDir.Unitize();
                            // Hole radius defaults to the space length. A space wider than 1.5
                            // thread diameters instead gets two holes of radius ThreadDiam, placed
                            // 1.5 radii beyond both dash ends. These positions are measured from
                            // the possibly snapped endpoints.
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
                                // The first dash's hole sits one space behind its start; later
                                // holes sit midway to the previous dash end.
                                Point3d holeCenter = dashFrom - spaceLength * dashDir;
                                Vector3d holeNormal = dashFromNormal;
                                if (previousPrevDashEndPoint != Point3d.Unset)
                                {
                                    // After space there is hole
                                    holeCenter = 0.5 * (dashFrom + previousPrevDashEndPoint);
                                    holeNormal = 0.5 * (dashFromNormal + previousPrevDashEndNormal);
                                    holeNormal.Unitize();
                                }

                                double nextCurveLengthParameter = curveLengthParameter + dashLength + spaceLength;
                                bool lastDash = nextCurveLengthParameter >= curveLength;
                                // The final dash keeps its leading hole even when the dash was
                                // dropped as too short.
                                if ((buildDash || lastDash) && dashFrom != Point3d.Unset)
                                {
                                    // Eccentricity 0 selects the 1.76 stretch along the dash.
                                    holesMesh.Append(AddHolesToMesh(holeCenter, dashEnd - dashFrom, holeNormal, holeRadius, 0));
                                }
                            }
                        }

                        // The previous end is updated even for a dropped dash.
                        curveLengthParameter += dashLength + spaceLength;
                        previousPrevDashEndPoint = dashEnd;
                        previousPrevDashEndNormal = dashEndNormal;
                        if (buildDash)
                        {
                            StitchingPoints.Add(dashFrom);
                            StitchingPoints.Add(dashEnd);
                        }
                    }
                }
                else if (pattern.StitchingType == StitchingPattern.EType.Shape)
                {
                    // Shape repetitions start without EndSpace; each segment is trimmed below
                    // instead.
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
                        // Clamp the final repetition to the curve end and drop it if it would be
                        // shorter than 0.01.
                        if (dashEndOnCurve < dashFromParameter + 0.01)
                            buildDash = false;
                    }

                    if (mesh.ClosestPoint(dashFrom, out Point3d dashFromOnMesh, out Vector3d ptPrevNormal, stitching.ProjectionMaxDistance) == -1)
                        ptPrevNormal = Vector3d.ZAxis;
                    if (mesh.ClosestPoint(dashEnd, out Point3d dashEndOnMesh, out Vector3d ptNextNormal, stitching.ProjectionMaxDistance) == -1)
                        ptNextNormal = Vector3d.ZAxis;

                    if (dashFrom == Point3d.Unset || dashEnd == Point3d.Unset)
                        buildDash = false;
                    // The averaged end normals serve as the up direction for the plane's sideways
                    // axis.
                    Vector3d eccentricityDir = 0.5 * (ptPrevNormal + ptNextNormal);
                    // The cross product uses the on-mesh chord, even when the plane origin is the
                    // unsnapped curve point; the curve chord stands in when a query failed.
                    bool onMesh = dashFromOnMesh != Point3d.Unset && dashEndOnMesh != Point3d.Unset;
                    Vector3d normal = Vector3d.CrossProduct(eccentricityDir, onMesh ? dashEndOnMesh - dashFromOnMesh : dashEnd - dashFrom);

                    Plane holePlane = new Plane(dashFrom, dashEnd - dashFrom, normal);
                    // With ProjectOnMesh, the frame moves onto the mesh chord only when both end
                    // queries gave points; otherwise the curve chord frame stays.
                    if (stitching.ProjectOnMesh && onMesh)
                        holePlane = new Plane(dashFromOnMesh, dashEndOnMesh - dashFromOnMesh, normal);
                    for (int indexCurve = 0; indexCurve < pattern.ShapeCurves.Count; indexCurve++)
                    {
                        var curve = pattern.ShapeCurves[indexCurve];
                        if (buildDash)
                        {
                            for (int indexSegment = 0; indexSegment < curve.SegmentCount; indexSegment++)
                            {
                                // True only for the first segment of the whole stitch, where the
                                // start hole keeps factor 1.
                                bool firstElement = indexCurve == 0 && indexSegment == 0 && curveLengthParameter == 0;
                                var segment = curve.SegmentAt(indexSegment);
                                Point3d segmentFrom = holePlane.PointAt(segment.FromX, segment.FromY);
                                Point3d segmentTo = holePlane.PointAt(segment.ToX, segment.ToY);
                                Vector3d segDir = segmentTo - segmentFrom;
                                segDir.Unitize();
                                // Segments are trimmed before the mesh query, so snapping starts
                                // from the trimmed positions.
                                segmentFrom += stitching.EndSpace * segDir;
                                segmentTo -= stitching.EndSpace * segDir;

                                if (mesh.ClosestPoint(segmentFrom, out Point3d segmentFromOnMesh, out Vector3d dashFromNormal, stitching.ProjectionMaxDistance) == -1)
                                    dashFromNormal = Vector3d.ZAxis;
                                if (mesh.ClosestPoint(segmentTo, out Point3d segmentToOnMesh, out Vector3d ptToNormal, stitching.ProjectionMaxDistance) == -1)
                                    ptToNormal = Vector3d.ZAxis;

                                if (stitching.ProjectOnMesh)
                                {
                                    if (segmentFromOnMesh != Point3d.Unset)
                                        segmentFrom = segmentFromOnMesh;
                                    if (segmentToOnMesh != Point3d.Unset)
                                        segmentTo = segmentToOnMesh;
                                }

                                sewing.Append(BuildDash(stitching, segmentFrom, segmentTo, dashFromNormal, ptToNormal, index));
                                double holeRadius = stitching.ThreadDiam;
                                if (stitching.Holes && vecHolesInfo != null)
                                {
                                    double radius = holeRadius;
                                    var curveInfo = vecHolesInfo[indexCurve];
                                    // Two entries per segment: the even index is its start and the
                                    // odd index is its end.
                                    var holeInfo0 = curveInfo.m_holesInfo[indexSegment * 2];
                                    var holeInfo1 = curveInfo.m_holesInfo[indexSegment * 2 + 1];
                                    bool doFirstHole = holeInfo0.FirstNearby;
                                    bool doSecondHole = !holeInfo1.HasNearby;
                                    // The repetition counts as last when one thread diameter past
                                    // its end reaches the curve end; its final segment then always
                                    // gets the closing hole.
                                    bool lastDash = curveLengthParameter + shapeLen + radius >= curveLength;
                                    if (!doSecondHole && indexSegment == curve.SegmentCount - 1 && lastDash)
                                        doSecondHole = true;

                                    Vector3d dashDir = dashEnd - dashFrom;
                                    dashDir.Unitize();
                                    double endRadius = GetEndRadius(stitching);
                                    radius = stitching.ThreadDiam;
                                    // Hole centres sit GetEndRadius beyond the segment ends along
                                    // the segment direction.
                                    Point3d holePointStart = segmentFrom - segDir * endRadius;
                                    Point3d holePointEnd = segmentTo + segDir * endRadius;
                                    if (doFirstHole)
                                    {
                                        double nearbyOffsetFactor = 1;
                                        // The start hole moves back by half the nearby offset,
                                        // with X along the segment and Y along the start normal. A
                                        // large offset away from the first element switches it to
                                        // the 1.76 stretch.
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
                                        // Factor 1 makes the end hole a plain circle.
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
            // An empty thread mesh gives null, while a created holesMesh is still passed out.
            if (sewing.Faces.Count == 0)
                return null;
            holesMesh?.FaceNormals.ComputeFaceNormals();
            sewing.FaceNormals.ComputeFaceNormals();

            return sewing;
        }
    }
}
