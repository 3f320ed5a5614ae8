/*
 * Shows a dockable Rhino panel that lists the binding patterns stored for a document, each with a
 * drawn thumbnail, and lets the user import and export patterns. The constructor builds the
 * controls, fills the list from BindingsManager, copies the stored command settings into the
 * controls and only then attaches event handlers. Double-clicking a pattern pushes the panel's
 * current settings into BindingsCreateCmd and runs that command without its option prompts.
 * Thumbnails are redrawn whenever Rhino's application settings change, so they follow the current
 * prompt text color.
 */
using Callavo;
using Rhino;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.InteropServices;
using Color = Eto.Drawing.Color;
using Binding = Eto.Forms.Binding;

namespace GaltaLio.UX
{
    /// <summary>
    /// The attribute's GUID is repeated in ThisGuid below; the two values must stay identical.
    /// </summary>
    [Guid("49E034D6-37C5-483F-935B-F3EF597B9585")]
    public class BindingsPanel : Eto.Forms.Panel
    {
        /// <summary>
        /// Subtracted from both thumbnail dimensions, so patterns draw into 70 by 20 of the 80 by
        /// 30 bitmap, leaving a 10 pixel margin on the right and bottom.
        /// </summary>
        private const float k_imagePadding = 10.0f;
        private const int k_imageWidth = 80;
        private const int k_imageHeight = 30;

        /// <summary>
        /// One grid row: the thumbnail is fixed when the row is built, while Name is read through
        /// to the pattern on each access.
        /// </summary>
        public class BindingsItem
        {
            public Eto.Drawing.Image Image { get; private set; }
            public string Name { get => m_pattern.Name; }

            BindingsPattern m_pattern;

            public BindingsItem(BindingsPattern pattern, Eto.Drawing.Image thumb)
            {
                Image = thumb;
                m_pattern = pattern;
            }
        }

        readonly Eto.Forms.FileFilter BinaryFilter = new Eto.Forms.FileFilter("Binding Pattern Archive", new string[] { ".bpa" });
        readonly Eto.Forms.FileFilter JsonFilter = new Eto.Forms.FileFilter("Binding Json", new string[] { ".json" });

        public static readonly Guid ThisGuid = new Guid("49E034D6-37C5-483F-935B-F3EF597B9585");

        RhinoDoc m_doc;
        Color m_thumbColor = Color.FromArgb(29, 34, 41, 255);
        Color m_stitchPointColor = Eto.Drawing.Colors.Red;
        /// <summary>
        /// Cleared at the start of every refresh, so it only holds the thumbnails of the current
        /// list and each refresh redraws all of them.
        /// </summary>
        Dictionary<string, Eto.Drawing.Bitmap> m_patternImageDic = new Dictionary<string, Eto.Drawing.Bitmap>();

        #region UI
        const int k_iconSide = 16;
        ImageButton m_importBttn;
        ImageButton m_exportBttn;

        Eto.Forms.Label m_depthLbl;
        Eto.Forms.NumericStepper m_depthStepper;
        Eto.Forms.CheckBox m_stichingChk;
        Eto.Forms.CheckBox m_joinToMeshChk;
        Eto.Forms.CheckBox m_selectByEdgeChk;
        Eto.Forms.GridView m_patternListView;
        #endregion

        public BindingsPanel(RhinoDoc doc)
        {
            m_doc = doc;

            // Must run first, because the list refresh and FillForm write into controls created
            // here.
            InitializeComponent();

            RefreshPatternList();

            // Runs after control creation, so the stored depth replaces the stepper's built-in
            // default of 0.5.
            FillForm();
            LocalizeForm();

            // Handlers are attached last, after the controls already hold their initial values.
            MapEvents();
        }

        private void FillForm()
        {
            // The stored values, selectByEdge included, are applied to the controls.
            BindingsCreateCmd.Instance.GetSettings(out double depth, out bool stiching, out bool joinToMesh, out bool selectByEdge);
            m_selectByEdgeChk.Checked = selectByEdge;
            m_joinToMeshChk.Checked = joinToMesh;
            m_stichingChk.Checked = stiching;
            m_depthStepper.Value = depth;
        }

        /// <summary>
        /// Rebuilds the grid's data store from the document's BindingsManager, drawing one
        /// thumbnail per pattern entry.
        /// </summary>
        private void RefreshPatternList()
        {
            BindingsManager manager = BindingsManager.Acquire(m_doc);
            ObservableCollection<BindingsItem> list = new ObservableCollection<BindingsItem>();
            m_patternImageDic.Clear();

            foreach (var patternPair in manager.Patterns)
            {
                Eto.Drawing.Bitmap patternThumb;
                // Because the cache was just cleared, this hit only occurs if the same key is met
                // twice in one pass.
                if (m_patternImageDic.ContainsKey(patternPair.Key))
                {
                    patternThumb = m_patternImageDic[patternPair.Key];
                }
                else
                {
                    patternThumb = GetPatternThumbnail(patternPair.Value);
                    m_patternImageDic[patternPair.Key] = patternThumb;
                }
                list.Add(new BindingsItem(patternPair.Value, patternThumb));
            }
            // Assigning a new collection replaces every row, so rows for removed patterns
            // disappear.
            m_patternListView.DataStore = list;
        }

