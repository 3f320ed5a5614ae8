/*
 * Base type for eyelet and tunnel constraints: it keeps a display geometry, the host surfaces
 * keyed by document object id, and the constraint's own object id. Its virtual queries return
 * Unset, null or false until a subclass overrides them. Read and Write store the object id and the
 * surface ids under indexed keys, and subclasses call the base first and then add their own keys.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace Callavo.Laces
{
    
    public class LacesConstraint
    {
        public enum EContraintType
        {
            Unset = -1,
            Eyelet = 0,
            Tunnel = 1,
            CurvedTunnel = 2
        }

        public enum EPosition
        {
            Unset = -1,
            Inside = 0,
            Outside = 1
        }
        
        protected GeometryBase m_object3d; // Graphical object used to represent the contraint
        public virtual GeometryBase Object3d => m_object3d;
        
        /// <summary>
        /// One entry per surface id, and adding an id again replaces its geometry.
        /// </summary>
        protected Dictionary<Guid, GeometryBase> m_surfaces = new Dictionary<Guid, GeometryBase>();
        protected Guid m_constraintObjectId = Guid.Empty;

        protected LacesConstraint() { }

        public virtual Point3d GetLocation()
        {
            return Point3d.Unset;
        }
        
        public Dictionary<Guid, GeometryBase> Surfaces => m_surfaces;

        public virtual bool UpdateSurfaceThickness(double t) { return false; }
        
        public static LacesConstraint CreateFromType(EContraintType contraintType)
        {
            switch (contraintType)
            {
                case EContraintType.Eyelet: return new LacesEyelet();
                case EContraintType.Tunnel: return new LacesTunnel();
                // Both tunnel kinds produce the same empty LacesTunnel; whether it is curved
                // depends on the curve radius it is given later. Unset returns null.
                case EContraintType.CurvedTunnel: return new LacesTunnel();
            }

            return null;
        }

        public virtual LacesConstraint.EContraintType ContraintType => EContraintType.Unset;

        public Guid ObjectId 
        { 
            get => m_constraintObjectId;
            set => m_constraintObjectId = value;
        }

        /// <summary>
        /// Subclasses return two gates, one per end, indexed 0 and 1, while the base reports false
        /// with null arrays.
        /// </summary>
        public virtual bool GetGateway(
            out Curve[] gates, 
            out Line[] directions,
            out Plane[] planes)
        {
            gates = null;
            directions = null;
            planes = null;
            return false;
        }
        
        public virtual bool GetPointOnSurfaces(
            int idx, 
            out Point3d location,
            out Vector3d normal)
        {
            location = Point3d.Unset;
            normal = Vector3d.Unset;
            return false;
        }
        
        public virtual Curve GetPieceCurve()
        {
            return null;
        }
        
        private const string ObjIdKey = "lacesconstr.objId";
        private const string NumSurfacesKey = "lacesconstr.numSrf";
        private const string SurfaceIdKey = "lacesconstr.srfId";
        
        /// <summary>
        /// Clears the map first. Ids no longer found in the document are skipped, so fewer surfaces
        /// than were stored may come back.
        /// </summary>
        internal virtual void Read(RhinoDoc doc, ArchivableDictionary constraintDict)
        {
            m_surfaces.Clear();
            m_constraintObjectId = constraintDict.GetGuid(ObjIdKey);
            int numSurfaces = constraintDict.GetInteger(NumSurfacesKey);
            for (int j = 0; j < numSurfaces; j++)
            {
                Guid srfId = constraintDict.GetGuid(SurfaceIdKey + j);
                RhinoObject rhinoSrf = doc.Objects.Find(srfId);
                if (rhinoSrf != null)
                {
                    m_surfaces[srfId] = rhinoSrf.Geometry;
                }
            }
        }

        internal virtual void Write(ArchivableDictionary constraintDict)
        {
            constraintDict.Set(ObjIdKey, m_constraintObjectId);
            constraintDict.Set(NumSurfacesKey, m_surfaces.Count);
            int j = 0;
            foreach (var srf in m_surfaces)
            {
                // Ids are numbered in enumeration order, the first going under
                // "lacesconstr.srfId0". Read only needs the count and these indexed keys.
                constraintDict.Set(SurfaceIdKey + j, srf.Key);
                j++;
            }
        }
        
    }
}
