/*
 * Turns an ordered chain of lace constraints (eyelets and tunnels) into lace geometry in Rhino.
 * CreateRails walks each consecutive pair of constraints. For each pair it picks a rails plane,
 * builds a guide curve from plane sections of the constraint and support surfaces, and samples
 * that curve into a LacePiece whose sample planes are snapped to nearby surfaces. After all pairs
 * it averages the plane orientations where consecutive pieces meet and records crossings between
 * pieces whose indices differ by two or more. BuildExtremities, CreateRibbon and CreateLacePieces
 * read the pieces and crossings stored by CreateRails, so CreateRails must run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

using Callavo;

namespace Callavo
{
  /// <summary>
  /// Holds the state of one lace layout: pieces, their crossings and the optional end extremities
  /// build up in instance fields, while the sample spacing is static and shared by every builder.
  /// </summary>
  public class LacesSchemaBuilder
  {
    /// <summary>
    /// Enables fold angles; when false, no FoldAngle values are written by BuildLacesPieces or by
    /// the tunnel end adjustments.
    /// </summary>
    bool m_laceFoldable = false;
    LacesExtremity m_lacesExtr0;
    LacesExtremity m_lacesExtr1;

    /// <summary>
    /// Transversal hint for SidePoints; while it is Unset, SidePoints falls back to the vector (-1,
    /// 0.25, 0).
    /// </summary>
    Vector3d m_railTransversal = Vector3d.Unset;
    /// <summary>
    /// Width measure. It is the side-point distance in SidePoints and the half-width of each ribbon
    /// strip in CreateRibbon, and multiplied by LaceLoopRadiusFactor it gives the tunnel loop
    /// radius.
    /// </summary>
    double m_dimRibbon = 2.0;
    double m_thicknessRibbon = 1.0;
    /// <summary>
    /// Lace thickness: the closest-point search distance, the half-thickness shift of eyelet end
    /// planes and ribbon offsets, the crossing tolerance between pieces, and the thickness handed
    /// to LacePieceBuilder.
    /// </summary>
    double m_thickness = 1.0;
    /// <summary>
    /// Tunnel loop radius as a multiple of m_dimRibbon; the defaults give 0.6 × 2.0 = 1.2.
    /// </summary>
    double m_laceLoopRadiusFactor = 0.6;
    /// <summary>
    /// Extra support geometry keyed by object id. CreateRails replaces it on each call, using an
    /// empty dictionary when null is passed. Snapping and support sectioning read it.
    /// </summary>
    Dictionary<Guid, GeometryBase> m_supports = new Dictionary<Guid, GeometryBase>();
    /// <summary>
    /// Pieces appended by BuildLacesPieces in constraint order; CreateRails never clears it, so a
    /// second call appends after the earlier pieces and Index keeps counting.
    /// </summary>
    List<LacePiece> m_pieces = new List<LacePiece>();
    /// <summary>
    /// Crossing points between pieces whose indices differ by two or more, lower index first; also
    /// appended to without clearing.
    /// </summary>
    List<Tuple<LacePiece, LacePiece, Point3d>> m_piecesIntersections = new List<Tuple<LacePiece, LacePiece, Point3d>>();
    /// <summary>
    /// Target spacing between samples along a piece; static, so every builder shares it.
    /// </summary>
    static double m_sampleStep = 5.0;

    /// <summary>
    /// End style passed to LacesExtremity.Build for both extremities.
    /// </summary>
    public LacesExtremity.EEndType LacesExtremityType { get; set; } = LacesExtremity.EEndType.Open;
    /// <summary>
    /// Collects geometry for inspection; only DebugAdd fills it.
    /// </summary>
    public List<GeometryBase> DebugObjects { get; } = new List<GeometryBase>();   
    

    /// <summary>
    /// Records an optional point and a segment; because of the Conditional attribute, calls only
    /// take effect when the DEBUG symbol is defined. A point equal to Point3d.Unset is skipped,
    /// while the segment is always added.
    /// </summary>
    [Conditional("DEBUG")]
    private void DebugAdd(Point3d pt, Line segment)
    {
      if (pt != Point3d.Unset)
      {
        DebugObjects.Add(new Point(pt));
      }
      DebugObjects.Add(new LineCurve(segment));
    }
    //
    // Summary:
    //     <para>
    //     ctor
    //     </para>
    // Parameters:
    //   dimRibbon:
    //     ribbon length.
    //   thickRibbon:
    //     ribbon thickness
    //   laceFoldable:
    //     true if laces should be able to fold.
    public LacesSchemaBuilder(double dimRibbon,double thickRibbon, bool laceFoldable)
    {
      // Only width, ribbon thickness and foldability are set here; m_thickness keeps its
      // initializer value of 1.0.
      m_dimRibbon = dimRibbon;
      m_laceFoldable = laceFoldable;
      m_thicknessRibbon = thickRibbon;

    }
    //
    // Summary:
    //     <para>
    //     Lace pieces between two constraints.
    //     </para>
    public List<LacePiece> Pieces { get => m_pieces; }

    //
    // Summary:
    //     <para>
    //     Overlap between two lace pieces.
    //     </para>
    public List<Tuple<LacePiece, LacePiece, Point3d>> PiecesIntersections { get => m_piecesIntersections; }

    //
    // Summary:
    //     <para>
    //     start lace extremity
    //     </para>
    public LacesExtremity LacesExtr0 { get => m_lacesExtr0; }

    //
    // Summary:
    //     <para>
    //     end lace extremity
    //     </para>
    public LacesExtremity LacesExtr1 { get => m_lacesExtr1; }

    //
    // Summary:
    //     <para>
    //     coefficient greater than 0.5, for tunnel. Then loop of lace -----------(0.6)*length----------
    //     </para>
    public double LaceLoopRadiusFactor { get => m_laceLoopRadiusFactor; set => m_laceLoopRadiusFactor = value > 0.5 ? value : m_laceLoopRadiusFactor; }

    // Summary:
    //     <para>
    //     length
    //     </para>
    public static double SampleStep
    {
      get => m_sampleStep;
      set
      {
        // Values of 1.0 or less are ignored and the previous step stays, so sample spacing never
        // drops to 1 or below.
        if(value > 1.0)
        {
          m_sampleStep = value;
        }
      }      
    }

    //     <para>
    //     Calculate one side path for a laces piece / constraint connection.
    //     </para>
    // Parameters:
    //   planes:
    //     laces piece constraint plane. index start 0, end 1
    //   directions:
    //     laces piece constraint directions. index start 0, end 1
    //   exitIdx:
    //     0:Start, 1 End
    //   sign:
    //     plus for side 0, minus for side 1
    internal Point3d[] SidePoints(Plane[] planes, Line[] directions, int exitIdx, double sign)
    {
      // The entry side is the gateway opposite exitIdx, so the returned array holds the entry
      // point first and the exit point second, whichever index is the exit.
      int enterIdx = exitIdx == 0 ? 1 : 0;
      Line enterLine = directions[enterIdx];
      Line exitLine = directions[exitIdx];

      Vector3d enterDir = Vector3d.Zero;
      Vector3d exitDir = Vector3d.Zero;

      Vector3d transv = m_railTransversal;
      if (transv == Vector3d.Unset)
      {
        transv = new Vector3d(-1.0, 0.25, 0);
      }
      
      Point3d enterPt;

      // Projecting origin + transv into the plane and rebuilding it from only X and Y drops the
      // component along the plane normal. What remains is the in-plane part of transv, which
      // becomes the side direction for that gateway plane.
      planes[enterIdx].RemapToPlaneSpace(planes[enterIdx].Origin + new Point3d(transv), out enterPt);
      enterDir = planes[enterIdx].PointAt(enterPt.X, enterPt.Y) - planes[enterIdx].Origin;
      enterDir.Unitize();

      Point3d exitPt;
      planes[exitIdx].RemapToPlaneSpace(planes[exitIdx].Origin + new Point3d(transv), out exitPt);
      exitDir = planes[exitIdx].PointAt(exitPt.X, exitPt.Y) - planes[exitIdx].Origin;
      exitDir.Unitize();

      // Each side point sits m_dimRibbon from its gateway line's start along the side direction,
      // and sign picks the side: sign -1 with width 2 puts the point 2 units the other way.
      Point3d enterLineSidePt = enterLine.From + sign * m_dimRibbon * enterDir;
      Point3d exitLineSidePt = exitLine.From + sign * m_dimRibbon * exitDir;

      return new Point3d[] { enterLineSidePt, exitLineSidePt };
    }

    //
    // Parameters:
    //   pt:
    //     check if point is on support geometry
    //   maximumDistance:
    //     0.0 uses the lace thickness.
    // Returns:
    //     true if a point on a support was found
    private bool GetPointOnGeometry(Point3d pt, double maximumDistance, Dictionary<Guid, GeometryBase> supports, out Vector3d normal, out Point3d ptOnSurface)
    {
      // A zero distance means "use the lace thickness", so with the default thickness the search
      // reaches 1.0.
      if (maximumDistance == 0.0)
      {
        maximumDistance = m_thickness;
      }
      normal = Vector3d.Unset;
      ptOnSurface = Point3d.Unset;

      bool pointOnSrf = false;
      // Supports are scanned in dictionary order and the first one with a hit inside
      // maximumDistance wins, not the nearest; geometry that is neither Mesh nor Brep is skipped.
      foreach (KeyValuePair<Guid, GeometryBase> support in supports)
      {
        if (support.Value is Mesh)
        {
          // Mesh.ClosestPoint returns face index -1 when nothing lies within maximumDistance.
          if ((support.Value as Mesh).ClosestPoint(pt, out Point3d ptOnMesh, out Vector3d normalOnMesh, maximumDistance) == -1)
            continue;

          normal = normalOnMesh;
          ptOnSurface = ptOnMesh;
          pointOnSrf = true;
          break;
        }
        else
        {
          Point3d ptOnSrf;
          ComponentIndex ci;
          double u;
          double v;
          Vector3d normalOnSrf;
          // Brep.ClosestPoint with a maximum distance returns false when nothing is that close,
          // and the loop then moves to the next support.
          if (
            (support.Value is Brep)
            && (support.Value as Brep).ClosestPoint(pt, out ptOnSrf, out ci, out u, out v, maximumDistance, out normalOnSrf)
            )
          {

            normal = normalOnSrf;
            ptOnSurface = ptOnSrf;
            pointOnSrf = true;
            break;
          }
        }
      }

      return pointOnSrf;
    }
    
    // Summary:
    //     <para>
    //     Creates a set of laces rails
    //     </para>
    // Parameters:
    //   constraintsWithDirs:
    //     ordered laces constraints, with where the laces exits the constraint
    //   supports:
    //     objects 
    public bool CreateRails(List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constraintsWithDirs, Dictionary<Guid, GeometryBase> supports = null)
    {
      // Surface thickness is pushed into every non-null constraint before any gateway or surface
      // point is read below.
      foreach (Tuple<LacesConstraint, LacesConstraint.EPosition> constraintTuple in constraintsWithDirs)
      {
        LacesConstraint constraint = constraintTuple.Item1;
        if(constraint!=null)
        {
          constraint.UpdateSurfaceThickness(m_thickness);
        }
      }

      // A null argument becomes an empty dictionary, so later code can enumerate m_supports
      // without a null check.
      m_supports = supports ?? new Dictionary<Guid, GeometryBase>();

      // With textureSignNormal false, BuildLacesPieces negates signNormal on every call, so
      // starting from -1 the pieces alternate +1, -1, +1, unless a tunnel at the end forces +1.
      bool textureSignNormal = false;
      double signNormal = -1.0;

      //create culves between following constraints
      for (int i = 0; i < constraintsWithDirs.Count - 1; i++)
      {
        // Pieces come from consecutive pairs, so n constraints give at most n-1 pieces; a pair
        // with a null constraint is skipped and yields no piece.
        Tuple<LacesConstraint, LacesConstraint.EPosition> constraint1Tuple = constraintsWithDirs[i];
        Tuple<LacesConstraint, LacesConstraint.EPosition> constraint2Tuple = constraintsWithDirs[i + 1];

        LacesConstraint constraint1 = constraint1Tuple.Item1;
        LacesConstraint constraint2 = constraint2Tuple.Item1;

        LacesConstraint.EPosition exitPosition1 = constraint1Tuple.Item2;
        LacesConstraint.EPosition exitPosition2 = constraint2Tuple.Item2;

        if (constraint1 != null && constraint2 != null)
        {
          // These indices choose which side's surface point and normal to read; Inside maps to 0
          // for the first constraint of the pair but to 1 for the second.
          int idxOutside1 = exitPosition1 == LacesConstraint.EPosition.Inside ? 0 : 1;
          int idxOutside2 = exitPosition2 == LacesConstraint.EPosition.Inside ? 1 : 0;

          constraint1.GetGateway(out Curve[] c1, out Line[] directions0, out Plane[] planes0);
          constraint2.GetGateway(out Curve[] c2, out Line[] directions1, out Plane[] planes1);
          constraint1.GetPointOnSurfaces(idxOutside1, out Point3d pointOnSurf0, out Vector3d normalOnSurf0);
          constraint2.GetPointOnSurfaces(idxOutside2, out Point3d pointOnSurf1, out Vector3d normalOnSurf1);
                   
          Plane railsPlane = Plane.Unset;

          List<Tuple<Point3d, Vector3d>> endSamples = null;
          List<Tuple<Point3d, Vector3d>> startSamples = null;

          List<Curve> splittedCurves = new List<Curve>();
          List<Point3d> samplePoints = new List<Point3d>();
          Curve bezierCrv = null;
          List<Curve> intersectionsOnConstraints = new List<Curve>();

          // With a tunnel at either end, the rails plane comes from the best straight segment
          // between the tunnel loops, and the end surface point is moved to that segment's end.
          if (constraint1 is LacesTunnel || constraint2 is LacesTunnel)
          {
            Point3d endStraight;
            railsPlane = FindTunnelIntersections(constraint1, constraint2, idxOutside1, idxOutside2, out endStraight, out startSamples, out endSamples);

            pointOnSurf1 = endStraight;
          }
          else
          {
            //build plane through normals transversal
            constraint1.GetPointOnSurfaces(1, out pointOnSurf0, out _);
            // Without tunnels, both positions are read from index 1 of each constraint, while the
            // normals stay those read for idxOutside above.
            constraint2.GetPointOnSurfaces(1, out pointOnSurf1, out _);

            Vector3d baseDir = pointOnSurf1 - pointOnSurf0;
            Vector3d baseTransvers = 0.5 * (normalOnSurf0 + normalOnSurf1);
            baseDir.Unitize();
            baseTransvers.Unitize();

            // The X axis runs from the start to the end surface point and the Y axis follows the
            // averaged normal, so the plane contains the lace direction and the surface normal.
            railsPlane = new Plane(pointOnSurf0, baseDir, baseTransvers);
          }


          // Exactly one guide curve is produced per pair, so each piece is sampled from a single
          // curve.
          intersectionsOnConstraints.Add(FindIntersectionsOnConstraintSupport(railsPlane, constraint1, constraint2, pointOnSurf0, pointOnSurf1, splittedCurves, samplePoints, out bezierCrv));


          // signNormal is passed by ref, so the alternating sign carries from one pair to the
          // next.
          LacePiece piece = BuildLacesPieces(intersectionsOnConstraints, constraint1Tuple, constraint2Tuple, textureSignNormal, ref signNormal, startSamples, endSamples);
          if (piece != null)
          {
            piece.SplittedCurves = splittedCurves;
            piece.SamplePoints = samplePoints;
            piece.RailsPlane = railsPlane;
            // The guide curve is stored in rails-plane local coordinates, matching SplittedCurves
            // and SamplePoints.
            bezierCrv.Transform(Transform.PlaneToPlane(piece.RailsPlane, Plane.WorldXY));
            piece.BezierCurve = bezierCrv;
          }
        }
      }

      // Torsion fixing needs every piece's start and end planes, and crossing detection needs
      // every piece's curves, so both run only after the loop.
      FixSamplesTorsions();

      FindPiecesIntersections();

      // Always returns true; pairs that produced no piece are not reported.
      return true;
    }

    /// <summary>
    /// Samples a constraint pair's guide curves into a new LacePiece that is added to m_pieces
    /// before sampling. Each sample point is snapped to a nearby surface, oriented by the curve
    /// tangent and surface normal, and thinned by spacing. Tunnel ends get planes taken from the
    /// gateway, eyelet ends get an extra sample near the eyelet, and gaps in orientation are filled
    /// by slerp. Start and end planes are then fitted to eyelets or tunnels.
    /// </summary>
    private LacePiece BuildLacesPieces(List<Curve> totalCurves,
      Tuple<LacesConstraint, LacesConstraint.EPosition> constraintTuple0,
      Tuple<LacesConstraint, LacesConstraint.EPosition> constraintTuple1,
      bool textureSignNormal,
      ref double signNormal,
      List<Tuple<Point3d, Vector3d>> startSamples,
      List<Tuple<Point3d, Vector3d>> endSamples)
    {
      double step = SampleStep;
      bool foldable = m_laceFoldable;
      LacesConstraint startConstraint = constraintTuple0.Item1;
      LacesConstraint endConstraint = constraintTuple1.Item1;
      LacesConstraint.EPosition startPosition = constraintTuple0.Item2;
      LacesConstraint.EPosition endPosition = constraintTuple1.Item2;

      if (!textureSignNormal)
      {
        signNormal = -signNormal;
      }
      // A tunnel at the end overrides the alternation with +1; the next call then flips it to -1.
      if (endConstraint is LacesTunnel)
      {
        signNormal = 1.0;
      }

      // Inside at the start means the lace exits through gateway index 0; at the end, Inside means
      // it enters through index 1.
      int startInsideIdx = startPosition == LacesConstraint.EPosition.Inside ? 1 : 0;
      int exitIdx = startInsideIdx == 0 ? 1 : 0;
      int enterIdx = endPosition == LacesConstraint.EPosition.Inside ? 1 : 0;

      startConstraint.GetGateway(out Curve[] startCurves, out Line[] startDirections, out Plane[] startPlanes);
      endConstraint.GetGateway(out Curve[] endCurves, out Line[] endDirections, out Plane[] endPlanes);
      Point3d startGatePt = startDirections[exitIdx].From;
      Point3d endGatePt = endDirections[enterIdx].From;

      startConstraint.GetPointOnSurfaces(exitIdx, out _, out Vector3d startNormal, true);
      endConstraint.GetPointOnSurfaces(enterIdx, out _, out _, true);

      // The piece is registered before sampling, so its Index equals the number of pieces built
      // earlier.
      LacePiece piece = new LacePiece(constraintTuple0, constraintTuple1, totalCurves);
      piece.Index = m_pieces.Count;
      m_pieces.Add(piece);
      piece.SignNormal = signNormal;

      List<Tuple<LacesConstraint, LacesConstraint.EPosition>> pieceConstraints = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>() { constraintTuple0, constraintTuple1 };

      for (int c = 0; c < totalCurves.Count; c++)
      {
        Curve curve = totalCurves[c];
        // Adding 0.49 and truncating rounds length/step with halves rounding down: length 12 and
        // step 5 give 2.89, so 2 intervals, while length 13 gives 3.09, so 3. The count is at
        // least one, and DivideByCount with ends returns count+1 parameters.
        int count = (int)(curve.GetLength() / step + 0.49);
        count = Math.Max(count, 1);
        double[] parameters = curve.DivideByCount(count, true);
        if (parameters == null)
        {
          continue;
        }

        for (int s = 0; s < parameters.Length; s++)
        {
          Point3d location = curve.PointAt(parameters[s]);
          // The point moves to the closest support or constraint surface point that lies near the
          // curve, and that surface normal sets the sample plane's Y direction.
          location = GetMinimumDistancePoint(pieceConstraints, curve, location, out Vector3d sampleNormal);

          // A sample closer than 0.2 × step to the last stored one (1.0 with step 5) is dropped,
          // but the eyelet extras below are still considered on that pass.
          bool tooClose = piece.Samples.Count != 0
            && !(piece.Samples[piece.Samples.Count - 1].Location.DistanceTo(location) > 0.2 * step);

          if (!tooClose)
          {
            sampleNormal.Unitize();
            Vector3d tangent = curve.TangentAt(parameters[s]);
            tangent.Unitize();

            LacesSampleInfo sample = new LacesSampleInfo();
            sample.Param_t = parameters[s];
            Plane samplePlane = new Plane(location, tangent, sampleNormal);

            // The first sample of a piece leaving a tunnel takes its plane from the tunnel
            // gateway. The origin is the gateway origin rather than the snapped point, X runs
            // along the gateway's Z axis (reversed unless the start is Outside), and Y runs along
            // the gateway's X axis.
            if (piece.Samples.Count == 0 && startConstraint is LacesTunnel)
            {
              if (startPosition == LacesConstraint.EPosition.Outside)
              {
                sample.Plane = new Plane(startPlanes[exitIdx].Origin, startPlanes[exitIdx].ZAxis, startPlanes[exitIdx].XAxis);
              }
              else
              {
                sample.Plane = new Plane(startPlanes[exitIdx].Origin, -startPlanes[exitIdx].ZAxis, startPlanes[exitIdx].XAxis);
              }
              if (foldable)
              {
                sample.FoldAngle = signNormal * piece.StartFoldedAngle;
              }
              piece.Samples.Add(sample);
            }
            else if (s == parameters.Length - 1 && c == totalCurves.Count - 1 && endConstraint is LacesTunnel)
            {
              // The very last sample of a piece entering a tunnel gets the same treatment from the
              // end gateway plane.
              if (endPosition == LacesConstraint.EPosition.Outside)
              {
                sample.Plane = new Plane(endPlanes[enterIdx].Origin, endPlanes[enterIdx].ZAxis, endPlanes[enterIdx].XAxis);
              }
              else
              {
                sample.Plane = new Plane(endPlanes[enterIdx].Origin, -endPlanes[enterIdx].ZAxis, endPlanes[enterIdx].XAxis);
              }
              if (foldable)
              {
                sample.FoldAngle = signNormal * piece.EndFoldedAngle;
              }
              piece.Samples.Add(sample);
            }
            else
            {
              // Fold angles are 30°. The start sign is -1 unless the start is Inside, and the end
              // sign is +1 when entering through index 0. Each is then multiplied by signNormal:
              // an Inside start with signNormal -1 gives -30°.
              if (foldable)
              {
                if (s == 0)
                {
                  int foldSign = startInsideIdx == 0 ? -1 : 1;
                  piece.StartFoldedAngle = foldSign * RhinoMath.ToRadians(30.0);
                  sample.FoldAngle = signNormal * piece.StartFoldedAngle;
                }
                else if (s == parameters.Length - 1)
                {
                  int foldSign = enterIdx == 0 ? 1 : -1;
                  piece.EndFoldedAngle = foldSign * RhinoMath.ToRadians(30.0);
                  sample.FoldAngle = signNormal * piece.EndFoldedAngle;
                }
              }
              sample.Plane = samplePlane;
              piece.Samples.Add(sample);
            }
          }

          //extra sample after the start eyelet
          if (s == 0 && c == 0 && startConstraint is LacesEyelet startEyelet)
          {
            // Eyelet size is the largest X of the eyelet's 2D curve bounds. A sample is placed one
            // size along the curve from its start, but only if that point is within four sizes of
            // the gate point: a size of 1.5 needs a distance under 6.
            double eyeletSize = startEyelet.Curve2d.GetBoundingBox(false).Max.X;
            Point3d eyeletPt = curve.PointAtLength(eyeletSize);
            if (startGatePt.DistanceTo(eyeletPt) < 4.0 * eyeletSize
              && GetMinimumDistancePoint(pieceConstraints, curve, eyeletPt, out Vector3d eyeletNormal) != Point3d.Unset)
            {
              eyeletNormal.Unitize();
              curve.ClosestPoint(eyeletPt, out double eyeletParam);
              Vector3d eyeletTangent = curve.TangentAt(eyeletParam);
              eyeletTangent.Unitize();

              LacesSampleInfo eyeletSample = new LacesSampleInfo();
              eyeletSample.Plane = new Plane(eyeletPt, eyeletTangent, eyeletNormal);
              eyeletSample.Param_t = eyeletParam;
              piece.Samples.Add(eyeletSample);
            }
          }

          //extra sample before the end eyelet
          if (s == parameters.Length - 1 && c == totalCurves.Count - 1 && endConstraint is LacesEyelet endEyelet)
          {
            double eyeletSize = endEyelet.Curve2d.GetBoundingBox(false).Max.X;
            // Mirrors the start case at one size before the curve end; the sample is inserted
            // before the current last sample so the list stays ordered along the curve.
            Point3d eyeletPt = curve.PointAtLength(curve.GetLength() - eyeletSize);
            if (eyeletPt.DistanceTo(endGatePt) < 4.0 * eyeletSize
              && GetMinimumDistancePoint(pieceConstraints, curve, eyeletPt, out Vector3d eyeletNormal) != Point3d.Unset)
            {
              eyeletNormal.Unitize();
              curve.ClosestPoint(eyeletPt, out double eyeletParam);
              Vector3d eyeletTangent = curve.TangentAt(eyeletParam);
              eyeletTangent.Unitize();

              LacesSampleInfo eyeletSample = new LacesSampleInfo();
              eyeletSample.Plane = new Plane(eyeletPt, eyeletTangent, eyeletNormal);
              eyeletSample.Param_t = eyeletParam;
              piece.Samples.Insert(piece.Samples.Count - 1, eyeletSample);
            }
          }
        }

        //interpolate undefined sample orientations
        for (int i = 1; i < piece.Samples.Count; i++)
        {
          // A sample whose plane has a zero Y axis takes an orientation slerped between the
          // previous sample and the next sample with a defined Y axis, keeping its own origin and
          // X axis. Samples with no defined successor stay as they are, and index 0 is never
          // rewritten.
          if (piece.Samples[i].Plane.YAxis == Vector3d.Zero)
          {
            for (int j = i + 1; j < piece.Samples.Count; j++)
            {
              if (piece.Samples[j].Plane.YAxis != Vector3d.Zero)
              {
                Plane planeBefore = piece.Samples[i - 1].Plane;
                Plane planeAfter = piece.Samples[j].Plane;
                Quaternion rotationBefore = Quaternion.Rotation(Plane.WorldXY, planeBefore);
                Quaternion rotationAfter = Quaternion.Rotation(Plane.WorldXY, planeAfter);
                // Fractions split the gap evenly: with i = 3 and j = 5, factorStep is 1/3, so
                // samples 3 and 4 get 1/3 and 2/3 of the way.
                double factorStep = 1.0 / (j - i + 1);
                for (int k = i; k < j; k++)
                {
                  double factor = factorStep * (k - i + 1);
                  Quaternion rotation = Quaternion.Slerp(rotationBefore, rotationAfter, factor);
                  rotation.GetRotation(out Plane rotatedPlane);
                  Point3d origin = piece.Samples[k].Plane.Origin;
                  Vector3d xAxis = piece.Samples[k].Plane.XAxis;
                  piece.Samples[k].Plane = new Plane(origin, xAxis, rotatedPlane.YAxis);
                }
                break;
              }
            }
          }
        }

        // Start and end planes are computed inside the curve loop after each curve; CreateRails
        // passes one curve, so they are set once.
        Plane startPlane = piece.Samples[0].Plane;
        double tunnelFoldDegree = 30.0;
        if (startConstraint is LacesEyelet)
        {
          // At an eyelet, the start plane sits on the gate point with X along the eyelet surface
          // normal and Y perpendicular to both that normal and the first sample's Z. It is then
          // shifted half a thickness back along X.
          startPlane = new Plane(startGatePt, startNormal, Vector3d.CrossProduct(startPlane.ZAxis, startNormal));
          startPlane.Translate(-0.5 * m_thickness * startPlane.XAxis);
        }
        else if (startConstraint is LacesTunnel startTunnel)
        {
          // At a tunnel whose radius exceeds half the ribbon thickness, the origin moves by radius
          // minus half thickness along -Y; radius 3 and ribbon thickness 1 give 2.5. The start
          // fold then becomes -signNormal × 30°, replacing the earlier value.
          if (m_thicknessRibbon / 2 < startTunnel.Radius)
          {
            double offset = startTunnel.Radius - m_thicknessRibbon / 2;
            startPlane.Origin -= offset * startPlane.YAxis;
            piece.StartFoldedAngle = -signNormal * RhinoMath.ToRadians(tunnelFoldDegree);
            if (foldable)
            {
              piece.Samples[0].FoldAngle = piece.StartFoldedAngle;
            }
          }
        }
        piece.StartPlane = startPlane;

        Plane endPlane = piece.Samples[piece.Samples.Count - 1].Plane;
        // For the end-eyelet orientation below, a piece leaving a tunnel counts as starting
        // Outside.
        if (startConstraint is LacesTunnel)
        {
          startPosition = LacesConstraint.EPosition.Outside;
        }
        if (endConstraint is LacesEyelet)
        {
          startConstraint.GetPointOnSurfaces(1, out _, out _, true);
          endConstraint.GetPointOnSurfaces(1, out _, out Vector3d endEyeletNormal, true);
          // The two flips combine so that X follows the eyelet normal when the end is Outside and
          // points against it when the end is Inside. For example, an Inside start flips the
          // normal, and an Outside end then flips it back.
          if (startPosition == LacesConstraint.EPosition.Inside)
          {
            endEyeletNormal = -endEyeletNormal;
          }
          if (startPosition == endPosition)
          {
            endPlane = new Plane(endGatePt, endEyeletNormal, Vector3d.CrossProduct(endPlane.ZAxis, endEyeletNormal));
          }
          else
          {
            endPlane = new Plane(endGatePt, -endEyeletNormal, Vector3d.CrossProduct(endPlane.ZAxis, -endEyeletNormal));
          }
          // The end plane shifts half a thickness forward along X, the opposite direction to the
          // start-eyelet shift.
          endPlane.Translate(0.5 * m_thickness * endPlane.XAxis);
        }
        else if (endConstraint is LacesTunnel endTunnel)
        {
          // Same radius offset and 30° fold as at the start, applied to the end plane and the last
          // sample.
          if (m_thicknessRibbon / 2 < endTunnel.Radius)
          {
            double offset = endTunnel.Radius - m_thicknessRibbon / 2;
            endPlane.Origin -= offset * endPlane.YAxis;
            piece.EndFoldedAngle = -signNormal * RhinoMath.ToRadians(tunnelFoldDegree);
            if (foldable)
            {
              piece.Samples.Last().FoldAngle = piece.EndFoldedAngle;
            }
          }
        }
        piece.EndPlane = endPlane;
      }

      return piece;
    }

    /// <summary>
    /// Drops each section piece whose midpoint does not project onto the guide, or projects at a
    /// parameter of 0 or less or 1 or more. It then orients the survivors along the guide and sorts
    /// them by projection parameter, so the list runs from start to end.
    /// </summary>
    private void RemovePiecesOutsideConstraints(Curve bezierCrv, List<Curve> splittedCurves)
    {
      for (int i = 0; i < splittedCurves.Count; i++)
      {
        Curve crv = splittedCurves[i];
        Point3d midPt = crv.PointAt(crv.Domain.Mid);
        if (bezierCrv.ClosestPoint(midPt, out double t))
        {
          if (t <= 0 || t >= 1)
          {
            splittedCurves.RemoveAt(i);
            i--;
          }
        }
        else
        {
          splittedCurves.RemoveAt(i);
          i--;
        }

        // A piece running against the guide's tangent at its projection is reversed, so all
        // sections share the guide direction.
        if (bezierCrv.TangentAt(t) * crv.TangentAt(crv.Domain.Mid) < 0)
        {
          crv.Reverse();
        }
      }

      if (splittedCurves.Count > 1)
      {
        splittedCurves.Sort((Curve c1, Curve c2) =>
        {
          bezierCrv.ClosestPoint(c1.PointAt(c1.Domain.Mid), out double t1);
          bezierCrv.ClosestPoint(c2.PointAt(c2.Domain.Mid), out double t2);
          return t1.CompareTo(t2);
        });
      }
    }

    /// <summary>
    /// Builds the guide for one pair. A cubic bezier in the rails plane leaves each end along its
    /// surface. Section curves of the constraint supports and of m_supports, cut at the end points,
    /// then refine it. The returned curve interpolates guide points pushed sideways onto those
    /// sections.
    /// </summary>
    private Curve FindIntersectionsOnConstraintSupport(Plane railsPlane, LacesConstraint startConstraint, LacesConstraint endConstraint, Point3d ptOnSrf0, Point3d ptOnSrf1, List<Curve> scs, List<Point3d> samplePoints, out Curve bezierCrv, double tol = 1.0)
    {
      // Eyelets anchor the guide at their own location rather than at the passed surface point.
      if (startConstraint is LacesEyelet)
      {
        ptOnSrf0 = startConstraint.GetLocation();
      }
      if (endConstraint is LacesEyelet)
      {
        ptOnSrf1 = endConstraint.GetLocation();
      }

      startConstraint.GetPointOnConstraintSupport(ptOnSrf0, out _, out Vector3d startNormal);
      endConstraint.GetPointOnConstraintSupport(ptOnSrf1, out _, out Vector3d endNormal);

      double normalLength = 5.0;
      // End points and normal tips 5 units out are mapped into the plane and flattened to Z = 0,
      // so the construction below is 2D.
      railsPlane.RemapToPlaneSpace(ptOnSrf0, out Point3d start2d);
      railsPlane.RemapToPlaneSpace(ptOnSrf0 + normalLength * startNormal, out Point3d startNormal2d);
      start2d.Z = startNormal2d.Z = 0;

      railsPlane.RemapToPlaneSpace(ptOnSrf1, out Point3d end2d);
      railsPlane.RemapToPlaneSpace(ptOnSrf1 + normalLength * endNormal, out Point3d endNormal2d);
      end2d.Z = endNormal2d.Z = 0;

      Vector3d chord = end2d - start2d;
      // Crossing each projected normal with Z turns it a quarter turn into a tangent along the
      // surface. The reversed cross order at the end makes the curve arrive heading the same way
      // it left: with both normals along +Y, start leaves along +X and the end control sits on the
      // -X side.
      Vector3d startSide = Vector3d.CrossProduct(startNormal2d - start2d, Vector3d.ZAxis);
      Vector3d endSide = Vector3d.CrossProduct(Vector3d.ZAxis, endNormal2d - end2d);
      startSide.Unitize();
      endSide.Unitize();

      // Handles are one third of the chord: a 30-unit chord puts the controls 10 units from each
      // end.
      double handle = chord.Length / 3;
      Point3d control1 = start2d + handle * startSide;
      Point3d control2 = end2d + handle * endSide;

      bezierCrv = new BezierCurve(new Point3d[] { start2d, control1, control2, end2d }).ToNurbsCurve();
      bezierCrv.Transform(Transform.PlaneToPlane(Plane.WorldXY, railsPlane));

      Dictionary<Guid, GeometryBase> constraintSupports = CollectConstraintSupports(startConstraint, endConstraint);
      // Constraint sections are cut with tolerance tol (1.0 by default) and support sections with
      // a looser 10.0, so support curves farther from the end points are still cut and kept.
      List<Curve> constraintCurves = Intersect(railsPlane, ptOnSrf0, ptOnSrf1, constraintSupports, tol);
      RemovePiecesOutsideConstraints(bezierCrv, constraintCurves);

      List<Curve> supportCurves = Intersect(railsPlane, ptOnSrf0, ptOnSrf1, m_supports, 10.0);
      RemovePiecesOutsideConstraints(bezierCrv, supportCurves);

      // With two or more constraint sections, the guide is replaced by a degree-3 chord
      // interpolation through the ends of the first and last sections.
      if (constraintCurves.Count >= 2)
      {
        Curve first = constraintCurves[0];
        Curve last = constraintCurves.Last();
        Point3d[] guidePoints = new Point3d[] { first.PointAtStart, first.PointAtEnd, last.PointAtStart, last.PointAtEnd };
        // If the inner ends are under 1.0 apart, they move 10% of each domain inward so the four
        // guide points stay separate.
        if (guidePoints[1].DistanceTo(guidePoints[2]) < 1.0)
        {
          guidePoints[1] = first.PointAt(first.Domain.Max - 0.1 * first.Domain.Length);
          guidePoints[2] = last.PointAt(last.Domain.Min + 0.1 * last.Domain.Length);
        }
        bezierCrv = Curve.CreateInterpolatedCurve(guidePoints, 3, CurveKnotStyle.Chord).ToNurbsCurve();
      }

      constraintCurves.AddRange(supportCurves);

      // The copies in scs are in the rails plane's local coordinates; the originals stay in world
      // space for the projection below.
      if (scs != null)
      {
        scs.Clear();
        Transform toWorld = Transform.PlaneToPlane(railsPlane, Plane.WorldXY);
        foreach (Curve crv in constraintCurves)
        {
          Curve copy = crv.DuplicateCurve();
          copy.Transform(toWorld);
          scs.Add(copy);
        }
      }

      // The final curve is a degree-3 interpolation through the projected points; samplePoints
      // receives the same points in rails-plane coordinates.
      List<Point3d> railPoints = FindPointsOnPlane(constraintCurves, bezierCrv, railsPlane);
      if (samplePoints != null)
      {
        foreach (Point3d railPt in railPoints)
        {
          railsPlane.RemapToPlaneSpace(railPt, out Point3d localPt);
          samplePoints.Add(localPt);
        }
      }

      return Curve.CreateInterpolatedCurve(railPoints, 3);
    }

    /// <summary>
    /// Walks the guide in equal-length steps of length/32 and, at each interior point, casts a line
    /// sideways within the plane. The hit with the largest line parameter on any section replaces
    /// the point when it is closer than 20; otherwise the guide point is kept. The guide's start
    /// and end are added unchanged.
    /// </summary>
    private List<Point3d> FindPointsOnPlane(List<Curve> curvesOnPlane, Curve bezierCurve, Plane plane)
    {
      List<Point3d> points = new List<Point3d>();
      double length = bezierCurve.GetLength();
      int divisions = 32;
      // A guide shorter than 1e-5 gets no interior points, leaving only its start and end.
      List<double> parameters = length <= 1e-05 ? new List<double>() : new List<double>(bezierCurve.DivideByLength(length / divisions, false));

      points.Add(bezierCurve.PointAtStart);
      foreach (double t in parameters)
      {
        Point3d pt = bezierCurve.PointAt(t);
        Vector3d tangent = bezierCurve.TangentAt(t);
        // plane.Normal × tangent points sideways within the rails plane.
        Vector3d side = Vector3d.CrossProduct(plane.Normal, tangent);
        double maxParam = 0.0;
        Line sideLine = new Line(pt, side);
        List<double> hits = IntersectLineCurves(curvesOnPlane, sideLine);
        if (hits.Count != 0)
        {
          maxParam = MathUtils.Max(hits);
        }
        Point3d projected = sideLine.PointAt(maxParam);
        if (pt.DistanceTo(projected) < 20.0)
        {
          points.Add(projected);
        }
        else
        {
          points.Add(pt);
        }
      }
      points.Add(bezierCurve.PointAtEnd);
      return points;
    }

    private List<double> IntersectLineCurves(List<Curve> curves, Line line)
    {
      List<double> parameters = new List<double>();
      for (int i = 0; i < curves.Count; i++)
      {
        // Only the line-side parameter is collected, with tolerance 1.0; Intersection.CurveLine
        // treats the line as infinite, so hits on both sides count.
        CurveIntersections intersections = Intersection.CurveLine(curves[i], line, 1.0, 1.0);
        if (intersections != null && intersections.Count != 0)
        {
          foreach (IntersectionEvent intersection in intersections)
          {
            parameters.Add(intersection.ParameterB);
          }
        }
      }
      return parameters;
    }

    /// <summary>
    /// Sections each Mesh or Brep support with the plane, then keeps only the sections that pass
    /// near one of the two end points, cut there.
    /// </summary>
    private List<Curve> Intersect(Plane plane, Point3d ptOnSrf0, Point3d ptOnSrf1, Dictionary<Guid, GeometryBase> supports, double tol = 1.0)
    {
      List<Curve> curves = new List<Curve>();
      foreach (KeyValuePair<Guid, GeometryBase> support in supports)
      {
        Mesh mesh = support.Value as Mesh;
        if (mesh != null)
        {
          Polyline[] sections = Intersection.MeshPlane(mesh, plane);
          if (sections != null)
          {
            foreach (Polyline section in sections)
            {
              if (section.IsValid)
              {
                curves.Add(new PolylineCurve(section));
              }
            }
          }
        }
        else
        {
          Brep brep = support.Value as Brep;
          // Brep sections use a fixed 0.01 tolerance; a failed intersection adds nothing.
          if (brep != null && Intersection.BrepPlane(brep, plane, 0.01, out Curve[] brepCurves, out _))
          {
            curves.AddRange(brepCurves);
          }
        }
      }
      return SplitCurvesAtConstraints(curves, ptOnSrf0, ptOnSrf1, tol);
    }

    /// <summary>
    /// A section passing within tol of pt0 or pt1 is split at those closest parameters. A section
    /// near neither point is dropped entirely, and so is one whose split returns nothing.
    /// </summary>
    private List<Curve> SplitCurvesAtConstraints(List<Curve> intersectionCurves, Point3d pt0, Point3d pt1, double tol = 1.0)
    {
      List<Curve> splitted = new List<Curve>();
      foreach (Curve crv in intersectionCurves)
      {
        List<double> splitParams = new List<double>();
        if (crv.ClosestPoint(pt0, out double t0, tol))
        {
          splitParams.Add(t0);
        }
        if (crv.ClosestPoint(pt1, out double t1, tol))
        {
          splitParams.Add(t1);
        }
        if (splitParams.Count != 0)
        {
          Curve[] parts = crv.Split(splitParams);
          if (parts != null && parts.Length != 0)
          {
            splitted.AddRange(parts);
          }
        }
      }
      return splitted;
    }

    /// <summary>
    /// Returns the closest point to pt across m_supports and both pair constraints' surfaces,
    /// skipping surface points farther than 0.5 from crv. If none qualifies, pt itself comes back
    /// with a zero normal.
    /// </summary>
    private Point3d GetMinimumDistancePoint(List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constraints, Curve crv, Point3d pt, out Vector3d normal)
    {
      List<GeometryBase> geometries = new List<GeometryBase>(m_supports.Values);
      geometries.AddRange(CollectConstraintSupports(constraints[0].Item1, constraints[1].Item1).Values);

      double minDistance = double.MaxValue;
      Point3d closestPt = pt;
      normal = default(Vector3d);
      foreach (GeometryBase geometry in geometries)
      {
        double maxDistance = 12000.0;
        Vector3d geometryNormal = default(Vector3d);
        Point3d geometryPt = Point3d.Unset;
        Mesh mesh = geometry as Mesh;
        if (mesh != null)
        {
          mesh.ClosestPoint(pt, out geometryPt, out geometryNormal, maxDistance);
        }
        else
        {
          Brep brep = geometry as Brep;
          if (brep != null)
          {
            brep.ClosestPoint(pt, out geometryPt, out _, out _, out _, maxDistance, out geometryNormal);
          }
        }

        double curveTolerance = 0.5;
        if (crv.ClosestPoint(geometryPt, out double t) && crv.PointAt(t).DistanceTo(geometryPt) > curveTolerance)
        {
          continue;
        }

        double distance = geometryPt.DistanceTo(pt);
        if (distance < minDistance)
        {
          minDistance = distance;
          closestPt = geometryPt;
          normal = geometryNormal;
        }
      }
      return closestPt;
    }

    /// <summary>
    /// Models the lace's turn at tunnels. Each tunnel end offers nine candidate points on a half
    /// circle starting at its gateway point, while a plain end offers its surface point. The
    /// candidate pair whose straight connection best matches both loop tangents is chosen. Loop
    /// points before the chosen ones are returned as samples, and the rails plane runs along the
    /// straight segment.
    /// </summary>
    private Plane FindTunnelIntersections(LacesConstraint constraint0, LacesConstraint constraint1, int exitIdx0, int enterIdx1, out Point3d endStraight, out List<Tuple<Point3d, Vector3d>> startSamples, out List<Tuple<Point3d, Vector3d>> endSamples)
    {
      startSamples = null;
      endSamples = null;

      constraint0.GetGateway(out Curve[] curves0, out Line[] directions0, out Plane[] planes0);
      constraint1.GetGateway(out Curve[] curves1, out Line[] directions1, out Plane[] planes1);
      constraint0.GetPointOnSurfaces(exitIdx0, out Point3d pt0, out Vector3d normal0, true);
      constraint1.GetPointOnSurfaces(enterIdx1, out Point3d pt1, out Vector3d normal1, true);
      // The normals are made to face the same side so the two loop planes agree.
      if (normal0 * normal1 < 0)
      {
        normal1 = -normal1;
      }

      // Each loop plane has X along the gateway direction and Y across it, computed as normal ×
      // direction.
      Vector3d transv0 = Vector3d.CrossProduct(normal0, directions0[exitIdx0].Direction);
      Vector3d transv1 = Vector3d.CrossProduct(normal1, directions1[enterIdx1].Direction);
      Plane loopPlane0 = new Plane(pt0, directions0[exitIdx0].Direction, transv0);
      Plane loopPlane1 = new Plane(pt1, directions1[enterIdx1].Direction, transv1);

      loopPlane0.RemapToPlaneSpace(pt1, out Point3d pt1InPlane0);
      loopPlane1.RemapToPlaneSpace(pt0, out Point3d pt0InPlane1);

      int angleSteps = 8;
      double angleStep = Math.PI / angleSteps;
      // Radius is factor × width, so the defaults give 0.6 × 2 = 1.2; π/8 steps over k = 0 to 8
      // sweep half a circle.
      double radius = m_laceLoopRadiusFactor * m_dimRibbon;

      //candidate exits along the start loop
      double side0 = pt1InPlane0.Y > 0 ? 1 : -1;
      // The loop bends toward the other end: side is +1 when that end has positive local Y. The
      // centre (0, side·r) and start angle -side·π/2 put k = 0 at the gateway origin and k = 8 at
      // (0, 2·side·r), across the diameter.
      Point2d center0 = new Point2d(0, side0 * radius);
      double startAngle0 = -side0 * Math.PI / 2;
      List<Tuple<Point3d, Vector3d>> startCandidates = new List<Tuple<Point3d, Vector3d>>();
      if (constraint0 is LacesTunnel)
      {
        for (int k = 0; k <= angleSteps; k++)
        {
          double angle = startAngle0 + side0 * angleStep * k;
          Point3d loopPt = loopPlane0.PointAt(center0.X + radius * Math.Cos(angle), center0.Y + radius * Math.Sin(angle));
          // The tangent (-sin, cos), scaled by side, follows the sweep; at k = 0 it points along
          // +X, the gateway direction, for either side.
          Vector3d loopDir = side0 * (loopPlane0.PointAt(-Math.Sin(angle), Math.Cos(angle)) - loopPlane0.Origin);
          loopDir.Unitize();
          startCandidates.Add(new Tuple<Point3d, Vector3d>(loopPt, loopDir));
        }
      }
      else
      {
        // A non-tunnel end offers one candidate with a zero direction, which counts as angle 0 in
        // the scoring.
        startCandidates.Add(new Tuple<Point3d, Vector3d>(pt0, Vector3d.Zero));
      }

      //candidate entries along the end loop
      double side1 = pt0InPlane1.Y > 0 ? 1 : -1;
      Point2d center1 = new Point2d(0, side1 * radius);
      double startAngle1 = -side1 * Math.PI / 2;
      List<Tuple<Point3d, Vector3d>> endCandidates = new List<Tuple<Point3d, Vector3d>>();
      if (constraint1 is LacesTunnel)
      {
        for (int k = 0; k <= angleSteps; k++)
        {
          double angle = startAngle1 + side1 * angleStep * k;
          Point3d loopPt = loopPlane1.PointAt(center1.X + radius * Math.Cos(angle), center1.Y + radius * Math.Sin(angle));
          Vector3d loopDir = side1 * (loopPlane1.PointAt(-Math.Sin(angle), Math.Cos(angle)) - loopPlane1.Origin);
          loopDir.Unitize();
          endCandidates.Add(new Tuple<Point3d, Vector3d>(loopPt, loopDir));
        }
      }
      else
      {
        endCandidates.Add(new Tuple<Point3d, Vector3d>(pt1, Vector3d.Zero));
      }

      //pick the straight segment best aligned with both loops
      Tuple<int, int> best = new Tuple<int, int>(-1, -1);
      double bestScore = double.MaxValue;
      for (int i = 0; i < startCandidates.Count; i++)
      {
        Tuple<Point3d, Vector3d> startCandidate = startCandidates[i];
        for (int j = 0; j < endCandidates.Count; j++)
        {
          Tuple<Point3d, Vector3d> endCandidate = endCandidates[j];
          Vector3d straight = endCandidate.Item1 - startCandidate.Item1;
          straight.Unitize();
          double startAngle = 0.0;
          double endAngle = 0.0;
          if (startCandidate.Item2 != Vector3d.Zero)
          {
            startAngle = Vector3d.VectorAngle(startCandidate.Item2, straight);
          }
          if (endCandidate.Item2 != Vector3d.Zero)
          {
            endAngle = Vector3d.VectorAngle(endCandidate.Item2, -straight);
          }
          // The score is the root-sum-square of two angles: start tangent to segment, and end
          // tangent to reversed segment. Angles of 0.3 and 0.4 rad give 0.5. The lowest score
          // wins, and on a tie the first pair found is kept.
          double score = Math.Sqrt(startAngle * startAngle + endAngle * endAngle);
          if (score < bestScore)
          {
            bestScore = score;
            best = new Tuple<int, int>(i, j);
          }
        }
      }

      Plane railsPlane = Plane.Unset;
      endStraight = Point3d.Unset;
      if (best.Item1 != -1)
      {
        Point3d startStraight = startCandidates[best.Item1].Item1;
        endStraight = endCandidates[best.Item2].Item1;

        startSamples = new List<Tuple<Point3d, Vector3d>>();
        endSamples = new List<Tuple<Point3d, Vector3d>>();
        // Candidates before the chosen index become the loop samples; the chosen points themselves
        // are excluded.
        for (int k = 0; k < best.Item1; k++)
        {
          startSamples.Add(startCandidates[k]);
        }
        for (int k = 0; k < best.Item2; k++)
        {
          endSamples.Add(endCandidates[k]);
        }

        Dictionary<Guid, GeometryBase> allSrfs = CollectConstraintSupports(constraint0, constraint1);
        // Normals at both ends of the straight come from the pair's surfaces within the lace
        // thickness; GetPointOnGeometry leaves a normal Unset when nothing is found.
        GetPointOnGeometry(startStraight, 0.0, allSrfs, out Vector3d normalOnSurfStart, out Point3d ptOnSurf);
        GetPointOnGeometry(endStraight, 0.0, allSrfs, out Vector3d normalOnSurfEnd, out ptOnSurf);

        Vector3d newStraightDir = endStraight - startStraight;
        Vector3d newStraightTransv = 0.5 * (normalOnSurfStart + normalOnSurfEnd);
        newStraightDir.Unitize();
        newStraightTransv.Unitize();

        // The plane's origin is the straight's start, its X runs along the straight, and its Y
        // follows the averaged normal.
        return new Plane(startStraight, newStraightDir, newStraightTransv);
      }
      return railsPlane;
    }

    /// <summary>
    /// At each joint between consecutive pieces, replaces the earlier piece's end-plane Y and the
    /// later piece's start-plane Y with their average, so both share one orientation there. The
    /// sample planes are not changed.
    /// </summary>
    private void FixSamplesTorsions()
    {
      for (int i = 1; i < m_pieces.Count; i++)
      {
        LacePiece previous = m_pieces[i - 1];
        LacePiece current = m_pieces[i];
        Plane previousEnd = previous.EndPlane;
        Plane currentStart = current.StartPlane;
        Vector3d previousY = previousEnd.YAxis;
        Vector3d currentY = currentStart.YAxis;
        double sign = 1.0;
        // Opposed Y axes are aligned before averaging, and sign restores the later piece's own
        // sense: previous (0,1,0) and current (0,-1,0) average to (0,1,0), and the current start
        // gets (0,-1,0).
        if (previousY * currentY < 0)
        {
          sign = -1.0;
          currentY = -currentY;
        }
        Vector3d averageY = 0.5 * (previousY + currentY);
        averageY.Unitize();
        previous.EndPlane = new Plane(previousEnd.Origin, previousEnd.XAxis, averageY);
        current.StartPlane = new Plane(currentStart.Origin, currentStart.XAxis, sign * averageY);
      }
    }

    private void FindPiecesIntersections()
    {
      for (int i = 0; i < m_pieces.Count - 1; i++)
      {
        LacePiece piece0 = m_pieces[i];
        // Starting at i + 2 skips pairs of pieces with consecutive indices.
        for (int j = i + 2; j < m_pieces.Count; j++)
        {
          LacePiece piece1 = m_pieces[j];
          foreach (Curve crv0 in piece0.Curves)
          {
            foreach (Curve crv1 in piece1.Curves)
            {
              // The intersection tolerance is the thickness and the overlap tolerance is half of
              // it; only point events are kept, located on piece0's curve.
              CurveIntersections intersections = Intersection.CurveCurve(crv0, crv1, m_thickness, m_thickness / 2);
              if (intersections != null)
              {
                foreach (IntersectionEvent intersection in intersections)
                {
                  if (intersection.IsPoint)
                  {
                    m_piecesIntersections.Add(new Tuple<LacePiece, LacePiece, Point3d>(piece0, piece1, intersection.PointA));
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Merges both constraints' surfaces by id; a surface present in both ends up with the end
    /// constraint's geometry.
    /// </summary>
    private Dictionary<Guid, GeometryBase> CollectConstraintSupports(LacesConstraint start, LacesConstraint end)
    {
      Dictionary<Guid, GeometryBase> supports = new Dictionary<Guid, GeometryBase>();
      foreach (KeyValuePair<Guid, GeometryBase> srf in start.Surfaces)
      {
        supports[srf.Key] = srf.Value;
      }
      foreach (KeyValuePair<Guid, GeometryBase> srf in end.Surfaces)
      {
        supports[srf.Key] = srf.Value;
      }
      return supports;

    }

    //
    // Summary:
    //     <para>
    //     Calculate lace Extremities
    //     </para>
    public bool BuildExtremities(Lace lace)
    {
      LacesExtremity.EEndType endType = LacesExtremityType;

      if (m_pieces.Count > 0)
      {
        // A start extremity is built only when the first piece starts Inside, and an end extremity
        // only when the last piece ends Outside. Otherwise the field keeps whatever it held, which
        // is null on a fresh builder.
        if (m_pieces[0].StartPosition == LacesConstraint.EPosition.Inside)
        {
          m_lacesExtr0 = new LacesExtremity(lace);
          m_lacesExtr0.Build(true, m_pieces, endType, m_laceFoldable);
        }
        if (m_pieces[m_pieces.Count - 1].EndPosition == LacesConstraint.EPosition.Outside)
        {
          m_lacesExtr1 = new LacesExtremity(lace);
          m_lacesExtr1.Build(false, m_pieces, endType, m_laceFoldable);
        }
      }

      // Always returns true, even with no pieces.
      return true;
    }

    //
    // Summary:
    //     <para>
    //     Ribbon mesh
    //     </para>
    public Mesh CreateRibbon()
    {
      // Builds a flat strip per piece, with three vertices per sample (centre and ±m_dimRibbon
      // along the plane Z) and two quads per gap between samples. Every strip is appended into one
      // mesh.
      Mesh totalRibbon = new Mesh();

      foreach (LacePiece p in m_pieces)
      {
        List<LacesSampleInfo> samples = p.Samples;

        double[] offsets = new double[samples.Count];
        double exitFactor = p.StartPosition == LacesConstraint.EPosition.Outside ? 1 : -1;
        
        //offset interpolation
        if (p.StartPosition == p.EndPosition)
        {
          // When the start and end positions match, the offset runs from exitFactor to its
          // negative along cumulative length: samples at 0, 4 and 10 give fractions 0, 0.4 and
          // 1.0.
          double totalL = 0;
          for (int i = 0; i < samples.Count-1; i++)
          {
            offsets[i] = totalL;
            double dist = samples[i].Location.DistanceTo(samples[i+1].Location);
            totalL += dist;
          }
          offsets[samples.Count - 1] = totalL;
          double endValue = exitFactor > 0 ? -1 : 1;
          for (int i = 0; i < offsets.Length; i++)
          {
            double factor = offsets[i] / totalL;
            offsets[i] = LacePiece.Interpolate(exitFactor, endValue, factor);
          }
        }
        else
        {
          // When the positions differ, the ribbon stays on one face for the whole piece.
          for (int i = 0; i < offsets.Length; i++)
          {
            offsets[i] = exitFactor;
          }
        }

        //faces generation
        int startId = totalRibbon.Vertices.Count;
        for (int k = 0; k < samples.Count; k++)
        {
          Plane plane = samples[k].Plane;

          // Offset is in half-thickness units, so ±1 puts the ribbon on one face of the lace.
          double offset = offsets[k] * m_thickness / 2;

          // The centre point is offset along Y; the two edges sit on the plane Z axis, and
          // SignNormal picks which edge gets vertex slot 1.
          Point3d pt0 = plane.PointAt(0, offset, 0);
          Point3d pt2 = plane.PointAt(0, offset, -p.SignNormal * m_dimRibbon);

          Point3d pt1 = plane.PointAt(0, offset, p.SignNormal * m_dimRibbon);

          totalRibbon.Vertices.Add(pt0);
          totalRibbon.Vertices.Add(pt1);
          totalRibbon.Vertices.Add(pt2);

        }
        for (int k = 0; k < samples.Count - 1; k++)
        {
          // Vertex slots per sample are 0 for the centre, 1 and 2 for the edges; startId offsets
          // indices into this piece's block.
          int id0 = 3 * k + startId;
          int id2 = 3 * (k + 1) + startId;

          // One quad joins the centre line to the slot-1 edge and the other joins it to the slot-2
          // edge, with reversed vertex order.
          totalRibbon.Faces.AddFace(id0, id2, id2 + 1, id0 + 1);
          totalRibbon.Faces.AddFace(id2, id0, id0 + 2, id2 + 2);
        }
        
      }

      return totalRibbon;
    }

    /// <summary>
    /// Shifts every texture V coordinate by dy, then advances dy by the highest original V plus
    /// space, stacking successive meshes: a maximum V of 0.3 with space 0.01 moves the next mesh up
    /// by 0.31. Negative V values do not lower the advance, because the maximum starts at 0.
    /// </summary>
    void RepositionMeshTexture(Mesh mesh, ref float dy, float space = 0.01f)
    {
      float meshMaxTexY = 0.0f;
      for (int i = 0; i < mesh.TextureCoordinates.Count; i++)
      {
        Point2f coord = mesh.TextureCoordinates[i];
        meshMaxTexY = Math.Max(meshMaxTexY, coord.Y);
        mesh.TextureCoordinates.SetTextureCoordinate(i, coord.X, coord.Y + dy);
      }
      dy += meshMaxTexY + space;
    }

    //
    // Summary:
    //     <para>
    //     Creates a set of laces with associated textures content.
    //     </para>
    public Mesh [] CreateLacePieces(Lace lace, bool piecesInConstraints, bool joinPieces, bool forceMinIndexPriority)
    {
      // Produces one mesh per piece through LacePieceBuilder, optionally adds meshes for the lace
      // inside constraints, and optionally joins them all. A section contour is used only when the
      // lace has a section.
      PolylineCurve contour = null;
      if (lace!=null && lace.Section!=null)
      {
        contour = lace.GetSectionPolyline(1);
      }

      List<LacePiece> pieces = m_pieces;
      List<Mesh> meshList = new List<Mesh>();
      bool buildPieceTexture = true;
      float textureY = 0.0f;
      foreach (LacePiece lacePiece in pieces)
      {
        List<LacesSampleInfo> originalSamples = lacePiece.Samples;

        // Shrinks and intersection offsets are updated on the piece before its mesh is built.
        lacePiece.UpdateShrinks(contour);
        lacePiece.GetOffsets(m_piecesIntersections, forceMinIndexPriority);

        // With forceMinIndexPriority, pieces in the later half (integer Count / 2, so with 5
        // pieces indices 2 to 4) get their intersection offsets negated.
        if (forceMinIndexPriority && lacePiece.Index >= pieces.Count / 2)
        {
          for (int i = 0; i < lacePiece.Samples.Count; i++)
          {
            lacePiece.Samples[i].IntersectionOffset =  -lacePiece.Samples[i].IntersectionOffset;
          }
        }

        // originalSamples is the piece's Samples reference read before the updates above.
        LacePieceBuilder lpBuilder = new LacePieceBuilder(m_thickness, originalSamples);
        lpBuilder.SetExtremityPlanes(lacePiece, lace, false);
        Mesh pieceMesh = lpBuilder.Build(lace, lacePiece.SignNormal);
        if (pieceMesh != null)
        {
          meshList.Add(pieceMesh);
          // Only piece meshes are stacked in texture space; constraint meshes keep their own
          // coordinates.
          if(buildPieceTexture)
            RepositionMeshTexture(pieceMesh, ref textureY, 0.01f);
        }

        if (piecesInConstraints)
        {
          //start extremity
          if (lacePiece == pieces[0])
          {
            // Only the first piece adds the mesh inside its start constraint, while every piece
            // adds the mesh inside its end constraint.
            Mesh startPieceMesh = BuildPieceInConstraint(lace, lacePiece, false);
            if (startPieceMesh != null)
            {
              meshList.Add(startPieceMesh);
            }
          }

          //end extremity
          Mesh endPieceMesh = BuildPieceInConstraint(lace, lacePiece, true);
          if (endPieceMesh != null)
          {
            meshList.Add(endPieceMesh);
          }
        }

      }

      // The joined mesh is returned only when it is valid; otherwise the separate meshes come
      // back.
      if (joinPieces)
      {
        Mesh joinedMesh = new Mesh();
        foreach (Mesh m in meshList)
        {
          joinedMesh.Append(m);
        }
        if (joinedMesh.IsValid)
        {
          return new Mesh[] { joinedMesh };
        }
      }
      return meshList.ToArray();
    }

    /// <summary>
    /// Meshes the lace inside a tunnel constraint from samples the tunnel produces, using the
    /// piece's shrink and fold at that end. It returns null when the constraint has no piece curve
    /// or yields fewer than two samples.
    /// </summary>
    Mesh BuildPieceInConstraint(Lace lace, LacePiece piece, bool end)
    {
      LacesConstraint constraint = end ? piece.EndConstraint : piece.StartConstraint;
      if (constraint.GetPieceCurve()==null)
      {
        return null;
      }

      LacesTunnel tunnel = constraint as LacesTunnel;
      List<LacesSampleInfo> inputSamples = new List<LacesSampleInfo>();
      Vector2d shrink = end ? piece.EndShrink : piece.StartShrink;
      LacesSampleInfo refSample = end ? piece.Samples.Last() : piece.Samples[0];

      double step = SampleStep;
      // Curved tunnels are sampled four times more densely: a step of 5 becomes 1.25.
      if (tunnel.IsCurved)
      {
        step = step / 4;
      }
      inputSamples = tunnel.GetInsidePieceSamples(lace, step, shrink, refSample.FoldAngle);

      if (inputSamples.Count > 1)
      {
        LacePieceBuilder lpb = new LacePieceBuilder(m_thickness, inputSamples);
        if(inputSamples[0].FoldAngle != 0.0)
        {
          // A folded entry raises the builder's base offset to 0.5.
          lpb.BaseOffset = 0.5;
        }
        return lpb.Build(lace, 1);
      }

      return null;
    }
  }
}
