/*
 * Wraps a control in a table between two empty rows that take the spare height, keeping its
 * natural height.
 */
using Eto.Forms;

namespace GaltaLio {
	public static class CustomControls
	{
		public static TableLayout NonStretchableInRow(this Control control)
		{
			var layout = new TableLayout();

			layout.Rows.Add(null);
			layout.Rows.Add(
				new TableRow(
					new TableCell(control)
				)
				{
					ScaleHeight = false
				}
			);
			layout.Rows.Add(null);

			return layout;
		}
	}

}
