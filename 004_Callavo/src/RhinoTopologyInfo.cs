/*
 * Builds an edge table for a Rhino mesh by walking each face's vertex cycle, registering each
 * consecutive vertex pair once and recording the topology edge it lies on. The constructor fills
 * every table through BuildInfo, so all queries rely on construction having finished. Edge ids are
 * positions in Edges, and adjacency queries translate them to topology edges, ask the mesh, then
 * translate back. Per-vertex edge sets are built lazily and cached.
 */
using System.Collections.Generic;
using Callavo.Collections;
using Rhino.Geometry;

namespace Callavo
{
    public class RhinoTopologyInfo : TopologyInfo
    {
        /// <summary>
        /// Indexed by edge id, this holds the topology edge id and stays parallel to Edges.
        /// </summary>
        List<int> m_edgeTopoMap;
        /// <summary>
        /// Reverse of m_edgeTopoMap; if several edges share a topology edge, the indexer assignment
        /// keeps the last one registered.
        /// </summary>
        Dictionary<int, int> m_topoEdgeMap;

        /// <summary>
        /// One slot per mesh vertex, null until VertexConnectedEdges fills it.
        /// </summary>
        FastHashSet<int>[] m_vertNeighbourCache;

        public RhinoTopologyInfo(Mesh mesh)
        {
            this.TheMesh = mesh;
            // Each face adds at most four edges, so this capacity is an upper bound.
            this.Edges = new List<Edge>(mesh.Faces.Count * 4);
            this.m_edgeIndices = new Dictionary<Edge, int>();
            this.m_edgeTopoMap = new List<int>(mesh.Faces.Count * 4);
            this.m_topoEdgeMap = new Dictionary<int, int>(mesh.TopologyEdges.Count);
            this.m_vertNeighbourCache = new FastHashSet<int>[mesh.Vertices.Count];

            BuildInfo();
        }

        /// <summary>
        /// Returns the existing id for a known pair; otherwise appends to Edges and m_edgeTopoMap
        /// at the same index so both stay aligned.
        /// </summary>
        int AcquireEdge(int a, int b, int topoId)
        {
            var edge = new Edge(a, b);

            if (m_edgeIndices.TryGetValue(edge, out int idx))
            {
                return idx;
            }
            else
            {
                var ind = Edges.Count;
                Edges.Add(edge);
                m_edgeTopoMap.Add(topoId);
                m_edgeIndices.Add(edge, ind);
                m_topoEdgeMap[topoId] = ind;

                return ind;
            }
        }

        void BuildInfo()
        {
            for (int i = 0; i < TheMesh.Faces.Count; i++)
            {
                MeshFace f = TheMesh.Faces[i];

                // Topology lookups use welded topology vertices, while edges are keyed by the
                // face's own mesh vertex indices.
                int ta = TheMesh.TopologyVertices.TopologyVertexIndex(f.A);
                int tb = TheMesh.TopologyVertices.TopologyVertexIndex(f.B);
                int tc = TheMesh.TopologyVertices.TopologyVertexIndex(f.C);
                int tEdgeAB = TheMesh.TopologyEdges.GetEdgeIndex(ta, tb);
                AcquireEdge(f.A, f.B, tEdgeAB);
                int tEdgeBC = TheMesh.TopologyEdges.GetEdgeIndex(tb, tc);
                AcquireEdge(f.B, f.C, tEdgeBC);

                if (f.IsTriangle)
                {
                    int tEdgeCA = TheMesh.TopologyEdges.GetEdgeIndex(ta, tc);
                    AcquireEdge(f.C, f.A, tEdgeCA);
                }
                else
                {
                    int td = TheMesh.TopologyVertices.TopologyVertexIndex(f.D);
                    int tEdgeCD = TheMesh.TopologyEdges.GetEdgeIndex(td, tc);
                    int tEdgeDA = TheMesh.TopologyEdges.GetEdgeIndex(td, ta);
                    AcquireEdge(f.C, f.D, tEdgeCD);
                    AcquireEdge(f.D, f.A, tEdgeDA);
                }
            }
        }

        public override int[] EdgeConnectedFaces(int edgeid)
        {
            int topoId = m_edgeTopoMap[edgeid];
            var constFaces = TheMesh.TopologyEdges.GetConnectedFaces(topoId);
            // A boundary edge has one face, and padding gives a two-slot array, e.g. [7] becomes
            // [7, -1].
            if (constFaces.Length == 1)
            {
                constFaces = new int[] { constFaces[0], -1 };
            }
            return constFaces;
        }

        public override Edge GetEdge(int edgeid)
        {
            return Edges[edgeid];
        }

        public override int GetEdgeCount()
        {
            return Edges.Count;
        }

        public override int GetEdgeIndex(int a, int b)
        {
            // The dictionary indexer throws KeyNotFoundException if no face produced this pair.
            return m_edgeIndices[new Edge(a, b)];
        }

        public override FastHashSet<int> VertexConnectedEdges(int vertid)
        {
            // The cached set itself is returned, so a caller's changes show up in later calls.
            if (m_vertNeighbourCache[vertid] != null)
            {
                return m_vertNeighbourCache[vertid];
            }

            int tid = TheMesh.TopologyVertices.TopologyVertexIndex(vertid);

            var conEdges = TheMesh.TopologyVertices.ConnectedEdges(tid);
            var result = new FastHashSet<int>();

            foreach (int eT in conEdges)
            {
                int eC = m_topoEdgeMap[eT];
                result.Add(eC);
            }

            m_vertNeighbourCache[vertid] = result;
            return result;
        }

        public override List<int> VertexConnectedFaces(int vertid)
        {
            int tid = TheMesh.TopologyVertices.TopologyVertexIndex(vertid);
            var conFaces = TheMesh.TopologyVertices.ConnectedFaces(tid);
            // A null array from the mesh is passed through as null.
            return conFaces == null ? null : new List<int>(conFaces);
        }
    }
}
