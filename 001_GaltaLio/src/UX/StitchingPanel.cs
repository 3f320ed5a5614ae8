using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Rhino.UI.Controls;
using SaveFileDialog = Eto.Forms.SaveFileDialog;
using OpenFileDialog = Eto.Forms.OpenFileDialog;

namespace GaltaLio.UX
{
	/// <summary>
	/// StitchingPanel class.
	/// </summary>
	[System.Runtime.InteropServices.Guid("150D81B7-B236-4440-8579-4BD2D8622BA0")]
	public class StitchingPanel : Panel
	{
		/// <summary>
		/// One panel per open document, keyed by the document's runtime serial number. Constructing
		/// a second panel for the same document replaces the first entry, and OnCloseDocument drops
		/// the entry.
		/// </summary>
		private static Dictionary<uint, StitchingPanel> s_instances = new Dictionary<uint, StitchingPanel>();

		#region Stitching item

		/// <summary>
		/// Represents a single strip with image, name, length, and type.
		/// </summary>
		public class StitchingItem
		{
			private StitchingPattern m_pattern;

			public StitchingItem(StitchingPattern pattern, Image thumb)
			{
				Image = thumb;
				m_pattern = pattern;
			}

			/// <summary>
			/// Gets the image of the strip.
			/// </summary>
			public Image Image { get; private set; }

			/// <summary>
			/// Gets the name of the strip.
			/// </summary>
			public string Name => m_pattern.Name;

			/// <summary>
			/// Gets the length of the strip.
			/// </summary>
			public string Length => m_pattern.Length.ToString("F2");

			/// <summary>
			/// Gets the type of the strip.
			/// </summary>
			public string Kind => m_pattern.StitchingType != StitchingPattern.EType.Linear ? I18n.Tr("Shape-based") : I18n.Tr("Linear");
		}

		#endregion

		public static readonly Guid ThisGuid = new Guid("150D81B7-B236-4440-8579-4BD2D8622BA0");

		#region Private members

		/// <summary>
		/// Associated Rhino document object.
		/// </summary>
		private RhinoDoc m_doc;

		private Color m_thumbColor = Color.FromArgb(29, 34, 41, 255);

		/// <summary>
		/// Padding around image.
		/// </summary>
		private const float k_imagePadding = 10.0f;

		/// <summary>
		/// Width of image.
		/// </summary>
		private const int k_imageWidth = 80;

		/// <summary>
		/// Height of image.
		/// </summary>
		private const int k_imageHeight = 30;

		/// <summary>
		/// Side length of icon.
		/// </summary>
		private const int k_iconSide = 16;

		/// <summary>
		/// Button to add pattern.
		/// </summary>
		private ImageButton m_addBttn;

		/// <summary>
		/// Button to delete pattern.
		/// </summary>
		private ImageButton m_delBttn;

		/// <summary>
		/// Button to import strips.
		/// </summary>
		private ImageButton m_importBttn;

		/// <summary>
		/// Button to export strips.
		/// </summary>
		private ImageButton m_exportBttn;

		/// <summary>
		/// List view of patterns.
		/// </summary>
		private GridView m_patternListView;

		private Dictionary<string, Bitmap> m_patternImageDic = new Dictionary<string, Bitmap>();

		/// <summary>
		/// The context menu displayed when add button is clicked.
		/// </summary>
		private ContextMenu m_addContextMenu;

		/// <summary>
		/// The button for 'Linear' in context menu.
		/// </summary>
		private ButtonMenuItem m_linearTypeItem;

		/// <summary>
		/// The button for 'ShapeType' in context menu.
		/// </summary>
		private ButtonMenuItem m_shapeTypeItem;

		#endregion

		/// <summary>
		/// Stitching strips's file filter.
		/// </summary>
		private readonly FileFilter k_filter = new FileFilter("Stitching Pattern Archive", ".spa");

		/// <summary>
		/// Initializes a new instance of the <see cref="StitchingPanel"/> class.
		/// </summary>
		/// <param name="doc">Rhino document.</param>
		public StitchingPanel(RhinoDoc doc)
		{
			// Registered before the UI is built, so the static RefreshPatternList(doc) reaches the
			// newest panel for this document.
			s_instances[doc.RuntimeSerialNumber] = this;

			m_doc = doc;

			InitializeComponent();
			RefreshPatternList();

			LocalizeForm();

			MapEvents();
		}

