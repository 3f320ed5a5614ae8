/*
 * Shows a modal dialog in which the user picks a license file path. After the dialog closes, the
 * caller reads Result and LicensePath. OK checks that the file exists before closing, while Cancel
 * clears Result.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using System.IO;


namespace UnrollingGH.License
{
  public class LicenseDialog : Dialog
  {
    public bool Result;

    Label m_headingLbl;
    Label m_descLbl;
    TextBox m_licensePathTxt;
    Button m_chooseBtn;
    Button m_cancelBtn;
    Button m_okBtn;

    public string LicensePath = "";
    string m_startingDirectory = "";


    public LicenseDialog(string startingDirectory)
    {
      // The controls are created here, so this call must run before the handlers are attached to
      // the buttons.
      InitializeComponent();
      m_startingDirectory = startingDirectory;
      m_chooseBtn.Click += OnChooseFileClick;
      m_cancelBtn.Click += OnCancelClick;
      m_okBtn.Click += OnOkClick;
    }

    void OnChooseFileClick(object? sender, EventArgs e)
    {
      using (var openFileDialog = new OpenFileDialog())
      {
        openFileDialog.Directory = new Uri(m_startingDirectory);
        openFileDialog.MultiSelect = false;
        
        // Result is already set to true after a file is picked, even if the dialog is closed
        // without pressing OK.
        if (openFileDialog.ShowDialog(this) == DialogResult.Ok)
        {
          m_licensePathTxt.Text = openFileDialog.FileName;
          this.LicensePath = openFileDialog.FileName;
          this.Result = true;
        }
      }
    }

    void OnCancelClick(object? sender, EventArgs e)
    {
      this.Result = false;
      this.Close();
    }

    void OnOkClick(object? sender, EventArgs e)
    {
      // The text box is read-only, so its text only comes from the file picker.
      if (string.IsNullOrEmpty(m_licensePathTxt.Text) || !File.Exists(m_licensePathTxt.Text))
      {
        MessageBox.Show(this,"Select a valid license file.","Invalid file",MessageBoxButtons.OK,MessageBoxType.Error);
        return;
      }
      this.LicensePath = m_licensePathTxt.Text;
      this.Result = true;
      this.Close();
    }

    void InitializeComponent()
    {
      Title = "License Setup";
      MinimumSize = new Size(400, 100);
      Padding = 10;

      m_headingLbl = new Label { Text = "4D Grasshopper", Font = SystemFonts.Bold(14) };
      m_descLbl = new Label { Text = "Please provide a valid license file to start using 4D Grasshopper" };
      m_licensePathTxt = new TextBox { ReadOnly = true, PlaceholderText = "Select license file" };
      m_chooseBtn = new Button { Text = "Choose..." };
      m_cancelBtn = new Button { Text = "Cancel" };
      m_okBtn = new Button { Text = "OK" };

      Content = new TableLayout
      {
        Spacing = new Size(8, 8),
        Rows =
        {
          m_headingLbl,
          m_descLbl,
          new TableLayout
          {
            Spacing = new Size(8,8),
            Rows = 
            { new TableRow { Cells = { new TableCell(m_licensePathTxt , true), m_chooseBtn } } }
          },
          new TableLayout
          {
            Spacing = new Size(8,8),
            Rows =
            { 
              new TableRow(
                null,
                m_cancelBtn,
                m_okBtn
              )
            }
          }
        }
      };
    }
  }

}
