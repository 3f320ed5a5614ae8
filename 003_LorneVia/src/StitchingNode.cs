using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

using Callavo;

namespace LorneVia
{
  /// <summary>
  /// Component that lays a stitching pattern along a curve on a mesh or Brep, and outputs stitch
  /// geometry, an optional holes mesh and the stitch points.
  /// </summary>
  public class StitchingNode : GH_Component
  {
    // fields for inputs
    private int m_pattern = -1;
    private int m_style = -1;
    private int m_diameter = -1;
    private int m_maxDist = -1;
    private int m_projectOnMesh = -1;
    private int m_holes = -1;
    private int m_mesh = -1;
    private int m_curve = -1;
    

    // fields for outputs
    private int m_outMesh = -1;
    private int m_holesMesh = -1;
    private int m_outPoints = -1;

    public StitchingNode()
    : base("Stitching", "Stitching", 
           "Generate a stitching along a curve on a mesh",
           CallavoCat.Callavo, CallavoCat.GenTools)
    { }


    /// <summary>
    /// Registers the input for this component
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      m_pattern = pManager.AddGenericParameter(
        "Stitching Pattern", "sp", "Pattern for the stitching",
        GH_ParamAccess.item
      );
      m_style = pManager.AddIntegerParameter(
        "Stiching style", "st", "Curved (0), Rounded (1) or Fat (2)",
        GH_ParamAccess.item, 1
      );
      m_diameter = pManager.AddNumberParameter(
        "Dash diameter", "dm", "Diameter of the stitching dash",
        GH_ParamAccess.item, 0.2
      );
      m_maxDist = pManager.AddNumberParameter(
        "Maximum distance", "md", "Maximum distance for projection",
        GH_ParamAccess.item, 5.0
      );
      m_projectOnMesh = pManager.AddBooleanParameter(
        "Project", "pj", "Project on mesh",
        GH_ParamAccess.item, false
      );
      m_curve = pManager.AddCurveParameter(
        "Stitching curve", "crv", "Stitching curve",
        GH_ParamAccess.item
      );
      // This takes generic geometry so one input accepts either a Mesh or a Brep.
      m_mesh = pManager.AddGeometryParameter(
        "Mesh or surface", "ms", "Mesh or surface you want the stitching to lay on",
        GH_ParamAccess.item
      );
      m_holes = pManager.AddBooleanParameter(
        "Holes", "hl", "Generate holes",
        GH_ParamAccess.item, false
      );
    }

    /// <summary>
    /// Registers the output for this component
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      m_outMesh = pManager.AddMeshParameter(
        "Stitching mesh", "sm", "Generated stitching mesh ",
        GH_ParamAccess.item
      );
      m_holesMesh = pManager.AddMeshParameter(
        "Holes mesh", "hm", "Generated holes mesh for stitching",
        GH_ParamAccess.item
      );
      m_outPoints = pManager.AddPointParameter(
        "Stitching points", "spt", "Generated points for stitching",
        GH_ParamAccess.list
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
      StitchingPatternGoo goo = null;
      int style = 1;
      double threadDiam = 0.2;
      double maximumDistance = 5.0;
      bool project = false;
      bool holes = false;
      Curve curve = null;
      GeometryBase mesh = null;

      DA.GetData(m_curve, ref curve);
      DA.GetData(m_pattern, ref goo);

      DA.GetData(m_style, ref style);
      
      // Per the input description, 0, 1 and 2 mean Curved, Rounded and Fat; any other integer is
      // cast to the enum with no range check.
      var styleID = style == 0 ? Stitching.EStyle.Curved : style == 1 ? Stitching.EStyle.Rounded : (Stitching.EStyle)style;
      
      DA.GetData(m_diameter, ref threadDiam);
      DA.GetData(m_maxDist, ref maximumDistance);
      DA.GetData(m_projectOnMesh, ref project);
      DA.GetData(m_holes, ref holes);

      DA.GetData(m_curve, ref curve);
      DA.GetData(m_mesh, ref mesh);
      var m = mesh as Mesh;
      var b = mesh as Brep;

      // The warning is raised only when geometry is supplied but is neither a Mesh nor a Brep.
      if (m == null && b == null && mesh != null) 
      {
        AddRuntimeMessage(
          GH_RuntimeMessageLevel.Warning, 
          "Missing mesh or brep surface"
        );
        return;
      }

      var stitchingPattern = goo.Pattern;

      Stitching stitching = new Stitching();
      stitching.ThreadDiam = threadDiam;
      stitching.Style = styleID;
      stitching.Pattern = stitchingPattern;
      stitching.ProjectOnMesh = project;
      stitching.ProjectionMaxDistance = maximumDistance;
      // The depth is half the thread diameter, negated. For example, a diameter of 0.2 gives a
      // depth of -0.1.
      stitching.Depth = -0.5 * stitching.ThreadDiam;
      stitching.Holes = holes;

      // The output is typed as object because the result of Build is passed straight to SetData.
      object stitchingMesh = null;
      Mesh holesMesh = null;

      var builder = new StitchingBuilder();
      // If the geometry is a Mesh, the mesh overload is used. Otherwise the Brep overload is used.
      if (m != null)
        stitchingMesh = builder.Build(m, curve, stitching, out holesMesh);
      else if (b != null)
        stitchingMesh = builder.Build(b, curve, stitching, out holesMesh);
      
      DA.SetData(m_outMesh, stitchingMesh);
      // The holes output is set only when the builder produced a holes mesh.
      if (holesMesh != null) 
        DA.SetData(m_holesMesh, holesMesh);
      // StitchingPoints is read after Build, which fills it.
      DA.SetDataList(m_outPoints, builder.StitchingPoints);
    }

    /// <summary>
    /// Provides an Icon for every component that will be visible in the
    /// User Interface, returning null here will assign a default Icon.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Icons.StitchingIcon;

    /// <summary>
    /// Each component must have a unique Guid to identify it. It is vital this
    /// doesn't change otherwise old ghx files that use the old ID will not be
    /// able to find this component and will produce an error.
    /// </summary>
    public override Guid ComponentGuid
      => new Guid("8b6933d7-7702-4cc9-9489-0aad6866c19c");
  }
}
