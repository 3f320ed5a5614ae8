/*
 * An eyelet is a closed boundary curve kept in world XY coordinates, placed in space by a plane,
 * and given a thickness along that plane's normal. The factory methods check their input, attach
 * the host surface and return null on anything invalid. GetGateway and GetPointOnSurfaces describe
 * the two faces, index 0 on the negative-normal side and index 1 on the positive side. Object3d
 * renders circular eyelets as a torus. Read and Write extend the base keys with the plane, the
 * curve and the thickness.
 */
using System;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Callavo.Laces
{
    public class LacesEyelet : LacesConstraint
    {
        private Plane m_plane;              // The plane on which the frame lies
        private Curve m_boundary2d;         // Almost always be a circle, frame boundary on the plane 
        
        public Plane ContraintPlane => m_plane;
        public Curve Curve3d
        {
            // Works on a duplicate, so each call returns a new curve and the stored 2D boundary is
            // never moved.
            get
            {
                Curve boundary3d = m_boundary2d.DuplicateCurve();
                Transform xfrom = Transform.ChangeBasis(m_plane, Plane.WorldXY);
                boundary3d.Transform(xfrom);
                return boundary3d;
            }
        }
        /// <summary>
        /// Returns the stored curve itself, whose bounding box LacePiece.UpdateShrinks reads.
        /// </summary>
        public Curve Curve2d => m_boundary2d;

        public override GeometryBase Object3d
        {
            get
            {
                // Only circular boundaries are drawn. h ends up as half the thickness, so the
                // torus's inner edge sits on the circle: radius 5 and thickness 1 give major
                // radius 5.5 and minor 0.5, spanning 5 to 6.
                if (m_boundary2d.TryGetCircle(out Circle circle))
                {
                    double radius = circle.Radius;
                    double h = radius * 0.2;
                    h = Thickness / 2;
                    return Mesh.CreateFromTorus(new Torus(m_plane, radius + h, h), 8, 16);
                }
                
                return null;
            }
        }

        public override LacesConstraint.EContraintType ContraintType => EContraintType.Eyelet;

        public double Thickness { get; set; }

        public LacesEyelet() {}
        
        public override bool UpdateSurfaceThickness(double t)
        {
            this.Thickness = t;
            return true;
        }
        
        /// <summary>
        /// Returns null for a null surface geometry, an unset location or normal, or a radius of 0
        /// or less. The circle is centred on the world origin in XY.
        /// </summary>
        public static LacesEyelet CreateFromCircle(Guid surfObjectId, GeometryBase gb, Point3d location, Vector3d normal, double radius)
        {
            if(gb == null)
                return null;
            
            if (location != Point3d.Unset && normal != Vector3d.Unset && radius > 0)
            {
                return new LacesEyelet
                {
                    m_plane = new Plane(location, normal),
                    m_boundary2d = new ArcCurve(new Circle(radius)),
                    m_surfaces = {[surfObjectId] = gb}
                };
            }

            return null;
        }
        public static LacesEyelet CreateFromRectangle(Guid surfObjectId, GeometryBase gb, Plane plane, double w, double h)
        {
            if(gb == null)
                return null;
            
            if (plane.IsValid && w > 0 && h > 0)
            {
                var ef = new LacesEyelet();
                ef.m_plane = plane;
                // Rectangle is centred on the world origin, so the plane origin sits at its centre.
                Rectangle3d rect = new Rectangle3d(Plane.WorldXY, new Interval(-w / 2, w / 2), new Interval(-h / 2, h / 2));
                ef.m_boundary2d = new PolylineCurve(rect.ToPolyline());
                ef.m_surfaces[surfObjectId] = gb;
                return ef;
            }

            return null;
        }
        public static LacesEyelet CreateFromPolyline(Guid surfObjectId, GeometryBase gb, Plane plane, Polyline pl)
        {
            if(gb == null)
                return null;
            
            if (plane.IsValid && pl != null && (pl.IsClosed))
            {
                PolylineCurve closedPl = pl.ToPolylineCurve();
                // The boundary is treated as 2D, so it must lie in world XY; otherwise null is
                // returned.
                if (closedPl.IsInPlane(Plane.WorldXY))
                {
                    return new LacesEyelet
                    {
                        m_plane = plane,
                        m_boundary2d = closedPl,
                        m_surfaces = {[surfObjectId] = gb}
                    };
                }
            }
            return null;
        }
        public static LacesEyelet CreateFromCurve(Guid surfObjectId, GeometryBase gb, Plane plane, Curve crv)
        {
            if(gb == null)
                return null;
            
            if (plane.IsValid && crv != null && (crv.IsClosed) && crv.IsInPlane(Plane.WorldXY))
            {
                // The given curve reference is stored as is, not duplicated.
                return new LacesEyelet
                {
                    m_plane = plane,
                    m_boundary2d = crv,
                    m_surfaces = {[surfObjectId] = gb}
                };
            }
            return null;
        }

        public override bool GetGateway(out Curve[] outGates, out Line[] outDirections, out Plane[] planes)
        {
            // Half the thickness goes on each side: thickness 2 puts gate 0 one unit along -normal
            // and gate 1 one unit along +normal. With thickness 0 both gates coincide.
            Vector3d zOffset = 0.5 * this.Thickness * m_plane.Normal;
            
            Curve[] gates = new Curve[2];
            gates[0] = Curve3d.DuplicateCurve(); 
            gates[1] = Curve3d.DuplicateCurve(); 
            gates[0].Translate (-zOffset);
            gates[1].Translate(zOffset);
            
            Line[] directions = new Line[2];
            // Each direction starts at its gate centre and points away from the eyelet, and each
            // plane faces the same way.
            directions[0] = new Line(m_plane.Origin - zOffset, -m_plane.Normal);
            directions[1] = new Line(m_plane.Origin + zOffset, m_plane.Normal);
            
            Plane[] outPlanes = new Plane[2];
            outPlanes[0] = new Plane(directions[0].From, -m_plane.Normal);
            outPlanes[1] = new Plane(directions[1].From, m_plane.Normal);
            
            outGates = gates;
            outDirections = directions;
            planes = outPlanes;
            return true;
        }

        public override bool GetPointOnSurfaces(int idx, out Point3d location, out Vector3d normal)
        {
            location = m_plane.Origin;
            // Both indices share the plane origin and only the normal flips; any index other than
            // 0 is treated as side 1.
            normal = idx == 0 ? -m_plane.Normal : m_plane.Normal;
            return true;
        }
        
        private static string PlaneKey = "laceseyelet.plane";
        private static string CurveKey = "laceseyelet.crv";
        private static string ThicknessKey = "laceseyelet.thickness";
        
        internal override void Read(RhinoDoc doc, ArchivableDictionary constraintDict)
        {
            // Reads base data first and then the eyelet's own keys, mirroring Write.
            base.Read(doc, constraintDict);
            m_plane = constraintDict.GetPlane(PlaneKey);
            m_boundary2d = (Curve) constraintDict[CurveKey];
            this.Thickness = constraintDict.GetDouble(ThicknessKey);
        }

        internal override void Write(ArchivableDictionary constraintDict)
        {
            base.Write(constraintDict);
            constraintDict.Set(PlaneKey, m_plane);
            constraintDict.Set(CurveKey, m_boundary2d);
            constraintDict.Set(ThicknessKey, this.Thickness);
        }
    }
}
