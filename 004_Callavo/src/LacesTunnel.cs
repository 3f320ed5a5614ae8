/*
 * Models a tunnel that the lace runs through, either straight between two end points or curved as
 * an arc in m_plane; in every method, a positive m_curveRadius selects the curved case. The two
 * factories fill the end points and end vectors: surface normals for straight tunnels, arc
 * tangents for curved ones. GetGatewayPlane builds the frame at either end, raised by m_offset,
 * and GetGateway and GetPieceCurve build on it. TunnelObject makes the solid body, and
 * GetInsidePieceSamples lays sample frames along the centre line. Read and Write round-trip every
 * field through the base dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;

namespace Callavo
{
  public class LacesTunnel : LacesConstraint
  {
    /// <summary>
    /// Tolerance handed to Brep.CreatePipe for the curved tunnel body.
    /// </summary>
    const double Tolerance = 0.0001;

    /// <summary>
    /// Curved tunnels also report Tunnel; IsCurved tells the two apart.
    /// </summary>
    public override EContraintType ContraintType
    {
      get { return EContraintType.Tunnel; }
    }

    Point3d m_p0;
    Point3d m_p1;
    Vector3d m_n0;
    Vector3d m_n1;
    double m_radius;
    /// <summary>
    /// Shift of the centre line along the tunnel normal: the corrected averaged end normal for
    /// straight tunnels, m_plane's normal for curved ones.
    /// </summary>
    double m_offset;
    /// <summary>
    /// Zero for straight tunnels; otherwise the distance from the arc centre to the tube's inner
    /// side, so the centre-line radius is this plus m_radius.
    /// </summary>
    double m_curveRadius;
    /// <summary>
    /// Stays Unset for straight tunnels; only the curved paths read it.
    /// </summary>
    Plane m_plane = Plane.Unset;

    private const string Point0Key = "lacestunnel.p0";
    private const string Point1Key = "lacestunnel.p1";
    private const string Normal0Key = "lacestunnel.n0";
    private const string Normal1Key = "lacestunnel.n1";
    private const string RadiusKey = "lacestunnel.r";
    private const string OffsetKey = "lacestunnel.offset";
    private const string CurveRadiusKey = "lacestunnel.cr";
    private const string PlaneKey = "lacestunnel.plane";

    public LacesTunnel()
    {
    }

    public double Offset
    {
      get { return m_offset; }
    }

    public double Radius
    {
      get { return m_radius; }
    }

    public bool IsCurved
    {
      get { return m_curveRadius > 0.0; }
    }

    public GeometryBase TunnelObject
    {
      get
      {
        if (m_curveRadius == 0.0)
        {
          // Builds an orthonormal frame in which n is made perpendicular to the centre line, so
          // the plane's own normal runs from p0 to p1. Example: with p0 (0,0,0), p1 (10,0,0) and
          // both normals +Z, the circle lies in the YZ plane at p0, raised m_offset along Z, and
          // is extruded 10 along X. The averaged normals must not cancel or run parallel to the
          // centre line.
          var centerLine = m_p1 - m_p0;
          var w = centerLine.Length;
          centerLine.Unitize();
          var n = 0.5 * (m_n0 + m_n1);
          n.Unitize();

          var nX = Vector3d.CrossProduct(centerLine, n);
          nX.Unitize();
          n = Vector3d.CrossProduct(nX, centerLine);
          n.Unitize();
          var plane = new Plane(m_p0 + n * m_offset, n, nX);

          var c = new Circle(plane, m_radius);
          var cylinder = new Cylinder(c, w);
          return Extrusion.CreateCylinderExtrusion(cylinder, false, false);
        }
        else
        {
          // The sweep is measured counter-clockwise from p0 to p1 in the plane, so an angle given
          // to CreateCurved above pi or below 0 still ends at p1.
          var a = CurvedAngle();

          // Plane is a struct, so translating this copy leaves m_plane unchanged. The arc radius
          // matches where CreateCurved placed p0.
          var plane = m_plane;
          plane.Translate(m_offset * m_plane.Normal);
          var arc = new Arc(plane, m_radius + m_curveRadius, a);
          var curve = new ArcCurve(arc);
          var breps = Brep.CreatePipe(curve, m_radius, true, PipeCapMode.None, false, Tolerance, Tolerance);
          return breps[0];
        }
      }
    }

    // Create a tunnel for a depth curve

    static public LacesTunnel Create(Guid surfObjectId, GeometryBase gb, Point3d p0, Vector3d n0,
      Point3d p1, Vector3d n1, double radius, double offset = 0.0)
    {
      if (p0 != Point3d.Unset
        && n0 != Vector3d.Unset
        && p1 != Point3d.Unset
        && n1 != Vector3d.Unset
        && radius > 0)
      {
        var c = new LacesTunnel();
        c.m_p0 = p0;
        c.m_p1 = p1;
        c.m_n0 = n0;
        c.m_n1 = n1;
        c.m_radius = radius;
        c.m_offset = offset;
        // Null geometry is accepted and just leaves the surface map empty, whereas the eyelet
        // factories return null.
        if (gb != null)
        {
          c.m_surfaces[surfObjectId] = gb;
        }
        return c;
      }

      return null;
    }

    // Create a tunnel for a curved depth curve

    static public LacesTunnel CreateCurved(Guid surfObjectId, GeometryBase gb, Plane plane, double angle, double curveRadius, double radius, double offset = 0.0)
    {
      if (plane.IsValid && angle != 0.0 && curveRadius > 0.0 && radius > 0.0)
      {
        // Both end points lie on the centre line, at curveRadius plus radius from the plane
        // origin: p0 on the plane X axis and p1 at the given angle. With angle pi/2, curveRadius 4
        // and radius 1, p0 is (5,0) and p1 is (0,5) in plane coordinates.
        var crvRadius = curveRadius + radius;
        var c = new LacesTunnel();
        c.m_plane = plane;
        c.m_p0 = plane.PointAt(crvRadius, 0.0, 0.0);
        c.m_n0 = plane.YAxis;
        c.m_p1 = plane.PointAt(crvRadius * System.Math.Cos(angle), crvRadius * System.Math.Sin(angle), 0.0);

        // Here n0 and n1 are the arc's unit tangents at each end, not surface normals; at pi/2, n1
        // is (-1,0) in plane coordinates.
        var n1 = plane.PointAt(-System.Math.Sin(angle), System.Math.Cos(angle), 0.0) - plane.Origin;
        n1.Unitize();
        c.m_n1 = n1;
        c.m_curveRadius = curveRadius;
        c.m_radius = radius;
        c.m_offset = offset;
        if (gb != null)
        {
          c.m_surfaces[surfObjectId] = gb;
        }
        return c;
      }

      return null;
    }

    public Plane GetGatewayPlane(int idx)
    {
      if (IsCurved)
      {
        // The end tangent crossed with the plane normal gives the radial direction as the gate's Y
        // axis, so the gate plane's normal follows the arc tangent at that end.
        var normalTunnel = m_plane.Normal;
        var normalGate = Vector3d.CrossProduct(idx == 0 ? m_n0 : m_n1, normalTunnel);
        normalGate.Unitize();
        var point = idx == 0 ? m_p0 : m_p1;
        return new Plane(point + m_offset * normalTunnel, normalTunnel, normalGate);
      }
      else
      {
        // Repeats TunnelObject's frame, so both gates share one orientation, with the normal
        // pointing from p0 to p1.
        var centerLine = m_p1 - m_p0;
        var w = centerLine.Length;
        centerLine.Unitize();
        var n = 0.5 * (m_n0 + m_n1);
        n.Unitize();

        var nX = Vector3d.CrossProduct(centerLine, n);
        nX.Unitize();
        n = Vector3d.CrossProduct(nX, centerLine);
        n.Unitize();
        var point = idx == 0 ? m_p0 : m_p1;
        return new Plane(point + m_offset * n, n, nX);
      }
    }

    // Provides 2 gates
    public override bool GetGateway(out Curve[] gates, out Line[] directions, out Plane[] planes)
    {
      var plane0 = GetGatewayPlane(0);
      var plane1 = GetGatewayPlane(1);
      gates = new Curve[]
      {
        new ArcCurve(new Circle(plane0, m_radius)),
        new ArcCurve(new Circle(plane1, m_radius)),
      };

      // Gate 0's line runs against its plane normal and gate 1's runs along it, so both point out
      // of the tunnel ends.
      directions = new Line[]
      {
        new Line(plane0.Origin, -plane0.Normal),
        new Line(plane1.Origin, plane1.Normal),
      };

      planes = new Plane[]
      {
        plane0,
        plane1,
      };

      return true;
    }

    public override bool GetPointOnSurfaces(int idx, out Point3d location, out Vector3d normal, bool flipIfNormal = true)
    {
      // Curved tunnels report m_plane's normal at both ends, and straight ones report the stored
      // end normals. flipIfNormal is not consulted, and any idx other than 0 selects p1.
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
        return true;
      }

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

      return true;
    }

    //E.g.
    // line between the two endpoints for straight tunnel
    // portion of circle for curved tunnel
    public override Curve GetPieceCurve()
    {
      var plane0 = GetGatewayPlane(0);
      var plane1 = GetGatewayPlane(1);
      if (IsCurved)
      {
        var a = CurvedAngle();

        var plane = m_plane;
        plane.Translate(m_offset * m_plane.Normal);
        var arc = new Arc(plane, m_radius + m_curveRadius, a);
        return new ArcCurve(arc);
      }
      else
      {
        // Joins the gate origins, so the line carries the same offset as the gates.
        return new LineCurve(plane0.Origin, plane1.Origin);
      }
    }

    // Counter-clockwise sweep from p0 to p1 in the tunnel plane, in (0, 2pi].
    private double CurvedAngle()
    {
      // ClosestParameter yields p1's plane coordinates, and Atan2 turns them into an angle in
      // (-pi, pi]. Non-positive results get 2pi added, e.g. p1 at (0,-5) gives -pi/2, which
      // becomes 3pi/2.
      double s, t;
      m_plane.ClosestParameter(m_p1, out s, out t);
      double angle = Math.Atan2(t, s);
      return angle > 0 ? angle : angle + 2 * Math.PI;
    }

    public List<LacesSampleInfo> GetInsidePieceSamples(Lace lace, double step, Vector2d shrink, double endFoldAngle)
    {
      List<LacesSampleInfo> samples = new List<LacesSampleInfo>();

      if (m_curveRadius == 0.0)
      {
        var centerLine = m_p1 - m_p0;
        var w = centerLine.Length;
        // The count is the whole number of steps that fit, at least one, and the loop emits one
        // extra sample so both ends are included. A length of 10 with step 3 gives three segments
        // of about 3.33 and four samples at t 0, 1/3, 2/3 and 1.
        var numSamples = (int)(w / step);
        numSamples = Math.Max(numSamples, 1);

        centerLine.Unitize();
        var n = 0.5 * (m_n0 + m_n1);
        n.Unitize();

        var nX = Vector3d.CrossProduct(centerLine, n);
        nX.Unitize();
        n = Vector3d.CrossProduct(nX, centerLine);
        n.Unitize();
        var plane = new Plane(m_p0, n, nX);

        var segmentLen = w / numSamples;
        for (int i = 0; i <= numSamples; i++)
        {
          var p = plane.Origin + i * segmentLen * centerLine;
          LacesSampleInfo sampleInfo = new LacesSampleInfo();
          // Sample planes take the centre line as X and the corrected normal as Y, so their normal
          // is the sideways vector nX. They start at p0 without m_offset.
          sampleInfo.Plane = new Plane(p, plane.ZAxis, plane.XAxis);
          sampleInfo.Param_t = (double)i / (double)numSamples;
          sampleInfo.Shrink = shrink;
          sampleInfo.FoldAngle = endFoldAngle;
          samples.Add(sampleInfo);
        }
      }
      else
      {
        var a = CurvedAngle();
        var plane = m_plane;
        // Curved samples also use the unshifted m_plane. Each sample plane's X axis is the arc
        // tangent and its Y axis the tunnel plane normal.
        var arc = new Arc(plane, m_radius + m_curveRadius, a);
        var numSamples = (int)(arc.Length / step);
        numSamples = Math.Max(numSamples, 1);

        var da = arc.AngleDomain.Length / numSamples;
        for (int n = 0; n <= numSamples; n++)
        {
          var u = arc.AngleDomain.Min + da * n;
          var p = arc.PointAt(u);
          var tanVec = arc.TangentAt(u);
          LacesSampleInfo sampleInfo = new LacesSampleInfo();
          sampleInfo.Plane = new Plane(p, tanVec, plane.ZAxis);
          sampleInfo.Param_t = (double)n / (double)numSamples;
          sampleInfo.Shrink = shrink;
          sampleInfo.FoldAngle = endFoldAngle;
          samples.Add(sampleInfo);
        }
      }

      return samples;
    }

    internal override void Read(RhinoDoc doc, ArchivableDictionary constraintDict)
    {
      base.Read(doc, constraintDict);
      m_p0 = constraintDict.GetPoint3d(Point0Key);
      m_p1 = constraintDict.GetPoint3d(Point1Key);
      m_n0 = constraintDict.GetVector3d(Normal0Key);
      m_n1 = constraintDict.GetVector3d(Normal1Key);
      m_radius = constraintDict.GetDouble(RadiusKey);
      m_offset = 0.0;
      m_curveRadius = 0.0;
      m_plane = Plane.Unset;
      // Offset, curve radius and plane are read with Try methods, so a dictionary without those
      // keys still loads; the plane starts as Unset because TryGetPlane takes it by ref.
      constraintDict.TryGetDouble(OffsetKey, out m_offset);
      constraintDict.TryGetDouble(CurveRadiusKey, out m_curveRadius);
      constraintDict.TryGetPlane(PlaneKey, ref m_plane);
    }

    internal override void Write(ArchivableDictionary constraintDict)
    {
      // Every field is written, including an Unset plane for straight tunnels, under the same keys
      // Read expects.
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
