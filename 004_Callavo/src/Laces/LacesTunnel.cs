/*
 * A tunnel carries the lace through a channel of a given radius between two surface points p0 and
 * p1, optionally lifted along the surface normal by an offset. A straight tunnel is a cylinder
 * from p0 towards p1. A curved one, with a positive curve radius, is a pipe along an arc in
 * m_plane of radius curveRadius + radius, swept counter-clockwise from p0 to p1. GetGatewayPlane
 * builds the end frames that GetGateway and GetPieceCurve use, and LacePiece reads Offset and
 * Radius for its signs and shrinks. Read and Write persist every field.
 */
using System;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;

namespace Callavo.Laces
{
    public class LacesTunnel : LacesConstraint
    {
        /// <summary>
        /// Curved tunnels also report Tunnel here; IsCurved tells them apart.
        /// </summary>
        public override LacesConstraint.EContraintType ContraintType => EContraintType.Tunnel;

        private Point3d m_p0;               // Location of tunnel on surface 0
        private Point3d m_p1;               // Location of tunnel on surface 1
        private Vector3d m_n0;              // Orientation of tunnel surface 0
        private Vector3d m_n1;              // Orientation of tunnel surface 1
        private double m_radius;                // Tunnel radius
        private double m_offset;                // Tunnel offset on the surface normal direction (postive = outward, negative = inside)
        private double m_curveRadius = 0;   // If != 0, this is the radius of the curve composing the tunnel
        private Plane m_plane = Plane.Unset;

        private const string Point0Key = "lacestunnel.p0";
        private const string Point1Key = "lacestunnel.p1";
        private const string Normal0Key = "lacestunnel.n0";
        private const string Normal1Key = "lacestunnel.n1";
        private const string RadiusKey = "lacestunnel.r";
        private const string OffsetKey = "lacestunnel.offset";
        private const string CurveRadiusKey = "lacestunnel.cr";
        private const string PlaneKey = "lacestunnel.plane";
        
        public LacesTunnel() { }

        public double Offset => m_offset;
        public double Radius => m_radius;
        public bool IsCurved => m_curveRadius > 0;
        public GeometryBase TunnelObject
        {
            get
            {
                if (m_curveRadius == 0)
                {
                    // This frame is shared with GetGatewayPlane: the plane's X axis is the
                    // averaged normal, and its normal points from p0 towards p1. Example: p0 at
                    // the origin, p1 at (10,0,0) and both normals +Z give a cylinder of length 10
                    // along +X starting at height offset.
                    Vector3d xAx = m_p1 - m_p0;
                    double distance = xAx.Length;
                    xAx.Unitize();
                    Vector3d nAvg = (0.5) * (m_n0 + m_n1);
                    nAvg.Unitize();
                    Vector3d yAx = Vector3d.CrossProduct(xAx, nAvg);
                    yAx.Unitize();
                    Plane cylinderBase = new Plane(m_p0 + m_offset * nAvg, nAvg, yAx);
                    
                    return Extrusion.CreateCylinderExtrusion(new Cylinder(new Circle(cylinderBase, m_radius), distance), false, false);
                }
                else
                {
                    // The sweep is measured counter-clockwise from p0 to p1 in the tunnel plane,
                    // so negative or larger-than-pi angles reach the stored end point.
                    double angle = CurvedAngle();
                    Plane cylinderBase = m_plane;
                    cylinderBase.Translate(m_offset * m_plane.Normal);
                    Curve rail = new ArcCurve(new Arc(cylinderBase, m_radius+m_curveRadius, angle));
                    // Pipe tolerances come from the active document, and the first Brep returned
                    // is taken.
                    var doc = Rhino.RhinoDoc.ActiveDoc;
                    return Brep.CreatePipe(rail, m_radius, true, PipeCapMode.None, false, doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians)[0];
                }
            }
        }
        
        public static LacesTunnel Create(Guid surfObjectId, GeometryBase gb, 
            Point3d p0, Vector3d n0,
            Point3d p1, Vector3d n1, double radius, double offset = 0)
        {
            // Radius must be positive and all points and normals must be set. Unlike the eyelet
            // factories, a null geometry is accepted and simply leaves the tunnel without a
            // surface.
            if (p0 != Point3d.Unset && n0 != Vector3d.Unset &&
                p1 != Point3d.Unset && n1 != Vector3d.Unset && radius > 0.0)
            {
                var tun = new LacesTunnel();
                tun.m_p0 = p0;
                tun.m_p1 = p1;
                tun.m_n0 = n0;
                tun.m_n1 = n1;
                tun.m_radius = radius;
                tun.m_offset = offset;
                if(gb != null)
                    tun.m_surfaces[surfObjectId] = gb;
                return tun;
            }

            return null;
        }
        public static LacesTunnel CreateCurved(Guid surfObjectId, GeometryBase gb, 
            Plane plane, double angle, double curveRadius, double radius, double offset = 0)
        {
            if (plane.IsValid && angle != 0.0 && curveRadius > 0 && radius > 0.0)
            {
                double R = curveRadius + radius;
                var tun = new LacesTunnel();
                tun.m_plane = plane;
                // p0 lies at angle 0 and p1 at angle on a circle of radius R = curveRadius +
                // radius, with n0 and n1 the circle's unit tangents there. Example: curveRadius 4,
                // radius 1 and angle pi/2 give R = 5, p0 = origin + 5X, p1 = origin + 5Y and n1 =
                // -X.
                tun.m_p0 = plane.PointAt(R, 0, 0);
                tun.m_n0 = plane.YAxis;
                tun.m_p1 = plane.PointAt(R * Math.Cos(angle), R * Math.Sin(angle), 0);
                // Subtracting the origin from a plane point turns plane coordinates into a world
                // vector.
                Vector3d n1 = plane.PointAt(-Math.Sin(angle), Math.Cos(angle), 0) - plane.Origin;
                n1.Unitize();
                tun.m_n1 = n1;
                tun.m_curveRadius = curveRadius;
                tun.m_radius = radius;
                tun.m_offset = offset;
                if(gb != null) tun.m_surfaces[surfObjectId] = gb;
                return tun;
            }

            return null;
        }

