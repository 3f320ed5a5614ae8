/*
 * Models one stitching pattern, either linear (a list of signed stitch and gap lengths) or a shape
 * (polylines over one repeat, in a frame whose X axis runs along the stitch direction).
 * CreateShape moves input curves into that frame, resamples them into stitches and records their Y
 * extent. Length and HeightRange drive Draw, which paints three consecutive repeats scaled into a
 * view rectangle. FindHolesInfo pairs polyline points that lie close together, either within one
 * repeat or across to the next. Read and Write store the pattern in an ArchivableDictionary under
 * fixed keys.
 */
using Eto.Drawing;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Callavo
{
  public class StitchingPattern
  {
    public enum EType
    {
      Linear,
      Shape
    }

    public StitchingPattern()
    {

    }

    /// <summary>
    /// Fewer than two values gives null; the list reference is stored as passed.
    /// </summary>
    public static StitchingPattern CreateLinear(List<double> data)
    {
      if (data.Count < 2)
        return null;
      StitchingPattern sp = new StitchingPattern()
      { m_type = EType.Linear, m_data = data };
      return sp;
    }

    /// <summary>
    /// Returns null for an invalid direction, a non-positive stitch length, or a null or empty
    /// curve array. The repeat length is dir.Length.
    /// </summary>
    public static StitchingPattern CreateShape(Line dir, Curve[] curves, double stitchLen)
    {
      if (!dir.IsValid || stitchLen <= 0 || curves == null || curves.Length == 0)
        return null;

      StitchingPattern sp = new StitchingPattern()
      {
        m_type = EType.Shape,
        m_shapeLength = dir.Length
      };

      // Handling curves
      Plane pl = new Plane(dir.From, dir.Direction, Vector3d.CrossProduct(Vector3d.ZAxis, dir.Direction));
      // The plane's X axis is dir and its Y axis is Z cross dir, so a direction parallel to Z
      // gives an invalid plane and a null result.
      if (!pl.IsValid)
        return null;
      // Maps world coordinates into pl's frame, so x becomes the distance along dir from dir.From.
      // For a direction along +X from the origin, as in the defaults, the mapping leaves points
      // unchanged.
      var tr = Transform.ChangeBasis(Plane.WorldXY, pl);
      sp.m_polylines = new List<Polyline>();

      foreach (var item in curves)
      {
        // Curves that are invalid or lie outside the world XY plane are skipped without notice, so
        // the result can hold fewer polylines than inputs, even none.
        if (item.IsValid && item.IsInPlane(Plane.WorldXY))
        {
          var curveLength = item.GetLength();
          // Special case for linear item
          if (item is LineCurve && curveLength < stitchLen)
          {
            // The two endpoints are kept unchanged, so a short line becomes exactly one stitch.
            Polyline poly = new Polyline()
            { item.PointAtStart,
              item.PointAtEnd
            };
            poly.Transform(tr);
            sp.m_polylines.Add(poly);
          }

          else if (ConvertCurveToPolyline(item, stitchLen) is PolylineCurve polylineCurve)
          {
            // Reached for non-line curves and for lines at least stitchLen long.
            polylineCurve.Transform(tr);
            sp.m_polylines.Add(polylineCurve.ToPolyline());
          }
        }
      }

      // The Y extent of all kept points; with no polylines it stays (MaxValue, MinValue).
      double s = double.MaxValue;
      double e = double.MinValue;
      foreach (var item in sp.m_polylines)
      {
        foreach (var p in item)
        {
          s = Math.Min(p.Y, s);
          e = Math.Max(p.Y, e);
        }
      }
      sp.m_yRange = new Interval(s, e);
      return sp;
    }

    /// <summary>
    /// Divides the curve into round(length/segmentLen) equal-length pieces, with at least one.
    /// Math.Round rounds halves to even, so length 5 with segmentLen 2 gives 2 pieces and 3 points.
    /// </summary>
    static PolylineCurve ConvertCurveToPolyline(Curve curve, double segmentLen)
    {
      var length = curve.GetLength();
      var count = Math.Max(1, (int)(Math.Round(length / segmentLen)));
      curve.DivideByCount(count, true, out var pos);
      var lst = new List<Point3d>(pos);
      // For a closed curve the division points do not repeat the start, so the end point is added
      // to close the polyline.
      if (curve.IsClosed)
        lst.Add(curve.PointAtEnd);
      return new PolylineCurve(lst);
    }

    /// <summary>
    /// One polyline point, identified by polyline and point index, plus the point FindHolesInfo
    /// paired with it, if any.
    /// </summary>
    public class HoleInfo
    {
      public Point3d Location;
      public int PolylineIdx = -1;
      public int PointIdx = -1;

      /// <summary>
      /// The vector from the paired point to this one; when NearbyNextTrait is set, the pair lies
      /// one repeat further along X.
      /// </summary>
      public Vector3d NearbyOffset;
      public int NearbyPolylineIdx = -1;

      public int NearbyPointIdx = -1;
      public bool NearbyNextTrait;

      public bool HasNearby 
      { get
        {
          return NearbyPolylineIdx != -1 && NearbyPointIdx != -1;
        }
      }

      /// <summary>
      /// True when there is no pair, when the pair is on another polyline, or when this point's
      /// index is lower than its pair's on the same polyline.
      /// </summary>
      public bool FirstNearby
      {
        get
        {
          return !HasNearby || PolylineIdx != NearbyPolylineIdx || PointIdx < NearbyPointIdx;
        }
      }
    }

    public class HolesPolylineInfo
    {
      public List<HoleInfo> m_holesInfo = new List<HoleInfo>();
    }

    /// <summary>
    /// Compares each point with every point gathered so far, first directly and then with the
    /// earlier point shifted one shapeLength along +X, and takes the first match in insertion
    /// order. The tolerance is 2.5 × radius; e.g. radius 0.2 gives 0.5. Returns one entry per input
    /// polyline, in input order.
    /// </summary>
    public static List<HolesPolylineInfo> FindHolesInfo(List<Polyline> polylines, double shapeLength, double radius)
    {
      List<HolesPolylineInfo> ret = new List<HolesPolylineInfo>();
      double tol = 2.5*radius;
      List<HoleInfo> holes = new List<HoleInfo>();

      for (int j = 0; j < polylines.Count; j++)
      {
        Polyline poly = polylines[j];
        HolesPolylineInfo info = new HolesPolylineInfo();
        ret.Add(info);
        for (int i = 0; i < poly.Count; i++)
        {
          Point3d pt = poly[i];
          HoleInfo neighbour = null;
          Vector3d offset = Vector3d.Unset;
          // The direct geometric comparison is bad because it has to test all holes against each others... anyway we don't have the tolereances between my polylines so we can revisit this if necessary
          bool nextStitch = false;
          foreach (var item in holes)
          {
            var vec = pt - item.Location;
            if (vec.Length < tol)
            {
              neighbour = item;
              offset = vec;
              break;
            }

            vec = pt - (item.Location + shapeLength * Vector3d.XAxis);

            if (vec.Length < tol)
            {
              neighbour = item;
              offset = vec;
              nextStitch = true;
              break;
            }
          }

          var h = new HoleInfo()
          {
            Location = pt,
            PolylineIdx = j,
            PointIdx = i
          };
          if (neighbour != null)
          {
            h.NearbyPolylineIdx = neighbour.PolylineIdx;
            h.NearbyPointIdx = neighbour.PointIdx;
            h.NearbyOffset = offset;
            h.NearbyNextTrait = nextStitch;

            // The back-link replaces any earlier pairing of the neighbour, and its NearbyNextTrait
            // is not changed.
            neighbour.NearbyPolylineIdx = h.PolylineIdx;
            neighbour.NearbyPointIdx = h.PointIdx;
            neighbour.NearbyOffset = -offset;

          }
          holes.Add(h);
          info.m_holesInfo.Add(h);
        }
      }

      return ret;
    }

    private string m_name;

    public string Name
    {
      get { return m_name; }
      set { m_name = value; }
    }

    EType m_type;

    List<double> m_data = new List<double>();
    public List<double> Data
    {
      get { return m_data; }
      set { m_data = value; }
    }

    List<Polyline> m_polylines;

    public List<Polyline> ShapeCurves
    {
      get { return m_polylines; }
      set { m_polylines = value; }
    }

    double m_shapeLength;

    /// <summary>
    /// Linear: the sum of absolute values, so {3, -0.25, 1, -0.25} gives 4.5. Shape: the stored
    /// repeat length. The setter only changes the stored shape length, which linear patterns do not
    /// use.
    /// </summary>
    public double Length
    {
      get
      {
        if (m_type == EType.Linear)
        {
          double ret = 0;
          foreach (var item in m_data)
          {
            ret += Math.Abs(item);
          }
          return ret;
        }
        return m_shapeLength;
      }
      set { m_shapeLength = value; }
    }

    Interval m_yRange = Interval.Unset;

    /// <summary>
    /// Linear patterns report zero height.
    /// </summary>
    public Interval HeightRange
    {
      get
      {
        if (m_type == EType.Linear)
          return new Interval(0, 0);
        return m_yRange;
      }
      set { m_yRange = value; }
    }

    const string NameKey = "stitchpattern.name";
    const string TypeKey = "stitchpattern.type";
    const string DataKey = "stitchpattern.data";
    const string PolylineNumberKey = "stitchpattern.polylinecount";
    const string ShapeLengthKey = "stitchpattern.shapelength";
    const string YRangeKey = "stitchpattern.yrange";
    const string PolilynePrefix = "stitchpattern.polyline_";

    /// <summary>
    /// The repeat length, Y range and polylines are restored only when the stored polyline count is
    /// non-zero, in line with Write, which stores them only when polylines exist.
    /// </summary>
    internal void Read(ArchivableDictionary dict)
    {
      m_name = dict.GetString(NameKey);
      m_type = dict.GetEnumValue<EType>(TypeKey);
      m_data = new List<double>(dict[DataKey] as double[]);
      var polyCount = dict.GetInteger(PolylineNumberKey);
      if (polyCount != 0)
      {
        m_shapeLength = dict.GetDouble(ShapeLengthKey);
        m_yRange = (Interval)dict[YRangeKey];

        m_polylines = new List<Polyline>();
        for (int i = 0; i < polyCount; i++)
        {
          var poly = (PolylineCurve)dict[PolilynePrefix + i.ToString()];
          m_polylines.Add(poly.ToPolyline());
        }
      }
    }

    /// <summary>
    /// Polylines are stored as PolylineCurve under keys numbered 0 to count-1, which Read rebuilds
    /// in the same order.
    /// </summary>
    public void Write(ArchivableDictionary dict)
    {
      dict.Set(NameKey, m_name);
      dict.SetEnumValue<EType>(TypeKey, m_type);
      dict.Set(DataKey, m_data);
      if (m_polylines == null)
        dict.Set(PolylineNumberKey, 0);
      else
      {
        dict.Set(PolylineNumberKey, m_polylines.Count);
        dict.Set(ShapeLengthKey, m_shapeLength);
        dict.Set(YRangeKey, m_yRange);

        for (int i = 0; i < m_polylines.Count; i++)
        {
          var poly = m_polylines[i];
          dict.Set(PolilynePrefix + i.ToString(), poly.ToPolylineCurve());
        }
      }
    }

    /// <summary>
    /// Scales by the larger of model-width/view-width and height/view-height, so three repeats fit
    /// both ways; ratio is model units per pixel. funcConverter turns model coordinates into pixel
    /// points, flips y, rounds half away from zero and shifts by 2 pixels.
    /// </summary>
    public void Draw(Graphics gfx, RectangleF viewRect, Color lineColor, bool showWhiteBackground = false)
    {
      var pen = new Pen(lineColor, 2);
      double width = this.Length * 3;
      double height = this.HeightRange.Length;

      double ratioWidth = width / viewRect.Width;
      double ratioHeight = height / viewRect.Height;
      float ratio = (float)Math.Max(ratioWidth, ratioHeight);

      float finalWidth = ratio * viewRect.Width;
      float finalHeight = ratio * viewRect.Height;
      Func<float, float, Eto.Drawing.Point> funcConverter = (x, y) =>
       {
         x = (x - viewRect.Left) / ratio;
         y = viewRect.Height + (viewRect.Top - y) / ratio;
         x = x < 0 ? x - 0.5f : x + 0.5f;
         y = y < 0 ? y - 0.5f : y + 0.5f;
         return new Eto.Drawing.Point((Int32)x + 2, (Int32)y + 2);
       };

      var vr2 = viewRect;
      // The optional background covers 10% more width and twice the height of viewRect.
      vr2.Width *= 1.1f;
      vr2.Height *= 2;

      if (showWhiteBackground)
        gfx.FillRectangle(Brushes.White, vr2);

      for (int i = 0; i < 3; i++)
      {

        // currX centres the three repeats in the scaled width and moves one Length per repeat.
        float currX = (float)((finalWidth - width) / 2) + i * (float)this.Length;
        float currY = (float)((finalHeight - height - HeightRange.Min) / 2);
        if (this.StitchingType == EType.Linear)
        {
          foreach (var item in this.Data)
          {
            float v = currX + (Single)Math.Abs(item);
            if (item > 0)
            {
              // Each positive length is inset by ratio, one pixel in model units, at both ends, so
              // adjacent stitches stay visibly apart; negative lengths only advance currX.
              gfx.DrawLine(pen, funcConverter(currX + ratio, currY), funcConverter(v - ratio, currY));
            }
            currX = v;
          }
        }
        else
        {
          // Every polyline segment is drawn offset by the current repeat's currX and currY.
          foreach (var item in ShapeCurves)
          {
            for (int k = 0; k < item.SegmentCount; k++)
            {
              var seg = item.SegmentAt(k);
              gfx.DrawLine(pen, funcConverter(currX + (Single)seg.FromX, currY + (Single)seg.FromY), funcConverter(currX + (Single)seg.ToX, currY + (Single)seg.ToY));
            }
          }
        }
      }
    }

    public EType StitchingType
    {
      get { return m_type; }
      set { m_type = value; }
    }



  }
}
