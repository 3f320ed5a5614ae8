/*
 * Groups selected grips that lie within a chosen distance and moves each group to its average
 * location. Grips are bucketed in selection order with an RTree. Every bucket holding two or more
 * grips is then averaged, its grips are moved, and each owning object is updated once. The
 * distance option is stored in settings between runs.
 */
using Callavo;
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
  public class MergeMultipleGripsCmd : ExceptionSafeCommand
  {
    private static readonly string DistanceKey = "setting-distance";

    public MergeMultipleGripsCmd()
    {
      _instance = this;
    }

    private static MergeMultipleGripsCmd _instance;
    public static MergeMultipleGripsCmd Instance => _instance;

    public override string EnglishName => "B_MergeMultipleGrips";

    protected override string CommandContextHelpUrl => "https://help.example/docs/utils/#b_mergemultiplegrips";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var distOpt = new OptionDouble(Settings.GetDouble(DistanceKey, 1.0));
      var objRefs = new List<ObjRef>();

      using (var getobj = new GetObject())
      {
        getobj.SetCommandPrompt(I18n.Tr("Please select at least two grip points to merge"));
        getobj.GeometryFilter = Rhino.DocObjects.ObjectType.Grip;
        getobj.AddOptionDouble(I18n.RhinoTr("Distance"), ref distOpt);
        var res = GetResult.Option;
        // Changing the Distance option returns Option, so selection is asked again until objects
        // are picked or the prompt ends some other way.
        while (res == GetResult.Option)
        {
          res = getobj.GetMultiple(2, 0);
        }
        if (res != GetResult.Object)
        {
          return Result.Failure;
        }

        for (var i = 0; i < getobj.ObjectCount; ++i)
        {
          objRefs.Add(getobj.Object(i));
        }
      }

      Settings.SetDouble(DistanceKey, distOpt.CurrentValue);

      var rtree = new RTree();
      var pointDataList = new List<List<Point3d>>();
      var indexListList = new List<List<int>>();

      for (var i = 0; i < objRefs.Count; ++i)
      {
        var objRef = objRefs[i];
        var pt = objRef.Geometry() as Point;
        if (pt == null)
        {
          continue;
        }

        var idx = -1;
        // Only the first point of each group is inserted into the tree, so a grip joins a group
        // when it lies within the distance of that group's first grip. With a distance of 1, grips
        // at x=0, 0.5 and 3 form the groups {0, 0.5} and {3}.
        var sphere = new Sphere(pt.Location, distOpt.CurrentValue);
        var b = rtree.Search(sphere, (s, e) =>
        {
          idx = e.Id;
        });
        if (idx < 0)
        {
          // A miss starts a new group. Its index is the next list slot, and that index is shared
          // by the tree entry, pointDataList and indexListList.
          idx = pointDataList.Count;
          rtree.Insert(pt.Location, idx);
          pointDataList.Add(new List<Point3d>());
          indexListList.Add(new List<int>());
        }

        pointDataList[idx].Add(pt.Location);
        indexListList[idx].Add(i);
      }

      var ownerSet = new HashSet<Guid>();

      for (var i = 0; i < pointDataList.Count; ++i)
      {
        // A group of one has nothing to merge with, so its grip is left where it is.
        if (pointDataList[i].Count == 1)
        {
          continue;
        }

        var newPt = Point3d.Origin;
        foreach (var pt in pointDataList[i])
        {
          newPt += pt;
        }
        newPt /= pointDataList[i].Count;

        foreach (var objIdx in indexListList[i])
        {
          var objRef = objRefs[objIdx];
          if (objRef.Object() is GripObject gripObj)
          {
            gripObj.CurrentLocation = newPt;
            ownerSet.Add(gripObj.OwnerId);
          }
        }
      }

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
