using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Callavo
{
    /// <summary>
    /// Half-edge mesh: each face owns one coedge per side, and the coedges of two neighbouring
    /// faces share one edge. Vertex indices are those of the mesh given to Init, or its topology
    /// vertices when welded, and GetMesh keeps them.
    /// </summary>
    public class CM_Mesh
    {
        public class CM_Edge
        {
            internal CM_Mesh Mesh;
            internal int CoEdgeCount;
            // Origin and destination are those of the first coedge that used the edge.
            public int OriginIndex { get; internal set; }
            public int DestIndex { get; internal set; }
            public Point3d OrgCoord() { return Mesh.m_vertices[OriginIndex]; }
            public Point3d DestCoord() { return Mesh.m_vertices[DestIndex]; }
        }

        public class CM_CoEdge
        {
            internal CM_Edge m_edge;
            public int CoEdgeIndex { get; internal set; }
            public CM_Edge Edge() { return m_edge; }
        }

        public class CM_Face
        {
            internal int[] Vertices;
            public CM_CoEdge[] Edges { get; internal set; }
        }

        Point3d[] m_vertices = new Point3d[0];
        public List<CM_CoEdge> ArrayCoEdges { get; } = new List<CM_CoEdge>();
        public List<CM_Face> ArrayFaces { get; } = new List<CM_Face>();

        /// <summary>
        /// Builds the half-edges of the mesh; weld merges the vertices of one topology vertex.
        /// Returns false for an empty mesh, an edge shared by more than two faces or two faces
        /// running one edge the same way (a flipped face).
        /// </summary>
        public bool Init(Mesh mesh, bool weld)
        {
            ArrayFaces.Clear();
            ArrayCoEdges.Clear();
            if (mesh == null)
                return false;
            var index = new int[mesh.Vertices.Count];
            m_vertices = new Point3d[weld ? mesh.TopologyVertices.Count : index.Length];
            for (int i = 0; i < index.Length; i++)
            {
                index[i] = weld ? mesh.TopologyVertices.TopologyVertexIndex(i) : i;
                m_vertices[index[i]] = mesh.Vertices[i];
            }
            foreach (var f in mesh.Faces)
            {
                var vs = (f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }).Select(v => index[v]).ToArray();
                // A face that uses one vertex twice has a side of no length; it is dropped.
                if (vs.Distinct().Count() == vs.Length)
                    ArrayFaces.Add(new CM_Face { Vertices = vs });
            }
            return Build() && ArrayFaces.Count > 0;
        }

        bool Build()
        {
            ArrayCoEdges.Clear();
            var edges = new Dictionary<long, CM_Edge>();
            bool valid = true;
            foreach (var face in ArrayFaces)
            {
                int n = face.Vertices.Length;
                face.Edges = new CM_CoEdge[n];
                for (int k = 0; k < n; k++)
                {
                    int org = face.Vertices[k], dest = face.Vertices[(k + 1) % n];
                    long key = ((long)Math.Min(org, dest) << 32) | (uint)Math.Max(org, dest);
                    CM_Edge edge;
                    if (!edges.TryGetValue(key, out edge))
                        edges[key] = edge = new CM_Edge { Mesh = this, OriginIndex = org, DestIndex = dest };
                    else if (edge.CoEdgeCount > 1 || edge.OriginIndex == org)
                        valid = false;
                    edge.CoEdgeCount++;
                    face.Edges[k] = new CM_CoEdge { m_edge = edge, CoEdgeIndex = ArrayCoEdges.Count };
                    ArrayCoEdges.Add(face.Edges[k]);
                }
            }
            return valid;
        }

        /// <summary>
        /// Splits every quad in two, along the shorter diagonal when asked, else along A-C.
        /// </summary>
        public void ConvertQuadsToTriangles(bool shortestDiagonal)
        {
            var faces = new List<CM_Face>();
            foreach (var f in ArrayFaces)
            {
                var v = f.Vertices;
                if (v.Length == 3)
                {
                    faces.Add(f);
                    continue;
                }
                bool bd = shortestDiagonal && m_vertices[v[1]].DistanceToSquared(m_vertices[v[3]]) < m_vertices[v[0]].DistanceToSquared(m_vertices[v[2]]);
                faces.Add(new CM_Face { Vertices = bd ? new[] { v[0], v[1], v[3] } : new[] { v[0], v[1], v[2] } });
                faces.Add(new CM_Face { Vertices = bd ? new[] { v[1], v[2], v[3] } : new[] { v[0], v[2], v[3] } });
            }
            ArrayFaces.Clear();
            ArrayFaces.AddRange(faces);
            Build();
        }

        /// <summary>
        /// A new mesh of the vertices and faces, with vertex and face normals when asked.
        /// </summary>
        public Mesh GetMesh(bool computeNormals)
        {
            var mesh = new Mesh();
            foreach (var p in m_vertices)
                mesh.Vertices.Add(p);
            foreach (var f in ArrayFaces)
            {
                var v = f.Vertices;
                if (v.Length == 3)
                    mesh.Faces.AddFace(v[0], v[1], v[2]);
                else
                    mesh.Faces.AddFace(v[0], v[1], v[2], v[3]);
            }
            if (computeNormals)
                mesh.RebuildNormals();
            return mesh;
        }
    }
}
