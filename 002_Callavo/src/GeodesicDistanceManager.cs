/*
 * Computes approximate geodesic distances from one or more points over a triangle mesh by passing
 * interval "windows" from face to face, then turns those distances into contour polylines. Build
 * seeds windows on the faces around each snapped point and loops: it takes the queued window with
 * the lowest Min(), unfolds it into the next face with propagate, and trims the results against
 * every kept window with intersectWindows. Survivors are queued again, and the kept windows end up
 * in Lines and in per-vertex GeodesicDistances. GetContouring reads the distances and the CM_Mesh
 * stored by Build, so it must run after Build, and it sets IntervalStep. The other public methods
 * are the 2D unfolding, quadratic and interval helpers that these two call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Callavo
{
    /// <summary>
    /// Build fills this state and GetContouring reads it. The properties hand out the stored list
    /// and array themselves, not copies.
    /// </summary>
    public class GeodesicDistanceManager
    {
        /// <summary>
        /// Set by Build and read only by GetContouring, which returns null while it is still null.
        /// </summary>
        CM_Mesh m_cmMesh;

        /// <summary>
        /// Holds one Line per kept window, in the order of the management list, made by
        /// windowsToLines.
        /// </summary>
        List<Line> m_A; // 窗口生成的线条
        public List<Line> Lines { get { return m_A; } } // 窗口生成的线条

        /// <summary>
        /// Indexed by vertex index of the Rhino mesh passed to Build. A vertex that no window
        /// reached holds 0, the same value as a source vertex.
        /// </summary>
        double[] m_geodesic_distance; // 每个顶点的测地距离
        public double[] GeodesicDistances { get { return m_geodesic_distance; } } // 每个顶点的测地距离

        /// <summary>
        /// Counts the windows left in the management list after all trimming, not the number of
        /// pops.
        /// </summary>
        int m_C; // 窗口总数
        public int WindowCount { get { return m_C; } }

        /// <summary>
        /// Holds the spacing between contour levels from the last GetContouring call, (max - min) /
        /// numStep.
        /// </summary>
        double m_intervalStep;
        public double IntervalStep { get { return m_intervalStep; } }

        /// <summary>
        /// 构建流程
        /// 1. 找到网格上离点最近的点
        /// 2. 生成这个点到网格上每个三角形的窗口
        /// 3. 把这些窗口放入一个优先级队列的列表
        /// 4. 在优先队列里弹出距离最小的窗口。把它扩散到与它相邻的窗口
        /// 5. 对于上一步每个相邻窗口，找到与它相交的窗口，并作裁剪，并把它们加入优先级队列
        /// 6. 重复4-5，直到队列为空
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="points"></param>
        public void Build(Mesh mesh, CM_Mesh cmMesh, List<Point3d> points, int limitx)
        {
            // Build itself walks only the Rhino mesh. The CM_Mesh is kept for GetContouring, whose
            // coedge vertex indices must match this mesh.
            this.m_cmMesh = cmMesh;

            // startWindowsMesh serves as the priority queue. allWindowsMesh records every popped
            // window in pop order.
            var startWindowsMesh = new List<GeodesicWindows>();
            var allWindowsMesh = new List<GeodesicWindows>();
            // These are declared once for all points. Each branch below overwrites them only when
            // one of its tests matches.
            var global_start_point = 0;
            int p0 = 0;
            int p1 = 0;

            // Sized to the vertex count and filled only after propagation ends.
            var gd = new double[mesh.Vertices.Count()];
            // 遍历点，找到网格上最近的点
            for (int j = 0; j < points.Count; j++)
            {
                // With double.MaxValue as the search limit, every input point snaps to the mesh.
                // mp.T holds its barycentric weights for the face's corners A, B and C.
                var mp = mesh.ClosestMeshPoint(points[j], double.MaxValue);
                // The exact comparisons with 0 and 1 pick a branch. For example, T = (1,0,0) takes
                // the vertex branch, (0.5,0.5,0) the edge branch via u+v==1, and (0.2,0.3,0.5) the
                // face branch.
                var u = mp.T[0];
                var v = mp.T[1];
                var w = mp.T[2];

                // if it is a vertex of one face
                if ((u == 1 || u == 0) && (v == 1 || v == 0 || w == 1 || w == 0) || (v == 1 || v == 0) && (u == 1 || u == 0 || w == 1 || w == 0)) //point is on vertex
                {
                    // Each corner is tested against a 1e-8 distance in the order A, B, C. If
                    // several pass, the last one wins.
                    if (mp.Point.DistanceTo(mesh.Vertices[mesh.Faces[mp.FaceIndex].A]) < 0.00000001)
                    {
                        global_start_point = mesh.Faces[mp.FaceIndex].A;
                    }

                    if (mp.Point.DistanceTo(mesh.Vertices[mesh.Faces[mp.FaceIndex].B]) < 0.00000001)
                    {
                        global_start_point = mesh.Faces[mp.FaceIndex].B;
                    }

                    if (mp.Point.DistanceTo(mesh.Vertices[mesh.Faces[mp.FaceIndex].C]) < 0.00000001)
                    {
                        global_start_point = mesh.Faces[mp.FaceIndex].C;
                    }

                    // all faces around this vertex
                    for (int i=0;i< mesh.Faces.Count;i++)
                    {
                        // This scans every face of the mesh, so the cost is linear in the face
                        // count. Each face that uses the start vertex gets three windows, one per
                        // edge (A-B, A-C, C-B), all seeded from mp.Point.
                        if(mesh.Faces[i].A == global_start_point ||
                           mesh.Faces[i].B == global_start_point ||
                           mesh.Faces[i].C == global_start_point)
                        {
                            // generate 3 windows on the face around this vertex
                            startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[i].A,
                                mesh.Faces[i].B,
                                i));
                            startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[i].A,
                                mesh.Faces[i].C,
                                i));
                            startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[i].C,
                                mesh.Faces[i].B,
                                i));
                        }
                    }
                }

                // if it is on an edge
                else if (u + v == 1 || u + w == 1 || w + v == 1)
                {
                    // auxiliar lines for checking if the point is on an edge of the actual face
                    var polyEdge1 = new Line(mesh.Vertices[mesh.Faces[mp.FaceIndex].A], mesh.Vertices[mesh.Faces[mp.FaceIndex].B]);
                    var polyEdge2 = new Line(mesh.Vertices[mesh.Faces[mp.FaceIndex].A], mesh.Vertices[mesh.Faces[mp.FaceIndex].C]);
                    var polyEdge3 = new Line(mesh.Vertices[mesh.Faces[mp.FaceIndex].C], mesh.Vertices[mesh.Faces[mp.FaceIndex].B]);

                    // check wich edge of mesh has the point on
                    if (polyEdge1.DistanceTo(mp.Point, true) < 0.0000000001)
                    {
                        // The edges are tested in the order A-B, A-C, C-B with a 1e-10 segment
                        // distance. A later match overwrites p0/p1, so the last matching edge
                        // wins.
                        p0 = mesh.Faces[mp.FaceIndex].A;
                        p1 = mesh.Faces[mp.FaceIndex].B;
                    }
                    if (polyEdge2.DistanceTo(mp.Point, true) < 0.0000000001)
                    {
                        p0 = mesh.Faces[mp.FaceIndex].A;
                        p1 = mesh.Faces[mp.FaceIndex].C;
                    }
                    if (polyEdge3.DistanceTo(mp.Point, true) < 0.0000000001)
                    {
                        p0 = mesh.Faces[mp.FaceIndex].C;
                        p1 = mesh.Faces[mp.FaceIndex].B;
                    }
                    // find and create another window in the adjacent mesh considering the edge (p0-p1) of the actual face
                    int faceNumberSE = AdjacentFace(mesh, mp.FaceIndex, p0, p1);
                    // AdjacentFace returns -1 when no neighbour holds both p0 and p1. In that case
                    // only the point's own face is seeded.
                    if (faceNumberSE != -1) // if the actual face is a border face do nothing
                    {
                        // Seeding the neighbour as well lets propagation start on both sides of
                        // the shared edge.
                        startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[faceNumberSE].A,
                                mesh.Faces[faceNumberSE].B,
                                faceNumberSE));
                        startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[faceNumberSE].A,
                                mesh.Faces[faceNumberSE].C,
                                faceNumberSE));
                        startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[faceNumberSE].C,
                                mesh.Faces[faceNumberSE].B,
                                faceNumberSE));
                    }

                    // create 3 windows in the current mesh
                    startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[mp.FaceIndex].A,
                                mesh.Faces[mp.FaceIndex].B,
                                mp.FaceIndex));
                    startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[mp.FaceIndex].A,
                                mesh.Faces[mp.FaceIndex].C,
                                mp.FaceIndex));
                    startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[mp.FaceIndex].C,
                                mesh.Faces[mp.FaceIndex].B,
                                mp.FaceIndex));
                }

                // if it is a face of the mesh
                else
                {
                    // A point strictly inside a face seeds only that face's three edges.
                    startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[mp.FaceIndex].A,
                                mesh.Faces[mp.FaceIndex].B,
                                mp.FaceIndex));
                    startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[mp.FaceIndex].A,
                                mesh.Faces[mp.FaceIndex].C,
                                mp.FaceIndex));
                    startWindowsMesh.Add(new GeodesicWindows(mp.Point,
                                mesh,
                                mesh.Faces[mp.FaceIndex].C,
                                mesh.Faces[mp.FaceIndex].B,
                                mp.FaceIndex));
                }
            }

            // Add all windows 
            List<GeodesicWindows> list_W0_Management = new List<GeodesicWindows>();
            // The management list starts as a copy of the seeds. It holds every window kept so
            // far, is the set new windows are trimmed against, and is the source of the output.
            // Only intersectWindows deletes from it.
            for (int i = 0; i < startWindowsMesh.Count; i++)
            {
                list_W0_Management.Add(startWindowsMesh[i]);
            }

            List<GeodesicWindows> list_Propagation = new List<GeodesicWindows>();

            //------- Until W0 is empty-------
            var countx = 1;
            // countx starts at 1 and the loop stops once it reaches limitx, so at most limitx-1
            // pops happen. For example, limitx = 5 pops at countx 1, 2, 3 and 4. Because this is a
            // do-while, at least one pop always happens, and that pop needs a non-empty queue.
            do
            {
                // PQueuePopFront only finds the window. It is removed from the queue after
                // propagation but stays in the management list.
                var actualWindow = PQueuePopFront(startWindowsMesh);
                allWindowsMesh.Add(actualWindow);
                list_Propagation = propagate(mesh, actualWindow);
                startWindowsMesh.Remove(actualWindow);

                // This may drop entries from list_Propagation, append cut pieces to it, and delete
                // kept windows from list_W0_Management. The cut pieces of deleted kept windows
                // come back through list_Propagation.
                intersectWindows(ref list_Propagation, ref list_W0_Management);

                for (int i = 0; i < list_Propagation.Count; i++)
                {
                    startWindowsMesh.Add(list_Propagation[i]);
                    // Every survivor goes into both lists, so each queued window is also in the
                    // management list.
                    list_W0_Management.Add(list_Propagation[i]);
                }
                countx++;

            } while (startWindowsMesh.Count > 0 && countx < limitx);

            // Windows still queued when limitx ended the loop are included, because they are
            // already in the management list.
            m_A = windowsToLines(mesh, ref list_W0_Management);

            // compute geodesic distances
            for (int i = 0; i < gd.Length; i++)
                gd[i] = double.MaxValue;
            for (int i = 0; i < list_W0_Management.Count; i++)
            {
                // A vertex distance is taken only from a window whose interval reaches that edge
                // endpoint (b0 or b1 within 1e-10 of 0 or edgeLength, as propagation leaves
                // round-off there), as d + ro. The smallest such value wins.
                if (Math.Abs(list_W0_Management[i].b0) < 1.0e-10)
                    if (list_W0_Management[i].d0 + list_W0_Management[i].ro < gd[list_W0_Management[i].n_point0])
                        gd[list_W0_Management[i].n_point0] = list_W0_Management[i].d0 + list_W0_Management[i].ro;
                // Example: a window with edgeLength 2, b1 = 2 - 1e-12, d1 = 0.5 and ro = 1 offers
                // 1.5 for n_point1, which is kept if it is below that vertex's current value.
                if (Math.Abs(list_W0_Management[i].b1 - list_W0_Management[i].edgeLength) < 1.0e-10)
                    if (list_W0_Management[i].d1 + list_W0_Management[i].ro < gd[list_W0_Management[i].n_point1])
                        gd[list_W0_Management[i].n_point1] = list_W0_Management[i].d1 + list_W0_Management[i].ro;
            }
            // Unreached vertices fall back to 0 so that the min/max scan in GetContouring sees
            // only finite values.
            for (int i = 0; i < gd.Length; i++)
                if (gd[i] == double.MaxValue)
                    gd[i] = 0;

            m_geodesic_distance = gd;

            // This is the number of windows left after trimming, including the seeds that
            // survived.
            m_C = list_W0_Management.Count;
        }

        // 根据测地距离绘制条纹
        public Tuple<int, Polyline>[] GetContouring(int numStep, bool asPolyline)
        {
            // Returns null for fewer than two steps or before Build has supplied a CM_Mesh.
            if (numStep < 2 || m_cmMesh == null || m_geodesic_distance.Length == 0)
                return null;

            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (var gd in m_geodesic_distance)
            {
                min = Math.Min(gd, min);
                max = Math.Max(gd, max);
            }

            double sumGD = max - min;
            // Example: distances from 0 to 10 with numStep 5 give step 2, so the level indices 0
            // to 5 stand for levels 0, 2, 4, 6, 8 and 10.
            double step = sumGD / numStep;
            m_intervalStep = step;

            // This has one entry per coedge, in the same order as ArrayCoEdges. Each entry lists
            // (level index, point) for every level that crosses that coedge.
            var coedgePointInfos = new List<List<Tuple<int, Point3d>>>();
            for (int i = 0; i < m_cmMesh.ArrayCoEdges.Count; i++)
            {
                var cmCoedge = m_cmMesh.ArrayCoEdges[i];
                var coedgeInfos = new List<Tuple<int, Point3d>>();
                coedgePointInfos.Add(coedgeInfos);

                // OriginIndex and DestIndex index into m_geodesic_distance, so they must be vertex
                // indices of the mesh given to Build.
                var edge = cmCoedge.Edge();
                var p0 = edge.OriginIndex;
                var p1 = edge.DestIndex;
                var pt0 = edge.OrgCoord();
                var pt1 = edge.DestCoord();
                var dPt01 = pt1 - pt0;

                var gds = new double[]
                {
                    m_geodesic_distance[p0],
                    m_geodesic_distance[p1],
                };
                var GD01 = gds[1] - gds[0];
                var clampedIndices = new int[] { -1, -1 };
                // For each endpoint the level index is (gd - min) / step truncated, then nudged
                // into the edge's range. Example: gds (3, 7), min 0, step 2 gives 1.5 → 1, whose
                // level 2 is below 3, so it becomes 2; and 3.5 → 3, level 6, which is kept. That
                // yields levels 4 and 6.
                for (int j = 0; j < 2; j++)
                {
                    var oldGd = gds[j];
                    var div = (oldGd - min) / step;
                    // Since gd is never below min, div is non-negative and the int cast behaves as
                    // a floor.
                    int floorDiv = (int)div;
                    var floor = min + floorDiv * step;
                    // The floor level is measured from min. Nudging the index by
                    // one keeps it inside the edge's distance range when the edge is not flat.
                    if (GD01 != 0)
                    {
                        if (floor > Math.Max(gds[0], gds[1]))
                        {
                            floorDiv -= 1;
                        }
                        else if (floor < Math.Min(gds[0], gds[1]))
                        {
                            floorDiv += 1;
                        }
                        
                    }
                    clampedIndices[j] = floorDiv;
                }

                // d0 becomes the walking direction between the two clamped indices: -1, 0 or +1.
                var d0 = clampedIndices[1] - clampedIndices[0];
                if (d0 != 0)
                    d0 = Math.Sign(d0);
                // Example: gds (3, 3.5), min 0, step 2 clamp both ends to index 2. Level 4 lies
                // above 3.5, so the coedge gets no point.
                if (d0 == 0)
                {
                    var floor = min + clampedIndices[0] * step;
                    // out of coedge range
                    if (floor < Math.Min(gds[0], gds[1]) || floor > Math.Max(gds[0], gds[1]))
                        continue;
                }

                // A flat coedge, where both ends have the same distance, never yields a crossing
                // point, even when a level equals that distance.
                if (GD01 != 0 && clampedIndices[0] != -1)
                {
                    var range = clampedIndices[0];
                    // Walks from the first clamped index to the second, inclusive. With d0 = 0 it
                    // emits a single point. hit is the fraction along the edge from its origin.
                    // For gds (3, 7), level 4 gives hit 0.25.
                    do
                    {
                        var fgd = min + range * step;
                        var hit = (fgd - gds[0]) / GD01;

                        var pt = pt0 + dPt01 * hit;

                        coedgeInfos.Add(new Tuple<int, Point3d>(range, pt));

                        range += d0;
                    }
                    while (range != clampedIndices[1] + d0);
                }

            }

            // Groups contour segments by level index. Inside a face, every pair of crossing points
            // with the same level index on two different coedges becomes one segment.
            var pointLines = new Dictionary<int, List<Line>>();
            foreach (var face in m_cmMesh.ArrayFaces)
            {
                // Only three coedges are read, so the faces are taken to be triangles.
                var coedgeIdxes = new int[] { face.Edges[0].CoEdgeIndex, face.Edges[1].CoEdgeIndex, face.Edges[2].CoEdgeIndex };

                for (int i = 0; i < face.Edges.Length - 1; i++)
                {
                    var infosA = coedgePointInfos[coedgeIdxes[i]];
                    for (int a = 0; a < infosA.Count; a++)
                    {
                        var infoA = infosA[a];
                        for (int j = i + 1; j < face.Edges.Length; j++)
                        {
                            var infosB = coedgePointInfos[coedgeIdxes[j]];
                            for (int b = 0; b < infosB.Count; b++)
                            {
                                var infoB = infosB[b];
                                // A level that crosses two sides of a triangle gives exactly one
                                // segment. A level that hits points on all three sides gives one
                                // segment per matching pair.
                                if (infoA.Item1 == infoB.Item1)
                                {
                                    List<Line> lines;
                                    if (!pointLines.TryGetValue(infoA.Item1, out lines))
                                    {
                                        lines = new List<Line>();
                                        pointLines[infoA.Item1] = lines;
                                    }
                                    lines.Add(new Line(infoA.Item2, infoB.Item2));
                                }
                            }
                        }
                    }

                }
            }

            // Chains the segments of each level greedily. Each segment still in the list starts a
            // polyline, and any later segment with an end within epsilon of either polyline end is
            // attached and removed from the list.
            var tuplePolylines = new List<Tuple<int, Polyline>>();
            foreach (var kv in pointLines)
            {
                const double epsilon = 1e-10;
                var idx = kv.Key;
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    var line = kv.Value[i];
                    var polyline = new Polyline();
                    polyline.Add(line.From);
                    polyline.Add(line.To);
                    for (int j = i + 1; j < kv.Value.Count;j++)
                    {
                        var other = kv.Value[j];
                        var merged = false;
                        // The four tests try the front first, then the back. Each attaches the far
                        // end of the other segment so the polyline stays continuous.
                        if (polyline[0].DistanceTo(other.To) < epsilon)
                        {
                            polyline.Insert(0, other.From);
                            merged = true;
                        }
                        else if(polyline[0].DistanceTo(other.From) < epsilon)
                        {
                            polyline.Insert(0, other.To);
                            merged = true;
                        }
                        else if(polyline.Last().DistanceTo(other.From) < epsilon)
                        {
                            polyline.Add(other.To);
                            merged = true;
                        }
                        else if (polyline.Last().DistanceTo(other.To) < epsilon)
                        {
                            polyline.Add(other.From);
                            merged = true;
                        }
                        if(merged)
                        {
                            kv.Value.RemoveAt(j);
                            // Setting j to i makes the loop's j++ restart the scan at i+1.
                            // Segments skipped before can then attach to the polyline's new end.
                            j = i + 1 - 1;
                        }
                    }
                    // One polyline is produced per segment that no earlier polyline absorbed, so a
                    // level can give several polylines.
                    tuplePolylines.Add(new Tuple<int, Polyline>(idx, polyline));
                }
            }

            // Orders the result by level index only. List.Sort is not stable, so polylines of one
            // level may come out in any order.
            tuplePolylines.Sort((a, b) =>
            {
                if (a.Item1 != b.Item1)
                {
                    return a.Item1 < b.Item1 ? -1 : 1;
                }
                return 0;
            });

            return tuplePolylines.ToArray();



        }

        /// <summary>
        /// Finds, by linear scan, the window with the smallest Min(); on ties the earliest index
        /// wins. It does not remove the window, and it needs a non-empty list.
        /// </summary>
        public GeodesicWindows PQueuePopFront(List<GeodesicWindows> PQueue)
        {
            int i = 0;
            double PQueue_min = PQueue[i].Min();
            for (int j = 1; j < PQueue.Count; j++)
            {
                if (PQueue_min > PQueue[j].Min())
                {
                    PQueue_min = PQueue[j].Min();
                    i = j;
                }
            }
            return PQueue[i];
        }

        /// <summary>
        /// Checks the faces Rhino reports as edge neighbours of actualFace and returns the first
        /// that contains both vertices, or -1 when there is none, such as on a border edge.
        /// </summary>
        public int AdjacentFace(Mesh mesh, int actualFace, int n_p0, int n_p1)
        {
            int adjacentFace = -1;
            var actualFaceAdjancent = mesh.Faces.AdjacentFaces(actualFace);
            for (int d = 0; d < actualFaceAdjancent.Length; d++)
            {
                if (AsFaceCommonPoints(mesh, actualFaceAdjancent[d], n_p0, n_p1) == true)
                {
                    adjacentFace = actualFaceAdjancent[d];
                    break;
                }
            }
            return adjacentFace;
        }

        /// <summary>
        /// True when the face uses both vertex indices in any of its corners A, B or C.
        /// </summary>
        public bool AsFaceCommonPoints(Mesh mesh, int faceNumber, int n_p0, int n_p1)
        {
            if (n_p0 == mesh.Faces[faceNumber].A || n_p0 == mesh.Faces[faceNumber].B || n_p0 == mesh.Faces[faceNumber].C)
            {
                if (n_p1 == mesh.Faces[faceNumber].A || n_p1 == mesh.Faces[faceNumber].B || n_p1 == mesh.Faces[faceNumber].C)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unfolds the window and the face across its edge into one plane. The edge lies on the x
        /// axis with n_point0 at PA (0,0), n_point1 at PC (s,0), and the opposite vertex vO at PB
        /// below the axis. Rays from the source image through the window ends then decide which
        /// sides of that face receive new windows.
        /// </summary>
        public List<GeodesicWindows> propagate(Mesh mesh, GeodesicWindows curW)
        {
            //-------Variáveis-------
            List<GeodesicWindows> listWg0 = new List<GeodesicWindows>();
            //1)
            int curOpposFace = AdjacentFace(mesh, curW.faceIndex, curW.n_point0, curW.n_point1);

            if (curOpposFace != -1)
            {
                //2)
                //Find vertic opposite point from Face "a" - Px
                double cur_x = 0.5 * (curW.b0 + curW.b1 + (Math.Pow(curW.d0, 2) - Math.Pow(curW.d1, 2)) / (curW.b1 - curW.b0));
                // With tau = -1, which every window made here carries, y is positive, so the
                // source sits above the edge and opposite PB. If d0² < (x-b0)², the root is NaN,
                // every interval test fails, and no window is produced.
                double cur_y = (curW.tau * -1) * Math.Pow((Math.Pow(curW.d0, 2) - Math.Pow(cur_x - curW.b0, 2)), 0.5);
                Point2d cur_P2d = new Point2d(cur_x, cur_y);
                //find opposite point from actual window
                int vO = -1;
                // vO is the corner of the opposite face that is on neither window vertex.
                if (mesh.Faces[curOpposFace].A != curW.n_point0 && mesh.Faces[curOpposFace].A != curW.n_point1)
                    vO = mesh.Faces[curOpposFace].A;
                else if (mesh.Faces[curOpposFace].B != curW.n_point0 && mesh.Faces[curOpposFace].B != curW.n_point1)
                    vO = mesh.Faces[curOpposFace].B;
                else
                    vO = mesh.Faces[curOpposFace].C;

                //3)
                //--create new Windows--
                //find length of edges in the opposite face to actual window 
                var ctrl_s = new Point3d(mesh.Vertices[curW.n_point0]).DistanceTo(mesh.Vertices[curW.n_point1]);
                var ctrl_w = new Point3d(mesh.Vertices[curW.n_point0]).DistanceTo(mesh.Vertices[vO]);
                var ctrl_u = new Point3d(mesh.Vertices[curW.n_point1]).DistanceTo(mesh.Vertices[vO]);
                //Case normal equals one face->
                //create a 2D section of the faces
                //find vertic opposite point from the mesh face this window "b"
                double x_axis = 0.5 * (ctrl_s + (Math.Pow(ctrl_w, 2) - Math.Pow(ctrl_u, 2)) / ctrl_s);
                double y_axis = -1 * Math.Pow((Math.Pow(ctrl_w, 2) - Math.Pow(x_axis, 2)), 0.5);
                //create 2d point of the triangle B
                Point2d PA = new Point2d(0.0, 0.0);
                Point2d PC = new Point2d(ctrl_s, 0.0);
                Point2d PB = new Point2d(x_axis, y_axis);
                // These are the distances from the source image to each corner. curPa and curPc
                // become the added ro when a corner acts as a new source, and curPb is the far-end
                // distance of windows that end at vO.
                double curPa = PA.DistanceTo(cur_P2d);//ok
                double curPc = PC.DistanceTo(cur_P2d);//ok
                double curPb = PB.DistanceTo(cur_P2d);//ok
                //Identify wich vericies of the actual window are on the segments of the opposite face
                //case good ->					
                var a_on_ac = intersectionSegmentSegment(cur_x, cur_y, curW.b0, 0.0, 0.0, 0.0, x_axis, y_axis); // wich vertex of the actual window the point curW.b0 is on
                var b_on_ac = intersectionSegmentSegment(cur_x, cur_y, curW.b1, 0.0, 0.0, 0.0, x_axis, y_axis);// wich vertex of the actual window the point curW.b1 is on
                var a_on_bc = intersectionSegmentSegment(cur_x, cur_y, curW.b0, 0.0, ctrl_s, 0.0, x_axis, y_axis);// wich vertex of the actual window the point curW.b0 is on
                var b_on_bc = intersectionSegmentSegment(cur_x, cur_y, curW.b1, 0.0, ctrl_s, 0.0, x_axis, y_axis);// wich vertex of the actual window the point curW.b1 is on
                // Both rays cross side PA-PB, so the window carries over onto edge n_point0–vO
                // with the same ro.
                if (isOnInterval(a_on_ac[1], 0.0, 1.0) && isOnInterval(b_on_ac[1], 0.0, 1.0))
                {
                    Point2d a = getPointOn2DSegment(PA, PB, a_on_ac[1]);
                    Point2d b = getPointOn2DSegment(PA, PB, b_on_ac[1]);
                    double dx = a.DistanceTo(cur_P2d);
                    double dy = b.DistanceTo(cur_P2d);
                    listWg0.Add(new GeodesicWindows(curW.n_point0, vO, curOpposFace, (a_on_ac[1] * ctrl_w), (b_on_ac[1] * ctrl_w), dx, dy, curW.ro, -1.0, ctrl_w));

                    // A parameter of exactly 0 on PC-PB means the ray through b1 passes through
                    // PC, so the window reaches n_point1. That vertex then acts as a source with
                    // ro = curPc + curW.ro.
                    if (b_on_bc[1] == 0)
                    {
                        Point2d xy = getPointOn2DSegment(PA, PB, b_on_ac[1]);
                        double dxy = xy.DistanceTo(PC);
                        // This covers the whole edge n_point1–vO, measured from the new source at
                        // n_point1: 0 at that vertex and ctrl_u at vO.
                        listWg0.Add(new GeodesicWindows(curW.n_point1, vO, curOpposFace, 0.0, ctrl_u, 0.0, ctrl_u, curPc + curW.ro, -1.0, ctrl_u));
                        // This covers the rest of edge n_point0–vO beyond the first window, with
                        // distances measured from PC.
                        listWg0.Add(new GeodesicWindows(curW.n_point0, vO, curOpposFace, (b_on_ac[1] * ctrl_w), ctrl_w, dxy, ctrl_u, curPc + curW.ro, -1.0, ctrl_w));
                    }
                }
                // The rays straddle vO: one crosses PA-PB and the other PC-PB. Both resulting
                // windows run to vO, where the distance is curPb.
                if (isOnInterval(a_on_ac[1], 0.0, 1.0) && !isOnInterval(b_on_ac[1], 0.0, 1.0) && !isOnInterval(a_on_bc[1], 0.0, 1.0) && isOnInterval(b_on_bc[1], 0.0, 1.0))
                {
                    Point2d xy = getPointOn2DSegment(PA, PB, a_on_ac[1]);
                    double dx = xy.DistanceTo(cur_P2d);
                    Point2d z = getPointOn2DSegment(PC, PB, b_on_bc[1]);
                    double dz = z.DistanceTo(cur_P2d);

                    listWg0.Add(new GeodesicWindows(curW.n_point0, vO, curOpposFace, (a_on_ac[1] * ctrl_w), ctrl_w, dx, curPb, curW.ro, -1.0, ctrl_w));
                    listWg0.Add(new GeodesicWindows(curW.n_point1, vO, curOpposFace, (b_on_bc[1] * ctrl_u), ctrl_u, dz, curPb, curW.ro, -1.0, ctrl_u));
                }
                // Both rays cross side PC-PB, so the window carries over onto edge n_point1–vO.
                // The parameters run from PC, matching n_point1 as the new window's first vertex.
                if (isOnInterval(a_on_bc[1], 0.0, 1.0) && isOnInterval(b_on_bc[1], 0.0, 1.0))
                {
                    Point2d xy = getPointOn2DSegment(PC, PB, a_on_bc[1]);
                    Point2d z = getPointOn2DSegment(PC, PB, b_on_bc[1]);
                    double dxy = xy.DistanceTo(cur_P2d);
                    double dz = z.DistanceTo(cur_P2d);
                    listWg0.Add(new GeodesicWindows(curW.n_point1, vO, curOpposFace, (a_on_bc[1] * ctrl_u), (b_on_bc[1] * ctrl_u), dxy, dz, curW.ro, -1.0, ctrl_u));

                    // A parameter of exactly 0 on PA-PB means the ray through b0 passes through
                    // PA, which then becomes a source with ro = curPa + curW.ro.
                    if (a_on_ac[1] == 0)
                    {
                        Point2d yz = getPointOn2DSegment(PC, PB, a_on_bc[1]);
                        double dyz = yz.DistanceTo(PA);
                        listWg0.Add(new GeodesicWindows(curW.n_point0, vO, curOpposFace, 0.0, ctrl_w, 0.0, ctrl_w, curPa + curW.ro, -1.0, ctrl_w));
                        listWg0.Add(new GeodesicWindows(curW.n_point1, vO, curOpposFace, (a_on_bc[1] * ctrl_u), ctrl_u, dyz, ctrl_w, curPa + curW.ro, -1.0, ctrl_u));
                    }

                }
            }
            return listWg0;
        }

        /// <summary>
        /// Solves a + s(b - a) = c + r(d - c) for the lines a-b and c-d and returns { s, r }.
        /// Parallel lines give NaN for both, and NaN fails every isOnInterval test.
        /// </summary>
        public double[] intersectionSegmentSegment(double a_x, double a_y, double b_x, double b_y, double c_x, double c_y, double d_x, double d_y)
        {
            double[] result = new double[2];
            double t = a_x - b_x;
            double u = d_x - c_x;
            double v = a_y - b_y;
            double w = d_y - c_y;
            double d = a_x - c_x;
            double e = a_y - c_y;
            double determinant = t * w - u * v;
            if (determinant != 0)
            {
                result[0] = (1 / determinant) * (d * w - u * e);
                result[1] = (1 / determinant) * (e * t - v * d);
            }
            else
            {
                result[0] = double.NaN;
                result[1] = double.NaN;
            }
            return result;
        }

        /// <summary>
        /// Gives one Line per window, in list order, from the point at b0 to the point at b1 on the
        /// window's edge.
        /// </summary>
        public List<Line> windowsToLines(Mesh mesh, ref List<GeodesicWindows> list_Windows)
        {
            List<Line> A = new List<Line>();
            for (int i = 0; i < list_Windows.Count; i++)
            {
                A.Add(toLine(mesh, list_Windows[i]));
            }
            return A;
        }

        public Line toLine(Mesh mesh, GeodesicWindows win)
        {
            return new Line(toPoint0(mesh, win), toPoint1(mesh, win));
        }

        /// <summary>
        /// Returns the point at distance b0 from n_point0, going along the unit direction toward
        /// n_point1.
        /// </summary>
        public Point3d toPoint0(Mesh mesh, GeodesicWindows win)
        {
            var x0 = (mesh.Vertices[win.n_point1].X - mesh.Vertices[win.n_point0].X);
            var y0 = (mesh.Vertices[win.n_point1].Y - mesh.Vertices[win.n_point0].Y);
            var z0 = (mesh.Vertices[win.n_point1].Z - mesh.Vertices[win.n_point0].Z);
            var vecor0 = new Vector3d(x0, y0, z0);
            vecor0.Unitize();
            var winVecPt0 = vecor0 * win.b0;
            Point3d ret = new Point3d(winVecPt0) + new Point3d(mesh.Vertices[win.n_point0]);
            return ret;
        }

        /// <summary>
        /// Same as toPoint0 but at distance b1, so with b1 = edgeLength the result is n_point1.
        /// </summary>
        public Point3d toPoint1(Mesh mesh, GeodesicWindows win)
        {
            var x0 = (mesh.Vertices[win.n_point1].X - mesh.Vertices[win.n_point0].X);
            var y0 = (mesh.Vertices[win.n_point1].Y - mesh.Vertices[win.n_point0].Y);
            var z0 = (mesh.Vertices[win.n_point1].Z - mesh.Vertices[win.n_point0].Z);
            var vecor0 = new Vector3d(x0, y0, z0);
            vecor0.Unitize();
            var winVecPt0 = vecor0 * win.b1;
            Point3d ret = new Point3d(winVecPt0) + new Point3d(mesh.Vertices[win.n_point0]);
            return ret;
        }

        /// <summary>
        /// Returns p0 + coeff·(p1 - p0): coeff 0 gives p0, 1 gives p1, and 0.5 the midpoint.
        /// </summary>
        public Point2d getPointOn2DSegment(Point2d p0, Point2d p1, double coeff)
        {
            Point2d pc = new Point2d(p1 - p0);
            pc *= coeff;
            pc = pc + p0;
            return pc;
        }

        /// <summary>
        /// Compares each new window with every kept window, walking both lists backwards. Windows
        /// appended to newWindows during this call are not compared again in this call.
        /// </summary>
        public void intersectWindows(ref List<GeodesicWindows> newWindows, ref List<GeodesicWindows> oldWindows)
        {
            //verify if the propagate before has found any window to check: 
            if (newWindows.Count >= 1)
            {
                //verify ovelap
                for (int i = newWindows.Count - 1; i >= 0; i--)//progate's windows
                {
                    for (int j = oldWindows.Count - 1; j >= 0; j--)//old's windows
                    {
                        // The b comparisons below treat both windows' intervals as positions on
                        // one shared scale.
                        if (newWindows[i].shareSegment(oldWindows[j]) == true)
                        {
                            //verificar se uma das janelas contém toda a outra
                            if (newWindows[i].b0 >= oldWindows[j].b0 && oldWindows[j].b1 >= newWindows[i].b1)// old surround new
                            {
                                if (newWindows[i].b0 == oldWindows[j].b0)
                                {
                                    if (newWindows[i].d0 + newWindows[i].ro > oldWindows[j].d0 + oldWindows[j].ro)
                                    {
                                        newWindows.Remove(newWindows[i]); break;
                                    }
                                    else
                                        continue;
                                }
                                if (oldWindows[j].b1 == newWindows[i].b1)
                                {
                                    if (newWindows[i].d1 + newWindows[i].ro > oldWindows[j].d1 + oldWindows[j].ro)
                                    {
                                        newWindows.Remove(newWindows[i]);
                                        break;
                                    }
                                    else
                                        continue;
                                }
                                newWindows.Remove(newWindows[i]);
                                break;
                            }
                            else if (newWindows[i].b0 <= oldWindows[j].b0 && oldWindows[j].b1 <= newWindows[i].b1) //new surround old
                            {
                                if (newWindows[i].b0 == oldWindows[j].b0)
                                {
                                    if (newWindows[i].d0 + newWindows[i].ro < oldWindows[j].d0 + oldWindows[j].ro)
                                    {
                                        oldWindows.Remove(oldWindows[j]); break;
                                    }
                                    else
                                        continue;
                                }
                                if (oldWindows[j].b1 == newWindows[i].b1)
                                {
                                    if (newWindows[i].d1 + newWindows[i].ro < oldWindows[j].d1 + oldWindows[j].ro)
                                    {
                                        oldWindows.Remove(oldWindows[j]);
                                        break;
                                    }
                                    else
                                        continue;
                                }
                                oldWindows.Remove(oldWindows[j]);
                                break;
                            }
                            else //two windows
                            {
                                // The windows partly overlap. g1 and g2 are copies, so the
                                // original entries stay untouched until they are removed below.
                                GeodesicWindows g1 = new GeodesicWindows(newWindows[i]);
                                GeodesicWindows g2 = new GeodesicWindows(oldWindows[j]);

                                // The window that starts further left becomes g1. When the new
                                // window's b0 lies inside the old interval, the old one is g1.
                                // In every other case g1 stays the new window and g2 the old one.
                                if (newWindows[i].b0 >= oldWindows[j].b0 && newWindows[i].b0 <= oldWindows[j].b1)
                                {
                                    g1 = new GeodesicWindows(oldWindows[j]);
                                    g2 = new GeodesicWindows(newWindows[i]);
                                }

                                if (newWindows[i].b0 <= oldWindows[j].b0 && newWindows[i].b0 >= oldWindows[j].b1)
                                {
                                    g2 = new GeodesicWindows(newWindows[i]);
                                    g1 = new GeodesicWindows(oldWindows[j]);
                                }

                                // sx(), sy() and ro of both windows give the coefficients of a
                                // quadratic in the edge position. Its root becomes the cut point
                                // between the two windows.
                                double sdx = g1.sx() - g2.sx();
                                double sdr = g1.ro - g2.ro;

                                double A = Math.Pow(g2.sx(), 2) + Math.Pow(g2.sy(), 2) - (Math.Pow(g1.sx(), 2) + Math.Pow(g1.sy(), 2)) - (Math.Pow(sdr, 2));

                                //find intersection
                                double secondOrder01 = Math.Pow(sdx, 2) - Math.Pow(sdr, 2);
                                double secondOrder02 = A * sdx + 2 * g1.sx() * Math.Pow(sdr, 2);
                                double secondOrder03 = 0.25 * Math.Pow(A, 2) - (Math.Pow(g1.sx(), 2) + Math.Pow(g1.sy(), 2)) * Math.Pow(sdr, 2);

                                var d_solution = secondOrder(secondOrder01, secondOrder02, secondOrder03);

                                // The first root is tried before the second. If neither lies
                                // inside both intervals, or both roots are NaN, both windows stay
                                // as they are.
                                if (isOnInterval(d_solution[0], newWindows[i].b0, newWindows[i].b1) && isOnInterval(d_solution[0], oldWindows[j].b0, oldWindows[j].b1))
                                {
                                    double cut = d_solution[0];

                                    // g2 keeps [cut, b1] and g1 keeps [b0, cut]. Both pieces go
                                    // into newWindows, so Build re-adds the trimmed kept window to
                                    // the queue and the management list.
                                    newWindows.Add(cutWindowsOnLeft(g2, cut));
                                    newWindows.Add(cutWindowsOnRight(g1, cut));

                                    newWindows.Remove(newWindows[i]);
                                    oldWindows.Remove(oldWindows[j]);
                                    break;
                                }
                                else if (isOnInterval(d_solution[1], newWindows[i].b0, newWindows[i].b1) && isOnInterval(d_solution[1], oldWindows[j].b0, oldWindows[j].b1))
                                {
                                    double cut = d_solution[1];
                                    newWindows.Add(cutWindowsOnLeft(g2, cut));
                                    newWindows.Add(cutWindowsOnRight(g1, cut));

                                    newWindows.Remove(newWindows[i]);
                                    oldWindows.Remove(oldWindows[j]);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the quadratic formula. Example: A=1, B=-3, C=2 give delta 1 and roots 2, then 1.
        /// A negative delta, or A = 0 (the linear case), gives NaN for both roots.
        /// </summary>
        public double[] secondOrder(double A, double B, double C)
        {
            double[] result = new double[2];
            double delta = B * B - 4 * A * C;

            if (delta >= 0 && A != 0)
            {
                result[0] = (-B + Math.Pow(delta, 0.5)) / (2 * A);
                result[1] = (-B - Math.Pow(delta, 0.5)) / (2 * A);
            }
            else
            {
                result[0] = double.NaN;
                result[1] = double.NaN;
            }

            return result;
        }

        /// <summary>
        /// Inclusive at both bounds. Every comparison with NaN is false, so NaN never counts as
        /// inside.
        /// </summary>
        public bool isOnInterval(double test, double min, double max)
        {
            if (test <= max && test >= min)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exclusive at both bounds, so values equal to min or max are outside.
        /// </summary>
        public bool isStrictlyOnInterval(double test, double min, double max)
        {
            if (test < max && test > min)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps [b0, bx] and sets the new d1 to the distance from (sx, sy) to (bx, 0). Example: sx
        /// = 1, sy = 1, bx = 2 give √2. The vertices, face, ro, tau and edgeLength carry over.
        /// </summary>
        public GeodesicWindows cutWindowsOnRight(GeodesicWindows win, double bx)
        {
            double dbx = Math.Sqrt(Math.Pow((bx - win.sx()), 2) + Math.Pow(win.sy(), 2));
            return new GeodesicWindows(win.n_point0, win.n_point1, win.faceIndex, win.b0, bx, win.d0, dbx, win.ro, win.tau, win.edgeLength);
        }

        /// <summary>
        /// Keeps [bx, b1] and gives it a new d0, found the same way as in cutWindowsOnRight. The
        /// other fields carry over unchanged.
        /// </summary>
        public GeodesicWindows cutWindowsOnLeft(GeodesicWindows win, double bx)
        {
            // distance between p1 and (bx , win.sy()): d^2 = (x1-x2)^2 + (y1-y2)^2			
            double dbx = Math.Sqrt(Math.Pow(bx - win.sx(), 2) + Math.Pow(win.sy(), 2));
            return new GeodesicWindows(win.n_point0, win.n_point1, win.faceIndex, bx, win.b1, dbx, win.d1, win.ro, win.tau, win.edgeLength);
        }
    }
}
