/*
 * Static helpers for scalar interpolation, clamping and remapping, plus geometry routines on
 * RhinoCommon curves, meshes and surfaces, and a few list extensions. The easing functions all
 * route through Hermite and differ only in the tangents they pass. The two curve-on-mesh builders
 * share one pipeline: build a curve from the points, skip pulling for large meshes when asked,
 * pull to the mesh, then refit. MovePlaneUnderObject relies on GetPlaneClosestPoint for non-curve
 * geometry. Nothing here holds state, so calls may come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Curve = Rhino.Geometry.Curve;
using Point2d = Rhino.Geometry.Point2d;
using Point3d = Rhino.Geometry.Point3d;

namespace Callavo
{
    public static class MathUtils
    {
        #region Math 

        public const double HalfPi = 1.57079632679;
        public const double ThreeHalfPi = 4.71238898038;
        public const double Sqrt3 = 1.732050807568877;

        /// <summary>
        /// Cubic Hermite interpolation from value1 to value2 with end slopes tangent1 and tangent2.
        /// amount is clamped at the ends, so amount at or below 0 returns value1 and amount at or
        /// above 1 returns value2 exactly.
        /// </summary>
        public static double Hermite(double value1, double tangent1, double value2, double tangent2, double amount)
        {
            double v1 = value1;
            double v2 = value2;
            double t1 = tangent1;
            double t2 = tangent2;
            double s = amount;
            double result;
            double sCube = s * s * s;
            double sSquared = s * s;

            if (amount <= 0.0)
            {
                result = value1;
            }
            else if (amount >= 1.0)
            {
                result = value2;
            }
            else
            {
                // Expanded Hermite basis. For v1=0, v2=10, both tangents 0 and s=0.5 it gives
                // (-20)·0.125 + 30·0.25 + 0 = 5, the midpoint.
                result = (2 * v1 - 2 * v2 + t2 + t1) * sCube +
                    (3 * v2 - 3 * v1 - 2 * t1 - t2) * sSquared +
                    t1 * s + v1;
            }
            return result;
        }

        public static double Cbrt(double number)
        {
            // Returns the cube root rounded up to a whole number, e.g. 10 gives about 2.154 and
            // then 3.
            return Math.Ceiling(Math.Pow(number, 1.0 / 3.0));
        }

        /// <summary>
        /// Checks the given value against the range, returns the closer side if out of domain.
        /// </summary>
        /// <param name="min">Lower boundary of the domain.</param>
        /// <param name="max">Upper boundary of the domain.</param>
        /// <param name="val">Value to check.</param>
        /// <returns>Checked value.</returns>
        public static double Clamp(double min, double max, double val)
        {
            // max is applied before min, so if min is greater than max the result is min. For
            // example, Clamp(0, 1, 5) gives 1 and Clamp(0, 1, -2) gives 0.
            val = val > max ? max : val;
            val = val < min ? min : val;
            return val;
        }

        /// <summary>
        /// Same max-then-min order as the double overload.
        /// </summary>
        public static float Clamp(float min, float max, float val)
        {
            val = val > max ? max : val;
            val = val < min ? min : val;
            return val;
        }

        public static int Clamp(int min, int max, int val)
        {
            val = val > max ? max : val;
            val = val < min ? min : val;
            return val;
        }

        public static double Lerp(double value1, double value2, double amount)
        {
            // Unclamped, so amounts outside 0..1 extrapolate: Lerp(2, 4, 1.5) gives 5.
            return value1 + (value2 - value1) * amount; ;
        }

        public static int Lerp(byte value1, byte value2, double amount)
        {
            // Convert.ToInt32 rounds half to even, so Lerp(0, 5, 0.5) = 2.5 becomes 2, while
            // Lerp(0, 7, 0.5) = 3.5 becomes 4.
            return Convert.ToInt32(value1 + (value2 - value1) * amount);
        }

        public static Point3d Lerp(Point3d value1, Point3d value2, double amount)
        {
            // Componentwise Lerp, also unclamped.
            return new Point3d(
                Lerp(value1.X, value2.X, amount),
                Lerp(value1.Y, value2.Y, amount),
                Lerp(value1.Z, value2.Z, amount)
                );
        }

        public static double SmoothStep(double fst, double snd, double amount)
        {
            // Zero tangents at both ends give the 3s²−2s³ ease, and Hermite clamps amount.
            return Hermite(fst, 0, snd, 0, amount);
        }

        public static double Ramp(double fst, double snd, double amount)
        {
            // A start slope of 0 and an end slope of 3·(snd−fst) reduce to fst + (snd−fst)·s³, so
            // Ramp(0, 1, 0.5) = 0.125.
            var diff = (snd - fst) * 3;
            return Hermite(fst, 0, snd, diff, amount);
        }

        public static double InverseRamp(double fst, double snd, double amount)
        {
            // Mirror of Ramp with start slope 3·(snd−fst) and end slope 0, giving fst +
            // (snd−fst)·(1−(1−s)³), so InverseRamp(0, 1, 0.5) = 0.875.
            var diff = (snd - fst) * 3;
            return Hermite(fst, diff, snd, 0, amount);
        }

        public static Point3d SmoothStep(Point3d fst, Point3d snd, double amount)
        {
            // Applies the same zero-tangent ease to each coordinate independently.
            return new Point3d(
                Hermite(fst.X, 0, snd.X, 0, amount),
                Hermite(fst.Y, 0, snd.Y, 0, amount),
                Hermite(fst.Z, 0, snd.Z, 0, amount)
                );
        }

        /// <summary>
        /// Spherical interpolation of the two points taken as vectors from the world origin. Points
        /// within tolerance of each other return fst before any angle is computed.
        /// </summary>
        public static Point3d Slerp(Point3d fst, Point3d snd, double amount, double tolerance = 0.001)
        {
            if (fst.EpsilonEquals(snd, tolerance))
                return fst;

            // Clamped here, unlike Lerp.
            amount = Clamp(0, 1, amount);
            double angle = Vector3d.VectorAngle((Vector3d)fst, (Vector3d)snd);
            double temp = Math.Sin(angle);

            var eps = 20;

            // When any coordinate of snd is within 20 of zero, the angle is measured again after
            // shifting both points by 1000 on every axis. Only angle and its sine change, and the
            // weights below still combine the unshifted fst and snd.
            if (RhinoMath.EpsilonEquals(snd.X, 0, eps) ||
                RhinoMath.EpsilonEquals(snd.Y, 0, eps) ||
                RhinoMath.EpsilonEquals(snd.Z, 0, eps))
            {
                var t = Transform.Translation(1000, 1000, 1000);
                var fst_ = new Point3d(fst);
                var snd_ = new Point3d(snd);
                fst_.Transform(t);
                snd_.Transform(t);

                var v1 = (Vector3d)fst_;
                var v2 = (Vector3d)snd_;

                angle = Vector3d.VectorAngle(v1, v2);
                temp = Math.Sin(angle);
            }

            // Slerp weights are sin((1−t)θ)/sinθ and sin(tθ)/sinθ. At t=0 they are 1 and 0, which
            // returns fst, and at t=1 they return snd.
            var temp_0 = 1 / temp;
            var temp_1 = Math.Sin((1 - amount) * angle) * temp_0;
            var temp_2 = Math.Sin(amount * angle) * temp_0;
            var interpolatedPoint = temp_1 * fst + temp_2 * snd;
            return interpolatedPoint;
        }

        /// <summary>
        /// Sign function to calculate the sign of the determinant.
        /// </summary>
        /// <param name="p1">Vertex 1.</param>
        /// <param name="p2">Vertex 2.</param>
        /// <param name="p3">Vertex 3.</param>
        /// <returns></returns>
        public static float Sign(Point2f p1, Point2f p2, Point2f p3)
        {
            // Cross product of p1−p3 and p2−p3. Its sign tells which side of the line through p3
            // and p2 the point p1 lies on, and zero means the three are collinear.
            return (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);
        }

        /// <summary>
        /// Method to check if a point is in the given triangle.
        /// </summary>
        /// <param name="pt">2D point.</param>
        /// <param name="v1">Vertex 1.</param>
        /// <param name="v2">Vertex 2.</param>
        /// <param name="v3">Vertex 3.</param>
        /// <returns></returns>
        public static bool PointInTriangle(Point2f pt, Point2f v1, Point2f v2, Point2f v3)
        {
            float d1, d2, d3;
            bool has_neg, has_pos;

            d1 = Sign(pt, v1, v2);
            d2 = Sign(pt, v2, v3);
            d3 = Sign(pt, v3, v1);

            // The point is inside when no two signs disagree, which works for either vertex
            // winding. A zero on an edge counts as agreeing, so border points return true.
            has_neg = (d1 < 0) || (d2 < 0) || (d3 < 0);
            has_pos = (d1 > 0) || (d2 > 0) || (d3 > 0);

            return !(has_neg && has_pos);
        }

        /// <summary>
        /// Returns null for fewer than two points or when Rhino cannot build the interpolated
        /// curve.
        /// </summary>
        public static Curve InterpolateOnMesh(Mesh mesh, List<Point3d> points, int degree, CurveKnotStyle knotStyle, double tolerance,
            int meshPullTol = -1)
        {
            if (points.Count <= 1)
                return null;

            Curve interpolatedCurve = null;

            // Create initial curve
            bool isPeriodic = points[0].DistanceTo(points[points.Count - 1]) < tolerance;
            // When the ends lie closer than tolerance, ChordPeriodic is used and overrides the
            // knotStyle argument.
            if (isPeriodic)
                interpolatedCurve = Curve.CreateInterpolatedCurve(points, degree, CurveKnotStyle.ChordPeriodic);
            else
                interpolatedCurve = Curve.CreateInterpolatedCurve(points, degree, knotStyle);

            if (interpolatedCurve == null)
                return null;

            // If the number of mesh vertices exceeds "meshPullThreshold" don't do the pulling.
            if (meshPullTol > -1 && mesh.Vertices.Count > meshPullTol)
                return interpolatedCurve;

            // Pull curve to mesh
            var polyline = interpolatedCurve.PullToMesh(mesh, tolerance);

            // Only do geometric fairing if we have a non-polyline
            Curve fairedCurve = polyline;
            // Fit reuses the pull tolerance with an angle tolerance of π radians, and degree 1
            // keeps the pulled result as it is.
            if (degree > 1)
                fairedCurve = polyline.Fit(degree, tolerance, Math.PI);

            return fairedCurve;
        }



        /// <summary>
        /// Same pipeline as InterpolateOnMesh, but the points act as control points, so the curve
        /// need not pass through the inner ones. No closed-list check is made here.
        /// </summary>
        public static Curve CreateControlPointCurveOnMesh(Mesh mesh, List<Point3d> points, int degree, double tolerance,
            int meshPullTol = -1)
        {
            if (points.Count <= 1)
                return null;

            Curve controlPointCurve = null;
            controlPointCurve = Curve.CreateControlPointCurve(points, degree);

            if (controlPointCurve == null)
                return null;

            // If the number of mesh vertices exceeds "meshPullThreshold" don't do the pulling.
            if (meshPullTol > -1 && mesh.Vertices.Count > meshPullTol)
                return controlPointCurve;

            // Pull curve to mesh
            var polyline = controlPointCurve.PullToMesh(mesh, tolerance);

            // Only do geometric fairing if we have a non-polyline
            Curve fairedCurve = polyline;
            if (degree > 1)
                fairedCurve = polyline.Fit(degree, tolerance, Math.PI);

            return fairedCurve;
        }

        public static void MovePlaneUnderObject(ref Plane plane, GeometryBase objgeo)
        {
            // The box is computed in the plane's coordinates, so PointAt(0.5, 0.5, 0) is the
            // centre of the box face lowest along the plane normal. This point is the origin used
            // when the steps below find nothing.
            objgeo.GetBoundingBox(plane, out Box objBox);
            plane.Origin = objBox.PointAt(0.5, 0.5, 0);
            
            if (objgeo is Curve c)
            {
                // For curves, the first curve–plane intersection at tolerance 0.1 replaces the box
                // point when there is one.
                var intersection = Intersection.CurvePlane(c, plane, 0.1);
                if (intersection != null && intersection.Count > 0)
                    plane.Origin = intersection[0].PointA;
            }
            else
            {
                // Other geometry is meshed, and the origin moves to the lowest mesh vertices. If
                // meshing gives null or a non-Mesh, the box point stays.
                var mesh = MeshUtils.ToMesh(objgeo);
                if (mesh != null && mesh is Mesh meshObj)
                    plane.Origin = GetPlaneClosestPoint(meshObj, plane);
            }
        }

        /// <summary>
        /// Plane.DistanceTo is signed, so this keeps the vertices with the smallest signed
        /// distance, the lowest along the plane normal, rather than the nearest in absolute terms.
        /// </summary>
        public static Point3d GetPlaneClosestPoint(Mesh mesh, Plane plane, double tol = 0.01)
        {
            double closestCoord = double.MaxValue;
            List<Point3d> closestPts = new List<Point3d>();

            Point3d closestPoint;
            int pointsCount;
            foreach (Point3f pt in mesh.Vertices)
            {
                // Get the distance between the mesh grid vertex and the plane.
                double distPlane = plane.DistanceTo((Point3d)pt);
                // If the  normalized distance is equal to the closest one, store it as a close point result.
                // This will avoid getting stubborn results and will be able to take into account symmetrical results.
                if (RhinoMath.EpsilonEquals(distPlane, closestCoord, tol))
                    closestPts.Add(pt);

                else if (distPlane < closestCoord)
                {
                    // A lower vertex that is not within tol restarts the tie list. Ties are always
                    // compared against the value that started the list, since an added tie does
                    // not lower closestCoord.
                    closestPts = new List<Point3d>();
                    closestCoord = distPlane;
                    closestPts.Add(pt);
                }
            }

            if (closestPts.Count == 1)
                return closestPts[0];

            // Tied vertices are averaged, so (0,0,0) and (2,0,0) give (1,0,0). An empty mesh
            // leaves the list empty and returns the world origin.
            closestPoint = new Point3d(0, 0, 0);
            pointsCount = closestPts.Count;
            foreach (Point3d pt in closestPts)
            {
                closestPoint.X += pt.X / pointsCount;
                closestPoint.Y += pt.Y / pointsCount;
                closestPoint.Z += pt.Z / pointsCount;
            }
            return closestPoint;
        }

        public static List<Point3d> GetEquispacedPointsOnCurve(Curve curve, double pointsPerLength)
        {
            var crvLen = curve.GetLength();
            // The count is rounded from length times density and raised to 3 if lower. For
            // example, length 10 at 0.5 per unit gives 5 points at lengths 0, 2.5, 5, 7.5 and 10,
            // with both ends included.
            int pointCount = (int)Math.Round(crvLen * pointsPerLength);
            if (pointCount <= 2)
                pointCount = 3;

            List<Point3d> equispacedPts = new List<Point3d>();

            for (int i = 0; i < pointCount; i++)
            {
                var pt = curve.PointAtLength(i * crvLen / (pointCount - 1));
                equispacedPts.Add(pt);
            }

            return equispacedPts;
        }

        public static List<Point3d> GetClusteredGrevillePoints(NurbsCurve nurbs, double pointsPerLenUnit)
        {
            var grevillePoints = nurbs.GrevillePoints();
            var len = nurbs.GetLength();
            var totalPoints = pointsPerLenUnit * len;
            // stride is the rounded ratio of available Greville points to wanted points, and a
            // stride of 1 also returns every point.
            int stride = (int)Math.Round((double)grevillePoints.Count / totalPoints);
            // A stride of 0 means more points wanted than exist, so all points are returned.
            if (stride <= 1)
                return new List<Point3d>(grevillePoints);

            // Integer division. With 20 Greville points, length 10 and 0.5 per unit, 5 points are
            // wanted and the stride is 4. That picks indices 0, 4, 8, 12 and 16, then appends the
            // last point, 19, for 6 in all.
            totalPoints = grevillePoints.Count / stride;

            var points = new List<Point3d>();
            for (int i = 0; i < totalPoints; i++)
            {
                var pt = grevillePoints[i * stride];
                points.Add(pt);
            }
            points.Add(grevillePoints[grevillePoints.Count - 1]);

            return points;
        }

        public static double GetMaxDistanceCurveMesh(Curve curve, Mesh mesh, double tol)
        {
            // Samples the curve about every tol units, ends included. A curve shorter than tol is
            // sampled at its ends only.
            double[] crvLengths = curve.DivideByLength(tol, true);
            if (crvLengths == null)
                crvLengths = new[] { curve.Domain.T0, curve.Domain.T1 };
            // The values from DivideByLength are curve parameters, which PointAt below consumes.
            // The result is the largest distance from any sample to its closest mesh point.
            double maxDist = double.MinValue;

            foreach (var length in crvLengths)
            {
                var pt = curve.PointAt(length);
                var closestPt = mesh.ClosestPoint(pt);
                var dist = pt.DistanceTo(closestPt);
                if (dist > maxDist)
                    maxDist = dist;
            }

            return maxDist;
        }

        /// <summary>
        /// It snaps a list of points to a target mesh, given a max distance. If any of the points is not within max distance, it
        /// returns the number of points that failed to snap.
        /// </summary>
        /// <param name="targetMesh">Mesh to snap points to.</param>
        /// <param name="pts">List of points to snap to mesh.</param>
        /// <param name="maxDistance">Max distance between point and mesh.</param>
        /// <returns>0 if success, number of unsnapped points otherwise.</returns>
        public static int SnapPoints(Mesh targetMesh, ref List<Point3d> pts, double maxDistance)
        {
            int unsnappedPoints = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                // A point farther than maxDistance gets no mesh point and keeps its position. The
                // list is edited in place, so snapped and unsnapped points stay mixed in their
                // original order.
                var meshPoint = targetMesh.ClosestMeshPoint(pts[i], maxDistance);
                if (meshPoint == null)
                {
                    unsnappedPoints++;
                    continue;
                }
                pts[i] = targetMesh.PointAt(meshPoint);
            }
            return unsnappedPoints;
        }

        /// <summary>
        /// Linearly remaps data so its smallest value maps to min and its largest to max, e.g. {2,
        /// 4, 6} into 0..1 gives {0, 0.5, 1}. A new array is returned and data is left unchanged.
        /// </summary>
        public static double[] Linearize(double[] data, double min, double max)
        {
            double oldMin = double.MaxValue;
            double oldMax = double.MinValue;

            for (var i = 0; i < data.Length; i++)
            {
                if (data[i] > oldMax) oldMax = data[i];
                if (data[i] < oldMin) oldMin = data[i];
            }

            var newDomain = max - min;
            var invOldSpan = 1.0 / (oldMax - oldMin);
            var result = new double[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                var tmp = (data[i] - oldMin) * invOldSpan;
                result[i] = tmp * newDomain + min;
            }
            return result;
        }

        #endregion

        #region Mesh additions

        public static BoundingBox GetBoundingBox(this MeshFace face, Mesh origin)
        {
            // Triangles use vertices A, B and C only, and a quad adds D.
            var bbox = new BoundingBox(new[] { origin.Vertices[face.A], origin.Vertices[face.B], origin.Vertices[face.C] });
            if (face.IsQuad)
            {
                bbox.Union(origin.Vertices[face.D]);
            }

            return bbox;
        }

        /// <summary>
        /// Collects every face touching any vertex of faceId, so faces meeting only at a corner
        /// count as neighbours. The HashSet drops repeats, and the face itself is removed at the
        /// end.
        /// </summary>
        public static HashSet<int> GetNeighbourFaces(Mesh mesh, int faceId)
        {
            // Topology vertices merge coincident mesh vertices, so faces across unwelded seams are
            // found as well.
            var faceIndices = mesh.TopologyVertices.IndicesFromFace(faceId);
            var neighbourFaces = new HashSet<int>();
            for (var i = 0; i < faceIndices.Length; i++)
            {
                var connectedFaces = mesh.TopologyVertices.ConnectedFaces(faceIndices[i]);
                for (var j = 0; j < connectedFaces.Length; ++j)
                {
                    neighbourFaces.Add(connectedFaces[j]);
                }
            }

            neighbourFaces.Remove(faceId);
            return neighbourFaces;
        }

        public static bool FacesAreCoplanar(Mesh mesh, int idA, int idB, double tol)
        {
            // A face is never reported coplanar with itself.
            if (idA == idB)
                return false;

            MeshFace face_1 = mesh.Faces[idA];
            MeshFace face_2 = mesh.Faces[idB];

            // Planes come from the first three vertices, so a quad's D vertex is ignored.
            Plane f1Plane = new Plane(mesh.Vertices[face_1.A], mesh.Vertices[face_1.B], mesh.Vertices[face_1.C]);
            Plane f2Plane = new Plane(mesh.Vertices[face_2.A], mesh.Vertices[face_2.B], mesh.Vertices[face_2.C]);

            // Test that the faces are top-down and parallel.
            var dist = f1Plane.Origin - f2Plane.Origin;
            dist.Unitize();

            // The unit direction between the plane origins must be nearly perpendicular to face
            // 1's normal, meaning face 2's origin lies near face 1's plane. Here tol bounds a dot
            // product, while IsParallelTo below uses it as an angle.
            bool isTopDown = Math.Abs(dist * f1Plane.Normal) < tol;
            // IsParallelTo returns 1 for parallel and −1 for antiparallel, so opposite-facing
            // normals also pass.
            bool isParallel = f1Plane.Normal.IsParallelTo(f2Plane.Normal, tol) != 0;

            return isTopDown && isParallel;
        }

        #endregion

        #region List Utilities

        public static T Min<T>(this List<T> list) where T : IComparable
        {
            // An empty list returns default(T), and on ties the earliest item wins.
            if (list.Count == 0)
                return default(T);

            var fst = list[0];
            foreach (var item in list)
            {
                if (item.CompareTo(fst) < 0)
                    fst = item;
            }
            return fst;
        }

        public static T Max<T>(this List<T> list) where T : IComparable
        {
            // An empty list returns default(T), and on ties the earliest item wins.
            if (list.Count == 0)
                return default(T);

            var fst = list[0];
            foreach (var item in list)
            {
                if (item.CompareTo(fst) > 0)
                    fst = item;
            }
            return fst;
        }

        public static int ArgMax<T>(this List<T> list) where T : IComparable
        {
            // Returns the index of the first largest item, or −1 for an empty list.
            if (list.Count == 0)
                return -1;

            var fst = list[0];
            int idx = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (item.CompareTo(fst) > 0)
                {
                    fst = item;
                    idx = i;
                }
            }
            return idx;
        }

        public static void Swap<T>(ref T fst, ref T snd)
        {
            var tmp = fst;
            fst = snd;
            snd = tmp;
        }

        /// <summary>
        /// Returns the item with the highest measured value.
        /// </summary>
        /// <typeparam name="T"> Any type. </typeparam>
        /// <param name="values"> Any list of items. </param>
        /// <param name="measurer"> The key extractor to apply. For example: x => x.Cost returns the cost of the item that we are checking. </param>
        /// <returns> The Maximum value of the item that we want using the operation above. For example; being x.Cost returns the highest  cost item of the list. </returns>
        public static T GetArgMax<T>(this IEnumerable<T> values, Func<T, double> measurer)
              where T : class
        {
            if (values == null)
                return null;

            // An empty sequence returns null. Items whose measure is NaN or double.MinValue are
            // never picked, and ties keep the earliest item.
            double minMaxSoFar = double.MinValue;
            var bestSoFar = default(T);

            foreach (var item in values)
            {
                var thisResult = measurer(item);
                if (thisResult > minMaxSoFar)
                {
                    minMaxSoFar = thisResult;
                    bestSoFar = item;
                }
            }

            return bestSoFar;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<Point3d> SubdivideSurface(Surface surf, int uSplit, int vSplit)
        {
            // Samples a uSplit × vSplit grid over the full domain with both ends included. v
            // varies fastest, so sample (i, j) sits at index i·vSplit + j. For a 0..1 domain, 3 ×
            // 2 gives u = 0, 0.5, 1 and v = 0, 1.
            var uDom = surf.Domain(0);
            var vDom = surf.Domain(1);

            var uSpacing = uDom.Length / (uSplit - 1);
            var vSpacing = vDom.Length / (vSplit - 1);

            var pts = new List<Point3d>();

            var u = uDom.T0;
            for (var uVal = 0; uVal < uSplit; ++uVal)
            {
                var v = vDom.T0;
                for (var vVal = 0; vVal < vSplit; ++vVal)
                {
                    // Compute surface point.
                    var pt = surf.PointAt(u, v);
                    pts.Add(pt);

                    // Parameters are built by repeated addition, so the last sample may differ
                    // from T1 by rounding.
                    v += vSpacing;
                }

                u += uSpacing;
            }

            return pts;
        }
        
        public static Transform Align(Point3d pt0, Point3d pt1, Point3d tg0, Point3d tg1, Plane alignPlane)
        {
            // Maps segment tg0–tg1 onto pt0–pt1. It first translates tg0 onto pt0, then rotates
            // about pt0 around the plane normal by minus the angle from pt's direction to tg's,
            // measured in alignPlane.
            var toOrigin = Transform.Translation(pt0 - tg0);
            var rotAngle = Vector3d.VectorAngle(pt1 - pt0, tg1 - tg0, alignPlane);
            var rot = Transform.Rotation(-rotAngle, alignPlane.Normal, pt0);
            // Transform products apply right to left, so the translation happens before the
            // rotation.
            return rot * toOrigin;
        }

        public static double StandardDeviation(IEnumerable<double> values)
        {
            var stdDev = 0.0;
            if (values.Any())
            {
                var avg = values.Average();
                var sumD = values.Sum(d => Math.Pow(d - avg, 2));
                // Sample standard deviation, dividing by n−1. An empty sequence gives 0, and
                // values is enumerated several times.
                stdDev = Math.Sqrt((sumD) / (values.Count() - 1));
            }

            return stdDev;
        }

        #endregion
    }
}
