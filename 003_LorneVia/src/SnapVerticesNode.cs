using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

using Callavo;

namespace LorneVia
{
  /// <summary>
  /// Snap mesh vertices to a line
  /// </summary>
  public class SnapVerticesNode : GH_Component
  {
    // fields for inputs
    private int m_inMesh = -1;
    /// <summary>
    /// Indices of the curve and distance inputs are set during registration.
    /// </summary>
    private int m_inCurve = -1;
    private int m_inDistance = -1;

    // fields for outputs
    private int m_outMesh = -1;

    /// <summary>
    /// Component that snaps the mesh vertices closest to a curve onto that curve, within a
    /// distance.
    /// </summary>
    public SnapVerticesNode()
    : base("Snap vertices", "SnapV",
           "Snap the closest vertices to a line",
           CallavoCat.Callavo, CallavoCat.MeshTools)
    { }

    /// <summary>
    /// Registers the input for this component
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      m_inMesh = pManager.AddMeshParameter(
        "mesh", "m", "Mesh to snap", GH_ParamAccess.item
      );
      m_inCurve = pManager.AddCurveParameter(
        "curve", "crv", "Curve to use for snapping", GH_ParamAccess.item
      );
      m_inDistance = pManager.AddNumberParameter(
        "distance", "d", "Snapping distance", GH_ParamAccess.item, 10
      );
    }

    /// <summary>
    /// Registers the output for this component
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      m_outMesh = pManager.AddMeshParameter(
        "mesh", "m", "Snapped mesh", GH_ParamAccess.item
      );
    }

    /// <summary>
    /// This is the method that actually does the work.
    /// </summary>
    /// <param name="DA">
    /// The DA object can be used to retrieve data from
    /// input parameters and to store data in output parameters.
    /// </param>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      Mesh mesh = null;
      Curve crv = null;
      double dist = 10;

      DA.GetData(m_inMesh, ref mesh);
      DA.GetData(m_inCurve, ref crv);
      DA.GetData(m_inDistance, ref dist);

      // Snapping edits the mesh in place, so it works on a copy to keep the input mesh untouched.
      Mesh snapMesh = mesh.DuplicateMesh();
      bool result = MeshUtils.EdgeSnap(snapMesh, crv, dist);

      // When EdgeSnap reports false, no output is set and the output stays empty.
      if (result) DA.SetData(m_outMesh, snapMesh);
    }

    /// <summary>
    /// Provides an Icon for every component that will be visible in the
    /// User Interface, returning null here will assign a default Icon.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Icons.SnapVerticesIcon;

    /// <summary>
    /// Each component must have a unique Guid to identify it. It is vital this
    /// doesn't change otherwise old ghx files that use the old ID will not be
    /// able to find this component and will produce an error.
    /// </summary>
    public override Guid ComponentGuid
      => new Guid("f955c973-dea3-447f-b575-51d73cc8d935");
  }
}
