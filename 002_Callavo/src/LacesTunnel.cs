/*
 * Models a tube the lace runs through, either straight between two surface points with their
 * normals, or bent along an arc in a plane. A zero curve radius marks the straight kind: Create
 * leaves it zero and the plane unset, while CreateCurved sets both and derives the end points and
 * tangents from the plane and angle. The same frame construction turns the stored ends into the
 * solid, the gate circles and planes, the centre curve and the inside samples, with the offset
 * lifting the tube off the surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry;

namespace Callavo
{
  public class LacesTunnel : LacesConstraint
  {
    const double Tolerance = 0.0001;
    Point3d m_p0;
    Point3d m_p1;
    Vector3d m_n0;
    Vector3d m_n1;
    double m_radius;
    double m_offset;
    double m_curveRadius;

    const string Point0Key = "lacestunnel.p0";
    const string Point1Key = "lacestunnel.p1";
    const string Normal0Key = "lacestunnel.n0";
    const string Normal1Key = "lacestunnel.n1";
    const string RadiusKey = "lacestunnel.r";
    const string OffsetKey = "lacestunnel.offset";
    const string CurveRadiusKey = "lacestunnel.cr";
    const string PlaneKey = "lacestunnel.plane";

    /// <summary>
    /// Curved tunnels report Tunnel as well; use IsCurved to tell the two kinds apart.
    /// </summary>
    public override EContraintType ContraintType
    {
      get { return EContraintType.Tunnel; }
    }

    /// <summary>
    /// Base plane of a curved tunnel: the arc centre is at its origin and the sweep starts on its X
    /// axis. It stays Unset for straight tunnels.
    /// </summary>
    Plane m_plane = Plane.Unset;


    public LacesTunnel()
    {
    }

    public double Offset
    {
      get
      {
        return m_offset;
      }
    }

    public double Radius
    {
      get
      {
        return m_radius;
      }
    }

    public bool IsCurved
    {
      get
      {
        return m_curveRadius > 0;
      }
    }

    /// <summary>
    /// The sweep angle comes from where the end point projects into the plane, folded into (0,
    /// 2pi]. For example, an end at angle -pi/2 becomes a counter-clockwise sweep of 3pi/2. The
    /// offset moves a copy of the plane along its normal, so each caller decides whether the offset
    /// applies.
    /// </summary>
    Arc BuildArc(double offset)
    {
      double x, y;
      m_plane.ClosestParameter(m_p1, out x, out y);
      var angle = Math.Atan2(y, x);
      if (angle <= 0)
        angle += 2 * Math.PI;
      var plane = m_plane;
      plane.Translate(offset * m_plane.Normal);
      return new Arc(plane, m_radius + m_curveRadius, angle);
    }

    public GeometryBase TunnelObject
    {
      get
      {
        // The averaged end normal is re-orthogonalised against the p0-to-p1 axis, so (dir, n, v)
        // forms a right-handed frame and the circle plane's normal is the axis. For example, p0
        // (0,0,0), p1 (10,0,0), both normals (0,0,1) and offset 0.5 give an uncapped cylinder of
        // length 10 along X starting at (0,0,0.5). The averaged normal must be non-zero and not
        // parallel to the axis.
        if (m_curveRadius == 0.0)
        {
          var dir = m_p1 - m_p0;
          var length = dir.Length;
          dir.Unitize();

          var n = 0.5 * (m_n0 + m_n1);
          n.Unitize();

          var v = Vector3d.CrossProduct(dir, n);
          v.Unitize();
          n = Vector3d.CrossProduct(v, dir);
          n.Unitize();

          Plane plane = new Plane(m_p0 + m_offset * n, n, v);
          var cylinder = new Cylinder(new Circle(plane, m_radius), length);

          var extrusion = Extrusion.CreateCylinderExtrusion(cylinder, false, false);
          return extrusion;
        }
        else
        {
          // The sweep runs counter-clockwise from the start to the stored end point, in (0, 2pi].
          // The arc runs at the tube centre radius, curveRadius + radius. For example, curveRadius
          // 5 and radius 1 give an arc of radius 6.
          var arc = BuildArc(m_offset);

          var arcCrv = new ArcCurve(arc);
          // Builds an open pipe with no caps around the arc, and only the first Brep of the result
          // is used.
          var breps = Brep.CreatePipe(arcCrv, m_radius, true, PipeCapMode.None, false, Tolerance, Tolerance);

          

          return breps[0];
        }
      }
    }

    /// <summary>
    /// Returns null unless all points and normals are set and radius is positive. A null geometry
    /// is allowed and just registers no support. The tunnel is straight because the curve radius
    /// stays zero.
    /// </summary>
    public static LacesTunnel Create(Guid surfObjectId,
                                     GeometryBase gb,
                                     Point3d p0, Vector3d n0, Point3d p1, Vector3d n1,
                                     double radius,
                                     double offset = 0)
    {
      if (p0 != Point3d.Unset
          && n0 != Vector3d.Unset
          && p1 != Point3d.Unset
          && n1 != Vector3d.Unset
          && radius > 0)
      {
        var tunnel = new LacesTunnel();

        tunnel.m_p0 = p0;
        tunnel.m_p1 = p1;
        tunnel.m_n0 = n0;
        tunnel.m_n1 = n1;
        tunnel.m_radius = radius;
        tunnel.m_offset = offset;
        if (gb != null)
          tunnel.m_surfaces[surfObjectId] = gb;

        return tunnel;
      }
      return null;
    }

    public static LacesTunnel CreateCurved(Guid surfObjectId,
                                           GeometryBase gb,
                                           Plane plane, double angle, double curveRadius,
                                           double radius,
                                           double offset = 0)
    {
      if (plane.IsValid &&
          angle != 0.0 &&
          curveRadius > 0 &&
          radius > 0)
      {
        // The end points sit on the tube centre radius: curveRadius 5, radius 1 and angle pi/2 put
        // p0 at plane (6,0) and p1 at (0,6). n0 and n1 are the unit tangents of the sweep at those
        // points, not surface normals.
        var r = curveRadius + radius;

        var tunnel = new LacesTunnel();

        tunnel.m_plane = plane;
        tunnel.m_p0 = plane.PointAt(r, 0, 0);
        tunnel.m_n0 = plane.YAxis;
        tunnel.m_p1 = plane.PointAt(r * Math.Cos(angle), r * Math.Sin(angle), 0);
        var n1 = plane.PointAt(-Math.Sin(angle), Math.Cos(angle), 0) - plane.Origin;
        n1.Unitize();
        tunnel.m_n1 = n1;
        tunnel.m_curveRadius = curveRadius;
        tunnel.m_radius = radius;
        tunnel.m_offset = offset;
        if (gb != null)
          tunnel.m_surfaces[surfObjectId] = gb;

        return tunnel;
      }
      return null;
    }


    /// <summary>
    /// For curved tunnels the plane's X axis is the base normal and its Y axis is tangent × base
    /// normal, so its normal works out to the end tangent and each gate faces along the arc. For
    /// straight tunnels both gates take the axis as their normal. In both cases the origin is the
    /// end point shifted by the offset.
    /// </summary>
    public Plane GetGatewayPlane(int idx)
    {
      if (IsCurved)
      {
        var n0 = m_plane.Normal;
        var n1 = idx == 0 ? m_n0 : m_n1;

        var v = Vector3d.CrossProduct(n1, n0);
        v.Unitize();

        var start = idx == 0 ? m_p0 : m_p1;

        Plane plane = new Plane(start + m_offset * n0, n0, v);
        return plane;
      }
      else
      {
        var dir = m_p1 - m_p0;
        var length = dir.Length;
        dir.Unitize();

        var n = 0.5 * (m_n0 + m_n1);
        n.Unitize();

        var v = Vector3d.CrossProduct(dir, n);
        v.Unitize();
        n = Vector3d.CrossProduct(v, dir);
        n.Unitize();

        var start = idx == 0 ? m_p0 : m_p1;
        Plane plane = new Plane(start + m_offset * n, n, v);
        return plane;
      }
    }

    /// <summary>
    /// The gate circles have the tube radius; direction 0 points back from the start and direction
    /// 1 forward from the end, so both lead out of the tube.
    /// </summary>
    public override bool GetGateway(out Curve[] gates, out Line[] directions, out Plane[] planes)
    {
      var plane0 = GetGatewayPlane(0);
      var plane1 = GetGatewayPlane(1);

      gates = new Curve[]
              {
                  new ArcCurve(new Circle(plane0, m_radius)),
                  new ArcCurve(new Circle(plane1, m_radius))
              };

      directions = new Line[]
                   {
                       new Line(plane0.Origin, -plane0.Normal),
                       new Line(plane1.Origin, plane1.Normal)
                   };
      planes = new Plane[] { plane0, plane1 };
      return true;
    }

    /// <summary>
    /// Curved tunnels report the base-plane normal at both ends, and straight ones report the
    /// stored end normals; flipIfNormal is not consulted.
    /// </summary>
    public override bool GetPointOnSurfaces(int idx, out Point3d location, out Vector3d normal, bool flipIfNormal = true)
    {
      if (IsCurved)
      {
        if (idx == 0)
        {
          location = m_p0;
        }
        else
        {
          location = m_p1;
        }

        normal = m_plane.Normal;
      }
      else
      {
        if (idx == 0)
        {
          location = m_p0;
          normal = m_n0;
        }
        else
        {
          location = m_p1;
          normal = m_n1;
        }
      }
      return true;
    }

    /// <summary>
    /// The centre curve includes the offset: it is the offset arc for curved tunnels, otherwise a
    /// line between the two gate origins.
    /// </summary>
    public override Curve GetPieceCurve()
    {
      var plane0 = GetGatewayPlane(0);
      var plane1 = GetGatewayPlane(1);

      if (IsCurved)
      {
        var arc = BuildArc(m_offset);

        var arcCrv = new ArcCurve(arc);
        return arcCrv;
      }
      else
      {
        var crv = new LineCurve(plane0.Origin, plane1.Origin);
        return crv;
      }

    }

    /// <summary>
    /// Returns count + 1 evenly spaced samples, where count is floor(length / step) with a minimum
    /// of 1, and Param_t runs from 0 to 1. For example, length 10 and step 3 give count 3, spacing
    /// 3.33 and t values 0, 1/3, 2/3 and 1. Unlike the gates, the samples carry no offset.
    /// </summary>
    public List<LacesSampleInfo> GetInsidePieceSamples(Lace lace, double step, Vector2d shrink, double endFoldAngle)
    {
      var samples = new List<LacesSampleInfo>();

      if (m_curveRadius == 0.0)
      {
        var dir = m_p1 - m_p0;
        var length = dir.Length;
        var count = (int)(length / step);
        count = Math.Max(count, 1);
        dir.Unitize();

        var n = 0.5 * (m_n0 + m_n1);
        n.Unitize();

        var v = Vector3d.CrossProduct(dir, n);
        v.Unitize();
        n = Vector3d.CrossProduct(v, dir);
        n.Unitize();

        Plane plane = new Plane(m_p0, n, v);
        var deltaStep = length / count;

        for (int i = 0; i <= count; i++)
        {
          var pt = plane.Origin + i * deltaStep * dir;
          var info = new LacesSampleInfo();
          // The sample plane's X axis runs along the tunnel axis and its Y axis along the
          // re-orthogonalised normal.
          info.Plane = new Plane(pt, plane.ZAxis, plane.XAxis);
          info.Param_t = (double)i / count;
          info.Shrink = shrink;
          info.FoldAngle = endFoldAngle;
          samples.Add(info);
        }
      }
      else
      {
        var plane = m_plane;
        var arc = BuildArc(0);

        var count = (int)(arc.Length / step);
        count = Math.Max(count, 1);
        var deltaAngle = arc.AngleDomain.Length / count;
        for (int i = 0; i <= count; i++)
        {
          // Stepping by angle from the arc start keeps samples evenly spaced along the arc; each
          // plane's X axis is the tangent and its Y axis is the base normal.
          var angle_i = arc.AngleDomain.Min + deltaAngle * i;
          var p = arc.PointAt(angle_i);
          var t = arc.TangentAt(angle_i);

          var info = new LacesSampleInfo();
          info.Plane = new Plane(p, t, plane.ZAxis);
          info.Param_t = (double)i / count;
          info.Shrink = shrink;
          info.FoldAngle = endFoldAngle;
          samples.Add(info);
        }


      }

      return samples;
    }

    internal override void Read(Rhino.RhinoDoc doc, ArchivableDictionary constraintDict)
    {
      base.Read(doc, constraintDict);
      m_p0 = constraintDict.GetPoint3d(Point0Key);
      m_p1 = constraintDict.GetPoint3d(Point1Key);
      m_n0 = constraintDict.GetVector3d(Normal0Key);
      m_n1 = constraintDict.GetVector3d(Normal1Key);
      m_radius = constraintDict.GetDouble(RadiusKey);

      // These are reset before the optional keys are read, so an archive without them reads back
      // as a straight tunnel with zero offset and an unset plane.
      m_offset = 0;
      m_curveRadius = 0;
      m_plane = Plane.Unset;

      constraintDict.TryGetDouble(OffsetKey, out m_offset);
      constraintDict.TryGetDouble(CurveRadiusKey, out m_curveRadius);
      constraintDict.TryGetPlane(PlaneKey, ref m_plane);
    }

    /// <summary>
    /// Every field is written, including the unset plane of a straight tunnel, under the keys Read
    /// expects.
    /// </summary>
    internal override void Write(ArchivableDictionary constraintDict)
    {
      base.Write(constraintDict);
      constraintDict.Set(Point0Key, m_p0);
      constraintDict.Set(Point1Key, m_p1);
      constraintDict.Set(Normal0Key, m_n0);
      constraintDict.Set(Normal1Key, m_n1);
      constraintDict.Set(RadiusKey, m_radius);
      constraintDict.Set(OffsetKey, m_offset);
      constraintDict.Set(CurveRadiusKey, m_curveRadius);
      constraintDict.Set(PlaneKey, m_plane);
    }
  }
}
