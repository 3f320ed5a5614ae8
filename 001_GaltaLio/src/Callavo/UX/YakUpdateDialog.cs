using GaltaLio;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Callavo.UX
{
    /// <summary>
    /// Modal prompt offering to install a newer version, with update, skip-this-version and
    /// never-ask choices.
    /// </summary>
    public class YakUpdateDialog : Dialog
    {
        /// <summary>
        /// Closing the window without a button leaves SkipVersion as the answer.
        /// </summary>
        public YakUtils.UpdateOption Result { get; private set; } = YakUtils.UpdateOption.SkipVersion;
        
        /// <summary>
        /// Shows the dialog modally and returns the chosen option once it is closed; the dialog is
        /// disposed afterwards.
        /// </summary>
        public static YakUtils.UpdateOption Ask(string newVersion)
        {
            using (var dlg = new YakUpdateDialog(newVersion))
            {
                dlg.Topmost = true;
                dlg.ShowModal();
                return dlg.Result;
            }
        }

        public ImageView m_icon = new ImageView();
        public Label m_text = new Label();
        public Button m_updateBtn = new Button();
        public Button m_skipthisBtn = new Button();
        public Button m_donotaskBtn = new Button();

        YakUpdateDialog(string newVersion)
        {
            InitializeComponent();
            LocalizeForm(newVersion);

            m_updateBtn.Click += OnUpdateClicked;
            m_skipthisBtn.Click += OnSkipThisVersionClicked;
            m_donotaskBtn.Click += OnDoNotAskClicked;
        }

        void OnDoNotAskClicked(object sender, EventArgs e)
        {
            Result = YakUtils.UpdateOption.NeverAsk;
            Close();
        }

        void OnSkipThisVersionClicked(object sender, EventArgs e)
        {
            Result = YakUtils.UpdateOption.SkipVersion;
            Close();
        }

        void OnUpdateClicked(object sender, EventArgs e)
        {
            Result = YakUtils.UpdateOption.Update;
            Close();
        }

        void InitializeComponent()
        {
            m_icon.Width = 54;
            m_icon.Height = 54;
            Content = new TableLayout()
            {
                Padding = 10,
                Spacing = new Size(5, 5),
                Rows = 
                {
                    new TableLayout()
                    {
                        Spacing = new Size(5, 5),
                        Rows = 
                        {
                            new TableRow(m_icon, m_text)
                        }
                    },
                    new TableLayout()
                    {
                        Spacing = new Size(5, 5),
                        Rows =
                        {
                            new TableRow(null, m_donotaskBtn, m_skipthisBtn, m_updateBtn)
                        }
                    }
                }
            };

            DefaultButton = m_updateBtn;
        }

        void LocalizeForm(string newVersion)
        {
            Title = I18n.Tr("Update callavo");
            m_text.Text = I18n.Tr("A new version of callavo is available, do you want to update?") + "  [v" + newVersion + "]";

            var callavoIcon = Resources.CallavoLogoIcon;
            m_icon.Image = callavoIcon;
            m_updateBtn.Text = I18n.Tr("Update");
            m_skipthisBtn.Text = I18n.Tr("Skip this version");
            m_donotaskBtn.Text = I18n.Tr("Never ask");
        }
    }
}
