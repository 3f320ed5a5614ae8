using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.Render;

namespace Callavo
{
  /// <summary>
  /// Base for eyelet and tunnel constraints. Subclasses save and load themselves through Write and
  /// Read, which always call the base first so the object id and surface ids come before their own
  /// keys.
  /// </summary>
  public abstract class LacesConstraint
  {
    public enum EContraintType
    {
      Unset = -1,
      Eyelet = 0,
      Tunnel = 1,
      CurvedTunnel = 2,
    }

    public enum EPosition
    {
      Unset = -1,
      Inside = 0,
      Outside = 1,
    }

    public int Index { get; set; } = -1;
    protected GeometryBase m_object3d;
    // Surfaces underneat the constraint
    protected Dictionary<Guid, GeometryBase> m_surfaces = new Dictionary<Guid, GeometryBase>();
    protected Guid m_constraintObjectId = Guid.Empty;

    private const string ObjIdKey = @"lacesconstr.objId";
    private const string NumSurfacesKey = @"lacesconstr.numSrf";
    private const string SurfaceIdKey = @"lacesconstr.srfId";

    /// <summary>
    /// idx selects the gate, 0 or 1; any other value is treated as gate 1 by the shown overrides.
    /// </summary>
    public abstract bool GetPointOnSurfaces(int idx, out Point3d location, out Vector3d normal, bool flipIfNormal = true);

    public virtual GeometryBase Object3d
    {
      get { return m_object3d; }
    }

    protected LacesConstraint()
    {
    }

    public virtual Point3d GetLocation()
    {
      return Point3d.Unset;
    }

    public Dictionary<Guid, GeometryBase> Surfaces
    {
      // Useful to get the list of surfaces the constraint needs to test on.
      get { return m_surfaces; }
    }

    public virtual bool UpdateSurfaceThickness(double t)
    {
      return false; // NA
    }

    /// <summary>
    /// Straight and curved tunnels share one class; a curved one is told apart later by its stored
    /// curve radius, not by this type. Unset or unknown types give null.
    /// </summary>
    public static LacesConstraint CreateFromType(EContraintType contraintType)
    {
      switch (contraintType)
      {
        case EContraintType.Eyelet: return new LacesEyelet();
        case EContraintType.Tunnel:
        case EContraintType.CurvedTunnel: return new LacesTunnel();
      }

      return null;
    }

    public virtual EContraintType ContraintType
    {
      get { return EContraintType.Unset; }
    }

    public System.Guid ObjectId
    {
      get { return m_constraintObjectId; }
      set { m_constraintObjectId = value; }
    }

    // Provides 2 gates, the curve corresponds to the inner side of the gate.
    public virtual bool GetGateway(out Curve[] gates, out Line[] directions, out Plane[] planes)
    {
      // NA.
      gates = null;
      directions = null;
      planes = null;
      return false;
    }

    public virtual bool GetPointOnConstraintSupport(Point3d point, out Point3d pointOnConstraint, out Vector3d normal)
    {
      // Called for drawing a constraint above a surface. 
      // Project the point of the curve on the surface, get the normal and return true.

      pointOnConstraint = Point3d.Unset;
      normal = Vector3d.Unset;

      // Stops at the first surface that yields a closest point, so the order of the dictionary
      // decides which surface wins when several lie within 1.0.
      foreach (var kvp in m_surfaces)
      {
        Point3d closestPoint;
        Vector3d closestNormal;
        var mesh = kvp.Value as Mesh;
        // The last argument limits the search to a distance of 1.0; a mesh farther away returns -1
        // and the brep test below is tried.
        if (mesh != null && mesh.ClosestPoint(point, out closestPoint, out closestNormal, 1.0) != -1) // Getting point and normal out this way - not sure very efficient.
        {
          normal = closestNormal;
          pointOnConstraint = closestPoint;
          return true;
        }

        var brep = kvp.Value as Brep;
        if (brep != null)
        {
          ComponentIndex ci;
          double u, v;
          if (brep.ClosestPoint(point, out closestPoint, out ci, out u, out v, 1.0, out closestNormal))
          {
            normal = closestNormal;
            pointOnConstraint = closestPoint;
            return true;
          }
        }
      }

      return false;
    }

    public virtual Curve GetPieceCurve()
    {
      // Returns the curve that defines the one of the piece next to the gateway.
      // Typically for a tunnel, it can be either a line or even an arc for curved tunnels.
      return null;
    }

    /// <summary>
    /// Surfaces whose ids are no longer in the document are dropped, so the count after reading can
    /// be lower than the stored count.
    /// </summary>
    internal virtual void Read(RhinoDoc doc, ArchivableDictionary constraintDict)
    {
      m_surfaces.Clear();

      m_constraintObjectId = constraintDict.GetGuid(ObjIdKey);
      var numSrf = constraintDict.GetInteger(NumSurfacesKey);
      for (int i = 0; i < numSrf; i++)
      {
        // Ids are stored under numbered keys, e.g. "lacesconstr.srfId0", "lacesconstr.srfId1",
        // matching the order used by Write.
        var guid = constraintDict.GetGuid(SurfaceIdKey + i.ToString());
        var ro = doc.Objects.Find(guid);
        if (ro != null)
        {
          m_surfaces[guid] = ro.Geometry;
        }
      }
    }

    internal virtual void Write(ArchivableDictionary constraintDict)
    {
      constraintDict.Set(ObjIdKey, m_constraintObjectId);
      constraintDict.Set(NumSurfacesKey, m_surfaces.Count);
      // The counter numbers the keys densely from 0 so Read can loop up to the stored count.
      int i = 0;
      foreach (var kvp in m_surfaces)
      {
        constraintDict.Set(SurfaceIdKey + i.ToString(), kvp.Key);
        i++;
      }
    }
  }
}
