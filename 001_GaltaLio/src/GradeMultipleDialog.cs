/*
 * Collects the settings for grading several objects from one sample: a size style, a sample size,
 * an iteration limit, the objects to grade, the range and increments of the size table, and single
 * sizes edited in the grid. The constructor runs a fixed sequence. It builds the controls, fills
 * in the texts and style names, loads the steppers from the first style, attaches the handlers and
 * fills the grid. The m_inhibitEvents flag is shared by the handlers so that changes made from
 * code are ignored. Only OK fills TargetSizes and writes MaxIterations back into m_data, while
 * Cancel and Escape touch neither.
 */
using System;
using System.Collections.Generic;

using Eto;
using Eto.Forms;
using Eto.Drawing;

using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Input;
using Rhino.Input.Custom;

using Callavo;
using static Callavo.GradingUtils;

namespace GaltaLio
{
    public partial class GradeMultipleDialog : Dialog<bool>
    {
        /// <summary>
        /// OriginLength and OriginPerimeter are read to infer the sample size and build the table;
        /// OtherObjs is replaced by Pick and MaxIterations by OK.
        /// </summary>
        private LastGradingData m_data;
        /// <summary>
        /// Set by OnStyleChanged, but the grid is built from the stepper values rather than from
        /// this field.
        /// </summary>
        private SizeStyle m_style = UkGradeTable;
        /// <summary>
        /// Set while code writes to controls or rebuilds the grid, so handlers reached in the
        /// meantime return at once instead of reloading or recursing.
        /// </summary>
        private bool m_inhibitEvents;
        /// <summary>
        /// Stays null until OK is clicked; then it holds one entry per grid row, including values
        /// edited in the grid.
        /// </summary>
        public List<SizeItem> TargetSizes;

        // General UI
        private readonly Size TableSize = new Size(305, 275);
        /// <summary>
        /// Decimal places shown by the sample size stepper, so a size such as 7.5 displays exactly.
        /// </summary>
        private const int DecimalPlacesSizeUpDown = 1;
        private const int LeftColumnWidth = 280;

        // Forms
        private GroupBox m_gradeGbox;
        private Label m_sizeStyleLbl;
        private DropDown m_sizeStyleCombo;
        private Label m_sampleSize;
        private NumericStepper m_sampleSizeUpDown;
        private Label m_maxIterLbl;
        private NumericStepper m_maxIterUpDown; 
        private Button m_pickBtn;
        private Label m_pickLbl;
        private GroupBox m_overrideGbx;        
        private Label m_minSizeLbl;
        private NumericStepper m_minSizeUpDown;
        private Label m_maxSizeLbl;
        private NumericStepper m_maxSizeUpDown;
        private Label m_incLbl;
        private NumericStepper m_incrementUpDown;
        private Label m_lengthIncLbl;
        private NumericStepper m_lengthIncUpDown;
        private Label m_ballIncLbl;
        private NumericStepper m_ballIncUpDown;        
        private Button m_refreshBttn;
        private SizeGrid m_overrideGrid;      
        private Button m_cancBtn;
        private Button m_okBtn;

        // Constructor
        public GradeMultipleDialog( LastGradingData data )
        {
            m_data = data;
            // Order matters: the controls must exist before texts and items are set, the drop-down
            // needs its items before FillForm selects index 0, and handlers are attached only
            // after the initial values are written, so those writes fire nothing.
            InitializeComponent();
            LocalizeForm();
            FillForm();
            // Called directly with its default arguments to load the ranges and sample size of the
            // selected style.
            OnStyleChanged();
            MapEvents();
            FillTable();
        }


        // Methods
        void FillForm()
        {
            m_inhibitEvents = true;
            m_style = UkGradeTable;
            m_sizeStyleCombo.SelectedIndex = 0;
            
            m_maxIterUpDown.Value = m_data.MaxIterations;
            // The sample size is inferred from the sample's length in the UK table, which matches
            // the style selected at index 0.
            m_sampleSizeUpDown.Value = InferCurrentSizeByLength(m_style, m_data.OriginLength);
            m_inhibitEvents = false;
            SetNumericSteppers();
        }

