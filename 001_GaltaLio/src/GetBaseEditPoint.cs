using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Callavo;
using System;

namespace GaltaLio
{
	/// <summary>
	/// This combination allows for the selection of editing points from the container.
	/// The container must be in the form of a mesh, and a case class must be created
	/// based on this class.
	/// </summary>
	abstract class GetBaseEditPoint : GetPoint, IDisposable
	{
		/// <summary>
		/// World-space distance the cursor must move from the press point before a drag counts as a
		/// window selection.
		/// </summary>
		const double Tol = 0.1;

		protected RhinoDoc m_doc;

		protected GetBaseEditPointConduit m_editConduit;

		// The rectangle that represents the extent of the selection region
		protected Point2d m_selectionRectPt1 = Point2d.Unset;
		protected Point2d m_selectionRectPt2 = Point2d.Unset;

		protected bool m_isRectSelection;
		protected Guid m_source = Guid.Empty;

		// A list representing the clicked points (read-only)
		protected List<Point3d> m_editPoints = new List<Point3d>();

		// Hash of the position of the edit point selected
		protected HashSet<int> m_selectedIndices = new HashSet<int>();

		// The marked position of the point at the start of the drag
		Point3d PointBeforeDragging;

		public CustomBaseMouseCallback Callback;

		// Display Conduit
		protected abstract void SetConduit(RhinoDoc doc);

		internal List<Point3d> EditPoints { get { return m_editPoints; } }

		public HashSet<int> SelectedIndices { get { return m_selectedIndices; } }

		/// <summary>
		/// SetConduit must run before InitializeEditPoints, because initialisation writes to the
		/// conduit.
		/// </summary>
		internal GetBaseEditPoint(RhinoDoc doc, Guid source)
		{
			m_doc = doc;
			m_source = source;
			Callback = new CustomBaseMouseCallback(doc);

			SetConduit(doc);
			InitializeEditPoints();

			FullFrameRedrawDuringGet = true;
			PermitObjectSnap(false);
			PermitOrthoSnap(false);
			SetCommandPrompt(Callavo.I18n.Tr("Select control point"));
			AcceptNothing(true);
			AcceptUndo(true);
			// This turns the global object snap setting on even though snapping is not permitted
			// for this getter.
			ModelAidSettings.Osnap = true;
			ModelAidSettings.GridSnap = false;
			doc.Objects.UnselectAll();
			doc.Views.Redraw();
		}

		/// <summary>
		/// Screen coordinate acquisition of the extent of selection area
		/// </summary>
		/// <param name="rect"> Returns the selection area on the screen </param>
		/// <returns> Array of vertex coordinates of the selected region </returns>
		public Point2d[] GetRectCorners(out Rectangle rect)
		{
			double minX = m_selectionRectPt1.X;
			double minY = m_selectionRectPt1.Y;
			// The width and height are truncated to whole pixels, so the returned corners can be
			// up to one pixel short of the second point.
			var width = (int)Math.Abs(m_selectionRectPt2.X - m_selectionRectPt1.X);
			var height = (int)Math.Abs(m_selectionRectPt2.Y - m_selectionRectPt1.Y);
			if (m_selectionRectPt1.X > m_selectionRectPt2.X) { minX = m_selectionRectPt2.X; }
			if (m_selectionRectPt1.Y > m_selectionRectPt2.Y) { minY = m_selectionRectPt2.Y; }
			rect = new Rectangle((int)minX, (int)minY, width, height);

			return new Point2d[]
			{
				new Point2d(minX,minY),
				new Point2d(minX + width,minY),
				new Point2d(minX + width, minY + height),
				new Point2d(minX, minY + height)
			};
		}

