using System;
using System.Collections.Generic;

using Grasshopper.Kernel;
using Rhino.Geometry;

using Callavo;

namespace LorneVia
{
  /// <summary>
  /// Component that fills a planar boundary curve with a quad mesh, optionally cut by hole curves
  /// and shaped by guide curves.
  /// </summary>
  public class PlanarQuadMeshNode : GH_Component
  {
    // fields for inputs
    private int m_inCurve = -1;
    private int m_inEdgeLength = -1;
    private int m_inTolerance = -1;
    private int m_inHoleCurves = -1;
    private int m_inGuideCurves = -1;

    // fields for outputs
    private int m_outMesh = -1;

    public PlanarQuadMeshNode()
    : base(
      "Planar Quadmesh", "PlanarQM",
      "Generate a quad mesh from a planar quad curve",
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
      // Holes and guides are optional list inputs, so the component can run with only a boundary
      // curve.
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
      m_inTolerance = pManager.AddNumberParameter(
        "Tolerance", "t", "Tolerance to be used for the generation",
        GH_ParamAccess.item, 0.1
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
      // The lists start empty. An unconnected optional input therefore passes an empty list, not
      // null.
      List<Curve> holeCrvs = new List<Curve>();
      List<Curve> guideCrvs = new List<Curve>();

      DA.GetData(m_inCurve, ref crv);
      DA.GetDataList(m_inHoleCurves, holeCrvs);
      DA.GetDataList(m_inGuideCurves, guideCrvs);

      // These fallbacks match the defaults given when the parameters were registered.
      double el = 5;
      double tol = 0.1;

      DA.GetData(m_inEdgeLength, ref el);
      DA.GetData(m_inTolerance, ref tol);

      // The edge length sets the target quad size. The tolerance is passed through unchanged.
      Mesh result = MeshUtils.CreatePlanarQuadMesh(
        crv, holeCrvs, guideCrvs, el, tol
      );

      // Whatever CreatePlanarQuadMesh returns is written out directly.
      DA.SetData(m_outMesh, result);
    }

    /// <summary>
    /// Provides an Icon for every component that will be visible in the
    /// User Interface, returning null here will assign a default Icon.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Icons.PlanarQuadIcon;

    /// <summary>
    /// Each component must have a unique Guid to identify it. It is vital this
    /// doesn't change otherwise old ghx files that use the old ID will not be
    /// able to find this component and will produce an error.
    /// </summary>
    public override Guid ComponentGuid
      => new Guid("0344fb0c-67f9-4925-b61a-d9ce65953e63");
  }
}
