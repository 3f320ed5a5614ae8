/*
 * Runs an interactive gumball drag that moves chosen grips of one curve and reshapes a mesh to
 * follow. A mouse down with no gumball part active asks the display conduit to pick one. Each
 * mouse move then updates the gumball and applies the resulting Transform to the original edit
 * points. It pushes the moved points into the curve's grips and writes the rebuilt curve back
 * under the same id. Next it places each handle in a frame along the curve and re-solves the
 * deformer. Dynamic draw shows the edit points as a dotted polyline and the deformed mesh as
 * wires. MoveGumball starts the loop.
 */
using Callavo;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Gumball;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GaltaLio
{
    class GetEditGumballXform : GetTransform
    {
        /// <summary>
        /// Id of the document object whose grips are edited; it is looked up again on every mouse
        /// move because the object gets replaced.
        /// </summary>
        Guid m_source = Guid.Empty;

        const int PointSize = 3;
        readonly GumballDisplayConduit m_dc;
        RhinoDoc m_doc;
        LaplacianDeformer m_solver;
        /// <summary>
        /// Original grip positions, indexed like the grips; never changed here, so each move
        /// transforms from the starting shape.
        /// </summary>
        List<Point3d> m_editPoints;
        /// <summary>
        /// Indices into both m_editPoints and the curve's grips; only these points move.
        /// </summary>
        HashSet<int> m_selectedIndices;
        /// <summary>
        /// Copy of the edit points that is updated at the selected indices and read by
        /// OnDynamicDraw.
        /// </summary>
        List<Point3d> m_transformedPoints;

        Vector3d m_fixedAxis;
        /// <summary>
        /// Key is the vertex index handed to the solver as a pick. Item1 is a curve parameter and
        /// Item2 holds local coordinates in the frame from ProfileDeformerUtils.GetPlaneAt.
        /// </summary>
        Dictionary<int, Tuple<double, Point3d>> m_handlePositions;
        /// <summary>
        /// Face indices removed from each solver result.
        /// </summary>
        List<int> m_fillHoleFaces;
        Mesh m_outMesh;

        public GetEditGumballXform(
            GumballDisplayConduit dc,
            RhinoDoc doc,
            Guid source,
            Dictionary<int, Tuple<double, Point3d>> handlePositions,
            Vector3d fixedAxis,
            LaplacianDeformer solver,
            List<int> fillHoleFaces,
            List<Point3d> editPoints,
            HashSet<int> selectedIndices)
        {
            m_doc = doc;
            m_dc = dc;
            m_source = source;
            m_solver = solver;
            m_editPoints = editPoints;
            m_selectedIndices = selectedIndices;
            m_handlePositions = handlePositions;
            m_fillHoleFaces = fillHoleFaces;
            // A new list, so writes for drawing never alter m_editPoints.
            m_transformedPoints = new List<Point3d>(m_editPoints);
            m_fixedAxis = fixedAxis;
        }

        public override Transform CalculateTransform(RhinoViewport viewport, Point3d point)
        {
            // Override the default implementation, which would use the Gumball
            // PreTransform and CurrentTransform. InRelocate is set if the user
            // pressed the alt key during a transformation, which lets the user
            // reset the handle position. In this case we need to use PreTransform.
            if (m_dc.InRelocate)
                return m_dc.PreTransform;

            // Otherwise use the TotalTransform, which uses both PreTransform
            // and CurrentTransform.
            return m_dc.TotalTransform;
        }

        public Mesh OutMesh
        {
            get
            {
                return m_outMesh;
            }
        }

        protected override void OnMouseDown(GetPointMouseEventArgs e)
        {
            // Picking is skipped while a gumball part is already active from an earlier press.
            if (m_dc.PickResult.Mode != GumballMode.None)
                return;
            m_dc.PickResult.SetToDefault();

            var pick = new PickContext()
            {
                View = e.Viewport.ParentView,
                PickStyle = PickStyle.PointPick
            };

            // The pick transform, frustum line and clipping planes all describe the ray under the
            // cursor and are set before PickGumball reads the context.
            var xform = e.Viewport.GetPickTransform(e.WindowPoint);
            pick.SetPickTransform(xform);


            Line line;
            e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out line);
            pick.PickLine = line;
            pick.UpdateClippingPlanes();

            m_dc.PickGumball(pick, this);
        }

        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            // Dragging only does work after OnMouseDown picked a gumball part.
            if (m_dc.PickResult.Mode == GumballMode.None)
                return;
            m_dc.CheckShiftAndControlKeys();
            Line frustumLine;
            if (!e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out frustumLine))
            {
                // Line.Unset is passed on when the viewport cannot give a frustum line.
                frustumLine = Line.Unset;
            }
            bool update = m_dc.UpdateGumball(e.Point, frustumLine);
            if (update)
            {
                // The base handler runs only when the gumball changed; it refreshes Transform
                // through CalculateTransform above.
                base.OnMouseMove(e);
            }

            // pass transform to edit points and solve the deformer
            if (m_selectedIndices.Count > 0)
            {
                var obj = m_doc.Objects.Find(m_source);
                if (obj == null)
                    return;
                // Grips must be on for GetGrips to return them; they are switched off again below.
                obj.GripsOn = true;
                var grips = obj.GetGrips();
                foreach (var i in m_selectedIndices)
                {
                    var editPoint = m_editPoints[i];
                    // Transform is applied to the original point rather than the last moved one,
                    // so repeated moves do not compound.
                    var moveTo = Transform * editPoint;
                    grips[i].Move(moveTo);
                    m_transformedPoints[i] = moveTo;
                }
                // GripUpdate builds a new object from the moved grips. For a curve, its geometry
                // replaces the source under the same id, the extra object is deleted, and obj is
                // re-found so it holds the new curve.
                var removingGripobj = m_doc.Objects.GripUpdate(obj, false);
                if (removingGripobj != null && removingGripobj.Geometry is Curve)
                {
                    removingGripobj.GripsOn = false;
                    m_doc.Objects.Replace(m_source, removingGripobj.Geometry as Curve);
                    m_doc.Objects.Delete(removingGripobj);
                    obj = m_doc.Objects.Find(m_source);
                }
                obj.GripsOn = false;

                // deform mesh
                if (m_solver != null)
                {
                    var profileCrv = obj.Geometry as Curve;

                    List<Point3d> handles = new List<Point3d>(m_handlePositions.Count);
                    List<int> picks = new List<int>(m_handlePositions.Count);
                    Vector3d fixedAxis = m_fixedAxis;
                    // Each handle's local coordinates become a world point: frame origin plus X, Y
                    // and Z times the axes of the frame at parameter Item1. That point is paired
                    // with its vertex index.
                    foreach (var handlePosition in m_handlePositions)
                    {
                        Plane plane = ProfileDeformerUtils.GetPlaneAt(profileCrv, fixedAxis, handlePosition.Value.Item1);
                        Point3d pointOnPlane = plane.PointAt(
                            handlePosition.Value.Item2.X,
                            handlePosition.Value.Item2.Y,
                            handlePosition.Value.Item2.Z);
                        handles.Add(pointOnPlane);
                        picks.Add(handlePosition.Key);
                    }
                    // The result is kept in m_outMesh, drawn by OnDynamicDraw and exposed through
                    // OutMesh.
                    m_solver.Deform(handles, picks, out m_outMesh);

                    // remove hole face
                    if (m_outMesh != null && m_fillHoleFaces.Count > 0)
                        m_outMesh.Faces.DeleteFaces(m_fillHoleFaces);
                }
            }
        }

        // Add overriding OnDynamicDraw to properly draw our Gumball
        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            // Selected points use the selection colour and the others black. The dotted segments
            // join consecutive points only, with no closing segment.
            for (int i = 0; i < m_transformedPoints.Count; ++i)
            {
                var point = m_transformedPoints[i];
                var pointColor = m_selectedIndices.Contains(i) ? ApplicationSettings.AppearanceSettings.SelectedObjectColor : Color.Black;
                e.Display.DrawPoint(point, PointStyle.X, PointSize, pointColor);
                if (i < m_transformedPoints.Count - 1)
                    e.Display.DrawDottedLine(point, m_transformedPoints[i + 1], Color.Black);
            }
            if (m_solver != null)
            {
                if (m_outMesh != null)
                    e.Display.DrawMeshWires(m_outMesh, System.Drawing.Color.Black);
            }
            base.OnDynamicDraw(e);
        }

        public GetResult MoveGumball()
        {
            // A pre-transform already held by the conduit is loaded first, so the first draw
            // matches the gumball.
            if (m_dc.PreTransform != Transform.Identity)
            {
                HaveTransform = true;
                Transform = m_dc.PreTransform;
            }
            SetBasePoint(m_dc.BaseGumball.Frame.Plane.Origin, false);
            // Get(true) keeps handling mouse events until the user finishes or cancels, and
            // returns that result.
            var rc = Get(true); // Will call OnDynamicDraw above
            return rc;
        }
    }
}
