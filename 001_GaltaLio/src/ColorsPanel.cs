/*
 * Shows the palettes held by a SwatchesManager as a dropdown above a wrapping grid of color tiles,
 * filtered by a search box. Choosing a palette or typing in the search box rebuilds the grid
 * through FillColorsGrid; typing is debounced by a timer so the rebuild runs once, after the
 * typing pauses. Clicking a tile shows its name and highlights it. Double-clicking it, or using
 * its context menu, sets properties on the shared ApplyColorCmd.Instance and then runs that
 * command by name. Importing an .ase file adds a palette to the manager and its file name to the
 * dropdown.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using OpenFileDialog = Eto.Forms.OpenFileDialog;

namespace GaltaLio
{
  [Guid("21b1b02d-6685-4174-89bb-e0def0544857")]
  public class ColorsPanel : Panel, IPanel
  {
    /// <summary>
    /// Holds the same value as the Guid attribute on the class.
    /// </summary>
    public static readonly Guid ThisGuid = new Guid("21b1b02d-6685-4174-89bb-e0def0544857");
    /// <summary>
    /// Debounce delay for the search box, assigned to UITimer.Interval, which Eto measures in
    /// seconds.
    /// </summary>
    const double Timeout = 0.5;

    RhinoDoc m_doc = null;
    SwatchesManager m_manager = null;
    /// <summary>
    /// Each panel instance owns its debounce timer; its callback refreshes the panel that created
    /// it.
    /// </summary>
    UITimer m_timer = null;

    /// <summary>
    /// Side of the colored square inside each tile; GridItemTotalSide is the tile's full size and
    /// the grid's item size, and ColorItem pads by the difference, 4.
    /// </summary>
    const int GriditemSide = 24;
    const int GridItemTotalSide = 28;

    DropDown m_paletteCombo;
    TextBox m_searchBar;
    ImageView m_searchImg;
    ImageButton m_importPalBtn;
    Scrollable m_scroll;
    ControlGridLayout m_colorsGrid;
    Label m_nameLbl;
    TextBox m_nameTextBox;
    readonly FileFilter k_filter = new FileFilter("Adobe Swatch Exchange", ".ase");

    /// <summary>
    /// InitializeComponent must run first because FillForm fills its controls. Events are mapped
    /// after FillForm, so setting SelectedIndex there does not raise the rebuild handler, and
    /// FillForm calls FillColorsGrid itself.
    /// </summary>
    public ColorsPanel(RhinoDoc doc)
    {
      m_doc = doc;
      m_manager = new SwatchesManager();

      InitializeComponent();
      FillForm();

      MapEvents();
      LocalizeForm();
    }

    void FillForm()
    {
      // With no palettes the dropdown stays empty and the grid is never filled.
      if (m_manager.Swatches.Count == 0) return;

      foreach (var item in m_manager.Swatches)
        m_paletteCombo.Items.Add(item.Key, item.Key);

      m_paletteCombo.SelectedIndex = 0;
      FillColorsGrid();
    }

    /// <summary>
    /// Rebuilds the grid from scratch on every call. The search is a case-insensitive substring
    /// match on the color name, so "red" keeps "Dark Red", and an empty search box keeps every
    /// color. Tiles that do not match are created but never added or wired to events.
    /// </summary>
    void FillColorsGrid()
    {
      m_colorsGrid.Items.Clear();
      var palName = m_paletteCombo.SelectedKey;
      // SelectedKey is null when nothing is selected, which leaves the grid empty.
      if (palName == null) return;
      if (!m_manager.Swatches.TryGetValue(palName, out SwatchExchangeData palData))
        return;

      var colors = palData.RetrieveColors();
      foreach (var colEntry in colors)
      {
        var item = new ColorItem(colEntry, palName, GriditemSide, GridItemTotalSide);
        if (colEntry.Name.ToLower().Contains(m_searchBar.Text.ToLower())) 
        {
          item.MouseDown += OnGridItemClick;
          item.MouseDoubleClick += OnGridItemDoubleClick;
          m_colorsGrid.Items.Add(item); 
        }
      }
    }

    void LocalizeForm()
    {
      m_importPalBtn.ToolTip = I18n.Tr("Import swatch");
      m_nameLbl.Text = I18n.Tr("Name") + ":";
    }

    void MapEvents()
    {
      m_importPalBtn.Click += OnImportClicked;
      m_paletteCombo.SelectedKeyChanged += (s, e) => { FillColorsGrid(); };
      m_searchBar.TextChanged += OnTextChanged;
    }

    /// <summary>
    /// Each keystroke stops the timer and starts it again, so only the last keystroke in a burst
    /// leads to a rebuild. For example, keys 0.2 s apart give a single FillColorsGrid call 0.5 s
    /// after the last key. The timer is created once, and its callback stops it so that it fires
    /// only once.
    /// </summary>
    private void OnTextChanged(object sender, EventArgs ev)
    {
      if (m_timer == null)
      {
        m_timer = new UITimer((sender, ev) =>
        {
          m_timer.Stop();
          FillColorsGrid();
        });
        m_timer.Interval = Timeout;
      }
      m_timer.Stop();
      m_timer.Start();
    }

    /// <summary>
    /// Keeps a single highlighted tile. Tiles are compared by color name, so another tile with the
    /// same name as the clicked one keeps its current background.
    /// </summary>
    void OnGridItemClick(object sender, MouseEventArgs ev)
    {
      if (sender is not ColorItem clickedItem) return;

      m_nameTextBox.Text = clickedItem.ColorEntry.Name;
      clickedItem.BackgroundColor = SystemColors.Selection;
      foreach (var item in m_colorsGrid.Items)
      {
        if (item is ColorItem colItem && colItem.ColorEntry.Name != clickedItem.ColorEntry.Name)
          colItem.BackgroundColor = Colors.White;
      }
    }

    /// <summary>
    /// The command's inputs are passed through properties on the shared instance, set before
    /// RunScript. The leading underscore runs the command by its English name.
    /// </summary>
    private void OnGridItemDoubleClick(object sender, EventArgs ev)
    {
      if(sender is not ColorItem clickedItem) return;

      ApplyColorCmd.Instance.CopyMaterial = false;
      ApplyColorCmd.Instance.ColorEntryToApply = clickedItem.ColorEntry;
      ApplyColorCmd.Instance.PaletteName = m_paletteCombo.SelectedKey;
      RhinoApp.RunScript("_" + ApplyColorCmd.Instance.EnglishName, true);
    }

    /// <summary>
    /// A palette is added to the dropdown only when the import succeeds. Its key is the file name
    /// with its extension, and it is not selected.
    /// </summary>
    void OnImportClicked(object sender, EventArgs ev)
    {
      var openFileDialog = new OpenFileDialog();
      openFileDialog.Filters.Add(k_filter);
      var result = openFileDialog.ShowDialog(RhinoEtoApp.MainWindow);
      if (result == DialogResult.Ok)
      {
        if (m_manager.ImportSwatch(openFileDialog.FileName))
        {
          var fileName = Path.GetFileName(openFileDialog.FileName);
          m_paletteCombo.Items.Add(fileName, fileName);
        }
      }
    }

    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
      
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
      
    }

    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
      
    }

    private void InitializeComponent()
    {
      Padding = 10;

      RhinoLayout.DisablePanelColorStyling(this);
      m_paletteCombo = new DropDown();
      m_importPalBtn = new ImageButton() { Image = Resources.ImportIcon };
      m_searchBar = new TextBox();
      m_searchImg = new ImageView() { Image = Resources.LocateIcon };

      m_colorsGrid = new ControlGridLayout()
      {
        Size = new Size(-1, -1),
        ItemSize = new Size(GridItemTotalSide, GridItemTotalSide),
        ArrangeControls = true,
        GridWrapMode = GridWrapMode.Horizontal,
        ItemPadding = 2,
        CenterAlign = false,
        BackgroundColor = Colors.White
      };

      m_scroll = new Scrollable() { Content = m_colorsGrid };

      m_nameLbl = new Label { Text = "Name:" };
      m_nameTextBox = new TextBox { ReadOnly = true };
      var nameTLP = TableLayout.Horizontal(2,
        m_nameLbl,
        new TableCell(m_nameTextBox) { ScaleWidth = true });

      var tlp = new TableLayout() { Spacing = new Size(5, 5) };
      tlp.Rows.Add(new TableLayout()
      {
        Spacing = new Size(5, 5),
        Rows = 
        {
          new TableRow(new TableCell(m_paletteCombo) { ScaleWidth = true}, m_importPalBtn),
          new TableRow(new TableCell(m_searchBar) { ScaleWidth = true}, m_searchImg),
        }
      });
      tlp.Rows.Add(new TableRow(new TableCell(m_scroll) { ScaleWidth = true }) { ScaleHeight = true });
      tlp.Rows.Add(nameTLP);

      Content = tlp;
    }

    /// <summary>
    /// Grid tile: a padded square in the entry's color, with the name as its tooltip and a context
    /// menu that applies the color.
    /// </summary>
    public class ColorItem : Panel
    {
      public ColorEntry ColorEntry;
      string m_paletteName; 
      public ColorItem(ColorEntry colEntry, string palette, int side, int totalSide)
      {
        ColorEntry = colEntry;
        m_paletteName = palette;

        this.Size = new Eto.Drawing.Size(totalSide, totalSide);
        this.ToolTip = colEntry.Name; 

        var coloredPanel = new Panel()
        {
          BackgroundColor = Eto.Drawing.Color.FromArgb(ColorEntry.R, ColorEntry.G, ColorEntry.B, 255),
          Size = new Eto.Drawing.Size(side, side),
        };
        ContextMenu = CreateContextMenu();
        Padding = new Eto.Drawing.Padding(totalSide - side);
        Content = coloredPanel;
      }

      /// <summary>
      /// The two menu items differ only in the CopyMaterial value they set before running the
      /// command.
      /// </summary>
      Eto.Forms.ContextMenu CreateContextMenu()
      {
        List<ButtonMenuItem> items = new List<ButtonMenuItem>();
        var assignAsCopyMenuItem = new ButtonMenuItem() { Text = I18n.Tr("Assign color as copy") };
        assignAsCopyMenuItem.ToolTip = I18n.Tr("Copy the object material and assign the selected color");
        assignAsCopyMenuItem.Click += (s, e) =>
        {
          ApplyColorCmd.Instance.CopyMaterial = true;
          ApplyColorCmd.Instance.ColorEntryToApply = ColorEntry;
          ApplyColorCmd.Instance.PaletteName = m_paletteName;
          RhinoApp.RunScript("_" + ApplyColorCmd.Instance.EnglishName, true);
        };
        items.Add(assignAsCopyMenuItem);

        var assignMatMenuItem = new ButtonMenuItem() { Text = I18n.Tr("Override material") };
        assignMatMenuItem.ToolTip = I18n.Tr("Assign the selected color to the object current material");
        assignMatMenuItem.Click += (s, e) =>
        {
          ApplyColorCmd.Instance.ColorEntryToApply = ColorEntry;
          ApplyColorCmd.Instance.PaletteName = m_paletteName;
          ApplyColorCmd.Instance.CopyMaterial = false;
          RhinoApp.RunScript("_" + ApplyColorCmd.Instance.EnglishName, true);
        };
        items.Add(assignMatMenuItem);

        return new Eto.Forms.ContextMenu(items);
      }

      protected override void OnMouseDown(MouseEventArgs e)
      {
        base.OnMouseDown(e);
        // The context menu is opened explicitly on the alternate (right) mouse button.
        if (e.Buttons == MouseButtons.Alternate)
        {
          this.ContextMenu.Show(this);
        }
      }

      protected override void OnLoadComplete(EventArgs e)
      {
        base.OnLoadComplete(e);
      }
    }
  }
}
