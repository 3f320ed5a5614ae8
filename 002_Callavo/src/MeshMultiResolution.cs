/*
 * Subdivides a Rhino mesh into a finer mesh. All three subdividers walk the faces in order and
 * copy each corner vertex into the output once, tracked by a map from input to output indices.
 * Each face also gets one new centre vertex of its own. SimpleSubdivide and BezierSubdivide also
 * add one point per edge, shared between neighbouring faces through a dictionary keyed by the
 * unordered vertex pair. StarSubdivide fans triangles around the corner average, SimpleSubdivide
 * builds quads around it, and BezierSubdivide bends centre and edge points using vertex normals.
 * When texture coordinates exist, one is added with every vertex so the two lists share indices.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Rhino;
using Rhino.Geometry;

namespace Callavo
{
    public static class MeshMultiResolution
    {
        #region Resolution Overflow

        /// <summary>
        /// Reports whether multiplying both the vertex and face counts by multiplier keeps them
        /// strictly below int.MaxValue. The products are formed in ulong, so they cannot wrap
        /// first. Example: 600,000,000 vertices times 4 is 2,400,000,000, above 2,147,483,647, so
        /// the result is false.
        /// </summary>
        static bool CheckTargetSize(Mesh m, ulong multiplier)
        {
            ulong vertC = Convert.ToUInt64(m.Vertices.Count) * multiplier;
            ulong faceC = Convert.ToUInt64(m.Faces.Count) * multiplier;
            if (vertC < int.MaxValue && faceC < int.MaxValue)
                return true;
            else
                return false;
        }

        #endregion

        /// <summary>
        /// Splits every face into a fan of triangles meeting at the average of its corners: a
        /// triangle becomes 3 triangles and a quad becomes 4. Corners shared between faces are
        /// copied once, but each face gets its own centre vertex. The output therefore has one
        /// vertex per distinct corner used plus one per face.
        /// </summary>
        public static Mesh StarSubdivide(Mesh input)
        {
            // Indexing the input texture coordinates by vertex index below relies on there being
            // one coordinate per vertex whenever any exist.
            bool hasTexCoord = input.TextureCoordinates.Count > 0;
            Mesh newMesh = new Mesh();
            // Maps an input vertex index to its copy in newMesh, so a corner shared by several
            // faces is added only once and the new faces stay connected through it.
            Dictionary<int, int> originMap = new Dictionary<int, int>();

            for (int i = 0; i < input.Faces.Count; i++) {
                MeshFace currFace = input.Faces[i];
                // Running sums of the corners' texture and position coordinates, scaled to their
                // average once all corners are added.
                Point2f texCoord = new Point2f(0.0f, 0.0f);
                Point3f vertCoord = Point3f.Origin;

                vertCoord += input.Vertices[currFace.A];
                if (hasTexCoord)
                    texCoord = MeshUtils.Add(texCoord, input.TextureCoordinates[currFace.A]);
                // Reuses the copy made for an earlier face or adds one now. The texture coordinate
                // is added in the same branch, so the vertex and texture lists keep equal length.
                int a; if (!originMap.ContainsKey(currFace.A)) {
                    a = newMesh.Vertices.Add(input.Vertices[currFace.A]);
                    originMap[currFace.A] = a;
                    if (hasTexCoord)
                        newMesh.TextureCoordinates.Add(input.TextureCoordinates[currFace.A]);
                }
                else
                    a = originMap[currFace.A];

                vertCoord += input.Vertices[currFace.B];
                if (hasTexCoord)
                    texCoord = MeshUtils.Add(texCoord, input.TextureCoordinates[currFace.B]);
                int b; if (!originMap.ContainsKey(currFace.B)) {
                    b = newMesh.Vertices.Add(input.Vertices[currFace.B]);
                    originMap[currFace.B] = b;
                    if (hasTexCoord)
                        newMesh.TextureCoordinates.Add(input.TextureCoordinates[currFace.B]);
                }
                else
                    b = originMap[currFace.B];

                vertCoord += input.Vertices[currFace.C];
                if (hasTexCoord)
                    texCoord = MeshUtils.Add(texCoord, input.TextureCoordinates[currFace.C]);
                int c; if (!originMap.ContainsKey(currFace.C)) {
                    c = newMesh.Vertices.Add(input.Vertices[currFace.C]);
                    originMap[currFace.C] = c;
                    if (hasTexCoord)
                        newMesh.TextureCoordinates.Add(input.TextureCoordinates[currFace.C]);
                }
                else
                    c = originMap[currFace.C];

                // d stays 0 for triangles, where it is never used.
                int d = 0; if (currFace.IsQuad) { // Divide average by four
                    vertCoord += input.Vertices[currFace.D];
                    if (hasTexCoord)
                        texCoord = MeshUtils.Add(texCoord, input.TextureCoordinates[currFace.D]);
                    if (!originMap.ContainsKey(currFace.D)) {
                        d = newMesh.Vertices.Add(input.Vertices[currFace.D]);
                        originMap[currFace.D] = d;
                        if (hasTexCoord)
                            newMesh.TextureCoordinates.Add(input.TextureCoordinates[currFace.D]);
                    }
                    else
                        d = originMap[currFace.D];
                    vertCoord *= 0.25f;
                    texCoord *= 0.25f;
                }
                else { // Divide average by three
                    // Scales the three-corner sum by roughly one third; for example corners at x =
                    // 0, 3 and 6 sum to 9 and give a centre x of about 3.
                    vertCoord *= 0.33333f;
                    texCoord *= 0.333333f;
                }

                // The centre is appended after the face's corners, so its index is the current
                // vertex count; its texture coordinate is added right after for the same index.
                int centerIndex = newMesh.Vertices.Add(vertCoord);
                if (hasTexCoord) newMesh.TextureCoordinates.Add(texCoord);

                // Each triangle takes one original edge in the face's corner order A→B→C(→D)→A and
                // closes at the centre.
                newMesh.Faces.AddFace(a, b, centerIndex);
                newMesh.Faces.AddFace(b, c, centerIndex);
                if (currFace.IsQuad) {
                    newMesh.Faces.AddFace(c, d, centerIndex);
                    newMesh.Faces.AddFace(d, a, centerIndex);
                }
                else {
                    newMesh.Faces.AddFace(c, a, centerIndex);
                }
            }
            return newMesh;
        }

        /// <summary>
        /// Splits each face into quads around the average of its corners using edge midpoints: a
        /// triangle becomes 3 quads and a quad becomes 4. Corners and midpoints are shared with
        /// neighbouring faces through originMap and edgePointMap, while the centre belongs to one
        /// face only.
        /// </summary>
        public static Mesh SimpleSubdivide(Mesh input)
        {
            Mesh newMesh = new Mesh();
            // Keyed by Edge, which compares the sorted vertex pair, so two faces that traverse a
            // shared edge in opposite directions find the same midpoint.
            Dictionary<TopologyInfo.Edge, int> edgePointMap = new Dictionary<TopologyInfo.Edge, int>();
            Dictionary<int, int> originMap = new Dictionary<int, int>();
            bool hasTexCoord = input.TextureCoordinates.Count > 0;

            // Returns the output index of the midpoint of input edge a–b, creating it on first
            // request halfway between the two input positions, with an averaged texture
            // coordinate. Example: vertices at (0,0,0) and (2,4,0) give (1,2,0).
            Func<int, int, int> checkEdgeMap = (a, b) => {
                var edge = new TopologyInfo.Edge(a, b);
                int edgeIndex;
                if (edgePointMap.ContainsKey(edge)) {
                    edgeIndex = edgePointMap[edge];
                }
                else {
                    edgeIndex = newMesh.Vertices.Add((input.Vertices[a] + input.Vertices[b]) * 0.5f);
                    if (hasTexCoord) {
                        newMesh.TextureCoordinates.Add((MeshUtils.Add(input.TextureCoordinates[a], input.TextureCoordinates[b])) * 0.5f);
                    }
                    edgePointMap[edge] = edgeIndex;
                }
                return edgeIndex;
            };

            for (int i = 0; i < input.Faces.Count; i++) {
                MeshFace currFace = input.Faces[i];
                Point2f texCoord = new Point2f(0.0f, 0.0f);
                Point3f vertCoord = Point3f.Origin;

                vertCoord += input.Vertices[currFace.A];
                if (hasTexCoord)
                    texCoord = MeshUtils.Add(texCoord, input.TextureCoordinates[currFace.A]);
                int a; if (!originMap.ContainsKey(currFace.A)) {
                    a = newMesh.Vertices.Add(input.Vertices[currFace.A]);
                    originMap[currFace.A] = a;
                    if (hasTexCoord)
                        newMesh.TextureCoordinates.Add(input.TextureCoordinates[currFace.A]);
                }
                else
                    a = originMap[currFace.A];

                vertCoord += input.Vertices[currFace.B];
                if (hasTexCoord)
                    texCoord = MeshUtils.Add(texCoord, input.TextureCoordinates[currFace.B]);
                int b; if (!originMap.ContainsKey(currFace.B)) {
                    b = newMesh.Vertices.Add(input.Vertices[currFace.B]);
                    originMap[currFace.B] = b;
                    if (hasTexCoord)
                        newMesh.TextureCoordinates.Add(input.TextureCoordinates[currFace.B]);
                }
                else
                    b = originMap[currFace.B];

                vertCoord += input.Vertices[currFace.C];
                if (hasTexCoord)
                    texCoord = MeshUtils.Add(texCoord, input.TextureCoordinates[currFace.C]);
                int c; if (!originMap.ContainsKey(currFace.C)) {
                    c = newMesh.Vertices.Add(input.Vertices[currFace.C]);
                    originMap[currFace.C] = c;
                    if (hasTexCoord)
                        newMesh.TextureCoordinates.Add(input.TextureCoordinates[currFace.C]);
                }
                else
                    c = originMap[currFace.C];

                int d = 0; if (currFace.IsQuad) { // Divide average by four
                    vertCoord += input.Vertices[currFace.D];
                    if (hasTexCoord)
                        texCoord = MeshUtils.Add(texCoord, input.TextureCoordinates[currFace.D]);
                    if (!originMap.ContainsKey(currFace.D)) {
                        d = newMesh.Vertices.Add(input.Vertices[currFace.D]);
                        originMap[currFace.D] = d;
                        if (hasTexCoord)
                            newMesh.TextureCoordinates.Add(input.TextureCoordinates[currFace.D]);
                    }
                    else
                        d = originMap[currFace.D];
                    vertCoord *= 0.25f;
                    texCoord *= 0.25f;
                }
                else { // Divide average by three
                    vertCoord *= 0.33333f;
                    texCoord *= 0.33333f;
                }

                int centerIndex = newMesh.Vertices.Add(vertCoord);
                if (hasTexCoord)
                    newMesh.TextureCoordinates.Add(texCoord);

                // Edge points are requested after the centre is added, so on first use their
                // indices come after it; this affects only numbering, not shape.
                var ab = checkEdgeMap(currFace.A, currFace.B);
                var bc = checkEdgeMap(currFace.B, currFace.C);
                if (currFace.IsQuad) {
                    var cd = checkEdgeMap(currFace.C, currFace.D);
                    var da = checkEdgeMap(currFace.D, currFace.A);

                    // Each quad runs corner → midpoint of the edge leaving that corner → centre →
                    // midpoint of the edge entering it; for corner a that is ab, centre, da.
                    newMesh.Faces.AddFace(a, ab, centerIndex, da);
                    newMesh.Faces.AddFace(b, bc, centerIndex, ab);
                    newMesh.Faces.AddFace(c, cd, centerIndex, bc);
                    newMesh.Faces.AddFace(d, da, centerIndex, cd);
                }
                else {
                    // A triangle's closing edge is C–A, and its three quads together cover the
                    // face around the centre.
                    var ca = checkEdgeMap(currFace.C, currFace.A);

                    newMesh.Faces.AddFace(a, ab, centerIndex, ca);
                    newMesh.Faces.AddFace(b, bc, centerIndex, ab);
                    newMesh.Faces.AddFace(c, ca, centerIndex, bc);
                }
            }
            return newMesh;
        }

        /// <summary>
        /// Subdivides into the same quad layout as SimpleSubdivide, but places edge points and face
        /// centres on curved patches built from vertex positions and normals, and also outputs
        /// per-vertex normals. It works on copied arrays and collects output in lists, creating the
        /// result mesh only at the end.
        /// </summary>
        public static Mesh BezierSubdivide(Mesh inMesh)
        {
            // The output can reach about four times the input counts, so this keeps those counts,
            // and the Count * 4 capacities below, within int range. On failure it logs and returns
            // the input mesh itself.
            if (CheckTargetSize(inMesh, 4) == false) {
                Log.Error("Cannot generate mesh, size overflow");
                return inMesh;
            }

            Point3d[] inVerts = inMesh.Vertices.ToPoint3dArray();
            // Normals are indexed by vertex index throughout, so one normal per vertex is
            // expected.
            Vector3f[] inNormals = inMesh.Normals.ToArray();
            Point2f[] inUvs = null;
            MeshFace[] inFaces = inMesh.Faces.ToArray();

            Dictionary<TopologyInfo.Edge, int> edgePointMap = new Dictionary<TopologyInfo.Edge, int>();

            Dictionary<int, int> originMap = new Dictionary<int, int>();
            // nuVerts, nuNormals and, when texture coordinates exist, nuUvCoords grow together.
            // Each new vertex index is nuVerts.Count taken before the add, and the same position
            // in the other lists holds its normal and texture coordinate.
            List<Point3d> nuVerts = new List<Point3d>(inMesh.Vertices.Count * 4);
            List<Vector3f> nuNormals = new List<Vector3f>(inMesh.Vertices.Count * 4);
            List<Point2f> nuUvCoords = new List<Point2f>(inMesh.Vertices.Count * 4);
            List<MeshFace> nuFaces = new List<MeshFace>(inMesh.Faces.Count * 4);
            bool hasTexCoords = inMesh.TextureCoordinates.Count > 0;
            if (hasTexCoords) {
                inUvs = inMesh.TextureCoordinates.ToArray();
            }

            // checkEdge() checks the edge connected to verts aID and bID,
            // returns the index of the new center point on that edge
            Func<int, int, int> checkEdgeMap = (aID, bID) => {
                var eKey = new TopologyInfo.Edge(aID, bID);
                int eID = 0;
                if (!edgePointMap.TryGetValue(eKey, out eID)) {
                    var a = inVerts[aID];
                    var b = inVerts[bID];
                    var normA = inNormals[aID];
                    var normB = inNormals[bID];
                    // eAB is the cubic Bézier control point one third of the way from a toward b,
                    // moved into the tangent plane at a by subtracting its component along normA
                    // (the dot product of normA with b − a). eBA does the same from b's side.
                    var eAB = (1.0f / 3.0f) * (2.0 * a + b - (Vector3d)((float)Vector3d.Multiply(normA, (b - a)) * normA));
                    var eBA = (1.0f / 3.0f) * (2.0 * b + a - (Vector3d)((float)Vector3d.Multiply(normB, (a - b)) * normB));
                    // Evaluates the cubic with control points a, eAB, eBA, b at its midpoint, (P0
                    // + 3P1 + 3P2 + P3) / 8. Example: a = (0,0,0), b = (3,0,0), both normals
                    // (0,0,1): the dot products are 0, eAB = (1,0,0), eBA = (2,0,0) and the point
                    // is (1.5,0,0), the plain midpoint. Tilted normals move it off the straight
                    // edge.
                    var ePoint = (a + 3.0 * eAB + 3.0 * eBA + b) * 0.125;

                    eID = nuVerts.Count;
                    nuVerts.Add(ePoint);
                    // The edge normal is the plain average of the two end normals, not rescaled to
                    // unit length. The texture coordinate is the straight midpoint rather than
                    // following the curve.
                    nuNormals.Add((inNormals[aID] + inNormals[bID]) * 0.5f);
                    if (hasTexCoords) {
                        nuUvCoords.Add((MeshUtils.Add(inUvs[aID], inUvs[bID])) * 0.5f);
                    }
                    edgePointMap[eKey] = eID;
                }
                return eID;
            };

            for (int i = 0; i < inFaces.Length; i++) {
                MeshFace face = inFaces[i];
                Point2f texCoord = new Point2f(0.0f, 0.0f);

                int a, b, c;
                int d = 0;
                if (hasTexCoords)
                    texCoord = MeshUtils.Add(texCoord, inUvs[face.A]);
                if (!originMap.ContainsKey(face.A)) {
                    // There is not already a point created here
                    a = nuVerts.Count;
                    nuVerts.Add(inVerts[face.A]);
                    nuNormals.Add(inNormals[face.A]);
                    originMap[face.A] = a;
                    if (hasTexCoords)
                        nuUvCoords.Add(inUvs[face.A]);
                }
                else {
                    a = originMap[face.A];
                }

                if (hasTexCoords)
                    texCoord = MeshUtils.Add(texCoord, inUvs[face.B]);
                if (!originMap.ContainsKey(face.B)) {
                    // There is not already a point created here
                    b = nuVerts.Count;
                    nuVerts.Add(inVerts[face.B]);
                    nuNormals.Add(inNormals[face.B]);
                    originMap[face.B] = b;
                    if (hasTexCoords)
                        nuUvCoords.Add(inUvs[face.B]);
                }
                else {
                    b = originMap[face.B];
                }

                if (hasTexCoords)
                    texCoord = MeshUtils.Add(texCoord, inUvs[face.C]);
                if (!originMap.ContainsKey(face.C)) {
                    // There is not already a point created here
                    c = nuVerts.Count;
                    nuVerts.Add(inVerts[face.C]);
                    nuNormals.Add(inNormals[face.C]);
                    originMap[face.C] = c;
                    if (hasTexCoords)
                        nuUvCoords.Add(inUvs[face.C]);
                }
                else {
                    c = originMap[face.C];
                }

                // Compute new center point of this (possibly quad-) face
                int centerIndex;
                // For a triangle face the centre is this patch over A, B, C evaluated at equal
                // weights of one third; for a quad these values are replaced below.
                BezierTriangle currTri = new BezierTriangle(
                    inVerts[face.A],
                    inVerts[face.B],
                    inVerts[face.C],
                    inNormals[face.A],
                    inNormals[face.B],
                    inNormals[face.C]
                );
                Point3d centerVertCoord = currTri.GetVertex(0.33333333, 0.33333333, 0.33333333);
                Vector3d centerNormVec = currTri.GetNormal(0.33333333, 0.33333333, 0.33333333);
                if (face.IsQuad) {
                    if (hasTexCoords)
                        texCoord = MeshUtils.Add(texCoord, inUvs[face.D]);
                    if (!originMap.ContainsKey(face.D)) {
                        // There is not already a point created here
                        d = nuVerts.Count;
                        nuVerts.Add(inVerts[face.D]);
                        nuNormals.Add(inNormals[face.D]);
                        originMap[face.D] = d;
                        if (hasTexCoords)
                            nuUvCoords.Add(inUvs[face.D]);
                    }
                    else {
                        d = originMap[face.D];
                    }

                    // A quad's centre combines two patches, ABC and ABD. The first is sampled at
                    // weights (0.5, 0, 0.5) and the second at (0, 0.5, 0.5), and both positions
                    // and normals are averaged.
                    BezierTriangle otherTri = new BezierTriangle(
                        inVerts[face.A],
                        inVerts[face.B],
                        inVerts[face.D],
                        inNormals[face.A],
                        inNormals[face.B],
                        inNormals[face.D]
                    );
                    var altA = currTri.GetVertex(0.5, 0.0, 0.5);
                    var altB = otherTri.GetVertex(0.0, 0.5, 0.5);
                    centerVertCoord = (altA + altB) * 0.5;
                    centerNormVec = (currTri.GetNormal(0.5, 0.0, 0.5) + otherTri.GetNormal(0.0, 0.5, 0.5)) * 0.5;
                    // texCoord now holds the sum of all four corners' coordinates, so 0.25 gives
                    // their average; the triangle branch scales a sum of three by about one third.
                    texCoord *= 0.25f;
                }
                else {
                    texCoord *= 0.33333f;
                }

                {
                    centerIndex = nuVerts.Count;
                    nuVerts.Add(centerVertCoord);
                    // Mesh normals are single precision, so the double-precision centre normal is
                    // narrowed one component at a time.
                    nuNormals.Add(new Vector3f((float)centerNormVec.X, (float)centerNormVec.Y, (float)centerNormVec.Z));
                    if (hasTexCoords)
                        nuUvCoords.Add(texCoord);
                }

                // The quad layout matches SimpleSubdivide: each corner, the edge point after it,
                // the centre, then the edge point before it.
                int ab = checkEdgeMap(face.A, face.B);
                int bc = checkEdgeMap(face.B, face.C);
                if (face.IsQuad) {
                    int cd = checkEdgeMap(face.C, face.D);
                    int da = checkEdgeMap(face.D, face.A);

                    nuFaces.Add(new MeshFace(a, ab, centerIndex, da));
                    nuFaces.Add(new MeshFace(b, bc, centerIndex, ab));
                    nuFaces.Add(new MeshFace(c, cd, centerIndex, bc));
                    nuFaces.Add(new MeshFace(d, da, centerIndex, cd));
                }
                else {
                    int ca = checkEdgeMap(face.C, face.A);

                    nuFaces.Add(new MeshFace(a, ab, centerIndex, ca));
                    nuFaces.Add(new MeshFace(b, bc, centerIndex, ab));
                    nuFaces.Add(new MeshFace(c, ca, centerIndex, bc));
                }
            }
            // Without texture coordinates nuUvCoords is empty, so AddRange adds nothing there.
            Mesh newMesh = new Mesh();
            newMesh.Vertices.AddVertices(nuVerts);
            newMesh.Normals.AddRange(nuNormals.ToArray());
            newMesh.TextureCoordinates.AddRange(nuUvCoords.ToArray());
            newMesh.Faces.AddFaces(nuFaces);
            return newMesh;
        }
    }
}
