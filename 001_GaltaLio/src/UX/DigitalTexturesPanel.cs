/*
 * A docked Rhino panel that lists the document's digital textures grouped by category, and lets
 * the user import, filter, edit, delete, recategorize and apply them to meshes. The constructor
 * builds the controls, fills the tree from DigitalTexturesManager and then wires events. Each UI
 * action either calls the manager directly and rebuilds the list, or runs a Rhino command by its
 * English name with the texture or category name as argument. Panels are registered per document
 * in a static map so that other code can ask the panel of a given document to refresh.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using OpenFileDialog = Eto.Forms.OpenFileDialog;
using Font = Eto.Drawing.Font;
namespace GaltaLio.UX
{
    [Guid("A5DF4087-F462-4994-AE38-327235C16593")]
    public class DigitalTexturesPanel : Panel
    {
        /// <summary>
        /// Matches the Guid attribute on the class, so callers can refer to the panel type without
        /// reflection.
        /// </summary>
        public static readonly Guid ThisGuid = new Guid("A5DF4087-F462-4994-AE38-327235C16593");

        private RhinoDoc m_doc;
        private DigitalTexturesManager m_manager;

        private UITimer m_timer = null;

        /// <summary>
        /// Keyed by the document's RuntimeSerialNumber. A second panel built for the same document
        /// replaces the first entry, and OnCloseDocument removes the entry.
        /// </summary>
        private static Dictionary<uint, DigitalTexturesPanel> s_instances = new Dictionary<uint, DigitalTexturesPanel>();

        private ImageButton m_importBttn;
        private TextBox m_searchBar;
        private ImageView m_searchImg;
        private ImageButton m_removeSelectedBtn;
        private TreeGridView m_texturesTreeView;

        /// <summary>
        /// Holds only CategoryItem rows at the top level, each owning its texture rows.
        /// FindCategoryItem and GetSelectedItems cast every entry to CategoryItem and rely on this.
        /// </summary>
        private TreeGridItemCollection m_dataStore = new TreeGridItemCollection();
        private ContextMenu m_contextMenu = new ContextMenu();
        private ContextMenu m_categoryContextMenu = new ContextMenu();

        private ButtonMenuItem m_editText = new ButtonMenuItem();
        private ButtonMenuItem m_removeText = new ButtonMenuItem();
        private ButtonMenuItem m_moveToCategory = new ButtonMenuItem();
        private ButtonMenuItem m_renameCategory = new ButtonMenuItem();
        private ButtonMenuItem m_filtersItem = new ButtonMenuItem();
        private ButtonMenuItem m_applyBlurFilter = new ButtonMenuItem();
        private ButtonMenuItem m_applyRepeatFilter = new ButtonMenuItem();


        /// <summary>
        /// Set by a right-click in OnItemClicked. The context-menu handlers resolve the clicked
        /// cell again from this point, so they act on the row under the last right-click.
        /// </summary>
        private PointF m_lastPoint;
        private ContextMenu m_importMenu;
        private const double Timeout = 0.5; // Number of seconds for the timeout

        /// <summary>
        /// Order matters: InitializeComponent must create the tree view and search bar before
        /// RefreshTexturesList reads m_searchBar.Text and assigns the DataStore. MapEvents runs
        /// last, so building the list does not fire handlers.
        /// </summary>
        public DigitalTexturesPanel(RhinoDoc doc)
        {
            s_instances[doc.RuntimeSerialNumber] = this;
            m_doc = doc;
            m_manager = DigitalTexturesManager.Acquire();
            InitializeComponent();
            CreateContextMenu();
            RefreshTexturesList();
            LocalizeForm();
            MapEvents();
        }

        private void CreateContextMenu()
        {
            m_importMenu = new ContextMenu();
            ButtonMenuItem fromFile = new ButtonMenuItem{Text = I18n.Tr("From file") + "..."};
            ButtonMenuItem fromModel = new ButtonMenuItem {Text = I18n.Tr("From model curves") };
            fromFile.Click += OnFromFileContextMenuClick;
            fromModel.Click += OnAddVectorizedDTClicked;
            m_importMenu.Items.Add(fromFile);
            m_importMenu.Items.Add(fromModel);
        }

        /// <summary>
        /// Lets code that changes textures refresh the panel of one document. It does nothing if
        /// that document has no registered panel.
        /// </summary>
        public static void RefreshTexturesList(RhinoDoc doc)
        {
            if (s_instances.TryGetValue(doc.RuntimeSerialNumber, out var panel))
            {
                panel.RefreshTexturesList();
            }
        }

        /// <summary>
        /// Rebuilds the whole tree. Textures whose name does not contain the search text, compared
        /// in lower case, are skipped. The rest are grouped under one CategoryItem per category,
        /// created in the order the categories are first met.
        /// </summary>
        public void RefreshTexturesList()
        {
            int index = 0;
            // Snapshot of the previous rows, used only to carry over each category's expanded
            // state.
            var oldList = new List<ITreeGridItem>(m_dataStore);
            m_dataStore.Clear();
            foreach (var dt in m_manager.DigitalTextures)
            {
                if (!dt.Value.Name.ToLower().Contains(m_searchBar.Text.ToLower())) continue;
                DigitalTextureTreeItem newItem = new DigitalTextureTreeItem(dt.Value);
                var textureInfo = dt.Value;
                var categoryTreeItem = FindCategoryItem(textureInfo.Category);
                if (categoryTreeItem == null)
                {
                    categoryTreeItem = new CategoryItem(textureInfo.Category);
                    // Expanded state is kept only when the old row at the same position has the
                    // same category name. For example, with old rows [A collapsed, B], rebuilding
                    // to [A, B] keeps A collapsed. If the search hides A, then B is compared with
                    // old A, the names differ, and B falls back to the default expanded state.
                    if(oldList.Count > index)
                    {
                        if (oldList[index] is CategoryItem oldItem && oldItem.CategoryName == categoryTreeItem.CategoryName)
                        {
                            categoryTreeItem.Expanded = oldItem.Expanded;
                        }
                    }
                    m_dataStore.Add(categoryTreeItem);
                    index++;
                }

                categoryTreeItem.AddItem(newItem);
            }
            m_texturesTreeView.DataStore = m_dataStore;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive category name; returns null when the category has
        /// no row yet.
        /// </summary>
        private CategoryItem FindCategoryItem(string categoryName)
        {
            foreach (ITreeGridItem item in m_dataStore)
            {
                var catItem = item as CategoryItem;
                if (catItem.CategoryName == categoryName)
                    return catItem;
            }

            return null;
        }

        private void MapEvents()
        {
            m_texturesTreeView.CellDoubleClick += OnItemDoubleClick;
            // The import button opens the menu built in CreateContextMenu instead of importing
            // directly.
            m_importBttn.Click += (s,e) => m_importMenu.Show(m_importBttn);
            m_searchBar.TextChanged += OnTextChanged;
            m_editText.Click += OnEditTextureClicked;
            m_removeText.Click += OnRemoveTextureClicked;
            m_removeSelectedBtn.Click += OnRemoveButtonClicked;
            m_moveToCategory.Click += OnMoveToCategoryClicked;
            // Both filter items share one handler, which tells them apart by sender.
            m_applyBlurFilter.Click += OnApplyBlurClicked;
            m_applyRepeatFilter.Click += OnApplyBlurClicked;
            m_renameCategory.Click += OnRenameCategoryClicked;
            m_texturesTreeView.CellClick += OnItemClicked;
            
        }

        /// <summary>
        /// Only the alternate (right) button is handled. It picks the texture menu or the category
        /// menu from the type of row under the pointer, and does nothing over empty space.
        /// </summary>
        private void OnItemClicked(object sender, GridCellMouseEventArgs e)
        {
            if(e.Buttons != MouseButtons.Alternate)
                return;
            
            m_lastPoint = e.Location;
            var c = m_texturesTreeView.GetCellAt(m_lastPoint);
            if(c == null)
                return;
            
            if (c.Item is DigitalTextureTreeItem)
            {
                m_contextMenu.Show();
            }
            else if(c.Item is CategoryItem)
            {
                m_categoryContextMenu.Show();
            }
        }

        private void OnEditTextureClicked(object sender, EventArgs e)
        {
            var c = m_texturesTreeView.GetCellAt(m_lastPoint);
            if (c == null)
                return;
            if(c.Item is not DigitalTextureTreeItem dt)
                return;
            // The texture name is quoted so that names with spaces reach the command as one
            // argument.
            RhinoApp.RunScript($"_{DigitalTextureEditCmd.Instance.EnglishName} \"{dt.Name}\" ", false);
        }

        private void OnAddVectorizedDTClicked(object sender, EventArgs e)
        {
            RhinoApp.RunScript($"_{DigitalTextVectorCreateCmd.Instance.EnglishName}", false);
        }

        private void OnApplyBlurClicked(object sender, EventArgs e)
        {
            var c = m_texturesTreeView.GetCellAt(m_lastPoint);
            if (c == null)
                return;
            if (c.Item is not DigitalTextureTreeItem dt)
                return;
            // Anything other than the Blur item, that is the repeat item, selects MakeTileable.
            // FilterToApply is static command state and must be set before RunScript.
            if (sender ==m_applyBlurFilter)
                DigitalTextureApplyFilterCmd.Instance.FilterToApply = DigitalTextureApplyFilterCmd.Filter.Blur;
            else
                DigitalTextureApplyFilterCmd.Instance.FilterToApply = DigitalTextureApplyFilterCmd.Filter.MakeTileable;
            RhinoApp.RunScript($"_{DigitalTextureApplyFilterCmd.Instance.EnglishName} \"{dt.Name}\" ", false);
            // Refreshes right after RunScript, so the thumbnail shows the filtered result once the
            // command has finished.
            RefreshTexturesList();
        }

        private void OnRemoveTextureClicked(object sender, EventArgs e)
        {
            var c = m_texturesTreeView.GetCellAt(m_lastPoint);
            if (c == null)
                return;
            if (c.Item is not DigitalTextureTreeItem dt)
                return;
            // Acts on the multi-selection plus the right-clicked row, even if that row is not
            // selected. No confirmation is asked, unlike the bin button.
            var list = GetSelectedItems();
            list.Add(dt.Name);
            m_manager.DeleteTextures(list);
            RefreshTexturesList();
        }

        private void OnRemoveButtonClicked(object sender, EventArgs e)
        {
            var list = GetSelectedItems();
            // An empty selection returns before the dialog is shown. Any answer other than No goes
            // ahead with the deletion.
            if(list.Count == 0) return;
            var result = MessageBox.Show(I18n.Tr("Are you sure you want to delete the selected textures?\nThe operation cannot be undone."), MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
            if(result == DialogResult.No) return;
            m_manager.DeleteTextures(list);
            RefreshTexturesList();
        }

        private void OnMoveToCategoryClicked(object sender, EventArgs e)
        {
            var c = m_texturesTreeView.GetCellAt(m_lastPoint);
            if (c == null)
                return;
            if (c.Item is not DigitalTextureTreeItem dt)
                return;
            var list = GetSelectedItems();
            list.Add(dt.Name);
            // The names are passed through a property on the command instance, not the script
            // string, so it must be set before RunScript.
            DigitalTextureAssignCategoryCmd.Instance.DigTexturesToEdit = list;
            RhinoApp.RunScript($"_{DigitalTextureAssignCategoryCmd.Instance.EnglishName}", false);
        }

        private void OnRenameCategoryClicked(object sender, EventArgs e)
        {
            var c = m_texturesTreeView.GetCellAt(m_lastPoint);
            if (c == null)
                return;
            if(c.Item is not CategoryItem cat)
                return;
            RhinoApp.RunScript($"_{DigitalTextureRenameCategoryCmd.Instance.EnglishName} \"{cat.CategoryName}\" ", false);
        }

        /// <summary>
        /// Turns the tree's flat selected row indices back into texture names by replaying the
        /// visible row layout. Each category takes one row, followed by its children only when
        /// expanded.
        /// </summary>
        private List<string> GetSelectedItems()
        {
            var selectedRows = new List<int>(m_texturesTreeView.SelectedRows);
            var selectedValues = new List<string>();
            // For example, A expanded with 2 textures and B collapsed give rows 0 = A, 1 and 2 =
            // A's textures, 3 = B. Selected rows {2, 3} yield only A's second texture, because
            // category rows are never added.
            int realRowIndex = 0;
            for (int i = 0; i < m_dataStore.Count; i++)
            {
                var categoryItem = m_dataStore[i] as CategoryItem;
                if (categoryItem.Expanded)
                {
                    for (int j = 0; j < categoryItem.Count; j++)
                    {
                        // Incremented before the check, so the first child is at the category's
                        // row index + 1.
                        realRowIndex++;
                        if (selectedRows.Contains(realRowIndex))
                        {
                            selectedValues.Add(categoryItem.Items[j].Name);
                        }
                    }
                }
                    
                // Steps past this category's own row, so the next category starts on the following
                // index.
                realRowIndex++;
            }

            return selectedValues;
        }

        /// <summary>
        /// Debounces typing in the search bar. Each keystroke restarts the timer, so the list is
        /// rebuilt only once typing has paused for Timeout seconds. Each panel has its own timer,
        /// which refreshes that panel.
        /// </summary>
        private void OnTextChanged(object sender, EventArgs ev)
        {
            if (m_timer == null)
            {
                m_timer = new UITimer((s, e) => {
                    m_timer.Stop();
                    RefreshTexturesList();
                });
                m_timer.Interval = Timeout; // Set the timeout interval
            }
            m_timer.Stop();
            m_timer.Start();
        }

        private void LocalizeForm()
        {
            m_importBttn.ToolTip = I18n.Tr("Import");
            m_editText.Text = I18n.Tr("Edit texture");
            m_removeText.Text = I18n.Tr("Delete texture");
            m_applyBlurFilter.Text = I18n.Tr("Blur");
            m_applyRepeatFilter.Text = I18n.Tr("Make tileable");
            m_filtersItem.Text = I18n.Tr("Filter");
            m_moveToCategory.Text = I18n.Tr("Move to category");
            m_renameCategory.Text = I18n.Tr("Rename category");
            m_removeSelectedBtn.ToolTip = I18n.Tr("Remove selected textures");
        }

        private void OnItemDoubleClick(object sender, GridCellMouseEventArgs e)
        {
            // Double-clicking a category row does nothing. For a texture, the user is prompted in
            // Rhino to pick one or more meshes.
            if (e.Item is not DigitalTextureTreeItem it) 
                return;
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the mesh to apply the digital texture on"));
                go.GeometryFilter = ObjectType.Mesh;
                // At least one mesh is required and -1 sets no upper limit. Cancelling or any
                // non-object result leaves before Flush is reached.
                GetResult gr = go.GetMultiple(1, -1);
                if (gr != GetResult.Object)
                {
                    return;
                }

                // Schedules one AddDigitalTexture modifier per picked mesh. A
                // VectorizedDigitalTexture gets the VectorizedDT kind, any other texture gets
                // DigitalTexture. Flush after the loop processes the scheduled commands together.
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var id = go.Object(i).ObjectId;
                    ModifierCommand command = new ModifierCommand
                    {
                        Operation = ModifierOps.AddDigitalTexture,
                        Kind = it.DigitalTexture is VectorizedDigitalTexture ? Modifier.Kind.VectorizedDT : Modifier.Kind.DigitalTexture,
                        ObjectId = id,
                        TextureFilename = it.Name
                    };
                    command.Schedule();
                }
            }
            ModifierCommand.Flush();
        }


        /// <summary>
        /// Multiple files can be picked. Cancelling the dialog leaves without importing or
        /// refreshing.
        /// </summary>
        private void OnFromFileContextMenuClick(object sender, EventArgs e)
        {
            List<string> filenames;
            using (OpenFileDialog ofDiag = new OpenFileDialog())
            {
                ofDiag.Filters.Add(m_manager.SupportedFileFilters);
                ofDiag.MultiSelect = true;
                var result = ofDiag.ShowDialog(RhinoEtoApp.MainWindow);
                if(result != DialogResult.Ok)
                    return;
                // The names are copied before the dialog is disposed at the end of the using
                // block.
                filenames = new List<string>(ofDiag.Filenames);
            }
            m_manager.ImportFiles(filenames);
            RefreshTexturesList();
        }

        /// <summary>
        /// Six columns: a preview cell showing a bold category label or a texture thumbnail, then
        /// name, width, height, black and white. The numbers are formatted with two decimals in the
        /// invariant culture, so 12.5 shows as 12.50 whatever the locale. The top row holds the
        /// import button, a search box that takes the spare width, the search icon and the delete
        /// button, and the tree fills the remaining height.
        /// </summary>
        private void InitializeComponent()
        {
            Padding = 5;
            MinimumSize = new Size(250, 150);

            m_texturesTreeView = new TreeGridView();
            m_texturesTreeView.AllowColumnReordering = false;
            m_texturesTreeView.AllowMultipleSelection = true;

            m_contextMenu.Items.Add(m_editText);
            m_contextMenu.Items.Add(m_removeText);
            m_contextMenu.Items.Add(m_moveToCategory);
            m_contextMenu.Items.Add(m_filtersItem);
            m_filtersItem.Items.Add(m_applyBlurFilter);
            m_filtersItem.Items.Add(m_applyRepeatFilter);
            m_categoryContextMenu.Items.Add(m_renameCategory);

            m_texturesTreeView.Columns.Add(new GridColumn
            {
                DataCell = new ImageOrTextCell(),
                HeaderText = I18n.Tr("Preview"),
                Width = k_imageWidth,
                MinWidth = k_imageMinWidth
            });
            m_texturesTreeView.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Resizable = true,
                DataCell = new TextBoxCell { Binding = Binding.Property<DigitalTextureTreeItem, string>(p => p.Name) },
                HeaderText = I18n.Tr("Name"),
                Expand = true,
                MinWidth = k_imageMinWidth
            });
            m_texturesTreeView.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Resizable = true,
                DataCell = new TextBoxCell { Binding = Binding.Property<DigitalTextureTreeItem, string>(p => p.Width.ToString("F2", CultureInfo.InvariantCulture)) },
                HeaderText = I18n.Tr("Width"),
                Expand = true,
                MinWidth = k_imageMinWidth
            });
            m_texturesTreeView.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Resizable = false,
                DataCell = new TextBoxCell { Binding = Binding.Property<DigitalTextureTreeItem, string>(p => p.Height.ToString("F2", CultureInfo.InvariantCulture)) },
                HeaderText = I18n.Tr("Height"),
                Expand = true
            });
            m_texturesTreeView.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Resizable = false,
                DataCell = new TextBoxCell { Binding = Binding.Property<DigitalTextureTreeItem, string>(p => p.Black.ToString("F2", CultureInfo.InvariantCulture)) },
                HeaderText = I18n.Tr("Black"),
                Expand = true,
                Editable = true
            });
            m_texturesTreeView.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Resizable = false,
                DataCell = new TextBoxCell { Binding = Binding.Property<DigitalTextureTreeItem, string>(p => p.White.ToString("F2", CultureInfo.InvariantCulture)) },
                HeaderText = I18n.Tr("White"),
                Expand = true,
                Editable = true
            });

            m_importBttn = new ImageButton { Width = k_iconSide, Height = k_iconSide };
            m_importBttn.Image = Resources.ImportIcon;
            m_searchBar = new TextBox();
            m_searchImg = new ImageView { Image = Resources.LocateIcon };
            m_removeSelectedBtn = new ImageButton { Image = Resources.BinIcon };

            TableLayout layout = new TableLayout();
            layout.Spacing = new Size(3, 3);
            layout.Rows.Add(TableLayout.Horizontal(3, m_importBttn, new TableCell(m_searchBar, false) { ScaleWidth = true }, m_searchImg, m_removeSelectedBtn));
            layout.Rows.Add(new TableRow(m_texturesTreeView) { ScaleHeight = true });
            Content = layout;
        }

        /// <summary>
        /// Top-level tree row for one category. It is always expandable, starts expanded, and
        /// serves its texture rows through the explicit ITreeGridStore indexer and Count.
        /// </summary>
        private class CategoryItem : ITreeGridItem, ITreeGridStore<DigitalTextureTreeItem>
        {
            private string m_name;
            public List<DigitalTextureTreeItem> Items => m_items;
            public bool Expanded { get; set; } = true;
            public string CategoryName { get => m_name; set => m_name = value; }

            public bool Expandable => true;
            public ITreeGridItem Parent { get; set; }
            public int Count => m_items.Count;
            private List<DigitalTextureTreeItem> m_items = new List<DigitalTextureTreeItem>();

            public CategoryItem(string name)
            {
                m_name = name;
            }

            public void AddItem(DigitalTextureTreeItem item)
            {
                m_items.Add(item);
            }

            DigitalTextureTreeItem IDataStore<DigitalTextureTreeItem>.this[int index] => m_items[index];
        }
        
        /// <summary>
        /// Tree row for one texture. Name, sizes and levels are read live from the wrapped texture,
        /// but the thumbnail is converted once, in the constructor.
        /// </summary>
        public class DigitalTextureTreeItem : ITreeGridItem
        {
            private BaseDigitalTexture m_texture;
            public BaseDigitalTexture DigitalTexture => m_texture;
            public DigitalTextureTreeItem(BaseDigitalTexture texture)
            {
                Image = texture.GetSquaredThumbNail().ToEto();
                m_texture = texture;
            }
            
            public Bitmap Image { get; private set; }

            public string Name => m_texture.Name;

            public double Width => m_texture.WidthInMM;

            public double Height => m_texture.HeightInMM;

            public double Black => m_texture.Black;

            public double White => m_texture.White;

            public bool Expanded { get; set; }
            public bool Expandable => false;
            public ITreeGridItem Parent { get; set; }
        }

        private const int k_imageMinWidth = 50;

        /// <summary>
        /// Drops the document's entry from the static map, so later static refresh calls for that
        /// document do nothing.
        /// </summary>
        internal static void OnCloseDocument(RhinoDoc document)
        {
            if (s_instances.TryGetValue(document.RuntimeSerialNumber, out var panel))
            {
                s_instances.Remove(document.RuntimeSerialNumber);
            }
        }

        private const int k_imageWidth = 70;
        private const int k_iconSide = 16;
        /// <summary>
        /// Preview column cell. Each row gets an empty Panel whose content is set when the cell is
        /// configured: a bold, non-wrapping label for a category, or the thumbnail image for a
        /// texture.
        /// </summary>
        public class ImageOrTextCell : CustomCell
        {
            protected override Control OnCreateCell(CellEventArgs e)
            {
                Panel p = new Panel();

                return p;
            }

            protected override void OnConfigureCell(CellEventArgs e, Control control)
            {
                base.OnConfigureCell(e, control);

                // A null control leaves the cell unchanged. Rows of any other type keep the
                // panel's existing content.
                if (control == null)
                    return;

                var panel = control as Panel;
                
                if (e.Item is CategoryItem c)
                {
                    Label l = new Label();
                    l.Text = c.CategoryName;
                    l.Font = new Font(l.Font.FamilyName,l.Font.Size, FontStyle.Bold, FontDecoration.None);
                    l.Wrap = WrapMode.None;
                    panel.Content = l;
                }
                else if (e.Item is DigitalTextureTreeItem dt)
                {
                    ImageView imageView = new ImageView();
                    imageView.Image = dt.Image;
                    panel.Content = imageView;
                }
                
            }

            /// <summary>
            /// Returns the category name for category rows, the texture name for texture rows, and
            /// an empty string for anything else.
            /// </summary>
            protected override string OnGetIdentifier(CellEventArgs args)
            {
                if (args.Item is CategoryItem c)
                    return c.CategoryName;
                if (args.Item is DigitalTextureTreeItem it)
                    return it.Name;
                return "";
            }
        }
    }
}
