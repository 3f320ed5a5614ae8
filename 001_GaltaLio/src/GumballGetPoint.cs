/*
 * Drives an interactive gumball edit of selected edit points on a source curve, with a local undo
 * stack. ShowGumball builds the gumball around the selected points and must run before
 * MoveGumball, which creates the display conduit that MoveGumball uses. MoveGumball loops over
 * GetEditGumballXform drags; each accepted drag transforms the selected entries of EditPoints,
 * rebuilds the curve through grip updating, swaps in any deformed mesh and pushes a LocalUndo.
 * UndoEditPoints pops that stack, restores points, grips and frame, and re-runs the deformer from
 * the handle positions. The undo stack and SplitMeshDrawData are held by reference, so changes
 * here are seen by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Gumball;

namespace GaltaLio
{
    class GumballGetPoint : GetPoint
    {
        #region members
        /// <summary>
        /// Id of the curve whose grips are edited; it is looked up in the document on each use
        /// rather than holding the object.
        /// </summary>
        Guid m_sourceId = Guid.Empty;

        /// <summary>
        /// Shared with the caller: pushes and pops here change the caller's stack.
        /// </summary>
        Stack<LocalUndo> m_localUndos;
        GumballDisplayConduit m_gumballConduit;
        GumballObject m_baseGumball;
        GumballAppearanceSettings m_gumballAppearance;

        /// <summary>
        /// Indexed like the source object's grips, so entry i is written to grips[i] when the curve
        /// is rebuilt.
        /// </summary>
        List<Point3d> m_editPoints = new List<Point3d>();
        HashSet<int> m_selectedIndices = new HashSet<int>();
        public HashSet<int> SelectedIndices
        {
            get
            {
                // A null set reads as a fresh empty set, so loops over it do nothing; that set is
                // not stored, so additions to it are lost.
                if (m_selectedIndices == null)
                    return new HashSet<int>();

                return m_selectedIndices;
            }
            set
            {
                m_selectedIndices = value;
            }
        }
        SplitMeshDrawData m_data;
        RhinoDoc m_doc;
        public List<Point3d> EditPoints
        {
            get
            {
                return m_editPoints;
            }
            set
            {
                m_editPoints = value;
            }
        }
        #endregion

        #region constructor
        internal GumballGetPoint(Guid source, RhinoDoc doc,
            Stack<LocalUndo> localUndos,
            SplitMeshDrawData splitMeshData
            )
        {
            m_sourceId = source;
            m_doc = doc;
            m_localUndos = localUndos;
            m_data = splitMeshData;
            FullFrameRedrawDuringGet = true;
            // Object and ortho snap are off for this get, while the global Osnap setting below is
            // switched on.
            PermitObjectSnap(false);
            PermitOrthoSnap(false);
            SetCommandPrompt("Move gumball");
            AcceptNothing(true);
            AcceptUndo(true);

            // Enabled osnap to allow potential use from parent EditSelectedPole
            Rhino.ApplicationSettings.ModelAidSettings.Osnap = true;
            Rhino.ApplicationSettings.ModelAidSettings.GridSnap = false;

            // Deselects every object and redraws so the view starts with no selected objects.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
        }
        #endregion

        internal void ShowGumball()
        {
            m_baseGumball = new GumballObject();
            // Starts empty and grows around each selected point; e.g. points (0,0,0) and (2,1,0)
            // give a box from (0,0,0) to (2,1,0), which the gumball is set from.
            BoundingBox boundingBoxForSelectedPoints =BoundingBox.Empty;
            foreach(int index in m_selectedIndices)
            {
                Point3d p = m_editPoints[index];
                boundingBoxForSelectedPoints.Union(p);
            }

            m_baseGumball.SetFromBoundingBox(boundingBoxForSelectedPoints);
            m_gumballConduit = new GumballDisplayConduit();
            m_gumballConduit.SetBaseGumball(m_baseGumball, m_gumballAppearance);
            m_gumballConduit.Enabled = true;
        }

        internal void MoveGumball(Guid meshId, Guid profileCrvId, Dictionary<int, Tuple<double, Point3d>> handlePositions, Vector3d fixedAxis, Callavo.LaplacianDeformer deformer, List<int> fillHoleFaces)
        {
            // Each pass runs one drag; the loop ends on a result other than Success, or on any get
            // result other than Point or an Undo with a non-empty stack.
            while (true)
            {
                m_gumballConduit.SetBaseGumball(m_baseGumball, m_gumballAppearance);
                m_gumballConduit.Enabled = true;
                m_doc.Views.Redraw();

                var gumballComputation = new GetEditGumballXform(m_gumballConduit, m_doc, profileCrvId, handlePositions, fixedAxis, deformer, fillHoleFaces, m_editPoints, SelectedIndices);
                // An identity pre-transform gets the plain prompt without Enter being accepted;
                // otherwise Enter is accepted to finish.
                if (m_gumballConduit.PreTransform == Transform.Identity)
                    gumballComputation.SetCommandPrompt("Drag gumball");
                else
                {
                    gumballComputation.AcceptNothing(true);
                    gumballComputation.SetCommandPrompt("Drag gumball. Press Enter when done");
                }
                gumballComputation.AcceptUndo(true);
                gumballComputation.MoveGumball();
                m_gumballConduit.Enabled = false;

                var rc = gumballComputation.CommandResult();
                // A cancelled or failed get still writes the current edit points of the selection
                // to the grips and rebuilds the curve before leaving the loop.
                if (rc != Rhino.Commands.Result.Success)
                {
                    // Update all realtime grips
                    var source = m_doc.Objects.Find(m_sourceId);
                    source.GripsOn = true;

                    var grips = source.GetGrips();
                    foreach(var index in SelectedIndices)
                    {
                        Point3d p = m_editPoints[index];
                        grips[index].Move(p);
                    }

                    // GripUpdate with false yields a separate object holding the rebuilt geometry;
                    // its curve is copied into the source id and that object deleted, so one curve
                    // remains under the original id.
                    var replacement = m_doc.Objects.GripUpdate(source, false);
                    if (replacement != null && replacement.Geometry is Curve)
                    {
                        replacement.GripsOn = false;
                        m_doc.Objects.Replace(m_sourceId, replacement.Geometry as Curve);
                        m_doc.Objects.Delete(replacement);
                    }
                    source.GripsOn = false;
                    break;
                }

                var e = gumballComputation.Result();
                if (e == GetResult.Undo && m_localUndos.Count > 0)
                {
                    UndoEditPoints(deformer, handlePositions, fillHoleFaces, meshId);
                }
                else if (e == GetResult.Point)
                {
                    // While the gumball is being relocated, the total transform is not committed
                    // as the pre-transform.
                    if (!m_gumballConduit.InRelocate)
                    {
                        Transform gumballXform = m_gumballConduit.TotalTransform;
                        m_gumballConduit.PreTransform = gumballXform;
                    }
                    // The undo keeps the frame, the axis and each moved point's old position,
                    // captured before the frame and points are overwritten below.
                    LocalUndo undo = new LocalUndo();
                    undo.Frame = m_baseGumball.Frame;
                    undo.PointsInfo = new List<Tuple<int, Point3d>>();
                    undo.FixedAxis = fixedAxis;



                    // update the gumball's frame to match the conduit
                    var cond = m_gumballConduit.Gumball.Frame;
                    var gumball = m_baseGumball.Frame;
                    gumball.Plane = cond.Plane;
                    gumball.ScaleGripDistance = cond.ScaleGripDistance;
                    m_baseGumball.Frame = gumball;

                    if (SelectedIndices.Count > 0)
                    {
                        foreach (var index in SelectedIndices)
                        {
                            Point3d old = m_editPoints[index];
                            undo.PointsInfo.Add(new Tuple<int, Point3d>(index, old));

                            // Example: a drag that translates by (0,0,5) turns (1,2,3) into
                            // (1,2,8) and records (index, (1,2,3)) for undo.
                            Point3d newP = gumballComputation.Transform * old;
                            m_editPoints[index] = newP;
                        }

                        var source = m_doc.Objects.Find(m_sourceId);




                        // Use grip updating to create replacement geom for the source curve
                        var replacement = m_doc.Objects.GripUpdate(source, false);
                        if (replacement != null && replacement.Geometry is Curve)
                        {
                            replacement.GripsOn = false;
                            m_doc.Objects.Replace(m_sourceId, replacement.Geometry as Curve);
                            m_doc.Objects.Delete(replacement);
                        }

                        // A null OutMesh leaves the mesh object and the draw data unchanged.
                        if (gumballComputation.OutMesh != null)
                        {
                            m_doc.Objects.Replace(meshId, gumballComputation.OutMesh);
                            m_data.SetMesh(gumballComputation.OutMesh);
                        }

                        // only push the undo if we changed something
                        m_localUndos.Push(undo);
                    }
                    m_doc.Views.Redraw();
                    // Reset to identity, so the next pass uses the plain prompt.
                    m_gumballConduit.PreTransform = Transform.Identity;
                }
                else
                {
                    break;
                }
            }
            m_doc.Views.Redraw();
            m_gumballConduit.Enabled = false;
        }


        /// <summary>
        /// Requires a non-empty undo stack, as Pop throws on empty; MoveGumball checks the count
        /// before calling.
        /// </summary>
        internal void UndoEditPoints(Callavo.LaplacianDeformer deformer, Dictionary<int, Tuple<double, Point3d>> handlePositions, List<int> fillHoleFaces, Guid meshObjId)
        {
            var undo = m_localUndos.Pop();
            var source = m_doc.Objects.Find(m_sourceId) as CurveObject;
            source.GripsOn = true;
            var grips = source.GetGrips();
            foreach (var pointInfo in undo.PointsInfo)
            {
                Point3d restorePoint = pointInfo.Item2;
                m_editPoints[pointInfo.Item1] = restorePoint;
                // Edit points and grips are restored together, so the grip update rebuilds the
                // curve at the recorded positions.
                grips[pointInfo.Item1].Move(restorePoint);
            }

            var replacement = m_doc.Objects.GripUpdate(source, false);
            if (replacement != null && replacement.Geometry is Curve)
            {
                replacement.GripsOn = false;
                m_doc.Objects.Replace(m_sourceId, replacement.Geometry as Curve);
                m_doc.Objects.Delete(replacement);
                // Found again so the code below reads the replaced curve rather than the object
                // that was swapped out.
                source = m_doc.Objects.Find(m_sourceId) as CurveObject;
            }
            source.GripsOn = false;

            // Without a deformer, only the curve and the gumball frame are restored.
            if (deformer != null)
            {
                var curve = source.CurveGeometry;
                List<Point3d> movedTargets = new List<Point3d>(handlePositions.Count);
                List<int> indices = new List<int>(handlePositions.Count);
                foreach (KeyValuePair<int, Tuple<double, Point3d>> kv in handlePositions)
                {
                    // Each handle stores a curve parameter and local coordinates: the plane at
                    // that parameter, built with the recorded fixed axis, maps e.g. (1,0,2) to its
                    // origin plus one X axis unit and two normal units.
                    var plane = ProfileDeformerUtils.GetPlaneAt(curve, undo.FixedAxis, kv.Value.Item1);
                    var targetPt = plane.PointAt(kv.Value.Item2.X, kv.Value.Item2.Y, kv.Value.Item2.Z);
                    movedTargets.Add(targetPt);
                    indices.Add(kv.Key);
                }

                Mesh movedMesh;
                deformer.Deform(movedTargets, indices, out movedMesh);
                // Fill-hole faces are removed from the deformed mesh before it replaces the
                // document mesh.
                if (movedMesh != null && fillHoleFaces.Count > 0)
                    movedMesh.Faces.DeleteFaces(fillHoleFaces);
                m_doc.Objects.Replace(meshObjId, movedMesh);
                m_data.SetMesh(movedMesh);
                
            }
            // The frame is restored only if ShowGumball has created a gumball.
            if (m_baseGumball != null)
                m_baseGumball.Frame = undo.Frame;

            m_doc.Views.Redraw();
        }
    }
}
