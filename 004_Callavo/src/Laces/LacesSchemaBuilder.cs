/*
 * Turns an ordered list of constraint/position pairs into lace pieces lying on the constraints'
 * surfaces, then into ribbon and lace meshes. CreateRails first gathers every constraint surface
 * into a shared dictionary. For each consecutive pair it cuts that geometry with one or more
 * planes and keeps the shortest set of cut curves. BuildLacesPieces then samples those curves into
 * LacePiece objects with oriented planes, after which the end planes are aligned and crossings
 * between non-adjacent pieces are recorded. BuildExtremities, CreateRibbon and CreateLacePieces
 * read the resulting m_pieces list, which is only ever appended to, so CreateRails must run before
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;

namespace Callavo.Laces
{
	public class LacesSchemaBuilder
	{
		/// <summary>
		/// When true, the 30 degree fold angles computed at tunnel ends are copied into the first
		/// and last samples of a piece.
		/// </summary>
		private bool m_laceFoldable;

		/// <summary>
		/// Half width of the ribbon: SidePoints offsets by it, tunnel loop radii scale from it, and
		/// CreateRibbon places face vertices at plus and minus this distance along each sample
		/// plane's Z axis.
		/// </summary>
		private double m_dimRibbon = 2.0;
		/// <summary>
		/// Compared against a tunnel's radius; the piece end is pushed inward by radius minus half
		/// this value when that difference is positive.
		/// </summary>
		private double m_thicknessRibbon = 1.0;

		/// <summary>
		/// Has no setter, so it stays 1.0. It is the default search distance for surface
		/// projection, the thickness passed to constraints, the curve-crossing tolerance and the
		/// ribbon's sideways offset scale.
		/// </summary>
		private double m_thickness = 1.0;

		/// <summary>
		/// Tunnel loop radius is this factor times m_dimRibbon, so the defaults give 0.6 * 2.0 =
		/// 1.2.
		/// </summary>
		private double m_laceLoopRadiusFactor = 0.6;

		/// <summary>
		/// In degrees; when the two constraints' normals differ by more than this, rotated cutting
		/// planes are also tried.
		/// </summary>
		private double m_limitDegreeAngle = 150.0;

		/// <summary>
		/// With 16 steps the extra planes are rotated by multiples of 2π/16 = 22.5°, for i = 1..15,
		/// which gives 15 candidate planes.
		/// </summary>
		private int m_numAngleStep = 16;

		private bool m_addDebugObjects;

		/// <summary>
		/// Stays null until BuildExtremities finds an Outside start or end.
		/// </summary>
		private LacesExtremity m_lacesExtr0;
		private LacesExtremity m_lacesExtr1;

		/// <summary>
		/// Stays Unset unless assigned, in which case SidePoints falls back to (-1, 0.25, 0).
		/// </summary>
		Vector3d m_railTransversal = Vector3d.Unset;

		public LacesExtremity.EEndType LacesExtremityType { get; set; } = LacesExtremity.EEndType.Open;

		/// <summary>
		/// Fields not set here keep their declared defaults, including m_thickness and the angle
		/// settings.
		/// </summary>
		public LacesSchemaBuilder(double dimRibbon, double thickRibbon, bool laceFoldable, bool addDebugObjects = false)
		{
			m_dimRibbon = dimRibbon;
			m_laceFoldable = laceFoldable;
			m_thicknessRibbon = thickRibbon;
			m_addDebugObjects = addDebugObjects;
		}

		/// <summary>
		/// Keyed by surface Guid, so a surface shared by several constraints is stored once; a
		/// later entry with the same key replaces the earlier one. Projection searches it in
		/// enumeration order, and the first geometry that reports a hit wins.
		/// </summary>
		Dictionary<Guid, GeometryBase> m_geometryBase = new Dictionary<Guid, GeometryBase>();
		List<LacePiece> m_pieces = new List<LacePiece>();

		public List<LacePiece> Pieces { get { return m_pieces; } }

		/// <summary>
		/// Each entry holds two non-adjacent pieces and one crossing point; CreateLacePieces feeds
		/// the list to LacePiece.GetOffsets.
		/// </summary>
		List<Tuple<LacePiece, LacePiece, Point3d>> m_piecesIntersections = new List<Tuple<LacePiece, LacePiece, Point3d>>();

		public List<Tuple<LacePiece, LacePiece, Point3d>> PiecesIntersections { get { return m_piecesIntersections; } }

		public LacesExtremity LacesExtr0 { get { return m_lacesExtr0; } }
		public LacesExtremity LacesExtr1 { get { return m_lacesExtr1; } }

		public double LaceLoopRadiusFactor
		{
			get { return m_laceLoopRadiusFactor; }
			// Values of 0.5 or less are ignored without error, and the previous factor is kept.
			set
			{
				if (value > 0.5)
				{
					m_laceLoopRadiusFactor = value;
				}
			}
		}

		/// <summary>
		/// Static, so one value is shared by every builder. The setter ignores values of 1.0 or
		/// less.
		/// </summary>
		static double m_sampleStep = 5.0;
		public static double SampleStep
		{
			get { return m_sampleStep; }
			set
			{
				if (value > 1.0)
				{
					m_sampleStep = value;
				}
			}
		}

		/// <summary>
		/// Builds one point beside each gateway line start, pushed by sign * m_dimRibbon. The
		/// transversal vector is mapped into each gateway plane's local coordinates, its Z is
		/// dropped, and it is rebuilt as an in-plane direction, so only its component lying in that
		/// plane counts. Result order is {enter, exit}; exitIdx 0 makes enterIdx 1, and the
		/// reverse. Both arrays need at least two entries. Example: sign -1 with m_dimRibbon 2
		/// gives points 2 units against the projected direction.
		/// </summary>
		internal Point3d[] SidePoints(Plane[] planes, Line[] directions, int exitIdx, double sign)
		{
			int enterIdx = exitIdx == 0 ? 1 : 0;
			Line lineEnter = directions[enterIdx];
			Line lineExit = directions[exitIdx];

			Vector3d dirEnter = Vector3d.Zero;
			Vector3d dirExit = Vector3d.Zero;
			Vector3d railTransversal = m_railTransversal;
			if (railTransversal == Vector3d.Unset)
			{
				railTransversal = new Vector3d(-1.0, 0.25, 0.0);
			}
			Point3d tmpPt;
			Point3d planePt = planes[enterIdx].Origin + new Point3d(railTransversal);
			planes[enterIdx].RemapToPlaneSpace(planePt, out tmpPt);
			dirEnter = planes[enterIdx].PointAt(tmpPt.X, tmpPt.Y) - planes[enterIdx].Origin;
			dirEnter.Unitize();
			planePt = planes[exitIdx].Origin + new Point3d(railTransversal);
			planes[exitIdx].RemapToPlaneSpace(planePt, out tmpPt);
			dirExit = planes[exitIdx].PointAt(tmpPt.X, tmpPt.Y) - planes[exitIdx].Origin;
			dirExit.Unitize();

			Point3d ptEnter = lineEnter.From + sign * m_dimRibbon * dirEnter;
			Point3d ptExit = lineExit.From + sign * m_dimRibbon * dirExit;

			return new Point3d[] { ptEnter, ptExit };
		}

		/// <summary>
		/// Public entry point. It returns true whenever the rails pass runs to the end.
		/// </summary>
		public bool CreateRails(List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constraintsWithDirs)
		{
			return CreateGeometricalRails(constraintsWithDirs);
		}

		/// <summary>
		/// Projects a point onto the first collected mesh or brep within maximumDistance. On
		/// success it outputs the surface point and normal; on a miss both outputs stay Unset and
		/// the method returns false.
		/// </summary>
		bool GetPointOnGeometry(Point3d pt, double maximumDistance, out Vector3d normal, out Point3d ptOnSurface)
		{
			// Zero means "use the default": callers pass 0.0 to search within m_thickness (1.0).
			if (maximumDistance == 0.0)
			{
				maximumDistance = m_thickness;
			}
			normal = Vector3d.Unset;
			ptOnSurface = Point3d.Unset;
			foreach (var kvp in m_geometryBase)
			{
				if (kvp.Value is Mesh)
				{
					var mesh = kvp.Value as Mesh;
					Point3d pOut;
					Vector3d normalOut;
					var idx = mesh.ClosestPoint(pt, out pOut, out normalOut, maximumDistance);
					// Mesh.ClosestPoint returns -1 when no face lies within maximumDistance, so
					// the next geometry is tried.
					if (idx == -1)
					{
						continue;
					}
					normal = normalOut;
					ptOnSurface = pOut;
					return true;
				}
				else if (kvp.Value is Brep)
				{
					Point3d closestPoint;
					ComponentIndex ci;
					double s, t;
					Vector3d normalOut;
					var br = kvp.Value as Brep;
					if (br.ClosestPoint(pt, out closestPoint, out ci, out s, out t, maximumDistance, out normalOut))
					{
						normal = normalOut;
						ptOnSurface = closestPoint;
						return true;
					}
				}
			}
			return false;
		}

		bool CreateGeometricalRails(List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constraintsWithDirs)
		{
			// 0) Init
			foreach (var tuple in constraintsWithDirs)
			{
				var constraint = tuple.Item1;
				// A null constraint contributes no surfaces. It also makes both pairs it belongs
				// to skip rail building below.
				if (constraint == null)
				{
					continue;
				}
				// Thickness is pushed into the constraint before its surfaces are copied, so the
				// dictionary holds the updated geometry.
				constraint.UpdateSurfaceThickness(m_thickness);
				foreach (var kvp in constraint.Surfaces)
				{
					m_geometryBase[kvp.Key] = kvp.Value;
				}
			}
			// textureSignNormal stays false, so every BuildLacesPieces call flips signNormal.
			// Starting from -1, the pairs receive +1, -1, +1 … in order, counting pairs that yield
			// no curves too.
			var textureSignNormal = false;
			var signNormal = -1.0;
			// 1) Closest points on constraint surfaces
			for (int iCnstr = 0; iCnstr < constraintsWithDirs.Count - 1; iCnstr++)
			{
				var tupleCnstr0 = constraintsWithDirs[iCnstr];
				var tupleCnstr1 = constraintsWithDirs[iCnstr + 1];
				var constraint0 = tupleCnstr0.Item1;
				var constraint1 = tupleCnstr1.Item1;
				var p0 = tupleCnstr0.Item2;
				var p1 = tupleCnstr1.Item2;

				if (constraint0 != null && constraint1 != null)
				{
					// The same Inside position maps to gateway 0 when leaving the first constraint
					// but to gateway 1 when entering the second.
					int exitIdx0 = p0 == LacesConstraint.EPosition.Inside ? 0 : 1;
					int exitIdx1 = p1 == LacesConstraint.EPosition.Inside ? 1 : 0;

					Curve[] curves0;
					Line[] directions0;
					Plane[] planes0;
					constraint0.GetGateway(out curves0, out directions0, out planes0);
					Curve[] curves1;
					Line[] directions1;
					Plane[] planes1;
					constraint1.GetGateway(out curves1, out directions1, out planes1);

					Point3d ptOnSrf0;
					Vector3d normal0;
					constraint0.GetPointOnSurfaces(exitIdx0, out ptOnSrf0, out normal0);
					Point3d ptOnSrf1;
					Vector3d normal1;
					constraint1.GetPointOnSurfaces(exitIdx1, out ptOnSrf1, out normal1);

					var firstPlane = Plane.Unset;
					List<Plane> angledPlanes = new List<Plane>();

					List<Tuple<Point3d, Vector3d>> startSamples = null;
					List<Tuple<Point3d, Vector3d>> endSamples = null;
					// Tunnel pairs get a single cutting plane from the best loop connection.
					// ptOnSrf1 is replaced by the chosen end loop point, and angledPlanes stays
					// empty.
					if (constraint0 is LacesTunnel || constraint1 is LacesTunnel)
					{
						firstPlane = FindTunnelIntersections(constraint0, constraint1, exitIdx0, exitIdx1, out ptOnSrf1, out startSamples, out endSamples);
					}
					else
					{
						Vector3d angleNormal0;
						// Both surface points are re-read at gateway index 1, replacing the exit
						// and entry points fetched above. The earlier normals stay in use for the
						// plane's Y axis.
						constraint0.GetPointOnSurfaces(1, out ptOnSrf0, out angleNormal0);
						Vector3d angleNormal1;
						constraint1.GetPointOnSurfaces(1, out ptOnSrf1, out angleNormal1);
						var applyAngles = false;
						if (RhinoMath.ToDegrees(Math.Abs(Vector3d.VectorAngle(angleNormal0, angleNormal1))) > m_limitDegreeAngle)
						{
							applyAngles = true;
						}

						// Flips normal1 when it opposes normal0, so their average below does not
						// cancel toward zero.
						if (Vector3d.Multiply(normal0, normal1) < 0)
						{
							normal1 = -normal1;
						}
						var pln0X = ptOnSrf1 - ptOnSrf0;
						var pln0Y = 0.5 * (normal0 + normal1);
						pln0X.Unitize();
						pln0Y.Unitize();
						// The plane contains the chord from the first surface point to the second
						// and the averaged normal, so its cut follows the surfaces between the two
						// points.
						firstPlane = new Plane(ptOnSrf0, pln0X, pln0Y);

						// test angles
						if (applyAngles)
						{
							// Rotations are about the chord (plane X axis). Example with 16 steps:
							// 22.5°, 45°, … 337.5°; i = 8 gives the same plane with flipped
							// orientation.
							int numAngleStep = m_numAngleStep;
							var step = 2 * Math.PI / numAngleStep;
							for (int i = 1; i < numAngleStep; i++)
							{
								var pI = firstPlane;
								pI.Rotate(i * step, firstPlane.XAxis);
								angledPlanes.Add(pI);
							}
						}
						else
						{
							// When the normals are close, the single alternative uses their half
							// difference as Y instead of their average.
							pln0Y = 0.5 * (normal0 - normal1);
							pln0Y.Unitize();
							angledPlanes.Add(new Plane(ptOnSrf0, pln0X, pln0Y));
						}
					}

					// Candidates are ranked by GetTotalLength, and an empty result scores
					// double.MaxValue. A candidate replaces the current choice only when strictly
					// shorter, so on ties the earlier plane is kept.
					var intersectionCurves = FindCurveIntersections(firstPlane, ptOnSrf1);
					if (angledPlanes.Count > 0)
					{
						double bestL = GetTotalLength(intersectionCurves);
						for (int i = 0; i < angledPlanes.Count; i++)
						{
							var l = FindCurveIntersections(angledPlanes[i], ptOnSrf1);
							var bestLinter = GetTotalLength(l);
							if (bestL > bestLinter)
							{
								intersectionCurves = l;
								bestL = bestLinter;
							}
						}
					}
					// Called even for an empty curve list, so the sign still alternates while no
					// piece is created.
					BuildLacesPieces(intersectionCurves, constraintsWithDirs, iCnstr, textureSignNormal, ref signNormal, startSamples, endSamples);
				}
			}

			// 2) Align planes between consecutive pieces to avoid skew
			FixSamplesTorsions();

			// 3) Find intersections between laces pieces
			FindPiecesIntersections();
			return true;
		}
		/// <summary>
		/// Scores a curve set as the sum of curve lengths plus the gaps between each curve's end
		/// and the next curve's start. Example: lengths 10 and 5 with a 0.3 gap give 15.3. An empty
		/// list returns double.MaxValue, so it loses every comparison.
		/// </summary>
		double GetTotalLength(List<Curve> piecesCurves)
		{
			if (piecesCurves.Count == 0)
			{
				return double.MaxValue;
			}
			double sum = 0;
			for (int i = 0; i < piecesCurves.Count; i++)
			{
				var currentCurve = piecesCurves[i];
				sum += currentCurve.GetLength();
				if (i > 0)
				{
					var lastCurve = piecesCurves[i - 1];
					sum += lastCurve.PointAtEnd.DistanceTo(currentCurve.PointAtStart);
				}
			}
			return sum;
		}

		/// <summary>
		/// Turns the chosen curves for pair iCnstr into one LacePiece appended to m_pieces. Each
		/// curve is sampled at about SampleStep spacing and each sample point is projected onto the
		/// geometry for a normal. Tunnel ends are replaced by gateway-aligned samples plus loop
		/// samples, eyelet ends get one extra sample, and the piece's start and end planes are then
		/// set.
		/// </summary>
		void BuildLacesPieces(List<Curve> piecesCurves, List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constraintsWithDirs, int iCnstr, bool textureSignNormal, ref double signNormal, List<Tuple<Point3d, Vector3d>> startSamples, List<Tuple<Point3d, Vector3d>> endSamples)
		{
			var sampleStep = SampleStep;
			var laceFoldable = m_laceFoldable;
			var tupleCnstr0 = constraintsWithDirs[iCnstr];
			var tupleCnstr1 = constraintsWithDirs[iCnstr + 1];
			var constraint0 = tupleCnstr0.Item1;
			var constraint1 = tupleCnstr1.Item1;

			var p0 = tupleCnstr0.Item2;
			var p1 = tupleCnstr1.Item2;
			if (!textureSignNormal)
			{
				// Flips the shared sign before the empty check, so the alternation advances even
				// when no piece results.
				signNormal = -signNormal;
			}

			if (piecesCurves.Count > 0)
			{
				int exitIdx = p0 == LacesConstraint.EPosition.Inside ? 0 : 1;
				int enterIdx = p1 == LacesConstraint.EPosition.Inside ? 1 : 0;

				Curve[] curves0;
				Line[] directions0;
				Plane[] planes0;
				constraint0.GetGateway(out curves0, out directions0, out planes0);
				Curve[] curves1;
				Line[] directions1;
				Plane[] planes1;
				constraint1.GetGateway(out curves1, out directions1, out planes1);

				var exitPoint = directions0[exitIdx].From;
				var enterPoint = directions1[enterIdx].From;

				Point3d constraintSamplePoint;
				Vector3d normal0;
				constraint0.GetPointOnSurfaces(exitIdx, out constraintSamplePoint, out normal0);
				Point3d constraintSamplePointEnter;
				Vector3d normal1;
				constraint1.GetPointOnSurfaces(enterIdx, out constraintSamplePointEnter, out normal1);

				if (Vector3d.Multiply(normal0, normal1) < 0.0)
				{
					normal1 = -normal1;
				}

				// The piece is registered before sampling, so the samples added below belong to
				// the stored instance.
				var lacePiece = new LacePiece(tupleCnstr0, tupleCnstr1, piecesCurves);
				m_pieces.Add(lacePiece);
				lacePiece.SignNormal = signNormal;

				for (int iCrv = 0; iCrv < piecesCurves.Count; iCrv++)
				{
					var itCrv = piecesCurves[iCrv];
					// Rounds the segment count with +0.49 then truncation. Example: length 12 with
					// step 5 gives 2.4 + 0.49 = 2.89, so 2 segments; DivideByCount with ends
					// included then returns 3 parameters.
					int pointCount = (int)(itCrv.GetLength() / sampleStep + .49);
					pointCount = Math.Max(pointCount, 1);
					double[] t = itCrv.DivideByCount(pointCount, true);
					if (t != null)
					{
						for (int i = 0; i < t.Length; i++)
						{
							var pt = itCrv.PointAt(t[i]);
							Vector3d normal;
							Point3d ptOnSurface;
							// A point is kept only when a surface lies within m_thickness and it
							// is more than 0.2 * SampleStep (1.0 by default) from the previous
							// sample's location. The plane origin stays on the cut curve rather
							// than the projected point.
							if (GetPointOnGeometry(pt, 0.0, out normal, out ptOnSurface)
								&& (lacePiece.Samples.Count == 0 || lacePiece.Samples.Last().Location.DistanceTo(pt) > (0.2 * sampleStep)))
							{
								normal.Unitize();
								var dir = itCrv.TangentAt(t[i]);
								dir.Unitize();
								var sampleInfo = new LacesSampleInfo();
								sampleInfo.Param_t = t[i];
								Plane plane = new Plane(pt, dir, normal);
								// The first kept sample at a tunnel start is replaced by a
								// gateway-based plane: its X is the gateway Z (negated for Inside)
								// and its Y is the gateway X. The loop points from
								// FindTunnelIntersections follow it. Index 0 is skipped because
								// that loop point is the gateway point already represented.
								if ((lacePiece.Samples.Count == 0) && (constraint0 is LacesTunnel))
								{
									if (p0 == LacesConstraint.EPosition.Outside)
									{
										sampleInfo.Plane = new Plane(planes0[exitIdx].Origin, planes0[exitIdx].ZAxis, planes0[exitIdx].XAxis);
									}
									else
									{
										sampleInfo.Plane = new Plane(planes0[exitIdx].Origin, -planes0[exitIdx].ZAxis, planes0[exitIdx].XAxis);
									}
									if (laceFoldable)
									{
										// Uses StartFoldedAngle as it stands during sampling; the
										// tunnel offset step further down assigns it afterwards.
										sampleInfo.FoldAngle = signNormal * lacePiece.StartFoldedAngle;
									}
									lacePiece.Samples.Add(sampleInfo);

									for (int j = 1; j < startSamples.Count; j++)
									{
										Vector3d normalj;
										if (GetPointOnGeometry(startSamples[j].Item1, 0.0, out normalj, out ptOnSurface))
										{
											var sampleInfoj = new LacesSampleInfo();
											sampleInfoj.Plane = new Plane(startSamples[j].Item1, startSamples[j].Item2, normalj);
											sampleInfoj.Param_t = t[i];
											lacePiece.Samples.Add(sampleInfoj);
										}
									}

								}
								else if (((i == t.Length - 1) && (iCrv == piecesCurves.Count - 1)) && (constraint1 is LacesTunnel))
								{
									for (int j = endSamples.Count - 1; j >= 1; j--)
									{
										Vector3d normalj;
										if (GetPointOnGeometry(endSamples[j].Item1, 0.0, out normalj, out ptOnSurface))
										{
											var sampleInfoj = new LacesSampleInfo();
											sampleInfoj.Plane = new Plane(endSamples[j].Item1, -endSamples[j].Item2, normalj);
											sampleInfoj.Param_t = t[i];
											lacePiece.Samples.Add(sampleInfoj);
										}
									}
									if (p1 == LacesConstraint.EPosition.Outside)
									{
										sampleInfo.Plane = new Plane(planes1[enterIdx].Origin, planes1[enterIdx].ZAxis, planes1[enterIdx].XAxis);
									}
									else
									{
										sampleInfo.Plane = new Plane(planes1[enterIdx].Origin, -planes1[enterIdx].ZAxis, planes1[enterIdx].XAxis);
									}

									if (laceFoldable)
									{
										sampleInfo.FoldAngle = signNormal * lacePiece.EndFoldedAngle;
									}
									lacePiece.Samples.Add(sampleInfo);
								}
								else
								{
									sampleInfo.Plane = plane;
									lacePiece.Samples.Add(sampleInfo);
								}
							}
							// For each curve's first parameter at an eyelet start, adds a sample
							// at distance w along the curve, where w is the eyelet curve's
							// bounding-box max X. The sample is added only within 4w of the exit
							// point and only when it projects onto a surface. The bounding-box
							// corner variable is reused as the unused projected-point output.
							if ((i == 0) && (constraint0 is LacesEyelet))
							{
								var b = (constraint0 as LacesEyelet).Curve2d.GetBoundingBox(false);
								Point3d max = b.Max;
								double w = max.X;
								Point3d eyeletPt = itCrv.PointAtLength(w);
								Vector3d eyeletNormal;
								if (exitPoint.DistanceTo(eyeletPt) < 4 * w)
								{
									if (GetPointOnGeometry(eyeletPt, 0.0, out eyeletNormal, out max))
									{
										eyeletNormal.Unitize();
										double p;
										itCrv.ClosestPoint(eyeletPt, out p);
										var dir = itCrv.TangentAt(p);
										dir.Unitize();
										var sampleInfo = new LacesSampleInfo();
										sampleInfo.Plane = new Plane(eyeletPt, dir, eyeletNormal);
										sampleInfo.Param_t = p;
										lacePiece.Samples.Add(sampleInfo);
									}

								}

							}
							// Mirror of the start case, measured back from the curve end. The
							// sample is inserted before the last one so the entry sample stays
							// last, which requires at least one sample to exist already.
							if ((i == t.Length - 1) && (constraint1 is LacesEyelet))
							{
								var b = (constraint1 as LacesEyelet).Curve2d.GetBoundingBox(false);
								Point3d max = b.Max;
								double w = max.X;
								Point3d eyeletPt = itCrv.PointAtLength(itCrv.GetLength() - w);
								Vector3d eyeletNormal;
								if (eyeletPt.DistanceTo(enterPoint) < 4 * w)
								{
									if (GetPointOnGeometry(eyeletPt, 0.0, out eyeletNormal, out max))
									{
										eyeletNormal.Unitize();
										double p;
										itCrv.ClosestPoint(eyeletPt, out p);
										var dir = itCrv.TangentAt(p);
										dir.Unitize();
										var sampleInfo = new LacesSampleInfo();
										sampleInfo.Plane = new Plane(eyeletPt, dir, eyeletNormal);
										sampleInfo.Param_t = p;
										lacePiece.Samples.Insert(lacePiece.Samples.Count - 1, sampleInfo);
									}
								}
							}

						}

						// Make first and last sample transversal to constraint
						var startPlane = lacePiece.Samples[0].Plane;
						// These plane updates run after each curve, so the values left after the
						// final curve are kept. For an eyelet start, the plane sits at the gateway
						// line start with X along the surface normal, then shifts half of
						// m_thickness (0.5) back along that X.
						if (constraint0 is LacesEyelet)
						{
							startPlane = new Plane(exitPoint, normal0, Vector3d.CrossProduct(startPlane.ZAxis, normal0));
							// Offset
							startPlane.Translate(-0.5 * m_thickness * startPlane.XAxis);
						}
						else if (constraint0 is LacesTunnel)
						{
							var tnl = constraint0 as LacesTunnel;
							// Only when the tunnel is wider than half the ribbon thickness.
							// Example: radius 1.5 and ribbon thickness 1.0 shift the origin 1.0
							// against Y, and the fold is -signNormal * 30° (-π/6 when signNormal
							// is +1).
							if ((m_thicknessRibbon / 2.0) < tnl.Radius)
							{
								var offsetDir = tnl.Radius - m_thicknessRibbon / 2;
								startPlane.Origin -= offsetDir * startPlane.YAxis;
								lacePiece.StartFoldedAngle = -signNormal * Rhino.RhinoMath.ToRadians(30);
								if (laceFoldable)
								{
									lacePiece.Samples[0].FoldAngle = lacePiece.StartFoldedAngle;
								}
							}
						}

						lacePiece.StartPlane = startPlane;

						var endPlane = lacePiece.Samples[lacePiece.Samples.Count - 1].Plane;

						// After a tunnel start, the end-plane orientation below is chosen as if
						// the piece began Outside.
						if (constraint0 is LacesTunnel)
						{
							p0 = LacesConstraint.EPosition.Outside;
						}
						// The eyelet end plane uses the gateway index 1 normal, flipped when the
						// start is Outside and again when the start and end positions differ. It
						// is then shifted half of m_thickness forward along its X, the opposite
						// direction to the start offset.
						if (constraint1 is LacesEyelet)
						{
							Vector3d outNormal1;
							Vector3d outNormal0;
							constraint0.GetPointOnSurfaces(1, out constraintSamplePoint, out outNormal0);
							constraint1.GetPointOnSurfaces(1, out constraintSamplePointEnter, out outNormal1);
							if (p0 == LacesConstraint.EPosition.Outside)
							{
								outNormal1 = -outNormal1;
							}
							if (p0 == p1)
							{
								endPlane = new Plane(enterPoint, outNormal1, Vector3d.CrossProduct(endPlane.ZAxis, outNormal1));
							}
							else
							{
								endPlane = new Plane(enterPoint, -outNormal1, Vector3d.CrossProduct(endPlane.ZAxis, -outNormal1));
							}
							// Offset
							endPlane.Translate(0.5 * m_thickness * endPlane.XAxis);
						}
						else if (constraint1 is LacesTunnel)
						{
							var tnl = constraint1 as LacesTunnel;
							if ((m_thicknessRibbon / 2.0) < tnl.Radius)
							{
								var offsetDir = tnl.Radius - m_thicknessRibbon / 2;
								endPlane.Origin -= offsetDir * endPlane.YAxis;
								lacePiece.EndFoldedAngle = -signNormal * Rhino.RhinoMath.ToRadians(30);
								if (laceFoldable)
								{
									lacePiece.Samples.Last().FoldAngle = lacePiece.EndFoldedAngle;
								}
							}
						}

						lacePiece.EndPlane = endPlane;
					}
				}
			}
		}


		/// <summary>
		/// Cuts each collected geometry with the plane and keeps only the stretch running from the
		/// plane origin to ptOnSrf1. Each cut curve is split where it comes within 1.0 of either
		/// endpoint, and cut curves near neither endpoint are dropped. The pieces are joined, and
		/// the part lying between the two endpoint parameters is kept. The result is ordered by
		/// each curve's midpoint position along the straight chord.
		/// </summary>
		List<Curve> FindCurveIntersections(Plane plane, Point3d ptOnSrf1)
		{
			var ptOnSrf0 = plane.Origin;
			// Intersection curves are filtered by a straight segment
			var straightSegment = new Line(ptOnSrf0, ptOnSrf1);
			var xVec = plane.XAxis;
			var yVec = plane.YAxis;
			var tolerance = 1.0;
			List<Curve> iterCurves = new List<Curve>();
			foreach (var kvp in m_geometryBase)
			{
				if (kvp.Value is Mesh)
				{
					var mesh = (Mesh)kvp.Value;
					var polylines = Intersection.MeshPlane(mesh, plane);
					foreach (var polyline in polylines)
					{
						var polylineCurve = new PolylineCurve(polyline);
						List<double> parameters = new List<double>();
						double t;
						// A parameter is kept only when the closest point lies within 1.0 of the
						// endpoint, so the split happens only where the cut passes the constraint.
						if (polylineCurve.ClosestPoint(ptOnSrf0, out t))
						{
							var ptOnRail0 = polylineCurve.PointAt(t);
							if (ptOnSrf0.DistanceTo(ptOnRail0) < tolerance)
							{
								parameters.Add(t);
							}
						}
						double t1;
						if (polylineCurve.ClosestPoint(ptOnSrf1, out t1))
						{
							var ptOnRail1 = polylineCurve.PointAt(t1);
							if (ptOnSrf1.DistanceTo(ptOnRail1) < tolerance)
							{
								parameters.Add(t1);
							}
						}
						if (parameters.Count > 0)
						{
							var splittedCurvesT = polylineCurve.Split(parameters);
							if (splittedCurvesT == null || splittedCurvesT.Length == 0)
							{
								continue;
							}
							iterCurves.AddRange(splittedCurvesT);
						}
					}
				}
				else if (kvp.Value is Brep)
				{
					Curve[] curves;
					Point3d[] points;
					var brep = (Brep)kvp.Value;
					// Brep cuts use a fixed 0.01 intersection tolerance.
					if (Intersection.BrepPlane(brep, plane, 0.01, out curves, out points))
					{
						foreach (var curveT in curves)
						{
							List<double> parameters = new List<double>();
							double t;
							if (curveT.ClosestPoint(ptOnSrf0, out t))
							{
								var ptOnRail0 = curveT.PointAt(t);
								if (ptOnSrf0.DistanceTo(ptOnRail0) < tolerance)
								{
									parameters.Add(t);
								}
							}
							double t1;
							if (curveT.ClosestPoint(ptOnSrf1, out t1))
							{
								var ptOnRail1 = curveT.PointAt(t1);
								if (ptOnSrf1.DistanceTo(ptOnRail1) < tolerance)
								{
									parameters.Add(t1);
								}
							}
							if (parameters.Count > 0)
							{
								var splittedCurvesT = curveT.Split(parameters);
								if (splittedCurvesT == null || splittedCurvesT.Length == 0)
								{
									continue;
								}
								iterCurves.AddRange(splittedCurvesT);
							}
						}
					}
				}
			}
			List<Curve> intersectionCurves = new List<Curve>();

			var tol = 0.5;
			// Pieces whose ends lie within 0.5 are joined; if nothing joins, the fallback branch
			// filters the unjoined pieces instead.
			var jCurves = Curve.JoinCurves(iterCurves, tol);
			if (jCurves != null && jCurves.Length > 0)
			{
				for (int i = 0; i < jCurves.Length; i++)
				{
					var jc = jCurves[i];
					// Moves the seam of a closed loop onto the longer arc, so the shorter arc
					// between the two points becomes one uninterrupted parameter range.
					if (jc.IsClosed) { ChangeClosedCurveSeam(ref jc, ptOnSrf0, ptOnSrf1); }
					double p0;
					double p1;
					if (jc.ClosestPoint(ptOnSrf0, out p0, 1.0) && jc.ClosestPoint(ptOnSrf1, out p1, 1.0))
					{
						// Reversing puts ptOnSrf0 at the lower parameter, so "between p0 and p1"
						// means the stretch from start point to end point.
						if (p0 > p1)
						{
							jc.Reverse();
							jc.ClosestPoint(ptOnSrf0, out p0, 1.0);
							jc.ClosestPoint(ptOnSrf1, out p1, 1.0);
						}
						var ts = new double[] { p0, p1 };
						var splitted = new List<Curve>(jc.Split(ts));
						for (int j = 0; j < splitted.Count; j++)
						{
							var jS = splitted[j];
							var midPt = jS.PointAtLength(0.5 * jS.GetLength());
							double pm;
							if (jc.ClosestPoint(midPt, out pm, 1.0))
							{
								// Only the split part whose midpoint maps strictly between the two
								// endpoint parameters is kept; the tails beyond the endpoints are
								// dropped.
								if ((p0 < pm) && (pm < p1))
								{
									intersectionCurves.Add(jS);
								}
							}
						}
					}
				}
			}
			else
			{
				// Filter the interior part of iterCurves
				foreach (var crv in iterCurves)
				{
					// Fallback: keeps a piece when its midpoint projects strictly inside the
					// chord. It is reversed if it starts against the plane X axis, and kept only
					// if its mid tangent then points along X.
					var m = crv.PointAtLength(0.5 * crv.GetLength());
					var x = straightSegment.ClosestParameter(m);
					if (x > 0 && x < 1)
					{
						var tangent0 = crv.TangentAtStart;
						double ptmCrv;
						crv.ClosestPoint(m, out ptmCrv);
						var tangentM = crv.TangentAt(ptmCrv);
						if (Vector3d.Multiply(tangent0, xVec) < 0)
						{
							crv.Reverse();
							tangentM = -tangentM;
						}
						if (Vector3d.Multiply(tangentM, xVec) > 0)
						{
							intersectionCurves.Add(crv);
						}
					}

				}
			}
			// Sorting by midpoint chord parameter puts the curves in travel order from the first
			// constraint to the second.
			intersectionCurves.Sort(
						(Curve a, Curve b) =>
						{
							var pma = a.PointAtLength(0.5 * a.GetLength());
							var pmb = b.PointAtLength(0.5 * b.GetLength());
							var mla = straightSegment.ClosestParameter(pma);
							var mlb = straightSegment.ClosestParameter(pmb);
							return mla.CompareTo(mlb);
						});
			return intersectionCurves;
		}

		/// <summary>
		/// Moves a closed curve's seam to the parameter midpoint of the longer arc between the
		/// points. If the interval arc is longer, that is its mid; otherwise it is the mid of the
		/// wrapped complement. Example on domain [0,10] with the points at 2 and 5: 5 + (5 + 2) / 2
		/// = 8.5. With the points at 6 and 9: 9 + (1 + 6) / 2 = 12.5, which wraps to 2.5.
		/// </summary>
		void ChangeClosedCurveSeam(ref Curve jc, Point3d pt0, Point3d pt1)
		{
			double p0;
			double p1;
			if (jc.ClosestPoint(pt0, out p0, 1) && jc.ClosestPoint(pt1, out p1, 1))
			{
				var length = jc.GetLength();
				Interval jcCurveInterParam = new Interval(p0, p1);
				if (p1 < p0)
				{
					jcCurveInterParam = new Interval(p1, p0);
				}
				var length0 = jc.GetLength(jcCurveInterParam);
				var lengthR = length - length0;
				var paramChg = 0.0;
				if (length0 > lengthR)
				{
					paramChg = jcCurveInterParam.Mid;
				}
				else
				{
					var t1i = jcCurveInterParam.Max + (jc.Domain.Max - jcCurveInterParam.Max + jcCurveInterParam.Min - jc.Domain.Min) / 2;
					paramChg = t1i < jc.Domain.Max ? t1i : (t1i - jc.Domain.Max + jc.Domain.Min);
				}
				jc.ChangeClosedCurveSeam(paramChg);
			}
		}

		// Finds the plane joining the loop leaving the first constraint to the loop entering the second one.
		private Plane FindTunnelIntersections(LacesConstraint constraint0, LacesConstraint constraint1, int exitIdx0, int enterIdx1, out Point3d endStraight, out List<Tuple<Point3d, Vector3d>> startSamples, out List<Tuple<Point3d, Vector3d>> endSamples)
		{
			// Both sample lists are left null unless a loop pair is chosen; BuildLacesPieces reads
			// them only for tunnel ends.
			startSamples = null;
			endSamples = null;
			Curve[] curves0;
			Line[] directions0;
			Plane[] planes0;
			constraint0.GetGateway(out curves0, out directions0, out planes0);
			Curve[] curves1;
			Line[] directions1;
			Plane[] planes1;
			constraint1.GetGateway(out curves1, out directions1, out planes1);
			Point3d ptOnSrf0;
			Vector3d normal0;
			constraint0.GetPointOnSurfaces(exitIdx0, out ptOnSrf0, out normal0);
			Point3d ptOnSrf1;
			Vector3d normal1;
			constraint1.GetPointOnSurfaces(enterIdx1, out ptOnSrf1, out normal1);
			if (Vector3d.Multiply(normal0, normal1) < 0)
			{
				normal1 = -normal1;
			}
			// Each local plane has X along the gateway direction and Y across it on the surface,
			// so Y tells which side the other constraint lies on.
			var normalX0 = Vector3d.CrossProduct(normal0, directions0[exitIdx0].Direction);
			var normalX1 = Vector3d.CrossProduct(normal1, directions1[enterIdx1].Direction);
			var pln0 = new Plane(ptOnSrf0, directions0[exitIdx0].Direction, normalX0);
			var pln1 = new Plane(ptOnSrf1, directions1[enterIdx1].Direction, normalX1);

			Point3d ptOnPln0;
			// The sign of the other point's local Y picks the side toward which each loop bends.
			pln0.RemapToPlaneSpace(ptOnSrf1, out ptOnPln0);
			Point3d ptOnPln1;
			pln1.RemapToPlaneSpace(ptOnSrf0, out ptOnPln1);

			// Eight steps of π/8 sweep a half circle in 9 points, turning the direction from along
			// the gateway to the reverse.
			int numAngleStep = 8;
			var step = Math.PI / numAngleStep;

			double radiusEnterExit = m_laceLoopRadiusFactor * m_dimRibbon;
			double orientEnter = ptOnPln0.Y > 0 ? 1 : -1;
			// The circle touches the gateway point: at startAngle the offset (0, orient·r) +
			// r·(cos, sin) is (0, 0), and its tangent is the plane X. With the default radius 1.2
			// the loop ends 2.4 to the side.
			Point2d circleCenterPt0 = new Point2d(0.0, orientEnter * radiusEnterExit);
			var startAngle = -orientEnter * Math.PI / 2;

			List<Tuple<Point3d, Vector3d>> start = new List<Tuple<Point3d, Vector3d>>();

			if (constraint0 is LacesTunnel)
			{
				for (int i = 0; i <= numAngleStep; i++)
				{
					var angleI = startAngle + orientEnter * step * i;
					var pt = pln0.PointAt(circleCenterPt0.X + radiusEnterExit * Math.Cos(angleI), circleCenterPt0.Y + radiusEnterExit * Math.Sin(angleI));
					var dir = orientEnter * (pln0.PointAt(-Math.Sin(angleI), Math.Cos(angleI)) - pln0.Origin);
					dir.Unitize();
					var line = new Line(pt, dir);
					start.Add(new Tuple<Point3d, Vector3d>(pt, line.Direction));
				}
			}
			else
			{
				// A non-tunnel end is a single point with a zero direction, which scores as zero
				// angle in the pairing below.
				start.Add(new Tuple<Point3d, Vector3d>(ptOnSrf0, Vector3d.Zero));
			}

			double orientExit = ptOnPln1.Y > 0 ? 1 : -1;
			Point2d circleCenterPt1 = new Point2d(0.0, orientExit * radiusEnterExit);
			var startAngle1 = -orientExit * Math.PI / 2;

			List<Tuple<Point3d, Vector3d>> end = new List<Tuple<Point3d, Vector3d>>();
			if (constraint1 is LacesTunnel)
			{
				for (int i = 0; i <= numAngleStep; i++)
				{
					var angleI = startAngle1 + orientExit * step * i;
					var pt = pln1.PointAt(circleCenterPt1.X + radiusEnterExit * Math.Cos(angleI), circleCenterPt1.Y + radiusEnterExit * Math.Sin(angleI));
					var dir = orientExit * (pln1.PointAt(-Math.Sin(angleI), Math.Cos(angleI)) - pln1.Origin);
					dir.Unitize();
					var line = new Line(pt, dir);
					end.Add(new Tuple<Point3d, Vector3d>(pt, line.Direction));
				}
			}
			else
			{
				end.Add(new Tuple<Point3d, Vector3d>(ptOnSrf1, Vector3d.Zero));
			}

			// Picks the start/end loop points whose tangents best match the straight chord between
			// them, scored by sqrt(a0² + a1²). Example: a0 = 0.3 and a1 = 0.4 give 0.5. Ties keep
			// the first pair found.
			var toJoin = new Tuple<int, int>(-1, -1);
			var dtMin = double.MaxValue;
			for (int i = 0; i < start.Count; i++)
			{
				var ptOnRail0 = start[i];
				for (int j = 0; j < end.Count; j++)
				{
					var ptOnRail1 = end[j];
					var dir = ptOnRail1.Item1 - ptOnRail0.Item1;
					dir.Unitize();
					var a0 = 0.0;
					var a1 = 0.0;
					if (ptOnRail0.Item2 != Vector3d.Zero)
					{
						a0 = Vector3d.VectorAngle(ptOnRail0.Item2, dir);
					}
					if (ptOnRail1.Item2 != Vector3d.Zero)
					{
						a1 = Vector3d.VectorAngle(ptOnRail1.Item2, -dir);
					}
					var t1 = Math.Sqrt(a0 * a0 + a1 * a1);
					if (t1 < dtMin)
					{
						dtMin = t1;
						toJoin = new Tuple<int, int>(i, j);
					}

				}
			}
			var firstPlane = Plane.Unset;
			endStraight = Point3d.Unset;
			if (toJoin.Item1 != -1)
			{
				var startPt = start[toJoin.Item1].Item1;
				var endPt = end[toJoin.Item2].Item1;
				endStraight = endPt;
				startSamples = new List<Tuple<Point3d, Vector3d>>();
				endSamples = new List<Tuple<Point3d, Vector3d>>();
				// The sample lists hold the loop points before the chosen ones, so the chosen
				// points themselves start the straight stretch.
				for (int i = 0; i < toJoin.Item1; i++)
				{
					startSamples.Add(start[i]);
				}
				for (int j = 0; j < toJoin.Item2; j++)
				{
					endSamples.Add(end[j]);
				}
				Vector3d normalStart;
				Vector3d normalEnd;
				Point3d ptOnSrf;
				// Normals are read without checking the result; a miss leaves that normal Unset.
				GetPointOnGeometry(startPt, 0.0, out normalStart, out ptOnSrf);
				GetPointOnGeometry(endPt, 0.0, out normalEnd, out ptOnSrf);
				var pln0X = endPt - startPt;
				var pln0Y = 0.5 * (normalStart + normalEnd);
				pln0X.Unitize();
				pln0Y.Unitize();
				firstPlane = new Plane(startPt, pln0X, pln0Y);
			}
			return firstPlane;
		}

		/// <summary>
		/// Makes consecutive pieces in list order meet with matching Y axes. It averages the
		/// previous end Y and the next start Y, flipping the second first if they oppose, and gives
		/// the next piece the average with the original sign restored. The Plane constructor
		/// orthogonalizes the new Y against each plane's X axis.
		/// </summary>
		void FixSamplesTorsions()
		{
			for (int i = 1; i < m_pieces.Count; i++)
			{
				var prevPiece = m_pieces[i - 1];
				var nextPiece = m_pieces[i];
				var pl0 = prevPiece.EndPlane;
				var pl1 = nextPiece.StartPlane;
				var v0 = pl0.YAxis;
				var v1 = pl1.YAxis;
				var sign = 1.0;
				if (Vector3d.Multiply(v0, v1) < 0)
				{
					sign = -1.0;
					v1 = -v1;
				}
				var yVec = 0.5 * (v0 + v1);
				yVec.Unitize();
				prevPiece.EndPlane = new Plane(pl0.Origin, pl0.XAxis, yVec);
				nextPiece.StartPlane = new Plane(pl1.Origin, pl1.XAxis, sign * yVec);
			}
		}

		// Find intersections between non-adjacent pieces
		void FindPiecesIntersections()
		{
			// Starting j at i + 2 skips adjacent pieces. Crossing search uses m_thickness as the
			// tolerance and half of it for overlaps. Only point events are stored, at the position
			// on the first piece's curve, one tuple per event.
			for (int i = 0; i < m_pieces.Count - 1; i++)
			{
				var firstPiece = m_pieces[i];
				for (int j = i + 2; j < m_pieces.Count; j++)
				{
					var secondPiece = m_pieces[j];
					foreach (var curveI in firstPiece.Curves)
					{
						foreach (var curveJ in secondPiece.Curves)
						{
							var int2Pieces = Intersection.CurveCurve(curveI, curveJ, m_thickness, 0.5 * m_thickness);
							if (int2Pieces != null)
							{
								foreach (var intEvent in int2Pieces)
								{
									if (intEvent.IsPoint)
									{
										m_piecesIntersections.Add(new Tuple<LacePiece, LacePiece, Point3d>(firstPiece, secondPiece, intEvent.PointA));
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates an extremity only for a first piece starting Outside or a last piece ending
		/// Outside; otherwise the field keeps its previous value. A single piece can supply both
		/// ends. Returns true in every case.
		/// </summary>
		public bool BuildExtremities()
		{
			var endType = LacesExtremityType;
			// First piece
			if (m_pieces.Count > 0 && m_pieces[0].StartPosition == LacesConstraint.EPosition.Outside)
			{
				// Build extremity 0
				var constraint0 = m_pieces[0].StartConstraint;
				m_lacesExtr0 = new LacesExtremity();
				m_lacesExtr0.Shrink = m_pieces[0].StartShrink;
				var plane0 = m_pieces[0].StartPlane;
				m_lacesExtr0.Build(isStart: true, constraint0, plane0, LacesExtremityType, true);
			}
			if (m_pieces.Count > 0 && m_pieces[m_pieces.Count - 1].EndPosition == LacesConstraint.EPosition.Outside)
			{
				var constraint1 = m_pieces[m_pieces.Count - 1].EndConstraint;
				m_lacesExtr1 = new LacesExtremity();
				m_lacesExtr1.Shrink = m_pieces[m_pieces.Count - 1].EndShrink;
				m_lacesExtr1.Build(isStart: false, constraint1, m_pieces[m_pieces.Count - 1].EndPlane, LacesExtremityType, true);
			}
			return true;
		}

		/// <summary>
		/// Builds a plain ribbon mesh with three vertices per sample: a centre point shifted along
		/// the plane Y, and two points at plus and minus m_dimRibbon along the plane Z, swapped
		/// when SignNormal is negative. Pieces append their vertices separately and share none.
		/// </summary>
		public Rhino.Geometry.Mesh CreateRibbon()
		{
			var ribbon = new Mesh();
			foreach (var piece in m_pieces)
			{
				var samples = piece.Samples;
				var cnstrIn = piece.StartConstraint;
				var cnstrOut = piece.EndConstraint;
				double[] offsets = new double[samples.Count];
				double offBase = (piece.StartPosition == LacesConstraint.EPosition.Outside ? 1.0 : -1.0);
				// When a piece starts and ends on the same side, the offset is interpolated from
				// offBase to its opposite by the fraction of accumulated distance. Example with
				// thickness 1 and an Outside start: centre shift +0.5 at the first sample down to
				// -0.5 at the last.
				if (piece.StartPosition == piece.EndPosition)
				{
					var totalLength = 0.0;
					for (int i = 0; i < samples.Count - 1; i++)
					{
						offsets[i] = totalLength;
						var dist = samples[i].Location.DistanceTo(samples[i + 1].Location);
						totalLength += dist;
					}
					offsets[samples.Count - 1] = totalLength;
					var offTarget = offBase > 0 ? -1.0 : 1.0;
					for (int i = 0; i < offsets.Length; i++)
					{
						double tDist = offsets[i] / totalLength;
						offsets[i] = LacePiece.Interpolate(offBase, offTarget, tDist, false);
					}
				}
				else
				{
					for (int i = 0; i < offsets.Length; i++)
					{
						offsets[i] = offBase;
					}
				}

				int baseIdx = ribbon.Vertices.Count;
				for (int i = 0; i < samples.Count; i++)
				{
					var pln = samples[i].Plane;

					var offset = offsets[i] * m_thickness / 2.0;
					var srfPt = pln.PointAt(0.0, offset, 0.0);
					var facePt0 = pln.PointAt(0.0, offset, piece.SignNormal * m_dimRibbon);
					var facePt1 = pln.PointAt(0.0, offset, -piece.SignNormal * m_dimRibbon);
					ribbon.Vertices.Add(srfPt);
					ribbon.Vertices.Add(facePt0);
					ribbon.Vertices.Add(facePt1);
				}
				for (int i = 0; i < samples.Count - 1; i++)
				{
					int idx0 = 3 * i + baseIdx;
					int idx1 = 3 * (i + 1) + baseIdx;
					// Two quads per segment: the first spans the centre and +Z edges, and the
					// second spans the centre and -Z edges with reversed winding. A piece with one
					// sample adds no faces.
					ribbon.Faces.AddFace(idx0, idx1, idx1 + 1, idx0 + 1);
					ribbon.Faces.AddFace(idx1, idx0, idx0 + 2, idx1 + 2);
				}

			}
			return ribbon;
		}

		// To call only once per mesh
		void RepositionMeshTexture(Mesh mesh, ref float dy, float space = 0.01f)
		{
			float deltaV = 0.0f;
			for (int i = 0; i < mesh.TextureCoordinates.Count; i++)
			{
				var pt = mesh.TextureCoordinates[i];
				deltaV = Math.Max(deltaV, pt.Y);
				mesh.TextureCoordinates.SetTextureCoordinate(i, pt.X, pt.Y + dy);
			}
			dy += (deltaV + space);
		}

		/// <summary>
		/// Builds one mesh per piece using its shrinks and the crossing offsets, with texture bands
		/// stacked per mesh. It can also add meshes for the stretches inside constraints, and can
		/// join everything into one mesh.
		/// </summary>
		public Rhino.Geometry.Mesh[] CreateLacePieces(Lace lace, bool piecesInConstraints, bool joinPieces)
		{
			PolylineCurve polyline = null;
			if (lace != null && lace.Section != null)
			{
				polyline = lace.GetSectionPolyline(1.0);
				var scale = lace.Thickness;
			}
			List<Mesh> lacePiecesMeshes = new List<Mesh>();
			bool addDy = true;
			float dy = 0.0f;
			foreach (var piece in m_pieces)
			{
				var samples = piece.Samples;

				// The section polyline stays null when the lace or its section is null.
				piece.UpdateShrinks(polyline);
				double[] dUs;
				double[] dVs;
				piece.GetOffsets(m_piecesIntersections, out dUs, out dVs);
				LacePieceBuilder pieceBuilder = new LacePieceBuilder(m_thickness, samples);
				// Use pre-computed planes
				// Align tunnel extremities on the intersection plane and the second gateway
				pieceBuilder.SetExtremityPlanes(piece.StartPlane, piece.EndPlane);
				var m = pieceBuilder.Build(lace, dUs, dVs, piece.SignNormal);

				if (m != null)
				{
					lacePiecesMeshes.Add(m);

					if (addDy)
					{
						RepositionMeshTexture(m, ref dy);
					}
				}
				if (piecesInConstraints)
				{
					// The first piece also meshes its start constraint; every piece meshes its end
					// constraint, so a constraint shared by neighbouring pieces is meshed once.
					if (piece == m_pieces[0])
					{
						var m0 = BuildPieceInConstraint(lace, piece, false);
						if (m0 != null)
						{
							lacePiecesMeshes.Add(m0);
						}
					}
					var m1 = BuildPieceInConstraint(lace, piece, true);
					if (m1 != null)
					{
						lacePiecesMeshes.Add(m1);
					}
				}
			}
			if (joinPieces)
			{
				var joinedPieces = new Mesh();
				foreach (var part in lacePiecesMeshes)
				{
					joinedPieces.Append(part);
				}
				// If the joined mesh is invalid, the separate meshes are returned instead.
				if (joinedPieces.IsValid)
				{
					return new Mesh[] { joinedPieces };
				}
			}
			return lacePiecesMeshes.ToArray();
		}

		/// <summary>
		/// Meshes the stretch of a piece that runs through its start or end constraint. Points
		/// along the constraint's piece curve are projected onto the geometry, and each sample
		/// copies the piece's shrink and the fold angle of the piece's neighbouring end sample. It
		/// returns null when there is no curve, the division fails or no point projects.
		/// </summary>
		Mesh BuildPieceInConstraint(Lace lace, LacePiece piece, bool end = true)
		{
			var constraint = end ? piece.EndConstraint : piece.StartConstraint;
			var c2d = constraint.GetPieceCurve();
			if (c2d == null)
			{
				return null;
			}
			var samples = new List<LacesSampleInfo>();
			// Constant shrink on start and end pieces
			var shrink = end ? piece.EndShrink : piece.StartShrink;
			var refSample = end ? piece.Samples.Last() : piece.Samples[0];
			var sampleStep = SampleStep;
			if (constraint is LacesTunnel && ((LacesTunnel)constraint).IsCurved)
			{
				// Curved tunnels are sampled four times as densely, so 1.25 with the default step.
				sampleStep = sampleStep / 4.0;
			}
			// Truncates rather than rounds. Example: length 12 with step 5 gives 2, so d = 6 and
			// DivideByLength yields parameters at 0, 6 and 12.
			int pointCount = (int)(c2d.GetLength() / sampleStep);
			pointCount = Math.Max(pointCount, 1);
			// Surface is projected on normal direction projection 
			var dist = m_dimRibbon + m_thickness;
			var d = c2d.GetLength() / pointCount;
			List<double> pr = new List<double>();
			if (pointCount == 1)
			{
				pr.Add(c2d.Domain.Min);
				pr.Add(c2d.Domain.Max);
			}
			else
			{
				double[] t = c2d.DivideByLength(d, true);
				if (t == null)
				{
					return null;
				}
				pr = new List<double>(t);
				if (pr.Count > 0)
				{
					var max = c2d.PointAt(pr.Last());
					// Adds the curve end when the last division point falls more than 0.1 short of
					// it.
					if (max.DistanceTo(c2d.PointAtEnd) > 0.1)
					{
						pr.Add(c2d.Domain.Max);
					}
				}
			}

			for (int i = 0; i < pr.Count; i++)
			{
				var t = pr[i];
				var pt = c2d.PointAt(t);
				var dir = c2d.TangentAt(t);
				Vector3d normal;
				Point3d ptOnSurface;
				if (GetPointOnGeometry(pt, dist, out normal, out ptOnSurface))
				{
					var sampleInfo = new LacesSampleInfo();
					sampleInfo.Plane = new Plane(ptOnSurface, dir, normal);
					sampleInfo.Param_t = t;
					sampleInfo.Shrink = shrink;
					sampleInfo.FoldAngle = refSample.FoldAngle;
					samples.Add(sampleInfo);
				}
			}

			var dUs = new double[pr.Count];
			var dVs = new double[pr.Count];
			for (int i = 0; i < pr.Count; i++)
			{
				// Sets constant offsets of U = 1 and V = 0 for every parameter, so the constraint
				// stretch gets no crossing offsets.
				dUs[i] = 1.0;
				dVs[i] = 0.0;
			}
			if (samples.Count == 0)
			{
				return null;
			}
			var pieceBuilder = new LacePieceBuilder(m_thickness, samples);
			// The samples list is non-empty here, since an empty one returns null above.
			if (samples[0].FoldAngle != 0.0)
			{
				// A folded reference sample shifts the builder's base offset to 0.5.
				pieceBuilder.BaseOffset = 0.5;
			}
			return pieceBuilder.Build(lace, dUs, dVs, 1.0, true);
		}
	}
}
