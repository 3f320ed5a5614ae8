/*
 * Builds a swept mesh for a lace piece. For each sample, the lace's section polyline is placed in
 * the sample's plane after an offset, a shrink, an optional torsion and an optional fold. Each
 * sample's vertices form a ring, and consecutive rings are joined with quads. SetExtremityPlanes,
 * when called before Build, sets the plane used by the first and last rings. It can also insert
 * smoothing samples into the sample list, which is held by reference, so the caller's list changes
 * too. Texture coordinates follow cumulative distance along the samples and along the section.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Geometry.Collections;
using System.Drawing;

namespace Callavo
{
    public class LacePieceBuilder
    {
        /// <summary>
        /// Base width term in the per-sample offset formula, alongside the lace thickness.
        /// </summary>
        private double m_thickness = 1.0;
        private List<LacesSampleInfo> m_samples;
        private double m_baseOffset;
        public double BaseOffset
        {
            get { return m_baseOffset; }
            set { m_baseOffset = value; }
        }
        /// <summary>
        /// Stay Unset unless SetExtremityPlanes runs; Build replaces the first and last ring planes
        /// only when they are set.
        /// </summary>
        private Plane m_startPlane = Plane.Unset;
        private Plane m_endPlane = Plane.Unset;

        public LacePieceBuilder() { }

        public LacePieceBuilder(double thickness, List<LacesSampleInfo> samples)
        {
            m_thickness = thickness;
            m_samples = samples;
        }

        /// <summary>
        /// Returns two blend weights per section point for the fold. A point with X below 0.1 *
        /// bbox.Min.X follows only the first fold frame. A point above 0.1 * bbox.Max.X follows
        /// only the second. Points between take half of each. For X spanning -2 to 2, X = -1 gives
        /// (1, 0) and X = 0.1 gives (0.5, 0.5).
        /// </summary>
        private double[,] GetWeights(PolylineCurve pc)
        {
            int count = pc.PointCount;
            double[,] weights = new double[count, 2];
            BoundingBox bbox = pc.GetBoundingBox(true);
            for (int i = 0; i < count; i++)
            {
                Point3d pt = pc.Point(i);
                if (pt.X < 0.1 * bbox.Min.X)
                {
                    weights[i, 0] = 1.0;
                    weights[i, 1] = 0.0;
                }
                else if (pt.X > 0.1 * bbox.Max.X)
                {
                    weights[i, 0] = 0.0;
                    weights[i, 1] = 1.0;
                }
                else
                {
                    weights[i, 0] = weights[i, 1] = 0.5;
                }
            }
            return weights;
        }

        private Point3d GetCentroid(List<Point3d> foldProfile)
        {
            // Works on a copy so the caller's profile is not extended; the first point is appended
            // when needed so the polyline is closed for the area computation.
            List<Point3d> _foldProfile = new List<Point3d>(foldProfile);
            if (_foldProfile[0] != _foldProfile[_foldProfile.Count - 1])
                _foldProfile.Add(foldProfile[0]);
            PolylineCurve closedCrv = new PolylineCurve(_foldProfile);
            AreaMassProperties amp = AreaMassProperties.Compute(closedCrv);
            // Unset signals that AreaMassProperties returned null; Build then returns null for the
            // whole mesh.
            if (amp == null)
                return Point3d.Unset;
            Point3d centroid = amp.Centroid;
            return centroid;
        }

        /// <summary>
        /// Copies the piece's end planes for Build and adjusts them. At a tunnel end with a nonzero
        /// fold angle, the plane origin moves 0.5 along its Y axis. When smoothing is on and there
        /// are at least four samples, each eyelet end gets an extra sample on a cubic Bezier blend
        /// between the end plane and its neighbour.
        /// </summary>
        public void SetExtremityPlanes(LacePiece piece, Lace lace, bool shrinkOffset, bool smooth)
        {
            m_startPlane = piece.StartPlane;
            m_endPlane = piece.EndPlane;

            double lambda = 0.5;
            if (m_samples[0].FoldAngle != 0.0 && piece.StartConstraint is LacesTunnel)
            {
                m_startPlane.Origin += lambda * m_startPlane.YAxis;
            }
            if (m_samples[m_samples.Count - 1].FoldAngle != 0.0 && piece.EndConstraint is LacesTunnel)
            {
                m_endPlane.Origin += lambda * m_endPlane.YAxis;
            }

            if (smooth && m_samples.Count >= 4)
            {
                double thickness = 0.0;
                PolylineCurve pc = null;
                if (lace != null && lace.Section != null)
                {
                    pc = lace.GetSectionPolyline(piece.SignNormal);
                    thickness = lace.Thickness;
                }
                double strength = 1.0;
                if (piece.StartConstraint is LacesEyelet)
                {
                    LacesSampleInfo sample = m_samples[0];
                    LacesSampleInfo nextSample = m_samples[1];
                    double shrink = shrinkOffset ? sample.Shrink.Y : 1.0;
                    // Same offset formula as Build, so line l1 starts where the neighbouring ring
                    // will actually be placed.
                    double off = nextSample.SignOffset * (m_thickness + thickness * shrink) / 2.0;
                    off += nextSample.IntersectionOffset * thickness;
                    off += m_baseOffset;
                    Line l0 = new Line(sample.Location, m_startPlane.XAxis);
                    Line l1 = new Line(nextSample.Location + off * nextSample.Plane.YAxis, nextSample.Plane.XAxis);
                    double t0, t1;
                    // LineLine gives the parameters of the closest points on the two infinite
                    // lines; the Bezier is built only when it succeeds.
                    bool intersects = Intersection.LineLine(l0, l1, out t0, out t1);
                    if (intersects)
                    {
                        Point3d pt0 = l0.PointAt(t0);
                        Point3d pt1 = l1.PointAt(t1);
                        Vector3d v0 = pt0 - l0.From;
                        Vector3d v1 = pt1 - l1.From;
                        // With strength 1 the two inner control points sit at those closest
                        // points, so the curve leaves each sample along that sample's X axis.
                        Point3d[] pts = new Point3d[4] { l0.From, l0.From + strength * v0, l1.From + strength * v1, l1.From };
                        BezierCurve bezier = new BezierCurve(pts);
                        NurbsCurve nurbs = bezier.ToNurbsCurve();
                        Point3d middlePt = nurbs.PointAt(nurbs.Domain.Mid);
                        Vector3d middleTangent = nurbs.TangentAt(nurbs.Domain.Mid);
                        // Param_t = double.MaxValue marks the sample as synthetic; its plane
                        // origin already includes the offset, so Build applies zero offset for it.
                        LacesSampleInfo s = new LacesSampleInfo()
                        {
                            Param_t = double.MaxValue,
                            Plane = new Plane(middlePt, middleTangent, 0.5 * (m_startPlane.YAxis + nextSample.Plane.YAxis)),
                            SignOffset = nextSample.SignOffset,
                            IntersectionOffset = 0.5 * (sample.IntersectionOffset + nextSample.IntersectionOffset),
                            Shrink = 0.5 * (sample.Shrink + nextSample.Shrink)
                        };
                        // Inserted between the first and second samples, which shifts every later
                        // index by one before the end-side check reads Count.
                        m_samples.Insert(1, s);
                    }
                }
                if (piece.EndConstraint is LacesEyelet)
                {
                    int index = m_samples.Count - 1;
                    LacesSampleInfo sample = m_samples[index];
                    LacesSampleInfo previousSample = m_samples[index - 1];
                    double shrink = shrinkOffset ? sample.Shrink.Y : 1.0;
                    double off = previousSample.SignOffset * (m_thickness + thickness * shrink) / 2.0;
                    off += previousSample.IntersectionOffset * thickness;
                    off += m_baseOffset;
                    Line l0 = new Line(sample.Location, m_endPlane.XAxis);
                    Line l1 = new Line(previousSample.Location + off * previousSample.Plane.YAxis, previousSample.Plane.XAxis);
                    double t0, t1;
                    bool intersects = Intersection.LineLine(l0, l1, out t0, out t1);
                    if (intersects)
                    {
                        Point3d pt0 = l0.PointAt(t0);
                        Point3d pt1 = l1.PointAt(t1);
                        Vector3d v0 = pt0 - l0.From;
                        Vector3d v1 = pt1 - l1.From;
                        Point3d[] pts = new Point3d[4] { l0.From, l0.From + strength * v0, l1.From + strength * v1, l1.From };
                        BezierCurve bezier = new BezierCurve(pts);
                        NurbsCurve nurbs = bezier.ToNurbsCurve();
                        Point3d middlePt = nurbs.PointAt(nurbs.Domain.Mid);
                        // The curve runs from the last sample back toward its predecessor, so the
                        // tangent is negated to point forward along the piece.
                        Vector3d middleTangent = -nurbs.TangentAt(nurbs.Domain.Mid);
                        LacesSampleInfo s = new LacesSampleInfo()
                        {
                            Param_t = double.MaxValue,
                            Plane = new Plane(middlePt, middleTangent, 0.5 * (m_endPlane.YAxis + previousSample.Plane.YAxis)),
                            SignOffset = previousSample.SignOffset,
                            IntersectionOffset = 0.5 * (sample.IntersectionOffset + previousSample.IntersectionOffset),
                            Shrink = 0.5 * (sample.Shrink + previousSample.Shrink)
                        };
                        // Inserting at the last sample's index places the new sample just before
                        // it.
                        m_samples.Insert(index, s);
                    }
                }
            }
        }

        public Mesh Build(Lace lace)
        {
            double signNormal = 1.0;
            return Build(lace, signNormal);
        }

        public Mesh Build(Lace lace, double signNormal, bool shrinkOffset = false)
        {
            double thickness = 0.0;
            PolylineCurve pc = null;
            double[,] weights = null;
            if (lace != null && lace.Section != null)
            {
                pc = lace.GetSectionPolyline(signNormal);
                thickness = lace.Thickness;
                weights = GetWeights(pc);
            }
            Mesh mesh = new Mesh();
            // One list of vertex indices per sample; the face loop pairs them by position, so
            // every ring must have pc.PointCount vertices.
            List<int>[] vertexLists = new List<int>[m_samples.Count];
            double t = 0.0;
            for (int i = 0; i < m_samples.Count; i++)
            {
                LacesSampleInfo sample = m_samples[i];
                if (i > 0)
                {
                    // Cumulative distance between sample locations, used as the U texture
                    // coordinate.
                    t += m_samples[i].Location.DistanceTo(m_samples[i - 1].Location);
                }
                List<int> verticesCurve = new List<int>();
                vertexLists[i] = verticesCurve;
                Plane plane = sample.Plane;
                Vector2d shrink = sample.Shrink;
                double shrinkX = shrinkOffset ? shrink.Y : 1.0;
                // Example: SignOffset 1, m_thickness 1, lace thickness 2, shrink factor 1,
                // IntersectionOffset 0 and base offset 0 give 1.5.
                double off = sample.SignOffset * (m_thickness + thickness * shrinkX) / 2.0;
                off += sample.IntersectionOffset * thickness;
                off += m_baseOffset;

                // End planes from SetExtremityPlanes already mark the ring position, so their
                // offset is zero.
                if (i == 0 && m_startPlane != Plane.Unset)
                {
                    plane = m_startPlane;
                    off = 0.0;
                }
                else if (i == m_samples.Count - 1 && m_endPlane != Plane.Unset)
                {
                    plane = m_endPlane;
                    off = 0.0;
                }
                else if (sample.Param_t == double.MaxValue)
                {
                    off = 0.0;
                }

                // Torsion rotates the ring plane about its own X axis, which is the direction the
                // rings advance along.
                if (sample.TorsionAngle != 0.0)
                {
                    plane.Transform(Transform.Rotation(sample.TorsionAngle, plane.XAxis, plane.Origin));
                }
                // A fold bends the section about the origin. Each point is read in a frame tilted
                // by the fold angle and written back into a mirrored base frame, which rotates it.
                // The weights from GetWeights blend the two opposite rotations.
                if (sample.FoldAngle != 0.0)
                {
                    Plane[] foldPlanes = new Plane[2]
                    {
                            new Plane(Point3d.Origin, -Vector3d.XAxis, -Vector3d.YAxis),
                            new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis)
                    };
                    Point3d o = Point3d.Origin;
                    double cosAngle = Math.Cos(sample.FoldAngle);
                    double sinAngle = Math.Sin(sample.FoldAngle);
                    // At fold angle 0, u is (-1, 0, 0) and planes[0] matches foldPlanes[0], so
                    // both mappings are the identity.
                    Vector3d u = new Vector3d(-cosAngle, sinAngle, 0.0);
                    Vector3d v = new Vector3d(cosAngle, sinAngle, 0.0);
                    Plane[] planes = new Plane[2]
                    {
                            new Plane(o, u, Vector3d.CrossProduct(Vector3d.ZAxis, u)),
                            new Plane(o, v, Vector3d.CrossProduct(Vector3d.ZAxis, v))
                    };
                    List<Point3d> foldProfile = new List<Point3d>();
                    double tt = 0.0;
                    for (int j = 0; j < pc.PointCount; j++)
                    {
                        double w0 = weights[j, 0];
                        double w1 = weights[j, 1];
                        Point3d pt = pc.Point(j);
                        if (j > 0)
                        {
                            tt += pt.DistanceTo(pc.Point(j - 1));
                        }
                        // One texture coordinate is added per vertex, in the same order as the
                        // vertices, so their indices stay aligned.
                        mesh.TextureCoordinates.Add(new Point2f((float)t, (float)tt));
                        Point3d locpt0;
                        planes[0].RemapToPlaneSpace(pt, out locpt0);
                        Point3d locpt1;
                        planes[1].RemapToPlaneSpace(pt, out locpt1);
                        Point3d ptFromPlane0 = w0 * foldPlanes[0].PointAt(locpt0.X, locpt0.Y);
                        Point3d ptFromPlane1 = w1 * foldPlanes[1].PointAt(locpt1.X, locpt1.Y);
                        Point3d weightedPt = ptFromPlane0 + ptFromPlane1;
                        foldProfile.Add(new Point3d(shrink.X * weightedPt.X, shrink.Y * weightedPt.Y, 0.0));
                    }
                    Point3d centroid = Point3d.Origin;
                    // Subtracting the centroid keeps the folded profile centred on the sample
                    // plane origin rather than on the section's origin.
                    if (sample.KeepCentroid)
                    {
                        centroid = GetCentroid(foldProfile);
                        if (centroid == Point3d.Unset)
                        {
                            return null;
                        }
                    }
                    foreach (Point3d pt in foldProfile)
                    {
                        // Section X maps to the plane's normal and section Y to its Y axis;
                        // nothing goes along X, so every ring lies in its sample's plane.
                        // signNormal mirrors both axes.
                        Point3d ptOnPlane = plane.PointAt(0.0, off + signNormal * (pt.Y - centroid.Y), signNormal * (pt.X - centroid.X));
                        int vi = mesh.Vertices.Add(ptOnPlane);
                        verticesCurve.Add(vi);
                    }
                }
                else
                {
                    double tt = 0.0;
                    for (int j = 0; j < pc.PointCount; j++)
                    {
                        Point3d pt = pc.Point(j);
                        if (j > 0)
                        {
                            tt += pt.DistanceTo(pc.Point(j - 1));
                        }
                        mesh.TextureCoordinates.Add(new Point2f((float)t, (float)tt));
                        // Same mapping without folding; shrink scales each section axis
                        // separately.
                        Point3d ptOnPlane = plane.PointAt(0.0, off + signNormal * shrink.Y * pt.Y, signNormal * shrink.X * pt.X);
                        int vi = mesh.Vertices.Add(ptOnPlane);
                        verticesCurve.Add(vi);
                    }
                }
            }
            // Quad j joins points j and j+1 of ring i with the same points of ring i+1; the last
            // and first section points are not joined.
            for (int i = 0; i < m_samples.Count - 1; i++)
            {
                List<int> verticesCurve0 = vertexLists[i];
                List<int> verticesCurve1 = vertexLists[i + 1];
                for (int j = 0; j < pc.PointCount - 1; j++)
                {
                    int vi0 = verticesCurve0[j];
                    int vi1 = verticesCurve1[j];
                    int vi2 = verticesCurve1[j + 1];
                    int vi3 = verticesCurve0[j + 1];
                    mesh.Faces.AddFace(vi0, vi1, vi2, vi3);
                }
            }
            mesh.RebuildNormals();
            
            int initialFaceCount = mesh.Faces.Count / 2;
            int faceCount = initialFaceCount;
            // Removes degenerate quads, such as those between coincident rings.
            mesh.Faces.RemoveZeroAreaFaces(ref faceCount);
            
            // Scales the arc-length texture coordinates by 0.01.
            float s = 0.01f;
            for (int j = 0; j < mesh.TextureCoordinates.Count; j++)
            {
                Point2f uv = mesh.TextureCoordinates[j];
                mesh.TextureCoordinates.SetTextureCoordinate(j, s * uv.X, s * uv.Y);
            }
            return mesh;
        }
    }
}
