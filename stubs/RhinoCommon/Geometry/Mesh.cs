// Stand-in for RhinoCommon (Rhino can't be had here): the polygon mesh, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino
{
    public struct IndexPair : IEquatable<IndexPair>
    {
        public IndexPair(int i, int j) { I = i; J = j; }
        public int I { get; set; }
        public int J { get; set; }
        public int Count => 2;
        public int this[int index] { get => index == 0 ? I : J; set { if (index == 0) I = value; else J = value; } }
        public bool Equals(IndexPair o) => I == o.I && J == o.J;
        public override bool Equals(object obj) => obj is IndexPair p && Equals(p);
        public override int GetHashCode() => I ^ (J * 397);
        public override string ToString() => $"{I},{J}";
    }
}

namespace Rhino.Geometry
{
    public struct MeshFace : IEquatable<MeshFace>
    {
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public static MeshFace Unset => new MeshFace(-1, -1, -1, -1);
        public int this[int index]
        {
            get => index == 0 ? A : index == 1 ? B : index == 2 ? C : D;
            set { if (index == 0) A = value; else if (index == 1) B = value; else if (index == 2) C = value; else D = value; }
        }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        internal int CornerCount => C == D ? 3 : 4;
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && C != A && (C == D || (D != A && D != B));
        public bool IsValid(int vertexCount) => IsValid() && A < vertexCount && B < vertexCount && C < vertexCount && D < vertexCount;
        public MeshFace Flip() => IsTriangle ? new MeshFace(A, C, B) : new MeshFace(A, D, C, B);
        public void Set(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public void Set(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool Equals(MeshFace o) => A == o.A && B == o.B && C == o.C && D == o.D;
        public static bool operator ==(MeshFace a, MeshFace b) => a.Equals(b);
        public static bool operator !=(MeshFace a, MeshFace b) => !a.Equals(b);
        public override bool Equals(object obj) => obj is MeshFace f && Equals(f);
        public override int GetHashCode() => A ^ (B * 397) ^ (C * 7919) ^ (D * 104729);
        public override string ToString() => IsTriangle ? $"T({A}, {B}, {C})" : $"Q({A}, {B}, {C}, {D})";
    }

    public partial class MeshPoint
    {
        public Mesh Mesh { get; internal set; }
        public int FaceIndex { get; internal set; } = -1;
        public double[] T { get; internal set; } = new double[4];
        public Point3d Point { get; internal set; } = Point3d.Unset;
        public ComponentIndex ComponentIndex { get; internal set; } = ComponentIndex.Unset;
    }

    public partial class MeshingParameters
    {
        public MeshingParameters() { }
        public MeshingParameters(double density) { RelativeTolerance = density; }
        public static MeshingParameters Default => new MeshingParameters();
        /// <summary>
        /// The doc argument is ignored and the defaults come back, unlike RhinoCommon, which reads
        /// the document's current meshing settings.
        /// </summary>
        public static MeshingParameters DocumentCurrentSetting(RhinoDoc doc) => new MeshingParameters();
        public bool JaggedSeams { get; set; }
        public bool RefineGrid { get; set; } = true;
        public bool SimplePlanes { get; set; }
        public int GridMinCount { get; set; } = 16;
        public int GridMaxCount { get; set; }
        public double GridAngle { get; set; } = RhinoMath.ToRadians(20);
        public double GridAspectRatio { get; set; } = 6;
        public double Tolerance { get; set; }
        public double MinimumTolerance { get; set; }
        public double RelativeTolerance { get; set; }
        public double MinimumEdgeLength { get; set; } = 0.0001;
        public double MaximumEdgeLength { get; set; }
        public SubDDisplayParameters SubDDisplayParameters() => new SubDDisplayParameters();
    }

    public class QuadRemeshParameters
    {
        public double TargetEdgeLength { get; set; }
        public int TargetQuadCount { get; set; } = 2000;
        public double AdaptiveSize { get; set; } = 50;
        public bool AdaptiveQuadCount { get; set; } = true;
        public bool DetectHardEdges { get; set; } = true;
        public int GuideCurveInfluence { get; set; }
        public int PreserveMeshArrayEdgesMode { get; set; }
    }

    /// <summary>Area, centroid and related values of a mesh (or closed planar curve) computed from its triangles.</summary>
    public class AreaMassProperties : IDisposable
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || mesh.Faces.Count == 0) return null;
            double area = 0; var c = new Vector3d(); var m2 = new double[3, 3];
            foreach (var t in mesh.Triangles())
            {
                var a = mesh.V[t.A]; var b = mesh.V[t.B]; var d = mesh.V[t.C]; double s = 0.5 * Vector3d.CrossProduct(b - a, d - a).Length; area += s; c += s * (Vector3d)((a + b + d) / 3.0);
                // second moments over the triangle: s/12 * (sum of v v^T + (sum v)(sum v)^T)
                var sum = (Vector3d)a + (Vector3d)b + (Vector3d)d;
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m2[i, j] += s / 12.0 * (a[i] * a[j] + b[i] * b[j] + d[i] * d[j] + sum[i] * sum[j]);
            }
            var r = new AreaMassProperties { Area = area, Centroid = area > 0 ? (Point3d)(c / area) : mesh.GetBoundingBox(true).Center };
            var cc = r.Centroid; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m2[i, j] -= area * cc[i] * cc[j];
            r.m_second = m2; return r;
        }
        double[,] m_second;

