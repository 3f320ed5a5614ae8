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

namespace Callavo
{
  /// <summary>
  /// Basic class which defines a lace shape, to be used along a path and with different types
  /// of constraints.
  /// </summary>
  public class Lace
  {
    /// <summary>
    /// Defines the cross-section profile, plus a flipped copy used when the lace's normal sign is
    /// -1.
    /// </summary>
    protected Guid m_lacesObjectId = Guid.Empty;

    private Curve m_section;
    private Curve m_flippedSection;
    private bool m_profileFoldable; // the lace can fold upon itself.

    public Guid ObjectId
    {
      get
      {
        return m_lacesObjectId;
      }
    }

    public Curve Section
    {
      get
      {
        return m_section;
      }
    }

    public double Thickness
    {
      get
      {
        if (m_section != null)
          return m_section.GetBoundingBox(true).Diagonal.Y;
        return 0;
      }
    }
    public bool IsProfileFoldable
    {
      get
      {
        return m_profileFoldable;
      }
    }

    public Lace()
    {
    }

    /// <summary>
    /// Try to create a lace from data
    /// </summary>
    public static Lace CreateFromData(LaceCreationData data)
    {
      Lace lace = new Lace();

      switch (data.TypeProfile)
      {
        case LaceCreationData.ETypeProfile.Round:
          lace.SetRoundSection(data.Width / 2);
          break;
        case LaceCreationData.ETypeProfile.Flat:
          lace.SetFlatSection(data.Width, data.Thickness);
          break;
        case LaceCreationData.ETypeProfile.Square:
          lace.SetSquaredSection(data.Width);
          break;
        case LaceCreationData.ETypeProfile.Stitched:
          // Radius and side width are both Width/3, so the stitched height equals the round part's
          // diameter, 2·Width/3.
          lace.SetStitchedSection(data.Width / 3, data.Width / 3, data.Thickness); //2*Width/3
          break;
        case LaceCreationData.ETypeProfile.FlatZero:
          lace.SetFlatZero(data.Width);
          break;
        case LaceCreationData.ETypeProfile.User:
          lace.SetUserSection(data.UserProfile);
          break;
      }

      return lace;
    }

    /// <summary>
    /// Initialize a circle based section with a given radius 
    /// </summary>
    public void SetRoundSection(double radius)
    {
      if (radius > 0.0)
      {
        m_section = new ArcCurve(new Circle(new Point3d(0, -radius, 0), Vector3d.XAxis, new Point3d(0, radius, 0)));
        m_flippedSection = new ArcCurve(new Circle(new Point3d(0, radius, 0), Vector3d.XAxis, new Point3d(0, -radius, 0)));
        m_profileFoldable = false;
      }
    }
    /// <summary>
    /// Initialize a rectangular section with a given width and height
    /// </summary>
    public void SetFlatSection(double width, double height)
    {
      if (width > 0.0 && height > 0.0)
      {
        Point3d[] points = GetFlatSectionPoints(width, height, 1);
        m_section = new PolylineCurve(points);

        Point3d[] pointsB = GetFlatSectionPoints(width, height, -1);
        m_flippedSection = new PolylineCurve(pointsB);
        // A flat section is treated as foldable only when it is more than twice as wide as it is
        // thick.
        m_profileFoldable = width > 2 * height;
      }
    }
    /// <summary>
    /// Initialize a flat zero section (degenerated rectangle) with a given width and height zero
    /// </summary>
    public void SetFlatZero(double width)
    {
      if (width > 0.0)
      {
        Point3d[] points = GetFlatSectionPoints(width, 0.0, 1);
        m_section = new PolylineCurve(points);

        Point3d[] pointsB = GetFlatSectionPoints(width, 0.0, -1);
        m_flippedSection = new PolylineCurve(pointsB);
        m_profileFoldable = true;
      }
    }
    private Point3d[] GetFlatSectionPoints (double width, double height, int signNormal)
    {
      Point3d[] points = null;

      if (height > 0.0)
      {
        // The outline starts and ends at the bottom-middle point, so the polyline is closed.
        // signNormal = -1 rotates the outline by 180 degrees to give the flipped section.
        points = new Point3d[]
        {
          new Point3d(0, -signNormal * height / 2, 0),
          new Point3d(signNormal * width / 2, -signNormal * height / 2, 0),
          new Point3d(signNormal * width / 2, signNormal * height / 2, 0),
          new Point3d(0, signNormal * height / 2, 0),
          new Point3d(-signNormal * width / 2, signNormal * height / 2, 0),
          new Point3d(-signNormal * width / 2, -signNormal * height / 2, 0),
          new Point3d(0, -signNormal * height / 2, 0),
        };
      }
      else if (height == 0.0)
      {
        // A zero height gives an open three-point line, not a closed outline. A negative height
        // gives null points.
        points = new Point3d[]
        {
          new Point3d(signNormal * width / 2, 0, 0),
          new Point3d(0, 0, 0),
          new Point3d(-signNormal * width / 2, 0, 0),
        };
      }
      return points;
    }

