/*
 * Copies one selected object onto a chosen point of a mesh, turned by an angle the user picks, and
 * supplies the prompt helpers that the array command reuses. SafeRun asks, in order, for the
 * object, a reference plane, the destination mesh, a point on that mesh and a rotation. The
 * reference plane is moved under the object, and MeshUtils.MoveObjOnMeshPoint maps the geometry
 * from it to the mesh point. The delete-input toggle is shared by the point and rotation prompts
 * through ref. Its final value decides whether the original object's geometry is replaced or a new
 * object is added.
 */
using System;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Color = System.Drawing.Color;

namespace GaltaLio
{
  public class CopyOnMeshCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Only this parameterless constructor records the static instance; a derived command calls the
    /// int overload so that it does not overwrite it.
    /// </summary>
    public CopyOnMeshCmd() { _instance = this; }

    public CopyOnMeshCmd(int skipInstance) { }

    private static CopyOnMeshCmd _instance;
    public static CopyOnMeshCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "B_CopyOnMesh";

    private const string DeleteInputKey = "deleteinputkey";
    /// <summary>
    /// Passed as the closest-point tolerance to every MoveObjOnMeshPoint call in this class and in
    /// the array command.
    /// </summary>
    private protected const double ClosestPointTol = 0.0;

    /// <summary>
    /// Colours used by the rotation prompt's dynamic drawing: the guide line and circle, and the
    /// preview of the geometry.
    /// </summary>
    private protected readonly Color RotationCircleColor = Color.WhiteSmoke;
    private protected readonly Color PreviewColor = Color.Yellow;

    protected override string OutputName => "copy";
    protected override string CommandContextHelpUrl => "https://docs.example/meshgen/#b_copyonmesh";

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

      if (!CopyOnMeshUtils.AskDestinationMesh(out Mesh destinationMesh, out var _))
        return Result.Cancel;

      var deleteInput = new OptionToggle(Settings.GetBool(DeleteInputKey, false), I18n.Tr("No"), I18n.Tr("Yes"));
      Point3d targetPoint;
      // The point is constrained to the destination mesh. Clicking the DeleteInput option returns
      // Option and re-prompts, so the toggle can be flipped any number of times before a point is
      // picked.
      using (var getPt = new GetPoint())
      {
        getPt.AddOptionToggle(I18n.Tr("DeleteInput"), ref deleteInput);
        getPt.Constrain(destinationMesh, false);
        getPt.SetCommandPrompt(I18n.Tr("Please select the point on the mesh where you want to copy the object"));
        var get_rc = getPt.Get();
        while (get_rc == GetResult.Option)
        {
          get_rc = getPt.Get();
        }

        if (get_rc == GetResult.Cancel)
          return Result.Cancel;

        targetPoint = getPt.Point();
      }

      Plane destinationPlane = default(Plane);
      // A null curve tells MoveObjOnMeshPoint that this is a single placement with no path curve;
      // the array command passes its curve here.
      var transformedCopy = MeshUtils.MoveObjOnMeshPoint(destinationMesh, geometry, tangentPlane, null, targetPoint, out destinationPlane, ClosestPointTol);
      if (transformedCopy == null)
        return Result.Failure;

      // Clears the document selection before the rotation prompt, so the object picked at the
      // start is not highlighted during the preview.
      doc.Objects.UnselectAll();
      if (!AskRotation(destinationPlane, transformedCopy, deleteInput, out double angle))
        return Result.Cancel;
      Settings.SetBool(DeleteInputKey, deleteInput.CurrentValue);

      // Unlike the array command, the turn here is about the mesh plane's normal through the
      // picked mesh point, applied to the already placed copy.
      var rotTransform = Transform.Rotation(angle, destinationPlane.Normal, targetPoint);
      transformedCopy.Transform(rotTransform);

      // Replace swaps the original object's geometry for the placed copy, keeping its object id
      // and attributes. Otherwise a new object is added with output attributes and the source's
      // modifiers.
      if (deleteInput.CurrentValue)
      {
        doc.Objects.Replace(objRef.ObjectId, transformedCopy, false);
      }
      else
      {
        var attributes = CreateOutputAttributes(doc, objRef.Object(), "");
        Modifier.CopyModifiers(attributes, objRef);
        var id = doc.Objects.Add(transformedCopy, attributes);
        var resObj = doc.Objects.Find(id);
        Modifier.SetOwner(resObj);
      }

