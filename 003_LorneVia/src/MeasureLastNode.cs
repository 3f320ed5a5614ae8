/*
 * Grasshopper component that measures a shoe last's length along its heel-to-toe line and its ball
 * girth. It uses the same GradingUtils steps as the grading component but does no scaling. The fit
 * curves produced by the perimeter measurement are kept in a field and drawn in the viewport while
 * the component is selected.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;
using Point = Rhino.Geometry.Point;
using System.Windows.Forms;

namespace LorneVia
{
  /// <summary>
  ///   Measure a last
  /// </summary>
  public class MeasureLastNode : GH_Component
  {
    public MeasureLastNode() : base("Measure last", "MeasureL", "Measure the length and ball girth of a last", CallavoCat.Callavo, CallavoCat.LastTools) {
    }

    #region Inputs
    private int m_geometry;
    private int m_line;
    private int m_ballplane;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) {
      m_geometry = pManager.AddGeometryParameter("Last", "lst", "Last geometry you want to grade", GH_ParamAccess.item);
      m_line = pManager.AddLineParameter("LastLine", "ln", "Line from the heel to the toe of the last", GH_ParamAccess.item);
      m_ballplane = pManager.AddPlaneParameter("Ball girth plane", "bg", "Ball girth plane", GH_ParamAccess.item);
      pManager[m_ballplane].Optional = true;
    }
    #endregion

    #region Outputs
    private int m_length;
    private int m_ballgirth;

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) {
      m_length = pManager.AddNumberParameter("Length", "l", "Length of the last", GH_ParamAccess.item);
      m_ballgirth = pManager.AddNumberParameter("Ball girth", "bg", "Ball of the last", GH_ParamAccess.item);
    }
    #endregion

    #region Solve
    protected override void SolveInstance(IGH_DataAccess DA) {
      // Op
      GeometryBase lastGeom = null;
      Line lastLn = new Line();

      DA.GetData(m_geometry, ref lastGeom);
      DA.GetData(m_line, ref lastLn);

      // A last that fails the position check gives an error and no outputs.
      if (!GradingUtils.CheckShoeLastPosition(lastGeom)) {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, GradingUtils.WrongInputString);
        return;
      }

      // The iteration cap is fixed at 50 here, matching the grading component's default input.
      var grading = new GradingUtils.LastGradingData(GradingUtils.DefaultMeshPlane, 0.001, 50);
      Plane ballplane = Plane.WorldXY;
      // The optional plane replaces the grading's ball plane only when one is supplied.
      if (DA.GetData(m_ballplane, ref ballplane)) {
        grading.SetBallPlane(ballplane);
      }

      grading.OriginalLastLine = GradingUtils.GetLastLine(lastLn.From, lastLn.To, out Point3d midPoint);
      double originalLength = GradingUtils.GetLength(lastGeom, grading.OriginalLastLine, grading);
      
      // Each solve that reaches this point refreshes m_lastFitCurves, the curves drawn by
      // DrawViewportWires; midPoint is overwritten.
      double originalPerimeter = GradingUtils.GetPerimeter(lastGeom, grading, out midPoint, out m_lastFitCurves);

      DA.SetData(m_length, originalLength);
      DA.SetData(m_ballgirth, originalPerimeter);
    }
    #endregion

    // Preview
    Curve[] m_lastFitCurves;

    public override void DrawViewportWires(IGH_PreviewArgs args) {
      base.DrawViewportWires(args);
      // The curves are drawn only while this component is in the document's selection.
      var selected = args.Document.SelectedObjects().Contains(this);

      // Stays null until a solve reaches the perimeter step; an early return leaves the previous
      // curves in place.
      if (selected && m_lastFitCurves != null) {
        foreach (var fitCurve in m_lastFitCurves) {
          args.Display.DrawCurve(fitCurve, args.WireColour_Selected, args.DefaultCurveThickness);
        }
      }
    }

    protected override System.Drawing.Bitmap Icon => Icons.MeasureLastIcon;

    public override Guid ComponentGuid => new Guid("38168c8d-23bc-4fc2-ab32-89bcffccd804");
  }
}