        private void MapEvents()
        {
            m_patternListView.CellDoubleClick += OnItemDoubleClick;
            m_importBttn.Click += OnImportClick;
            m_exportBttn.Click += OnExportClick;

            // This event subscription lets thumbnails pick up a new prompt text color; it is not
            // removed anywhere in this panel.
            Rhino.RhinoApp.AppSettingsChanged += ChangeColorMode;
        }
        private void LocalizeForm()
        {
            m_importBttn.ToolTip = I18n.Tr("Import");
            m_depthStepper.ToolTip = I18n.Tr("Depth of bindings");
            m_stichingChk.ToolTip = I18n.Tr("Build a stitching along the binding");
            m_joinToMeshChk.ToolTip = I18n.Tr("Join to source meshes");
        }
        /// <summary>
        /// Draws the pattern with the command prompt text color as its surface color and red stitch
        /// points; if drawing throws, the message is logged and a blank bitmap of the same size is
        /// returned instead.
        /// </summary>
        private Eto.Drawing.Bitmap GetPatternThumbnail(BindingsPattern pattern)
        {
            var surfaceColor = Rhino.ApplicationSettings.AppearanceSettings.CommandPromptTextColor;

            Eto.Drawing.Bitmap bitmap = new Eto.Drawing.Bitmap(k_imageWidth, k_imageHeight, Eto.Drawing.PixelFormat.Format32bppRgba);
            Eto.Drawing.Bitmap errorBitmap = new Eto.Drawing.Bitmap(k_imageWidth, k_imageHeight, Eto.Drawing.PixelFormat.Format32bppRgba);

            try
            {
                using (Eto.Drawing.Graphics graphics = new Eto.Drawing.Graphics(bitmap))
                {
                    float surfaceWidth = k_imageWidth - k_imagePadding;
                    float surfaceHeight = k_imageHeight - k_imagePadding;

                    pattern.Draw(graphics, new Eto.Drawing.RectangleF(0,0, surfaceWidth, surfaceHeight), Color.FromArgb(surfaceColor.ToArgb()), m_stitchPointColor, false);
                }
            }
            catch (Exception e)
            {
                bitmap = errorBitmap;
                CallavoNative.LogError(e.Message);
            }
            return bitmap;
        }
        private void ChangeColorMode(object sender, EventArgs e)
        {
            RefreshPatternList();
        }

        /// <summary>
        /// Rows that are not BindingsItem are ignored. Null (indeterminate) check box states are
        /// passed as false.
        /// </summary>
        private void OnItemDoubleClick(object sender, Eto.Forms.GridCellMouseEventArgs e)
        {
            if(!(e.Item is BindingsItem bindingItem))
            {
                return;
            }

            BindingsCreateCmd.Instance?.SetSettings(bindingItem.Name, m_depthStepper.Value, m_stichingChk.Checked.GetValueOrDefault(), m_joinToMeshChk.Checked.GetValueOrDefault(), m_selectByEdgeChk.Checked.GetValueOrDefault());
            // ShowOptions is cleared only while the script runs and then set back, so typing the
            // command yourself still shows its options.
            BindingsCreateCmd.ShowOptions = false;
            // The underscore prefix makes Rhino take the English command name, and the trailing
            // space ends the command line like Enter.
            Rhino.RhinoApp.RunScript("_" + BindingsCreateCmd.Instance.EnglishName + " ", false);
            BindingsCreateCmd.ShowOptions = true;
        }

        /// <summary>
        /// Asks whether to replace existing patterns, picks the importer from the chosen file's
        /// extension, then rebuilds the list.
        /// </summary>
        private void OnImportClick(object sender, EventArgs e)
        {
            BindingsManager manager = BindingsManager.Acquire(m_doc);

            bool overrideOldPatterns = false;
            // The question is only asked when the manager holds more than one pattern; otherwise
            // old patterns are kept.
            if (manager.Patterns.Count > 1)
            {
                Eto.Forms.DialogResult result = Eto.Forms.MessageBox.Show(I18n.Tr("Do you want to keep the old patterns after importing the new ones?"), Eto.Forms.MessageBoxButtons.YesNo, Eto.Forms.MessageBoxType.Information, Eto.Forms.MessageBoxDefaultButton.Default);

                // Answering No to "keep the old patterns" means the import replaces them.
                if (result == Eto.Forms.DialogResult.No)
                {
                    overrideOldPatterns = true;
                }
            }

            Eto.Forms.OpenFileDialog openFileDialog = new Eto.Forms.OpenFileDialog();
            openFileDialog.Filters.Add(JsonFilter);

            Eto.Forms.DialogResult dialogResult = openFileDialog.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow);
            if (dialogResult != Eto.Forms.DialogResult.Ok)
            {
                return;
            };

