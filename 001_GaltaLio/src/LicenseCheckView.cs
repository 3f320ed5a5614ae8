/*
 * Shows a dialog that asks what to do when no valid license is found and reports the choice
 * through SelectedAction. The disable, evaluate and select buttons each record their action and
 * close the dialog; the purchase button only opens a web page and leaves the dialog open. A caller
 * reads SelectedAction after the dialog closes; if it was closed any other way, the property keeps
 * its default, Disable, the first enum member.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI.Controls;
using Callavo;

namespace GaltaLio
{
    public class LicenseCheckView : Dialog
    {
        public enum LicenseAction
        {
            Disable,
            Select,
            Evaluate,
        }
        public LicenseAction SelectedAction { get; private set; }

        private ImageView m_imageView;
        private Button m_selectBtn;
        private Button m_purchaseBtn;
        private Button m_evalBtn;
        private Button m_disable;

        void OnDisablePluginClicked(object sender, EventArgs e)
        {
            SelectedAction = LicenseAction.Disable;
            this.Close();
        }

        void OnEvaluateLicenseClicked(object sender, EventArgs e)
        {
            SelectedAction = LicenseAction.Evaluate;
            this.Close();
        }

        void OnSelectNewLicenseClicked(object sender, EventArgs e)
        {
            SelectedAction = LicenseAction.Select;
            this.Close();
        }

        /// <summary>
        /// Opens the purchase page through the system's default handler. A Win32Exception is
        /// reported only when its ErrorCode equals the tested value and is otherwise ignored; the
        /// message of any other exception is shown.
        /// </summary>
        void OnPurchaseClickced(object sender, EventArgs e)
        {
            var url = "https://vendor.example/";
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                if (noBrowser.ErrorCode == -2147467259)
                    MessageBox.Show(noBrowser.Message);
            }
            catch (System.Exception other)
            {
                MessageBox.Show(other.Message);
            }
        }

        public LicenseCheckView()
        {
            m_imageView = new ImageView();

            m_selectBtn = new Button { Text = Callavo.I18n.Tr("Select a new license") };
            m_purchaseBtn = new Button { Text = Callavo.I18n.Tr("Purchase a license") };
            m_evalBtn = new Button { Text = Callavo.I18n.Tr("Evaluate") };
            m_disable = new Button { Text = Callavo.I18n.Tr("Disable plug-in") };

            // Components
            Title = $"Callavo X Rhino";
            MinimumSize = new Size(200, 80);
            Topmost = true;

            m_imageView.Image = Resources.SplashIcon;

            // Layout
            var layout = new TableLayout { Spacing = new Size(5, 5), Padding = 10 };

            layout.Rows.Add(new TableRow(new TableCell(new Label { Text = Callavo.I18n.Tr("Callavo X Rhino did not found a valid license for your machine, what do you want to do?")})));
            layout.Rows.Add(m_imageView);
            layout.Rows.Add(new Divider());
            layout.Rows.Add(null);

            layout.Rows.Add(new TableRow
            {
                Cells =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 5,
                        Items =
                        {
                            m_disable,
                            null,
                            m_evalBtn,
                            m_purchaseBtn,
                            m_selectBtn
                        }
                    }
                }
            });

            Content = layout;
            // Pressing Enter triggers the select button.
            DefaultButton = m_selectBtn;

            // Events
            m_selectBtn.Click += OnSelectNewLicenseClicked;
            m_purchaseBtn.Click += OnPurchaseClickced;
            m_evalBtn.Click += OnEvaluateLicenseClicked;
            m_disable.Click += OnDisablePluginClicked;
        }

    }
}