      doc.Views.Redraw();
      return Result.Success;
    }
    
    /// <summary>
    /// Asks for a single object; anything other than an object result (cancel, nothing) yields
    /// false with a null reference.
    /// </summary>
    protected bool AskObjectToCopy(RhinoDoc doc, out ObjRef objRef)
    {
      using (var getObj = new GetObject())
      {
        getObj.SetCommandPrompt(I18n.Tr("Please select the objects to copy"));
        var get_rc = getObj.Get();
        if (get_rc != GetResult.Object)
        {
          objRef = null;
          return false;
        }

        objRef = getObj.Object(0);
      }

      // Calls Select with select set to false, which deselects the picked object.
      doc.Objects.Select(objRef.ObjectId, false);
      var obj = objRef.Object();
      return true;
    }

    /// <summary>
    /// Lets the user choose the construction plane, world XY or a plane from three points as the
    /// reference plane. Returns false only on Cancel or when the three-point pick fails.
    /// </summary>
    protected bool AskPlane(RhinoDoc doc, out Plane plane)
    {
      plane = default(Plane);
      var selPlane = 0;
      int idxCplane, idxWorldPlane, idxPoints;

      using (var getPlaneType = new GetOption())
      {
        getPlaneType.SetCommandPrompt(I18n.Tr("Please select the coordinate system"));
        idxCplane = getPlaneType.AddOption(CopyOnMeshUtils.PlaneNames[CopyOnMeshUtils.PlaneChoice.CPlane]);
        idxWorldPlane = getPlaneType.AddOption(CopyOnMeshUtils.PlaneNames[CopyOnMeshUtils.PlaneChoice.World]);
        idxPoints = getPlaneType.AddOption(CopyOnMeshUtils.PlaneNames[CopyOnMeshUtils.PlaneChoice.Points]);
        getPlaneType.AcceptNothing(true);

        var get_rc = getPlaneType.Get();
        // Loops until an option is picked: Cancel aborts, Enter breaks out with no option, and any
        // other result prompts again.
        while (get_rc != GetResult.Option)
        {
          if (get_rc == GetResult.Cancel)
            return false;

          if (get_rc == GetResult.Nothing)
            break;

          get_rc = getPlaneType.Get();
        }

        // An option index of -1, as after Enter with no option picked, falls back to world XY.
        selPlane = getPlaneType.OptionIndex() == -1 ? idxWorldPlane : getPlaneType.OptionIndex() ;
      }

      if (selPlane == idxCplane)
      {
        var view = doc.Views.ActiveView;
        var vp = view.ActiveViewport;
        plane = vp.ConstructionPlane();
      }
      else if (selPlane == idxWorldPlane)
      {
        plane = Plane.WorldXY;
      }
      else if (selPlane == idxPoints)
      {
        if (!CopyOnMeshUtils.GetPlaneFrom3Points(out plane))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Produces a rotation angle in radians about the plane's normal, asked in two clicks or as a
    /// typed number of degrees. Returns false only on Cancel. Enter gives 0, and geometry that is
    /// neither a curve nor convertible to a mesh skips the prompts and returns 0.
    /// </summary>
    protected bool AskRotation(Plane tangentPlane, GeometryBase geometry, OptionToggle deleteInput, out double angle)
    {
      angle = 0;
      var curveToDraw = geometry as Curve;
      var meshToDraw = geometry.ToMesh();
      if (curveToDraw == null && meshToDraw == null)
        return true;

      var center = tangentPlane.Origin;
      var rotationAxis = tangentPlane.Normal;
      Point3d startRotationPt = default(Point3d);

      // Ask for base point
      using (var getBasePt = new GetPoint())
      {
        getBasePt.AddOptionToggle(I18n.Tr("DeleteInput"), ref deleteInput);
        getBasePt.Constrain(tangentPlane, false);
        getBasePt.SetCommandPrompt(I18n.Tr("Please select the point to start the rotation or write the degrees"));
        getBasePt.SetBasePoint(center, true);
        // Typed numbers are accepted as degrees; Enter accepts no rotation.
        getBasePt.AcceptNumber(true, false);
        getBasePt.AcceptNothing(true);
        // Preview for the first click: the unrotated geometry plus a line and circle from the
        // centre to the cursor, whose radius is the cursor's distance.
        getBasePt.DynamicDraw += (sender, e) =>
        {
          if (meshToDraw != null)
            e.Display.DrawMeshWires(meshToDraw, PreviewColor);
          else if (curveToDraw != null)
            e.Display.DrawCurve(curveToDraw, PreviewColor);

          var pt = e.CurrentPoint;
          var line = new Line(center, pt);
          e.Display.DrawLine(line, RotationCircleColor);
          e.Display.DrawCircle(new Circle(tangentPlane, center, line.Length), RotationCircleColor);
        };

        var get_rc = getBasePt.Get();
        while (get_rc == GetResult.Option)
        {
          get_rc = getBasePt.Get();
        }

        // A point only fixes where the turn starts, while a typed number or Enter finishes at once
        // without the second prompt.
        if (get_rc == GetResult.Point)
        {
          startRotationPt = getBasePt.Point();
        }
        else if (get_rc == GetResult.Number)
        {
          // Degrees to radians, for example 90 becomes π/2 ≈ 1.5708.
          angle = getBasePt.Number() * Math.PI / 180.0;
          return true;
        }
        else if (get_rc == GetResult.Nothing)
        {
          angle = 0;
          return true;
        }
        else if (get_rc == GetResult.Cancel)
          return false;
      }

      // The start line fixes the zero direction, and all later angles are measured from it in the
      // tangent plane.
      var startLine = new Line(center, startRotationPt);
      var circle = new Circle(tangentPlane, center, center.DistanceTo(startRotationPt));

      // Ask for end point
      using (var getEndPt = new GetPoint())
      {
        getEndPt.AddOptionToggle(I18n.Tr("DeleteInput"), ref deleteInput);
        getEndPt.SetCommandPrompt(I18n.Tr("Click when the rotation is completed"));
        getEndPt.SetBasePoint(center, true);
        getEndPt.AcceptNumber(true, false);
        getEndPt.AcceptNothing(true);
        getEndPt.Constrain(tangentPlane, true);
        getEndPt.DynamicDraw += (sender, e) =>
        {
          // The cursor is projected onto the tangent plane, so the previewed angle matches the
          // in-plane angle computed after the click.
          var currentPt = tangentPlane.ClosestPoint(e.CurrentPoint);
          var line = new Line(center, currentPt);
          // A signed in-plane angle from the start line to the cursor line, used to rotate a copy
          // of the preview geometry on each redraw without altering the source.
          var deviation = Vector3d.VectorAngle(startLine.Direction, line.Direction, tangentPlane);
          circle.ClosestParameter(startRotationPt, out var startParam);
          circle.ClosestParameter(currentPt, out var endParam);

          e.Display.DrawPoint(startRotationPt, RotationCircleColor);
          e.Display.DrawPoint(currentPt, RotationCircleColor);
          e.Display.DrawLine(startLine, RotationCircleColor);
          e.Display.DrawLine(line, RotationCircleColor);

          var tRot = Transform.Rotation(deviation, rotationAxis, center);
          
          if (meshToDraw != null)
          {
            var meshDup = meshToDraw.DuplicateMesh();
            meshDup.Transform(tRot);
            e.Display.DrawMeshWires(meshDup, PreviewColor);
            return;
          }
          
          if (curveToDraw != null)
          {
            var curveDup = curveToDraw.DuplicateCurve();
            curveDup.Transform(tRot);
            e.Display.DrawCurve(curveDup, PreviewColor);
          }
        };
        var get_rc = getEndPt.Get();
        while (get_rc == GetResult.Option)
        {
          get_rc = getEndPt.Get();
        }

        if (get_rc == GetResult.Point)
        {
          var endRotationPt = getEndPt.Point();
          // The final angle is measured like the preview, from the start direction to the clicked
          // point around the plane: a click at a right angle counter-clockwise from the start
          // gives about 1.5708.
          angle = Vector3d.VectorAngle(startLine.Direction, endRotationPt - center, tangentPlane);
        }
        else if (get_rc == GetResult.Number)
        {
          // A typed number here overrides the clicked start point and is again read as degrees.
          angle = getEndPt.Number() * Math.PI / 180.0;
        }
        else if (get_rc == GetResult.Nothing)
        {
          angle = 0;
          return true;
        }
        else if (get_rc == GetResult.Cancel)
        {
          return false;
        }
      }

      return true;
    }
  }
}
