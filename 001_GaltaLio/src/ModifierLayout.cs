/*
 * Static helpers for building modifier editing forms as rows of a right-aligned label followed by
 * controls.
 */
using Eto.Drawing;
using Eto.Forms;

namespace GaltaLio{
    class ModifierLayout: TableLayout
    {

        static readonly Size LabelSize = new Size(-1, 24);

        public static Label CreateLabel(string label)
        {
            var lbl = new Label(){Size = LabelSize};
            // The three-space padding on each side keeps the label text away from the cell edges,
            // and the height is fixed at 24.
            lbl.Text = "   " + label + "   ";
            lbl.TextAlignment = TextAlignment.Right;
            return lbl;
        }

        public static TableRow CreateRow(string label, Control ctrl)
        {
            return new TableRow() {
                        Cells = { CreateLabel(label), ctrl} };
        }

        /// <summary>
        /// Requires at least one control, since ctrls[0] is read directly. All the controls share
        /// one horizontally scaled row nested in the second cell. A call with a single control
        /// picks the two-argument overload instead.
        /// </summary>
        public static TableRow CreateRow(string label, params Control[] ctrls)
        {
                var ctrlRow = TableLayout.HorizontalScaled(5, ctrls[0]);
                for(int i=1;i<ctrls.Length;i++)
                    ctrlRow.Rows[0].Cells.Add(ctrls[i]);

                return new TableRow() {
                            Cells = { CreateLabel(label), ctrlRow} };
        }

        /// <summary>
        /// Builds an unlabeled row with one cell per control, in argument order.
        /// </summary>
        public static TableRow CreateRow(params Control[] ctrls)
        {
            var row = new TableRow();
            foreach(Control ctrl in ctrls)
                row.Cells.Add(ctrl);
            return row;
        }

        public ModifierLayout()
        {
            this.Spacing = new Eto.Drawing.Size(5,5);
        }

    }
}
