/*
 * Shows a modal form that edits export settings and returns them as a new ExportConfig. The
 * constructor builds and labels the widgets, wires the buttons, restores the saved window position
 * and loads the given config into the controls. The caller checks DialogResult, which becomes true
 * only when OK is pressed with a filename chosen, and then calls GetConfig to read the controls
 * back.
 */
using Callavo;

using Eto.Drawing;
using Eto.Forms;

using Rhino.UI;

using System;
using SaveFileDialog = Rhino.UI.SaveFileDialog;

namespace GaltaLio
{
  public class ExportModelDialog : Dialog
  {
    #region Members
    /// <summary>
    /// Created in InitializeComponent rather than here, because the percentage button is built with
    /// this one as its group partner.
    /// </summary>
    private RadioButton m_polyradio;
    private RadioButton m_percentageradio;
    private static readonly int ButtonSize = 24;

    #region Widgets
    private TextBox m_filenameBox = new TextBox() { ReadOnly = true };
    private Button m_selFilenameBtn = new Button();
    private CheckBox m_exportSelCheck = new CheckBox();
    private CheckBox m_digitalTexCheck = new CheckBox();
    private CheckBox m_reduceMeshCheck = new CheckBox();

    private GroupBox m_propGroup = new GroupBox();

    private NumericStepper m_polyStep = new NumericStepper();

    private NumericStepper m_percentageStep = new NumericStepper();

    private Label m_accuracyLbl = new Label();
    private NumericStepper m_accuracyStep = new NumericStepper();

    private CheckBox m_allowDistortionCheck = new CheckBox();

    private Button m_cancelBtn = new Button();
    private Button m_okBtn = new Button();
    #endregion Widgets
    #endregion Members

    public ExportModelDialog(ExportConfig config)
    {
      // Must run first, because LocalizeForm and SetupFromConfig set properties on the two radio
      // buttons, which are null until InitializeComponent creates them.
      InitializeComponent();
      LocalizeForm();
      MapEvents();
      CommonUtils.RestoreLocation(this);

      SetupFromConfig(config);
      DefaultButton = m_okBtn;
    }

    /// <summary>
    /// Starts false and is set true only in OnOkClicked, so Cancel or closing the window leaves it
    /// false.
    /// </summary>
    public bool DialogResult { get; set; }

    public ExportConfig GetConfig()
    {
      // Null check states become false through GetValueOrDefault. Convert.ToInt32 rounds the
      // stepper doubles to the nearest integer with ties to even, so 2.5 gives 2 and 3.5 gives 4.
      // The percentage mode has no field of its own: ReduceTgtPolycount false stands for it.
      return new ExportConfig
      {
        Filename = m_filenameBox.Text,
        DigitalTexAsImg = m_digitalTexCheck.Checked.GetValueOrDefault(),
        ExportSelected = m_exportSelCheck.Checked.GetValueOrDefault(),
        ReduceMesh = m_reduceMeshCheck.Checked.GetValueOrDefault(),
        ReduceTgtPolycount = m_polyradio.Checked,
        ReducePolyCountValue = Convert.ToInt32(m_polyStep.Value),
        ReducePercentValue = m_percentageStep.Value,
        ReduceAllowDistortion = m_allowDistortionCheck.Checked.GetValueOrDefault(),
        ReduceAccuracy = Convert.ToInt32(m_accuracyStep.Value),
      };
    }

    private void SetupFromConfig(ExportConfig config)
    {
      m_digitalTexCheck.Checked = config.DigitalTexAsImg;
      m_exportSelCheck.Checked = config.ExportSelected;
      m_reduceMeshCheck.Checked = config.ReduceMesh;
      m_polyradio.Checked = config.ReduceTgtPolycount;
      m_polyStep.Value = (double)config.ReducePolyCountValue;
      m_percentageStep.Value = config.ReducePercentValue;
      m_allowDistortionCheck.Checked = config.ReduceAllowDistortion;
      m_accuracyStep.Value = (double)config.ReduceAccuracy;
    }

