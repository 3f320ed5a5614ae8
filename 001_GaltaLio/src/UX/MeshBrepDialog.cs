/*
 * Shows a Rhino dialog for editing meshing and join settings held in a BrepMeshingUtils object,
 * with named presets that can be saved, exported and imported as JSON files. The constructor
 * builds the controls, starts a preview conduit, loads presets and copies the settings into the
 * controls. Control values are copied back into m_params by WriteBackParams before preview, OK,
 * saving a preset or switching presets. Preview meshes produced by DoMesh are handed to
 * PreviewConduit, which draws their wires in the viewports until Dispose turns it off.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Controls;
using System.Collections.Generic;
using System.Drawing;
using Size = Eto.Drawing.Size;
using Color = System.Drawing.Color;
using SaveFileDialog = Rhino.UI.SaveFileDialog;
using OpenFileDialog = Rhino.UI.OpenFileDialog;

namespace GaltaLio.UX
{
    public class MeshBrepDialog : Dialog, System.IDisposable
    {

        /// <summary>
        /// Settings the controls edit; Current returns whatever object is held here, which changes
        /// when a preset is picked.
        /// </summary>
        private BrepMeshingUtils m_params;
        public Dictionary<string, BrepMeshingUtils> Presets { get; private set; }
        public BrepMeshingUtils Current
        {
            get { return m_params; }
        }

        public DialogResult Result { get; private set; }

        /// <summary>
        /// Turns the preview conduit off so the preview wires stop being drawn once the dialog is
        /// finished with.
        /// </summary>
        public new void Dispose()
        {
            m_conduit.Enabled = false;
        }

        #region controls

        private PreviewConduit m_conduit;

        //presets
        private DropDown m_presetCombo = new DropDown();
        private ImageButton m_saveBtn = new ImageButton();
        private ImageButton m_exportBtn = new ImageButton();
        private ImageButton m_importBtn = new ImageButton();

        //mesh controls
        private NumericStepper m_meshTolerance = new NumericStepper() { MinValue = 0.0001, DecimalPlaces = 2 };
        /// <summary>
        /// MinValue keeps each stepper at 0.0001 or above, so no tolerance or edge length can be
        /// entered as zero or negative.
        /// </summary>
        private NumericStepper m_meshMaxEdgeLength = new NumericStepper() { MinValue = 0.0001, DecimalPlaces = 2 };
        private NumericStepper m_meshMinEdgeLength = new NumericStepper() { MinValue = 0.0001, DecimalPlaces = 2 };

        //join controls
        private RadioButton m_noneRadio;
        private RadioButton m_selectionRadio;
        private RadioButton m_groupRadio;
        private NumericStepper m_joinTolerance = new NumericStepper() { MinValue = 0.0001, DecimalPlaces = 2 };
        private CheckBox m_joinCheck = new CheckBox();

        //ok/cancel
        private Button m_previewBtn = new Button();
        private Button m_okBtn = new Button();
        private Button m_cancelBtn = new Button();
        #endregion


        /// <summary>
        /// InitializeComponents must run before FillForm, because RefreshParams sets the radio
        /// buttons that it creates. Handlers are attached only after FillForm, so filling the
        /// preset list and the controls runs none of them.
        /// </summary>
        public MeshBrepDialog(RhinoDoc doc, BrepMeshingUtils meshParams)
        {
            InitializeComponents();
            m_conduit = new PreviewConduit(doc);
            m_conduit.Enabled = true;
            m_conduit.PreviewColor = Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor;

            m_params = meshParams;
            Presets = BrepMeshingUtils.LoadPresets(meshParams, "");


            FillForm();

            m_saveBtn.Click += OnSavePreset;
            m_importBtn.Click += OnImportPreset;
            m_exportBtn.Click += OnExportPreset;
            m_presetCombo.SelectedIndexChanged += OnPresetSelectionChanged;
            m_previewBtn.Click += OnPreviewClicked;
            m_okBtn.Click += OnOkClicked;
            m_cancelBtn.Click += OnCancelClicked;
        }

        /// <summary>
        /// Picking a preset makes it the current settings and shows its values. The key is checked
        /// first, because SelectedKey can be null, for example after the item list has been
        /// cleared.
        /// </summary>
        void OnPresetSelectionChanged(object sender, System.EventArgs e)
        {
            BrepMeshingUtils param;
            if (m_presetCombo.SelectedKey != null && Presets.TryGetValue(m_presetCombo.SelectedKey, out param))
            {
                m_params = param;
                RefreshParams();
                WriteBackParams();
            }
        }
        /// <summary>
        /// Copies m_params into the controls; WriteBackParams is the reverse. If Mode matches none
        /// of the three cases, the radio buttons keep their current state.
        /// </summary>
        void RefreshParams()
        {
            m_meshTolerance.Value = m_params.MeshingTolerance;
            m_meshMaxEdgeLength.Value = m_params.MeshingMaxEdge;
            m_meshMinEdgeLength.Value = m_params.MeshingMinEdge;

            m_joinTolerance.Value = m_params.JoinTolerance;
            m_joinCheck.Checked = m_params.JoinMeshes;

            switch (m_params.Mode)
            {
                case BrepMeshingUtils.JoinMode.None:
                    m_noneRadio.Checked = true;
                    break;
                case BrepMeshingUtils.JoinMode.Selection:
                    m_selectionRadio.Checked = true;
                    break;
                case BrepMeshingUtils.JoinMode.Groups:
                    m_groupRadio.Checked = true;
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the drop-down from the dictionary keys, so it has to run again whenever Presets
        /// is replaced or gains an entry.
        /// </summary>
        void RefreshPresets()
        {
            m_presetCombo.Items.Clear();
            foreach (KeyValuePair<string, BrepMeshingUtils> preset in Presets)
            {
                m_presetCombo.Items.Add(preset.Key);
            }
        }

        void FillForm()
        {
            RefreshParams();
            RefreshPresets();
           
        }

        /// <summary>
        /// Writes the control values back first so the preview reflects what is on screen. Each
        /// click replaces the conduit's mesh list, and the redraw makes the conduit draw it.
        /// </summary>
        void OnPreviewClicked(object sender, System.EventArgs e)
        {
            WriteBackParams();
            m_conduit.Meshes = m_params.DoMesh();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        /// <summary>
        /// Only OK and preview copy the controls into m_params; cancel leaves the control values
        /// unapplied.
        /// </summary>
        void OnOkClicked(object sender, System.EventArgs e)
        {
            WriteBackParams();
            Result = DialogResult.Ok;
            Close();
        }
        void OnCancelClicked(object sender, System.EventArgs e)
        {
            Result = DialogResult.Cancel;
            Close();

        }
        void OnExportPreset(object sender, System.EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Meshing preset files (*.json)|*.json";

            if (dlg.ShowSaveDialog())
            {
                // Writes out the whole preset dictionary, not just the selected preset.
                BrepMeshingUtils.WritePresets(Presets, dlg.FileName);
            }
        }
        void OnImportPreset(object sender, System.EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Meshing preset files (*.json)|*.json";

            if (dlg.ShowOpenDialog())
            {
                // Replaces the dictionary with the one loaded from the chosen file and refills the
                // drop-down. m_params and the controls are left as they were.
                Presets = BrepMeshingUtils.LoadPresets(m_params, dlg.FileName);
                RefreshPresets();
            }
        }

        /// <summary>
        /// Stores the current settings under the entered name. The indexer assignment means an
        /// existing name is overwritten rather than rejected. A clone is stored rather than
        /// m_params itself.
        /// </summary>
        void OnSavePreset(object sender, System.EventArgs e)
        {
            string text;
            if (Dialogs.ShowEditBox(I18n.Tr("Save preset"), I18n.Tr("Input name for the new preset"), "", false, out text))
            {
                WriteBackParams();
                Presets[text] = m_params.Clone();
                RefreshPresets();
            }
        }

        void WriteBackParams()
        {
            m_params.MeshingTolerance = m_meshTolerance.Value;
            m_params.MeshingMaxEdge = m_meshMaxEdgeLength.Value; 
            m_params.MeshingMinEdge = m_meshMinEdgeLength.Value;

            m_params.JoinTolerance = m_joinTolerance.Value;
            // Checked is nullable; an undetermined state counts as false.
            m_params.JoinMeshes = m_joinCheck.Checked.GetValueOrDefault();

            // The three radios share one group, so normally one is checked and the last matching
            // test sets Mode. If none is checked, Mode keeps its previous value.
            if (m_noneRadio.Checked)
            {
                m_params.Mode = BrepMeshingUtils.JoinMode.None;
            }
            if (m_selectionRadio.Checked)
            {
                m_params.Mode = BrepMeshingUtils.JoinMode.Selection;
            }
            if (m_groupRadio.Checked)
            {
                m_params.Mode = BrepMeshingUtils.JoinMode.Groups;
            }
        }

        void InitializeComponents()
        {
            Padding = new Padding(5);
            MinimumSize = new Size(300, 250);
            Resizable = true;

            // buttons
            m_saveBtn.Image = Resources.ExportIcon;
            m_exportBtn.Image = Resources.SaveIcon;
            m_importBtn.Image = Resources.ImportIcon;

            // Only the drop-down cell is scaled, so it takes any extra width and the label and
            // buttons keep their natural size.
            var presetPanel = TableLayout.Horizontal(
            5,
            new TableCell(I18n.Tr("Preset"), false),
            new TableCell(m_presetCombo, true),
            m_saveBtn, m_exportBtn, m_importBtn);

            var meshParamsPanel = new Expander()
            {
                Header = I18n.Tr("Meshing parameters"),
                Expanded = true,
                Content = new TableLayout()
                {
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        new TableRow { Cells={ I18n.Tr("Tolerance"),  m_meshTolerance} },
                        new TableRow { Cells={ I18n.Tr("Target edge length"),m_meshMaxEdgeLength} },
                        new TableRow { Cells={ I18n.Tr("Min edge length"),m_meshMinEdgeLength } }
                        
                    }
                }
            };

            m_noneRadio = new RadioButton() { Text = I18n.Tr("None") };
            // Passing m_noneRadio as the controller puts all three radios in one group, so
            // checking one unchecks the others.
            m_selectionRadio = new RadioButton(m_noneRadio) { Text = I18n.Tr("Selection") };
            m_groupRadio = new RadioButton(m_noneRadio) { Text = I18n.Tr("Groups") };
            m_joinCheck.Text = I18n.Tr("Join meshes");

            m_previewBtn.Text = I18n.Tr("Preview");
            m_okBtn.Text = I18n.Tr("OK");
            m_cancelBtn.Text = I18n.Tr("Cancel");
            DefaultButton = m_okBtn;

            var joinParamsPanel = new Expander()
            {
                Header = I18n.Tr("Auto join mode"),
                Expanded = true,
                Content = new TableLayout()
                {
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        new TableRow { Cells={ m_noneRadio,null} },
                        new TableRow { Cells={ m_selectionRadio,null} },
                        new TableRow { Cells={ m_groupRadio,null} },
                        new TableRow { Cells={ I18n.Tr("Tolerance"), m_joinTolerance} },
                        new TableRow { Cells={ m_joinCheck,null} },
                    }
                }
            };

           // The null cell is a stretching spacer that pushes Preview to the left and Cancel and
           // OK to the right.
           var dialogButtonLayout = TableLayout.Horizontal(5,
                m_previewBtn, null, 
                m_cancelBtn, m_okBtn);
            dialogButtonLayout.Padding = new Padding(0, 5);

            Content = new TableLayout()
            {              
                Spacing = new Size(5, 5),
                Rows =
                {
                    presetPanel,
                    meshParamsPanel,
                    joinParamsPanel,
                    dialogButtonLayout
                }
            };

            Resizable = false;
        }
    }

    /// <summary>
    /// Draws the preview meshes as wires in PreviewColor and adds their bounds to each view's
    /// bounding box. A null Meshes list, as before the first preview, draws nothing.
    /// </summary>
    internal class PreviewConduit : CallavoDisplayConduit
    {
        public List<Mesh> Meshes;
        /// <summary>
        /// Black is only the starting value; the dialog sets the application feedback color right
        /// after creating the conduit.
        /// </summary>
        public Color PreviewColor = Color.Black;

        public PreviewConduit(RhinoDoc doc) : base(doc) { }

        /// <summary>
        /// The view uses this box for clipping, so the preview meshes are added to it and their
        /// wires are not cut off. GetBoundingBox(false) asks for the faster, possibly larger box,
        /// which is enough for this.
        /// </summary>
        protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
        {
            if (!IsValidDoc(e)) return;

            base.CalculateBoundingBox(e);

            if (Meshes == null) return;

            foreach (Mesh mesh in Meshes)
            {
                e.IncludeBoundingBox(mesh.GetBoundingBox(false));
            }
        }

        /// <summary>
        /// Returns early when IsValidDoc rejects the event, so the wires are drawn only for the
        /// conduit's own document.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!IsValidDoc(e)) return;

            if (Meshes == null) return;

            foreach (Mesh mesh in Meshes)
            {
                e.Display.DrawMeshWires(mesh, PreviewColor);
            }

        }
    }
}