		public static void RefreshPatternList(RhinoDoc doc)
		{
			// Does nothing when no panel was created for the document or it was already closed.
			if (s_instances.TryGetValue(doc.RuntimeSerialNumber, out var panel))
			{
				panel.RefreshPatternList();
			}
		}

		#region Private methods

		/// <summary>
		/// Refreshes the list of patterns in the panel.
		/// </summary>
		private void RefreshPatternList()
		{
			// The pattern set is read fresh on every refresh, so the list always reflects the
			// manager rather than the grid's previous contents.
			var manager = StitchingManager.Acquire(m_doc);
			var collection = new ObservableCollection<StitchingItem>();

			// Clear image caches, because they're pattern-based.
			m_patternImageDic.Clear();

			// Collect all the strips.
			foreach (var pair in manager.Patterns)
			{
				Bitmap image;
				if (m_patternImageDic.ContainsKey(pair.Key))
				{
					image = m_patternImageDic[pair.Key];
				}
				else
				{
					image = GetPatternThumbnail(pair.Value);
					m_patternImageDic[pair.Key] = image;
				}

				collection.Add(new StitchingItem(pair.Value, image));
			}

			// Replacing the DataStore rebuilds all rows, which also clears the current selection.
			m_patternListView.DataStore = collection;
		}

		/// <summary>
		/// Maps events.
		/// </summary>
		private void MapEvents()
		{
			m_patternListView.CellDoubleClick += OnItemDoubleClick;

			m_addBttn.Click += OnAddPattern;
			m_delBttn.Click += OnDeletePattern;

			m_exportBttn.Click += OnExportClick;
			m_importBttn.Click += OnImportClick;

			// Thumbnails take the command prompt text colour, so a theme or appearance change has
			// to redraw them.
			Rhino.RhinoApp.AppSettingsChanged += ChangeColorMode;
		}

		/// <summary>
		/// Localizes form.
		/// </summary>
		private void LocalizeForm()
		{
			m_importBttn.ToolTip = I18n.Tr("Import");
			m_exportBttn.ToolTip = I18n.Tr("Export");
		}

		/// <summary>
		/// Generates a pattern thumbnail.
		/// </summary>
		/// <param name="pattern">Pattern to render.</param>
		private Bitmap GetPatternThumbnail(StitchingPattern pattern)
		{
			// The preview is drawn in the command prompt text colour so it stays readable against
			// the current theme.
			var rhColor = Rhino.ApplicationSettings.AppearanceSettings.CommandPromptTextColor;

			Bitmap image = new Bitmap(k_imageWidth, k_imageHeight, PixelFormat.Format32bppRgba);
			Bitmap defaultImg = new Bitmap(k_imageWidth, k_imageHeight, PixelFormat.Format32bppRgba);
			try
			{
				using (Graphics g = new Graphics(image))
				{
					g.AntiAlias = true;
					g.ImageInterpolation = ImageInterpolation.High;

					// The drawing area is inset by half the padding on the right and bottom: 80 -
					// 5 = 75 wide and 30 - 5 = 25 high.
					var width = k_imageWidth - 0.5f * k_imagePadding;
					var height = k_imageHeight - 0.5f * k_imagePadding;

					pattern.Draw(g, new RectangleF(0.0f, 0.0f, width, height), Color.FromArgb(rhColor.ToArgb()), false);
				}
			}
			catch (Exception e)
			{
				// If drawing fails, a blank bitmap of the same 80x30 size is returned, so the row
				// keeps its layout and the error is only logged.
				image = defaultImg;
				CallavoNative.LogError(e.Message);
			}

			return image;
		}

		/// <summary>
		/// Callback for changing color mode.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event data.</param>
		private void ChangeColorMode(object sender, EventArgs e)
		{
			RefreshPatternList();
		}

