/*
 * Modal dialogs that preview a filter on a DigitalTexture image and, when OK is clicked, ask
 * DigitalTexturesManager to add a filtered texture. CreateDialog picks the subclass from the
 * filter value. The base constructor builds the layout and calls the abstract
 * CreateGroupBoxContent for the subclass's parameter controls. In each subclass a slider and a
 * numeric stepper mirror each other under the m_inhibitEvents guard, and every change recomputes
 * the preview.
 */
using Callavo;
using Eto.Forms;
using System;
using Eto.Drawing;
using Rhino;
using Rhino.UI;
using Rhino.Render.Fields.Implementations;
using Rhino.Render.Fields;
using Rhino.UI.Controls;
using System.Linq;

namespace GaltaLio
{
  internal abstract class DigitalTextureFilterDialog : Dialog<bool>
  {
    protected bool m_inhibitEvents;
    protected DigitalTexture m_digText;
    protected ImageView m_image;
    GroupBox m_paramsGbox;
    Button m_okBtn;
    Button m_cancelBtn;

    /// <summary>
    /// Any filter value other than MakeTileable falls back to the blur dialog.
    /// </summary>
    public static DigitalTextureFilterDialog CreateDialog(DigitalTextureApplyFilterCmd.Filter filter, DigitalTexture digTex)
    {
      switch (filter)
      {
        case DigitalTextureApplyFilterCmd.Filter.Blur:
          return new DigitalTextureBlurDialog(digTex);
        case DigitalTextureApplyFilterCmd.Filter.MakeTileable:
          return new DigitalTextureBlendDialog(digTex);
        default:
          return new DigitalTextureBlurDialog(digTex);
      }
    }

    private readonly Size ImageSize = new Size(200, 200);
    /// <summary>
    /// InitializeComponent calls the abstract CreateGroupBoxContent before any subclass constructor
    /// body runs. Subclass controls must therefore be created either in field initializers, which
    /// C# runs before the base constructor, or inside CreateGroupBoxContent itself.
    /// </summary>
    public DigitalTextureFilterDialog(DigitalTexture tex) : base()
    {
      m_digText = tex;
      InitializeComponent();

      DefaultButton = m_okBtn;

      m_okBtn.Click += OnOkClicked;
      m_cancelBtn.Click += (s, e) =>
      {
        Result = false;
        this.Close();
      };
    }

    /// <summary>
    /// Overrides add their texture first and then call this method, which sets Result to true and
    /// closes the dialog.
    /// </summary>
    protected virtual void OnOkClicked(object sender, EventArgs e)
    {
      Result = true;
      this.Close();
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      
      // Raises the minimum size on load from the 200 by 200 set in InitializeComponent.
      MinimumSize = new Eto.Drawing.Size(300, 300);
    }

    protected abstract TableLayout CreateGroupBoxContent();

    private void InitializeComponent()
    {
      Padding = 10;
      MinimumSize = new Size(200, 200);
      m_image = new ImageView()
      {
        Size = ImageSize,
        Image = m_digText.Image.ToEto()
      };

      Resizable = true;
      m_paramsGbox = new GroupBox() { Padding = new Padding(0, 3, 0, 0), Text = I18n.Tr("Parameters") };
      m_paramsGbox.Content = CreateGroupBoxContent();

      m_okBtn = new Button() { Text = I18n.Tr("OK") };
      m_cancelBtn = new Button() { Text = I18n.Tr("Cancel") };
      var tlp = new TableLayout() { Spacing = new Size(5, 5) };
      tlp.Rows.Add(new TableRow(TableLayout.HorizontalScaled(m_image)) { ScaleHeight = true });
      tlp.Rows.Add(m_paramsGbox);
      tlp.Rows.Add(TableLayout.Horizontal(5, null, m_cancelBtn, m_okBtn));
      Content = tlp;
    }

    public bool DialogResult { get; private set; }
  }

  internal class DigitalTextureBlurDialog : DigitalTextureFilterDialog
  {
    Slider m_radiusSlider;
    NumericStepper m_radiusUpDown;
    const int UpDownWidth = 60;
    const int DefaultRadius = 2;

    public DigitalTextureBlurDialog(DigitalTexture tex) : base(tex)
    {
    }

    protected override TableLayout CreateGroupBoxContent()
    {
      m_radiusUpDown = new NumericStepper()
      {
        Increment = 1,
        DecimalPlaces = 0,
        Width = UpDownWidth,
        Value = DefaultRadius
      };

      // The slider limits the radius to 1 through 100. The stepper and slider both start at 2.
      m_radiusSlider = new Slider();
      m_radiusSlider.MinValue = 1;
      m_radiusSlider.MaxValue = 100;
      m_radiusSlider.Value = DefaultRadius;
      m_radiusSlider.TickFrequency = -1;
      m_radiusSlider.ValueChanged += OnValueChanged;
      m_radiusUpDown.ValueChanged += OnValueChanged;

      var tlp = new TableLayout() { Spacing = new Size(5, 5) };
      tlp.Rows.Add(new TableRow(
          I18n.Tr("Radius"),
          new TableCell(m_radiusSlider, true),
          m_radiusUpDown.NonStretchableInRow()));
      return tlp;
    }

