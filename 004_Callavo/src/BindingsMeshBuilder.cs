/*
 * Builds quad binding meshes that join two meshes along their two polyline edge curves. Create
 * first runs Initialize, which checks the inputs, turns the second edge to run the same way as the
 * first, trims each polyline's ends, records the larger segment count and fits a cubic
 * interpolated curve to each edge. It then builds a single tween curve between the two edges,
 * refits it if it comes back as a polyline, and hands it to BuildConnectionPoints and then
 * BuildBindings. AddVertex, GetZdirection, DecideNormalSign and GetMountY serve that construction,
 * sharing m_rTrees, m_ptsConnections and the pattern's control points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Callavo
{
    /// <summary>
    /// BindingsMeshBuilder is the builder class that computes quad meshes between
    /// two meshes and two curves.
    /// </summary>
    public partial class BindingsMeshBuilder
    {
        const double EdgeTol = 0.00001;
        readonly double m_modelTolerance, m_angleTolerance;
        readonly BindingsPattern m_bindingsPattern;
        int m_numSampling;
        /// <summary>
        /// One search tree per side, indexed by iSide in AddVertex; it maps positions to vertex
        /// indices of the connection mesh.
        /// </summary>
        List<RTree> m_rTrees;
        Mesh[] m_bindingMeshes;
        Curve[] m_stitchingCurve;

        /// <summary>
        /// returns the built mesh
        /// </summary>
        public Mesh[] BindingsMeshes { get => m_bindingMeshes; }
        public Curve[] StitchingCurve { get => m_stitchingCurve; }

        #region inputs
        /// <summary>
        /// The default is replaced in the constructor by 500 × model tolerance, for example 0.001 →
        /// 0.5, and is used as the minimum end spacing in GetCleanPolyline.
        /// </summary>
        double m_tol = 0.01;
        Mesh[] m_meshes = new Mesh[2];
        Curve[] m_edgeCurves = new Curve[2];
        /// <summary>
        /// Filled by Initialize with degree-3 curves interpolated through each cleaned edge
        /// polyline.
        /// </summary>
        Curve[] m_splineCurves = new Curve[2];
        /// <summary>
        /// One list per side of (point, point, flag) entries; GetZdirection reads Item1 as the
        /// position and Item3 as the flag.
        /// </summary>
        List<Tuple<Point3d, Point3d, bool>>[] m_ptsConnections = new List<Tuple<Point3d, Point3d, bool>>[] { new List<Tuple<Point3d, Point3d, bool>>(), new List<Tuple<Point3d, Point3d, bool>>() };

        /// <summary>
        /// Whether to join the bindings mesh to the top mesh
        /// </summary>
        public bool JoinToMesh { get; set; } = true;

        /// <summary>
        /// The depth of the bindings
        /// </summary>
        public double Depth { get; set; } = 1;
        #endregion

        /// <summary>
        /// Constructor for BindingsMeshBuilder.
        /// </summary>
        /// <param name="modeltolerance">Model tolerance</param>
        /// <param name="angletolerance">Angle tolerance</param>
        /// <param name="bindingsPattern">The bindings pattern</param>
        /// <param name="meshes">The two meshes that will be connected by the bindings</param>
        /// <param name="curves">The two curves that will be used to determine the curviness of the stitching.</param>
        public BindingsMeshBuilder(double modeltolerance,
            double angletolerance,
            BindingsPattern bindingsPattern, 
            Mesh[] meshes, 
            Curve[] curves)
        {
            m_modelTolerance = modeltolerance;
            m_angleTolerance = angletolerance;
            m_tol = modeltolerance * 500;
            m_bindingsPattern = bindingsPattern;
            m_meshes = meshes;
            // The array is kept by reference, so Initialize's reversal and polyline replacement
            // also change the caller's array and curve object.
            m_edgeCurves = curves;
        }

        /// <summary>
        /// Creates the quad mesh.
        /// </summary>
        /// <returns>True if mesh building was successful, false otherwise.</returns>
        public bool Create()
        {
            m_bindingMeshes = null;
            m_stitchingCurve = null;
            if (!Initialize())
                return false;
            // find the tween curve
            Curve[] tweenCrvs = Curve.CreateTweenCurvesWithSampling(m_edgeCurves[0], m_edgeCurves[1], 1, m_numSampling*2, 0);
            // Exactly one tween curve is expected; null or any other count fails the build.
            if (tweenCrvs == null || tweenCrvs.Length!=1)
                return false;
            Curve tweenCrv = tweenCrvs[0];
            if(tweenCrv.IsPolyline())
            {
                // A polyline tween is sampled back into points and refitted as a degree-3
                // interpolated curve, so later steps get a smooth curve.
                tweenCrv = Curve.CreateInterpolatedCurve(tweenCrv.ToPolyline(m_modelTolerance, m_angleTolerance, 0, 0).ToPolyline(), 3);
                if (tweenCrv == null)
                    return false;
            }
            BuildConnectionPoints(tweenCrv);
            BuildBindings();
            return true;
        }

        /// <summary>
        /// Returns the connection-mesh vertex index for point pt on side iSide at pattern step k,
        /// reusing a nearby vertex where allowed. With a model tolerance of 0.001 the reuse radius
        /// is 0.1.
        /// </summary>
        int AddVertex(Point3d pt, Mesh connMesh, RTree connTree, int iSide, int k)
        {
            int iVtx = -1;
            double tolDist = m_modelTolerance*100;
            if (JoinToMesh && k == 0)
            {
                // At k == 0, when joining is on, the side tree is searched first; the callback
                // overwrites iVtx on every hit, so the last hit reported wins.
                m_rTrees[iSide].Search(new Sphere(pt, tolDist), (s, e) =>
                {
                    iVtx = e.Id;
                });
            }
            int nCtrlPts = m_bindingsPattern.ControlPoints[iSide].Count;
            if (iVtx == -1)
            {
                int count = 0;
                var found = false;
                // Only the two ends of the pattern (k == 0 or k == number of control points) may
                // share vertices through connTree; the first hit is used and its distance is
                // checked again.
                if (k == 0 || k == nCtrlPts)
                {
                    connTree.Search(new Sphere(pt, tolDist), (s, e) =>
                    {
                        if (count == 0)
                        {
                            iVtx = e.Id;
                            var vtx = connMesh.Vertices[iVtx];
                            found = vtx.DistanceTo((Point3f)pt) < tolDist;
                        }
                        count++;
                    });
                }
                if (!found)
                {
                    // With no match, a new vertex is added and indexed in connTree, and, for k ==
                    // 0, also in the side tree so later calls on this side can join to it.
                    iVtx = connMesh.Vertices.Add(pt);
                    connTree.Insert(connMesh.Vertices[iVtx], iVtx);
                    if (k == 0)
                        m_rTrees[iSide].Insert(pt, iVtx);
                }
            }
            return iVtx;
        }
        /// <summary>
        /// Returns the unit direction along side's connection points at index j: a forward
        /// difference to entry j + 1, or a backward difference from j − 1 only when entry j is the
        /// last one and its flag is set.
        /// </summary>
        Vector3d GetZdirection(Point3d thisPoint, int j, int side)
        {
            var pConnections = m_ptsConnections[side];
            Vector3d vecZ = new Vector3d();
            if (!pConnections[j].Item3 || j < (pConnections.Count - 1))
            {
                vecZ = pConnections[j + 1].Item1 - pConnections[j].Item1;
            }
            else
            {
                vecZ = pConnections[j].Item1 - pConnections[j - 1].Item1;
            }
            vecZ.Unitize();
            return vecZ;
        }

        /// <summary>
        /// Returns 1 if a point stepped sideways from point, along meshNormal × zDir, still lies
        /// within tol of the first mesh, otherwise -1, telling which way that cross product points
        /// over the surface.
        /// </summary>
        int DecideNormalSign(Point3d point, Vector3d zDir, double tol = .1)
        {
            
            var mesh = m_meshes[0];
            var pointOnMesh = m_meshes[0].ClosestMeshPoint(point, 0);

            var meshNormal = MeshUtils.GetFaceNormal(mesh, pointOnMesh.FaceIndex);
            var edgeIds = mesh.TopologyEdges.GetEdgesForFace(pointOnMesh.FaceIndex);
            double maxLength = double.MinValue;
            for (int i = 0; i < edgeIds.Length; i++)
            {
                var length = mesh.TopologyEdges.EdgeLine(edgeIds[i]).Length;
                if (length > maxLength)
                {
                    maxLength = length;
                }

            }
            // The step is 20% of the face's longest edge, for example 1.0 for a 5-unit edge.
            // PointAtLength measures along the line's direction, so the step does not depend on
            // the cross product's magnitude.
            var reducedLength = maxLength * 0.2;
            var testLine = new Line(point, Vector3d.CrossProduct(meshNormal, zDir) * reducedLength);
            var testPoint = testLine.PointAtLength(reducedLength);
            var meshPointOriginal = mesh.ClosestMeshPoint(testPoint, tol);
            if (meshPointOriginal != null)
                return 1;
            return -1;
        }

        bool Initialize()
        {
            // The array is allocated before validation, so after a failed Initialize
            // BindingsMeshes returns two null slots rather than null.
            m_bindingMeshes = new Mesh[2];
            if (m_meshes == null || m_meshes.Length != 2 || m_meshes[0] == null || m_meshes[1] == null)
                return false;
            if (m_edgeCurves == null || m_edgeCurves.Length != 2 || m_edgeCurves[0] == null || m_edgeCurves[1] == null)
                return false;
            // If the first edge's start is closer to the second edge's end than to its start, the
            // second edge is reversed so both run the same way.
            if (m_edgeCurves[0].PointAtStart.DistanceTo(m_edgeCurves[1].PointAtStart) > m_edgeCurves[0].PointAtStart.DistanceTo(m_edgeCurves[1].PointAtEnd))
            {
                m_edgeCurves[1].Reverse();
            }

            for (int i = 0; i < 2; i++)
            {
                // Only PolylineCurve edges are accepted; any other curve type makes Initialize
                // fail.
                if (m_edgeCurves[i] is PolylineCurve pCurve)
                {
                    m_edgeCurves[i] = GetCleanPolyline(pCurve, m_tol);
                    
                }
                else
                {
                    return false;
                }
            }
            m_numSampling = 0;
            int k = 0;
            foreach (var curve in m_edgeCurves)
            {
                if (curve is PolylineCurve polyCurve)
                {
                    var polyline = polyCurve.ToPolyline();
                    // m_numSampling becomes the larger segment count of the two edges.
                    m_numSampling = Math.Max(polyline.Count - 1, m_numSampling);
                    m_splineCurves[k] = Curve.CreateInterpolatedCurve(polyline, 3);
                    k += 1;
                }
                else
                {
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Keeps every interior point and drops an end point that lies closer than tol to its
        /// neighbour. With tol 0.5, points (0,0),(0.001,0),(1,0),(2,0) give (0.001,0),(1,0),(2,0);
        /// curves with fewer than three points are returned unchanged.
        /// </summary>
        PolylineCurve GetCleanPolyline(PolylineCurve polyCurve, double tol)
        {
            var newPts = new List<Point3d>();
            if (polyCurve.PointCount < 3)
                return polyCurve;
            for (int i = 1; i < polyCurve.PointCount - 1; i++)
            {
                var pt = polyCurve.Point(i);
                var pt0 = polyCurve.Point(i - 1);
                var pt1 = polyCurve.Point(i + 1);
                if (pt0 == polyCurve.PointAtStart && pt0.DistanceTo(pt) >= tol)
                {
                    newPts.Add(pt0);
                }
                newPts.Add(pt);
                if (pt1 == polyCurve.PointAtEnd && pt1.DistanceTo(pt) >= tol)
                {
                    newPts.Add(pt1);
                }
            }
            return new PolylineCurve(newPts);
        }

        /// <summary>
        /// Treats mountPts[0..3] as a cubic Bézier, projects p onto the chord A0→A3 to get t,
        /// evaluates the Bézier (B) and the chord (Prj) at that t and returns their distance,
        /// signed by (Prj − B)·dirY. For A0 = (0,0,0), A3 = (4,0,0) and p = (1,5,0), t = 4/16 =
        /// 0.25 and Prj = (1,0,0).
        /// </summary>
        static double GetMountY(Point3d[] mountPts, Vector3d dirY, Point3d p, out Point3d B, out Point3d Prj)
        {
            Prj = Point3d.Unset;
            B = Point3d.Unset;
            if (mountPts == null)
                return 0;
            var A0 = mountPts[0];
            var A3 = mountPts[3];
            double lgth = (A3 - A0).Length;
            if (lgth > 0)
            {
                double t = Vector3d.Multiply(A3 - A0, p - A0) / (lgth * lgth);
                // t is capped at 1 but has no lower bound.
                t = Math.Min(t, 1);
                var inv_t = 1 - t;
                B = A0 * (inv_t * inv_t * inv_t) + 3 * mountPts[1] * t * (inv_t * inv_t) + 3 * mountPts[2] * (t * t) * inv_t + A3 * t * t * t;
                Prj = A0 + (A3 - A0) * t;
                return Math.Sign(Vector3d.Multiply(Prj - B, dirY)) * B.DistanceTo(Prj);
            }
            // A null point set or a zero-length chord gives 0, with B and Prj left Unset.
            return 0;
        }

        /// <summary>
        /// Returns the two meshes' normals at the points closest to p1 and p2; a slot stays
        /// Vector3d.Unset when no mesh point is found within tol.
        /// </summary>
        static Vector3d[] GetNormalsFromStartPoints(Mesh mesh1, Point3d p1, Mesh mesh2, Point3d p2, double tol)
        {
            var nmls = new Vector3d[] { Vector3d.Unset, Vector3d.Unset };
            var mp1 = mesh1.ClosestMeshPoint(p1, tol);
            if (mp1 != null)
            {
                nmls[0] = mesh1.NormalAt(mp1);
            }
            var mp2 = mesh2.ClosestMeshPoint(p2, tol);
            if (mp2 != null)
            {
                nmls[1] = mesh2.NormalAt(mp2);
            }
            return nmls;
        }
    }
}
