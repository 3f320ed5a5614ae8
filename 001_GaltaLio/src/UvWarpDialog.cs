/*
 * Builds a small utility dialog that edits a UvWarpController's Mode, Hardness, Strength and
 * FixBoundaries in place while the user works. The constructor first creates the controls, then
 * copies the controller's current values into them, and only afterwards attaches the change
 * handlers, so the initial assignments never write back into the controller. Each slider and
 * stepper pair mirrors the other through a shared flag that stops the two handlers from feeding
 * each other. A Rhino mouse callback enabled at construction closes the dialog on a mouse press.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using Callavo;

namespace GaltaLio
{
    internal class UvWarpDialog : Dialog
    {
        /// <summary>
        /// Set while one control of a pair updates its partner, so the partner's handler returns
        /// early. Without it, typing 42.37 in a stepper would set the slider to 42, and the
        /// slider's handler would then push 42 back into the stepper and into the controller,
        /// losing the fraction.
        /// </summary>
        bool m_inhibitEvents = false;
        UVCallBack m_callback;
        const int UpDownWidth = 80;

        DropDown m_modeCombo;
        GroupBox m_optGbx;
        Slider m_hardnessSlider;
        NumericStepper m_hardnessUpDown;
        Slider m_strengthSlider;
        NumericStepper m_strengthUpDown;
        ToggleButton m_fixBoundBttn;

        /// <summary>
        /// Input values for the dialog.
        /// </summary>
        /// <param name="location"> Location for the dialog to open.</param>
        /// <param name="data">contains all values that can be changed by the dialog.</param>
        internal UvWarpDialog(Point location, UvWarpController data)
        {
            // InitializeComponent must run before the value assignments below, because the control
            // fields are still null until it creates them.
            base.Location = location;
            InitializeComponent();

            // Creating the callback enables it, so mouse presses close the dialog from this point
            // on.
            m_callback = new UVCallBack(this);

            m_strengthUpDown.Value = data.Strength;
            m_hardnessUpDown.Value = data.Hardness;
            // Sliders hold integers, so fractional controller values are rounded for display; for
            // example, 50.6 shows as 51 while the stepper keeps 50.60.
            m_hardnessSlider.Value = (int)Math.Round(data.Hardness);
            m_strengthSlider.Value = (int)Math.Round(data.Strength);
            // Mode values start at 1 (MovePixels), and the drop-down items are added in enum
            // order, so the index is the value minus one; Smooth (6) selects index 5.
            m_modeCombo.SelectedIndex = (int)data.Mode-1;
            m_fixBoundBttn.Checked = data.FixBoundaries;
            m_fixBoundBttn.Text = data.FixBoundaries ? I18n.Tr("Fixed") : I18n.Tr("Moving");

            m_hardnessSlider.ValueChanged += (s, e) =>
            {
                if (!m_inhibitEvents)
                {
                    m_inhibitEvents = true;
                    m_hardnessUpDown.Value = m_hardnessSlider.Value;
                    data.Hardness = m_hardnessSlider.Value;
                    m_inhibitEvents = false;
                }
            };

            m_strengthSlider.ValueChanged += (s, e) =>
            {
                if (!m_inhibitEvents)
                {
                    m_inhibitEvents = true;
                    m_strengthUpDown.Value = m_strengthSlider.Value;
                    data.Strength = m_strengthSlider.Value;
                    m_inhibitEvents = false;
                }
            };

            // The stepper is the precise source, so it writes its unrounded value to the
            // controller, while the slider only receives the rounded value.
            m_hardnessUpDown.ValueChanged += (s, e) =>
            {
                if (!m_inhibitEvents)
                {
                    m_inhibitEvents = true;
                    m_hardnessSlider.Value = (int)Math.Round(m_hardnessUpDown.Value);
                    data.Hardness = m_hardnessUpDown.Value;
                    m_inhibitEvents = false;
                }
            };

            m_strengthUpDown.ValueChanged += (s, e) =>
            {
                if (!m_inhibitEvents)
                {
                    m_inhibitEvents = true;
                    m_strengthSlider.Value = (int)Math.Round(m_strengthUpDown.Value);
                    data.Strength = m_strengthUpDown.Value;
                    m_inhibitEvents = false;
                }
            };

            m_modeCombo.SelectedIndexChanged += (s, e) => 
            {
                // These index cases follow the item order added in InitializeComponent; any other
                // index leaves Mode unchanged.
                switch (m_modeCombo.SelectedIndex)
                {
                    case 0:
                        data.Mode = UvWarpController.WarpMode.MovePixels;
                        break;
                    case 1:
                        data.Mode = UvWarpController.WarpMode.GrowArea;
                        break;
                    case 2:
                        data.Mode = UvWarpController.WarpMode.ShrinkArea;
                        break;
                    case 3:
                        data.Mode = UvWarpController.WarpMode.SwirlClock;
                        break;
                    case 4:
                        data.Mode = UvWarpController.WarpMode.SwirlCounterClock;
                        break;
                    case 5:
                        data.Mode = UvWarpController.WarpMode.Smooth;
                        break;
                    default: 
                        break;
                }
            };

            m_fixBoundBttn.CheckedChanged += (s, e) => 
            {
                data.FixBoundaries = m_fixBoundBttn.Checked;
                m_fixBoundBttn.Text = m_fixBoundBttn.Checked ? I18n.Tr("Fixed") : I18n.Tr("Moving");
            };

        }
        /// <summary>
        /// Both brush values are limited to the range 1 to 100 with a default of 50, and the
        /// steppers allow two decimal places.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Warp";
            Padding = 10;
            WindowStyle = WindowStyle.Utility;

            m_modeCombo = new DropDown();
            m_modeCombo.Items.Add(I18n.Tr("Move pixels"));
            m_modeCombo.Items.Add(I18n.Tr("Grow"));
            m_modeCombo.Items.Add(I18n.Tr("Shrink"));
            m_modeCombo.Items.Add(I18n.Tr("Swirl CW"));
            m_modeCombo.Items.Add(I18n.Tr("Swirl CCW"));
            m_modeCombo.Items.Add(I18n.Tr("Smooth"));

            m_hardnessUpDown = new NumericStepper
            {
                MinValue = 1.0,
                MaxValue = 100.0,
                Increment = 1,
                DecimalPlaces = 2,
                Value = 50.0,
                Width = UpDownWidth,
            };

            m_hardnessSlider = new Slider
            {
                MinValue = 1,
                MaxValue = 100,
                Value = 50,
            };

            m_strengthUpDown = new NumericStepper
            {
                MinValue = 1.0,
                MaxValue = 100.0,
                Increment = 1,
                DecimalPlaces = 2,
                Value = 50.0,
                Width = UpDownWidth,
            };

             m_strengthSlider = new Slider
            {
                MinValue = 1,
                MaxValue = 100,
                Value = 50,
            };
            m_fixBoundBttn = new ToggleButton { Text = I18n.Tr("Fixed") };
            var fixBoundariesLayout = new TableLayout
            {
                Padding = new Padding(5, 0, 0, 0),
                Rows = { m_fixBoundBttn }
            };

            m_optGbx = new GroupBox { Text = I18n.Tr("Brush") };
            var boxLayout = new TableLayout { Spacing = new Size(5, 5) };
            {
                boxLayout.Rows.Add(new TableRow(I18n.Tr("Hardness"), TableLayout.Horizontal(5
                       , m_hardnessSlider, m_hardnessUpDown)));
                boxLayout.Rows.Add(new TableRow(I18n.Tr("Strength"), TableLayout.Horizontal(5
                    , m_strengthSlider, m_strengthUpDown)));

                boxLayout.Rows.Add(new TableRow(I18n.Tr("Boundaries"), fixBoundariesLayout));
            }
            m_optGbx.Content = boxLayout;

            var mainLayout = new TableLayout { Spacing = new Size(5, 5) };
            mainLayout.Rows.Add(TableLayout.Horizontal(5
                                               , I18n.Tr("Mode"), m_modeCombo));
            mainLayout.Rows.Add(m_optGbx);

            Content = mainLayout;
        }

        private class UVCallBack : MouseCallback
        {
            UvWarpDialog m_owner;
            public UVCallBack(UvWarpDialog owner)
            {
                Enabled = true;
                m_owner = owner;
            }
            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                base.OnMouseDown(e);
                m_owner.Close();
            }
        }
    }

}
