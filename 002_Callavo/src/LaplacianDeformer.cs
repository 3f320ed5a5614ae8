/*
 * Wraps a native Laplacian mesh deformer session, identified by m_meshId, around a Rhino mesh. A
 * caller constructs it with a mesh, calls one Init overload to upload the triangles, select the
 * handle and unconstrained vertices and prepare the solve, then calls Deform as often as needed;
 * Dispose deletes the native session. Each Deform moves the handle natively, asks which vertices
 * were solved, fetches their new positions and writes them into a duplicate mesh, so the input
 * mesh is never changed and vertices outside both sets keep their positions. The list-based Deform
 * writes into a copy of the original unwelded mesh, spreading each solved vertex to its unwelded
 * copies.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;

namespace Callavo
{
  public class LaplacianDeformer : System.IDisposable
  {
    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshInit")]
    public static extern int bkLaplacianMeshInit(
      float[] vertices,
      int vertexCount,
      int[] triangles,
      int triangleCount, ref int meshId);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshSelectHandle")]
    public static extern int bkLaplacianMeshSelectHandle(
      int meshId, int handleVtxIdx, int handleRegionSize,
      int unconstrainedRegionSize, ref int outHandleCount,
      ref int outUnconstrainedCount);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshSelectRegion")]
    public static extern int bkLaplacianMeshSelectRegion(int meshId, 
      int[] handleVertices,
      int handleRegionSize, int boundaryBeginIndex,
      int[] unconstrinedVertices, 
      int unconstrainedRegionSize);
    
    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshVtxInfo")]
    public static extern int bkLaplacianMeshVtxInfo(int meshId,
      int[] handleIndices,
      int[] unconstrainedIndices, 
      ref int boundaryBeginIndex);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshPrepareDeform")]
    public static extern int bkLaplacianMeshPrepareDeform(int meshId);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshMoveHandle")]
    public static extern int bkLaplacianMeshMoveHandle(int meshId, 
      float dx, float dy, float dz);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshMoveVertices")]
    public static extern int bkLaplacianMeshMoveVertices(int meshId,
      int[] indices,
      float[] xyz, int numVertices);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshTransformHandle")]
    public static extern int bkLaplacianMeshTransformHandle(int meshId, 
      float[] trfMatrix);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshGetDeformedVertices")]
    public static extern int bkLaplacianMeshGetDeformedVertices(int meshId,
      int[] vtxIndices, int vtxCount,
      float[] xyz);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkLaplacianMeshDelete")]
    public static extern int bkLaplacianMeshDelete(int meshId);

    public Mesh InputMesh => m_mesh;

    /// <summary>
    /// Position of the handle vertex in the undeformed m_mesh; Unset until Init(int) has chosen a
    /// handle, since only that overload sets m_handleVtxIdx.
    /// </summary>
    public Point3d HandleLocation
    {
      get
      {
        if (m_mesh != null && m_handleVtxIdx != -1)
          return m_mesh.Vertices[m_handleVtxIdx];
        return Point3d.Unset;
      }
    }

    /// <summary>
    /// Sizes passed to bkLaplacianMeshSelectHandle by Init(int); the first constructor sets both to
    /// 0.
    /// </summary>
    int m_handleRegionSize = 15;
    int m_unconstrainedRegionSize = 35;

    int m_handleVtxIdx = -1;

    int m_meshId = -1;

    Mesh m_mesh;
    Mesh m_originalMesh;

    int m_boundaryStartIdx = -1;

    List<int> m_constrainedVertices;
    List<int> m_unconstrainedVertices;

    /// <summary>
    /// Vertex counts that size the buffers for bkLaplacianMeshVtxInfo; -1 until an Init sets them,
    /// and GetVerticesInfo or Deform before then fail because new int[-1] throws OverflowException.
    /// </summary>
    int m_outHandleCount = -1;
    int m_outUnconstrainedCount = -1;

    /// <summary>
    /// Maps a vertex index in m_mesh to its indices in m_originalMesh; used only by the list-based
    /// Deform.
    /// </summary>
    Dictionary<int, List<int>> m_mapToUnwelded;

    /// <summary>
    /// Needed for the list-based Deform, which writes into m_originalMesh through the map; the
    /// other constructor leaves both null.
    /// </summary>
    public LaplacianDeformer(Mesh mesh, Mesh originalMesh, 
      Dictionary<int, List<int>> map)
    {
      m_mesh = mesh;
      m_handleRegionSize = 0;
      m_unconstrainedRegionSize = 0;      
      m_originalMesh = originalMesh;
      m_mapToUnwelded = map;
    }

    public LaplacianDeformer(Mesh mesh, int handleSz, int unconstrainedSz)
    {
      m_mesh = mesh;
      m_handleRegionSize = handleSz;
      m_unconstrainedRegionSize = unconstrainedSz;
    }

    /// <summary>
    /// Lets the native side grow the handle and unconstrained regions around one vertex; any
    /// nonzero status aborts and returns false.
    /// </summary>
    public bool Init(int handleVtxIdx)
    {
      if (m_mesh == null)
        return false;

      if (handleVtxIdx < 0 || handleVtxIdx >= m_mesh.Vertices.Count)
        return false;


      var vertices = m_mesh.Vertices.ToFloatArray();
      // true splits quads, so the native side always receives a triangle list.
      var triangles = m_mesh.Faces.ToIntArray(true);

      m_handleVtxIdx = handleVtxIdx;
      // Reset so the native init writes a fresh id through ref.
      m_meshId = -1;
      int res = LaplacianDeformer.bkLaplacianMeshInit(
        vertices,
        vertices.Length / 3,
        triangles,
        triangles.Length,
        ref m_meshId);

      if (res != 0)
        return false;

      // The native side fills in the counts of handle and unconstrained vertices it selected.
      m_outHandleCount = -1;
      m_outUnconstrainedCount = -1;
      res = LaplacianDeformer.bkLaplacianMeshSelectHandle(
        m_meshId,
        m_handleVtxIdx,
        m_handleRegionSize,
        m_unconstrainedRegionSize,
        ref m_outHandleCount,
        ref m_outUnconstrainedCount);

      if (res != 0)
        return false;

      res = LaplacianDeformer.bkLaplacianMeshPrepareDeform(m_meshId);

      if (res != 0)
        return false;

      return true;
    }

    /// <summary>
    /// Uses caller-chosen vertex sets instead of native region growing; both lists must be
    /// non-empty.
    /// </summary>
    public bool Init(List<int> constrainedVertices,
      List<int> unconstrainedVertices, int boundaryStartIdx = -1)
    {
      if (m_mesh == null || constrainedVertices.Count == 0 || 
        unconstrainedVertices.Count == 0)
        return false;
      
      CM_Mesh cm = new CM_Mesh();
      // When the mesh has quads and CM_Mesh accepts it, m_mesh is replaced by its triangulated
      // form, which every later m_mesh-based Deform then copies.
      if (m_mesh.Faces.QuadCount > 0 && cm.Init(m_mesh, false))
      {
        cm.ConvertQuadsToTriangles(true);
        m_mesh = cm.GetMesh(true);
      }

      var vertices = m_mesh.Vertices.ToFloatArray();
      var triangles = m_mesh.Faces.ToIntArray(true);

      m_meshId = -1;
      int res = LaplacianDeformer.bkLaplacianMeshInit(
        vertices, vertices.Length / 3, triangles,
        triangles.Length, ref m_meshId);

      if (res != 0)
        return false;

      // Copies are kept so later changes to the caller's lists do not affect the stored sets.
      m_constrainedVertices = new List<int>(constrainedVertices);
      m_boundaryStartIdx = boundaryStartIdx;
      m_unconstrainedVertices = new List<int>(unconstrainedVertices);

      // Counts come from the caller's lists here rather than from the native side.
      m_outHandleCount = constrainedVertices.Count;
      m_outUnconstrainedCount = unconstrainedVertices.Count;

      LaplacianDeformer.bkLaplacianMeshSelectRegion(m_meshId,
        constrainedVertices.ToArray(), constrainedVertices.Count,
        boundaryStartIdx, unconstrainedVertices.ToArray(),
        unconstrainedVertices.Count);

      res = LaplacianDeformer.bkLaplacianMeshPrepareDeform(m_meshId);

      if (res != 0)
        return false;

      return true;
    }

    /// <summary>
    /// Returns the native session's handle and unconstrained vertex indices, plus where the
    /// boundary starts.
    /// </summary>
    public bool GetVerticesInfo(out int[] handleIndices, out int[] unconstrainedIndices, out int boundaryBeginIndex)
    {
      handleIndices = new int[m_outHandleCount];
      unconstrainedIndices = new int[m_outUnconstrainedCount];
      boundaryBeginIndex = -1;

      int res = LaplacianDeformer.bkLaplacianMeshVtxInfo(m_meshId,
                handleIndices, unconstrainedIndices, ref boundaryBeginIndex);

      if (res != 0)
        return false;

      return true;
    }

    /// <summary>
    /// Replaces only the managed mesh; the native session keeps its vertices, and later Deform
    /// calls apply native indices to this mesh as they stand.
    /// </summary>
    public bool ResetMesh(Mesh mesh)
    {
      m_mesh = mesh;
      
      return true;
    }

    /// <summary>
    /// Translates the handle by (dx, dy, dz), narrowed to float, and returns a copy of m_mesh with
    /// the solved positions applied.
    /// </summary>
    public bool Deform(double dx, double dy, double dz, out Mesh outMesh)
    {
      outMesh = null;

      int res1 = LaplacianDeformer.bkLaplacianMeshMoveHandle(m_meshId,
        (float)dx, (float)dy, (float)dz);

      if (res1 != 0)
        return false;

      int[] handleIndices = new int[m_outHandleCount];
      int[] unconstrainedIndices = new int[m_outUnconstrainedCount];
      int boundaryBeginIndex = -1;

      int res2 = LaplacianDeformer.bkLaplacianMeshVtxInfo(m_meshId,
                handleIndices, unconstrainedIndices, ref boundaryBeginIndex);

      if (res2 != 0)
        return false;


      float[] deformedHandleXYZ = new float[handleIndices.Length * 3];
      float[] deformedUnconstrainedXYZ = new float[unconstrainedIndices.Length * 3];

      // Duplicating leaves m_mesh undeformed, so each call deforms from the same base mesh rather
      // than from the last result.
      outMesh = m_mesh.DuplicateMesh();

      int res3 = LaplacianDeformer.bkLaplacianMeshGetDeformedVertices(m_meshId,
        handleIndices, handleIndices.Length, deformedHandleXYZ);

      int res4 = LaplacianDeformer.bkLaplacianMeshGetDeformedVertices(m_meshId,
        unconstrainedIndices, unconstrainedIndices.Length, 
        deformedUnconstrainedXYZ);

      if (res3 != 0 || res4 != 0)
      {
        outMesh = null;
        return false;
      }

      for (int i = 0; i < handleIndices.Length; i++)
      {
        int idx = handleIndices[i];
        // Positions are packed x, y, z per vertex; the i = 2 entry reads floats 6, 7 and 8.
        int offset = i * 3;
        var pt = new Point3f(
          deformedHandleXYZ[offset],
          deformedHandleXYZ[offset + 1],
          deformedHandleXYZ[offset + 2]);
        outMesh.Vertices.SetVertex(idx, pt);
      }

      for (int i = 0; i < unconstrainedIndices.Length; i++)
      {
        int idx = unconstrainedIndices[i];
        int offset = i * 3;
        var pt = new Point3f(
          deformedUnconstrainedXYZ[offset],
          deformedUnconstrainedXYZ[offset + 1],
          deformedUnconstrainedXYZ[offset + 2]);
        outMesh.Vertices.SetVertex(idx, pt);
      }

      return true;
    }
    /// <summary>
    /// Applies a full transform to the handle instead of a translation.
    /// </summary>
    public bool Deform(Transform trf, out Mesh outMesh)
    {
      outMesh = null;

      float[] trfMatrix = new float[4 * 3];
      // Packs the upper 3 x 4 of the transform row-major: trf[1,3], the Y translation, goes to
      // index 1 * 4 + 3 = 7. The bottom row is dropped.
      for (int row = 0; row < 3; row++)
        for (int col = 0; col < 4; col++)
          trfMatrix[row * 4 + col] = (float)trf[row, col];

      int res1 = LaplacianDeformer.bkLaplacianMeshTransformHandle(m_meshId,
        trfMatrix);

      if (res1 != 0)
        return false;

      int[] handleIndices = new int[m_outHandleCount];
      int[] unconstrainedIndices = new int[m_outUnconstrainedCount];
      int boundaryBeginIndex = -1;

      int res2 = LaplacianDeformer.bkLaplacianMeshVtxInfo(m_meshId,
                handleIndices, unconstrainedIndices, ref boundaryBeginIndex);

      if (res2 != 0)
        return false;


      float[] deformedHandleXYZ = new float[handleIndices.Length * 3];
      float[] deformedUnconstrainedXYZ = new float[unconstrainedIndices.Length * 3];

      outMesh = m_mesh.DuplicateMesh();

      int res3 = LaplacianDeformer.bkLaplacianMeshGetDeformedVertices(m_meshId,
        handleIndices, handleIndices.Length, deformedHandleXYZ);

      int res4 = LaplacianDeformer.bkLaplacianMeshGetDeformedVertices(m_meshId,
        unconstrainedIndices, unconstrainedIndices.Length,
        deformedUnconstrainedXYZ);

      if (res3 != 0 || res4 != 0)
      {
        outMesh = null;
        return false;
      }

      for (int i = 0; i < handleIndices.Length; i++)
      {
        int idx = handleIndices[i];
        int offset = i * 3;
        var pt = new Point3f(
          deformedHandleXYZ[offset],
          deformedHandleXYZ[offset + 1],
          deformedHandleXYZ[offset + 2]);
        outMesh.Vertices.SetVertex(idx, pt);
      }

      for (int i = 0; i < unconstrainedIndices.Length; i++)
      {
        int idx = unconstrainedIndices[i];
        int offset = i * 3;
        var pt = new Point3f(
          deformedUnconstrainedXYZ[offset],
          deformedUnconstrainedXYZ[offset + 1],
          deformedUnconstrainedXYZ[offset + 2]);
        outMesh.Vertices.SetVertex(idx, pt);
      }

      return true;
    }

    /// <summary>
    /// Moves chosen vertices to absolute positions, pairing handlePositions[i] with moveIndices[i];
    /// the list counts must match.
    /// </summary>
    public bool Deform(List<Point3d> handlePositions, List<int> moveIndices, out Mesh outMesh)
    {
      outMesh = null;
      if (handlePositions.Count != moveIndices.Count)
        return false;

      float[] handlePositionsF = new float[handlePositions.Count * 3];
      for (int i = 0; i < handlePositions.Count; i++)
      {
        handlePositionsF[i * 3] = (float)handlePositions[i].X;
        handlePositionsF[i * 3 + 1] = (float)handlePositions[i].Y;
        handlePositionsF[i * 3 + 2] = (float)handlePositions[i].Z;
      }
      

      int res1 = LaplacianDeformer.bkLaplacianMeshMoveVertices(
          m_meshId,
          moveIndices.ToArray(),
          handlePositionsF,
          handlePositions.Count);

      if (res1 != 0)
        return false;

      int[] handleIndices = new int[m_outHandleCount];
      int[] unconstrainedIndices = new int[m_outUnconstrainedCount];
      int boundaryBeginIndex = -1;

      int res2 = LaplacianDeformer.bkLaplacianMeshVtxInfo(m_meshId,
                handleIndices, unconstrainedIndices, ref boundaryBeginIndex);

      if (res2 != 0)
        return false;


      float[] deformedHandleXYZ = new float[handleIndices.Length * 3];
      float[] deformedUnconstrainedXYZ = new float[unconstrainedIndices.Length * 3];

      // The result is built on the unwelded original, so the first constructor must have supplied
      // m_originalMesh and the map.
      outMesh = m_originalMesh.DuplicateMesh();

      int res3 = LaplacianDeformer.bkLaplacianMeshGetDeformedVertices(m_meshId,
        handleIndices, handleIndices.Length, deformedHandleXYZ);

      int res4 = LaplacianDeformer.bkLaplacianMeshGetDeformedVertices(m_meshId,
        unconstrainedIndices, unconstrainedIndices.Length,
        deformedUnconstrainedXYZ);

      if (res3 != 0 || res4 != 0)
      {
        outMesh = null;
        return false;
      }

      for (int i = 0; i < handleIndices.Length; i++)
      {
        int idx = handleIndices[i];
        int offset = i * 3;
        var deformed = new Point3f(
          deformedHandleXYZ[offset],
          deformedHandleXYZ[offset + 1],
          deformedHandleXYZ[offset + 2]);
        // Every solved index must be a key in the map, or the dictionary indexer throws
        // KeyNotFoundException; each welded vertex fans out to all of its unwelded copies.
        var unweldedIndices = m_mapToUnwelded[idx];
        foreach(int unwIdx in unweldedIndices)
        {
          outMesh.Vertices.SetVertex(unwIdx, deformed);
        }
      }

      for (int i = 0; i < unconstrainedIndices.Length; i++)
      {        
        int idx = unconstrainedIndices[i];
        int offset = i * 3;
        var deformed = new Point3f(
          deformedUnconstrainedXYZ[offset],
          deformedUnconstrainedXYZ[offset + 1],
          deformedUnconstrainedXYZ[offset + 2]);
        var unweldedIndices = m_mapToUnwelded[idx];
        foreach(int unwIdx in unweldedIndices)
          outMesh.Vertices.SetVertex(unwIdx, deformed);
      }

      return true;
    }


    /// <summary>
    /// The id is reset only when the native delete succeeds, so a failed delete leaves it set and a
    /// later Dispose tries again.
    /// </summary>
    public void Dispose()
    {
      if (m_meshId != -1)
      {
        int res = LaplacianDeformer.bkLaplacianMeshDelete(m_meshId);
        if (res == 0)
          m_meshId = -1;
      }
    }
  }

  
}
