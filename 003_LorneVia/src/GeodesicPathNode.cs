/*
 * Computes a geodesic distance field from a start vertex over a mesh, contours that field, and
 * joins neighbouring contours into paths. SolveInstance triangulates the mesh, rebuilds it through
 * CM_Mesh, and snaps the start point to a topology vertex with GetClosestVertexIdx. It builds a
 * new GeodesicDistanceManager only when no manager exists or a hash of the mesh and start point
 * differs from the hash stored at the last build. The manager's contours go out as isolines, and
 * BuildPaths turns them into path polylines using the manager's interval step. The manager and its
 * hash are fields, so they persist between solves of the same component.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace LorneVia
{
    public class GeodesicPathNode : GH_Component
    {
        public GeodesicPathNode()
            : base("Geodesic path", "GeoPath", "Build a path around a given mesh", CallavoCat.Callavo, CallavoCat.GenTools)
        { }

        /// <summary>
        /// These starting indices are replaced by the values the Add calls return during
        /// registration.
        /// </summary>
        int m_inMesh = 0;
        int m_inStartPoint = 1;
        int m_inStepCount = 2;
        int m_inSearchTolerance = 3;

        int m_outIsolines = 0;
        int m_outPath = 1;

        /// <summary>
        /// The distance field is cached between solves and reused while the hash built in
        /// SolveInstance equals m_managerHash.
        /// </summary>
        Callavo.GeodesicDistanceManager m_distanceManager;
        string m_managerHash = "";

        public override Guid ComponentGuid => new Guid("951330d2-14e4-4094-a272-1016f57e720a");
        protected override System.Drawing.Bitmap Icon => Icons.GeodesicPathIcon;


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddMeshParameter("mesh", "m", "The mesh to deform", GH_ParamAccess.item);
            m_inStartPoint = pManager.AddPointParameter("start point", "org", "Start vertex for path", GH_ParamAccess.item);
            // Steps default to 25 and the search tolerance to 10, matching the local defaults in
            // SolveInstance.
            m_inStepCount = pManager.AddIntegerParameter("steps", "s", "Number of steps", GH_ParamAccess.item, 25);
            m_inSearchTolerance = pManager.AddNumberParameter("search tolerance", "st", "Tolerance for searching", GH_ParamAccess.item, 10);

        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outIsolines = pManager.AddCurveParameter("isolines", "il", "IsLines", GH_ParamAccess.list);
            m_outPath = pManager.AddCurveParameter("path", "p", "Output path", GH_ParamAccess.list);

        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            double searchTol = 10.0;
            int nStep = 25;
            Point3d startPt = Point3d.Unset;

            DA.GetData(m_inMesh, ref mesh);
            DA.GetData(m_inStepCount, ref nStep);
            DA.GetData(m_inStartPoint, ref startPt);
            DA.GetData(m_inSearchTolerance, ref searchTol);

            // Without a valid mesh or a supplied start point, the solve returns before any output
            // is set.
            if(mesh == null || !mesh.IsValid) return;
            if (startPt == Point3d.Unset) return;


            //Make sure we have a triangular mesh
            if (mesh.Faces.QuadCount > 0)
            {
                // Quads are split into triangles before the mesh is handed to CM_Mesh.
                mesh.Faces.ConvertQuadsToTriangles();
            }

            //Clean the mesh
            Callavo.CM_Mesh cmMesh = new Callavo.CM_Mesh();
            cmMesh.Init(mesh, true);
            // From here on, the mesh is the one CM_Mesh returns, so every vertex index below
            // refers to it and not to the input mesh.
            mesh = cmMesh.GetMesh(true);
            // Normals are rebuilt on the returned mesh before it is searched and measured.
            mesh.RebuildNormals();

            //Get closest vertex from the start vertex
            int closestIdx = GetClosestVertexIdx(mesh, startPt, searchTol);
            // A result of -1 means no topology vertex was found within the search tolerance.
            if (closestIdx == -1) return;

            //Make a hash
            string check_hash = "";
            // While no manager exists the hash stays empty, because that case rebuilds the map
            // anyway.
            if (m_distanceManager != null) 
            {
                // Example: 120 vertices, 200 faces and start (0,0,0) give "V120_F200::PT0,0,0::" and the
                // vertex locations, so a moved or reshaped mesh rebuilds the map.
                // The tolerance and step count are not part of the hash, so changing them reuses
                // the map.
                check_hash = "V" + mesh.Vertices.Count.ToString() + "_F" + mesh.Faces.Count.ToString() + "::PT" + startPt.ToString() + "::" + string.Join(";", mesh.Vertices);
            }

            //Check if we need to rebuild the distnace map
            if (m_distanceManager == null || m_managerHash != check_hash) 
            {
                //Build the distance map
                m_distanceManager = new Callavo.GeodesicDistanceManager();
                // The field is seeded at the snapped topology vertex position, not at the raw
                // input point.
                var startPoints = new List<Point3d>() { mesh.TopologyVertices[closestIdx]};
                // This iteration cap is handed to Build.
                int itrLimit = 100000;
                m_distanceManager.Build(mesh, cmMesh, startPoints, itrLimit);
                // Storing the hash ties the cached manager to this mesh and start point.
                m_managerHash = check_hash;
            }
            

            //Get the discritisation
            List<Curve> outLines = new List<Curve>();
            foreach (var l in m_distanceManager.Lines){
                outLines.Add(new LineCurve(l));
            }
            // Each contour is a tuple of an integer and a polyline; BuildPaths compares the
            // integers of neighbouring entries to decide which contours it joins.
            var contours = m_distanceManager.GetContouring(nStep, false);

            List<Curve> outContours = new List<Curve>();
            foreach(var c in contours)
            {
                outContours.Add(new PolylineCurve(c.Item2));
            } 
           

            //Get the paths
            var paths = BuildPaths(contours, m_distanceManager.IntervalStep);
            List<Curve> outPaths = new List<Curve>();
            // BuildPaths returns null for a missing contour array or a non-positive interval step,
            // and the path output is then empty.
            if (paths != null) { 
                foreach( var p in paths )
                {
                    outPaths.Add(new PolylineCurve(p));
                }
            }

            DA.SetDataList(m_outIsolines, outContours);
            DA.SetDataList(m_outPath, outPaths);
        }

        /// <summary>
        /// Joins neighbouring contours into paths. Closed loops are spiralled together; open runs
        /// are chained end to end. Returns null for missing input or an interval step that is not positive.
        /// </summary>
        Polyline[] BuildPaths(Tuple<int,Polyline>[] lines, double intervalStep )
        {
            if (lines == null || intervalStep <= 0.0) return null;

            List<Polyline> paths = new List<Polyline>();
           
            // With zero or one contour there is nothing to join, and an empty array is returned.
            if (lines.Length > 1)
            {
                List<PolylineCurve> polyCurves = new List<PolylineCurve>();
                foreach (var l in lines)
                {
                    var pc = new PolylineCurve(l.Item2);
                    polyCurves.Add(pc);
                }

                // The first pass only aligns directions, and only where the next entry's integer
                // is larger. A closed pair is flipped when the next curve's start tangent points
                // against the previous curve's tangent at the nearest point. An open pair is
                // flipped when the next curve's end lies nearer the previous end than its start
                // does.
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    var c1 = polyCurves[i];
                    var c2 = polyCurves[i + 1];

                    if (lines[i].Item1 < lines[i + 1].Item1)
                    {
                        if (c1.IsClosed && c2.IsClosed)
                        {
                            double param;
                            if (c1.ClosestPoint(c2.PointAtStart, out param))
                            {
                                var closestPt = c1.PointAt(param);
                                double dotProduct = Vector3d.Multiply(c2.TangentAtStart, c1.TangentAt(param));
                                if (dotProduct < 0) { c2.Reverse(); }
                            }
                        }
                        else if (!c1.IsClosed && !c2.IsClosed)
                        {
                            double s1 = c1.PointAtEnd.DistanceTo(c2.PointAtStart);
                            double s2 = c1.PointAtEnd.DistanceTo(c2.PointAtEnd);

                            // Example: if c1's end is 1.0 from c2's start and 0.2 from c2's end,
                            // then s1 > s2 and c2 is reversed, so the two curves meet end to
                            // start.
                            if (s1 > s2)
                            {
                                c2.Reverse();
                            }
                        }
                    }
                }

                // pStart holds the point where the previous closed-pair turn ended, so the next
                // loop can be re-seamed there. currentPath is the polyline being extended, and it
                // is null when a new path must start.
                Point3d pStart = Point3d.Unset;
                Polyline currentPath = null;

                for (int i = 0; i < lines.Length - 1; i++)
                {
                    var c1 = polyCurves[i];
                    var c2 = polyCurves[i + 1];

                    // Pairs with a zero-length domain are skipped without ending the current path.
                    if (c1.Domain.Length == 0) continue;
                    if (c2.Domain.Length == 0) continue;

                    // A mixed pair, one closed curve and one open, falls to the final else and
                    // ends the current path.
                    if (c1.IsClosed && c2.IsClosed || !c1.IsClosed && !c2.IsClosed)
                    {
                        //Check if we have valid curve, sometimes degrete curve appear,never quite sure how to get rid of those
                        double l1 = c1.GetLength();
                        double l2 = c2.GetLength();
                        if (l1 == 0 || l2 == 0) continue;

                        if (c1.IsClosed && c2.IsClosed)
                        {
                            if (currentPath == null)
                            {
                                currentPath = new Polyline();
                                paths.Add(currentPath);
                            }

                            //Find the smallest curve
                            int ptCount = 0;
                            // The sample count is the longer curve's length divided by the gap
                            // between the curves, measured from the other curve's start. Example:
                            // l1 = 40, l2 = 50 and a gap of 2 give 25 samples.
                            if (l1 < l2)
                            {
                                double param;
                                if (c1.ClosestPoint(c2.PointAtStart, out param))
                                {
                                    var closestPt = c1.PointAt(param);
                                    var d = c2.PointAtStart.DistanceTo(closestPt);
                                    if (d > 0)
                                    {

                                        ptCount = (int)(l2 / d);

                                    }
                                }
                            }
                            else
                            {
                                double param;
                                if (c2.ClosestPoint(c1.PointAtStart, out param))
                                {
                                    var closestPt = c2.PointAt(param);
                                    var d = c1.PointAtStart.DistanceTo(closestPt);
                                    if (d > 0)
                                    {
                                        ptCount = (int)(l1 / d);
                                    }
                                }
                            }

                            // The count is raised to at least 8; this also covers a zero gap or a
                            // failed closest-point search.
                            ptCount = Math.Max(ptCount, 8);

                            //Add polylines points
                            double ptDist = l1 / ptCount;
                            // When a previous turn has ended, c1 is rotated to start at its point
                            // nearest pStart. The part after the split comes first without its
                            // last point, then the part before the split, which gives a closed
                            // polyline with a new seam.
                            if (pStart != Point3d.Unset)
                            {
                                double param;
                                c1.ClosestPoint(pStart, out param);
                                var cs = c1.Split(param);
                                if (cs != null && cs.Length == 2)
                                {
                                    if (cs[0] is PolylineCurve && cs[1] is PolylineCurve)
                                    {
                                        var pc1 = cs[1] as PolylineCurve;
                                        var pc2 = cs[0] as PolylineCurve;
                                        List<Point3d> clonePts = new List<Point3d>();

                                        for (int j = 0; j < pc1.PointCount - 1; j++){
                                            clonePts.Add(pc1.Point(j));
                                        }

                                        for (int j = 0; j < pc2.PointCount; j++){
                                            clonePts.Add(pc2.Point(j));
                                        }
                                        c1 = new PolylineCurve(clonePts);
                                        polyCurves[i] = c1;
                                    }
                                }
                            }

                            // With includeEnds true, the start parameter is included, and the loop
                            // runs one extra time at the domain end.
                            double[] paramT = c1.DivideByLength(ptDist, true);
                            for (int j = 0; j < paramT.Length + 1; j++)
                            {
                                double t = j < paramT.Length ? paramT[j] : c1.Domain.T1;
                                var pt = c1.PointAt(t);
                                double param2;
                                if (c2.ClosestPoint(pt, out param2))
                                {
                                    var pt2 = c2.PointAt(param2);
                                    // Each sample is blended from c1 toward its closest point on
                                    // c2 by j / paramT.Length. This moves the path from c1 to c2
                                    // over one turn; for example, with 10 parameters, sample 5
                                    // lies halfway between the curves.
                                    var closestPt = pt + (((double)j) / (double)(paramT.Length)) * (pt2 - pt);

                                    // The final sample, which lies fully on c2, is not added; it
                                    // is kept in pStart to seam the next loop.
                                    if (j < paramT.Length)
                                    {
                                        currentPath.Add(closestPt);
                                    }
                                    else
                                    {
                                        if (!c2.IsClosed) { closestPt = c2.PointAtEnd; }

                                        pStart = closestPt;
                                    }

                                }
                            }

                        }
                        else
                        {
                            // For an open pair, a new path starts with every point of c1.
                            if (currentPath == null)
                            {

                                currentPath = new Polyline();
                                paths.Add(currentPath);

                                for (int j = 0; j < c1.PointCount; j++)
                                {
                                    currentPath.Add(c1.Point(j));
                                }
                            }

                            // This counts the later entries whose integer is exactly one more than
                            // the current entry's integer.
                            int lineIndex = lines[i].Item1;
                            int closedCount = 0;
                            for (int j = i + 1; j < lines.Length; j++)
                            {
                                if (lineIndex + 1 == lines[j].Item1) { closedCount++; }
                            }

                            double d1 = c1.PointAtEnd.DistanceTo(c2.PointAtStart);
                            // c2 is appended only when exactly one such entry follows and the gap
                            // from c1's end to c2's start is under twice the interval step; a step
                            // of 0.5 allows gaps below 1.0. Otherwise the path ends.
                            if (closedCount == 1 && d1 < 2.0 * intervalStep)
                            {
                                for (int j = 0; j < c2.PointCount; j++){currentPath.Add(c2.Point(j));}
                            }
                            else
                            {
                                pStart = Point3d.Unset;
                                currentPath = null;
                            }
                        }
                    }
                    else { pStart = Point3d.Unset;   currentPath = null; }
                }
            }

            // Each path in the list is the same object that was extended above, so points added
            // after it was listed appear in the result.
            return paths.ToArray();
        }

        /// <summary>
        /// Snaps a point to a mesh topology vertex index. It returns -1 when the mesh is null,
        /// nothing lies within searchTol, or the hit is of another component type. An edge hit
        /// picks the nearer end of the edge; a face hit picks the nearest of the face's topology
        /// vertices.
        /// </summary>
        int GetClosestVertexIdx(Mesh mesh, Point3d vtxLocation, double searchTol)
        {
            int closestVtxIdx = -1;
            if (mesh != null)
            {
                // ClosestMeshPoint with a maximum distance gives null beyond searchTol, and the
                // type test below rejects null.
                var closestPt = mesh.ClosestMeshPoint(vtxLocation, searchTol);
                if (closestPt is MeshPoint)
                {
                    switch (closestPt.ComponentIndex.ComponentIndexType)
                    {
                        case ComponentIndexType.MeshTopologyVertex:
                            closestVtxIdx = closestPt.ComponentIndex.Index;
                            break;
                        case ComponentIndexType.MeshTopologyEdge:
                            var line = mesh.TopologyEdges.GetTopologyVertices(closestPt.ComponentIndex.Index);
                            // On equal distances the comparison is false, so the J end is chosen.
                            if (vtxLocation.DistanceTo(mesh.TopologyVertices[line.I]) < vtxLocation.DistanceTo(mesh.TopologyVertices[line.J]))
                            {
                                closestVtxIdx = line.I;
                            }
                            else
                            {
                                closestVtxIdx = line.J;
                            }
                            break;
                        case ComponentIndexType.MeshFace:
                            var faceVtx = mesh.Faces.GetTopologicalVertices(closestPt.ComponentIndex.Index);
                            {
                                double dist = double.MaxValue;
                                foreach (var vt in faceVtx)
                                {
                                    var d = vtxLocation.DistanceTo(mesh.TopologyVertices[vt]);

                                    if (d < dist)
                                    {
                                        dist = d;
                                        closestVtxIdx = vt;                                      
                                    }
                                }
                            }
                            break;
                    }
                }

            }

            return closestVtxIdx;
        }
    }
}