		protected override void Dispose(bool disposing)
		{
			m_editConduit.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Edit point selection function
		/// Single point selection, or drag selection or window selection
		/// </summary>
		/// <param name="res"> Visualisation of the operation </param>
		/// <returns> true: Selection of one or more edit points is possible
		/// false : No edit point can be selected
		/// Supports selecting multiple objects </returns>
		internal virtual bool SelectEditPoints(out GetResult res)
		{
			// Reset the drag option flag
			m_isRectSelection = false;

			// Edit point selection
			res = Get(true);

			// Returns true whenever a point event occurred, including when nothing was hit. A
			// non-point result returns false.
			switch (res)
			{
				case GetResult.Point:
					if (!m_isRectSelection)
					{
						var pt = Point();
						if (SetEditPoint(pt)) return true;

						// A click that hits no edit point is reported as NoResult but still
						// returns true.
						res = GetResult.NoResult;
						return true;
					}
					else
                    {
						// Area selection
						// Determine the selection extent and create the prefectum
						m_isRectSelection = false;			
						var vertices = GetRectCorners(out Rectangle rect);
						var frustumlines = new List<Line>();
						foreach (var corner in vertices)
						{
							var activeView = m_doc.Views.ActiveView;
							if (activeView.ActiveViewport.GetFrustumLine(corner.X, corner.Y, out Line line))
							{
								frustumlines.Add(line);
							}
						}

						var planes = new List<Plane>();
						for (int i = 0; i < frustumlines.Count; i++)
						{
							var line0 = frustumlines[i];
							var line1 = frustumlines[(i + 1) % frustumlines.Count];
							// Each plane passes through two adjacent frustum lines, so the four
							// planes bound the window's volume. A point inside lies on the
							// positive-Z side of every plane.
							var plane = new Plane(line1.From, line1.To, line0.From);
							planes.Add(plane);
						}
			
						// From the selected Prefectum, the Equip Point inside is added to the SelectedIndex
						if (!SetEditPointsInVolume(planes)) res = GetResult.NoResult;
						m_editConduit.EditPoints = m_editPoints;
						m_editConduit.SelectedIndices = m_selectedIndices;
						m_doc.Views.Redraw();
					}
					return true;
			}

			return false;
		}

		/// <summary>
		/// Initialize the edit point and selected candidate point information
		/// </summary>
		internal virtual void InitializeEditPoints()
		{
			ClearConstructionPoints();
			m_selectedIndices.Clear();
			m_editPoints.Clear();
			m_editConduit.EditPoints = m_editPoints;
			m_editConduit.SelectedIndices = m_selectedIndices;
		}

		/// <summary>
		/// Enable or disable the display conduit
		/// </summary>
		/// <param name="enable"> valid/invalid will be reflected </param>
		internal void ToggleConduit(bool enable)
		{
			m_editConduit.Enabled = enable;
		}

		/// <summary>
		/// Treatment for mouse movement
		/// </summary>
		/// <param name="e"> Mouse Movement Processing Execution Object </param>
		protected override void OnMouseMove(GetPointMouseEventArgs e)
		{
			// When the mouse left and right buttons are in a set state (only the left button is dragged)
			// The set state at the beginning of the drag is the point in time that got a Mouse Movement,
			// so the correspondence is made by registering it in OnMouseUp separately.
			// In Rhino 6, depending on the environment, the cursor position of the point just after
			// being pressed may not be properly sampled, so the timing of the registration is a drag.
			// Take care that it is changing.
			if (!m_isRectSelection && Callback.DragFlag)
			{
				// The window's first corner is projected from the press position. It is set on
				// mouse move rather than mouse down because the point sampled right after a press
				// can be wrong.
				m_selectionRectPt1 = e.Viewport.WorldToClient(PointBeforeDragging);
				var length = PointBeforeDragging.DistanceTo(e.Point);
				if (length > Tol)
				{
					m_isRectSelection = true;
                }
			}
			base.OnMouseMove(e);
		}

		/// <summary>
		/// Treatment for mouse presses
		/// </summary>
		/// <param name="e"> The proceeds of mouse Operation </param>
		protected override void OnMouseDown(GetPointMouseEventArgs e)
		{
			base.OnMouseDown(e);
			
			// Shift or Ctrl adds to the existing selection; a plain click starts a new one.
			if (!e.ShiftKeyDown && !e.ControlKeyDown)
			{
				// Clear the previously selected point information
				m_selectedIndices.Clear();
			}

			// Save the position before dragging
			PointBeforeDragging = e.Point;
			m_doc.Views.Redraw();
		}
		
		// Treatment to respond to the currently active display viewport
		protected override void OnDynamicDraw(GetPointDrawEventArgs e)
		{
			// If the drag state is set in the mode to lengthen the distance between the registration point and the current mouse position
			// Process to draw a selection rectangle
			if (!Callback.DragFlag) return;
			if (!m_isRectSelection) return;
			m_selectionRectPt2 = e.Viewport.WorldToClient(e.CurrentPoint);

			// Area selection
			GetRectCorners(out Rectangle rect);
			e.Display.Draw2dRectangle(rect, Color.Black, 1, ApplicationSettings.AppearanceSettings.SelectionWindowFillColor);
		}

		/// <summary>
		/// Edit point is selected from within the selection volume
		/// </summary>
		/// <param name="selectionVolume"> List of Prefectum </param>
		/// <returns> true: One or more points can be selected
		/// false : No edit point can be selected </returns>
		internal bool SetEditPointsInVolume(List<Plane> selectionVolume)
		{
			bool isIntersected = false;
			for (int i = 0; i < selectionVolume.Count; i++)
			{
				// Returns false when all the planes are equal, which happens with a zero-size
				// window or when fewer than two corners give frustum lines.
				if (i != 0 && selectionVolume[i] != selectionVolume[i-1])
				{
					isIntersected = true;
					break;
				}
			}
			if (!isIntersected) return false;

			for (int i = 0; i < m_editPoints.Count; i++)
			{
				var pt = m_editPoints[i];

				// Whether it is included in the selection area
				var isContained = true;
				foreach (var plane in selectionVolume)
				{
					// A point that cannot be remapped, or that lies behind any plane, is outside
					// the window.
					if (!plane.RemapToPlaneSpace(pt, out Point3d newPt) || newPt.Z < 0)
					{
						isContained = false;
						break;
					}
				}
				if (isContained) m_selectedIndices.Add(i);
			}
			if (m_selectedIndices.Count == 0) return false;

			return true;
		}

		/// <summary>
		/// Edit point is selected from within the selection volume
		/// </summary>
		/// <param name="pt"> Search position </param>
		/// <param name="tol"> Tolerance </param>
		/// <returns> true: One or more points can be selected
		/// false : No edit point can be selected </returns>
		protected bool SetEditPoint(Point3d pt, double tol = 0.01)
		{
			for (int i = 0; i < m_editPoints.Count; i++)
			{
				var length = m_editPoints[i].DistanceTo(pt);
				if (length < tol)
					m_selectedIndices.Add(i);
			}
			// Also true when earlier selections remain and nothing new was hit.
			return m_selectedIndices.Count > 0;
		}
		#region conduit

		/// <summary>
		/// Display Conduit
		/// </summary>
		protected class GetBaseEditPointConduit : CallavoDisplayConduit, IDisposable
		{
			// The size of the point (pixels) that was put on the mesh
			const int PointSize = 3;

			// A list representing the clicked points (read-only)
			protected List<Point3d> m_editPoints = new List<Point3d>();

			// Hash of the position of the edit point selected
			protected HashSet<int> m_selectedIndices = new HashSet<int>();

			// Constructor
			public GetBaseEditPointConduit(RhinoDoc doc) : base(doc) { Enabled = true; }

			// Assignment of a list representing the read-only point
			internal List<Point3d> EditPoints { set { m_editPoints = value; } }

			// Setting Up a Hash of the Selected Edit Point
			public HashSet<int> SelectedIndices { set { m_selectedIndices = value; } }

			// Discard process
			public void Dispose() { Enabled = false; }

			// Display process of edit point
			protected override void PostDrawObjects(DrawEventArgs e)
			{
				// Judgment of display eligibility
				if (!IsValidDoc(e)) return;

				base.PostDrawObjects(e);

				// Draw edit points
				for (int i = 0; i < m_editPoints.Count; i++)
				{
					var pt = m_editPoints[i];

					// Coloring
					var clr = m_selectedIndices.Contains(i) ? ApplicationSettings.AppearanceSettings.SelectedObjectColor : Color.Black;
					e.Display.DrawPoint(pt, PointStyle.RoundControlPoint, PointSize, clr);
				}
			}

		}
		#endregion
	}
}
