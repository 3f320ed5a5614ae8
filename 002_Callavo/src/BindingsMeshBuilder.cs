/*
 * Builds a strip of mesh faces along each of two polyline edges, one edge per input mesh, by
 * sweeping a 2D profile taken from a pattern along that edge. Create calls Initialize, which
 * checks the inputs, makes both edges run the same way, cleans them and fits a spline through
 * each. BuildConnectionPoints then pairs every edge vertex with a point halfway to the other
 * side's spline. BuildBindings places the profile in a local frame at each pair and joins
 * consecutive profiles into faces, merging vertices at the profile ends through spatial trees.
 * With JoinToMesh the strips are written into the input meshes themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino;

namespace Callavo
{
    public class BindingsMeshBuilder
    {
        //fields
        private double m_tol = 0.01;
        private const double EdgeTol = 1e-5;
        private double m_modelTolerance;
        private double m_angleTolerance;
        private BindingsPattern m_bindingsPattern;
        private Mesh[] m_meshes = new Mesh[2];
        private Curve[] m_edgeCurves = new Curve[2];
        private Curve[] m_splineCurves = new Curve[2];
        private int m_numSampling;
        /// <summary>
        /// One tree per input mesh, holding that mesh's vertex indices; AddVertex uses them to
        /// reuse existing vertices at the edge.
        /// </summary>
        private List<RTree> m_rTrees;
        /// <summary>
        /// Per side, one entry per edge vertex: (vertex on the edge, midpoint towards the other
        /// side, whether the vertex sits at the edge's start or end).
        /// </summary>
        private List<Tuple<Point3d, Point3d, bool>>[] m_ptsConnections = new List<Tuple<Point3d, Point3d, bool>>[]
        {
            new List<Tuple<Point3d, Point3d, bool>>(),
            new List<Tuple<Point3d, Point3d, bool>>()
        };
        private Mesh[] m_bindingMeshes;
        private Curve[] m_stitchingCurve;
        public Mesh[] BindingsMeshes { get { return m_bindingMeshes; } }
        public Curve[] StitchingCurve { get { return m_stitchingCurve; } }
        public bool JoinToMesh { get; set; } = true;
        public double Depth { get; set; } = 1;

        //constructor
        public BindingsMeshBuilder(double modeltolerance, double angletolerance, BindingsPattern bindingsPattern, Mesh[] meshes, Curve[] curves)
        {
            m_modelTolerance = modeltolerance;
            m_angleTolerance = angletolerance;
            // Used for endpoint detection and polyline cleaning; e.g. a model tolerance of 0.001
            // gives 0.5.
            m_tol = modeltolerance * 500;
            m_bindingsPattern = bindingsPattern;
            // Both arrays are kept by reference: Initialize replaces curve entries and reverses
            // the caller's second curve in place, and with JoinToMesh the meshes receive the new
            // faces.
            m_meshes = meshes;
            m_edgeCurves = curves;

        }

        //functions
        public bool Create()
        {
            // After a failed call StitchingCurve stays null and BindingsMeshes holds no meshes.
            m_bindingMeshes = null;
            m_stitchingCurve = null;

            //initialize
            if (!Initialize())
            { return false; }

            //create mid curves
            Curve[] midCurves = Curve.CreateTweenCurvesWithSampling(m_edgeCurves[0], m_edgeCurves[1], 1, m_numSampling * 2, 0);
            // One tween curve is requested, sampled at twice the larger edge segment count; e.g.
            // 12 segments give 24 samples.
            if (midCurves == null || midCurves.Length != 1)
            { return false; }
            Curve midCurve = midCurves[0];

            // A polyline result is replaced by a smooth degree-3 curve through its vertices.
            if (midCurve.IsPolyline())
            {
                PolylineCurve tempMidCurve = midCurve.ToPolyline(m_modelTolerance, m_angleTolerance, 0, 0);
                midCurve = Curve.CreateInterpolatedCurve(tempMidCurve.ToPolyline(), 3);
                if (midCurve == null)
                { return false; }
            }

            //mesh binding flow
            BuildConnectionPoints(midCurve);

            //build bindings
            BuildBindings();

            return true;
        }

        private void BuildBindings()
        {
            // Declared outside the side loop, so the sign found on side 0's first connection is
            // reused for side 1.
            double normalSign = 0;
            List<Point3d> stitchingPts = new List<Point3d>();

            for (int a = 0; a < 2; a++)
            {
                var conPts = m_ptsConnections[a];
                Curve splineCurve = m_bindingsPattern.GetCurve(a);

                if (splineCurve == null)
                { return; }

                // Splits the pattern curve into as many spans as it has control points; the end
                // points are included, so an open curve with 4 control points gives 5 samples.
                // Only X and Y are kept as the profile.
                double[] t_params = splineCurve.DivideByCount(m_bindingsPattern.ControlPoints[a].Count, true);
                List<Point2d> pattern2d = new List<Point2d>();
                foreach (double t in t_params)
                {
                    Point3d pt3d = splineCurve.PointAt(t);
                    pattern2d.Add(new Point2d(pt3d.X, pt3d.Y));
                }

                //create binding mesh
                Mesh bindingMesh = new Mesh();
                Mesh meshSubstrate = m_meshes[a];
                // The substrate is used as the target, so the strip's vertices and faces go
                // straight into the input mesh object.
                if (JoinToMesh && meshSubstrate != null) { bindingMesh = meshSubstrate; }
               
                //get vertex indices from connections
                List<int>[] connVtxIds = new List<int>[conPts.Count];

                // Holds only the vertices added for this side's strip, so profile end samples from
                // different rows can be merged.
                RTree connTree = new RTree();

                //main loop
                for (int j = 0; j < conPts.Count; j++)
                {
                    connVtxIds[j] = new List<int>();
                    var ptPair = conPts[j];
                    Point3d ptConn = ptPair.Item2; Point3d ptOnEdge = ptPair.Item1;

                    // Not unitized: its length is the distance from the edge to the midpoint, so a
                    // profile X offset of 1 lands on the midpoint and 2 on the other side's
                    // spline.
                    Vector3d zDir = ptConn - ptOnEdge; //this is dirZ
                    // Unit tangent along the edge at this connection.
                    Vector3d xDir = GetZdirection(ptOnEdge, j, a);
                    // Perpendicular to both the edge tangent and the reach direction; unitized
                    // here and scaled by sign and Depth further down.
                    Vector3d yDir = Vector3d.CrossProduct(zDir, xDir);
                    yDir.Unitize();

                    if (normalSign == 0) { normalSign = DecideNormalSign(ptOnEdge, xDir); }

                    Mesh meshCrnt = m_meshes[a];
                    Mesh meshNghbr = m_meshes[a == 0 ? 1 : 0];
                    int found; Point3d mpt1; Vector3d nor1;
                    found = meshCrnt.ClosestPoint(ptOnEdge, out mpt1, out nor1, 0);

                    int found2; Point3d mpt2; Vector3d nor2;
                    found2 = meshNghbr.ClosestPoint(ptConn, out mpt2, out nor2, 0);


                    Vector3d zDir1 = zDir;
                    Vector3d zDir2 = zDir;

                    double support = 0;
                    Point3d[] tweenPts1 = null;


                    if (found != -1 && found2 != -1 && support > 0)
                    {
                        zDir1 = Vector3d.CrossProduct(xDir, nor1);
                        zDir2 = Vector3d.CrossProduct(xDir, nor2);
                        zDir1.Unitize(); zDir2.Unitize();

                        Point3d POS = ptOnEdge;
                        Point3d OPP = mpt2;
                        double edgeLen = (OPP - POS).Length;
                        Point3d P1 = POS + (support * edgeLen) * zDir1;
                        Point3d P2 = OPP - (support * edgeLen) * zDir2;
                        tweenPts1 = new Point3d[] { POS, P1, P2, OPP };
                    }

                    double depth = Depth;

                    // Profile Y offsets are in units of Depth; e.g. Depth 2 and a Y offset of 0.5
                    // move 1 unit along the unit normal.
                    yDir = yDir * normalSign * depth;
                    double x0 = pattern2d[0].X;
                    double y0 = pattern2d[0].Y;

                    // Stitching points are collected from side 0 only; an Unset location turns the
                    // curve off.
                    if (a == 0 && m_bindingsPattern.StitchingLocation != Point2d.Unset)
                    {
                        double x = m_bindingsPattern.StitchingLocation.X - x0;
                        double y = m_bindingsPattern.StitchingLocation.Y - y0;
                        Point3d temp1 = ptPair.Item1 + x * zDir + y * yDir;
                        stitchingPts.Add(temp1);
                    }

                    for (int k = 0; k < pattern2d.Count; k++)
                    {
                        
                        Point2d pt2d = pattern2d[k];
                        double x = pt2d.X - x0;
                        double y = pt2d.Y - y0;
                        // Offsets are taken from the first profile point, so sample 0 lands
                        // exactly on the edge vertex; e.g. profile (0,0),(1,0.5) puts sample 1 at
                        // ptOnEdge + zDir + 0.5*yDir.
                        Point3d temp = ptPair.Item1 + x * zDir + y * yDir;


                        
                        // GetMountY gives a signed extra offset along yDir; it is 0 when tweenPts1
                        // is null.
                        double yy = GetMountY(tweenPts1, yDir, temp, out Point3d BA, out Point3d Prj);
                        temp = temp + yy * yDir;


                        // May return an index of an existing vertex instead of adding one.
                        int vtxId = AddVertex(temp, bindingMesh, connTree,a,k);

                        connVtxIds[j].Add(vtxId);
                    }
                }

                //add mesh faces
                bool isFlipNeeded = normalSign == 1;
                if (a == 1) { isFlipNeeded = !isFlipNeeded; }

                // Faces form a grid of (rows - 1) x (samples - 1); e.g. 10 connections and 5
                // samples give 36 quads before merging.
                for (int j = 0; j < conPts.Count - 1; j++)
                {
                    List<int> vtxIds = connVtxIds[j]; List<int> vtxIds2 = connVtxIds[j + 1];
                    for (int i = 0; i < pattern2d.Count - 1; i++)
                    {
                        int p0 = vtxIds[i]; int p1 = vtxIds[i + 1];
                        int p2 = vtxIds2[i + 1]; int p3 = vtxIds2[i];
                        // Swapping turns the order p0,p1,p2,p3 into p0,p3,p2,p1, reversing the
                        // face winding.
                        if (!isFlipNeeded) { AutoMesh.AM_Util.Swap(ref p1, ref p3); }
                        List<int> compInts = new List<int>() { p0, p1, p2, p3 };
                        // Merged vertices can repeat an index; 3 distinct indices become a
                        // triangle, and fewer produce no face.
                        var cMesh = new HashSet<int>(compInts);
                        var vtxNonDupes = new List<int>(cMesh);

                        if (cMesh.Count == 3) { bindingMesh.Faces.AddFace(vtxNonDupes[0], vtxNonDupes[1], vtxNonDupes[2]); }
                        else if (cMesh.Count == 4) { bindingMesh.Faces.AddFace(vtxNonDupes[0], vtxNonDupes[1], vtxNonDupes[2], vtxNonDupes[3]); }
                    }
                }

                int fixedCount = 0;
                bindingMesh.Faces.RemoveZeroAreaFaces(ref fixedCount);
                // Normals are rebuilt on whichever mesh holds the strip.
                if (JoinToMesh && m_meshes[a] != null)
                {
                    // With joining on, bindingMesh is already m_meshes[a], so the strip is in it.
                    m_meshes[a].RebuildNormals();
                }
                else
                {
                    bindingMesh.RebuildNormals();
                }

                // Also clears zero-area faces from the substrate when the strip was built
                // separately.
                m_meshes[a].Faces.RemoveZeroAreaFaces(ref fixedCount);
                m_bindingMeshes[a] = bindingMesh;
            }


            // The stitching polyline is only made from three or more points.
            if (stitchingPts.Count > 2)
            {
                m_stitchingCurve = new Curve[] { new PolylineCurve(stitchingPts) };
            }
        }

        /// <summary>
        /// Returns a vertex index for a profile sample: first tries a matching substrate vertex
        /// (first sample only, with joining on), then a vertex already added for this strip (first
        /// and last samples only), and otherwise adds a new vertex.
        /// </summary>
        private int AddVertex(Point3d pt,Mesh connMesh, RTree connTree,int iSide, int k)
        {
            int iVtx = -1;
            // Merge radius is 100 times the model tolerance; e.g. 0.001 gives 0.1.
            double tolDist = m_modelTolerance * 100;

            //add the points at the center if it already exist
            if (JoinToMesh && k == 0)
            {
                //[0] is the center
                var rTree = m_rTrees[iSide];
                // With several hits the last reported id is kept; the ids are substrate indices,
                // which match bindingMesh only because joining makes them the same mesh.
                rTree.Search(new Sphere(pt, tolDist), (object s, RTreeEventArgs e) =>
                {
                    iVtx = e.Id; 
                });
            }

            // With an open pattern curve the samples run from 0 to the control point count, so
            // this is the index of the last sample.
            int lastIndex = m_bindingsPattern.ControlPoints[iSide].Count;
            if (iVtx == -1)
            {
                //start side vertex
                //check if there are vertices already available
                int count = 0;
                bool found = false;
                if (k == 0 || k == lastIndex)
                {
                    connTree.Search(new Sphere(pt, tolDist), (object s, RTreeEventArgs e) =>
                    {
                        // Only the first hit is taken, then confirmed against the stored vertex's
                        // actual distance.
                        if (count == 0)
                        {
                            iVtx = e.Id;
                            var v = connMesh.Vertices[iVtx];
                            found = v.DistanceTo((Point3f)pt) < tolDist;
                            
                        }
                        count++;

                    });



                }

                if (!found)
                {
                    // New vertices go into the strip tree; first samples also go into the side's
                    // substrate tree, so later searches on that side can find them.
                    iVtx = connMesh.Vertices.Add(pt);
                    connTree.Insert(connMesh.Vertices[iVtx], iVtx);
                    if (k == 0)
                    {
                        //add to the RTrees
                        m_rTrees[iSide].Insert(pt, iVtx);
                    }

                }

            }


            return iVtx;
        }

        /// <summary>
        /// Returns the unit direction from this edge vertex to the next one; the last vertex,
        /// flagged as an endpoint, uses the segment from the previous vertex instead.
        /// </summary>
        private Vector3d GetZdirection(Point3d thisPoint, int j, int side)
        {
            List<Tuple<Point3d, Point3d, bool>> conPts = m_ptsConnections[side];

            //determine Z direction
            Vector3d dirZ = new Vector3d();
            bool closedEdge = conPts[j].Item3;
            if (!closedEdge || j < conPts.Count - 1)
            {
                dirZ = conPts[j + 1].Item1 - conPts[j].Item1;
            }
            else
            {
                //then we take the previous one
                dirZ = conPts[j].Item1 - conPts[j - 1].Item1;
            }

            dirZ.Unitize();
            return dirZ;
        }

        /// <summary>
        /// Returns +1 when stepping from the point along the face normal crossed with the given
        /// direction still lands within tol of mesh 0, and -1 otherwise. Always tests mesh 0.
        /// </summary>
        private int DecideNormalSign(Point3d point, Vector3d zDir, double tol = 0.1)
        {

            var mesh = m_meshes[0];
            MeshPoint mPt = m_meshes[0].ClosestMeshPoint(point, 0);
            Vector3d normal = MeshUtils.GetFaceNormal(mesh, mPt.FaceIndex);
            var edgeIds = mesh.TopologyEdges.GetEdgesForFace(mPt.FaceIndex);

            double maxEdgeLen = Double.MinValue;
            for (int i = 0; i < edgeIds.Length; i++)
            {
                double edgeLen = mesh.TopologyEdges.EdgeLine(edgeIds[i]).Length;
                if (edgeLen > maxEdgeLen) { maxEdgeLen = edgeLen; }
            }

            // The step is 20% of the longest edge of the nearest face; e.g. a longest edge of 2.0
            // gives 0.4.
            double len = maxEdgeLen * 0.2;

            // The line's vector already has length len, so PointAtLength(len) returns its end
            // point.
            Line line = new Line(point, Vector3d.CrossProduct(normal, zDir) * len);
            var mP = line.PointAtLength(len);
            var found2 = mesh.ClosestMeshPoint(mP, tol);
            int sign = 1;
            if (found2 != null) { sign = +1; } else { sign = -1; }
            return sign;
        }

        /// <summary>
        /// Rejects missing meshes or curves and any edge that is not a PolylineCurve, aligns and
        /// cleans the edges, and fills m_numSampling and m_splineCurves.
        /// </summary>
        private bool Initialize()
        {
            //prepare mesh binding
            m_bindingMeshes = new Mesh[2];

            //check valid initial values
            if (m_meshes == null || m_meshes.Length != 2 || m_meshes[0] == null || m_meshes[1] == null)
            { return false; }

            if (m_edgeCurves == null || m_edgeCurves.Length != 2 || m_edgeCurves[0] == null || m_edgeCurves[1] == null)
            { return false; }

            // If curve 1's end is nearer curve 0's start than its own start is, curve 1 is
            // reversed so both edges run the same way; BuildConnectionPoints pairs start with
            // start and end with end on that basis.
            if (m_edgeCurves[0].PointAtStart.DistanceTo(m_edgeCurves[1].PointAtStart) >
                m_edgeCurves[0].PointAtStart.DistanceTo(m_edgeCurves[1].PointAtEnd))
            {
                m_edgeCurves[1].Reverse();
            }

            //check if the curve edges simplification has to be done
            for (int a = 0; a < 2; a++)
            {
                if (m_edgeCurves[a] is PolylineCurve poly)
                {
                    // Cleaning uses m_tol, so a start or end point closer than that to its
                    // neighbour is dropped.
                    m_edgeCurves[a] = GetCleanPolyline(poly, m_tol);
                }
                else
                {
                    return false;
                }
            }

            //fetch the sampling number
            m_numSampling = 0;
            int counter = 0;
            foreach (var curve in m_edgeCurves)
            {
                if (curve is PolylineCurve)
                {
                    Polyline pLine = (curve as PolylineCurve).ToPolyline();

                    //take the maximum polyline segment length
                    m_numSampling = Math.Max(pLine.Count - 1, m_numSampling);

                    //convert polyline to a nurbs curve for distribution
                    m_splineCurves[counter] = Curve.CreateInterpolatedCurve(pLine, 3);

                    counter++;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// For each edge vertex, finds the nearest point on the other side's spline and stores the
        /// midpoint between the two, then builds one vertex tree per input mesh.
        /// </summary>
        private void BuildConnectionPoints(Curve midCurve)
        {
            //create a guide - curve for root points creation
            for (int a = 0; a < 2; a++)
            {
                var ptsConnection = m_ptsConnections[a];
                ptsConnection.Clear();
                Curve edgeCurve = m_edgeCurves[a];
                // Uses the opposite side's spline, so each side reaches across the gap.
                Curve splineCurve = m_splineCurves[a == 0 ? 1 : 0];
                PolylineCurve pCurve = edgeCurve as PolylineCurve;

                //consolidate connection point
                for (int i = 0; i < pCurve.PointCount; i++)
                {
                    Point3d pt = pCurve.Point(i);

                    //connection line end position
                    splineCurve.ClosestPoint(pt, out double t);
                    Point3d oppoPt = splineCurve.PointAt(t);

                    bool closeEdge = false;
                    // A vertex within m_tol of either edge end is paired with the matching spline
                    // end and flagged, which GetZdirection reads for the last vertex.
                    if (pt.DistanceTo(edgeCurve.PointAtStart) < m_tol)
                    {
                        oppoPt = splineCurve.PointAtStart;
                        closeEdge = true;
                    }

                    if (pt.DistanceTo(edgeCurve.PointAtEnd) < m_tol)
                    {
                        oppoPt = splineCurve.PointAtEnd;
                        closeEdge = true;
                    }

                    Point3d centerPt = (oppoPt + pt) * 0.5;
                    ptsConnection.Add(System.Tuple.Create(pt, centerPt, closeEdge));
                }
            }


            //building r-tree to find out overlapping vertices
            m_rTrees = new List<RTree>();
            foreach (Mesh mesh in m_meshes)
            {
                RTree tree = new RTree();
                m_rTrees.Add(tree);
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    tree.Insert(mesh.Vertices[i], i);
                }
            }

        }

        /// <summary>
        /// Keeps every interior vertex, and keeps the first and last vertices only if they are at
        /// least tol from their neighbour; e.g. with tol 0.5, points (0,0),(0.2,0),(5,0),(10,0)
        /// become (0.2,0),(5,0),(10,0). Curves with fewer than 3 points are returned as given.
        /// </summary>
        private PolylineCurve GetCleanPolyline(PolylineCurve polyCurve, double tol)
        {

            List<Point3d> centerPline = new List<Point3d>();

            if (polyCurve.PointCount < 3) { return polyCurve; }
            for (int i = 1; i < polyCurve.PointCount - 1; i++)
            {
                Point3d pt = polyCurve.Point(i); Point3d befPt = polyCurve.Point(i - 1), aftPt = polyCurve.Point(i + 1);

                if (befPt == polyCurve.PointAtStart && befPt.DistanceTo(pt) >= tol) { centerPline.Add(befPt); }
                centerPline.Add(pt);
                if (aftPt == polyCurve.PointAtEnd && aftPt.DistanceTo(pt) >= tol) { centerPline.Add(aftPt); }
            }

            return new PolylineCurve(centerPline);
        }


        /// <summary>
        /// Projects p onto the line from mountPts[0] to mountPts[3] (parameter t capped at 1),
        /// evaluates the cubic Bezier of the four points at t, and returns the distance between the
        /// two, signed by which way along dirY the projection lies from the curve point. Returns 0
        /// with no points or a zero-length span.
        /// </summary>
        private static double GetMountY(Point3d[] mountPts, Vector3d dirY, Point3d p, out Point3d B, out Point3d Prj)
        {

            Prj = Point3d.Unset; B = Point3d.Unset;
            if (mountPts == null) { return 0; }
            Point3d POS = mountPts[0]; Point3d OPP = mountPts[3];
            double edgeLen = (OPP - POS).Length;

            if (edgeLen > 0)
            {
                double t = Vector3d.Multiply(OPP - POS, p - POS) / (edgeLen * edgeLen);
                t = Math.Min(t, 1);
                double t_ = 1 - t;
                B = POS * (t_ * t_ * t_) + 3 * mountPts[1] * t * (t_ * t_) + 3 * mountPts[2] * (t * t) * t_ + OPP * t * t * t;
                Prj = POS + (OPP - POS) * t;
                int sign = Math.Sign(Vector3d.Multiply(Prj - B, dirY));
                double resultY = sign * B.DistanceTo(Prj);
                return resultY;
            }

            return 0;
        }

        private static Vector3d[] GetNormalsFromStartPoints(Mesh mesh1, Point3d p1, Mesh mesh2, Point3d p2, double tol)
        {
            Vector3d[] normals = new Vector3d[2] { Vector3d.Unset, Vector3d.Unset };
            MeshPoint prj1 = mesh1.ClosestMeshPoint(p1, tol);
            if (prj1 != null) { normals[0] = mesh1.NormalAt(prj1); }
            MeshPoint prj2 = mesh2.ClosestMeshPoint(p2, tol);
            if (prj2 != null) { normals[1] = mesh2.NormalAt(prj2); }
            return normals;
        }
    }
}
