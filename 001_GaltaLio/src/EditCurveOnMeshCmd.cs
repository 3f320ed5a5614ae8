using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace GaltaLio
{
  /// <summary>
  /// Command that re-edits a curve drawn on a mesh-like object using the points stored in its user
  /// data, and records the change for undo and redo.
  /// </summary>
  public class EditCurveOnMeshCmd : ExceptionSafeCommand
  {
    public EditCurveOnMeshCmd()
    {
      // Rhino only creates one instance of each command class defined in a
      // plug-in, so it is safe to store a refence in a static property.
      Instance = this;
    }

    ///<summary>The only instance of the EditCurveOnMeshCmd command.</summary>
    public static EditCurveOnMeshCmd Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "B_EditCrvOnMesh";

    protected override string CommandContextHelpUrl => "https://docs.example/meshgen/#b_editcrvonmesh";

    private const double DistanceTolerance = 0.3;
    private const double PointTolerance = 0.01;
    private const double PointsPerLengthUnit = 0.03;

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Joining and endpoint checks use five times the model tolerance so small drift is not
      // treated as a change.
      double tolerance = doc.ModelAbsoluteTolerance * 5;

      // Ask for the InterpolationPoints and the brep
      Mesh mesh = AskCurveOnGeometry(doc, false, out CurveObject curveObj, out DrawOnMeshUserData userData, out UndoRedoManager.Record record, out Point3d clickedPoint);
      if (mesh == null)
      {
        return Result.Failure;
      }

      Curve curve = curveObj.CurveGeometry;

      // Get the points that make the interpolated curve
      List<InterpolationPoint> points = InterpolationPoint.CreateList(userData.Points);
      int degree = userData.Degree;

      // Project the curve when it is not laying on the mesh
      if (MathUtils.GetMaxDistanceCurveMesh(curve, mesh, PointTolerance) > DistanceTolerance)
      {
        DialogResult res = MessageBox.Show(I18n.Tr("The curve is not laying on the object it was drawn on.\n Do you want to project it?"), MessageBoxButtons.OKCancel, MessageBoxType.Information, MessageBoxDefaultButton.Default);

        // Do not continue if the user does not want to project the curve
        if (res != DialogResult.Ok)
        {
          return Result.Cancel;
        }

        curve = DrawOnMeshUtils.PullToMeshAndJoin(curve, mesh, degree, tolerance, RhinoMath.ToRadians(180));
        // The curve was changed, delete the points
        points.Clear();
      }

      // Fewer than two points, or stored end points that no longer meet the curve ends, cause the
      // edit points to be resampled from the curve.
      if (points.Count < 2 || points[0].Point.DistanceTo(curve.PointAtStart) > tolerance || points[points.Count - 1].Point.DistanceTo(curve.PointAtEnd) > tolerance)
      {
        points = DrawOnMeshUtils.CreateInterpolationPoints(curve, PointsPerLengthUnit);
      }
      else
      {
        // Mark kinks on the existing points using a rough tolerance
        DrawOnMeshUtils.MarkKinks(curve, ref points, 6.666666666666667);
      }

      // Edit Curve on mesh
      bool res2 = DrawOnMeshUtils.EditCurveOnMesh(doc, curve, points, mesh, degree);
      if (!res2)
      {
        return Result.Cancel;
      }

      // The edit may remove points; at least two are needed to interpolate a curve.
      if (points.Count < 2)
      {
        return Result.Failure;
      }

      userData.Points = InterpolationPoint.GetPoints(points);
      curve = DrawOnMeshUtils.InterpolateAndJoin(mesh, points, degree, tolerance);

      // Replace curve in the docoment
      doc.Objects.Replace(curveObj.Id, curve);
      doc.Objects.Select(curveObj.Id);
      // The record is stored after the user data and curve are changed, so undo can restore the
      // earlier state.
      record.Store(true);

      RegisterUndo(doc, "Undo curve on mesh edit", record);

      return Result.Success;
    }

    /// <summary>
    /// Picks a curve and its target object, creates or reads the curve's DrawOnMeshUserData and
    /// undo record, and returns the target as a mesh or null if any step fails or is cancelled.
    /// </summary>
    public static Mesh AskCurveOnGeometry(RhinoDoc doc, bool mustBeClosed, out CurveObject curveObj, out DrawOnMeshUserData userData, out UndoRedoManager.Record record, out Point3d clickedPoint, double tol = 0.5)
    {
      clickedPoint = Point3d.Unset;
      userData = null;
      List<InterpolationPoint> intPoints = null;
      curveObj = null;
      record = null;

      // Select the curve
      using (GetObject go = new GetObject())
      {
        if (mustBeClosed)
        {
          go.SetCommandPrompt(I18n.Tr("Select a closed curve on a mesh without self intersections"));
        }
        else
        {
          go.SetCommandPrompt(I18n.Tr("Select curve on a mesh"));
        }

        go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;

        GetResult res = go.Get();
        if (res != GetResult.Object)
        {
          return null;
        }

        clickedPoint = go.Object(0).SelectionPoint();
        curveObj = go.Object(0).Object() as CurveObject;
      }

      if (curveObj == null)
      {
        return null;
      }

      Curve curve = curveObj.CurveGeometry;
      if (curve == null)
      {
        return null;
      }

      if (mustBeClosed)
      {
        // tol applies only to the self-intersection check on closed curves.
        if (!curve.IsClosed || Rhino.Geometry.Intersect.Intersection.CurveSelf(curve, tol).Count > 0)
        {
          Rhino.RhinoApp.WriteLine(I18n.Tr("Selected curve must be closed and cannot contain self intersections."));
          return null;
        }
      }

      // Unselect the selected objects
      doc.Objects.UnselectAll();
      doc.Views.Redraw();

      // Curves without stored data start with degree 3 and no points.
      int degree = 3;
      userData = curveObj.Attributes.UserData.Find(typeof(DrawOnMeshUserData)) as DrawOnMeshUserData;
      intPoints = new List<InterpolationPoint>();

      Guid meshOb = Guid.Empty;
      if (userData == null)
      {
        userData = new DrawOnMeshUserData();
        // The user data is attached to the curve here, before a mesh is chosen, so it stays
        // attached even if a later step returns null.
        curveObj.Attributes.UserData.Add(userData);
      }
      else
      {
        intPoints = InterpolationPoint.CreateList(userData.Points);
        degree = userData.Degree;
        meshOb = userData.Mesh;
      }

      // Create Undo/Redo record
      record = UndoRedoManager.CreateRecord(userData);

      // Select the mesh when it is set to Guid.Empty
      RhinoObject ro = null;
      if (meshOb != Guid.Empty)
      {
        ro = doc.Objects.Find(meshOb);
      }

      // A stored mesh id that no longer resolves to an object falls back to asking the user again.
      if (ro == null)
      {
        using (GetObject go = new GetObject())
        {
          // Do not pre-select any object
          // There may be already one selected
          // But it cannot be the one that will be pulled on
          go.DisablePreSelect();

          go.SetCommandPrompt(I18n.Tr("Select mesh, subD, surface or brep to draw on"));
          go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.SubD | Rhino.DocObjects.ObjectType.Mesh;

          GetResult res = go.Get();
          if (res != GetResult.Object)
          {
            return null;
          }

          ro = go.Object(0).Object();
        }

        // Unselect the selected objects
        doc.Objects.UnselectAll();
        doc.Views.Redraw();
      }

      Mesh mesh = MeshUtils.ToMesh(ro);
      if (mesh == null)
      {
        return null;
      }

      // Stores the chosen object so later edits reuse it without prompting.
      userData.Mesh = ro.Id;
      userData.Points = InterpolationPoint.GetPoints(intPoints);
      userData.Degree = degree;

      return mesh;
    }

    // Call super function as it records the curve Id
    // With the undo tag to update and realign symmetric objects
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      base.UndoRedo(isRedo, doc, tag);

      UndoRedoManager.Record record = tag as UndoRedoManager.Record;
      if (record == null)
      {
        return;
      }

      // Redo and undo reapply the stored record; tags of any other type are handled only by the
      // base call.
      if (isRedo)
      {
        record.Redo();
      }
      else
      {
        record.Undo();
      }
    }
  }
}
