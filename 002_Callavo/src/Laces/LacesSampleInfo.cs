using Rhino.Geometry;

namespace Callavo.Laces
{
    /// <summary>
    /// Sample Information of Laces
    /// </summary>
    public class LacesSampleInfo
    {
        /// <summary>
        /// param of Rhino.Geometry.Curve param_t
        /// </summary>
        private double m_param_t;

        public double Param_t
        {
            get { return m_param_t; }
            set { m_param_t = value; }
        }
        /// <summary>
        /// Plane of Sampling point
        /// </summary>
        public Plane Plane
        {
            get { return m_plane; }
            set { m_plane = value; }
        }
        /// <summary>
        /// Location of Sampling point ( Align Plane.Origin)
        /// </summary>
        public Point3d Location
        {
            // Location is derived from the plane's origin and has no setter, so moving a sample
            // means assigning a new Plane; while the plane is still Plane.Unset this returns an
            // unset point.
            get { return m_plane.Origin; }
         
        }
        /// <summary>
        /// Torsion angle of Sample
        /// </summary>
        private double m_torsionAngle;

        public double TorsionAngle
        {
            get { return m_torsionAngle; }
            set { m_torsionAngle = value; }
        }
        /// <summary>
        /// Fold angle of Sample
        /// </summary>
        private double m_foldAngle;

        public double FoldAngle
        {
            get { return m_foldAngle; }
            set { m_foldAngle = value; }
        }

        /// <summary>
        /// Shrink vector of sample point
        /// </summary>
        private Vector2d m_shrink = new Vector2d(1, 1);

        /// <summary>
        /// Defaults to (1, 1), meaning no shrink in either direction; assigning (0, 0) is not the
        /// neutral value.
        /// </summary>
        public Vector2d Shrink
        {
            get { return m_shrink; }
            set { m_shrink = value; }
        }

        /// <summary>
        /// Starts as Plane.Unset rather than a default plane, so callers can tell a sample whose
        /// plane was never assigned.
        /// </summary>
        private Plane m_plane = Plane.Unset;

    }
}
