/*
 * Builds the 2D cross-section of a lace in the XY plane, centred on the origin, from the profile
 * settings in LaceCreationData. Lace.CreateFromData maps the profile type to one setter, and each
 * setter fills both the main and the flipped section and sets whether the profile can fold. A
 * section must be set before GetSectionPolyline is used, because it returns null while either
 * curve is missing; it also turns clockwise curves counter-clockwise in place. Read and Write
 * store the id, both curves and the foldable flag in an ArchivableDictionary under matching keys.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Collections;

namespace Callavo    
{
  /// <summary>
  /// Profile settings read by Lace.CreateFromData; ThicknessLaces predicts the height of the
  /// profile those settings produce.
  /// </summary>
  public class LaceCreationData
  {
    public enum ETypeProfile
    {
      Round,
      Flat,
      Square,
      Stitched,
      FlatZero,
      User
    }

    public ETypeProfile TypeProfile;
    public double Thickness = 1.0;
    public double Width = 2.0;
    public int ExtremitiesIndex;
    public bool JointPieces = false;
    public bool PiecesInContraints = true;


    public bool ConvertToSubD = false;

    // Lace profile
    public Polyline UserProfile;

    // Geometry under it
    public Dictionary<Guid, GeometryBase> Supports = new Dictionary<Guid, GeometryBase>();

    /// <summary>
    /// Gives the Y extent of the section CreateFromData builds from the same settings. Round and
    /// Square use Width as the diameter or side, and Stitched uses a circle of radius Width/3, so
    /// its height is two thirds of Width while Thickness stays within that diameter. A User type
    /// with no profile leaves the switch through break and yields 0.0.
    /// </summary>
    public double ThicknessLaces
    {
      get
      {
        switch (TypeProfile)
        {
          case ETypeProfile.Flat:
            return this.Thickness;
          case ETypeProfile.Round:
          case ETypeProfile.Square:
            return this.Width;
          case ETypeProfile.Stitched:
            // Example: Width 3 gives 2.0, the diameter of the radius-1 circle SetStitchedSection
            // draws.
            return 2.0 / 3.0 * this.Width;
          case ETypeProfile.FlatZero:
            return 0;
          case ETypeProfile.User:
            if (UserProfile != null)
            {
              var bb = new PolylineCurve(UserProfile).GetBoundingBox(true);
              return bb.Diagonal.Y;
            }
            break;
          default:
            return this.Thickness;
        }

        return 0.0;
      }
    }
  }

  /// <summary>
  /// Holds one profile in two forms: m_section for a sign normal of +1 and m_flippedSection for -1.
  /// </summary>
  public class Lace
  {
    // The id of the object bind to this lace
    protected Guid m_lacesObjectId = Guid.Empty;
    private Curve m_section;
    private Curve m_flippedSection;
    /// <summary>
    /// True only for flat profiles that are more than twice as wide as they are tall, and always
    /// for the zero-height flat profile.
    /// </summary>
    private bool m_profileFoldable;

    public Guid ObjectId => m_lacesObjectId;
    public Curve Section { get => m_section; }
    /// <summary>
    /// Y extent of the stored section, for example 2r for a round section and 0 for the flat-zero
    /// line; 0 also when no section is set.
    /// </summary>
    public double Thickness
    {
      get
      {
        if(m_section != null)
        {
          var bb = m_section.GetBoundingBox(true);
          return bb.Diagonal.Y;
        }
        return 0.0;
      }
    }

    public bool IsProfileFoldable => m_profileFoldable;

    public Lace() { }

    /// <summary>
    /// For Round, Flat, Square and FlatZero, a non-positive Width or Thickness makes the setter do
    /// nothing, so the returned Lace keeps a null section and GetSectionPolyline later returns
    /// null.
    /// </summary>
    public static Lace CreateFromData(LaceCreationData data)
    {
      Lace l = new Lace();
      switch (data.TypeProfile)
      {
        case LaceCreationData.ETypeProfile.Round:
          l.SetRoundSection(data.Width / 2.0);
          break;
        case LaceCreationData.ETypeProfile.Flat:
          l.SetFlatSection(data.Width, data.Thickness);
          break;
        case LaceCreationData.ETypeProfile.Square:
          l.SetSquaredSection(data.Width);
          break;
        case LaceCreationData.ETypeProfile.Stitched:
          // Width is split in three: the circle radius and the flat strip length each take one
          // third, and Thickness becomes the strip height.
          l.SetStitchedSection(data.Width / 3.0, data.Width / 3.0, data.Thickness, false);
          break;
        case LaceCreationData.ETypeProfile.FlatZero:
          l.SetFlatZero(data.Width);
          break;
        case LaceCreationData.ETypeProfile.User:
          l.SetUserSection(data.UserProfile);
          break;
      }
      
      return l;
    }

    public void SetRoundSection(double radius)
    {
      if (radius > 0.0)
      {
        // Both circles have radius r around the origin; the main one starts at the bottom point
        // and the flipped one at the top point, each heading along +X, so they run in opposite
        // directions.
        m_section = new ArcCurve(new Circle(new Point3d(0.0, -radius, 0.0), Vector3d.XAxis, new Point3d(0.0, radius, 0.0)));
        m_flippedSection = new ArcCurve(new Circle(new Point3d(0.0, radius, 0.0), Vector3d.XAxis, new Point3d(0.0, -radius, 0.0)));
        m_profileFoldable = false;
      }
    }

    public void SetFlatSection(double width, double height)
    {
      if (width > 0.0 && height > 0.0)
      {
        Point3d[] pts = GetFlatSectionPoints(width, height, 1);
        m_section = new PolylineCurve(pts);

        Point3d[] pts2 = GetFlatSectionPoints(width, height, -1);
        m_flippedSection = new PolylineCurve(pts2);

        // Example: width 4, height 1 is foldable; width 2, height 1 is not, since 2 is not greater
        // than 2.
        m_profileFoldable = width > 2.0 * height;
      }
    }

    public void SetFlatZero(double width)
    {
      if (width > 0.0)
      {
        Point3d[] pts = GetFlatSectionPoints(width, 0, 1);
        m_section = new PolylineCurve(pts);

        Point3d[] pts2 = GetFlatSectionPoints(width, 0, -1);
        m_flippedSection = new PolylineCurve(pts2);

        m_profileFoldable = true;
      }
    }

    /// <summary>
    /// signNormal +1 or -1 swaps every coordinate's sign, which turns the outline by 180 degrees
    /// without changing its winding; a negative height falls through both branches and returns
    /// null.
    /// </summary>
    private Point3d[] GetFlatSectionPoints(double width, double height, int signNormal)
    {
      Point3d[] pts = null;
      if (height > 0)
      {
        // For signNormal 1 the closed outline starts at the bottom middle and runs right, up, left
        // and back counter-clockwise; for -1 it starts at the top middle.
        pts = new Point3d[] { new Point3d(0.0, -signNormal * height / 2.0, 0.0), new Point3d(signNormal * width / 2.0, -signNormal * height / 2.0, 0.0), new Point3d(signNormal * width / 2.0, signNormal * height / 2.0, 0.0),
                                new Point3d(0.0, signNormal * height / 2.0, 0.0), new Point3d(-signNormal * width / 2.0, signNormal * height / 2.0, 0.0), new Point3d(-signNormal * width / 2.0, -signNormal * height / 2.0, 0.0),
                                new Point3d(0.0, -signNormal * height / 2.0, 0.0) };
      }
      else if (height == 0.0)
      {
        // Zero height gives an open three-point line along X through the origin rather than a
        // closed outline.
        pts = new Point3d[] { new Point3d(signNormal * width / 2.0, 0.0, 0.0), new Point3d(0.0, 0.0, 0.0), new Point3d(-signNormal * width / 2.0, 0.0, 0.0) };
      }

      return pts;
    }

    public void SetSquaredSection(double side)
    {
      if (side > 0)
      {
        Point3d[] pts = null;
        // Counter-clockwise square from the lower-left corner, listing each corner twice in
        // succession and ending on the start point.
        pts = new Point3d[] {new Point3d(-side / 2.0, -side / 2.0, 0.0), new Point3d(-side / 2.0, -side / 2.0, 0.0), new Point3d(side / 2.0, -side / 2.0, 0.0),
          new Point3d(side / 2.0, -side / 2.0, 0.0), new Point3d(side / 2.0, side / 2.0, 0.0), new Point3d(side / 2.0, side / 2.0, 0.0), new Point3d(-side / 2.0, side / 2.0, 0.0),
          new Point3d(-side / 2.0, side / 2.0, 0.0), new Point3d(-side / 2.0, -side / 2.0, 0.0), new Point3d(-side / 2.0, -side / 2.0, 0.0)
        };

        PolylineCurve pc = new PolylineCurve(pts);
        m_section = pc;
        // Both fields hold one instance, so reversing one in GetSectionPolyline also reverses the
        // other.
        m_flippedSection = pc;
        m_profileFoldable = false;
      }
    }

    public void SetStitchedSection(double radius, double stitchedSideWidth, double stitchedSideHeight, bool sideOnRight = false)
    {
      // A half-angle where the flat strip meets the circle; when stitchedSideHeight exceeds
      // 2*radius, the ratio is capped at 1 so the flat strip meets the centre.
      double a = Math.Asin(Math.Min(1.0, stitchedSideHeight / (2.0 * radius)));
      // Example: radius 1 and height 1.2 give a = asin(0.6), stripJoinX = 0.8, and with a side
      // width of 1 the strip reaches x = -1.8.
      double stripJoinX = radius * Math.Cos(a);
      double stichedWidth = stitchedSideWidth + stripJoinX;

      // Circle points are taken every 30 degrees starting at angle pi (the leftmost point) and
      // going counter-clockwise.
      int nbPts = 12;
      double da = 2.0 * Math.PI / nbPts;


      // First pts
      List<Point3d> ptsList = new List<Point3d>() { new Point3d(-stichedWidth, -stitchedSideHeight/2.0, 0.0),  new Point3d(-stripJoinX, -stitchedSideHeight / 2.0, 0.0) };

      for (int i = 0; i < nbPts; i++)
      {
        double alpha = da * i + Math.PI;
        double dx = radius * Math.Cos(alpha);
        double dy = radius * Math.Sin(alpha);

        // Drops circle points left of the strip joint; with stripJoinX 0.8 the points at 150, 180
        // and 210 degrees go and nine of the twelve remain, giving 15 points in all.
        if (dx < -stripJoinX)
          continue;

        Point3d p = new Point3d(dx, dy, 0.0);
        ptsList.Add(p);
      }

      ptsList.Add(new Point3d(-stripJoinX, stitchedSideHeight/2.0, 0.0));
      ptsList.Add(new Point3d(-stichedWidth, stitchedSideHeight / 2.0, 0.0));
      // The strip's outer top corner is added twice before the final point closes the outline at
      // the strip's outer bottom corner.
      ptsList.Add(new Point3d(-stichedWidth, stitchedSideHeight / 2.0, 0.0));
      ptsList.Add(new Point3d(-stichedWidth, -stitchedSideHeight / 2.0, 0.0));

      // Mirroring in X reverses the winding; GetSectionPolyline turns the result back to
      // counter-clockwise when asked for it.
      if (sideOnRight)
      {
        for (int i = 0; i < ptsList.Count; i++)
        {
          ptsList[i] = new Point3d(-ptsList[i].X, ptsList[i].Y, 0.0);
        }
      }

      PolylineCurve pc = new PolylineCurve(ptsList);

      m_section = pc;
      m_flippedSection = pc;
      m_profileFoldable = false;
    }

    /// <summary>
    /// Replaces the main section and the flipped section with the same curve; the foldable flag
    /// keeps its previous value.
    /// </summary>
    public bool SetSection(Curve section)
    {
      if (section != null && section.IsClosed && section.IsValid)
      {
        m_section = section;
        m_flippedSection = section;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the stored polyline instance itself when the chosen section already is one, so
    /// callers share it with the lace; other curves are approximated by a new polyline.
    /// </summary>
    internal PolylineCurve GetSectionPolyline(double signNormal = 1.0)
    {
      if (m_section == null || m_flippedSection == null)
        return null;

      // These reversals change the stored curves permanently; when both fields hold one instance
      // the second check sees the curve already reversed.
      if (m_section.ClosedCurveOrientation() == CurveOrientation.Clockwise)
        m_section.Reverse();

      if (m_flippedSection.ClosedCurveOrientation() == CurveOrientation.Clockwise)
        m_flippedSection.Reverse();

      if (signNormal == 1.0 && m_section is PolylineCurve)
        return m_section as PolylineCurve;
      if(signNormal == -1.0 && m_flippedSection is PolylineCurve)
        return m_flippedSection as PolylineCurve;

      // Any signNormal other than exactly 1.0 uses the flipped section here; the longest segment
      // allowed is the profile's bounding-box diagonal.
      var bb = m_section.GetBoundingBox(true);
      // No minimum edge length is imposed, so small profiles keep enough segments.
      var pc = signNormal == 1.0 ? m_section.ToPolyline(0.01, 0.1, 0.0, bb.Diagonal.Length) : m_flippedSection.ToPolyline(0.01, 0.1, 0.0, bb.Diagonal.Length);

      return pc;
    }

    /// <summary>
    /// Two separate curves are built from the polyline, so reversing one leaves the other
    /// untouched.
    /// </summary>
    public void SetUserSection(Polyline pl)
    {
      m_section = new PolylineCurve(pl);
      m_flippedSection = new PolylineCurve(pl);
      m_profileFoldable = false;
    }

    /// <summary>
    /// Missing keys give Guid.Empty, null curves and a non-foldable profile; a stored value that is
    /// not a Curve also becomes null.
    /// </summary>
    internal void Read(Rhino.Collections.ArchivableDictionary dict)
    {
      m_lacesObjectId = dict.GetGuid("objectId", Guid.Empty);
      m_section = dict.TryGetValue("section", out object section) ? section as Curve : null;
      m_flippedSection = dict.TryGetValue("flippedSection", out object flipped) ? flipped as Curve : null;
      m_profileFoldable = dict.GetBool("foldable", false);
    }

    /// <summary>
    /// Null curves are left out, which Read turns back into null.
    /// </summary>
    internal void Write(Rhino.Collections.ArchivableDictionary dict)
    {
      dict.Set("objectId", m_lacesObjectId);
      if (m_section != null)
        dict.Set("section", m_section);
      if (m_flippedSection != null)
        dict.Set("flippedSection", m_flippedSection);
      dict.Set("foldable", m_profileFoldable);
    }
  }
}
