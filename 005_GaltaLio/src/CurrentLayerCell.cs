/*
 * Supplies a grid cell that edits a row's Name in a borderless text box, with edits written back
 * to the row object when the box loses focus.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Rhino.UI.Controls;

namespace GaltaLio
{
    internal class CurrentLayerCell : CustomCell
    {
        private Binding m_binding;
        public CurrentLayerCell(Binding b)
        {
            m_binding = b;
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            var textBox = new TextBox
            {
                ShowBorder = false
            };

            textBox.BindDataContext(c => c.Text, Binding.Property<string>("Name"));
            // Writes the box's text back to the row's Name property whenever focus leaves the box.
            textBox.LostFocus += (s, e) => textBox.UpdateBindings(BindingUpdateMode.Source);

            return textBox;
        }

        protected override void OnConfigureCell(CellEventArgs args, Control control)
        {
            base.OnConfigureCell(args, control);
        }
    }
}
