/*
 * Holds a 2D triangle mesh in UV space as an interleaved u,v float array plus index triples, and
 * answers containment, bounds and area queries. It also scales and flips UVs in place. Vertex i
 * occupies Uvs[2i] and Uvs[2i+1], and counts are derived from array lengths, so both arrays must
 * be set before use.
 */
using Rhino.Geometry;
using System;

namespace Callavo
{
    public class UvMesh
    {
        public float[] Uvs { get; set; }
        public int[] Triangles { get; set; }

        public int VertexCount => this.Uvs.Length / 2;
        public int TriangleCount => this.Triangles.Length / 3;
        public Point2f GetPointAtIndex(int i)
        {
            return new Point2f(this.Uvs[i * 2], this.Uvs[i * 2 + 1]);
        }
        public void SetPointAtIndex(int i, Point2f pt)
        {
            Uvs[i * 2]     = pt.X; 
            Uvs[i * 2 + 1] = pt.Y; 
        }
        public void InitUvs(int vertexCount)
        {
            this.Uvs = new float[vertexCount * 2];
        }

        public void ScaleUVs(float scaleFactor)
        {
            for (int i = 0; i < Uvs.Length; i++)
            {
                Uvs[i] *= scaleFactor;
            }
        }

        /// <summary>
        /// Scans the triangles linearly and returns true at the first one that contains the point.
        /// </summary>
        public Boolean IsPointOver(Point2f pt)
        {
            int tCt = this.TriangleCount;
            for (int i = 0; i < tCt; i++)
            {
                Point2f p0 = GetPointAtIndex(Triangles[i*3]);
                Point2f p1 = GetPointAtIndex(Triangles[i*3+1]);
                Point2f p2 = GetPointAtIndex(Triangles[i*3+2]);
                if (MathUtils.PointInTriangle(pt, p0, p1, p2))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// UVs are placed on the z=0 plane; with no UVs the result is BoundingBox.Empty.
        /// </summary>
        public BoundingBox GetBounds()
        {
            BoundingBox box = BoundingBox.Empty;
            int vct = this.Uvs.Length/2;
            for (int i = 0; i < vct; i++)
            {
                box.Union(new Point3d((double)Uvs[i * 2], (double)Uvs[i * 2 + 1] , 0));
            }
            return box;
        }

        /// <summary>
        /// Tests orientation with the signed area of the first triangle only. Example:
        /// (0,0),(1,0),(0,1) gives 1, which is positive, so nothing changes. A zero or negative
        /// value replaces v with 1 - v for every vertex.
        /// </summary>
        public void MakeCorrectSideUp()
        {
            if (Triangles.Length == 0) return;

            Point2f pt0 = GetPointAtIndex(Triangles[0]);
            Point2f pt1 = GetPointAtIndex(Triangles[1]);
            Point2f pt2 = GetPointAtIndex(Triangles[2]);

            float calc = (pt1.X - pt0.X)*(pt2.Y - pt0.Y) - (pt1.Y - pt0.Y)*(pt2.X - pt0.X);
            if (calc > 0)
            {
                return;
            }

            for (int i = 1; i < Uvs.Length; i += 2)
            {
                Uvs[i] = 1.0f - Uvs[i];
            }
        }

        /// <summary>
        /// Heron's formula on the three edge lengths. Example: for (0,0),(1,0),(0,1), s is about
        /// 1.707 and the area is 0.5.
        /// </summary>
        public double GetTriangleArea(int i)
        {
            Point2f pt0 = GetPointAtIndex(Triangles[i*3]);
            Point2f pt1 = GetPointAtIndex(Triangles[i*3+1]);
            Point2f pt2 = GetPointAtIndex(Triangles[i*3+2]);

            double l1 = pt0.DistanceTo(pt1);
            double l2 = pt1.DistanceTo(pt2);
            double l3 = pt2.DistanceTo(pt0);

            double s0 = (l1+l2+l3) * 0.5;

            return Math.Sqrt(s0 * (s0-l1) * (s0-l2) * (s0 - l3));
        }


        /// <summary>
        /// Sums unsigned triangle areas, so overlapping triangles each add their full area.
        /// </summary>
        public double GetArea()
        {
            double result = 0.0f;
            for (int i = 0; i < this.TriangleCount; i++)
            {
                result += GetTriangleArea(i);
            }
            return result;
        }
    }
}
