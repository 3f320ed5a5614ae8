/*
 * Gathers mesh helpers built on RhinoCommon. They turn Rhino geometry into meshes, subdivide,
 * loft, thicken and displace meshes, project or snap vertices onto other meshes, walk mesh edges
 * along curves, and measure curvature, texel density and distortion. Curvature and marching cubes
 * send flat vertex and index arrays to a native library; marching cubes needs bkMarchingCube
 * first, for buffer sizes, and then bkReadLastMesh to fill them. Many methods return a modified
 * duplicate, but Project, RemoveFarVertices, Snap, EdgeSnap and UnweldByCurve change the mesh they
 * are given. CalculateWeightFunctions supplies the inverse-distance weights used by the snapping,
 * morphing and offset methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Render;
using static Callavo.CallavoNative;

namespace Callavo
{
    /// <summary>
    /// Static so that the methods whose first parameter carries this act as extension methods, as
    /// in mesh.Project(colliders, dir) or mesh.Thicken(2f, true).
    /// </summary>
    public static class MeshUtils
    {
        /// <summary>
        /// Float multiplier used to average three items: triangle corners, triangle UVs, and the
        /// two face points plus midpoint of an edge.
        /// </summary>
        private const float OneOverThree = 1.0f / 3.0f;

        /// <summary>
        /// Takes vertices as x,y,z float triples and triangles as index triples; the caller sizes
        /// both output arrays to the vertex count so the native side can write one value per
        /// vertex.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkComputeGaussianCurvature")]
        internal static extern int bkComputeGaussianCurvature(float[] vertices, int vertCount, int[] triangles,
            int triangleCount, double[] outGaussianCurvature, double[] outNormalColormap);

        /// <summary>
        /// Writes only the item counts of the result buffers into the one-element arrays; the
        /// geometry itself stays on the native side until bkReadLastMesh is called. MarchingCube
        /// passes a voxel count in the voxelSize argument.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkMarchingCube")]
        private static extern int bkMarchingCube(float[] vertices, int vertexCount, int[] triangles, int triCount,
            int[] outVertItemCount, int[] outTriItemCount, int voxelSize);


        /// <summary>
        /// Reads back the mesh built by the preceding bkMarchingCube call into buffers the caller
        /// sized from the counts that call reported.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkReadLastMesh")]
        private static extern int bkReadLastMesh(float[] vertices, int[] triangles);


        /// <summary>
        /// Makes a new mesh into an explosion of all its faces.
        /// In other words, any faces that share an edge become unique faces with no adjacency.
        /// Such a mesh is useful for calculating "unsmoothed" vertex normals.
        /// </summary>
        /// <param name="unitedmesh"></param>
        /// <returns></returns>
        public static Mesh[] ExplodeMesh(Mesh unitedmesh)
        {
            // Rhino splits the mesh only along unwelded edges, so welded regions stay together in
            // one piece; AggregateMeshes appends the pieces back into a single mesh.
            return unitedmesh.ExplodeAtUnweldedEdges();
        }

        /// <summary>
        /// Computes the Gaussian curvature at each vertex of a mesh and a normal based colormap to show it.
        /// </summary>
        /// <param name="mesh">target mesh</param>
        /// <param name="colormap">red-blue colormap based on normal direction and Gaussian curvature</param>
        /// <returns>Gaussian curvature</returns>
        public static double[] ComputeGaussianCurvature(Mesh mesh, out double[] colormap)
        {
            // ToFloatArray flattens positions into x,y,z triples, so vertex i sits at indices
            // 3i..3i+2.
            var vertices = mesh.Vertices.ToFloatArray();
            // Passing true splits each quad into two triangles, so the native code sees triangles
            // only and the triangle count is the array length divided by three.
            var triangles = mesh.Faces.ToIntArray(true);

            // Both output arrays hold one value per mesh vertex.
            var gaussSize = mesh.Vertices.Count;
            var curvature = new double[gaussSize];
            colormap = new double[gaussSize];
            // On failure only an error is logged; the arrays, which may still be all zeros, are
            // returned as usual and colormap is assigned either way.
            if (!Check(bkComputeGaussianCurvature(vertices, mesh.Vertices.Count, triangles, triangles.Length / 3,
                curvature, colormap)))
                Log.Error("Cannot compute curvature for given mesh");
            return curvature;
        }

        /// <summary>
        /// Creates a loft surface from a set of curves. The curves are divided into a given number of samples, and a
        /// curve is created for each sample, interpolating with a bezier fit the abscissas. Finally, for each step of
        /// a given step, a face is produced from a point in a curve to the next one.
        /// </summary>
        /// <param name="curves">curves to loft</param>
        /// <param name="crvSample">number of samples per curve</param>
        /// <param name="stepSample">number of step</param>
        /// <returns>A mesh resulting from the lofting</returns>
        public static Mesh CreateLoft(List<Curve> curves, int crvSample, int stepSample)
        {
            if (curves.Count < 2)
                return new Mesh(); // At least two curves are needed to construct a loft surface
            var pointListFromCrv = new List<Polyline>();
            for (var i = 0; i < curves.Count; i++)
            {
                var crv = curves[i];
                // Asks for crvSample-1 segments with both ends included. An open curve then gives
                // crvSample points and the appended end point sits at index crvSample, which the
                // loop below never reads. A closed curve returns one point fewer, so the appended
                // end point fills index crvSample-1. crvSample must be at least 2 for a positive
                // segment count.
                var t = crv.DivideByCount(crvSample - 1, true, out var ptslist);
                var pt_list = new Polyline(ptslist) {crv.PointAtEnd};
                pointListFromCrv.Add(pt_list);
            }

            // Builds the cross curves: for sample c, the c-th point of every input curve, in list
            // order, is fitted with one Bezier curve. With 3 input curves and crvSample 4, this
            // gives 4 Bezier curves, each through 3 points.
            var lofted_crvs = new List<BezierCurve>(crvSample);
            for (var c = 0; c < crvSample; c++)
            {
                var lst_pts = new List<Point3d>(pointListFromCrv.Count);
                for (var i = 0; i < pointListFromCrv.Count; i++)
                    lst_pts.Add(pointListFromCrv[i][c]);
                lofted_crvs.Add(BezierCurve.CreateLoftedBezier(lst_pts));
            }

            var loftedMesh = new Mesh();

            // Bezier parameters run from 0 to 1. The loop below includes i == stepSample, so there
            // are stepSample+1 rows; stepSample 4 samples t = 0, 0.25, 0.5, 0.75 and 1.
            var step = 1d / stepSample;
            var idx = 0;
            // Each row holds one vertex per Bezier curve, so vertex (row i, curve j) gets index
            // i*crvSample + j.
            var vertexpercrv = crvSample;
            for (var i = 0; i <= stepSample; i++)
            {
                var startStep = i * step;
                for (var j = 0; j < lofted_crvs.Count; j++)
                {
                    loftedMesh.Vertices.Add(lofted_crvs[j].PointAt(startStep));
                    // From the second row and the second column on, a quad joins the current
                    // vertex, the vertex above it, that vertex's left neighbour and the left
                    // neighbour in this row. With crvSample 3 at i=1, j=1, idx is 4 and the face
                    // is 4,1,0,3.
                    if (i > 0 && j > 0)
                        loftedMesh.Faces.AddFace(idx, idx - vertexpercrv, idx - vertexpercrv - 1, idx - 1);
                    idx++;
                }
            }
            // With no arguments this call reaches Rhino's own Mesh.RebuildNormals, because C#
            // picks an instance method over an extension method of the same name.
            loftedMesh.RebuildNormals();
            return loftedMesh;
        }

        /// <summary>
        /// Rebuilds normal to speed up UV application and using an angle threshold.
        /// </summary>
        /// <param name="self"></param>
        /// <param name="angle"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static bool RebuildNormals(this Mesh self, double angle = 45d, float tolerance = 0.01f)
        {
            //The uv mapping is well done on sketchfab but when I reopen the file, it looks weird without this line.
            var dup = self.DuplicateMesh();
            // The angle is turned into radians. Edges whose faces meet more smoothly than 45
            // degrees are welded on the copy, so the recomputed normals are shared across them and
            // stay split at sharper creases.
            dup.Weld(RhinoMath.ToRadians(angle));
            // Resolves to Rhino's instance Mesh.RebuildNormals and not back to this method. For
            // the same reason every argument-free RebuildNormals call in this class bypasses the
            // extension.
            dup.RebuildNormals();
            // Welding renumbers vertices, so each original vertex finds its normal by position.
            // The first vertex of the copy whose coordinates each lie within tolerance gives its
            // normal. A vertex with no match keeps its old normal. The search compares every
            // vertex with every vertex, so it grows with the square of the vertex count.
            for (var v = 0; v < self.Normals.Count; v++)
            for (var a = 0; a < dup.Vertices.Count; a++)
                if (dup.Vertices[a].EpsilonEquals(self.Vertices[v], tolerance))
                {
                    self.Normals[v] = dup.Normals[a];
                    break;
                }

            // Returns true in every case; nothing here reports a failure.
            return true;
        }

        /// <summary>
        /// Gets the face union normal for the given mesh index
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="idxFace"></param>
        /// <returns></returns>
        public static Vector3d GetFaceNormal(Mesh mesh, int idxFace)
        {
            var f = mesh.Faces[idxFace];
            var cen = mesh.Faces.GetFaceCenter(idxFace);
            var v = (Point3d) mesh.Vertices[f.A];
            var v1 = (Point3d) mesh.Vertices[f.B];
            var v2 = (Point3d) mesh.Vertices[f.C];
            // The plane passes through the face center and is spanned by the vectors from the
            // center to the midpoints of edges AB and BC, so its normal follows the winding A→B→C.
            // Only corners A, B and C are read, so the D corner of a quad does not contribute.
            var fpln = new Plane(cen, 0.5 * (v + v1) - cen, 0.5 * (v1 + v2) - cen);
            return fpln.Normal;
        }

        /// <summary>
        /// Useful for computing the perlin gradient
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static Vector3d GetAverageNormal(this Mesh self)
        {
            var average = Vector3d.Zero;
            // Sums the stored vertex normals, so a mesh with no normals, or with normals that
            // cancel out, leaves a zero vector that Unitize cannot scale to unit length.
            foreach (var n in self.Normals) average += n;

            average.Unitize();
            return average;
        }

        public static Point2f Add(this Point2f fst, Point2f snd)
        {
            // Component-wise sum used by the UV averaging in CatmulClarkSubdiv.
            return new Point2f(fst.X + snd.X, fst.Y + snd.Y);
        }


        public static int ComponentCount(Mesh mesh)
        {
            var topologyInfo = new MeshTopologyInfo(mesh);
            return topologyInfo.CountComponents();
        }


        public static Mesh CreatePlanarQuadMesh(Curve crv, double edgeLength, double tolerance)
        {
            return CreatePlanarQuadMesh(crv, new List<Curve>(), new List<Curve>(), edgeLength, tolerance);
        }

        public static Mesh CreatePlanarQuadMesh(Curve crv, List<Curve> holes, List<Curve> guides, double edgeLength,
            double tolerance)
        {
            if (!crv.IsClosed) return null;
            if (!crv.IsPlanar(tolerance)) return null;
            // The triangulated mesh becomes the seed for quad remeshing. The discarded out value
            // is not needed here.
            var triangulatedMesh = AM_API.TriangulateMesh(crv, holes, guides, edgeLength, out _, true);
            // A null or empty triangulation returns null, just like an open or non-planar boundary
            // curve above.
            if (triangulatedMesh == null || triangulatedMesh.Vertices.Count == 0) return null;

            // Remeshes toward the same target edge length as the triangulation; the guide curves
            // are passed to QuadRemesh as well.
            var prms = new QuadRemeshParameters {TargetEdgeLength = edgeLength, GuideCurveInfluence = 2, DetectHardEdges = true, PreserveMeshArrayEdgesMode = 1};
            var triGuidedQuadMesh = triangulatedMesh.QuadRemesh(prms, guides);
            return triGuidedQuadMesh;
        }


        /// <summary>
        /// Projects the mesh vertices on the collider meshes along the given direction. Vertices that cannot be
        /// projected keep their offset to the closest projected vertex.
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="colliders"></param>
        /// <param name="direction"></param>
        /// <param name="cutoffCrv"></param>
        /// <returns></returns>
        public static Mesh Project(this Mesh mesh, List<Mesh> colliders, Vector3d direction, Curve cutoffCrv = null)
        {
            // The cutoff applies only when the curve yields a valid plane within 0.1. Without a
            // curve, or with a non-planar one, every vertex is tested against the colliders.
            var currentPlane = Plane.Unset;
            cutoffCrv?.TryGetPlane(out currentPlane, 0.1);


            var lines = new Line[mesh.Vertices.Count];
            var isIntersected = new bool[mesh.Vertices.Count];
            for (var i = 0; i < mesh.Vertices.Count; i++)
            {
                // The ray is a segment 1e7 long starting at the vertex and going along direction,
                // so only colliders in front of the vertex can be hit.
                lines[i] = new Line(mesh.Vertices[i], direction, 1e7);


                isIntersected[i] = false;
                var valid = true;
                // Vertices that are not strictly inside the cutoff curve, tested in its plane with
                // tolerance 0.1, are never tested against colliders and are left to the magnet
                // pass.
                if (cutoffCrv != null
                    && currentPlane
                        .IsValid) valid = cutoffCrv.Contains(mesh.Vertices[i], currentPlane, 0.1) ==
                                          PointContainment.Inside;


                if (valid)
                    for (var j = 0; j < colliders.Count; j++)
                    {
                        // This first pass only records whether any collider is hit. The hit points
                        // are computed again in the projection pass, because the magnet offsets
                        // below must be measured before any vertex moves.
                        var cuttingPts = Intersection.MeshLine(colliders[j], lines[i]);
                        if (cuttingPts != null && cuttingPts.Length > 0)
                        {
                            isIntersected[i] = true;
                            break;
                        }
                    }
            }


            /*The one that couldn't be projected are magnet by 3D distance to its closest projected point by the sum of the 3D offset*/
            var magnetList = new List<MagnetVertices>();
            // Each vertex without a hit finds the nearest vertex that has a hit, using the
            // original positions, and stores its offset from it. If no vertex was hit at all,
            // closestIdx stays -1 and the vertex is left where it is.
            for (var i = 0; i < mesh.Vertices.Count; i++)
                if (!isIntersected[i])
                {
                    var originalPos = mesh.Vertices[i];
                    var closestDist = double.MaxValue;
                    var closestIdx = -1;
                    for (var j = 0; j < mesh.Vertices.Count; j++)
                        if (isIntersected[j])
                        {
                            var dist = mesh.Vertices[j].DistanceTo(originalPos);
                            if (dist < closestDist)
                            {
                                closestIdx = j;
                                closestDist = dist;
                            }
                        }

                    if (closestIdx != -1)
                        magnetList.Add(
                            new MagnetVertices(i, originalPos - mesh.Vertices[closestIdx], closestIdx));
                }

            // Each vertex with a hit moves to the nearest intersection point over all colliders,
            // compared by squared distance in float precision.
            for (var i = 0; i < mesh.Vertices.Count; i++)
                if (isIntersected[i])
                {
                    var originalPos = mesh.Vertices[i];
                    var closestDist = double.MaxValue;
                    var closestPos = originalPos;
                    for (var m = 0; m < colliders.Count; m++)
                    {
                        var cuttingPts = Intersection.MeshLine(colliders[m], lines[i]);
                        foreach (var pt in cuttingPts)
                        {
                            var pt3f = new Point3f((float) pt.X, (float) pt.Y, (float) pt.Z);
                            var dist = originalPos.DistanceToSquared(pt3f);
                            if (dist < closestDist)
                            {
                                closestPos = pt3f;
                                closestDist = dist;
                            }
                        }
                    }

                    mesh.Vertices[i] = closestPos;
                }


            // Runs after projection, so Generate reads the partner's projected position and adds
            // the saved offset. A vertex 1 unit above a partner that dropped 5 units ends up 1
            // unit above the partner's new position.
            for (var i = 0; i < magnetList.Count; i++)
            {
                var v = magnetList[i];
                mesh.Vertices[v.VertexId] = v.Generate(mesh);
            }


            // The input mesh itself has been changed; the same instance is returned.
            mesh.RebuildNormals();
            return mesh;
        }


        /// <summary>
        /// Provides point project behaviour on the collider mesh. Project the mesh vertices by finding the closest point
        /// projected on the colliders meshes.
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="colliders"></param>
        /// <returns></returns>
        public static Mesh ClosePointProject(this Mesh mesh, List<Mesh> colliders)
        {
            var colliderMesh = new Mesh();
            /*Assemble all colliders in one mesh to limit number of closestPointprojection */
            foreach (var m in colliders) colliderMesh.Append(m);

            // Works on a copy, and the vertex order is kept, so the existing faces still fit the
            // projected positions.
            var projMesh = mesh.DuplicateMesh();
            for (var i = 0; i < mesh.Vertices.Count; i++)
            {
                // Each vertex goes to the closest point anywhere on the merged colliders, with no
                // distance limit and no direction.
                var pt = colliderMesh.ClosestPoint(mesh.Vertices[i]);
                projMesh.Vertices[i] = new Point3f(Convert.ToSingle(pt.X), Convert.ToSingle(pt.Y),
                    Convert.ToSingle(pt.Z));
            }

            return projMesh;
        }

        /// <summary>
        /// Performs a Catmul Clark subd on a given mesh
        /// </summary>
        /// <param name="input"></param>
        /// <param name="edgeSmoohting"></param>
        /// <param name="skipAngles"></param>
        /// <returns></returns>
        public static Mesh CatmulClarkSubdiv(this Mesh input, bool edgeSmoohting, bool skipAngles = true)
        {
            TopologyInfo topologyInfo;
            // The choice of topology helper is the only thing skipAngles changes; both provide the
            // edge and adjacency queries used below.
            if (skipAngles)
                topologyInfo = new RhinoTopologyInfo(input);
            else
                topologyInfo = new MeshTopologyInfo(input);

            // Face points, face UVs and face copies are indexed by the original face index, which
            // later becomes the face-point block in the output mesh.
            var newFaceVert = new Point3f[input.Faces.Count];
            var newFaceUvs = new Point2f[input.Faces.Count];
            var faces = new MeshFace[input.Faces.Count];
            // Original positions are copied so that the vertex rule below always reads unmoved
            // positions while newPoints is being updated.
            var verts = new Point3f[input.Vertices.Count];
            for (var i = 0; i < verts.Length; i++) verts[i] = input.Vertices[i];


            Point2f[] uvs = null;
            // Every UV step below runs only when the mesh has texture coordinates.
            var hasUvs = input.TextureCoordinates.Count > 0;
            if (hasUvs)
            {
                uvs = new Point2f[input.TextureCoordinates.Count];
                for (var i = 0; i < uvs.Length; i++) uvs[i] = input.TextureCoordinates[i];
            }

            /*Compute new face centroid points from original faces*/
            for (var i = 0; i < input.Faces.Count; i++)
            {
                var face = input.Faces[i];
                faces[i] = face;

                // The face point is the average of the corners. A triangle with corners (0,0,0),
                // (3,0,0) and (0,3,0) gives (1,1,0); a quad adds D and divides by 4.
                var avg = verts[face.A] + verts[face.B] + verts[face.C];
                var uvf_avg = new Point2f(0f, 0f);
                if (hasUvs) uvf_avg = Add(Add(uvs[face.A], uvs[face.B]), uvs[face.C]);

                if (face.IsQuad)
                {
                    avg += verts[face.D];
                    avg *= 0.25f;
                    if (hasUvs)
                    {
                        uvf_avg = Add(uvf_avg, uvs[face.D]);
                        uvf_avg *= 0.25f;
                    }
                }
                else
                {
                    avg *= OneOverThree;
                    // Without UVs uvf_avg is still zero, so this scaling leaves it unchanged.
                    uvf_avg *= OneOverThree;
                }

                newFaceVert[i] = avg;
                newFaceUvs[i] = uvf_avg;
            }


            var unweldedEdges = new HashSet<int>();
            // Edge indices run from 0 to edgesCount-1 and also order the edge-point block of the
            // output mesh.
            var edgesCount = topologyInfo.GetEdgeCount();
            var newEdgeVerts = new Point3f[edgesCount];
            var newEdgeUvs = new Point2f[edgesCount];
            for (var i = 0; i < edgesCount; i++)
            {
                var edge = topologyInfo.GetEdge(i);
                var a = edge.A;
                var b = edge.B;
                // Every edge starts at its midpoint. Edges with no face data, or with only one
                // face, keep this position.
                var pos = (verts[a] + verts[b]) * 0.5f;
                var uvpos = new Point2f(0f, 0f);
                if (hasUvs)
                    uvpos = Add(uvs[a], uvs[b]) * 0.5f;


                newEdgeVerts[i] = pos;
                newEdgeUvs[i] = uvpos;

                var connectedFaces = topologyInfo.EdgeConnectedFaces(i);
                if (connectedFaces != null)
                {
                    // An edge with two faces gets the average of its two face points and its
                    // midpoint: face points at y=3 and y=0 and a midpoint at y=0 give an edge
                    // point at y=1. A second face index of -1 marks an edge with one face, which
                    // is recorded for the boundary rule.
                    if (connectedFaces[1] != -1)
                    {
                        /*Perfect junction*/
                        newEdgeVerts[i] = (newFaceVert[connectedFaces[0]] + newFaceVert[connectedFaces[1]] + pos) *
                                          OneOverThree;
                        newEdgeUvs[i] = Add(
                            Add(newFaceUvs[connectedFaces[0]], newFaceUvs[connectedFaces[1]]),
                            uvpos) * OneOverThree;
                    }
                    else
                    {
                        /*Unwelded edge */
                        unweldedEdges.Add(i);
                    }
                }
            }

            // newPoints starts as a copy of the original positions, so a vertex skipped below
            // keeps its place.
            var newPoints = new List<Point3f>();
            newPoints.AddRange(verts);

            // Holds one UV per original vertex. When the mesh has fewer UVs than vertices, the
            // missing entries stay at (0,0).
            var newUvs = new Point2f[input.Vertices.Count];
            for (var i = 0; i < input.Vertices.Count; i++)
                if (uvs != null && uvs.Length > i)
                    newUvs[i] = uvs[i];


            for (var i = 0; i < input.Vertices.Count; i++)
            {
                var facePoint = Point3f.Origin;
                var uvFacePoint = new Point2f(0f, 0f);
                var edgePoint = Point3f.Origin;
                var uvEdgePoint = new Point2f(0f, 0f);

                // A vertex fully surrounded by faces has as many edges as faces; a vertex on an
                // open edge has more edges than faces, and that mismatch marks it as a boundary
                // vertex.
                var connectedFaces = topologyInfo.VertexConnectedFaces(i);
                var connectedEdges = topologyInfo.VertexConnectedEdges(i);


                /*Don't move a boundary vertex*/
                var isBoundaryVert = connectedEdges.Count != connectedFaces.Count;
                // Boundary vertices move only when edgeSmoohting is set; interior vertices always
                // move.
                if (edgeSmoohting || !isBoundaryVert)
                {
                    // n is the number of faces around the vertex and is used to average both the
                    // face points and, for interior vertices, the edge points.
                    var n = Convert.ToSingle(connectedFaces.Count);
                    var invN = 1f / n;
                    foreach (var connected in connectedFaces)
                    {
                        facePoint += newFaceVert[connected];
                        uvFacePoint = Add(uvFacePoint, newFaceUvs[connected]);
                    }

                    facePoint *= invN;
                    uvFacePoint *= invN;


                    if (!isBoundaryVert)
                    {
                        foreach (var idx in connectedEdges)
                        {
                            edgePoint += newEdgeVerts[idx];
                            uvEdgePoint = Add(uvEdgePoint, newEdgeUvs[idx]);
                        }

                        edgePoint *= invN;
                        uvEdgePoint *= invN;

                        // The new position is (F + 2R + (n-3)P)/n, where F is the average face
                        // point, R the average edge point and P the original position. With n=4,
                        // F=(0,0,0), R=(1,0,0) and P=(2,0,0), this gives (0+2+2)/4 = (1,0,0).
                        var calcPos = (facePoint + 2f * edgePoint + (n - 3f) * verts[i]) * invN;

                        // UVs follow the same weighting as the positions, so the texture moves
                        // together with the geometry.
                        var uvCalcPos = Add(Add(uvFacePoint, uvEdgePoint * 2), newUvs[i] * (n - 3f)) *
                                        invN;

                        newPoints[i] = calcPos;
                        newUvs[i] = uvCalcPos;
                    }
                    else
                    {
                        /*For boundary we factor in its preceding boundary so we have a 'fixed position'*/
                        var preceedingBoundaryCount = 1f;
                        foreach (var idx in connectedEdges)
                            if (unweldedEdges.Contains(idx))
                            {
                                edgePoint += newEdgeVerts[idx];
                                uvEdgePoint = Add(uvEdgePoint, newEdgeUvs[idx]);
                                preceedingBoundaryCount += 1;
                            }


                        var calcPos = (verts[i] + edgePoint) * (1f / preceedingBoundaryCount);
                        var uvCalcPos =
                            Add(newUvs[i], uvEdgePoint) * (1f / preceedingBoundaryCount);

                        newPoints[i] = calcPos;
                        newUvs[i] = uvCalcPos;
                    }
                }
            }
            /*Compute a new set of vertices out of old face centroid, updated old vertices and new edge points*/
            var mesh = new Mesh();
            // The original vertices take indices 0 to n-1, so a corner index from an old face can
            // be used unchanged.
            var offset = 0;

            // Vertices are laid out in three blocks: first the original vertices, then one edge
            // point per edge starting at edgeOffset, then one face point per face starting at
            // faceOffset.
            mesh.Vertices.AddVertices(newPoints);
            // UVs are added in the same block order as positions, so texture coordinate k always
            // belongs to vertex k.
            mesh.TextureCoordinates.AddRange(newUvs);
            var edgeOffset = mesh.Vertices.Count;

            mesh.Vertices.AddVertices(newEdgeVerts);
            mesh.TextureCoordinates.AddRange(newEdgeUvs);
            var faceOffset = mesh.Vertices.Count;

            mesh.Vertices.AddVertices(newFaceVert);
            mesh.TextureCoordinates.AddRange(newFaceUvs);

            /*Break the face total number of quads*/
            for (var i = 0; i < faces.Length; i++)
            {
                // Each original face becomes one quad per corner: the corner, the edge point of
                // the edge leaving it, the face point, and the edge point of the edge entering it.
                // A quad therefore yields 4 quads and a triangle 3; triangle i gives (A, edge AB,
                // face point i, edge CA) first.
                var face = faces[i];
                var edgeAB = topologyInfo.GetEdgeIndex(face.A, face.B);
                var edgeBC = topologyInfo.GetEdgeIndex(face.B, face.C);
                if (face.IsQuad)
                {
                    var edgeCD = topologyInfo.GetEdgeIndex(face.C, face.D);
                    var edgeDA = topologyInfo.GetEdgeIndex(face.D, face.A);
                    mesh.Faces.AddFace(offset + face.A, edgeOffset + edgeAB, faceOffset + i, edgeOffset + edgeDA);
                    mesh.Faces.AddFace(offset + face.B, edgeOffset + edgeBC, faceOffset + i, edgeOffset + edgeAB);
                    mesh.Faces.AddFace(offset + face.C, edgeOffset + edgeCD, faceOffset + i, edgeOffset + edgeBC);
                    mesh.Faces.AddFace(offset + face.D, edgeOffset + edgeDA, faceOffset + i, edgeOffset + edgeCD);
                }
                else
                {
                    var edgeCA = topologyInfo.GetEdgeIndex(face.C, face.A);
                    mesh.Faces.AddFace(offset + face.A, edgeOffset + edgeAB, faceOffset + i, edgeOffset + edgeCA);
                    mesh.Faces.AddFace(offset + face.B, edgeOffset + edgeBC, faceOffset + i, edgeOffset + edgeAB);
                    mesh.Faces.AddFace(offset + face.C, edgeOffset + edgeCA, faceOffset + i, edgeOffset + edgeBC);
                }
            }

            // A new mesh is returned; the input mesh is only read.
            return mesh;
        }

        /// <summary>
        /// Only otherMesh changes; referenceMesh is read for closest points. Indices are collected
        /// first and removed in one call, so the scan keeps seeing stable indices. A vertex is
        /// removed when it lies farther than maxDistance from the reference surface.
        /// </summary>
        public static void RemoveFarVertices(this Mesh referenceMesh, Mesh otherMesh, double maxDistance)
        {
            var toBeRemoved = new List<int>();
            for (var i = 0; i < otherMesh.Vertices.Count; i++)
            {
                var pt = referenceMesh.ClosestPoint(otherMesh.Vertices[i]);
                if (pt.DistanceTo(otherMesh.Vertices[i]) > maxDistance)
                    toBeRemoved.Add(i);
            }

            otherMesh.Vertices.Remove(toBeRemoved, true);
        }


        /// <summary>
        /// https://developer.rhino3d.com/guides/rhinocommon/marching-cubes-meshing/
        /// </summary>
        /// <param name="input"></param>
        /// <param name="voxelSize"></param>
        /// <returns></returns>
        public static Mesh MarchingCube(this Mesh input, float voxelSize)
        {
            var vertices = input.Vertices.ToFloatArray();
            var triangles = input.Faces.ToIntArray(true);
            var vertCount = new int[1];
            var triCount = new int[1];
            var bbox = input.GetBoundingBox(false);
            // The largest side of the bounding box, divided by voxelSize, sets the voxel count
            // passed to the native call. A 100×40×20 box with voxelSize 2 gives 50.
            // Convert.ToInt32 rounds halves to even.
            var maxSize = Math.Max(Math.Max(bbox.Diagonal.X, bbox.Diagonal.Y), bbox.Diagonal.Z);
            var voxelCounts = Convert.ToInt32(maxSize / voxelSize);
            var r = bkMarchingCube(vertices, vertices.Length / 3, triangles, triangles.Length / 3, vertCount, triCount,
                voxelCounts);

            // A rejected native result gives an empty mesh, and bkReadLastMesh is not called.
            if (!Check(r))
                return new Mesh();

            // The reported counts are item counts, not vertex or triangle counts: the buffers hold
            // x,y,z triples and index triples, which is why both loops below step by 3.
            var verts = new float[vertCount[0]];
            var tris = new int[triCount[0]];
            bkReadLastMesh(verts, tris);

            var mesh = new Mesh();
            for (var i = 0; i < verts.Length; i += 3) mesh.Vertices.Add(verts[i], verts[i + 1], verts[i + 2]);
            for (var i = 0; i < tris.Length; i += 3) mesh.Faces.AddFace(tris[i], tris[i + 1], tris[i + 2]);
            // Merges duplicate vertices from the voxel output, ignoring normals and other
            // per-vertex data, so the triangles become connected.
            mesh.Vertices.CombineIdentical(true, true);
            var delCount = 0;
            // Collapses faces smaller than 0.01 in area; the upper bound of voxelSize·100000 keeps
            // larger faces out of this step. Zero-area leftovers are then removed, normals
            // rebuilt, and Compact drops unused vertices.
            mesh.CollapseFacesByArea(0.01, voxelSize * 100000);
            mesh.Faces.RemoveZeroAreaFaces(ref delCount);
            mesh.RebuildNormals();
            mesh.Compact();
            return mesh;
        }


        public static Mesh ShrinkWrap(this Mesh mesh, double voxelSize, bool useSphere = true)
        {
            var bbox = mesh.GetBoundingBox(true);
            // Grows the box by one voxel size, so the starting shell encloses the mesh with a
            // margin.
            bbox.Inflate(voxelSize);
            Mesh wrapMesh = null;
            if (useSphere)
            {
                // Half the box diagonal gives a sphere that contains the whole box. Dividing its
                // circumference by voxelSize spaces equator vertices about one voxel apart: radius
                // 10 and voxelSize 1 give 2π·10 ≈ 62.8, which rounds to 63.
                var radius = bbox.Diagonal.Length * 0.5;
                var c = new Circle(radius);
                var resolution = Convert.ToInt32(c.Circumference / voxelSize);
                wrapMesh = Mesh.CreateFromSphere(new Sphere(bbox.Center, radius), resolution, resolution);
            }
            else
            {
                // Each box axis gets as many divisions as voxels fit along it, rounded the same
                // way.
                var unitX = Convert.ToInt32(bbox.Diagonal.X / voxelSize);
                var unitY = Convert.ToInt32(bbox.Diagonal.Y / voxelSize);
                var unitZ = Convert.ToInt32(bbox.Diagonal.Z / voxelSize);
                wrapMesh = Mesh.CreateFromBox(bbox, unitX, unitY, unitZ);
            }


            // Each shell vertex is pulled once onto the closest point of the input. Vertices that
            // land on the same point are merged, and the faces that collapse are removed by the
            // cleanup below.
            for (var i = 0; i < wrapMesh.Vertices.Count; i++)
            {
                var pt = mesh.ClosestPoint(wrapMesh.Vertices[i]);
                wrapMesh.Vertices.SetVertex(i, pt);
            }

            var delCount = 0;
            wrapMesh.Vertices.CombineIdentical(true, true);
            wrapMesh.CollapseFacesByArea(0.01, voxelSize * 100000);
            wrapMesh.Faces.RemoveZeroAreaFaces(ref delCount);
            wrapMesh.RebuildNormals();
            wrapMesh.Compact();
            return wrapMesh;
        }


        /// <summary>
        /// Gets the render meshes of an object, creating them when they are missing.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Mesh[] GetRenderMeshes(RhinoObject obj)
        {
            // If no render meshes are cached, they are created for this object with
            // RhinoObject.GetRenderMeshes and then read again. The result can still be null or
            // empty, for example for geometry that has no render mesh.
            var meshes = obj.GetMeshes(MeshType.Render);
            if (meshes == null || meshes.Length == 0)
            {
                RhinoObject.GetRenderMeshes(new[] {obj}, true, true);
                meshes = obj.GetMeshes(MeshType.Render);
            }

            return meshes;
        }

        public static Mesh[] GetAnalysisMeshes(RhinoObject obj)
        {
            // Returns only the analysis meshes that already exist, without creating any; the
            // result can be null or empty.
            var meshes = obj.GetMeshes(MeshType.Analysis);

            return meshes;
        }

        public static Mesh GetRenderMesh(RhinoObject obj, bool explode)
        {
            // Combines every render mesh of the object into one mesh, split at unwelded edges
            // first when explode is true.
            var renderMeshes = GetRenderMeshes(obj);
            return AggregateMeshes(renderMeshes, explode);
        }

        /// <summary>
        /// Rebuild the array of meshes in one mesh only.
        /// </summary>
        /// <param name="renderMeshes"></param>
        /// <param name="explode"></param>
        /// <returns></returns>
        public static Mesh AggregateMeshes(Mesh[] renderMeshes, bool explode)
        {
            var mesh = new Mesh();
            // Append adds each part without welding, so the parts stay separate pieces within the
            // single result mesh.
            for (var i = 0; i < renderMeshes.Length; i++)
            {
                if (explode)
                {
                    var meshes = ExplodeMesh(renderMeshes[i]);
                    foreach (var m in meshes) mesh.Append(m);
                }
                else
                {
                    mesh.Append(renderMeshes[i]);
                }
            }

            return mesh;
        }


        public static Mesh FromGeometry(GeometryBase geo, MeshingParameters meshingParam)
        {
            switch (geo)
            {
                case Mesh m:
                    // A mesh input is returned as the same instance, not a copy.
                    return m;
                case SubD d:
                    // The density level comes from the meshing parameters' SubD display settings
                    // for this SubD and is passed to CreateFromSubD as an integer.
                    var subEnum = meshingParam.SubDDisplayParameters()
                        .DisplayDensity(d);
                    return Mesh.CreateFromSubD(d, (int) subEnum);
                case Brep b:
                    // Rhino returns one mesh per Brep face; they are merged without welding. Other
                    // geometry types give null.
                    var meshes = Mesh.CreateFromBrep(b, meshingParam);
                    return AggregateMeshes(meshes, false);
                default:
                    return null;
            }
        }


        public static Mesh Thicken(this Mesh m, float amount, bool cap, Dictionary<int, float> weightMap = null,
            bool flipWhenNegative = true)
        {
            var mesh = m.DuplicateMesh();
            // A negative amount with flipWhenNegative flips the copy and rebuilds its normals,
            // then offsets by the positive amount. The shell grows on the same side as a negative
            // offset, but with its faces turned. Without flipWhenNegative, a negative amount
            // simply offsets against the normals.
            var flipped = amount < 0 && flipWhenNegative;
            if (flipped)
            {
                mesh.Flip(true, true, true);
                mesh.RebuildNormals();
                amount = -amount;
            }


            // Topology is built after any flip, so its edges refer to the copy as it is actually
            // offset.
            var topologyInfo = new MeshTopologyInfo(mesh);
            var thickenedMesh = new Mesh();


            /*Ensure we have normal data*/
            if (mesh.Normals.Count < mesh.Vertices.Count) mesh.RebuildNormals();

            /*Create side quads along the boundary edges*/
            for (var i = 0; i < topologyInfo.Edges.Count; i++)
            {
                // An edge whose second connected face is -1 has only one face, so it lies on the
                // open border and gets a side wall.
                var edge = topologyInfo.Edges[i];
                var connectedFaces = topologyInfo.EdgeConnectedFaces(i);
                if (connectedFaces[1] == -1)
                {
                    /*Unwelded edge - create quad by moving facing side*/
                    var A = mesh.Vertices[edge.OriginA];
                    var B = mesh.Vertices[edge.OriginB];
                    // Vertices missing from the weight map, or every vertex when no map is given,
                    // use weight 1.
                    var weightA = 1f;
                    var weightB = 1f;

                    /*If we have weight we get the weight if it exist and use factor instead*/
                    if (weightMap != null)
                    {
                        if (weightMap.TryGetValue(edge.OriginA, out var w)) weightA = w;

                        if (weightMap.TryGetValue(edge.OriginB, out var z)) weightB = z;
                    }

                    // Side-wall tops are computed from the unmoved positions with the same
                    // amount·weight as the offset loop below, so the walls meet the offset sheet.
                    // With amount 2 and weight 1, the wall is A, B, B+2nB, A+2nA.
                    var p1 = mesh.Vertices[edge.OriginB] + mesh.Normals[edge.OriginB] * amount * weightB;
                    var p2 = mesh.Vertices[edge.OriginA] + mesh.Normals[edge.OriginA] * amount * weightA;

                    // Every side quad gets its own four vertices; the weld below joins
                    // neighbouring quads.
                    var a = thickenedMesh.Vertices.Add(A);
                    var b = thickenedMesh.Vertices.Add(B);
                    var c = thickenedMesh.Vertices.Add(p1);
                    var d = thickenedMesh.Vertices.Add(p2);
                    // UVs are copied only when the mesh has them; each top corner reuses the UV of
                    // the vertex it was offset from.
                    if (mesh.TextureCoordinates.Count != 0)
                    {
                        thickenedMesh.TextureCoordinates.Add(mesh.TextureCoordinates[edge.OriginA]);
                        thickenedMesh.TextureCoordinates.Add(mesh.TextureCoordinates[edge.OriginB]);
                        thickenedMesh.TextureCoordinates.Add(mesh.TextureCoordinates[edge.OriginB]);
                        thickenedMesh.TextureCoordinates.Add(mesh.TextureCoordinates[edge.OriginA]);
                    }

                    thickenedMesh.Faces.AddFace(a, b, c, d);
                }
            }

            /*Offset the vertices, and if there's no weight, don't bother with it*/
            for (var i = 0; i < mesh.Vertices.Count; i++)
            {
                var w = 1f;
                if (weightMap != null && weightMap.TryGetValue(i, out var subW)) w = subW;

                // Offsets every vertex of the copy along its stored normal by amount·weight; this
                // moved copy becomes the shell's offset sheet.
                mesh.Vertices[i] += mesh.Normals[i] * amount * w;
            }

            // An angle of π lets the weld act across every edge of the side strip.
            thickenedMesh.Weld(Math.PI);
            // The side walls are appended to the offset sheet without welding between the two.
            mesh.Append(thickenedMesh);
            // The cap is a copy of the untouched input m, facing away from the offset side: flipped,
            // unless the mesh was flipped above for a negative amount.
            if (cap)
            {
                // The cap is a fresh copy of the input, not of the flipped or offset mesh.
                var bottom = m.DuplicateMesh();
                if (!flipped)
                    bottom.Flip(true, true, true);
                mesh.Append(bottom);
            }

            // Normals are rebuilt over the combined sheet, walls and cap.
            mesh.RebuildNormals();
            return mesh;
        }


        public static Mesh MoveVerticesAlongNormal(this Mesh m, float amount, Dictionary<int, float> weightMap)
        {
            // Works on a copy; the input mesh is untouched.
            var mesh = m.DuplicateMesh();

            /*Ensure we have normal data*/
            if (mesh.Normals.Count < mesh.Vertices.Count) mesh.RebuildNormals();

            for (var i = 0; i < mesh.Vertices.Count; i++)
            {
                var w = 1f;
                if (weightMap != null && weightMap.TryGetValue(i, out var subW)) w = subW;

                // Moves along the stored normal by amount·weight: a normal of (0,0,1), amount 2
                // and weight 0.5 raise the vertex by 1 in z. A null weight map means weight 1
                // everywhere.
                mesh.Vertices[i] += mesh.Normals[i] * amount * w;
            }


            mesh.RebuildNormals();
            return mesh;
        }


        public static Mesh ToMesh(this RhinoObject obj)
        {
            // Meshes the object's geometry with the fixed settings of the GeometryBase overload.
            return ToMesh(obj.Geometry);
        }


        public static Mesh ToMesh(this GeometryBase geom)
        {
            if (geom == null)
                return null;

            // The value 3 serves both as the MeshingParameters density and as the SubD mesh
            // density.
            const int quality = 3;
            var meshparams = new MeshingParameters(quality);

            switch (geom)
            {
                case Mesh m:
                    // A mesh input is returned as the same instance. Any geometry type other than
                    // those below gives null.
                    return m;
                case SubD d:
                    return Mesh.CreateFromSubD(d, quality);
                case Surface s:
                    return Mesh.CreateFromSurface(s, meshparams);
                case Brep b:
                    // Each Brep face becomes its own mesh, and the meshes are appended into one
                    // without welding.
                    var ba = Mesh.CreateFromBrep(b, meshparams);
                    var bm = new Mesh();
                    foreach (var bmsh in ba) bm.Append(bmsh);

                    return bm;
            }

            return null;
        }


        public static Vector3d TangentAt(this Mesh self, Vector3f[] tangents, MeshPoint meshpt)
        {
            // The tangents array is indexed by mesh vertex. The face corners' tangents are blended
            // with the mesh point's barycentric weights T; a triangle uses three weights, a quad
            // four. The result is not unitized.
            var face = self.Faces[meshpt.FaceIndex];
            var tangentA = new Vector3d(tangents[face.A]);
            var tangentB = new Vector3d(tangents[face.B]);
            var tangentC = new Vector3d(tangents[face.C]);
            if (face.IsTriangle) return meshpt.T[0] * tangentA + meshpt.T[1] * tangentB + meshpt.T[2] * tangentC;

            var tangentD = new Vector3d(tangents[face.D]);
            return meshpt.T[0] * tangentA + meshpt.T[1] * tangentB + meshpt.T[2] * tangentC + meshpt.T[3] * tangentD;
        }


        public static bool HasValidUvs(this Mesh self)
        {
            // A mesh without texture coordinates, or whose coordinates are all (0,0), counts as
            // having no valid UVs. One non-zero coordinate is enough to return true.
            if (self.TextureCoordinates.Count == 0)
                return false;
            foreach (var c in self.TextureCoordinates)
                if (!(c.X == 0) || !(c.Y == 0))
                    return true;

            return false;
        }

        /// <summary>
        /// Orient an object as its closest point on a mesh
        /// </summary>
        /// <param name="targetMesh">Mesh to snap to</param>
        /// <param name="geometry">geometry to move top of a closest point</param>
        /// <param name="plane">plane of reference of the object to move</param>
        /// <param name="arrCurve">Orientation along this curve</param>
        /// <param name="point">Point on the mesh to measure from</param>
        /// <param name="tangentPlane">Tangent plane of the point</param>
        /// <param name="tolerance">errors tolerance</param>
        /// <returns>Geometry moved</returns>
        public static GeometryBase MoveObjOnMeshPoint(Mesh targetMesh, GeometryBase geometry, Plane plane,
            Curve arrCurve, Point3d point, out Plane tangentPlane, double tolerance)
        {
            // The out plane must be assigned before the early return, so it starts at its default
            // value.
            tangentPlane = default;
            // Only a mesh point within tolerance of point counts; otherwise null is returned and
            // tangentPlane keeps its default value.
            var meshPoint = targetMesh.ClosestMeshPoint(point, tolerance);
            if (meshPoint == null)
                return null;

            var normal = targetMesh.NormalAt(meshPoint);
            // The normal comes from the closest mesh point, but the plane's origin is the given
            // point itself.
            tangentPlane = new Plane(point, normal);
            // With a guide curve, the X axis follows the curve tangent at the closest parameter
            // and Y is normal × tangent. The plane's Z axis then points along the part of the mesh
            // normal that is perpendicular to the tangent.
            if (arrCurve != null && arrCurve.ClosestPoint(point, out var t))
            {
                var dir = arrCurve.TangentAt(t);
                var perp = Vector3d.CrossProduct(normal, dir);
                tangentPlane = new Plane(point, dir, perp);
            }

            // Maps the object's reference plane onto the tangent plane and applies that move to a
            // duplicate, so the input geometry is unchanged.
            var move = Transform.PlaneToPlane(plane, tangentPlane);
            var dup = geometry.Duplicate();
            dup.Transform(move);
            return dup;
        }

        public static bool HaveSameTopology(Mesh fst, Mesh snd)
        {
            // Vertex and face counts are compared first, so the face loop stays within snd.
            if (fst.Vertices.Count != snd.Vertices.Count || fst.Faces.Count != snd.Faces.Count)
                return false;

            // Faces must match index by index and in the same order; vertex positions are not
            // compared, so moved copies of one mesh still match.
            for (var i = 0; i < fst.Faces.Count; i++)
            {
                var fdata = fst.Faces[i];
                var sdata = snd.Faces[i];
                if (fdata != sdata)
                    return false;
            }

            return true;
        }

        public static int[] ColorMesh(Mesh input, out int componentCount)
        {
            // Labels each vertex with a component number by a breadth-first walk over faces. open
            // is the set of vertices already queued, closed is the queue of vertices to visit, and
            // vertex 0 is the first seed.
            var topo = new MeshTopologyInfo(input);

            var componentIndex = new int[input.Vertices.Count]; /* Vertices */
            var open = new HashSet<int>();
            var closed = new Queue<int>();
            closed.Enqueue(0);
            open.Add(0);
            for (var i = 0; i < componentIndex.Length; i++)
                componentIndex[i] = -1;

            // lastConnected only moves forward, when a visited face holds the index right after
            // it; the search for the next seed starts from it.
            var lastConnected = 0;
            var indexCount = 0;
            var componentCounter = 0;
            while (indexCount < input.Vertices.Count)
            {
                // Each dequeued vertex is labelled with the current component, and indexCount
                // counts the labelled vertices, so the loop ends once every vertex has a label.
                var v = closed.Dequeue();
                componentIndex[v] = componentCounter;
                indexCount++;

                var connectedFaces = topo.VertexConnectedFaces(v);
                foreach (var conn in connectedFaces)
                {
                    var f = input.Faces[conn];
                    /*For each face, add the next face to the closed*/
                    for (var i = 0; i < (f.IsQuad ? 4 : 3); i++)
                    {
                        // Quads contribute four corners and triangles three; each corner not
                        // queued yet is added to the queue.
                        if (f[i] == lastConnected + 1)
                            lastConnected++;

                        if (!open.Contains(f[i]))
                        {
                            closed.Enqueue(f[i]);
                            open.Add(f[i]);
                        }
                    }
                }

                /*we could not find a lead, pick new seed*/
                if (closed.Count == 0 && indexCount < input.Vertices.Count)
                {
                    // When the queue runs dry with vertices still unlabelled, the next component
                    // starts at the first unlabelled vertex from lastConnected onward.
                    componentCounter++;
                    for (var i = lastConnected; i < componentIndex.Length; i++)
                    {
                        if (componentIndex[i] < 0)
                        {
                            closed.Enqueue(i);
                            open.Add(i);
                            break;
                        }
                    }
                }
            }

            // The counter starts at 0, so one is added for the total count: two components leave
            // it at 1 and report 2. A mesh without vertices never enters the loop and reports 1.
            componentCount = componentCounter += 1;


            return componentIndex;
        }


        public static RTree GenRtree(Mesh target)
        {
            var rTree = new RTree();
            for (var i = 0; i < target.Vertices.Count; i++)
                rTree.Insert(target.Vertices[i], i);
            return rTree;
        }


        public static void IterativeSnap(Mesh target, ref Mesh source, double maxDistance, bool raycast, double weight,
            bool smooth, int iterations)
        {
            // The per-pass weight is the total weight divided by the number of passes: weight 1
            // over 4 passes gives 0.25. With smooth, pass i uses MathUtils.SmoothStep of weight at
            // the fraction (i+1)/iterations.
            var step = 1 / (double) iterations;
            var unitWeight = weight * step;
            for (var i = 0; i < iterations; i++)
            {
                var normalizedWeight = unitWeight;

                if (smooth)
                    normalizedWeight = MathUtils.SmoothStep(0d, weight, (i + 1) * step);

                // Each pass is snapped with smooth false, and normals are rebuilt afterwards, so a
                // raycast pass always uses normals that match the current shape.
                Snap(target, ref source,
                    maxDistance, raycast,
                    normalizedWeight, false);
                source.RebuildNormals();
            }
        }


        public static int Snap(Mesh target, ref Mesh source, double maxDistance, bool raycast, double weight,
            bool smooth, Dictionary<int, float> weightMap = null)
        {
            // Positions and normals are copied into lists for SnapPoints, then written back by
            // index. The mesh needs one normal per vertex.
            var sourcePts = new List<Point3f>();
            var normals = new List<Vector3f>();
            for (var i = 0; i < source.Vertices.Count; i++)
            {
                sourcePts.Add(source.Vertices[i]);
                normals.Add(source.Normals[i]);
            }

            // The return value is the number of vertices that found no target.
            var rc = SnapPoints(target, sourcePts, normals, maxDistance, raycast, weight, smooth, weightMap);

            for (var i = 0; i < source.Vertices.Count; i++)
            {
                source.Vertices.SetVertex(i, sourcePts[i]);
                // The normals are written back as they were read; SnapPoints only changes
                // positions.
                source.Normals.SetNormal(i, normals[i]);
            }

            return rc;
        }


        public static int SnapPoints(Mesh target, List<Point3f> sourcePts, List<Vector3f> normals, double maxDistance,
            bool raycast, double weight, bool smooth,
            Dictionary<int, float> pointsWeights = null)
        {
            var failed = 0;
            // Runs the vertices in parallel. Each iteration writes only its own sourcePts[i], and
            // the shared failure count goes through Interlocked.Increment.
            Parallel.For(0, sourcePts.Count, i =>
            {
                var pt = new Point3d(sourcePts[i]);
                var unitWeight = 1f;
                // When a weight map is given, points missing from it get weight 0.
                if (pointsWeights != null)
                    unitWeight = pointsWeights.TryGetValue(i, out var w) ? w : 0f;

                var outPt = Point3d.Unset;
                if (raycast)
                {
                    var n = new Vector3d(normals[i]);
                    // The segment is centred on the point and reaches maxDistance times the
                    // normal's length on each side, so hits in front of and behind the surface
                    // both count. The hit nearest the point wins.
                    var line = new Line(pt + maxDistance * n, pt - n * maxDistance);
                    var list = Intersection.MeshLine(target, line);
                    // A null intersection result counts as a failure right away. An empty result
                    // leaves outPt Unset and is counted by the final increment.
                    if (list == null)
                    {
                        Interlocked.Increment(ref failed);
                        return;
                    }

                    var dist = double.MaxValue;
                    for (var j = 0; j < list.Length; j++)
                    {
                        var curDist = pt.DistanceTo(list[j]);
                        if (curDist < dist)
                        {
                            dist = curDist;
                            outPt = list[j];
                        }
                    }
                }
                else
                {
                    // Without raycasting, the closest mesh point within maxDistance is the target;
                    // none within range counts as a failure.
                    var meshpt = target.ClosestMeshPoint(pt, maxDistance);
                    if (meshpt == null)
                    {
                        Interlocked.Increment(ref failed);
                        return;
                    }

                    outPt = target.PointAt(meshpt);
                }

                // The move blends the point toward the target by weight·unitWeight, smoothstepped
                // or linear, and stores the result back as a float point.
                if (outPt != Point3d.Unset)
                {
                    if (smooth)
                        outPt = MathUtils.SmoothStep(pt, outPt, weight * unitWeight);
                    else
                        outPt = MathUtils.Lerp(pt, outPt, weight * unitWeight);
                    sourcePts[i] = new Point3f(Convert.ToSingle(outPt.X), Convert.ToSingle(outPt.Y),
                        Convert.ToSingle(outPt.Z));
                    return;
                }

                Interlocked.Increment(ref failed);
            });
            return failed;
        }

        public static Mesh SnapPoints(Mesh input, Mesh target, double weight, double maxDistance, int clusterParam,
            double tolerance, int neighbourcount = 8)
        {
            // Copies both vertex sets to point lists, computes an inverse-distance target for each
            // input vertex, then moves a duplicate toward it.
            var inputPts = new List<Point3d>();
            var targetPts = new List<Point3d>();
            foreach (var v in input.Vertices)
                inputPts.Add(v);
            foreach (var v in target.Vertices)
                targetPts.Add(v);
            var result = SnapPoints(inputPts, targetPts, maxDistance, clusterParam, tolerance, neighbourcount);

            var dup = input.DuplicateMesh();
            for (var i = 0; i < input.Vertices.Count; i++)
            {
                // Moves each vertex the fraction weight of the way to its target: weight 0.5, a
                // vertex at x=0 and a target at x=4 give x=2.
                var pt = inputPts[i] + (result[i] - inputPts[i]) * weight;
                dup.Vertices.SetVertex(i, pt);
            }

            dup.RebuildNormals();
            return dup;
        }

        public static Point3d[] SnapPoints(List<Point3d> input, List<Point3d> target, double maxDistance,
            int clusterParam, double tolerance, int neighbourcount = 8)
        {
            var result = new Point3d[input.Count];

            // Uses the index into target as the tree id, so a hit's e.Id reads the point straight
            // back from the list.
            var targetKDTree = new RTree();
            var idx = 0;
            foreach (var pt in target)
            {
                targetKDTree.Insert(pt, idx);
                idx++;
            }

            // Radius search of the neighbours
            for (var i = 0; i < input.Count; i++)
            {
                var knghbrs = new List<Point3d>();
                // Collects up to neighbourcount target points within maxDistance. Once the list is
                // full, a later point replaces the farthest kept point if it is closer, so the
                // result is the nearest set among the points visited.
                targetKDTree.Search(new Sphere(input[i], maxDistance),
                    (s, e) =>
                    {
                        var pt = target[e.Id];
                        if (knghbrs.Count < neighbourcount)
                        {
                            knghbrs.Add(pt);
                        }
                        else
                        {
                            // We don't want points to be farther away for nighbours than the one in the array
                            // If there is a point closer to the point than the one of the list, we replace it

                            var dist_max = 0d;
                            var k_max_index = -1;
                            for (var k = 0; k < knghbrs.Count; k++)
                            {
                                var a = input[i].DistanceToSquared(knghbrs[k]);
                                if (a > dist_max)
                                {
                                    k_max_index = k;
                                    dist_max = a;
                                }
                            }

                            if (k_max_index > -1 &&
                                dist_max > pt.DistanceToSquared(input[i]))
                                knghbrs[k_max_index] = pt;
                        }
                    });

                // Calculate weight functions for target points
                var weightF = CalculateWeightFunctions(input[i], knghbrs, clusterParam, tolerance);

                // Compute vector guiding P0'
                result[i] = input[i];
                // Weights sum to 1, so input + Σ w·(q − input) is the weighted average of the
                // neighbours. With neighbours at distances 1 and 2 and clusterParam 3, the raw
                // weights 1 and 0.125 normalize to about 0.889 and 0.111. With no neighbours the
                // point stays where it is.
                for (var pt = 0; pt < knghbrs.Count; ++pt)
                {
                    var v = knghbrs[pt] - input[i];
                    result[i] += (v * weightF[pt]);
                }
            }

            return result;
        }

        public static Mesh MorphMesh(Mesh originalMesh, List<Point3d> originalPoints, List<Point3d> targetPoints,
            int cluster = 3, double tol = 0.1)
        {
            // Each vertex moves by a weighted sum of control displacements (target − original),
            // with inverse-distance weights from its distance to the original control points.
            // targetPoints must be at least as long as originalPoints.
            var morphed = originalMesh.DuplicateMesh();
            for (var i = 0; i < originalMesh.Vertices.Count; i++)
            {
                var pt = originalMesh.Vertices[i];
                var weightF = CalculateWeightFunctions(pt, originalPoints, cluster, tol);

                for (var j = 0; j < weightF.Count; j++)
                {
                    var w = weightF[j];
                    var v = new Vector3d(targetPoints[j] - originalPoints[j]);
                    var mov = new Point3f(Convert.ToSingle(v.X), Convert.ToSingle(v.Y), Convert.ToSingle(v.Z));
                    // The weights are normalized, so every vertex receives a full weighted average
                    // of the displacements: a single control pair moves the whole mesh by that
                    // pair's displacement.
                    morphed.Vertices[i] += (Convert.ToSingle(w) * mov);
                }
            }

            return morphed;
        }

        public static Mesh OffsetMesh(MeshOffsetData data, double tol = 0.01)
        {
            var originalMesh = data.OriginalMesh;
            var morphed = originalMesh.DuplicateMesh();

            var pts = new List<Point3d>();
            // Offset locations are taken from the mesh points' positions, in the same order as
            // OffsetPoints, so weight j matches offset j.
            foreach (var p in data.OffsetPoints) pts.Add(p.Point.Point);
            for (var i = 0; i < originalMesh.Vertices.Count; i++)
            {
                var pt = originalMesh.Vertices[i];
                var n = originalMesh.Normals[i];
                // The scalar offset is inverse-distance blended and applied along the vertex
                // normal. A vertex at distance 1 from a point with offset 2 and at distance 2 from
                // a point with offset 0, with cluster parameter 3, moves about 1.78. The original
                // mesh needs one normal per vertex.
                var weightF = CalculateWeightFunctions(pt, pts, data.ClusterParameter, tol);

                var movFactor = 0d;
                for (var j = 0; j < weightF.Count; j++)
                {
                    var w = weightF[j];
                    movFactor += w * data.OffsetPoints[j].Offset;
                }

                morphed.Vertices[i] += (Convert.ToSingle(movFactor) * n);
            }

            return morphed;
        }

        /// <summary>
        /// Computes the moving factor from a given point to a given point array, where weight are influenced by a cluster parameter defined
        /// </summary>
        /// <param name="p"></param>
        /// <param name="targetPts"></param>
        /// <param name="clusterParam"></param>
        /// <returns></returns>
        private static List<double> CalculateWeightFunctions(Point3d p, List<Point3d> targetPts, int clusterParam,
            double tol)
        {
            var weightInv = new List<double>();
            foreach (var t in targetPts)
            {
                double accDist = 1;
                var q = t;
                /*l[i]  = Dif( q[i] )*/
                var l = p.DistanceTo(q);
                // The weight is 1 / l^clusterParam. A point within tol of p is weighted as if it were
                // at tol, more than any farther point, rather than overflowing. With clusterParam 3, a
                // point at distance 2 gets 0.125.
                if (!RhinoMath.EpsilonEquals(l, 0, tol))
                    accDist *= Math.Pow(l, -clusterParam);
                else
                    accDist *= Math.Pow(tol, -clusterParam);
                // One raw weight per target point, in list order, so the results line up with
                // targetPts.
                weightInv.Add(accDist);
            }

            // Dividing by the sum makes the weights add up to 1. An empty target list gives an
            // empty result.
            var invWeightSum = 0d;
            foreach (var v in weightInv)
                invWeightSum += v;

            var result = new List<double>(weightInv);
            for (var i = 0; i < result.Count; i++)
                result[i] = result[i] / invWeightSum;
            return result;
        }

        /// <summary>
        /// Displace the vertices of a mesh in its normal direction.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="tex"></param>
        /// <param name="amount"></param>
        /// <param name="baseline"></param>
        /// <param name="pixelWidth"></param>
        /// <param name="pixelHeight"></param>
        /// <returns></returns>
        public static Mesh DisplaceMesh(Mesh input, RenderTexture tex, double amount, double baseline = 0d,
            double pixelWidth = -1d, double pixelHeight = -1d)
        {
            // The mesh needs one texture coordinate and one normal per vertex; each vertex is
            // sampled at (u, v, 0) of the texture.
            var output = input.DuplicateMesh();
            var eval = tex.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.Normal);
            Parallel.For(0, input.Vertices.Count, i =>
            {
                var uvs = input.TextureCoordinates[i];
                Color4f col;
                // A pixel size of -1 in either direction samples without a footprint. Otherwise
                // half-pixel derivative vectors in u and v are passed to the evaluator.
                if (pixelWidth == -1d || pixelHeight == -1d)
                {
                    col = eval.GetColor(new Point3d(uvs.X, uvs.Y, 0d), default(Vector3d), default(Vector3d));
                }
                else
                {
                    var pw = 0.5 * pixelWidth;
                    var ph = 0.5 * pixelHeight;
                    col = eval.GetColor(new Point3d(uvs.X, uvs.Y, 0d),
                        new Vector3d(pw, 0d, 0d), new Vector3d(0d, ph, 0d));
                }

                // Only the red channel drives the displacement, scaled by amount and shifted by
                // baseline: red 0.5, amount 2 and baseline -1 give 0.
                var disp = Convert.ToSingle(col.R * amount + baseline);

                var isAttachedToBorder = false;
                // A vertex with any edge that has a single face lies on the open border and is
                // left in place, so the mesh outline keeps its shape.
                var topvert = input.TopologyVertices.TopologyVertexIndex(i);
                var topedges = input.TopologyVertices.ConnectedEdges(topvert);
                for (var topEdgeIndex = 0; topEdgeIndex < topedges.Length; topEdgeIndex++)
                {
                    var topEdge = topedges[topEdgeIndex];
                    var connFaces = input.TopologyEdges.GetConnectedFaces(topEdge);
                    if (connFaces != null && connFaces.Length == 1)
                    {
                        isAttachedToBorder = true;
                        break;
                    }
                }

                if (!isAttachedToBorder)
                    output.Vertices[i] = input.Vertices[i] + input.Normals[i] * disp;
            });
            output.RebuildNormals();
            return output;
        }


        /// <summary>
        /// Use rhino method for displacement mesh which uses a window  
        /// </summary>
        /// <param name="input">input mesh</param>
        /// <param name="tex">bitmap texture</param>
        /// <param name="black">black point of the texture</param>
        /// <param name="white">whitepoitn of the texture</param>
        /// <param name="subdiv">subdiv count</param>
        /// <returns></returns>
        public static Mesh DisplaceWithRhino(Mesh input, RenderTexture tex, double black, double white, double subdiv)
        {
            try
            {
                // The mapping is built from the mesh itself, and Rhino's displacement then
                // produces a new displaced mesh.
                var mapping = TextureMapping.CreateCustomMeshMapping(input);
                var displacementInfo = new MeshDisplacementInfo(tex, mapping);
                displacementInfo.White = white;
                displacementInfo.Black = black;
                displacementInfo.MemoryLimit = 1024;
                // A larger subdiv gives a finer sweep pitch: subdiv 100 gives 500/100 = 5.
                displacementInfo.SweepPitch = 500d / subdiv;
                return input.WithDisplacement(displacementInfo);
            }
            catch (Exception)
            {
            }

            // Any exception from the displacement call falls through to here, and the input mesh
            // itself is returned.
            return input;
        }


        /// <summary>
        /// Displaces the mesh vertices in a given vector3f direction,
        /// </summary>
        /// <param name="input"></param>
        /// <param name="tex"></param>
        /// <param name="direction"></param>
        /// <param name="amount"></param>
        /// <param name="baseline"></param>
        /// <returns></returns>
        public static Mesh DisplaceMeshOnDirection(Mesh input, RenderTexture tex, Vector3f direction, double amount,
            double baseline = 0d)
        {
            var output = input.DuplicateMesh();
            // Same sampling and border rule as DisplaceMesh, but every vertex moves along one
            // fixed direction and the texture is sampled without a footprint.
            var eval = tex.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.Normal);
            Parallel.For(0, input.Vertices.Count, i =>
            {
                var uvs = input.TextureCoordinates[i];
                var col = eval.GetColor(new Point3d(uvs.X, uvs.Y, 0d), default(Vector3d), default(Vector3d));
                // Red 0.3 with amount 1 and baseline 0 moves a vertex 0.3 times the direction
                // vector, so a non-unit direction also scales the move.
                var disp = Convert.ToSingle(col.R * amount + baseline);

                var isAttachedToBorder = false;
                var topvert = input.TopologyVertices.TopologyVertexIndex(i);
                var topedges = input.TopologyVertices.ConnectedEdges(topvert);
                for (var topEdgeIndex = 0; topEdgeIndex < topedges.Length; topEdgeIndex++)
                {
                    var topEdge = topedges[topEdgeIndex];
                    var connFaces = input.TopologyEdges.GetConnectedFaces(topEdge);
                    if (connFaces != null && connFaces.Length == 1)
                    {
                        isAttachedToBorder = true;
                        break;
                    }
                }

                if (!isAttachedToBorder)
                    output.Vertices[i] = input.Vertices[i] + direction * disp;
            });
            output.RebuildNormals();
            return output;
        }


        /// <summary>
        /// Base displacement on distance to curves
        /// </summary>
        /// <param name="input"></param>
        /// <param name="fltPush"> offset</param>
        /// <param name="crvs">curves</param>
        /// <param name="radius">radius</param>
        /// <returns></returns>
        public static Mesh DodgeCurves(Mesh input, float fltPush, List<Curve> crvs, double radius)
        {
            var output = input.DuplicateMesh();
            for (var i = 0; i < input.Vertices.Count; i++)
            {
                // Starting above radius means a vertex with no curve within radius gets a blend
                // above 1.
                var closestDist = radius + 1;
                var vert = input.Vertices[i];
                for (var j = 0; j < crvs.Count; j++)
                    if (crvs[j].ClosestPoint(input.Vertices[i], out var t, radius))
                    {
                        var n = crvs[j].PointAt(t);
                        var dist = n.DistanceTo(vert);
                        if (dist < closestDist) closestDist = dist;
                    }

                // The blend is 0 on a curve and 1 at radius: radius 2 and distance 0.5 give 0.25.
                // It is passed to MathUtils.SmoothStep together with the pushed and the unpushed
                // position.
                var fltBlend = closestDist / radius;

                var move = vert + fltPush * input.Normals[i];

                var x = MathUtils.SmoothStep(move, vert, fltBlend);

                output.Vertices.SetVertex(i, x);
            }

            output.RebuildNormals();
            return output;
        }

        public static double[] Compare(Mesh fst, Mesh snd, double cutoffDist, out double minDist, out double maxDist)
        {
            // For a first mesh without vertices, minDist stays at double.MaxValue and maxDist at
            // 0.
            minDist = double.MaxValue;
            maxDist = 0d;
            var distances = new double[fst.Vertices.Count];


            for (var i = 0; i < fst.Vertices.Count; i++)
            {
                var pt = fst.Vertices[i];
                // A vertex with no point of the second mesh within cutoffDist is recorded at
                // cutoffDist, so no value exceeds the cutoff.
                var mp = snd.ClosestMeshPoint(pt, cutoffDist);
                if (mp == null)
                    distances[i] = cutoffDist;
                else
                    distances[i] = mp.Point.DistanceTo(pt);

                if (minDist > distances[i])
                    minDist = distances[i];
                if (maxDist < distances[i])
                    maxDist = distances[i];
            }

            return distances;
        }

        /// <summary>
        /// Computes the mesh texel density by averaging the ratios of uv's and 3D points 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static double MeasureTexelDensity(Mesh input)
        {
            // Returns -1 unless every vertex has exactly one texture coordinate; quads are split
            // into triangles before measuring.
            if (input.TextureCoordinates.Count != input.Vertices.Count)
                return -1d;
            var verts = input.Vertices.ToFloatArray();
            var tris = input.Faces.ToIntArray(true);
            var uvs = input.TextureCoordinates.ToFloatArray();
            return MeasureTexelDensity(verts, tris, uvs);
        }


        /// <summary>
        /// Computes the mesh texel density by averaging the ratios of uv's and 3D points 
        /// </summary>
        /// <param name="verts"></param>
        /// <param name="tris"></param>
        /// <param name="uvs"></param>
        /// <param name="eps"></param>
        /// <returns></returns>
        public static double MeasureTexelDensity(float[] verts, int[] tris, float[] uvs, double eps = 1e-6)
        {
            // Each triangle edge with UV length above eps adds its 3D length over its UV length: a
            // 3D edge of 2 over a UV edge of 0.5 adds 4. The result is the mean over all counted
            // edges.
            var triCount = tris.Length / 3;
            var ratio = 0d;
            var count = 0;
            for (var i = 0; i < triCount; i++)
            {
                var a = tris[i * 3 + 0];
                var b = tris[i * 3 + 1];
                var c = tris[i * 3 + 2];
                var pa = new Point3f
                {
                    X = verts[a * 3 + 0],
                    Y = verts[a * 3 + 1],
                    Z = verts[a * 3 + 2]
                };
                var pb = new Point3f
                {
                    X = verts[b * 3 + 0],
                    Y = verts[b * 3 + 1],
                    Z = verts[b * 3 + 2]
                };
                var pc = new Point3f
                {
                    X = verts[c * 3 + 0],
                    Y = verts[c * 3 + 1],
                    Z = verts[c * 3 + 2]
                };
                // Each 3D length is paired with the UV length of the same corner pair: a-b, a-c
                // and c-b.
                var va = pa.DistanceTo(pb);
                var vb = pa.DistanceTo(pc);
                var vc = pc.DistanceTo(pb);

                var ua = new Point2f
                {
                    X = uvs[a * 2 + 0],
                    Y = uvs[a * 2 + 1]
                };
                var ub = new Point2f
                {
                    X = uvs[b * 2 + 0],
                    Y = uvs[b * 2 + 1]
                };
                var uc = new Point2f
                {
                    X = uvs[c * 2 + 0],
                    Y = uvs[c * 2 + 1]
                };

                var aa = ua.DistanceTo(ub);
                var ac = uc.DistanceTo(ub);
                var ba = ua.DistanceTo(uc);

                if (aa > eps)
                {
                    ratio += va / aa;
                    count++;
                }

                if (ac > eps)
                {
                    ratio += vc / ac;
                    count++;
                }

                if (ba > eps)
                {
                    ratio += vb / ba;
                    count++;
                }
            }

            // When no edge passes eps, both sums stay 0 and the double division gives NaN.
            return ratio / count;
        }

        /// <summary>
        /// Find first found vertex on the curve
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="crv"></param>
        /// <param name="snapDist"></param>
        /// <returns></returns>
        public static bool EdgeSnap(Mesh mesh, Curve crv, double snapDist)
        {
            var rTree = GenRtree(mesh);
            var topologyInfo = new MeshTopologyInfo(mesh);

            // The best candidate starts as vertex 0 with its real distance, so the search replaces
            // it only with a strictly closer vertex.
            var firstIdx = 0;
            var firstPt = mesh.Vertices[0];

            var startPt = crv.PointAtStart;
            var minDist = startPt.DistanceTo(firstPt);

            var foundVert = rTree.Search(new Sphere(startPt, snapDist), (s, e) =>
            {
                var pt = mesh.Vertices[e.Id];
                var curDist = startPt.DistanceTo(pt);
                if (curDist < minDist)
                {
                    firstPt = pt;
                    firstIdx = e.Id;
                    minDist = curDist;
                }
            });

            // When Search reports false, the method returns before anything in the mesh changes.
            if (!foundVert)
                return false;


            /*feedback this vertex to the input*/
            mesh.Vertices[firstIdx] = new Point3f(Convert.ToSingle(startPt.X), Convert.ToSingle(startPt.Y),
                Convert.ToSingle(startPt.Z));

            /*Convert the curve into a travel of vertices*/
            /*Last vertex can be problematic */
            var crvDomainStart = crv.Domain.T0;
            // The walk stops 1% of the domain before the curve's end; on domain [0, 10] the bound
            // is 9.9.
            var crvDomainEnd = crv.Domain.T1 - crv.Domain.Length * 0.01;


            var seenVerts = new HashSet<int>();
            seenVerts.Add(firstIdx);
            var replacedT = crvDomainStart;

            // Each step looks at the unvisited edge neighbours of the current vertex, keeps those
            // whose closest curve parameter lies past the last accepted one, picks the one nearest
            // the curve, moves it onto the curve and continues from it.
            while (crvDomainStart <= crvDomainEnd)
            {
                var bestFitIdx = -1;
                var bestFitT = 0d;
                var bestPt = Point3d.Unset;
                minDist = double.MaxValue;
                /* Get all neighbours */
                var lineVrtx = topologyInfo.VertexConnectedEdges(firstIdx);

                foreach (var edgeIdx in lineVrtx)
                {
                    var edge = topologyInfo.Edges[edgeIdx];
                    // Takes the other end of the edge from the current vertex.
                    var connected = edge.A;
                    if (edge.A == firstIdx)
                        connected = edge.B;
                    if (!seenVerts.Contains(connected))
                    {
                        var pt = mesh.Vertices[connected];
                        if (crv.ClosestPoint(pt, out var t))
                        {
                            var crvPt = crv.PointAt(t);
                            var dist = crvPt.DistanceTo(pt);

                            if (t > replacedT && dist < minDist)
                            {
                                /*Find closest from current pt on the curve*/
                                minDist = dist;
                                bestFitIdx = connected;
                                bestFitT = t;
                                bestPt = crvPt;
                            }
                        }
                    }
                }

                /*All that's left is to move the vertice*/
                if (bestFitIdx < 0)
                    break;
                // Visited vertices are never chosen again, so the walk cannot turn back.
                seenVerts.Add(bestFitIdx);
                firstIdx = bestFitIdx;

                if (replacedT < bestFitT)
                    replacedT = bestFitT;
                crvDomainStart = bestFitT;

                mesh.Vertices.SetVertex(bestFitIdx, bestPt);
            }


            // Returns true once a start vertex is found, however far the walk got.
            return true;
        }

        /// <summary>
        /// Find all edges defined from a curve
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="crv"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static List<int> FindEdge(Mesh mesh, Curve crv, double tolerance)
        {
            // The walk gives topology vertices in curve order; each consecutive pair that forms a
            // mesh edge contributes that edge, and pairs without an edge (index -1) are skipped.
            var verts = FindTopologyVertices(mesh, crv, tolerance);
            if (verts == null)
                return null;
            var edges = new List<int>();
            for (var i = 1; i < verts.Count; i++)
            {
                var edge = mesh.TopologyEdges.GetEdgeIndex(verts[i - 1], verts[i]);
                if (edge >= 0)
                    edges.Add(edge);
            }

            if (crv.IsClosed)
            {
                // A closed curve also joins its last vertex back to the first one.
                var edge = mesh.TopologyEdges.GetEdgeIndex(verts[verts.Count - 1], verts[0]);

                if (edge >= 0)
                    edges.Add(edge);
            }


            return edges;
        }

        public static List<int> FindTopologyVertices(Mesh mesh, Curve crv, double tolerance)
        {
            var rTree = GenRtree(mesh);


            var dist = double.MaxValue;
            var firstVert = -1;

            var crvStart = crv.PointAtStart;
            // The start vertex is the mesh vertex nearest the curve's start point, searched within
            // tolerance and compared by squared distance.
            rTree.Search(new Sphere(crvStart, tolerance), (s, e) =>
            {
                var curDist = crvStart.DistanceToSquared(mesh.Vertices[e.Id]);
                if (curDist < dist)
                {
                    dist = curDist;
                    firstVert = e.Id;
                }
            });

            if (firstVert < 0)
            {
                Log.Error("Cannot find vertex to begin the unweld");
                return null;
            }


            // The walk uses topology adjacency, so the mesh vertex index becomes a topology vertex
            // index.
            var currentVert = mesh.TopologyVertices.TopologyVertexIndex(firstVert);
            var topVerts = new List<int>();
            topVerts.Add(currentVert);


            // Holds the curve parameter of the last accepted vertex; each step must move beyond
            // it.
            var distStart = crv.Domain.Min; //will be use to update the distances
            var crvClosed = crv.IsClosed;
            var midCrvStart = crv.Domain.Min + crv.Domain.Length * 0.5;

            // On a closed curve, steps may not go past half the domain until the walk has passed
            // 35% of it. This keeps the first step from jumping to neighbours near the curve's
            // end, whose parameters lie just before Max. On [0, 1], the limit is 0.5 until a step
            // passes 0.35, then 1.
            var threshholdCrv = crv.Domain.Min + crv.Domain.Length * 0.35;

            var endDist = crvClosed ? midCrvStart : crv.Domain.Max;

            while (distStart < crv.Domain.Max)
            {
                var neighbours = mesh.TopologyVertices.ConnectedTopologyVertices(currentVert);
                dist = double.MaxValue;
                var oldCount = currentVert;
                var previousDist = distStart;

                for (var i = 0; i < neighbours.Length; i++)
                {
                    var n = mesh.TopologyVertices[neighbours[i]];

                    // Neighbours farther than tolerance from the curve are ignored, and among the
                    // rest the one closest to the curve wins.
                    if (crv.ClosestPoint((Point3d) n, out var t, tolerance))
                        if (t > previousDist && t <= endDist)
                        {
                            var curSquaredtDist = crv.PointAt(t).DistanceToSquared(n);
                            if (curSquaredtDist < dist)
                            {
                                dist = curSquaredtDist;
                                distStart = t;
                                currentVert = neighbours[i];
                            }
                        }
                }

                /*We failed*/
                if (oldCount == currentVert)
                {
                    // No neighbour moved the walk forward, so the walk stops with the vertices
                    // found so far.
                    Log.Info("Was not able to close the unwelding nicely");
                    break;
                }

                if (crvClosed && distStart > threshholdCrv)
                    endDist = crv.Domain.Max;

                topVerts.Add(currentVert);
            }


            return topVerts;
        }


        public static Mesh UnweldByCurve(Mesh mesh, Curve crv, double tolerance)
        {
            // The given mesh itself is unwelded and returned; null means no edge path was found or
            // the unweld failed.
            var edges = FindEdge(mesh, crv, tolerance);
            if (edges == null)
                return null;
            if (!mesh.UnweldEdge(edges, false))
                return null;
            return mesh;
        }

        /// <summary>
        /// Find all edges within a given set of vertices
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="verts"></param>
        /// <returns></returns>
        public static HashSet<int> GetEdgesFromVertexSelection(Mesh mesh, HashSet<int> verts)
        {
            var result = new HashSet<int>();
            foreach (var idx in verts)
            {
                // Input indices are mesh vertices; they are turned into topology vertices to reach
                // neighbours. A neighbour counts as selected when any of its mesh vertices is in
                // the set.
                var topIdx = mesh.TopologyVertices.TopologyVertexIndex(idx);
                var neighbours = mesh.TopologyVertices.ConnectedTopologyVertices(topIdx);
                for (var j = 0; j < neighbours.Length; j++)
                {
                    var neighbourIndices = mesh.TopologyVertices.MeshVertexIndices(neighbours[j]);
                    for (var k = 0; k < neighbourIndices.Length; k++)
                        if (verts.Contains(neighbourIndices[k]))
                        {
                            var edgeIdx = mesh.TopologyEdges.GetEdgeIndex(topIdx, neighbours[j]);
                            // Each edge is found from both ends; the hash set keeps one copy of
                            // each topology edge index.
                            if (edgeIdx >= 0)
                                result.Add(edgeIdx);
                        }
                }
            }

            return result;
        }

        public static bool PlanarMeshInsideCurve(this Mesh mesh, Curve curve, double tolerance)
        {
            var plane = Plane.WorldXY;
            foreach (var v in mesh.Vertices)
            {
                // Vertices are flattened to z = 0 and tested in the world XY plane. Only Outside
                // fails the test, so points on the curve count as inside, and a mesh without
                // vertices returns true.
                var pt = new Point3d(v.X, v.Y, 0d);
                var result = curve.Contains(pt, plane, tolerance);
                if (result == PointContainment.Outside)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Computes for each vertex the average ratio between the reference edge lengths and the edge lengths.
        /// </summary>
        /// <param name="mesh">mesh to measure</param>
        /// <param name="referenceMesh">reference mesh to compare to</param>
        public static double[] AverageDistortionPerVertex(Mesh mesh, Mesh referenceMesh)
        {
            if (mesh.Vertices.Count != referenceMesh.Vertices.Count)
            {
                Log.Error("Mismatch number of verts ");
                return null;
            }

            if (mesh.Faces.Count != referenceMesh.Faces.Count)
            {
                Log.Error("Mismatch number of faces");
                return null;
            }


            var count = new int[mesh.Vertices.Count];
            var distortion = new double[mesh.Vertices.Count];

            Action<int, int> AddEdgeDistortion = (a, b) =>
            {
                var reprojectedEdge = mesh.Vertices[a].DistanceTo(mesh.Vertices[b]);
                var referenceEdge = referenceMesh.Vertices[a].DistanceTo(referenceMesh.Vertices[b]);
                // Reference length over current length: 2 over 1 gives 2, so values above 1 mean
                // the edge is shorter than in the reference.
                var ratio = referenceEdge / reprojectedEdge;
                distortion[a] += ratio;
                count[a]++;
                // Both ends of the edge receive the ratio, so an edge shared by two faces counts
                // twice at each of its vertices.
                distortion[b] += ratio;
                count[b]++;
            };

            for (var i = 0; i < mesh.Faces.Count; i++)
            {
                var face = mesh.Faces[i];
                AddEdgeDistortion(face.A, face.B);
                AddEdgeDistortion(face.B, face.C);
                if (face.IsQuad)
                {
                    AddEdgeDistortion(face.C, face.D); //CD and DA
                    AddEdgeDistortion(face.D, face.A);
                }
                else
                {
                    AddEdgeDistortion(face.C, face.A);
                }
            }

            // A vertex used by no face has count 0, and its average comes out as NaN.
            for (var i = 0; i < mesh.Vertices.Count; i++) distortion[i] = distortion[i] / count[i];


            return distortion;
        }

        /// <summary>
        /// Translated once, when the class is first initialized.
        /// </summary>
        public static readonly string ArrayOnMeshErrorString =
            I18n.Tr("Number of array objects must be at least 2. Input value has been approximated to 2.");

        /// <summary>
        /// Holds a vertex that could not be projected, its offset from its nearest projected
        /// partner, and the partner's index.
        /// </summary>
        private struct MagnetVertices
        {
            public Vector3f Offset;
            public int OtherVertId;

            public int VertexId;

            public MagnetVertices(int vertid, Vector3f offset, int otherVertId)
            {
                Offset = offset;
                OtherVertId = otherVertId;
                VertexId = vertid;
            }

            /// <summary>
            /// Reads the partner's current position, so calling it after the partner has moved
            /// carries the offset along.
            /// </summary>
            public Point3f Generate(Mesh m)
            {
                return m.Vertices[OtherVertId] + Offset;
            }
        }

        /// <summary>
        /// Input for OffsetMesh: the mesh to offset, its control points with scalar offsets, and
        /// the inverse-distance exponent.
        /// </summary>
        public class MeshOffsetData
        {
            /// <summary>
            /// The exponent of the inverse-distance weights; larger values make each control
            /// point's effect fall off faster with distance.
            /// </summary>
            public int ClusterParameter = 3;


            public Mesh OriginalMesh;

            public List<OffsetPoint> OffsetPoints = new List<OffsetPoint>();

            /// <summary>
            /// Delegates to MeshUtils.OffsetMesh, which reads OriginalMesh's vertex normals, so the
            /// mesh must have one normal per vertex.
            /// </summary>
            public Mesh OffsetMesh(double tol) => MeshUtils.OffsetMesh(this, tol);
        }

        public class OffsetPoint
        {
            /// <summary>
            /// The distance to move along the vertex normal at this control point; negative values
            /// move against the normal.
            /// </summary>
            public double Offset;
            public MeshPoint Point;

            public OffsetPoint(MeshPoint point, double offset)
            {
                Point = point;
                Offset = offset;
            }


            /// <summary>
            /// Copies both fields from the given point.
            /// </summary>
            public OffsetPoint(OffsetPoint point)
            {
                Point = point.Point;
                Offset = point.Offset;
            }
        }
    }
}
