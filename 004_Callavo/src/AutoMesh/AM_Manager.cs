/*
 * Turns planar closed boundary curves, interior info curves and weight points into thickened Rhino
 * meshes, one per nested region. Callers go through SetCurves (optionally AddHole, AddInfoCurve
 * and SetColliders), then ProcessCurves, which builds m_Regions, then PreprocessPuffyness,
 * BuildFlatMesh and finally BuildMeshThickness. Each region keeps a list of per-vertex AM_VtxZeta
 * records whose Thickness, Falloff and Puffyness parts are filled by different steps and combined
 * as Z = Thickness + Falloff - Puffyness for the top and Falloff for the bottom. Failures return
 * false and leave a code in m_ErrorCode, with self-intersection points collected in m_ErrorPoints.
 */
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoMesh
{
  class AM_Manager
  {
    /// <summary>
    /// Failure codes stored in m_ErrorCode. The field starts at Success (0), the enum default, and
    /// the methods here only ever assign failure values, so a code stays set after a later
    /// successful call.
    /// </summary>
    internal enum EErrorCode
    {
      Success = 0,
      Not_Init,
      No_boundaries,
      Boundary_intersection,
      Invalid_mesh_building,
      SelfIntersect_Curves
    };

    internal EErrorCode ErrorCode { get { return m_ErrorCode; } }
    /// <summary>
    /// Accumulates self-intersection locations found by ProcessCurves; points from every failing
    /// boundary are appended and the list is not cleared between calls.
    /// </summary>
    internal List<Point3d> ErrorPoints { get { return m_ErrorPoints; } }
    internal List<AM_RegionInfo> Regions { get { return m_Regions; } }

    /// <summary>
    /// Shared by every manager because it is static. It is the maximum distance allowed between
    /// each end of a Selected_bevel curve and the region boundary in SplitCurveWithSelected_bevel,
    /// and it applies to both ends.
    /// </summary>
    internal static double SelectiveBevelTolerance { get; set; } = 1.0;

    /// <summary>
    /// Boundary curves, both outer ones and holes. This stays null until SetCurves runs, and
    /// AddHole, AddInfoCurve and ProcessCurves dereference it.
    /// </summary>
    List<AM_CurveInfo> m_closed_crvs;
    /// <summary>
    /// Interior curves still waiting to be assigned. ProcessCurves removes each curve it hands to a
    /// region and replaces split curves with their pieces, so by the end the list holds only
    /// unassigned curves.
    /// </summary>
    List<AM_CurveInfo> m_info_crvs;
    /// <summary>
    /// Stored by reference from SetCurves. ProcessCurves removes every point it assigns to a
    /// region, so the caller's own list shrinks as a side effect.
    /// </summary>
    List<Point> m_weight_points;
    /// <summary>
    /// Meshes raycast by BuildFalloffLayers. Each region gets the same list reference, either when
    /// ProcessCurves creates it or later through SetColliders.
    /// </summary>
    List<Mesh> m_Colliders;
    /// <summary>
    /// After ProcessCurves this holds only regions at an even nesting level. Odd-level regions
    /// survive only as children, and they act as holes.
    /// </summary>
    List<AM_RegionInfo> m_Regions;

    private List<Point3d> m_ErrorPoints = new List<Point3d>();

    AM_Settings m_settings;
    EErrorCode m_ErrorCode;
    /// <summary>
    /// Base tolerance for planar and intersection queries. ProcessCurves raises it to 0.1 while it
    /// classifies info curves and restores it after each region.
    /// </summary>
    double m_Tol = 0.001;

    /// <summary>
    /// A null settings object is replaced by a default AM_Settings, so later reads of m_settings
    /// work without null checks.
    /// </summary>
    internal AM_Manager(AM_Settings settings)
    {
      if (settings == null)
      {
        m_settings = new AM_Settings();
        return;
      }

      m_settings = settings;
    }

    internal static void AddDebugEntity(GeometryBase gb,
    System.Drawing.Color color,
    string layer_name = "debug")
    {

    }

    /// <summary>
    /// Adds the geometry to the active document with a per-object color. When layer_name is not
    /// null, the named layer is reused or created with a red layer color. A null name leaves the
    /// default layer in the attributes. The method needs RhinoDoc.ActiveDoc to be non-null.
    /// </summary>
    internal static void ShowEntity(GeometryBase gb, System.Drawing.Color color,
    string layer_name)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      var attr = doc.CreateDefaultAttributes();
      attr.ColorSource = ObjectColorSource.ColorFromObject;
      attr.ObjectColor = color;

      if (layer_name != null)
      {
        Layer layer = doc.Layers.FindName(layer_name);
        if (layer == null)
        {
          attr.LayerIndex = doc.Layers.Add(layer_name, System.Drawing.Color.Red);
        }
        else
        {
          attr.LayerIndex = layer.Index;
        }
      }

      doc.Objects.Add(gb, attr);
    }

    /// <summary>
    /// Wraps each closed curve as a Boundary AM_CurveInfo. Each puffyness curve becomes an
    /// AM_CurveWork, typed Stitching when PuffynessCut is on and Puffyness otherwise, with its
    /// offset and depth taken from settings.
    /// </summary>
    internal bool SetCurves(List<Curve> closed_crvs, List<Curve> puffyness_crvs, List<Point> weight_points)
    {
      m_closed_crvs = new List<AM_CurveInfo>();
      foreach (Curve crv in closed_crvs)
      {
        m_closed_crvs.Add(new AM_CurveInfo(crv, AM_CurveInfo.EType.Boundary));
      }

      m_weight_points = weight_points;

      m_info_crvs = new List<AM_CurveInfo>();
      foreach (Curve crv in puffyness_crvs)
      {
        AM_CurveInfo.EType type = m_settings.PuffynessCut ?
              AM_CurveInfo.EType.Stitching :
              AM_CurveInfo.EType.Puffyness;

        AM_CurveWork work = new AM_CurveWork(crv, type);
        work.Offset = m_settings.PuffynessPtOffset;
        // Setting BottomOffset equal to Offset marks a straight-walled stitching.
        // BuildStitchingsThickness only moves vertices inward when the two offsets differ, and its
        // scale factor 1 - BottomOffset/Offset would be 0 here anyway.
        if (type == AM_CurveInfo.EType.Stitching)
        {
          work.BottomOffset = work.Offset;
        }
        // Depth is the part of the thickness below the puffy point height. For example, Thickness
        // 2 and PuffynessPtParam 0.25 give Depth = 0.75 * 2 = 1.5.
        work.Depth = (1.0 - m_settings.PuffynessPtParam) * m_settings.Thickness;

        m_info_crvs.Add(work);
      }

      // All three stored lists are replaced before this check, so a call with no closed curves
      // still overwrites any earlier input while returning false.
      if (m_closed_crvs.Count == 0)
      {
        m_ErrorCode = EErrorCode.Boundary_intersection;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Copies the boundary list into a new list, so AddHole never grows the caller's list. The info
    /// list is kept by reference, so ProcessCurves edits the caller's list in place.
    /// </summary>
    internal bool SetCurves(List<AM_CurveInfo> closed_crvs, List<AM_CurveInfo> info_crvs, List<Point> weight_points)
    {
      m_closed_crvs = new List<AM_CurveInfo>();
      foreach (AM_CurveInfo aci in closed_crvs)
      {
        m_closed_crvs.Add(aci);
      }

      m_weight_points = weight_points;
      m_info_crvs = info_crvs;

      if (m_closed_crvs.Count == 0)
      {
        m_ErrorCode = EErrorCode.No_boundaries;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Works in either order relative to ProcessCurves. Before it, the stored list is copied into
    /// each new region. After it, the list is pushed into the regions that already exist.
    /// </summary>
    internal bool SetColliders(List<Mesh> colliders)
    {
      m_Colliders = colliders;
      if (m_Regions != null)
      {
        foreach (AM_RegionInfo ri in m_Regions)
        {
          ri.m_Colliders = colliders;
        }
      }
      return true;
    }

    /// <summary>
    /// Accepts only closed curves typed Boundary and appends them to the boundary set. Whether the
    /// new curve ends up as a hole or as an outer region is decided later by its nesting level in
    /// ProcessCurves. SetCurves must run first, because m_closed_crvs is dereferenced here.
    /// </summary>
    internal bool AddHole(AM_CurveInfo hole_crv)
    {

      if (hole_crv == null || hole_crv.Curve == null)
      {
        return false;
      }

      if (!(hole_crv.Curve.IsClosed && (hole_crv.Type == AM_CurveInfo.EType.Boundary)))
      {
        return false;
      }

      m_closed_crvs.Add(hole_crv);
      return true;
    }

    /// <summary>
    /// Appends the curve even when it then returns false, since a false result only reports that no
    /// boundaries exist yet. It still needs m_closed_crvs to be non-null.
    /// </summary>
    internal bool AddInfoCurve(AM_CurveInfo info_crv)
    {
      if (m_info_crvs == null)
      {
        m_info_crvs = new List<AM_CurveInfo>();
      }

      m_info_crvs.Add(info_crv);

      if (m_closed_crvs.Count == 0)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Builds the region tree from the boundaries and then distributes the weight points and info
    /// curves among the regions. The steps run in order: purge self-intersections, link parents and
    /// children pairwise, keep even levels with odd children as holes, normalise orientation,
    /// assign points, then assign and split curves.
    /// </summary>
    internal bool ProcessCurves()
    {
      if (m_closed_crvs.Count == 0)
      {
        m_ErrorCode = EErrorCode.No_boundaries;
        return false;
      }

      List<AM_RegionInfo> rgns = new List<AM_RegionInfo>();
      foreach (AM_CurveInfo aci in m_closed_crvs)
      {
        Curve purged_crv;
        List<Point3d> bad_pnts;
        // A true result means self-intersections were found. A null purged curve cannot be
        // repaired: its points are recorded, and the call fails only when it is the sole boundary;
        // otherwise that boundary is skipped. When the result is false, the curve is used
        // unchanged.
        if (AM_Util.PurgeSelfIntersections(aci.Curve, m_Tol, out purged_crv, out bad_pnts))
        {
          if (purged_crv == null)
          {
            m_ErrorCode = EErrorCode.SelfIntersect_Curves;
            m_ErrorPoints.AddRange(bad_pnts);
            if (m_closed_crvs.Count == 1)
            {
              return false;
            }else{
              continue;
            }
          }
          else
          {
            aci.Curve = purged_crv;
          }
        }

        // Falloff settings and the collider list are copied into each region, because
        // BuildFalloffLayers reads them from the region rather than from the manager.
        AM_RegionInfo rgn = new AM_RegionInfo(aci);
        rgn.m_Falloff = m_settings.Falloff;
        rgn.m_constraintFalloff = m_settings.ConstrainedFalloff;
        rgn.m_Colliders = m_Colliders;
        rgns.Add(rgn);

      }

      // Compares each pair exactly once (j > i). Links are made for every containing curve, not
      // only the nearest one. With A containing B containing C, C gets both A and B as parents,
      // while A and B each list C as a child.
      for (int i = 0; i < rgns.Count - 1; i++)
      {
        AM_RegionInfo ri = rgns[i];

        for (int j = i + 1; j < rgns.Count; j++)
        {
          AM_RegionInfo rj = rgns[j];

          // The relationship is computed in world XY, so all boundaries are treated as planar
          // curves lying in that plane.
          RegionContainment rc = Curve.PlanarClosedCurveRelationship(ri.m_Curve.Curve,
            rj.m_Curve.Curve, Plane.WorldXY, m_Tol);
          switch (rc)
          {
            case RegionContainment.Disjoint:
              break;
            case RegionContainment.AInsideB: // A is child of B

              ri.m_Parents.Add(rj);
              rj.m_Children.Add(ri);
              break;
            case RegionContainment.BInsideA: // B is child of A

              rj.m_Parents.Add(ri);
              ri.m_Children.Add(rj);
              break;
            // Crossing boundaries are rejected only when an intersection event is an overlap,
            // which returns Boundary_intersection. Pairs that merely cross at points pass through
            // with no parent or child link.
            case RegionContainment.MutualIntersection: // must resolve intersections
                                                    { // check if it's legit
              CurveIntersections cis = Intersection.CurveCurve(ri.m_Curve.Curve, rj.m_Curve.Curve, m_Tol, m_Tol);
              Curve[] crvs = new Curve[] { ri.m_Curve.Curve, rj.m_Curve.Curve };
              foreach (IntersectionEvent ie in cis)
              {
                if (!ie.IsPoint)
                {
                  m_ErrorCode = EErrorCode.Boundary_intersection;
                  return false;
                }

                foreach (Curve c in crvs)
                {
                  int spCount = c.SpanCount;
                  for (int s = 0; s < spCount; s++)
                  {
                    Interval span = c.SpanDomain(s);
                  }
                }
              }
            }
              break;
          }
        }
      }

      // Only even-level regions become mesh regions. Their outer curve is made counter-clockwise
      // and their odd-level children clockwise. Even-level children are removed, because they are
      // separate regions of their own, and the j-- keeps the loop from skipping the element that
      // moves into the removed slot.
      m_Regions = new List<AM_RegionInfo>();
      for (int i = 0; i < rgns.Count; i++)
      {
        AM_RegionInfo rgn = rgns[i];
        if (rgn.GetLevel() % 2 == 0)
        {
          m_Regions.Add(rgn);
          if (rgn.m_Curve.Curve.ClosedCurveOrientation() == CurveOrientation.Clockwise)
          {
            rgn.m_Curve.Curve.Reverse();
          }

          for (int j = 0; j < rgn.m_Children.Count; j++)
          {
            AM_RegionInfo child = rgn.m_Children[j];
            if (child.GetLevel() % 2 == 0)
            {
              rgn.m_Children.Remove(child);
              j--;
            }
            else if (child.m_Curve.Curve.ClosedCurveOrientation() == CurveOrientation.CounterClockwise)
            {
              child.m_Curve.Curve.Reverse();
            }
          }
        }
      }

      // A weight point belongs to the first region whose outer curve contains it or passes through
      // it, unless it lies strictly inside one of that region's holes. A point sitting exactly on
      // a hole curve still counts as inside the region. Assigned points are removed so later
      // regions cannot claim them again, and i-- keeps the index in step.
      foreach (AM_RegionInfo rgn in m_Regions)
      {
        AM_CurveInfo selfCrv = rgn.m_Curve;

        for (int i = 0; i < m_weight_points.Count; i++)
        {
          Point wp = m_weight_points[i];
          PointContainment c = selfCrv.Curve.Contains(wp.Location, Plane.WorldXY, m_Tol);
          if (c == PointContainment.Inside || c == PointContainment.Coincident)
          {
            bool rgn_bounds_wp = true;
            foreach (AM_RegionInfo child in rgn.m_Children)
            {
              c = child.m_Curve.Curve.Contains(wp.Location, Plane.WorldXY, m_Tol);
              if (c == PointContainment.Inside)
              {
                rgn_bounds_wp = false;
                break;
              }
            }

            if (rgn_bounds_wp)
            {
              rgn.m_InnerPoints.Add(wp);
              m_weight_points.RemoveAt(i);
              i--;
            }
          }
        }
      }

      foreach (AM_RegionInfo rgn in m_Regions)
      {
        AM_CurveInfo selfCrv = rgn.m_Curve;
        // The boundaries list holds the outer curve plus every hole. It is passed to
        // SplitCurveWithBoundaries, which also uses it to reject pieces that fall inside holes.
        List<AM_CurveInfo> boundaries = new List<AM_CurveInfo>();
        boundaries.Add(rgn.m_Curve);
        foreach (AM_RegionInfo child in rgn.m_Children)
        {
          boundaries.Add(child.m_Curve);
        }

        Dictionary<Curve, List<double>> dict = new Dictionary<Curve, List<double>>();
        dict[selfCrv.Curve] = new List<double>();

        // The looser 0.1 tolerance applies to every containment, collision and split below for
        // this region's info curves. It is set back at the end of each region loop, so the next
        // region starts from the original value again.
        double oldTol = m_Tol;
        m_Tol = 0.1;
        for (int i = 0; i < m_info_crvs.Count; i++)
        {
          AM_CurveInfo ci = m_info_crvs[i];

          // The result is MutualIntersection when the curves touch, BInsideA when the info curve's
          // midpoint is strictly inside, and Disjoint otherwise.
          RegionContainment rc = CurveIsContained(selfCrv.Curve, ci.Curve, m_Tol);
          
          // An open curve whose end lies within 0.1 of the outer curve is extended 0.15 along a
          // straight line past that end and forced into the split branch. For example, an end 0.05
          // short of the border ends up crossing it by about 0.1; the split then cuts it exactly
          // at the border, and the outside stub is dropped by the midpoint test.
          if (!ci.Curve.IsClosed)
          {
            // potentially problematic for super small curve windows
            // if the size of the window (distance start-end) is smaller than the tol
            // the window is going to be undetected as overlap
            double tol_overlap = 0.1;
            double overlap_param;
            if (selfCrv.Curve.ClosestPoint(ci.Curve.PointAtStart, out overlap_param, tol_overlap))
            {
              Curve extended_crv = ci.Curve.Extend(CurveEnd.Start, 0.15, CurveExtensionStyle.Line);
              rc = RegionContainment.MutualIntersection;
              // The extended curve replaces ci.Curve in m_info_crvs itself, so the extension stays
              // on the curve even if this region does not keep it.
              ci.Curve = extended_crv;
            }
            if (selfCrv.Curve.ClosestPoint(ci.Curve.PointAtEnd, out overlap_param, tol_overlap))
            {
              Curve extended_crv = ci.Curve.Extend(CurveEnd.End, 0.15, CurveExtensionStyle.Line);
              rc = RegionContainment.MutualIntersection;
              ci.Curve = extended_crv;
            }            
          }

          // Here rc is reused by the hole tests. After this block it holds the last hole's result
          // (or the break value), and that value decides whether the split branch below also runs
          // for this curve.
          if (rc == RegionContainment.BInsideA)
          {
            bool info_bounds_rgn = true;
            foreach (AM_RegionInfo child in rgn.m_Children)
            {
              rc = CurveIsContained(child.m_Curve.Curve, ci.Curve, m_Tol);
              if (rc == RegionContainment.BInsideA)
              {
                info_bounds_rgn = false;
                break;
              }
            }

            if (info_bounds_rgn)
            {
              // The -1 is a placeholder boundary index. BuildFlatMesh overwrites it with the index
              // AM_Region returns for the curve. The curve leaves m_info_crvs, and i-- compensates
              // for the removal.
              rgn.m_InnerCurves.Add(new Tuple<AM_CurveInfo, int>(ci, -1));
              m_info_crvs.RemoveAt(i);
              i--;
            }
          }

          // Crossing curves are handled according to their type. A Selected_bevel curve is
          // replaced by the stretch of boundary between its projected ends and stays in
          // m_info_crvs. Any other type is cut at every boundary, and only the pieces inside the
          // region and outside its holes are kept.
          if (rc == RegionContainment.MutualIntersection)
          {
            if (ci.Type == AM_CurveInfo.EType.Selected_bevel)
            {
              Curve closest_bevel;
              if (this.SplitCurveWithSelected_bevel(rgn.m_Curve, ci.Curve, out closest_bevel))
              {
                if (closest_bevel != null)
                {
                  ci.Curve = closest_bevel;
                  rgn.m_InnerCurves.Add(new Tuple<AM_CurveInfo, int>(ci, -1));
                }
              } else {
                RhinoApp.WriteLine("The curve provided for the selective bevel is too far from the part's borders");
              }
            }
            else
            {
              Curve[] crvs = SplitCurveWithBoundaries(rgn.m_Curve, boundaries,
              ci.Curve);
              if (crvs != null)
              {
                // Each piece is inserted at index i, which puts them in reverse order, and i then
                // jumps past them. With 3 pieces, i grows by 2 and the loop's ++ moves to the next
                // original curve. With 0 pieces, i-- plus ++ revisits index i, which now holds the
                // next curve.
                m_info_crvs.RemoveAt(i);
                foreach (Curve crv in crvs)
                {
                  AM_CurveInfo new_ci = ci.DuplicateData(crv);
                  m_info_crvs.Insert(i, new_ci);
                  rgn.m_InnerCurves.Add(new Tuple<AM_CurveInfo, int>(new_ci, -1));
                  AddDebugEntity(new_ci.Curve, System.Drawing.Color.Gray, "inner_debug");
                }
                i += (crvs.Length - 1);
              }
            }
          }
        }

        m_Tol = oldTol;
      }

      return true;
    }

    /// <summary>
    /// A single midpoint test is enough once there is no collision, because the curve then lies
    /// entirely on one side of the closed out_crv. A midpoint lying exactly on out_crv reports
    /// Disjoint.
    /// </summary>
    public static RegionContainment CurveIsContained(Curve out_crv, Curve curve, double tol)
    {
      if (Curve.PlanarCurveCollision(out_crv, curve, Plane.WorldXY, tol))
      {
        return RegionContainment.MutualIntersection;
      }

      Point3d mp = curve.PointAt(curve.Domain.Mid);
      if (out_crv.Contains(mp, Plane.WorldXY, tol) == PointContainment.Inside)
      {
        return RegionContainment.BInsideA;
      }

      return RegionContainment.Disjoint;
    }

    /// <summary>
    /// Projects both ends of the bevel curve onto the boundary and fails if either end is farther
    /// away than SelectiveBevelTolerance. Otherwise it splits the boundary at the two sorted
    /// parameters, keeps the pieces whose midpoint lies within 1.0 of the bevel curve, and returns
    /// them as closest_bevel only when they join into a single curve.
    /// </summary>
    private bool SplitCurveWithSelected_bevel(AM_CurveInfo boundary_Curve,
      Curve curve, out Curve closest_bevel)
    {
      closest_bevel = null;
      double[] ts = new double[2];

      boundary_Curve.Curve.ClosestPoint(curve.PointAtStart, out ts[0]);
      boundary_Curve.Curve.ClosestPoint(curve.PointAtEnd, out ts[1]);

      Point3d cp_s = boundary_Curve.Curve.PointAt(ts[0]);
      Point3d cp_e = boundary_Curve.Curve.PointAt(ts[1]);

      double d_s = cp_s.DistanceTo(curve.PointAtStart);
      double d_e = cp_e.DistanceTo(curve.PointAtEnd);

      if(boundary_Curve.Curve.ClosestPoint(
        curve.PointAtStart, out ts[0],
        AM_Manager.SelectiveBevelTolerance) &&
        boundary_Curve.Curve.ClosestPoint(
        curve.PointAtEnd, out ts[1],
        AM_Manager.SelectiveBevelTolerance))
      {
        // Split needs ascending parameters. For example, ends projecting to t = 7 and t = 2 are
        // swapped to 2 and 7, which gives the span [2, 7] plus the piece that wraps around the
        // seam.
        if (ts[0] > ts[1])
        {
          AM_Util.Swap(ref ts[0], ref ts[1]);
        }

        Curve[] crvs = boundary_Curve.Curve.Split(ts);
        List<Curve> relevant_crvs = new List<Curve>();
        foreach(Curve cr in crvs){
          Point3d midPt = cr.PointAt(cr.Domain.Mid);
          double mid_t = 1.0;
          double closest_bevel_param;
          if(curve.ClosestPoint(midPt, out closest_bevel_param, mid_t))
          {
            relevant_crvs.Add(cr);

          }
        }
        
        if(relevant_crvs.Count > 0){
          Curve[] joined_relevant = Curve.JoinCurves(relevant_crvs, m_Tol);
          if (joined_relevant.Length == 1){
            closest_bevel = joined_relevant[0];
            
          }
        }

        // The boundary is rebuilt from its own split pieces and stored back, so its seam and
        // parameterisation may change. The method returns true even when closest_bevel stays null,
        // and the caller checks for that.
        Curve[] joined_crvs = Curve.JoinCurves(crvs, m_Tol);
        if (joined_crvs.Length == 1)
        {
          boundary_Curve.Curve = joined_crvs[0];         
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// For every boundary that collides with crv, the crossing parameters are collected on both
    /// curves, and the boundary is split and rejoined at its own parameters. Then crv is split at
    /// all collected parameters. A piece is kept when its midpoint is strictly inside main_crv and
    /// not strictly inside any other boundary. The result is an array that may be empty but is
    /// never null.
    /// </summary>
    private Curve[] SplitCurveWithBoundaries(AM_CurveInfo main_crv,
      List<AM_CurveInfo> boundaries, Curve crv)
    {
      List<double> ts_param = new List<double>();
      List<Curve> res_crvs = new List<Curve>();

      foreach (AM_CurveInfo boundary_crvInfo in boundaries)
      {
        if (Curve.PlanarCurveCollision(boundary_crvInfo.Curve, crv, Plane.WorldXY, m_Tol))
        {
          CurveIntersections cis = Intersection.CurveCurve(boundary_crvInfo.Curve, crv, m_Tol,
          m_Tol);

          List<double> bparams = new List<double>();
          foreach (IntersectionEvent ie in cis)
          {
            if (ie.IsPoint)
            {
              // ParameterB is on crv, the second argument, and ParameterA is on the boundary.
              // Overlap events contribute no split parameters.
              ts_param.Add(ie.ParameterB);
              bparams.Add(ie.ParameterA);
            }

          }

          if (bparams.Count > 0)
          {
            Curve[] ssplits = boundary_crvInfo.Curve.Split(bparams);
            Curve[] sjoins = Curve.JoinCurves(ssplits, m_Tol);
            if (sjoins.Length == 1)
            {
              boundary_crvInfo.Curve = sjoins[0];
            }
          }
        }
      }

      // Sorting merges the parameters from several boundaries into the ascending order Split
      // expects. For example, a line crossing the outer curve at 1 and a hole at 3 and 4 yields
      // pieces split at 1, 3 and 4.
      ts_param.Sort();
      Curve[] new_crvs = crv.Split(ts_param);

      if (new_crvs.Length > 0)
      {
        foreach (Curve c in new_crvs)
        {
          Point3d mp = c.PointAt(c.Domain.Mid);

          if (main_crv.Curve.Contains(mp, Plane.WorldXY, m_Tol) == PointContainment.Inside)
          {
            bool mp_inside = true;

            foreach (AM_CurveInfo inner_crvInfo in boundaries)
            {
              // The outer curve is also in boundaries. It is skipped by reference identity so that
              // its own inside test does not reject every piece.
              if ((object)inner_crvInfo == (object)main_crv)
              {
                continue;
              }

              if (inner_crvInfo.Curve.Contains(mp, Plane.WorldXY, m_Tol) ==
                PointContainment.Inside)
              {
                mp_inside = false;
                break;
              }
            }

            if (mp_inside)
            {
              res_crvs.Add(c);
            }
          }
        }
      }

      return res_crvs.ToArray();
    }

    /// <summary>
    /// Splits crv at its point crossings with ci.Curve. At the same time ci.Curve is split at the
    /// same crossings and rejoined into one curve when possible. Returns the pieces of crv, or null
    /// when the curves do not collide or the split yields nothing.
    /// </summary>
    private Curve[] SplitInnerCurves(AM_CurveInfo ci, Curve crv)
    {
      // overlap existing curve
      if (Curve.PlanarCurveCollision(ci.Curve, crv, Plane.WorldXY, m_Tol))
      {
        CurveIntersections cis = Intersection.CurveCurve(ci.Curve, crv, m_Tol,
          m_Tol);

        List<double> ts_param = new List<double>();
        List<double> crv_ts_param = new List<double>();
        foreach (IntersectionEvent ie in cis)
        {
          if (ie.IsPoint)
          {
            crv_ts_param.Add(ie.ParameterB);
            ts_param.Add(ie.ParameterA);

            AddDebugEntity(new Point(ie.PointA), System.Drawing.Color.Red);            
          }
        }

        Curve[] crvs = crv.Split(crv_ts_param);
        List<Curve> res_crvs = new List<Curve>();
        if (crvs.Length > 0)
        {
          res_crvs.AddRange(crvs);
          if (res_crvs.Count > 0)
          {
            Curve[] ssplits = ci.Curve.Split(ts_param);
            Curve[] sjoins = Curve.JoinCurves(ssplits, m_Tol);
            if (sjoins.Length == 1)
            {
              ci.Curve = sjoins[0];
            }

            return res_crvs.ToArray();
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Works on each region independently, in a fixed order: border offsets, point circles and line
    /// outlines are built first; all of them are then split against the boundaries and against each
    /// other; finally, point circles touching the outer curve are dropped. m_Regions must already
    /// exist from ProcessCurves.
    /// </summary>
    internal bool PreprocessPuffyness()
    {
      // for each region
      foreach(AM_RegionInfo ri in m_Regions){
        PreprocessBorderPuffyness(ri);
        PreprocessInnerPointsPuffyness(ri);
        PreprocessInnerLinesPuffyness(ri);
        MergePuffynessAreas(ri);
        ExcludeCollisionAreas(ri);
      }

      return true;
    }

    /// <summary>
    /// Makes one circle of radius PuffynessPtOffset around each assigned weight point; nothing is
    /// added when the offset is not positive. For example, an offset of 3 gives circles 6 units
    /// across. The circles have no parent curve.
    /// </summary>
    private void PreprocessInnerPointsPuffyness(AM_RegionInfo ri)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;

      double offset = m_settings.PuffynessPtOffset;
      if (offset > 0)
      {
        foreach (Point pt in ri.m_InnerPoints)
        {
          if (offset > 0)
          {
            NurbsCurve crv = new ArcCurve(new Circle(pt.Location,
            offset)).ToNurbsCurve();
            AM_CurveSecondary acs = new AM_CurveSecondary(crv, null,
              AM_CurveInfo.EType.Puffyness);
            ri.m_PuffyPointAreas.Add(acs);
            
            AddDebugEntity(crv, System.Drawing.Color.Blue);

          }
        }
      }
    }

    /// <summary>
    /// Outlines each AM_CurveWork inner curve that has a positive Offset. A closed curve gets two
    /// separate offsets at ±Offset, kept only if each produces a single curve. An open curve gets
    /// both side offsets capped by arcs at its ends, and these are joined into one outline. The
    /// offset tolerance EdgeLength/100 is 0.02 for an edge length of 2.
    /// </summary>
    private void PreprocessInnerLinesPuffyness(AM_RegionInfo ri)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      double openedCrvOffset = m_settings.EdgeLength / 100.0;

      for (int i = 0; i < ri.m_InnerCurves.Count; ++i)
      {
        AM_CurveInfo ci = ri.m_InnerCurves[i].Item1;
        if (!(ci is AM_CurveWork)) continue;

        AM_CurveWork cw = ci as AM_CurveWork;

        Curve c = cw.Curve;
        double offset = cw.Offset;
        if (offset > 0.0)
        {
          Vector3d dir = Vector3d.CrossProduct(c.TangentAtStart, Vector3d.ZAxis);
          dir = Vector3d.CrossProduct(c.TangentAtEnd, Vector3d.ZAxis);

          Point3d p = c.PointAtStart + offset * dir;
          Point3d pp = c.PointAtStart - offset * dir;

          if (c.IsClosed)
          {
            Curve[] joins1 = c.Offset(Plane.WorldXY, offset, openedCrvOffset, CurveOffsetCornerStyle.Round);
            Curve[] joins2 = c.Offset(Plane.WorldXY, -offset, openedCrvOffset, CurveOffsetCornerStyle.Round);

            if (joins1.Length == 1 && joins2.Length == 1)
            {
              ri.m_PuffyLineAreas.Add(new AM_CurveSecondary(joins1[0], ci, AM_CurveInfo.EType.Puffyness));
              ri.m_PuffyLineAreas.Add(new AM_CurveSecondary(joins2[0], ci, AM_CurveInfo.EType.Puffyness));
            }
          }
          else
          {
            Curve[] offset1 = c.Offset(Plane.WorldXY, offset, openedCrvOffset, CurveOffsetCornerStyle.Round);
            Curve[] offset2 = c.Offset(Plane.WorldXY, -offset, openedCrvOffset, CurveOffsetCornerStyle.Round);

            if (offset1.Length == 1 && offset2.Length == 1)
            {
              Curve crv1 = offset1[0];
              Curve crv2 = offset2[0];

              // Each cap is a three-point arc from one side offset to the other, passing through a
              // point Offset behind the start or beyond the end along the tangent. When the side
              // offsets start at ±Offset from the curve, this is a half circle of radius Offset.
              ArcCurve arc1 = new ArcCurve(new Arc(crv1.PointAtStart, c.PointAtStart + -offset * c.TangentAtStart, crv2.PointAtStart));
              ArcCurve arc2 = new ArcCurve(new Arc(crv1.PointAtEnd, c.PointAtEnd + offset * c.TangentAtEnd, crv2.PointAtEnd));

              Curve curveToAdd1 = arc1;
              Curve curveToAdd2 = arc2;
              // When either cap is tighter than the edge length, both caps become two-segment
              // polylines through the arc's start, midpoint and end. For example, Offset 0.5 with
              // EdgeLength 1 gives radius 0.5 < 1, so both caps are polylines.
              if (arc1.Radius < m_settings.EdgeLength || arc2.Radius < m_settings.EdgeLength)
              {
                curveToAdd1 = new PolylineCurve(new Point3d[]{arc1.PointAtStart,
                arc1.PointAt(arc1.Domain.Mid), arc1.PointAtEnd});

                curveToAdd2 = new PolylineCurve(new Point3d[]{curveToAdd2.PointAtStart,
                curveToAdd2.PointAt(curveToAdd2.Domain.Mid), curveToAdd2.PointAtEnd});
              }

              // Listed as side, end cap, other side, start cap. JoinCurves reorders and reverses
              // pieces as needed within 0.01, and every curve it returns becomes a puffy line area
              // for this inner curve.
              Curve[] crvs_to_join = { offset1[0], curveToAdd2, offset2[0], curveToAdd1};
              Curve[] joins = Curve.JoinCurves(crvs_to_join, 0.01);

              foreach (Curve cc in joins)
              {
                ri.m_PuffyLineAreas.Add(new AM_CurveSecondary(cc, cw, AM_CurveInfo.EType.Puffyness));
              }

              foreach(Curve cc in joins){
                AddDebugEntity(cc, System.Drawing.Color.Green);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// The outer curve is offset by its own Offset when that is positive, otherwise by the global
    /// PuffynessBorderOffset, with no corner treatment. Holes use only their own Offset, with round
    /// corners. Every result is reversed and keeps its source curve as parent, and
    /// PostProcessBorderPuffyness matches on that parent.
    /// </summary>
    private void PreprocessBorderPuffyness(AM_RegionInfo ri)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;

      double openedCrvOffset = m_settings.EdgeLength / 100.0;
      double local_crv_offset = m_settings.PuffynessBorderOffset;

      AM_CurveInfo boundary_crvInfo = ri.m_Curve;
      if (boundary_crvInfo.Offset > 0)
      {
        // we've set the local offset from the curve
        // so it takes precedence over the global settings for this region
        // global offset wouldn't make any sense in this case
        local_crv_offset = boundary_crvInfo.Offset;
      }

      if (local_crv_offset > 0)
      {
        Curve[] sub_crvs = boundary_crvInfo.Curve.Offset(Plane.WorldXY, -local_crv_offset,
          openedCrvOffset,
          CurveOffsetCornerStyle.None);
        foreach (Curve sub_crv in sub_crvs)
        {
          sub_crv.Reverse();
          ri.m_PuffyBorders.Add(new AM_CurveSecondary(sub_crv, boundary_crvInfo, AM_CurveInfo.EType.Puffyness));
        }
      }

      foreach (AM_RegionInfo child_ri in ri.m_Children)
      {
        AM_CurveInfo child_ci = child_ri.m_Curve;
        Curve child_crv = child_ci.Curve;

        if (child_ci.Offset > 0)
        {
          Curve[] sub_crvs = child_crv.Offset(Plane.WorldXY, -child_ci.Offset, openedCrvOffset,
            CurveOffsetCornerStyle.Round);
          foreach (Curve sub_crv in sub_crvs)
          {
            sub_crv.Reverse();
            ri.m_PuffyBorders.Add(new AM_CurveSecondary(sub_crv, child_ci, AM_CurveInfo.EType.Puffyness));
          }
        }
      }
    }

    /// <summary>
    /// Makes every puffy area and inner curve share vertices where they cross. First, each
    /// secondary curve is cut by the outer curve and holes and replaced by its pieces inside the
    /// region. Then every pair of remaining non-boundary curves is split at their mutual crossings,
    /// and each curve is rejoined so it stays a single curve when possible.
    /// </summary>
    private void MergePuffynessAreas(AM_RegionInfo ri)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;

      // we first cut every ps_crv with all the
      // non-puffyness curves that are inside the region

      // we need to do a (ps_crv, crv) and a (crv, ps_crv)
      // to be sure they got tangent to everything

      List<AM_CurveInfo> work_crvs = new List<AM_CurveInfo>();
      work_crvs.Add(ri.m_Curve);
      foreach (AM_RegionInfo child_ri in ri.m_Children)
      {
        work_crvs.Add(child_ri.m_Curve);
      }

      foreach (List<AM_CurveSecondary> v in new List<AM_CurveSecondary>[] {
      ri.m_PuffyBorders,
      ri.m_PuffyPointAreas,
      ri.m_PuffyLineAreas})
      {
        for (int i = 0; i < v.Count; ++i)
        {
          AM_CurveSecondary ps_crv = v[i];

          // Uses the same insert-and-skip index trick as ProcessCurves. When the split returns
          // nothing, the curve is left in place unchanged.
          Curve[] splits = SplitCurveWithBoundaries(ri.m_Curve, work_crvs,
          ps_crv.Curve);
          if (splits != null && splits.Length > 0)
          {
            v.RemoveAt(i);
            foreach (Curve crv in splits)
            {
              AM_CurveSecondary new_ps_crvInfo = ps_crv.DuplicateData(crv) as
                  AM_CurveSecondary;
              v.Insert(i, new_ps_crvInfo);
                AddDebugEntity(new_ps_crvInfo.Curve, System.Drawing.Color.Gray, "inner_debug");
            }

            i += (splits.Length - 1);
          }
        }
      }

      foreach(AM_CurveInfo aci in work_crvs){
        AddDebugEntity(aci.Curve, System.Drawing.Color.Blue, "boundary_debug");
      }

      List<AM_CurveInfo> other_crvs = new List<AM_CurveInfo>();

      foreach (Tuple<AM_CurveInfo, int> t in ri.m_InnerCurves)
      {
        AM_CurveInfo crv = t.Item1;
        if (crv.Type == AM_CurveInfo.EType.Boundary)
        {
          continue;
        }

        other_crvs.Add(crv);
      }

      foreach (AM_CurveSecondary ps_crv in ri.m_PuffyBorders)
      {
        other_crvs.Add(ps_crv);
      }
      foreach (AM_CurveSecondary ps_crv in ri.m_PuffyPointAreas)
      {
        other_crvs.Add(ps_crv);
      }
      foreach (AM_CurveSecondary ps_crv in ri.m_PuffyLineAreas)
      {
        other_crvs.Add(ps_crv);
      }

      // Each pair is visited once with j > i. SplitInnerCurves rewrites curve i in place, and the
      // rejoined pieces replace curve j. Because these AM_CurveInfo objects are shared with the
      // region's lists, the region sees the new curves directly.
      for (int i = 0; i < other_crvs.Count - 1; ++i)
      {
        AM_CurveInfo other_crvInfo = other_crvs[i];

        for (int j = i + 1; j < other_crvs.Count; ++j)
        {
          AM_CurveInfo inner_crvInfo = other_crvs[j];

          Curve[] splits = SplitInnerCurves(other_crvInfo, inner_crvInfo.Curve);
          if (splits != null)
          {
            // all splits were contained
            Curve[] res = Curve.JoinCurves(splits, m_Tol);
            if (res.Length == 1)
            {
              inner_crvInfo.Curve = res[0];
            }
          }
        }
      }

      foreach(AM_CurveInfo aci in other_crvs){
        AddDebugEntity(aci.Curve, System.Drawing.Color.Magenta, "debug_inners");
      }
    }

    /// <summary>
    /// Removes every point puffy circle that collides with the region's outer curve at m_Tol, so
    /// only circles fully clear of the border are meshed. The i-- keeps the loop on the element
    /// that shifts into the removed slot.
    /// </summary>
    void ExcludeCollisionAreas(AM_RegionInfo tn)
    {
      List<Curve> unions = new List<Curve>();

      int ii = 1;

      if (ii != 0)
      {
        int exCount = 0;

        for (int i = 0; i < tn.m_PuffyPointAreas.Count; i++)
        {
          AM_CurveSecondary ds = tn.m_PuffyPointAreas[i];

          if (Curve.PlanarCurveCollision(ds.Curve, tn.m_Curve.Curve,
            Plane.WorldXY, m_Tol))
          {
            tn.m_PuffyPointAreas.RemoveAt(i);
            exCount++;
            i--;
          }
          else
          {
            unions.Add(ds.Curve);
          }
        }
      }
    }

    /// <summary>
    /// Feeds every curve of each region to a new AM_Region in a fixed order (outer curve, holes,
    /// border offsets, weight points, inner curves, point circles, line outlines) and then meshes
    /// it. Point circles and weight points use half the edge length. Polyline curves flagged with
    /// constrained points are added from their vertices instead of being resampled.
    /// </summary>
    internal bool BuildFlatMesh()
    {
      if (m_settings == null)
      {
        return false;
      }

      if (m_Regions == null || m_Regions.Count == 0)
      {
        return false;
      }

      double edge_length = m_settings.EdgeLength;

      foreach (AM_RegionInfo ri in m_Regions)
      {
        AM_Region rgn = new AM_Region();
        ri.m_Region = rgn;

        Curve crv = ri.m_Curve.Curve;
        if (ri.m_Curve.HasContrainedPoints && crv is PolylineCurve)
        {
          Polyline pline = (crv as PolylineCurve).ToPolyline();
          rgn.AddCurveFromPoint(pline, edge_length, false, true);
        }
        else
        {
          rgn.AddCurve(crv, edge_length, false, true);
        }

        for (int i = 0; i < ri.m_Children.Count; ++i)
        {
          AM_CurveInfo inner_crvInfo = ri.m_Children[i].m_Curve;
          if (inner_crvInfo.HasContrainedPoints && inner_crvInfo.Curve is PolylineCurve)
          {
            Polyline pline = (inner_crvInfo.Curve as PolylineCurve).ToPolyline();
            rgn.AddCurveFromPoint(pline, edge_length, false, true);
          }
          else
          {
            rgn.AddCurve(inner_crvInfo.Curve, edge_length, false, true);
          }
        }

        if (ri.m_PuffyBorders != null)
        {
          foreach (AM_CurveSecondary ps_crv in ri.m_PuffyBorders)
          {
            rgn.AddCurve(ps_crv.Curve, edge_length, true, true);
          }
        }

        for (int i = 0; i < ri.m_InnerPoints.Count; ++i)
        {
          Point p = ri.m_InnerPoints[i];
          rgn.AddWeigthPoint(p, edge_length / 2.0);
        }

        

        for (int i = 0; i < ri.m_InnerCurves.Count; ++i)
        {
          AM_CurveInfo crv_info = ri.m_InnerCurves[i].Item1;
          Curve inner_crv = crv_info.Curve;

          int boundaryIndex = -1;
          if (crv_info.HasContrainedPoints && crv_info.Curve is PolylineCurve)
          {
            Polyline pline = (crv_info.Curve as PolylineCurve).ToPolyline();
            boundaryIndex = rgn.AddCurveFromPoint(pline, edge_length, false, true);
          }
          else
          {
            boundaryIndex = rgn.AddCurve(inner_crv, edge_length, inner_crv.IsClosed, true);
          }

          // Records the boundary index the region assigned to this curve. PostProcessInnerCut and
          // PostProcessInnerPuffyness look it up in rgn.MeshBoundaries, so they depend on this
          // method having run.
          ri.m_InnerCurves[i] = new Tuple<AM_CurveInfo, int>(crv_info,
              boundaryIndex);
        }

        for (int i = 0; i < ri.m_PuffyPointAreas.Count; ++i)
        {
          Curve area_crv = ri.m_PuffyPointAreas[i].Curve;
          rgn.AddCurve(area_crv, edge_length / 2.0, true, false);
        }

        foreach (AM_CurveSecondary ps_crv in ri.m_PuffyLineAreas)
        {
          rgn.AddCurve(ps_crv.Curve, edge_length, true, true);
        }

        // The same MinLengthAdapter value from settings is applied to every loop of the region
        // before meshing.
        foreach (AM_RegionBoundary loop in rgn.Loops)
        {
          loop.MinLengthAdapter = m_settings.MinLengthAdapter;
        }

        bool buildMesh = true;
        
        if (rgn != null && buildMesh)
        {
          // On success, the per-vertex zetas and the curve ID mapping are initialised. On failure
          // the method returns at once with Boundary_intersection; later regions then have no
          // AM_Region, and BuildMeshThickness skips those.
          if (rgn.BuildMesh())
          {
            ri.InitZetas(m_settings.Thickness);
            ri.InitCurvesIDMapping();
          }
          else
          {
            m_ErrorCode = EErrorCode.Boundary_intersection;
            return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Inner points and lines set Puffyness first, then the stitching faces are tagged, and the
    /// border pass runs last, so near the borders its Puffyness values overwrite the earlier ones.
    /// </summary>
    void PostProcessPuffyness(AM_RegionInfo rgn_info)
    {
      PostProcessInnerPuffyness(rgn_info);
      PostProcessInnerCut(rgn_info);
      PostProcessBorderPuffyness(rgn_info);
    }

    /// <summary>
    /// Runs only when some border offset is positive and the thickness is non-zero. Each container
    /// is the outer curve or a hole that has an offset. For each one it finds the mesh vertices on
    /// that curve, floods inward to the vertices within the container's offset, tags nearby faces
    /// with the container's ID, and sets each flooded vertex's Puffyness by interpolating across
    /// the band.
    /// </summary>
    private void PostProcessBorderPuffyness(AM_RegionInfo rgn_info)
    {
      AM_Region region = rgn_info.m_Region;
      List<AM_VtxZeta> vertexZetas = rgn_info.m_Vertices_Zetas;

      double th = m_settings.Thickness;
      AM_Mesh2d mesh2d = region.Mesh2D;

      bool canContinue = m_settings.PuffynessBorderOffset > 0 || rgn_info.m_Curve.Offset > 0;
      foreach (AM_RegionInfo child in rgn_info.m_Children)
      {
        if (child.m_Curve.Offset > 0)
        {
          canContinue = true;
          break;
        }
      }

      if (canContinue && m_settings.Thickness != 0.0)
      {
        // as each border limit has different curve offset to deal with
        // we first iterate over them all and build a container for each of them so that
        // we can iterate individually later

        List<AM_CurveInfo> containers = new List<AM_CurveInfo>();
        if (m_settings.PuffynessBorderOffset > 0 || rgn_info.m_Curve.Offset > 0)
        {
          containers.Add(rgn_info.m_Curve);
        }

        foreach (AM_RegionInfo child in rgn_info.m_Children)
        {
          if (child.m_Curve.Offset > 0)
            containers.Add(child.m_Curve);
        }

        // for each container (puffiness border), find all the vertices that belongs to
        // that container and update it's falloff depending on the distance to the border curve
        foreach (AM_CurveInfo container in containers)
        {
          Curve crv = container.Curve;

          List<int> transitionVts = new List<int>();
          List<AM_Vertex> borderVts = new List<AM_Vertex>();

          AM_Mesh2d mesh = region.Mesh2D;

          // determine flag for vertices to belong to border
          // we have to traverse them all !
          for (int i = 0; i < mesh.ArrayVertices.Count; ++i)
          {
            AM_Vertex v3 = mesh.ArrayVertices[i];

            // this container only contains AM_vertexes on the boundary
            bool is_on = (v3.Flag & AM_Vertex.EFlag.PtII) > 0;
            v3.Flag &= ~AM_Vertex.EFlag.Work;
            if (is_on && BelongToBorder(v3))
            {
              Point3d pt = AM_Util.To3d(v3.Coord);
              double t;
              crv.ClosestPoint(pt, out t);
              if ((crv.PointAt(t) - pt).Length < m_Tol)
              {
                borderVts.Add(v3);
              }
            }
          }

          // InnerLines flags are cleared on both halves of every edge so that BelongToBorder sees
          // no inner-line edges for this container.
          for (int i = 0; i < mesh.ArrayWEdges.Count; ++i)
          {
            AM_Coedge we = mesh.ArrayWEdges[i];
            we.Edge().Flag &= ~AM_Edge.EFlag.InnerLines;
            we.Edge().Symm().Flag &= ~AM_Edge.EFlag.InnerLines;
          }

          // borderVts grows inside the loop: vertices that hit AddTransitionVertexes' visit limit
          // come back as new seeds with a fresh counter. The Count is read again on every
          // iteration, so those seeds are processed too.
          for (int i = 0; i < borderVts.Count; i++)
          {
            AM_Vertex borderVt = borderVts[i];

            int j = 0;
            List<AM_Vertex> restart_vts = new List<AM_Vertex>();

            AddTransitionVertexes(crv, borderVt, transitionVts, restart_vts, ref j, container.Offset);

            if (restart_vts.Count > 0)
            {
              borderVts.AddRange(restart_vts);
            }
          }

          if (rgn_info.m_PuffyBorders != null)
          {
            HashSet<AM_Face> inFaces = new HashSet<AM_Face>();
            foreach (int tvi in transitionVts)
            {
              AM_Vertex currentvt = mesh.ArrayVertices[tvi];
              List<AM_Face> pt_connects = new List<AM_Face>();

              currentvt.GetNumConnectedFaces(pt_connects);

              double minGeomDist = double.MaxValue;
              Point3d minGeomPt = Point3d.Unset;

              foreach (AM_CurveSecondary ces in rgn_info.m_PuffyBorders)
              {
                double geomParam;
                // Only offset curves whose parent is this container are considered, so a hole's
                // band uses the hole's own offset curves.
                if (!(ces.Parent == container && ces.Curve.ClosestPoint(AM_Util.To3d(currentvt.Coord),
                 out geomParam)))
                  continue;

                Point3d geomPt = ces.Curve.PointAt(geomParam);
                double d1 = (geomPt - AM_Util.To3d(currentvt.Coord)).Length;
                if (d1 < minGeomDist)
                {
                  minGeomDist = d1;

                  minGeomPt = geomPt;
                }
              }
              bool hasTransition = true;

              if (minGeomPt != Point3d.Unset)
              {
                // curOffset is the distance to the inner offset curve and d3 the distance to the
                // border. d2 is the larger of the container offset and their sum. For example,
                // with Offset 2, a vertex 0.5 from the border and 1.5 from the offset curve gives
                // d4 = 2, d2 = 2, and later it2 = 0.75.
                double curOffset = (minGeomPt - AM_Util.To3d(currentvt.Coord)).Length;
                double d2 = container.Offset;

                double t;
                if (hasTransition && crv.ClosestPoint(AM_Util.To3d(currentvt.Coord), out t))
                {
                  Point3d ptBorder = crv.PointAt(t);
                  double d3 = ptBorder.DistanceTo(AM_Util.To3d(currentvt.Coord));
                  double d4 = curOffset + d3;

                  if (d4 > d2) d2 = d4;

                  // get n_from the vt
                  // consider all the inner points to be sure it's not
                  // in a ptii area, and if it's not, then we set the
                  // d_2 offset globally

                  foreach (AM_Face face in pt_connects)
                  {
                    // inFaces makes each face receive this container's ID at most once, even
                    // though neighbouring transition vertices share faces.
                    if (inFaces.Contains(face))
                    {
                      continue;
                    }

                    inFaces.Add(face);

                    if (AM_Util.To3d(face.Center).DistanceTo(ptBorder) < d2)
                    {
                      face.WorkID = rgn_info.m_WorkID.GetWorkID(face.WorkID, container.ID);
                    }
                  }
                }

                if (true)
                {
                  // The low end of the interpolation is PuffynessBorderParam times the thickness,
                  // or 1 - Offset/th when the offset is smaller than the thickness. For example,
                  // th 2 and Offset 0.5 give 0.75, so the low end is 1.5. Taper style uses
                  // 0.001/th with linear interpolation instead.
                  double cparam2 = m_settings.PuffynessBorderParam * 1.0;
                  if (container.Offset < th && th > 0)
                  {
                    cparam2 = 1.0 - container.Offset / th;
                  }

                  AM_Util.EInterpolation it = AM_Util.EInterpolation.Parabolic;
                  if (m_settings.PuffBorderStyle == AM_Settings.PuffynessBorderStyle.Taper)
                  {
                    cparam2 = 0.001 / th;
                    it = AM_Util.EInterpolation.Linear;
                  }

                  double it2 = curOffset / d2;
                  // The interpolation parameter is 1 - curOffset/d2, which is 0.25 in the example
                  // above. The result becomes Puffyness as th minus it, and BuildThickness later
                  // subtracts that amount from the top surface.
                  double it3 = AM_Util.Interpolation(it, cparam2 * th, th, 1.0 - it2);

                  // The zeta is read, changed and written back into the list, so the change is
                  // stored even if AM_VtxZeta is a value type.
                  AM_VtxZeta curZeta = vertexZetas[currentvt.Index];
                  curZeta.Puffyness = th - it3;
                  vertexZetas[currentvt.Index] = curZeta;
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Uses each stitched AM_Face's Index as a face index in the region's Rhino mesh. This runs
    /// after BuildThickness, so the stitched top faces are removed once the stitching geometry has
    /// been appended.
    /// </summary>
    private void DeleteStitchingsFaces(AM_RegionInfo region_info){
      Mesh mesh = region_info.m_RhinoMesh;
      var stitchedFaces = region_info.m_MapStitchFaces;
      List<int> faceIndexes = new List<int>();
      foreach (var kvp in stitchedFaces)
      {
        faceIndexes.Add(kvp.Key.Index);
      }
      if(faceIndexes.Count > 0){
        mesh.Faces.DeleteFaces(faceIndexes);
      }
    }

    /// <summary>
    /// Flood fill across faces starting from an edge's CCW face. A face is taken only if its center
    /// lies within 1.1 times the stitching offset of the curve. The fill then crosses every edge
    /// that is not a boundary or inner line into faces not yet taken. For example, Offset 1 accepts
    /// face centers up to 1.1 from the curve.
    /// </summary>
    private void FindFacesInZone(AM_Edge e,
            HashSet<AM_Face> inner_faces,
            AM_CurveInfo crv_info, List<AM_Edge> edges, ref int level)
    {
      e.SetFlag(AM_Edge.EFlag.Work, true);
      
      AM_CurveWork cw = crv_info as AM_CurveWork;
      AM_Face fa = e.CcwFace();

      if (fa != null)
      {
        Point3d pt = AM_Util.To3d(fa.Center);
        double param;
        // The bounded ClosestPoint fails beyond 1.1·Offset. The explicit distance check then makes
        // the rejection final, whatever parameter the failed call left behind.
        if (!cw.Curve.ClosestPoint(pt, out param, 1.1 * cw.Offset))
        {
          if (cw.Curve.PointAt(param).DistanceTo(pt) > 1.1 * cw.Offset)
          {
            return;
          }
        }

        level++;
        inner_faces.Add(fa);

        for (int k = 0; k < fa.NumEdges; ++k)
        {
          AM_Edge fa_e = fa[k];
          if ((fa_e.Flag & AM_Edge.EFlag.BoundaryLines) != 0
              || (fa_e.Flag & AM_Edge.EFlag.InnerLines) != 0
              || inner_faces.Contains(fa_e.Symm().CcwFace()))
          {
            continue;
          }

          // level counts the faces taken from this seed and never decreases. Past 24, the edge is
          // appended to the caller's edges list and recursion stops, and PostProcessInnerCut's
          // loop later resumes from it as a new seed.
          if(level > 24){
            edges.Add(fa_e);
            return;
          }

          fa_e.SetFlag(AM_Edge.EFlag.Work, true);

          AM_Edge symm = fa_e.Symm();
          FindFacesInZone(symm, inner_faces, cw, edges, ref level);
        }
      }
    }

    /// <summary>
    /// For each Stitching inner curve, clears the edge and vertex flags, floods the faces within
    /// 1.1·Offset on both sides of the curve's mesh boundary, and records the results. Boundary
    /// edges of those faces map to the curve in m_MapCutLines, and each face gets the curve ID
    /// folded into its WorkID and an entry in m_MapStitchFaces. A face reached by several
    /// stitchings ends up mapped to the last one.
    /// </summary>
    private void PostProcessInnerCut(AM_RegionInfo rgn_info)
    {
      AM_Region rgn = rgn_info.m_Region;
      AM_Mesh2d mesh = rgn.Mesh2D;

      double th = m_settings.Thickness;

      HashSet<AM_Face> oldTopologyVisitedFaces = new HashSet<AM_Face>();

      for (int i = 0; i < rgn_info.m_InnerCurves.Count; ++i)
      {
        AM_CurveWork cw = rgn_info.m_InnerCurves[i].Item1 as AM_CurveWork;
        if (cw == null || cw.Type != AM_CurveInfo.EType.Stitching)
        {
          continue;
        }

        HashSet<AM_Face> inner_faces = new HashSet<AM_Face>();

        int boundID = rgn_info.m_InnerCurves[i].Item2;
        AM_Boundary boundary = rgn.MeshBoundaries[boundID];
        double offset = cw.Offset;

        for (int j = 0; j < mesh.ArrayWEdges.Count; ++j)
        {
          AM_Coedge we = mesh.ArrayWEdges[j];
          we.Edge().Flag &= ~AM_Edge.EFlag.InnerLines;
          we.Edge().Symm().Flag &= ~AM_Edge.EFlag.InnerLines;
        }

        for (int j = 0; j < mesh.ArrayVertices.Count; ++j)
        {
          AM_Vertex v = mesh.ArrayVertices[j];
          v.SetFlag(AM_Vertex.EFlag.Work, false);
        }

        List<AM_Edge> edges = new List<AM_Edge>();
        boundary.GetEdges(mesh, edges);
        // edges grows while this loop runs, because FindFacesInZone appends resume points, so the
        // loop also processes those later seeds.
        for(int j = 0; j < edges.Count; ++j){
          AM_Edge e = edges[j];
          int level = 0;
          FindFacesInZone(e, inner_faces, cw, edges, ref level);
          int level2 = 0;
          FindFacesInZone(e.Symm(), inner_faces, cw, edges, ref level2);
        }         

        if (inner_faces.Count > 0)
        {
          Dictionary<int, int> map = new Dictionary<int, int>();
          foreach (AM_Face fa in inner_faces)
          {
            oldTopologyVisitedFaces.Add(fa);

            int[] newIds = new int[fa.NumEdges];

            for (int k = 0; k < fa.NumEdges; ++k)
            {
              AM_Edge fa_e = fa[k];

              if ((fa_e.Flag & AM_Edge.EFlag.BoundaryLines) > 0)
              {
                rgn_info.m_MapCutLines[fa_e] = cw;
                rgn_info.m_MapCutLines[fa_e.Symm()] = cw;
              }

              AM_Vertex vt = fa.Vertex(k);
              if ((vt.Flag & AM_Vertex.EFlag.Work) > 0)
              {
                newIds[k] = map[vt.Index];
              }
              else
              {
                vt.SetFlag(AM_Vertex.EFlag.Work, true);
                map[vt.Index] = newIds[k];
              }
            }

            fa.WorkID = rgn_info.m_WorkID.GetWorkID(fa.WorkID, cw.ID);

            rgn_info.m_MapStitchFaces[fa] = cw;
          }
        }
      }
    }

    /// <summary>
    /// Applies puffyness in two passes. First, each inner weight vertex is raised to
    /// PuffynessPtParam·th and every mesh vertex within PuffynessPtOffset of it is blended toward
    /// that height. Second, for Puffyness and Selected_bevel inner curves, vertices flooded within
    /// the curve's offset are blended from th - Depth at the curve up to th at the offset distance.
    /// </summary>
    private void PostProcessInnerPuffyness(AM_RegionInfo rgn_info)
    {
      AM_Region rgn = rgn_info.m_Region;

      AM_Mesh2d mesh = rgn.Mesh2D;

      double cpOffset = m_settings.PuffynessPtOffset;
      double th = m_settings.Thickness;

      List<AM_VtxZeta> vtxZetas = rgn_info.m_Vertices_Zetas;

      {
        for (int j = 0; j < rgn.ArrayInnerVertex.Count; ++j)
        {
          AM_RegionVertex work_pt = rgn.ArrayInnerVertex[j];
          if (work_pt.MeshVertex == null) continue;

          if (work_pt.MeshVertex != null)
          {
            // With th 2 and PuffynessPtParam 0.25 the weight vertex gets Z = 0.5. A vertex 1.5
            // away with an offset of 3 uses parameter 0.5 between 0.5 and 2. This pass checks
            // every mesh vertex for every weight vertex.
            work_pt.MeshVertex.Z = m_settings.PuffynessPtParam * th;
          }

          for (int i = 0; i < mesh.ArrayVertices.Count; ++i)
          {
            AM_Vertex vt = mesh.ArrayVertices[i];

            double distanceToMinMax = (work_pt.MeshVertex.Coord - vt.Coord).Length;
            if (distanceToMinMax < cpOffset)
            {
              double cparam = distanceToMinMax / cpOffset;
              double r = AM_Util.Interpolation(AM_Util.EInterpolation.Parabolic,
                  work_pt.MeshVertex.Z,
                  th, cparam);

              AM_VtxZeta curZeta = vtxZetas[vt.Index];

              curZeta.Puffyness = th - r;

              vtxZetas[vt.Index] = curZeta;
              
            }
          }
        }
      }

      
      for (int i = 0; i < rgn_info.m_InnerCurves.Count; ++i)
      {
        int boundID = rgn_info.m_InnerCurves[i].Item2;
        // The boundary lookup runs before the type filter, so every inner curve needs a valid
        // index from BuildFlatMesh, not only the ones processed here.
        AM_Boundary boundary = rgn.MeshBoundaries[boundID];

        AM_CurveWork cw = rgn_info.m_InnerCurves[i].Item1 as AM_CurveWork;
        // The null-conditional makes inner curves that are not AM_CurveWork compare as a
        // non-matching type, so they are skipped along with stitchings.
        if (cw?.Type != AM_CurveInfo.EType.Puffyness && cw?.Type != AM_CurveInfo.EType.Selected_bevel)
        {
          continue;
        }

        double offset = cw.Offset;

        // With Depth = (1 - PuffynessPtParam)·th from SetCurves, this is PuffynessPtParam·th. For
        // example, th 2 and param 0.25 give Depth 1.5 and an extreme height of 0.5.
        double offsetExtreme = th - cw.Depth;

        if (offset == 0)
        {
          continue;
        }

        for (int j = 0; j < mesh.ArrayWEdges.Count; ++j)
        {
          AM_Coedge we = mesh.ArrayWEdges[j];
          we.Edge().Flag &= ~AM_Edge.EFlag.InnerLines;
          we.Edge().Symm().Flag &= ~AM_Edge.EFlag.InnerLines;
        }

        List<AM_Vertex> boundary_vertices = new List<AM_Vertex>();
        for (int j = 0; j < boundary.GetNumVertices(); ++j)
        {
          AM_Vertex v = boundary.Vertex(j);
          boundary_vertices.Add(v);
        }

        // Seeds are the mesh vertices on the curve's boundary, and the list grows with restart
        // vertices exactly as in the border pass.
        List<int> transition_vts = new List<int>();
        for (int j = 0; j < boundary_vertices.Count; j++)
        {
          AM_Vertex vt = boundary_vertices[j];

          int i_lvl = 0;
          List<AM_Vertex> restart_vts = new List<AM_Vertex>();
          AddTransitionVertexes(cw.Curve, vt, transition_vts, restart_vts, ref i_lvl, offset);

          if (restart_vts.Count > 0)
          {
            boundary_vertices.AddRange(restart_vts);
          }
        }

        foreach (int vi in transition_vts)
        {
          AM_Vertex currentvt = mesh.ArrayVertices[vi];

          double t;
          // Flooded vertices are already within the offset, so the 2·offset search limit only
          // drops vertices where no curve point is found.
          if (!cw.Curve.ClosestPoint(AM_Util.To3d(currentvt.Coord), out t, 2.0 * offset))
            continue;

          List<AM_Face> pt_connects = new List<AM_Face>();

          currentvt.GetNumConnectedFaces(pt_connects);

          // get n from the vt

          // and also get for each of these faces their dist to curve
          // to decide if they are going to be updated or not

          Point3d pt = cw.Curve.PointAt(t);

          // The distance is normalised by the offset. For example, 0.5 from the curve with an
          // offset of 2 gives 0.25, which interpolates between th - Depth and th.
          double d1 = (pt - AM_Util.To3d(currentvt.Coord)).Length / offset;
          double d2 = AM_Util.Interpolation(AM_Util.EInterpolation.Parabolic, offsetExtreme, th, d1);

          AM_VtxZeta curZeta = vtxZetas[currentvt.Index];

          curZeta.Puffyness = th - d2;

          vtxZetas[currentvt.Index] = curZeta;

          foreach (AM_Face face in pt_connects)
          {
            if (AM_Util.To3d(face.Center).DistanceTo(pt) < offset)
            {
              face.WorkID = rgn_info.m_WorkID.GetWorkID(face.WorkID, cw.ID);
            }
          }
        }
      }

      
    }

    /// <summary>
    /// Copies vertices in ArrayVertices order and faces with 3 or 4 edges. Faces with any other
    /// edge count are skipped. On an empty target mesh, Rhino vertex i matches mesh2d vertex i, and
    /// BuildThickness depends on that. Every vertex gets the same Z: 0 by default, or
    /// Thickness·PuffynessPtParam when z_zero is false.
    /// </summary>
    internal void AddToRhinoMesh(AM_Mesh2d mesh, Mesh rhino_mesh, bool z_zero = true)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;

      bool negativeBuild = m_settings.Thickness < 0;

      int vsize = mesh.ArrayVertices.Count;

      Dictionary<int, int> vtxMap = new Dictionary<int, int>();

      double puffHeight = m_settings.Thickness * m_settings.PuffynessPtParam;
      if (z_zero)
      {
        puffHeight = 0;
      }

      for (int i = 0; i < mesh.ArrayVertices.Count; ++i)
      {
        AM_Vertex cur = mesh.ArrayVertices[i];

        Point3d vtx = cur.Coord3d;
        vtx.Z = puffHeight;

        int v = rhino_mesh.Vertices.Add(vtx);

        vtxMap[i] = v;
      }

      for (int i = 0; i < mesh.ArrayFaces.Count; ++i)
      {
        AM_Face curFace = mesh.ArrayFaces[i];
        int nume = curFace.NumEdges;
        if (nume == 3)
        {
          int[] ids = new int[]{
            vtxMap[curFace.Vertex(0).Index],
            vtxMap[curFace.Vertex(1).Index],
            vtxMap[curFace.Vertex(2).Index]};

          // A negative thickness builds the solid below the plane, so the winding is reversed by
          // swapping two vertices while the first stays fixed.
          if (negativeBuild)
          {
            AM_Util.Swap(ref ids[1], ref ids[2]);
          }

          rhino_mesh.Faces.AddFace(ids[0], ids[1], ids[2]);
        }
        else if (nume == 4)
        {
          int[] ids = new int[] {
            vtxMap[curFace.Vertex(0).Index],
            vtxMap[curFace.Vertex(1).Index],
            vtxMap[curFace.Vertex(2).Index],
            vtxMap[curFace.Vertex(3).Index]};

          if (negativeBuild)
          {
            AM_Util.Swap(ref ids[1], ref ids[3]);
          }

          rhino_mesh.Faces.AddFace(ids[0], ids[1], ids[2], ids[3]);
        }
      }

      rhino_mesh.Normals.ComputeNormals();
    }

    

    /// <summary>
    /// Returns the stitching curve that owns a cut edge, searching regions in order and stopping at
    /// the first map that contains the edge. Returns null when no region has it.
    /// </summary>
    private AM_CurveInfo GetCurveInfo(AM_Edge e)
    {
      foreach (AM_RegionInfo rgn_info in m_Regions)
      {
        AM_CurveInfo crv_info = null;
        if (rgn_info.m_MapCutLines.TryGetValue(e, out crv_info))
        {
          return crv_info;
        }
      }

      return null;
    }

    /// <summary>
    /// For each region that has a flat mesh: build the Rhino mesh at Z 0, compute collider falloff,
    /// apply puffyness, add thickness, then delete the stitched faces. This order matters because
    /// each step reads the zetas or face tags left by the step before it.
    /// </summary>
    internal bool BuildMeshThickness()
    {
      for (int i = 0; i < m_Regions.Count; ++i)
      {
        AM_RegionInfo rgn_info = m_Regions[i];
        AM_Region rgn = rgn_info.m_Region;
        if (rgn == null || rgn.Mesh2D == null)
        {
          continue;
        }

        rgn_info.m_RhinoMesh = new Mesh();

        AddToRhinoMesh(rgn.Mesh2D, rgn_info.m_RhinoMesh);
        
        BuildFalloffLayers(rgn_info);
        
        PostProcessPuffyness(rgn_info);

        if (m_settings.Thickness != 0.0)
        {
          BuildThickness(rgn_info);
        }

        DeleteStitchingsFaces(rgn_info);
      }

      return true;
    }

    /// <summary>
    /// Does nothing without colliders. Otherwise it drapes a copy of the flat mesh onto the merged
    /// colliders: each vertex under a collider jumps to the highest hit (lowest for a negative
    /// thickness), and nearby vertices are blended toward it. The smoothed Z of each vertex is
    /// stored as its Falloff.
    /// </summary>
    private void BuildFalloffLayers(AM_RegionInfo region_info)
    {
      var colliders = region_info.m_Colliders;
      if (colliders == null || colliders.Count == 0)
      {
        return;
      }

      Mesh work_rhino_mesh = region_info.m_RhinoMesh.DuplicateMesh();

      double falloffDistance = region_info.m_Falloff;
      Mesh bigMesh = new Mesh();
      foreach (Mesh m in colliders)
      {
        bigMesh.Append(m);
      }

      Dictionary<int, double> offsetDict = new Dictionary<int, double>();


      // Calculate the maximum height from the raycast intersections
      double maxHeight = 0;
      double minHeight = 0;

      // Access the Z data of each vertex in the mesh
      List<AM_VtxZeta> zetas = region_info.m_Vertices_Zetas;

      bool applyMaxZ = m_settings.Thickness > 0;
      HashSet<int> origSupports = new HashSet<int>();
      RTree supportRtree = new RTree();
      Vector3d zAxis = Vector3d.ZAxis;
      for (int i = 0; i < work_rhino_mesh.Vertices.Count; i++)
      {
        Point3f p = work_rhino_mesh.Vertices[i];
        // The vertical probe spans only ±1000 from the vertex, so collider geometry farther above
        // or below than that is not hit.
        Line l = new Line((Point3d)p + new Point3d(0, 0, -1000), (Point3d)p + new Point3d(0, 0, 1000));

        Point3d[] results = Intersection.MeshLine(bigMesh, l, out _);

        // intersect z axis with big mesh
        // find biggest Z value and store it as the height
        if (p.Z < 0)
        {
          offsetDict.Add(i, p.Z);

        }
        if (results.Length > 0)
        {

          // Both extremes start at 0. With hits at Z 3 and 5 the vertex is lifted to 5, and hits
          // entirely below 0 do not lower it when the thickness is positive.
          double maxHeightPt = 0;
          double minHeightPt = 0;
          foreach (var z in results)
          {
            if (z.Z > maxHeightPt)
            {
              maxHeightPt = z.Z;
            }

            if (z.Z < minHeightPt)
            {
              minHeightPt = z.Z;
            }
          }
          origSupports.Add(i);
          if (!applyMaxZ)
          {
            work_rhino_mesh.Vertices.SetVertex(i, p.X, p.Y, minHeightPt + p.Z);
          }else
          {
            work_rhino_mesh.Vertices.SetVertex(i, p.X, p.Y, maxHeightPt + p.Z);

          }
          if (maxHeightPt > maxHeight)
          {
            maxHeight = maxHeightPt;
          }

          if (minHeightPt < minHeight)
          {
            minHeight = minHeightPt;
          }
        }
        // Every vertex goes into the tree at its lifted position, whether or not it was hit, and
        // the neighbour search below uses these positions.
        supportRtree.Insert((Point3d)work_rhino_mesh.Vertices[i], i);
      }

      // iterate work rhinomesh verts. search neighbors within falloff * 3 dist (sphere search)
      // find the highest Z value (discarding neighbors that are higher than the current vert)
      Dictionary<int, Point3f> replaceVerts = new Dictionary<int, Point3f>();
      var work_rhino_mesh1 = work_rhino_mesh;
      double searchDist = falloffDistance * 3;
      var contraintFalloff = region_info.m_constraintFalloff;

      // Runs in parallel over the vertices. It reads only the lifted positions and collects the
      // new heights separately, so every vertex blends against the same unchanged snapshot.
      Action<int> loopAction = (i) =>
      {
        Point3f thisVertex = work_rhino_mesh1.Vertices[i];
        double minDistance = falloffDistance;
        double constrained_search_radius = falloffDistance;
        Point3d constrained_pt = Point3d.Unset;
        Point3f pointRef = Point3f.Origin;
        bool found = false;
        // search lateral falloff sphere
        // falloff type high limit

        if (contraintFalloff)
        {
          double out_param_crv;
          Point3d pt_ = new Point3d(thisVertex);
          // In constrained mode the nearest point of the outer curve within one falloff distance
          // becomes the reference, and the blend radius later shrinks to the XY distance between
          // that point and the support vertex.
          if (region_info.m_Curve.Curve.ClosestPoint(pt_, out out_param_crv))
          {
            Point3d p_crv = region_info.m_Curve.Curve.PointAt(out_param_crv);
            if (p_crv.DistanceTo(pt_) < constrained_search_radius)
            {
              constrained_pt = p_crv;
            }
          }
        }

        supportRtree.Search(new Sphere(thisVertex, searchDist), (sender, e) =>
        {
          Point3f vert = work_rhino_mesh1.Vertices[e.Id];


          // The distance is measured in XY only, because the neighbour is projected to this
          // vertex's Z. Only neighbours above (or below, for a negative thickness) are candidates,
          // and the nearest one wins.
          double dist = thisVertex.DistanceTo(new Point3f(vert.X, vert.Y, thisVertex.Z));
          if (dist < minDistance)
          {
            if ((applyMaxZ && vert.Z > thisVertex.Z) || (!applyMaxZ && vert.Z < thisVertex.Z))
            {
              minDistance = dist;
              pointRef = vert;
              found = true;
            }
          }
        });

        if (found)
        {
          if (minDistance < constrained_search_radius)
          {
            if ((applyMaxZ && pointRef.Z > thisVertex.Z) || (!applyMaxZ && pointRef.Z < thisVertex.Z))
            {
              if (constrained_pt != Point3d.Unset)
              {
                constrained_search_radius = AM_Util.To2d(constrained_pt).DistanceTo(AM_Util.To2d((Point3d)pointRef));

              }
              // For example, with falloff 4, a support vertex 1 away at Z 5 and this vertex at 0:
              // t = 0.25, the cubic 2t³ - 3t² + 1 = 0.84375, so zOffset = 4.21875. Constrained
              // mode uses 1 - t² with t clamped to 1, so t = 0.5 gives 0.75.
              var t = minDistance / constrained_search_radius;
              var qt = t * t;
              var qtn = qt * t;
              var zOffset = 0.0;
              if (contraintFalloff)
              {
                if (Math.Abs(t) > 1)
                {
                  t = Math.Min(t, 1.0);
                }
                // 1 - t2
                zOffset = (pointRef.Z - Math.Max(thisVertex.Z, 0)) * (1 - t * t);
              }
              else
              {

                // 2t3 - 3t2 + 1
                zOffset = applyMaxZ ? (pointRef.Z - Math.Max(thisVertex.Z, 0)) * (2 * qtn - 3 * qt + 1) : (pointRef.Z - Math.Min(thisVertex.Z, 0)) * (2 * qtn - 3 * qt + 1);
              }

              // remove fakeMaxZ verts
              if (offsetDict.ContainsKey(i))
              {
                zOffset += offsetDict[i];
              }

              // Dictionary is not thread-safe, so writes from the parallel iterations are
              // serialised. The new positions are applied only after every iteration has finished.
              lock (replaceVerts)
              {
                replaceVerts[i] = new Point3f(thisVertex.X, thisVertex.Y, (float)(thisVertex.Z + zOffset));
              }
            }
          }
        }
      };

      AM_Util.ParallelFor(work_rhino_mesh.Vertices.Count, loopAction);
      foreach (var replaceVert in replaceVerts)
      {
        work_rhino_mesh.Vertices.SetVertex(replaceVert.Key, replaceVert.Value);
      }

      // Smooths Z only, with factor 0.8 and boundary vertices fixed. Zetas are indexed like the
      // duplicated mesh's vertices.
      work_rhino_mesh.Smooth(0.8, false, false, true, true, SmoothingCoordinateSystem.World);
      for (int i = 0; i < work_rhino_mesh.Vertices.Count; i++)
      {
        Point3f p = work_rhino_mesh.Vertices[i];
        AM_VtxZeta currentAmVtxZeta = zetas[i];
        currentAmVtxZeta.Falloff = p.Z;
        zetas[i] = currentAmVtxZeta;
      }
    }
    
    /// <summary>
    /// Sets the top surface to Thickness + Falloff - Puffyness, but only when the Rhino vertex
    /// count still matches the flat mesh. It then appends the border walls and stitching geometry
    /// and, unless SingleSide is set, a flipped bottom copy at the Falloff height.
    /// </summary>
    internal void BuildThickness(AM_RegionInfo region_info)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;

      AM_Region rgn = region_info.m_Region;
      AM_Mesh2d mesh2d = rgn.Mesh2D;
      Mesh rhinoMesh = region_info.m_RhinoMesh;

      List<AM_VtxZeta> zetas = region_info.m_Vertices_Zetas;

      int size = mesh2d.ArrayVertices.Count;
      if (size == rhinoMesh.Vertices.Count)
      {
        for (int i = 0; i < size; ++i)
        {
          AM_VtxZeta cur = zetas[i];

          Point3d pt = (Point3d)rhinoMesh.Vertices[i];
          pt.Z = cur.Thickness + cur.Falloff - cur.Puffyness;
          rhinoMesh.Vertices.SetVertex(i, pt);
        }
      }
      
      rhinoMesh.RebuildNormals();
      rhinoMesh.Compact();
      
      BuildBorderThickness(region_info);

      BuildStitchingsThickness(region_info);

      if (!m_settings.SingleSide)
      {
        Mesh bottom_mesh = new Mesh();
        AddToRhinoMesh(rgn.Mesh2D, bottom_mesh, true);
        if (size == bottom_mesh.Vertices.Count)
        {
          for (int i = 0; i < size; ++i)
          {
            AM_VtxZeta cur = zetas[i];

            Point3d pt = (Point3d)(bottom_mesh.Vertices[i]);
            pt.Z = cur.Falloff;
            bottom_mesh.Vertices.SetVertex(i, pt);
          }

          if (bottom_mesh.IsValid)
          {
            // Flipping the bottom copy's faces and normals makes it face the opposite way from the
            // top before the two are appended together.
            bottom_mesh.Flip(true, true, true);
            rhinoMesh.Append(bottom_mesh);
            rhinoMesh.RebuildNormals();
            rhinoMesh.Compact();
          }
        }
      }
    }

    /// <summary>
    /// Builds a quad wall along each open mesh edge, from the top height Thickness + Falloff -
    /// Puffyness down to Falloff. Edges next to a face tagged by a stitching with positive Depth
    /// are skipped, because BuildStitchingsThickness builds those walls. Top and bottom vertices
    /// are shared between neighbouring walls through the two maps.
    /// </summary>
    private void BuildBorderThickness(AM_RegionInfo region_info)
    {
      double th = m_settings.Thickness;
      if (th == 0) return;
      
      AM_Mesh2d mesh = region_info.m_Region.Mesh2D;

      Mesh rhino_mesh = region_info.m_RhinoMesh;

      List<AM_VtxZeta> zetas = region_info.m_Vertices_Zetas;

      int msize = mesh.ArrayVertices.Count;

      Dictionary<int, int> vtxMap = new Dictionary<int, int>();
      Dictionary<int, int> V2VOpenMap = new Dictionary<int, int>();

      Mesh work_mesh = new Mesh();
      // rawmesh faces are CCW
      for (int i = 0; i < mesh.ArrayWEdges.Count; ++i)
      {

        AM_Edge e = mesh.ArrayWEdges[i].Edge();

        AM_Face fa = e.CcwFace();
        if (e.CwFace() == null || fa == null)
        {
          AM_CurveInfo[] ci = null;
          // When the CCW face is missing, the symmetric edge is used instead, and the stitching
          // lookup is not done for that edge.
          if (fa == null)
          {
            e = e.Symm();
          }
          else if (e.CcwFace().WorkID != 0)
          {
            ci = region_info.m_WorkID.GetCurvesInSet(e.CcwFace().WorkID);
          }

          double d = 0;
          if (ci != null)
          {
            foreach (AM_CurveInfo curve in ci)
            {
              AM_CurveWork cw = curve as AM_CurveWork;
              if (cw != null && cw.Depth > 0 && cw.Type == AM_CurveInfo.EType.Stitching)
              {
                d = cw.Depth;
              }
            }
          }

          if (d != 0)
          {
            continue;
          }

          // The wall is ordered as destination top, origin top, origin bottom, destination bottom.
          // Slots 2 and 3 start as -1 and are filled below from the origin (slot 2) and the
          // destination (slot 3).
          int[] l_ids = new int[4] { e.Destination().Index, e.Origin().Index, -1, -1 };

          int[] ids = new int[4];

          for (int j = 0; j < l_ids.Length; ++j)
          {
            if (j < 2)
            {
              if (!vtxMap.TryGetValue(l_ids[j], out ids[j]))
              {
                AM_Vertex curmv = mesh.ArrayVertices[l_ids[j]];
                AM_VtxZeta curz = zetas[curmv.Index];

                Point3d pt = curmv.Coord3d;
                pt.Z = curz.Thickness + curz.Falloff - curz.Puffyness - d;

                ids[j] = work_mesh.Vertices.Add(pt);
                vtxMap[l_ids[j]] = ids[j];
              }
            }
            else
            {
              int index = j == 2 ? 1 : 0;

              AM_Vertex curmv = mesh.ArrayVertices[l_ids[index]];
              AM_VtxZeta curz = zetas[curmv.Index];

              if (!V2VOpenMap.TryGetValue(l_ids[index], out ids[j]))
              {
                Point3d pt = curmv.Coord3d;
                pt.Z = curz.Falloff;
                ids[j] = work_mesh.Vertices.Add(pt);
                V2VOpenMap[l_ids[index]] = ids[j];
                vtxMap[l_ids[j]] = ids[j];
              }
            }
          }

          // The winding follows the thickness sign, matching the top faces in AddToRhinoMesh.
          int quadFace = -1;
          if (th < 0)
          {
            quadFace = work_mesh.Faces.AddFace(ids[0], ids[3], ids[2], ids[1]);
          }
          else
          {
            quadFace = work_mesh.Faces.AddFace(ids[0], ids[1], ids[2], ids[3]);
          }

          if (quadFace < rhino_mesh.Faces.Count)
          {
            if (!(rhino_mesh.Faces[quadFace].IsValid()))
            {
              work_mesh.Faces.RemoveAt(quadFace);
            }
          }
        }
      }

      work_mesh.RebuildNormals();
      rhino_mesh.Append(work_mesh);
    }

    /// <summary>
    /// Returns a cached vertex for the key (mode, vertex index + 1). Mode 0 is the top minus the
    /// signed stitching Depth, mode 1 is the top, and mode 2 is Falloff - Puffyness, reset to
    /// Falloff if it lands on the wrong side of zero. For example, Thickness 2, Falloff 0,
    /// Puffyness 0.5 and Depth 1 give 0.5, 1.5 and -0.5 → 0.
    /// </summary>
    private int VertexIndex(AM_Vertex v, AM_CurveWork crv, Mesh rhino_mesh,
        List<AM_VtxZeta> zetas, Dictionary<Tuple<int, int>, int> mapVertices,
        int pt_on_ = 0)
    {
      Tuple<int, int> tu = new Tuple<int, int>(pt_on_, v.Index + 1);
      int res;
      if (mapVertices.TryGetValue(tu, out res))
      {
        return res;
      }
      else
      {
        AM_VtxZeta vz = zetas[v.Index];

        // Zero thickness is treated as positive so that the Depth still sinks the surface
        // downward.
        double s = vz.Thickness == 0 ? 1.0 : Math.Sign(vz.Thickness);

        Point3d pt = v.Coord3d; pt.Z = vz.Thickness + vz.Falloff - vz.Puffyness - s * crv.Depth;
        if (pt_on_ == 1)
        {
          pt.Z = vz.Thickness + vz.Falloff - vz.Puffyness;
        }
        else if (pt_on_ == 2)
        {
          pt.Z = vz.Falloff - vz.Puffyness;
          if (pt.Z < 0 && s > 0 || pt.Z > 0 && s < 0) pt.Z = vz.Falloff;
        }

        res = rhino_mesh.Vertices.Add(pt);
        mapVertices[tu] = res;
        return res;
      }
    }

    /// <summary>
    /// Builds two meshes. work_mesh holds a sunk copy (mode 0) of every stitched face. work_mesh2
    /// holds the walls where a stitched zone meets unstitched or other faces: from the sunk level
    /// up to the top on interior edges, or down to Falloff - Puffyness on open mesh borders.
    /// Stitchings whose two offsets differ then have their sunk vertices pulled toward the curve,
    /// and the open ends of border walls get closing triangles.
    /// </summary>
    private void BuildStitchingsThickness(AM_RegionInfo region_info)
    {
      Dictionary<AM_Face, AM_CurveInfo> stitchFaces = region_info.m_MapStitchFaces;

      AM_Mesh2d mesh = region_info.m_Region.Mesh2D;

      List<AM_VtxZeta> zetas = region_info.m_Vertices_Zetas;

      AM_WorkID work_id = region_info.m_WorkID;

      bool negativeBuild = m_settings.Thickness < 0;
      Mesh work_mesh = new Mesh();
      Mesh work_mesh2 = new Mesh();

      Dictionary<Tuple<int, int>, int> vertOffsets1 = new Dictionary<Tuple<int, int>, int>();
      Dictionary<Tuple<int, int>, int> vertOffsets2 = new Dictionary<Tuple<int, int>, int>();

      Dictionary<int, AM_CurveInfo> expandedVts = new Dictionary<int, AM_CurveInfo>();
      Dictionary<int, AM_CurveInfo> expandedVts2 = new Dictionary<int, AM_CurveInfo>();
      HashSet<Tuple<int, int, int>> excludingPairs = new HashSet<Tuple<int, int, int>>();

      foreach (KeyValuePair<AM_Face, AM_CurveInfo> work_face in stitchFaces)
      {
        AM_Face face = work_face.Key;
        AM_CurveWork cw = work_face.Value as AM_CurveWork;

        int numEdges = face.NumEdges;
        int[] ids = new int[]{
          VertexIndex(face.Vertex(0), cw, work_mesh, zetas, vertOffsets1),
          VertexIndex(face.Vertex(1), cw, work_mesh, zetas, vertOffsets1),
          VertexIndex(face.Vertex(2), cw, work_mesh, zetas, vertOffsets1),
          -1};

        if (numEdges == 3)
        {
          if (negativeBuild)
          {
            AM_Util.Swap(ref ids[1], ref ids[2]);
          }

          work_mesh.Faces.AddFace(ids[0],
            ids[1], ids[2]);
        }
        else if (numEdges == 4)
        {
          ids[3] = VertexIndex(face.Vertex(3), cw, work_mesh, zetas, vertOffsets1);
          if (negativeBuild)
          {
            AM_Util.Swap(ref ids[1], ref ids[3]);
          }

          work_mesh.Faces.AddFace(ids[0],
            ids[1], ids[2], ids[3]);
        }

        if (cw.Offset != cw.BottomOffset)
        {
          foreach (int i in ids)
          {
            if (i == -1) continue;

            expandedVts[i] = cw;
          }
        }

        for (int i = 0; i < numEdges; ++i)
        {
          AM_Edge se = face[i];
          AM_CurveInfo ci;

          // An edge bounds the stitched zone when it has no neighbour face, when the neighbour is
          // not stitched, or when the neighbour belongs to a different stitching curve.
          bool edgeOnBoundary = se.CwFace() == null || !stitchFaces.TryGetValue(se.CwFace(), out ci) || ci != cw;
          if (edgeOnBoundary)
          {
            int ccwID = se.CcwFace().WorkID;
            int cwID = se.CwFace() != null ? se.CwFace().WorkID : 0;

            // When both faces carry work tags and the tags differ, no wall is built if another
            // stitching owns the neighbour. In every case, no wall is built next to a flat
            // stitching (Offset == BottomOffset) of another curve.
            if (cwID != 0 && ccwID != 0)
            {
              AM_CurveInfo[] set_crvs = work_id.GetCurvesInSet(cwID);

              // another stitching owns the neighbouring face
              if (cwID != ccwID)
              {
                bool otherStitching = false;
                foreach (AM_CurveInfo set_crv in set_crvs)
                {
                  AM_CurveWork set_cw = set_crv as AM_CurveWork;
                  if (set_cw != null && set_cw.Type == AM_CurveInfo.EType.Stitching && set_cw != cw)
                  {
                    otherStitching = true;
                    break;
                  }
                }

                if (otherStitching)
                {
                  continue;
                }
              }

              bool flatStitching = false;
              foreach (AM_CurveInfo set_crv in set_crvs)
              {
                AM_CurveWork set_cw = set_crv as AM_CurveWork;
                if (set_cw != null && set_cw.Type == AM_CurveInfo.EType.Stitching && set_cw != cw &&
                  set_cw.Offset == set_cw.BottomOffset)
                {
                  flatStitching = true;
                  break;
                }
              }

              if (flatStitching)
              {
                continue;
              }
            }

            AM_Vertex ori = se.Origin();
            AM_Vertex dest = se.Destination();
            int[] ids2 = null;

            // A missing CW face means the edge lies on the mesh border. There the wall drops to
            // the lower mode-2 level instead of rising to the top.
            bool surroundedEdge = se.CwFace() == null;

            if (surroundedEdge)
            { // beveled stitching volume curves
              ids2 = new int[] { 
                VertexIndex(dest, cw, work_mesh2, zetas, vertOffsets2),
                VertexIndex(ori, cw, work_mesh2, zetas, vertOffsets2),
                VertexIndex(ori, cw, work_mesh2, zetas, vertOffsets2, 2), 
                VertexIndex(dest, cw, work_mesh2, zetas, vertOffsets2, 2)};
            }
            else
            {
              ids2 = new int[] {
                VertexIndex(dest, cw, work_mesh2, zetas,
                  vertOffsets2),
                VertexIndex(ori, cw,
                  work_mesh2, zetas,
                  vertOffsets2), VertexIndex(ori, cw,
                  work_mesh2, zetas, vertOffsets2, 1),
                  VertexIndex(dest, cw,
                  work_mesh2, zetas,
                  vertOffsets2, 1)};
            }

            // For a beveled stitching, the two sunk wall vertices are queued for inward movement.
            // On border edges each vertex also toggles a (sunk, lower, mesh vertex) triple. A
            // vertex shared by two neighbouring border edges produces the same triple twice, so it
            // cancels, and only the vertices at the ends of a border run keep one.
            if (cw.Offset != cw.BottomOffset)
            {
              for (int j = 0; j < 2; ++j)
              {
                int cw_id2 = ids2[j];
                if (cw_id2 == -1) continue;

                expandedVts2[cw_id2] = cw;

                // add excluding faces if necessary

                int cw_id2_opposite = j == 0 ? ids2[3] : ids2[2];
                int cw_id3_opposite = j == 0 ? dest.Index : ori.Index;

                // if we are on top
                if (surroundedEdge && cw_id2_opposite != -1)
                {
                  Tuple<int, int, int> tu = new Tuple<int, int, int>(cw_id2, cw_id2_opposite, cw_id3_opposite);
                  if (excludingPairs.Contains(tu))
                  {
                    excludingPairs.Remove(tu);
                  }
                  else
                  {
                    excludingPairs.Add(tu);
                  }
                }
              }
            }

            // make sure the tri face is CCW because of exclusion face
            
            if (ids2[2] != -1 && ids2[3] != -1)
            {
              if (negativeBuild) AM_Util.Swap(ref ids2[1], ref ids2[3]);

              MeshFace face3 = MeshFace.Unset;

              Point3f pt = work_mesh2.Vertices[ids2[0]];
              if (pt.DistanceTo(work_mesh2.Vertices[ids2[3]]) < 1.192092896E-07)
              {
                face3 = new MeshFace(ids2[0], ids2[1], ids2[2]);
              }
              else
              {
                pt = work_mesh2.Vertices[ids2[1]];
                if (pt.DistanceTo(work_mesh2.Vertices[ids2[2]]) < 1.192092896E-07)
                {
                  face3 = new MeshFace(ids2[0], ids2[1], ids2[3]);
                }
                else
                {
                  bool ok = true;

                  if (surroundedEdge)
                  {
                    if (!negativeBuild &&
                        ((work_mesh2.Vertices[ids2[0]].Z < work_mesh2.Vertices[ids2[3]].Z)
                        ||
                      ((work_mesh2.Vertices[ids2[1]].Z <
                        work_mesh2.Vertices[ids2[2]].Z))))
                    {
                      ok = false;
                    }

                    if (negativeBuild &&
                        (work_mesh2.Vertices[ids2[0]].Z > work_mesh2.Vertices[ids2[1]].Z ||
                      (work_mesh2.Vertices[ids2[3]].Z >
                        work_mesh2.Vertices[ids2[2]].Z)))
                    {
                      ok = false;
                    }
                  }

                  if (ok)
                  {
                    face3 = new MeshFace(ids2[0], ids2[1], ids2[2], ids2[3]);
                  }
                }
              }

              if (face3.IsValid())
              {
                int fidx = work_mesh2.Faces.AddFace(face3);

                if (!work_mesh2.IsValid && fidx >= 0 && fidx < work_mesh2.Faces.QuadCount)
                {
                  work_mesh2.Faces.RemoveAt(fidx);
                }
              }
            }
          }
        }
      }

      // Each queued sunk vertex moves horizontally toward its curve by n·(1 -
      // BottomOffset/Offset). For example, a vertex 2 away with Offset 2 and BottomOffset 0.5
      // moves 1.5 and ends 0.5 from the curve. Vertices already within m_Tol stay put.
      foreach (KeyValuePair<int, AM_CurveInfo> v in expandedVts)
      {
        int i = v.Key;
        if (i >= 0 && i < work_mesh.Vertices.Count)
        {
          Point3f pos = work_mesh.Vertices[v.Key];
          AM_CurveWork cw = v.Value as AM_CurveWork;

          Point3d pt = new Point3d(pos);
          pt.Z = 0;

          double param;
          if (cw.Curve.ClosestPoint(pt, out param))
          {
            Vector3d vect = cw.Curve.PointAt(param) - pt;
            double n = vect.Length;

            if (n < m_Tol)
            {
              continue;
            }

            vect.Unitize();

            double new_n = n * (1.0 - cw.BottomOffset / cw.Offset);

            Point3d vct = new Point3d(pos) + new_n * vect;
            work_mesh.Vertices.SetVertex(v.Key, vct);
          }
        }
      }

      // Each surviving triple gets a new vertex at the lower vertex's XY, raised by Thickness -
      // Puffyness. These vertices are added before the inward pass and are not queued for it, so
      // they keep their position.
      Dictionary<Tuple<int, int, int>, int> lastVerts = new Dictionary<Tuple<int, int, int>, int>();
      foreach (Tuple<int, int, int> tup in excludingPairs)
      {
        AM_Vertex vt = mesh.ArrayVertices[tup.Item3];
        AM_VtxZeta curz = zetas[vt.Index];

        Point3f pos = work_mesh2.Vertices[tup.Item2];

        double z = pos.Z + this.m_settings.Thickness - curz.Puffyness;

        int new_id = work_mesh2.Vertices.Add(new Point3d(pos.X, pos.Y,
          z));

        lastVerts[tup] = new_id;
      }

      foreach (KeyValuePair<int, AM_CurveInfo> v in expandedVts2)
      {
        int i = v.Key;
        if (i >= 0 && i < work_mesh2.Vertices.Count)
        {
          Point3f pos = work_mesh2.Vertices[v.Key];
          AM_CurveWork cw = v.Value as AM_CurveWork;

          Point3d pt = new Point3d(pos);
          pt.Z = 0;

          double param;
          if (cw.Curve.ClosestPoint(pt, out param))
          {
            Vector3d vect = cw.Curve.PointAt(param) - pt;
            double n = vect.Length;

            if (n < m_Tol)
            {
              continue;
            }

            vect.Unitize();

            double new_n = n * (1.0 - cw.BottomOffset / cw.Offset);

            Point3d vct = new Point3d(pos) + new_n * vect;
            work_mesh2.Vertices.SetVertex(v.Key, vct);
          }
        }
      }

      // The end triangle is added only where the sunk-to-lower edge borders exactly one face. Its
      // winding is flipped when the dot product of the candidate's normal with that face's normal
      // is negative, so it faces the same way as its neighbour.
      foreach (KeyValuePair<Tuple<int, int, int>, int> keyV in lastVerts)
      {
        int edige = work_mesh2.TopologyEdges.GetEdgeIndex(keyV.Key.Item1,
          keyV.Key.Item2);
        int[] facesInEdges = work_mesh2.TopologyEdges.GetConnectedFaces(edige);
        if (facesInEdges.Length == 1)
        {
          MeshFace sf = work_mesh2.Faces[facesInEdges[0]];

          Plane pl = new Plane((Point3d)work_mesh2.Vertices[sf.A],
            (Point3d)work_mesh2.Vertices[sf.B], (Point3d)work_mesh2.Vertices[sf.C]);

          Plane pls = new Plane((Point3d)work_mesh2.Vertices[keyV.Key.Item1],
            (Point3d)work_mesh2.Vertices[keyV.Key.Item2],
            (Point3d)work_mesh2.Vertices[keyV.Value]);

          if (Vector3d.Multiply(pl.Normal, pls.Normal) < 0)
          {
            work_mesh2.Faces.AddFace(keyV.Key.Item1, keyV.Value, keyV.Key.Item2);
          }
          else
          {
            work_mesh2.Faces.AddFace(keyV.Key.Item1, keyV.Key.Item2, keyV.Value);
          }
        }
      }

      // Each mesh is appended to the region's mesh only if it is valid after its normals are
      // rebuilt.
      work_mesh.RebuildNormals();
      if (work_mesh.IsValid)
      {
        region_info.m_RhinoMesh.Append(work_mesh);
      }

      work_mesh2.RebuildNormals();
      if (work_mesh2.IsValid)
      {
        region_info.m_RhinoMesh.Append(work_mesh2);
      }
    }

    /// <summary>
    /// Collects vertices reachable from v whose distance to outer_crv is below maxDist. It marks
    /// vertices and edges with Work so each is visited once, and walks the edges around v by
    /// following Next from v.Edge until it returns. maxLvl is a shared visit counter rather than a
    /// depth: after 16 visits from one seed, further vertices go to restartTransitionVts, and the
    /// caller reseeds from them.
    /// </summary>
    private void AddTransitionVertexes(Curve outer_crv, AM_Vertex v,
    List<int> transitionVts, List<AM_Vertex> restartTransitionVts,
    ref int maxLvl,
    double maxDist)
    {
      if (maxLvl > 16)
      {
        restartTransitionVts.Add(v);
        return;
      }

      maxLvl++;

      if ((v.Flag & AM_Vertex.EFlag.Work) == 0)
      {
        v.Flag |= AM_Vertex.EFlag.Work;
        transitionVts.Add(v.Index);

        AM_Edge startEdge = v.Edge;
        AM_Edge iterated = startEdge.Next;

        while (iterated != startEdge)
        {
          if ((iterated.Flag & AM_Edge.EFlag.Work) == 0)
          {
            iterated.Flag |= AM_Edge.EFlag.Work;

            AM_Vertex ogCW = iterated.Destination();
            Point3d ogpt = AM_Util.To3d(ogCW.Coord);

            double param;
            // The closest-point search is bounded at maxDist + 0.1, and the strict check below
            // decides. For example, with maxDist 2 a vertex 1.9 away is followed, while one 2.05
            // away is found but not followed.
            if (outer_crv.ClosestPoint(ogpt, out param, maxDist + 0.1))
            {
              double closeDist = (outer_crv.PointAt(param) - ogpt).Length;
              if (closeDist < maxDist)
              {
                if ((ogCW.Flag & AM_Vertex.EFlag.Work) == 0)
                {
                  AddTransitionVertexes(outer_crv, ogCW, transitionVts, restartTransitionVts, ref maxLvl, maxDist);
                }
              }
            }
          }

          iterated = iterated.Next;
        }
      }
    }

    /// <summary>
    /// A vertex is on the border when any edge in its Next ring, starting after v.Edge, lacks a
    /// face on one side and is not flagged InnerLines. A vertex with no edge returns false.
    /// </summary>
    private bool BelongToBorder(AM_Vertex v)
    {
      AM_Edge e = v.Edge;
      if (e != null)
        for (AM_Edge it = e.Next; it != e; it = it.Next)
        {
          if (it.CcwFace() == null || it.CwFace() == null)
          {
            if ((it.Flag & AM_Edge.EFlag.InnerLines) == 0)
            {
              return true;
            }
          }
        }

      return false;
    }
  }
}