    /// <summary>
    /// Setting the other control's value raises its ValueChanged event. The flag makes that nested
    /// call return at once, so the blur preview is computed only once. For example, moving the
    /// slider to 10 sets the stepper to 10, and then the preview is blurred with radius 10.
    /// </summary>
    private void OnValueChanged(object sender, EventArgs e)
    {
      if (m_inhibitEvents) return;
      var ctrl = sender as Control;
      if (ctrl == null)
        return;
      m_inhibitEvents = true;
      if (ctrl is NumericStepper n)
        m_radiusSlider.Value = (int)m_radiusUpDown.Value;
      else if (ctrl is Slider s)
        m_radiusUpDown.Value = (double)m_radiusSlider.Value;
      m_inhibitEvents = false;

      m_image.Image = TextureUtils.GaussianBlur(m_digText.Image, (int)m_radiusUpDown.Value).ToEto();
    }

    /// <summary>
    /// Adds the blurred texture with the stepper's radius before the base method closes the dialog
    /// with true.
    /// </summary>
    protected override void OnOkClicked(object sender, EventArgs e)
    {
      var dtMgr = DigitalTexturesManager.Acquire();
      dtMgr.AddBlurred(m_digText, (int)m_radiusUpDown.Value);
      base.OnOkClicked(sender, e);
    }
  }

  /// <summary>
  /// Dialog with check boxes and number to choose the thickness of the blend between sides of the image
  /// </summary>
  internal class DigitalTextureBlendDialog : DigitalTextureFilterDialog
  {
    /// <summary>
    /// These controls are created in field initializers because CreateGroupBoxContent runs during
    /// the base constructor.
    /// </summary>
    private CheckBox m_dirXCheckBox = new CheckBox();
    private CheckBox m_dirYCheckBox = new CheckBox();

    private NumericStepper m_blendValueUpDown = new NumericStepper();
    private Slider m_blendValueSlider = new Slider();

    public DigitalTextureBlendDialog(DigitalTexture tex) : base(tex)
    {
    }

    protected override TableLayout CreateGroupBoxContent()
    {
      m_dirXCheckBox.Checked = true;
      m_dirYCheckBox.Checked = true;
      m_dirXCheckBox.Text = I18n.Tr("Horizontal");
      m_dirYCheckBox.Text = I18n.Tr("Vertical");
      m_dirXCheckBox.CheckedChanged += OnValueChanged;
      m_dirYCheckBox.CheckedChanged += OnValueChanged;

      m_blendValueSlider.MinValue = 0;
      // The maximum is five times the smaller side. A texture of 40 by 60 mm gives a maximum of
      // 200. The value is scaled by 0.1 when used, which gives 20 mm, half of the smaller side.
      m_blendValueSlider.MaxValue = (int)Math.Min(m_digText.HeightInMM * 5, m_digText.WidthInMM * 5);
      m_blendValueSlider.TickFrequency = -1;

      m_blendValueSlider.ValueChanged += OnValueChanged;
      m_blendValueUpDown.ValueChanged += OnValueChanged;

      var tlp = new TableLayout() { Spacing = new Size(5, 5) };
      tlp.Rows.Add(TableLayout.Horizontal(5, m_dirXCheckBox, m_dirYCheckBox));
      tlp.Rows.Add(TableLayout.Horizontal(5, I18n.Tr("Thickness"),
        new TableCell(m_blendValueSlider, true), m_blendValueUpDown.NonStretchableInRow()));
      return tlp;
    }
    
    /// <summary>
    /// The check boxes also raise this event. They are neither a stepper nor a slider, so only the
    /// preview is recomputed. An unset check box reads as false.
    /// </summary>
    private void OnValueChanged(object s, EventArgs e)
    {
      if (m_inhibitEvents) return;
      var ctrl = s as Control;
      if (ctrl == null) return;
      m_inhibitEvents = true;
      if (ctrl is NumericStepper n)
        m_blendValueSlider.Value = (int)m_blendValueUpDown.Value;
      else if (ctrl is Slider sl)
        m_blendValueUpDown.Value = (double)m_blendValueSlider.Value;
      m_inhibitEvents = false;

      m_image.Image = TextureUtils.MakeTileable(m_digText .Image, m_digText.WidthInMM, m_digText.HeightInMM, m_blendValueUpDown.Value * 0.1,
        m_dirXCheckBox.Checked.GetValueOrDefault(), m_dirYCheckBox.Checked.GetValueOrDefault()).ToEto();
    }

    /// <summary>
    /// Applies the same thickness scaling and directions as the preview.
    /// </summary>
    protected override void OnOkClicked(object sender, EventArgs e)
    {
      var dtMgr = DigitalTexturesManager.Acquire();
      dtMgr.AddTileable(m_digText, m_blendValueUpDown.Value * 0.1,
        m_dirXCheckBox.Checked.GetValueOrDefault(), m_dirYCheckBox.Checked.GetValueOrDefault());
      base.OnOkClicked(sender, e);
    }
  }
}
