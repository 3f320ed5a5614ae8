/*
 * Models an eyelet: a closed opening curve kept in world-XY coordinates, a plane that places it in
 * space, and a thickness along that plane's normal. Static factories validate their inputs, build
 * the plane and 2D boundary from a circle, rectangle, polyline or curve, and register one support
 * surface. They leave Thickness at zero until UpdateSurfaceThickness sets it. Curve3d carries the
 * boundary into the plane, and GetGateway offsets two copies of it by half the thickness to give
 * the two faces a lace passes through.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Callavo
{
  /// <summary>
  /// Contraint circle with an offset (in plane normal direction) for loop.
  /// </summary>
  public class LacesEyelet : LacesConstraint
  {
    Plane m_plane;
    /// <summary>
    /// Opening outline in world-XY coordinates, meant to be centred on the origin; the polyline and
    /// closed-curve factories require it to be closed and to lie in world XY.
    /// </summary>
    Curve m_boundary2d;
    const string PlaneKey = "laceseyelet.plane";
    const string CurveKey = "laceseyelet.crv";
    const string ThicknessKey = "laceseyelet.thickness";

    public override Point3d GetLocation()
    {
      return m_plane.Origin;
    }

    public Plane ContraintPlane
    {
      get
      {
        return m_plane;
      }
    }

    /// <summary>
    /// Builds a fresh duplicate on each call and applies the change of basis between the eyelet
    /// plane and world XY to it, so the stored 2D curve is never modified.
    /// </summary>
    public Curve Curve3d
    {
      get
      {

        Curve crv = m_boundary2d.DuplicateCurve();
        var xform = Transform.ChangeBasis(m_plane, Plane.WorldXY);
        crv.Transform(xform);
        return crv;
      }
    }

    public Curve Curve2d
    {
      get
      {
        return m_boundary2d;
      }
      set
      {
        m_boundary2d = value;
      }
    }

    /// <summary>
    /// Only circular boundaries give a solid; other shapes give null. The minor radius is half the
    /// thickness and the major radius adds that to the circle radius, so the tube's inner edge
    /// follows the boundary. For example, radius 3 and thickness 1 give torus radii 3.5 and 0.5,
    /// meshed with 8 by 16 divisions on every access.
    /// </summary>
    public override GeometryBase Object3d
    {
      get
      {
        Circle circle;
        if (m_boundary2d.TryGetCircle(out circle))
        {
          var r = circle.Radius;
          var rInner = r * 0.2;
          rInner = Thickness / 2;
          var torus = new Torus(m_plane, r + rInner, rInner);
          var mesh = Mesh.CreateFromTorus(torus, 8, 16);
          return mesh;
        }
        return null;
      }
    }

    public override EContraintType ContraintType
    {
      get { return EContraintType.Eyelet; }
    }

    public Double Thickness { get; set; }

    public LacesEyelet()
    {
    }

    /// <summary>
    /// Always accepts the value; it only affects later Object3d and GetGateway results.
    /// </summary>
    public override bool UpdateSurfaceThickness(double t)
    {
      Thickness = t;
      return true;
    }

    /// <summary>
    /// Contructor from a circle with center and normal.
    /// </summary>
    /// <param name="surfObjectId"></param>
    /// <param name="gb"></param>
    /// <param name="location"></param>
    /// <param name="normal"></param>
    /// <param name="radius"></param>
    public static LacesEyelet CreateFromCircle(Guid surfObjectId, GeometryBase gb, Point3d location, Vector3d normal, double radius)
    {

      // Returns null unless geometry is given, location and normal are set, and radius is
      // positive; the plane takes its origin at location and its normal along normal, while the
      // circle itself sits at the world origin in 2D.
      if (gb == null)
      {
        return null;
      }
      if (location != Point3d.Unset
          && normal != Vector3d.Unset
          && radius > 0)
      {
        var eyelet = new LacesEyelet();
        eyelet.m_plane = new Plane(location, normal);
        eyelet.m_boundary2d = new ArcCurve(new Circle(radius));
        eyelet.m_surfaces[surfObjectId] = gb;
        return eyelet;
      }
      return null;
    }

    /// <summary>
    /// Contruct the eyelet from a plane and curve.
    /// The curve origin must be at the center of the eyelet.
    /// It doesn't need to be planar but must fit the bounding box dimension of the curves.
    /// </summary>
    /// <param name="surfObjectId"></param>
    /// <param name="gb"></param>
    /// <param name="curve2d"></param>
    /// <param name="crvPlane"></param>
    /// <returns></returns>
    public static LacesEyelet CreateFromCurve(Guid surfObjectId, GeometryBase gb, Curve curve2d, Plane crvPlane)
    {
      if (gb == null)
        return null;
      if (crvPlane.IsValid == false)
        return null;

      if (curve2d == null)
        return null;
      // The bounding-box centre mapped onto the plane only has to be a set point. The plane is
      // stored as given and the curve is not recentred, so centring the curve on its origin is up
      // to the caller.
      var box = curve2d.GetBoundingBox(true);
      var origin = crvPlane.PointAt(box.Center.X, box.Center.Y);

      if (origin != Point3d.Unset)
      {
        var eyelet = new LacesEyelet();
        eyelet.m_plane = crvPlane;
        eyelet.m_boundary2d = curve2d;
        eyelet.m_surfaces[surfObjectId] = gb;
        return eyelet;
      }
      
      return null;
    }

    /// <summary>
    /// Contructor from a plane (in the tunnel surface) and dimensions (width and height)
    /// </summary>
    /// <param name="surfObjectId"></param>
    /// <param name="gb"></param>
    /// <param name="plane"></param>
    /// <param name="w"></param>
    /// <param name="h"></param>
    public static LacesEyelet CreateFromRectangle(Guid surfObjectId, GeometryBase gb, Plane plane, double w, double h)
    {
      if (gb == null)
        return null;
      if (plane.IsValid &&
          w > 0 && h > 0)
      {
        var eyelet = new LacesEyelet();
        eyelet.m_plane = plane;
        // The rectangle is centred on the world origin, so the plane origin lies at the centre
        // of the opening.
        var rect = new Rectangle3d(Plane.WorldXY, new Interval(-w / 2, w / 2), new Interval(-h / 2, h / 2));
        // Example: w 4 and h 2 give corners at (±2, ±1), forming a closed five-point polyline.
        eyelet.m_boundary2d = new PolylineCurve(rect.ToPolyline());
        eyelet.m_surfaces[surfObjectId] = gb;
        
        return eyelet;
        
      }
      return null;
    }

    /// <summary>
    /// Create from a polyline
    /// </summary>
    /// <param name="surfObjectId"></param>
    /// <param name="gb"></param>
    /// <param name="plane"></param>
    /// <param name="pl"></param>
    public static LacesEyelet CreateFromPolyline(Guid surfObjectId, GeometryBase gb, Plane plane, Polyline pl)
    {
      if (gb == null)
        return null;
      // Returns null unless the plane is valid and the polyline is closed and lies in world XY,
      // because the boundary is kept in 2D and placed only through the plane.
      if (plane.IsValid &&
          pl != null && pl.IsClosed)
      {
        var crv = pl.ToPolylineCurve();
        if (crv.IsInPlane(Plane.WorldXY))
        {
          var eyelet = new LacesEyelet();
          eyelet.m_plane = plane;
          eyelet.m_boundary2d = crv;
          eyelet.m_surfaces[surfObjectId] = gb;

          
          return eyelet;
        }
      }
      return null;
    }

    public static LacesEyelet CreateFromCurve(Guid surfObjectId, GeometryBase gb, Plane plane, Curve crv)
    {
      if (gb == null)
        return null;

      if (plane.IsValid &&
          crv != null && crv.IsClosed)
      {
        if (crv.IsInPlane(Plane.WorldXY))
        {
          var eyelet = new LacesEyelet();
          eyelet.m_plane = plane;
          eyelet.m_boundary2d = crv;
          eyelet.m_surfaces[surfObjectId] = gb;

          
          return eyelet;
        }
      }
      return null;
    }

    /// <summary>
    /// Gate 0 sits on the back face and points along the negative normal, and gate 1 sits on the
    /// front face along the positive normal, so both directions and planes face away from the
    /// eyelet. For example, thickness 2 puts the gates one unit on either side of the plane; with
    /// thickness 0 both lie in the plane.
    /// </summary>
    public override bool GetGateway(out Curve[] gates, out Line[] directions, out Plane[] planes)
    {
      var vN = Thickness / 2 * m_plane.Normal;

      gates = new Curve[] { Curve3d.DuplicateCurve(), Curve3d.DuplicateCurve()};
      gates[0].Translate(-vN);
      gates[1].Translate(vN);
      directions = new Line[] { new Line(m_plane.Origin - vN, -m_plane.Normal), new Line(m_plane.Origin + vN, m_plane.Normal) };
      planes = new Plane[] { new Plane(directions[0].From, -m_plane.Normal), new Plane(directions[1].From, m_plane.Normal) };
      return true;

    }

    /// <summary>
    /// Both indices return the plane origin; only index 0 with flipIfNormal true gets the reversed
    /// normal, which matches gate 0 from GetGateway.
    /// </summary>
    public override bool GetPointOnSurfaces(int idx, out Point3d location, out Vector3d normal, bool flipIfNormal = true)
    {
      location = m_plane.Origin;
      normal = idx == 0 & flipIfNormal ? -m_plane.Normal : m_plane.Normal;
      return true;
    }

    public override bool GetPointOnConstraintSupport(Point3d point, out Point3d pointOnConstraint, out Vector3d normal)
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

    /// <summary>
    /// The base data is read first, then plane, curve and thickness under the same keys Write uses.
    /// </summary>
    internal override void Read(RhinoDoc doc, ArchivableDictionary constraintDict)
    {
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
