using System.Collections.Generic;
using Rhino.Geometry;

namespace Callavo
{
    /// <summary>
    /// A point a curve on a mesh is interpolated through. A kink point ends one smooth run of the
    /// curve and starts the next, so the curve keeps a corner there.
    /// </summary>
    public class InterpolationPoint
    {
        public Point3d Point { get; set; }
        public bool IsKink { get; set; }

        public InterpolationPoint(Point3d point, bool isKink = false)
        {
            Point = point;
            IsKink = isKink;
        }

        public static List<InterpolationPoint> CreateList(List<Point3d> points)
        {
            var list = new List<InterpolationPoint>(points.Count);
            foreach (var pt in points)
                list.Add(new InterpolationPoint(pt));
            return list;
        }

        public static List<Point3d> GetPoints(List<InterpolationPoint> points)
        {
            var list = new List<Point3d>(points.Count);
            foreach (var ip in points)
                list.Add(ip.Point);
            return list;
        }
    }
}