        public Plane GetGatewayPlane(int idx)
        {
            if (IsCurved)
            {
                // In the curved frame, X is the tunnel plane's normal Z and Y is the cross product
                // of n and Z. The frame's normal therefore equals the stored tangent n0 or n1 when
                // that is a unit vector in the plane, as CreateCurved makes it.
                Vector3d zAx = m_plane.Normal;
                Vector3d yAx = Vector3d.CrossProduct(idx == 0 ? m_n0 : m_n1, zAx);
                yAx.Unitize();
                Point3d ptRef = idx == 0 ? m_p0 : m_p1;
                return new Plane(ptRef + m_offset*zAx, zAx, yAx);
            }
            else
            {
                // The straight frame matches TunnelObject, so both gateway planes face from p0
                // towards p1 and only their origins differ.
                Vector3d xAx = m_p1 - m_p0;
                double distance = xAx.Length;
                xAx.Unitize();
                Vector3d nAvg = (0.5) * (m_n0 + m_n1);
                nAvg.Unitize();
                Vector3d yAx = Vector3d.CrossProduct(xAx, nAvg);
                yAx.Unitize();
                Point3d ptRef = idx == 0 ? m_p0 : m_p1;
                return new Plane(ptRef + m_offset * nAvg, nAvg, yAx);
            }
        }

        public override bool GetGateway(out Curve[] gates, out Line[] directions, out Plane[] planes)
        {
            Plane plane0 = GetGatewayPlane(0);
            Plane plane1 = GetGatewayPlane(1);

            Curve[] outGates = new Curve[2];
            outGates[0] = new ArcCurve(new Circle(plane0, m_radius));
            outGates[1] = new ArcCurve(new Circle(plane1, m_radius));

            Line[] outDirections = new Line[2];
            // Direction 0 points against plane 0's normal and direction 1 along plane 1's, so for
            // the frames above each points out of its own end of the tunnel.
            outDirections[0] = new Line(plane0.Origin, -plane0.Normal);
            outDirections[1] = new Line(plane1.Origin, plane1.Normal);
            
            Plane[] outPlanes = new Plane[2];
            outPlanes[0] = plane0;
            outPlanes[1] = plane1;
            
            gates = outGates;
            directions = outDirections;
            planes = outPlanes;
            return true;
        }

        public override bool GetPointOnSurfaces(int idx, out Point3d location, out Vector3d normal)
        {
            // A curved tunnel reports the tunnel plane's normal for both ends rather than the
            // stored tangents. Locations carry no offset in either case.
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

        public override Curve GetPieceCurve()
        {
            Plane plane0 = GetGatewayPlane(0);
            Plane plane1 = GetGatewayPlane(1);
            // Gives the same arc as the pipe rail in TunnelObject; a straight tunnel gives the
            // segment between the offset gateway origins.
            if (IsCurved)
            {
                double angle = CurvedAngle();
                Plane cylinderBase = m_plane;
                cylinderBase.Translate(m_offset * m_plane.Normal);
                return new ArcCurve(new Arc(cylinderBase, m_radius+m_curveRadius, angle));
            }
            else
                return new LineCurve(plane0.Origin, plane1.Origin);
        }
        
        // Counter-clockwise sweep from p0 to p1 in the tunnel plane, in (0, 2pi].
        private double CurvedAngle()
        {
            double s, t;
            m_plane.ClosestParameter(m_p1, out s, out t);
            // Example: p1 at plane coordinates (0, 5) gives pi/2, at (0, -5) gives -pi/2 lifted to
            // 3pi/2, and at (5, 0) gives 0, which becomes a full 2pi turn.
            double angle = Math.Atan2(t, s);
            return angle > 0 ? angle : angle + 2 * Math.PI;
        }

        internal override void Read(RhinoDoc doc, ArchivableDictionary constraintDict)
        {
            base.Read(doc, constraintDict);
            m_p0 = constraintDict.GetPoint3d(Point0Key);
            m_p1 = constraintDict.GetPoint3d(Point1Key);
            m_n0 = constraintDict.GetVector3d(Normal0Key);
            m_n1 = constraintDict.GetVector3d(Normal1Key);
            m_radius = constraintDict.GetDouble(RadiusKey);
            // The last three keys are optional. m_plane is passed by ref, so it is set to Unset
            // here for the case where PlaneKey is absent.
            m_offset = 0;
            m_curveRadius = 0;
            m_plane = Plane.Unset;
            constraintDict.TryGetDouble(OffsetKey, out m_offset);
            constraintDict.TryGetDouble(CurveRadiusKey, out m_curveRadius);
            constraintDict.TryGetPlane(PlaneKey, ref m_plane);
        }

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
