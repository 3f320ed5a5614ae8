/*
 * Grasshopper component that builds a loft mesh through a list of profile curves with
 * MeshUtils.CreateLoft. The sample count per curve and the number of loft steps come from inputs
 * with defaults 30 and 5. The resulting mesh is its only output.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
  public class MeshLoftNode : GH_Component
  {
    public MeshLoftNode() : base("Mesh loft", "MLoft", "Create a loft for a mesh", CallavoCat.Callavo, CallavoCat.MeshTools) {
    }

    #region Inputs
    private int m_inSectionCrvs;
    private int m_inSamples;
    private int m_inSteps;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) {
      m_inSectionCrvs = pManager.AddCurveParameter("Profiles", "crvs", "The profile curves for the loft", GH_ParamAccess.list);
      m_inSamples = pManager.AddIntegerParameter("Samples", "sa", "Number of sampeles for the curve", GH_ParamAccess.item, 30);
      m_inSteps = pManager.AddIntegerParameter("Steps", "st", "Number of steps for the loft", GH_ParamAccess.item, 5);
    }
    #endregion

    #region Outputs
    private int m_outMesh;

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) {
      m_outMesh = pManager.AddMeshParameter("Loft", "l", "Generated loft mesh", GH_ParamAccess.item);
    }
    #endregion

    #region Solve
    protected override void SolveInstance(IGH_DataAccess DA) {
      // Params
      List<Curve> crvs = new List<Curve>();
      // These match the registered defaults, and each successful GetData overwrites them.
      int samples = 30;
      int steps = 5;

      // Get input
      DA.GetDataList(m_inSectionCrvs, crvs);
      DA.GetData(m_inSamples, ref samples);
      DA.GetData(m_inSteps, ref steps);

      // The curves go to CreateLoft in the order the list input delivers them.
      Mesh mesh = MeshUtils.CreateLoft(crvs, samples, steps);

      DA.SetData(m_outMesh, mesh);
    }
    #endregion

    protected override System.Drawing.Bitmap Icon => Icons.MeshLoftIcon;

    public override Guid ComponentGuid => new Guid("0494b84e-75a5-4909-9d03-13ded1211337");
  }
}
