using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

using Callavo;

namespace LorneVia
{
  /// <summary>
  /// Component that relaxes a mesh against a reference mesh, within a distortion range, for a set
  /// number of steps.
  /// </summary>
  public class RelaxByDistortionNode : GH_Component
  {
    // fields for inputs
    private int m_inMesh = -1;
    private int m_inReferenceMesh = -1;
    private int m_inMinDistance = -1;
    private int m_inMaxDistance = -1;
    private int m_inSteps = -1;

    // fields for outputs
    private int m_outMesh = -1;

    public RelaxByDistortionNode()
    : base(
      "Relax by distortion", "Relax",
      "Relax a mesh based on the distortion from a reference",
      CallavoCat.Callavo, CallavoCat.MeshTools
    )
    { }

    /// <summary>
    /// Listed in the secondary and obscure exposure groups, so the toolbar shows it less
    /// prominently.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.secondary |
                                            GH_Exposure.obscure;

    /// <summary>
    /// Registers the input for this component
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      m_inMesh = pManager.AddMeshParameter(
        "mesh", "m", "Mesh to relax", GH_ParamAccess.item
      );
      m_inReferenceMesh = pManager.AddMeshParameter(
        "reference", "ref", "Reference to use for the relaxation",
        GH_ParamAccess.item
      );
      // The min and max distortion inputs have no registered default, so they must be supplied.
      // The 0.7 and 2.0 locals below only fill in when GetData finds no value.
      m_inMinDistance = pManager.AddNumberParameter(
        "min distortion", "mind", "Min distortion allowed for the relaxation",
        GH_ParamAccess.item
      );
      m_inMaxDistance = pManager.AddNumberParameter(
        "max distortion", "maxd", "Max distortion allowed for the relaxation",
        GH_ParamAccess.item
      );
      // The steps input defaults to 5 when left unconnected.
      m_inSteps = pManager.AddIntegerParameter(
        "steps", "s", "Number of relaxation steps", GH_ParamAccess.item, 5
      );
    }

    /// <summary>
    /// Registers the output for this component
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      m_outMesh = pManager.AddMeshParameter(
        "out mesh", "out", "Relaxed mesh", GH_ParamAccess.item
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
      Mesh refMesh = null;
      double minDist = 0.7;
      double maxDist = 2.0;
      int steps = 5;

      DA.GetData(m_inMesh, ref mesh);
      DA.GetData(m_inReferenceMesh, ref refMesh);
      DA.GetData(m_inMinDistance, ref minDist);
      DA.GetData(m_inMaxDistance, ref maxDist);
      DA.GetData(m_inSteps, ref steps);

      // All inputs are passed straight to the deformer, with no range checks on the distortions or
      // steps.
      Mesh result = ArapDeformer.RelaxWithDistortion(
        mesh, refMesh, minDist, maxDist, steps
      );

      DA.SetData(m_outMesh, result);
    }

    /// <summary>
    /// Provides an Icon for every component that will be visible in the
    /// User Interface, returning null here will assign a default Icon.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => null;

    /// <summary>
    /// Each component must have a unique Guid to identify it. It is vital this
    /// doesn't change otherwise old ghx files that use the old ID will not be
    /// able to find this component and will produce an error.
    /// </summary>
    public override Guid ComponentGuid
      => new Guid("a7eb93f5-b6a6-4947-9995-fef0f9772672");
  }
}
