/*
 * Builds an edge table for a Rhino mesh and answers adjacency queries through the mesh's topology
 * data. The constructor runs BuildInfo, which walks every face and registers each face edge
 * through AcquireEdge. AcquireEdge deduplicates edges by vertex pair and links each edge id to a
 * topology edge id in both directions. The query methods translate through these maps, so they
 * depend on BuildInfo having run first.
 */
using Callavo.Collections;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Callavo
{
    public class RhinoTopologyInfo : TopologyInfo
    {
        /// <summary>
        /// Indexed by edge id; holds the topology edge index the edge was created from.
        /// </summary>
        List<int> m_edgeTopoMap;
        /// <summary>
        /// Reverse of m_edgeTopoMap, written only when a new edge is created; if several vertex
        /// pairs share one topology edge, the latest one is kept.
        /// </summary>
        Dictionary<int, int> m_topoEdgeMap;
        /// <summary>
        /// Null entries mean the vertex has not been queried yet.
        /// </summary>
        FastHashSet<int>[] m_vertNeighbourCache;

        public RhinoTopologyInfo(Mesh mesh)
        {
            TheMesh = mesh;

            // A face has at most four edges, so four per face is an upper bound.
            Edges = new List<Edge>(mesh.Faces.Count * 4);
            m_edgeIndices = new Dictionary<Edge, int>();
            m_edgeTopoMap = new List<int>(mesh.Faces.Count * 4);
            m_topoEdgeMap = new Dictionary<int, int>(mesh.TopologyEdges.Count);
            m_vertNeighbourCache = new FastHashSet<int>[mesh.Vertices.Count];

            BuildInfo();
        }


        /// <summary>
        /// New ids equal the edge's position in both Edges and m_edgeTopoMap; e.g. the first quad
        /// face gets ids 0, 1, 2, 3 for AB, BC, CD, DA.
        /// </summary>
        private int AcquireEdge(int a, int b, int topoId)
        {
            var e = new Edge(a, b);
            if (m_edgeIndices.TryGetValue(e, out var id)) {
                return id;
            } else {
                var newid = Edges.Count;
                Edges.Add(e);
                m_edgeTopoMap.Add(topoId);
                m_edgeIndices.Add(e, newid);
                m_topoEdgeMap[topoId] = newid;
                return newid;
            }
        }


        private void BuildInfo()
        {
            for (int fi = 0; fi < TheMesh.Faces.Count; ++fi ) {

                var face = TheMesh.Faces[fi];

                var topoVerti0 = TheMesh.TopologyVertices.TopologyVertexIndex(face.A);
                var topoVerti1 = TheMesh.TopologyVertices.TopologyVertexIndex(face.B);
                var topoVerti2 = TheMesh.TopologyVertices.TopologyVertexIndex(face.C);

                var topoEdge0 = TheMesh.TopologyEdges.GetEdgeIndex(topoVerti0, topoVerti1);
                int edge01 = AcquireEdge(face.A, face.B, topoEdge0);

                var topoEdge1 = TheMesh.TopologyEdges.GetEdgeIndex(topoVerti1, topoVerti2);
                int edge12 = AcquireEdge(face.B, face.C, topoEdge1);

                // Triangles close with C-A, while quads add C-D and D-A using D's topology vertex.
                if (face.IsTriangle) {
                    var topoEdge2 = TheMesh.TopologyEdges.GetEdgeIndex(topoVerti0, topoVerti2);
                    int edge20 = AcquireEdge(face.C, face.A, topoEdge2);
                } else {
                    var topoVerti3 = TheMesh.TopologyVertices.TopologyVertexIndex(face.D);
                    var topoEdge3 = TheMesh.TopologyEdges.GetEdgeIndex(topoVerti3, topoVerti2);
                    var topoEdge5 = TheMesh.TopologyEdges.GetEdgeIndex(topoVerti3, topoVerti0);
                    int edge23 = AcquireEdge(face.C, face.D, topoEdge3);
                    int edge30 = AcquireEdge(face.D, face.A, topoEdge5);
                }

            }
        }


        public override int[] EdgeConnectedFaces(int edgeid)
        {
            int topoEdgeID = m_edgeTopoMap[edgeid];
            var faceids = TheMesh.TopologyEdges.GetConnectedFaces(topoEdgeID);
            // A boundary edge has one face, and padding with -1 keeps the result at two entries;
            // other lengths pass through unchanged.
            if (faceids.Length == 1)
                faceids = new int[] { faceids[0], -1 };
            return faceids;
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
            // Throws KeyNotFoundException for a pair BuildInfo never registered.
            return m_edgeIndices[new Edge(a, b)];
        }

        public override FastHashSet<int> VertexConnectedEdges(int vertid)
        {
            // Every call returns the same cached instance, so a caller that changes it changes
            // later results.
            if (m_vertNeighbourCache[vertid] != null)
                return m_vertNeighbourCache[vertid];

            var topoid = TheMesh.TopologyVertices.TopologyVertexIndex(vertid);
            var edges = TheMesh.TopologyVertices.ConnectedEdges(topoid);

            var connectedEdges = new FastHashSet<int>();
            foreach ( var te in edges ) {
                // Throws KeyNotFoundException if no face reached this topology edge.
                var edgeId = m_topoEdgeMap[te];
                connectedEdges.Add(edgeId);
            }

            m_vertNeighbourCache[vertid] = connectedEdges;

            return connectedEdges;
        }

        public override List<int> VertexConnectedFaces(int vertid)
        {
            var topoid = TheMesh.TopologyVertices.TopologyVertexIndex(vertid);
            var faces = TheMesh.TopologyVertices.ConnectedFaces(topoid);
            if (faces == null)
                return null;
            // The copy lets callers change the list without touching the mesh data.
            return new List<int>((IEnumerable<int>)faces);
        }

    }
}
