/*
 * Holds one stretch of lace running between a start and an end constraint, together with its path
 * curves and an ordered list of sample frames along it. UpdateShrinks and GetOffsets both read and
 * write those samples. UpdateShrinks scales the section down near eyelets and tunnels. GetOffsets
 * sets per-sample offset signs and a raised or lowered bump where this piece crosses another. Both
 * index the first and last sample directly, so the samples list must be filled before either is
 * called. GetPointSamples supplies the normalized arc-length parameters that GetOffsets uses for
 * its interpolation.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using AutoMesh;

namespace Callavo
{
  /// <summary>
  /// One lace segment; its constraints and positions are fixed at construction, while planes,
  /// folding angles, sign and samples stay writable for later stages.
  /// </summary>
  public class LacePiece
  {
    public int Index { get; set; } = -1;

    private LacesConstraint m_startConstraint;
    private LacesConstraint m_endConstraint;

    private LacesConstraint.EPosition m_startPosition = LacesConstraint.EPosition.Unset;
    private LacesConstraint.EPosition m_endPosition = LacesConstraint.EPosition.Unset;

    private double m_startFoldedAngle = 0.0;
    private double m_endFoldedAngle = 0.0;

    private List<Curve> m_curves = new List<Curve>();
    private List<LacesSampleInfo> m_samples = new List<LacesSampleInfo>();

    private Plane m_startPlane = Plane.Unset;
    private Plane m_endPlane = Plane.Unset;
    // Plane along the rails, not the z of the profile
    public Plane RailsPlane { get; set; } = Plane.Unset;

    private Vector2d m_startShrink = new Vector2d(1, 1);
    private Vector2d m_endShrink = new Vector2d(1, 1);

    private double m_signNormal = 1.0;

    // Reconstruct mesh along profiles
    public List<Curve> SplittedCurves { get; set; }

    // Reconstruct mesh using triangles
    public List<Point3d> SamplePoints { get; set; }
    public Curve BezierCurve { get; set; }
    public LacesConstraint StartConstraint
    {
      get
      {
        return m_startConstraint;
      }
    }
    public LacesConstraint EndConstraint
    {
      get
      {
        return m_endConstraint;
      }
    }
    public LacesConstraint.EPosition StartPosition
    {
      get
      {
        return m_startPosition;
      }
    }
    public LacesConstraint.EPosition EndPosition
    {
      get
      {
        return m_endPosition;
      }
    }
    public Plane StartPlane
    {
      get
      {
        return m_startPlane;
      }
      set
      {
        m_startPlane = value;
      }
    }
    public Plane EndPlane
    {
      get
      {
        return m_endPlane;
      }
      set
      {
        m_endPlane = value;
      }
    }
    public Vector2d StartShrink
    {
      get
      {
        return m_startShrink;
      }
    }
    public Vector2d EndShrink
    {
      get
      {
        return m_endShrink;
      }
    }
    public double StartFoldedAngle
    {
      get
      {
        return m_startFoldedAngle;
      }
      set
      {
        m_startFoldedAngle = value;
      }
    }
    public double EndFoldedAngle
    {
      get
      {
        return m_endFoldedAngle;
      }
      set
      {
        m_endFoldedAngle = value;
      }
    }
    public List<Curve> Curves
    {
      get
      {
        return m_curves;
      }
    }
    public List<LacesSampleInfo> Samples
    {
      get
      {
        return m_samples;
      }
    }

    public double SignNormal
    {
      get
      {
        return m_signNormal;
      }
      set
      {
        m_signNormal = value;
      }
    }

    /// <summary>
    /// Each tuple pairs a constraint with the side the lace occupies there. AddRange copies the
    /// curve references into the piece's own list, so later changes to the caller's list do not
    /// affect the piece.
    /// </summary>
    public LacePiece(System.Tuple<LacesConstraint, LacesConstraint.EPosition> start, System.Tuple<LacesConstraint, LacesConstraint.EPosition> end, List<Curve> curves)
    {
      m_startConstraint = start.Item1;
      m_endConstraint = end.Item1;

      m_startPosition = start.Item2;
      m_endPosition = end.Item2;

      m_curves.AddRange(curves);
    }

    /// <summary>
    /// Returns the cumulative straight-line distance between consecutive sample locations, not
    /// normalized, with 0 for the first sample.
    /// </summary>
    public double [] GetSamplesLengthParameters()
    {
      double [] parameters = new double[m_samples.Count];
      double currLenght = 0.0;
      for (int i = 0; i < m_samples.Count; i++)
      {
        if (i > 0)
        {
          currLenght += m_samples[i].Location.DistanceTo(m_samples[i - 1].Location);
        }
        parameters[i] = currLenght;
      }
      return parameters;
    }
    /// <summary>
    /// Writes shrink factors into the first and last samples, and for eyelets into neighbouring
    /// samples too. A factor of 1 means no scaling, and factors are capped at 1 so a lace is never
    /// enlarged. Returns false only when no section is given.
    /// </summary>
    public bool UpdateShrinks(PolylineCurve section)
    {
      if (section == null) return false;
      double [] lengthParameters = GetSamplesLengthParameters();

      // S'il y a une bague fermée en queue ou en tête du tronçon, cela va potentiellement créer un rétrécissement
      // Si les bordures sont défaites, il peut y avoir un rétrécissement lié à la section du lacet
      // Si la couture est droite, il peut y avoir un rétrécissement lié à l'épaisseur du lacet

      BoundingBox sectionBBox = section.GetBoundingBox(true);

      // For an eyelet, the allowed size is the smaller side of the wire's 2D bounding box,
      // compared separately with the section's width and height.
      if (m_startConstraint is LacesEyelet)
      {
        BoundingBox wireBBox = (m_startConstraint as LacesEyelet).Curve2d.GetBoundingBox(true);
        var vDiag = wireBBox.Diagonal;
        double minSectionDimension = Math.Min(vDiag.X, vDiag.Y);
        vDiag = sectionBBox.Diagonal;
        // Example: a wire box of 2×3 gives a limit of 2; a section box of 4×1 gives shrinkX =
        // min(2/4, 1) = 0.5 and shrinkY = min(2/1, 1) = 1.
        double shrinkX = Math.Min(minSectionDimension / vDiag.X, 1.0);
        double shrinkY = Math.Min(minSectionDimension / vDiag.Y, 1.0);
        m_startShrink = new Vector2d(shrinkX, shrinkY);
        m_samples[0].Shrink = m_startShrink;

        // Attention, il peut y avoir un reagrandissement (bosse) plus loin à l'inverse du rétrécissement
        if (shrinkX < 1.0 || shrinkY < 1.0)
        {
          // Tapers the shrink back towards 1 over a distance equal to the eyelet limit. The loop
          // stops at the first sample that far away, and never goes past the first half of the
          // samples.
          for (int i = 1; i < m_samples.Count / 2; i++)
          {
            double toDist = m_samples[i].Plane.Origin.DistanceTo(m_samples[0].Plane.Origin);
            if (toDist >= minSectionDimension)
            {
              break;
            }
            if (shrinkX < 1.0)
            {
              // Linear ramp from the eyelet value to 1. With shrinkX 0.5 and a limit of 2, a
              // sample 1 away from the start gets 0.5 + 0.5 × 1/2 = 0.75. The untouched axis keeps
              // the sample's existing value.
              m_samples[i].Shrink = new Vector2d(shrinkX + (1.0 - shrinkX) * toDist / minSectionDimension, m_samples[i].Shrink.Y);
            }
            if (shrinkY < 1.0)
            {
              m_samples[i].Shrink = new Vector2d(m_samples[i].Shrink.X, shrinkY + (1.0 - shrinkY) * toDist / minSectionDimension);
            }
          }
        }
      }
      else if (m_startConstraint is LacesTunnel)
      {
        // A tunnel limits the section to its diameter, but only the end sample is shrunk; no taper
        // follows.
        LacesTunnel startTunnel = m_startConstraint as LacesTunnel;
        double tunnelDiameter = 2 * startTunnel.Radius;
        var vDiagS = sectionBBox.Diagonal;
        double shrinkX = Math.Min(tunnelDiameter / vDiagS.X, 1.0);
        double shrinkY = Math.Min(tunnelDiameter / vDiagS.Y, 1.0);
        m_startShrink = new Vector2d(shrinkX, shrinkY);
        m_samples[0].Shrink = m_startShrink;
      }
      // peut encore créer un agrandissement (bosse) tout à la fin
      if (m_endConstraint is LacesEyelet)
      {
        BoundingBox wireBBox = (m_endConstraint as LacesEyelet).Curve2d.GetBoundingBox(true);
        var vDiag = wireBBox.Diagonal;
        double minSectionDimension = Math.Min(vDiag.X, vDiag.Y);
        vDiag = sectionBBox.Diagonal;
        double shrinkX = Math.Min(minSectionDimension / vDiag.X, 1.0);
        double shrinkY = Math.Min(minSectionDimension / vDiag.Y, 1.0);
        m_endShrink = new Vector2d(shrinkX, shrinkY);
        int last = m_samples.Count - 1;
        m_samples[last].Shrink = m_endShrink;

        // Attention, il peut encore y avoir un reagrandissement (bosse) plus loin à l'inverse du rétrécissement
        if (shrinkX < 1.0 || shrinkY < 1.0)
        {
          // Mirror of the start taper, walking back from the second-to-last sample and stopping at
          // the first sample at or beyond the limit, or at the middle index. Because of that, the
          // start and end ramps do not overlap.
          for (int i = (last - 1); i >= m_samples.Count / 2; i--)
          {
            double toDist = m_samples[i].Plane.Origin.DistanceTo(m_samples[last].Plane.Origin);
            if (toDist >= minSectionDimension)
            {
              break;
            }
            if (shrinkX < 1.0)
            {
              m_samples[i].Shrink = new Vector2d(shrinkX + (1.0 - shrinkX) * toDist / minSectionDimension, m_samples[i].Shrink.Y);
            }
            if (shrinkY < 1.0)
            {
              m_samples[i].Shrink = new Vector2d(m_samples[i].Shrink.X, shrinkY + (1.0 - shrinkY) * toDist / minSectionDimension);
            }
          }
        }
      }
      else if (m_endConstraint is LacesTunnel)
      {
        LacesTunnel endTunnel = m_endConstraint as LacesTunnel;
        double tunnelDiameter = 2 * endTunnel.Radius;
        var vDiagS = sectionBBox.Diagonal;
        double shrinkX = Math.Min(tunnelDiameter / vDiagS.X, 1.0);
        double shrinkY = Math.Min(tunnelDiameter / vDiagS.Y, 1.0);
        m_endShrink = new Vector2d(shrinkX, shrinkY);
        m_samples[m_samples.Count - 1].Shrink = m_endShrink;
      }
      return true;
    }

    /// <summary>
    /// Returns the sample locations and their cumulative arc length divided by the total length, so
    /// the first parameter is 0 and the last is 1. Both outputs are null when there are no samples.
    /// </summary>
    public void GetPointSamples(out Point3d[] pts, out double[] param_t)
    {
      if (m_samples.Count == 0)
      {
        pts = null;
        param_t = null;
        return;
      }
      pts = new Point3d[m_samples.Count];
      param_t = new double[m_samples.Count];

      pts[0] = m_samples[0].Location;
      param_t[0] = 0.0;
      double curveLen = 0.0;
      for (int i = 1; i < m_samples.Count; i++)
      {
        pts[i] = m_samples[i].Location;
        curveLen += pts[i].DistanceTo(pts[i - 1]);
        param_t[i] = curveLen;
      }
      // The loop starts at 1 because the first parameter is already 0.
      for (int i = 1; i < m_samples.Count; i++)
      {
        param_t[i] /= curveLen;
      }
    }
    /// <summary>
    /// By default this calls MathUtils.Hermite with zero for both tangent arguments; passing true
    /// for linearInterpolation gives a straight linear blend instead.
    /// </summary>
    public static double Interpolate(double valStart, double valEnd, double t, bool linearInterpolation = false)
    {
      if (linearInterpolation)
      {
        return valStart + (valEnd - valStart) * t;
      }
      return MathUtils.Hermite(valStart, 0.0, valEnd, 0.0, t);
    }

    /// <summary>
    /// Sets each sample's SignOffset (which side of the constraints the lace lies on) and its
    /// IntersectionOffset (a bump of up to ±0.5 where this piece crosses another). Intersections
    /// that do not involve this piece are ignored.
    /// </summary>
    public void GetOffsets (List<Tuple<LacePiece, LacePiece, Point3d>> piecesIntersections, bool forceMinIndexPriority)
    {
      GetPointSamples(out Point3d[] offsetSamples, out double[] offsetSamplesParams);
      double totalLength = new Polyline(offsetSamples).Length;

      bool hasGap_ForPriority = false;

      bool pieceIsLater = false;
      bool pieceIsFirst = false;

      Point3d intersectionPoint = Point3d.Unset;
      // Without priority, Item1 of a tuple is treated as the piece on top (first) and Item2 as the
      // later one. With priority, lateEye is whichever piece has the lower minimum constraint
      // index, and the role is swapped when the other piece in the tuple is lateEye. If several
      // tuples match, the flags accumulate and the last point seen is kept.
      foreach (Tuple<LacePiece, LacePiece, Point3d> intersection in piecesIntersections)
      {
        LacePiece lateEye = null;
        if (forceMinIndexPriority)
        {
          if (Math.Min(intersection.Item1.StartConstraint.Index, intersection.Item1.EndConstraint.Index) < Math.Min(intersection.Item2.StartConstraint.Index, intersection.Item2.EndConstraint.Index))
          {
            lateEye = intersection.Item1;
          }
          else
          {
            lateEye = intersection.Item2;
          }
        }

        if (intersection.Item2 == this)
        {
          pieceIsLater = true;
          if (lateEye != null && intersection.Item1 == lateEye)
          {
            pieceIsLater = false;
            pieceIsFirst = true;
          }
          intersectionPoint = intersection.Item3;
        }
        if (intersection.Item1 == this)
        {
          pieceIsFirst = true;
          if (lateEye != null && intersection.Item2 == lateEye)
          {
            pieceIsLater = true;
            pieceIsFirst = false;
          }
          intersectionPoint = intersection.Item3;
        }
      }

      // The crossing position is the arc-length fraction to the closest point on the sample
      // polyline. It stays 0.5 if ClosestPoint fails.
      double connecctionParam = 0.5;
      if (pieceIsLater || pieceIsFirst)
      {
        // Si le GAP dévore une des extrémités, il faut inverser les booléens
        if (forceMinIndexPriority && hasGap_ForPriority)
        {
          AM_Util.Swap(ref pieceIsLater, ref pieceIsFirst);
        }
        PolylineCurve borderCurve = new PolylineCurve(offsetSamples);
        if (borderCurve.ClosestPoint(intersectionPoint, out double t))
        {
          connecctionParam = borderCurve.GetLength(new Interval(borderCurve.Domain.Min, t)) / borderCurve.GetLength();
        }
      }
      // The start and end map the Outside position to opposite signs (+1 at the start, −1 at the
      // end). A tunnel at either end overrides this with the sign of its Offset, where zero counts
      // as +1.
      double firstEnd = StartPosition == LacesConstraint.EPosition.Outside? 1 : -1;
      if (m_startConstraint is LacesTunnel)
      {
        firstEnd = (m_startConstraint as LacesTunnel).Offset >= 0.0 ? 1 : -1;
      }
      double secondEnd = EndPosition == LacesConstraint.EPosition.Outside? -1 : 1;
      if (m_endConstraint is LacesTunnel)
      {
        secondEnd = (m_endConstraint as LacesTunnel).Offset >= 0.0 ? 1 : -1;
      }
      // Reset every sample, so a piece with no crossing gets no bump and takes the start sign
      // throughout.
      for (int i = 0; i < m_samples.Count; i++)
      {
        m_samples[i].SignOffset = firstEnd;
        m_samples[i].IntersectionOffset = 0.0;
      }
      // A tent shape: 0 at both ends, rising linearly to 0.5 at the crossing. With the crossing at
      // 0.4, a sample at 0.2 gives 0.5 × 0.2/0.4 = 0.25, and a sample at 0.7 gives 0.5 × 0.3/0.6 =
      // 0.25.
      if (pieceIsFirst)
      {
        for (int i = 0; i < m_samples.Count; i++)
        {
          if (offsetSamplesParams[i] > connecctionParam)
          {
            m_samples[i].IntersectionOffset = 0.5 * (1.0 - offsetSamplesParams[i]) / (1.0 - connecctionParam);
          }
          else
          {
            m_samples[i].IntersectionOffset = 0.5 * offsetSamplesParams[i]/connecctionParam;
          }
        }
      }
      // Same tent shape, but negative. If both flags are set, this loop runs second and its values
      // replace the positive ones.
      if (pieceIsLater)
      {
        for (int i = 0; i < m_samples.Count; i++)
        {
          if (offsetSamplesParams[i] > connecctionParam)
          {
            m_samples[i].IntersectionOffset = -0.5 * (1.0 - offsetSamplesParams[i]) / (1.0 - connecctionParam);
          }
          else
          {
            m_samples[i].IntersectionOffset = -0.5 * offsetSamplesParams[i] / connecctionParam;
          }
        }
      }
      // When the two ends disagree, SignOffset first holds the running length as a temporary
      // value. It is then replaced by an Interpolate blend from firstEnd to secondEnd over the
      // normalized length, so the sign flips smoothly along the piece.
      if (firstEnd != secondEnd)
      {
        double currLength = 0.0;
        for (int i = 0; i < m_samples.Count - 1; i++)
        {
          m_samples[i].SignOffset = currLength;
          double len = m_samples[i].Location.DistanceTo(m_samples[i + 1].Location);
          currLength += len;
        }
        m_samples[m_samples.Count - 1].SignOffset = currLength;
        for (int i = 0; i < m_samples.Count; i++)
        {
          double t = m_samples[i].SignOffset / currLength;
          m_samples[i].SignOffset = Interpolate(firstEnd, secondEnd, t);
        }
      }
    }
  }
}
