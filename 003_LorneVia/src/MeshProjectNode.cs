/*
 * Grasshopper component that projects a mesh onto one or more collider meshes along a direction
 * using MeshUtils.Project. It then rebuilds the projected mesh's normals before output.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;
namespace LorneVia
{
  public class MeshProjectNode : GH_Component
  {
    public MeshProjectNode() : base("Mesh project", "MProj", "Project a mesh onto a set of others", CallavoCat.Callavo, CallavoCat.MeshTools) {
    }
    
    #region Inputs
    private int m_inOriginalMesh;
    private int m_inColliders;
    private int m_inDirection;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) {
      m_inOriginalMesh = pManager.AddMeshParameter("Original mesh", "m", "Mesh to project", GH_ParamAccess.item);
      m_inColliders = pManager.AddMeshParameter("Colliders", "c", "Mesh to project onto", GH_ParamAccess.list);
      // The direction defaults to straight down along negative Z.
      m_inDirection = pManager.AddVectorParameter("Direction", "d", "Projection direction", GH_ParamAccess.item, -Vector3d.ZAxis);
    }
    #endregion

    #region Outputs
    private int m_outMesh;

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) {
      m_outMesh = pManager.AddMeshParameter("Proj", "p", "Projected mesh", GH_ParamAccess.item);
    }
    #endregion

    #region Solve
    protected override void SolveInstance(IGH_DataAccess DA) {
      // Params
      Mesh inOriginalMesh = null;
      List<Mesh> inColliders = new List<Mesh>();
      Vector3d dir = -Vector3d.ZAxis;

      DA.GetDataList(m_inColliders, inColliders);
      // Colliders are checked first; an empty list stops with an error before the mesh and
      // direction are read.
      if (inColliders.Count == 0) {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cannot project without colliders");
        return;
      }
      DA.GetData(m_inDirection,ref dir);
      DA.GetData(m_inOriginalMesh,ref inOriginalMesh);

      // The result is used directly below, so normals are rebuilt on whatever Project returns.
      var projMesh = MeshUtils.Project(inOriginalMesh, inColliders, dir);

      // Rebuild normals after projecting

      projMesh.RebuildNormals();

      // Outputs the projected mesh after RebuildNormals has recomputed its normals for the moved
      // vertices.
      DA.SetData(m_outMesh, projMesh);
    }
    #endregion

    protected override System.Drawing.Bitmap Icon => Icons.MeshProjIcon;

    public override Guid ComponentGuid => new Guid("67454D69-8A90-43E3-A21A-5A41057B0BFC");
  }
}
