/*
 * Turns one stitch span into thread geometry. BuildDash makes a tube of radius ThreadDiam/2 from
 * p0 to p1, sunk by Depth along the averaged end normals, and closes its ends by stitching.Style:
 * hemispherical caps for Rounded and quarter bends down into the surface for Curved. Chubby passes
 * the span to BuildFatDash, which sweeps an open, flattened profile that bulges at mid-span and
 * bends at both ends. GetEndRadius gives the matching end overhang that Build uses to place shape
 * holes. Texture U runs along the stitch including the end overhangs, and V runs around the
 * profile.
 */
using System;
using Rhino.Geometry;

namespace Callavo
{
    public partial class StitchingBuilder
    {
        /// <summary>
        /// Overhang of the thread past a span end: ThreadDiam/2 for Rounded, otherwise ThreadDiam +
        /// CurvedRadius. Example: ThreadDiam 1 and CurvedRadius 0.5 give 0.5 when Rounded and 1.5
        /// for the other styles.
        /// </summary>
        private static double GetEndRadius(Stitching stitching)
        {
            double radius = 0;
            double curveRadius = stitching.ThreadDiam / 2;
            if (stitching.Style == Stitching.EStyle.Rounded)
                radius = curveRadius;
            else
            {
                double perRadius = stitching.ThreadDiam + stitching.CurvedRadius;
                radius = perRadius;
            }
            return radius;
        }

