// Stand-in for RhinoCommon (Rhino can't be had here): the mesh's component lists, written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    /// <summary>Shared list plumbing over one of the mesh's channels.</summary>
    public abstract class MeshChannelList<T> : IList<T>, IReadOnlyList<T>
    {
        internal readonly Mesh m_mesh;
        internal MeshChannelList(Mesh mesh) { m_mesh = mesh; }
        internal abstract T Get(int index);
        internal abstract void SetAt(int index, T value);
        internal abstract int Length { get; }
        public T this[int index]
        {
            get { if (index < 0 || index >= Length) throw new IndexOutOfRangeException(); return Get(index); }
            set { if (index < 0 || index >= Length) throw new IndexOutOfRangeException(); SetAt(index, value); }
        }
        public bool IsReadOnly => false;
        int ICollection<T>.Count => Length;
        int IReadOnlyCollection<T>.Count => Length;
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return Get(i); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(T item) { for (int i = 0; i < Length; i++) if (EqualityComparer<T>.Default.Equals(Get(i), item)) return i; return -1; }
        public bool Contains(T item) => IndexOf(item) >= 0;
        public void CopyTo(T[] array, int arrayIndex) { for (int i = 0; i < Length; i++) array[arrayIndex + i] = Get(i); }
        void ICollection<T>.Add(T item) => AddItem(item);
        internal abstract void AddItem(T item);
        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
        void ICollection<T>.Clear() => ClearItems();
        internal abstract void ClearItems();
    }

    public class MeshVertexList : MeshChannelList<Point3f>
    {
        internal MeshVertexList(Mesh mesh) : base(mesh) { }
        List<Point3d> V => m_mesh.V;
        internal override int Length => V.Count;
        internal override Point3f Get(int index) => (Point3f)V[index];
        internal override void SetAt(int index, Point3f value) => SetVertex(index, value);
        internal override void AddItem(Point3f item) => Add(item);
        internal override void ClearItems() => Clear();
        public int Count
        {
            get => V.Count;
            set { if (value < V.Count) V.RemoveRange(value, V.Count - value); else while (V.Count < value) V.Add(Point3d.Origin); m_mesh.SyncChannels(); m_mesh.TopologyChanged(); }
        }
        public int Add(float x, float y, float z) => Add(new Point3d(x, y, z));
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public int Add(Point3f vertex) => Add((Point3d)vertex);
        public int Add(Point3d vertex) { V.Add(m_mesh.Store(vertex)); m_mesh.TopologyChanged(); return V.Count - 1; }
        public void AddVertices(IEnumerable<Point3d> vertices) { foreach (var v in vertices) V.Add(m_mesh.Store(v)); m_mesh.TopologyChanged(); }
        public void AddVertices(IEnumerable<Point3f> vertices) { foreach (var v in vertices) V.Add(m_mesh.Store(v)); m_mesh.TopologyChanged(); }
        public bool SetVertex(int index, float x, float y, float z) => SetVertex(index, new Point3d(x, y, z));
        public bool SetVertex(int index, double x, double y, double z) => SetVertex(index, new Point3d(x, y, z));
        public bool SetVertex(int index, Point3f vertex) => SetVertex(index, (Point3d)vertex);
        public bool SetVertex(int index, Point3d vertex)
        {
            if (index < 0 || index >= V.Count) return false;
            V[index] = m_mesh.Store(vertex); m_mesh.GeometryChanged(); return true;
        }
        public Point3d[] ToPoint3dArray() => V.ToArray();
        public float[] ToFloatArray() { var r = new float[V.Count * 3]; for (int i = 0; i < V.Count; i++) { r[3 * i] = (float)V[i].X; r[3 * i + 1] = (float)V[i].Y; r[3 * i + 2] = (float)V[i].Z; } return r; }
        public void Clear() { V.Clear(); m_mesh.SyncChannels(); m_mesh.TopologyChanged(); }

        /// <summary>Merges vertices at the same location (and, unless ignored, with the same normal and texture coordinate and colour).</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            var m = m_mesh; bool n = !ignoreNormals && m.N.Count == V.Count, add = !ignoreAdditional;
            var map = new Dictionary<string, int>(); var remap = new int[V.Count]; var keep = new bool[V.Count]; bool merged = false;
            for (int i = 0; i < V.Count; i++)
            {
                var p = (Point3f)V[i]; var key = p.X.ToString("R") + "," + p.Y.ToString("R") + "," + p.Z.ToString("R");
                if (n) key += "|" + m.N[i].ToString();
                if (add && m.TC.Count == V.Count) key += "|" + m.TC[i].ToString();
                if (add && m.VC.Count == V.Count) key += "|" + m.VC[i].ToArgb();
                if (map.TryGetValue(key, out int r)) { remap[i] = r; merged = true; } else { map[key] = i; remap[i] = i; keep[i] = true; }
            }
            if (!merged) return false;
            for (int fi = 0; fi < m.F.Count; fi++) { var f = m.F[fi]; for (int k = 0; k < 4; k++) if (f[k] >= 0 && f[k] < V.Count) f[k] = remap[f[k]]; m.F[fi] = f; }
            m.KeepVertices(keep); return true;
        }

        public int CullUnused()
        {
            var m = m_mesh; var used = new bool[V.Count];
            foreach (var f in m.F) for (int k = 0; k < 4; k++) if (f[k] >= 0 && f[k] < used.Length) used[f[k]] = true;
            int removed = used.Count(u => !u); if (removed > 0) m.KeepVertices(used); return removed;
        }

        public bool Remove(int index, bool shrinkFaces) => Remove(new[] { index }, shrinkFaces);
        public bool Remove(IEnumerable<int> indices, bool shrinkFaces)
        {
            var m = m_mesh; var gone = new bool[V.Count]; bool any = false; foreach (var i in indices) if (i >= 0 && i < V.Count) { gone[i] = true; any = true; }
            if (!any) return false;
            if (shrinkFaces)
                for (int fi = 0; fi < m.F.Count; fi++)
                {
                    var f = m.F[fi]; if (!f.IsQuad) continue; var left = new List<int>(); for (int k = 0; k < 4; k++) if (!gone[f[k]]) left.Add(f[k]);
                    if (left.Count == 3) m.F[fi] = new MeshFace(left[0], left[1], left[2]);
                }
            var keep = gone.Select(g => !g).ToArray(); m.KeepVertices(keep); return true;
        }

        /// <summary>Vertices joined to the given one by a face edge (by vertex index).</summary>
        public int[] GetConnectedVertices(int vertexIndex)
        {
            var r = new List<int>();
            foreach (var f in m_mesh.F)
            {
                int n = f.CornerCount;
                for (int k = 0; k < n; k++) if (f[k] == vertexIndex) { int a = f[(k + n - 1) % n], b = f[(k + 1) % n]; if (a != vertexIndex && !r.Contains(a)) r.Add(a); if (b != vertexIndex && !r.Contains(b)) r.Add(b); }
            }
            return r.ToArray();
        }
        public int[] GetVertexFaces(int vertexIndex)
        {
            var r = new List<int>(); for (int fi = 0; fi < m_mesh.F.Count; fi++) { var f = m_mesh.F[fi]; if (f.A == vertexIndex || f.B == vertexIndex || f.C == vertexIndex || f.D == vertexIndex) r.Add(fi); }
            return r.ToArray();
        }
        public int[] GetTopologicalIndenticalVertices(int vertexIndex) { var t = m_mesh.Topo; return t.TtoV[t.VtoT[vertexIndex]].ToArray(); }
    }

    public class MeshFaceList : MeshChannelList<MeshFace>
    {
        internal MeshFaceList(Mesh mesh) : base(mesh) { }
        List<MeshFace> F => m_mesh.F;
        internal override int Length => F.Count;
        internal override MeshFace Get(int index) => F[index];
        internal override void SetAt(int index, MeshFace value) => SetFace(index, value);
        internal override void AddItem(MeshFace item) => AddFace(item);
        internal override void ClearItems() => Clear();
        public int Count
        {
            get => F.Count;
            set { if (value < F.Count) F.RemoveRange(value, F.Count - value); else while (F.Count < value) F.Add(new MeshFace(0, 0, 0)); m_mesh.SyncChannels(); m_mesh.TopologyChanged(); }
        }
        public int QuadCount => F.Count(f => f.IsQuad);
        public int AddFace(MeshFace face) { F.Add(face); m_mesh.TopologyChanged(); return F.Count - 1; }
        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public int[] AddFaces(IEnumerable<MeshFace> faces) { var r = new List<int>(); foreach (var f in faces.ToList()) { F.Add(f); r.Add(F.Count - 1); } m_mesh.TopologyChanged(); return r.ToArray(); }
        internal bool SetFace(int index, MeshFace face) { if (index < 0 || index >= F.Count) return false; F[index] = face; m_mesh.TopologyChanged(); return true; }
        public Point3d GetFaceCenter(int faceIndex)
        {
            var f = F[faceIndex]; var v = m_mesh.V; int n = f.CornerCount; var c = new Vector3d();
            for (int k = 0; k < n; k++) c += (Vector3d)v[f[k]]; return (Point3d)(c / n);
        }
        internal BoundingBox GetFaceBoundingBox(int faceIndex) { var f = F[faceIndex]; var v = m_mesh.V; var b = MeshBuild.TriangleBox(v[f.A], v[f.B], v[f.C]); b.Union(v[f.D]); return b; }
        internal double FaceArea(int faceIndex)
        {
            var f = F[faceIndex]; var v = m_mesh.V; double a = 0.5 * Vector3d.CrossProduct(v[f.B] - v[f.A], v[f.C] - v[f.A]).Length;
            if (f.IsQuad) a += 0.5 * Vector3d.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.A]).Length; return a;
        }
        public int[] ToIntArray(bool asTriangles)
        {
            var r = new List<int>();
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i];
                if (asTriangles) { r.Add(f.A); r.Add(f.B); r.Add(f.C); if (f.IsQuad) { r.Add(f.A); r.Add(f.C); r.Add(f.D); } }
                else { r.Add(f.A); r.Add(f.B); r.Add(f.C); r.Add(f.D); }
            }
            return r.ToArray();
        }
        public void Clear() { F.Clear(); m_mesh.FN.Clear(); m_mesh.TopologyChanged(); }
        public bool ConvertQuadsToTriangles()
        {
            var m = m_mesh; bool any = false; var nf = new List<MeshFace>(); var nfn = new List<Vector3f>(); bool fn = m.FN.Count == F.Count;
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i];
                if (f.IsTriangle) { nf.Add(f); if (fn) nfn.Add(m.FN[i]); continue; }
                any = true; var v = m.V;
                // split along the shorter diagonal
                if (v[f.A].DistanceToSquared(v[f.C]) <= v[f.B].DistanceToSquared(v[f.D])) { nf.Add(new MeshFace(f.A, f.B, f.C)); nf.Add(new MeshFace(f.A, f.C, f.D)); }
                else { nf.Add(new MeshFace(f.A, f.B, f.D)); nf.Add(new MeshFace(f.B, f.C, f.D)); }
                if (fn) { nfn.Add(m.FN[i]); nfn.Add(m.FN[i]); }
            }
            if (!any) return true;
            F.Clear(); F.AddRange(nf); m.FN.Clear(); m.FN.AddRange(nfn); m.TopologyChanged(); if (fn) m.FaceNormals.ComputeFaceNormals(); return true;
        }

        /// <summary>Removes faces that use a vertex twice (quads that can become triangles are fixed); returns the number removed.</summary>
        internal int CullDegenerateFaces()
        {
            int fixedCount = 0; var rm = new bool[F.Count]; int removed = 0;
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i]; var distinct = new List<int>(); for (int k = 0; k < f.CornerCount; k++) if (!distinct.Contains(f[k])) distinct.Add(f[k]);
                if (distinct.Count < 3) { rm[i] = true; removed++; }
                else if (distinct.Count == 3 && f.IsQuad) { F[i] = new MeshFace(distinct[0], distinct[1], distinct[2]); fixedCount++; }
            }
            if (removed > 0) m_mesh.RemoveFaces(rm); else if (fixedCount > 0) m_mesh.TopologyChanged();
            return removed;
        }
        public int RemoveZeroAreaFaces(ref int fixedFaceCount)
        {
            var rm = new bool[F.Count]; int removed = 0; var v = m_mesh.V;
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i]; var distinct = new List<int>(); for (int k = 0; k < f.CornerCount; k++) if (!distinct.Contains(f[k])) distinct.Add(f[k]);
                if (distinct.Count == 3 && f.IsQuad) { f = new MeshFace(distinct[0], distinct[1], distinct[2]); F[i] = f; fixedFaceCount++; }
                if (distinct.Count < 3 || FaceArea(i) <= RhinoMath.ZeroTolerance * Math.Max(1.0, GetFaceBoundingBox(i).Diagonal.SquareLength)) { rm[i] = true; removed++; }
            }
            if (removed > 0) m_mesh.RemoveFaces(rm); else m_mesh.TopologyChanged();
            return removed;
        }
        public int DeleteFaces(IEnumerable<int> faceIndexes) => DeleteFaces(faceIndexes, true);
        public int DeleteFaces(IEnumerable<int> faceIndexes, bool compact)
        {
            var rm = new bool[F.Count]; int n = 0; foreach (var i in faceIndexes) if (i >= 0 && i < rm.Length && !rm[i]) { rm[i] = true; n++; }
            if (n == 0) return 0; m_mesh.RemoveFaces(rm); if (compact) m_mesh.Vertices.CullUnused(); return n;
        }
        public void RemoveAt(int index) => DeleteFaces(new[] { index }, true);

        /// <summary>Faces sharing a topology edge with the given face.</summary>
        public int[] AdjacentFaces(int faceIndex)
        {
            var t = m_mesh.Topo; var r = new List<int>();
            foreach (int e in t.FE[faceIndex]) if (e >= 0) foreach (int f in t.EF[e]) if (f != faceIndex && !r.Contains(f)) r.Add(f);
            return r.ToArray();
        }
        public int[] GetTopologicalVertices(int faceIndex)
        {
            var t = m_mesh.Topo; var f = F[faceIndex]; var r = new int[f.CornerCount]; for (int k = 0; k < r.Length; k++) r[k] = t.VtoT[f[k]]; return r;
        }
        /// <summary>Indices of faces that repeat an earlier face's set of topology vertices.</summary>
        public int[] GetDuplicateFaces()
        {
            var seen = new HashSet<string>(); var r = new List<int>();
            for (int i = 0; i < F.Count; i++) { var key = string.Join(",", GetTopologicalVertices(i).Distinct().OrderBy(x => x)); if (!seen.Add(key)) r.Add(i); }
            return r.ToArray();
        }
        /// <summary>Pairs of faces that intersect each other without sharing a topology vertex; maxPairCount &lt;= 0 means all.</summary>
        public IndexPair[] GetClashingFacePairs(int maxPairCount)
        {
            var m = m_mesh; var tree = m.FaceTree(out var tris); var t = m.Topo; var r = new List<IndexPair>(); var found = new HashSet<long>();
            for (int i = 0; i < tris.Count; i++)
            {
                var ti = tris[i]; var box = MeshBuild.TriangleBox(m.V[ti.A], m.V[ti.B], m.V[ti.C]);
                bool stop = false;
                tree.Query(b => MeshBuild.Overlaps(b, box), j =>
                {
                    var tj = tris[j]; if (tj.Face <= ti.Face) return true;
                    long key = ((long)ti.Face << 32) | (uint)tj.Face; if (found.Contains(key)) return true;
                    var fa = GetTopologicalVertices(ti.Face); var fb = GetTopologicalVertices(tj.Face); if (fa.Intersect(fb).Any()) return true;
                    if (MeshBuild.TriTri(m.V[ti.A], m.V[ti.B], m.V[ti.C], m.V[tj.A], m.V[tj.B], m.V[tj.C], out Line _))
                    { found.Add(key); r.Add(new IndexPair(ti.Face, tj.Face)); if (maxPairCount > 0 && r.Count >= maxPairCount) { stop = true; return false; } }
                    return true;
                });
                if (stop) break;
            }
            return r.ToArray();
        }
        /// <summary>Removes the given faces from this mesh and returns them as a new mesh.</summary>
        public Mesh ExtractFaces(IEnumerable<int> faceIndices)
        {
            var idx = faceIndices.Where(i => i >= 0 && i < F.Count).Distinct().OrderBy(i => i).ToList(); if (idx.Count == 0) return null;
            var sub = m_mesh.SubMesh(idx); DeleteFaces(idx, true); return sub;
        }
        public MeshFace[] ToArray() => F.ToArray();
    }

    public class MeshVertexNormalList : MeshChannelList<Vector3f>
    {
        internal MeshVertexNormalList(Mesh mesh) : base(mesh) { }
        List<Vector3f> N => m_mesh.N;
        internal override int Length => N.Count;
        internal override Vector3f Get(int index) => N[index];
        internal override void SetAt(int index, Vector3f value) => N[index] = value;
        internal override void AddItem(Vector3f item) => Add(item);
        internal override void ClearItems() => Clear();
        public int Count { get => N.Count; set { if (value < N.Count) N.RemoveRange(value, N.Count - value); else while (N.Count < value) N.Add(Vector3f.Zero); } }
        public int Add(float x, float y, float z) => Add(new Vector3f(x, y, z));
        public int Add(double x, double y, double z) => Add(new Vector3f((float)x, (float)y, (float)z));
        public int Add(Vector3f normal) { N.Add(normal); return N.Count - 1; }
        public int Add(Vector3d normal) => Add((Vector3f)normal);
        public bool AddRange(Vector3f[] normals) { N.AddRange(normals); return true; }
        public bool SetNormal(int index, float x, float y, float z) => SetNormal(index, new Vector3f(x, y, z));
        public bool SetNormal(int index, double x, double y, double z) => SetNormal(index, new Vector3f((float)x, (float)y, (float)z));
        public bool SetNormal(int index, Vector3d normal) => SetNormal(index, (Vector3f)normal);
        public bool SetNormal(int index, Vector3f normal) { if (index < 0 || index >= N.Count) return false; N[index] = normal; return true; }
        public void Clear() => N.Clear();
        public float[] ToFloatArray() { var r = new float[N.Count * 3]; for (int i = 0; i < N.Count; i++) { r[3 * i] = N[i].X; r[3 * i + 1] = N[i].Y; r[3 * i + 2] = N[i].Z; } return r; }
        public Vector3f[] ToArray() => N.ToArray();
        /// <summary>Each vertex normal is the unitized sum of the unit normals of the faces using that vertex.</summary>
        public bool ComputeNormals()
        {
            var m = m_mesh; if (m.F.Count == 0) return false; var acc = new Vector3d[m.V.Count];
            for (int fi = 0; fi < m.F.Count; fi++) { var f = m.F[fi]; if (!f.IsValid(m.V.Count)) continue; var n = m.FaceNormal(fi); for (int k = 0; k < f.CornerCount; k++) acc[f[k]] += n; }
            N.Clear(); foreach (var a in acc) { var n = a; if (!n.Unitize()) n = Vector3d.ZAxis; N.Add((Vector3f)n); }
            return true;
        }
    }

    public class MeshFaceNormalList : MeshChannelList<Vector3f>
    {
        internal MeshFaceNormalList(Mesh mesh) : base(mesh) { }
        List<Vector3f> FN => m_mesh.FN;
        internal override int Length => FN.Count;
        internal override Vector3f Get(int index) => FN[index];
        internal override void SetAt(int index, Vector3f value) => FN[index] = value;
        internal override void AddItem(Vector3f item) => FN.Add(item);
        internal override void ClearItems() => FN.Clear();
        public int Count { get => FN.Count; set { if (value < FN.Count) FN.RemoveRange(value, FN.Count - value); else while (FN.Count < value) FN.Add(Vector3f.Zero); } }
        public bool ComputeFaceNormals() { FN.Clear(); for (int i = 0; i < m_mesh.F.Count; i++) FN.Add((Vector3f)m_mesh.FaceNormal(i)); return m_mesh.F.Count > 0; }
        public void Clear() => FN.Clear();
    }

    public class MeshTextureCoordinateList : MeshChannelList<Point2f>
    {
        internal MeshTextureCoordinateList(Mesh mesh) : base(mesh) { }
        List<Point2f> TC => m_mesh.TC;
        internal override int Length => TC.Count;
        internal override Point2f Get(int index) => TC[index];
        internal override void SetAt(int index, Point2f value) => TC[index] = value;
        internal override void AddItem(Point2f item) => Add(item);
        internal override void ClearItems() => Clear();
        public int Count { get => TC.Count; set { if (value < TC.Count) TC.RemoveRange(value, TC.Count - value); else while (TC.Count < value) TC.Add(new Point2f(0f, 0f)); } }
        public int Add(float s, float t) => Add(new Point2f(s, t));
        public int Add(double s, double t) => Add(new Point2f(s, t));
        public int Add(Point2f tc) { TC.Add(tc); return TC.Count - 1; }
        public int Add(Point3d tc) => Add(new Point2f(tc.X, tc.Y));
        public int Add(Point2d tc) => Add(new Point2f(tc.X, tc.Y));
        public bool AddRange(Point2f[] textureCoordinates) { TC.AddRange(textureCoordinates); return true; }
        public bool SetTextureCoordinate(int index, float s, float t) => SetTextureCoordinate(index, new Point2f(s, t));
        public bool SetTextureCoordinate(int index, double s, double t) => SetTextureCoordinate(index, new Point2f(s, t));
        public bool SetTextureCoordinate(int index, Point2d tc) => SetTextureCoordinate(index, new Point2f(tc.X, tc.Y));
        public bool SetTextureCoordinate(int index, Point3d tc) => SetTextureCoordinate(index, new Point2f(tc.X, tc.Y));
        public bool SetTextureCoordinate(int index, Point2f tc) { if (index < 0 || index > TC.Count) return false; if (index == TC.Count) TC.Add(tc); else TC[index] = tc; return true; }
        public bool SetTextureCoordinates(Point2f[] textureCoordinates) { TC.Clear(); TC.AddRange(textureCoordinates); return true; }
        /// <summary>Evaluating a texture mapping onto the mesh is render-kernel work; the stand-in reports failure.</summary>
        public bool SetTextureCoordinates(Rhino.DocObjects.TextureMapping mapping) => false;
        public void Clear() => TC.Clear();
        public float[] ToFloatArray() { var r = new float[TC.Count * 2]; for (int i = 0; i < TC.Count; i++) { r[2 * i] = TC[i].X; r[2 * i + 1] = TC[i].Y; } return r; }
        public Point2f[] ToArray() => TC.ToArray();
    }

    public class MeshVertexColorList : MeshChannelList<Color>
    {
        internal MeshVertexColorList(Mesh mesh) : base(mesh) { }
        List<Color> VC => m_mesh.VC;
        internal override int Length => VC.Count;
        internal override Color Get(int index) => VC[index];
        internal override void SetAt(int index, Color value) => VC[index] = value;
        internal override void AddItem(Color item) => Add(item);
        internal override void ClearItems() => Clear();
        public int Count { get => VC.Count; set { if (value < VC.Count) VC.RemoveRange(value, VC.Count - value); else while (VC.Count < value) VC.Add(Color.Black); } }
        public int Add(int red, int green, int blue) => Add(Color.FromArgb(red, green, blue));
        public int Add(Color color) { VC.Add(color); return VC.Count - 1; }
        public bool CreateMonotoneMesh(Color baseColor) { VC.Clear(); for (int i = 0; i < m_mesh.V.Count; i++) VC.Add(baseColor); return true; }
        public void Clear() => VC.Clear();
    }

    public class MeshTopologyVertexList : MeshChannelList<Point3f>
    {
        internal MeshTopologyVertexList(Mesh mesh) : base(mesh) { }
        MeshTopology T => m_mesh.Topo;
        internal override int Length => T.TtoV.Length;
        internal override Point3f Get(int index) => T.Position(m_mesh, index);
        /// <summary>Moves every mesh vertex of the topology vertex.</summary>
        internal override void SetAt(int index, Point3f value) { var p = m_mesh.Store(value); foreach (int v in T.TtoV[index]) m_mesh.V[v] = p; m_mesh.GeometryChanged(); }
        internal override void AddItem(Point3f item) => throw new NotSupportedException();
        internal override void ClearItems() => throw new NotSupportedException();
        public int Count => T.TtoV.Length;
        public int[] MeshVertexIndices(int topologyVertexIndex) => T.TtoV[topologyVertexIndex].ToArray();
        public int TopologyVertexIndex(int vertexIndex) => T.VtoT[vertexIndex];
        public int[] ConnectedTopologyVertices(int topologyVertexIndex)
        {
            var t = T; var r = new List<int>();
            foreach (int e in t.TE[topologyVertexIndex]) { var p = t.E[e]; r.Add(p.I == topologyVertexIndex ? p.J : p.I); }
            return r.ToArray();
        }
        public int[] ConnectedEdges(int topologyVertexIndex) => T.TE[topologyVertexIndex].ToArray();
        public int[] ConnectedFaces(int topologyVertexIndex) => T.TF[topologyVertexIndex].ToArray();
        public int[] IndicesFromFace(int faceIndex) => m_mesh.Faces.GetTopologicalVertices(faceIndex);
    }

    public class MeshTopologyEdgeList
    {
        readonly Mesh m_mesh;
        internal MeshTopologyEdgeList(Mesh mesh) { m_mesh = mesh; }
        MeshTopology T => m_mesh.Topo;
        public int Count => T.E.Count;
        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => T.E[topologyEdgeIndex];
        public int[] GetConnectedFaces(int topologyEdgeIndex) => T.EF[topologyEdgeIndex].ToArray();
        public Line EdgeLine(int topologyEdgeIndex) { var t = T; var p = t.E[topologyEdgeIndex]; return new Line(t.Position(m_mesh, p.I), t.Position(m_mesh, p.J)); }
        public int[] GetEdgesForFace(int faceIndex) => T.FE[faceIndex].Where(e => e >= 0).ToArray();
        public int GetEdgeIndex(int topologyVertex1, int topologyVertex2) => T.EdgeIndex(topologyVertex1, topologyVertex2);
        public bool IsEdgeUnwelded(int topologyEdgeIndex) => T.IsUnwelded(m_mesh, topologyEdgeIndex);
    }
}
