/*
 * Builds the free ends of a lace and keeps the per-document lace collections. LacesExtremity takes
 * the first or last LacePiece and copies that side's plane, shrink, fold angle and constraint. It
 * then draws an end curve by end type (open, inside, tied) and samples that curve into
 * LacesSampleInfo frames. BuildObjects3d passes those frames to LacePieceBuilder to get the lace
 * mesh and places a cylinder aglet mesh at the last frame, so Build must succeed first.
 * LacesManager keeps one instance per document run, holding LacesObjects by integer ID with a
 * current one, and writes and reads them through ArchivableDictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.DocObjects;
using Rhino;

namespace Callavo
{
  /// <summary>
  /// Immutable extremity parameters
  /// </summary>
  public class LacesExtremity
  {
    /// <summary>
    /// How the end curve is drawn; Build returns false for Unset without drawing anything.
    /// </summary>
    public enum EEndType
    {
      Unset, Open, Inside, Tied,
    }

    private EEndType m_endType;
    private bool m_start; // if true it is the start else the end
    private bool m_hasAglets = true;
    private List<LacePiece> m_lacePieces;
    /// <summary>
    /// Also serves as the length unit for the control points in BuildOpened and BuildInside, and is
    /// passed to LacesSchemaBuilder for tied ends.
    /// </summary>
    private double m_dim = 2; // 2mm dimension width
    /// <summary>
    /// Rebuilt from scratch by each BuildSamplePoints call; BuildAglet and BuildObjects3d read its
    /// last entry.
    /// </summary>
    private List<LacesSampleInfo> m_samples = new List<LacesSampleInfo>();
    /// <summary>
    /// End curve. BuildInside and BuildTied assign it only while it is still null, so a second
    /// Build on the same instance keeps the first curve for those types.
    /// </summary>
    private Curve m_curve;
    /// <summary>
    /// Aglet cylinder radius; BuildObjects3d also divides it by the section size to get the last
    /// sample's shrink.
    /// </summary>
    private double m_agletsRadius = 0.7;
    /// <summary>
    /// Aglet length; BuildOpened trims this much off the curve end, and BuildTied uses it or an
    /// eighth of it as the cut.
    /// </summary>
    private double m_agletsDim = 5;
    private LacesConstraint m_constraint;
    private bool m_foldable;
    /// <summary>
    /// Every distinct surface from both constraints of every piece; only tied ends snap samples
    /// onto them.
    /// </summary>
    private List<GeometryBase> m_supports;
    private Lace m_lace;

    /// <summary>
    /// Plane of the chosen end (start or end plane of the outer piece); seeds the first frame and
    /// the curve's first control point.
    /// </summary>
    private Plane m_startPlane;

    /// <summary>
    /// Extremity type
    /// </summary>
    public EEndType EndType { get { return m_endType; } set { m_endType = value; } }
    /// <summary>
    /// Resulting curve of the build procedure
    /// </summary>
    public Curve MainCurve { get { return m_curve; } }
    /// <summary>
    /// Given to the first sample only, and only when the end is foldable.
    /// </summary>
    public double StartFoldAngle { get; set; } = 0.0;
    public Vector2d Shrink { get; set; } = new Vector2d(1, 1);

    private GeometryBase m_object3d;
    private GeometryBase m_agletObject;
    /// <summary>
    /// Lace mesh and aglet mesh; either entry is null until BuildObjects3d has succeeded.
    /// </summary>
    public GeometryBase[] Objects3d { get { return new GeometryBase[] { m_object3d, m_agletObject }; } }

    /// <summary>
    /// Constructor
    /// </summary>
    public LacesExtremity(Lace lace)
    {
      // The lace supplies thickness and section polyline for meshing and half-thickness offsets.
      m_lace = lace;
    }
    /// <summary>
    /// Build the laces to start at underlying mesh position
    /// </summary>
    /// <param name="type">the ending type of the lace</param>
    public bool Build(bool start, List<LacePiece> lacePieces, EEndType type, bool foldable, bool hasAglets)
    {
      // An empty piece list leaves every field untouched.
      if (lacePieces.Count == 0)
        return false;

      m_hasAglets = hasAglets;

      m_lacePieces = lacePieces;

      m_endType = type;
      m_start = start;
      // The start end reads the first piece's start values; the other end reads the last piece's
      // end values.
      if (m_start)
      {
        LacePiece p = lacePieces[0];
        Shrink = p.StartShrink;
        StartFoldAngle = p.StartFoldedAngle;
        m_startPlane = p.StartPlane;
        m_constraint = p.StartConstraint;
      }
      else
      {
        LacePiece p = lacePieces[lacePieces.Count - 1];
        Shrink = p.EndShrink;
        StartFoldAngle = p.EndFoldedAngle;
        m_startPlane = p.EndPlane;
        m_constraint = p.EndConstraint;
      }

      // Gathers surfaces from both constraints of every piece; the set avoids adding the same
      // object twice.
      var eSuppIds = new HashSet<GeometryBase>();

      foreach (LacePiece p in lacePieces)
      {
        foreach (var go in p.StartConstraint.Surfaces.Values)
          eSuppIds.Add(go);
        foreach (var go in p.EndConstraint.Surfaces.Values)
          eSuppIds.Add(go);
      }

      m_supports = new List<GeometryBase>(eSuppIds);
      m_foldable = foldable;
      // Each end type draws its own curve; the value of the whole Build is that builder's result.
      switch (type)
      {
        case EEndType.Open: return BuildOpened();
        case EEndType.Inside: return BuildInside();
        case EEndType.Tied: return BuildTied();
        case EEndType.Unset: return false;
      }
      // Reached only for an enum value outside the four named members.
      return true;
    }
    /// <summary>
    /// Splits the end curve into frames about 2.5 apart and carries the frame normal from each
    /// sample to the next. It sets fold, torsion and shrink per end type, then marks the last frame
    /// as the aglet tip.
    /// </summary>
    private bool BuildSamplePoints()
    {
      if (m_curve == null)
        return false;

      m_samples.Clear();

      double clength = m_curve.GetLength();

      double delta = 2.5;

      // Rounds length/2.5 with a 0.49 bias. Example: length 10 gives 4.49, so 4 segments and 5
      // parameters including both ends. Length 1 gives 0, raised to 1 segment with 2 parameters.
      int numPoints = (int)(0.49 + clength / delta);
      numPoints = Math.Max(numPoints, 1);

      Vector3d lastNormal = m_startPlane.YAxis;

      var t = m_curve.DivideByCount(numPoints, true); ;
      if (t != null)
      {
        int halfPoint = t.Length / 2;
        for(int i =0; i < t.Length; i++)
        {
          Point3d pt = m_curve.PointAt(t[i]);
          Vector3d tangent = m_curve.TangentAt(t[i]);
          tangent.Unitize();
          // Builds the frame from the tangent and the previous normal, so its orientation follows
          // the curve without flipping between samples.
          Vector3d normalY = Vector3d.CrossProduct(tangent, lastNormal);
          normalY.Unitize();
          Vector3d normalZ = Vector3d.CrossProduct(normalY, tangent);

          LacesSampleInfo info = new LacesSampleInfo();

          // Tied ends skip the first sample and push every later one onto the nearest support,
          // lifted half the lace thickness along the support normal. Example: thickness 1.2 lifts
          // 0.6.
          if (m_endType == EEndType.Tied && i > 0)
          {
            Vector3d normal;
            var P = GetMinimumDistancePoint(m_supports, m_curve, pt, out normal);
            if (P != Point3d.Unset)
            {
              if (normal != Vector3d.Zero)
                normalZ = normal;

              pt = P + (m_lace.Thickness / 2) * normalZ;
              
            }
          }
          info.Plane = new Plane(pt, tangent, normalZ);
          info.Param_t = t[i];
          // Only the first frame takes the end's shrink and fold; tied ends fold the opposite way.
          if (i == 0)
          {
            info.Shrink = Shrink;
            if (m_foldable)
            {
              info.FoldAngle = StartFoldAngle;
              if (m_endType == EEndType.Tied)
                info.FoldAngle = -StartFoldAngle;
            }
          }

          // Foldable open ends crease around the middle. Example: 5 parameters give halfPoint 2,
          // so indices 1, 2, 3 get -30°, -45° and -30°.
          if (m_endType == EEndType.Open)
          {
            if (m_foldable)
            {
              if (i == halfPoint - 1 || i == halfPoint + 1)
              {
                info.FoldAngle = RhinoMath.ToRadians(-30);
              }
              else if (i == halfPoint)
              {
                info.FoldAngle = RhinoMath.ToRadians(-45);
              }
            }
          }
          else if (m_endType == EEndType.Inside)
          {
            // Inside ends twist 45° at the third sample and 90° from the fourth on; the start end
            // twists the opposite way.
            var sFact = m_start ? -1 : 1;
            if (i == 2)
            {
              info.TorsionAngle = RhinoMath.ToRadians(sFact * 45);
            }
            else if (i > 2)
            {
              info.TorsionAngle = RhinoMath.ToRadians(sFact * 90);
            }
          }
          else if (m_endType == EEndType.Tied)
          {
            // The first tied frame sits on the end plane with Y reversed, and X also reversed at
            // the start end.
            if (i == 0)
            {
              if (m_start)
                info.Plane = new Plane(m_startPlane.Origin, -m_startPlane.XAxis, -m_startPlane.YAxis);
              else
                info.Plane = new Plane(m_startPlane.Origin, m_startPlane.XAxis, -m_startPlane.YAxis);
            }
          }

          m_samples.Add(info);
          // The next frame is built from this frame's final normal, including any support normal
          // taken above.
          lastNormal = normalZ;
        }

        // The last frame is the aglet tip: half size with centroid kept and folded 75° when
        // foldable. BuildObjects3d may shrink it further.
        var last = m_samples.Last();
        if (m_foldable)
          last.FoldAngle = RhinoMath.ToRadians(75);

        last.Shrink = new Vector2d(0.5, 0.5);
        last.KeepCentroid = true;
      }

      return true;
    }

    /// <summary>
    /// Returns the support point nearest to pt, together with its surface normal. A candidate is
    /// skipped when it lies more than 0.5 from the curve. If none is accepted, pt comes back
    /// unchanged with a zero normal, so the caller offsets along its own frame normal instead.
    /// </summary>
    private Point3d GetMinimumDistancePoint(List<GeometryBase> supports, Curve crv, Point3d pt, out Vector3d normal)
    {
      Point3d res = Point3d.Unset;
      double dst = double.MaxValue;
      res = pt;
      normal = Vector3d.Zero;
      foreach (var s in supports)
      {
        double tol = 12000;

        Vector3d localNormal = Vector3d.Zero;
        Point3d P = Point3d.Unset;
        // Supports that are neither Mesh nor Brep leave P unset.
        if (s is Mesh mesh)
          mesh.ClosestPoint(pt, out P, out localNormal, tol);
        else if (s is Brep brep)
          brep.ClosestPoint(pt, out P, out _, out _, out _, tol, out localNormal);

        var testTol = 0.5;
        // Accepts only projections lying on the lace path. If the curve lookup itself fails, the
        // candidate is still compared by distance.
        if (crv.ClosestPoint(P, out var t))
        {
          if (crv.PointAt(t).DistanceTo(P) > testTol)
            continue;
        }

        var d = P.DistanceTo(pt); ;
        if (d < dst)
        {
          dst = d;
          res = P;
          normal = localNormal;
        }
      }
      return res;
    }

    /// <summary>
    /// Build the 3d object to be used in the intersection testing and eventually graphic display
    /// </summary>
    public bool BuildObjects3d()
    {
      // first shrink at 1x1 and build an array of sample points
      if (!BuildSamplePoints())
      {
        return false;
      }

      // Without a lace section these stay 0; maxDim 0 turns off the aglet shrink below, and
      // thickness 0 gives a zero mesh offset.
      double thickness = 0;
      double maxDim = 0;
      PolylineCurve section = null;

      if(m_lace !=null && m_lace.Section != null)
      {
        section = m_lace.GetSectionPolyline(1);
        thickness = m_lace.Thickness;
        var bb = section.GetBoundingBox(true);
        maxDim = Math.Max(bb.Diagonal.X, bb.Diagonal.Y);
      }

      // adapt last sample to aglet to fit to the lace sizes
      var lastSample = m_samples.Last(); 
      // Ratio of aglet radius to section size. Example: radius 0.7 with a 2-wide section gives
      // 0.35, below the 0.5 set earlier, so the tip shrinks to 0.35.
      var aglets_r = m_agletsRadius / maxDim;
      var shrink = lastSample.Shrink;
      if (lastSample != null && aglets_r < shrink.X && maxDim > 0)
      {
        lastSample.Shrink = new Vector2d(aglets_r, aglets_r);
      }

      // build the object surface
      double offset = -thickness;

      // The builder sweeps the section through the sample frames, offset by minus the lace
      // thickness.
      LacePieceBuilder builder = new LacePieceBuilder(offset, m_samples);

      var mesh = builder.Build(m_lace);
      if (mesh == null)
        return false;

      m_object3d = mesh;

      // A non-foldable lace caps the aglet at a third of its thickness. Example: thickness 1.5
      // gives radius 0.5 instead of 0.7.
      double r = m_agletsRadius;
      if (!m_foldable)
        r = Math.Min(m_agletsRadius, thickness / 3);

      m_agletObject = BuildAglet(r , m_agletsDim);

      return true;
    }

    /// <summary>
    /// Draws a hook from the end plane through the second gateway plane, then sideways and down. It
    /// cuts the hook where it first meets the constraint's first surface and shortens it by the
    /// aglet length.
    /// </summary>
    private bool BuildOpened()
    {
      var footPlane = m_startPlane;
      m_constraint.GetGateway(out var G, out var L, out var P);
      // Needs a gateway with at least two entries; index 1 is taken.
      var gCurve = G[1];
      var gPlane = P[1];
      var vX = footPlane.XAxis;
      var vY = footPlane.YAxis;

      // Mirrors the sideways direction at the start end.
      if (m_start)
        vX = -vX;

      // With m_dim 2 and d 6, the control points move +6 along X and -6 along Y, then -12 along Y,
      // -12 along world Z, and finally -30 along world Z.
      var d = 6.0;
      var f = 30;
      var controlPts = new List<Point3d>();
      controlPts.Add(footPlane.Origin);
      controlPts.Add(gPlane.Origin);
      controlPts.Add(controlPts[1] + (0.5 * d * m_dim * vX) - (0.5 * d * m_dim * vY));
      controlPts.Add(controlPts[2] - d * m_dim * vY);
      controlPts.Add(controlPts[3] - d * m_dim * Vector3d.ZAxis);
      controlPts.Add(controlPts[4] - f * Vector3d.ZAxis);

      var crv = Curve.CreateControlPointCurve(controlPts);

      // Only the first constraint surface is tested; without one the uncut curve is used.
      if(m_constraint.Surfaces.Count > 0)
      {
        var meshOrBrep = m_constraint.Surfaces.First().Value;
        m_curve = crv;

        var doc = Rhino.RhinoDoc.ActiveDoc;

        if (meshOrBrep is Mesh m)
        {
          // DIRTY! AS RhinoCommon cannot intersect nitive graphwire curve
          var polyline = crv.ToPolyline(doc.ModelAbsoluteTolerance,
            doc.ModelAngleToleranceRadians, 5, 0);

          // Hits are found on a polyline copy and mapped back to curve parameters. A hit at the
          // polyline start (parameter up to 0.001) is skipped so the curve is not cut at its own
          // origin.
          var casted = Rhino.Geometry.Intersect.Intersection.MeshPolyline(m, polyline, out var _);
          if (casted != null)
          {
            foreach (var pt in casted)
            {
              if (polyline.ClosestPoint(pt, out var polyParam))
              {
                if (polyParam > 0.001)
                {
                  var closestBefore = polyline.PointAt(polyParam);
                  if (crv.ClosestPoint(closestBefore, out double t))
                  if (Math.Abs(t - crv.Domain.Min) > 0.001)
                  {
                    var splitted = crv.Split(t);
                    if (splitted != null && splitted.Length > 0)
                    {
                      m_curve = splitted[0];
                      break;
                    }
                  }
                }
              }
            }
          }
        }
        else if (meshOrBrep is Brep brep)
        {
          // Same rule as the mesh branch: split at the first hit past the curve start and keep the
          // first part.
          var casted = Rhino.Geometry.Intersect.Intersection.CurveBrep(crv, brep, 0.01, out var _, out var pts1);
          if (casted && pts1 != null)
          {
            foreach (var pt in pts1)
            {
              if (crv.ClosestPoint(pt, out double t))
              {
                if (Math.Abs(t - crv.Domain.Min) > 0.001)
                {
                  var splitted = crv.Split(t);
                  if (splitted != null && splitted.Length > 0)
                  {
                    m_curve = splitted[0];
                    break;
                  }
                }
              }
            }
          }
        }
        // we want to register 3d aglets only if aglets curve are generated.
        // Other wise, other means should be taken to ensure immersivity
        // one approach is that al intersection points with mesh lead us to conflict surfaces
        if(m_curve !=null && m_hasAglets)
        {
          var l = m_curve.GetLength();
          // Trims only when the aglet is shorter than half the curve. Example: length 40 with
          // aglet 5 keeps the first 35, where the aglet cylinder later goes.
          if (m_agletsDim > 0 &&  m_agletsDim < 0.5 * l)
          {
            if (m_curve.LengthParameter(l - m_agletsDim, out var lastPt1))
            {
              var knocked = m_curve.Trim(new Interval(m_curve.Domain.Min, lastPt1));
              if (knocked != null)
              {
                m_curve = knocked;
              }
            }
          }
        }
      }
      // Falls back to the uncut hook when no branch produced a curve.
      if (m_curve == null)
        m_curve = crv;

      // Fills samples right away; BuildObjects3d rebuilds them from the same curve.
      BuildSamplePoints();

      return true;
    }

    /// <summary>
    /// Draws a curve that tucks inside: from the end plane through the gateway, +8 along X, -30
    /// along the end plane normal, then two steps of -8 along world Z (all with m_dim 2).
    /// </summary>
    private bool BuildInside()
    {
      var footPlane = m_startPlane;

      m_constraint.GetGateway(out var G, out var L, out var P);
      var gCurve = G[1];
      var gPlane = P[1];
      var vZ = footPlane.ZAxis;
      var vX = footPlane.XAxis;

      if (m_start)
        vX = -vX;

      var controlPts = new List<Point3d>();
      controlPts.Add(footPlane.Origin);
      controlPts.Add(gPlane.Origin);
      controlPts.Add(gPlane.Origin + 4 * m_dim * vX);
      controlPts.Add(gPlane.Origin + 4 * m_dim * vX - 15 * m_dim * vZ);
      controlPts.Add(controlPts[3] - 4 * m_dim * Vector3d.ZAxis);
      controlPts.Add(controlPts[4] - 4 * m_dim * Vector3d.ZAxis);

      var crv = Curve.CreateControlPointCurve(controlPts);
      if (m_curve == null)
        m_curve = crv;

      return true;
    }

    /// <summary>
    /// Builds rails between this end's constraint and the opposite end's constraint, ordered by
    /// side. It keeps the first part of the first rail, cut short of its middle.
    /// </summary>
    private bool BuildTied()
    {
      var computed = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

      LacePiece first = m_lacePieces[0];
      LacePiece last = m_lacePieces.Last();

      if (m_start)
      {
        computed.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(first.StartConstraint, LacesConstraint.EPosition.Outside));
        computed.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(last.EndConstraint, LacesConstraint.EPosition.Outside));
      }
      else
      {
        computed.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(last.EndConstraint, LacesConstraint.EPosition.Outside));
        computed.Add(new Tuple<LacesConstraint, LacesConstraint.EPosition>(first.StartConstraint, LacesConstraint.EPosition.Outside));
      }

      LacesSchemaBuilder builder = new LacesSchemaBuilder(m_dim, m_dim, m_foldable);

      // Passes an empty object table. The result is true whenever rails are created, even when no
      // curve results; m_curve may then stay null and BuildSamplePoints returns false.
      if (builder.CreateRails(computed, new Dictionary<Guid, GeometryBase>()))
      {
        var piece = builder.Pieces[0];
        if (piece != null && piece.Curves.Count > 0)
        {
          var knot = piece.Curves[0];

          // Cut back from mid-length. Example: rail length 100 with aglets of 5 splits at 45;
          // without aglets it splits at 49.375.
          var cut = m_agletsDim / 8;
          if (m_hasAglets && m_agletsDim > 0)
            cut = m_agletsDim;

          var half = (knot.GetLength() / 2) - cut;
          var pt = knot.PointAtLength(half);
          knot.ClosestPoint(pt, out var t);
          var splitted = knot.Split(t);

          if (splitted != null && splitted.Length > 1)
          {
            var curve = splitted[0];
            if (m_curve == null)
              m_curve = curve;
            return true;
          }
        }
        return true;
      }

      return false;
    }

    /// <summary>
    /// Makes a cylinder mesh (2 rows, 8 around, capped at one end) and maps world XY onto the last
    /// frame's Y and Z axes, so its axis runs along the tangent. It starts 0.1·dim behind the tip,
    /// e.g. 0.5 for dim 5.
    /// </summary>
    public Mesh BuildAglet(double radius, double dim)
    {
      if (m_samples.Count == 0)
        return null;

      var aglet = new Cylinder(new Circle(radius), dim);
      Mesh cMesh = Mesh.CreateFromCylinder(aglet, 2, 8, true, false);
      var plane = m_samples.Last().Plane;
      var tr = Transform.ChangeBasis(new Plane(plane.Origin - (0.1 * dim * plane.XAxis), plane.YAxis, plane.ZAxis), Plane.WorldXY);
      cMesh.Transform(tr);
      return cMesh;
    }
  }
  /// <summary>
  /// Keeps lace collections by integer ID and a current ID; Current is null when that ID has no
  /// entry.
  /// </summary>
  public class LacesManager
  {
    public LacesObjects Current
    {
      get
      {
        if (m_lacesObjects.ContainsKey(m_current))
          return m_lacesObjects[m_current];
        else
          return null;
      }
    }
    public int Count
    {
      get { return m_lacesObjects.Count; }
    }
    public Dictionary<int, LacesObjects> Objects { get { return m_lacesObjects; } }

    private Dictionary<int, LacesObjects> m_lacesObjects = new Dictionary<int, LacesObjects>();
    private int m_current;
    /// <summary>
    /// Shared by all instances and created on first use, keyed by the document's runtime serial
    /// number.
    /// </summary>
    private static Dictionary<uint, LacesManager> s_storage;

    // dictionary keys
    private const string CurrentKey = "lacesmanager.current";
    private const string LoKey = "lacesmanager.lo";
    private const string DictionaryNameKey = "dictName";

    public LacesManager()
    {

    }
    /// <summary>
    /// Gives the same manager for every call with the same document during the session, creating it
    /// the first time.
    /// </summary>
    public static LacesManager AcquireFromDoc(Rhino.RhinoDoc doc)
    {
      if (s_storage == null)
        s_storage = new Dictionary<uint, LacesManager>();

      if (!s_storage.ContainsKey(doc.RuntimeSerialNumber))
      {
        // if current storage not initialized, create one once
        s_storage[doc.RuntimeSerialNumber] = new LacesManager();
      }

      var m = s_storage[doc.RuntimeSerialNumber];
      return m;
    }


    public bool SetCurrentLaceObjects(int index)
    {
      if (m_lacesObjects.ContainsKey(index))
      {
        m_current = index;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Smallest unused positive ID. Example: keys {1, 2, 4} give 3.
    /// </summary>
    private int GetNextID()
    {
      int i = 1;
      while (m_lacesObjects.ContainsKey(i))
        i++;

      return i;
    }

    public LacesObjects CreateLacesObjects(bool setCurrent = true)
    {
      LacesObjects co = new LacesObjects(this.GetNextID());
      if (this.AddLaces(co, setCurrent))
        return co; // ok
      
      return null;
    }
    /// <summary>
    /// An existing ID is refused and the current ID is left unchanged.
    /// </summary>
    public bool AddLaces(LacesObjects co, bool setCurrent = true)
    {
      if (!m_lacesObjects.ContainsKey(co.ID))
      {
        m_lacesObjects[co.ID] = co;
        if (setCurrent)
          m_current = co.ID;
        
        return true;
      }

      return false;
    }

    /// <summary>
    /// Per collection, a matching constraint is removed first; the lace is checked only when no
    /// constraint matched.
    /// </summary>
    public void DeleteObjects(Guid objectId)
    {
      foreach (var p in m_lacesObjects)
      {
        if (p.Value.HasContraints(objectId, out var constaint))
        {
          p.Value.RemoveConstraint(objectId);
          continue;
        }

        if (p.Value.HasLace(objectId))
        {
          p.Value.RemoveLace(objectId);
          continue;
        }
      }
    }

    /// <summary>
    /// After removing the current collection, current moves to the first key the dictionary
    /// enumerates, or 0 when none remain.
    /// </summary>
    public bool RemoveLaces(Rhino.RhinoDoc doc, LacesObjects co)
    {
      if (m_lacesObjects.ContainsKey(co.ID))
      {
        m_lacesObjects.Remove(co.ID);
        // renew current
        if (m_current == co.ID)
        {
          if (m_lacesObjects.Count > 0)
          {
            var enumerator = m_lacesObjects.GetEnumerator();
            enumerator.MoveNext();
            m_current = enumerator.Current.Key;
          }
          else
            m_current = 0;
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Every nested dictionary other than the two reserved keys becomes a collection, stored under
    /// the ID it reads back. Equal stored IDs overwrite each other.
    /// </summary>
    public void Read(Rhino.RhinoDoc doc, Rhino.Collections.ArchivableDictionary lacesManagerDict)
    {
      m_current = lacesManagerDict.GetInteger(CurrentKey);
      foreach (var kvp in lacesManagerDict)
      {
        if (kvp.Key == CurrentKey || kvp.Key == DictionaryNameKey)
          continue;

        if (kvp.Value is Rhino.Collections.ArchivableDictionary lo)
        {
          LacesObjects l = new LacesObjects(-1);
          l.Read(doc, lo);
          m_lacesObjects[l.ID] = l;
        }
      }

    }
    /// <summary>
    /// Writes the current ID first, then each collection as its own nested dictionary.
    /// </summary>
    public void Write(Rhino.Collections.ArchivableDictionary lacesManagerDict)
    {
      lacesManagerDict.Set(CurrentKey, m_current);
      foreach (var co in m_lacesObjects)
      {
        Rhino.Collections.ArchivableDictionary loDict = new Rhino.Collections.ArchivableDictionary();
        co.Value.Write(loDict);

        lacesManagerDict.Set(LoKey + co.ToString(), loDict);
      }
    }
  }
  /// <summary>
  /// A custom CRV_LaceCurveObject
  /// </summary>
  public class LacesObjects
  {
    /// <summary>
    /// One lace with the constraints attached to it, identified by a GUID and a manager ID.
    /// </summary>
    public Guid Guid { get { return m_guid; } }
    public int ID { get { return m_id; } }
    public double Thickness { get; set; } = 0.0;
    public List<LacesConstraint> LacesConstraints { get { return m_lacesConstraints; } }
    public Lace Lace { get { return m_lace; } }

    private Guid m_guid = Guid.Empty;
    private int m_id;
    private List<LacesConstraint> m_lacesConstraints = new List<LacesConstraint>();
    private Lace m_lace = null;

    /// <summary>
    /// Each new instance gets a fresh GUID; Read replaces it with the stored one.
    /// </summary>
    public LacesObjects(int id)
    {
      m_id = id;
      m_guid = Guid.NewGuid();
    }

    public bool AddConstraint(LacesConstraint lc)
    {
      m_lacesConstraints.Add(lc);
      return true;
    }

    public bool HasLace(Guid objectId)
    {
      return (m_lace != null && m_lace.ObjectId == objectId);
    }
    /// <summary>
    /// Reports the first constraint whose object ID matches.
    /// </summary>
    public bool HasContraints(Guid objectId, out LacesConstraint constaint)
    {
      constaint = null;
      foreach (var c in m_lacesConstraints)
        if (c.ObjectId == objectId)
        {
          constaint = c;
          return true;
        }

      return false;
    }

    /// <summary>
    /// Returns right after removing, so the list is not enumerated after it changes. Only the first
    /// match is removed.
    /// </summary>
    internal bool RemoveConstraint(Guid objectId)
    {
      foreach (var c in m_lacesConstraints)
        if (c.ObjectId == objectId)
        {
          m_lacesConstraints.Remove(c);
          return true;
        }

      return false;
    }

    public bool RemoveLace(Guid objectId)
    {
      if (this.HasLace(objectId))
      {
        m_lace = null;
        return true;
      }
 
      return false;
    }

    public Lace Build()
    {
      return null;
    }

    /// <summary>
    /// Keys mirror Write. Each constraint is recreated from the type stored in its sub-dictionary,
    /// and a type that CreateFromType does not resolve is skipped.
    /// </summary>
    internal void Read(Rhino.RhinoDoc doc, Rhino.Collections.ArchivableDictionary loDict)
    {
      m_guid = loDict.GetGuid("guid");
      m_id = loDict.GetInteger("id", 0);
      Thickness = loDict.GetDouble("thickness");

      if(loDict.TryGetDictionary("lace", out var laceDict))
      {
        m_lace = new Lace();
        m_lace.Read(laceDict);
      }

      int i;
      // need to load also constraints
      int numCnstr = loDict.GetInteger("numCnstr", 0);
      for (i = 0; i < numCnstr; i++)
      {
        var dict = loDict.GetDictionary("lc" + i.ToString());
        var eType = dict.GetEnumValue<LacesConstraint.EContraintType>();
        LacesConstraint lc = LacesConstraint.CreateFromType(eType);
        if (lc != null)
        {
          lc.Read(doc, dict);
          m_lacesConstraints.Add(lc);
        }
      }
    }

    /// <summary>
    /// Constraint i goes under "lc" plus i, with the total under numCnstr, so Read can find each
    /// one by index.
    /// </summary>
    internal void Write(Rhino.Collections.ArchivableDictionary loDict)
    {
      loDict.Set("guid", m_guid);
      loDict.Set("id", m_id);
      loDict.Set("thickness", this.Thickness);

      if (m_lace != null)
      {
        var rhDict = new Rhino.Collections.ArchivableDictionary();
        m_lace.Write(rhDict);
        loDict.Set("lace", rhDict);
      }
  

      // need to save also constraints
      loDict.Set("numCnstr", m_lacesConstraints.Count);
      for (int i = 0; i < m_lacesConstraints.Count; i++)
      {
       LacesConstraint lc = m_lacesConstraints[i];
       Rhino.Collections.ArchivableDictionary dict = new Rhino.Collections.ArchivableDictionary();
        dict.SetEnumValue<LacesConstraint.EContraintType>(lc.ContraintType);
        lc.Write(dict);

       loDict.Set("lc" + i.ToString(), dict);
      }
    }
  }

  /// <summary>
  /// Definition for a variable sample points and orientation along the laces path
  /// </summary>
  public class LacesSampleInfo
  {
    // To let the laces contact mesh surface 
    // we want offset plane relative to local y to be lesser to material thickness along normal mesh surface.
    private double m_param_t = 0.0;
    /// <summary>
    /// Radians, like the fold angle; BuildSamplePoints sets it only for inside ends.
    /// </summary>
    private double m_torsionAngle = 0.0;
    private double m_foldAngle = 0.0;
    private bool m_keepCentroid = false;
    /// <summary>
    /// Starts at 0; nothing here sets it.
    /// </summary>
    private double m_intersectionOffset = 0;

    /// <summary>
    /// Param on curve
    /// </summary>
    public double Param_t { get { return m_param_t; } set { m_param_t = value; } }

    /// <summary>
    /// Its origin is the sample's Location, its X axis the curve tangent.
    /// </summary>
    public Plane Plane { get { return m_plane; } set { m_plane = value; } }
    /// <summary>
    /// Location of the plane, without any deformation set.
    /// It is supposed to be located along the laces path
    /// </summary>
    public Point3d Location { get { return m_plane.Origin; } }

    /// <summary>
    /// Twist angle 
    /// </summary>
    public double TorsionAngle { get { return m_torsionAngle; } set { m_torsionAngle = value; } }

    /// <summary>
    /// Fold angle of this Plane Sample along its normal Z axis
    /// </summary>
    public double FoldAngle { get { return m_foldAngle; } set { m_foldAngle = value; } }

    /// <summary>
    /// Shrink factor along plane X and Y to make the lace larger depending on the desired number of eyelits
    /// </summary>
    public Vector2d Shrink { get { return m_shrink; } set { m_shrink = value; } }

    /// <summary>
    /// Sign of the offset, influence the the position of the other rails
    /// </summary>
    public double SignOffset { get { return m_signOffset; } set { m_signOffset = value; } }

    /// <summary>
    /// Intersection offset, set at construction by the intersection engine
    /// </summary>
    public double IntersectionOffset { get { return m_intersectionOffset; } set { m_intersectionOffset = value; } }

    /// <summary>
    /// To avoid unwanted deformation during shrink and fold
    /// </summary>
    public bool KeepCentroid { get { return m_keepCentroid; } set { m_keepCentroid = value; } }

    /// <summary>
    /// Defaults: plane unset until assigned, full size 1×1, positive offset sign.
    /// </summary>
    private Plane m_plane = Plane.Unset;
    private Vector2d m_shrink = new Vector2d(1, 1);
    private double m_signOffset = 1;

    public LacesSampleInfo() { }
  }
}
