/*
 * Edits an existing digital texture's name, its size in millimetres and its black and white
 * levels. In interactive mode DigitalTextureEditForm shows the values and writes them back to the
 * texture object only when OK is clicked. In script mode a new name and four command-line options
 * are read instead. On success both paths call the manager's UpdateTexture with the edited texture
 * and the name it had at lookup, then refresh the textures panel.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects.Custom;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Runtime.Remoting;

namespace GaltaLio
{
    public class DigitalTextureEditCmd : ExceptionSafeCommand
    {
        #region instance members
        public static DigitalTextureEditCmd Instance { get; private set; }
        #endregion

        #region constructos
        public DigitalTextureEditCmd()
        {
            if (Instance == null)
                Instance = this;
        }
        #endregion

        #region interface
        public override string EnglishName
        {
            get { return "B_DigitalTextureEdit"; }
        }

        protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
        {
            //Get name first then action
            string texName = string.Empty;
            // A cancelled or failed name prompt returns Nothing.
            if (RhinoGet.GetString(I18n.Tr("Name of the texture to update"), false, ref texName) != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Nothing; //Handle result codes
            DigitalTexturesManager manager = DigitalTexturesManager.Acquire();
            //Handle renamed tiles
            BaseDigitalTexture texToEdit = manager.GetTextureFromName(texName);
            // The lookup name is kept before either branch can change texName or texToEdit.Name,
            // so UpdateTexture receives the name the texture was stored under.
            string oldName = texName;
            if (texToEdit == null)
                return Rhino.Commands.Result.Failure; //Not found
            if (mode == RunMode.Interactive)
            {
                DigitalTextureEditForm form = new DigitalTextureEditForm(texToEdit);
                //Ask values
                form.ShowModal();
                // Only OnOkClicked writes to the texture, so any other way of closing the form
                // leaves it unchanged and returns Cancel.
                if (form.Result != DialogResult.Ok)
                    return Rhino.Commands.Result.Cancel; //Handle result codes
            }
            else
            {
                //In script mode only allow to rename without options
                if (RhinoGet.GetString(I18n.Tr("Type the new name"), false, ref texName) != Rhino.Commands.Result.Success)
                    return Rhino.Commands.Result.Nothing;
                //Modify texture
                OptionDouble black = new OptionDouble(texToEdit.Black);
                OptionDouble white = new OptionDouble(texToEdit.White);
                OptionDouble width = new OptionDouble(texToEdit.WidthInMM);
                OptionDouble height = new OptionDouble(texToEdit.HeightInMM);
                using (var go = new GetOption())
                {
                    go.AddOptionDouble("Black", ref black);
                    go.AddOptionDouble("White", ref white);
                    go.AddOptionDouble("Width", ref width);
                    go.AddOptionDouble("Height", ref height);
                    var res = go.Get();
                    // Picking an option re-prompts. The loop ends on any other result, and the
                    // values and name are then applied whatever that result was.
                    while (res == GetResult.Option)
                        res = go.Get();
                    texToEdit.Black = black.CurrentValue;
                    texToEdit.White = white.CurrentValue;
                    texToEdit.WidthInMM = width.CurrentValue;
                    texToEdit.HeightInMM = height.CurrentValue;
                    texToEdit.Name = texName;
                }
            }
            //Update manager
            manager.UpdateTexture(texToEdit, oldName);
            //Update UI panel
            UX.DigitalTexturesPanel.RefreshTexturesList(doc);
            return Rhino.Commands.Result.Success;
        }
        #endregion
    }

    /// <summary>
    /// Modal editor for a texture. It fills its controls from the texture and copies them back only
    /// on OK, and it can keep width and height in the texture's original proportion.
    /// </summary>
    internal class DigitalTextureEditForm : Dialog
    {
        #region instance members
        /// <summary>
        /// The texture is edited in place on OK; the caller then passes the same object to the
        /// manager.
        /// </summary>
        private Callavo.BaseDigitalTexture m_tex;

        private TextBox m_namebox = new TextBox();
        /// <summary>
        /// With MinValue 0.01, the width and height written on OK are never zero or negative; the
        /// black and white steppers have no such bound.
        /// </summary>
        private NumericStepper m_width = new NumericStepper() { DecimalPlaces = 3, MinValue = 0.01 };
        private NumericStepper m_height = new NumericStepper() { DecimalPlaces = 3, MinValue = 0.01 };
        private NumericStepper m_black = new NumericStepper() { DecimalPlaces = 3 };
        private NumericStepper m_white = new NumericStepper() { DecimalPlaces = 3 };

        /// <summary>
        /// Set while one size handler writes the other stepper, so the ValueChanged that this
        /// raises does not bounce back and rewrite the first stepper.
        /// </summary>
        private bool m_inhibitEvents = false;
        private ToggleImageButton m_lockBttn;
        private Button m_okBtn;
        private Button m_cancelBtn;
        #endregion

        #region interface
        /// <summary>
        /// Defaults to Cancel and only the OK handler changes it, so closing the window any other
        /// way reports Cancel.
        /// </summary>
        public DialogResult Result { get; private set; } = DialogResult.Cancel;

        public DigitalTextureEditForm(BaseDigitalTexture tex)
        {
            m_tex = tex;
            InitializeComponents();
            FillForm();
            Topmost = true;
            // The window is placed by CommonUtils.RestoreLocation, and both button handlers call
            // SavePosition before closing.
            CommonUtils.RestoreLocation(this);
        }
        #endregion

        #region methods
        private void InitializeComponents()
        {
            Title = I18n.Tr("Edit texture");
            m_lockBttn = new ToggleImageButton(Resources.LockedIcon, Resources.UnlockedIcon, true)
            {
                ToolTip = I18n.Tr("Unlock proportion"),
            };
            m_okBtn = new Button() { Text = I18n.Tr("OK") };
            m_cancelBtn = new Button() { Text = I18n.Tr("Cancel") };

            var leftLayout = new TableLayout
            {
                Rows =
                {
                    new TableRow(I18n.Tr("Name"), new TableCell(m_namebox, true)),
                },
                Spacing = new Size(5, 5),
            };

            var propGb = new GroupBox
            {
                Text = I18n.Tr("Properties"),
                Padding = 5,
                Content = new TableLayout
                {
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        new TableRow(I18n.Tr("Width"), m_width, I18n.Tr("Height"), TableLayout.Horizontal(m_height, CustomControls.NonStretchableInRow(m_lockBttn))),
                        new TableRow(I18n.Tr("Black"), m_black, I18n.Tr("White"), m_white),
                    },
                },
            };

            var btnLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(null, m_cancelBtn, m_okBtn),
                },
            };

            Content = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows = { leftLayout, propGb, btnLayout },
                Padding = 5,
            };
        }

        private void FillForm()
        {
            m_okBtn.Click += OnOkClicked;
            m_cancelBtn.Click += OnCancelClicked;
            m_width.Value = m_tex.WidthInMM;
            m_height.Value = m_tex.HeightInMM;
            m_black.Value = m_tex.Black;
            m_white.Value = m_tex.White;
            // The name box shows GetBasename(), while OK writes the box text straight to Name.
            m_namebox.Text = m_tex.GetBasename();

            // The size handlers are attached after the initial values are set, so filling the form
            // does not trigger proportion updates.
            m_width.ValueChanged += (s, e) =>
            {
                if (m_inhibitEvents || !m_lockBttn.Checked)
                    return;
                m_inhibitEvents = true;
                // The ratio comes from the texture's stored dimensions, which do not change until
                // OK. For a 200 × 100 mm texture, setting width to 50 gives height 50 × 100 / 200
                // = 25.
                m_height.Value = m_width.Value * m_tex.HeightInMM / m_tex.WidthInMM;
                m_inhibitEvents = false;
            };
            m_height.ValueChanged += (s, e) =>
            {
                if (m_inhibitEvents || !m_lockBttn.Checked)
                    return;
                m_inhibitEvents = true;
                m_width.Value = m_height.Value * m_tex.WidthInMM / m_tex.HeightInMM;
                m_inhibitEvents = false;
            };
            m_lockBttn.CheckChanged += (s, e) =>
            {
                bool lockProp = m_lockBttn.Checked;
                // The tooltip names the action a click would take: while proportions are locked it
                // reads "Unlock proportion".
                m_lockBttn.ToolTip = lockProp ? I18n.Tr("Unlock proportion") : I18n.Tr("Lock proportion");
            };

            // Pressing Enter triggers OK.
            DefaultButton = m_okBtn;
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            // Closes with Result still Cancel, so the texture is left unchanged.
            this.SavePosition();
            Close();
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            Result = DialogResult.Ok;
            // Every field is copied to the texture in one go, and the dialog closes only
            // afterwards.
            m_tex.WidthInMM = m_width.Value;
            m_tex.HeightInMM = m_height.Value;
            m_tex.Black = m_black.Value;
            m_tex.White = m_white.Value;
            m_tex.Name = m_namebox.Text;
            this.SavePosition();
            Close();
        }
        #endregion
    }
}
