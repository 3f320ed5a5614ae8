// Stand-in for RhinoCommon's Rhino.UI.Controls (Rhino can't be had here): the Rhino controls the project builds its panels with, written from what the project calls.
using System.Collections.ObjectModel;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI.Controls
{
    /// <summary>A flat button showing an image.</summary>
    public class ImageButton : Button
    {
        static ImageButton() { HeadlessEto.Init(); }
    }

    /// <summary>A horizontal separator line.</summary>
    public class Divider : Panel
    {
        static Divider() { HeadlessEto.Init(); }
    }

    /// <summary>A numeric field that reads values typed with units. Partial: SetFormatUnitSystem(RhinoDoc) belongs beside RhinoDoc.</summary>
    public partial class NumericUpDownWithUnitParsing : NumericStepper
    {
        static NumericUpDownWithUnitParsing() { HeadlessEto.Init(); }

        public NumericUpDownWithUnitParsing(bool parseUnits) { ParseUnits = parseUnits; }

        public bool ParseUnits { get; }
    }

    public enum GridWrapMode { Horizontal, WrapPanel }

    /// <summary>Lays its Items out in a grid of ItemSize cells; headless, they stand in one row.</summary>
    public class ControlGridLayout : Panel
    {
        static ControlGridLayout() { HeadlessEto.Init(); }

        readonly StackLayout m_stack = new StackLayout { Orientation = Orientation.Horizontal };

        public ControlGridLayout()
        {
            Items = new ItemCollection(m_stack);
            Content = m_stack;
        }

        public Collection<Control> Items { get; }
        public Size ItemSize { get; set; }
        public int ItemPadding { get; set; }
        public bool ArrangeControls { get; set; }
        public bool CenterAlign { get; set; }
        public GridWrapMode GridWrapMode { get; set; }

        sealed class ItemCollection : Collection<Control>
        {
            readonly StackLayout m_stack;
            public ItemCollection(StackLayout stack) { m_stack = stack; }

            protected override void InsertItem(int index, Control item) { base.InsertItem(index, item); m_stack.Items.Insert(index, item); }
            protected override void RemoveItem(int index) { base.RemoveItem(index); m_stack.Items.RemoveAt(index); }
            protected override void SetItem(int index, Control item) { base.SetItem(index, item); m_stack.Items[index] = item; }
            protected override void ClearItems() { base.ClearItems(); m_stack.Items.Clear(); }
        }
    }

    public static class RhinoLayout
    {
        /// <summary>Rhino repaints panels in its own colours unless told not to; headless nothing is painted.</summary>
        public static void DisablePanelColorStyling(Control control) { }
    }
}