		/// <summary>
		/// Double click item and startup <see cref="CreateStitchingCmd"/>.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event param.</param>
		private void OnItemDoubleClick(object sender, GridCellMouseEventArgs e)
		{
			if (!(e.Item is StitchingItem item)) return;

			// The command reads CurrentPattern when it runs, so this must be set before RunScript.
			CreateStitchingCmd.CurrentPattern = item.Name;
			// The leading underscore runs the English command name in any UI language, and the
			// trailing space acts as Enter.
			Rhino.RhinoApp.RunScript("_" + CreateStitchingCmd.Instance.EnglishName + " ", false);
		}

		/// <summary>
		/// Adds a new pattern when clicking add button.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event data.</param>
		private void OnAddPattern(object sender, EventArgs e)
		{
			// Converts the button's bottom-right corner to screen coordinates so the menu opens
			// just below the add button.
			var pos = m_addBttn.PointToScreen(m_addBttn.Bounds.BottomRight);
			m_addContextMenu.Show(pos);
		}

		/// <summary>
		/// Click ShapeType button to create a new shape-based pattern.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event data.</param>
		private void OnClickShapeType(object sender, EventArgs e)
		{
			// The list is refreshed only when the command reports success, so a cancelled command
			// leaves the grid unchanged.
			var success = Rhino.RhinoApp.RunScript("_" + CreatePatternCmd.Instance.EnglishName + " ", false);
			if (success)
			{
				RefreshPatternList();
			}
		}

		/// <summary>
		/// Click Linear button to create a new linear pattern.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event data.</param>
		private void OnClickLinearType(object sender, EventArgs e)
		{
			var success = Rhino.RhinoApp.RunScript("_" + CreateLinearPatternCmd.Instance.EnglishName + " ", false);
			if (success)
			{
				RefreshPatternList();
			}
		}

		/// <summary>
		/// Deletes the selected pattern when clicking delete button.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event data.</param>
		private void OnDeletePattern(object sender, EventArgs e)
		{
			// The selection is copied first, because every RefreshPatternList replaces the
			// DataStore while the loop is still running.
			var collection = new List<object>(m_patternListView.SelectedItems);
			foreach (var item in collection)
			{
				if (item is StitchingItem stripItem)
				{
					// Prevents a default pattern from being deleted.
					if (stripItem.Name == StitchingDefaultPatterns.DefaultPatternName) continue;

					var manager = StitchingManager.Acquire(m_doc);
					// Removal is by name, so the manager's pattern keys must match the names shown
					// in the grid.
					manager.Patterns.Remove(stripItem.Name);
					m_patternImageDic.Remove(stripItem.Name);
					RefreshPatternList();
				}
			}
		}

		/// <summary>
		/// Exports selected stripes when clicking export button.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event data.</param>
		private void OnExportClick(object sender, EventArgs e)
		{
			var dialog = new SaveFileDialog
			{
				Filters = { new Eto.Forms.FileFilter("Stitching Pattern Archive", ".spa") }
			};

			// Cancelling the dialog returns before anything is written.
			if (dialog.ShowDialog(RhinoEtoApp.MainWindow) != DialogResult.Ok) return;

			var io = new StitchingIO(dialog.FileName, m_doc);
			io.Export();
		}

		/// <summary>
		/// Imports stripes when clicking import button.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event data.</param>
		private void OnImportClick(object sender, EventArgs e)
		{
			var manager = StitchingManager.Acquire(m_doc);
			bool overwrite = false;
			// Asks only when more than one pattern exists. With a single pattern the import always
			// keeps the old ones.
			if (manager.Patterns.Count > 1)
			{
				var answer = Eto.Forms.MessageBox.Show(I18n.Tr("Do you want to keep the old patterns after importing the new ones?"), MessageBoxButtons.YesNo);
				// Answering No means the old patterns are not kept, so the import runs in
				// overwrite mode.
				if (answer == DialogResult.No)
				{
					overwrite = true;
				}
			}

			var dialog = new OpenFileDialog
			{
				Filters = { k_filter }
			};

			var result = dialog.ShowDialog(RhinoEtoApp.MainWindow);
			// The keep-or-overwrite question comes before the file dialog. Cancelling here
			// discards the answer and imports nothing.
			if (result != DialogResult.Ok) return;

			var io = new StitchingIO(dialog.FileName, m_doc);
			io.Import(overwrite);

			RefreshPatternList();
		}

