/*
 * Grasshopper component that scales a shoe last to a target length and ball girth, and passes
 * other geometries through the same grading call. SolveInstance reads the inputs and stops on a
 * last that GradingUtils.CheckShoeLastPosition rejects. It then measures the original length along
 * the heel-to-toe line and the perimeter at the ball plane, and stores both on a LastGradingData
 * object that GradingUtils.ExecuteGrading uses. Geometries that must move without scaling are
 * stood in for by their bounding-box centers, which are appended as points to the graded list.
 * Afterwards each one is translated by how far its center moved. Progress text from the grading is
 * shown on the component while it runs.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;
using Point = Rhino.Geometry.Point;

namespace LorneVia
{
  /// <summary>
  ///   Grade a geometry with other geometries based on some criterias
  /// </summary>
  public class GradeGeometryNode : GH_Component
  {
    public GradeGeometryNode() : base("Grade geometry", "GradeGeometry", "Grade a last geometry to a given size", CallavoCat.Callavo, CallavoCat.LastTools) {
    }

    #region Inputs
    /// <summary>
    /// Each m_ field keeps the index returned by pManager when its parameter is registered;
    /// SolveInstance reads and writes data through these indices.
    /// </summary>
    private int m_geometry;
    private int m_otherGeoms;
    private int m_line;
    private int m_targetLen;
    private int m_targetBall;

    /// <summary>
    /// Advanced inputs; the iteration cap (default 50) is handed to LastGradingData, and the rest
    /// tune the ball plane, moved-only geometry and tooling height.
    /// </summary>
    private int m_maxIter;
    private int m_ballplane;
    private int m_moveNoScale;
    private int m_targetToolingHeight;
    private int m_heightScaleMode;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) {
      m_geometry = pManager.AddGeometryParameter("Last", "lst", "Last geometry you want to grade", GH_ParamAccess.item);
      m_otherGeoms = pManager.AddGeometryParameter("Other geometries", "og", "Other geometries that grades like the last", GH_ParamAccess.list);
      pManager[m_otherGeoms].Optional = true;

      m_line = pManager.AddLineParameter("LastLine", "ln", "Line from the heel to the toe of the last", GH_ParamAccess.item);
      m_targetLen = pManager.AddNumberParameter("Target length", "tl", "Length of the graded last", GH_ParamAccess.item);
      m_targetBall = pManager.AddNumberParameter("Target ball girth", "tbg", "Ball girth of the target graded last", GH_ParamAccess.item);

      // Advanced
      m_maxIter = pManager.AddIntegerParameter("Max iterations", "mxi", "Maximum number of iterations", GH_ParamAccess.item, 50);
      m_ballplane = pManager.AddPlaneParameter("Ball girth plane", "bg", "Ball girth plane", GH_ParamAccess.item);
      pManager[m_ballplane].Optional = true;

      m_moveNoScale = pManager.AddGeometryParameter("Move no scale", "mns", "Geometry to move but not to scale", GH_ParamAccess.list);
      pManager[m_moveNoScale].Optional = true;

      m_targetToolingHeight = pManager.AddNumberParameter("Target tooling height", "tth", "Height of the graded tooling", GH_ParamAccess.item);
      pManager[m_targetToolingHeight].Optional = true;

      // Defaults to true; the value ends up on grading.ToolingUniformScale.
      m_heightScaleMode = pManager.AddBooleanParameter("Height scale mode", "hsm", "Input true if uniform scale, false if cage scale", GH_ParamAccess.item, true);
      pManager[m_heightScaleMode].Optional = true;
    }
    #endregion

    #region Outputs
    private int m_outGradedGeometry;
    private int m_outGradedOtherGeoms;
    private int m_movedGeos;

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) {
      m_outGradedGeometry = pManager.AddGeometryParameter("Graded last", "glst", "Last graded to the target measures", GH_ParamAccess.item);
      m_outGradedOtherGeoms = pManager.AddGeometryParameter("Other graded objs", "glst", "Other geometries graded like the last", GH_ParamAccess.list);
      m_movedGeos = pManager.AddGeometryParameter("Moved objs", "moved", "Geometries that were moved but not scaled", GH_ParamAccess.list);
    }
    #endregion

    #region Solve
    protected override void SolveInstance(IGH_DataAccess DA) {
      // Op
      GeometryBase lastGeom = null;
      List<GeometryBase> otherGeoms = new List<GeometryBase>();
      List<GeometryBase> moveNoScale = new List<GeometryBase>();
      Line lastLn = new Line();
      double targetLen = 0, targetBall = 0;
      int maxIter = 0;
      // Kept at -1 when no tooling height is read, and that value is what
      // grading.TargetToolingHeight receives.
      double targetToolingHeight = -1;
      bool heightScaleMode = false;

      DA.GetData(m_geometry, ref lastGeom);
      DA.GetDataList(m_otherGeoms, otherGeoms);
      DA.GetDataList(m_moveNoScale, moveNoScale);
      DA.GetData(m_line, ref lastLn);
      DA.GetData(m_targetLen, ref targetLen);
      DA.GetData(m_targetBall, ref targetBall);
      DA.GetData(m_maxIter, ref maxIter);
      DA.GetData(m_targetToolingHeight, ref targetToolingHeight);
      DA.GetData(m_heightScaleMode, ref heightScaleMode);

      // Validated before any measuring; on failure an error is shown and no outputs are set.
      if (!GradingUtils.CheckShoeLastPosition(lastGeom)) {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, GradingUtils.WrongInputString);
        return;
      }

      var grading = new GradingUtils.LastGradingData(GradingUtils.DefaultMeshPlane, 0.001, maxIter);
      Plane ballplane = Plane.WorldXY;
      // SetBallPlane is called only when a plane was actually supplied, so an unconnected input
      // keeps LastGradingData's own plane.
      if (DA.GetData(m_ballplane, ref ballplane)) {
        grading.SetBallPlane(ballplane);
      }

      // Get original attributes
      double originalLength, originalPerimeter;
      List<Point3d> moveCenters;
      // The heel and toe endpoints become OriginalLastLine, which the length measurement runs
      // along; midPoint is overwritten by the perimeter call below.
      grading.OriginalLastLine = GradingUtils.GetLastLine(lastLn.From, lastLn.To, out Point3d midPoint);
      originalLength = GradingUtils.GetLength(lastGeom, grading.OriginalLastLine, grading);

      Curve[] fitCurves;
      originalPerimeter = GradingUtils.GetPerimeter(lastGeom, grading, out midPoint, out fitCurves);
      // The starting measures are stored on the grading object so ExecuteGrading has them
      // alongside the target.
      grading.OriginLength = originalLength;
      grading.OriginPerimeter = originalPerimeter;
      // Scaling ext params
      grading.TargetToolingHeight = targetToolingHeight;
      grading.ToolingUniformScale = heightScaleMode;

      // Save the centers of the geometries to move, graded along as points
      moveCenters = new List<Point3d>(); ;
      // Each moved-only item adds exactly one Point to the end of otherGeoms, in order. For
      // example, with 3 other geometries and 2 moved items, entries 3 and 4 are the two centers.
      for (int i = 0; i < moveNoScale.Count; i++) {
        var bbox = moveNoScale[i].GetBoundingBox(true);
        moveCenters.Add(bbox.Center);
        otherGeoms.Add(new Point(bbox.Center));
      }

      Transform movetrans;

      // The target is packed as a Point2d with X as length and Y as ball girth. The reporter sets
      // Message and expires the display so progress text appears. On failure the method returns
      // with no outputs set.
      if (!GradingUtils.ExecuteGrading(lastGeom, grading, new Point2d(targetLen, targetBall), ref otherGeoms, out GeometryBase lastg, out movetrans, new TextProgressReporter((string msg) => {
        Message = msg;
        OnDisplayExpired(true);
      }))) {
        return;
      }

      // Move the non-scaled items by the displacement of their graded centers
      for (int i = moveNoScale.Count - 1; i >= 0; i--) {
        var newpt = otherGeoms[otherGeoms.Count - 1] as Point;
        var oldpt = moveCenters[i];
        var moveVec = oldpt;

        // If the last entry is not a Point, moveVec stays equal to oldpt and the translation is
        // zero.
        if (newpt is Point pt) {
          moveVec = pt.Location;
        }

        // The translation is applied to a duplicate, not to the object taken from the input list.
        moveNoScale[i] = moveNoScale[i].Duplicate();
        moveNoScale[i].Translate(moveVec - oldpt);

        otherGeoms.RemoveAt(otherGeoms.Count - 1);
      }
      
      // otherGeoms now holds only the graded geometries, because the center points were removed
      // above.
      DA.SetData(m_outGradedGeometry, lastg);
      DA.SetDataList(m_outGradedOtherGeoms, otherGeoms);
      DA.SetDataList(m_movedGeos, moveNoScale);
    }

    #endregion

    #region Aux funcs
    protected override System.Drawing.Bitmap Icon => Icons.GradeGeometryIcon;

    public override Guid ComponentGuid => new Guid("0edc908c-bb4e-46e2-8912-b7f902d3714f");
    #endregion
  }
}