    /// <summary>
    /// Initialize a square shaped section with a given side dimension
    /// </summary>
    public void SetSquaredSection(double side)
    {
      if (side > 0.0)
      {
        // Each corner is repeated, probably to keep sharp edges when the section is swept or
        // subdivided.
        PolylineCurve pl = new PolylineCurve(new Point3d[]
        {
          new Point3d(-side/2, -side/2, 0),
          new Point3d(-side/2, -side/2, 0),
          new Point3d(side/2, -side/2, 0),
          new Point3d(side/2, -side/2, 0),
          new Point3d(side/2, side/2, 0),
          new Point3d(side/2, side/2, 0),
          new Point3d(-side/2, side/2, 0),
          new Point3d(-side/2, side/2, 0),
          new Point3d(-side/2, -side/2, 0),
          new Point3d(-side/2, -side/2, 0)
        });
        m_section = pl;
        m_flippedSection = pl;
        m_profileFoldable = false;
      }
    }

    /// <summary>
    /// Initialize a stitched section (LACE-UP)
    /// </summary>
    public void SetStitchedSection(double radius, double stitchedSideWidth, double stitchedSideHeight, bool sideOnRight = false)
    {
      // Where the flat side of half-height h meets the circle: x = r·cos(asin(h/2r)). When
      // stitchedSideHeight exceeds 2·radius, the ratio is capped at 1 so the flat side meets the centre.
      double a = Math.Asin(Math.Min(1.0, stitchedSideHeight / (2 * radius)));
      double dx = radius * Math.Cos(a);
      int nbArcPoints = 12;
      double dt = 2 * Math.PI / nbArcPoints;
      double t1 = stitchedSideWidth + dx;

      var pts = new List<Point3d>();
      pts.Add(new Point3d(-t1, -stitchedSideHeight/2, 0));
      pts.Add(new Point3d(-dx, -stitchedSideHeight/2, 0));

      for (int i = 0; i < nbArcPoints; i++)
      {
        var t = dt * i + Math.PI;
        double x = radius * Math.Cos(t);
        double z = radius * Math.Sin(t);
        // Keeps only the arc on the far side of the flat strip, so the circle and the rectangle
        // join without overlapping.
        if (x < -dx)
        {
          continue;
        }
        var pt = new Point3d(x, z, 0);
        pts.Add(pt);
      }

      pts.Add(new Point3d(-dx, stitchedSideHeight/2, 0));
      pts.Add(new Point3d(-t1, stitchedSideHeight / 2, 0));
      pts.Add(new Point3d(-t1, stitchedSideHeight / 2, 0));
      pts.Add(new Point3d(-t1, -stitchedSideHeight / 2, 0));

      if (sideOnRight)
      {
        for (int i = 0; i < pts.Count; i++)
        {
          pts[i] = new Point3d(-pts[i].X, pts[i].Y, 0);
        }
      }
      PolylineCurve pl = new PolylineCurve(pts);
      m_section = pl;
      m_flippedSection = pl;
      m_profileFoldable = false;
    }

    /// <summary>
    /// Set a section directly from a closed curve
    /// </summary>
    public bool SetSection(Curve section)
    {
      // The flipped section uses the same curve as the section.
      if ((section != null) && section.IsClosed && section.IsValid)
      {
        m_section = section;
        m_flippedSection = section;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Normalizes both profiles to counter-clockwise in place before returning them. Polyline
    /// sections are returned by reference, so callers share the stored curve.
    /// </summary>
    internal PolylineCurve GetSectionPolyline(double signNormal = 1.0)
    {
      if ((m_section == null) || (m_flippedSection == null)) return null;

      if (m_section.ClosedCurveOrientation() == CurveOrientation.Clockwise) m_section.Reverse();
      if (m_flippedSection.ClosedCurveOrientation() == CurveOrientation.Clockwise) m_flippedSection.Reverse();

      if ((signNormal == 1.0) && (m_section is PolylineCurve)) return m_section as PolylineCurve;
      if ((signNormal == -1.0) && (m_flippedSection is PolylineCurve)) return m_flippedSection as PolylineCurve;

      var bbox = m_section.GetBoundingBox(true);
      // maxAngle is the smaller box side, capped at 0.5. No minimum edge length is imposed, so
      // small sections keep enough segments.
      double maxAngle = System.Math.Min(System.Math.Min(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y), 0.5);

      if (signNormal != 1.0) return m_flippedSection.ToPolyline(0.01, 0.1, 0.0, bbox.Diagonal.Length);
      return m_section.ToPolyline(0.01, 0.1, 0.0, bbox.Diagonal.Length);
    }

    /// <summary>
    /// Set a section directly from a polyline
    /// </summary>
    public void SetUserSection(Polyline pl)
    {
      m_section = new PolylineCurve(pl);
      m_flippedSection = new PolylineCurve(pl);
      m_profileFoldable = false;
    }
  }
}
