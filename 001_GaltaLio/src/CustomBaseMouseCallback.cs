using System;
using Rhino;
using Rhino.UI;

namespace GaltaLio {
	/// <summary>
	/// Customized mouse callback.
	/// Enables the user to prevent the entire Rhino viewport from having to be redrawn by
	/// simultaneously indicating the drag status of the left and right mouse buttons.
	/// </summary>
	public class CustomBaseMouseCallback : MouseCallback, IDisposable
	{
		/// <summary>
		/// True from a left-button press until any button is released. Read by the point getters to
		/// detect a drag.
		/// </summary>
		public bool DragFlag;

		RhinoDoc m_doc;

		public CustomBaseMouseCallback(RhinoDoc doc)
		{
			Enabled = true;
			m_doc = doc;
		}

		protected override void OnMouseUp(MouseCallbackEventArgs e)
		{
			base.OnMouseUp(e);

			// When the mouse button is released, the operation is completed and is redrawn in the entire Rhino viewport
			DragFlag = false;
			// Redraws all views once the drag ends.
			m_doc.Views.Redraw();
		}

		protected override void OnMouseDown(MouseCallbackEventArgs e)
		{
			// Only left button is treated as the target, and the dragging state is set when the mouse is pressed
			if (e.MouseButton == MouseButton.Left)
				DragFlag = true;
		}

		public void Dispose()
		{
			Enabled = false;
		}
	}
}
