/*
 * Extends a curve that was drawn on a mesh. The curve's existing control points are handed to
 * DrawOnMeshUtils, and the curve is rebuilt on the mesh from the resulting point list. If the
 * curve has drifted off the mesh, the user can agree to have it pulled back onto the mesh first.
 * The replacement is stored in an undo record that UndoRedo later replays.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Callavo;
using Eto.Forms;
using System.Collections.Generic;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("72f6d416-f4c4-4c68-883d-c45ccfb159b0")]
  public class ContinueCurveOnMeshCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Largest allowed curve-to-mesh distance before the user is offered a projection. The distance
    /// is sampled with PointTolerance.
    /// </summary>
    const double DistanceTolerance = 0.3;

    const double PointTolerance = 0.01;


    public ContinueCurveOnMeshCmd()
    {
      Instance = this;
    }

    public static ContinueCurveOnMeshCmd Instance { get; private set; }

    public override string EnglishName
    {
      get { return "B_ContinueCrvOnMesh"; }
    }

    protected override string CommandContextHelpUrl
    {
      get { return "https://docs.example/meshgen/#b_editcrvonmesh"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // The working tolerance is five times the model tolerance. For example, 0.01 gives 0.05.
      double tol = doc.ModelAbsoluteTolerance * 5;

      Mesh targetMesh = EditCurveOnMeshCmd.AskCurveOnGeometry(doc, false, out CurveObject crvObj, out DrawOnMeshUserData userData, out UndoRedoManager.Record undoRecord, out Point3d closestPoint, 0.5);

      if (targetMesh == null)
        return Result.Failure;

      var rc = crvObj.CurveGeometry;

      if (MathUtils.GetMaxDistanceCurveMesh(rc, targetMesh, PointTolerance) > DistanceTolerance)
      {
        var answ = MessageBox.Show(I18n.Tr("The curve is not laying on the object it was drawn on.\n Do you want to project it?"), MessageBoxButtons.OKCancel);
        if (answ != DialogResult.Ok)
          return Result.Cancel;

        // The pulled curve keeps the original curve's degree.
        rc = DrawOnMeshUtils.PullToMeshAndJoin(rc, targetMesh, rc.Degree, tol, Math.PI);
      }

      var nc = rc.ToNurbsCurve();

      if (nc == null)
        return Result.Failure;

      // The control points of the curve, in order, form the starting polyline that
      // ContinueCurveOnMesh works on.
      var outpts = new List<Point3d>();
      foreach (var pt in nc.Points)
      {
        outpts.Add(pt.Location);
      }

      bool reverse = false;
      // The end nearer the pick point is the one that gets extended. For example, on a curve 10
      // long picked 3 from the start, the length to the end (7) exceeds 3, so reverse becomes
      // true.
      if (closestPoint != Point3d.Unset)
      {
        rc.ClosestPoint(closestPoint, out double t, tol);
        var lAtoT = rc.GetLength(new Interval(rc.Domain.Min, t));
        var lTtoB = rc.GetLength(new Interval(t, rc.Domain.Max));
        if (lTtoB > lAtoT)
          reverse = true;
      }

      // Carve out the new curve
      if (!DrawOnMeshUtils.ContinueCurveOnMesh(doc, outpts, targetMesh, rc.Degree, reverse))
        return Result.Failure;

      //add the rest of the line

      rc = MathUtils.CreateControlPointCurveOnMesh(targetMesh, outpts, rc.Degree, tol);

      //replace the original curve
      doc.Objects.Replace(crvObj.Id, rc, false);
      // The edited curve is reselected so it stays active after the command.
      doc.Objects.Select(crvObj.Id);

      //store for undo
      undoRecord.Store(true);
      // The record is stored before registration, so undo and redo can restore its two states.
      RegisterUndo(doc, "Undo continue curve on mesh", undoRecord);

      return Result.Success;
    }

    /// <summary>
    /// Replays the UndoRedoManager.Record passed as the undo tag. Any other tag is ignored.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      base.UndoRedo(isRedo, doc, tag);

      var r = tag as UndoRedoManager.Record;

      if (r == null)
        return;

      if (isRedo)
        r.Redo();
      else
        r.Undo();

    }


  }
}
