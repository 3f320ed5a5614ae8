/*
 * Cleans up a curve that is already in the Rhino document and writes the result back over the same
 * object. ReplaceObject runs up to three optional steps in a fixed order: project onto a world
 * plane, rebuild with fewer control points, then swap in a straight line if the curve is close
 * enough to one. Each step reads option fields that the controls from GetUiControl set through
 * PauseAndEdit. Apply and ApplyInverse return null, so all of the work happens in ReplaceObject.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaltaLio
{
    class ProjectCurveAction : AbstractAction
    {
        /// <summary>
        /// The action edits the existing object instead of adding a new one, so ChangeOriginal is
        /// true.
        /// </summary>
        public override Kind ActionKind => Kind.CleanupCurves;
        protected internal override bool ChangeOriginal => true;

        private Plane m_targetPlane = Plane.WorldXY;
        private bool m_project = true;
        private bool m_rebuild = true;
        private bool m_linearize = false;
        private bool m_saveCorners = false;

        /// <summary>
        /// Corner threshold in degrees for RebuildPreservingCorners. It is compared against the
        /// angle between the reversed incoming tangent and the outgoing tangent.
        /// </summary>
        private double m_angle = 60;
      
        /// <summary>
        /// Target spacing in model units between control points when rebuilding.
        /// </summary>
        private double m_rebuildInterval = 35;

        private double m_linearizeTolerance = 0.5;

        /// <summary>
        /// Gap allowed when the rebuilt pieces are joined back together in
        /// RebuildPreservingCorners.
        /// </summary>
        private double m_joinTolerance = 0.5;

        private int m_degree = 3;

        public static Descriptor ThisDesc = new Descriptor()
        {
            Name = "Clean curves",
            Description = "Cleanup curves",
            ActionKind = Kind.CleanupCurves
        };

        public ProjectCurveAction() : base()
        {
            Name = "Clean curves";

        }

        public static AbstractAction Create()
        {
            return new ProjectCurveAction();
        }

        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            return null;
        }

        /// <summary>
        /// Returns false without touching the document if the id has no geometry, the geometry is
        /// not a curve, or the projection fails. Otherwise the curve that came out of the enabled
        /// steps replaces the object.
        /// </summary>
        protected internal override bool ReplaceObject(RhinoDoc doc, ActionObject actObj)
        {
            GeometryBase geo = doc.Objects.FindGeometry(actObj.Id);
            if (geo == null )
                 return false;

            Curve crv = geo as Curve;
            if(crv == null )
                return false;

            if(m_project)
            {
                // Flattens the curve onto the plane through the plane's normal. The curve is
                // transformed in place.
                Transform transform = Transform.PlanarProjection(m_targetPlane);
                if(!crv.Transform(transform))
                    return false;
            }

            if(m_rebuild)
            {
                NurbsCurve original = crv.ToNurbsCurve();
                if(original != null)
                {
                    double originalLength = crv.GetLength();
                    // Average curve length per control point. Example: a curve of length 100 with
                    // 20 points gives 5, which is below 35, so the curve is rebuilt.
                    double originalInterval = originalLength / original.Points.Count;
                    if(originalInterval < m_rebuildInterval)
                    {
                        // Holds a point count, not a spacing. From the example above, 100 / 35 ≈
                        // 2.86 points. Convert.ToInt32 rounds this to 3, while the cast in the
                        // corner-preserving path truncates it to 2.
                        double interval = originalLength / m_rebuildInterval;
                        if(m_saveCorners)
                            crv = RebuildPreservingCorners(original, (int)interval, m_degree, true, m_angle);
                        else
                            crv = original.Rebuild(Convert.ToInt32(interval), m_degree, true) ?? crv;
                    }
                }
            }

            if(m_linearize)
            {
                // Runs last, so the straight-line test measures the projected and rebuilt shape.
                Linearize(ref crv, m_linearizeTolerance);
            }

            return doc.Objects.Replace(actObj.Id, crv);
        }


        /// <summary>
        /// Builds a line between the curve's end points and measures the largest distance between
        /// it and the curve. Only when that distance is under the tolerance is the curve replaced
        /// by the line and true returned.
        /// </summary>
        private bool Linearize(ref Curve crv, double tolerance) 
        {
            Point3d pStart = crv.PointAtStart;
            Point3d pEnd = crv.PointAtEnd;
            Curve linear = new LineCurve(pStart, pEnd);
            double maxPullback;
            Curve.GetDistancesBetweenCurves(crv, linear, tolerance, out maxPullback, out _, out _, out _, out _, out _);
            if(maxPullback < tolerance)
            {
                crv = linear;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects the NURBS control point locations, in order, as a polyline.
        /// </summary>
        private Polyline GetControlPoint(NurbsCurve nurbs)
        {
            Polyline poly = new Polyline();
            for(int i = 0; i< nurbs.Points.Count; i++)
            {
                poly.Add(nurbs.Points[i].Location);
            }
            return poly;
        }

        /// <summary>
        /// Intersects the polyline with the plane and keeps the hit nearest to pt. Returns
        /// Point3d.Unset when there are no intersections.
        /// </summary>
        private Point3d ClosestIntersection(PolylineCurve pl, Plane plane, Point3d pt, double tolerance = 0.01)
        { 
            Rhino.Geometry.Intersect.CurveIntersections events = Rhino.Geometry.Intersect.Intersection.CurvePlane(pl,plane, tolerance);
            Point3d ptIntersection = Point3d.Unset;
            double minDistance = double.MaxValue;
            for (int k = 0; k < events.Count; k++)
            {
                double distance = events[k].PointA.DistanceTo(pt);
                if(distance < minDistance)
                {
                    ptIntersection = events[k].PointA;
                    minDistance = distance;
                }
            }
            return ptIntersection;
        }

        /// <summary>
        /// Builds two planes through pt whose normals are the world X and Y axes mapped by the
        /// target-plane transform. It averages the nearest polyline hit on each. If either plane
        /// misses, it falls back to the closest point on the polyline.
        /// </summary>
        private Point3d ProjectPoint(Point3d pt, PolylineCurve pl)
        {
            Transform transform = Transform.PlaneToPlane(m_targetPlane, Plane.WorldXY);
            Vector3d vecX = transform * Vector3d.XAxis;
            Vector3d vecY = transform * Vector3d.YAxis;
            Plane xPlane = new Plane(pt, vecX);
            Plane yPlane = new Plane(pt, vecY);

            Point3d ptOnPlx = this.ClosestIntersection(pl, xPlane, pt, 0.01);
            Point3d ptOnPly = this.ClosestIntersection(pl, yPlane, pt, 0.01);
            if(ptOnPlx == Point3d.Unset || ptOnPly == Point3d.Unset)
            {
                double t;
                pl.ClosestPoint(pt, out t);
                return pl.PointAt(t);
            }
            return (ptOnPlx + ptOnPly) * 0.5;
        }

        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            return null;
        }

        /// <summary>
        /// Splits the curve at sharp corners, rebuilds each piece on its own, and joins the pieces
        /// again. This keeps the corners from being rounded off. The degree is clamped to 1–11
        /// first.
        /// </summary>
        public Curve RebuildPreservingCorners(Curve curve, int pointCount, int degree, bool preserveTangents, double angleToleranceDegree)
        {
            degree = Math.Max(degree, 1);
            degree = Math.Min(degree, 11);
            double angleTolerance = RhinoMath.ToRadians(angleToleranceDegree);
            List<double> discontinuousParams = new List<double>();
            //Get discontinuity parameters
            double dicontinousParam = curve.Domain.Min;
            double max = curve.Domain.Max;
            // Walks every G1 break from the start of the domain. Each found parameter becomes the
            // start of the next search.
            while (curve.GetNextDiscontinuity(Continuity.G1_continuous, dicontinousParam, max, out dicontinousParam))
            {
                // Tangents are sampled a tiny step either side of the break to get the incoming
                // and outgoing directions.
                Vector3d previous = curve.TangentAt(dicontinousParam - 2.3283064365386963e-09);
                Vector3d next = curve.TangentAt(dicontinousParam + 2.3283064365386963e-09);
                // Reversing the incoming tangent makes a straight continuation read 180° and a
                // full reversal read 0°. With the default of 60°, a 90° turn (angle 90°) is
                // smoothed over, while a hairpin turn sharper than 120° is kept as a split point.
                double angle = Vector3d.VectorAngle(-previous, next);

                //If angle is lesss than the tolerance, we add to the list
                if (angle < angleTolerance)
                {
                    discontinuousParams.Add(dicontinousParam);
                }
            }
            Curve[] pieces = curve.Split(discontinuousParams);
            // Falls back to the whole curve when Split gives nothing, for example when no corners
            // qualified.
            if(pieces == null || pieces.Length == 0)
                pieces = new Curve[] { curve };

            double totalLength = 0;
            foreach(Curve crv in pieces)
                totalLength += crv.GetLength();

            List<NurbsCurve> pieceNurbs = new List<NurbsCurve>();
            foreach(Curve crv in pieces)
            {
                double factor = crv.GetLength() / totalLength;
                // Each piece gets a share of pointCount in proportion to its length, but never
                // fewer than degree + 1. Example: pointCount 10, pieces of length 30 and 70,
                // degree 3 → max(3, 4) = 4 and 7 points.
                int n = Math.Max((int)Math.Round(pointCount * factor), degree + 1);
                var rebuilt = crv.Rebuild(n, degree, true);
                if(rebuilt != null) 
                { 
                    NurbsCurve nurbs = rebuilt.ToNurbsCurve(); 
                    if(nurbs != null) 
                        pieceNurbs.Add(nurbs); 
                } 
            }

            Curve[] joinedCurves = Curve.JoinCurves(pieceNurbs, m_joinTolerance, false);
            // If joining produces nothing, the unmodified input curve is returned. If it produces
            // several curves, only the first is used.
            if(joinedCurves == null || joinedCurves.Length == 0)
                return curve;
            return joinedCurves[0].ToNurbsCurve();
        }


        public override Control GetUiControl(RhinoDoc doc)
        {
            var project = new ToggleButton { Text = "Project".Tr(), Checked = m_project };
            DropDown  projectPlaneCombo =new DropDown();
            projectPlaneCombo.Items.Add("World XY".Tr());
            projectPlaneCombo.Items.Add("World XZ".Tr());
            projectPlaneCombo.Items.Add("World YZ".Tr());
            // Pre-selects the entry matching the current plane. A plane that matches none of the
            // three leaves nothing selected.
            if(m_targetPlane == Plane.WorldXY)
                projectPlaneCombo.SelectedIndex = 0;
            else if(m_targetPlane == Plane.WorldZX)
                projectPlaneCombo.SelectedIndex = 1;

            else if(m_targetPlane == Plane.WorldYZ)
                projectPlaneCombo.SelectedIndex = 2;

            var rebuild = new ToggleButton { Text = "Rebuild".Tr(), Checked = m_rebuild };
            NumericStepper rebuildDensity = new NumericStepper { Value = m_rebuildInterval, DecimalPlaces = 2 };

            var saveCornersBtn = new ToggleButton { Text = "Keep angles".Tr(), Checked = m_saveCorners};
            NumericStepper angle = new NumericStepper { Value = m_angle, DecimalPlaces = 1, MinValue = 0, MaxValue = 360};



            project.CheckedChanged += (s, e) => PauseAndEdit(() => { m_project = project.Checked; });
            projectPlaneCombo.SelectedIndexChanged += (s, e) => PauseAndEdit(() =>
            {
                switch (projectPlaneCombo.SelectedIndex)
                {
                    // Index 0, and any unexpected index, maps to World XY.
                    default:
                        m_targetPlane = Plane.WorldXY;
                        break;

                    case 1:
                        m_targetPlane = Plane.WorldZX;
                        break;

                    case 2:
                        m_targetPlane = Plane.WorldYZ;
                        break;
                }
            });
            rebuild.CheckedChanged += (s, e) => PauseAndEdit(() => { m_rebuild = rebuild.Checked; });
            saveCornersBtn.CheckedChanged += (s, e) => PauseAndEdit(() => { m_saveCorners = saveCornersBtn.Checked; });
            saveCornersBtn.ToolTip = "Keep the angles below the threshold".Tr();
            angle.ValueChanged += (s, e) => PauseAndEdit(() => { m_angle = angle.Value; });
            rebuildDensity.ValueChanged += (s, e) => PauseAndEdit(() => { m_rebuildInterval = rebuildDensity.Value; });

            var linear = new ToggleButton { Text = "Linearize".Tr(), Checked = m_linearize };
            NumericStepper linearTolerance = new NumericStepper { Value = m_linearizeTolerance, DecimalPlaces = 3, MinValue = 0, MaxValue = 15.0 };
            linear.ToolTip = "It replaces the curve with a straight line if the maximum deviation is within the set tolerance".Tr();
            linear.CheckedChanged += (s, e) => PauseAndEdit(() => { m_linearize = linear.Checked; });
            linearTolerance.ValueChanged += (s, e) => PauseAndEdit(() => { m_linearizeTolerance = linearTolerance.Value; });

            var layout = new ModifierLayout();

            layout.Rows.Add(ModifierLayout.CreateRow(project, projectPlaneCombo));
            layout.Rows.Add(ModifierLayout.CreateRow(rebuild, rebuildDensity, saveCornersBtn, angle));
            layout.Rows.Add(ModifierLayout.CreateRow(linear, linearTolerance));
            return layout;
        }
    }
}
