/*
 * Builds and holds the controls shared by the grading forms: style and size steppers, iteration
 * count, current and target measure steppers, and pick buttons. Create assigns the fields, lays
 * the size rows into SizeLayout and the measures into a group inside the Advanced expander, and
 * loads the four style names into SizeStyleCombo. SetNumericSteppers then applies the chosen
 * style's size increment and range to both size steppers. As a struct it is copied by value, but
 * its fields are control references, so copies act on the same widgets.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;

namespace GaltaLio
{
  public struct GradingUI
  {
    /// <summary>
    /// The private setter means only Create assigns it, and GradeGeometryDialog appends rows to the
    /// layout it refers to.
    /// </summary>
    public TableLayout SizeLayout { get; private set; }
    public Label SizeStyleLbl;
    public DropDown SizeStyleCombo;
    public Label CurrentSizeLbl;
    public NumericStepper CurrentSizeUpDown;
    public Label TargetSizeLbl;
    public NumericStepper TargetSizeUpDown;
    public Label MaxIterLbl;
    public NumericStepper MaxIterUpDown;
    public Expander AdvancedExpander;
    public GroupBox MeasuresGbx;
    public Label CurrLenLbl;
    public NumericStepper CurrLenUpDown;
    public Label CurrBallLenLbl;
    public NumericStepper CurrBallLenUpDown;
    public Label TargetLenLbl;
    public NumericStepper TargetLenUpDown;
    public Label TargetBallLenLbl;
    public NumericStepper TargetBallLenUpDown;
    public Label TargetHeightLbl;
    public NumericStepper TargetHeightUpDown;
    public Button PickBtn;
    public Label PickLbl;
    public Button BallPickBtn;
    public Label ModeLbl;
    public DropDown ModeCombo;

    public static GradingUI Create(int decimalPlacesSize, int decimalPlacesDim)
    {
      var res = new GradingUI();
      // These lines assign strings to Label fields through Eto's conversion from string to Control,
      // which makes a Label.
      res.SizeStyleLbl = (Label)I18n.Tr("Size style:");
      res.SizeStyleCombo = new DropDown();
      res.CurrentSizeLbl = (Label)I18n.Tr("Current size:");
      // Only the decimal places are set here; the increment and range come later from
      // SetNumericSteppers.
      res.CurrentSizeUpDown = new NumericStepper()
      {
        DecimalPlaces = decimalPlacesSize,
      };
      res.TargetSizeLbl = (Label)I18n.Tr("TargetSize:");
      res.TargetSizeUpDown = new NumericStepper()
      {
        DecimalPlaces = decimalPlacesSize,
      };
      res.MaxIterLbl = (Label)I18n.Tr("Max iterations:");
      // Whole numbers stepping by 1 from a default of 50, which GradeGeometryDialog overwrites
      // from the grading data.
      res.MaxIterUpDown = new NumericStepper()
      {
        DecimalPlaces = 0,
        Increment = 1,
        Value = 50
      };
      // These two texts are not passed through I18n.Tr. GradeGeometryDialog replaces the button
      // text with a translated count after each pick.
      res.PickLbl = (Label)"Objects to scale: ";
      res.PickBtn = new Button() { Text = "Pick, 0 selected", Image = Resources.PickIcon };

      res.CurrLenLbl = (Label)I18n.Tr("Current length:");
      // Read-only because the current measures come from the caller's data, and the ball length
      // changes only through BallPickBtn.
      res.CurrLenUpDown = new NumericStepper()
      {
        ReadOnly = true,
        DecimalPlaces = decimalPlacesDim,
        Height = 23
      };
      res.CurrBallLenLbl = (Label)I18n.Tr("Current ball length:");
      res.CurrBallLenUpDown = new NumericStepper()
      {
        ReadOnly = true,
        DecimalPlaces = decimalPlacesDim,
        Height = 23
      };

      res.BallPickBtn = new Button()
      {
        Image = Resources.PickIcon,
        Width = CommonUtils.IconButtonWidth
      };

      res.TargetLenLbl = (Label)I18n.Tr("Target length:");
      // Target measure steppers stay editable, and their values are what the dialog's OK reads.
      res.TargetLenUpDown = new NumericStepper()
      {
        DecimalPlaces = decimalPlacesDim,
        Height = 23
      };
      res.TargetBallLenLbl = (Label)I18n.Tr("Target ball length:");
      res.TargetBallLenUpDown = new NumericStepper()
      {
        DecimalPlaces = decimalPlacesDim,
        Height = 23
      };
      res.TargetHeightLbl = (Label)I18n.Tr("Target tooling height:");
      res.TargetHeightUpDown = new NumericStepper()
      {
        DecimalPlaces = decimalPlacesDim,
        Height = 23
      };

      res.ModeLbl = (Label)I18n.Tr("Scaling:");
      res.ModeCombo = new DropDown();
      res.ModeCombo.Items.Add(I18n.Tr("Cage"));
      res.ModeCombo.Items.Add(I18n.Tr("Uniform"));

      res.SizeLayout = new TableLayout()
      {
        Spacing = new Size(5, 5),
        Rows =
        {
          new TableRow(res.SizeStyleLbl,res.SizeStyleCombo),
          new TableRow(res.CurrentSizeLbl, res.CurrentSizeUpDown),
          new TableRow(res.TargetSizeLbl,res.TargetSizeUpDown),
          new TableRow(res.MaxIterLbl,res.MaxIterUpDown)
        }
      };

      // The current ball length row pairs a stretching stepper with the narrow pick button beside
      // it.
      GroupBox gbx1 = new GroupBox
      {
        Content = new TableLayout()
        {
          Spacing = new Size(5, 5),
          Rows =
          {
            new TableRow(res.CurrLenLbl, res.CurrLenUpDown),
            new TableRow(res.CurrBallLenLbl, TableLayout.Horizontal(5,new TableCell(res.CurrBallLenUpDown,true),res.BallPickBtn)),
            new TableRow(res.TargetLenLbl, res.TargetLenUpDown),
            new TableRow(res.TargetBallLenLbl, res.TargetBallLenUpDown),
          }
        }
      };
      res.MeasuresGbx = gbx1;
      res.AdvancedExpander = new Expander()
      {
        Padding = 0,
        Header = "Advanced",
        Content = new TableLayout()
        {
          Spacing = new Size(5, 5),
          Rows =
          {
            res.MeasuresGbx,
          }
        }
      };
      // Item order fixes the indices that SetNumericSteppers and OnStyleChanged switch on: 0 UK, 1
      // French, 2 US, 3 Mondopoint. Reordering these lines breaks that mapping.
      res.SizeStyleCombo.Items.Clear();
      res.SizeStyleCombo.Items.Add(GradingUtils.UkGradeTable.PresetName);
      res.SizeStyleCombo.Items.Add(GradingUtils.FrenchGradeTable.PresetName);
      res.SizeStyleCombo.Items.Add(GradingUtils.USGradeTable.PresetName);
      res.SizeStyleCombo.Items.Add(GradingUtils.MondoPointGradeTable.PresetName);
      return res;
    }
    public void SetNumericSteppers()
    {
      GradingUtils.SizeStyle style = GradingUtils.UkGradeTable;
      // With nothing selected (-1) or any other index, it falls back to the UK table assigned
      // before the switch.
      switch (SizeStyleCombo.SelectedIndex)
      {
        case 0: style = GradingUtils.UkGradeTable; break;
        case 1: style = GradingUtils.FrenchGradeTable; break;
        case 2: style = GradingUtils.USGradeTable; break;
        case 3: style = GradingUtils.MondoPointGradeTable; break;
      }
      // Both steppers share one range, so the current and target sizes stay in the same table. For
      // a style whose Increase is 0.5, each arrow click moves the size by half a unit.
      CurrentSizeUpDown.Increment = style.Increase;
      CurrentSizeUpDown.MinValue = style.MinSize;
      CurrentSizeUpDown.MaxValue = style.MaxSize;
      TargetSizeUpDown.Increment = style.Increase;
      TargetSizeUpDown.MinValue = style.MinSize;
      TargetSizeUpDown.MaxValue = style.MaxSize;
    }
  }
}
