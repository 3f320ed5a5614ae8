/*
 * Turns planar closed boundary curves, generator curves and weight points into one Rhino mesh per
 * region, with optional thickness, puffyness, stitching cuts and falloff over collider meshes. The
 * calls must come in pipeline order: SetCurves (then AddHole, AddInfoCurve and SetColliders as
 * needed), ProcessCurves, PreprocessPuffyness, BuildFlatMesh and BuildMeshThickness. ProcessCurves
 * nests the boundaries into even-level regions with odd-level holes and gives each region its
 * weight points and generator curves. The preprocessing builds offset bands, and BuildFlatMesh
 * feeds these together with the outlines to an AM_Region for 2D meshing. BuildMeshThickness
 * converts each 2D mesh to a Rhino mesh and sets heights from per-vertex zetas: falloff from
 * colliders, then puffyness lowering, then walls and stitching geometry. The curve and point
 * lists, m_Regions and the tolerance m_Tol are shared state that is changed in place, and failures
 * are reported through m_ErrorCode.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace AutoMesh
{
    ////===========================================================
    //// Classe: AM_Manager
    //// Description: Classe principale dirigeant l'algorithme de maillage
    ////              automatique. Contient les tableaux de structures
    ////              triangulaires decrivant le maillage initial.
    ////===========================================================

    internal class AM_Manager
    {
        /// <summary>
        /// Failure codes stored in m_ErrorCode by the pipeline steps. The field starts at 0, so
        /// ErrorCode reads Success until some step records a failure. Nothing in this class resets
        /// it, so a code set by one call stays visible after later calls succeed.
        /// </summary>
        internal enum EErrorCode
        {
            Success = 0,
            Not_Init = 1,
            No_boundaries = 2,
            Boundary_intersection = 3,
            Invalid_mesh_building = 4,
            SelfIntersect_Curves = 5
        }

        private AM_Manager.EErrorCode m_ErrorCode;
        internal AM_Manager.EErrorCode ErrorCode { get { return this.m_ErrorCode; } }
        /// <summary>
        /// Only ProcessCurves adds to this list, with the debug points returned for a
        /// self-intersecting boundary that could not be repaired. Nothing here clears it, so points
        /// build up across calls.
        /// </summary>
        internal List<Point3d> ErrorPoints => m_ErrorPoints;
        List<Point3d> m_ErrorPoints = new List<Point3d>();

        /// <summary>
        /// Null until ProcessCurves runs. After that it holds only the even-level regions, each
        /// carrying its odd-level holes as children, and the meshing, puffyness and thickness
        /// stages all iterate over this list.
        /// </summary>
        internal List<AM_RegionInfo> Regions => m_Regions;

        /// <summary>
        /// Boundary curves wrapped as AM_CurveInfo. ProcessCurves may replace their Curve with a
        /// repaired one, and the splitting helpers later rejoin them with extra joints, so these
        /// objects are changed in place.
        /// </summary>
        private List<AM_CurveInfo> m_closed_crvs;
        /// <summary>
        /// Generator curves not yet claimed by a region. ProcessCurves removes each curve it
        /// attaches to a region and replaces a split curve with its pieces, so after that call the
        /// list holds what was left.
        /// </summary>
        private List<AM_CurveInfo> m_info_crvs;
        /// <summary>
        /// Held by reference. ProcessCurves removes each point it assigns to a region, so the
        /// caller's own list shrinks.
        /// </summary>
        private List<Point> m_weight_points;
        /// <summary>
        /// Copied by reference into every region that ProcessCurves creates. SetColliders also
        /// copies it into regions that already exist.
        /// </summary>
        private List<Mesh> m_Colliders;
        private List<AM_RegionInfo> m_Regions;          // les regions derivees des crvs fermes (et leur hierrarchie)
        private AM_Settings m_settings;

        /// <summary>
        /// Shared geometric tolerance for containment, intersection and joining. ProcessCurves
        /// raises it to 0.1 while it matches generator curves to a region and restores it
        /// afterwards, so every helper that reads m_Tol during that window works with the coarser
        /// value.
        /// </summary>
        double m_Tol = .001;

        /// <summary>
        /// The settings object is kept by reference and read at each stage. Changes made to the
        /// same AM_Settings object after construction therefore affect later calls.
        /// </summary>
        internal AM_Manager(AM_Settings settings)
        {
            if (settings == null)   // use default settings
            {
                m_settings = new AM_Settings();
            }
            else
            {
                m_settings = settings;
            }
        }
        internal static void AddDebugEntity(GeometryBase gb, Color color, string layer_name = "debug")
        {
        }

        /// <summary>
        /// Adds a geometry object to the active Rhino document with a per-object color. When a
        /// layer name is given, the layer is looked up by name and created with a red layer color
        /// if it is missing. A null name keeps the layer chosen by the document's default
        /// attributes.
        /// </summary>
        internal static void ShowEntity(GeometryBase gb, Color color, string layer_name)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;

            ObjectAttributes atts = doc.CreateDefaultAttributes();
            atts.ColorSource = ObjectColorSource.ColorFromObject;
            atts.ObjectColor = color;

            if (layer_name != null)
            {
                Layer layer = doc.Layers.FindName(layer_name);
                if (layer == null)
                {
                    atts.LayerIndex = doc.Layers.Add(layer_name, Color.Red);
                }
                else
                {
                    atts.LayerIndex = layer.Index;
                }
            }
            doc.Objects.Add(gb, atts);
        }

        ////------------------------------------------------------------
        //// SetCurves()
        ////
        //// Initialise les bornes du maillage
        ////------------------------------------------------------------

        internal bool SetCurves(List<Curve> closed_crvs, List<Curve> puffyness_crvs, List<Point> weight_points)
        {
            //// Initialisation des courbes bordant le maillage
            //// --> on en profite pour définir les "Type" de ces courbes
            ////     afin de pouvoir les retrouver via les regions
            ////     ATTENTION la convention des types est importante

            m_closed_crvs = new List<AM_CurveInfo>();
            // The boundary list is rebuilt on every call, so boundaries from an earlier SetCurves
            // or AddHole are dropped. Every input curve is tagged Boundary, the type that AddHole
            // also requires.
            foreach (Curve c in closed_crvs)
            {
                m_closed_crvs.Add(new AM_CurveInfo(c, AM_CurveInfo.EType.Boundary));
            }
            m_weight_points = weight_points;

            //// Initialisation des courbes generatrice du mesh
            //// --> on en profite pour creer des objets dérivés possédant
            ////     des infos de puffyness et d'épaisseur

            m_info_crvs = new List<AM_CurveInfo>();
            foreach (Curve c in puffyness_crvs)
            {
                // The PuffynessCut setting picks the type for every generator curve at once.
                // Stitching curves later get their nearby faces removed from the main mesh and
                // rebuilt as sunken geometry with walls, while Puffyness curves only lower the
                // surface around them.
                AM_CurveInfo.EType type = m_settings.PuffynessCut ?
                    AM_CurveInfo.EType.Stitching : AM_CurveInfo.EType.Puffyness;
                AM_CurveWork info_crv = new AM_CurveWork(c, type);
                // Every generator curve gets the point-puffyness offset.
                // PreprocessInnerLinesPuffyness uses it as the band half-width, and
                // FindFacesInZone uses it as the reach of the stitching zone.
                info_crv.Offset = m_settings.PuffynessPtOffset;
                if (type == AM_CurveInfo.EType.Stitching)
                {
                    // Stitching curves get BottomOffset equal to Offset. BuildStitchingsThickness
                    // only pulls vertices toward the curve when the two differ, so these curves
                    // skip that step.
                    info_crv.BottomOffset = info_crv.Offset;
                }
                // Depth is the part of the thickness that is not kept under the generator. For
                // Thickness 4 and PuffynessPtParam 0.25, Depth is (1 - 0.25) * 4 = 3, which
                // PostProcessInnerPuffyness turns into a minimum thickness of 4 - 3 = 1.
                info_crv.Depth = (1D - m_settings.PuffynessPtParam) * m_settings.Thickness;
                m_info_crvs.Add(info_crv);
            }

            // An empty boundary list records Boundary_intersection here and returns false. The
            // generator curves and weight points are still stored.
            if (m_closed_crvs.Count == 0)
            {
                m_ErrorCode = AM_Manager.EErrorCode.Boundary_intersection;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Variant for callers that already built AM_CurveInfo objects. The boundary list is a
        /// fresh list over the same objects, but the generator list is kept as given, so
        /// ProcessCurves later removes and inserts items in the caller's own list. An empty
        /// boundary list records No_boundaries.
        /// </summary>
        internal bool SetCurves(List<AM_CurveInfo> closed_crvs, List<AM_CurveInfo> info_crvs, List<Point> weight_points)
        {
            m_closed_crvs = new List<AM_CurveInfo>();
            foreach (AM_CurveInfo c in closed_crvs)
            {
                m_closed_crvs.Add(c);
            }
            m_weight_points = weight_points;

            m_info_crvs = info_crvs;

            if (m_closed_crvs.Count == 0)
            {
                m_ErrorCode = AM_Manager.EErrorCode.No_boundaries;
                return false;
            }
            return true;
        }

        ////------------------------------------------------------------
        //// SetColliders()
        ////
        //// Initialise les meshes utilisés pour la détection de collisions
        ////------------------------------------------------------------

        internal bool SetColliders(List<Mesh> colliders)
        {
            // Regions made later by ProcessCurves copy m_Colliders, and existing regions are
            // updated below, so this may be called before or after ProcessCurves.
            // BuildFalloffLayers skips regions whose collider list is null or empty.
            m_Colliders = colliders;
            // set colliders of existing regions if any
            if (m_Regions != null)
            {
                foreach (AM_RegionInfo rgn in m_Regions)
                {
                    rgn.m_Colliders = colliders;
                }
            }
            return true;
        }
        /// <summary>
        /// Static, so every manager shares it. It is the largest distance each end of a
        /// Selected_bevel curve may lie from the region border for SplitCurveWithSelected_bevel to
        /// accept the curve.
        /// </summary>
        internal static double SelectiveBevelTolerance { get; set; } = 1.0;

        ////------------------------------------------------------------
        //// AddHoles
        ////
        //// Ajoute une borne creuse. La borne creuse consiste en 
        //// une liste de courbes disjointes.
        ////------------------------------------------------------------

        internal bool AddHole(AM_CurveInfo hole_crv)
        {
            // Only closed curves typed Boundary are accepted, and SetCurves must have run so that
            // the list exists. No nesting check is made here: ProcessCurves decides from the
            // containment levels whether the curve becomes a hole or a separate region.
            if (hole_crv?.Curve == null || !hole_crv.Curve.IsClosed || hole_crv.Type != AM_CurveInfo.EType.Boundary) return false;
            // The curve is appended after the existing boundaries, and ProcessCurves treats it
            // like any other boundary.
            m_closed_crvs.Add(hole_crv);
            return true;
        }

        ////------------------------------------------------------------
        //// AddInfoCurve
        ////
        //// Ajoute une courbe generatrice du mesh.
        ////------------------------------------------------------------
        internal bool AddInfoCurve(AM_CurveInfo info_crv)
        {
            // The curve is stored even when no boundary exists yet; the false return only signals
            // that there is nothing to attach it to. m_closed_crvs must already exist, so
            // SetCurves comes first.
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

        ////------------------------------------------------------------
        //// ProcessCurves()
        ////
        //// Crée la structure de regions, definie les entrées/sorties
        ////------------------------------------------------------------

        internal bool ProcessCurves()
        {
            // SetCurves must have run first. m_Regions is rebuilt further down, so calling this
            // again produces a new region list from the current boundaries.
            if (m_closed_crvs.Count == 0)
            {
                m_ErrorCode = AM_Manager.EErrorCode.No_boundaries;
                return false;
            }

            //// Creations des structures de regions 
            List<AM_RegionInfo> initial_regions = new List<AM_RegionInfo>();
            foreach (AM_CurveInfo info_crv in m_closed_crvs)
            {
                // update curve to have no self intersections
                Curve updated;
                // There are three outcomes. False keeps the curve unchanged. True with a new curve
                // swaps it in. True with null means the loop could not be repaired, which records
                // SelfIntersect_Curves and the debug points.
                if (AM_Util.PurgeSelfIntersections(info_crv.Curve, m_Tol, out updated, out var debug_pts))
                {
                    if (updated == null)
                    {
                        m_ErrorCode = AM_Manager.EErrorCode.SelfIntersect_Curves;
                        m_ErrorPoints.AddRange(debug_pts);
                        // a self-intersecting boundary is skipped, unless it is the only one
                        if (m_closed_crvs.Count != 1) { continue; }
                        return false;
                    } else
                    {
                        // The repaired curve is written into the shared AM_CurveInfo, so every
                        // holder of that object sees it.
                        info_crv.Curve = updated;
                    }
                }

                // One region is made per remaining boundary, seeded with the falloff settings and
                // the current colliders. BuildFalloffLayers reads these values per region.
                AM_RegionInfo rgn_info = new AM_RegionInfo(info_crv);
                rgn_info.m_Falloff = m_settings.Falloff;
                rgn_info.m_constraintFalloff = m_settings.ConstrainedFalloff;
                rgn_info.m_Colliders = m_Colliders;      // on donne les meshes de collision à toutes les regions 
                initial_regions.Add(rgn_info);
            }

            // Every unordered pair is compared once, so the parents and children lists hold every
            // enclosing and every enclosed region, not just the nearest. For A containing B
            // containing C, C gets parents A and B, and A gets children B and C.
            for (int i = 0; i < initial_regions.Count - 1; i++)
            {
                AM_RegionInfo rgn_i = initial_regions[i];
                for (int j = i + 1; j < initial_regions.Count; j++)
                {
                    AM_RegionInfo rgn_j = initial_regions[j];
                    // The relationship is computed in the world XY plane, so boundaries are
                    // treated as planar in XY whatever their Z.
                    RegionContainment rgn_rel = Curve.PlanarClosedCurveRelationship(
                            rgn_i.m_Curve.Curve, rgn_j.m_Curve.Curve, Plane.WorldXY, m_Tol);

                    switch (rgn_rel)
                    {
                        //  Hierarchie:
                        case RegionContainment.Disjoint:
                            break;
                        case RegionContainment.AInsideB:     // i = child, j = parent
                            rgn_i.m_Parents.Add(rgn_j);
                            rgn_j.m_Children.Add(rgn_i);
                            break;
                        case RegionContainment.BInsideA:     // i = parent, j = child
                            rgn_j.m_Parents.Add(rgn_i);
                            rgn_i.m_Children.Add(rgn_j);
                            break;
                        // Crossing boundaries are accepted only when they meet at isolated points,
                        // and such a pair gets no parent or child link. Any overlapping stretch
                        // stops processing with Boundary_intersection.
                        case RegionContainment.MutualIntersection:
                            CurveIntersections lints = Intersection.CurveCurve(rgn_i.m_Curve.Curve, rgn_j.m_Curve.Curve, m_Tol, m_Tol);
                            Curve[] debug_curves = new Curve[] { rgn_i.m_Curve.Curve, rgn_j.m_Curve.Curve };
                            foreach (IntersectionEvent evt in lints)
                            {
                                // curves only share an edge!
                                // this will cause problems during meshing
                                if (!evt.IsPoint) { m_ErrorCode = EErrorCode.Boundary_intersection; return false; }
                                for (int i_curve = 0; i_curve < 2; i_curve++)
                                {
                                    Curve curve = debug_curves[i_curve];
                                    for (int i_span = 0; i_span < curve.SpanCount; i_span++)
                                    {
                                        Interval span = curve.SpanDomain(i_span);
                                    }
                                }
                            }
                            break;
                    }
                }
            }

            //// Creation du graphe des separations de regions
            m_Regions = new List<AM_RegionInfo>();
            // Only regions whose level is even become mesh regions; odd-level regions survive only
            // as holes in the children list of an enclosing region. Outer loops are turned
            // counterclockwise and holes clockwise, so the offsets and the meshing that follow
            // always receive this orientation.
            for (int i = 0; i < initial_regions.Count; i++)
            {
                AM_RegionInfo rgn_info = initial_regions[i];
                if (rgn_info.GetLevel() % 2 == 0)
                {
                    m_Regions.Add(rgn_info);

                    // potentially invert overall objects
                    if (rgn_info.m_Curve.Curve.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                        rgn_info.m_Curve.Curve.Reverse();

                    // invert child objects
                    for (int j = 0; j < rgn_info.m_Children.Count; j++)
                    {
                        AM_RegionInfo child = rgn_info.m_Children[j];
                        // Even-level descendants are dropped from this region's children, which
                        // leaves only odd-level ones as holes. A dropped region still gets its own
                        // entry in m_Regions from the outer loop.
                        if (child.GetLevel() % 2 == 0)
                        {
                            rgn_info.m_Children.Remove(child);
                            // Remove shifts the later children down one place, so j steps back to
                            // test the child now at this index.
                            j--;
                        }
                        else if (child.m_Curve.Curve.ClosedCurveOrientation() == CurveOrientation.CounterClockwise)
                        {
                            child.m_Curve.Curve.Reverse();
                        }
                    }
                }
            }

            //// pour chaque contour exterieur, on recupere les points internes (reservoir de points)
            foreach (AM_RegionInfo rgn_info in m_Regions)
            {
                AM_CurveInfo curve = rgn_info.m_Curve;
                // A point goes to the first region whose outer loop contains it or passes through
                // it, provided no hole of that region strictly contains it. It is then removed
                // from m_weight_points so that later regions cannot claim it. Points lying on a
                // hole's outline count as free, and points outside every region stay in the list.
                for (int i = 0; i < m_weight_points.Count; i++)
                {
                    Point pt = m_weight_points[i];
                    PointContainment containment = curve.Curve.Contains(
                            pt.Location, Plane.WorldXY, m_Tol);
                    if (containment == PointContainment.Inside ||
                            containment == PointContainment.Coincident)
                    {
                        bool is_free_pt = true;
                        foreach (AM_RegionInfo child in rgn_info.m_Children)
                        {
                            AM_CurveInfo child_curve = child.m_Curve;
                            containment = child_curve.Curve.Contains(
                                    pt.Location, Plane.WorldXY, m_Tol);
                            if (containment == PointContainment.Inside)
                            {
                                is_free_pt = false;
                                break;
                            }
                        }
                        if (is_free_pt)
                        {
                            rgn_info.m_InnerPoints.Add(pt);
                            m_weight_points.RemoveAt(i);
                            // Steps back after RemoveAt so the next point, now at index i, is not
                            // skipped.
                            i--;
                        }
                    }
                }
            }

            // pour chaque contour exterieur, on recupere les contours internes (reservoir de points)

            foreach (AM_RegionInfo rgn_info in m_Regions)
            {
                AM_CurveInfo curve = rgn_info.m_Curve;
                List<AM_CurveInfo> boundaries = new List<AM_CurveInfo>();
                // Outer loop first, then every hole. SplitCurveWithBoundaries keeps pieces inside
                // the outer loop and excludes pieces inside any other entry.
                boundaries.Add(rgn_info.m_Curve);

                foreach (AM_RegionInfo child in rgn_info.m_Children)
                {
                    boundaries.Add(child.m_Curve);
                }

                Dictionary<Curve, List<double>> mapSplits = new Dictionary<Curve, List<double>>();
                mapSplits[curve.Curve] = new List<double>();

                // The saved tolerance is restored at the end of each region pass. Until then
                // CurveIsContained, the endpoint snapping and the splitting helpers all use 0.1.
                double myTol = m_Tol;
                m_Tol = .1;
                for (int j = 0; j < m_info_crvs.Count; j++)
                {
                    AM_CurveInfo info_curve = m_info_crvs[j];

                    // Computed before any extension. The endpoint checks below may override it.
                    RegionContainment containment = CurveIsContained(curve.Curve, info_curve.Curve, m_Tol);

                    // If the start or end of an open curve lies within 0.1 of the outer loop, the
                    // curve is extended by 0.15 as a straight line at that end so that it clearly
                    // crosses the loop, and it is forced into the splitting branch. Only the outer
                    // loop is checked, not the holes, and the extended curve replaces the stored
                    // one.
                    if (!info_curve.Curve.IsClosed)
                    {
                        double tolRatio = .1;
                        Curve tmp;

                        // check if endpts are on boundary, and perform a slight extension if yes
                        if (curve.Curve.ClosestPoint(info_curve.Curve.PointAtStart, out double tStart, tolRatio))
                        {
                            tmp = info_curve.Curve.Extend(CurveEnd.Start, 0.15, CurveExtensionStyle.Line);

                            containment = RegionContainment.MutualIntersection;
                            info_curve.Curve = tmp;
                        }
                        if (curve.Curve.ClosestPoint(info_curve.Curve.PointAtEnd, out double tEnd, tolRatio))
                        {
                            tmp = info_curve.Curve.Extend(CurveEnd.End, 0.15, CurveExtensionStyle.Line);

                            containment = RegionContainment.MutualIntersection;
                            info_curve.Curve = tmp;
                        }
                    }

                    // A curve lying wholly inside the outer loop is attached with boundary id -1,
                    // which BuildFlatMesh later replaces, unless it lies wholly inside a hole. An
                    // attached curve leaves m_info_crvs so that no later region takes it.
                    if (containment == RegionContainment.BInsideA)
                    {
                        // handle the case where the curve is contained inside holes
                        bool is_free_curve = true;
                        // containment is reused by these hole tests, so the MutualIntersection
                        // branch below sees the result of the last hole tested rather than the
                        // outer-loop result.
                        foreach (var boundary in rgn_info.m_Children)
                        {
                            AM_CurveInfo boundaryCrv = boundary.m_Curve;
                            containment = CurveIsContained(boundaryCrv.Curve, info_curve.Curve, m_Tol);
                            if (containment == RegionContainment.BInsideA)
                            {
                                is_free_curve = false;
                                break;
                            }
                        }
                        if (is_free_curve)
                        {
                            rgn_info.m_InnerCurves.Add(new Tuple<AM_CurveInfo, int>(info_curve, -1));
                            m_info_crvs.RemoveAt(j);
                            j--;
                        }
                    }
                    if (containment == RegionContainment.MutualIntersection)
                    {
                        if (info_curve.Type == AM_CurveInfo.EType.Selected_bevel)
                        {
                            // A selected bevel is not split itself. It is replaced by the stretch
                            // of outer loop it runs along, and that stretch becomes the inner
                            // curve, while the bevel curve stays in m_info_crvs. When no single
                            // stretch can be joined, nothing is attached.
                            if (SplitCurveWithSelected_bevel(rgn_info.m_Curve, info_curve.Curve, out var bevel))
                            {
                                if (bevel != null)
                                {
                                    info_curve.Curve = bevel;
                                    rgn_info.m_InnerCurves.Add(new Tuple<AM_CurveInfo, int>(info_curve, -1));
                                }
                            } else
                            {
                                RhinoApp.WriteLine("The curve provided for the selective bevel is too far from the part's borders");
                            }
                        }
                        else
                        {
                            // Any other crossing curve is cut at every boundary crossing. Pieces
                            // inside the region replace the original at index j in m_info_crvs and
                            // are attached to the region. Each Insert at j pushes earlier pieces
                            // forward, and j += Length - 1 lands on the last piece, so the loop's
                            // j++ reaches the next original curve. With zero pieces j steps back
                            // one, which also lands on the next curve.
                            Curve[] newcurves = SplitCurveWithBoundaries(rgn_info.m_Curve, boundaries, info_curve.Curve);
                            if (newcurves != null)
                            {
                                m_info_crvs.RemoveAt(j);
                                foreach (Curve crv in newcurves)
                                {
                                    AM_CurveInfo new_crv = info_curve.DuplicateData(crv);
                                    m_info_crvs.Insert(j, new_crv);
                                    rgn_info.m_InnerCurves.Add(new Tuple<AM_CurveInfo, int>(new_crv, -1));
                                    AM_Manager.AddDebugEntity(new_crv.Curve, Color.Gray, "inner_debug");
                                }
                                j += newcurves.Length - 1;
                            }
                        }
                    }
                }
                m_Tol = myTol;
            }
            return true;
        }

        ////------------------------------------------------------------
        //// IsContained()
        ////
        //// Teste si l'enclosure curve_out contient (ou est croisée par)
        //// curve.
        ////------------------------------------------------------------

        public static RegionContainment CurveIsContained(Curve out_crv, Curve curve, double tol)
        {
            // Curves that touch or cross within tol count as MutualIntersection. Otherwise the
            // curve lies wholly on one side of out_crv, so testing its domain midpoint is enough:
            // strictly inside gives BInsideA, and outside or on the outline gives Disjoint.
            if (Curve.PlanarCurveCollision(out_crv, curve, Plane.WorldXY, tol))
            {
                return RegionContainment.MutualIntersection;    // curves are intersecting
            }
            else
            {
                Point3d mid_pt = curve.PointAt(curve.Domain.Mid);
                if (out_crv.Contains(mid_pt, Plane.WorldXY, tol) == PointContainment.Inside)
                {
                    return RegionContainment.BInsideA;
                }
                else
                {
                    return RegionContainment.Disjoint;
                }
            }
        }

        /// <summary>
        /// Snaps a Selected_bevel curve onto the region border. Both ends must project onto the
        /// border within SelectiveBevelTolerance. The border is then split at the two projected
        /// parameters, and the pieces whose midpoints lie within 1.0 of the bevel curve are joined
        /// into closest_bevel. The border is rejoined from all pieces, so it now has joints at the
        /// two parameters. Returns true whenever both ends project, even if no bevel results.
        /// </summary>
        private bool SplitCurveWithSelected_bevel(AM_CurveInfo boundary_Curve,  Curve curve, out Curve closest_bevel)
        {
            closest_bevel = null;

            var t = new double[2];

            if (boundary_Curve.Curve.ClosestPoint(curve.PointAtStart, out t[0], SelectiveBevelTolerance) &&
                boundary_Curve.Curve.ClosestPoint(curve.PointAtEnd, out t[1], SelectiveBevelTolerance))
            {
                // Split needs ascending parameters, but the bevel curve may run in either
                // direction relative to the border.
                if (t[0] > t[1]) AM_Util.Swap(ref t[0], ref t[1]);
                Curve[] segments = boundary_Curve.Curve.Split(t);

                List<Curve> closest_segments = new List<Curve>();
                foreach (Curve c in segments)
                {
                    Point3d pt = c.PointAt(c.Domain.Mid);
                    // This distance is fixed in model units and does not depend on
                    // SelectiveBevelTolerance. The kept pieces must join into exactly one curve
                    // for a bevel to be returned.
                    double maxDistance = 1.0;
                    if (curve.ClosestPoint(pt, out var t1, maxDistance))
                    {
                        closest_segments.Add(c);
                    }
                }

                if (closest_segments.Count > 0)
                {
                    Curve[] joined_closest = Curve.JoinCurves(closest_segments, m_Tol);
                    if (joined_closest.Length == 1)
                    {
                        closest_bevel = joined_closest[0];
                    }
                }

                // If the pieces do not rejoin into one curve, the border keeps its previous curve.
                Curve[] joined = Curve.JoinCurves(segments, m_Tol);
                if (joined.Length == 1)
                {
                    boundary_Curve.Curve = joined[0];
                }
                return true;
            }
            return false;
        }
        ////------------------------------------------------------------
        //// SplitCurveWithBoundaries()
        ////
        //// Coupe curve avec tous les contours de la region et retourne
        //// les fragments inclus dans cette region.
        ////------------------------------------------------------------

        private Curve[] SplitCurveWithBoundaries(AM_CurveInfo main_crv, List<AM_CurveInfo> boundaries, Curve crv)
        {
            // Parameters from all boundaries are gathered into one list. Each boundary that is
            // crossed is also split at its own crossing parameters and rejoined, so it gains
            // joints where the curve meets it.
            List<double> params_on_crv = new List<double>();
            List<Curve> result = new List<Curve>();

            // --> trouve les paramètres où curve intersecte les autres courbes
            // --> curve et les courbes sont séparées (globalement)
            foreach (AM_CurveInfo bnd in boundaries)
            {
                if (Curve.PlanarCurveCollision(bnd.Curve, crv, Plane.WorldXY, m_Tol))
                {
                    CurveIntersections lints = Intersection.CurveCurve(bnd.Curve, crv, m_Tol, m_Tol);
                    List<double> params_on_bnd = new List<double>();
                    foreach (IntersectionEvent evt in lints)
                    {
                        if (evt.IsPoint)
                        {
                            // crv is the second curve passed to CurveCurve, so ParameterB lies on
                            // crv and ParameterA lies on the boundary. Overlap events add nothing.
                            params_on_crv.Add(evt.ParameterB);       // parametre sur la courbe
                            params_on_bnd.Add(evt.ParameterA);       // parametre sur la borne
                        }
                    }

                    if (params_on_bnd.Count > 0)
                    {
                        Curve[] segments1 = bnd.Curve.Split(params_on_bnd);
                        Curve[] joined = Curve.JoinCurves(segments1, m_Tol);
                        if (joined.Length == 1)
                        {
                            bnd.Curve = joined[0];
                        }
                    }
                }
            }

            //// Coupe curve aux parametres calculés
            params_on_crv.Sort();
            // Parameters from different boundaries arrive interleaved, so they are sorted before
            // the split.
            Curve[] segments = crv.Split(params_on_crv);   // on possede les segments

            if (segments.Length != 0)
            {
                //// on ne retourne que les parties a l'interieur de la region
                foreach (Curve c in segments)
                {
                    // A piece is kept only when its midpoint is strictly inside the region and not
                    // strictly inside any hole. For example, a line crossing the outer loop twice
                    // and a hole twice gives five pieces: outside, inside, in the hole, inside,
                    // outside. Only the two inside pieces are returned. Pieces running along an
                    // outline are dropped.
                    Point3d mid = c.PointAt(c.Domain.Mid);
                    if (main_crv.Curve.Contains(mid, Plane.WorldXY, m_Tol) == PointContainment.Inside)
                    {
                        bool is_valid = true;
                        foreach (AM_CurveInfo child_bnd in boundaries)
                        {
                            // The reference comparison skips the outer loop, which also sits in
                            // boundaries.
                            if (child_bnd != main_crv && child_bnd.Curve.Contains(mid, Plane.WorldXY, m_Tol) == PointContainment.Inside)
                            {
                                is_valid = false;
                                break;
                            }
                        }
                        if (is_valid)
                        {
                            result.Add(c);
                        }
                    }
                }
            }
            // Never null. An empty array means no part of crv lies inside the region.
            return result.ToArray();
        }

        ////------------------------------------------------------------
        //// SplitInnerCurves
        ////
        //// Découpe les courbes intérieurs par les factory curves
        ////------------------------------------------------------------
        private Curve[] SplitInnerCurves(AM_CurveInfo ci, Curve crv)
        {
            // Returns null when the curves do not touch within m_Tol, and callers then leave both
            // curves unchanged.
            if (Curve.PlanarCurveCollision(ci.Curve, crv, Plane.WorldXY, m_Tol))
            {
                CurveIntersections lints = Intersection.CurveCurve(ci.Curve, crv, m_Tol, m_Tol);
                List<double> params_on_ci = new List<double>();
                List<double> params_on_crv = new List<double>();

                foreach (IntersectionEvent evt in lints)
                {
                    if (evt.IsPoint)
                    {
                        // params_on_ci collects ParameterB, which lies on crv, and params_on_crv
                        // collects ParameterA, which lies on ci. The two splits below use them
                        // that way.
                        params_on_ci.Add(evt.ParameterB);       // parametre sur la courbe
                        params_on_crv.Add(evt.ParameterA);       // parametre sur la borne
                        AddDebugEntity(new Point(evt.PointA), System.Drawing.Color.Red);
                    }
                }

                // crv is cut at every point crossing, and the pieces are returned for the caller
                // to rejoin.
                Curve[] splits1 = crv.Split(params_on_ci);

                if (splits1.Length != 0)
                {
                    List<Curve> temp = new List<Curve>();
                    temp.AddRange(splits1);

                    if (temp.Count > 0)
                    {
                        // ci keeps its identity but is rebuilt from its pieces, so it has joints
                        // at the crossings. If the pieces do not join into one curve, ci keeps its
                        // previous curve.
                        Curve[] splits2 = ci.Curve.Split(params_on_crv);   // on possede les segments
                        Curve[] joined = Curve.JoinCurves(splits2, m_Tol);
                        if (joined.Length == 1)
                        {
                            ci.Curve = joined[0];
                        }
                        return temp.ToArray();
                    }
                }
            }
            return null;
        }

        ////------------------------------------------------------------
        //// PreprocessPuffyness
        ////
        //// Prépare la zone dont la puffyness par dilatation...
        ////------------------------------------------------------------
        internal bool PreprocessPuffyness()
        {
            // The order within each region matters. The three band builders fill the lists that
            // MergePuffynessAreas then trims against the region outlines and against each other,
            // and ExcludeCollisionAreas runs on the trimmed result. m_Regions must already have
            // been built by ProcessCurves.
            foreach (AM_RegionInfo region_info in m_Regions)
            {
                PreprocessBorderPuffyness(region_info);

                PreprocessInnerPointsPuffyness(region_info);

                PreprocessInnerLinesPuffyness(region_info);

                MergePuffynessAreas(region_info);

                ExcludeCollisionAreas(region_info);
            }
            return true;

        }

        ////------------------------------------------------------------
        //// PreprocessInnerPointsPuffyness
        ////
        //// Colle une tache ellipsoidale de puffyness a chaque Point interne
        //// explicite en interne dans la Triangulation...
        ////------------------------------------------------------------
        private void PreprocessInnerPointsPuffyness(AM_RegionInfo tn)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            
            // The circle radius is the PuffynessPtOffset setting, the same for every point. Zero
            // or less creates no circles.
            double ellipsoid = m_settings.PuffynessPtOffset;
            if (ellipsoid > 0.0)
            {
                for (int i = 0; i < tn.m_InnerPoints.Count; i++)
                {
                    Point pt = tn.m_InnerPoints[i];
                    if (ellipsoid > 0.0)
                    {
                        // Builds a circle centred on the point, in a plane parallel to world XY.
                        // It is converted to NURBS and stored with no parent curve.
                        ArcCurve arc = new ArcCurve(new Circle(pt.Location, ellipsoid));
                        NurbsCurve barc = arc.ToNurbsCurve();
                        AM_CurveSecondary puffy_circle = new AM_CurveSecondary(barc, null, AM_CurveInfo.EType.Puffyness);
                        tn.m_PuffyPointAreas.Add(puffy_circle);
                        AM_Manager.AddDebugEntity(barc, Color.Blue);
                    }
                }
            }
        }

        ////------------------------------------------------------------
        //// PreprocessInnerLinesPuffyness
        ////
        //// Prépare la zone dont la puffyness par dilatation...
        ////------------------------------------------------------------
        private void PreprocessInnerLinesPuffyness(AM_RegionInfo ri)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // One hundredth of the target edge length is used as the offset tolerance; for
            // EdgeLength 2 that is 0.02.
            double count_factor = m_settings.EdgeLength / 100;
            for (int i = 0; i < ri.m_InnerCurves.Count; i++)
            {
                // Only AM_CurveWork items carry an Offset, so other inner curves get no band.
                AM_CurveWork crv_info = ri.m_InnerCurves[i].Item1 as AM_CurveWork;
                if (crv_info != null)
                {
                    Curve crv = crv_info.Curve;
                    double offset = crv_info.Offset;

                    if (offset > 0.0)
                    {
                        Vector3d vstart = Vector3d.CrossProduct(crv.TangentAtStart, Vector3d.ZAxis);
                        Vector3d vend = Vector3d.CrossProduct(crv.TangentAtEnd, Vector3d.ZAxis);

                        Point3d pstart_plus = crv.PointAtStart + vstart * offset;
                        Point3d pstart_minus = crv.PointAtStart - vstart * offset;

                        // A closed generator gets two separate rings, one on each side. They are
                        // added only when each offset returns exactly one curve.
                        if (crv.IsClosed)
                        {
                            Curve[] offseted_plus = crv.Offset(
                                        Plane.WorldXY, offset, count_factor, CurveOffsetCornerStyle.Round);
                            Curve[] offseted_minus = crv.Offset(
                                        Plane.WorldXY, -offset, count_factor, CurveOffsetCornerStyle.Round);

                            if (offseted_plus.Length == 1 &&
                                offseted_minus.Length == 1)
                            {
                                ri.m_PuffyLineAreas.Add(
                                    new AM_CurveSecondary(offseted_plus[0], crv_info, AM_CurveInfo.EType.Puffyness));
                                ri.m_PuffyLineAreas.Add(
                                    new AM_CurveSecondary(offseted_minus[0], crv_info, AM_CurveInfo.EType.Puffyness));
                            }
                        } else {
                            // An open generator gets one closed band: the two side offsets joined
                            // by caps around its ends. Each cap is an arc through the two offset
                            // end points and through the point one offset beyond the curve end
                            // along its tangent, so its radius is about the offset.
                            Curve[] offseted_plus = crv.Offset(
                                        Plane.WorldXY, offset, count_factor, CurveOffsetCornerStyle.Round);
                            Curve[] offseted_minus = crv.Offset(
                                        Plane.WorldXY, -offset, count_factor, CurveOffsetCornerStyle.Round);

                            if (offseted_plus.Length == 1 &&
                                offseted_minus.Length == 1)
                            {
                                Curve c0 = offseted_plus[0];
                                Curve c1 = offseted_minus[0];

                                ArcCurve cornerstart = new ArcCurve(new Arc(c0.PointAtStart, 
                                    crv.PointAtStart + -offset * crv.TangentAtStart, c1.PointAtStart));
                                ArcCurve cornerEnd = new ArcCurve(new Arc(c0.PointAtEnd,
                                    crv.PointAtEnd + offset * crv.TangentAtEnd, c1.PointAtEnd));

                                // Making sure no bogus small arc is created at the corners
                                Curve Crnr1 = cornerstart;
                                Curve Crnr2 = cornerEnd;
                                // When either cap radius is below the target edge length, both
                                // caps become two-segment polylines through the arc's start,
                                // middle and end. With offset 0.5 and EdgeLength 1, the caps
                                // become such polylines.
                                if (cornerstart.Radius < m_settings.EdgeLength || cornerEnd.Radius < m_settings.EdgeLength)
                                {
                                    Crnr1 = new PolylineCurve(new Point3d[] {
                                        cornerstart.PointAtStart, cornerstart.PointAt(cornerstart.Domain.Mid), cornerstart.PointAtEnd});
                                    Crnr2 = new PolylineCurve(new Point3d[] {
                                        Crnr2.PointAtStart, Crnr2.PointAt(Crnr2.Domain.Mid), Crnr2.PointAtEnd});
                                }

                                List<Curve> joined = new List<Curve>();
                                joined.Add(offseted_plus[0]);
                                joined.Add(Crnr2);
                                joined.Add(offseted_minus[0]);
                                joined.Add(Crnr1);
                                // Joined in loop order: plus side, end cap, minus side, start cap.
                                // Gaps larger than 0.01 leave several curves, and each is stored
                                // as its own band.
                                Curve[] result = Curve.JoinCurves(joined, 0.01);       // attention position relative AllowGaps
                                foreach (Curve cplus in result)
                                {
                                    ri.m_PuffyLineAreas.Add(new AM_CurveSecondary(cplus, crv_info, AM_CurveInfo.EType.Puffyness));
                                }
                                foreach (Curve c in result)
                                {
                                    AM_Manager.AddDebugEntity(c, Color.Green);
                                }
                            }
                        }
                    }
                }
            }
        }
        ////------------------------------------------------------------
        //// PreprocessBorderPuffyness
        ////
        //// Prépare la zone dont la puffyness par dilatation...
        ////------------------------------------------------------------
        private void PreprocessBorderPuffyness(AM_RegionInfo ri)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Offset tolerance of one hundredth of the edge length, as for inner lines.
            double count_factor = m_settings.EdgeLength / 100;
            double offset = m_settings.PuffynessBorderOffset;

            // cas du contour exterieur
            if (ri.m_Curve.Offset > 0.0)
            {
                // A non-zero offset on the outer curve takes precedence over the shared setting
                // PuffynessBorderOffset for this region only; the setting itself is left unchanged,
                // and PostProcessBorderPuffyness checks the curve's own offset too.
                offset = ri.m_Curve.Offset;
            }

            // Holes below use only their own Offset, while the PuffynessBorderOffset setting
            // applies to the outer loop alone. The outer loop is offset with no corner style and
            // holes with round corners.
            if (offset > 0.0)
            {
                Curve bnd = ri.m_Curve.Curve;
                Curve[] offseted = bnd.Offset(
                    Plane.WorldXY, -offset, count_factor, CurveOffsetCornerStyle.None);

                // The offset can return several curves, and each becomes a separate band.
                foreach (Curve c in offseted)
                {
                    // si la courbe est offsetee en negatif, l'inverser
                    c.Reverse();

                    // Each band keeps its source curve as its parent, and
                    // PostProcessBorderPuffyness matches bands to a border through this parent.
                    AM_CurveSecondary cs = new AM_CurveSecondary(c, ri.m_Curve, AM_CurveInfo.EType.Puffyness);
                    ri.m_PuffyBorders.Add(cs);
                }
            }

            // cas des contours interieurs
            foreach (var child_ri in ri.m_Children)
            {
                AM_CurveInfo crv_info = child_ri.m_Curve;
                Curve bnd = crv_info.Curve;
                if (crv_info.Offset > 0.0)
                {
                    Curve[] offseted = bnd.Offset(
                                Plane.WorldXY, -crv_info.Offset, count_factor, CurveOffsetCornerStyle.Round);

                    foreach (Curve c in offseted)
                    {
                        // si la courbe est offsetee en negatif, l'inverser
                        c.Reverse();

                        AM_CurveSecondary cs = new AM_CurveSecondary(c, crv_info, AM_CurveInfo.EType.Puffyness);
                        ri.m_PuffyBorders.Add(cs);
                    }
                }
            }
        }

        ////------------------------------------------------------------
        //// MergePuffynessAreas
        ////
        //// on a besoin de trancher les courbes avec les frontières
        //// comme les inner curves le font.
        ////------------------------------------------------------------

        private void MergePuffynessAreas(AM_RegionInfo ri)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;

            // Outer loop first, then holes, as SplitCurveWithBoundaries expects.
            List<AM_CurveInfo> boundaries = new List<AM_CurveInfo>();
            boundaries.Add(ri.m_Curve);
            foreach (AM_RegionInfo child in ri.m_Children)
            {
                boundaries.Add(child.m_Curve);
            }

            // tranchage des bandes
            List<AM_CurveSecondary>[] lists = { ri.m_PuffyBorders, ri.m_PuffyPointAreas, ri.m_PuffyLineAreas };
            // Each band is cut at the region outlines and replaced in place by its pieces inside
            // the region, using the same index bookkeeping as in ProcessCurves. An empty result
            // leaves the band as it was. The outlines also gain joints at every crossing.
            foreach (var list in lists)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    AM_CurveSecondary curve = list[i];
                    Curve[] splits = SplitCurveWithBoundaries(ri.m_Curve, boundaries, curve.Curve);
                    if (splits == null || splits.Length == 0) continue;

                    list.RemoveAt(i);
                    foreach (Curve crv in splits)
                    {
                        // DuplicateData carries the band's data over to each piece.
                        AM_CurveSecondary new_crv = curve.DuplicateData(crv) as AM_CurveSecondary;
                        list.Insert(i, new_crv);    // insert the noew curve at the position of the intersected curve
                        AM_Manager.AddDebugEntity(new_crv.Curve, Color.Gray, "inner_debug");
                    }
                    i += splits.Length - 1;
                }
            }
            foreach(var boundary in boundaries)
            {
                AM_Manager.AddDebugEntity(boundary.Curve, Color.Blue, "boundary_debug");
            }

            // immiscion des bandes avec les courbes intérieures
            List<AM_CurveInfo> inner_curves = new List<AM_CurveInfo>();

            // Builds a pool of every non-boundary curve in the region: attached generator curves
            // plus all three kinds of bands. The pool holds the same objects as the region lists,
            // so the rejoined curves below end up in those lists too.
            foreach (Tuple<AM_CurveInfo, int> tuple in ri.m_InnerCurves)
            {
                AM_CurveInfo c = tuple.Item1;
                if (c.Type != AM_CurveInfo.EType.Boundary)
                {
                    inner_curves.Add(c);
                }
            }
            foreach (AM_CurveSecondary crv in ri.m_PuffyBorders)
            {
                inner_curves.Add(crv);
            }
            foreach (AM_CurveSecondary crv in ri.m_PuffyPointAreas)
            {
                inner_curves.Add(crv);
            }
            foreach (AM_CurveSecondary crv in ri.m_PuffyLineAreas)
            {
                inner_curves.Add(crv);
            }

            // Each pair is split at its mutual crossings. The earlier curve is rebuilt in place by
            // SplitInnerCurves, and the later one is rejoined here from its pieces, so both keep a
            // single identity but gain joints at every crossing. When the pieces do not join into
            // one curve, the later curve keeps its previous geometry.
            for (int i = 0; i < inner_curves.Count - 1; i++)
            {
               AM_CurveInfo curve_inner = inner_curves[i];
                for (int j = i + 1; j < inner_curves.Count; j++)
                {
                    AM_CurveInfo curve_outer = inner_curves[j];
                    Curve[] splits = SplitInnerCurves(curve_inner, curve_outer.Curve);
                    if (splits != null)
                    {
                        Curve[] joined = Curve.JoinCurves(splits, m_Tol);
                        if (joined.Length == 1)
                        {
                            curve_outer.Curve = joined[0];
                        }
                    }
                }
            }
            foreach (AM_CurveInfo crv in inner_curves)
            {
                AM_Manager.AddDebugEntity(crv.Curve, Color.Magenta, "debug_inners");
            }
        }

        ////------------------------------------------------------------
        //// ExcludeCollisionAreas
        ////
        //// on a besoin de nettoyer les bandes de puffyness qui entrent
        //// en collision avec les courbes intérieures.
        ////------------------------------------------------------------

        private void ExcludeCollisionAreas(AM_RegionInfo tn)
        {
            List<Curve> curves = new List<Curve>();
            bool clean = true;

            int cpt = 0;
            if (clean)
            {
                // Point circles, or their trimmed pieces, that touch or cross the region's outer
                // loop within m_Tol are removed; holes are not tested. For example, a weight point
                // 0.3 from the border with a circle radius of 0.5 gives a circle that crosses the
                // loop.
                for (int i = 0; i < tn.m_PuffyPointAreas.Count; i++)
                {
                    AM_CurveSecondary c = tn.m_PuffyPointAreas[i];
                    if (Curve.PlanarCurveCollision(c.Curve, tn.m_Curve.Curve, Plane.WorldXY, m_Tol))
                    {
                        // i steps back so that the circle moved into index i is still tested.
                        tn.m_PuffyPointAreas.RemoveAt(i);
                        cpt++;
                        i--;
                        continue;
                    }
                    else
                    {
                        curves.Add(c.Curve);
                    }
                }
            }
        }

        ///------------------------------------------------------------
        //// BuildFlatMesh
        ////
        //// Construit les différents meshes (un par région) sans
        //// prendre en compte l'épaisseur.
        ////------------------------------------------------------------

        internal bool BuildFlatMesh()
        {
            // ProcessCurves must have run. With no regions, nothing is meshed and false is
            // returned without setting an error code.
            if (m_settings == null)
                return false;

            if (m_Regions == null || m_Regions.Count == 0)
                return false;

            // All outlines and generator curves use the edge length setting; weight points and
            // point circles use half of it.
            double fine_level = m_settings.EdgeLength;
            foreach (AM_RegionInfo ri in m_Regions)
            {
                // The new AM_Region is stored on the region info, which is how every later stage
                // reaches the 2D mesh.
                AM_Region rgn = new AM_Region();
                ri.m_Region = rgn;

                // Ajout du contour principal
                Curve mainBoundary = ri.m_Curve.Curve;
                // A polyline flagged HasContrainedPoints is passed by its vertices through
                // AddCurveFromPoint instead of through AddCurve. Holes and inner curves follow the
                // same rule.
                if (ri.m_Curve.HasContrainedPoints && mainBoundary is PolylineCurve)
                {
                    var pline = (mainBoundary as PolylineCurve).ToPolyline();
                    rgn.AddCurveFromPoint(pline, fine_level, false, true); //  >> EdgeLength / 10
                }
                else
                {
                    rgn.AddCurve(mainBoundary, fine_level, false, true);   //  >> EdgeLength / 10
                }

                // Ajout des contours
                for (int i = 0; i < ri.m_Children.Count; i++)
                {
                    AM_CurveInfo boundary = ri.m_Children[i].m_Curve;
                    if (boundary.HasContrainedPoints && boundary.Curve is PolylineCurve)
                    {
                        var pline = (boundary.Curve as PolylineCurve).ToPolyline();
                        rgn.AddCurveFromPoint(pline, fine_level, false, true); //  >> EdgeLength / 10
                    }
                    else
                    {
                        rgn.AddCurve(boundary.Curve, fine_level, false, true); //  >> EdgeLength / 10
                    }
                }

                // Ajout des bandes puffyness autour des contours exterieur et interieurs
                if (ri.m_PuffyBorders != null)
                {
                    foreach (AM_CurveSecondary puffy in ri.m_PuffyBorders)
                    {
                        rgn.AddCurve(puffy.Curve, fine_level, true, true);      //  >> EdgeLength / 20
                    }
                }

                // Ajout des points ponctuels
                for (int i = 0; i < ri.m_InnerPoints.Count; i++)
                {
                    Point pt = ri.m_InnerPoints[i];
                    rgn.AddWeigthPoint(pt, fine_level/2);      //  >> EdgeLength / 100
                }

                // Ajout des courbes interieures
                for (int i = 0; i < ri.m_InnerCurves.Count; i++)
                {
                    AM_CurveInfo crv_info = ri.m_InnerCurves[i].Item1;
                    Curve crv = crv_info.Curve;
                    // The id returned by the region is written back into the tuple, replacing the
                    // -1 set in ProcessCurves. PostProcessInnerCut and PostProcessInnerPuffyness
                    // use it to index MeshBoundaries, so this step must come before them.
                    int id = -1;               // indice dans MeshBoundaries
                    if (crv_info.HasContrainedPoints && crv_info.Curve is PolylineCurve)
                    {
                        var pline = (crv_info.Curve as PolylineCurve).ToPolyline();
                        id = rgn.AddCurveFromPoint(pline, fine_level, false, true);      // >> EdgeLength / 100
                    } else
                    {
                        id = rgn.AddCurve(crv, fine_level, crv.IsClosed, true);      // >> EdgeLength / 100
                    }
                    ri.m_InnerCurves[i] = new Tuple<AM_CurveInfo, int>(crv_info, id);
                }

                // Ajout des courbes généatrices de puffyness (points ponctuels)
                for (int i = 0; i < ri.m_PuffyPointAreas.Count; i++)
                {
                    Curve crv = ri.m_PuffyPointAreas[i].Curve;
                    rgn.AddCurve(crv, fine_level/2, true, false);      // >> EdgeLength / 200
                }

                // Ajout des courbes generatrices de puffyness (lignes)
                foreach (AM_CurveSecondary crv_sec in ri.m_PuffyLineAreas)
                {
                    Curve crv = crv_sec.Curve;
                    rgn.AddCurve(crv, fine_level, true, true);      // >> EdgeLength / 100
                }


                // Every loop added above receives the MinLengthAdapter setting before meshing.
                foreach (AM_RegionBoundary rb in rgn.Loops)
                {
                    rb.MinLengthAdapter = m_settings.MinLengthAdapter;
                }

                bool ok = true;
                if (rgn != null && ok == true)
                {
                    // The first failing region stops the loop with Boundary_intersection, and
                    // regions already meshed keep their results. Zetas and the curve ID mapping
                    // are set up only after a successful build.
                    bool mesh_ok = rgn.BuildMesh();
                    if (mesh_ok == true)
                    {
                        ri.InitZetas(m_settings.Thickness);
                        ri.InitCurvesIDMapping();
                    }
                    else
                    {
                        m_ErrorCode = AM_Manager.EErrorCode.Boundary_intersection;
                        return false;
                    }
                }
            }
            return true;
        }

        ////------------------------------------------------------------
        //// PostProcessPuffyness
        ////
        //// Modifie les zetas en prenant en compte tous les paramètres
        //// de puffyness.
        ////------------------------------------------------------------

        private void PostProcessPuffyness(AM_RegionInfo rgn_info)
        {
            // Inner generators run first, then stitching cuts, then borders. Each stage assigns
            // Puffyness rather than adding to it, so border puffyness, which runs last, overwrites
            // the values from inner generators on any vertex both reach.
            PostProcessInnerPuffyness(rgn_info);
            PostProcessInnerCut(rgn_info);
            PostProcessBorderPuffyness(rgn_info);
        }

        ////------------------------------------------------------------
        //// PostProcessBorderPuffyness
        ////
        //// Détermine les faces qui seront concernées par la puffyness
        //// de border, modifie aussi les zetas pour chaque sommet
        ////------------------------------------------------------------

        private void PostProcessBorderPuffyness(AM_RegionInfo rgn_info)
        {
            AM_Region rgn = rgn_info.m_Region;
            List<AM_VtxZeta> zetas = rgn_info.m_Vertices_Zetas;
            double max_thickness = m_settings.Thickness;
            AM_Mesh2d mesh = rgn.Mesh2D;

            // Border puffyness is computed when the setting or the outer loop's own offset is
            // positive, or when any hole has a positive offset.
            bool onebound = m_settings.PuffynessBorderOffset > 0.0 || rgn_info.m_Curve.Offset > 0.0;
            foreach(var child_rgn in rgn_info.m_Children)
            {
                if (child_rgn.m_Curve.Offset > 0.0)
                {
                    onebound = true;
                    break;
                }
            }

            if (onebound && m_settings.Thickness != 0)
            {
                List<AM_CurveInfo> boundaries = new List<AM_CurveInfo>();
                // The outer loop joins the list under the same rule as above; holes join only
                // through their own offset.
                if (m_settings.PuffynessBorderOffset > 0.0 || rgn_info.m_Curve.Offset > 0.0)
                {
                    boundaries.Add(rgn_info.m_Curve);
                }
                foreach(var child_rgn in rgn_info.m_Children)
                {
                    if (child_rgn.m_Curve.Offset > 0.0)
                    {
                        boundaries.Add(child_rgn.m_Curve);
                    }
                }

                // trouver les sommets dont la distance a la courbe du bord est inférieure ou egale
                // a l'offset
                foreach (AM_CurveInfo side in boundaries)
                {
                    Curve border = side.Curve;

                    List<int> transitionVts = new List<int>();
                    List<AM_Vertex> restartTransitionVts = new List<AM_Vertex>();

                    // Clears every vertex Work flag and gathers seed vertices. A seed must be
                    // flagged Boundary, touch an open edge not flagged InnerLines, and lie within
                    // m_Tol of this border.
                    for (int i = 0; i < mesh.ArrayVertices.Count; i++)
                    {
                        AM_Vertex v = mesh.ArrayVertices[i];
                        bool bflag = (v.Flag & AM_Vertex.EFlag.Boundary) > 0;
                        v.Flag &= ~AM_Vertex.EFlag.Work;
                        if (bflag && BelongToBorder(v))
                        {
                            Point3d uv = AM_Util.To3d(v.Coord);
                            border.ClosestPoint(uv, out var t);
                            if (border.PointAt(t).DistanceTo(uv) < m_Tol)
                            {
                                restartTransitionVts.Add(v);
                            }
                        }
                    }

                    // mesh edges work flags have to be removed to clean up residual work flags.
                    for (int i = 0; i < mesh.ArrayWEdges.Count; i++)
                    {
                        AM_Coedge ce = mesh.ArrayWEdges[i];
                        ce.Edge().Flag &= ~(AM_Edge.EFlag.Work);
                        ce.Edge().Symm().Flag &= ~(AM_Edge.EFlag.Work);
                    }

                    // Flood fill from each seed through vertices closer to the border than the
                    // side's Offset. The list grows while it is read, because vertices handed back
                    // when the fill limit is reached are appended as new seeds.
                    for (int i = 0; i < restartTransitionVts.Count; i++)
                    {
                        AM_Vertex v = restartTransitionVts[i];

                        int maxLvl = 0;
                        List<AM_Vertex> extraRestartVtx = new List<AM_Vertex>();
                        // side.Offset bounds the fill distance, and maxLvl starts again at 0 for
                        // each seed.
                        AddTransitionVertexes(border, v, transitionVts, extraRestartVtx, ref maxLvl, side.Offset);

                        if (extraRestartVtx.Count > 0)
                        {
                            restartTransitionVts.AddRange(extraRestartVtx);
                        }
                    }

                    // set min thickness
                    if (rgn_info.m_PuffyBorders != null)
                    {
                        // Faces already examined for this border. Each face is tested only against
                        // the first vertex that reaches it.
                        HashSet<AM_Face> faces_level2 = new HashSet<AM_Face>();

                        foreach (int v in transitionVts)
                        {
                            // recuperation de la distance min au contours
                            double bnd_pt_to_vtx_dist = double.MaxValue;
                            Point3d bnd_pt = Point3d.Unset;
                            AM_Vertex vtx = mesh.ArrayVertices[v];
                            List<AM_Face> faces_level1 = new List<AM_Face>();
                            vtx.GetNumConnectedFaces(faces_level1);

                            // Searches only this border's own bands, matched by parent. A vertex
                            // with no point found on them keeps its zeta.
                            foreach (AM_CurveSecondary cs in rgn_info.m_PuffyBorders)
                            {
                                if (cs.Parent == side && cs.Curve.ClosestPoint(
                                                AM_Util.To3d(vtx.Coord), out double t))
                                {
                                    Point3d bpt = cs.Curve.PointAt(t);
                                    double dist = (bpt - AM_Util.To3d(vtx.Coord)).Length;
                                    if (dist < bnd_pt_to_vtx_dist)
                                    {
                                        bnd_pt_to_vtx_dist = dist;
                                        bnd_pt = bpt;
                                    }
                                }
                            }

                            // quand on a trouve un point, on trouve les faces alentours (1er cercle)
                            bool add = true;
                            if (bnd_pt != Point3d.Unset)
                            {
                                // modifier le facteur zone
                                // si il manque des faces:
                                //      augmenter le offset à la valeur maximale
                                // et recalculer les faces (2e cercle)

                                double vtx_to_bnd_pt_dist = (bnd_pt - AM_Util.To3d(vtx.Coord)).Length;
                                double max_dist = side.Offset;
                                if (add && side.Curve.ClosestPoint(AM_Util.To3d(vtx.Coord), out double r))
                                {
                                    Point3d pt_on_border = side.Curve.PointAt(r);
                                    double dist = pt_on_border.DistanceTo(AM_Util.To3d(vtx.Coord));
                                    // The zone is widened when the distance to the band plus the
                                    // distance to the border exceeds the Offset. With Offset 2, a
                                    // vertex 1.6 from the band and 0.5 from the border gives
                                    // max_dist 2.1.
                                    double max_dist_here = vtx_to_bnd_pt_dist + dist;
                                    if (max_dist_here > max_dist)
                                    {
                                        max_dist = max_dist_here;
                                    }

                                    // insert faces
                                    foreach (AM_Face f in faces_level1)
                                    {
                                        if (!faces_level2.Contains(f))
                                        {
                                            faces_level2.Add(f);
                                            Point3d pt_on_face_center = AM_Util.To3d(f.Center);
                                            // Faces around the vertex whose centre lies within
                                            // max_dist of the border point get this border's ID
                                            // merged into their WorkID. BuildBorderThickness later
                                            // reads these IDs back.
                                            if (pt_on_face_center.DistanceTo(pt_on_border) < max_dist)
                                            {
                                                f.WorkID = rgn_info.m_WorkID.GetWorkID(f.WorkID, side.ID);
                                            }
                                        }
                                    }
                                }

                                // set partial thickness
                                // la courbe doit aller la profondeur maximale de la puffyness en dessous
                                // and progressivement revenir a l'epaisseur a distance de max_dist
                                // entre l'épaisseur désirée, et la profondeur de la puffyness.

                                double v0 = m_settings.PuffynessBorderParam;
                                // Sets the starting ratio. For Offset 1 and Thickness 4, v0 = 1 -
                                // 1/4 = 0.75, so the interpolation starts at 3. The Taper style
                                // instead starts at 0.001 and interpolates linearly.
                                if (side.Offset < max_thickness && max_thickness > 0.0)
                                {
                                    v0 = 1.0 - (side.Offset / max_thickness);
                                }

                                AM_Util.EInterpolation mode = AM_Util.EInterpolation.Parabolic;
                                if (m_settings.PuffBorderStyle == AM_Settings.PuffynessBorderStyle.Taper)
                                {
                                    v0 = 0.001 / max_thickness;
                                    mode = AM_Util.EInterpolation.Linear;
                                }

                                // x is 0 on the band and 1 at max_dist, so the interpolation
                                // parameter 1 - x runs from 1 on the band to 0 at the zone edge.
                                // Puffyness stores how far below full thickness the vertex sits.
                                double x = vtx_to_bnd_pt_dist / max_dist;
                                double z = AM_Util.Interpolation(mode, v0 * max_thickness, max_thickness, 1 - x);

                                AM_VtxZeta z0 = zetas[vtx.Index];
                                // Assigned, not added, so the last border to reach a vertex
                                // decides its Puffyness.
                                z0.Puffyness = max_thickness - z;
                                zetas[vtx.Index] = z0;
                            }
                        }
                    }
                }
            }
        }

        ////------------------------------------------------------------
        //// DeleteStitchingsFaces
        ////
        //// Efface les faces correspondantes aux coupes dans le mesh 
        //// résultant...
        //// et crée un coupage au niveau de ces coupes...
        ////------------------------------------------------------------

        private void DeleteStitchingsFaces(AM_RegionInfo region_info)
        {
            // Removes the stitching faces from the region's Rhino mesh, using each AM_Face Index
            // as the Rhino face index. This relies on AddToRhinoMesh having added the flat faces
            // first, in ArrayFaces order. BuildMeshThickness calls this last, after
            // BuildStitchingsThickness has appended the geometry that replaces these faces.
            Mesh rhinoMesh = region_info.m_RhinoMesh;
            Dictionary<AM_Face, AM_CurveInfo> map_stitch_faces = region_info.m_MapStitchFaces;
            List<int> indices = new List<int>();
            foreach (var kv in map_stitch_faces)
            {
                indices.Add(kv.Key.Index);
            }

            if (indices.Count > 0)
            {
                rhinoMesh.Faces.DeleteFaces(indices);
            }
        }

        ////------------------------------------------------------------
        //// FindFacesInZone
        ////
        //// Collecte les faces situées au voisinage de la courbe
        //// de coupe...
        ////------------------------------------------------------------
        private void FindFacesInZone(AM_Edge e, HashSet<AM_Face> inner_faces, AM_CurveInfo crv_info, List<AM_Edge> edges, ref int level)
        {
            // Marking the entry edge first keeps the recursion from coming back across it.
            e.SetFlag(AM_Edge.EFlag.Work, true);
            // Callers pass AM_CurveWork items, so the cast result is used without a null check.
            AM_CurveWork crv_work = crv_info as AM_CurveWork;
            AM_Face face = e.CcwFace();
            if (face != null)
            {
                Point3d pt_on_cctr_face = AM_Util.To3d(face.Center);
                // The fill stops at a face whose centre is more than 1.1 times the curve Offset
                // from the curve. ClosestPoint with a distance limit fails beyond that, and the
                // distance is then rechecked. With Offset 1, a face centred more than 1.1 away
                // ends the fill.
                if (!crv_work.Curve.ClosestPoint(pt_on_cctr_face, out var tcctr, 1.1*crv_work.Offset))
                {
                    var dist = crv_work.Curve.PointAt(tcctr).DistanceTo(pt_on_cctr_face);
                    if (dist > 1.1*crv_work.Offset) return;
                }

                // level is shared by ref, so it counts the faces collected through this whole call
                // chain, not the recursion depth.
                level++;
                inner_faces.Add(face);
                for (int j = 0; j < face.NumEdges; j++)
                {
                    AM_Edge f = face[j];
                    if ((f.Flag & AM_Edge.EFlag.Work) > 0) continue;
                    // Edges flagged InnerLines are never crossed, so the fill stays on one side of
                    // such an edge. The caller therefore starts a fill from each side.
                    if ((f.Flag & AM_Edge.EFlag.InnerLines) > 0) continue;

                    // Once more than 24 faces are collected in this chain, the next unvisited edge
                    // is queued in edges and the chain returns. PostProcessInnerCut's loop over
                    // edges then picks it up with a fresh counter, which keeps the recursion depth
                    // bounded.
                    if (level > 1 * 24)        // should be rather big, such as 24
                    {
                        edges.Add(f);
                        return;
                    }
                    else
                    {
                        f.SetFlag(AM_Edge.EFlag.Work, true);
                        AM_Edge g = f.Symm();
                        // Crossing to the symmetric edge moves the fill into the neighbouring
                        // face, which is reached through that edge's counterclockwise face.
                        FindFacesInZone(g, inner_faces, crv_work, edges, ref level);
                    } 
                }
            }
        }

        /// <summary>
        /// For each Stitching inner curve, collects the faces near it, records them in
        /// m_MapStitchFaces and their cut edges in m_MapCutLines, and merges the curve's ID into
        /// their WorkID.
        /// </summary>
        private void PostProcessInnerCut(AM_RegionInfo rgn_info)
        {
            AM_Region rgn = rgn_info.m_Region;
            AM_Mesh2d mesh = rgn.Mesh2D;
            double max_thckns = m_settings.Thickness;

            HashSet<AM_Face> faces = new HashSet<AM_Face>();

            for (int i = 0; i < rgn_info.m_InnerCurves.Count; i++)
            {
                AM_CurveWork crvt = rgn_info.m_InnerCurves[i].Item1 as AM_CurveWork;
                if (crvt == null) continue;
                if (crvt.Type != AM_CurveInfo.EType.Stitching) continue;

                HashSet<AM_Face> inner_faces = new HashSet<AM_Face>();
                // Item2 is the boundary id set by BuildFlatMesh.
                int bnd_idx = rgn_info.m_InnerCurves[i].Item2;
                AM_Boundary bnd = rgn.MeshBoundaries[bnd_idx];

                double weight_edge_length = crvt.Offset;

                // Edge and vertex Work flags left by earlier fills are cleared before each curve.
                for (int j = 0; j < mesh.ArrayWEdges.Count; j++)
                {
                    AM_Coedge ce = mesh.ArrayWEdges[j];
                    ce.Edge().Flag &= ~(AM_Edge.EFlag.Work);
                    ce.Edge().Symm().Flag &= ~(AM_Edge.EFlag.Work);
                }
                for (int j = 0; j < mesh.ArrayVertices.Count; j++)
                {
                    AM_Vertex v = mesh.ArrayVertices[j];
                    v.SetFlag(AM_Vertex.EFlag.Work, false);
                }

                List<AM_Edge> edges = new List<AM_Edge>();
                // The mesh edges along this curve's boundary seed the fill. FindFacesInZone
                // appends more edges to this list while the loop reads it.
                bnd.GetEdges(mesh, edges);
                for (int j = 0; j < edges.Count; j++)
                {
                    AM_Edge e = edges[j];      // explore edges
                    int lvl = 0;
                    // Each edge is filled from both sides, through the edge and through its
                    // symmetric half.
                    FindFacesInZone(e, inner_faces, crvt, edges, ref lvl);
                    int lvlsym = 0;
                    FindFacesInZone(e.Symm(), inner_faces, crvt, edges, ref lvlsym);
                }

                if (inner_faces.Count > 0)
                {
                    Dictionary<int, int> map_old_to_new = new Dictionary<int, int>();
                    foreach (AM_Face f in inner_faces)
                    {
                        faces.Add(f);

                        int[] fvtx = new int[f.NumEdges];
                        for (int j = 0; j < f.NumEdges; j++)
                        {
                            AM_Edge e = f[j];
                            if ((e.Flag & AM_Edge.EFlag.InnerLines) > 0)
                            {
                                // Both halves of a cut edge map to the curve, so GetCurveInfo
                                // finds it from either direction.
                                rgn_info.m_MapCutLines[e] = crvt;
                                rgn_info.m_MapCutLines[e.Symm()] = crvt;
                            }
                            AM_Vertex v = f.Vertex(j);
                            if ((v.Flag & AM_Vertex.EFlag.Work) > 0)
                            {
                                fvtx[j] = map_old_to_new[v.Index];
                            }
                            else
                            {
                                v.SetFlag(AM_Vertex.EFlag.Work, true);
                                map_old_to_new[v.Index] = fvtx[j];
                            }
                        }
                        // A face reached by several stitching curves stays in the map with the
                        // last of them.
                        f.WorkID = rgn_info.m_WorkID.GetWorkID(f.WorkID, crvt.ID);
                        rgn_info.m_MapStitchFaces[f] = crvt;
                    }
                }
            }
        }

        ////------------------------------------------------------------
        //// PostProcessInnerPuffyness
        ////
        //// Modifie la propriété des Zetas dans le voisinage des inner points...
        ////------------------------------------------------------------

        private void PostProcessInnerPuffyness(AM_RegionInfo rgn_info)
        {
            AM_Region rgn = rgn_info.m_Region;
            AM_Mesh2d mesh = rgn.Mesh2D;
            double ellipsoid = m_settings.PuffynessPtOffset;
            double max_thickness = m_settings.Thickness;
            List<AM_VtxZeta> zetas = rgn_info.m_Vertices_Zetas;
            
            // Each region inner vertex tied to a mesh vertex gets its height set to
            // PuffynessPtParam times the thickness. Every mesh vertex within PuffynessPtOffset of
            // it in the plane then gets a Puffyness interpolated between that height and the full
            // thickness by relative distance. Each inner vertex scans every mesh vertex, and later
            // ones overwrite earlier values.
            for (int j = 0; j < rgn.ArrayInnerVertex.Count; j++)
            {
                AM_RegionVertex rv = rgn.ArrayInnerVertex[j];
                if (rv.MeshVertex == null) continue;

                if (rv.MeshVertex != null)
                {
                    rv.MeshVertex.Z = m_settings.PuffynessPtParam * max_thickness;
                }
                for (int i = 0; i < mesh.ArrayVertices.Count; i++)
                {
                    AM_Vertex v = mesh.ArrayVertices[i];
                    var dist = (rv.MeshVertex.Coord - v.Coord).Length;
                    // The comparison is strict. With PuffynessPtOffset 0 no vertex qualifies, and
                    // a vertex exactly at the radius keeps its zeta.
                    if (dist < ellipsoid)
                    {
                        double xdist = dist / ellipsoid;

                        AM_Util.EInterpolation mode = AM_Util.EInterpolation.Parabolic;
                        double z = AM_Util.Interpolation(mode, rv.MeshVertex.Z, max_thickness, xdist);

                        AM_VtxZeta z0 = zetas[v.Index];
                        z0.Puffyness = max_thickness - z;
                        zetas[v.Index] = z0;
                    }
                }
            }

            // passe 2: les courbes generatrices "inner"
            for (int i = 0; i < rgn_info.m_InnerCurves.Count; i++)
            {
                int bnd_idx = rgn_info.m_InnerCurves[i].Item2;
                // The boundary is looked up before the type test, so every inner curve needs a
                // valid id from BuildFlatMesh at this point.
                AM_Boundary bnd = rgn.MeshBoundaries[bnd_idx];
                AM_CurveWork crv_info = rgn_info.m_InnerCurves[i].Item1 as AM_CurveWork;
                if (crv_info != null && (crv_info.Type == AM_CurveInfo.EType.Puffyness || crv_info.Type == AM_CurveInfo.EType.Selected_bevel))
                {
                    if (crv_info.Offset != 0.0)
                    { 
                        double offset = crv_info.Offset;
                        // For Thickness 4 and Depth 3, the surface may drop to a thickness of 1 on
                        // the curve.
                        double min_thickness = max_thickness - crv_info.Depth;

                        for (int j = 0; j < mesh.ArrayWEdges.Count; j++)
                        {
                            AM_Coedge ce = mesh.ArrayWEdges[j];
                            ce.Edge().Flag &= ~(AM_Edge.EFlag.Work);
                            ce.Edge().Symm().Flag &= ~(AM_Edge.EFlag.Work);
                        }

                        // The seeds are the mesh vertices along the curve's boundary. Vertices
                        // handed back by AddTransitionVertexes are appended and processed by the
                        // same loop.
                        List<AM_Vertex> allBoundaryVertexes = new List<AM_Vertex>();
                        for (int j = 0; j < bnd.GetNumVertices(); j++)
                        {
                            AM_Vertex v = bnd.Vertex(j);
                            allBoundaryVertexes.Add(v);
                        }

                        List<int> transitionVts = new List<int>();
                        for (int j = 0; j < allBoundaryVertexes.Count; j++)
                        {
                            AM_Vertex v = allBoundaryVertexes[j];
                            int maxLvl = 0;
                            List<AM_Vertex> restartVertexes = new List<AM_Vertex>();
                            AddTransitionVertexes(crv_info.Curve, v, transitionVts, restartVertexes, ref maxLvl, offset);

                            if (restartVertexes.Count > 0)
                            {
                                allBoundaryVertexes.AddRange(restartVertexes);
                            }
                        }

                        foreach (int k in transitionVts)
                        {
                            AM_Vertex vtx = mesh.ArrayVertices[k];
                            // Collected vertices farther than twice the offset from the curve keep
                            // their zeta.
                            if (crv_info.Curve.ClosestPoint(AM_Util.To3d(vtx.Coord), out var pbnd, 2 * offset))
                            {
                                List<AM_Face> faces = new List<AM_Face>();
                                vtx.GetNumConnectedFaces(faces);

                                Point3d pt_on_curve = crv_info.Curve.PointAt(pbnd);

                                // ammélioration du modéle: déterminer la profondeur de puffyness
                                // dépendamment de la distance de ce point à la puffyness border.
                                // profondeur = max_thickness - puffyness border

                                // s'il n'y a pas de courbe de puffyness border, on applique la bonne
                                // lissage dépendant de la puffyness area

                                double x = (pt_on_curve - AM_Util.To3d(vtx.Coord)).Length / offset;
                                // x is the distance to the curve in units of the offset: 0 on the
                                // curve and 1 at the offset distance. The result is interpolated
                                // between min_thickness and max_thickness.
                                double xmax = AM_Util.Interpolation(AM_Util.EInterpolation.Parabolic, min_thickness, max_thickness, x);

                                AM_VtxZeta z0 = zetas[vtx.Index];
                                z0.Puffyness = max_thickness - xmax;
                                zetas[vtx.Index] = z0;

                                // insert faces
                                foreach (AM_Face f in faces)
                                {
                                    Point3d pt_on_face_center = AM_Util.To3d(f.Center);
                                    // Faces whose centre lies within the offset get the curve's ID
                                    // merged into their WorkID.
                                    if (pt_on_face_center.DistanceTo(pt_on_curve) < offset)
                                    {
                                        f.WorkID = rgn_info.m_WorkID.GetWorkID(f.WorkID, crv_info.ID);
                                    }
                                }


                            }
                        }
                    }
                }
            }
        }

        ////------------------------------------------------------------
        //// AddToOutputMesh
        ////
        //// Convertir le AM_Mesh2d en Rhino Mesh...
        ////------------------------------------------------------------

        internal void AddToRhinoMesh(AM_Mesh2d mesh, Mesh rhino_mesh, bool z_zero = true)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // A negative thickness reverses the winding of every face, so the normals point the
            // other way.
            bool swap_it = (m_settings.Thickness < 0.0);

            int base_vtx = mesh.ArrayVertices.Count;
            Dictionary<int, int> dict = new Dictionary<int, int>();

            // With z_zero, the default in both calls in this class, every vertex sits at Z 0 and
            // gets its height later from the zetas.
            double pz = m_settings.Thickness * m_settings.PuffynessPtParam;
            if (z_zero)
            {
                pz = 0.0;           // commence à 0, devrait avoir le decalage avec les zetas...
            }
            
            //// ajouter les sommets
            for (int i = 0; i < mesh.ArrayVertices.Count; i++)
            {
                AM_Vertex v = mesh.ArrayVertices[i];
                Point3d pt = v.Coord3d;
                pt.Z = pz;
                int index = rhino_mesh.Vertices.Add(pt);
                // Maps AM vertex positions to Rhino vertex indices. Vertices are added in order,
                // so the two match, and BuildThickness and BuildFalloffLayers rely on this when
                // they index zetas by Rhino vertex.
                dict[i] = index;
            }

            //// ajouter les faces
            for (int i = 0; i < mesh.ArrayFaces.Count; i++)
            {
                AM_Face f = mesh.ArrayFaces[i];
                int numv = f.NumEdges;
                // Only triangles and quads are transferred; faces with any other edge count are
                // left out.
                if (numv == 3)
                {
                    int[] index = new int[] { dict[f.Vertex(0).Index], dict[f.Vertex(1).Index], dict[f.Vertex(2).Index] };
                    if (swap_it == true)
                    {
                        AM_Util.Swap(ref index[1], ref index[2]);
                    }
                    rhino_mesh.Faces.AddFace(index[0], index[1], index[2]);
                }
                else if (numv == 4)
                {
                    int[] index = new int[] { dict[f.Vertex(0).Index], dict[f.Vertex(1).Index], dict[f.Vertex(2).Index], dict[f.Vertex(3).Index] };
                    if (swap_it == true)
                    {
                        AM_Util.Swap(ref index[1], ref index[3]);
                    }
                    rhino_mesh.Faces.AddFace(index[0], index[1], index[2], index[3]);
                }
            }
            // Normals are computed while every vertex is still at its flat height. BuildThickness
            // rebuilds them after moving the vertices.
            rhino_mesh.Normals.ComputeNormals();
        }

        ////------------------------------------------------------------
        //// GetCurveInfo
        ////------------------------------------------------------------
        private AM_CurveInfo GetCurveInfo(AM_Edge e)
        {
            // Returns the stitching curve that owns a cut edge, searching the regions in order and
            // stopping at the first match.
            foreach (var region_info in m_Regions)
            {
                AM_CurveInfo crv_info = null;
                if (region_info.m_MapCutLines.TryGetValue(e, out crv_info))
                {
                    return crv_info;
                }
            }
            return null;
        }

        ////------------------------------------------------------------
        //// build_mesh_thickness
        ////
        //// Creer l'epaisseur du maillage principal + les stitches...
        ////------------------------------------------------------------

        internal bool BuildMeshThickness() 
        {
            // BuildFlatMesh must have run first; regions without a 2D mesh are skipped.
            for (int i = 0; i < m_Regions.Count; i++)
            {
                AM_RegionInfo rgn_info = m_Regions[i];
                AM_Region rgn = rgn_info.m_Region;

                if (rgn != null && rgn.Mesh2D != null)
                {
                    rgn_info.m_RhinoMesh = new Mesh();
                    // Rhino vertices map one-to-one to 2D vertices, which the later zeta writes
                    // depend on.
                    AddToRhinoMesh(rgn.Mesh2D, rgn_info.m_RhinoMesh);

                    // must be before PostProcess Puffyness (since it changes position of vtx)
                    BuildFalloffLayers(rgn_info);

                    PostProcessPuffyness(rgn_info);

                    // With zero thickness the region stays a flat mesh at Z 0.
                    if (m_settings.Thickness != 0.0)
                    {
                        BuildThickness(rgn_info);
                    }
                    // Runs last, so the replacements for the stitching faces are already in the
                    // mesh.
                    DeleteStitchingsFaces(rgn_info);
                }
            }
            return true;
        }

        private void BuildFalloffLayers(AM_RegionInfo region_info)
        {
            var colliders = region_info.m_Colliders;
            // Without colliders, the Falloff zetas keep the values set by InitZetas.
            if (colliders == null || colliders.Count == 0) return;

            // The falloff works on a duplicate, so the region mesh itself stays flat and only the
            // Falloff zetas carry the result.
            var surface = region_info.m_RhinoMesh.DuplicateMesh();
            var falloffDistance = region_info.m_Falloff;

            // append all colliders into one mesh
            Mesh collider = new Mesh();
            // All colliders are merged so that one intersection call per vertex tests them
            // together.
            foreach(var col in colliders)
            {
                collider.Append(col);
            }

            // find minimal height to reset to 0 (must be done before the falloff)
            Dictionary<int, double> offsetDict = new Dictionary<int, double>();
            double max_z = 0.0;
            double min_z = 0.0;
            List<AM_VtxZeta> zetas = region_info.m_Vertices_Zetas;
            // Positive thickness lifts vertices onto the highest collider hit; negative thickness
            // uses the lowest.
            bool applyMaxZ = m_settings.Thickness > 0.0;

            // projeter les points directement
            HashSet<int> nonzeroHeightPoints = new HashSet<int>();

            var supportRtree = new RTree();

            Vector3d vPosZ = Vector3d.ZAxis;

            for (int i = 0; i < surface.Vertices.Count; i++)
            {
                Point3f pt = surface.Vertices[i];

                // Vertical probe 2000 units long, centred on the vertex. Collider parts outside
                // that range are missed.
                Line test = new Line(new Point3d(pt) + new Point3d(0,0,-1000.0), new Point3d(pt) + new Point3d(0, 0, 1000.0));
                Point3d[] int_pts = Intersection.MeshLine(collider, test, out var intPts);

                if (pt.Z < 0.0) 
                {
                    offsetDict.Add(i, pt.Z);
                }

                if (int_pts.Length > 0)
                {
                    // Both extremes start at 0. Hits at Z 2 and 5 give mz 5 and mnz 0, while a
                    // single hit at -3 gives mz 0 and mnz -3.
                    double mz = 0.0;
                    double mnz = 0.0;
                    foreach (var pz in int_pts)
                    {
                        if (pz.Z > mz) mz = pz.Z;
                        if (pz.Z < mnz) mnz = pz.Z;
                    }
                    nonzeroHeightPoints.Add(i);

                    if (applyMaxZ)
                    {
                        // The collider height is added to the vertex's current Z, so a flat vertex
                        // at 0 lands on the hit.
                        surface.Vertices.SetVertex(i, pt.X, pt.Y, mz + pt.Z);
                    } else
                    {
                        surface.Vertices.SetVertex(i, pt.X, pt.Y, mnz + pt.Z);
                    }
                    if (mz > max_z) { max_z = mz; }
                    if (mnz < min_z) { min_z = mnz; }

                }

                // Every vertex goes into the tree, hit or not, so vertices outside the colliders
                // can still find raised neighbours.
                supportRtree.Insert(surface.Vertices[i], i);
            }

            Dictionary<int, Point3f> replaceVerts = new Dictionary<int, Point3f>();
            var mesh = surface;

            // For each vertex, looks for the nearest vertex within falloffDistance in the plane
            // that is higher (positive thickness) or lower (negative thickness), and blends its
            // height toward that vertex.
            Action<int> loop = (int i) =>
            {
                Point3f thisVertex = mesh.Vertices[i];

                // Trouver point le plus proche de la face exterieure
                double minDistance = falloffDistance;
                double dMaxDist = falloffDistance;
                Point3d pEdge = Point3d.Unset;
                Point3f replaceVert = Point3f.Origin;
                bool found = false;

                // With constrained falloff, the nearest point on the outer loop within
                // falloffDistance is kept. It later shrinks the blend span to the distance between
                // that point and the chosen neighbour.
                if (region_info.m_constraintFalloff)
                {
                    double t; 
                    Point3d pt3d = new Point3d(thisVertex);
                    if (region_info.m_Curve.Curve.ClosestPoint(pt3d, out t))
                    {
                        Point3d bpt = region_info.m_Curve.Curve.PointAt(t);
                        double vtx_to_bnd_pt_dist = bpt.DistanceTo(pt3d);
                        if (vtx_to_bnd_pt_dist < dMaxDist)
                        {
                            pEdge = bpt;
                        }
                    }
                }

                // The search sphere reaches three times falloffDistance, but only neighbours
                // closer than the current best, which starts at falloffDistance, are taken.
                // Distance is measured in the plane by flattening the neighbour to this vertex's
                // Z.
                supportRtree.Search(new Sphere(new Point3d(thisVertex), falloffDistance*3), (s, e) =>
                {
                    var pt = mesh.Vertices[e.Id];
                    var dist = thisVertex.DistanceTo(new Point3f(pt.X, pt.Y, thisVertex.Z));
                    if (dist < minDistance)
                    {
                        if (applyMaxZ && pt.Z > thisVertex.Z || !applyMaxZ && pt.Z < thisVertex.Z)
                        { 
                            minDistance = dist;
                            replaceVert = pt;
                            found = true;
                        }
                    }
                    return;
                });

                // A vertex with no qualifying neighbour keeps the height it got from the
                // projection step.
                if (!found) return;

                if (minDistance < dMaxDist)
                {
                    if (applyMaxZ && replaceVert.Z > thisVertex.Z || !applyMaxZ && replaceVert.Z < thisVertex.Z)
                    { 
                        if (pEdge != Point3d.Unset)
                        {
                            dMaxDist = AM_Util.To2d(pEdge).DistanceTo(AM_Util.To2d(replaceVert));
                        }

                        // Free falloff uses 2r³ - 3r² + 1, which falls from 1 at r = 0 to 0 at r =
                        // 1; at r = 0.5 it gives 0.5. Constrained falloff uses 1 - r² with r
                        // capped at 1, because its shrunken span can make r exceed 1; at r = 0.5
                        // it gives 0.75. For a neighbour at Z 5, this vertex at 0 and r = 0.5,
                        // free falloff adds 2.5.
                        double ratio = minDistance / dMaxDist;
                        double square = ratio * ratio;
                        double cube = square * ratio;

                        double dZ = 0;
                        if (region_info.m_constraintFalloff)
                        {
                            if (Math.Abs(ratio) > 1.0) { ratio = Math.Min(ratio, 1.0); }
                            dZ = (replaceVert.Z - Math.Max(thisVertex.Z, 0.0)) * (1 - ratio * ratio);
                        } else
                        {
                            dZ = applyMaxZ ? (replaceVert.Z - Math.Max(thisVertex.Z, 0.0)) * (2 * cube - 3 * square + 1) : (replaceVert.Z - Math.Min(thisVertex.Z, 0.0)) * (2 * cube - 3 * square + 1);
                        }

                        // A vertex that started below zero carries that offset into its result.
                        if (offsetDict.ContainsKey(i))
                        {
                            dZ += offsetDict[i];
                        }
                        // The lock guards replaceVerts against concurrent loop bodies. New heights
                        // are buffered and applied only after the loop, so every vertex reads its
                        // neighbours' heights from before the falloff.
                        lock (replaceVerts)
                        {
                            replaceVerts[i] = new Point3f(thisVertex.X, thisVertex.Y, (float)(thisVertex.Z + dZ));
                        }
                    }
                }
                return;
            };

            AM_Util.ParallelFor(surface.Vertices.Count, loop);

            foreach (var vert in replaceVerts)
            {
                surface.Vertices.SetVertex(vert.Key, vert.Value);
            }

            // Smooths Z only, with boundary vertices fixed, at factor 0.8 in world coordinates.
            surface.Smooth(.8, false, false, true, true, SmoothingCoordinateSystem.World);

            // mettre a jour falloff (max delta z)
            for (int j = 0; j < surface.Vertices.Count; j++)
            {
                // The final height becomes the Falloff zeta of the same vertex index.
                // BuildThickness adds it to the top layer and uses it alone for the bottom layer.
                Point3f pt = surface.Vertices[j];
                AM_VtxZeta z0 = zetas[j];
                z0.Falloff = pt.Z;
                zetas[j] = z0;
            }
        }


        ////------------------------------------------------------------
        //// build_mesh_thickness
        ////
        //// Creer l'epaisseur du maillage principal + les stitches...
        ////------------------------------------------------------------

        internal void BuildThickness(AM_RegionInfo region_info)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;

            AM_Region rgn = region_info.m_Region;
            AM_Mesh2d mesh = rgn.Mesh2D;
            Mesh rhino_mesh = region_info.m_RhinoMesh;
            List<AM_VtxZeta> zetas = region_info.m_Vertices_Zetas;
            int vtx_count = mesh.ArrayVertices.Count;

            // mettre a jour epaisseur...
            if (vtx_count == rhino_mesh.Vertices.Count)
            {
                // Heights are written only when the Rhino mesh still has one vertex per 2D vertex.
                // Top Z is Thickness + Falloff - Puffyness; with 4, 1 and 1.5 the vertex sits at
                // 3.5.
                for (int i = 0; i < vtx_count; i++)
                {
                    AM_VtxZeta z0 = zetas[i];
                    Point3d pt = (Point3d)rhino_mesh.Vertices[i];
                    pt.Z = z0.Thickness + z0.Falloff - z0.Puffyness;
                    rhino_mesh.Vertices.SetVertex(i, pt);
                }
            }

            // Problème: les normales devraient etre symetriques (epaisseur inclue)
            rhino_mesh.RebuildNormals();     // -- a verifier
            // Normals are rebuilt and the mesh compacted before the border walls and stitching
            // geometry below are appended to it.
            rhino_mesh.Compact();            // -- a verifier

            // Handle boundary and stitches thickness
            BuildBorderThickness(region_info);
            BuildStitchingsThickness(region_info);

            // si double couche: mesh a l'envers ajouté en dernier lieu...
            if (!m_settings.SingleSide)
            {
                // duplication du mesh de base...
                Mesh rhino_mesh2 = new Mesh();
                // For a two-sided result, a fresh copy of the flat mesh is placed at the Falloff
                // heights. It is then flipped to face the other way and appended only if it is
                // valid.
                AddToRhinoMesh(rgn.Mesh2D, rhino_mesh2);
                if (vtx_count == rhino_mesh2.Vertices.Count)
                {
                    for (int i = 0; i < vtx_count; i++)
                    {
                        AM_VtxZeta z0 = zetas[i];
                        Point3d pt = (Point3d)rhino_mesh2.Vertices[i];
                        // The back layer sits at the Falloff height alone, without thickness or
                        // puffyness.
                        pt.Z = z0.Falloff;
                        rhino_mesh2.Vertices.SetVertex(i, pt);
                    }

                    // On inverse le mesh2...
                    if (rhino_mesh2.IsValid)
                    {
                        // Flips vertex normals, face normals and face orientation together.
                        rhino_mesh2.Flip(true, true, true);

                        rhino_mesh.Append(rhino_mesh2);
                        rhino_mesh.RebuildNormals();     // -- a verifier
                        rhino_mesh.Compact();            // -- a verifier
                    }
                }
            }
        }

        private void BuildBorderThickness(AM_RegionInfo region_info)
        {
            // Builds the side walls along the open edges of the 2D mesh. Each wall is a quad from
            // the top surface down to the Falloff height.
            double max_thckns = m_settings.Thickness;
            // on verifie l'epaisseur... si elle est nulle, on n'a pas besoin de creer de tranches...
            if (max_thckns == 0.0) return;

            AM_Region rgn = region_info.m_Region;
            AM_Mesh2d mesh = rgn.Mesh2D;
            Mesh rhino_mesh = region_info.m_RhinoMesh;
            List<AM_VtxZeta> zetas = region_info.m_Vertices_Zetas;
            int vtx_count = mesh.ArrayVertices.Count;

            // Maintenant, on va creer des polygones et coté de ces derniers...
            Dictionary<int, int> map_v_v = new Dictionary<int, int>();	    // remap vertex...
            Dictionary<int, int> map_v_v1 = new Dictionary<int, int>();	    // remap vertex...
            Mesh local_mesh = new Mesh();
            for (int i = 0; i < mesh.ArrayWEdges.Count; i++)
            {
                AM_Coedge ce = mesh.ArrayWEdges[i];
                AM_Edge e = ce.Edge();
                AM_Face cw = e.CwFace();
                AM_Face ccw = e.CcwFace();
                // An edge with a missing face on one side lies on the mesh outline.
                if (cw == null || ccw == null)           // edge de bord...
                {
                    AM_CurveInfo[] crv_info = null;
                    // CW Face can be null if the exterior closed curve has no offset (and hence doesn't create any exterior face)
                    if (ccw == null)                            // on tourne dans le mauvais sens...
                    {
                        // With no counterclockwise face, the symmetric edge is used, so the quad
                        // corners come from the other direction. This branch reads no WorkID
                        // curves and always goes on to build a wall.
                        e = e.Symm();
                    } else if (e.CcwFace().WorkID != 0)
                    {
                        // All the curves that generate the face
                        crv_info = region_info.m_WorkID.GetCurvesInSet(e.CcwFace().WorkID);
                    }

                    double puffyness = 0;
                    if (crv_info != null)
                    {
                        foreach (AM_CurveInfo i in crv_info)
                        {
                            AM_CurveWork j = i as AM_CurveWork;
                            // A face tagged with a Stitching curve of positive Depth gets no wall
                            // here; the last such curve found sets puffyness.
                            if (j != null && j.Depth > 0.0 && j.Type == AM_CurveInfo.EType.Stitching)
                            {
                                puffyness = j.Depth;
                            }
                        }
                    }

                    // Walls are built only where no stitching depth applies;
                    // BuildStitchingsThickness covers the rest.
                    if (puffyness == 0.0)
                    {
                        //// Construire le polygone d'épaisseur voulue (raccord du mesh)
                        int[] org = new int[4] { e.Destination().Index, e.Origin().Index, -1, -1 };
                        // Quad corners are destination and origin at the top, then origin and
                        // destination at the bottom. map_v_v shares top vertices between
                        // neighbouring walls, and map_v_v1 shares bottom vertices.
                        int[] index = new int[4];
                        for (int j = 0; j < org.Length; j++)
                        {
                            if (j < 2)
                            {
                                if (map_v_v.TryGetValue(org[j], out index[j]) == false)
                                {
                                    AM_Vertex v = mesh.ArrayVertices[org[j]];
                                    AM_VtxZeta z0 = zetas[v.Index];
                                    Point3d pt = v.Coord3d;
                                    // puffyness is 0 in this branch, so the top corner matches the
                                    // top surface height set by BuildThickness.
                                    pt.Z = z0.Thickness + z0.Falloff - z0.Puffyness - puffyness;
                                    index[j] = local_mesh.Vertices.Add(pt);
                                    map_v_v[org[j]] = index[j];
                                }
                            }
                            else
                            {
                                // Corner 2 uses the origin and corner 3 the destination, which
                                // closes the quad in order.
                                int k = (j == 2) ? 1 : 0;
                                AM_Vertex v = mesh.ArrayVertices[org[k]];
                                AM_VtxZeta z0 = zetas[v.Index];
                                if (map_v_v1.TryGetValue(org[k], out index[j]) == false)
                                {
                                    Point3d pt = v.Coord3d;
                                    // Bottom corners sit at the Falloff height, the same as the
                                    // back layer.
                                    pt.Z = z0.Falloff;
                                    index[j] = local_mesh.Vertices.Add(pt);
                                    map_v_v1[org[k]] = index[j];
                                    map_v_v[org[j]] = index[j];             // 2 vertexes dans le 2e cas
                                }
                            }
                        }
                        int n = -1;
                        // Negative thickness reverses the winding, matching AddToRhinoMesh.
                        if (max_thckns < 0.0)
                        {
                            n = local_mesh.Faces.AddFace(index[0], index[3], index[2], index[1]);
                        }
                        else
                        {
                            n = local_mesh.Faces.AddFace(index[0], index[1], index[2], index[3]);
                        }
                        // Faces failing IsValid are removed before the wall mesh is appended.
                        if (n < local_mesh.Faces.Count)
                        {
                            if (local_mesh.Faces[n].IsValid() == false)
                            {
                                local_mesh.Faces.RemoveAt(n);
                            }
                        }
                    }
                }
            }
            local_mesh.RebuildNormals();
            rhino_mesh.Append(local_mesh);
        }

        ////------------------------------------------------------------
        //// VertexIndex
        ////------------------------------------------------------------

        private int VertexIndex(AM_Vertex v, AM_CurveWork crv, Mesh rhino_mesh, List<AM_VtxZeta> zetas,
                    Dictionary<Tuple<int, int>, int> mapVertices, int pt_on_ = 0)
        {
            // Each (mode, vertex) pair creates one vertex per target mesh, so the map must belong
            // to the mesh passed in. Mode 0 is the stitched level, the top minus Depth; mode 1 is
            // the top surface; mode 2 is the bottom, Falloff - Puffyness. With Thickness 4,
            // Falloff 0, Puffyness 0 and Depth 3, the modes give Z 1, 4 and 0.
            Tuple<int, int> key = new Tuple<int, int>(pt_on_, v.Index + 1);
            int index;
            if (mapVertices.TryGetValue(key, out index))
            {
                return index;
            }

            var z0 = zetas[v.Index];
            // The sign of the zeta thickness sets which way Depth sinks; zero thickness counts as
            // positive.
            double sign = (z0.Thickness == 0) ? 1 : Math.Sign(z0.Thickness);
            Point3d pt = v.Coord3d;
            pt.Z = z0.Thickness + z0.Falloff - z0.Puffyness - (sign * crv.Depth);
            if (pt_on_ == 1)
            {
                pt.Z = (z0.Thickness + z0.Falloff - z0.Puffyness);
            }
            else if (pt_on_ == 2)
            {
                pt.Z = z0.Falloff - z0.Puffyness;
                // A bottom that crosses zero against the thickness sign is clamped to Falloff.
                // Puffyness 5 with Falloff 0 would give -5 for positive thickness, so it is set to
                // 0 instead.
                if (pt.Z < 0 && sign > 0 || pt.Z > 0 && sign < 0)
                {
                    pt.Z = z0.Falloff;
                }
            }

            index = rhino_mesh.Vertices.Add(pt);
            mapVertices[key] = index;
            return index;
        }

        /// <summary>
        /// Computes stitching in the offset mesh
        /// </summary>
        /// <param name="region_info"></param>
        private void BuildStitchingsThickness(AM_RegionInfo region_info)
        {
            bool swap_it = (m_settings.Thickness < 0.0);
            Dictionary<AM_Face, AM_CurveInfo> map_stitch_faces = region_info.m_MapStitchFaces;
            AM_Mesh2d mesh = region_info.m_Region.Mesh2D;
            List<AM_VtxZeta> zetas = region_info.m_Vertices_Zetas;
            AM_WorkID workID = region_info.m_WorkID;

            // rhino_mesh receives the sunken stitch faces and stitchMesh the walls around them;
            // each has its own vertex map.
            Mesh rhino_mesh = new Mesh();
            Mesh stitchMesh = new Mesh();

            // maintain two maps: one for "flat portions" of the stitching process and one for
            // the stitches areas. the second is used to fill gaps isnide a portion of stitching

            Dictionary<Tuple<int, int>, int> map_v_v = new Dictionary<Tuple<int, int>, int>();
            Dictionary<Tuple<int, int>, int> map_v_v1 = new Dictionary<Tuple<int, int>, int>();

            Dictionary<int, AM_CurveInfo> vertices_to_curves_sets = new Dictionary<int, AM_CurveInfo>();
            Dictionary<int, AM_CurveInfo> edges_to_curves_sets = new Dictionary<int, AM_CurveInfo>();

            HashSet<Tuple<int, int, int>> edgesToCriterion = new HashSet<Tuple<int, int, int>>();

            // 1: stitching faces itself
            foreach (var kv in map_stitch_faces)
            {
                // Step 1: every stitching face is rebuilt at the stitched level (mode 0).
                AM_Face face = kv.Key;
                AM_CurveWork crv_info = kv.Value as AM_CurveWork;
                
                int numv = face.NumEdges;
                // Vertices 0 to 2 are looked up for every face, and the fourth only for quads, so
                // triangles keep -1 there.
                int[] faceVertices = new int[] { 
                    VertexIndex(face.Vertex(0), crv_info, rhino_mesh, zetas, map_v_v),
                    VertexIndex(face.Vertex(1), crv_info, rhino_mesh, zetas, map_v_v),
                    VertexIndex(face.Vertex(2), crv_info, rhino_mesh, zetas, map_v_v),
                    -1
                };
                
                if (numv == 3)
                {
                    if (swap_it)
                    {
                        AM_Util.Swap(ref faceVertices[1], ref faceVertices[2]);
                    }
                    rhino_mesh.Faces.AddFace(faceVertices[0], faceVertices[1], faceVertices[2]);
                } else if (numv == 4) {
                    
                    faceVertices[3] = VertexIndex(face.Vertex(3), crv_info, rhino_mesh, zetas, map_v_v);

                    if (swap_it)
                    {
                        AM_Util.Swap(ref faceVertices[1], ref faceVertices[3]);
                    }
                    rhino_mesh.Faces.AddFace(faceVertices[0], faceVertices[1], faceVertices[2], faceVertices[3]);
                }


                // keep track of stitches vertices and the data of their corresponding boundaries
                if (crv_info.Offset != crv_info.BottomOffset)
                {
                    // Vertices of curves whose BottomOffset differs from Offset are recorded for
                    // the pull in step 2.
                    foreach(var item in faceVertices)
                    {
                        if (item != -1) vertices_to_curves_sets[item] = crv_info;
                    }
                }

                // create stitches at the faces border if they aren't a part of a stitch face too
                for (int i = 0; i < numv; i++)
                {
                    AM_Edge e1 = face[i];
                    AM_CurveInfo crv;
                    bool faceIsBoundary = e1.CwFace() == null;
                    // A wall is built on each face edge unless the face across it is a stitching
                    // face of the same curve.
                    if (!(e1.CwFace() != null && map_stitch_faces.TryGetValue(e1.CwFace(), out crv) && crv == crv_info))
                    {
                        // sanity check to make sure there are no overlapping stitches
                        int curFaceCriterion = e1.CcwFace()?.WorkID ?? 0;
                        int otherFaceCriterion = e1.CwFace()?.WorkID ?? 0;

                        // When both faces carry WorkIDs, the wall is skipped in two cases: the
                        // other face has a different WorkID whose curves include another Stitching
                        // curve, or its curves include another Stitching curve whose Offset equals
                        // its BottomOffset.
                        if (otherFaceCriterion != 0 && curFaceCriterion != 0) { 
                            var curSet = workID.GetCurvesInSet(otherFaceCriterion);

                            if (otherFaceCriterion != curFaceCriterion) 
                            { 
                                bool curFaceOtherCriterionIsAStitching = false;
                                foreach (var obj in curSet)
                                {
                                    AM_CurveWork cw = obj as AM_CurveWork;
                                    if (cw != null && cw.Type == AM_CurveInfo.EType.Stitching && cw != crv_info)
                                    {
                                        curFaceOtherCriterionIsAStitching = true;
                                        break;
                                    }
                                }
                                if (curFaceOtherCriterionIsAStitching) { continue; }
                            }
                            // and if we overlap with another stitching which has an additional bottom offset
                            bool curFaceIsOverlappingWithBottomStitching = false;
                            foreach (var obj in curSet)
                            {
                                AM_CurveWork cw = obj as AM_CurveWork;
                                if (cw != null && cw.Type == AM_CurveInfo.EType.Stitching && cw != crv_info && cw.Offset == cw.BottomOffset)
                                {
                                    curFaceIsOverlappingWithBottomStitching = true;
                                    break;
                                }
                            }
                            if (curFaceIsOverlappingWithBottomStitching) { continue; }
                        }

                        // then add the stitching at the edge's origin and destination points.
                        AM_Vertex vtx1 = e1.Origin();
                        AM_Vertex vtx2 = e1.Destination();
                        int[] indices = null;

                        // At an outline edge the wall runs from the stitched level down to the
                        // bottom (mode 2); elsewhere it rises from the stitched level to the top
                        // surface (mode 1).
                        if (e1.CwFace() == null)    // un bord, il faut créer 4 vertexes...
                        {
                            indices = new int[4] {
                                VertexIndex(vtx2, crv_info, stitchMesh, zetas, map_v_v1),
                                VertexIndex(vtx1, crv_info, stitchMesh, zetas, map_v_v1),
                                VertexIndex(vtx1, crv_info, stitchMesh, zetas, map_v_v1, 2),
                                VertexIndex(vtx2, crv_info, stitchMesh, zetas, map_v_v1, 2)
                            };
                        }
                        else
                        {
                            indices = new int[4] {
                                VertexIndex(vtx2, crv_info, stitchMesh, zetas, map_v_v1),
                                VertexIndex(vtx1, crv_info, stitchMesh, zetas, map_v_v1),
                                VertexIndex(vtx1, crv_info, stitchMesh, zetas, map_v_v1, 1),
                                VertexIndex(vtx2, crv_info, stitchMesh, zetas, map_v_v1, 1)
                            };
                        }

                        // For curves with a bottom offset, the two stitched-level vertices are
                        // recorded for the pull in step 3. At outline edges, each is also paired
                        // with the bottom vertex of the same corner. Keys are toggled, so a pair
                        // seen from two outline edges cancels out, and only pairs from an odd
                        // number of edges remain for step 3.
                        if (crv_info.Offset != crv_info.BottomOffset)
                        { 
                            for (int k=0; k<2; k++) { 
                                var newvt = indices[k];
                                // keep track of inner stitches boundary
                                if (newvt != -1)
                                {
                                    edges_to_curves_sets[newvt] = crv_info;
    
                                    // if it's a border, look if it matches with the correct criterion and if there are vertices with the same criterion but different positions
                                    // if they don't exist, add them, otherwise, remove them.
                                    int otherVtxid = (k == 0) ? indices[3] : indices[2];
                                    int othVtx = k == 0 ? vtx2.Index : vtx1.Index;
                                    if (faceIsBoundary && otherVtxid != -1)
                                    {
                                        var key = new Tuple<int, int, int>(newvt, otherVtxid, othVtx);
                                        if (edgesToCriterion.Contains(key))
                                        {
                                            edgesToCriterion.Remove(key);
                                        } else
                                        {
                                            edgesToCriterion.Add(key);
                                        }
                                    }
                                }
                            }
                        }


                        if (indices[2] != -1 && indices[3] != -1)
                        {
                            // Swapping corners 1 and 3 reverses the quad for negative thickness,
                            // as AddToRhinoMesh does.
                            if (swap_it) AM_Util.Swap(ref indices[1], ref indices[3]);

                            // Compute face
                            MeshFace face1 = MeshFace.Unset;
                            // When top and bottom coincide at one end, within single-precision
                            // epsilon, the quad collapses to a triangle.
                            if (stitchMesh.Vertices[indices[0]].DistanceTo(stitchMesh.Vertices[indices[3]]) < 1.192092896E-07)
                            {
                                face1 = new MeshFace(indices[0], indices[1], indices[2]);
                            } else if (stitchMesh.Vertices[indices[1]].DistanceTo(stitchMesh.Vertices[indices[2]]) < 1.192092896E-07) {
                                face1 = new MeshFace(indices[0], indices[1], indices[3]);
                            } else { 
                                bool valid = true;
                                // check for zero normals due to overlapping vertices
                                if (faceIsBoundary)
                                {
                                    // The wall is rejected when its stitched-level corners sit
                                    // below its bottom corners; after the swap the same test
                                    // compares the reordered indices.
                                    if (!swap_it)
                                    {
                                        if (stitchMesh.Vertices[indices[0]].Z < stitchMesh.Vertices[indices[3]].Z
                                                || stitchMesh.Vertices[indices[1]].Z < stitchMesh.Vertices[indices[2]].Z)
                                        {
                                            valid = false;
                                        }
                                    }
                                    if (swap_it)
                                    {
                                        if (stitchMesh.Vertices[indices[0]].Z > stitchMesh.Vertices[indices[1]].Z
                                                || stitchMesh.Vertices[indices[3]].Z > stitchMesh.Vertices[indices[2]].Z)
                                        {
                                            valid = false;
                                        }
                                    }
                                }
                                if (valid)
                                {
                                    face1 = new MeshFace(indices[0], indices[1], indices[2], indices[3]);
                                }
                            } 
                            // MeshFace.Unset is invalid, so a rejected quad adds nothing.
                            if (face1.IsValid())
                            {
                                int n = stitchMesh.Faces.AddFace(face1);
                                if (!stitchMesh.IsValid && n >= 0 && n < stitchMesh.Faces.QuadCount)
                                {
                                    stitchMesh.Faces.RemoveAt(n);
                                }
                            }
                        }
                    }
                }
            }

            // 2: correct normals of border vertices connected to stiches
            foreach (var kv in vertices_to_curves_sets)
            {
                // The keys are indices into rhino_mesh and are bounds-checked against it.
                if (kv.Key < 0 || kv.Key >= rhino_mesh.Vertices.Count) continue;
                Point3f pt = rhino_mesh.Vertices[kv.Key];
                AM_CurveWork crv = kv.Value as AM_CurveWork;

                Point3d pt3d = new Point3d(pt);
                pt3d.Z = 0.0;       // we keep the 2d curve here as there should be no displacement in the plane
                
                // Pulls the vertex toward its curve in the plane by ll * (1 - BottomOffset /
                // Offset). A vertex 1.0 from the curve with Offset 1 and BottomOffset 0.25 moves
                // 0.75 and ends 0.25 away. Vertices already within m_Tol of the curve stay put.
                if (crv.Curve.ClosestPoint(pt3d, out var t))
                {
                    Point3d curvePt = crv.Curve.PointAt(t);
                    Vector3d dir = curvePt - pt3d;
                    double ll = dir.Length;
                    if (ll < m_Tol) continue;
                    dir.Unitize();
                    var realOffset = ll * (1.0 - crv.BottomOffset / crv.Offset);
                    Point3d newPt = new Point3d(pt) + realOffset * dir;
                    rhino_mesh.Vertices.SetVertex(kv.Key, newPt);

                }
            }

            //  3: now, we have to add new vertexes and to connect them to edge vertices (x2 each)
            // and then to stiching vertexes (x2, normal will then be computed correctly)
            // this hshould also help fill gaps in stitching areas.
            Dictionary<Tuple<int, int, int>, int> addedVertexes = new Dictionary<Tuple<int, int, int>, int>();
            // Step 3: for each remaining pair, a vertex is added above the bottom vertex, at its Z
            // plus Thickness minus the corner's Puffyness.
            foreach (var stitchvtx in edgesToCriterion)
            {
                // add a vertex for red curves here.
                AM_Vertex v = mesh.ArrayVertices[stitchvtx.Item3];
                AM_VtxZeta z0 = zetas[stitchvtx.Item3];
                Point3f pt = stitchMesh.Vertices[stitchvtx.Item2];
                var newZ = pt.Z + m_settings.Thickness - z0.Puffyness;

                int index = stitchMesh.Vertices.Add(new Point3d(pt.X, pt.Y, newZ));
                // Stored under the full key, because step 4 needs both original vertices.
                addedVertexes[stitchvtx] = index;
            }

            // The same pull as in step 2, applied to the recorded wall vertices in stitchMesh.
            foreach (var kv in edges_to_curves_sets)
            {
                if (kv.Key < 0 || kv.Key >= stitchMesh.Vertices.Count) continue;
                Point3f pt = stitchMesh.Vertices[kv.Key];
                AM_CurveWork crv = kv.Value as AM_CurveWork;

                Point3d pt3d = new Point3d(pt);
                pt3d.Z = 0.0;

                if (crv.Curve.ClosestPoint(pt3d, out var t))
                {
                    Point3d curvePt = crv.Curve.PointAt(t);
                    Vector3d dir = curvePt - pt3d;
                    double ll = dir.Length;
                    if (ll < m_Tol) continue;
                    dir.Unitize();
                    var realOffset = ll * (1.0 - crv.BottomOffset / crv.Offset);
                    Point3d newPt = new Point3d(pt) + realOffset * dir;
                    stitchMesh.Vertices.SetVertex(kv.Key, newPt);
                }
            }

            // 4: create supplemental vertices to fill holes created by red curves..
            foreach(var added in addedVertexes)
            {
                var t = added.Key;
                // Step 4: if the edge from the stitched-level vertex to the bottom vertex has
                // exactly one face, a triangle with the added vertex closes the gap. Its winding
                // follows the sign of the dot product between that face's normal and the new
                // triangle's normal.
                int[] connectedFaces = stitchMesh.TopologyEdges.GetConnectedFaces(
                        stitchMesh.TopologyEdges.GetEdgeIndex(t.Item1, t.Item2));
                if (connectedFaces.Length != 1) continue;
                MeshFace face = stitchMesh.Faces[connectedFaces[0]];

                Plane outerTriangle = new Plane(stitchMesh.Vertices[face.A],
                                        stitchMesh.Vertices[face.B],
                                        stitchMesh.Vertices[face.C]);
                Plane innerTriangle = new Plane(
                        stitchMesh.Vertices[t.Item1],
                        stitchMesh.Vertices[t.Item2],
                        stitchMesh.Vertices[added.Value]);

                if (Vector3d.Multiply(outerTriangle.Normal, innerTriangle.Normal) < 0)
                {
                    stitchMesh.Faces.AddFace(t.Item1, added.Value, t.Item2);
                }
                else
                {
                    stitchMesh.Faces.AddFace(t.Item1, t.Item2, added.Value);
                }
            }

            // 5: merge and recompute normals
            rhino_mesh.RebuildNormals();
            // Each part is appended to the region mesh only if it is valid.
            if (rhino_mesh.IsValid)
            {
                region_info.m_RhinoMesh.Append(rhino_mesh);
            }
            stitchMesh.RebuildNormals();
            if (stitchMesh.IsValid)
            {
                region_info.m_RhinoMesh.Append(stitchMesh);
            }
        }

        /// <summary>
        /// Depth-first fill that marks vertices and edges Work and collects the indices of vertices
        /// whose distance to outer_crv is below maxDist. maxLvl is shared by ref and never
        /// decremented, so it counts calls per seed. The 18th call hands its vertex back unflagged
        /// in restartTransitionVts for the caller to reseed, so each seed processes at most 17
        /// vertices.
        /// </summary>
        private void AddTransitionVertexes(Curve outer_crv, AM_Vertex v, List<int> transitionVts, List<AM_Vertex> restartTransitionVts, ref int maxLvl, double maxDist)
        {
            if (maxLvl > 16)
            {
                restartTransitionVts.Add(v);
                return;
            }

            maxLvl++;
            if ((v.Flag & AM_Vertex.EFlag.Work) == 0)
            {
                // The vertex is flagged before its neighbours are visited, so cycles in the mesh
                // end the recursion.
                v.Flag |= AM_Vertex.EFlag.Work;
                transitionVts.Add(v.Index);

                AM_Edge e_start = v.Edge;
                for (AM_Edge e = e_start.Next; e != e_start; e = e.Next)
                {
                    if ((e.Flag & AM_Edge.EFlag.Work) == 0)
                    {
                        e.Flag |= AM_Edge.EFlag.Work;

                        AM_Vertex w = e.Destination();
                        Point3d uv = AM_Util.To3d(w.Coord);
                        // ClosestPoint is limited to maxDist + 0.1, and the exact distance must
                        // then be strictly below maxDist.
                        if (outer_crv.ClosestPoint(uv, out var t, maxDist + .1))
                        {
                            double dist = (outer_crv.PointAt(t) - uv).Length;
                            if (dist < maxDist && (w.Flag& AM_Vertex.EFlag.Work) == 0)
                            {
                                AddTransitionVertexes(outer_crv, w, transitionVts, restartTransitionVts, ref maxLvl, maxDist);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when some edge around v has a missing face on either side and is not flagged
        /// InnerLines. A vertex with no edge is not on the border.
        /// </summary>
        private bool BelongToBorder(AM_Vertex v)
        {
            AM_Edge e_start = v.Edge;
            if (e_start != null)
            {
                for (AM_Edge e = e_start.Next; e != e_start; e = e.Next)
                {
                    if (e.CcwFace() == null || e.CwFace() == null)
                    {
                        if ((e.Flag & AM_Edge.EFlag.InnerLines) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

    }
}
