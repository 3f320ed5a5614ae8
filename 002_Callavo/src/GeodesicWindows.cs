/*
 * Models one interval on a mesh edge between vertices n_point0 and n_point1. It holds the interval
 * ends b0 and b1 along the edge, the distances d0 and d1 from a source to those ends, an added
 * distance ro and a side sign tau. Every constructor stores the smaller vertex index first, and
 * shareSegment relies on that. sx and sy recover the source position in a 2D frame laid along the
 * edge.
 */
using System;
using System.Linq;

namespace Callavo
{
    public class GeodesicWindows
    {
        /// <summary>
        /// Positions along the edge, measured from vertex n_point0; the ten-argument constructor
        /// keeps b0 &lt;= b1.
        /// </summary>
        public double b0;
        public double b1;
        public double d0;
        public double d1;
        public double ro;
        /// <summary>
        /// Side sign used by sy; setSourceFromPointInside sets it to -1.
        /// </summary>
        public double tau;
        public int n_point0;
        public int n_point1;
        public int faceIndex;
        public double edgeLength;

        public GeodesicWindows(Rhino.Geometry.Point3d pt, Rhino.Geometry.Mesh mesh, int n_numpt0, int n_numpt1, int num_face)
        {
            setSourceFromPointInside(pt, mesh, n_numpt0, n_numpt1, num_face);
        }

        public GeodesicWindows(GeodesicWindows w)
        {
            n_point0 = w.n_point0;
            n_point1 = w.n_point1;
            faceIndex = w.faceIndex;
            b0 = w.b0;
            b1 = w.b1;
            d0 = w.d0;
            d1 = w.d1;
            ro = w.ro;
            tau = w.tau;
            edgeLength = w.edgeLength;
        }

        public GeodesicWindows(int n_numpt0, int n_numpt1, int num_face, double b_0, double b_1, double d_0, double d_1, double r_o, double tau_, double length)
        {
            // Descending indices are swapped and the interval is mirrored: with length 10, b_0 = 2
            // and b_1 = 5 it becomes b0 = 5, b1 = 8, and the distances swap so each stays with its
            // end.
            if (n_numpt0 < n_numpt1)
            {
                n_point0 = n_numpt0;
                n_point1 = n_numpt1;
                faceIndex = num_face;
                b0 = b_0;
                b1 = b_1;
                d0 = d_0;
                d1 = d_1;
                ro = r_o;
                tau = tau_;
            }
            else
            {
                n_point0 = n_numpt1;
                n_point1 = n_numpt0;
                faceIndex = num_face;
                b0 = (length - b_1);
                b1 = (length - b_0);

                d0 = d_1;
                d1 = d_0;
                ro = r_o;
                tau = tau_;
            }
            // Restores b0 <= b1 and keeps each distance paired with its position.
            if (b0 > b1)
            {
                double temp = b0;
                b0 = b1;
                b1 = temp;
                temp = d0;
                d0 = d1;
                d1 = temp;
            }
            edgeLength = length;
        }

        public double Min()
        {
            if (d0 < d1)
                return (d0 + ro);
            else
                return (d1 + ro);
        }


        public void setSourceFromPointInside(Rhino.Geometry.Point3d pt_source, Rhino.Geometry.Mesh mesh, int n_numpt0, int n_numpt1, int num_face)
        {
            if (n_numpt0 < n_numpt1)
            {
                n_point0 = n_numpt0;
                n_point1 = n_numpt1;
            }

            else
            {
                n_point0 = n_numpt1;
                n_point1 = n_numpt0;
            }


            // The window spans the whole edge, from 0 to the vertex-to-vertex length, with
            // straight-line distances from the point to each vertex and ro = 0.
            b0 = 0.0;
            b1 = (new Rhino.Geometry.Point3d(mesh.Vertices[n_point1])).DistanceTo(new Rhino.Geometry.Point3d(mesh.Vertices[n_point0]));
            d0 = new Rhino.Geometry.Point3d(mesh.Vertices[n_point0]).DistanceTo(pt_source);
            d1 = new Rhino.Geometry.Point3d(mesh.Vertices[n_point1]).DistanceTo(pt_source);
            ro = 0.0;
            tau = -1;
            faceIndex = num_face;
            edgeLength = b1;
        }



        public void getMessageBox()
        {

        }

        /// <summary>
        /// Intersects the circle of radius d0 around (b0, 0) with the circle of radius d1 around
        /// (b1, 0): b0 = 0, b1 = 4, d0 = 3, d1 = 5 gives 0.5 * (4 + (9 - 25) / 4) = 0.
        /// </summary>
        public double sx()
        {
            return (0.5 * (b0 + b1 + (Math.Pow(d0, 2) - Math.Pow(d1, 2)) / (b1 - b0)));
        }

        /// <summary>
        /// Height sqrt(d0² - (sx - b0)²) of that intersection, negated and multiplied by tau; the
        /// example above gives -3 * tau.
        /// </summary>
        public double sy()
        {
            return (tau * (-1) * Math.Pow((Math.Pow(d0, 2) - Math.Pow((sx() - b0), 2)), 0.5));
        }

        public double minDistance()
        {
            double distance = Math.Abs(sy() + ro);
            distance = Math.Min(d0 + ro, d1 + ro);
            return distance;
        }

        public double maxDistance()
        {
            return Math.Max(d0 + ro, d1 + ro);
        }

        public bool shareSegment(GeodesicWindows win)
        {
            bool test = false;
            if (n_point0 == win.n_point0 && n_point1 == win.n_point1)
                test = true;
            return test;
        }
        public bool isOnWindows(GeodesicWindows win)
        {
            bool test = false;
            // True when this interval lies inside win's interval, allowing 1e-10 of slack at each
            // end.
            if (win.b0 - 1.0e-10 <= b0 && b1 <= win.b1 + 1.0e-10)
                test = true;
            return test;
        }
    }
}
