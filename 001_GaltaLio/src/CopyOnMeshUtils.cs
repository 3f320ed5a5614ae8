/*
 * Prompts and lookups used when placing copies on a mesh. A destination can be a surface,
 * polysurface, mesh or SubD, and it is always handed back as a Mesh built by MeshUtils.ToMesh. It
 * is first recovered from DrawOnMeshUserData stored on a curve and asked from the user only when
 * that fails. GetPlaneFrom3Points builds a placement plane from three picked points. PlaneNames
 * gives the display label for each PlaneChoice.
 */
using System;
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
  public static class CopyOnMeshUtils
  {
    public enum PlaneChoice
    { 
      CPlane,
      World,
      Points

    }


    /// <summary>
    /// Display labels for the plane choices; each enum member has one entry.
    /// </summary>
    public static Dictionary<PlaneChoice, string> PlaneNames = new Dictionary<PlaneChoice, string>()
    {
      { PlaneChoice.CPlane, I18n.Tr("CPlane")  },
      { PlaneChoice.World, I18n.Tr("World")  },
      { PlaneChoice.Points, I18n.Tr("3Point")  },
    };

    /// <summary>
    /// Returns false on a cancelled pick or when the picked geometry cannot be converted to a mesh.
    /// In the second case targetId already holds the picked object's id.
    /// </summary>
    public static bool AskDestinationMesh(out Mesh targetMesh, out Guid targetId)
    {
      // Choose target mesh
      targetId = Guid.Empty;
      GeometryBase targetGeom = null;
      targetMesh = null;

      using (var go = new GetObject())
      {
        go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;
        go.DisablePreSelect();
        go.SetCommandPrompt(I18n.Tr("Please select the mesh you want to copy the object on"));

        if (go.Get() != GetResult.Object)
          return false;

        targetGeom = go.Object(0).Geometry();
        targetId = go.Object(0).ObjectId;
      }

      targetMesh = MeshUtils.ToMesh(targetGeom);

      if (targetMesh == null)
        return false;

      return true;
    }

    /// <summary>
    /// Builds a plane from a base point and two axis direction points. Any result other than a
    /// picked point aborts.
    /// </summary>
    public static bool GetPlaneFrom3Points(out Plane plane)
    {
      plane = default;
      // Get 3 points
      Point3d origin, pt1, pt2;
      using (var pt = new GetPoint())
      {
        pt.AcceptEnterWhenDone(true);
        pt.SetCommandPrompt(I18n.Tr("Base point"));
        var res = pt.Get();

        if (res != GetResult.Point)
          return false;

        origin = pt.Point();
        pt.SetCommandPrompt(I18n.Tr("First axis direction"));
        // From here on the prompts draw a rubber-band line from the base point to the cursor.
        pt.SetBasePoint(origin, false);
        pt.DrawLineFromPoint(origin, true);
        res = pt.Get();
        if (res != GetResult.Point)
          return false;

        pt1 = pt.Point();
        
        pt.DrawLineFromPoint(origin, true);
        pt.SetCommandPrompt(I18n.Tr("Second axis direction"));
        res = pt.Get();
        if (res != GetResult.Point)
          return false;

        pt2 = pt.Point();
      }

      // The x axis points from origin toward pt1, and pt2 fixes the plane's y direction.
      plane = new Plane(origin, pt1, pt2);
      return true;
    }

    // Ask for target mesh
    // Or get curve user string
    public static bool GetDestinationMesh(RhinoDoc doc, RhinoObject curveObj, out Mesh targetMesh, out Guid meshId)
    {
      // Choose target mesh
      if (SearchCurveUserDataForDestination(doc, curveObj, out targetMesh, out meshId))
        return true;
      if (!CopyOnMeshUtils.AskDestinationMesh(out targetMesh, out meshId))
        return false;
      return true;
    }

    public static bool SearchCurveUserDataForDestination(RhinoDoc doc, RhinoObject curveObj, out Mesh targetMesh, out Guid meshId)
    {
      // Starts as an empty mesh, so a result of false leaves it non-null unless the conversion
      // itself returned null.
      targetMesh = new Mesh();
      // Recuperer la shape
      var drawOnMeshData = curveObj.Attributes.UserData.Find(typeof(DrawOnMeshUserData)) as DrawOnMeshUserData;
      meshId = Guid.Empty;

      var res = false;
      if (drawOnMeshData != null)
      {
        meshId = drawOnMeshData.Mesh;
        res = meshId != Guid.Empty;
      }

      // Gives false when the curve has no stored data, the stored id is empty, the object is no
      // longer in the document, or the conversion fails.
      if (res)
      {
        var meshObj = doc.Objects.Find(meshId);
        if (meshObj == null)
          res = false;
        else
        {
          targetMesh = MeshUtils.ToMesh(meshObj.Geometry);
          res = targetMesh != null;
        }
      }
      return res;
    }
  }
}