    #region Form Design
    private void LocalizeForm()
    {
      Title = I18n.Tr("Export model options");
      m_exportSelCheck.Text = I18n.Tr("Export selected only");
      m_reduceMeshCheck.Text = I18n.Tr("Reduce meshes");
      m_digitalTexCheck.Text = I18n.Tr("Export tooling texture as images");
      m_polyradio.Text = I18n.Tr("Target polygon count");
      m_percentageradio.Text = I18n.Tr("Target percentage");
      m_accuracyLbl.Text = I18n.Tr("Accuracy");
      m_allowDistortionCheck.Text = I18n.Tr("Allow distorsions");
      m_okBtn.Text = I18n.Tr("OK");
      m_cancelBtn.Text = I18n.Tr("Cancel");
    }
    private void MapEvents()
    {
      m_selFilenameBtn.Click += OnFileSelectClicked;
      m_okBtn.Click += OnOkClicked;
      m_cancelBtn.Click += (s, e) => { Close(); };
    }
    private void OnOkClicked(object sender, EventArgs e)
    {
      // The filename box is read-only, so empty means no file was chosen in the save dialog, and
      // the form stays open with DialogResult still false.
      if (string.IsNullOrEmpty(m_filenameBox.Text))
      {
        EtoExtensions.PushPickButton(this, (s, args) =>
        {
          MessageBox.Show(I18n.Tr("Please select a file to proceed"), I18n.Tr("No file selected"), MessageBoxType.Warning);
        });
        return;
      }
      EtoExtensions.SavePosition(this);
      DialogResult = true;
      Close();
    }
    private void OnFileSelectClicked(object sender, EventArgs e)
    {
      // The filter alternates description and pattern, separated by pipes, giving five choices:
      // glTF, GLB, OBJ, STL and 3dm.
      var dlg = new SaveFileDialog()
      {
        Title = I18n.Tr("Select where to save the GLTF/GLB"),
        Filter = I18n.Tr("GLTF text file") + " (*.gltf)|*.gltf|" + I18n.Tr("GLB binary file") + " (*.glb)|*.glb|" + I18n.Tr("Wavefront OBJ") + " (*.obj)|*.obj|" + I18n.Tr("Stereolithography STL") + " (*.stl)|*.stl|" + I18n.Tr("Rhino flat") + " (*.3dm)|*.3dm|"
      };
      // A cancelled save dialog keeps the previous filename.
      if (dlg.ShowSaveDialog())
        m_filenameBox.Text = dlg.FileName;
    }

    /// <summary>
    /// Passing m_polyradio to the second constructor puts both radio buttons in one group, so
    /// checking one clears the other. The filename cell scales across the row while the icon button
    /// keeps its 24-pixel square.
    /// </summary>
    public void InitializeComponent()
    {
      Width = 400;
      m_polyradio = new RadioButton();
      m_percentageradio = new RadioButton(m_polyradio);

      m_selFilenameBtn.Height = ButtonSize;
      m_selFilenameBtn.Width = ButtonSize;
      m_selFilenameBtn.Image = Resources.SaveIcon;

      // Reduction ratio
      m_propGroup.Content = new TableLayout()
      {
        Spacing = new Size(5, 5),
        Rows =
        {
          new TableRow(m_polyradio,m_polyStep),
          new TableRow(m_percentageradio,m_percentageStep),
          new TableRow(m_accuracyLbl,m_accuracyStep),
          new TableRow(m_allowDistortionCheck),
        }
      };

      // Filename box
      TableLayout line1 = new TableLayout()
      {
        Spacing = new Size(5, 5),
        Rows =
        {
          new TableRow(new TableCell(m_filenameBox, true),new TableCell(m_selFilenameBtn,false))
        }
      };

      // A bunch of other options
      TableLayout layout1 = new TableLayout
      {
        Padding = 5,
        Spacing = new Size(5, 5),
        Rows =
        {
          line1,
          m_exportSelCheck,
          m_digitalTexCheck,
          m_reduceMeshCheck,
          m_propGroup,
          TableLayout.Horizontal(5,null,m_cancelBtn,m_okBtn)
        }
      };

      Content = layout1;
    }
    #endregion
  }
}
