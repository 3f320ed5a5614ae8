/*
 * Builds a lace mesh along a selected curve, using points near the curve as cross-section samples.
 * Each point's name may carry ROT, FLD, SKX and SKY values that set torsion, fold and shrink for
 * that sample. Samples are sorted by curve parameter and must reach both curve ends. They get
 * frames chained from one to the next, and together with a round or flat section they are passed
 * to LacePieceBuilder. A valid result is added to the document with a subdivision modifier.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using System;
using System.Collections.Generic;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("58431D1A-5188-4BD7-802E-275369D740FB")]
  [CommandStyle(Style.Hidden)]
  public class LacesPieceBuilderCmd : ExceptionSafeCommand
  {
    #region static

    /// <summary>
    /// Dim is the width of the flat section, or the diameter of the round one, which uses Dim/2 as
    /// radius. Thickness applies only to the flat section.
    /// </summary>
    public static double Dim { get; set; } = 4.0;
    public static double Thickness { get; set; } = 1.0;

    /// <summary>
    /// 0 selects a round section and 1 a flat one. Any other value sets no section.
    /// </summary>
    public static int TypeProfile { get; set; } = 1;

    #endregion static

    public LacesPieceBuilderCmd()
    {
      Instance = this;
    }

    ///<summary>The only instance of the LacesPieceBuilderCmd command.</summary>
    public static LacesPieceBuilderCmd Instance { get; private set; }

    public override string EnglishName => "B_LacesPieceBuilder";

    protected override string OutputName => "lace_piece";

    /// <summary>
    /// Splits the name on spaces and keeps tokens of the form KEY=number. Example: "ROT=15 FLD=30
    /// x" gives {ROT:15, FLD:30}. Tokens with two '=' or a non-numeric value are dropped, and a
    /// repeated key keeps its last value.
    /// </summary>
    private Dictionary<string, double> GetTokens(string name)
    {
      Dictionary<string, double> ret = [];
      if (name != null && name != "")
      {
        string[] tokens = name.Split(' ');
        foreach (var item in tokens)
        {
          if (item.Contains("="))
          {
            var parts = item.Split('=');
            if (parts != null && parts.Length == 2)
            {
              if (double.TryParse(parts[1], out double val))
              {
                ret[parts[0]] = val;
              }
            }
          }
        }
      }
      return ret;
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      Result rc = RhinoGet.GetMultipleObjects("Select curve and sample points", true, Rhino.DocObjects.ObjectType.Point | Rhino.DocObjects.ObjectType.Curve, out var objRef);
      if (rc != Result.Success || objRef == null)
        return rc;

      Curve curve = null;
      List<PointObject> samplePoints = [];
      // If several curves are picked, the last one processed is used.
      foreach (var item in objRef)
      {
        if (item.Object().Geometry is Curve)
          curve = item.Object().Geometry as Curve;
        else if (item.Object() is PointObject)
        {
          PointObject point = item.Object() as PointObject;
          samplePoints.Add(point);
        }
      }

      double tol = 0.5;

      if (curve is not null)
      {
        Callavo.LacePieceBuilder lacePiece;
        // Points farther than 0.5 from the curve are dropped. Stepping i back keeps the next point
        // from being skipped after RemoveAt.
        for (var i = 0; i < samplePoints.Count; i++)
        {
          if (!curve.ClosestPoint(samplePoints[i].PointGeometry.Location, out double t, tol))
          {
            samplePoints.RemoveAt(i);
            i--;
          }
        }

        List<Callavo.LacesSampleInfo> sampleInfo = [];
        for (var i = 0; i < samplePoints.Count; i++)
        {
          PointObject point = samplePoints[i];
          curve.ClosestPoint(point.PointGeometry.Location, out double t, tol);
          Callavo.LacesSampleInfo info = new()
          {
            Param_t = t,
          };

          // Each section plane is normal to the curve tangent at the sample.
          var tan = curve.TangentAt(t);
          info.Plane = new Plane(point.PointGeometry.Location, tan);

          string name = point.Name;
          var tokens = GetTokens(name);
          // ROT and FLD are read in degrees and stored in radians. SKX and SKY each replace one
          // component of Shrink and keep the other.
          if (tokens.ContainsKey("ROT"))
            info.TorsionAngle = RhinoMath.ToRadians(tokens["ROT"]);
          if (tokens.ContainsKey("FLD"))
            info.FoldAngle = RhinoMath.ToRadians(tokens["FLD"]);
          if (tokens.ContainsKey("SKX"))
            info.Shrink = new Vector2d(tokens["SKX"], info.Shrink.Y);
          if (tokens.ContainsKey("SKY"))
            info.Shrink = new Vector2d(info.Shrink.X, tokens["SKY"]);

          sampleInfo.Add(info);
        }

        // Sorting by parameter puts the samples in order along the curve, whatever order they were
        // picked in.
        sampleInfo.Sort((a, b) => a.Param_t.CompareTo(b.Param_t));

        if (sampleInfo.Count > 0)
        {
          // The first and last samples must lie within 0.1 of the curve's start and end, otherwise
          // the command fails with a prompt.
          var p0 = sampleInfo[0].Location;
          var dist = p0.DistanceTo(curve.PointAtStart);
          if (dist > 0.1)
          {
            RhinoApp.WriteLine("Insert a sample point at start");
            return Result.Failure;
          }

          var pN = sampleInfo[sampleInfo.Count - 1].Location;
          dist = pN.DistanceTo(curve.PointAtEnd);
          if (dist > 0.1)
          {
            RhinoApp.WriteLine("Insert a sample point at end");
            return Result.Failure;
          }
        }
        else
        {
          RhinoApp.WriteLine("No sample points");
          return Result.Failure;
        }

        // Planes transform
        Plane plane = sampleInfo[0].Plane;
        // The first frame uses the tangent as X and a Y axis built from world Z through two cross
        // products.
        Vector3d prevN = plane.Normal;
        Vector3d tX = Vector3d.CrossProduct(prevN, Vector3d.ZAxis);
        tX.Unitize();
        Vector3d tZ = Vector3d.CrossProduct(tX, prevN);
        sampleInfo[0].Plane = new Plane(sampleInfo[0].Location, prevN, tZ);
        // Each later frame builds its side vector from the previous frame's Y axis instead of
        // world Z, so the orientation is carried along the curve.
        for (var i = 1; i < sampleInfo.Count; i++)
        {
          var info = sampleInfo[i];
          Vector3d n0 = info.Plane.Normal;

          Vector3d n1 = n0;
          tX = Vector3d.CrossProduct(n1, sampleInfo[i - 1].Plane.YAxis);
          tX.Unitize();
          tZ = Vector3d.CrossProduct(tX, n0);
          info.Plane = new Plane(info.Location, n0, tZ);
        }

        var length = 0.0;
        lacePiece = new(length, sampleInfo);

        Callavo.Lace l = new();
        if (TypeProfile == 0)
        {
          l.SetRoundSection(Dim / 2.0);
        }
        else if (TypeProfile == 1)
        {
          l.SetFlatSection(Dim, Thickness);
        }
        // Only a non-null, valid mesh is added. Otherwise the command still reports success.
        var mesh = lacePiece.Build(l);
        if (mesh != null && mesh.IsValid)
        {
          ObjectAttributes att = CreateOutputAttributes(doc, null, "");
          var meshId = doc.Objects.AddMesh(mesh, att);
          AddSubdiveModifier(doc, meshId);
        }
      }
      else
      {
        return Result.Failure;
      }

      return Result.Success;
    }

    /// <summary>
    /// Reuses the object's modifier stack from its user data, or creates and attaches one, then
    /// appends a subdivision modifier that targets the object's id.
    /// </summary>
    private void AddSubdiveModifier(RhinoDoc doc, Guid id)
    {
      var target = doc.Objects.Find(id);
      if (target != null)
      {
        ModifierStack ms = ModifierStack.Get(target);
        if (ms == null)
        {
          ms = new ModifierStack();
          target.Attributes.UserData.Add(ms);
        }
        var m = SubdivisionSurfaceMod.Create(target.Id);
        ms.Modifiers.Add(m);
      }
    }
  }
}
