/*
 * Places repeated copies of a picked object along a curve lying on a mesh. The command follows the
 * same steps as the single-copy command it inherits from. It asks for the object, snaps a
 * reference plane under it, reads a curve with a count or spacing, and splits the curve into
 * parameters. It previews one copy at the first point and asks once for a rotation. It then turns
 * the source geometry by that angle and adds one numbered copy per division point. The mode, the
 * value and the delete-input choice are written back to Settings for the next run.
 */
using System;
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
  public class ArrayOnMeshCmd : CopyOnMeshCmd
  {
    /// <summary>
    /// Chooses the base constructor that does not assign CopyOnMeshCmd.Instance, so that static
    /// keeps pointing at the plain copy command while this class sets its own.
    /// </summary>
    public ArrayOnMeshCmd() : base(1)
    {
      _instance = this;
    }

    private static ArrayOnMeshCmd _instance;
    public static ArrayOnMeshCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "B_ArrayOnMesh";

    private const string DeleteInputKey = "deleteinputkey";
    private const string ModeKey = "modekey";
    private const string ValueKey = "valuekey";

    protected override string OutputName => "array";
    protected override string CommandContextHelpUrl => "https://docs.example/meshgen/#b_arrayonmesh";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      if(!AskObjectToCopy(doc, out ObjRef objRef))
        return Result.Cancel;

      var geometry = objRef.Geometry();
      if (geometry == null)
        return Result.Failure;

      if (!AskPlane(doc, out Plane tangentPlane))
        return Result.Cancel;

      MathUtils.MovePlaneUnderObject(ref tangentPlane, geometry);
      doc.Views.Redraw();



      // Ask for the curve or the value to divide it
      Curve curveOnMesh = null;
      RhinoObject idObject = null;
      // A true toggle reads the value as the number of copies, and false reads it as the distance
      // between copies; both start from the last run's stored choices.
      var toggle = new OptionToggle(Settings.GetBool(ModeKey, false),
                          I18n.RhinoTr("DistanceBased"), I18n.Tr("ArrayNumber"));

      // The value has a lower limit of 0.1, so a spacing of zero or less cannot be entered.
      var value = new OptionDouble(Settings.GetDouble(ValueKey, 10), true, 0.1);
      using (var getCurveDiv = new GetObject())
      {
        getCurveDiv.AddOptionToggle(I18n.Tr("Mode"), ref toggle);
        getCurveDiv.AddOptionDouble(I18n.Tr("Value"), ref value);
        getCurveDiv.SetCommandPrompt(I18n.Tr("Select curve on a mesh"));
        getCurveDiv.AcceptNothing(true);
        getCurveDiv.SetCustomGeometryFilter(CommonUtils.CurveCustomFilter);
        GetResult res;
        // Choosing an option returns Option and prompts again with the updated values, Cancel ends
        // the command, and Enter leaves the loop with no curve, which then returns Failure.
        do
        {
          res = getCurveDiv.Get();
          if (res == GetResult.Cancel)
            return Result.Cancel;

          if (res == GetResult.Nothing)
            break;

        }
        while (res != GetResult.Object);

        if (res == GetResult.Object)
        {
          curveOnMesh = getCurveDiv.Object(0).Curve();
          idObject = getCurveDiv.Object(0).Object();
        }
        else
        {
          curveOnMesh = null;
        }

        if (curveOnMesh == null)
          return Result.Failure;

        // Assign the things selected now to the values for next time
        Settings.SetBool(ModeKey, toggle.CurrentValue);
        Settings.SetDouble(ValueKey, value.CurrentValue);
      }

      // The selected curve's document object is handed over as well as the document when the
      // destination mesh is resolved.
      if (!CopyOnMeshUtils.GetDestinationMesh(doc, idObject, out Mesh destinationMesh, out var _))
        return Result.Cancel;
      
      var divs = new List<double>();
      if(toggle.CurrentValue)
      {
        // The count is rounded before use, so 5.4 becomes 5 and DivideByCount(4, true) yields five
        // parameters on an open curve, ends included. A value such as 1.2 rounds to 1, is raised
        // to 2, and gives just the two end points.
        int intpart = (int)Math.Round(value.CurrentValue);
        if (intpart < 2)
        {
          intpart = 2;
          RhinoApp.WriteLine(MeshUtils.ArrayOnMeshErrorString);
        }
        divs = new List<double>(curveOnMesh.DivideByCount(intpart - 1, true));
      }
      else
      {
        // DivideByLength can return null, for example when the spacing exceeds the curve length.
        // The empty fallback then reaches the count check below and cancels instead of throwing.
        divs = new List<double>(curveOnMesh.DivideByLength(value.CurrentValue, true) ?? new double[0]);
      }

      if( divs.Count == 0 ) return Result.Cancel;

      // using the first point!
      var pt = curveOnMesh.PointAt( divs[0] );
      Plane destinationPlane = default(Plane);
      var transformedCopy = MeshUtils.MoveObjOnMeshPoint(destinationMesh, geometry, tangentPlane, curveOnMesh, pt, out destinationPlane, ClosestPointTol);
      
      if (transformedCopy == null)
        return Result.Failure;

      var deleteInput = new OptionToggle(Settings.GetBool(DeleteInputKey, false), I18n.Tr("No"), I18n.Tr("Yes"));
      if (!AskRotation(destinationPlane, transformedCopy, deleteInput, out double angle))
        return Result.Cancel;
      Settings.SetBool(DeleteInputKey, deleteInput.CurrentValue);

      // The rotation is applied once to the source geometry before the loop, so every copy placed
      // afterwards carries the same turn about the tangent plane's normal.
      var rotTransform = Transform.Rotation(angle, tangentPlane.Normal, tangentPlane.Origin);
      geometry.Transform(rotTransform);

      Plane placedPlane = default(Plane);
      for (int i = 0; i < divs.Count; i++)
      {
        pt = curveOnMesh.PointAt(divs[i]);
        var objCopyPlaced = MeshUtils.MoveObjOnMeshPoint(destinationMesh, geometry, tangentPlane, curveOnMesh, pt, out placedPlane, ClosestPointTol);

        // A point where placement fails is skipped, and the remaining copies are still added.
        if (objCopyPlaced == null) continue;

        // Copies are suffixed 1, 2, 3 and so on, in curve-parameter order.
        var attributes = CreateOutputAttributes(doc, objRef.Object(), (i+1).ToString());
        Modifier.CopyModifiers(attributes, objRef);
        var id = doc.Objects.Add(objCopyPlaced, attributes);
        var resObj = doc.Objects.Find(id);
        Modifier.SetOwner(resObj);
      }

      // The input object is deleted only after all copies are added, because each placement reads
      // its geometry.
      if (deleteInput.CurrentValue)
        doc.Objects.Delete(objRef, true);

      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
