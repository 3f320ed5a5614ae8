using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

using Callavo;

namespace LorneVia
{
  /// <summary>
  /// Subdivide the mesh using different strategies
  /// </summary>
  public class MultiResolutionNode : GH_Component
  {
    // fields for inputs
    private int m_inMesh = -1;
    /// <summary>
    /// Input and output indices are -1 until the Register methods assign the positions returned by
    /// the parameter manager.
    /// </summary>
    private int m_inSubdiv = -1;
    private int m_inStrategy = -1;

    // fields for outputs
    private int m_outMesh = -1;

    /// <summary>
    /// Component that raises mesh resolution by repeating one subdivision strategy a chosen number
    /// of times.
    /// </summary>
    public MultiResolutionNode()
    : base("MultiResolution", "Multires",
           "Increase the resolution of the a given mesh",
           CallavoCat.Callavo, CallavoCat.MeshTools)
    { }

    /// <summary>
    /// Registers the input for this component
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      m_inMesh = pManager.AddMeshParameter(
        "Mesh", "m", "The mesh to subdivide", GH_ParamAccess.item);
      m_inSubdiv = pManager.AddIntegerParameter(
        "Subivisions", "sd", "Number of iteration of the algorithm",
        GH_ParamAccess.item, 3);
      m_inStrategy = pManager.AddIntegerParameter(
        "Strategy", "strat", "0 - simple, 1 - star, 2 - bezier",
        GH_ParamAccess.item, 0);
    }

    /// <summary>
    /// Registers the output for this component
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      m_outMesh = pManager.AddMeshParameter(
        "Mesh", "m", "Subdivided mesh", GH_ParamAccess.item);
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
      // These locals are the fallbacks used when GetData finds no data for an input.
      int subdiv = 3;
      int strat = 0;
      Mesh mesh = null;

      DA.GetData(m_inMesh, ref mesh);
      DA.GetData(m_inStrategy, ref strat);
      DA.GetData(m_inSubdiv, ref subdiv);

      // Work on a duplicate so the input mesh, which other components may share, is never changed
      // in place.
      var result = mesh.DuplicateMesh();

      // Each pass feeds the previous result back in, so three passes subdivide three times. A
      // count of zero or less returns the unchanged copy.
      for(int i = 0; i < subdiv; i++)
      {
        // A strategy value other than 0, 1 or 2 matches no case and leaves the mesh unchanged for
        // that pass.
        switch(strat)
        {
          case 0:
            result = MeshMultiResolution.SimpleSubdivide(result);
            break;
          case 1:
            result = MeshMultiResolution.StarSubdivide(result);
            break;
          case 2:
            result = MeshMultiResolution.BezierSubdivide(result);
            break;
        };
      }

      // Normals are rebuilt once, after all passes, because subdivision adds and moves vertices.
      result.RebuildNormals();

      DA.SetData(m_outMesh, result);
    }

    /// <summary>
    /// Provides an Icon for every component that will be visible in the
    /// User Interface, returning null here will assign a default Icon.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Icons.MultiResIcon;

    /// <summary>
    /// Each component must have a unique Guid to identify it. It is vital this
    /// doesn't change otherwise old ghx files that use the old ID will not be
    /// able to find this component and will produce an error.
    /// </summary>
    public override Guid ComponentGuid
      => new Guid("69e272db-2c77-41a4-afb7-272e68d4396d");
  }
}
