/*
 * Runs an Eto dialog for offsetting a mesh: the user places offset points on the original mesh,
 * each with its own distance, and sets a clustering value, all stored in a shared MeshOffsetData.
 * Each edit recomputes the preview with OffsetMesh(Tol), hands it to the OffsetConduit for
 * drawing, clears the preset selection and redraws the views. Presets are read, added, removed,
 * imported and exported through the object returned by MeshOffsetTemplatesManager.Acquire(). The
 * m_inhibitEvents flag is raised around programmatic control changes so that the change handlers
 * do not write those values back into the data. After the window closes, the caller reads
 * DialogResult and DeleteInput.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.UI;
using Callavo;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Controls;

using Eto.Drawing;
using static Callavo.MeshUtils;

using System.Collections.Generic;
using System.IO.Compression;
using SaveFileDialog = Eto.Forms.SaveFileDialog;
using OpenFileDialog = Eto.Forms.OpenFileDialog;

namespace GaltaLio.UX
{
    public class MeshOffsetDialog : Dialog
    {
        /// <summary>
        /// True only when the window was closed through OnOkClicked; Cancel, Escape or closing the
        /// window leave it false.
        /// </summary>
        public bool DialogResult { get; private set; } = false;
        /// <summary>
        /// Set from the checkbox only on OK, so its value after Cancel is whatever it was before
        /// the dialog opened.
        /// </summary>
        public bool DeleteInput = false;
        
        /// <summary>
        /// Used by both the import and the export file dialogs; the handlers also check the ".mot"
        /// ending themselves before touching any file.
        /// </summary>
        private readonly FileFilter MeshOffsetFilter = new FileFilter("Mesh Offset Templates",".mot");

        /// <summary>
        /// Starting value of the offset stepper, which is the distance given to each newly added
        /// point.
        /// </summary>
        private const double DefaultOffset = 20.0;
        /// <summary>
        /// Serves two purposes: it is passed to OffsetMesh, and it is the per-coordinate distance
        /// within which a picked point counts as matching a stored offset point.
        /// </summary>
        private const double Tol = 0.01;
        
        /// <summary>
        /// While true, the stepper, slider and preset handlers return at once, so setting a control
        /// from code does not feed back into m_data.
        /// </summary>
        private bool m_inhibitEvents = false;
        private MeshOffsetData m_data;
        private OffsetConduit m_conduit;
        /// <summary>
        /// Index into m_data.OffsetPoints of the point that the offset stepper edits; handlers
        /// compare it against the list count before using it.
        /// </summary>
        private int m_selectedOffset = 0;
        private RhinoDoc m_doc;
        
        /// <summary>
        /// Preview that draws the current offset mesh as wires in the feedback color, plus an arrow
        /// for each offset point.
        /// </summary>
        class OffsetConduit : CallavoDisplayConduit, IDisposable
        {
            public Mesh Mesh;
            public MeshOffsetData Data;
            public System.Drawing.Color PreviewColor;
            public OffsetConduit(RhinoDoc doc) : base(doc)
            {
                Enabled = true;
                PreviewColor = Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor;
            }
            
            /// <summary>
            /// Disposing only switches the conduit off; the dialog does the same itself in
            /// OnClosing.
            /// </summary>
            public void Dispose()
            {
              Enabled = false;
            }

            /// <summary>
            /// Adds the preview mesh's box so that the views do not clip the offset mesh, which can
            /// reach beyond the original geometry.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                if (!IsValidDoc(e)) return;
                base.CalculateBoundingBox(e);
                if(Mesh != null)
                  e.IncludeBoundingBox(Mesh.GetBoundingBox(false));
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e)) return;
                base.PostDrawObjects(e);
                if(Mesh !=  null)
                  e.Display.DrawMeshWires(Mesh,PreviewColor);
                // Each arrow starts on the original mesh and follows its normal scaled by that
                // point's offset, so a negative offset points the arrow against the normal.
                for (int i = 0; i < Data.OffsetPoints.Count; i++)
                {
                    MeshPoint p = Data.OffsetPoints[i].Point;
                    double offset = Data.OffsetPoints[i].Offset;
                    e.Display.DrawPoint(p.Point);
                    Vector3d n = Data.OriginalMesh.NormalAt(p);
                    e.Display.DrawArrow(new Line(p.Point, p.Point + n * offset), System.Drawing.Color.Yellow);

                }
            }
        }

        /// <summary>
        /// Width and height of the four small preset image buttons; the point buttons use
        /// m_buttonSize instead.
        /// </summary>
        private const int ButtonSize = 16;

        private GroupBox m_geometryGbox;
        private Label m_clusterLbl;
        private Slider m_clusterSlider;
        private Label m_clusterValueLbl;
        private Label m_amountLbl;
        private NumericStepper m_amountUpDown;
        private Button m_addBttn;
        private Button m_removeBttn;
        private Button m_moveBttn;
        private Button m_selectBttn;
        private CheckBox m_deleteInputCheck;
        private GroupBox m_presetGbox;   
        private DropDown m_presetsCombo;
        private ImageButton m_saveTemplateBttn;
        private ImageButton m_removeTemplateBttn;
        private ImageButton m_importTemplateBttn;
        private ImageButton m_exportTemplateBttn;
        private Button m_okBtn;
        private Button m_cancelBtn;

        private Size m_buttonSize = new Size(55,30);
        private int m_clusterLblWidth = 15;

        /// <summary>
        /// The order of these steps matters: the controls must exist before LocalizeForm and
        /// MapEvents touch them. Setting the stepper and refreshing the combo happens after
        /// MapEvents, and RefreshCombo raises the inhibit flag itself.
        /// </summary>
        public MeshOffsetDialog(MeshOffsetData data, RhinoDoc doc)
        {
            m_data = data;
            m_doc = doc;
            m_conduit = new OffsetConduit(doc);
            m_conduit.Data = m_data;
            m_conduit.Mesh = m_data.OriginalMesh;
            InitializeComponent();
            LocalizeForm();
            MapEvents();
            m_deleteInputCheck.Checked = DeleteInput;
            m_amountUpDown.Value = DefaultOffset;
            DefaultButton = m_okBtn;
            RefreshCombo();
            CommonUtils.RestoreLocation(this);
        }

        /// <summary>
        /// Cancel is wired inline; OK goes through OnOkClicked, which also records the checkbox.
        /// </summary>
        private void MapEvents()
        {
            m_addBttn.Click += OnAddClick;
            m_removeBttn.Click += OnRemoveClick;
            m_amountUpDown.ValueChanged += OnOffsetChanged;
            m_selectBttn.Click += OnSelectClick;
            m_moveBttn.Click += OnMoveClick;
            m_okBtn.Click += OnOkClicked;
            m_clusterSlider.ValueChanged += OnClusterSlideValueChanged;
            m_saveTemplateBttn.Click += OnSaveCurrentClick;
            m_presetsCombo.SelectedValueChanged += OnSelectedTemplateChanged;
            m_removeTemplateBttn.Click += OnTemplateRemoveClicked;
            m_exportTemplateBttn.Click += OnExportClick;
            m_importTemplateBttn.Click += OnImportClick;
            m_cancelBtn.Click += (s,e) => 
            {
                DialogResult = false;
                Close();
            };
        }

        /// <summary>
        /// Escape closes without touching DialogResult, so it stays false unless OK already ran.
        /// Enter goes through the OK button's click handler.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Keys.Escape)
            {
                this.SavePosition();
                Close();
                return;
            }
            if(e.Key == Keys.Enter)
            {
                m_okBtn.PerformClick();
                return;
            }
        }

        private void LocalizeForm()
        {
            Title = I18n.Tr("Offset mesh");
            m_okBtn.Text = I18n.Tr("OK");
            m_cancelBtn.Text = I18n.Tr("Cancel");
            m_addBttn.ToolTip = I18n.Tr("Add offset point");
            m_removeBttn.ToolTip = I18n.Tr("Remove offset point");
            m_selectBttn.ToolTip = I18n.Tr("Select offset point");
            m_moveBttn.ToolTip = I18n.Tr("Move offset point");
            m_amountLbl.Text = I18n.Tr("Offset");
            m_deleteInputCheck.Text = I18n.Tr("Delete input");
            m_clusterLbl.Text = I18n.Tr("Clustering");
            m_geometryGbox.Text = I18n.Tr("Geometry");
            m_saveTemplateBttn.ToolTip = I18n.Tr("Save preset");
            m_removeTemplateBttn.ToolTip = I18n.Tr("Remove");
            m_importTemplateBttn.ToolTip = I18n.Tr("Import presets");
            m_exportTemplateBttn.ToolTip = I18n.Tr("Export presets");
        }
        
        /// <summary>
        /// With no points, Count - 1 is -1 and any index fails the check. In that case a stepper
        /// change only sets the distance for the next added point.
        /// </summary>
        private void OnOffsetChanged(object sender, EventArgs ev)
        {
            if (m_inhibitEvents)
                return;
            if (m_selectedOffset > m_data.OffsetPoints.Count - 1)
                return;
            double offset = m_amountUpDown.Value;
            m_data.OffsetPoints[m_selectedOffset].Offset = offset;
            m_conduit.Mesh = m_data.OffsetMesh(Tol);
            DeselectInCombo();
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Setting the index to -1 would otherwise raise SelectedValueChanged and reapply a
        /// template; the flag makes that handler return.
        /// </summary>
        private void DeselectInCombo()
        {
            m_inhibitEvents = true;
            m_presetsCombo.SelectedIndex = -1;
            m_inhibitEvents = false;
        }

        /// <summary>
        /// The picking runs in the callback given to PushPickButton. Points are constrained to the
        /// original mesh, and the loop keeps asking until a point is picked or the user cancels, in
        /// which case the data is left unchanged.
        /// </summary>
        private void OnAddClick(object sender, EventArgs ev)
        {
            this.PushPickButton((snd, evt) =>
            {
                using (GetPoint getter = new GetPoint())
                {
                    getter.Constrain(m_data.OriginalMesh, false);
                    getter.SetCommandPrompt(I18n.Tr("Please select the point on the mesh you want to offset"));
                    var result = getter.Get();
                    while (result != GetResult.Point)
                    {
                        if (result == GetResult.Cancel)
                            return;
                        result = getter.Get();
                    }
                    Point3d picked = getter.Point();
                    // A maximum distance of 0.0 puts no limit on the closest-point search, so a
                    // pick always resolves to a MeshPoint.
                    MeshPoint p = m_data.OriginalMesh.ClosestMeshPoint(picked, 0.0);
                    double offset = m_amountUpDown.Value;
                    
                    m_data.OffsetPoints.Add(new MeshUtils.OffsetPoint(p,offset));
                    m_conduit.Mesh = m_data.OffsetMesh(Tol);
                    // The new point becomes the selected one, so later stepper changes edit its
                    // offset.
                    m_selectedOffset = m_data.OffsetPoints.Count - 1;
                }
            });
            DeselectInCombo();
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// The templates manager's Store runs on every close, including Cancel, so preset
        /// additions, removals and imports reach it either way.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            var templates = MeshOffsetTemplatesManager.Acquire();
            templates.Store();
        }

        /// <summary>
        /// Every stored point within Tol of the pick is removed. The loop runs backwards so that
        /// RemoveAt does not shift points it has not yet checked. m_selectedOffset is left
        /// unchanged; if it now exceeds the list, OnOffsetChanged ignores the stepper.
        /// </summary>
        private void OnRemoveClick(object sender, EventArgs ev)
        {
            if (m_data.OffsetPoints.Count == 0) return;
            this.PushPickButton((snd, evt) =>
            {
                using (GetPoint getter = new GetPoint())
                {
                    // Snap points let the pick land exactly on an existing offset point, which the
                    // Tol comparison below depends on.
                    foreach(var point in m_data.OffsetPoints)
                    {
                        getter.AddSnapPoint(point.Point.Point);
                    }
                    getter.Constrain(m_data.OriginalMesh, false);
                    getter.SetCommandPrompt(I18n.Tr("Please select the offset point you want to move"));
                    var result = getter.Get();
                    while (result != GetResult.Point)
                    {
                        if (result == GetResult.Cancel)
                            return;
                        result = getter.Get();
                    }
                    Point3d picked = getter.Point();
                    MeshPoint p = m_data.OriginalMesh.ClosestMeshPoint(picked, 0.0);
                    for (int i = m_data.OffsetPoints.Count - 1; i >= 0; i--)
                    {
                        if (m_data.OffsetPoints[i].Point.Point.EpsilonEquals(p.Point,Tol))
                        {
                            m_data.OffsetPoints.RemoveAt(i);
                        }
                    }
                    m_conduit.Mesh = m_data.OffsetMesh(Tol);
                    m_conduit.Data = m_data;
                }
            });
            DeselectInCombo();
        }

        /// <summary>
        /// Picks an existing point and loads its offset into the stepper. Because the loop runs
        /// backwards, the highest-indexed match wins. If no point matches, the selection and
        /// stepper stay as they were.
        /// </summary>
        private void OnSelectClick(object sender, EventArgs ev)
        {
            if (m_data.OffsetPoints.Count == 0) return;
            this.PushPickButton((snd, evt) =>
            {
                using (GetPoint getter = new GetPoint())
                {
                    foreach (var point in m_data.OffsetPoints)
                    {
                        getter.AddSnapPoint(point.Point.Point);
                    }
                    getter.Constrain(m_data.OriginalMesh, false);
                    getter.SetCommandPrompt(I18n.Tr("Please select an offset point"));
                    var result = getter.Get();
                    while (result != GetResult.Point)
                    {
                        if (result == GetResult.Cancel)
                            return;
                        result = getter.Get();
                    }
                    Point3d picked = getter.Point();
                    MeshPoint p = m_data.OriginalMesh.ClosestMeshPoint(picked, 0.0);
                    for (int i = m_data.OffsetPoints.Count - 1; i >= 0; i--)
                    {
                        if (m_data.OffsetPoints[i].Point.Point.EpsilonEquals(p.Point,Tol))
                        {
                            m_selectedOffset = i;
                            // Writing the stepper under the flag keeps OnOffsetChanged from
                            // pushing the same value back and clearing the preset selection.
                            m_inhibitEvents = true;
                            m_amountUpDown.Value = m_data.OffsetPoints[i].Offset;
                            m_inhibitEvents = false;
                            return;
                        }
                    }
                }

            });
        }

        /// <summary>
        /// This works in two picks: first the point to move, which is matched like in
        /// OnSelectClick, then a target on the original mesh. Only the position changes; the
        /// point's offset is kept.
        /// </summary>
        private void OnMoveClick(object sender, EventArgs ev)
        {
            if (m_data.OffsetPoints.Count == 0) return;
            this.PushPickButton((snd, evt) =>
            {
                using (GetPoint getter = new GetPoint())
                {
                    foreach (var point in m_data.OffsetPoints)
                    {
                        getter.AddSnapPoint(point.Point.Point);
                    }
                    getter.Constrain(m_data.OriginalMesh, false);
                    getter.SetCommandPrompt(I18n.Tr("Please select the offset point you want to move"));
                    var result = getter.Get();
                    while (result != GetResult.Point)
                    {
                        if (result == GetResult.Cancel)
                            return;
                        result = getter.Get();
                    }
                    Point3d picked = getter.Point();
                    MeshPoint p = m_data.OriginalMesh.ClosestMeshPoint(picked, 0.0);
                    for (int i = m_data.OffsetPoints.Count - 1; i >= 0 ; i--)
                    {
                        if (m_data.OffsetPoints[i].Point.Point.EpsilonEquals(p.Point,Tol))
                        {
                            m_selectedOffset = i;
                            break;
                        }
                    }
                    // If nothing matched, m_selectedOffset keeps its earlier value. This check
                    // only stops an index beyond the list before the second pick.
                    if (m_selectedOffset > m_data.OffsetPoints.Count - 1)
                        return;
                }

                using (GetPoint getter = new GetPoint())
                {
                    getter.Constrain(m_data.OriginalMesh, false);
                    getter.SetCommandPrompt(I18n.Tr("Please select the target position"));
                    var result = getter.Get();
                    while (result != GetResult.Point)
                    {
                        if (result == GetResult.Cancel)
                            return;
                        result = getter.Get();
                    }
                    Point3d picked = getter.Point();
                    MeshPoint mpoint = m_data.OriginalMesh.ClosestMeshPoint(picked, 0.0);
                    m_data.OffsetPoints[m_selectedOffset].Point = mpoint;
                    m_conduit.Mesh = m_data.OffsetMesh(Tol);
                    m_conduit.Data = m_data;
                }
            });
            m_doc.Views.Redraw();
            DeselectInCombo();
        }

        /// <summary>
        /// The slider's integer value becomes ClusterParameter, and the label beside the slider
        /// mirrors it.
        /// </summary>
        private void OnClusterSlideValueChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents) return;
            m_clusterValueLbl.Text = m_clusterSlider.Value.ToString();
            m_data.ClusterParameter = m_clusterSlider.Value;
            m_conduit.Mesh = m_data.OffsetMesh(Tol);
            DeselectInCombo();
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// An empty name is allowed. The new template is selected under the flag, so it is not
        /// immediately applied back onto m_data.
        /// </summary>
        private void OnSaveCurrentClick(object sender, EventArgs ev)
        {
            if (!m_saveTemplateBttn.Enabled) return;
            bool ok = Rhino.UI.Dialogs.ShowEditBox(I18n.Tr("Template name dialog"), I18n.Tr("Type template name"), "", false, out string name);
            if (!ok) return;
            
            MeshOffsetTemplatesManager templates = MeshOffsetTemplatesManager.Acquire();
            templates.AddTemplate(name, m_data);
            RefreshCombo();
            m_inhibitEvents = true;
            m_presetsCombo.SelectedKey = name;
            m_inhibitEvents = false;
        }

        /// <summary>
        /// Applies the chosen template to m_data by reference and rebuilds the preview.
        /// UpdateControls then resets the selection to the first point and syncs the stepper and
        /// slider without re-triggering their handlers.
        /// </summary>
        private void OnSelectedTemplateChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents) return;
            string key = m_presetsCombo.SelectedKey;
            MeshOffsetTemplatesManager templates = MeshOffsetTemplatesManager.Acquire();
            MeshOffsetTemplatesManager.Template selectedTemplate;
            if (!templates.Templates.TryGetValue(key, out selectedTemplate)) return;
            selectedTemplate.ApplyToMeshData(ref m_data);
            m_conduit.Mesh = m_data.OffsetMesh(Tol);
            UpdateControls();
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Removal happens only in the manager's dictionary; the list is rebuilt from it and left
        /// with nothing selected.
        /// </summary>
        private void OnTemplateRemoveClicked(object sender, EventArgs e)
        {
            if (m_presetsCombo.SelectedKey == null) return;
            MeshOffsetTemplatesManager templates = MeshOffsetTemplatesManager.Acquire();
            if (templates.Templates.ContainsKey(m_presetsCombo.SelectedKey))
            {
                templates.Templates.Remove(m_presetsCombo.SelectedKey);
            }
            RefreshCombo();
            DeselectInCombo();
        }

        /// <summary>
        /// Writes every template held by the manager, not only the selected one. A file name not
        /// ending in ".mot" (case-sensitive) is silently skipped.
        /// </summary>
        private void OnExportClick(object sender, EventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filters.Add(MeshOffsetFilter);
            var res = sfd.ShowDialog(RhinoEtoApp.MainWindow);
            if(res != Eto.Forms.DialogResult.Ok) return;
            if(sfd.FileName.EndsWith(".mot"))
            {
                MeshOffsetTemplatesManager templatesManager = MeshOffsetTemplatesManager.Acquire();
                templatesManager.WriteToFile(sfd.FileName);
            }
        }

        /// <summary>
        /// The combo is rebuilt even when the file was skipped, and rebuilding is harmless in that
        /// case.
        /// </summary>
        private void OnImportClick(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filters.Add(MeshOffsetFilter);
            var res = ofd.ShowDialog(RhinoEtoApp.MainWindow);
            if(res != Eto.Forms.DialogResult.Ok) return;
            if(ofd.FileName.EndsWith(".mot"))
            {
                MeshOffsetTemplatesManager templatesManager = MeshOffsetTemplatesManager.Acquire();
                templatesManager.ReadFromFile(ofd.FileName);
            }
            RefreshCombo();
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            DialogResult = true;
            // Checked is a nullable bool; the checkbox is created with Checked = false and is not
            // tri-state.
            DeleteInput = m_deleteInputCheck.Checked.Value;
            Close();
        }
        
        /// <summary>
        /// Clearing and refilling the items can change the selection, so the flag is raised to keep
        /// OnSelectedTemplateChanged from applying a template. The items are the template keys, in
        /// the order the dictionary gives them.
        /// </summary>
        private void RefreshCombo()
        {
            m_inhibitEvents = true;
            m_presetsCombo.Items.Clear();
            MeshOffsetTemplatesManager templates = MeshOffsetTemplatesManager.Acquire();
            foreach (var template in templates.Templates)
            {
                m_presetsCombo.Items.Add(template.Key);
            }
            m_inhibitEvents = false;
        }

        /// <summary>
        /// When the data has no points, the stepper falls back to 0.0 instead of DefaultOffset.
        /// </summary>
        private void UpdateControls()
        {
            m_selectedOffset = 0;
            m_inhibitEvents = true;
            m_amountUpDown.Value = m_data.OffsetPoints.Count > 0 ? m_data.OffsetPoints[0].Offset : 0.0;
            m_clusterSlider.Value = m_data.ClusterParameter;
            m_clusterValueLbl.Text = m_data.ClusterParameter.ToString();
            m_inhibitEvents = false;
        }

        /// <summary>
        /// Switching the conduit off here removes the preview from the views as soon as the dialog
        /// closes, whichever way it is closed.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            m_conduit.Enabled = false;
            this.SavePosition();
            base.OnClosing(e);
            
        }

        /// <summary>
        /// Builds the controls and layout. The stepper's minimum of -1000 allows negative offsets.
        /// The clustering slider runs from 1 to 16 and starts at 3, matching the label text "3".
        /// The English label texts set here are replaced by LocalizeForm. In the bottom row, the
        /// null cell takes up the spare width, which pushes Cancel and OK to the right.
        /// </summary>
        private void InitializeComponent()
        {
            MinimumSize = new Size(80,80);
            Resizable = false;
            Padding = new Padding(5);

            m_geometryGbox = new GroupBox
            {
                Text = I18n.Tr("Geometry")
            };
            m_amountLbl = new Label
            {
                Text = "Offset"
            };
            m_amountUpDown = new NumericStepper
            {
                MinValue = -1000.0,
            };
            m_addBttn = new Button
            {
                Size = m_buttonSize,
                Image = Resources.MarginPointAddIcon
            };
            m_removeBttn = new Button
            {
                Size = m_buttonSize,
                Image = Resources.MarginPointRemoveIcon
            };
            m_selectBttn = new Button
            {
                Size = m_buttonSize,
                Image = Resources.MarginPointSelectIcon
            };
            m_moveBttn = new Button
            {
                Size = m_buttonSize,
                Image = Resources.MarginPointMoveIcon
            };
            m_clusterLbl = new Label
            {
                Text = "Clustering",
            };
            m_clusterSlider = new Slider
            {
                MinValue = 1,
                MaxValue = 16,
                SnapToTick = false,
                Value = 3
            };
            m_clusterValueLbl = new Label
            {
                Text = "3",
                Width = m_clusterLblWidth
            };
            m_saveTemplateBttn = new ImageButton
            {
                Image = Resources.ExportIcon,
            };
            m_geometryGbox.Content = new TableLayout()
            {
                Padding = new Padding(0,5,0,0),
                Spacing = new Size(5,5),
                Rows =
                {
                    TableLayout.Horizontal(5,
                        m_amountLbl,
                        new TableCell(m_amountUpDown, true)
                    ),
                    TableLayout.Horizontal(5,
                        m_addBttn,
                        m_removeBttn,
                        m_selectBttn,
                        m_moveBttn
                    ),
                    TableLayout.Horizontal(5,
                        m_clusterLbl,
                        m_clusterValueLbl,
                        m_clusterSlider
                    )
                }
            };
            
            m_presetsCombo = new DropDown();
            m_removeTemplateBttn = new ImageButton()
            {
                Image = Resources.BinIcon,
                Width = ButtonSize,
                Height = ButtonSize
            };
            m_importTemplateBttn = new ImageButton()
            {
                Image = Resources.ImportIcon,
                Width = ButtonSize,
                Height = ButtonSize
            };
            m_exportTemplateBttn = new ImageButton()
            {
                Image = Resources.Export2Icon,
                Width = ButtonSize,
                Height = ButtonSize
            };
            
            var layout = TableLayout.Horizontal(5,
                new TableCell(m_presetsCombo, true),
                m_saveTemplateBttn,
                m_removeTemplateBttn,
                m_importTemplateBttn,
                m_exportTemplateBttn
            );
            
            m_presetGbox = new GroupBox
            {
                Padding = new Padding(0,5,0,0),
                Text = I18n.Tr("Presets"),
                Content = layout
            };
            m_deleteInputCheck = new CheckBox
            {
                Text = "Delete input",
                Checked = false
            };
            m_okBtn = new Button
            {
                Text = I18n.Tr("OK")
            };
            m_cancelBtn = new Button
            {
                Text = I18n.Tr("Cancel")
            };
            Content = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    m_presetGbox,
                    m_geometryGbox,
                    m_deleteInputCheck,
                    TableLayout.Horizontal(5,
                        null,
                        m_cancelBtn,
                        m_okBtn
                    )
                }
            };
        }
    }
}
