using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;

using Callavo;

namespace LorneVia
{
  /// <summary>
  /// Component that fills a planar boundary curve with a triangle mesh, optionally cut by holes and
  /// shaped by guides.
  /// </summary>
  public class PlanarTriMeshNode : GH_Component
  {
    // fields for inputs
    private int m_inCurve = -1;
    private int m_inEdgeLength = -1;
    private int m_inHoleCurves = -1;
    private int m_inGuideCurves = -1;

    // fields for outputs
    private int m_outMesh = -1;

    public PlanarTriMeshNode()
    : base(
      "Planar Trimesh", "PlanarTM",
      "Generate a tri mesh from a planar quad curve",
      CallavoCat.Callavo, CallavoCat.MeshTools
    )
    { }

    /// <summary>
    /// Registers the input for this component
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      m_inCurve = pManager.AddCurveParameter(
        "Boundary curve", "crv", "Curve to fill with quads", GH_ParamAccess.item
      );
      // Holes and guides are optional list inputs, just as in the quad mesh component.
      m_inHoleCurves = pManager.AddCurveParameter(
        "Holes", "h", "Holes for the mesh", GH_ParamAccess.list
      );
      pManager[m_inHoleCurves].Optional = true;
      m_inGuideCurves = pManager.AddCurveParameter(
        "Guides", "g", "Guide curves for the mesh", GH_ParamAccess.list
      );
      pManager[m_inGuideCurves].Optional = true;
      m_inEdgeLength = pManager.AddNumberParameter(
        "Edge length", "el", "Edge length of the quads", GH_ParamAccess.item, 5
      );
    }

    /// <summary>
    /// Registers the output for this component
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      m_outMesh = pManager.AddMeshParameter(
        "Mesh", "m", "Generated mesh ", GH_ParamAccess.item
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
      Curve crv = null;
      // The lists start empty, so optional inputs with no data pass empty lists.
      List<Curve> holeCrvs = new List<Curve>();
      List<Curve> guideCrvs = new List<Curve>();

      DA.GetData(m_inCurve, ref crv);
      DA.GetDataList(m_inHoleCurves, holeCrvs);
      DA.GetDataList(m_inGuideCurves, guideCrvs);

      // This fallback matches the registered default edge length of 5.
      double el = 5;

      DA.GetData(m_inEdgeLength, ref el);

      // The colors produced by the triangulation are not used by this component.
      Mesh result = AM_API.TriangulateMesh(
        crv, holeCrvs, guideCrvs, el , out var colors, true
      );

      DA.SetData(m_outMesh, result);
    }

    /// <summary>
    /// Provides an Icon for every component that will be visible in the
    /// User Interface, returning null here will assign a default Icon.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Icons.PlanarTriIcon;

    /// <summary>
    /// Each component must have a unique Guid to identify it. It is vital this
    /// doesn't change otherwise old ghx files that use the old ID will not be
    /// able to find this component and will produce an error.
    /// </summary>
    public override Guid ComponentGuid
      => new Guid("8ae73213-1633-4e40-8778-2a36cef3601b");
  }
}