            BindingIO io = new BindingIO(openFileDialog.FileName, m_doc);
            // A file ending neither in .json nor in .bpa imports nothing, but the list is still
            // refreshed.
            if(openFileDialog.FileName.EndsWith(".json"))
            {
                io.ImportJson(overrideOldPatterns);
            }
            else if(openFileDialog.FileName.EndsWith(".bpa"))
            {
                io.Import(overrideOldPatterns);
            }
            RefreshPatternList();
        }

        /// <summary>
        /// Writes the document's patterns to the chosen file, choosing the format from its
        /// extension; the list is not refreshed because nothing in the document changes.
        /// </summary>
        private void OnExportClick(object sender, EventArgs e)
        {
            Eto.Forms.SaveFileDialog saveFileDialog = new Eto.Forms.SaveFileDialog();
            saveFileDialog.Filters.Add(JsonFilter);
            Eto.Forms.DialogResult dialogResult = saveFileDialog.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow);
            if (dialogResult != Eto.Forms.DialogResult.Ok)
            {
                return;
            };
            BindingIO io = new BindingIO(saveFileDialog.FileName, m_doc);
            if (saveFileDialog.FileName.EndsWith(".json"))
            {
                io.ExportJson();
            }
            else if (saveFileDialog.FileName.EndsWith(".bpa"))
            {
                io.Export();
            }
        }

        /// <summary>
        /// Creates the grid with a preview column and a stretching name column, a toolbar row of
        /// buttons, depth stepper and check boxes, and a list row that takes all remaining height.
        /// The stepper starts at 0.5, steps by 0.1, shows one decimal and cannot go below 0.1.
        /// </summary>
        private void InitializeComponent()
        {

            Padding = 5;

            Func<ObservableCollection<Eto.Forms.ImageListItem>, int, Eto.Drawing.Size, Eto.Forms.Control> CreateCell = (coll, index, size) =>
            {
                return new Eto.Forms.Panel
                {

                    Content = new Eto.Forms.TableLayout
                    {
                        Padding = 5,
                        Spacing = new Eto.Drawing.Size(5, 5),
                        Rows =
                        {
                                    new Eto.Forms.ImageView { ID = $"m_image_{index}", Image = coll[index].Image },
                                    new Eto.Forms.Label { ID = $"m_label_{index}", Text = coll[index].Text, Width = 60 }
                        }
                    }
                };
            };

            Action<Eto.Forms.Control, ObservableCollection<Eto.Forms.ImageListItem>, int, bool> UpdateCell = (ctrl, coll, index, selected) =>
            {
                if (!(ctrl is Eto.Forms.Panel panel))
                {
                    return;
                }

                var imageView = panel.FindChild<Eto.Forms.ImageView>($"m_image_{index}");
                imageView.Image = coll[index].Image;

                var label = panel.FindChild<Eto.Forms.Label>($"m_label_{index}");
                label.Text = coll[index].Text;
            };

            m_patternListView = new Eto.Forms.GridView();
            m_patternListView.Columns.Add(new Eto.Forms.GridColumn
            {
                DataCell = new Eto.Forms.ImageViewCell
                {
                    Binding = Binding.Property<BindingsItem, Eto.Drawing.Image>(p => p.Image)
                },
                HeaderText = I18n.Tr("Preview"),
                Width = 110,
            });
            m_patternListView.Columns.Add(new Eto.Forms.GridColumn
            {
                DataCell = new Eto.Forms.TextBoxCell
                {
                    Binding = Binding.Property<BindingsItem, string>(p => p.Name)
                },
                HeaderText = I18n.Tr("Name"),
                Expand = true,
            });

            m_importBttn = new ImageButton { Width = k_iconSide, Height = k_iconSide };
            m_importBttn.Image = Resources.ImportIcon;

            m_depthLbl = new Eto.Forms.Label { Text = I18n.Tr("Depth") };

            double defaultDepth = 0.5;
            m_depthStepper = new Eto.Forms.NumericStepper { Width = 48, Value = defaultDepth, Increment = 0.1, DecimalPlaces = 1, MinValue = 0.1 };

            m_stichingChk = new Eto.Forms.CheckBox { Text = I18n.Tr("Stitching") };

            m_joinToMeshChk = new Eto.Forms.CheckBox { Text = I18n.Tr("Join to srf") };

            m_selectByEdgeChk = new Eto.Forms.CheckBox { Text = I18n.Tr("By Edge") };

            m_exportBttn = new ImageButton { Width = k_iconSide, Height = k_iconSide };
            m_exportBttn.Image = Resources.ExportIcon;

            Content = new Eto.Forms.TableLayout
            {
                Spacing = new Eto.Drawing.Size(3, 3),
                Rows =
                {
                        Eto.Forms.TableLayout.Horizontal(6,
                        m_importBttn, m_exportBttn, m_depthLbl, m_depthStepper,
                        m_stichingChk, m_joinToMeshChk, m_selectByEdgeChk),
                        new Eto.Forms.TableRow(m_patternListView){ScaleHeight = true }
                }
            };
        }
    }
}
