/*
 * Edits the UV coordinates of the mesh parts held in UvStorage through mouse and keyboard input on
 * one Eto Drawable, and draws them. A primary press picks a MouseAction by hit-testing the
 * on-screen gizmo around m_lastCenter, or else starts a selection or warp according to SelStyle.
 * Moves update m_currTransform as a preview. Release writes the change into the UVs inside a
 * UvCommandContainer that PushUndoRecord stores for Undo and Redo. m_offset and m_zoomLevel map
 * between screen pixels and UV space for both input and drawing. DrawOverlay writes m_lastCenter
 * and the button rectangles, so the mouse hit tests rely on the overlay having been drawn at least
 * once.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;

using Rhino.UI;

using Eto.Drawing;
using Eto.Forms;

using Callavo;
using static Callavo.CallavoNative;
using Rhino.FileIO;
using static Callavo.Log;

using Font = Eto.Drawing.Font;
using Matrix = Eto.Drawing.Matrix;
using Point = Eto.Drawing.Point;

namespace GaltaLio
{
    /// <summary>
    /// Each edit command is built with the UvStorage list itself, and the same list is read by
    /// drawing, selection and the mesh write-back methods further down.
    /// </summary>
    class UvInteractionController
    {

        #region consts
        /// <summary>
        /// Gizmo sizes in screen pixels: a press within 25 px of m_lastCenter starts a move, and
        /// within 45 px a rotation. The diameter constants are twice the radii and are used for
        /// drawing, so each pair must change together.
        /// </summary>
        const float MovementCircleRadius = 25.0f;
        const float MovementCircleDiameter = 50.0f;
        const float RotationCircleRadius = 45.0f;
        const float RotationCircleDiameter = 90.0f;
        /// <summary>
        /// Side of the square hit box and of the drawn ellipse for each scale handle, in pixels.
        /// DrawOverlay also uses it as padding around the delay-load message and buttons.
        /// </summary>
        const float MovementScaleHandleSize = 10.0f;
        const float HalfPointSize = 0.001f;
        /// <summary>
        /// Pick tolerance in UV units for a click in PerformRectangleSelection. At the default zoom
        /// of 600 pixels per unit it is 0.002 × 600 = 1.2 pixels, and it gets smaller on screen as
        /// the view zooms out.
        /// </summary>
        const float PointSize = 0.002f;
        /// <summary>
        /// Step for Shift-snapped rotation in OnMouseMove, in degrees.
        /// </summary>
        const float StepRotationAngle = 45.0f; // for snapping
        // Zoom and position
        const float ZoomScale = 50f;
        /// <summary>
        /// Bounds of m_zoomLevel, which counts pixels per UV unit: at 50 the unit square spans 50
        /// pixels, and at 10000 it spans 10000.
        /// </summary>
        const float MinZoomLevel = 50f;
        const float MaxZoomLevel = 10000f;
        #endregion

        #region brush
        static readonly Pen SelectionContainedOutline = new Pen(Color.FromArgb(52, 58, 64, 255), 1.0f);
        /// <summary>
        /// The dashed outline marks a crossing (leftward) drag, so it can be told apart from the
        /// solid containment outline.
        /// </summary>
        static readonly Pen SelectionCrossingOutline = new Pen(Color.FromArgb(52, 58, 64, 255), 1.0f) { DashStyle = new DashStyle(0,3,2)};
        static readonly SolidBrush SelectionInternal = new SolidBrush(UISettings.UvSelectionInternal);
        static readonly SolidBrush WarpColor = new SolidBrush(UISettings.UvWarpColor);
        static readonly Pen MovementCirclePen = new Pen(UISettings.UvMovementCircleColor, 3.0f);
        static readonly SolidBrush MovementCircleBrush = new SolidBrush(new Color(UISettings.UvMovementCircleColor, 0.3f));
        static readonly Color MovementScaleXColor = Color.FromArgb(230, 41, 55, 255);
        static readonly Color MovementScaleYColor = Color.FromArgb(0, 228, 48, 255);
        static readonly SolidBrush MovementScaleXBrush = new SolidBrush(new Color(MovementScaleXColor, 0.7f));
        static readonly SolidBrush MovementScaleYBrush = new SolidBrush(new Color(MovementScaleYColor, 0.7f));
        #endregion

        static readonly Font MessageFont = new Font("sans-serif", 12);
        static readonly SolidBrush MessageBrush = new SolidBrush(UISettings.UvVertexColor);
        static readonly SolidBrush MessageBackgroundBrush = new SolidBrush(Color.FromArgb(165, 230, 238, 204));

        /// <summary>
        /// Cursor into m_commandHistory that counts the commands currently applied. Entries below
        /// it can be undone, and entries from it upward can be redone.
        /// </summary>
        int m_nextUndoIndex = 0;
        /// <summary>
        /// UV editing state per mesh part. Several entries can share one RhinoId, which
        /// WriteBackUvs, SelectEdgeAndVertices and GenerateUvMeshes group by.
        /// </summary>
        public List<UvUtils.MeshStorage> UvStorage { get; private set; } = new List<UvUtils.MeshStorage>();
        /// <summary>
        /// Current drag mode, where None means idle. OnMouseDown sets it, OnMouseMove acts on it,
        /// OnMouseUp commits and resets it, and OnMouseLeave drops it.
        /// </summary>
        MouseAction m_mouseAction = MouseAction.None;
        List<UvCommandContainer> m_commandHistory = new List<UvCommandContainer>();

        /// <summary>
        /// Non-null only while live unwrapping is enabled; IsLiveUnwrapping reads exactly this.
        /// </summary>
        UITimer m_liveUnwrapTimer;


        public UvWarpController WarpController
        {
            set => m_warpController = value;
            get => m_warpController;
        }
        public bool IsLiveUnwrapping => m_liveUnwrapTimer != null;

        public SelectionStyle SelStyle { get; set; }
        public SelectionVertices SelVertices { get; set; }

        /// <summary>
        /// Both do nothing when no timer exists, so the edit operations below can bracket their
        /// work with them whether or not live unwrapping is on.
        /// </summary>
        public void StopLiveUnwrapping() => m_liveUnwrapTimer?.Stop();
        public void StartLiveUnwrapping() => m_liveUnwrapTimer?.Start();



        /// <summary>
        /// Texts for the delay-load overlay, drawn only while RequireDelayLoad is not None.
        /// </summary>
        public string DelayedLoadMessage { get; set; } = "";
        public string DelayedLoadButtonMsg { get; set; } = "";
        public string DoNotAskMsg { get; set; } = "";
        /// <summary>
        /// While this is not None, DrawOverlay draws only the message and its buttons, and
        /// OnMouseDown starts no drag.
        /// </summary>
        public UvEditorPanel.DelayedActionOptions RequireDelayLoad { get; set; } = UvEditorPanel.DelayedActionOptions.None;
        /// <summary>
        /// Button hit boxes written by DrawOverlay and tested in OnMouseUp. They stay Empty until
        /// the delay-load overlay has been drawn once.
        /// </summary>
        RectangleF m_delayLoadRect = RectangleF.Empty;
        RectangleF m_doNotAskRect = RectangleF.Empty;

        readonly Drawable m_target;
        readonly UvEditorPanel m_outerThis;
        /// <summary>
        /// Screen point where the current drag began. It is reset to Empty when the drag ends or
        /// the mouse leaves.
        /// </summary>
        PointF m_dragBeginPos = PointF.Empty;
        /// <summary>
        /// Last cursor position in screen pixels, refreshed on every move. Selection, brush, warp,
        /// button clicks and hover outlines all read it instead of event positions.
        /// </summary>
        PointF m_lastMousePos = PointF.Empty;
        /// <summary>
        /// Screen center of the gizmo. DrawOverlay stores it while idle and sets it to Empty when
        /// the box of marked vertices is not valid. OnMouseDown hit-tests the handles against it,
        /// and rotation and scaling use it as the pivot.
        /// </summary>
        PointF m_lastCenter = PointF.Empty;

        UvWarpController m_warpController = new UvWarpController();

        /// <summary>
        /// Decides whether DrawOverlay draws the brush or warp circle.
        /// </summary>
        bool m_isInsideArea = true;

        /// <summary>
        /// Preview transform in UV space for a move, rotate or scale drag. Drawing applies it to
        /// selected vertices without changing them, until OnMouseUp writes it into the UVs and
        /// resets it to identity.
        /// </summary>
        IMatrix m_currTransform = Matrix.FromTranslation(0, 0);

        /// <summary>
        /// Screen position of UV (0,1), the top-left corner of the unit square; with m_zoomLevel it
        /// defines every conversion below. Example: (10,10) and 600 put UV (0,0) at screen (10,610)
        /// and UV (1,1) at (610,10).
        /// </summary>
        PointF m_offset = new PointF(10.0f, 10.0f);
        float m_zoomLevel = 600.0f;

        /// <summary>
        /// Subscribes every input handler to the target. CanFocus is set so the Drawable can take
        /// keyboard focus and raise KeyDown.
        /// </summary>
        public UvInteractionController(Drawable target, UvEditorPanel outerThis)
        {

            target.MouseMove += OnMouseMove;
            target.MouseWheel += OnMouseWheel;
            target.MouseDown += OnMouseDown;
            target.MouseUp += OnMouseUp;
            target.MouseLeave += OnMouseLeave;
            target.MouseEnter += OnMouseEnter;
            target.KeyDown += OnKeyDown;
            m_target = target;
            m_target.CanFocus = true;

            m_outerThis = outerThis;
        }

        /// <summary>
        /// Empties the parts and the command history together and resets the cursor, so Undo cannot
        /// reach records made for parts that were removed. Then the panel is marked clean.
        /// </summary>
        public void Clear()
        {
            UvStorage.Clear();
            m_nextUndoIndex = 0;
            m_commandHistory.Clear();
            m_outerThis.ClearDirty();
        }

        /// <summary>
        /// The undo test matches Control exactly, so Ctrl+Shift+Z falls through to the redo test.
        /// That test uses HasFlag and also accepts extra modifiers.
        /// </summary>
        void OnKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Keys.Z && e.Modifiers == Keys.Control)
            {
                Undo();
                return;
            }


            bool redo = e.Key == Keys.Z && e.Modifiers.HasFlag(Keys.Control | Keys.Shift);
            redo = redo || e.Key == Keys.Y && e.Modifiers == Keys.Control;
            if ( redo )
            {
                Redo();
                return;
            }
            // Select all
            if (e.Key == Keys.A && e.Modifiers.HasFlag(Keys.Control))
            {
                // HasFlag lets Ctrl+A with further modifiers select all as well. Every part
                // selects all of its vertices, whatever the SelVertices mode.
                foreach (var uvstore in UvStorage)
                {
                    uvstore.SelectAll();
                }
                m_target.Invalidate();
             }
        }

        /// <summary>
        /// A drag to the left is a crossing selection, and a drag to the right or straight up or
        /// down is a containment selection. In Island mode a crossing drag needs one vertex of a
        /// part inside the rectangle, and a containment drag needs all of them.
        /// </summary>
        bool IsSelectionCrossing()
        {
            return m_lastMousePos.X < m_dragBeginPos.X;
        }

        RectangleF GetSelectionRect()
        {
            // Each axis is ordered on its own, because a drag can run in any direction from its
            // start point.
            float maxX = m_lastMousePos.X;
            float minX = m_dragBeginPos.X;

            if (m_dragBeginPos.X > m_lastMousePos.X)
            {
                maxX = m_dragBeginPos.X;
                minX = m_lastMousePos.X;
            }

            float maxY = m_lastMousePos.Y;
            float minY = m_dragBeginPos.Y;

            if (m_dragBeginPos.Y > m_lastMousePos.Y)
            {
                maxY = m_dragBeginPos.Y;
                minY = m_lastMousePos.Y;
            }

            // FromSides is passed (minX, minY, maxX, maxY), so the width is never negative. The
            // selection code still compares widths through Math.Abs.
            return RectangleF.FromSides(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Runs once on primary release of a rectangle drag. When addToSelection is false, each
        /// part's selection is cleared just before its vertices are tested.
        /// </summary>
        void PerformRectangleSelection(bool addToSelection)
        {
            RectangleF selectionRect = GetSelectionRect();
            const float SmallerValue = 0.01f;
            // A rectangle less than 0.01 px wide or high is treated as a click: vertices are then
            // picked by UV distance to the click point instead of by containment.
            bool smallArea = Math.Abs(selectionRect.Width) < SmallerValue || Math.Abs(selectionRect.Height) < SmallerValue;
            // For a click the rectangle's X,Y is the click point itself, converted here into UV
            // space.
            Point2f selCenter = ScreenToCanvas(selectionRect.X, selectionRect.Y);

            // Containment check
            foreach (var uvstore in UvStorage)
            {
                var mesh = uvstore.Uvs;
                if (!addToSelection)
                {
                    uvstore.SelectedVerts.Clear();
                }
                HashSet<int> verticesIds = new HashSet<int>();
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    // UVs are stored interleaved, with u of vertex i at index 2i and v at 2i+1.
                    // They are mapped to screen pixels for the containment test.
                    float screenPointX = CanvasToScreenX(mesh.Uvs[i * 2]);
                    float screenPointY = CanvasToScreenY(mesh.Uvs[i * 2 + 1]);
                    if (smallArea)
                    {
                        var pt = mesh.GetPointAtIndex(i);
                        if(selCenter.DistanceTo(pt) < PointSize)
                        {
                            verticesIds.Add(i);
                        }
                        continue;
                    }

                    if (selectionRect.Contains(screenPointX, screenPointY))
                    {
                        verticesIds.Add(i);
                    }
                }

                // Island mode decides per part: it selects the whole part or leaves it unchanged,
                // and never a subset.
                if(SelVertices == SelectionVertices.Island)
                {
                    if(smallArea)
                    {
                        // When IsPointOver reports the click point for this part, the whole part
                        // is selected and the break ends the loop over parts, so parts after it
                        // are not examined.
                        if (mesh.IsPointOver(selCenter))
                        {
                            uvstore.SelectAll();
                            break;
                        }
                        continue;
                    }

                    if (IsSelectionCrossing())
                    {
                        if(verticesIds.Count > 0)
                            uvstore.SelectAll();
                    }
                    else
                    {
                        bool selectAll = true;
                        // For a containment drag, every vertex flagged in EdgeCache, indexed like
                        // the vertex ids, must lie in the rectangle; unflagged vertices are
                        // ignored. Example: with flagged vertices 0 to 3 and vertex 3 outside, the
                        // part stays unselected.
                        for (int i = 0; i < uvstore.EdgeCache.Length; i++)
                        {
                            if (!uvstore.EdgeCache[i])
                                continue;
                            if (!verticesIds.Contains(i))
                            {
                                selectAll = false;
                                break;
                            }
                        }

                        if (selectAll)
                            uvstore.SelectAll();
                    }
                    continue;
                }


                // Outside Island mode, each hit vertex goes to SelectionWithFilter with the
                // current SelVertices mode.
                foreach (int vertexId in verticesIds)
                {
                    uvstore.SelectionWithFilter(vertexId, SelVertices);
                }                
            }

        }

        /// <summary>
        /// Runs on every move of a brush drag, and once more at release in Island mode. The
        /// distance test is in screen pixels around m_lastMousePos, so the brush covers more UV
        /// area when zoomed out. removeFromSelection comes from the Control key.
        /// </summary>
        void PerformBrushSelection(bool removeFromSelection)
        {
            foreach (var uvstore in UvStorage)
            {
                var mesh = uvstore.Uvs;
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    float screenPointX = CanvasToScreenX(mesh.Uvs[i * 2]);
                    float screenPointY = CanvasToScreenY(mesh.Uvs[i * 2 + 1]);

                    // Check proximity
                    if (m_lastMousePos.Distance(new PointF(screenPointX, screenPointY)) < UISettings.UvBrushRadius)
                    {
                        // In Island mode the first vertex found inside the brush decides the whole
                        // part, clearing or selecting it, and the break stops scanning that part.
                        if (SelVertices == SelectionVertices.Island)
                        {
                            if (removeFromSelection)
                            {
                                uvstore.SelectedVerts.Clear();
                                break;
                            }

                            uvstore.SelectAll();
                            break;
                        }

                        if (removeFromSelection)
                        {
                            uvstore.SelectedVerts.Remove(i);
                        }
                        else
                            uvstore.SelectionWithFilter(i, SelVertices);

                    }
                }
            }
        }

        /// <summary>
        /// Restores the offset and zoom that the fields start with, then redraws.
        /// </summary>
        public void ResetView()
        {
            // reset view
            m_offset = new PointF(10.0f, 10.0f);
            m_zoomLevel = 600.0f;
            m_target.Invalidate();
        }

        /// <summary>
        /// Leaving drops the drag without committing it, because OnMouseUp only commits when the
        /// action is not None.
        /// </summary>
        void OnMouseLeave(object sender, MouseEventArgs e)
        {
            m_mouseAction = MouseAction.None;
            m_dragBeginPos = PointF.Empty;
            m_isInsideArea = false;

            m_target.Invalidate();
        }
        /// <summary>
        /// Only brush and warp styles mark the pointer as inside on entry. OnMouseMove also sets
        /// the flag whenever the pointer is within the panel bounds.
        /// </summary>
        void OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (IsCircleAction())
            {
                m_isInsideArea = true;
            }
        }

        /// <summary>
        /// A primary release during an action finishes that action. A primary release while idle
        /// instead checks the delay-load buttons.
        /// </summary>
        void OnMouseUp(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            if (m_mouseAction != MouseAction.None && e.Buttons == MouseButtons.Primary)
            {
                if (m_mouseAction == MouseAction.RectSelection)
                {
                    // Shift is read from Keyboard.Modifiers at release, so the key held at release
                    // time decides whether the selection is added to.
                    PerformRectangleSelection(Keyboard.Modifiers.HasFlag(Keys.Shift));
                }

                if (m_mouseAction == MouseAction.BrushSelection)
                {
                    // Outside Island mode the brush was already applied on each move, so only
                    // Island mode gets a final pass at the release point.
                    if (SelVertices == SelectionVertices.Island)
                    {
                        PerformBrushSelection(e.Modifiers == Keys.Control);
                    }
                }

                if (m_mouseAction == MouseAction.VertexMove || m_mouseAction == MouseAction.VertexRotate
                    || m_mouseAction == MouseAction.VertexScaleX || m_mouseAction == MouseAction.VertexScaleY)
                {
                    // The drag was only previewed through m_currTransform. Here it is written into
                    // the selected UVs inside a command so it can be undone. The lambda reads the
                    // field itself, and the field is reset only after this block.
                    UvCommandContainer cmd = new UvCommandContainer(UvStorage);
                    cmd.Exec((uvs) =>
                    {
                        Move(uvs, m_currTransform);
                    });
                    PushUndoRecord(cmd);
                }
                else if (m_mouseAction == MouseAction.Warping)
                {
                    EndWarp();
                }

                // The reset follows every finished action, so the next draw shows the committed
                // UVs without applying the transform a second time.
                m_currTransform = Matrix.FromTranslation(0, 0);
                m_mouseAction = MouseAction.None;
                m_dragBeginPos = PointF.Empty;
                m_target.Invalidate();
            }
            else if (e.Buttons == MouseButtons.Primary)
            {
                // The click is tested with m_lastMousePos against rectangles from the last
                // DrawOverlay pass.
                if (m_delayLoadRect.Contains(m_lastMousePos))
                {
                    // What the first button does depends on RequireDelayLoad. The return skips the
                    // do-not-ask test.
                    if (RequireDelayLoad == UvEditorPanel.DelayedActionOptions.ComplicatedMeshes)
                        m_outerThis.ForceMeshLoad();
                    else if (RequireDelayLoad == UvEditorPanel.DelayedActionOptions.NoUvAvailable)
                        m_outerThis.UnrwapSelection();

                    return;
                }

                // The do-not-ask button loads the meshes and also clears UvEditorPanel.AskToLoad.
                if (m_doNotAskRect.Contains(m_lastMousePos))
                {
                    m_outerThis.ForceMeshLoad();
                    UvEditorPanel.AskToLoad = false;
                }
            }
        }

        /// <summary>
        /// Applies the transform in UV space to every selected vertex of every part, then calls
        /// UpdatePins for each part. Example: a translation of (0.1, 0) moves UV (0.2, 0.3) to
        /// (0.3, 0.3).
        /// </summary>
        static void Move(List<UvUtils.MeshStorage> uvstorage, IMatrix transform)
        {
            foreach (var item in uvstorage)
            {
                // move points
                foreach (int selected in item.SelectedVerts)
                {
                    // From canvas we can calculate the UVs
                    PointF newPos = transform.TransformPoint(new PointF(item.Uvs.Uvs[selected * 2], item.Uvs.Uvs[selected * 2 + 1]));
                    item.Uvs.Uvs[selected * 2] = newPos.X;
                    item.Uvs.Uvs[selected * 2 + 1] = newPos.Y;
                }
                item.UpdatePins();
            }
        }

        /// <summary>
        /// An idle primary press with no delay message picks the action in this order: the scale
        /// handles, then the move disc, then the rotation ring, then the SelStyle mode.
        /// </summary>
        void OnMouseDown(object sender, MouseEventArgs e)
        {
            e.Handled = true;

            if (m_mouseAction == MouseAction.None && RequireDelayLoad == UvEditorPanel.DelayedActionOptions.None && e.Buttons == MouseButtons.Primary)
            {
                SizeF handleSize = new SizeF(MovementScaleHandleSize, MovementScaleHandleSize);
                // The X handle sits RotationCircleRadius right of the center, and the Y handle the
                // same distance above it, since screen Y grows downward. These match where
                // DrawOverlay draws them.
                RectangleF scaleX = RectangleF.FromCenter(new PointF(m_lastCenter.X + RotationCircleRadius, m_lastCenter.Y),
                    handleSize);

                RectangleF scaleY = RectangleF.FromCenter(new PointF(m_lastCenter.X, m_lastCenter.Y - RotationCircleRadius), handleSize);

                if (scaleX.Contains(e.Location))
                {
                    m_mouseAction = MouseAction.VertexScaleX;

                }
                else if (scaleY.Contains(e.Location))
                {
                    m_mouseAction = MouseAction.VertexScaleY;
                }
                else
                {

                    // Check distance from selection center
                    float distance = m_lastCenter.Distance(e.Location);
                    // Example with the center at (200,200): a press at (215,200) is 15 px away and
                    // moves; one at (230,200) is 30 px away and rotates; one at (260,200) falls
                    // through to the selection style.
                    if (distance < MovementCircleRadius)
                    {
                        m_mouseAction = MouseAction.VertexMove;
                    }
                    else if (distance < RotationCircleRadius)
                    {
                        m_mouseAction = MouseAction.VertexRotate;
                    }
                    else if (SelStyle == SelectionStyle.Rect)
                    {
                        m_mouseAction = MouseAction.RectSelection;
                        // In Island mode a rectangle drag clears all parts at press unless Shift
                        // is held. Other modes clear inside PerformRectangleSelection instead.
                        if (SelVertices == SelectionVertices.Island)
                        {
                            if (e.Modifiers != Keys.Shift)
                            {
                                foreach (var verts in UvStorage)
                                {
                                    verts.SelectedVerts.Clear();
                                }
                            }

                        }
                    }
                    else if (SelStyle == SelectionStyle.Brush)
                    {
                        m_mouseAction = MouseAction.BrushSelection;
                        // Shift or Control keeps the current selection for a brush drag, and
                        // Control also makes the brush remove vertices.
                        if (e.Modifiers != Keys.Shift && e.Modifiers != Keys.Control) {
                            foreach (var verts in UvStorage)
                            {
                                verts.SelectedVerts.Clear();
                            }
                        }
                    }
                    else if (SelStyle == SelectionStyle.Warp)
                    {
                        BeginWarp();
                    }
                }
                // Recorded for every idle primary press. It anchors the selection rectangle and is
                // the reference for rotation angle and scale ratios.
                m_dragBeginPos = e.Location;
            }

            // A right-click inside the move disc opens the UV menu, and the return keeps the
            // selection menu below from also opening.
            if (m_lastCenter != PointF.Empty)
            {
                // Open context menu
                if (e.Location.Distance(m_lastCenter) < MovementCircleRadius)
                {
                    if (e.Buttons == MouseButtons.Alternate)
                    {
                        m_outerThis.ShowUvMenu(Mouse.Position);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Shift with a right-click anywhere else opens the selection menu.
            if (e.Buttons == MouseButtons.Alternate && e.Modifiers == Keys.Shift)
            {
                m_outerThis.ShowSelectionMenu(Mouse.Position);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Zooms around the cursor: the UV point under it is kept, the zoom changes and is clamped,
        /// and the offset shifts so that point maps back under the cursor. Example at the defaults
        /// with the cursor at (310,310): UV (0.5,0.5), zoom 650 maps it to (335,335), so the offset
        /// becomes 10+310−335 = −15. During a brush drag the wheel only redraws.
        /// </summary>
        void OnMouseWheel(object sender, MouseEventArgs e)
        {
            // Convert to canvas, perform zoom, and convert back
            var canvasPt = ScreenToCanvas(e.Location);
            if(m_mouseAction != MouseAction.BrushSelection)
            {
                m_zoomLevel += e.Delta.Height * ZoomScale;
                if (m_zoomLevel < MinZoomLevel)
                {
                    m_zoomLevel = MinZoomLevel;
                }
                else if (m_zoomLevel > MaxZoomLevel)
                {
                    m_zoomLevel = MaxZoomLevel;
                }

                var repositioned = CanvasToScreen(canvasPt);
                m_offset = m_offset + e.Location - repositioned;
            }
            m_target.Invalidate();
        }

        /// <summary>
        /// Signed angle in degrees from the drag-start vector to the current vector, both taken
        /// from m_lastCenter and Y-flipped into UV orientation, using atan2(cross, dot); it lies
        /// within −180 to 180. Example: start (1,0) and current (0,1) give cross 1 and dot 0, so
        /// 90.
        /// </summary>
        float GetRotationAngle()
        {
            // I want relative positions to compute the rotation angle
            PointF dragBeginRel = ScreenToCanvasNormal(m_dragBeginPos - m_lastCenter);
            PointF lastMousePos = ScreenToCanvasNormal(m_lastMousePos - m_lastCenter);

            // Rotation angle
            return Convert.ToSingle(RhinoMath.ToDegrees(Math.Atan2(lastMousePos.Y * dragBeginRel.X - lastMousePos.X * dragBeginRel.Y,
                lastMousePos.X * dragBeginRel.X + lastMousePos.Y * dragBeginRel.Y)));
        }
        /// <summary>
        /// Brush and warp styles draw a circle at the cursor, so they need a redraw on every move.
        /// </summary>
        bool IsCircleAction()
        {
            return SelStyle == SelectionStyle.Brush || SelStyle == SelectionStyle.Warp;
        }
        void OnMouseMove(object sender, MouseEventArgs e)
        {

            // The delta is taken before m_lastMousePos is updated and is used for right-drag
            // panning below.
            var delta = e.Location - m_lastMousePos;

            m_lastMousePos = e.Location;
            if (m_outerThis.Bounds.Contains(new Point(e.Location)))
            {
                m_isInsideArea = true;
            }

            if (m_mouseAction != MouseAction.None)
            {
                m_target.Invalidate();

                if (m_mouseAction == MouseAction.VertexMove)
                {
                    // Just do a translation
                    m_currTransform = Matrix.FromTranslation(ScreenToCanvasNormal(m_lastMousePos - m_dragBeginPos));
                }
                else if (m_mouseAction == MouseAction.VertexRotate)
                {
                    // The rotation preview pivots on the gizmo center, converted into UV space.
                    var rotAngle = GetRotationAngle();
                    // I want snapping to 45 degrees with SHIFT
                    if (e.Modifiers == Keys.Shift)
                    {
                        // Example: 50° gives round(1.11) = 1, so 45°, and 70° gives round(1.56) =
                        // 2, so 90°.
                        rotAngle = (float)Math.Round(rotAngle / StepRotationAngle) * StepRotationAngle;
                    }

                    m_currTransform = Matrix.FromRotationAt(rotAngle, ScreenToCanvas(m_lastCenter));
                }
                else if (m_mouseAction == MouseAction.BrushSelection)
                {
                    PerformBrushSelection(e.Modifiers == Keys.Control);
                }
                else if (m_mouseAction == MouseAction.Warping)
                {
                    // The brush radius in pixels divided by the zoom gives the warp radius in UV
                    // units, so the warp covers the same circle the brush outline shows. Example:
                    // 30 px at zoom 600 gives 0.05.
                    m_warpController.PerformWarping(UvStorage, ScreenToCanvas(m_lastMousePos), (UISettings.UvBrushRadius / m_zoomLevel));
                }
                else if (m_mouseAction == MouseAction.VertexScaleX)
                {
                    // The scale factor is the cursor's horizontal distance from the center now,
                    // divided by that distance at press. Example: center x 100, press at 145,
                    // cursor at 190 gives 90/45 = 2; crossing the center makes it negative. Shift
                    // scales both axes by the same factor.
                    var val = (m_lastMousePos - m_lastCenter).X / (m_dragBeginPos - m_lastCenter).X;
                    var sz = new SizeF(val, e.Modifiers == Keys.Shift ? val : 1.0f);
                    m_currTransform = Matrix.FromScaleAt(sz, ScreenToCanvas(m_lastCenter));
                }
                else if (m_mouseAction == MouseAction.VertexScaleY)
                {
                    // The Y handle is above the center, so both distances are taken as center
                    // minus point. Example: center y 100, press at 55, cursor at 10 gives 90/45 =
                    // 2.
                    var val = (m_lastCenter - m_lastMousePos).Y / (m_lastCenter - m_dragBeginPos).Y;
                    var sz = new SizeF(e.Modifiers == Keys.Shift ? val : 1.0f, val);
                    m_currTransform = Matrix.FromScaleAt(sz, ScreenToCanvas(m_lastCenter));
                }

            }

            if (IsCircleAction())
            {
                m_target.Invalidate();
            }

            // Dragging with the alternate button pans by moving the offset by the pixel delta of
            // this move.
            if (e.Buttons == MouseButtons.Alternate)
            {
                m_offset.X += delta.X;
                m_offset.Y += delta.Y;
                m_target.Invalidate();
                e.Handled = true;
            }

            // While the delay message is shown, redrawing on every move keeps the button hover
            // outlines under the cursor.
            if (RequireDelayLoad != UvEditorPanel.DelayedActionOptions.None)
            {
                m_target.Invalidate();
            }
        }

        /// <summary>
        /// Starts a warp: clears the selected and warped sets and takes the undo snapshot before
        /// any warping changes the UVs. EndWarp completes the same command.
        /// </summary>
        void BeginWarp()
        {
            m_mouseAction = MouseAction.Warping;
            m_warpController.DirectionStart = PointF.Empty;
            foreach (var item in UvStorage)
            {
                item.SelectedVerts.Clear();
                item.WarpedVerts.Clear();
            }
            m_warpController.Command = new UvCommandContainer(UvStorage);
            m_warpController.Command.SaveUndoSnap();
        }

        /// <summary>
        /// Takes the redo snapshot and pushes the command made in BeginWarp, which must therefore
        /// have run first in this drag.
        /// </summary>
        void EndWarp()
        {
            m_warpController.DirectionStart = PointF.Empty;
            foreach (var item in UvStorage)
            {
                item.WarpedVerts.Clear();
                item.SelectedVerts.Clear();
            }
            m_warpController.Command.SaveRedoSnap();
            PushUndoRecord(m_warpController.Command);
        }

        /// <summary>
        /// Raster pass: ClearBuffer fills the locked bitmap using the view offset and zoom,
        /// optionally reading bgbmp, then RenderUvStretch draws each part. It uses the committed
        /// UVs only, because the drag preview is drawn by DrawOverlay.
        /// </summary>
        public void DrawUvs(Bitmap bmp, Bitmap bgbmp)
        {
            using (BitmapData d = bmp.Lock()) {

                // With a null bgbmp the lock expression is null, which using accepts. A null
                // pointer and zero sizes are then passed to ClearBuffer.
                using (var contentbmp = bgbmp?.Lock())
                {

                    IntPtr contentPtr = IntPtr.Zero;
                    int cw = 0, ch = 0, c_bpp = 0, c_scan = 0;
                    if (contentbmp != null)
                    {
                        contentPtr = contentbmp.Data;
                        cw = bgbmp.Width;
                        ch = bgbmp.Height;
                        c_bpp = contentbmp.BytesPerPixel;
                        c_scan = contentbmp.ScanWidth;
                    }

                    ClearBuffer(d.Data, bmp.Width, bmp.Height, d.BytesPerPixel, d.ScanWidth, UISettings.UvClearColor.ToArgb(),
                        UISettings.UvInnerColor.ToArgb(), UISettings.UvLineColor.ToArgb(),
                        contentPtr, cw, ch, c_bpp, c_scan,
                        m_offset.X, m_offset.Y, m_zoomLevel);
                }


                foreach (var uv in UvStorage)
                {
                    Callavo.UvMesh mesh = uv.Uvs;

                    float[] vertices = uv.OriginalMesh.Vertices.ToFloatArray();
                    float size = Convert.ToSingle(uv.CanvasSize);
                    RenderUvStretch(d.Data, bmp.Width, bmp.Height, d.BytesPerPixel, d.ScanWidth,
                        UISettings.UvEdgeColor.ToArgb(), 2,
                        UISettings.UvVertexColor.ToArgb(), 3,
                        m_offset.X, m_offset.Y, m_zoomLevel,
                        mesh.Uvs, uv.TriangleCache, uv.QuadCache, vertices, size);

                }
            }

        }

        /// <summary>
        /// Draws either only the delay-load message, or the selection rectangle, vertex markers,
        /// brush circle and gizmo. It also writes m_lastCenter and the button rectangles that the
        /// mouse handlers test.
        /// </summary>
        public void DrawOverlay(Graphics g, Rectangle viewRect)
        {
            // Delayed message
            if (RequireDelayLoad != UvEditorPanel.DelayedActionOptions.None)
            {
                var messageSz = g.MeasureString(MessageFont, DelayedLoadMessage);
                // The message is centered in viewRect using its measured size.
                PointF originalMsgPos = new PointF(viewRect.Center.X - messageSz.Width * 0.5f, viewRect.Center.Y - messageSz.Height * 0.5f);
                var pos = originalMsgPos;
                RectangleF bkRect = new RectangleF(pos, messageSz);
                bkRect.Inflate(MovementScaleHandleSize, MovementScaleHandleSize);
                g.FillRectangle(MessageBackgroundBrush, bkRect);
                g.DrawText(MessageFont, MessageBrush, pos, DelayedLoadMessage);

                var buttomMessageSz = g.MeasureString(MessageFont, DelayedLoadButtonMsg);
                var referenceSz = buttomMessageSz;
                // With two buttons the row is centered on the width of both labels together.
                if (RequireDelayLoad == UvEditorPanel.DelayedActionOptions.ComplicatedMeshes)
                    referenceSz = g.MeasureString(MessageFont, DelayedLoadButtonMsg + DoNotAskMsg);
                
                pos.X = viewRect.Center.X - referenceSz.Width * 0.5f;
                // Buttons sit below the message by its height plus 25 px, and Inflate adds 10 px
                // of padding on each side.
                pos.Y += messageSz.Height + MovementCircleRadius;
                var okButtonBackground = new RectangleF(pos, buttomMessageSz);
                okButtonBackground.Inflate(MovementScaleHandleSize, MovementScaleHandleSize);
                g.FillRectangle(MessageBackgroundBrush, okButtonBackground);
                if (okButtonBackground.Contains(m_lastMousePos))
                {
                    g.DrawRectangle(UISettings.UvPinnedColor, okButtonBackground);
                }
                else
                {
                    g.DrawRectangle(UISettings.UvEdgeColor, okButtonBackground);
                }
                g.DrawText(MessageFont, MessageBrush, pos, DelayedLoadButtonMsg);
                

                // Display button for do not ask anymore
                if (RequireDelayLoad == UvEditorPanel.DelayedActionOptions.ComplicatedMeshes)
                {
                    // The do-not-ask button starts 5 px right of the first button's padded box.
                    pos.X += okButtonBackground.Width + 5.0f;
                    var doNotAskMessageSz = g.MeasureString(MessageFont, DoNotAskMsg);
                    RectangleF doNotAskBackground = new RectangleF(pos, doNotAskMessageSz);
                    doNotAskBackground.Inflate(MovementScaleHandleSize, MovementScaleHandleSize);
                    g.FillRectangle(MessageBackgroundBrush, doNotAskBackground);

                    if (doNotAskBackground.Contains(m_lastMousePos))
                    {
                        g.DrawRectangle(UISettings.UvPinnedColor, doNotAskBackground);
                    }
                    else
                    {
                        g.DrawRectangle(UISettings.UvEdgeColor, doNotAskBackground);
                    }
                    if(RequireDelayLoad == UvEditorPanel.DelayedActionOptions.ComplicatedMeshes)
                        g.DrawText(MessageFont, MessageBrush, pos, DoNotAskMsg);
                    m_doNotAskRect = doNotAskBackground;
                }

                // Stored for OnMouseUp. The return skips all other overlay drawing while the
                // message is up.
                m_delayLoadRect = okButtonBackground;
                return;
            }

            if (m_mouseAction == MouseAction.RectSelection)
            {
                var selRect = GetSelectionRect();

                g.FillRectangle(SelectionInternal, selRect);
                if (IsSelectionCrossing())
                {
                    g.DrawRectangle(SelectionCrossingOutline, selRect);
                }
                else
                {
                    g.DrawRectangle(SelectionContainedOutline, selRect);
                }
            }

            // Collects the screen positions of selected and warped vertices after the preview
            // transform. Its center places the gizmo.
            BoundingBox bbox = BoundingBox.Empty;
            foreach (var uv in UvStorage)
            {
                // Draw pinned
                foreach (int vertExPinned in uv.PinnedVerts)
                {
                    // Pinned markers use the raw UVs, so they stay put during a drag until the
                    // transform is committed.
                    float p0x = CanvasToScreenX(uv.Uvs.Uvs[vertExPinned * 2]);
                    float p0y = CanvasToScreenY(uv.Uvs.Uvs[vertExPinned * 2 + 1]);

                    g.FillRectangle(UISettings.UvPinnedColor, p0x - 2.0f, p0y - 2.0f, 5.0f, 5.0f);
                }

                // Draw selected
                foreach (int vertexId in uv.SelectedVerts)
                {
                    // Selected markers go through m_currTransform, so they follow the drag live.
                    PointF pt = m_currTransform.TransformPoint(new PointF(uv.Uvs.Uvs[vertexId * 2], uv.Uvs.Uvs[vertexId * 2 + 1]));
                    float p0x = CanvasToScreenX(pt.X);
                    float p0y = CanvasToScreenY(pt.Y);
                    g.FillRectangle(UISettings.UvSelectedColor, p0x - 2.0f, p0y - 2.0f, 5.0f, 5.0f);
                    bbox.Union(new Point3d(p0x, p0y, 0.0));
                }

                // Draw warped
                foreach (int vertexId in uv.WarpedVerts)
                {
                    PointF pt = m_currTransform.TransformPoint(new PointF(uv.Uvs.Uvs[vertexId * 2], uv.Uvs.Uvs[vertexId * 2 + 1]));
                    float p0x = CanvasToScreenX(pt.X);
                    float p0y = CanvasToScreenY(pt.Y);
                    g.FillRectangle(WarpColor, p0x - 2.0f, p0y - 2.0f, 5.0f, 5.0f);
                    bbox.Union(new Point3d(p0x, p0y, 0.0));
                }
            }


            // For brush
            if (IsCircleAction() && m_isInsideArea)
            {
                // The circle outline shows whenever brush or warp is the style and the action is
                // idle, brushing or warping. The fill shows only while brushing or warping.
                bool isBrush = m_mouseAction == MouseAction.BrushSelection || m_mouseAction == MouseAction.None || m_mouseAction == MouseAction.Warping;
                if (isBrush)
                {
                    var selRect = RectangleF.FromCenter(m_lastMousePos,
                                new SizeF(UISettings.UvBrushRadius * 2, UISettings.UvBrushRadius * 2));

                    if (m_mouseAction == MouseAction.BrushSelection || m_mouseAction == MouseAction.Warping)
                        g.FillEllipse(SelectionInternal, selRect);

                    g.DrawEllipse(SelectionContainedOutline, selRect);
                }
            }

            if (m_mouseAction != MouseAction.BrushSelection && SelStyle != SelectionStyle.Warp)
            {
                if (bbox.IsValid)
                {
                    float x = (float)bbox.Center.X;
                    float y = (float)bbox.Center.Y;
                    // During rotate and scale the gizmo stays at the pivot m_lastCenter instead of
                    // following the box, which shifts as the preview moves the vertices. During a
                    // move it follows the box.
                    if (m_mouseAction == MouseAction.VertexRotate || m_mouseAction == MouseAction.VertexScaleX || m_mouseAction == MouseAction.VertexScaleY)
                    {
                        x = m_lastCenter.X;
                        y = m_lastCenter.Y;
                    }

                    // Draw move cricle and rotation circle
                    var res = RectangleF.FromCenter(new PointF(x, y),
                                    new SizeF(MovementCircleDiameter, MovementCircleDiameter));

                    g.FillEllipse(MovementCircleBrush, res);
                    g.DrawEllipse(MovementCirclePen, res);

                    g.DrawEllipse(MovementCirclePen, x - RotationCircleRadius, y - RotationCircleRadius, RotationCircleDiameter, RotationCircleDiameter);

                    PointF scaleX = new PointF(x + RotationCircleRadius, y);
                    DrawscaleHandle(g, scaleX, MovementScaleXColor, true);

                    PointF scaleY = new PointF(x, y - RotationCircleRadius);
                    DrawscaleHandle(g, scaleY, MovementScaleYColor, false);


                    // Updated only while idle, so the pivot stays fixed for the whole drag.
                    if (m_mouseAction == MouseAction.None)
                    {
                        m_lastCenter = new PointF(x, y);
                    }
                }
                else
                {
                    // Empty here means no gizmo. OnMouseDown's context-menu test skips an Empty
                    // center.
                    m_lastCenter = PointF.Empty;
                }
            }
        }

        /// <summary>
        /// While scaling, the handle is drawn where the preview takes it (screen to UV, transform,
        /// back to screen), with a dotted line from its rest position, so it tracks the cursor
        /// along its axis.
        /// </summary>
        void DrawscaleHandle(Graphics g, PointF originalCenter, Color color, bool isX)
        {
            PointF handleCenter = new PointF(originalCenter.X, originalCenter.Y);

            if (m_mouseAction == MouseAction.VertexScaleX || m_mouseAction == MouseAction.VertexScaleY)
            {
                handleCenter = ScreenToCanvas(originalCenter);
                handleCenter = m_currTransform.TransformPoint(handleCenter);
                handleCenter = CanvasToScreen(handleCenter);

                Pen dashedLine = new Pen(color, 2);
                dashedLine.DashStyle = DashStyles.Dot;

                g.DrawLine(dashedLine, originalCenter, handleCenter);
            }

            RectangleF scaleHandle = RectangleF.FromCenter(handleCenter,
                new SizeF(MovementScaleHandleSize, MovementScaleHandleSize));

            SolidBrush brush = isX ? MovementScaleXBrush : MovementScaleYBrush;
            g.FillEllipse(brush, scaleHandle);

            Pen outline = new Pen(UISettings.UvMovementCircleColor, 2);
            g.DrawEllipse(outline, scaleHandle);

        }


        /// <summary>
        /// Inverse of CanvasToScreen: u = (x − offset.X)/zoom and v = 1 − (y − offset.Y)/zoom,
        /// flipping Y so v grows upward. Example at the defaults: screen (310,310) gives UV
        /// (0.5,0.5).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        PointF ScreenToCanvas(PointF pt)
        {
            return new PointF((pt.X - m_offset.X) / m_zoomLevel, 1.0f - (pt.Y - m_offset.Y) / m_zoomLevel);
        }
        /// <summary>
        /// The same mapping as the PointF overload, returning a Point2f.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        Point2f ScreenToCanvas(float x, float y)
        {
            return new Point2f((x - m_offset.X) / m_zoomLevel, 1.0f - (y - m_offset.Y) / m_zoomLevel);
        }

        /// <summary>
        /// For vectors, not positions: it divides by the zoom and flips Y without any offset.
        /// Example at zoom 600: 60 px right and 60 px down become (0.1, −0.1).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        PointF ScreenToCanvasNormal(PointF pt)
        {
            return new PointF(pt.X / m_zoomLevel, -(pt.Y / m_zoomLevel));
        }

        /// <summary>
        /// u to screen x: u times the zoom plus the offset.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        float CanvasToScreenX(float val)
        {
            return val * m_zoomLevel + m_offset.X;
        }
        /// <summary>
        /// v to screen y is flipped: at the defaults v 1 gives 10 and v 0 gives 610.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        float CanvasToScreenY(float val)
        {
            return (1.0f - val) * m_zoomLevel + m_offset.Y;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        PointF CanvasToScreen(PointF pt)
        {
            return new PointF(pt.X * m_zoomLevel + m_offset.X, (1.0f - pt.Y) * m_zoomLevel + m_offset.Y);
        }

        /// <summary>
        /// Timer tick: one Step for each part that has an unwrapper, then a redraw.
        /// </summary>
        void LiveUnwrapStep(object sender, EventArgs e)
        {
            foreach (var uv in UvStorage)
            {
                uv.ArapUnwrapper?.Step();
            }
            m_target.Invalidate();
        }

        /// <summary>
        /// Disabling stops and disposes the timer and destroys each part's unwrapper. Enabling
        /// creates one per part and starts a timer that ticks every 0.1 s.
        /// </summary>
        public void EnableLiveUnwrapping(bool enable)
        {
            if (!enable && m_liveUnwrapTimer != null)
            {
                m_liveUnwrapTimer.Stop();
                m_liveUnwrapTimer.Dispose();
                m_liveUnwrapTimer = null;
            }

            foreach (var uv in UvStorage)
            {
                if (enable)
                    uv.CreateLiveUnwrapper();
                else uv.DestroyUnwrapper();
            }

            if (enable)
            {
                m_liveUnwrapTimer = new UITimer(LiveUnwrapStep)
                {
                    Interval = 0.1
                };
                m_liveUnwrapTimer.Start();
            }
        }

        /// <summary>
        /// The timer is paused while pins change, and each part's unwrapper is rebuilt after its
        /// pin set is updated.
        /// </summary>
        public void PinSelectedVertices()
        {
            StopLiveUnwrapping();
            foreach (var uv in UvStorage)
            {
                uv.PinnedVerts.UnionWith(uv.SelectedVerts);
                uv.CreateLiveUnwrapper();
            }
            StartLiveUnwrapping();
        }

        public void UnpinSelectedVertices()
        {
            StopLiveUnwrapping();
            foreach (var uv in UvStorage)
            {
                // Removes the selected vertices from each part's pins and rebuilds that part's
                // unwrapper, with the timer paused as in PinSelectedVertices.
                uv.PinnedVerts.ExceptWith(uv.SelectedVerts);
                uv.CreateLiveUnwrapper();
            }
            StartLiveUnwrapping();
        }

        /// <summary>
        /// The merge runs inside a command so it can be undone, with the live timer paused during
        /// the edit.
        /// </summary>
        public void MergeSelectedVertices()
        {
            StopLiveUnwrapping();
            UvCommandContainer cmd = new UvCommandContainer(UvStorage);
            cmd.Exec(MergeSelectedVertices);
            m_target.Invalidate();
            StartLiveUnwrapping();
            PushUndoRecord(cmd);
        }

        /// <summary>
        /// Every selected vertex across all parts moves to one shared average. Example: selected
        /// (0,0) and (1,0.5) both become (0.5,0.25).
        /// </summary>
        static void MergeSelectedVertices(List<UvUtils.MeshStorage> uvstorages)
        {
            PointF averagePosition = new PointF(0, 0);
            float vertCount = 0.0f;

            foreach (var item in uvstorages)
            {
                foreach (int extremity in item.SelectedVerts)
                {
                    vertCount++;
                    averagePosition += new PointF(item.Uvs.Uvs[(extremity * 2)], item.Uvs.Uvs[(extremity * 2) + 1]);
                }
            }

            averagePosition /= vertCount;

            foreach (var item in uvstorages)
            {
                foreach (int extremity in item.SelectedVerts)
                {
                    item.Uvs.Uvs[(extremity * 2)] = averagePosition.X;
                    item.Uvs.Uvs[(extremity * 2) + 1] = averagePosition.Y;
                }
                item.UpdatePins();
            }
        }

        /// <summary>
        /// Stitching runs inside an undoable command while the live timer is paused.
        /// </summary>
        public void StitchUvs()
        {
            StopLiveUnwrapping();
            UvCommandContainer cmd = new UvCommandContainer(UvStorage);
            cmd.Exec((storage) =>
            {
                UvUtils.MeshStorage.StitchUvs(storage, 0.1);
            });
            m_target.Invalidate();
            StartLiveUnwrapping();
            PushUndoRecord(cmd);
        }

        /// <summary>
        /// Each mode runs inside one command. The record is pushed even when the switch matched no
        /// case.
        /// </summary>
        public void StraightenSelectedVertices(StraightenMode mode)
        {
            StopLiveUnwrapping();
            UvCommandContainer cmd = new UvCommandContainer(UvStorage);
            switch (mode)
            {
                case StraightenMode.AlongX:
                    cmd.Exec(StraightenSelectedVerticesAlongX);
                    break;
                case StraightenMode.AlongY:
                    cmd.Exec(StraightenSelectedVerticesAlongY);
                    break;
                case StraightenMode.FitLine:
                    cmd.Exec(StraightenSelectedVerticesAlongFitLine);
                    break;
            }
            m_target.Invalidate();
            StartLiveUnwrapping();
            PushUndoRecord(cmd);
        }

        /// <summary>
        /// Every selected v is set to the average v, forming a horizontal line while u stays
        /// unchanged. Example: v values 0.2 and 0.4 both become 0.3.
        /// </summary>
        public static void StraightenSelectedVerticesAlongX(List<UvUtils.MeshStorage> uvstorages)
        {
            float yAverage = 0.0f;
            float vertCount = 0.0f;

            foreach (var item in uvstorages)
            {
                foreach (int extremity in item.SelectedVerts)
                {
                    vertCount++;
                    yAverage += item.Uvs.Uvs[(extremity * 2) + 1];
                }
            }

            yAverage /= vertCount;

            foreach (var item in uvstorages)
            {
                foreach (int extremity in item.SelectedVerts)
                {
                    item.Uvs.Uvs[(extremity * 2) + 1] = yAverage;
                }
                item.UpdatePins();
            }
        }

        /// <summary>
        /// Every selected U is set to the average U, which forms a vertical line. xAverage holds
        /// the U average.
        /// </summary>
        public static void StraightenSelectedVerticesAlongY(List<UvUtils.MeshStorage> uvstorages)
        {
            float xAverage = 0.0f;
            float vertCount = 0.0f;

            foreach (var item in uvstorages)
            {
                foreach (int extremity in item.SelectedVerts)
                {
                    vertCount++;
                    xAverage += item.Uvs.Uvs[(extremity * 2)];
                }
            }

            xAverage /= vertCount;

            foreach (var item in uvstorages)
            {
                foreach (int extremity in item.SelectedVerts)
                {
                    item.Uvs.Uvs[(extremity * 2)] = xAverage;
                }
                item.UpdatePins();
            }
        }

        /// <summary>
        /// Positions go through a HashSet, so identical positions count once in the fit. If the fit
        /// fails, the UVs are left untouched. Each point moves to its closest point on the fitted
        /// segment, clamped to the segment's ends because of the true argument.
        /// </summary>
        public static void StraightenSelectedVerticesAlongFitLine(List<UvUtils.MeshStorage> uvstorages)
        {
            // Collect all points from the islands and compute a line then clamp each point onto the line
            HashSet<Point3d> verts = new HashSet<Point3d>();
            foreach (var item in uvstorages)
            {
                foreach (int extremity in item.SelectedVerts)
                {
                    verts.Add(new Point3d(item.Uvs.Uvs[(extremity * 2)], item.Uvs.Uvs[(extremity * 2) + 1], 0.0));
                }
            }

            if (!Line.TryFitLineToPoints(verts, out var line))
                return;

            foreach (var item in uvstorages)
            {
                foreach (int extremity in item.SelectedVerts)
                {
                    var vert = new Point3d(item.Uvs.Uvs[(extremity * 2)], item.Uvs.Uvs[(extremity * 2) + 1], 0.0);
                    Point3d newPt = line.ClosestPoint(vert, true);
                    item.Uvs.Uvs[(extremity * 2)] = (float)(newPt.X);
                    item.Uvs.Uvs[(extremity * 2) + 1] = (float)(newPt.Y); ;
                }
                item.UpdatePins();
            }
        }

        /// <summary>
        /// Unwelds the parts with their selections, then returns the parts grouped by RhinoId.
        /// </summary>
        internal Dictionary<Guid, List<UvUtils.MeshStorage>> UnweldOnSelected()
        {
            UnweldSelected(UvStorage);
            var selectionByRhId = WriteBackUvs();
            return selectionByRhId;
        }

        /// <summary>
        /// The edited UVs are first copied into OriginalMesh's texture coordinates so they carry
        /// through the unweld. Then the edges that GetEdgesFromVertexSelection derives from the
        /// selection are unwelded. A failure is logged and the next part continues.
        /// </summary>
        static void UnweldSelected(List<UvUtils.MeshStorage> uvstorages)
        {
            foreach (var item in uvstorages)
            {
                var rhinoMesh = item.OriginalMesh;

                // Sync meshes
                for (int i = 0; i < rhinoMesh.Vertices.Count; i++)
                {
                    // Assumes the UV array holds exactly two floats for each vertex of
                    // OriginalMesh.
                    rhinoMesh.TextureCoordinates[i] = new Point2f(item.Uvs.Uvs[i * 2], item.Uvs.Uvs[i * 2 + 1]);
                }

                // Unweld
                var edgesToUnweld = MeshUtils.GetEdgesFromVertexSelection(rhinoMesh, item.SelectedVerts);
                if (!rhinoMesh.UnweldEdge(edgesToUnweld, true))
                {
                    Callavo.Log.Error("Cannot unweld mesh from UVs" + item.RhinoId);
                }
            }

            // Need to update cached meshes
            foreach (var item in uvstorages)
            {
                // Uvs is rebuilt from the mesh's faces as triangles and its texture coordinates,
                // since unwelding can change the vertex list.
                var rhinoMesh = item.OriginalMesh;

                // Create the new uvs
                item.Uvs = new Callavo.UvMesh()
                {
                    Triangles = rhinoMesh.Faces.ToIntArray(true),
                    Uvs = rhinoMesh.TextureCoordinates.ToFloatArray()
                };
            }
        }

        /// <summary>
        /// Converts per-part vertex indices into indices on the document mesh. Each part is offset
        /// by the vertex counts of the parts before it with the same RhinoId, in UvStorage order.
        /// Example: parts of 100 and 80 vertices make vertex 5 of the second part index 105.
        /// </summary>
        internal void SelectEdgeAndVertices(RhinoDoc doc)
        {
            Dictionary<Guid, (HashSet<int>, HashSet<int>)> dictToBeSelected = new Dictionary<Guid, (HashSet<int>, HashSet<int>)>();

            // Grab selected edges and vertices

            var sel = WriteBackUvs();
            foreach (var item in sel)
            {
                RhinoObject obj = doc.Objects.FindId(item.Key);
                var mesh = obj as MeshObject;

                if (mesh == null)
                    continue;

                var meshGeometry = mesh.MeshGeometry;

                HashSet<int> selVertsContainer = new HashSet<int>();

                int vertexOffset = 0;
                foreach (UvUtils.MeshStorage selItem in item.Value)
                {
                    var mshUvs = selItem.OriginalMesh;
                    foreach (int selVert in selItem.SelectedVerts)
                    {
                        selVertsContainer.Add(selVert + vertexOffset);
                    }

                    vertexOffset += mshUvs.Vertices.Count;
                }

                var selEdgesContainer = MeshUtils.GetEdgesFromVertexSelection(meshGeometry, selVertsContainer);

                dictToBeSelected[mesh.Id] = (selVertsContainer, selEdgesContainer);
            }

            // Every document object is deselected first, so the result replaces the document's
            // selection.
            doc.Objects.UnselectAll();

            foreach (var item in dictToBeSelected)
            {
                RhinoObject obj = doc.Objects.FindId(item.Key);
                var mesh = obj as MeshObject;

                if (mesh == null)
                    continue;

                HashSet<int> selVerts = item.Value.Item1;
                HashSet<int> selEdges = item.Value.Item2;

                CommonUtils.SelectMeshVertices(doc,mesh, selVerts, selEdges);
            }
        }

        /// <summary>
        /// Only groups the parts by RhinoId, keeping UvStorage order within each group; it changes
        /// nothing.
        /// </summary>
        public Dictionary<Guid, List<UvUtils.MeshStorage>> WriteBackUvs()
        {
            Dictionary<Guid, List<UvUtils.MeshStorage>> selectionByRhId = new Dictionary<Guid, List<UvUtils.MeshStorage>>();

            foreach (var item in UvStorage)
            {
                if (!selectionByRhId.ContainsKey(item.RhinoId))
                {
                    selectionByRhId[item.RhinoId] = new List<UvUtils.MeshStorage>();
                }

                selectionByRhId[item.RhinoId].Add(item);
            }

            return selectionByRhId;
        }

        /// <summary>
        /// Invalid parts are logged and skipped. Each valid part's UV mesh is appended into one
        /// Mesh per RhinoId.
        /// </summary>
        public List<Mesh> GenerateUvMeshes(RhinoDoc doc, out List<int> materialIds)
        {
            Dictionary<Guid, Mesh> selectionByRhId = new Dictionary<Guid, Mesh>();

            foreach (var item in UvStorage)
            {
                if (!item.IsValid(out string errorMsg))
                {
                    Error("Error generating uv meshes: " + errorMsg);
                    continue;
                }

                var uv = item.BuildUvMesh();

                if (!selectionByRhId.ContainsKey(item.RhinoId))
                    selectionByRhId[item.RhinoId] = new Mesh();

                selectionByRhId[item.RhinoId].Append(uv);
            }

            // materialIds[i] belongs to meshes[i], taken from each object's attributes in
            // dictionary order.
            materialIds = new List<int>(selectionByRhId.Count);
            var meshes = new List<Mesh>(selectionByRhId.Count);

            foreach (var item in selectionByRhId)
            {
                RhinoObject obj = doc.Objects.FindId(item.Key);
                materialIds.Add(obj.Attributes.MaterialIndex);
                meshes.Add(item.Value);
            }
            

            return meshes;
        }

        /// <summary>
        /// Trims any redoable records, appends the command, moves the cursor to the end and marks
        /// the panel dirty. Example: three records after two undos leave the cursor at 1; a push
        /// removes two and appends one, giving count and cursor 2.
        /// </summary>
        void PushUndoRecord(UvCommandContainer command)
        {
            // Check here if we can add a position...
            if(m_commandHistory.Count > 0)
            {
                if(m_nextUndoIndex < m_commandHistory.Count)
                {
                    // Pushing a new command drops every record at or after the cursor, so an
                    // undone step can no longer be redone. This trim runs whenever the history
                    // holds any records.
                    m_commandHistory.RemoveRange(m_nextUndoIndex, (m_commandHistory.Count - m_nextUndoIndex));
                }
            }
            m_commandHistory.Add(command);
            m_nextUndoIndex = m_commandHistory.Count;
            m_outerThis.MarkDirty();
        }

        /// <summary>
        /// Reverts the record just below the cursor. Example: three records with the cursor at 3
        /// run record 2's Undo and leave the cursor at 2; Redo then runs record 2's Redo and
        /// returns it to 3.
        /// </summary>
        public void Undo()
        {
            if(m_commandHistory.Count == 0 || m_nextUndoIndex <= 0)
            {
                return;
            }

            int undoIndex = m_nextUndoIndex - 1;
            var command = m_commandHistory[undoIndex];
            command.Undo();
            m_nextUndoIndex--;
            m_target.Invalidate();
        }

        public void Redo()
        {
            if(m_nextUndoIndex == m_commandHistory.Count)
            {
                return;
            }

            int redoIndex = m_nextUndoIndex;
            var command = m_commandHistory[redoIndex];
            command.Redo();
            m_nextUndoIndex++;
            m_target.Invalidate();
        }

        /// <summary>
        /// Passes the document, file name and every part to UvWriter.WriteUvs.
        /// </summary>
        public void ExportLayout(RhinoDoc doc, string filename)
        {
            UvWriter.WriteUvs(doc, filename, UvStorage);
        }

    }
}
