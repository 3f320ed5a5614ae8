using System;
using System.Collections.Generic;
using Callavo;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace LorneVia
{
  /// <summary>
  /// Component that builds a linear stitching pattern from a list of numbers.
  /// </summary>
  public class LinearStitchNode : GH_Component
  {
    // fields for inputs
    private int m_pattern = -1;

    // fields for outputs
    private int m_outPattern = -1;

    public LinearStitchNode()
    : base("LinearStitch", "LineStitch", 
           "Create a linear stitching pattern",
           CallavoCat.Callavo, CallavoCat.GenTools)
    { }


    /// <summary>
    /// Registers the input for this component
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      // Despite its "string" description, the input is a list of numbers handed directly to
      // CreateLinear.
      m_pattern = pManager.AddNumberParameter(
        "Stitching pattern", "pttr", "Linear stitching string",
        GH_ParamAccess.list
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
      List<double> pattern = new List<double>();
      DA.GetDataList(m_pattern, pattern);

      // The list is passed as read, in input order, with no validation here.
      var linear = StitchingPattern.CreateLinear(pattern);

      // The result is wrapped so it can feed the generic pattern input of the stitching component.
      var patternGoo = new StitchingPatternGoo(linear);

      DA.SetData(m_outPattern, patternGoo);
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
      => new Guid("ed893d54-25f9-4273-b25c-ec2cc41b239b");
  }
}
