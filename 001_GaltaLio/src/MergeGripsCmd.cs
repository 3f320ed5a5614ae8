/*
 * Moves two or more picked grips to one shared location and refreshes the objects that own them.
 * The grip locations are read and averaged. The grips and their average are offered as snap points
 * while the user picks a target, and every grip is then moved there. Afterwards each owner is
 * updated once, through a set of owner ids.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaltaLio
{
  public class MergeGripsCmd : ExceptionSafeCommand
  {
    public MergeGripsCmd()
    {
      _instance = this;
    }

    private static MergeGripsCmd _instance;
    public static MergeGripsCmd Instance => _instance;

    public override string EnglishName => "B_MergeGrips";

    protected override string CommandContextHelpUrl => "https://help.example/docs/utils/#b_mergegrips";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var objRefs = new List<ObjRef>();

      using (var getObj = new GetObject())
      {
        getObj.SetCommandPrompt(I18n.Tr("Please select at least two grip points to merge"));
        getObj.GeometryFilter = Rhino.DocObjects.ObjectType.Grip;
        // At least two grips are required. Any result other than objects, including a cancel, ends
        // the command as a failure.
        var res = getObj.GetMultiple(2, -1);
        if (res != GetResult.Object)
        {
          return Result.Failure;
        }

        for (var i = 0; i < getObj.ObjectCount; ++i)
        {
          objRefs.Add(getObj.Object(i));
        }
      }

      var pointList = new List<Point3d>();
      var newPt = Point3d.Origin;
      foreach (var objRef in objRefs)
      {
        var pt = objRef.Geometry() as Point;
        if (pt != null)
        {
          pointList.Add(pt.Location);
          newPt += pt.Location;
        }
      }
      // The default target is the mean of the grip locations: grips at (0,0,0) and (2,4,0) give
      // (1,2,0). That mean is also added to the snap and drawing list.
      newPt /= objRefs.Count;
      pointList.Add(newPt);

      var dynamicColor = Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;
      using (var getPt = new GetPoint())
      {
        getPt.AddSnapPoints(pointList.ToArray());
        // Pressing Enter keeps the averaged point, because newPt changes only when a point is
        // actually picked.
        getPt.AcceptNothing(true);
        getPt.DynamicDraw += (sender, evt) =>
        {
          foreach (var pt in pointList)
          {
            evt.Display.DrawPoint(pt, dynamicColor);
          }
        };
        var res = getPt.Get();
        if (res == GetResult.Cancel)
        {
          return Result.Cancel;
        }
        else if (res == GetResult.Point)
        {
          newPt = getPt.Point();
        }
      }

      var ownerSet = new HashSet<Guid>();
      foreach (var objRef in objRefs)
      {
        if (objRef.Object() is GripObject gripObj)
        {
          gripObj.CurrentLocation = newPt;
          ownerSet.Add(gripObj.OwnerId);
        }
      }

      // Grips are moved first and owners are updated afterwards, once per owner, so an object with
      // several merged grips is rebuilt a single time.
      foreach (var id in ownerSet)
      {
        var obj = doc.Objects.FindId(id);
        if (obj != null)
        {
          doc.Objects.GripUpdate(obj, true);
        }
      }

      return Result.Success;
    }
  }
}
