/*
 * Builds a displaced mesh from closed planar curves laid inside a rectangular frame. First,
 * AskCurvesAndBound collects the curves, flattens them onto the world XY plane, splits them at
 * self-intersections and rejoins them, and then checks that the chosen frame is an axis-aligned
 * rectangle. SafeRun then asks for a mesh and the edge length, white and black values, and saves
 * those values to Settings. It moves the curves so the frame's minimum corner lies at the origin
 * and adds the result of DigitalTexturesUtils.DisplaceAlongCurves to the document as a new mesh.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects.Custom;
using Callavo;
using System.Collections.Generic;
using Rhino.Geometry.Intersect;
using System;
using System.Linq;
using Rhino.Input;
using Rhino.DocObjects.Tables;
using Eto.Forms;

namespace GaltaLio
{
  [CommandStyle(Style.Hidden)]
  [System.Runtime.InteropServices.Guid("119cd7b9-cbd1-4821-b21f-6fd2eb8d55ca")]
  public class DisplaceAlongCurvesCmd : ExceptionSafeCommand
  {
    public DisplaceAlongCurvesCmd()
    {
      Instance = this;
    }

    public static DisplaceAlongCurvesCmd Instance { get; private set; }

    public override string EnglishName
    {
      get { return "B_DisplaceAlongCurves"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var carves = AskCurvesAndBound(doc, out Curve bound, 0.001);

      if (carves == null)
        return Result.Failure;
      // Stored defaults are an edge length of 2, white of 0.5 and black of -0.5.
      OptionDouble edgeLenOption = new OptionDouble(Settings.GetDouble("vectDTedgelenkey", 2));
      OptionDouble whiteOption = new OptionDouble(Settings.GetDouble("vectDTwhitekey", 0.5));
      OptionDouble blackOption = new OptionDouble(Settings.GetDouble("vectDTblackkey", -0.5));

      RhinoObject obj;
      GeometryBase baseObj = null;

      using (var go = new GetObject())
      {
        go.AddOptionDouble(I18n.RhinoTr("EdgeLen"), ref edgeLenOption);
        go.AddOptionDouble(I18n.RhinoTr("White"), ref whiteOption);
        go.AddOptionDouble(I18n.RhinoTr("Black"), ref blackOption);
        go.GeometryFilter = ObjectType.Mesh;
        var res = go.Get();
        // Option clicks only update the option objects. Their values are read after a mesh is
        // picked.
        while (res == GetResult.Option)
        {
          res = go.Get();
        }
        if (res != GetResult.Object)
          return Result.Cancel;
        baseObj = go.Object(0).Geometry();
        obj = go.Object(0).Object();
      }

      Settings.SetDouble("vectDTedgelenkey", edgeLenOption.CurrentValue);
      Settings.SetDouble("vectDTwhitekey", whiteOption.CurrentValue);
      Settings.SetDouble("vectDTblackkey", blackOption.CurrentValue);

      doc.Objects.UnselectAll();

      var mesh = MeshUtils.ToMesh(baseObj);
      if (mesh == null)
        return Result.Cancel;

      // The remapper is built from both the picked object and its mesh form, and goes to the
      // displacement step with them.
      var remapper = VectorDigitalTextureMod.CreateRemapper(obj, mesh);
      var frameBounds = bound.GetBoundingBox(true);

      //translate all carves to the origin of the plane of reference
      var trans = Transform.Translation(new Vector3d(-frameBounds.Min));
      foreach (var cu in carves)
      {
        cu.Transform(trans);
      }
      frameBounds.Transform(trans);
      
      //run algorithm
      var m = DigitalTexturesUtils.DisplaceAlongCurves(obj, mesh, remapper, carves, edgeLenOption.CurrentValue, frameBounds.Diagonal.X, frameBounds.Diagonal.Y, blackOption.CurrentValue, whiteOption.CurrentValue);
      doc.Objects.AddMesh(m);

      return Result.Success;
    }

    /// <summary>
    /// Returns the processed curves and, through frame, the selected bounding curve. It returns
    /// null if either prompt is cancelled or if the frame fails CheckBound.
    /// </summary>
    public static List<Curve> AskCurvesAndBound(RhinoDoc doc, out Curve frame, double tol = 0.001)
    {
      List<Curve> result = new List<Curve>();
      frame = null;

      using (var go = new GetObject())
      {
        go.SetCommandPrompt(I18n.Tr("Please select planar curves for the digital texture"));
        go.GeometryFilter = ObjectType.Curve;
        var res = go.GetMultiple(1, 0);

        if (res != GetResult.Object)
          return null;

        foreach (var o in go.Objects())
        {
          List<Curve> sets = new List<Curve>();
          var orc = o.Geometry() as Curve;
          // Each curve is flattened onto world XY before being tested for self-intersections, so
          // crossings that appear only in plan view count.
          var prc = Curve.ProjectToPlane(orc, Plane.WorldXY);
          CurveIntersections crs = Intersection.CurveSelf(prc, tol);
          if (crs.Count == 0)
            sets.Add(prc);
          else
          {
            List<double> parameters = new List<double>();

            // Both parameters of each crossing are split points, so every loop is cut free.
            // Curve.JoinCurves then reassembles the pieces.
            foreach (IntersectionEvent ev in crs)
            {
              parameters.Add(ev.ParameterA);
              parameters.Add(ev.ParameterB);
            }

            sets.AddRange(prc.Split(parameters));
          }

          var crvs = new List<Curve>(Curve.JoinCurves(sets));
          foreach (var crv in crvs)
          {
            // The test is on the original selected curve, so all pieces of a closed input are kept
            // and all pieces of an open input are dropped.
            if (orc.IsClosed)
              result.Add(crv);
          }
        }
      }

      doc.Objects.UnselectAll();
      doc.Views.Redraw();

      List<RhinoObject> objects = new List<RhinoObject>();

      using (var go = new GetObject())
      {
        go.GeometryFilter = ObjectType.Curve;
        go.SetCommandPrompt(I18n.Tr("Please select the bounding rectangle for your texture"));
        var res = go.Get();
        if (res != GetResult.Object)
          return null;

        var rcoref = go.Object(0);
        var rco = rcoref.Object();

        objects.Add(rco);

      }
      frame = objects[0].Geometry as Curve;

      if (!CheckBound(frame))
        return null;

      doc.Objects.UnselectAll();
      doc.Views.Redraw();

      return result;

    }

    /// <summary>
    /// Accepts the curve only if it lies within tol of the world XY rectangle spanned by its own
    /// bounding box. This rejects rotated or non-rectangular frames.
    /// </summary>
    private static bool CheckBound(Curve bound, double tol = 0.1)
    {

      var boundingBox = bound.GetBoundingBox(true);
      Rectangle3d rectPlane = new Rectangle3d(Plane.WorldXY, boundingBox.Min, boundingBox.Max);
      Polyline pl = rectPlane.ToPolyline();

      if (Curve.GetDistancesBetweenCurves(bound, pl.ToPolylineCurve(), 0.1, out double maximum_distance, out double maximum_distance_param1, out double maximum_distance_param2, out double minimum_distance, out double minimum_distance_param1, out double minimum_distance_param2))
      {
        if (maximum_distance < tol)
          return true;
      }
      return false;
    }
  }
}
