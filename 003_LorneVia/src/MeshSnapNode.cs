/*
 * Grasshopper component that snaps a source mesh onto a target mesh. It uses MeshUtils.Snap for a
 * single pass or MeshUtils.IterativeSnap for a given number of passes. Both calls take a weight, a
 * search distance, a raycast or closest-point mode and a smoothing flag. The snapped copy of the
 * source is the single output.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
  public class MeshSnapNode : GH_Component
  {
    public MeshSnapNode() : base("Mesh snap", "SnapM", "Snap a mesh to another", CallavoCat.Callavo, CallavoCat.MeshTools) {
    }

    #region Inputs
    private int m_inWeight;
    private int m_inSrcMesh;
    private int m_inTargetMesh;
    private int m_inMaxDistance;
    private int m_inSmooth;
    private int m_inRaycast;
    private int m_inIterations;
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) {
      m_inSrcMesh = pManager.AddMeshParameter("Source mesh", "src", "Mesh to snap", GH_ParamAccess.item);
      m_inTargetMesh = pManager.AddMeshParameter("Target mesh", "tgt", "Target mesh to snap to", GH_ParamAccess.item);
      // Defaults are weight 0.75, distance 20, closest-point mode, smoothing on and zero
      // iterations.
      m_inWeight = pManager.AddNumberParameter("Weight", "w", "Weight for distance control", GH_ParamAccess.item, 0.75);
      m_inMaxDistance = pManager.AddNumberParameter("Max distance", "maxd", "Maximum distance for the search", GH_ParamAccess.item, 20.0);
      m_inRaycast = pManager.AddBooleanParameter("Raycast", "rc", "IF true use raycasting, if fasle closest point", GH_ParamAccess.item, false);
      m_inSmooth = pManager.AddBooleanParameter("Smooth", "s", "Smooth after snapping", GH_ParamAccess.item, true);
      // Zero selects the single-pass Snap; any other value is passed to IterativeSnap as the pass
      // count.
      m_inIterations = pManager.AddIntegerParameter("Iterations", "it", "Number of snapping iterations (use zero to disable)", GH_ParamAccess.item, 0);
    }
    #endregion

    #region Outputs
    private int m_outMesh;

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) {
      m_outMesh = pManager.AddMeshParameter("mesh", "sm", "Snapped mesh", GH_ParamAccess.item);
    }
    #endregion

    #region Solve
    
    protected override void SolveInstance(IGH_DataAccess DA) {
      // Params
      Mesh srcMesh = null;
      Mesh tgtMesh = null;
      DA.GetData(m_inSrcMesh, ref srcMesh);
      DA.GetData(m_inTargetMesh, ref tgtMesh);

      bool raycast = false;
      bool smooth = true;
      double maxDist = 20;
      double weight = 0.75;

      DA.GetData(m_inWeight, ref weight);
      DA.GetData(m_inSmooth, ref smooth);
      DA.GetData(m_inRaycast, ref raycast);
      DA.GetData(m_inMaxDistance, ref maxDist);

      int snapIter = 0;
      DA.GetData(m_inIterations, ref snapIter);
      // The snap calls take the mesh by ref, so they act on this duplicate rather than the mesh
      // read from the input.
      srcMesh = srcMesh.DuplicateMesh(); // work on a copy of the input mesh
      // With the default of 0 iterations this single Snap call runs once.
      if (snapIter == 0) {
        int numSnapped = MeshUtils.Snap(tgtMesh, ref srcMesh, maxDist, raycast, weight, smooth);
      } else {
        MeshUtils.IterativeSnap(tgtMesh, ref srcMesh, maxDist, raycast, weight, smooth, snapIter);
      }

      // Outputs the duplicate after snapping, whichever snap call ran.
      DA.SetData(m_outMesh, srcMesh);
    }

    #endregion

    protected override System.Drawing.Bitmap Icon => Icons.SnapMeshIcon;

    public override Guid ComponentGuid => new Guid("f5619eb6-1d89-4f75-9c61-9dff8de87bf4");
  }
}
