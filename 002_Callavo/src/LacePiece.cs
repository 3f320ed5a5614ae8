/*
 * Models one stretch of lace between a start and an end constraint, carrying the curves it follows
 * and a list of samples along it. The samples must be filled before UpdateShrinks or GetOffsets
 * run, since both read sample locations and write per-sample values. UpdateShrinks scales the
 * cross-section down at eyelet and tunnel ends so the profile fits through them, easing back to
 * full size near eyelets. GetOffsets decides on which side each sample lies and adds a bump that
 * peaks at a crossing with another piece, using normalised arc-length positions from
 * GetPointSamples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime.InteropWrappers;

namespace Callavo
{
  public class LacePiece
  {
    private LacesConstraint m_startConstraint;
    private LacesConstraint m_endConstraint;
    private LacesConstraint.EPosition m_startPosition = LacesConstraint.EPosition.Unset;
    private LacesConstraint.EPosition m_endPosition = LacesConstraint.EPosition.Unset;
    /// <summary>
    /// The constructor copies curve references into this list, so the piece owns the list but
    /// shares the curve objects.
    /// </summary>
    private List<Curve> m_curves = new List<Curve>();
    private List<LacesSampleInfo> m_samples = new List<LacesSampleInfo>();
    private Plane m_startPlane = Plane.Unset;
    private Plane m_endPlane = Plane.Unset;
    /// <summary>
    /// (1, 1) means no scaling; only UpdateShrinks lowers these.
    /// </summary>
    private Vector2d m_startShrink = new Vector2d(1.0, 1.0);
    private Vector2d m_endShrink = new Vector2d(1.0, 1.0);

    /// <summary>
    /// Meant to be +1 or -1 to match Lace.GetSectionPolyline, which picks the flipped section for
    /// anything other than exactly 1.0.
    /// </summary>
    private double m_signNormal = 1.0;

    private double m_startFoldedAngle;
    private double m_endFoldedAngle;
    public int Index
    {
      get;
      set;
    } = -1;
    public LacesConstraint StartConstraint { get { return m_startConstraint; } }
    public LacesConstraint EndConstraint { get { return m_endConstraint; } }
    public LacesConstraint.EPosition StartPosition { get { return m_startPosition; } }
    public LacesConstraint.EPosition EndPosition { get { return m_endPosition; } }

    public Plane StartPlane { get { return m_startPlane; } set { m_startPlane = value; } }
    public Plane EndPlane { get { return m_endPlane; } set { m_endPlane = value; } }
    public Plane RailsPlane
    {
      get;
      set;
    } = Plane.Unset;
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

    public List<Curve> SplittedCurves { get; set; }
    public List<Point3d> SamplePoints { get; set; }
    public Curve BezierCurve { get; set; }

    public LacePiece(Tuple<LacesConstraint, LacesConstraint.EPosition> start, Tuple<LacesConstraint, LacesConstraint.EPosition> end, List<Curve> curves)
    {
      m_startConstraint = start.Item1;
      m_endConstraint = end.Item1;
      m_startPosition = start.Item2;
      m_endPosition = end.Item2;

      m_curves.AddRange(curves);
    }

    /// <summary>
    /// Cumulative straight-line distance between consecutive sample locations, starting at 0;
    /// locations (0,0,0), (3,4,0), (3,4,12) give 0, 5, 17.
    /// </summary>
    public double[] GetSamplesLengthParameters()
    {
      double[] sampleLengthParameters = new double[m_samples.Count];
      double curveLength = 0.0;
      for (int i = 0; i < m_samples.Count; i++)
      {
        if (i > 0)
        {
          curveLength += m_samples[i].Location.DistanceTo(m_samples[i - 1].Location);
        }
        sampleLengthParameters[i] = curveLength;
      }
      return sampleLengthParameters;
    }

    /// <summary>
    /// When either end is an eyelet or a tunnel the first or last sample is written, so samples
    /// must already be present; ends of other constraint types keep their shrink.
    /// </summary>
    public bool UpdateShrinks(PolylineCurve section)
    {
      if (section == null)
        return false;

      double[] sampleLengthParameters = GetSamplesLengthParameters();
      BoundingBox bbSection = section.GetBoundingBox(true);

      // Start
      if (m_startConstraint is LacesEyelet)
      {
        LacesEyelet startEyelet = m_startConstraint as LacesEyelet;
        BoundingBox bbStartCurve = startEyelet.Curve2d.GetBoundingBox(true);

        // Each axis factor is the eyelet's smaller extent over the section's extent on that axis,
        // capped at 1; a section extent of 0 gives +Infinity and so a factor of 1.
        double startCurveDim = Math.Min(bbStartCurve.Diagonal.X, bbStartCurve.Diagonal.Y);
        double shrinkX = Math.Min(startCurveDim / bbSection.Diagonal.X, 1.0);
        double shrinkY = Math.Min(startCurveDim / bbSection.Diagonal.Y, 1.0);
        m_startShrink = new Vector2d(shrinkX, shrinkY);

        m_samples[0].Shrink = m_startShrink;

        if (shrinkX < 1.0 || shrinkY < 1.0)
        {
          // Ramps the factor back up linearly with distance from the first sample, stopping at the
          // first sample at least startCurveDim away and never passing the first half of the list.
          for (int i = 1; i < (m_samples).Count / 2; i++)
          {
            double d = (m_samples[i].Plane.Origin).DistanceTo(m_samples[0].Plane.Origin);
            if (d < startCurveDim)
            {
              if (shrinkX < 1.0)
              {
                // Example: eyelet extent 1, shrinkX 0.5, a sample 0.5 away gets 0.5 + 0.5 * 0.5 =
                // 0.75; an axis already at 1 keeps the sample's current value.
                m_samples[i].Shrink = new Vector2d(shrinkX + (1.0 - shrinkX) * d / startCurveDim, m_samples[i].Shrink.Y);
              }
              if (shrinkY < 1.0)
              {
                m_samples[i].Shrink = new Vector2d(m_samples[i].Shrink.X, shrinkY + (1.0 - shrinkY) * d / startCurveDim);
              }
            }
            else
              break;
          }
        }
      }
      else if (m_startConstraint is LacesTunnel)
      {
        LacesTunnel startTunnel = m_startConstraint as LacesTunnel;
        // A tunnel's opening is its diameter, and only the end sample is scaled, with no ramp.
        double tunnelDim = 2.0 * startTunnel.Radius;
        double shrinkX = Math.Min(tunnelDim / bbSection.Diagonal.X, 1.0);
        double shrinkY = Math.Min(tunnelDim / bbSection.Diagonal.Y, 1.0);
        m_startShrink = new Vector2d(shrinkX, shrinkY);

        m_samples[0].Shrink = m_startShrink;
      }

      // End
      if (m_endConstraint is LacesEyelet)
      {
        LacesEyelet endEyelet = m_endConstraint as LacesEyelet;
        BoundingBox bbEndCurve = endEyelet.Curve2d.GetBoundingBox(true);

        double endCurveDim = Math.Min(bbEndCurve.Diagonal.X, bbEndCurve.Diagonal.Y);
        double shrinkX = Math.Min(endCurveDim / bbSection.Diagonal.X, 1.0);
        double shrinkY = Math.Min(endCurveDim / bbSection.Diagonal.Y, 1.0);
        m_endShrink = new Vector2d(shrinkX, shrinkY);

        // Mirrors the start logic, walking back from the last sample down to the middle of the
        // list.
        int last = this.m_samples.Count - 1;
        m_samples[last].Shrink = m_endShrink;

        if (shrinkX < 1.0 || shrinkY < 1.0)
        {
          for (int i = last - 1; i >= (m_samples).Count / 2; i--)
          {
            double d = (m_samples[i].Plane.Origin).DistanceTo(m_samples[last].Plane.Origin);
            if (d < endCurveDim)
            {
              if (shrinkX < 1.0)
              {
                m_samples[i].Shrink = new Vector2d(shrinkX + (1.0 - shrinkX) * d / endCurveDim, m_samples[i].Shrink.Y);
              }
              if (shrinkY < 1.0)
              {
                m_samples[i].Shrink = new Vector2d(m_samples[i].Shrink.X, shrinkY + (1.0 - shrinkY) * d / endCurveDim);
              }
            }
            else
              break;
          }
        }
      }
      else if (m_endConstraint is LacesTunnel)
      {
        LacesTunnel endTunnel = m_endConstraint as LacesTunnel;
        double tunnelDim = 2.0 * endTunnel.Radius;
        double shrinkX = Math.Min(tunnelDim / bbSection.Diagonal.X, 1.0);
        double shrinkY = Math.Min(tunnelDim / bbSection.Diagonal.Y, 1.0);
        m_endShrink = new Vector2d(shrinkX, shrinkY);

        m_samples[m_samples.Count - 1].Shrink = m_endShrink;
      }

      return true;
    }
    /// <summary>
    /// Locations plus cumulative chord length divided by the total, so param_t runs from 0 to 1;
    /// distances 5 and 15 give 0, 0.25, 1. An empty sample list returns null for both.
    /// </summary>
    public void GetPointSamples(out Point3d[] pts, out double[] param_t)
    {
      if (this.m_samples.Count == 0)
      {
        pts = null;
        param_t = null;
        return;
      }
      pts = new Point3d[m_samples.Count];
      param_t = new double[m_samples.Count];

      pts[0] = m_samples[0].Location;
      param_t[0] = 0;

      double total_d = 0;
      for (int i = 1; i < m_samples.Count; i++)
      {
        pts[i] = m_samples[i].Location;
        total_d += pts[i].DistanceTo(pts[i - 1]);
        param_t[i] = total_d;
      }

      // Starts at 1 because param_t[0] is already 0; with a single sample nothing is divided.
      for (int i = 1; i < m_samples.Count; i++)
      {
        param_t[i] /= total_d;
      }
    }

    /// <summary>
    /// Linear mode is the straight blend; otherwise MathUtils.Hermite is called with zero for both
    /// tangent arguments.
    /// </summary>
    public static double Interpolate(double valStart, double valEnd, double t, bool linearInterpolation = false)
    {
      if (linearInterpolation)
      {
        return valStart + (valEnd - valStart) * t;
      }
      else
      {
        double v = MathUtils.Hermite(valStart, 0, valEnd, 0, t);
        return v;
      }
    }

    /// <summary>
    /// Each tuple names two crossing pieces and the crossing point; only tuples that include this
    /// piece affect it.
    /// </summary>
    public void GetOffsets(List<Tuple<LacePiece, LacePiece, Point3d>> piecesIntersections, bool forceMinIndexPriority)
    {
      GetPointSamples(out Point3d[] pts, out double[] param_t);

      var pl = new Polyline(pts).Length;

      bool priorityToEnd = false;
      bool priorityToStart = false;


      bool calculateIntersection = false;
      Point3d P = Point3d.Unset;
      foreach (Tuple<LacePiece, LacePiece, Point3d> piece in piecesIntersections)
      {
        LacePiece p = null;
        if (forceMinIndexPriority)
        {
          // The piece whose constraints have the smaller lowest index wins; on a tie Item2 wins.
          if (Math.Min(piece.Item1.StartConstraint.Index, piece.Item1.EndConstraint.Index) < Math.Min(piece.Item2.StartConstraint.Index, piece.Item2.EndConstraint.Index))
          { 
            p = piece.Item1;
          }
          else
          {
            p = piece.Item2;
          }
        }

        // Flags build up over all tuples and are never cleared, and P keeps the point of the last
        // matching tuple; if both flags end up set, the priorityToStart pass runs last and its
        // values remain.
        if (piece.Item2 == this)
        {
          priorityToStart = true;
          if ((p != null) && (piece.Item1 == p))
          {
            priorityToStart = false;
            priorityToEnd = true;
          }
          P = piece.Item3;
        }
        if (piece.Item1 == this)
        {
          priorityToEnd = true;
          if ((p != null) && (piece.Item2 == p))
          {
            priorityToStart = true;
            priorityToEnd = false;
          }
          P = piece.Item3;
        }
      }

      // Without a crossing the bump would peak halfway along the piece.
      double t_int = 0.5;


      if (priorityToEnd || priorityToStart)
      {
        if (forceMinIndexPriority && calculateIntersection)
        {
          AutoMesh.AM_Util.Swap(ref priorityToStart, ref priorityToEnd);
        }

        PolylineCurve pc = new PolylineCurve(pts);
        double t_;
        // Example: if P projects 3 units along a 12-unit polyline, t_int is 0.25.
        if (pc.ClosestPoint(P, out t_))
        {
          var l = pc.GetLength(new Interval(pc.Domain.Min, t_));
          t_int = l / pc.GetLength();
        }


      }

      // Eyelet ends use opposite conventions: Outside gives +1 at the start and -1 at the end; a
      // tunnel uses its offset's sign, with 0 counting as +1.
      double signStart = this.StartPosition == LacesConstraint.EPosition.Outside ? 1 : -1;
      if (m_startConstraint is LacesTunnel)
      {
        LacesTunnel t = m_startConstraint as LacesTunnel;
        signStart = t.Offset >= 0 ? 1 : -1;
      }
      double signEnd = this.EndPosition == LacesConstraint.EPosition.Outside ? -1 : 1;
      if (m_endConstraint is LacesTunnel)
      {
        LacesTunnel t = m_endConstraint as LacesTunnel;
        signEnd = t.Offset >= 0 ? 1 : -1;
      }

      // Every sample starts with the start sign and no bump, so later passes only change what they
      // need.
      for (int i = 0; i < m_samples.Count; i++)
      {
        m_samples[i].SignOffset = signStart;
        m_samples[i].IntersectionOffset = 0.0;
      }

      // Tent shape: 0 at both ends and +0.5 at t_int; with t_int 0.25 a sample at 0.125 gets 0.25
      // and one at 0.625 gets 0.5 * 0.375 / 0.75 = 0.25.
      if (priorityToEnd)
      {
        for (int i = 0; i < m_samples.Count; i++)
        {
          if (param_t[i] > t_int)
          {
            m_samples[i].IntersectionOffset = 0.5 * (1.0 - param_t[i]) / (1.0 - t_int);
          }
          else
          {
            m_samples[i].IntersectionOffset = 0.5 * param_t[i] / t_int;
          }
        }
      }
      // Same tent with a negative peak of -0.5.
      if (priorityToStart)
      {
        for (int i = 0; i < m_samples.Count; i++)
        {
          if (param_t[i] > t_int)
          {
            m_samples[i].IntersectionOffset = -0.5 * (1.0 - param_t[i]) / (1.0 - t_int);
          }
          else
          {
            m_samples[i].IntersectionOffset = -0.5 * param_t[i] / t_int;
          }
        }
      }

      // When the two end signs differ, SignOffset is blended from signStart to signEnd along the
      // piece with the default non-linear interpolation.
      if (signStart != signEnd)
      {
        double lenParam = 0;
        for (int i = 0; i < m_samples.Count - 1; i++)
        {
          // SignOffset first holds the cumulative length so the next loop can turn it into a 0 to
          // 1 position; the last sample gets the full length, so t there is 1.
          m_samples[i].SignOffset = lenParam;
          double d = m_samples[i].Location.DistanceTo(m_samples[i + 1].Location);
          lenParam += d;
        }

        m_samples[m_samples.Count - 1].SignOffset = lenParam;

        for (int i = 0; i < m_samples.Count; i++)
        {
          double t = (m_samples[i].SignOffset) / lenParam;
          m_samples[i].SignOffset = LacePiece.Interpolate(signStart, signEnd, t);
        }
      }
    }

  }
}