        /// <summary>
        /// Returns null when either end is Unset. The frame uses p0p1 along the span, ptsNormal as
        /// the averaged unit normal, and cs = ptsNormal × p0p1 across it. Every vertex is offset by
        /// d = -Depth·ptsNormal, so the thread sits below the given points.
        /// </summary>
        private static Mesh BuildDash(Stitching stitching, Point3d p0, Point3d p1, Vector3d normal0, Vector3d normal1, int index)
        {
            if (p0 == Point3d.Unset || p1 == Point3d.Unset)
                return null;
            if (stitching.Style == Stitching.EStyle.Chubby)
                return BuildFatDash(stitching, p0, p1, normal0, normal1, index);
            Mesh mesh = new Mesh();
            Vector3d p0p1 = p1 - p0;
            double dx = p0p1.Length;
            p0p1.Unitize();
            Vector3d ptsNormal = 0.5 * (normal0 + normal1);
            ptsNormal.Unitize();
            Vector3d cs = Vector3d.CrossProduct(ptsNormal, p0p1);

            Vector3d d = -stitching.Depth * ptsNormal;
           
            int segments = 8;
            double angleInc = 2 * Math.PI / segments;
            int[,] indices = new int[2, segments + 1];
            double x;
            double xRatio = 0;
            // x is the textured length, the span plus one overhang at each end, and xRatio is one
            // overhang's share of it. Example: span 4, ThreadDiam 1, Rounded gives x = 5 and
            // xRatio = 0.1, so the tube covers U 0.1 to 0.9 and the caps fill the rest.
            if (stitching.Style == Stitching.EStyle.Rounded)
            {
                x = dx + 2 * (stitching.ThreadDiam / 2);
                xRatio = stitching.ThreadDiam / 2 / x;
            }
            else
            {
                double perRadius = stitching.ThreadDiam + stitching.CurvedRadius;
                x = dx + 2 * perRadius;
                xRatio = perRadius / x;
            }

            // V steps by 1/8; a ninth rim vertex repeats the first at V 1, so the tube's seam
            // closes on it.
            double incThreadDiam = 1 / (double)segments;
            for (int j = 0; j < 2; j++)
            {
                // Each end ring places vertex i at i × 45° in the cs/ptsNormal plane at radius
                // ThreadDiam/2.
                Point3d pt = j == 0 ? p0 : p1;
                for (int i = 0; i <= segments; i++)
                {
                    double angle = i * angleInc;
                    Vector3d v = stitching.ThreadDiam / 2 * Math.Cos(angle) * cs +
                        stitching.ThreadDiam / 2 * Math.Sin(angle) * ptsNormal + d;
                    Point3d target = pt + v;
                    int index1 = mesh.Vertices.Add(target);
                    indices[j, i] = index1;
                    double z = 0;
                    if (j == 0)
                        z = xRatio;
                    else
                        z = 1 - xRatio;
                    mesh.TextureCoordinates.Add(z, i * incThreadDiam);
                }
            }

            for (int i = 0; i < segments; i++)
            {
                // The last quad ends on the seam vertex, closing the tube.
                int i1 = i + 1;
                int p00 = indices[0, i];
                int p01 = indices[0, i1];
                int p11 = indices[1, i1];
                int p10 = indices[1, i];
                mesh.Faces.AddFace(p00, p01, p11, p10);
            }

            switch (stitching.Style)
            {
                case Stitching.EStyle.Rounded:
                {
                    // Each Rounded cap has four rings. Ring 0 is the tube ring, rings 1 and 2
                    // shrink along a quarter circle of radius ThreadDiam/2, and ring 3 collapses
                    // into a single pole vertex.
                    int countBorders = 4;
                    double borderIncType = xRatio / (countBorders - 1);
                    int[,,] indices1 = new int[2, countBorders, segments + 1];
                    double incAngleBorder = 0.5 * Math.PI / (countBorders - 1);
                    double incBorderRadius = stitching.ThreadDiam / 2;

                    for (int j = 0; j < 2; j++)
                    {
                        Point3d pt = j == 0 ? p0 : p1;
                        Point3d pt1 = pt + d;
                        double useDirection = j == 0 ? 1 : -1;
                        // The pole lies one thread radius beyond the end, outward along the span:
                        // backward at p0 and forward at p1.
                        int p0Unic = mesh.Vertices.Add(pt1 - useDirection * incBorderRadius * p0p1);
                        mesh.TextureCoordinates.Add(j == 0 ? 0 : 1, 0.5);
                        for (int i = 0; i <= segments; i++)
                        {
                            double angle = i * angleInc;
                            for (int k = 0; k < countBorders; k++)
                            {
                                // First vertices have been added
                                if (k == 0)
                                    indices1[j, k, i] = indices[j, i];
                                else
                                {
                                    // localAngle steps through 90°, 120°, 150° and 180°. With r =
                                    // ThreadDiam/2, k=1 gives ring radius 0.866r with an outward
                                    // shift of 0.5r, and k=2 gives 0.5r with a shift of 0.866r.
                                    double localAngle = 0.5 * Math.PI + incAngleBorder * k;
                                    double x1 = incBorderRadius * Math.Sin(localAngle);
                                    double y1 = x1 * Math.Cos(angle);
                                    double z1 = x1 * Math.Sin(angle);
                                    double axialOffset = incBorderRadius * Math.Cos(localAngle);
                                    Point3d target = pt1 + y1 * cs + z1 * ptsNormal + useDirection * axialOffset * p0p1;
                                    if (k == countBorders - 1)
                                        indices1[j, k, i] = p0Unic;
                                    else
                                    {
                                        int vertexIndex = mesh.Vertices.Add(target);
                                        // U falls from xRatio at the tube ring toward the pole's 0
                                        // at p0 (rising toward 1 at p1) in steps of xRatio/3.
                                        double z = j == 0 ? (countBorders - 1 - k) * borderIncType : 1 - (countBorders - 1 - k) * borderIncType;
                                        mesh.TextureCoordinates.Add(z, i * incThreadDiam);
                                        indices1[j, k, i] = vertexIndex;
                                    }
                                }
                            }
                        }
                    }

                    for (int i = 0; i < segments; i++)
                    {
                        int i1 = i + 1;
                        for (int j = 0; j < 2; j++)
                        {
                            for (int i3 = 0; i3 < countBorders - 1; i3++)
                            {
                                int p00 = indices1[j, i3, i];
                                int p01 = indices1[j, i3 + 1, i];
                                int p11 = indices1[j, i3 + 1, i1];
                                int p10 = indices1[j, i3, i1];
                                // Quads touching the pole have two equal corners and become
                                // triangles. The p1 cap is built mirrored along the span, so its
                                // faces use reversed winding.
                                if (p01 == p11)
                                {
                                    if (j == 0)
                                        mesh.Faces.AddFace(p00, p01, p10);
                                    else
                                        mesh.Faces.AddFace(p00, p10, p01);
                                }
                                else
                                {
                                    if (j == 0)
                                        mesh.Faces.AddFace(p00, p01, p11, p10);
                                    else
                                        mesh.Faces.AddFace(p00, p10, p11, p01);
                                }
                            }
                        }
                    }
                    break;
                }
                case Stitching.EStyle.Curved:
                {
                    // Curved ends bend the tube down through a quarter turn about a centre lying
                    // incBorderRadius = ThreadDiam/2 + CurvedRadius below the tube end, using
                    // rings at 0°, 45° and 90° of the bend.
                    int countBorders = 3;
                    int[,,] indices1 = new int[2, countBorders, segments + 1];

                    double incAngleBorder = 0.5 * Math.PI / (countBorders - 1);
                    double incBorderRadius = stitching.ThreadDiam / 2 + stitching.CurvedRadius;

                    for (int j = 0; j < 2; j++)
                    {
                        Point3d pt = j == 0 ? p0 : p1;
                        Point3d pt1 = pt + d - incBorderRadius * ptsNormal;
                        double useDirection = j == 0 ? 1 : -1;

                        for (int i = 0; i <= segments; i++)
                        {
                            double angle = i * angleInc;
                            double r0 = stitching.ThreadDiam / 2 * Math.Cos(angle);
                            double r1 = stitching.ThreadDiam / 2 * Math.Sin(angle);
                            for (int k = 0; k < countBorders; k++)
                            {
                                // First vertices have been added
                                if (k == 0)
                                    indices1[j, k, i] = indices[j, i];
                                else
                                {
                                    // useDirection mirrors the bend: at p0 the angle runs from 90°
                                    // to 180°, bending back past p0, and at p1 it runs from 90° to
                                    // 0°. Example: ThreadDiam 1 and CurvedRadius 0.5 put the last
                                    // ring's centre 1 below the tube axis and 1 beyond the end.
                                    double localAngle = 0.5 * Math.PI + useDirection * incAngleBorder * k;
                                    // Adding the profile's normal offset r1 to the bend radius
                                    // sweeps the circular cross-section around the bend; at k=0
                                    // this formula would give back the tube ring.
                                    double localRadius = incBorderRadius + r1;
                                    Point3d target = pt1 + r0 * cs + localRadius * Math.Sin(localAngle) * ptsNormal + localRadius * Math.Cos(localAngle) * p0p1;
                                    int vertexIndex = mesh.Vertices.Add(target);
                                    var v = new Vector3d(target - pt);
                                    // Vector3d.Multiply of two vectors is their dot product, so
                                    // this is the vertex's signed distance along the span, as a
                                    // fraction of x; at p0 it is negative, which lowers U below
                                    // xRatio.
                                    double xDistance = Vector3d.Multiply(v, p0p1) / x;
                                    mesh.TextureCoordinates.Add(j == 0 ? xRatio + xDistance : 1 - xRatio + xDistance, i * incThreadDiam);
                                    indices1[j, k, i] = vertexIndex;

                                }
                            }
                        }
                    }

                    for (int i = 0; i < segments; i++)
                    {
                        int i1 = i + 1;
                        for (int j = 0; j < 2; j++)
                        {
                            for (int i3 = 0; i3 < countBorders - 1; i3++)
                            {
                                int p00 = indices1[j, i3, i];
                                int p01 = indices1[j, i3 + 1, i];
                                int p11 = indices1[j, i3 + 1, i1];
                                int p10 = indices1[j, i3, i1];

                                // The p1 end is built mirrored, so its quads use reversed winding.
                                if (j == 0)
                                    mesh.Faces.AddFace(p00, p01, p11, p10);
                                else
                                    mesh.Faces.AddFace(p00, p10, p11, p01);

                            }
                        }
                    }

                    break;
                }
            }
            return mesh;
        }

