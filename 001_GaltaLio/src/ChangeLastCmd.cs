/*
 * Maps a set of planar curves from one last outline onto another. The user picks the curves to
 * map, then a source outline, then a target outline. A rectangle around all of them is
 * triangulated with the source outline embedded. The mesh is moved so the two outlines share a
 * bounding-box centre, and the vertices on the source outline are pinned to their closest points
 * on the target. An ARAP solve then deforms the mesh in XY for the chosen number of steps. A
 * Remapper built from the mesh before and after the solve carries each curve across, and the
 * result either replaces the original or is added as a copy.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("f1b94085-7829-4d21-bd1f-e60fc77829dc")]
  public class ChangeLastCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// These settings keys store the precision and copy choices, which are read as defaults on the
    /// next run.
    /// </summary>
    private const string IterationsKey = "iterations-count";
    private const string CopyKey = "copy-curves";

    public ChangeLastCmd()
    {
      Instance = this;
    }

    public static ChangeLastCmd Instance { get; private set; }
    public override string EnglishName => "B_ChangeLast";

    protected override string CommandContextHelpUrl => "https://help.example/bxrdocs/last/#b_changelast";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      List<CurveObject> bboardToMap = [];
      Curve srcCurve = null, dstCurve = null;
      BoundingBox bbox = BoundingBox.Empty;

      // Precision is kept between 1 and 100 and defaults to 1. It sets the number of ARAP steps
      // run below.
      OptionInteger iterations = new(Settings.GetInteger(IterationsKey, 1), 1, 100);
      OptionToggle copy = new(Settings.GetBool(CopyKey, false), "No", "Yes");
      using (var go = new GetObject())
      {
        go.SetCommandPrompt(I18n.Tr("Select the curves to map"));
        go.AddOptionInteger("Precision", ref iterations);
        go.AddOptionToggle("CopyCurves", ref copy);
        // At least one object is required and there is no upper limit. Clicking an option returns
        // Option, so the loop asks again until objects are picked or the prompt is cancelled.
        var rc = go.GetMultiple(1, 0);
        while (rc == Rhino.Input.GetResult.Option)
        {
          rc = go.GetMultiple(1, 0);
          continue;
        }
        if (rc != Rhino.Input.GetResult.Object)
          return Result.Cancel;

        // Non-curve picks are skipped. The box collects the mapped curves so the triangulated
        // region covers all of them.
        foreach (var obj in go.Objects())
        {
          var curve = obj.Object() as CurveObject;
          if (curve != null)
          {
            bboardToMap.Add(curve);
            bbox.Union(curve.Geometry.GetBoundingBox(true));
          }
        }

        // Turning off pre-selection makes the next two picks interactive, so the already selected
        // curves are not taken again as the source.
        go.DisablePreSelect();
        go.SetCommandPrompt(I18n.Tr("Select the source last curve"));
        rc = go.Get();
        while (rc == Rhino.Input.GetResult.Option)
        {
          rc = go.Get();
          continue;
        }
        if (rc != Rhino.Input.GetResult.Object)
          return Result.Cancel;

        var geo = go.Object(0)?.Geometry();
        if (geo != null)
          srcCurve = geo as Curve;

        if (srcCurve != null)
          bbox.Union(srcCurve.GetBoundingBox(true));

        doc.Objects.UnselectAll();
        go.SetCommandPrompt(I18n.Tr("Select the target last curve"));
        rc = go.Get();
        while (rc == Rhino.Input.GetResult.Option)
        {
          rc = go.Get();
          continue;
        }
        if (rc != Rhino.Input.GetResult.Object)
          return Result.Cancel;

        geo = go.Object(0)?.Geometry();
        if (geo != null)
          dstCurve = geo as Curve;
      }

      if (srcCurve is null || dstCurve is null)
      {
        return Result.Cancel;
      }

      // The solve works only in XY, which is why both outlines must be planar.
      if (!srcCurve.IsPlanar() || !dstCurve.IsPlanar())
      {
        RhinoApp.WriteLine(I18n.Tr("Curves are not planar"));
        return Result.Failure;
      }

      // Precision
      bbox.Inflate(5, 5, 0);
      // The box is grown by 5 in X and Y, and its corners at minimum Z form a closed rectangle.
      // Example: a 90×30 box becomes 100×40 with a perimeter of 280, so tol stays 5. A perimeter
      // of 8 would give tol = 8/50 = 0.16.
      var points = new List<Point3d>
      {
        bbox.Corner(true, true,true),
        bbox.Corner(true, false, true),
        bbox.Corner(false, false, true),
        bbox.Corner(false, true, true),
        bbox.Corner(true, true, true)
      };
      PolylineCurve boundary = new(points);
      var length = boundary.GetLength();
      var tol = 5.0;

      if (length < 10)
      {
        tol = length / 50;
      }

      // Remember
      Settings.SetInteger(IterationsKey, iterations.CurrentValue);
      Settings.SetBool(CopyKey, copy.CurrentValue);

      // The indices returned in prescribedIndices are used below as the vertices to pin onto the
      // target curve.
      var mesh = AM_API.TriangulateMesh(boundary, [], [srcCurve], tol, out HashSet<int> prescribedIndices, true);
      if (mesh is null)
      {
        RhinoApp.WriteLine(I18n.Tr("Start curve isn't meshable"));
        return Result.Failure;
      }

      // transform
      var dstBboxCenter = dstCurve.GetBoundingBox(true).Center;
      var srcBboxCenter = srcCurve.GetBoundingBox(true).Center;
      // Moving the source onto the target's box centre means closest-point projection starts from
      // nearby positions. The same translation is applied to every curve before it is remapped.
      var tr = Transform.Translation(dstBboxCenter - srcBboxCenter);

      mesh.Transform(tr);

      var meshTriangles = mesh.Faces.ToIntArray(true);
      var meshVerts = mesh.Vertices.ToFloatArray();

      List<uint> lockedIndexes = new(meshVerts.Length);
      List<float> lockedCoordinates = new(meshVerts.Length);

      // arr holds interleaved x,y per vertex. It is the solver's starting state, and after the
      // steps it is read back as the solved positions.
      float[] arr = new float[mesh.Vertices.Count * 2];
      for (int i = 0; i < mesh.Vertices.Count; i++)
      {
        Point3f pt = mesh.Vertices[i];
        arr[i * 2] = pt.X;
        arr[i * 2 + 1] = pt.Y;

        mesh.TextureCoordinates.SetTextureCoordinate(i, new Point2f(pt.X, pt.Y));

        // Each pinned vertex adds one index and two floats, in matching order, placed at its
        // closest point on the target curve.
        if (prescribedIndices.Contains(i))
        {
          dstCurve.ClosestPoint(pt, out double t);
          Point3d projected = dstCurve.PointAt(t);
          lockedIndexes.Add(Convert.ToUInt32(i));
          lockedCoordinates.Add((float)projected.X);
          lockedCoordinates.Add((float)projected.Y);
        }
      }

      // Faces are requested as triangles, so every three ints make one triangle. A null solver
      // aborts the command.
      var arap = UnwrapUtils.Arap.Create(meshVerts, mesh.Vertices.Count, meshTriangles, meshTriangles.Length / 3, lockedCoordinates.ToArray(), lockedIndexes.ToArray(), arr, true, 1.0);
      if (arap == null)
        return Result.Failure;
      // The progress meter is shown only for three or more steps.
      var showProgress = iterations.CurrentValue >= 3;

      if (showProgress)
        StatusBar.ShowProgressMeter(0, iterations.CurrentValue, "Calculating morph...", true, true);

      for (int i = 0; i < iterations.CurrentValue; i++)
      {
        arap.Step();
        if (showProgress)
          StatusBar.UpdateProgressMeter(1, false);
      }

      if (showProgress)
        StatusBar.HideProgressMeter();

      // The copy takes the solved XY at Z 0. It keeps the texture coordinates of the unsolved
      // mesh, so the two meshes share per-vertex texture coordinates.
      var resMesh = mesh.DuplicateMesh();
      // Update mesh and texture
      for (int i = 0; i < resMesh.Vertices.Count; i++)
      {
        float x = arr[i * 2];
        float y = arr[i * 2 + 1];

        resMesh.Vertices.SetVertex(i, x, y, 0);
        var pt = new Point2f(mesh.Vertices[i].X, mesh.Vertices[i].Y);
        resMesh.TextureCoordinates.SetTextureCoordinate(i, pt);
      }

      var remapper = new Remapper(0.01f, 1.0f);
      remapper.SetSourceMesh(mesh);
      remapper.SetTargetMesh(resMesh);
      remapper.Prepare();
      var failures = 0;
      foreach (var item in bboardToMap)
      {
        Curve crv = item.CurveGeometry;
        // A curve that cannot be converted to NURBS is counted as a failure and left untouched.
        if (crv.ToNurbsCurve() is not NurbsCurve nc)
        {
          failures++;
          continue;
        }
        // This is the same translation the mesh received, so the curve lies over the source mesh
        // when it is remapped.
        crv.Transform(tr);

        var remapped = remapper.RemapGeo(crv);
        // A result that is not exactly one curve is skipped without being counted as a failure.
        if (remapped != null && remapped.Length == 1)
        {
          if (remapped[0] is Curve c)
          {
            // Rebuild by segments, in case that is a polycurve
            c = RebuildBySegments(c);

            if (c != null)
            {
              if (!copy.CurrentValue)
                doc.Objects.Replace(item.Id, c);
              else
                doc.Objects.Add(c);
            }
          }
        }
      }

      if (failures > 0)
      {
        MessageBox.Show(failures.ToString() + " " + I18n.Tr("curve couldn't be mapped to new last"), MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
      }

      return Result.Success;
    }

    /// <summary>
    /// Rebuilds each segment as a NURBS curve with the same control-point count and degree, keeping
    /// end tangents, and joins the segments into a PolyCurve. The input is returned unchanged when
    /// it has no segments or when any segment fails to convert.
    /// </summary>
    public static Curve RebuildBySegments(Curve crv)
    {
      var segments = crv.DuplicateSegments();
      if (segments != null)
      {
        var res = new PolyCurve();
        foreach (var seg in segments)
        {
          if (!(seg.ToNurbsCurve() is NurbsCurve nc))
            return crv;

          nc = nc.Rebuild(nc.Points.Count, nc.Degree, true);

          res.AppendSegment(nc);
        }

        return res;
      }
      return crv;
    }

    /// <summary>
    /// Asks for a source curve and then a target curve. Pressing Enter (Nothing) returns null with
    /// abort false. Any other non-object result returns null with abort true. A tuple entry is null
    /// when the pick is not a curve.
    /// </summary>
    private Tuple<Curve, Curve> GetCouple(GetObject go, out bool abort)
    {
      Curve src = null;
      Curve dest = null;
      abort = false;
      go.EnablePreSelect(false, false);

      go.AcceptNothing(true);
      go.SetCommandPrompt(I18n.Tr("Select the source last curve"));
      var res = go.Get();
      for (; res == Rhino.Input.GetResult.Option; res = go.Get()) ;

      if (res == Rhino.Input.GetResult.Nothing)
      {
        abort = false;
        return null;
      }

      if (res != Rhino.Input.GetResult.Object)
      {
        abort = true;
        return null;
      }

      var geo = go.Object(0)?.Geometry();
      if (geo != null)
        src = geo as Curve;
      
      go.SetCommandPrompt(I18n.Tr("Select the target last curve"));
      res = go.Get();
      for (; res == Rhino.Input.GetResult.Option; res = go.Get()) ;

      if (res == Rhino.Input.GetResult.Nothing)
      {
        abort = false;
        return null;
      }

      if (res != Rhino.Input.GetResult.Object)
      {
        abort = true;
        return null;
      }

      geo = go.Object(0)?.Geometry();
      if (geo != null)
        dest = geo as Curve;

      return Tuple.Create(src, dest);
    }

    /// <summary>
    /// Calls to this method are removed unless DEBUG is defined. It adds the geometry in the given
    /// object color.
    /// </summary>
    [Conditional("DEBUG")]
    private void AddDebugGeo(RhinoDoc doc, GeometryBase geo, System.Drawing.Color color)
    {
      var att = doc.CreateDefaultAttributes();
      att.ColorSource = ObjectColorSource.ColorFromObject;
      att.ObjectColor = color;
      doc.Objects.Add(geo, att);
    }
  }
}
