using System;
using System.Collections.Generic;

using Grasshopper.Kernel;
using Rhino.Geometry;

using Callavo;

namespace LorneVia
{
  public class StitchPatternsPrefabNode : GH_Component
  {
    /// <summary>
    /// Patterns are keyed by their display name. m_currentPattern is what SolveInstance outputs.
    /// </summary>
    Dictionary<string, StitchingPattern> m_defaultPatterns;
    StitchingPattern m_currentPattern;

    // fields for outputs
    private int m_outPatternIdx = -1;

    /// <summary>
    /// Component with no inputs that outputs a ready-made stitching pattern chosen from its
    /// right-click menu.
    /// </summary>
    public StitchPatternsPrefabNode()
    : base("PrefabPatterns", "Patterns",
           "Ready to use patterns for stitching",
           CallavoCat.Callavo, CallavoCat.GenTools)
    {
      // The default pattern set is built once per component instance.
      m_defaultPatterns = StitchingDefaultPatterns.CreateDefaultPatterns();
      // TryGetValue leaves m_currentPattern null if the default name is not in the dictionary.
      m_defaultPatterns.TryGetValue(StitchingDefaultPatterns.DefaultPatternName, out m_currentPattern);
    }


    /// <summary>
    /// Registers the input for this component
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }


    /// <summary>
    /// Registers the output for this component
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      m_outPatternIdx = pManager.AddGenericParameter(
        "StitchingPattern", "sp",
        "Generated stitching pattern", GH_ParamAccess.item
      );
    }

    public override bool AppendMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
      // The base menu items are appended first, and the custom entries follow a separator.
      bool flag = base.AppendMenuItems(menu);

      Menu_AppendSeparator(menu);
      string name = StitchingDefaultPatterns.DefaultPatternsNames.Default;
      // Each entry swaps in the named pattern and calls ExpireSolution(true), so the output
      // recomputes right away.
      Menu_AppendItem(menu, name, (s, e) =>
      {
        // The lambda reads the name itself, so it does not capture the reused 'name' variable.
        // Every handler would otherwise see the last value assigned to it.
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.Default;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.DashDot;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.DashDot;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.Dots;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.Dots;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.ZigZagSmall;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.ZigZagSmall;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.ZigZagBig;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.ZigZagBig;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.Cross;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.Cross;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.OrthoSmall;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.OrthoSmall;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.OrthoBig;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.OrthoBig;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.Shape1;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.Shape1;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.Shape2;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.Shape2;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.Shape3;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.Shape3;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      name = StitchingDefaultPatterns.DefaultPatternsNames.Shape4;
      Menu_AppendItem(menu, name, (s, e) =>
      {
        var pttr = StitchingDefaultPatterns.DefaultPatternsNames.Shape4;
        m_defaultPatterns.TryGetValue(pttr, out m_currentPattern);
        ExpireSolution(true);
      });

      return flag;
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
      // The current pattern is wrapped so it can pass through the generic output parameter.
      StitchingPatternGoo pattern = new StitchingPatternGoo(m_currentPattern);

      DA.SetData(m_outPatternIdx, pattern);
    }

    /// <summary>
    /// Provides an Icon for every component that will be visible in the
    /// User Interface, returning null here will assign a default Icon.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Icons.PrefabPatternsIcon;

    /// <summary>
    /// Each component must have a unique Guid to identify it. It is vital this
    /// doesn't change otherwise old ghx files that use the old ID will not be
    /// able to find this component and will produce an error.
    /// </summary>
    public override Guid ComponentGuid
      => new Guid("36f63f4f-aa1a-4bf1-a963-50ee13b94791");
  }
}
