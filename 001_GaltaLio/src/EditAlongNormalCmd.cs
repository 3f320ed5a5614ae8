using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GaltaLio
{
  /// <summary>
  /// Command that offsets picked mesh or SubD grips along their vertex normals by a signed distance
  /// given by two clicks, either moving them in place or extruding them as new geometry.
  /// </summary>
  public class EditAlongNormalCmd : ExceptionSafeCommand
  {
    private const string ActionKey = "action_grips";

    public EditAlongNormalCmd()
    {
      // Rhino only creates one instance of each command class defined in a
      // plug-in, so it is safe to store a refence in a static property.
      Instance = this;
    }

    ///<summary>The only instance of the EditAlongNormalCmd command.</summary>
    public static EditAlongNormalCmd Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "B_EditAlongNormal";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // True means move and false means extrude; the choice is saved under ActionKey only after
      // both points are picked, so a cancelled run keeps the previous choice.
      OptionToggle option = new OptionToggle(Settings.GetBool(ActionKey, true), I18n.RhinoTr("Extrude"), I18n.Tr("Move"));
      List<GripObject> grips = new List<GripObject>();

      // Whole selection loop
      using (GetObject go = new GetObject())
      {
        go.SetCommandPrompt(I18n.Tr("Please select the grips to edit"));
        go.AddOptionToggle(I18n.RhinoTr("Action"), ref option);
        go.GeometryFilter = ObjectType.Grip;

        // Loop if the user picks an option
        GetResult res = GetResult.Option;
        while (res == GetResult.Option)
        {
          // Picking an option returns GetResult.Option, so the prompt repeats until objects are
          // picked or the user cancels.
          res = go.GetMultiple(1, 0);
        }

        if (res != GetResult.Object)
        {
          return Result.Nothing;
        }

        for (int c = 0; c < go.ObjectCount; c++)
        {
          RhinoObject obj = go.Object(c).Object();
          // Only grip objects are kept; the geometry filter already limits picks, so this guards
          // the cast.
          if (obj is GripObject g)
          {
            grips.Add(g);
          }
        }
      }

      // 3D point selection loop what is the initial point
      Point3d fstPt = Point3d.Origin;
      using (GetPoint gp = new GetPoint())
      {
        // Rhino native commands allow a null input, so we will allow it as well.
        gp.AcceptNothing(true);
        gp.AddOptionToggle(I18n.RhinoTr("Action"), ref option);

        // Loop if the user picks an option
        GetResult res = GetResult.Option;
        while (res == GetResult.Option)
        {
          // Do not check for OptionIndex nor option != null
          // Because we are always setting it
          res = gp.Get();
        }
        // Only Cancel aborts; with AcceptNothing a Nothing result continues with the origin as
        // the base.
        if (res == GetResult.Cancel)
        {
          return Result.Nothing;
        }

        if (res == GetResult.Point)
          fstPt = gp.Point();
      }
      Color previewColor = ApplicationSettings.AppearanceSettings.FeedbackColor;

      // 3D point selection loop what is the second point
      Point3d sndPt = Point3d.Origin;
      using (GetPoint gp = new GetPoint())
      {
        gp.AddOptionToggle(I18n.RhinoTr("Action"), ref option);
        // The preview recomputes every normal on each mouse move, so for SubD owners a control-net
        // mesh is rebuilt per grip per redraw.
        gp.DynamicDraw += (s, e) =>
        {
          double instdist = e.CurrentPoint.DistanceTo(fstPt);
          // The distance is only a length, so the sign must come from the view for the preview to
          // match the final result.
          instdist = ComputeSign(doc, instdist, fstPt, e.CurrentPoint);
          List<Point3d> newpts = MoveGrips(doc, grips, instdist);

          var display = e.Display;
          display.DrawPoint(fstPt, PointStyle.ActivePoint, 3, previewColor);
          display.DrawLine(fstPt, e.CurrentPoint, previewColor);
          display.DrawPoint(e.CurrentPoint, PointStyle.X, 3, previewColor);

          for (int c = 0; c < grips.Count; c++)
          {
            display.DrawLine(grips[c].CurrentLocation, newpts[c], previewColor);
            display.DrawActivePoint(newpts[c]);
          }
        };

        // Loop if the user picks an option
        GetResult res = GetResult.Option;
        while (res == GetResult.Option)
        {
          // Do not check for OptionIndex nor option != null
          // Because we are always setting it
          res = gp.Get();
        }
        if (res == GetResult.Cancel)
        {
          return Result.Nothing;
        }

        sndPt = gp.Point();
      }

      // Save selected action
      Settings.SetBool(ActionKey, option.CurrentValue);

      // Move grips
      double dist = sndPt.DistanceTo(fstPt);
      // Uses the same sign rule as the preview so the result matches what was shown.
      dist = ComputeSign(doc, dist, fstPt, sndPt);
      List<Point3d> nupoints = MoveGrips(doc, grips, dist);

      // Move or extrude grips
      if (option.CurrentValue)
      {
        // Changed grips geometry
        HashSet<System.Guid> objIds = new HashSet<System.Guid>();
        // nupoints is built in the same order as grips, so index c pairs each grip with its
        // target.
        for (int c = 0; c < grips.Count; c++)
        {
          GripObject grip = grips[c];
          grip.CurrentLocation = nupoints[c];
          // Several grips can share one owner; the set makes each owner get a single GripUpdate.
          objIds.Add(grip.OwnerId);
        }

        foreach (System.Guid id in objIds)
        {
          RhinoObject ro = doc.Objects.FindId(id);
          if (ro != null)
          {
            doc.Objects.GripUpdate(ro, true);
          }
        }
      }
      else
      {
        // Grips are extruded
        ExtrudeGrips(doc, grips, nupoints);
      }

      return Result.Success;
    }

    /// <summary>
    /// Groups target points by owner so each mesh or SubD is rebuilt and replaced once.
    /// </summary>
    public void ExtrudeGrips(RhinoDoc doc, List<GripObject> grips, List<Point3d> nupoints)
    {
      // Build a dictionary with the object Id
      // and the indexes of the points to move
      // with the new location
      Dictionary<System.Guid, Dictionary<int, Point3d>> obpoints = new Dictionary<System.Guid, Dictionary<int, Point3d>>();
      for (int c = 0; c < grips.Count; c++)
      {
        GripObject gr = grips[c];
        System.Guid ob = gr.OwnerId;
        if (!obpoints.ContainsKey(ob))
        {
          obpoints[ob] = new Dictionary<int, Point3d>();
        }
        // A grip index repeated for the same owner keeps only its last target point.
        obpoints[ob][gr.Index] = nupoints[c];
      }

      foreach (KeyValuePair<System.Guid, Dictionary<int, Point3d>> kvp in obpoints)
      {
        System.Guid ob = kvp.Key;
        Dictionary<int, Point3d> gripmap = kvp.Value;

        RhinoObject rhOb = doc.Objects.FindId(ob);
        if (rhOb is MeshObject me)
        {
          Mesh msh = ExtrudeSingleMesh(me.MeshGeometry, gripmap);
          doc.Objects.Replace(me.Id, msh);
        }
        else if (rhOb is SubDObject sub)
        {
          // SubD is edited through its control-net mesh, so grip indices are used as vertex
          // indices of that mesh.
          Mesh msh = Mesh.CreateFromSubDControlNet(rhOb.Geometry as SubD);
          msh = ExtrudeSingleMesh(msh, gripmap);

          // Create SubD maintaining crease edges
          SubD extruded = SubD.CreateFromMesh(msh,
            new SubDCreationOptions()
            {
              InterpolateMeshVertices = false,
              InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshDoubleEdge
            }
          );

          doc.Objects.Replace(sub.Id, extruded);
        }
      }
    }

    /// <summary>
    /// Adds the moved vertices as new vertices and bridges each naked edge between an old vertex
    /// and a not yet handled neighbour with a quad; the original vertices stay where they are.
    /// </summary>
    public Mesh ExtrudeSingleMesh(Mesh mesh, Dictionary<int, Point3d> gripmap)
    {
      // Get the original topology info to add quad faces
      var edgeInfo = new MeshTopologyInfo(mesh);

      // First create all the new vertices
      Dictionary<int, int> rverts = new Dictionary<int, int>();
      List<int> orignal = new List<int>();
      foreach (KeyValuePair<int, Point3d> kvp in gripmap)
      {
        // Maps each original vertex index to the index of its moved copy, used by rverts lookups
        // below.
        rverts[kvp.Key] = mesh.Vertices.Add(kvp.Value);
        orignal.Add(kvp.Key);
      }

      // Then create the new quad faces
      HashSet<int> createE = new HashSet<int>();
      // The loop stops before the last entry, so with a single grip no quads are added.
      for (int c = 0; c < orignal.Count - 1; c++)
      {
        // Next vertex that is being moved
        int v = orignal[c];
        // Collect vertices that will have a hole
        // between their starting and end position
        createE.Add(v);

        var edges = edgeInfo.VertexConnectedEdges(v);
        foreach (int ed in edges)
        {
          var info = edgeInfo.Edges[ed];
          int[] faces = edgeInfo.EdgeConnectedFaces(ed);

          // If it is naked
          if (faces[1] == -1)
          {
            int en = (info.A == v) ? info.B : info.A;
            // and its other end is moved too and not yet bridged
            if (!createE.Contains(en) && rverts.ContainsKey(en))
            {
              MeshFace face = mesh.Faces[faces[0]];
              int second = face.A, third = face.B;
              // Adapt normals
              if (face.IsQuad)
              {
                // A -- D
                // |    |
                // B -- C
                if (v == face.A)
                {
                  if (en == face.D)
                  {
                    second = face.D;
                    third = face.A;
                  }
                }
                else if (v == face.B)
                {
                  if (en == face.C)
                  {
                    second = face.B;
                    third = face.C;
                  }
                  else // face.A
                  {
                    second = face.A;
                    third = face.B;
                  }
                }
                else if (v == face.C)
                {
                  if (en == face.D)
                  {
                    second = face.C;
                    third = face.D;
                  }
                  else // face.B
                  {
                    second = face.B;
                    third = face.C;
                  }
                }
                else if (v == face.D)
                {
                  if (en == face.A)
                  {
                    second = face.D;
                    third = face.A;
                  }
                  else // face.C
                  {
                    second = face.C;
                    third = face.D;
                  }
                }
              }
              else
              {
                if (v == face.A)
                {
                  if (en == face.C)
                  {
                    second = face.C;
                    third = face.A;
                  }
                }
                else if (v == face.B)
                {
                  if (en == face.C)
                  {
                    second = face.B;
                    third = face.C;
                  }
                  else // face.A
                  {
                    second = face.A;
                    third = face.B;
                  }
                }
                else if (v == face.C)
                {
                  if (en == face.A)
                  {
                    second = face.C;
                    third = face.A;
                  }
                  else // face.B
                  {
                    second = face.B;
                    third = face.C;
                  }
                }
              }

              // Indexes of the moved vertices at the new location
              int moved2 = rverts[second];
              int moved3 = rverts[third];
              // Add face from two original not moved vertices
              // and two moved vertices
              mesh.Faces.AddFace(second, moved2, moved3, third);
            }
          }
        }
      }

      // Normals are rebuilt because the quads were added without normals.
      mesh.RebuildNormals();
      return mesh;
    }

    /// <summary>
    /// Gives dist a negative sign when the drag from fstPt to sndPt points away from the screen up
    /// direction in the active viewport.
    /// </summary>
    public double ComputeSign(RhinoDoc doc, double dist, Point3d fstPt, Point3d sndPt)
    {
      RhinoViewport rViwport = doc.Views.ActiveView.ActiveViewport;

      Vector3d rayDir = sndPt - fstPt;
      Vector3d viewDir = rViwport.CameraTarget - rViwport.CameraLocation;
      viewDir.Unitize();
      Vector3d right = rViwport.CameraX;
      right.Unitize();
      // Derived from the camera right and view vectors; used only as the reference direction for
      // the angle test.
      Vector3d up = Vector3d.CrossProduct(right, viewDir);

      // The plane gives a signed angle from 0 to 2π; angles between π/2 and 3π/2 mean a downward
      // drag, for example 180° flips the sign.
      double angle = Vector3d.VectorAngle(rayDir, up, rViwport.ConstructionPlane());

      if (angle > 0.5 * System.Math.PI && angle < 1.5 * System.Math.PI)
      {
        dist = -dist;
      }

      return dist;
    }

    private List<Point3d> MoveGrips(RhinoDoc doc, List<GripObject> grips, double amount)
    {
      List<Point3d> nupoints = new List<Point3d>();
      // Move grips amount in the direction of its normal
      for (int c = 0; c < grips.Count; c++)
      {
        GripObject gr = grips[c];

        // Default normal is Z Axis
        Vector3d normal = Vector3d.ZAxis;
        // Owners that are neither mesh nor SubD keep the Z axis as the offset direction.
        RhinoObject rhOb = doc.Objects.FindId(gr.OwnerId);
        int index = gr.Index;
        if (rhOb is MeshObject me)
        {
          Mesh mesh = me.MeshGeometry;
          normal = mesh.Normals[index];
        }
        else if (rhOb is SubDObject sub)
        {
          SubD sd = rhOb.Geometry as SubD;
          // Normals are taken from the SubD control net so grip indices line up with mesh
          // vertices.
          Mesh mesh = Mesh.CreateFromSubDControlNet(sd);
          normal = mesh.Normals[index];
        }

        normal.Unitize();
        nupoints.Add(gr.CurrentLocation + normal * amount);
      }

      return nupoints;
    }
  }
}
