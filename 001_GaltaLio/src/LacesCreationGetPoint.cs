/*
 * Runs an interactive point pick in which the user clicks the gateway arrows of the lace
 * constraints to build an ordered path of constraint ends. Each gateway line becomes a short
 * arrow, drawn red for a constraint's first line and blue for its other lines, and a camera ray
 * through the cursor is tested against these arrows. OnMouseDown records the constraint and end
 * that were hit, and a caller reads them through SelectedConstraint after Get returns and appends
 * them to ConstraintsSchema. OnDynamicDraw repeats the same hit test for hovering and draws a
 * wireframe preview of the lace, built from the current schema plus the hovered end.
 */
using Callavo;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using Rhino.Commands;
using System.Drawing;
using Eto.Forms;
using Rhino.UI.Gumball;

namespace GaltaLio
{
    /// <summary>
    /// Custom Get point to visualize available contraints for the laces flow
    /// </summary>
    public class LacesCreationGetPoint : GetPoint
    {
        /// <summary>
        /// Line corrsponding to the arrow to know which extremity of the component is selected
        /// </summary>
        Dictionary<Line, LacesConstraint> m_constraints;

        /// <summary>
        /// Selected contraints for the lace path
        /// </summary>
        public Tuple<LacesConstraint, LacesConstraint.EPosition> SelectedConstraint => new Tuple<LacesConstraint, LacesConstraint.EPosition>(m_constraintIntersection, m_constraintPosition);

        /// <summary>
        /// Laces object currently chosen
        /// </summary>
        LacesObjects m_lacesObjects;

        /// <summary>
        /// Chosen constraint under the mouse cursor
        /// </summary>
        LacesConstraint m_constraintIntersection;

        /// <summary>
        /// Chosed extreity of the constraint under the mouse cursor
        /// </summary>
        LacesConstraint.EPosition m_constraintPosition = LacesConstraint.EPosition.Unset;

        /// <summary>
        /// Final constraints path
        /// </summary>
        public List<Tuple<LacesConstraint, LacesConstraint.EPosition>> ConstraintsSchema => m_constraintsSchema;

        /// <summary>
        /// List of final constraint path
        /// </summary>
        List<Tuple<LacesConstraint, LacesConstraint.EPosition>> m_constraintsSchema = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>();

        /// <summary>
        /// Size used to draw the arrow at the center of the constraint to indicate which face we are choosing
        /// </summary>
        double m_directionSize = 7.5;

        /// <summary>
        /// Caches one arrow per gateway line, keyed by the arrow so it maps back to its constraint.
        /// A null lacesObjects leaves the map empty, and both overrides then skip all their work.
        /// </summary>
        public LacesCreationGetPoint(LacesObjects lacesObjects, LaceCreationData data)
        {
            m_data = data;
            m_lacesObjects = lacesObjects;

            m_constraints = new Dictionary<Line, LacesConstraint>();
            if (m_lacesObjects != null)
            {
                List<LacesConstraint> constraints = m_lacesObjects.LacesConstraints;
                foreach (var constraint in constraints)
                {
                    Curve[] curves;
                    Rhino.Geometry.Line[] lines;
                    Plane[] planes;
                    constraint.GetGateway(out curves, out lines, out planes);
                    if (lines != null)
                    {
                        foreach (var l in lines)
                        {
                            Vector3d v = l.Direction;
                            v.Unitize();
                            // The arrow starts where the gateway line starts and is
                            // m_directionSize long, whatever the line's length; a gateway line
                            // from (0,0,0) to (20,0,0) gives an arrow ending at (7.5,0,0).
                            var ll = new Line(l.From, m_directionSize * v);

                            // Line is a value type compared by its end points, so two gateway
                            // lines that produce the same arrow keep only the later constraint.
                            m_constraints[ll] = constraint;
                        }
                    }
                }
            }
        }

