/*
 * Shows a settings form for lace creation. It reads its starting values from a shared
 * LaceCreationData object and copies the control values back only when OK is pressed. The
 * constructor builds the controls, adds the localized drop-down items, then selects the stored
 * values. The support pick works on the data object directly, so Cancel does not undo it.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using System;
using Rhino.UI;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino;

namespace GaltaLio.UX
{
    public class LacesCreateDialog : Dialog
    {
        /// <summary>
        /// Shared with the caller. OK mutates this object in place, while PickSupport receives the
        /// field by ref and may replace the reference held here.
        /// </summary>
        Callavo.LaceCreationData m_data;

        Label m_typeLbl;
        DropDown m_typeCombo;
        Label m_extremitiesLbl;
        DropDown m_extrCombo;
        GroupBox m_geomGbx;
        GroupBox m_paramBox;

        Label m_widthLbl;
        NumericStepper m_widthUpDown;

        Label m_thicknessLbl;
        NumericStepper m_thickNessUpDown;

        CheckBox m_buildInsideChk;
        CheckBox m_convertToSubD;

        Button m_pickSupportBttn;
        Label m_pickLbl;

        Button m_okBtn;
        Button m_cancelBtn;

        /// <summary>
        /// Starts false, so any close other than OK reads as cancelled.
        /// </summary>
        public bool DialogResult { get; private set; }

        public LacesCreateDialog(Callavo.LaceCreationData data)
        {
            m_data = data;

            InitializeComponent();

            // Set the other UI fields.
            LocalizeForm();
            // Runs after LocalizeForm because LocalizeForm adds the drop-down items that these
            // SelectedIndex values point into.
            FillForm();

            // Register the event handlers the wire everything up.
            m_pickSupportBttn.Click += OnPickSupportClicked;
            m_okBtn.Click += OnOkClicked;
            m_cancelBtn.Click += (sender, e) =>
            {
                DialogResult = false;
                Close();
            };
            // Attached after FillForm, so FillForm calls OnSelectedTypeChanged itself to set the
            // initial thickness state.
            m_typeCombo.SelectedIndexChanged += OnSelectedTypeChanged;

            // Register the DefaultButton.
            DefaultButton = m_okBtn;
        }

        private void FillForm()
        {
            m_extrCombo.SelectedIndex = m_data.ExtremitiesIndex;
            // The enum's numeric value doubles as the list index, so the item order added in
            // LocalizeForm must match ETypeProfile.
            m_typeCombo.SelectedIndex = (int)m_data.TypeProfile;

            m_widthUpDown.Value = m_data.Width;
            m_thickNessUpDown.Value = m_data.Thickness;

            m_buildInsideChk.Checked = m_data.PiecesInContraints;
            m_convertToSubD.Checked = m_data.ConvertToSubD;

            OnSelectedTypeChanged(null, null);
        }

        private void LocalizeForm()
        {
            this.Title =                             I18n.Tr("Laces settings");

            m_okBtn.Text =                           I18n.Tr("OK");
            m_cancelBtn.Text =                       I18n.Tr("Cancel");

            m_typeLbl = new Label() { Text =         I18n.Tr("Section") };
            m_typeCombo.Items.Add(                I18n.Tr("Round"));
            m_typeCombo.Items.Add(                I18n.Tr("Flat"));
            m_typeCombo.Items.Add(                I18n.Tr("Square"));
            m_typeCombo.Items.Add(                I18n.Tr("Stitched"));
            m_typeCombo.Items.Add(                I18n.Tr("FlatZero"));
            m_typeCombo.Items.Add(                I18n.Tr("User"));

            m_widthLbl = new Label() { Text =        I18n.Tr("Width") };
            m_thicknessLbl = new Label()        {Text = I18n.Tr("Thickness") };

            m_geomGbx.Text =                         I18n.Tr("Geometry");
            m_paramBox.Text =                        I18n.Tr("Parameters");

            m_extremitiesLbl = new Label() { Text =  I18n.Tr("Extremities") };
            m_extrCombo.Items.Add(                I18n.Tr("None"));
            m_extrCombo.Items.Add(                I18n.Tr("Open"));
            m_extrCombo.Items.Add(                I18n.Tr("Inside"));
            m_extrCombo.Items.Add(                I18n.Tr("Tied"));


        }

        void OnOkClicked(object sender, EventArgs e)
        {
            m_data.ExtremitiesIndex = m_extrCombo.SelectedIndex;
            m_data.TypeProfile = (LaceCreationData.ETypeProfile)m_typeCombo.SelectedIndex;
            
            m_data.Width = m_widthUpDown.Value;
            m_data.Thickness = m_thickNessUpDown.Value;

            // Checked is nullable, and a null state is stored as false.
            m_data.PiecesInContraints = m_buildInsideChk.Checked.GetValueOrDefault();
            m_data.ConvertToSubD= m_convertToSubD.Checked.GetValueOrDefault();

            DialogResult = true;
            Close();
        }

        void OnPickSupportClicked(object sender, EventArgs e)
        {
            // PickSupport may update or replace m_data during the pick, and the controls are not
            // refreshed from it here.
            this.PushPickButton((s, ev) => LacesUtils.PickSupport(ref m_data));
        }

        void OnSelectedTypeChanged(object sender, EventArgs e)
        {
            // Thickness only applies to the Flat and Stitched sections; for every other section
            // the stepper and its label are disabled.
            var v = (m_typeCombo.SelectedIndex == (int)LaceCreationData.ETypeProfile.Flat || m_typeCombo.SelectedIndex == (int)LaceCreationData.ETypeProfile.Stitched);
            m_thickNessUpDown.Enabled = v;
            m_thicknessLbl.Enabled = v;
        }


        /// <summary>
        /// A null leading cell in the last row pushes Cancel and OK to the right. Both steppers
        /// move in steps of 0.1 and show one decimal.
        /// </summary>
        void InitializeComponent()
        {
            MinimumSize = new Size(300, 180);
            Padding = 5;


            m_typeLbl = new Label() { Text = I18n.Tr("Section") };
            m_typeCombo = new DropDown();
            m_widthLbl = new Label() { Text = I18n.Tr("Width") };
            m_thicknessLbl = new Label() { Text = I18n.Tr("Thickness") };
            m_widthUpDown = new NumericStepper() { Increment = 0.1f, DecimalPlaces = 1 };
            m_thickNessUpDown = new NumericStepper() { Increment = 0.1f, DecimalPlaces = 1 };
            m_geomGbx = new GroupBox
            {
                Content = new TableLayout
                {
                    Padding = new Padding(0, 5, 0, 0),
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        new TableRow(m_typeLbl, m_typeCombo),
                        new TableRow(m_widthLbl, new TableCell(m_widthUpDown, true)),
                        new TableRow(m_thicknessLbl, new TableCell(m_thickNessUpDown, true))
                    }
                }
            };

            m_extremitiesLbl = new Label() { Text = I18n.Tr("Extremities") };

            m_extrCombo = new DropDown();

            m_buildInsideChk = new CheckBox() { Text = I18n.Tr("Piece in tunnels") };
            m_convertToSubD = new CheckBox() { Text = I18n.Tr("Convert to SubD") };

            m_pickLbl = new Label() { Text = I18n.Tr("Pick") };
            m_pickSupportBttn = new Button() { Text = I18n.Tr("Support"), Image = Resources.PickIcon };

            m_cancelBtn = new Button();
            m_okBtn = new Button();

            m_paramBox = new GroupBox
            {
                Content = new TableLayout
                {
                    Padding = new Padding(0, 5, 0, 0),
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        TableLayout.Horizontal(5, m_buildInsideChk, m_convertToSubD),
                        new TableRow(m_extremitiesLbl, m_extrCombo),
                    }
                }
            };



            Content = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    TableLayout.Horizontal(m_geomGbx),
                    TableLayout.Horizontal(m_paramBox),
                    TableLayout.Horizontal(5, null, m_cancelBtn, m_okBtn),
                }
            };
        }
    }
}
