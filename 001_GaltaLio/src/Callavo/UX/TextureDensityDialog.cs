using GaltaLio;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.UI.Controls;
using System;
using System.Linq;

namespace Callavo.UX
{
    /// <summary>
    /// Dialog for choosing texel density: a canvas size in model units that is covered by a given
    /// number of pixels, typed in or sampled from an object.
    /// </summary>
    public class TextureDensityDialog : Dialog
    {
        public bool Result { get; set; }
        /// <summary>
        /// Value is in the document's unit system, set through SetFormatUnitSystem in the
        /// constructor.
        /// </summary>
        public double CanvasSize { get { return m_canvasSizeStep.Value; } }
        /// <summary>
        /// The stepper shows no decimals, so this cast drops only a fractional part set in code.
        /// </summary>
        public int ImageSize { get { return (int)m_imageSizeStep.Value; } }

        GroupBox m_densityGroup = new GroupBox();
        NumericUpDownWithUnitParsing m_canvasSizeStep = new NumericUpDownWithUnitParsing(true);
        NumericStepper m_imageSizeStep = new NumericStepper();
        Label m_coverLbl = new Label();
        Label m_pixelLbl = new Label();
        Button m_okBtn = new Button();
        Button m_cancelBtn = new Button();
        Button m_sampleBtn = new Button();

        public TextureDensityDialog(Rhino.RhinoDoc doc, double canvasSize, int pixelCount)
        {
            InitializeComponents();
            LocalizeForm();

            m_canvasSizeStep.SetFormatUnitSystem(doc);
            m_canvasSizeStep.Value = canvasSize;
            m_imageSizeStep.Value = pixelCount;

            m_sampleBtn.Click += OnSampleClicked;
            m_okBtn.Click += OnOkClicked;
            m_cancelBtn.Click += OnCancelClicked;

            // Restores the saved window position; both close handlers save it again.
            CommonUtils.RestoreLocation(this);

            Topmost = true;
        }

        void OnSampleClicked(object sender, EventArgs e)
        {
            RhinoObject rObj = null;

            // The pick runs inside PushPickButton so the dialog gets out of the way while the user
            // picks in the viewports.
            this.PushPickButton((s, args) =>
                                {
                                    using (GetObject getObj = new GetObject())
                                    {
                                        getObj.DisablePreSelect();
                                        getObj.SetCommandPrompt(I18n.Tr("Select which object to sample the texel density from"));
                                        getObj.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;

                                        var result = getObj.Get();
                                        // On cancel or any non-object result rObj stays null, and
                                        // the sampling below still runs with it.
                                        if (result != Rhino.Input.GetResult.Object)
                                            return;

                                        rObj = getObj.Object(0).Object();
                                    }
                                });

            // Canvas size is only overwritten when the picked object carries UV info user data;
            // otherwise the typed value stays.
            var uvInfo = UvInfoUserData.GetUserData(rObj);
            if (uvInfo != null)
                m_canvasSizeStep.Value = uvInfo.CanvasSize;

            var bm = MaterialUtils.GetColorTexture(rObj);
            if (bm != null)
                m_imageSizeStep.Value = Math.Max(bm.Width, bm.Height);
        }

        void OnCancelClicked(object sender, EventArgs e)
        {
            // Result tells the caller whether to apply the values; it stays false unless OK was
            // pressed.
            Result = false;
            Close();
            this.SavePosition();
        }

        void OnOkClicked(object sender, EventArgs e)
        {
            Result = true;
            Close();
            this.SavePosition();
        }

        public void LocalizeForm()
        {
            m_densityGroup.Text = I18n.Tr("Set texel density");

            m_coverLbl.Text = I18n.Tr("covers");
            m_pixelLbl.Text = I18n.Tr("pixels");
            var sampleIcon = Resources.PickIcon;
            m_sampleBtn.Image = sampleIcon;

            m_okBtn.Text = I18n.Tr("OK");
            m_cancelBtn.Text = I18n.Tr("Cancel");
            Title = I18n.Tr("Texel density");
        }

        public void InitializeComponents()
        {
            m_sampleBtn.Width = 24;
            m_sampleBtn.Height = 24;
            m_densityGroup.Content = new StackLayout()
            {
                Padding = 5,
                Spacing = 5,
                Orientation = Orientation.Horizontal,
                Items =
                {
                    m_canvasSizeStep,
                    m_coverLbl,
                    m_imageSizeStep,
                    m_pixelLbl
                }
            };
            m_canvasSizeStep.DecimalPlaces = 1;
            m_imageSizeStep.DecimalPlaces = 0;
            Content = new TableLayout()
            {
                Padding = 5,
                Spacing = new Size(5, 5),
                Rows =
                {
                    m_densityGroup,
                    new TableLayout()
                    {
                        Spacing = new Size(5, 5),
                        Rows =
                        {
                            new TableRow
                            (
                                m_sampleBtn, null, m_cancelBtn, m_okBtn
                            )
                        }
                    }
                }
            };

            DefaultButton = m_okBtn;
        }
    }
}