        void FillTable()
        {
            m_inhibitEvents = true;
            m_overrideGrid.Columns[0].HeaderText = I18n.Tr("Size");
            m_overrideGrid.Columns[1].HeaderText = I18n.Tr("Length");
            m_overrideGrid.Columns[2].HeaderText = I18n.Tr("Ball girth");
            m_inhibitEvents = false;
            // The flag is cleared first because ReloadTable returns immediately while it is set.
            ReloadTable();
        }

        void LocalizeForm()
        {
            m_sizeStyleLbl.Text = I18n.Tr("Size style") + ":";            
            m_sampleSize.Text = I18n.Tr("Sample size") + ":";
            m_pickLbl.Text = I18n.Tr("Objects to grade") + ":";
            m_pickBtn.Text = I18n.Tr("Pick") + ", 0 " + I18n.Tr("selected");
            m_gradeGbox.Text = I18n.Tr("General");

            m_overrideGbx.Text = I18n.Tr("Override table");
            m_minSizeLbl.Text = I18n.Tr("Min size");
            m_maxSizeLbl.Text = I18n.Tr("Max size");
            m_incLbl.Text = I18n.Tr("Size increment");
            m_lengthIncLbl.Text = I18n.Tr("Length increment");
            m_ballIncLbl.Text = I18n.Tr("Ball increment");
            m_refreshBttn.Text = I18n.Tr("Refresh");

            m_cancBtn.Text = I18n.Tr("Cancel");
            m_okBtn.Text = I18n.Tr("OK");

            // The order of these four names must match the index switch in OnStyleChanged and
            // SetNumericSteppers: 0 UkGradeTable, 1 FrenchGradeTable, 2 USGradeTable, 3
            // MondoPointGradeTable.
            m_sizeStyleCombo.Items.Clear();
            m_sizeStyleCombo.Items.Add(UkGradeTable.PresetName);
            m_sizeStyleCombo.Items.Add(FrenchGradeTable.PresetName);
            m_sizeStyleCombo.Items.Add(USGradeTable.PresetName);
            m_sizeStyleCombo.Items.Add(MondoPointGradeTable.PresetName);
        }

        void MapEvents()
        {
            m_sizeStyleCombo.SelectedValueChanged += OnStyleChanged;
            m_okBtn.Click += OnOkClicked;
            // Cancel closes with a false result, and TargetSizes stays unset.
            m_cancBtn.Click += (s, e) => { Result = false; Close(); };
            m_pickBtn.Click += OnPickClicked;
            m_refreshBttn.Click += OnRefreshClicked;
        }

        private void OnRefreshClicked(object sender, EventArgs ev)
        {
            if( m_inhibitEvents ) return;

            // If GradingUtils.CheckSampleSize rejects the sample size for the current min, max and
            // increment, an error is shown and the grid keeps its previous rows.
            bool ok = GradingUtils.CheckSampleSize(m_sampleSizeUpDown.Value, m_minSizeUpDown.Value, m_maxSizeUpDown.Value, m_incrementUpDown.Value);
            if ( !ok )
            {
                MessageBox.Show(I18n.Tr("The selected sample size is not present in the grid.") + "\n " + I18n.Tr("Please type another sample size."), I18n.Tr("Invalid sample size"), MessageBoxType.Error);
                return;
            }
            
            ReloadTable();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Escape and Enter go through the buttons, so the same result handling runs as for a
            // click.
            if (e.Key == Keys.Escape)
            {
                m_cancBtn.PerformClick();
                return;
            }
            else if (e.Key == Keys.Enter)
            {
                m_okBtn.PerformClick();
                return;
            }
        }

        void OnPickClicked(object s, EventArgs e)
        {
            // The pick runs through PushPickButton with a GetObject prompt; a pick that does not
            // end in objects returns early and leaves m_data.OtherObjs as it was.
            Rhino.UI.EtoExtensions.PushPickButton(this, (sender, ev) =>
            {
                using (GetObject go = new GetObject())
                {
                    go.SetCommandPrompt(I18n.Tr("Please select geometries you want to grade like the selected last"));
                    go.DisablePreSelect();
                    GetResult res = go.GetMultiple(0, 0);
                    
                    if (res != GetResult.Object)
                    {
                        return;
                    }

                    m_data.OtherObjs = go.Objects();
                }
            }
            );
            
            // Runs after the pick, so the count shows the latest accepted selection, or the
            // earlier one if the pick was abandoned.
            m_pickBtn.Text = I18n.Tr("Pick") + ", " + m_data.OtherObjs.Length.ToString() + " " + I18n.Tr("selected");
        }

