/*
 * Builds edge and adjacency tables for a mesh. It numbers every distinct edge once, then records
 * for each edge the faces on either side, and for each vertex its faces and edges. TopologyInfo
 * declares the queries and the Edge key. MeshTopologyInfo fills its tables in one pass over the
 * faces during construction and answers the queries by direct lookup. CountComponents walks the
 * vertex–edge table to count connected groups of vertices.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Rhino.Geometry;

namespace Callavo
{
    // This is basically a clone of MeshTopologyEdgeList without
    // faces and normals computed.
    // Purpose: Better performance and memory compaction by not storing unused data

    public abstract class TopologyInfo
    {
        public Mesh                  TheMesh { get; protected set; }
        public List<Edge>            Edges   { get; protected set; }
        /// <summary>
        /// Maps an Edge key to its position in Edges, so a vertex pair finds its edge number in one
        /// lookup.
        /// </summary>
        protected Dictionary<Edge, int> m_edgeIndices;

        /// <summary>
        /// A and B hold the pair sorted, and only they decide equality and hash, so Edge(7, 3)
        /// equals Edge(3, 7). OriginA and OriginB keep the order given. The hash multiplies A by a
        /// large odd constant and XORs B, with int wraparound.
        /// </summary>
        public struct Edge : IEquatable<Edge>
        {
            public int A;
            public int B;
            public int OriginA;
            public int OriginB;
            public Edge(int a, int b)
            {
                this.A       = ((a <= b) ? a : b);
                this.B       = ((a <= b) ? b : a);
                this.OriginA = a;
                this.OriginB = b;
            }
            public override int GetHashCode()
            {
                return (A * 522133279) ^ B;
            }
            public override bool Equals(object obj)
            {
                return this.Equals((Edge)obj);
            }
            public bool Equals(Edge other)
            {
                return other.A == this.A && other.B == this.B;
            }
        }

        public abstract int          GetEdgeCount();
        public abstract Edge         GetEdge(int edgeid);
        public abstract int[]        EdgeConnectedFaces(int edgeid);      // Max 2 faces per edge
        public abstract List<int>    VertexConnectedFaces(int vertid);
        public abstract Callavo.Collections.FastHashSet<int>    VertexConnectedEdges(int vertid);
        public abstract int          GetEdgeIndex(int vertA, int vertB);

        protected TopologyInfo() { }
    }

    public class MeshTopologyInfo : TopologyInfo
    {
        List<int[]> m_edgeConnectedFaces;       // Get connected faces of eah edge
        List<int>[] m_vertConnectedFaces;        // Get connected faces of each vert
        Callavo.Collections.FastHashSet<int>[] m_vertConnectedEdges;      // Get connected edges of each vert

        /// <summary>
        /// A null mesh yields empty tables. Capacities assume at most four edges per face, and the
        /// vertex tables are sized to the vertex count, so face corner indices must stay below it.
        /// </summary>
        public MeshTopologyInfo(Mesh val)
        {
            this.TheMesh = val;

            if (val != null) {
                Edges = new List<Edge>((val.Faces.Count) * 4);
                m_edgeConnectedFaces = new List<int[]>(val.Faces.Count * 4);
                base.m_edgeIndices = new Dictionary<Edge, int>();
                m_vertConnectedFaces = new List<int>[val.Vertices.Count];
                m_vertConnectedEdges = new Callavo.Collections.FastHashSet<int>[val.Vertices.Count];
                for (int i = 0; i < val.Vertices.Count; i++) {
                    m_vertConnectedFaces[i] = new List<int>();
                    m_vertConnectedEdges[i] = new Callavo.Collections.FastHashSet<int>();
                }
            }
            else {
                Edges = new List<Edge>();
                m_edgeConnectedFaces = new List<int[]>();
                base.m_edgeIndices = new Dictionary<Edge, int>();
                m_vertConnectedFaces = new List<int>[0];
                m_vertConnectedEdges = new Callavo.Collections.FastHashSet<int>[0];
            }

            this.BuildInfo();
        }

        public override int         GetEdgeCount()                    { return Edges.Count; }

        public override Edge        GetEdge(int edgeid)               { return Edges[edgeid]; }

        public override List<int>   VertexConnectedFaces(int vertexId){ return m_vertConnectedFaces[vertexId]; }

        public override Callavo.Collections.FastHashSet<int> VertexConnectedEdges(int vertexId)  { return m_vertConnectedEdges[vertexId]; }

        public override int[]       EdgeConnectedFaces(int edgeId)    { return m_edgeConnectedFaces[edgeId]; }

        public int                  GetEdgeIndex(Edge edge)           { return base.m_edgeIndices[edge]; }

        public override int GetEdgeIndex(int a, int b)                { return base.m_edgeIndices[new Edge(a, b)]; }

        /// <summary>
        /// Returns the index of edge a–b. The first time the unordered pair is seen, the edge is
        /// appended with both face slots set to -1.
        /// </summary>
        int AcquireEdge(int a, int b)
        {
            Edge edge = new Edge(a, b);
            int edgeIndex;
            if (base.m_edgeIndices.TryGetValue(edge, out edgeIndex))
                return edgeIndex;
            edgeIndex = Edges.Count;
            Edges.Add(edge);
            base.m_edgeIndices.Add(edge, edgeIndex);
            m_edgeConnectedFaces.Add(new int[] { -1, -1 });
            return edgeIndex;
        }

        /// <summary>
        /// Fills slot 0 first, then slot 1. An edge used by one face keeps -1 in slot 1, and a
        /// third face on the same edge overwrites slot 1.
        /// </summary>
        void AddEdgeConnectedFace(int edgeI, int faceI)
        {
            var faceA = m_edgeConnectedFaces[edgeI];
            if (faceA[0] == -1) {
                faceA[0] = faceI;
                return;
            }
            faceA[1] = faceI;
        }

        /// <summary>
        /// Each face contributes edges A–B and B–C, then C–A for a triangle or C–D and D–A for a
        /// quad. An edge shared by two faces is numbered by whichever face comes first.
        /// </summary>
        void BuildInfo()
        {
            if (TheMesh == null)
                return;

            for (int faceI = 0; faceI < TheMesh.Faces.Count; faceI++) {
                MeshFace face = TheMesh.Faces[faceI];

                int edgeI = AcquireEdge(face.A, face.B);
                m_vertConnectedEdges[face.A].Add(edgeI);
                m_vertConnectedEdges[face.B].Add(edgeI);
                AddEdgeConnectedFace(edgeI, faceI);
                int edge1 = AcquireEdge(face.B, face.C);
                m_vertConnectedEdges[face.B].Add(edge1);
                m_vertConnectedEdges[face.C].Add(edge1);
                AddEdgeConnectedFace(edge1, faceI);
                m_vertConnectedFaces[face.A].Add(faceI);
                m_vertConnectedFaces[face.B].Add(faceI);
                m_vertConnectedFaces[face.C].Add(faceI);
                if (face.IsTriangle) {
                    int edge2 = AcquireEdge(face.C, face.A);
                    m_vertConnectedEdges[face.C].Add(edge2);
                    m_vertConnectedEdges[face.A].Add(edge2);
                    AddEdgeConnectedFace(edge2, faceI);
                }
                else {
                    int edge2 = AcquireEdge(face.C, face.D);
                    m_vertConnectedEdges[face.C].Add(edge2);
                    m_vertConnectedEdges[face.D].Add(edge2);
                    AddEdgeConnectedFace(edge2, faceI);
                    int edge3 = AcquireEdge(face.D, face.A);
                    m_vertConnectedEdges[face.D].Add(edge3);
                    m_vertConnectedEdges[face.A].Add(edge3);
                    AddEdgeConnectedFace(edge3, faceI);
                    m_vertConnectedFaces[face.D].Add(faceI);
                }
            }
        }

        // Count contiguous components of the graph described by this mesh
        public int CountComponents()
        {
            // For each vertex, a list copy of its connected edge indices, made the first time that
            // vertex is on top of the walk.
            List<int>[] adjacentVerts = new List<int>[m_vertConnectedEdges.Length];
            bool[] visitedVert = new bool[m_vertConnectedEdges.Length];
            int currentVert = 0, nextVert = 0, componentCount = 0;
            // Kept between outer passes as the current depth-first path, so backtracking resumes
            // where the previous pass stopped.
            Stack<int> walkPath = new Stack<int>();

            // For each vert in list of verts connected to this edge,
            // look up the vert on the opposite end of that edge
            for (int startI = 0; startI < m_vertConnectedEdges.Length; startI++) {
                nextVert = currentVert;
                // Check if there are un-traversed edges, indicating a gap in the mesh
                bool noMoreEdges = false;
                // noMoreEdges turns true once an unvisited neighbour is found. That neighbour is
                // left in nextVert, and the next outer pass marks it visited and pushes it. Each
                // outer pass therefore visits exactly one new vertex. Example: for path 0–1–2, the
                // passes visit 0, 1 and 2; then the stack empties, the count becomes 1 and the
                // loop breaks.
                visitedVert[currentVert] = true;
                walkPath.Push(currentVert);
                while (!noMoreEdges && walkPath.Count > 0) {
                    int walkVert = walkPath.Peek();
                    if (adjacentVerts[walkVert] == null) // Optimization: lazy-init
                        adjacentVerts[walkVert] = new List<int>(m_vertConnectedEdges[walkVert]);
                    // Edge ends are stored sorted, so the neighbour is whichever end is not
                    // walkVert.
                    foreach (var edgeI in adjacentVerts[walkVert]) {
                        var edge = Edges[edgeI];
                        if (edge.A == walkVert) {
                            nextVert = edge.B;
                        }
                        else {
                            nextVert = edge.A;
                        }
                        if (!visitedVert[nextVert]) {
                            noMoreEdges = true;
                            break;
                        }
                    }
                    if (!noMoreEdges)
                        walkPath.Pop();
                }

                // Start a new component
                if (!noMoreEdges) {
                    // The stack emptied, so every vertex reachable from this component has been
                    // visited. A vertex with no edges counts as a component of its own.
                    componentCount++;
                    if (startI == m_vertConnectedEdges.Length - 1)
                        break;
                    // Find and start checking for a new component
                    for (int nextI = 1; nextI < m_vertConnectedEdges.Length; nextI++) {
                        // The search starts at 1 because vertex 0 is always visited in the first
                        // pass.
                        if (visitedVert[nextI].Equals(false)) {
                            nextVert = nextI;
                            break;
                        }
                    }
                }
                currentVert = nextVert;
            }

            // With zero vertices, including a null mesh, the loop never runs and the result is 0.
            return componentCount;
        }
    }
}
