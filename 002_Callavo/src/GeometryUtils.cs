using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Callavo
{
    public static class GeometryUtils
    {
        /// <summary>
        /// Returns the curves with the outer boundary first: the closed planar curve of largest
        /// area, or, when none is closed and planar, the curve with the largest bounding box. The
        /// others keep their order.
        /// </summary>
        public static List<Curve> PlaceExternalFirst(IEnumerable<Curve> curves)
        {
            var list = curves.ToList();
            Curve outer = list.Where(c => c.IsClosed && c.IsPlanar()).Select(c => new { c, area = AreaMassProperties.Compute(c) })
                .Where(x => x.area != null).OrderByDescending(x => x.area.Area).Select(x => x.c).FirstOrDefault()
                ?? list.GetArgMax(c => c.GetBoundingBox(false).Diagonal.Length);
            if (outer != null)
            {
                list.Remove(outer);
                list.Insert(0, outer);
            }
            return list;
        }

        /// <summary>
        /// Grows a face set ring by ring from faceIndex: each iteration adds the faces sharing an
        /// edge with the last ring for which accept(ringFace, neighbour) holds. A negative count
        /// grows until no face is added. The result holds the current faces, faceIndex and the
        /// grown ones; current is not changed, and its faces are not grown through.
        /// </summary>
        public static HashSet<int> GetAdjacentMeshFaceIndices(Mesh mesh, int faceIndex, Func<int, int, bool> accept, HashSet<int> current, int iterations)
        {
            var result = current == null ? new HashSet<int>() : new HashSet<int>(current);
            result.Add(faceIndex);
            var ring = new List<int> { faceIndex };
            for (int i = 0; ring.Count > 0 && (iterations < 0 || i < iterations); i++)
            {
                var next = new List<int>();
                foreach (int face in ring)
                {
                    foreach (int neighbour in mesh.Faces.AdjacentFaces(face))
                    {
                        if (!result.Contains(neighbour) && accept(face, neighbour))
                        {
                            result.Add(neighbour);
                            next.Add(neighbour);
                        }
                    }
                }
                ring = next;
            }
            return result;
        }
    }
}