        void OnStyleChanged(object s = null, EventArgs e = null)
        {
            if (m_inhibitEvents) return;

            SizeStyle style = UkGradeTable;

            // Maps the drop-down index to a table; any index not listed falls back to
            // UkGradeTable.
            switch (m_sizeStyleCombo.SelectedIndex)
            {
                case 1:
                    style = FrenchGradeTable;
                    break;
                case 2:
                    style = USGradeTable;
                    break;
                case 3:
                    style = MondoPointGradeTable;
                    break;
                case 0:
                default:
                    break;
            }

            m_style = style;
            // The grid is not rebuilt here: the new ranges appear in the steppers, and Refresh
            // applies them.
            m_inhibitEvents = true;
            SetNumericSteppers();
            // Re-infers the sample size in the new style from the same origin length.
            m_sampleSizeUpDown.Value = InferCurrentSizeByLength(style, m_data.OriginLength);
            m_inhibitEvents = false;
        }

        void ReloadTable()
        {
            if (m_inhibitEvents) return;
            m_inhibitEvents = true;
            // The table uses the current stepper values, so hand-edited ranges and increments take
            // effect here instead of the preset in m_style.
            SizeStyle style = new SizeStyle
            {
                MinSize = m_minSizeUpDown.Value,
                MaxSize = m_maxSizeUpDown.Value,
                Increase = m_incrementUpDown.Value,
                UpperIncrease = new Point2d(m_lengthIncUpDown.Value, m_ballIncUpDown.Value),
                SampleSizeLength = m_data.OriginLength,
                SampleSize = m_sampleSizeUpDown.Value
            };

            List<SizeItem> gradingTable = GetGradingTable(style, m_sampleSizeUpDown.Value, m_data.OriginLength, m_data.OriginPerimeter);
            m_overrideGrid.SetDataStore(gradingTable);
            m_inhibitEvents = false;
        }        

        /// <summary>
        /// Repeats the index mapping of OnStyleChanged so FillForm can call it on its own.
        /// </summary>
        void SetNumericSteppers()
        {
            SizeStyle style = UkGradeTable;
            switch (m_sizeStyleCombo.SelectedIndex)
            {
                case 1:
                    style = FrenchGradeTable;
                    break;
                case 2:
                    style = USGradeTable;
                    break;
                case 3:
                    style = MondoPointGradeTable;
                    break;
                case 0:
                default:
                    break;
            }

            m_inhibitEvents = true;
            m_minSizeUpDown.Value = style.MinSize;
            m_maxSizeUpDown.Value = style.MaxSize;
            m_incrementUpDown.Value = style.Increase;
            // UpperIncrease packs two steps: X feeds the length increment and Y the ball
            // increment.
            m_lengthIncUpDown.Value = style.UpperIncrease.X;
            m_ballIncUpDown.Value = style.UpperIncrease.Y;
            m_inhibitEvents = false;
        }

        void OnOkClicked(object s, EventArgs e)
        {
            // SetDataStore always assigns a List<SizeGridItem>, so this cast matches once the grid
            // has been loaded.
            List<SizeGridItem> storedSizes = m_overrideGrid.DataStore as List<SizeGridItem>;
            TargetSizes = new List<SizeItem>();            

            foreach (SizeGridItem item in storedSizes)
            {
                // Length and Width become X and Y of the measures, reversing the mapping in the
                // SizeGridItem constructor, so edits made in the grid reach the result.
                SizeItem newSize = new SizeItem(new Point2d(item.Length, item.Width), item.IsSampleSize, item.SizeName);
                newSize.SizeColor = item.SizeColor;
                TargetSizes.Add(newSize);                
            }

            // The stepper holds a double; the cast drops any fraction, and the stepper is set to
            // show none.
            m_data.MaxIterations = (int)m_maxIterUpDown.Value;            

            Result = true;
            Close();
        }
    }
}
