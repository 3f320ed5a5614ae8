/*
 * Models an eyelet lace constraint: a closed outline drawn in world XY is stored with a placement
 * plane and a thickness, plus the underlying surface geometry keyed by object id. The factory
 * methods check their inputs and return null on failure, so callers must test the result. Curve3d
 * maps the outline onto the plane. GetGateway offsets that curve by half the thickness to each
 * side, and Object3d builds a torus mesh only for circular outlines. Read and Write extend the
 * base dictionary format and must agree on keys.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;

namespace Callavo
{
  public class LacesEyelet : LacesConstraint
  {
    /// <summary>
    /// Placement frame: its origin is the eyelet location reported by GetLocation and
    /// GetPointOnSurfaces, and its normal sets which side each gate lies on.
    /// </summary>
    private Plane m_plane;
    /// <summary>
    /// Outline in world XY coordinates. The circle and rectangle factories centre it on the origin,
    /// so it lands on the plane origin once Curve3d places it.
    /// </summary>
    private Curve m_boundary2d;

    private const string PlaneKey = "laceseyelet.plane";
    private const string CurveKey = "laceseyelet.crv";
    private const string ThicknessKey = "laceseyelet.thickness";

    public override Point3d GetLocation()
    {
      return m_plane.Origin;
    }

    // Informational - not used when drawing/resolving
    public Plane ContraintPlane
    {
      get { return m_plane; }
    }

    // Can be used to get a piece mesh.
    public Curve Curve3d
    {
      get
      {
        // Each call returns a fresh copy, so callers may transform it without touching the stored
        // outline. The change of basis reads the outline's (x, y) as coordinates in m_plane, e.g.
        // (2, 0) lands 2 units along the plane's X axis from its origin.
        var curve3d = m_boundary2d.DuplicateCurve();
        var t = Transform.ChangeBasis(m_plane, Plane.WorldXY);
        curve3d.Transform(t);
        return curve3d;
      }
    }

    // Informational - not used when drawing/resolving
    public Curve Curve2d
    {
      get { return m_boundary2d; }
      set { m_boundary2d = value; }
    }

    public override GeometryBase Object3d
    {
      // Curve create 3d object from 2d boundary
      get
      {
        //If it is a circle create a torus.
        Circle c;
        // Only circular outlines produce geometry; any other outline yields null.
        if (m_boundary2d.TryGetCircle(out c))
        {
          var radius = c.Radius;
          double width = radius * 0.2;
          width = Thickness / 2;

          // The tube's minor radius is half the thickness and its major radius is the circle
          // radius plus that, so the tube's inner edge lies on the outline: radius 5, thickness 1
          // gives major 5.5, minor 0.5, inner edge at 5.
          var t = new Torus(m_plane, radius + width, width);
          return Mesh.CreateFromTorus(t, 8, 16);
        }

        return null;
      }
    }

    public override EContraintType ContraintType
    {
      get { return EContraintType.Eyelet; }
    }

    /// <summary>
    /// Depth along the plane normal; GetGateway and Object3d use half of it, UpdateSurfaceThickness
    /// sets it, and Write stores it.
    /// </summary>
    public double Thickness { get; set; }

    public LacesEyelet()
    {
    }

    public override bool UpdateSurfaceThickness(double t)
    {
      // Unlike the base, which reports false, an eyelet stores the value and reports success.
      Thickness = t;
      return true;
    }

    // Create a eyelet for a circle
    static public LacesEyelet CreateFromCircle(Guid surfObjectId, GeometryBase gb, Point3d location, Vector3d normal, double radius)
    {
      if (gb == null)
      {
        return null;
      }

      if (location != Point3d.Unset && normal != Vector3d.Unset && radius > 0.0)
      {
        return new LacesEyelet
        {
          m_plane = new Plane(location, normal),
          m_boundary2d = new ArcCurve(new Circle(radius)),
          m_surfaces = { [surfObjectId] = gb }
        };
      }

      return null;
    }

    static public LacesEyelet CreateFromCurve(Guid surfObjectId, GeometryBase gb, Curve curve2d, Plane crvPlane)
    {
      // This overload keeps curve2d without the closed or world-XY checks that the other curve and
      // polyline factories apply.
      if (gb == null || !crvPlane.IsValid || curve2d == null)
      {
        return null;
      }

      var bbox = curve2d.GetBoundingBox(true);
      if (crvPlane.PointAt(bbox.Center.X, bbox.Center.Y) != Point3d.Unset)
      {
        return new LacesEyelet
        {
          m_plane = crvPlane,
          m_boundary2d = curve2d,
          m_surfaces = { [surfObjectId] = gb }
        };
      }

      return null;
    }

    static public LacesEyelet CreateFromRectangle(Guid surfObjectId, GeometryBase gb, Plane plane, double w, double h)
    {
      if (gb == null)
      {
        return null;
      }

      if (plane.IsValid && w > 0.0 && h > 0.0)
      {
        var constraint = new LacesEyelet();
        constraint.m_plane = plane;
        // The rectangle is centred on the world origin, so the plane origin becomes its centre.
        // E.g. w 4, h 2 spans (-2,-1) to (2,1).
        var rectangle = new Rectangle3d(Plane.WorldXY, new Interval(-w / 2, w / 2), new Interval(-h / 2, h / 2));
        constraint.m_boundary2d = new PolylineCurve(rectangle.ToPolyline());
        constraint.m_surfaces[surfObjectId] = gb;
        return constraint;
      }

      return null;
    }

    static public LacesEyelet CreateFromPolyline(Guid surfObjectId, GeometryBase gb, Plane plane, Polyline pl)
    {
      if (gb == null)
      {
        return null;
      }

      // Only closed polylines are accepted, and the curve must lie in world XY.
      if (plane.IsValid && pl != null && pl.IsClosed)
      {
        // Converting to a PolylineCurve gives access to Curve.IsInPlane, so a closed polyline
        // lying off world XY is rejected.
        var plc = pl.ToPolylineCurve();
        if (plc.IsInPlane(Plane.WorldXY))
        {
          return new LacesEyelet
          {
            m_plane = plane,
            m_boundary2d = plc,
            m_surfaces = { [surfObjectId] = gb }
          };
        }
      }

      return null;
    }

    static public LacesEyelet CreateFromCurve(Guid surfObjectId, GeometryBase gb, Plane plane, Curve crv)
    {
      if (gb == null)
      {
        return null;
      }

      if (plane.IsValid && crv != null && crv.IsClosed && crv.IsInPlane(Plane.WorldXY))
      {
        // The caller's curve object itself is stored, so later edits to crv change this eyelet's
        // outline.
        return new LacesEyelet
        {
          m_plane = plane,
          m_boundary2d = crv,
          m_surfaces = { [surfObjectId] = gb }
        };
      }

      return null;
    }

    public override bool GetGateway(out Curve[] gates, out Line[] directions, out Plane[] planes)
    {
      // Plane is oriented towards the inside of the loop/eyelet

      var offset = (Thickness / 2.0) * m_plane.Normal;

      // Gate 0 sits half the thickness behind the plane and gate 1 half in front, e.g. thickness 2
      // puts them 1 unit to each side. Each gate is its own curve, so translating one leaves the
      // other in place.
      gates = new Curve[] { Curve3d.DuplicateCurve(), Curve3d.DuplicateCurve() };
      gates[0].Translate(-offset);
      gates[1].Translate(offset);

      // Both direction lines point away from the mid-plane, and the gate planes face the same way,
      // so gate 0 uses the reversed plane normal.
      directions = new Line[]
      {
        new Line(m_plane.Origin - offset, -m_plane.Normal),
        new Line(m_plane.Origin + offset, m_plane.Normal)
      };

      planes = new Plane[]
      {
        new Plane(directions[0].From, -m_plane.Normal),
        new Plane(directions[1].From, m_plane.Normal)
      };

      return true;
    }

    public override bool GetPointOnSurfaces(int idx, out Point3d location, out Vector3d normal, bool flipIfNormal = true)
    {
      location = m_plane.Origin;
      // Both sides report the plane origin. Only side 0 with flipIfNormal reverses the normal,
      // matching gate 0's outward direction; any other idx gets the plane normal.
      normal = idx == 0 && flipIfNormal ? -m_plane.Normal : m_plane.Normal;
      return true;
    }

    public override bool GetPointOnConstraintSupport(Point3d point, out Point3d pointOnConstraint, out Vector3d normal)
    {
      // Called for drawing a constraint above a surface. 
      // Project the point of the curve on the surface, get the normal and return true.

      pointOnConstraint = Point3d.Unset;
      normal = Vector3d.Unset;

      // Surfaces are tried in dictionary order, and the first mesh or brep with a closest point
      // within 1.0 wins. Meshes return -1 when nothing is in range, and other geometry types are
      // skipped.
      foreach (var kvp in m_surfaces)
      {
        Point3d closestPoint;
        Vector3d closestNormal;
        var mesh = kvp.Value as Mesh;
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

    internal override void Read(RhinoDoc doc, ArchivableDictionary constraintDict)
    {
      // The base read must run first, because it clears and refills the surface map and object id
      // before the eyelet fields are restored.
      base.Read(doc, constraintDict);
      m_plane = constraintDict.GetPlane(PlaneKey);
      m_boundary2d = (Curve)constraintDict[CurveKey];
      Thickness = constraintDict.GetDouble(ThicknessKey);
    }

    internal override void Write(ArchivableDictionary constraintDict)
    {
      base.Write(constraintDict);
      constraintDict.Set(PlaneKey, m_plane);
      constraintDict.Set(CurveKey, m_boundary2d);
      constraintDict.Set(ThicknessKey, Thickness);
    }
  }
}
