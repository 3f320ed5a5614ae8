/*
 * One sampled frame along a lace curve: its plane, whose origin is the location, the curve
 * parameter, torsion and fold angles (in radians where they are set in this code), and a 2D shrink
 * factor. The defaults are no torsion, no fold, and a shrink of (1, 1).
 */
using Rhino.Geometry;

namespace Callavo.Laces
{
    public class LacesSampleInfo
    {
        private Plane m_plane = Plane.Unset;
        private double m_param_t = 0;
        private double m_torsionAngle = 0;
        private double m_foldAngle = 0;
        private Vector2d m_shrink = new Vector2d(1, 1);

        public double Param_t { get { return m_param_t; } set { m_param_t = value; } }
        public Plane Plane { get { return m_plane; } set { m_plane = value; } }
        public Point3d Location { get { return m_plane.Origin; } }
        public double TorsionAngle { get { return m_torsionAngle; } set { m_torsionAngle = value; } }
        public double FoldAngle { get { return m_foldAngle; } set { m_foldAngle = value; } }
        public Vector2d Shrink { get { return m_shrink; } set { m_shrink = value; } }
    }
}