        #region OVERRIDES
        protected override void OnMouseDown(GetPointMouseEventArgs e)
        {
            // Projecting the picked world point back to the screen and asking ClientToWorld for
            // that pixel gives the view ray through the cursor, which is then tested against every
            // arrow.
            Point2d screenPt = e.Viewport.WorldToClient(e.Point);
            var camLine = e.Viewport.ClientToWorld(new Point2d(screenPt.X, screenPt.Y));
            if (m_lacesObjects != null)
            {
                // Each click starts from no selection, so a click that hits no arrow leaves
                // SelectedConstraint with a null constraint, and AskLacesSchema ignores that.
                m_constraintIntersection = null;
                m_constraintPosition = LacesConstraint.EPosition.Outside;
                List<LacesConstraint> constraints = m_lacesObjects.LacesConstraints;
                foreach (var constraint in constraints)
                {
                    Curve[] curves;
                    Rhino.Geometry.Line[] lines;
                    Plane[] planes;
                    constraint.GetGateway(out curves, out lines, out planes);
                    if (lines != null)
                    {
                        for (int i = 0; i < lines.Length; i++)
                        {
                            var l = lines[i];
                            Vector3d v = l.Direction;
                            v.Unitize();
                            var ll = new Line(l.From, m_directionSize * v);
                            bool intersect = false;
                            double a, b;
                            // With finite segments turned off, the camera ray counts as an
                            // infinite line. A hit needs the closest points to lie within the 1.0
                            // tolerance and the arrow parameter b to lie between 0 and 1, that is,
                            // on the drawn arrow itself.
                            if (Rhino.Geometry.Intersect.Intersection.LineLine(camLine, ll, out a, out b, 1.0, false) && b >= 0.0 && b <= 1.0)
                            {
                                intersect = true;
                            }

                            if (intersect)
                            {
                                m_constraintIntersection = constraint;
                                // Gateway line 0 maps to the Outside end and every other line to
                                // Inside; this must match the red and blue arrow colours drawn in the
                                // preview.
                                m_constraintPosition = i == 0 ? LacesConstraint.EPosition.Outside : LacesConstraint.EPosition.Inside;
                                // The break ends the search only within this constraint's lines;
                                // the outer loop goes on, so when arrows of several constraints
                                // lie under the cursor the last one in LacesConstraints wins.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creation settings that are read on every redraw to get the preview's profile, width,
        /// thickness, supports and piece options.
        /// </summary>
        LaceCreationData m_data;

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            // Same cursor ray as in OnMouseDown, rebuilt from the current point on each redraw.
            Point2d screenPt = e.Viewport.WorldToClient(e.CurrentPoint);
            var camLine = e.Viewport.ClientToWorld(new Point2d(screenPt.X, screenPt.Y));

            if (m_lacesObjects != null)
            {
                // Unlike the mouse-down state, hover starts at Unset, so a miss adds no hovered
                // segment to the preview.
                LacesConstraint tmpConstraintIntersection = null;
                LacesConstraint.EPosition tmpConstraintPosition = LacesConstraint.EPosition.Unset;

                List<LacesConstraint> constraints = m_lacesObjects.LacesConstraints;
                foreach (var constraint in constraints)
                {
                    Curve[] curves;
                    Rhino.Geometry.Line[] lines;
                    Plane[] planes;
                    constraint.GetGateway(out curves, out lines, out planes);
                    if (curves != null)
                    {
                        foreach (var c in curves)
                        {
                            // The gateway curves of every constraint are drawn yellow on each
                            // frame, so the targets stay visible.
                            e.Display.DrawCurve(c, Color.Yellow, 3);
                        }
                    }
                    if (lines != null)
                    {
                        for (int i = 0; i < lines.Length; i++)
                        {
                            var l = lines[i];
                            Vector3d v = l.Direction;
                            v.Unitize();
                            var ll = new Line(l.From, m_directionSize * v);

                            bool intersect = false;
                            double a, b;
                            if (Rhino.Geometry.Intersect.Intersection.LineLine(camLine, ll, out a, out b, 1.0, false) && b >= 0.0 && b <= 1.0)
                            {
                                // On a hit, the ray itself and the point where it meets the arrow
                                // are drawn as feedback.
                                e.Display.DrawLine(camLine, Color.Black, 1);
                                e.Display.DrawPoint(ll.PointAt(b));
                                intersect = true;
                            }

                            if (intersect)
                            {
                                // There is no break here, so every arrow is still drawn; the last
                                // hit line of the last hit constraint becomes the hovered end.
                                tmpConstraintIntersection = constraint;
                                tmpConstraintPosition = i == 0 ? LacesConstraint.EPosition.Outside : LacesConstraint.EPosition.Inside;
                                // A hovered arrow turns yellow; otherwise red marks the Outside end
                                // and blue the Inside end.
                                e.Display.DrawArrow(ll, Color.Yellow, 20, 0);
                            }
                            else
                            {
                                if (i == 0)
                                    e.Display.DrawArrow(ll, Color.Red, 20, 0);
                                else
                                    e.Display.DrawArrow(ll, Color.Blue, 20, 0);
                            }
                        }
                    }
                }

                // The preview is built only once at least one constraint exists.
                if (m_lacesObjects.LacesConstraints.Count >= 1)
                {
                    var laceProfile = LacesUtils.GetLace(m_data);
                    var thicknessLaces = m_data.ThicknessLaces;


                    // Use all current schema and intersection schema for preview
                    var schemaBuilder = new LacesSchemaBuilder(m_data.Width, thicknessLaces, laceProfile.IsProfileFoldable);

                    // Alternate Schema
                    var tmpSchema = new List<Tuple<LacesConstraint, LacesConstraint.EPosition>>(ConstraintsSchema);
                    // The preview works on a copy, so hovering never changes ConstraintsSchema
                    // itself.
                    if (tmpConstraintIntersection != null)
                    {
                        var t = new Tuple<LacesConstraint, LacesConstraint.EPosition>(tmpConstraintIntersection, tmpConstraintPosition);

                        // The hovered end is appended only when its constraint differs (by !=)
                        // from the last schema entry's constraint; for a schema that ends with
                        // constraint A, hovering A's other arrow shows the schema unchanged.
                        if (tmpSchema.Count == 0 || t.Item1 != tmpSchema[tmpSchema.Count - 1].Item1)
                        {
                            tmpSchema.Add(t);
                        }
                    }

                    // Rails are built first, along the chosen supports, and the pieces are then
                    // made from the profile; pieces that come back null are skipped when drawing.
                    schemaBuilder.CreateRails(tmpSchema, m_data.Supports);

                    var curPieces = schemaBuilder.CreateLacePieces(laceProfile, m_data.PiecesInContraints, m_data.JointPieces);
                    foreach (var piece in curPieces)
                    {
                        if (piece != null)
                        {
                            e.Display.DrawMeshWires(piece, Color.Black, 2);
                        }
                    }
                }
            }
        }
        #endregion Overrides
    }
}
