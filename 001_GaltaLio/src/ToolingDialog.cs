/*
 * Edits the tooling drawing settings kept in the document's ToolingDrawerData through a tabbed Eto
 * dialog. The constructor acquires that data and builds every control, many of them seeded
 * straight from it. FillForm then loads the grids from the importer's placeholders and the stored
 * section lines, and only after that does MapEvents attach the handlers. Section lines that are
 * added or removed live in the grid store and in a display conduit that highlights them in the
 * viewports. Nothing is written back until OK, which copies all control state into the data and
 * sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.UI.Controls;
using Callavo;
using static Callavo.ToolingDrawerData;

namespace GaltaLio
{
    public class ToolingDialog : Dialog
    {
        /// <summary>
        /// Viewport overlay that draws each registered section curve in yellow and writes its name,
        /// if it has one, at both ends. It switches itself on when constructed. Dispose only
        /// switches it off, so its entries stay in SectionLines but stop drawing.
        /// </summary>
        public class SectionLinesConduit : CallavoDisplayConduit, IDisposable
        {
            /// <summary>
            /// Pairs of document object and label. The dialog adds and removes entries directly,
            /// and a view redraw is needed afterwards before the change shows.
            /// </summary>
            public List<Tuple<RhinoObject, string>> SectionLines = new List<Tuple<RhinoObject, string>>();
        
            public SectionLinesConduit(RhinoDoc doc) : base(doc) 
            {
                Enabled = true;
            }

            public void Dispose()
            {
                Enabled = false;
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                // Stops before any drawing, base drawing included, when IsValidDoc rejects the
                // event.
                if (!IsValidDoc(e))
                    return;
                
                base.DrawForeground(e);
            
                foreach(var lineTpl in SectionLines)
                {
                    // Entries whose geometry is not a curve are skipped, so one such entry does
                    // not stop the rest from drawing.
                    if(!(lineTpl.Item1.Geometry is Curve curve))
                        continue;

                    e.Display.DrawCurve(curve, System.Drawing.Color.Yellow, 2);
                 
                    // An unnamed line is drawn without text. A named line gets its label at both
                    // the start and end points, as 2D text of height 20.
                    if(!String.IsNullOrEmpty(lineTpl.Item2))
                    {
                        e.Display.Draw2dText(lineTpl.Item2, System.Drawing.Color.Yellow, curve.PointAtStart, false, 20);
                        e.Display.Draw2dText(lineTpl.Item2, System.Drawing.Color.Yellow, curve.PointAtEnd, false, 20);
                    }
                } 
            }
        }

        /// <summary>
        /// Row of the sections grid. Type holds the translated label text, not the enum.
        /// OnOkClicked maps it back by comparing it with m_crossSectionLbl.
        /// </summary>
        public class SectionLineGridItem
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public Guid Id { get; set; }
            public SectionLineGridItem(string name, string type, Guid id)
            {
                Name = name;
                Type = type;
                Id = id;
            }
        }

        /// <summary>
        /// Row of the title or revision grid. Key is a placeholder name found by the importer, and
        /// Value is the text entered for it.
        /// </summary>
        private class BlockGridItem
        {
            public string Key { get; set; }
            public string Value { get; set; }
            public BlockGridItem(string key, string value)
            {
                Key = key;
                Value = value;
            }
        }
      
        /// <summary>
        /// Grid cell that shows a section's type as a drop-down, wired by hand to
        /// SectionLineGridItem.Type.
        /// </summary>
        private class DropDownCell : CustomCell
        {
            public DropDownCell() : base() { }

            /// <summary>
            /// Rows that are not SectionLineGridItem get no control at all.
            /// </summary>
            protected override Control OnCreateCell(CellEventArgs e)
            {
                SectionLineGridItem item = e.Item as SectionLineGridItem;
                if (item == null)
                    return null;

                DropDown control = new DropDown { ShowBorder = false };
                // Key and text are the same translated string, so SelectedKey matches the
                // translated labels stored in item.Type.
                control.Items.Add(I18n.Tr("Cross"), I18n.Tr("Cross"));
                control.Items.Add(I18n.Tr("Longitudinal"), I18n.Tr("Longitudinal"));
                control.SelectedKey = item.Type;
                control.Tag = item;
          
                // The handler reads the row from Tag instead of capturing item, because
                // OnConfigureCell points the same control at other rows. A captured item would
                // keep receiving changes made for a different row.
                control.SelectedIndexChanged += (s, ev) => { if (control.Tag is SectionLineGridItem cur) cur.Type = control.SelectedKey; };

                return control;
            }

            protected override void OnConfigureCell(CellEventArgs e, Control control)
            {
                base.OnConfigureCell(e, control);
                SectionLineGridItem item = e.Item as SectionLineGridItem;
                if (item == null)
                    return;
                DropDown dropdown = control as DropDown;
                if (dropdown == null)
                    return;
                // Tag is set before SelectedKey. If assigning SelectedKey raises
                // SelectedIndexChanged, the handler then writes this row's own type back to this
                // row, not to the row shown before.
                dropdown.Tag = item;
                dropdown.SelectedKey = item.Type;
                dropdown.UpdateBindings();
                dropdown.Invalidate();

            }

            /// <summary>
            /// Identifies cells by section name, or empty for non-section rows. Rows with equal
            /// names return the same identifier.
            /// </summary>
            protected override string OnGetIdentifier(CellEventArgs args)
            {
                SectionLineGridItem item = args.Item as SectionLineGridItem;
                return item?.Name ?? "";
            }
        }

        RhinoDoc m_doc;
        /// <summary>
        /// Settings object that supplies the initial control values and is written only in
        /// OnOkClicked.
        /// </summary>
        ToolingDrawerData m_data;
        /// <summary>
        /// Supplies the placeholder names that decide which rows the title and revision grids
        /// contain.
        /// </summary>
        BlocksImporter m_importer;
 
        /// <summary>
        /// Backing list of the sections grid. Its ids, names and type labels become
        /// m_data.SectionLines on OK.
        /// </summary>
        ObservableCollection<SectionLineGridItem> m_sectionsDataStore;
        ObservableCollection<BlockGridItem> m_titleDataStore;
        ObservableCollection<BlockGridItem> m_revisionDataStore;
        SectionLinesConduit m_conduit;
        /// <summary>
        /// Set while code changes toggle or radio state, so the CheckedChanged handlers ignore the
        /// events raised by their own assignments.
        /// </summary>
        bool m_inhibitEvents;
        const int k_dialogWidth = 310;
        /// <summary>
        /// Side length of the square add and remove image buttons.
        /// </summary>
        const int k_iconSide = 16;

        /// <summary>
        /// Translated labels used as drop-down keys and as the text compared in OnOkClicked to
        /// recover the section type.
        /// </summary>
        string m_crossSectionLbl = I18n.Tr("Cross");
        string m_polylineSectionLbl = I18n.Tr("Longitudinal");

        /// <summary>
        /// Stays false unless OK was pressed, so the caller can tell a confirmed edit from Cancel
        /// or a closed window.
        /// </summary>
        public bool DialogResult { get; private set; }

        /// <summary>
        /// Order matters here. InitializeComponent creates the controls that FillForm fills, and
        /// MapEvents runs last, so no handler fires while the form is loaded.
        /// </summary>
        public ToolingDialog(RhinoDoc doc, BlocksImporter importer)
        {
            m_doc = doc;
            m_data = ToolingDrawerData.AcquireFromDoc(doc);
            m_importer = importer;
            m_conduit = new SectionLinesConduit(doc);
            InitializeComponent();
            FillForm();
            MapEvents();
        }

        void FillForm()
        {
            m_titleDataStore = new ObservableCollection<BlockGridItem>();
            // Title rows come only from placeholders the importer found. A new placeholder starts
            // with empty text. A stored value whose placeholder was not found is not shown, and it
            // is cleared on OK.
            foreach(string s in m_importer.FoundTitlePlaceholders)
            {
                string val = "";
                if (m_data.TitleBlockDictionary.TryGetValue(s, out string foundVal))
                    val = foundVal;
                var newItem = new BlockGridItem(s, val);
                m_titleDataStore.Add(newItem);
            }
            m_titleBlockView.DataStore = m_titleDataStore;

            m_revisionDataStore = new ObservableCollection<BlockGridItem>();
            foreach (string s in m_importer.FoundRevisionPlaceholders)
            {
                // Unlike the title block, a revision placeholder with no stored value shows its
                // own name as text. For example, key REV with no entry shows REV.
                string val = s;
                if (m_data.RevisionBlockDictionary.TryGetValue(s, out string foundVal))
                    val = foundVal;
                var newItem = new BlockGridItem(s, val);
                m_revisionDataStore.Add(newItem);
            }
            m_revisionView.DataStore = m_revisionDataStore;

            // If no list label matches the stored paper type, index 1 (A1), chosen in
            // InitializeBlocksInfos, stays selected.
            SetPaperTypeListIndex(m_data.PaperType);

            m_sectionsDataStore = new ObservableCollection<SectionLineGridItem>();

            foreach(var kvp in m_data.SectionLines)
            {
                // Any stored type other than Cross is shown with the Longitudinal label.
                string typeLbl = kvp.Value.Type == ESectionType.Cross ? m_crossSectionLbl : m_polylineSectionLbl;
                var newItem = new SectionLineGridItem(kvp.Value.Name, typeLbl, kvp.Key);
                m_sectionsDataStore.Add(newItem);
            }
            m_linesView.DataStore = m_sectionsDataStore;

            // Only ids still found in the document are highlighted. Missing objects keep their
            // grid row but draw nothing.
            foreach (var kvp in m_data.SectionLines)
            {
                RhinoObject found = m_doc.Objects.Find(kvp.Key);
                if(found != null)
                    m_conduit.SectionLines.Add(new Tuple<RhinoObject, string>(m_doc.Objects.Find(kvp.Key), kvp.Value.Name));
            }
            m_doc.Views.Redraw();

            // Side and join controls are set under m_inhibitEvents. Their handlers force-check any
            // control that becomes unchecked and clear its partners, which would disturb loading
            // the stored state.
            m_inhibitEvents = true;
            m_rightBttn.Checked = m_data.Side == EToolingSide.Right;
            m_leftBttn.Checked = m_data.Side == EToolingSide.Left;
            //auto join settings
            m_autoJoinCheckBox.Checked = m_data.AutoJoin;
            // Replaces the 0.01 starting value that InitializeAutoJoint gave the stepper.
            m_joinDistanceTextBox.Value = m_data.AutoJoinTol;
            m_joinAllRadio.Checked = m_data.AutoJoinType == EAutoJoin.All;
            m_joinByLayerRadio.Checked = m_data.AutoJoinType == EAutoJoin.ByLayer;
            m_joinByGroupRadio.Checked = m_data.AutoJoinType == EAutoJoin.ByGroup;
            UpdateJointTabControls(m_data.AutoJoin);
            m_inhibitEvents = false;

        }

        void MapEvents()
        {
            m_okBttn.Click += OnOkClicked;
            // Cancel only closes the dialog, leaving m_data untouched and DialogResult false.
            m_cancelBttn.Click += (s, e) => Close();
            m_addLineBttn.Click += OnAddLineClick;
            m_removeLineBttn.Click += OnRemoveLineClick;
            m_rightBttn.CheckedChanged += OnToggleButtonCheckedChange;
            m_leftBttn.CheckedChanged += OnToggleButtonCheckedChange;
            m_autoJoinCheckBox.CheckedChanged += OnAutoJoinCheckedChange;
            m_joinAllRadio.CheckedChanged += OnToggleJoinRadioButtonCheckedChange;
            m_joinByLayerRadio.CheckedChanged += OnToggleJoinRadioButtonCheckedChange;
            m_joinByGroupRadio.CheckedChanged += OnToggleJoinRadioButtonCheckedChange;
        }

        /// <summary>
        /// Makes the left and right toggles act as a pair with exactly one pressed. Example: left
        /// is pressed and the user presses right. Right becomes checked, this handler clears left,
        /// and the event that clearing raises is ignored because m_inhibitEvents is set.
        /// </summary>
        void OnToggleButtonCheckedChange(object s, EventArgs e)
        {
            if (m_inhibitEvents)
                return;
            m_inhibitEvents = true;

            var tb = s as ToggleButton;
            //avoid having both unchecked
            if (!tb.Checked)
            {
                // Pressing the toggle that is already active unchecks it. Re-checking it here
                // keeps one side selected.
                tb.Checked = true;
                // The flag is cleared before the early return; otherwise every later toggle and
                // radio event would be ignored.
                m_inhibitEvents = false;
                return;
            }
            //check dependency between toggles
            if (s == m_rightBttn)
                m_leftBttn.Checked = false;
            else if (s == m_leftBttn)
                m_rightBttn.Checked = false;

            m_inhibitEvents = false;
        }

        void OnAutoJoinCheckedChange(object s, EventArgs e)
        {
            var cb = s as CheckBox;
            // An indeterminate (null) state counts as off and disables the join controls.
            UpdateJointTabControls(cb.Checked.GetValueOrDefault());
        }

        /// <summary>
        /// Enables or disables everything on the Auto Join tab except the checkbox itself.
        /// </summary>
        void UpdateJointTabControls(bool enabled)
        {
            m_joinDistanceLabel.Enabled = enabled;
            m_joinDistanceTextBox.Enabled = enabled;
            m_joinAllRadio.Enabled = enabled;
            m_joinByLayerRadio.Enabled = enabled;
            m_joinByGroupRadio.Enabled = enabled;
        }

        /// <summary>
        /// The same one-of-three rule as the side toggles, done by hand. Selecting one radio clears
        /// the other two, and unchecking the selected radio is undone.
        /// </summary>
        void OnToggleJoinRadioButtonCheckedChange(object s, EventArgs e)
        {
            if (m_inhibitEvents)
                return;
            m_inhibitEvents = true;

            var rb = s as RadioButton;
            //avoid having all unchecked
            if (!rb.Checked)
            {
                rb.Checked = true;
                m_inhibitEvents = false;
                return;
            }
            //check dependency between radios
            if (s == m_joinAllRadio)
            {
                m_joinByLayerRadio.Checked = false;
                m_joinByGroupRadio.Checked = false;
            }
            else if (s == m_joinByLayerRadio)
            {
                m_joinAllRadio.Checked = false;
                m_joinByGroupRadio.Checked = false;
            }
            else if (s == m_joinByGroupRadio)
            {
                m_joinAllRadio.Checked = false;
                m_joinByLayerRadio.Checked = false;
            }

            m_inhibitEvents = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Runs whenever the dialog closes, through OK, Cancel or the window itself. Disabling
            // the conduit stops the yellow highlights.
            m_conduit.Dispose();
            base.OnClosing(e);
        }

        /// <summary>
        /// Lets the user pick a curve and adds it as a new Cross section with a generated
        /// single-letter name.
        /// </summary>
        void OnAddLineClick(object s, EventArgs e)
        {
            RhinoObject obj = null;
            // obj is assigned inside the pick callback. A cancelled or empty pick leaves it null,
            // and the method returns below.
            this.PushPickButton((_s, ev) =>
            {
                using (var gc = new GetObject())
                {
                    gc.SetCommandPrompt(I18n.Tr("Select a plane line or a plane polyline which intersect the object"));
                    gc.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                    // Pre-selection is disabled, so an object already selected in the document is
                    // not taken without an explicit pick.
                    gc.DisablePreSelect();
                    var rc = gc.Get();
                    if (rc == GetResult.Nothing)
                        return;
                    if(rc == GetResult.Object)
                    {
                        obj = gc.Object(0).Object();
                    }
                }
            });
            // Clears the selection left by the pick so it does not mix with the conduit's
            // highlight.
            m_doc.Objects.UnselectAll();

            if (obj == null)
                return;

            // Only curves that TryGetPolyline can express as a polyline are accepted, such as
            // straight lines and polylines. Any other curve is reported and refused.
            if (!(obj.Geometry is Curve curve && curve.TryGetPolyline(out Polyline poly)))
            {
                RhinoApp.WriteLine(I18n.Tr("The selected curve is not a line or a polyline"));
                return;
            }
            string lbl = "";
            // With lbl empty, CheckSection rejects an id already listed and otherwise picks the
            // next free letter. A curve that is already listed is ignored without a message.
            if (CheckSection(obj.Id, ref lbl))
            {
                m_sectionsDataStore.Add(new SectionLineGridItem(lbl, m_crossSectionLbl, obj.Id));
                m_conduit.SectionLines.Add(new Tuple<RhinoObject, string>(obj, lbl));
                m_doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Removes a picked curve from both the grid and the conduit.
        /// </summary>
        void OnRemoveLineClick(object s, EventArgs e)
        {
            RhinoObject obj = null;
            this.PushPickButton((_s, ev) =>
            {
                using (var gc = new GetObject())
                {
                    gc.SetCommandPrompt(I18n.Tr("Select a section line to remove"));
                    gc.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                    gc.DisablePreSelect();
                    var rc = gc.Get();
                    if (rc == GetResult.Nothing)
                        return;
                    if (rc == GetResult.Object)
                    {
                        obj = gc.Object(0).Object();
                        m_doc.Objects.UnselectAll();
                    }
                }
            });
            
            if (obj == null)
                return;

            // Searches a copy of the store by id. A curve that is not listed stops the method here
            // with nothing changed.
            SectionLineGridItem toRemove = new List<SectionLineGridItem>(m_sectionsDataStore).Find(x => x.Id == obj.Id);
            if (toRemove == null)
                return;
            
            m_sectionsDataStore.Remove(toRemove);
        
            // The conduit entry is matched separately by object id. If none is found, only the
            // redraw is skipped.
            var tpl = m_conduit.SectionLines.Find(x => x.Item1.Id == obj.Id);
        
            if (tpl == null)
                return;
        
            m_conduit.SectionLines.Remove(tpl);
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// if lbl is empty, this method finds the first available name, if it is not empty, 
        /// the method returns false only if id is already registered
        /// </summary>
        public bool CheckSection(Guid id, ref string lbl)
        {
            var item = new List<SectionLineGridItem>(m_sectionsDataStore).Find(x => x.Id == id);
            if (item != null)
                return false;
            if(!String.IsNullOrEmpty(lbl))
                return true;
            // Tries single letters upward from A by character code until one is not a current
            // name. With A and B in use, s goes A, B, then C.
            string s = "A";
            while(GetSectionNames().Contains(s))
            {
                char c = s[0];
                int charVal = Convert.ToInt16(c) + 1;
                s = Convert.ToChar(charVal).ToString();
            }
            lbl = s;
            return true;
        }

        /// <summary>
        /// Names of all grid rows, including names the user typed over in the editable Line column.
        /// </summary>
        List<string> GetSectionNames()
        {
            List<string> toRet = new List<string>();
            foreach (var item in m_sectionsDataStore)
                toRet.Add(item.Name);
            return toRet;
        }

        /// <summary>
        /// Copies every control back into m_data.
        /// </summary>
        void OnOkClicked(object s, EventArgs e)
        {
            m_data.BackOption = new Tuple<bool, string>(m_backCheckBox.Checked.GetValueOrDefault(), m_backTextBox.Text);
            m_data.TopOption = new Tuple<bool, string>(m_topCheckBox.Checked.GetValueOrDefault(), m_topTextBox.Text);
            m_data.ToeOption = new Tuple<bool, string>(m_toeCheckBox.Checked.GetValueOrDefault(), m_toeTextBox.Text);
            m_data.LateralOption = new Tuple<bool, string>(m_lateralCheckBox.Checked.GetValueOrDefault(), m_lateralTextBox.Text);
            m_data.BottomOption = new Tuple<bool, string>(m_bottomCheckBox.Checked.GetValueOrDefault(), m_bottomTextBox.Text);
            m_data.MedialOption = new Tuple<bool, string>(m_medialCheckBox.Checked.GetValueOrDefault(), m_medialTextBox.Text);
            m_data.BuildTitleBlock = m_titleBlockChk.Checked.GetValueOrDefault();
            m_data.BuildRevisionBlock = m_revisionChk.Checked.GetValueOrDefault();
            // Both dictionaries are cleared and rebuilt from the grid rows, so keys that are no
            // longer listed disappear from the stored data.
            m_data.TitleBlockDictionary.Clear();
            foreach (var itm in m_titleDataStore)
                m_data.TitleBlockDictionary[itm.Key] = itm.Value;
            m_data.RevisionBlockDictionary.Clear();
            foreach (var itm in m_revisionDataStore)
                m_data.RevisionBlockDictionary[itm.Key] = itm.Value;
            // Section lines are rebuilt from the grid, each with null as the third SectionLine
            // argument, so that value is never taken over from an older entry.
            m_data.SectionLines.Clear();
            foreach(var itm in m_sectionsDataStore)
            {
                // Recovers the enum from the translated label. Any text other than the Cross label
                // is saved as Polyline.
                ESectionType type = itm.Type == m_crossSectionLbl ? ESectionType.Cross : ESectionType.Polyline;
                m_data.SectionLines[itm.Id] = new SectionLine(itm.Name, type, null);
            }
            // The toggle handler keeps one side pressed, so Left is stored whenever Right is not
            // checked.
            m_data.Side = m_rightBttn.Checked ? EToolingSide.Right : EToolingSide.Left;
            m_data.UpsideDown = m_upsideDownCheckBox.Checked.GetValueOrDefault();
            m_data.PaperType = GetPaperTypeFromList();
            m_data.AutoJoin = m_autoJoinCheckBox.Checked.GetValueOrDefault();
            m_data.AutoJoinTol = m_joinDistanceTextBox.Value;
            // All is the default. A checked By Layer or By Group radio replaces it.
            m_data.AutoJoinType = EAutoJoin.All;
            if (m_joinByLayerRadio.Checked)
                m_data.AutoJoinType = EAutoJoin.ByLayer;
            else if (m_joinByGroupRadio.Checked)
                m_data.AutoJoinType = EAutoJoin.ByGroup;
            
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Calls the Initialize helpers first, because the TabControl reads the m_*Layout fields
        /// they set and would otherwise get null pages. A height of -1 lets the dialog size itself
        /// to its content.
        /// </summary>
        void InitializeComponent()
        {
            Padding = 5;
            MinimumSize = new Size(100, 150);
            Width = k_dialogWidth;
            Height = -1;
            
            InitializeViews();
            InitializeSectionLines();
            InitializeBlocksInfos();
            InitializeAutoJoint();
            
            m_okBttn = new Button() { Text = I18n.Tr("OK") };
            m_cancelBttn = new Button() { Text = I18n.Tr("Cancel") };

            var buttonsLayout = TableLayout.Horizontal
            (
                5,
                null, m_cancelBttn, m_okBttn
            );

            TabControl tabCtrl = new TabControl() 
            { 
                Pages = 
                {
                    new TabPage(m_optionsLayout, 5) { Text = I18n.Tr("Views"), Height = -1 },
                    new TabPage(m_sectionsLayout, 5) { Text = I18n.Tr("Sections") },
                    new TabPage(m_blocksLayout, 5) { Text = I18n.Tr("Blocks") },
                    new TabPage(m_autoJoinLayout, 5) { Text = I18n.Tr("Auto Join") },
                },
                TabIndex = 1
            };

            Content = new TableLayout()
            {
                Spacing = new Size(5, 5),
                Rows = 
                {
                    new TableRow(tabCtrl) { ScaleHeight = true },
                    new TableRow(buttonsLayout) { ScaleHeight = false }
                }
            };

            DefaultButton = m_okBttn;
        }

        /// <summary>
        /// Builds the Views tab: six rows of checkbox and text, each saved as one Tuple option in
        /// OnOkClicked, then the side toggles and the upside-down box. The toggles get their
        /// checked state later, in FillForm.
        /// </summary>
        void InitializeViews()
        {
            TableLayout tblLayoutViews = new TableLayout() { Spacing = new Size(5, 5) };

            m_lateralCheckBox = new CheckBox() { Checked = m_data.LateralOption.Item1 };
            m_lateralTextBox = new TextBox() { Text = m_data.LateralOption.Item2 };
            tblLayoutViews.Rows.Add(new TableRow(m_lateralCheckBox, m_lateralTextBox) { ScaleHeight = false });

            m_bottomCheckBox = new CheckBox() { Checked = m_data.BottomOption.Item1 };
            m_bottomTextBox = new TextBox() { Text = m_data.BottomOption.Item2 };
            tblLayoutViews.Rows.Add(new TableRow(m_bottomCheckBox, m_bottomTextBox) { ScaleHeight = false });

            m_medialCheckBox = new CheckBox() { Checked = m_data.MedialOption.Item1 };
            m_medialTextBox = new TextBox() { Text = m_data.MedialOption.Item2 };
            tblLayoutViews.Rows.Add(new TableRow(m_medialCheckBox, m_medialTextBox) { ScaleHeight = false });

            m_topCheckBox = new CheckBox() { Checked = m_data.TopOption.Item1 };
            m_topTextBox = new TextBox() { Text = m_data.TopOption.Item2 };
            tblLayoutViews.Rows.Add(new TableRow(m_topCheckBox, m_topTextBox) { ScaleHeight = false });

            m_toeCheckBox = new CheckBox() { Checked = m_data.ToeOption.Item1 };
            m_toeTextBox = new TextBox() { Text = m_data.ToeOption.Item2 };
            tblLayoutViews.Rows.Add(new TableRow(m_toeCheckBox, m_toeTextBox) { ScaleHeight = false });

            m_backCheckBox = new CheckBox() { Checked = m_data.BackOption.Item1 };
            m_backTextBox = new TextBox() { Text = m_data.BackOption.Item2 };
            tblLayoutViews.Rows.Add(new TableRow(m_backCheckBox, m_backTextBox) { ScaleHeight = false });

            m_rightBttn = new ToggleButton { Text = I18n.Tr("Draw right") };
            m_leftBttn = new ToggleButton { Text = I18n.Tr("Draw left") };
            m_upsideDownCheckBox = new CheckBox() { Text = I18n.Tr("Upside down"), Checked = m_data.UpsideDown };

            m_optionsLayout = new TableLayout() { Spacing = new Size(5, 5) };
            m_optionsLayout.Rows.Add(tblLayoutViews);
            m_optionsLayout.Rows.Add(TableLayout.Horizontal(5, new TableCell(m_leftBttn, false) { ScaleWidth = true }, new TableCell(m_rightBttn, false) { ScaleWidth = true }, new TableCell(m_upsideDownCheckBox, false) { ScaleWidth = true }));
            // A trailing null row takes up the spare height, so the rows above keep their natural
            // size.
            m_optionsLayout.Rows.Add(null);
        }

        void InitializeSectionLines()
        {
            // Both icon buttons are sized by k_iconSide. Their click handlers are attached in
            // MapEvents.
            m_addLineBttn = new ImageButton { Width=k_iconSide, Height= k_iconSide, Image = Resources.AddIcon };
            m_removeLineBttn = new ImageButton { Width = k_iconSide, Height = k_iconSide, Image = Resources.BinIcon };

            // Line names are edited in place through the Name binding. The Type column uses
            // DropDownCell, which writes straight into each row's Type.
            m_linesView = new GridView { Height = -1, AllowEmptySelection = false };
            m_linesView.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<SectionLineGridItem, string>(p => p.Name) },
                Editable = true,
                HeaderText = I18n.Tr("Line")
            });
            m_linesView.Columns.Add(new GridColumn
            {
                DataCell = new DropDownCell(),
                Editable = true,
                HeaderText = I18n.Tr("Type"),
                Expand = false
            });

            m_sectionsLayout = new TableLayout() { Height = -1, Spacing = new Size(5, 5) };
            m_sectionsLayout.Rows.Add(TableLayout.Horizontal(m_addLineBttn, m_removeLineBttn, null));
            m_sectionsLayout.Rows.Add(new TableRow(m_linesView) { ScaleHeight = true });
        }

        void InitializeBlocksInfos()
        {
            m_titleBlockChk = new CheckBox() { Text = "Title block", Checked = m_data.BuildTitleBlock };
            m_titleBlockView = new GridView();
            m_titleBlockView.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<BlockGridItem, string>(p => p.Key) },
                Editable = false,
                HeaderText = I18n.Tr("Name")
            });
            m_titleBlockView.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<BlockGridItem, string>(p => p.Value) },
                Editable = true,
                HeaderText = I18n.Tr("Text"),
                Expand = true
            });
            var titleLayout = new TableLayout() { Spacing = new Size(5, 5) };
            titleLayout.Rows.Add(TableLayout.Horizontal(m_titleBlockChk, null));
            titleLayout.Rows.Add(new TableRow(m_titleBlockView) { ScaleHeight = true });

            m_revisionChk = new CheckBox() { Text = I18n.Tr("Revision block"), Checked = m_data.BuildRevisionBlock };
            m_revisionView = new GridView();
            m_revisionView.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<BlockGridItem, string>(p => p.Key) },
                HeaderText = I18n.Tr("Name"),
                AutoSize = true
            });
            m_revisionView.Columns.Add(new GridColumn()
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<BlockGridItem, string>(p => p.Value) },
                HeaderText = I18n.Tr("Text"),
                Expand = true,
                Editable = true
            });
            m_paperLbl = new Label() { Text = I18n.Tr("Paper type") };
            m_paperTypeList = new DropDown();
            // These labels must spell EPaperType names. SetPaperTypeListIndex compares them with
            // the enum's ToString, and GetPaperTypeFromList parses them back.
            m_paperTypeList.Items.Add("A0");
            m_paperTypeList.Items.Add("A1");
            m_paperTypeList.Items.Add("ANSI_D");
            m_paperTypeList.Items.Add("ANSI_E");
            // Index 1 (A1) remains the selection when the stored paper type has no matching label.
            m_paperTypeList.SelectedIndex = 1;
            var revLayout = new TableLayout() { Spacing = new Size(5, 5) };
            revLayout.Rows.Add(TableLayout.Horizontal(m_revisionChk, null));
            revLayout.Rows.Add(new TableRow(m_revisionView) { ScaleHeight = true });
            revLayout.Rows.Add(null);

            m_blocksLayout = new TableLayout() { Spacing = new Size(5, 5) };
            m_blocksLayout.Rows.Add(titleLayout);
            m_blocksLayout.Rows.Add(revLayout);
            m_blocksLayout.Rows.Add(TableLayout.Horizontal(5, m_paperLbl, m_paperTypeList));
            m_blocksLayout.Rows.Add(null);
        }

        /// <summary>
        /// Returns false and leaves the selection unchanged when no label equals the enum name.
        /// </summary>
        bool SetPaperTypeListIndex(EPaperType paperType)
        {
            for (int i = 0; i < m_paperTypeList.Items.Count; i++)
            {
                string lbl = m_paperTypeList.Items[i].ToString();
                if (lbl == paperType.ToString())
                {
                    m_paperTypeList.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }

        EPaperType GetPaperTypeFromList()
        {
            var found = m_paperTypeList.Items[m_paperTypeList.SelectedIndex].ToString();
            // Parses the selected label ignoring case. A label with no matching enum value falls
            // back to A1.
            if (Enum.TryParse(found, true, out EPaperType toRet))
                return toRet;
            return EPaperType.A1;
        }

        /// <summary>
        /// Builds the Auto Join tab. The stepper starts at 0.01 with steps of 0.01 and two
        /// decimals. FillForm later loads the stored tolerance and sets which radio is checked.
        /// </summary>
        void InitializeAutoJoint()
        {
            TableLayout tblLayoutJoinDist = new TableLayout() { Spacing = new Size(5, 5) };

            m_autoJoinCheckBox = new CheckBox() { Checked = m_data.AutoJoin, Text = I18n.Tr("Auto Join") };
            m_joinDistanceLabel = new Label() { Text = I18n.Tr("Join Distance") };
            m_joinDistanceTextBox = new NumericStepper() { Value = 0.01, Increment = 0.01, DecimalPlaces = 2 };
            m_joinAllRadio = new RadioButton() { Text = I18n.Tr("All") };
            m_joinByLayerRadio = new RadioButton() { Text = I18n.Tr("By Layer") };
            m_joinByGroupRadio = new RadioButton() { Text = I18n.Tr("By group") };

            tblLayoutJoinDist.Rows.Add(new TableRow(m_autoJoinCheckBox) { ScaleHeight = false });

            m_autoJoinLayout = new TableLayout() { Spacing = new Size(5, 5) };
            m_autoJoinLayout.Rows.Add(tblLayoutJoinDist);
            m_autoJoinLayout.Rows.Add(TableLayout.Horizontal(5, new TableCell(m_joinDistanceLabel, false) { ScaleWidth = true }, new TableCell(m_joinDistanceTextBox, false) { ScaleWidth = true }));
            m_autoJoinLayout.Rows.Add(new TableRow(m_joinAllRadio) { ScaleHeight = false });
            m_autoJoinLayout.Rows.Add(new TableRow(m_joinByLayerRadio) { ScaleHeight = false });
            m_autoJoinLayout.Rows.Add(new TableRow(m_joinByGroupRadio) { ScaleHeight = false });
            m_autoJoinLayout.Rows.Add(null);
        }

        #region Views
        /// <summary>
        /// Controls of the Views tab, created in InitializeViews.
        /// </summary>
        TableLayout m_optionsLayout;
        CheckBox m_lateralCheckBox;
        TextBox m_lateralTextBox;
        CheckBox m_bottomCheckBox;
        TextBox m_bottomTextBox;
        CheckBox m_medialCheckBox;
        TextBox m_medialTextBox;
        CheckBox m_toeCheckBox;
        TextBox m_toeTextBox;
        CheckBox m_topCheckBox;
        TextBox m_topTextBox;
        CheckBox m_backCheckBox;
        TextBox m_backTextBox;
        ToggleButton m_rightBttn;
        ToggleButton m_leftBttn;
        CheckBox m_upsideDownCheckBox;
        #endregion Views
        #region Sections
        /// <summary>
        /// Controls of the Sections tab, created in InitializeSectionLines.
        /// </summary>
        TableLayout m_sectionsLayout;
        ImageButton m_addLineBttn;
        ImageButton m_removeLineBttn;
        GridView m_linesView;
        #endregion Sections
        #region Blocks
        /// <summary>
        /// Controls of the Blocks tab, created in InitializeBlocksInfos.
        /// </summary>
        TableLayout m_blocksLayout;
        CheckBox m_titleBlockChk;
        GridView m_titleBlockView;
        CheckBox m_revisionChk;
        GridView m_revisionView;
        Label m_paperLbl;
        DropDown m_paperTypeList;
        #endregion Blocks
        #region AutoJoint
        /// <summary>
        /// Controls of the Auto Join tab, created in InitializeAutoJoint.
        /// </summary>
        TableLayout m_autoJoinLayout;
        CheckBox m_autoJoinCheckBox;
        Label m_joinDistanceLabel;
        NumericStepper m_joinDistanceTextBox;
        RadioButton m_joinAllRadio;
        RadioButton m_joinByLayerRadio;
        RadioButton m_joinByGroupRadio;
        #endregion AutoJoin
        #region Buttons
        /// <summary>
        /// Dialog buttons created in InitializeComponent. OK is also the default button.
        /// </summary>
        Button m_okBttn;
        Button m_cancelBttn;
        #endregion Buttons
    }
}
