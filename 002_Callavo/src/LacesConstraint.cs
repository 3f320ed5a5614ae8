/*
 * Defines the common base for lace constraints and a factory that builds the concrete kind from a
 * type value. Each constraint keeps its support geometry in a dictionary keyed by document object
 * id, and also holds the id of its own document object. Subclasses override the geometric queries,
 * whose base versions return unset values, null or false. They also extend Read and Write, calling
 * the base first so the shared id and surface keys are handled before their own.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace Callavo
{
  public abstract class LacesConstraint
  {
    public enum EContraintType
    {
      Unset = -1,
      Eyelet ,
      Tunnel,
      CurvedTunnel
    }
    public enum EPosition
    {
      Unset =-1,
      Inside,
      Outside
    }
    protected GeometryBase m_object3d;

    const string ObjIdKey = "lacesconstr.objId";
    const string NumSurfacesKey = "lacesconstr.numSrf";
    const string SurfaceIdKey = "lacesconstr.srfId";

    public abstract bool GetPointOnSurfaces(int idx, out Point3d location, out Vector3d normal, bool flipIfNormal = true);

    public virtual GeometryBase Object3d
    {
      get { return m_object3d; }
    }

    public int Index { get; set; } = -1;

    /// <summary>
    /// Support geometry keyed by document object id; assigning an existing id replaces its entry
    /// rather than adding a second one.
    /// </summary>
    protected System.Collections.Generic.Dictionary<Guid, GeometryBase> m_surfaces = new System.Collections.Generic.Dictionary<Guid, GeometryBase>();
    protected Guid m_constraintObjectId = Guid.Empty;

    protected LacesConstraint()
    {
    }

    public virtual Point3d GetLocation()
    {
      return Point3d.Unset;
    }

    public System.Collections.Generic.Dictionary<Guid, GeometryBase> Surfaces
    {
      get
      {
        return m_surfaces;
      }
    }

    public virtual bool UpdateSurfaceThickness(double t)
    {
      return false;
    }

    /// <summary>
    /// Tunnel and CurvedTunnel both produce a LacesTunnel; Unset or any other value produces null,
    /// so callers must check the result.
    /// </summary>
    public static LacesConstraint CreateFromType(EContraintType contraintType)
    {
      switch (contraintType)
      {
        case EContraintType.Eyelet:
          return new LacesEyelet();
        case EContraintType.Tunnel:
        case EContraintType.CurvedTunnel:
          return new LacesTunnel();
        default:
          return null;
      }
    }

    public virtual EContraintType ContraintType
    {
      get { return EContraintType.Unset; }
    }

    public Guid ObjectId
    {
      get
      {
        return m_constraintObjectId;
      }
      set
      {
        m_constraintObjectId = value;
      }
    }

    public virtual bool GetGateway(out Curve[] gates, out Line[] directions, out Plane[] planes)
    {
      gates = null;
      directions = null;
      planes = null;
      return false;
    }

    /// <summary>
    /// Returns the first support, in dictionary order, whose mesh or Brep closest-point search
    /// finds a hit within distance 1.0, not the nearest over all supports. Other geometry kinds are
    /// skipped, and false with unset outputs means no hit.
    /// </summary>
    public virtual bool GetPointOnConstraintSupport(Point3d point, out Point3d pointOnConstraint, out Vector3d normal)
    {
      pointOnConstraint = Point3d.Unset;
      normal = Vector3d.Unset;

      foreach (var val in m_surfaces)
      {
        Point3d closest;
        Vector3d closestNormal;
        var mesh = val.Value as Mesh;
        if (mesh != null)
        {
          if (mesh.ClosestPoint(point, out closest, out closestNormal, 1.0) != -1)
          {
            normal = closestNormal;
            pointOnConstraint = closest;
            return true;
          }
        }
        var brep = val.Value as Brep;
        if (brep != null)
        {
          ComponentIndex ci;
          double u, v;
          if (brep.ClosestPoint(point, out closest, out ci, out u, out v, 1.0, out closestNormal))
          {
            normal = closestNormal;
            pointOnConstraint = closest;
            return true;
          }
        }
      }

      return false;
    }

    public virtual Curve GetPieceCurve()
    {
      return null;
    }

    /// <summary>
    /// Each stored id is looked up in the document again; ids with no matching object are dropped
    /// silently, so the surface count read back can be smaller than the count written.
    /// </summary>
    internal virtual void Read(RhinoDoc doc, Rhino.Collections.ArchivableDictionary constraintDict)
    {
      m_surfaces.Clear();
      m_constraintObjectId = constraintDict.GetGuid(ObjIdKey);

      var num = constraintDict.GetInteger(NumSurfacesKey);
      for (var i = 0; i < num; ++i)
      {
        var key = SurfaceIdKey + i.ToString();
        var id = constraintDict.GetGuid(key);
        var rhObj = doc.Objects.Find(id);
        if (rhObj != null)
        {
          m_surfaces[id] = rhObj.Geometry;
        }
      }
    }

    /// <summary>
    /// Surface ids are numbered in dictionary enumeration order; for example, two surfaces give key
    /// suffixes 0 and 1 plus a count of 2, which Read uses as its loop bound.
    /// </summary>
    internal virtual void Write(Rhino.Collections.ArchivableDictionary constraintDict)
    {
      constraintDict.Set(ObjIdKey, m_constraintObjectId);
      constraintDict.Set(NumSurfacesKey, m_surfaces.Count);
      var i = 0;
      foreach (var surf in m_surfaces)
      {
        var key = SurfaceIdKey + i.ToString();
        constraintDict.Set(key, surf.Key);
        i++;
      }

    }

  };

}
