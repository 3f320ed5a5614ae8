/*
 * Builds the plugin's scrollable settings page and moves values between its controls and the
 * stored settings in UISettings and DigitalTexturesManager. The constructor creates most controls,
 * lays them out through InitializeComponent and the Create…Section methods, then fills them with
 * FetchLicenseInfo, SetupUvColorBox and FillGrid before wiring the handlers. That order matters
 * because the misc buttons and the flattening pickers only exist after layout. Colors, texture
 * defaults and the mask editor path stay in the controls until a caller runs WriteBackUvColors.
 * The UV grid image and the background list are written to UISettings as soon as a file is picked
 * or a row is removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI.Controls;

namespace GaltaLio
{
  /// <summary>
  /// typeof(SettingsControl).GUID returns the value of this attribute, so ThisID below always
  /// equals it.
  /// </summary>
  [Guid("25333E04-1A99-4931-8201-9201235980C5")]
  public class SettingsControl : Scrollable
  {
    /// <summary>
    /// Folder name the Illustrator extension is unpacked into under the CEP extensions folder;
    /// OnSetupAIClick deletes and recreates it on each install.
    /// </summary>
    public const string ExtName = "CallavoXRhinoAIExtension";
    public static Guid ThisID = typeof(SettingsControl).GUID;
    /// <summary>
    /// Extensions accepted by both background file dialogs; the constructor joins them into the
    /// filter label "Supported files (.png, .jpg, .jpeg, .bmp)".
    /// </summary>
    public static readonly List<string> SupportedExtensions = new(){ ".png", ".jpg", ".jpeg", ".bmp" };
    public readonly FileFilter SupportedFileFilters;

    /// <summary>
    /// Rows of the background grid. Each GridItem holds the display name at index 0 and the file
    /// path at index 1, the reverse of UvBackgroundImages, where the path is the key. FillGrid
    /// replaces the list rather than clearing it.
    /// </summary>
    private List<GridItem> m_dataStore;
    private TableLayout m_mainLayout;

    /// <summary>
    /// Shared sizes for every color picker, the two path text boxes and all group box padding.
    /// </summary>
    private const int DefaultColorPickerWidth = 50;
    private const int DefaultPathEditWidth = 200;
    private const int DefaultGroupBoxPadding = 5;

    // Misc
    private GroupBox m_miscBox;
    /// <summary>
    /// The four buttons are created in CreateMiscSection, not in the constructor, so they stay null
    /// until InitializeComponent has run.
    /// </summary>
    private Button m_aiSetupBtn;
    private Button m_openLicenseDirBtn;
    private Button m_checkoutBtn;
    private Button m_checkinBtn;
    private Label m_serialTitleLbl;
    private Label m_serialLbl;
    private Label m_expiryTitleLbl;
    private Label m_expityLbl;
    private Label m_maxInstallTitleLbl;
    private Label m_maxInstallLbl;
    private Label m_versionLbl;
    private Label m_hwTitleLbl;
    private Label m_hardwareLbl;
    /// <summary>
    /// Shows the floating checkout state; its text is set only for floating licenses and it is
    /// hidden for types 0 and 1.
    /// </summary>
    private Label m_checkoutStatus;

    // UV
    private GroupBox m_uvColorBox;
    private ColorPicker m_uvClearColorPck;
    private ColorPicker m_uvInnerColorPck;
    private ColorPicker m_uvLineColorPck;
    private ColorPicker m_uvSelectionInternalPck;
    private ColorPicker m_uvEdgeColorPck;
    private ColorPicker m_uvVertexColorPck;
    private ColorPicker m_uvSelectedColorPck;
    private ColorPicker m_uvPinnedColorPck;
    private ColorPicker m_uvMovementCircleColorPck;
    private ColorPicker m_uvWarpColorPck;

    // DigitalTextures
    private GroupBox m_digTextureBox;
    private NumericStepper m_defaultBlackUpDown;
    private NumericStepper m_defaultWhiteUpDown;
    private DropDown m_previewResCombo;
    private CheckBox m_previewCheck;
    private NumericStepper m_fadePixelSizeUpDown;

    // Background
    private Label m_uvbgimageLbl;
    private TextBox m_uvbgimageBox;
    private GridView m_backgroundGrid;
    private ImageButton m_uvbgBrowseBtn;
    private ImageButton m_addBtn;
    private ImageButton m_removeBtn;

    // Mask Editor
    private TextBox m_maskEditorTextBox;
    private ImageButton m_maskBrowseBtn;

    // Flattening
    protected TextBox m_lastFlattenLayerText;
    /// <summary>
    /// The flattening pickers are created in CreateFlatteningSection, so SetupUvColorBox and
    /// WriteBackUvColors depend on InitializeComponent having run first.
    /// </summary>
    private GroupBox m_flatteningGroup;
    private ColorPicker m_flatMedialColorPck;
    private ColorPicker m_flatLateralColorPck;
    private ColorPicker m_flatBottomColorPck;
    private ColorPicker m_flatTopCutColorPck;
    private ColorPicker m_flatOtherColorPck;
    private ColorPicker m_flatConstructionColorPck;

    public SettingsControl()
    {
      // Needs the static SupportedExtensions list, which is initialized before any instance is
      // constructed.
      SupportedFileFilters = new FileFilter($"Supported files ({string.Join(", ", SupportedExtensions)})", SupportedExtensions.ToArray());

      // Placeholder so the field is never null; FillGrid swaps in the stored backgrounds.
      m_dataStore = new List<GridItem>();

      m_serialTitleLbl = new Label(); m_serialLbl = new Label { TextAlignment = TextAlignment.Left };
      m_expiryTitleLbl = new Label(); m_expityLbl = new Label{ TextAlignment = TextAlignment.Left };
      m_maxInstallTitleLbl = new Label(); m_maxInstallLbl = new Label{ TextAlignment = TextAlignment.Left };
      m_versionLbl = new Label();
      m_hwTitleLbl = new Label(); m_hardwareLbl = new Label{ TextAlignment = TextAlignment.Left };
      m_checkoutStatus = new Label();
      m_uvClearColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvInnerColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvLineColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvSelectionInternalPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvEdgeColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvVertexColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvSelectedColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvPinnedColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvMovementCircleColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      m_uvWarpColorPck = new ColorPicker { Width = DefaultColorPickerWidth };
      // Black may only be zero or below and white only zero or above; both step by 0.1 and show
      // three decimals.
      m_defaultBlackUpDown = new NumericStepper { DecimalPlaces = 3, MaxValue = 0, Increment = 0.1 };
      m_defaultWhiteUpDown = new NumericStepper { DecimalPlaces = 3, MinValue = 0, Increment = 0.1 };
      // Items are added as plain strings, so each key equals its text. That lets SetupUvColorBox
      // select by PreviewResolution.ToString() and WriteBackUvColors parse the key back to an int.
      m_previewResCombo = new DropDown();
      m_previewResCombo.Items.Add("256");
      m_previewResCombo.Items.Add("512");
      m_previewResCombo.Items.Add("1024");
      m_previewResCombo.Items.Add("2048");
      m_previewCheck = new CheckBox {Text = Callavo.I18n.Tr("Preview as default")};

      // Fade pixel size is held between 0.01 and 1.0 in steps of 0.1, shown with two decimals.
      m_fadePixelSizeUpDown = new NumericStepper { Increment = 0.1, MinValue = 0.01, MaxValue = 1.0, DecimalPlaces = 2 };
      m_uvbgimageLbl = new Label {Text = Callavo.I18n.Tr("UV grid")};
      m_uvbgimageBox = new TextBox();
      m_backgroundGrid = new GridView();
      m_uvbgBrowseBtn = new ImageButton{Image = Resources.BrowseIcon};
      m_addBtn = new ImageButton{Image = Resources.AddIcon};
      m_removeBtn = new ImageButton{Image = Resources.BinIcon};
      m_maskEditorTextBox = new TextBox{Width = DefaultPathEditWidth};
      m_maskBrowseBtn = new ImageButton{Image = Resources.BrowseIcon};
      m_lastFlattenLayerText = new TextBox{Width = DefaultPathEditWidth};

      // Layout must come first because FetchLicenseInfo, SetupUvColorBox and the handler wiring
      // below use controls that InitializeComponent creates.
      InitializeComponent();
      FetchLicenseInfo();
      SetupUvColorBox();
      FillGrid();
      m_aiSetupBtn.Click += OnSetupAIClick;
      m_openLicenseDirBtn.Click += OnOpenLicenseFolderClicked;
      m_checkoutBtn.Click += OnCheckoutLicense;
      m_checkinBtn.Click += OnCheckinLicense;

      // DigitalTextures
      var manager = DigitalTexturesManager.Acquire();
      m_maskBrowseBtn.Click += (s, e) =>
      {
        if(manager.AskExeFile(out string filepath))
          m_maskEditorTextBox.Text = filepath;
      };
      
      // Read-only so the grid image can only be changed through the browse dialog, which also
      // stores it.
      m_uvbgimageBox.ReadOnly = true;
      m_uvbgimageBox.Text = UISettings.UvGridImage;
      m_uvbgBrowseBtn.Click += OnChangeUvBackground;
      m_addBtn.Click += OnAddBackground;
      m_removeBtn.Click += OnRemoveBackground;
    }

    /// <summary>
    /// Rebuilds the grid rows from UvBackgroundImages and rebinds them. It is called after each add
    /// or remove, so any unsaved name edits made in the grid are dropped.
    /// </summary>
    private void FillGrid()
    {
      m_dataStore = new List<GridItem>();
      foreach (var kvp in UISettings.UvBackgroundImages)
        m_dataStore.Add(new GridItem(kvp.Value, kvp.Key));

      m_backgroundGrid.DataStore = m_dataStore;
      m_backgroundGrid.UpdateBindings();
    }

    /// <summary>
    /// Unlike the color pickers, this writes UISettings.UvGridImage immediately instead of waiting
    /// for WriteBackUvColors.
    /// </summary>
    private void OnChangeUvBackground(object sender, EventArgs e)
    {
      using (var openDialog = new OpenFileDialog())
      {
        openDialog.Filters.Add(SupportedFileFilters);
        // Cancelling or an empty file name leaves both the setting and the text box unchanged.
        if (openDialog.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrEmpty(openDialog.FileName))
        {
          UISettings.UvGridImage = openDialog.FileName;
          m_uvbgimageBox.Text = UISettings.UvGridImage;
        }
      }
    }

    private void OnAddBackground(object sender, EventArgs e)
    {
      using (var openDialog = new OpenFileDialog())
      {
        openDialog.Filters.Add(SupportedFileFilters);
        if (openDialog.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrEmpty(openDialog.FileName))
        {
          // The path is the dictionary key, so adding the same file twice keeps one entry and only
          // resets its name; ".../wood.png" is stored with the name "wood".
          UISettings.UvBackgroundImages[openDialog.FileName] = Path.GetFileNameWithoutExtension(openDialog.FileName);
          FillGrid();
        }
      }
    }

    private void OnRemoveBackground(object sender, EventArgs e)
    {
      // SelectedRow is negative when no row is selected, in which case nothing is removed.
      int selectedRow = m_backgroundGrid.SelectedRow;
      if(selectedRow < 0)
        return;

      // Index 1 holds the path, which is the dictionary key.
      var key = m_dataStore[selectedRow].Values[1].ToString();
      UISettings.UvBackgroundImages.Remove(key);
      FillGrid();
    }

    /// <summary>
    /// Clears the plugin-wide checkout flag and refreshes the status label, which then reads
    /// "check-in on close".
    /// </summary>
    private void OnCheckinLicense(object sender, EventArgs e)
    {
      GaltaLioPlugin.Instance.FloatingCheckout = false;
      m_checkoutStatus.Text = Callavo.I18n.Tr("Status: ") + (GaltaLioPlugin.Instance.FloatingCheckout ? "checked-OUT" : "check-in on close");
    }

    /// <summary>
    /// Sets the plugin-wide checkout flag; the status label then reads "checked-OUT".
    /// </summary>
    private void OnCheckoutLicense(object sender, EventArgs e)
    {
      GaltaLioPlugin.Instance.FloatingCheckout = true;
      m_checkoutStatus.Text = Callavo.I18n.Tr("Status: ") + (GaltaLioPlugin.Instance.FloatingCheckout ? "checked-OUT" : "check-in on close");
    }

    /// <summary>
    /// Hides rather than disables the checkout controls, so they take no space for licenses that
    /// cannot float.
    /// </summary>
    private void RemoveCheckout()
    {
      m_checkinBtn.Visible = false;
      m_checkoutBtn.Visible = false;
      m_checkoutStatus.Visible = false;
    }

    /// <summary>
    /// Reads license data from the native library and fills the misc labels. Only a type 2
    /// (floating) license enables the checkout buttons. Types 0 and 1 hide them, and any other type
    /// leaves them visible but disabled.
    /// </summary>
    private void FetchLicenseInfo()
    {
      string licenseInfo = "";
      Int32 licenseType  = -1;
      Int32 maximumInstallationNumber = -1;
      DateTime licenseExpiryDate  = default;
      // All four values are passed by reference and filled by the native call; the initial values
      // are only defaults.
      CallavoNative.GetLicenseInfo( ref licenseInfo, ref licenseType, ref licenseExpiryDate, ref maximumInstallationNumber );

      // Disable checkout/in buttons unless we have a floating license
      m_checkoutBtn.Enabled = false;
      m_checkinBtn.Enabled = false;

      // Types 0 and any unlisted value are labelled "Commercial", type 1 "Evaluation" and type 2
      // "Floating".
      string typeStr = "Commercial";
      if(licenseType == 1)
      {
        typeStr = "Evaluation";
        RemoveCheckout();
      }
      else if (licenseType == 2)
      {
        typeStr = "Floating";
        m_checkoutBtn.Enabled = true;
        m_checkinBtn.Enabled = true;
        m_checkoutStatus.Text = Callavo.I18n.Tr("Status: ") + (GaltaLioPlugin.Instance.FloatingCheckout ? "checked-OUT" : "check-in on close");
      }
      else if (licenseType == 0)
      {
        RemoveCheckout();
      }

      m_serialLbl.Text = licenseInfo;
      // Clicking the serial label copies it to the clipboard through OnLabelClicked.
      m_serialLbl.MouseDown += OnLabelClicked;
      m_maxInstallLbl.Text = maximumInstallationNumber.ToString();
      // Shows the date in year-month-day form followed by the type in parentheses, under the
      // "Support ends" title.
      m_expityLbl.Text = licenseExpiryDate.ToString("yyyy-MM-dd") + $" ({typeStr})";
      
      string hw = CallavoNative.GetHardwareId();
      // Keeps the first and last 12 characters around "..."; a 40-character ID becomes 12 + 3 + 12
      // = 27 characters. The tooltip gets the same shortened text.
      hw = hw.Substring(0, 12) + "..." + hw.Substring(hw.Length - 12, 12);
      m_hardwareLbl.ToolTip = m_hardwareLbl.Text = hw;
      m_hardwareLbl.MouseDown += OnLabelClicked;
    }

    /// <summary>
    /// Copies the label's Text, so the hardware label copies the shortened form.
    /// </summary>
    private void OnLabelClicked(object sender, MouseEventArgs e)
    {
      if(sender is Label lbl)
        Clipboard.Instance.Text = lbl.Text;
    }

    private void OnOpenLicenseFolderClicked(object sender, EventArgs e)
    {
      FileUtils.OpenFolder(Callavo.FileUtils.AppDataFolder);
    }

    private void OnSetupAIClick(object s, EventArgs e)
    {
      // The packaged extension is expected next to the plugin assembly; without it an error box is
      // shown and nothing is installed.
      var zxpExtension = Path.Combine(Callavo.FileUtils.AssemblyPath, "CallavoXRhinoAIExtension.zxp");

      if (!File.Exists(zxpExtension))
      {
        string messageBox = Callavo.I18n.Tr("Adobe Illustrator extension wasn't found, please try to reinstall the plugin");
        MessageBox.Show(messageBox, MessageBoxType.Error);
        return;
      }

      // Root path dependent on user OS
      var userPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      var aiExtPath = Path.Combine(userPath, "Library", "Application Support", "Adobe", "CEP", "extensions");

      // Unzip to destination
      try
      {
        string extensionUnzip = Path.Combine(aiExtPath, ExtName);
        // Removing the old folder first matters because ExtractToDirectory throws when a file it
        // would write already exists.
        if (Directory.Exists(extensionUnzip))
          Directory.Delete(extensionUnzip, true);

        System.IO.Compression.ZipFile.ExtractToDirectory(zxpExtension, extensionUnzip);
      }
      catch (Exception ex)
      {
        Log.Error($"Error installing AI extension: {ex.Message}\n{ex.StackTrace}");
        string messageBox = Callavo.I18n.Tr("Couldn't install Illustrator extension in default path");
        MessageBox.Show(messageBox, MessageBoxType.Error);
        return;
      }
      string okMessageBox = Callavo.I18n.Tr("Illustrator extension correctly deployed");
      MessageBox.Show(okMessageBox, MessageBoxType.Information);
    }

    /// <summary>
    /// Loads every control value from the stored settings: UV colors, flattening colors and layer
    /// name, texture defaults and the mask editor path. Also used by RestoreDefaults to reload the
    /// controls after a reset.
    /// </summary>
    private void SetupUvColorBox()
    {
      m_uvClearColorPck.Value = UISettings.UvClearColor;
      m_uvInnerColorPck.Value = UISettings.UvInnerColor;
      m_uvLineColorPck.Value = UISettings.UvLineColor;
      m_uvSelectionInternalPck.Value = UISettings.UvSelectionInternal;
      m_uvEdgeColorPck.Value = UISettings.UvEdgeColor;
      m_uvVertexColorPck.Value = UISettings.UvVertexColor;
      m_uvSelectedColorPck.Value = UISettings.UvSelectedColor;
      m_uvPinnedColorPck.Value = UISettings.UvPinnedColor;
      m_uvMovementCircleColorPck.Value = UISettings.UvMovementCircleColor;
      m_uvWarpColorPck.Value = UISettings.UvWarpColor;

      m_flatMedialColorPck.Value = UISettings.FlatMedialColor;
      m_flatLateralColorPck.Value = UISettings.FlatLateralColor;
      m_flatBottomColorPck.Value = UISettings.FlatBottomColor;
      m_flatOtherColorPck.Value = UISettings.FlatOtherColor;
      m_flatConstructionColorPck.Value = UISettings.FlatConstructionColor;
      m_lastFlattenLayerText.Text = UISettings.LastFlattenLayerName;

      m_defaultBlackUpDown.Value = DigitalTexturesManager.InitialBlack;
      m_defaultWhiteUpDown.Value= DigitalTexturesManager.InitialWhite;
      // Selects the drop-down entry whose key matches the stored resolution, such as "1024".
      m_previewResCombo.SelectedKey = DigitalTexturesManager.PreviewResolution.ToString();
      m_previewCheck.Checked = DigitalTexturesManager.InitialPreviewMode;
      m_fadePixelSizeUpDown.Value = DigitalTexturesManager.FadePixelSize;
      var manager = DigitalTexturesManager.Acquire();
      m_maskEditorTextBox.Text = manager.MaskEditorFilepath;
    }

    /// <summary>
    /// Copies control values back into UISettings and DigitalTexturesManager, then refreshes the
    /// views that display them. Nothing set in the pickers or steppers is stored until this runs.
    /// </summary>
    public void WriteBackUvColors()
    {
      // UV
      UISettings.UvClearColor = m_uvClearColorPck.Value;
      UISettings.UvInnerColor = m_uvInnerColorPck.Value;
      UISettings.UvLineColor = m_uvLineColorPck.Value;
      UISettings.UvSelectionInternal = m_uvSelectionInternalPck.Value;
      UISettings.UvEdgeColor = m_uvEdgeColorPck.Value;
      UISettings.UvVertexColor = m_uvVertexColorPck.Value;
      UISettings.UvSelectedColor = m_uvSelectedColorPck.Value;
      UISettings.UvPinnedColor = m_uvPinnedColorPck.Value;
      UISettings.UvMovementCircleColor = m_uvMovementCircleColorPck.Value;
      UISettings.UvWarpColor = m_uvWarpColorPck.Value;

      // Flattening
      UISettings.FlatMedialColor = m_flatMedialColorPck.Value;
      UISettings.FlatLateralColor = m_flatLateralColorPck.Value;
      UISettings.FlatBottomColor = m_flatBottomColorPck.Value;
      UISettings.FlatOtherColor = m_flatOtherColorPck.Value;
      UISettings.FlatConstructionColor = m_flatConstructionColorPck.Value;
      UISettings.LastFlattenLayerName = m_lastFlattenLayerText.Text;
      
      // DigitalTextures
      DigitalTexturesManager.InitialBlack = m_defaultBlackUpDown.Value;
      DigitalTexturesManager.InitialWhite = m_defaultWhiteUpDown.Value;
      // Parses the selected key, such as "512", back to the integer resolution.
      DigitalTexturesManager.PreviewResolution = Convert.ToInt32(m_previewResCombo.SelectedKey.ToString());
      // An indeterminate check box state is stored as false.
      DigitalTexturesManager.InitialPreviewMode = m_previewCheck.Checked.GetValueOrDefault();
      DigitalTexturesManager.FadePixelSize = m_fadePixelSizeUpDown.Value;
      
      // for updating settings visualization on visible conduits
      ModifierConduit.RefreshAll();

      // Background
      UISettings.UvGridImage = m_uvbgimageBox.Text;
      // The dictionary is emptied and rebuilt from the grid rows, so edited names in column 0 are
      // kept and every path becomes a key again.
      UISettings.UvBackgroundImages.Clear();

      foreach (var item in m_dataStore)
      {
        UISettings.UvBackgroundImages[item.Values[1].ToString()] = item.Values[0].ToString();
      }
      // Called after the rebuild so the UV editor reads the complete new list.
      UvEditorPanel.RefreshBackgrounds();
      
      // Mask Editor
      var manager = DigitalTexturesManager.Acquire();
      manager.MaskEditorFilepath = m_maskEditorTextBox.Text;
    }

    /// <summary>
    /// Resets both stores to their defaults, then reloads the controls so the page shows the reset
    /// values.
    /// </summary>
    public void RestoreDefaults()
    {
      UISettings.RestoreDefaults();
      DigitalTexturesManager.RestoreDefaults();
      SetupUvColorBox();
    }


    /// <summary>
    /// Stacks the four group boxes in one table. The final null row takes up the spare height, so
    /// the groups stay packed at the top.
    /// </summary>
    private void InitializeComponent()
    {
      m_mainLayout = new TableLayout { Padding  = 20, Spacing  = new Size(5, 5) };
      
      m_uvColorBox      = new GroupBox {Padding = DefaultGroupBoxPadding, Text = Callavo.I18n.Tr("UV editing"),  Content = CreateUvEditSection()};
      m_digTextureBox   = new GroupBox {Padding = DefaultGroupBoxPadding, Text = Callavo.I18n.Tr("Tooling textures"),    Content = CreateDigitalTextureSection()};
      m_flatteningGroup   = new GroupBox {Padding = DefaultGroupBoxPadding, Text = "Last flattening options", Content = CreateFlatteningSection()};
      m_miscBox     = new GroupBox {Padding = DefaultGroupBoxPadding, Text = Callavo.I18n.Tr("Misc"),           Content = CreateMiscSection()};

      m_mainLayout.Rows.Add(m_uvColorBox);
      m_mainLayout.Rows.Add(m_digTextureBox);
      m_mainLayout.Rows.Add(m_flatteningGroup);
      m_mainLayout.Rows.Add(m_miscBox);
      m_mainLayout.Rows.Add(null);

      Content = m_mainLayout;
    }

    /// <summary>
    /// Lays out the ten UV color pickers two per row, each row ending in a scaling empty cell that
    /// keeps the pickers to the left. Below them sits the background list with its buttons.
    /// </summary>
    private Control CreateUvEditSection()
    {
      var uvLayout = new TableLayout { Padding = 5, Spacing = new Size(5, 5) };
    
      uvLayout.Rows.Add(new TableRow {
        Cells = { new Label { Text = Callavo.I18n.Tr("Background") + ":" }, m_uvClearColorPck, new Label{Text = Callavo.I18n.Tr("Lines") + ":"}, m_uvLineColorPck, new TableCell(null, true) }
      });

      uvLayout.Rows.Add(new TableRow {
        Cells = { new Label { Text = Callavo.I18n.Tr("Inner") + ":" }, m_uvInnerColorPck, new Label{Text = Callavo.I18n.Tr("Edges") + ":"}, m_uvEdgeColorPck, new TableCell(null, true) }
      });

      uvLayout.Rows.Add(new TableRow {
        Cells = { new Label { Text = Callavo.I18n.Tr("Vertices") + ":" }, m_uvVertexColorPck, new Label{Text = Callavo.I18n.Tr("Pinned") + ":"}, m_uvPinnedColorPck, new TableCell(null, true) }
      });

      uvLayout.Rows.Add(new TableRow {
        Cells = { new Label { Text = Callavo.I18n.Tr("Selection") + ":" }, m_uvSelectionInternalPck, new Label{Text = Callavo.I18n.Tr("Selected objects")+":"}, m_uvSelectedColorPck, new TableCell(null, true) }
      });

      uvLayout.Rows.Add(new TableRow {
        Cells = { new Label { Text = Callavo.I18n.Tr("Handle circle") + ":" }, m_uvMovementCircleColorPck, new Label{Text = Callavo.I18n.Tr("Warping")+":"}, m_uvWarpColorPck, new TableCell(null, true) }
      });

      var backgroundGroup = new GroupBox{Padding = DefaultGroupBoxPadding, Text = Callavo.I18n.Tr("UV backgrounds")};
      // The grid image text box is the only scaling cell in this row, so it stretches between the
      // label and the browse button.
      var btnsLayout = TableLayout.Horizontal(5, m_addBtn, m_removeBtn, m_uvbgimageLbl, new TableCell(m_uvbgimageBox, true), m_uvbgBrowseBtn);
      
      // Names are editable in place and change the GridItem directly; they reach UISettings only
      // when WriteBackUvColors rebuilds the dictionary.
      m_backgroundGrid.Columns.Add(new GridColumn{DataCell = new TextBoxCell(0), DisplayIndex = 0, HeaderText = Callavo.I18n.Tr("Name"), Editable = true, });
      // The path column expands to fill the remaining width and cannot be edited.
      m_backgroundGrid.Columns.Add(new GridColumn{DataCell = new TextBoxCell(1), HeaderText = Callavo.I18n.Tr("Path"), DisplayIndex = 1, Expand = true});

      backgroundGroup.Content = new TableLayout
      {
        Spacing = new Size(5, 5),
        Rows =
        {
          btnsLayout,
          m_backgroundGrid
        }
      };

      var fullLayout = new TableLayout{Padding = 5, Spacing = new Size(5, 5), Rows = { uvLayout, backgroundGroup } };
      return fullLayout;
    }

    /// <summary>
    /// Places black and white limits, preview resolution, fade size and the preview check box in a
    /// table, with the mask editor path row below.
    /// </summary>
    private Control CreateDigitalTextureSection()
    {
      var layout = new TableLayout {Spacing = new Size(5, 5)};

      var blackLabel = new Label { Text = Callavo.I18n.Tr("Default black") + ":" };
      var whiteLabel = new Label{Text = Callavo.I18n.Tr("Default white") + ":"  };
      var resCombolLabel = new Label{Text = Callavo.I18n.Tr("Preview resolution") + ":"  };
      var pixelSizeLbl = new Label{Text = Callavo.I18n.Tr("Fade pixel size") + ":"  };
      var labelCmbBoxLbl = new Label{Text = Callavo.I18n.Tr("Mask editor") + ":"  };

      layout.Rows.Add(new TableLayout
      {
        Spacing = new Size(5, 5),
        Rows = {
          new TableRow { Cells = { blackLabel, m_defaultBlackUpDown, whiteLabel, m_defaultWhiteUpDown, null } },
          new TableRow { Cells = { resCombolLabel, m_previewResCombo, pixelSizeLbl, m_fadePixelSizeUpDown, null } },
          new TableRow { Cells = { m_previewCheck, new TableCell(null, false), new TableCell(null, false), new TableCell(null, false), null} },
        }});
      
      // The trailing null lets the row's spare width go to an empty cell, keeping the path box at
      // its fixed width.
      layout.Rows.Add(TableLayout.Horizontal(5, labelCmbBoxLbl, m_maskEditorTextBox, m_maskBrowseBtn, null));
      
      return layout;
    }

    /// <summary>
    /// Creates the five flattening pickers here, unlike the other pickers, which the constructor
    /// creates.
    /// </summary>
    private Control CreateFlatteningSection()
    {
      m_flatMedialColorPck   = new ColorPicker { Width = DefaultColorPickerWidth };
      m_flatLateralColorPck  = new ColorPicker { Width = DefaultColorPickerWidth };
      m_flatBottomColorPck   = new ColorPicker { Width = DefaultColorPickerWidth };
      m_flatOtherColorPck    = new ColorPicker { Width = DefaultColorPickerWidth };
      m_flatConstructionColorPck = new ColorPicker { Width = DefaultColorPickerWidth };

      // Strings cast to Label become plain labels; the third row pads with empty cells so its
      // columns line up with the rows above.
      var colorsLayout = new TableLayout
      {
        Spacing = new Size(5, 5),
        Rows =
        {
          new TableRow { Cells = { (Label)Callavo.I18n.Tr("Lateral curves"), m_flatLateralColorPck,
            (Label)Callavo.I18n.Tr("Medial curves"), m_flatMedialColorPck, null } },
          new TableRow { Cells = { (Label)Callavo.I18n.Tr("Bottom curves"), m_flatBottomColorPck,
            (Label)Callavo.I18n.Tr("Construction curves"), m_flatConstructionColorPck, null } },
          new TableRow { Cells = { (Label)Callavo.I18n.Tr("Other curves"), m_flatOtherColorPck,
            new TableCell(null, false), new TableCell(null, false), null } },
        }
      };

      var layout = new TableLayout{Spacing = new Size(5, 5) };
      // The string is turned into a label cell, and the trailing null keeps the text box at its
      // fixed width.
      layout.Rows.Add(TableLayout.Horizontal(5, Callavo.I18n.Tr("Last flatten layer") + ":", m_lastFlattenLayerText, null));
      layout.Rows.Add(colorsLayout);
      return layout;
    }

    /// <summary>
    /// Sets the texts of the title labels made in the constructor and creates the four misc
    /// buttons. The license values are filled in later by FetchLicenseInfo.
    /// </summary>
    private TableLayout CreateMiscSection()
    {
      m_serialTitleLbl.Text     = Callavo.I18n.Tr("License serial")   +   ":";
      m_expiryTitleLbl.Text     = Callavo.I18n.Tr("Support ends")+   ":";
      m_maxInstallTitleLbl.Text = Callavo.I18n.Tr("Max installation") +   ": ";
      m_versionLbl.Text     = Callavo.I18n.Tr("Callavo x Rhino version") + ": ";
      m_hwTitleLbl.Text         = Callavo.I18n.Tr("Hardware ID")    +   ": ";

      m_aiSetupBtn = new Button { Text = Callavo.I18n.Tr("Install Illustrator extension"), Height  = 24 };
      m_openLicenseDirBtn = new Button { Text = Callavo.I18n.Tr("Open license folder"), Height  = 24 };
      m_checkoutBtn = new Button { Text = Callavo.I18n.Tr("Check-out license"),  Height = 24};
      m_checkinBtn = new Button { Text = Callavo.I18n.Tr("Check-in license"),  Height = 24};
      // The wide horizontal spacing of 30 separates the label columns of the nested license table.
      var layout = new TableLayout{Spacing = new Size(30, 5)};
      
      layout.Rows.Add(new TableRow(TableLayout.Horizontal(5, m_aiSetupBtn, m_openLicenseDirBtn, null)));
      // The checkout buttons and status share one row; FetchLicenseInfo may hide all three.
      layout.Rows.Add(new TableRow(TableLayout.Horizontal(5, m_checkoutBtn, m_checkinBtn, m_checkoutStatus, null)));

      // Each nested row pairs a title label with its value label; the version value is read from
      // the plugin instance when the layout is built.
      layout.Rows.Add(new TableRow(new TableLayout
      {
        Spacing = new Size(5, 5),
        Rows =
        {
          new TableRow(m_serialTitleLbl, m_serialLbl),
          new TableRow(m_expiryTitleLbl, m_expityLbl),
          new TableRow(m_maxInstallTitleLbl, m_maxInstallLbl),
          new TableRow(m_hwTitleLbl, m_hardwareLbl),
          new TableRow(m_versionLbl, new Label{Text = GaltaLioPlugin.Instance.Version, TextAlignment = TextAlignment.Left}),
        }
      }));
      return layout;
    }
  }
}
