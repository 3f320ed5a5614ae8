/*
 * Sweeps a lace cross-section along a list of sample frames and builds a quad mesh from it. Each
 * sample places one copy of the section polyline into its plane. That copy may be rotated by
 * torsion, folded, scaled by the sample's shrink and pushed along the plane's Y axis by an offset.
 * Consecutive copies are joined by quads, and texture coordinates come from arc length along the
 * samples and along the section. The samples must be supplied through the constructor before
 * SetExtremityPlanes or Build is called, because both index into them.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace Callavo
{
  namespace Laces
  {
    public class LacePieceBuilder
    {
      /// <summary>
      /// One entry per mesh row, in sweep order; both Build overloads expect the offset arrays to
      /// be at least this long.
      /// </summary>
      private List<LacesSampleInfo> m_samples;
      private double m_thickness = 1.0;
      private Plane m_startPlane = Plane.Unset;
      private Plane m_endPlane = Plane.Unset;

      /// <summary>
      /// Added to every row's normal offset except rows replaced by an extremity plane, which use
      /// zero.
      /// </summary>
      private double m_baseOffset;
      public double BaseOffset {
        get
        {
          return m_baseOffset;
        }
        set
        {
          m_baseOffset = value;
        }
      }

      /// <summary>
      /// When set, folded profiles are shifted so their area centroid sits on the sample plane's
      /// origin.
      /// </summary>
      private bool m_keepCentroid = false;

      public LacePieceBuilder() { }

      public LacePieceBuilder(double thickness, List<LacesSampleInfo> samples, bool keepCentroid = false)
      {
        m_thickness = thickness;
        m_samples = samples;
        m_keepCentroid = keepCentroid;
      }

      /// <summary>
      /// Returns, for each section vertex, a left and right blend weight used when folding. For
      /// example, with a bounding box from X=-10 to X=10, points with X&lt;-1 get weights (1,0),
      /// points with X&gt;1 get (0,1), and points in between get (0.5,0.5).
      /// </summary>
      private double[,] GetWeights(PolylineCurve pc)
      {
        double[,] weights = new double[pc.PointCount, 2];
        BoundingBox bbox = pc.GetBoundingBox(true);
        for (int i = 0; i < pc.PointCount; i++)
        {
          Point3d p = pc.Point(i);
          if (p.X < 0.1 * bbox.Min.X)
          {
            weights[i, 0] = 1.0;
            weights[i, 1] = 0.0;
          }
          else if (p.X > 0.1 * bbox.Max.X)
          {
            weights[i, 0] = 0.0;
            weights[i, 1] = 1.0;
          }
          else
          {
            weights[i, 0] = 0.5;
            weights[i, 1] = 0.5;
          }
        }
        return weights;
      }

      /// <summary>
      /// Closes the profile by appending its first point if needed, since the area computation
      /// requires a closed curve. The input list itself is not modified.
      /// </summary>
      private Point3d GetCentroid(List<Point3d> foldProfile)
      {
        List<Point3d> points = new List<Point3d>(foldProfile);
        if (points[0] != points[points.Count - 1])
        {
          points.Add(foldProfile[0]);
        }
        return AreaMassProperties.Compute(new PolylineCurve(points)).Centroid;
      }

      /// <summary>
      /// Planes are structs, so the stored copies are shifted, not the caller's. A folded first or
      /// last sample moves its plane 0.5 units along that plane's Y axis.
      /// </summary>
      public void SetExtremityPlanes(Plane startPlane, Plane endPlane)
      {
        m_startPlane = startPlane;
        m_endPlane = endPlane;
        double bleed = 0.5;

        if (m_samples[0].FoldAngle != 0.0)
        {
          m_startPlane.Origin += bleed * m_startPlane.YAxis;
        }

        if (m_samples[m_samples.Count - 1].FoldAngle != 0.0)
        {
          m_endPlane.Origin += bleed * m_endPlane.YAxis;
        }
      }

      /// <summary>
      /// Convenience overload with all offsets zero and signNormal 1.
      /// </summary>
      public Mesh Build(Lace lace)
      {
        double[] signOffsets = new double[m_samples.Count];
        double[] intersOffsets = new double[m_samples.Count];
        for (int i = 0; i < m_samples.Count; i++)
        {
          signOffsets[i] = 0.0;
          intersOffsets[i] = 0.0;
        }
        double signNormal = 1.0;
        return Build(lace, signOffsets, intersOffsets, signNormal);
      }

      /// <summary>
      /// signNormal mirrors the section, flipping both its Y and X placement.
      /// </summary>
      public Mesh Build(Lace lace, double[] signOffset, double[] intersectionOffset, double signNormal, bool shrinkOffset = false)
      {
        double thickness = 0.0;
        PolylineCurve? polyline = null;
        double[,] weights = null;
        if (lace != null && lace.Section != null)
        {
          polyline = lace.GetSectionPolyline(signNormal);
          thickness = lace.Thickness;
          weights = GetWeights(polyline);
        }

        Mesh mesh = new Mesh();
        var indices = new List<int>[m_samples.Count];
        // Running distance between sample locations; it becomes the U texture coordinate of every
        // vertex in the row.
        double u = 0.0;
        for (int curveId = 0; curveId < m_samples.Count; curveId++)
        {
          LacesSampleInfo sampleInfo = m_samples[curveId];
          if (curveId > 0)
          {
            u += m_samples[curveId].Location.DistanceTo(m_samples[curveId - 1].Location);
          }

          var current = new List<int>();
          indices[curveId] = current;
          Plane plane = sampleInfo.Plane;
          Vector2d shrink = sampleInfo.Shrink;
          double shrinkOff = shrinkOffset ? shrink.Y : 1.0;

          // Example: signOffset 1, m_thickness 1, lace thickness 2, shrinkOff 1 gives 1.5;
          // intersectionOffset 0.5 then adds 1, for 2.5 plus BaseOffset.
          double normalOffset = signOffset[curveId] * (m_thickness + thickness * shrinkOff) / 2.0;
          normalOffset += intersectionOffset[curveId] * thickness + m_baseOffset;
          // Extremity planes replace the first and last sample frames and cancel every offset, so
          // the ends land exactly on them.
          if (curveId == 0 && m_startPlane != Plane.Unset)
          {
            plane = m_startPlane;
            normalOffset = 0.0;
          }

          if (curveId == m_samples.Count - 1 && m_endPlane != Plane.Unset)
          {
            plane = m_endPlane;
            normalOffset = 0.0;
          }

          // Torsion spins the frame about its own X axis, the axis along which rows are stacked,
          // since sections lie in the plane's YZ directions.
          if (sampleInfo.TorsionAngle != 0.0)
          {
            plane.Transform(Transform.Rotation(sampleInfo.TorsionAngle, plane.XAxis, plane.Origin));
          }

          if (sampleInfo.FoldAngle != 0.0)
          {
            // The left top plane has negated axes, so the left half is mirrored in both directions
            // when mapped back.
            Plane[] topPlanes = new Plane[2] {
            new Plane(Point3d.Origin, -Vector3d.XAxis, -Vector3d.YAxis),
            new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis)
            };

            Point3d center = Point3d.Origin;
            double cos = Math.Cos(sampleInfo.FoldAngle);
            double sin = Math.Sin(sampleInfo.FoldAngle);
            Vector3d leftFoldAxis = new Vector3d(-cos, sin, 0.0);
            Vector3d rightFoldAxis = new Vector3d(cos, sin, 0.0);

            Plane[] refPlanes = new Plane[2] {
            new Plane(center, leftFoldAxis, Vector3d.CrossProduct(Vector3d.ZAxis, leftFoldAxis)),
            new Plane(center, rightFoldAxis, Vector3d.CrossProduct(Vector3d.ZAxis, rightFoldAxis))
            };

            List<Point3d> profile = new List<Point3d>();
            double currLen = 0;
            // Each point is expressed in two frames tilted by the fold angle, mapped into the left
            // and right top planes, then blended by GetWeights. Points near the middle take the
            // average of both folded positions.
            for (var i = 0; i < polyline.PointCount; i++)
            {
              double leftWeight = weights[i, 0];
              double rightWeight = weights[i, 1];

              Point3d rp = polyline.Point(i);
              if (i > 0)
              {
                currLen += rp.DistanceTo(polyline.Point(i - 1));
              }
              // Texture coordinates are added in the same order as vertices so that their indices
              // match.
              mesh.TextureCoordinates.Add(new Point2f((float)u, (float)currLen));
              Point3d p;
              refPlanes[0].RemapToPlaneSpace(rp, out p);
              Point3d q;
              refPlanes[1].RemapToPlaneSpace(rp, out q);

              Point3d opt1 = leftWeight * topPlanes[0].PointAt(p.X, p.Y);
              Point3d opt2 = rightWeight * topPlanes[1].PointAt(q.X, q.Y);
              Point3d v = opt1 + opt2;
              profile.Add(new Point3d(shrink.X * v.X, shrink.Y * v.Y, 0.0));
            }

            Point3d centroid = Point3d.Origin;
            if (m_keepCentroid)
            {
              centroid = GetCentroid(profile);
            }
            foreach (Point3d p in profile)
            {
              // Section Y goes along the plane's Y axis, on top of the offset, and section X along
              // its Z axis; the plane's X component is always zero.
              Point3d mp = plane.PointAt(0, normalOffset + signNormal * (p.Y - centroid.Y), signNormal * (p.X - centroid.X));
              int index = mesh.Vertices.Add(mp);
              current.Add(index);
            }

          }
          else
          {
            double currLen = 0;
            for (var i = 0; i < polyline.PointCount; i++)
            {
              Point3d p = polyline.Point(i);
              if (i > 0)
              {
                currLen += p.DistanceTo(polyline.Point(i - 1));
              }
              mesh.TextureCoordinates.Add(new Point2f((float)u, (float)currLen));
              Point3d mp = plane.PointAt(0, normalOffset + signNormal * shrink.Y * p.Y, signNormal * shrink.X * p.X);
              int index = mesh.Vertices.Add(mp);
              current.Add(index);
            }
          }
        }

        // Each row holds polyline.PointCount indices, so vertex j of row i is joined to the same
        // vertex of row i+1 as a quad.
        for (var i = 0; i < m_samples.Count - 1; i++)
        {
          var row1 = indices[i];
          var row2 = indices[i + 1];
          for (var j = 0; j < polyline.PointCount - 1; j++)
          {
            var v1 = row1[j];
            var v2 = row2[j];
            var v3 = row2[j + 1];
            var v4 = row1[j + 1];

            mesh.Faces.AddFace(v1, v2, v3, v4);
          }
        }

        mesh.RebuildNormals();
        int deleted = mesh.Faces.Count / 2;
        // Quads between coincident vertices, for instance where shrink collapses a row, are
        // removed after normals are built.
        mesh.Faces.RemoveZeroAreaFaces(ref deleted);

        // Texture coordinates are in model units until here, then scaled by 0.01.
        float factor = 0.01f;
        for (var i = 0; i < mesh.TextureCoordinates.Count; i++)
        {
          var t = mesh.TextureCoordinates[i];
          mesh.TextureCoordinates.SetTextureCoordinate(i, factor * t.X, factor * t.Y);
        }

        return mesh;
      }
    }
  }
}
