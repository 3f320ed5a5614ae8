/*
 * Grasshopper component that carries texture coordinates from a source mesh over to a target mesh
 * through GradingUtils.GradeUvs, anchored at a snap point. SolveInstance reads the seven inputs
 * and passes them straight to that call; the resulting mesh is the only output.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
  /// <summary>
  ///   Grade a texture from a source to a target mesh.
  /// </summary>
  public class GradeTextureNode : GH_Component
  {
    public GradeTextureNode() : base("Grade texture", "GradeTex", "Grade a texture to a given surface", CallavoCat.Callavo, CallavoCat.LastTools) {
    }

    #region Inputs
    private int m_inSrc;
    private int m_inTgt;
    private int m_inPoint;
    private int m_inCanvasSize;
    private int m_inMaxDistance;

    private int m_inRelax;
    private int m_inIterations;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) {
      m_inSrc = pManager.AddMeshParameter("Source", "src", "Source mesh to grade the UVs from", GH_ParamAccess.item);
      m_inTgt = pManager.AddMeshParameter("Target", "tgt", "Target mesh to grade the UVs to", GH_ParamAccess.item);
      m_inPoint = pManager.AddPointParameter("Snap point", "snpt", "Point to use to snap the grading", GH_ParamAccess.item);
      m_inCanvasSize = pManager.AddNumberParameter("Canvas size", "cnvsz", "Size of the target UV canvas", GH_ParamAccess.item);
      // Maximum distance defaults to 50 and iterations to 5; relaxation is on by default.
      m_inMaxDistance = pManager.AddNumberParameter("Max distance", "maxdist", "Maximum distance for the grading", GH_ParamAccess.item, 50);
      // Adv options
      m_inRelax = pManager.AddBooleanParameter("Relax", "rlx", "If true use relaxation", GH_ParamAccess.item, true);
      m_inIterations = pManager.AddIntegerParameter("Iterations", "it", "Number of iterations of the algorithm", GH_ParamAccess.item, 5);
    }
    #endregion

    #region Outputs
    private int m_outMesh;

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) {
      m_outMesh = pManager.AddMeshParameter("Mesh", "mesh", "", GH_ParamAccess.item);
    }
    #endregion

    #region Solve
    protected override void SolveInstance(IGH_DataAccess DA) {
      // Params
      Mesh srcMesh = null;
      Mesh tgtMesh = null;
      Point3d clickPt = Point3d.Unset;
      // Each successful GetData overwrites these initial values. The registered parameter defaults
      // (50 distance, 5 iterations, relaxation on) are what reach the call, not the 10 written
      // here.
      double tgtCnvSize = 300;
      double maxDist = 50;
      int iterationCount = 10;
      bool relaxationOn = true;

      // Get input
      DA.GetData(m_inSrc, ref srcMesh);
      DA.GetData(m_inTgt, ref tgtMesh);
      // Stays Point3d.Unset if no point is read.
      DA.GetData(m_inPoint, ref clickPt);
      DA.GetData(m_inCanvasSize, ref tgtCnvSize);
      DA.GetData(m_inMaxDistance, ref maxDist);
      DA.GetData(m_inRelax, ref relaxationOn);
      DA.GetData(m_inIterations, ref iterationCount);

      // Argument order differs from input order: the iteration count comes before the relaxation
      // flag, and the maximum distance comes last.
      var gradedMesh = GradingUtils.GradeUvs(srcMesh, tgtMesh, clickPt, tgtCnvSize, iterationCount, relaxationOn, maxDist);

      DA.SetData(m_outMesh, gradedMesh);
    }

    #endregion

    protected override System.Drawing.Bitmap Icon => Icons.GradeUvIcon;

    public override Guid ComponentGuid => new Guid("369086b8-6ee1-42f3-b414-1a5edc0a52a4");
  }
}