        /// <summary>
        /// Chubby thread: an open profile is swept through three rings at p0, the midpoint and p1,
        /// then both ends get tapered bends like the Curved style. Returns null for Unset points or
        /// any other style.
        /// </summary>
        private static Mesh BuildFatDash(Stitching stitching, Point3d p0, Point3d p1, Vector3d normal0, Vector3d normal1, int index)
        {
            if (p0 == Point3d.Unset || p1 == Point3d.Unset || stitching.Style != Stitching.EStyle.Chubby)
                return null;
            Mesh mesh = new Mesh();

            Vector3d p0p1 = p1 - p0;
            double dx = p0p1.Length;
            p0p1.Unitize();
            Vector3d ptsNormal = 0.5 * (normal0 + normal1);
            ptsNormal.Unitize();
            Vector3d cs = Vector3d.CrossProduct(ptsNormal, p0p1);

            double x = 0;
            double xRatio = 0;

            // The profile runs from -45° to 225°, a 270° arc with uneven steps. It stays open,
            // giving ten vertices, nine spans and no seam.
            double[] vecAngles = new double[] { -Math.PI / 4, 0, Math.PI / 12, Math.PI / 6,
        Math.PI / 4, Math.PI / 2, 3 * Math.PI / 4, 5 * Math.PI / 6, Math.PI, 5 * Math.PI / 4};
            int segments = vecAngles.Length;
            double angleInc = 2 * Math.PI / segments;
            int[,] indices;
            int extraThreadDiam = 1;
            {
                // Same overhang as the non-Rounded styles in BuildDash, used for xRatio.
                double perRadius = stitching.ThreadDiam + stitching.CurvedRadius;
                x = dx + 2 * perRadius;
                xRatio = perRadius / x;
            }
            int index1 = 3;
            indices = new int[index1, segments];
            // counter is the profile's half-height (ThreadDiam/2) and ratioCounterStich its
            // half-width (ThreadDiam), so the profile is a flattened ellipse.
            double counter = stitching.ThreadDiam / 2;

            double ratioCounterStich = counter * 2;

            double incThreadDiam = 1 / (double)(segments - 1);
            var sinValue = Math.Sin(vecAngles[0]) * counter;
            // The lift -sin(-45°)·counter·useFactor along the normal places both open edges, at
            // -45° and 225°, exactly level with the stitch points.
            Vector3d moveTangency = -sinValue * ptsNormal;
            double useFactor = 1.0;
            double ratio = useFactor * sinValue;
            for (int j = 0; j < index1; j++)
            {
                var ratio1 = (double)j / (index1 - 1);
                Point3d pt = p0 + ratio1 * (p1 - p0);
                useFactor = 1;
                // Spans longer than one thread diameter bulge: useFactor is 1.0 at the end rings
                // and 1.2 at the middle ring. Shorter spans keep 1 throughout.
                if (dx > stitching.ThreadDiam)
                    useFactor = 1.2 - (double)Math.Abs(j - extraThreadDiam) / extraThreadDiam * 0.2;
                ratio = useFactor * sinValue;
                moveTangency = -ratio * ptsNormal;
                for (int i = 0; i < segments; i++)
                {
                    double angle = vecAngles[i];
                    Vector3d v = useFactor * ratioCounterStich * Math.Cos(angle) * cs +
                        useFactor * counter * Math.Sin(angle) * ptsNormal + moveTangency;
                    Point3d target = pt + v;
                    int index2 = mesh.Vertices.Add(target);
                    indices[j, i] = index2;
                    double z = 0;
                    // U is xRatio, 0.5 and 1 - xRatio for the three rings; V steps by 1/9, so the
                    // open profile spans 0 to 1.
                    z = xRatio + j * (1 - 2 * xRatio) / 2;
                    mesh.TextureCoordinates.Add(z, i * incThreadDiam);
                }
            }

            // Two bands of nine quads join ring 0 to ring 1 and ring 1 to ring 2, with no
            // wrap-around face.
            for (int j = 0; j < 2; j++)
            {
                for (int i = 0; i < segments - 1; i++)
                {
                    int i1 = i + 1;
                    int p00 = indices[j, i];
                    int p01 = indices[j, i1];
                    int p11 = indices[j + 1, i1];
                    int p10 = indices[j + 1, i];
                    mesh.Faces.AddFace(p00, p01, p11, p10);
                }
            }

            int countBorders = 3;
            int[,,] indices2 = new int[2, countBorders, segments];

            double incAngleBorder = 0.5 * Math.PI / (countBorders - 1);
            double incBorderRadius = stitching.ThreadDiam / 2 + stitching.CurvedRadius;
            // The profile scale tapers from 1 at the tube ring to 0.5 at the last bend ring.
            double outerR = 1;
            double innerR = 0.5;

            for (int j = 0; j < 2; j++)
            {
                Point3d pt = j == 0 ? p0 : p1;
                // The bend centre uses the moveTangency left by the last ring. Both end rings have
                // useFactor 1, so this matches their lift.
                Point3d pt1 = pt + moveTangency - incBorderRadius * ptsNormal;
                double useDirection = j == 0 ? 1 : -1;

                for (int i = 0; i < segments; i++)
                {
                    double angle = vecAngles[i];
                    var cosAngle = counter * 2 * Math.Cos(angle);
                    var sinAngle = counter * Math.Sin(angle);
                    for (int k = 0; k < countBorders; k++)
                    {
                        double r = outerR + k * (innerR - outerR) / (countBorders - 1);
                        // First vertices have been added
                        if (k == 0)
                        {
                            // Ring 0 of each end reuses the profile ring at p0 (row 0) or at p1
                            // (row 2).
                            int index3 = j == 0 ? j : 2;
                            indices2[j, k, i] = indices[index3, i];
                        }
                        else
                        {
                            // The same mirrored quarter-turn angles as the Curved style: toward
                            // 180° at p0 and toward 0° at p1.
                            double localAngle = 0.5 * Math.PI + useDirection * incAngleBorder * k;
                            double localRadius = incBorderRadius + r * sinAngle;
                            Point3d target = pt1 + r * cosAngle * cs + localRadius * Math.Sin(localAngle) * ptsNormal + localRadius * Math.Cos(localAngle) * p0p1;
                            int vertexIndex = mesh.Vertices.Add(target);
                            var v = new Vector3d(target - pt);
                            double xDistance = Vector3d.Multiply(v, p0p1) / x;
                            mesh.TextureCoordinates.Add(j == 0 ? xRatio + xDistance : 1 - xRatio + xDistance, i * incThreadDiam);
                            indices2[j, k, i] = vertexIndex;

                        }
                    }
                }
            }

            // The profile is open, so only segments - 1 steps get faces at each end.
            for (int i = 0; i < segments - 1; i++)
            {
                int i1 = i + 1;
                for (int j = 0; j < 2; j++)
                {
                    for (int i3 = 0; i3 < countBorders - 1; i3++)
                    {
                        int p00 = indices2[j, i3, i];
                        int p01 = indices2[j, i3 + 1, i];
                        int p11 = indices2[j, i3 + 1, i1];
                        int p10 = indices2[j, i3, i1];

                        if (j == 0)
                            mesh.Faces.AddFace(p00, p01, p11, p10);
                        else
                            mesh.Faces.AddFace(p00, p10, p11, p01);

                    }
                }
            }
            return mesh;
        }
    }
}
