using System;
using System.Collections.Generic;
using Callavo;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace LorneVia
{
  /// <summary>
  /// Component that builds a stitching pattern from shape curves laid along a leading line,
  /// repeated by dash length.
  /// </summary>
  public class StitchingPatternNode : GH_Component
  {
    // fields for inputs
    private int m_curves = -1;
    private int m_dirLine = -1;
    private int m_dashLen = -1;


    // fields for outputs
    private int m_outPattern = -1;

    public StitchingPatternNode()
    : base("StichPattern", "SPattern", 
           "Create a stitching pattern",
           CallavoCat.Callavo, CallavoCat.GenTools)
    { }


    /// <summary>
    /// Registers the input for this component
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      m_curves = pManager.AddCurveParameter(
        "Stitching curves", "crvs", "Curves defining stitching shape",
        GH_ParamAccess.list
      );
      m_dirLine = pManager.AddLineParameter(
        "Leading line", "line", "Leading line the pattern shape lays on",
        GH_ParamAccess.item
      );
      // The dash length has no registered default, so it must be supplied. The 1.0 local only
      // fills in when GetData finds no value.
      m_dashLen = pManager.AddNumberParameter(
        "Dash lenght", "dl", "Length of the dashes",
        GH_ParamAccess.item
      );
    }

    /// <summary>
    /// Registers the output for this component
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      m_outPattern = pManager.AddGenericParameter(
        "StitchingPattern", "sp",
        "Generated stitching pattern", GH_ParamAccess.item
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
      List<Curve> curves = new List<Curve>();
      // A default Line is used if the line input yields no data.
      Line line = new Line();
      double dashLenght = 1.0;

      DA.GetData(m_dashLen, ref dashLenght);
      DA.GetData(m_dirLine, ref line);
      DA.GetDataList(m_curves, curves);

      // The dash length is clamped to at least 0.1. An input of 0.05 or a negative value becomes
      // 0.1, while 0.3 stays 0.3.
      dashLenght = Math.Max(dashLenght, 0.1);
      var pattern = StitchingPattern.CreateShape(
        line, curves.ToArray(), dashLenght
      );

      // The pattern is wrapped so it can travel through the generic output to the stitching
      // component.
      var patternOutput = new StitchingPatternGoo(pattern);

      DA.SetData(m_outPattern, patternOutput);
    }

    /// <summary>
    /// Provides an Icon for every component that will be visible in the
    /// User Interface, returning null here will assign a default Icon.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Icons.StitchPatternIcon;

    /// <summary>
    /// Each component must have a unique Guid to identify it. It is vital this
    /// doesn't change otherwise old ghx files that use the old ID will not be
    /// able to find this component and will produce an error.
    /// </summary>
    public override Guid ComponentGuid
      => new Guid("8ac4149c-2c50-4b70-b78c-de665a769335");
  }
}