        /// <summary>Principal moments of inertia about the centroid, smallest first, with their axes.</summary>
        public bool CentroidCoordinatesPrincipalMomentsOfInertia(out double x, out Vector3d xaxis, out double y, out Vector3d yaxis, out double z, out Vector3d zaxis)
        {
            x = y = z = 0; xaxis = Vector3d.XAxis; yaxis = Vector3d.YAxis; zaxis = Vector3d.ZAxis; if (m_second == null) return false;
            double tr = m_second[0, 0] + m_second[1, 1] + m_second[2, 2]; var inertia = new double[3, 3];
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) inertia[i, j] = (i == j ? tr : 0) - m_second[i, j];
            var pairs = MeshBuild.SymmetricEigen(inertia).OrderBy(p => p.Item1).ToArray();
            x = pairs[0].Item1; xaxis = pairs[0].Item2; y = pairs[1].Item1; yaxis = pairs[1].Item2; z = pairs[2].Item1; zaxis = pairs[2].Item2; return true;
        }
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            // Area and centroid come from a polygon of 512 points sampled on the curve, so they
            // only approximate the values RhinoCommon integrates from the curve itself.
            var pts = MeshBuild.SampleCurve(closedPlanarCurve, 512); if (pts == null || pts.Count < 3) return null;
            if (Plane.FitPlaneToPoints(pts, out Plane pl) != PlaneFitResult.Success) return null;
            double area = 0, cx = 0, cy = 0; var uv = pts.Select(p => { pl.ClosestParameter(p, out double u, out double v); return new Point2d(u, v); }).ToList();
            for (int i = 0; i < uv.Count; i++) { var p = uv[i]; var q = uv[(i + 1) % uv.Count]; double cr = p.X * q.Y - q.X * p.Y; area += cr; cx += (p.X + q.X) * cr; cy += (p.Y + q.Y) * cr; }
            area *= 0.5; if (Math.Abs(area) < 1e-300) return null;
            return new AreaMassProperties { Area = Math.Abs(area), Centroid = pl.PointAt(cx / (6 * area), cy / (6 * area)) };
        }
        public void Dispose() { }
    }

    public partial class Mesh
    {
        internal readonly List<Point3d> V = new List<Point3d>();
        internal readonly List<MeshFace> F = new List<MeshFace>();
        internal readonly List<Vector3f> N = new List<Vector3f>();
        internal readonly List<Vector3f> FN = new List<Vector3f>();
        internal readonly List<Point2f> TC = new List<Point2f>();
        internal readonly List<Color> VC = new List<Color>();
        MeshTopology m_topo;
        BoxTree m_faceTree; int m_faceTreeVersion = -1;
        internal int Version;
        MeshVertexList m_vertices; MeshFaceList m_faces; MeshVertexNormalList m_normals; MeshFaceNormalList m_faceNormals;
        MeshTextureCoordinateList m_tc; MeshVertexColorList m_colors; MeshTopologyVertexList m_topoVertices; MeshTopologyEdgeList m_topoEdges;

        public Mesh() { }

        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices => m_vertices ?? (m_vertices = new MeshVertexList(this));
        public MeshFaceList Faces => m_faces ?? (m_faces = new MeshFaceList(this));
        public MeshVertexNormalList Normals => m_normals ?? (m_normals = new MeshVertexNormalList(this));
        public MeshFaceNormalList FaceNormals => m_faceNormals ?? (m_faceNormals = new MeshFaceNormalList(this));
        public MeshTextureCoordinateList TextureCoordinates => m_tc ?? (m_tc = new MeshTextureCoordinateList(this));
        public MeshVertexColorList VertexColors => m_colors ?? (m_colors = new MeshVertexColorList(this));
        public MeshTopologyVertexList TopologyVertices => m_topoVertices ?? (m_topoVertices = new MeshTopologyVertexList(this));
        public MeshTopologyEdgeList TopologyEdges => m_topoEdges ?? (m_topoEdges = new MeshTopologyEdgeList(this));

        /// <summary>Topology changes (vertex or face counts, face indices) drop the topology; moves only bump the version.</summary>
        internal void TopologyChanged() { m_topo = null; Version++; }
        internal void GeometryChanged() { Version++; }
        internal MeshTopology Topo => m_topo ?? (m_topo = new MeshTopology(this));
        /// <summary>Vertices are kept at single precision, as Rhino keeps them.</summary>
        internal Point3d Store(Point3d p) => (Point3d)(Point3f)p;
        public void DestroyTopology() { m_topo = null; }

        public override bool IsValid => V.Count > 0 && F.Count > 0 && F.All(f => f.IsValid(V.Count)) && V.All(p => p.IsValid);
        public bool IsClosed { get { if (F.Count == 0) return false; var t = Topo; for (int e = 0; e < t.E.Count; e++) if (t.EF[e].Count != 2) return false; return true; } }
        public int DisjointMeshCount => Components(true).Count;

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty; var used = UsedVertices(); for (int i = 0; i < V.Count; i++) if (used == null || used[i]) b.Union(V[i]); return b;
        }
        bool[] UsedVertices() { if (F.Count == 0) return null; var u = new bool[V.Count]; foreach (var f in F) for (int k = 0; k < 4; k++) if (f[k] >= 0 && f[k] < u.Length) u[f[k]] = true; return u; }

        public override bool Transform(Transform xform)
        {
            if (!xform.IsValid) return false;
            for (int i = 0; i < V.Count; i++) V[i] = Store(xform * V[i]);
            double det = xform.Determinant;
            var nx = NormalTransform(xform);
            for (int i = 0; i < N.Count; i++) { var n = nx * (Vector3d)N[i]; n.Unitize(); N[i] = (Vector3f)n; }
            if (det < 0) for (int i = 0; i < F.Count; i++) F[i] = F[i].Flip();
            if (FN.Count > 0) FaceNormals.ComputeFaceNormals();
            TopologyChanged(); return true;
        }
        static Transform NormalTransform(Transform x)
        {
            // cofactor matrix of the linear part: transforms normals for any invertible map
            var r = Geometry.Transform.Identity;
            r.M00 = x.M11 * x.M22 - x.M12 * x.M21; r.M01 = x.M12 * x.M20 - x.M10 * x.M22; r.M02 = x.M10 * x.M21 - x.M11 * x.M20;
            r.M10 = x.M21 * x.M02 - x.M22 * x.M01; r.M11 = x.M22 * x.M00 - x.M20 * x.M02; r.M12 = x.M20 * x.M01 - x.M21 * x.M00;
            r.M20 = x.M01 * x.M12 - x.M02 * x.M11; r.M21 = x.M02 * x.M10 - x.M00 * x.M12; r.M22 = x.M00 * x.M11 - x.M01 * x.M10;
            if (x.Determinant < 0) r = Geometry.Transform.Diagonal(-1, -1, -1) * r;
            return r;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();
        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.V.AddRange(V); m.F.AddRange(F); m.N.AddRange(N); m.FN.AddRange(FN); m.TC.AddRange(TC); m.VC.AddRange(VC);
            return CopyBaseTo(m);
        }

        public void Append(Mesh other)
        {
            if (other == null || ReferenceEquals(other, this) && F.Count == 0) return;
            if (ReferenceEquals(other, this)) other = other.DuplicateMesh();
            int vo = V.Count, vc0 = V.Count; bool hadNormals = N.Count == vc0, hadTc = TC.Count == vc0, hadColors = VC.Count == vc0 && vc0 > 0;
            bool keepN = (vc0 == 0 || hadNormals) && other.N.Count == other.V.Count;
            bool keepTc = (vc0 == 0 || hadTc) && other.TC.Count == other.V.Count;
            bool keepC = (vc0 == 0 || hadColors) && other.VC.Count == other.V.Count && other.VC.Count > 0;
            bool keepFn = FN.Count == F.Count && other.FN.Count == other.F.Count;
            V.AddRange(other.V);
            foreach (var f in other.F) F.Add(new MeshFace(f.A + vo, f.B + vo, f.C + vo, f.D + vo));
            if (keepN) N.AddRange(other.N); else N.Clear();
            if (keepTc) TC.AddRange(other.TC); else TC.Clear();
            if (keepC) VC.AddRange(other.VC); else VC.Clear();
            if (keepFn) FN.AddRange(other.FN); else FN.Clear();
            TopologyChanged();
        }
        public void Append(IEnumerable<Mesh> meshes) { foreach (var m in meshes) Append(m); }

        internal void SyncChannels()
        {
            if (N.Count != V.Count) N.Clear();
            if (TC.Count != V.Count) TC.Clear();
            if (VC.Count != V.Count) VC.Clear();
            if (FN.Count != F.Count) FN.Clear();
        }

        /// <summary>Keeps the vertices whose flag is set (in order) and remaps faces; faces that lose a corner go.</summary>
        internal void KeepVertices(bool[] keep)
        {
            var map = new int[V.Count]; int n = 0;
            for (int i = 0; i < V.Count; i++) map[i] = keep[i] ? n++ : -1;
            if (n == V.Count) return;
            for (int fi = F.Count - 1; fi >= 0; fi--)
            {
                var f = F[fi];
                if (map[f.A] < 0 || map[f.B] < 0 || map[f.C] < 0 || map[f.D] < 0) { F.RemoveAt(fi); if (FN.Count > fi) FN.RemoveAt(fi); continue; }
                F[fi] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            Filter(V, keep); if (N.Count == keep.Length) Filter(N, keep); if (TC.Count == keep.Length) Filter(TC, keep); if (VC.Count == keep.Length) Filter(VC, keep);
            SyncChannels(); TopologyChanged();
        }
        internal static void Filter<T>(List<T> list, bool[] keep) { int n = 0; for (int i = 0; i < list.Count; i++) if (keep[i]) list[n++] = list[i]; list.RemoveRange(n, list.Count - n); }

        internal void RemoveFaces(bool[] remove)
        {
            bool fn = FN.Count == F.Count; int n = 0;
            for (int i = 0; i < F.Count; i++) if (!remove[i]) { F[n] = F[i]; if (fn) FN[n] = FN[i]; n++; }
            F.RemoveRange(n, F.Count - n); if (fn) FN.RemoveRange(n, FN.Count - n); else FN.Clear();
            TopologyChanged();
        }

        public bool Compact()
        {
            var remove = new bool[F.Count]; bool any = false;
            for (int i = 0; i < F.Count; i++) if (!F[i].IsValid(V.Count)) { remove[i] = true; any = true; }
            if (any) RemoveFaces(remove);
            Vertices.CullUnused(); SyncChannels(); return true;
        }

        public bool RebuildNormals() { N.Clear(); FN.Clear(); FaceNormals.ComputeFaceNormals(); return Normals.ComputeNormals(); }

        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (vertexNormals) for (int i = 0; i < N.Count; i++) N[i] = -N[i];
            if (faceNormals) for (int i = 0; i < FN.Count; i++) FN[i] = -FN[i];
            if (faceOrientation) { for (int i = 0; i < F.Count; i++) F[i] = F[i].Flip(); TopologyChanged(); }
        }

        /// <summary>Orients faces consistently across each connected piece; returns the number of faces flipped.</summary>
        public int UnifyNormals()
        {
            var t = Topo; var seen = new bool[F.Count]; var flip = new bool[F.Count]; int flipped = 0;
            for (int s = 0; s < F.Count; s++)
            {
                if (seen[s] || t.FE[s].Length == 0) continue;
                var queue = new Queue<int>(); queue.Enqueue(s); seen[s] = true; var piece = new List<int>();
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue(); piece.Add(f);
                    foreach (int e in t.FE[f])
                    {
                        if (e < 0 || t.EF[e].Count != 2) continue;
                        int g = t.EF[e][0] == f ? t.EF[e][1] : t.EF[e][0]; if (seen[g]) continue;
                        bool same = t.EdgeDirection(f, e) == t.EdgeDirection(g, e);
                        flip[g] = flip[f] ^ same; seen[g] = true; queue.Enqueue(g);
                    }
                }
                // the majority orientation of each piece wins
                if (piece.Count(f => flip[f]) * 2 > piece.Count) foreach (int f in piece) flip[f] = !flip[f];
            }
            for (int i = 0; i < F.Count; i++) if (flip[i]) { flipped++; F[i] = F[i].Flip(); }
            if (flipped > 0) { TopologyChanged(); if (N.Count > 0) { N.Clear(); Normals.ComputeNormals(); } if (FN.Count > 0) FaceNormals.ComputeFaceNormals(); }
            return flipped;
        }

        // ---- welding -------------------------------------------------------------------

        internal Vector3d FaceNormal(int fi)
        {
            var f = F[fi]; Vector3d n;
            if (f.IsTriangle) n = Vector3d.CrossProduct(V[f.B] - V[f.A], V[f.C] - V[f.A]);
            else n = Vector3d.CrossProduct(V[f.C] - V[f.A], V[f.D] - V[f.B]);
            n.Unitize(); return n;
        }

        /// <summary>For each topology vertex, groups the faces around it: faces sharing an edge at the vertex are joined when <paramref name="join"/> says so.</summary>
        List<List<int>> CornerClusters(int tv, Func<int, int, int, bool> join)
        {
            var t = Topo; var faces = t.TF[tv]; var parent = new Dictionary<int, int>(); foreach (var f in faces) parent[f] = f;
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            foreach (int e in t.TE[tv])
            {
                var ef = t.EF[e];
                for (int i = 0; i < ef.Count; i++) for (int j = i + 1; j < ef.Count; j++)
                    if (parent.ContainsKey(ef[i]) && parent.ContainsKey(ef[j]) && join(ef[i], ef[j], e)) { int a = Find(ef[i]), b = Find(ef[j]); if (a != b) parent[a] = b; }
            }
            var groups = new Dictionary<int, List<int>>(); var order = new List<List<int>>();
            foreach (var f in faces) { int r = Find(f); if (!groups.TryGetValue(r, out var g)) { g = new List<int>(); groups[r] = g; order.Add(g); } g.Add(f); }
            return order;
        }

        int CloneVertex(int v)
        {
            V.Add(V[v]); if (N.Count == V.Count - 1) N.Add(N[v]); if (TC.Count == V.Count - 1) TC.Add(TC[v]); if (VC.Count == V.Count - 1) VC.Add(VC[v]);
            return V.Count - 1;
        }

        bool AngleJoin(int f, int g, double tol, bool inclusive)
        {
            double a = Vector3d.VectorAngle(FaceNormal(f), FaceNormal(g)); if (a == RhinoMath.UnsetValue) a = 0;
            return inclusive ? a <= tol : a < tol;
        }

        public bool Weld(double angleToleranceRadians)
        {
            if (F.Count == 0) return false;
            var t = Topo; int ntv = t.TtoV.Length; var faceCorners = F.ToArray();
            var vertexOf = new Dictionary<long, int>(PairKey.Comparer);
            for (int tv = 0; tv < ntv; tv++)
                foreach (var cluster in CornerClusters(tv, (f, g, e) => AngleJoin(f, g, angleToleranceRadians, true)))
                {
                    int keep = -1;
                    foreach (int fi in cluster) { var f = F[fi]; for (int k = 0; k < 4; k++) if (t.VtoT[f[k]] == tv) { if (keep < 0 || f[k] < keep) keep = f[k]; } }
                    foreach (int fi in cluster) vertexOf[((long)fi << 32) | (uint)tv] = keep;
                }
            for (int fi = 0; fi < F.Count; fi++)
            {
                var f = F[fi]; for (int k = 0; k < 4; k++) { if (vertexOf.TryGetValue(((long)fi << 32) | (uint)t.VtoT[f[k]], out int v)) f[k] = v; }
                F[fi] = f;
            }
            TopologyChanged(); Vertices.CullUnused(); N.Clear(); Normals.ComputeNormals(); if (FN.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }

        public bool Unweld(double angleToleranceRadians, bool modifyNormals) => SplitCorners((f, g, e) => AngleJoin(f, g, angleToleranceRadians, false), modifyNormals);

        public bool UnweldEdge(IEnumerable<int> edgeIndices, bool modifyNormals)
        {
            var cut = new HashSet<int>(edgeIndices); return SplitCorners((f, g, e) => !cut.Contains(e), modifyNormals);
        }

        /// <summary>Gives each face cluster around a topology vertex its own mesh vertex where clusters used to share one.</summary>
        bool SplitCorners(Func<int, int, int, bool> join, bool modifyNormals)
        {
            if (F.Count == 0) return false;
            var t = Topo; int ntv = t.TtoV.Length; var changes = new List<(int face, int corner, int v)>(); int next = V.Count;
            var clones = new List<int>();
            for (int tv = 0; tv < ntv; tv++)
            {
                var used = new HashSet<int>();
                foreach (var cluster in CornerClusters(tv, join))
                {
                    var map = new Dictionary<int, int>();
                    foreach (int fi in cluster)
                    {
                        var f = F[fi];
                        for (int k = 0; k < f.CornerCount; k++)
                        {
                            int v = f[k]; if (t.VtoT[v] != tv) continue;
                            if (!map.TryGetValue(v, out int nv)) { if (used.Add(v)) nv = v; else { nv = next++; clones.Add(v); } map[v] = nv; }
                            if (nv != v) changes.Add((fi, k, nv));
                        }
                    }
                }
            }
            foreach (int v in clones) CloneVertex(v);
            foreach (var c in changes) { var f = F[c.face]; if (f.IsTriangle && c.corner == 2) f.D = c.v; f[c.corner] = c.v; F[c.face] = f; }
            TopologyChanged();
            if (modifyNormals) { N.Clear(); Normals.ComputeNormals(); }
            return true;
        }

        // ---- pieces --------------------------------------------------------------------

        /// <summary>Connected face sets; through shared topology vertices when topological, else through shared mesh vertices.</summary>
        internal List<List<int>> Components(bool topological)
        {
            var parent = Enumerable.Range(0, V.Count).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            var vt = topological ? Topo.VtoT : null;
            int Key(int v) => topological ? vt[v] : v;
            if (topological) parent = Enumerable.Range(0, Topo.TtoV.Length).ToArray();
            foreach (var f in F) { if (!f.IsValid(V.Count)) continue; int a = Find(Key(f.A)); for (int k = 1; k < 4; k++) { int b = Find(Key(f[k])); if (a != b) parent[b] = a; } }
            var groups = new Dictionary<int, List<int>>(); var res = new List<List<int>>();
            for (int i = 0; i < F.Count; i++) { if (!F[i].IsValid(V.Count)) continue; int r = Find(Key(F[i].A)); if (!groups.TryGetValue(r, out var g)) { g = new List<int>(); groups[r] = g; res.Add(g); } g.Add(i); }
            return res;
        }

        /// <summary>A new mesh of the given faces with their vertices (in their original relative order) and per-vertex channels.</summary>
        internal Mesh SubMesh(IEnumerable<int> faces)
        {
            var m = new Mesh(); var map = new Dictionary<int, int>(); faces = faces.ToList();
            bool n = N.Count == V.Count, tc = TC.Count == V.Count, vc = VC.Count == V.Count && VC.Count > 0, fn = FN.Count == F.Count;
            foreach (int v in faces.SelectMany(fi => new[] { F[fi].A, F[fi].B, F[fi].C, F[fi].D }).Distinct().OrderBy(v => v)) Map(v);
            int Map(int v)
            {
                if (map.TryGetValue(v, out int r)) return r;
                r = m.V.Count; map[v] = r; m.V.Add(V[v]); if (n) m.N.Add(N[v]); if (tc) m.TC.Add(TC[v]); if (vc) m.VC.Add(VC[v]); return r;
            }
            foreach (int fi in faces) { var f = F[fi]; int a = Map(f.A), b = Map(f.B), c = Map(f.C); int d = f.IsTriangle ? c : Map(f.D); m.F.Add(new MeshFace(a, b, c, d)); if (fn) m.FN.Add(FN[fi]); }
            return m;
        }

        public Mesh[] SplitDisjointPieces()
        {
            var comps = Components(true); if (comps.Count <= 1) return new[] { DuplicateMesh() };
            return comps.Select(SubMesh).ToArray();
        }

        public Mesh[] ExplodeAtUnweldedEdges()
        {
            var t = Topo; var parent = Enumerable.Range(0, F.Count).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            for (int e = 0; e < t.E.Count; e++)
            {
                var ef = t.EF[e]; if (ef.Count < 2 || t.IsUnwelded(this, e)) continue;
                for (int i = 1; i < ef.Count; i++) { int a = Find(ef[0]), b = Find(ef[i]); if (a != b) parent[b] = a; }
            }
            var groups = new Dictionary<int, List<int>>(); var order = new List<List<int>>();
            for (int i = 0; i < F.Count; i++) { int r = Find(i); if (!groups.TryGetValue(r, out var g)) { g = new List<int>(); groups[r] = g; order.Add(g); } g.Add(i); }
            return order.Select(SubMesh).ToArray();
        }

        public Mesh[] Split(Plane plane) { var pieces = MeshBuild.SplitAlong(this, v => plane.DistanceTo(V[v])); return pieces.Length > 0 ? pieces : null; }
        public Mesh[] Split(Mesh mesh) => Split(new[] { mesh });
        /// <summary>The pieces on the sides of the splitters (null when they do not cut the mesh). The splitters are taken together: the faces that cross or touch them are cut along the zero
        /// of the signed distance to the nearest (the side given by its face normal at the closest point).</summary>
        public Mesh[] Split(IEnumerable<Mesh> meshes) { var pieces = SplitBy(meshes); return pieces.Length > 1 ? pieces : null; }
        internal Mesh[] SplitBy(IEnumerable<Mesh> splitters)
        {
            var s = new Mesh(); foreach (var m in splitters.Where(m => m != null)) s.Append(m);
            var tree = s.FaceTree(out var st); var d = V.Select(v => double.NaN).ToArray(); var near = V.Select(v => s.ClosestMeshPoint(v, RhinoMath.SqrtEpsilon) != null).ToArray();
            foreach (var a in Triangles())
            {
                var box = MeshBuild.TriangleBox(V[a.A], V[a.B], V[a.C]);
                if (!tree.Query(b => MeshBuild.Overlaps(b, box), j => !MeshBuild.TriTri(V[a.A], V[a.B], V[a.C], s.V[st[j].A], s.V[st[j].B], s.V[st[j].C], out _))) near[a.A] = near[a.B] = near[a.C] = true;
            }
            // the distance is given at the corners of the faces around those corners too, so that no face sharing a corner with the cut stays whole
            for (int f = 0; f < F.Count; f++)
                if (F[f].IsValid(V.Count) && Enumerable.Range(0, 4).Any(k => near[F[f][k]])) for (int k = 0; k < 4; k++) { int v = F[f][k]; var mp = s.ClosestMeshPoint(V[v], 0); d[v] = (V[v] - mp.Point) * s.FaceNormal(mp.FaceIndex); }
            return near.Contains(true) ? MeshBuild.SplitAlong(this, v => d[v]) : new[] { DuplicateMesh() };
        }
        public Mesh[] SplitWithProjectedPolylines(IEnumerable<PolylineCurve> curves, double tolerance) => SplitAlongPolylines(curves, tolerance);

        // ---- naked edges -----------------------------------------------------------------

        public Polyline[] GetNakedEdges()
        {
            var t = Topo; var outgoing = new Dictionary<int, List<int>>(); var from = new List<int>(); var to = new List<int>();
            for (int e = 0; e < t.E.Count; e++)
            {
                if (t.EF[e].Count != 1) continue;
                var p = t.E[e]; bool fwd = t.EdgeDirection(t.EF[e][0], e); int a = fwd ? p.I : p.J, b = fwd ? p.J : p.I;
                int id = from.Count; from.Add(a); to.Add(b);
                if (!outgoing.TryGetValue(a, out var l)) outgoing[a] = l = new List<int>(); l.Add(id);
            }
            if (from.Count == 0) return null;
            var used = new bool[from.Count]; var res = new List<Polyline>();
            for (int s = 0; s < from.Count; s++)
            {
                if (used[s]) continue;
                var chain = new List<int> { from[s] }; int cur = s;
                while (true)
                {
                    used[cur] = true; chain.Add(to[cur]);
                    if (to[cur] == chain[0]) break;
                    int next = -1; if (outgoing.TryGetValue(to[cur], out var l)) foreach (var c in l) if (!used[c]) { next = c; break; }
                    if (next < 0) break; cur = next;
                }
                if (chain[0] != chain[chain.Count - 1])
                {
                    // extend backwards for open chains
                    var incoming = true;
                    while (incoming)
                    {
                        incoming = false;
                        for (int c = 0; c < from.Count; c++) if (!used[c] && to[c] == chain[0]) { used[c] = true; chain.Insert(0, from[c]); incoming = true; break; }
                    }
                }
                res.Add(new Polyline(chain.Select(tv => (Point3d)t.Position(this, tv))));
            }
            return res.ToArray();
        }

        public bool[] GetNakedEdgePointStatus()
        {
            var t = Topo; var naked = t.Naked();
            if (!naked.Contains(true)) return null;
            var r = new bool[V.Count]; for (int i = 0; i < V.Count; i++) r[i] = naked[t.VtoT[i]]; return r;
        }

        public Mesh ExtractNonManifoldEdges(bool selective)
        {
            var t = Topo; var faces = new SortedSet<int>();
            for (int e = 0; e < t.E.Count; e++) if (t.EF[e].Count > 2) { if (selective) { foreach (var f in t.EF[e]) if (t.FE[f].Count(x => x >= 0 && t.EF[x].Count > 1) == 1) faces.Add(f); } else foreach (var f in t.EF[e]) faces.Add(f); }
            if (faces.Count == 0) return null;
            var m = SubMesh(faces); var rm = new bool[F.Count]; foreach (var f in faces) rm[f] = true; RemoveFaces(rm); Vertices.CullUnused(); return m;
        }

        /// <summary>Closing gaps between naked edges is kernel work; the stand-in reports failure.</summary>
        public bool HealNakedEdges(double distance) => false;

        /// <summary>
        /// Outline of the mesh seen along the plane normal: the faces turned towards the plane (or, when none are, away from it)
        /// are projected, welded by position, and their naked edges chained. Overlapping projected faces are not unioned.
        /// </summary>
        public Polyline[] GetOutlines(Plane plane)
        {
            var front = new List<int>(); var back = new List<int>();
            for (int i = 0; i < F.Count; i++) { if (!F[i].IsValid(V.Count)) continue; double d = FaceNormal(i) * plane.ZAxis; if (d > 1e-9) front.Add(i); else if (d < -1e-9) back.Add(i); }
            var use = front.Count >= back.Count ? front : back; if (use.Count == 0) return new Polyline[0];
            var flat = SubMesh(use); flat.Transform(Geometry.Transform.PlanarProjection(plane));
            flat.Vertices.CombineIdentical(true, true); flat.Faces.CullDegenerateFaces();
            return flat.GetNakedEdges() ?? new Polyline[0];
        }

        // ---- closest point ---------------------------------------------------------------

        internal IEnumerable<(int Face, int Tri, int A, int B, int C)> Triangles()
        {
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i]; if (!f.IsValid(V.Count) && !(f.A >= 0 && f.B >= 0 && f.C >= 0 && f.D >= 0 && f.A < V.Count && f.B < V.Count && f.C < V.Count && f.D < V.Count)) continue;
                yield return (i, 0, f.A, f.B, f.C);
                if (f.IsQuad) yield return (i, 1, f.A, f.C, f.D);
            }
        }

        internal BoxTree FaceTree(out List<(int Face, int Tri, int A, int B, int C)> tris)
        {
            if (m_faceTree == null || m_faceTreeVersion != Version || m_faceTreeTris == null)
            {
                m_faceTreeTris = Triangles().ToList();
                m_faceTree = new BoxTree(m_faceTreeTris.Select(t => MeshBuild.TriangleBox(V[t.A], V[t.B], V[t.C])).ToList());
                m_faceTreeVersion = Version;
            }
            tris = m_faceTreeTris; return m_faceTree;
        }
        List<(int Face, int Tri, int A, int B, int C)> m_faceTreeTris;

        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            if (F.Count == 0 || !testPoint.IsValid) return null;
            var tree = FaceTree(out var tris); double best = maximumDistance > 0 ? maximumDistance * maximumDistance : double.MaxValue; int bi = -1; Point3d bp = Point3d.Unset; double bu = 0, bv = 0, bw = 0;
            tree.Nearest(testPoint, ref best, i =>
            {
                var t = tris[i]; var q = MeshBuild.ClosestOnTriangle(testPoint, V[t.A], V[t.B], V[t.C], out double u, out double v, out double w);
                double d = q.DistanceToSquared(testPoint); if (d < best || bi < 0 && d <= best) { bi = i; bp = q; bu = u; bv = v; bw = w; }
                return d;
            });
            if (bi < 0) return null;
            var tri = tris[bi]; var mp = new MeshPoint { Mesh = this, FaceIndex = tri.Face, Point = bp };
            mp.T = tri.Tri == 0 ? new[] { bu, bv, bw, 0.0 } : new[] { bu, 0.0, bv, bw };
            mp.ComponentIndex = ComponentAt(tri, bu, bv, bw);
            return mp;
        }

        ComponentIndex ComponentAt((int Face, int Tri, int A, int B, int C) tri, double u, double v, double w)
        {
            const double eps = 1e-9; var t = Topo;
            if (u >= 1 - eps) return new ComponentIndex(ComponentIndexType.MeshTopologyVertex, t.VtoT[tri.A]);
            if (v >= 1 - eps) return new ComponentIndex(ComponentIndexType.MeshTopologyVertex, t.VtoT[tri.B]);
            if (w >= 1 - eps) return new ComponentIndex(ComponentIndexType.MeshTopologyVertex, t.VtoT[tri.C]);
            int a = -1, b = -1;
            if (w <= eps) { a = tri.A; b = tri.B; } else if (u <= eps) { a = tri.B; b = tri.C; } else if (v <= eps) { a = tri.C; b = tri.A; }
            if (a >= 0) { int e = t.EdgeIndex(t.VtoT[a], t.VtoT[b]); if (e >= 0) return new ComponentIndex(ComponentIndexType.MeshTopologyEdge, e); }
            return new ComponentIndex(ComponentIndexType.MeshFace, tri.Face);
        }

        public Point3d ClosestPoint(Point3d testPoint) { var mp = ClosestMeshPoint(testPoint, 0); return mp == null ? Point3d.Unset : mp.Point; }
        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
        {
            var mp = ClosestMeshPoint(testPoint, maximumDistance); pointOnMesh = mp == null ? Point3d.Unset : mp.Point; return mp == null ? -1 : mp.FaceIndex;
        }
        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, out Vector3d normalAtPoint, double maximumDistance)
        {
            var mp = ClosestMeshPoint(testPoint, maximumDistance);
            if (mp == null) { pointOnMesh = Point3d.Unset; normalAtPoint = Vector3d.Unset; return -1; }
            pointOnMesh = mp.Point; normalAtPoint = NormalAt(mp); return mp.FaceIndex;
        }
        public Point3d[] PullPointsToMesh(IEnumerable<Point3d> points) => points.Select(p => ClosestPoint(p)).Where(p => p.IsValid).ToArray();
        public PolylineCurve PullCurve(Curve curve, double tolerance)
        {
            var pts = MeshBuild.SampleCurve(curve, Math.Max(32, Math.Min(4096, (int)(MeshBuild.CurveLength(curve) / Math.Max(tolerance, 1e-6)) + 1)));
            if (pts == null || F.Count == 0) return null;
            var pulled = new List<Point3d>(); foreach (var p in pts) { var q = ClosestPoint(p); if (q.IsValid && (pulled.Count == 0 || pulled[pulled.Count - 1].DistanceTo(q) > 1e-12)) pulled.Add(q); }
            if (curve.IsClosed && pulled.Count > 2) pulled.Add(pulled[0]);
            return pulled.Count >= 2 ? new PolylineCurve(pulled) : null;
        }

        public Point3d PointAt(MeshPoint meshPoint) => meshPoint == null ? Point3d.Unset : PointAt(meshPoint.FaceIndex, meshPoint.T[0], meshPoint.T[1], meshPoint.T[2], meshPoint.T[3]);
        public Point3d PointAt(int faceIndex, double t0, double t1, double t2, double t3)
        {
            if (faceIndex < 0 || faceIndex >= F.Count) return Point3d.Unset; var f = F[faceIndex];
            if (f.IsTriangle) { t2 += t3; t3 = 0; }
            return (Point3d)(t0 * (Vector3d)V[f.A] + t1 * (Vector3d)V[f.B] + t2 * (Vector3d)V[f.C] + t3 * (Vector3d)V[f.D]);
        }
        public Vector3d NormalAt(MeshPoint meshPoint) => meshPoint == null ? Vector3d.Unset : NormalAt(meshPoint.FaceIndex, meshPoint.T[0], meshPoint.T[1], meshPoint.T[2], meshPoint.T[3]);
        public Vector3d NormalAt(int faceIndex, double t0, double t1, double t2, double t3)
        {
            if (faceIndex < 0 || faceIndex >= F.Count) return Vector3d.Unset; var f = F[faceIndex];
            if (N.Count != V.Count) return FaceNormal(faceIndex);
            if (f.IsTriangle) { t2 += t3; t3 = 0; }
            var n = t0 * (Vector3d)N[f.A] + t1 * (Vector3d)N[f.B] + t2 * (Vector3d)N[f.C] + t3 * (Vector3d)N[f.D];
            if (!n.Unitize()) n = FaceNormal(faceIndex); return n;
        }
        // ---- modelling -----------------------------------------------------------------

        /// <summary>Laplacian smoothing of the topology vertices (world axes, or tangential for Object).</summary>
        public bool Smooth(double smoothFactor, bool bXSmooth, bool bYSmooth, bool bZSmooth, bool bFixBoundaries, SmoothingCoordinateSystem coordinateSystem)
        {
            if (F.Count == 0) return false;
            var t = Topo; int ntv = t.TtoV.Length; var pos = new Point3d[ntv]; for (int i = 0; i < ntv; i++) pos[i] = t.Position(this, i);
            var naked = bFixBoundaries ? t.Naked() : new bool[ntv];
            for (int i = 0; i < ntv; i++)
            {
                if (naked[i] || t.TE[i].Count == 0) continue;
                var avg = new Vector3d(); foreach (int e in t.TE[i]) { var p = t.E[e]; avg += (Vector3d)pos[p.I == i ? p.J : p.I]; }
                avg /= t.TE[i].Count;
                Vector3d delta;
                if (coordinateSystem == SmoothingCoordinateSystem.Object && N.Count == V.Count)
                {
                    var n = (Vector3d)N[t.TtoV[i][0]]; var d = (Point3d)avg - pos[i]; delta = smoothFactor * (d - (d * n) * n);
                }
                else
                {
                    var d = (Point3d)avg - pos[i];
                    delta = smoothFactor * new Vector3d(bXSmooth ? d.X : 0, bYSmooth ? d.Y : 0, bZSmooth ? d.Z : 0);
                }
                var np = Store(pos[i] + delta); foreach (int v in t.TtoV[i]) V[v] = np;
            }
            GeometryChanged(); if (N.Count > 0) { N.Clear(); Normals.ComputeNormals(); }
            return true;
        }

        /// <summary>Collapses faces whose area is at most lessThanArea or at least greaterThanArea into their centroid.</summary>
        public int CollapseFacesByArea(double lessThanArea, double greaterThanArea)
        {
            var t = Topo; int ntv = t.TtoV.Length; var parent = Enumerable.Range(0, ntv).ToArray(); var moved = new Dictionary<int, Point3d>(); int count = 0;
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            for (int fi = 0; fi < F.Count; fi++)
            {
                var f = F[fi]; if (!f.IsValid(V.Count)) continue; double area = Faces.FaceArea(fi);
                if (!((lessThanArea > 0 && area <= lessThanArea) || (greaterThanArea > 0 && area >= greaterThanArea))) continue;
                int r = Find(t.VtoT[f.A]); bool fresh = true;
                for (int k = 0; k < f.CornerCount; k++) { int x = Find(t.VtoT[f[k]]); if (moved.ContainsKey(x)) fresh = false; }
                if (!fresh) continue;
                var c = Faces.GetFaceCenter(fi);
                for (int k = 1; k < f.CornerCount; k++) { int x = Find(t.VtoT[f[k]]); if (x != r) parent[x] = r; }
                moved[r] = c; count++;
            }
            if (count == 0) return 0;
            var rep = new int[ntv]; for (int i = 0; i < ntv; i++) rep[i] = t.TtoV[Find(i)][0];
            for (int v = 0; v < V.Count; v++) { int r = Find(t.VtoT[v]); if (moved.TryGetValue(r, out var c)) V[v] = Store(c); }
            for (int fi = 0; fi < F.Count; fi++)
            {
                var f = F[fi]; if (!f.IsValid(V.Count)) continue;
                for (int k = 0; k < 4; k++) { int r = Find(t.VtoT[f[k]]); if (moved.ContainsKey(r)) f[k] = rep[r]; }
                F[fi] = f;
            }
            TopologyChanged(); Faces.CullDegenerateFaces(); Vertices.CullUnused(); if (N.Count > 0) { N.Clear(); Normals.ComputeNormals(); }
            return count;
        }

        /// <summary>Triangulates, then collapses the shortest edges to their midpoints, or onto the border vertex (each neighbourhood once a pass), until at most desiredPolygonCount faces are left.</summary>
        public bool Reduce(int desiredPolygonCount, bool allowDistortion, int accuracy, bool normalizeSize, bool threaded)
        {
            // Only desiredPolygonCount is read here; allowDistortion, accuracy, normalizeSize and
            // threaded have no effect, while RhinoCommon passes them to its reducer.
            if (F.Count == 0 || desiredPolygonCount < 1) return false;
            if (F.Count > desiredPolygonCount) Faces.ConvertQuadsToTriangles();
            while (F.Count > desiredPolygonCount)
            {
                var t = Topo; var locked = new bool[t.TtoV.Length]; var into = Enumerable.Range(0, locked.Length).ToArray(); int left = F.Count;
                double Len(int e) => t.Position(this, t.E[e].I).DistanceTo(t.Position(this, t.E[e].J));
                var naked = t.Naked();
                bool Straight(int v) { var nb = t.TE[v].Where(x => t.EF[x].Count == 1).Select(x => (Point3d)t.Position(this, t.E[x].I == v ? t.E[x].J : t.E[x].I) - t.Position(this, v)).ToList(); return nb.Count == 2 && nb[0].IsParallelTo(nb[1]) == -1; }
                foreach (int e in Enumerable.Range(0, t.E.Count).OrderBy(Len))
                {
                    int a = t.E[e].I, b = t.E[e].J; if (left <= desiredPolygonCount) break; if (locked[a] || locked[b]) continue;
                    if (naked[b] && (!naked[a] || Straight(a))) (a, b) = (b, a);   // b goes: a border vertex stays, or slides along a straight run of the border onto its neighbour
                    if (naked[b] && (t.EF[e].Count != 1 || !Straight(b))) continue;
                    var ring = t.TE[a].Select(x => t.E[x].I == a ? t.E[x].J : t.E[x].I).ToList(); var ringB = t.TE[b].Select(x => t.E[x].I == b ? t.E[x].J : t.E[x].I).ToList();
                    if (ring.Intersect(ringB).Count() != t.EF[e].Count) continue;   // the collapse would fold the surface
                    Point3d pa = t.Position(this, a), pb = t.Position(this, b); var mid = Store(naked[a] ? pa : pa + 0.5 * (pb - pa));
                    Vector3d Nrm(int fi, bool moved) { var p = Enumerable.Range(0, 3).Select(k => t.VtoT[F[fi][k]]).Select(tv => moved && (tv == a || tv == b) ? mid : (Point3d)t.Position(this, tv)).ToArray(); return Vector3d.CrossProduct(p[1] - p[0], p[2] - p[0]); }
                    if (t.TF[a].Union(t.TF[b]).Except(t.EF[e]).Any(fi => Nrm(fi, true) * Nrm(fi, false) <= 0)) continue;   // ... or flip or flatten a face
                    foreach (int x in ring.Concat(ringB)) locked[x] = true;
                    foreach (int v in t.TtoV[a].Concat(t.TtoV[b])) V[v] = mid;
                    into[b] = a; left -= t.EF[e].Count;
                }
                if (left == F.Count) break;
                for (int i = 0; i < F.Count; i++) { var f = F[i]; for (int k = 0; k < 4; k++) { int tv = t.VtoT[f[k]]; if (into[tv] != tv) f[k] = t.TtoV[into[tv]][0]; } F[i] = f; }
                TopologyChanged(); Faces.CullDegenerateFaces(); Vertices.CullUnused();   // no stale vertex is left to stand for a topology vertex next pass
            }
            SyncChannels(); if (N.Count > 0) { N.Clear(); Normals.ComputeNormals(); }
            return true;
        }
        /// <summary>A copy in which triangles that share an edge are paired into convex quads, longest shared edges first; guides and target sizes are not followed.</summary>
        public Mesh QuadRemesh(QuadRemeshParameters parameters) => QuadRemesh(parameters, null);
        public Mesh QuadRemesh(QuadRemeshParameters parameters, IEnumerable<Curve> guideCurves)
        {
            if (F.Count == 0) return null;
            var m = DuplicateMesh(); var t = m.Topo; var quadOf = new MeshFace?[F.Count]; var gone = new bool[F.Count];
            double Len(int e) => t.Position(m, t.E[e].I).DistanceTo(t.Position(m, t.E[e].J));
            double Longest(int f) => t.FE[f].Where(e => e >= 0).Max(Len);
            var pairs = Enumerable.Range(0, t.E.Count).Where(e => t.EF[e].Count == 2 && F[t.EF[e][0]].IsTriangle && F[t.EF[e][1]].IsTriangle && t.EdgeDirection(t.EF[e][0], e) != t.EdgeDirection(t.EF[e][1], e));
            foreach (int e in pairs.OrderByDescending(e => Len(e) / Math.Max(Longest(t.EF[e][0]), Longest(t.EF[e][1]))).ToList())
            {
                int f = t.EF[e][0], g = t.EF[e][1]; if (quadOf[f] != null || gone[f] || quadOf[g] != null || gone[g]) continue;
                int k = Array.IndexOf(t.FE[f], e), kg = Array.IndexOf(t.FE[g], e);
                var q = new MeshFace(F[f][(k + 2) % 3], F[f][k], F[g][(kg + 2) % 3], F[f][(k + 1) % 3]);
                var n = Vector3d.CrossProduct(V[q.C] - V[q.A], V[q.D] - V[q.B]);
                if (Enumerable.Range(0, 4).Any(i => Vector3d.CrossProduct(V[q[(i + 1) % 4]] - V[q[i]], V[q[(i + 2) % 4]] - V[q[(i + 1) % 4]]) * n <= 0)) continue;
                quadOf[f] = q; gone[g] = true;
            }
            m.F.Clear(); m.FN.Clear();
            for (int i = 0; i < F.Count; i++) if (!gone[i]) m.F.Add(quadOf[i] ?? F[i]);
            m.TopologyChanged(); m.N.Clear(); m.Normals.ComputeNormals(); return m;
        }
        /// <summary>
        /// Always null in this stub, unlike RhinoCommon, which returns a displaced copy of the
        /// mesh.
        /// </summary>
        public Mesh WithDisplacement(MeshDisplacementInfo displacement) => null;
        /// <summary>
        /// Always null in this stub, unlike RhinoCommon, which returns a copy with softened edges.
        /// </summary>
        public Mesh WithEdgeSoftening(double softeningRadius, bool chamfer, bool faceted, bool force, double angleThreshold) => null;

        // ---- creation ------------------------------------------------------------------

        /// <summary>Each side is its own grid of quads (sharp edges).</summary>
        public static Mesh CreateFromBox(BoundingBox bbox, int xCount, int yCount, int zCount)
        {
            if (!bbox.IsValid) return null; var box = new Box(bbox); xCount = Math.Max(1, xCount); yCount = Math.Max(1, yCount); zCount = Math.Max(1, zCount);
            var c = box.GetCorners(); var m = new Mesh();
            void Side(Point3d o, Point3d px, Point3d py, int nx, int ny)
            {
                int s = m.V.Count;
                for (int j = 0; j <= ny; j++) for (int i = 0; i <= nx; i++) { double u = (double)i / nx, v = (double)j / ny; m.V.Add(m.Store(o + u * (px - o) + v * (py - o))); m.TC.Add(new Point2f(u, v)); }
                for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++) { int a = s + j * (nx + 1) + i; m.F.Add(new MeshFace(a, a + 1, a + nx + 2, a + nx + 1)); }
            }
            Side(c[0], c[3], c[1], yCount, xCount); Side(c[4], c[5], c[7], xCount, yCount);
            Side(c[0], c[1], c[4], xCount, zCount); Side(c[1], c[2], c[5], yCount, zCount);
            Side(c[2], c[3], c[6], xCount, zCount); Side(c[3], c[0], c[7], yCount, zCount);
            m.Normals.ComputeNormals(); return m;
        }

        public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
        {
            if (!sphere.IsValid || xCount < 3 || yCount < 2) return null;
            var pl = sphere.EquatorialPlane; double r = sphere.Radius; var m = new Mesh();
            m.V.Add(m.Store(pl.PointAt(0, 0, -r)));
            for (int j = 1; j < yCount; j++) { double phi = -Math.PI / 2 + Math.PI * j / yCount; for (int i = 0; i < xCount; i++) { double th = 2 * Math.PI * i / xCount; m.V.Add(m.Store(pl.PointAt(r * Math.Cos(phi) * Math.Cos(th), r * Math.Cos(phi) * Math.Sin(th), r * Math.Sin(phi)))); } }
            int top = m.V.Count; m.V.Add(m.Store(pl.PointAt(0, 0, r)));
            int Ring(int j, int i) => 1 + (j - 1) * xCount + ((i % xCount) + xCount) % xCount;
            for (int i = 0; i < xCount; i++) m.F.Add(new MeshFace(0, Ring(1, i + 1), Ring(1, i)));
            for (int j = 1; j < yCount - 1; j++) for (int i = 0; i < xCount; i++) m.F.Add(new MeshFace(Ring(j, i), Ring(j, i + 1), Ring(j + 1, i + 1), Ring(j + 1, i)));
            for (int i = 0; i < xCount; i++) m.F.Add(new MeshFace(Ring(yCount - 1, i), Ring(yCount - 1, i + 1), top));
            m.Normals.ComputeNormals(); return m;
        }

        /// <summary>Closed planar polygon by ear clipping in its best-fit plane.</summary>
        public static Mesh CreateFromClosedPolyline(Polyline polyline)
        {
            if (polyline == null || !polyline.IsClosed || polyline.Count < 4) return null;
            var pts = polyline.Take(polyline.Count - 1).ToList(); var tris = MeshBuild.EarClip(pts); if (tris == null) return null;
            var m = new Mesh(); foreach (var p in pts) m.V.Add(m.Store(p)); foreach (var t in tris) m.F.Add(new MeshFace(t.Item1, t.Item2, t.Item3));
            m.Normals.ComputeNormals(); return m;
        }

        /// <summary>Delaunay triangulation of the points in the plane; constraining edges are not supported (null).</summary>
        public static Mesh CreateFromTessellation(IEnumerable<Point3d> points, IEnumerable<IEnumerable<Point3d>> edges, Plane plane, bool allowNewVertices)
        {
            // allowNewVertices is never read, so only the given points become vertices;
            // RhinoCommon honours both this flag and the constraining edges.
            if (edges != null && edges.Any(e => e != null && e.Any())) return null;
            var pts = points.ToList(); var uv = pts.Select(p => { plane.ClosestParameter(p, out double u, out double v); return new Point2d(u, v); }).ToList();
            var tris = MeshBuild.Delaunay(uv); if (tris == null || tris.Count == 0) return null;
            var m = new Mesh(); foreach (var p in pts) m.V.Add(m.Store(p)); foreach (var t in tris) m.F.Add(new MeshFace(t.Item1, t.Item2, t.Item3));
            m.Normals.ComputeNormals(); return m;
        }

        /// <summary>The SubD's control net as a mesh (vertex i is SubD vertex id i + 1).</summary>
        public static Mesh CreateFromSubDControlNet(SubD subd)
        {
            var net = subd?.ControlNetMesh; if (net == null) return null;
            var m = net.DuplicateMesh(); m.TC.Clear();
            for (int i = 0; i < m.V.Count; i++) { var v = subd.Vertices.Find(i + 1); if (v != null) m.V[i] = m.Store(v.ControlNetPoint); }
            m.TopologyChanged(); m.N.Clear(); m.Normals.ComputeNormals(); return m;
        }

        /// <summary>
        /// One mesh per face: an untrimmed face is sampled on a grid of its domain, with at least GridMinCount quads, edges no longer than
        /// MaximumEdgeLength and turns of at most GridAngle; a planar trimmed face is triangulated from its outer loop.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null || !brep.IsValid) return null; var mp = meshingParameters ?? MeshingParameters.Default;
            return brep.m_faces.Select(f => f.m_trimmed ? LoopMesh(f, mp) : GridMesh(f, mp, f.OrientationIsReversed)).Where(m => m != null).ToArray();
        }
        public static Mesh CreateFromSurface(Surface surface) => CreateFromSurface(surface, MeshingParameters.Default);
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters meshingParameters) => surface == null || !surface.IsValid ? null : GridMesh(surface, meshingParameters ?? MeshingParameters.Default, false);
        static Mesh GridMesh(Surface s, MeshingParameters mp, bool reversed)
        {
            int nu = GridCount(s, 0, mp), nv = GridCount(s, 1, mp); var a = s.Domain(0); var b = s.Domain(1); var m = new Mesh();
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) { m.V.Add(m.Store(s.PointAt(a.ParameterAt((double)i / nu), b.ParameterAt((double)j / nv)))); m.TC.Add(new Point2f((double)i / nu, (double)j / nv)); }
            for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) { int c = j * (nu + 1) + i; var f = new MeshFace(c, c + 1, c + nu + 2, c + nu + 1); m.F.Add(reversed ? f.Flip() : f); }
            m.Normals.ComputeNormals(); return m;
        }
        /// <summary>Quads along a direction: the most that the length, turning and count rules ask for on three isocurves.</summary>
        static int GridCount(Surface s, int dir, MeshingParameters mp)
        {
            var d = s.Domain(dir); var o = s.Domain(1 - dir); int n = (int)Math.Ceiling(Math.Sqrt(Math.Max(1, mp.GridMinCount))); const int k = 32;
            foreach (double c in new[] { 0, 0.5, 1 })
            {
                var p = Enumerable.Range(0, k + 1).Select(i => dir == 0 ? s.PointAt(d.ParameterAt((double)i / k), o.ParameterAt(c)) : s.PointAt(o.ParameterAt(c), d.ParameterAt((double)i / k))).ToList();
                double len = 0, turn = 0;
                for (int i = 1; i <= k; i++) { len += p[i - 1].DistanceTo(p[i]); double ang = i > 1 ? Vector3d.VectorAngle(p[i - 1] - p[i - 2], p[i] - p[i - 1]) : 0; if (ang != RhinoMath.UnsetValue) turn += ang; }
                if (mp.MaximumEdgeLength > 0) n = Math.Max(n, (int)Math.Ceiling(len / mp.MaximumEdgeLength));
                if (mp.GridAngle > 0) n = Math.Max(n, (int)Math.Ceiling(turn / mp.GridAngle));
            }
            return Math.Min(n, 512);
        }
        static Mesh LoopMesh(BrepFace face, MeshingParameters mp)
        {
            var loop = face.OuterLoop?.To3dCurve(); if (loop == null) return null;
            var pts = MeshBuild.SampleCurve(loop, Math.Max(64, mp.MaximumEdgeLength > 0 ? (int)Math.Ceiling(loop.GetLength() / mp.MaximumEdgeLength) : 0)); pts.Add(pts[0]);
            var m = CreateFromClosedPolyline(new Polyline(pts)); if (m == null) return null;
            var d0 = face.Domain(0); var d1 = face.Domain(1); var n = face.NormalAt(d0.Mid, d1.Mid);
            if (m.FaceNormal(0) * n < 0 != face.OrientationIsReversed) { m.Flip(true, true, true); } return m;
        }
        /// <summary>The SubD's control net stands for its limit surface.</summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => CreateFromSubDControlNet(subd);
        public static Mesh[] CreateBooleanSplit(IEnumerable<Mesh> meshesToSplit, IEnumerable<Mesh> meshSplitters) => meshesToSplit?.Where(m => m != null).SelectMany(m => m.SplitBy(meshSplitters)).ToArray();
    }

    /// <summary>Topology vertices (mesh vertices grouped by identical single-precision location) and edges.</summary>
    internal sealed class MeshTopology
    {
        public readonly int[] VtoT;
        public readonly int[][] TtoV;
        public readonly List<IndexPair> E = new List<IndexPair>();
        public readonly List<List<int>> EF = new List<List<int>>();
        public readonly int[][] FE;
        public readonly List<int>[] TE, TF;
        readonly Dictionary<long, int> m_lookup = new Dictionary<long, int>(PairKey.Comparer);
        /// <summary>For each topology vertex, whether it lies on a naked edge (an edge of one face).</summary>
        public bool[] Naked() { var n = new bool[TtoV.Length]; for (int e = 0; e < E.Count; e++) if (EF[e].Count == 1) n[E[e].I] = n[E[e].J] = true; return n; }

        public MeshTopology(Mesh m)
        {
            m_mesh = m; int nv = m.V.Count; VtoT = new int[nv]; var map = new Dictionary<Point3f, int>(); var groups = new List<List<int>>();
            for (int i = 0; i < nv; i++)
            {
                var key = (Point3f)m.V[i];
                if (!map.TryGetValue(key, out int t)) { t = groups.Count; map[key] = t; groups.Add(new List<int>()); }
                VtoT[i] = t; groups[t].Add(i);
            }
            TtoV = groups.Select(g => g.ToArray()).ToArray();
            TE = new List<int>[TtoV.Length]; TF = new List<int>[TtoV.Length];
            for (int i = 0; i < TtoV.Length; i++) { TE[i] = new List<int>(); TF[i] = new List<int>(); }
            FE = new int[m.F.Count][];
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                var f = m.F[fi]; int n = f.CornerCount;
                if (f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0 || f.A >= nv || f.B >= nv || f.C >= nv || f.D >= nv) { FE[fi] = new int[0]; continue; }
                FE[fi] = new int[n]; var seen = new HashSet<int>();
                for (int k = 0; k < n; k++)
                {
                    int a = VtoT[f[k]], b = VtoT[f[(k + 1) % n]];
                    if (seen.Add(a)) TF[a].Add(fi);
                    if (a == b) { FE[fi][k] = -1; continue; }
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (!m_lookup.TryGetValue(key, out int e))
                    {
                        e = E.Count; m_lookup[key] = e; E.Add(new IndexPair(a, b)); EF.Add(new List<int>()); TE[a].Add(e); TE[b].Add(e);
                    }
                    if (!EF[e].Contains(fi)) EF[e].Add(fi);
                    FE[fi][k] = e;
                }
            }
        }
        public int EdgeIndex(int a, int b) { long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a; return m_lookup.TryGetValue(key, out int e) ? e : -1; }
        public Point3f Position(Mesh m, int tv) => (Point3f)m.V[TtoV[tv][0]];
        /// <summary>True when face f runs along edge e from I to J.</summary>
        public bool EdgeDirection(int f, int e) { int k = Array.IndexOf(FE[f], e); return k >= 0 && VtoT[FaceCorner(f, k)] == E[e].I; }
        int FaceCorner(int f, int k) => m_mesh.F[f][k];
        readonly Mesh m_mesh;
        /// <summary>An edge is unwelded when its faces do not all use the same pair of mesh vertices.</summary>
        public bool IsUnwelded(Mesh m, int e)
        {
            var ef = EF[e]; if (ef.Count < 2) return false; (int, int)? first = null;
            foreach (int f in ef)
            {
                var face = m.F[f]; int n = face.CornerCount, k = Array.IndexOf(FE[f], e); int a = face[k], b = face[(k + 1) % n];
                var pair = a < b ? (a, b) : (b, a);
                if (first == null) first = pair; else if (first.Value != pair) return true;
            }
            return false;
        }
    }
}