		/// <summary>
		/// Forgets the panel associated with a Rhino document that is being closed.
		/// </summary>
		/// <param name="document">The document to be closed.</param>
		internal static void OnCloseDocument(RhinoDoc document)
		{
			if (s_instances.TryGetValue(document.RuntimeSerialNumber, out _))
			{
				s_instances.Remove(document.RuntimeSerialNumber);
			}
		}

		#endregion

		#region Panel UI

		/// <summary>
		/// Initializes components.
		/// </summary>
		private void InitializeComponent()
		{
			// Layout related.
			Padding = new Padding(5);
			Func<ObservableCollection<ImageListItem>, int, Size, Control> factory = (coll, index, size) =>
				{
					Panel p = new Panel();
					p.Content = new TableLayout()
					{
						Padding = new Padding(5),
						Spacing = new Size(5, 5),
						Rows =
						{
							new ImageView
							{
								ID = string.Format("m_image_{0}", index),
								Image = coll[index].Image,
							},
							new Label
							{
								ID = string.Format("m_label_{0}", index),
								Text = coll[index].Text,
								Width = 60
							}
						}
					};

					return p;
				};

			Action<Control, ObservableCollection<ImageListItem>, int, bool> bind = (ctrl, coll, index, selected) =>
				{
					if (!(ctrl is Panel p)) return;

					var imageView = p.FindChild<ImageView>(string.Format("m_image_{0}", index));
					imageView.Image = coll[index].Image;

					var label = p.FindChild<Label>(string.Format("m_label_{0}", index));
					label.Text = coll[index].Text;
				};

			// List related.
			m_patternListView = new GridView()
			{
				Columns =
				{
					new GridColumn()
					{
						DataCell = new ImageViewCell()
						{
							Binding = Binding.Property((StitchingItem p) => p.Image)
						},
						HeaderText = I18n.Tr("Preview"),
						Width = 110
					},

					new GridColumn()
					{
						DataCell = new TextBoxCell()
						{
							Binding = Binding.Property((StitchingItem p) => p.Name)
						},
						HeaderText = I18n.Tr("Name"),
						Expand = true
					},

					new GridColumn()
					{
						DataCell = new TextBoxCell()
						{
							Binding = Binding.Property((StitchingItem p) => p.Length)
						},
						HeaderText = I18n.Tr("Length"),
					},

					new GridColumn()
					{
						DataCell = new TextBoxCell()
						{
							Binding = Binding.Property((StitchingItem p) => p.Kind)
						},
						HeaderText = I18n.Tr("Type")
					},
				},
			};

			// Floating buttons
			// Add button
			m_addBttn = new ImageButton
			{
				Width = k_iconSide,
				Height = k_iconSide,
				Image = Resources.AddIcon
			};

			// Delete button
			m_delBttn = new ImageButton
			{
				Width = k_iconSide,
				Height = k_iconSide,
				Image = Resources.BinIcon
			};

			// Import button
			m_importBttn = new ImageButton
			{
				Width = k_iconSide,
				Height = k_iconSide,
				Image = Resources.ImportIcon
			};

			// Export button
			m_exportBttn = new ImageButton
			{
				Width = k_iconSide,
				Height = k_iconSide,
				Image = Resources.ExportIcon
			};

			var layout = new TableLayout
			{
				Spacing = new Size(3, 3),
				Rows =
				{
					TableLayout.Horizontal(3, m_addBttn, m_delBttn, m_importBttn, m_exportBttn, null),

					new TableRow(m_patternListView){ScaleHeight = true}
				}
			};

			this.Content = layout;

			// The context menu.
			m_linearTypeItem = new ButtonMenuItem
			{
				Text = I18n.Tr("Linear")
			};

			m_shapeTypeItem = new ButtonMenuItem
			{
				Text = I18n.Tr("Shape-based")
			};

			m_linearTypeItem.Click += OnClickLinearType;
			m_shapeTypeItem.Click += OnClickShapeType;

			m_addContextMenu = new ContextMenu
			{
				Items =
				{
					m_linearTypeItem,
					m_shapeTypeItem
				}
			};
		}
		#endregion
	}
}
