/*
 * Small geometry helpers: a generic swap, the best-fit line direction through a mesh's vertices or
 * through points spread along a curve (both go through one private fitter), and conversions that
 * lift 2D points and vectors onto the z = 0 plane.
 */
using Rhino.Geometry;
using System.Linq;

namespace AutoMesh
{
    public static class AM_Util
    {
        public static void Swap<T>(ref T a, ref T b)
        {
            T tmp = a;
            a = b;
            b = tmp;
        }

        /// <summary>
        /// Axis of largest spread of the mesh vertices.
        /// </summary>
        public static Vector3d GetPrincipalDirection(Mesh mesh)
        {
            return PrincipalDirection(mesh.Vertices.Select(v => (Point3d)v));
        }

        /// <summary>
        /// Axis of largest spread of points taken evenly along the curve.
        /// </summary>
        public static Vector3d GetPrincipalDirection(Curve curve)
        {
            // With ends included, an open curve yields 257 parameters (256 spans plus both ends)
            // and a closed one yields 256.
            var pars = curve.DivideByCount(256, true);
            return PrincipalDirection(pars.Select(t => curve.PointAt(t)));
        }

        private static Vector3d PrincipalDirection(System.Collections.Generic.IEnumerable<Point3d> points)
        {
            // When no line can be fitted, the world X axis is returned instead.
            if (!Line.TryFitLineToPoints(points, out Line axis))
            {
                return Vector3d.XAxis;
            }
            var dir = axis.Direction;
            dir.Unitize();
            return dir;
        }

        public static Point3d To3d(Point2d p) => new Point3d(p.X, p.Y, 0.0);

        public static Vector3d To3d(Vector2d v) => new Vector3d(v.X, v.Y, 0.0);
    }
}
