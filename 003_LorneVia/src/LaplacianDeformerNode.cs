/*
 * Grasshopper component that moves a region of a mesh around a picked vertex by dx, dy and dz
 * using a LaplacianDeformer. It outputs the deformed mesh and the handle vertices for preview. The
 * input point is resolved to a nearby topology vertex. The deformer is built and initialised only
 * when a string key of mesh counts, vertex index and region sizes changes. Otherwise the cached
 * instance is reset with the incoming mesh. The cached deformer lives across solves and is
 * disposed whenever it is replaced or its Init fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
  /// <summary> 
  ///   Laplacian smoothing mesh deformer
  /// </summary>
  public class LaplacianDeformerNode : GH_Component
  {
    public LaplacianDeformerNode() : base("Laplacian deformer", "LaplDef", "Deform portions of mesh moving a point", CallavoCat.Callavo, CallavoCat.MeshTools) {
    }

    #region Inputs
    private int m_inMesh;
    private int m_inVertex;
    /// <summary>
    /// Region sizes are integers with defaults 15 for the handle and 35 for the unconstrained
    /// region; both go to the LaplacianDeformer constructor and into the cache key.
    /// </summary>
    private int m_inHandleRgnSize;
    private int m_inUnconstrainedSize;
    private int m_inDx;
    private int m_inDy;
    private int m_inDz;
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) {
      m_inMesh = pManager.AddMeshParameter("Mesh", "m", "Mesh to deform", GH_ParamAccess.item);
      m_inVertex = pManager.AddPointParameter("Vertex", "v", "Near point to a vertex", GH_ParamAccess.item);
      // Adv
      m_inHandleRgnSize = pManager.AddIntegerParameter("Handle size", "hs", "Size of handle", GH_ParamAccess.item, 15);
      pManager[m_inHandleRgnSize].Optional = true;
      m_inUnconstrainedSize = pManager.AddIntegerParameter("Unconstrained size", "us", "Size of unconstrained region", GH_ParamAccess.item, 35);
      pManager[m_inUnconstrainedSize].Optional = true;

      m_inDx = pManager.AddNumberParameter("Dx", "dx", "Move along x", GH_ParamAccess.item, 0.0);
      m_inDy = pManager.AddNumberParameter("Dy", "dy", "Move along y", GH_ParamAccess.item, 0.0);
      m_inDz = pManager.AddNumberParameter("Dz", "dz", "Move along z", GH_ParamAccess.item, 0.0);
    }
    #endregion

    #region Outputs
    private int m_outMesh;
    private int m_outHandlePoints;

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) {
      m_outMesh = pManager.AddMeshParameter("Mesh", "om", "Deformed mesh", GH_ParamAccess.item);
      m_outHandlePoints = pManager.AddPointParameter("Handle", "h", "Handle points", GH_ParamAccess.list);
    }
    #endregion

    /// <summary>
    /// The cache starts with an empty key and no deformer, so the first solve with a mesh always
    /// builds one.
    /// </summary>
    LaplacianDeformer m_cacheDeformer;
    string m_hashDeformer = "";


    #region Solve
    protected override void SolveInstance(IGH_DataAccess DA) {
      // Params
      Mesh inMesh = null;
      Point3d inVertex = Point3d.Unset;
      int handlReg = 0;
      int unconsReg = 0;

      // Get input
      DA.GetData(m_inMesh, ref inMesh);
      DA.GetData(m_inVertex, ref inVertex);
      DA.GetData(m_inHandleRgnSize, ref handlReg);
      DA.GetData(m_inUnconstrainedSize, ref unconsReg);


      // Find vertex idx
      if (inMesh != null && inMesh.Faces.QuadCount > 0) {
        inMesh.Faces.ConvertQuadsToTriangles();
      }
      int vtxIdx = -1;

      // The search is limited to distance 1.0; beyond that no point is returned and vtxIdx stays
      // -1.
      MeshPoint closestPoint = inMesh?.ClosestMeshPoint(inVertex, 1.0);
      if (closestPoint != null) {
        // Every branch yields a topology vertex index, whether the hit is on a vertex, an edge or
        // a face.
        switch (closestPoint.ComponentIndex.ComponentIndexType) {
          case ComponentIndexType.MeshTopologyVertex:
            vtxIdx = closestPoint.ComponentIndex.Index;
            break;
          // Picks the nearer endpoint of the hit edge; on a tie J wins because the test is strict.
          case ComponentIndexType.MeshTopologyEdge:
            IndexPair topEdge = inMesh.TopologyEdges.GetTopologyVertices(closestPoint.ComponentIndex.Index);
            if (inVertex.DistanceTo(inMesh.TopologyVertices[topEdge.I]) <
              inVertex.DistanceTo(inMesh.TopologyVertices[topEdge.J])) {
              vtxIdx = topEdge.I;
            } else {
              vtxIdx = topEdge.J;
            }

            break;
          // Picks the nearest of the hit face's topology vertices.
          case ComponentIndexType.MeshFace:

            var faceVtx = inMesh.Faces.GetTopologicalVertices(closestPoint.ComponentIndex.Index);
            double distClosest = Double.MaxValue;
            foreach (int fv in faceVtx) {
              var measDist = inVertex.DistanceTo(inMesh.TopologyVertices[fv]);
              if (measDist < distClosest) {
                distClosest = measDist;
                vtxIdx = fv;
              }
            }
            break;
        }
      }

      double dx = 0;
      double dy = 0;
      double dz = 0;
      DA.GetData(m_inDx, ref dx);
      DA.GetData(m_inDy, ref dy);
      DA.GetData(m_inDz, ref dz);
      // Create deformer

      Mesh deformedMesh = null;
      if (inMesh != null) {
        // Generate deformer if necessary
        string hash = GetHashCode(inMesh, vtxIdx, handlReg, unconsReg);
        if (m_hashDeformer != hash || m_cacheDeformer == null) {
          m_cacheDeformer?.Dispose();
          m_cacheDeformer = new LaplacianDeformer(inMesh, handlReg, unconsReg);
          // Init takes a mesh vertex index, so the topology vertex maps to its first mesh vertex;
          // -1 is passed through unchanged.
          bool initok = m_cacheDeformer.Init(vtxIdx < 0 ? vtxIdx : inMesh.TopologyVertices.MeshVertexIndices(vtxIdx)[0]);
          // On failure the deformer is released and the key is left as it was, so the next solve
          // tries again.
          if (initok) {
            m_hashDeformer = hash;
          } else {
            m_cacheDeformer.Dispose();
            m_cacheDeformer = null;
          }
        } else {
          m_cacheDeformer.ResetMesh(inMesh);
        }

        if (m_cacheDeformer != null) {
          // do def
          m_cacheDeformer.Deform(dx, dy, dz, out deformedMesh);

          // Get points for preview
          int[] handleVtx;
          int[] unconstVtx;
          int nullDisplColor = -1;
          // Only handleVtx feeds the preview output; its entries index inMesh.Vertices.
          m_cacheDeformer.GetVerticesInfo(out handleVtx, out unconstVtx, out nullDisplColor);

          List<Point3d> handPts = new List<Point3d>();
          foreach (int hp in handleVtx) {
            handPts.Add(inMesh.Vertices[hp]);
          }
          DA.SetDataList(m_outHandlePoints, handPts);
        }
      }

      // deformedMesh is still null when there is no mesh or when the deformer could not be
      // initialised.
      DA.SetData(m_outMesh, deformedMesh);
    }
    #endregion

    /// <summary>
    /// Builds the cache key from counts and settings only; vertex positions do not affect it.
    /// </summary>
    private string GetHashCode(Mesh mesh, int vtxIdx, int handleSz, int unconstrainedSz) {
      string hash = mesh.Vertices.Count.ToString() + "_";
      hash += mesh.Faces.Count.ToString() + "_";
      hash += mesh.TopologyEdges.Count.ToString() + "_";
      hash += vtxIdx.ToString() + "_";
      hash += handleSz.ToString() + "_";
      hash += unconstrainedSz.ToString() + "_";
      return hash;
    }

    protected override System.Drawing.Bitmap Icon => Icons.LaplacianDeformerIcon;

    public override Guid ComponentGuid => new Guid("2a283ce2-92a8-4447-8d6f-ee9f79c5f39c");
  }
}
