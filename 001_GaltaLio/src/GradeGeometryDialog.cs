/*
 * Lets the user pick a current and target size in one of four grading tables and turns them into a
 * target length and ball length for grading against the given mesh. Changes of style or size flow
 * through OnStyleChanged and OnSizeChanged, which recompute the target measures from the origin
 * length and perimeter in the grading data. The m_inhibitEvents flag stops these handlers from
 * re-entering while they write stepper values themselves. Pick buttons update that data with a
 * fitted ball plane or a set of other objects, and OK stores the target measures in TargetSize
 * with Result true.
 */
using Callavo;

using Eto.Forms;

using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using System;
using System.Collections.Generic;

namespace GaltaLio
{
  public class GradeGeometryDialog : Dialog<bool>
  {
    /// <summary>
    /// Read for the origin length and perimeter, and written by the pick handlers and OK: ball
    /// plane, perimeter, other objects and max iterations.
    /// </summary>
    private GradingUtils.LastGradingData m_data;
    /// <summary>
    /// Assigned only in OnOkClicked.
    /// </summary>
    public GradingUtils.SizeItem TargetSize;
    private GradingUtils.SizeStyle m_style = GradingUtils.UkGradeTable;
    /// <summary>
    /// True while a handler writes stepper values itself, so ValueChanged events fired meanwhile
    /// hit the early return in OnStyleChanged and OnSizeChanged.
    /// </summary>
    private bool m_inhibitEvents = false;
    private Mesh m_last;
    private const int DecimalPlacesSizeUpDown = 1;
    private const int DecimalPlacesDimUpDown = 2;
    GradingUI m_ui;
    private Button m_cancBtn;
    private Button m_okBtn;

    public GradeGeometryDialog(Mesh last, GradingUtils.LastGradingData data)
    {
      m_data = data;
      m_last = last;
      // Order matters. m_ui must exist before FillForm. FillForm runs before MapEvents, so its
      // writes fire no handlers, and it sets SelectedIndex 0 before SetNumericSteppers reads it to
      // choose the UK ranges.
      InitializeComponent();
      FillForm();
      MapEvents();
      m_ui.SetNumericSteppers();
      OnStyleChanged();
      OnSizeChanged();
    }

    private void FillForm()
    {
      m_ui.CurrLenUpDown.Value = Math.Round(m_data.OriginLength, 2);
      m_ui.CurrBallLenUpDown.Value = Math.Round(m_data.OriginPerimeter, 2);

      m_ui.SizeStyleCombo.SelectedIndex = 0;
      m_style = GradingUtils.UkGradeTable;

      m_ui.MaxIterUpDown.Value = (double)m_data.MaxIterations;
      m_ui.CurrentSizeUpDown.Value = GradingUtils.InferCurrentSizeByLength(m_style, m_data.OriginLength);
      m_ui.TargetSizeUpDown.Value = m_ui.CurrentSizeUpDown.Value;
    }

    private void MapEvents()
    {
      m_ui.CurrentSizeUpDown.ValueChanged += OnSizeChanged;
      m_ui.TargetSizeUpDown.ValueChanged += OnSizeChanged;
      m_ui.SizeStyleCombo.SelectedValueChanged += OnStyleChanged;
      m_ui.BallPickBtn.Click += OnBallPicked;
      m_okBtn.Click += OnOkClicked;
      m_cancBtn.Click += (s, e) => { Result = false; Close(); };
      m_ui.PickBtn.Click += OnPickClicked;
    }

    private void OnBallPicked(object sender, EventArgs e)
    {
      EtoExtensions.PushPickButton(this, (s, args) =>
      {
        // Picks three points on the last and stores the plane through them; any fit result other
        // than Success keeps the old ball plane.
        Point3d a = default, b = default, c = default;
        GradingUtils.PickBallPlane(m_last, out a, out b, out c);
        var res = Plane.FitPlaneToPoints(new List<Point3d> { a, b, c }, out Plane plane);
        if (res == PlaneFitResult.Success)
        {
          m_data.SetBallPlane(plane);
        }
      });
      Point3d center = default;
      Curve[] curves = default;
      // Runs after the pick callback, so the perimeter is measured again with whatever ball plane
      // m_data now holds. The chained assignment updates both the data and the read-only stepper,
      // and the center and curve outputs are dropped.
      m_ui.CurrBallLenUpDown.Value = m_data.OriginPerimeter = GradingUtils.GetPerimeter(m_last, m_data, out center, out curves);
      OnSizeChanged();
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
      // Keyboard shortcuts: H acts as Cancel and G as OK, going through the buttons' own click
      // handlers.
      if (e.Key == Keys.H) m_cancBtn.PerformClick();
      else if (e.Key == Keys.G) m_okBtn.PerformClick();
    }
    private void OnPickClicked(object s, EventArgs e)
    {
      EtoExtensions.PushPickButton(this, (sender, ev) =>
      {
        using (GetObject go = new GetObject())
        {
          go.SetCommandPrompt(I18n.Tr("Please select geometries you want to grade like the selected last"));
          go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.SubD;
          go.DisablePreSelect();
          // Minimum and maximum of 0 leave the count open. Any result other than Object, such as a
          // cancel, returns and keeps the previous OtherObjs.
          GetResult gr = go.GetMultiple(0, 0);
          if (gr != GetResult.Object)
          {
            return;
          }
          m_data.OtherObjs = go.Objects();
        }
      });
      // Shows the count, for example "Pick, 3 selected" after three objects are picked.
      m_ui.PickBtn.Text = I18n.Tr("Pick") + ", " + m_data.OtherObjs.Length + " " + I18n.Tr("selected");
    }

    private void OnStyleChanged(object s = null, EventArgs e = null)
    {
      if (m_inhibitEvents) return;

      GradingUtils.SizeStyle style = GradingUtils.UkGradeTable;
      // Index order matches the combo items added in GradingUI.Create. An index outside 0 to 3,
      // such as -1 with nothing selected, keeps the UK table.
      switch (m_ui.SizeStyleCombo.SelectedIndex)
      {
        case 0: style = GradingUtils.UkGradeTable; break;
        case 1: style = GradingUtils.FrenchGradeTable; break;
        case 2: style = GradingUtils.USGradeTable; break;
        case 3: style = GradingUtils.MondoPointGradeTable; break;
      }

      m_style = style;
      m_inhibitEvents = true;
      m_ui.SetNumericSteppers();
      m_ui.CurrentSizeUpDown.Value = GradingUtils.InferCurrentSizeByLength(m_style, m_data.OriginLength);
      // A style change resets the target size to the inferred current size. Events are switched
      // back on before the single explicit OnSizeChanged call.
      m_ui.TargetSizeUpDown.Value = m_ui.CurrentSizeUpDown.Value;
      m_inhibitEvents = false;
      OnSizeChanged();
    }

    private void OnSizeChanged(object s = null, EventArgs e = null)
    {
      if (m_inhibitEvents) return;

      var currIdx = m_ui.CurrentSizeUpDown.Value;
      var tgtIdx = m_ui.TargetSizeUpDown.Value;
      var measures = GradingUtils.GetTargetMeasures(m_style, currIdx, tgtIdx, m_data.OriginLength, m_data.OriginPerimeter);
      // When the measures are not valid, the target steppers keep their previous values.
      if (measures.IsValid)
      {
        m_inhibitEvents = true;
        m_ui.TargetLenUpDown.Value = Math.Round(measures.X, 2);
        m_ui.TargetBallLenUpDown.Value = Math.Round(measures.Y, 2);
        m_inhibitEvents = false;
      }
    }

    private void OnOkClicked(object s, EventArgs e)
    {
      // Reads the target measure steppers rather than the sizes, so values typed into the Advanced
      // target fields replace the computed ones; X is length, Y ball length.
      TargetSize = new GradingUtils.SizeItem(new Point2d(m_ui.TargetLenUpDown.Value, m_ui.TargetBallLenUpDown.Value), false, null);
      m_data.MaxIterations = (int)m_ui.MaxIterUpDown.Value;
      Result = true;
      Close();
    }

    private void InitializeComponent()
    {
      Title = I18n.Tr("Grade Geometry");
      MinimumSize = new Eto.Drawing.Size(100, 100);
      Padding = 5;
      AutoSize = true;
      m_ui = GradingUI.Create(DecimalPlacesSizeUpDown, DecimalPlacesDimUpDown);
      m_ui.SizeLayout.Rows.Add(new TableRow(m_ui.PickLbl, m_ui.PickBtn));

      m_cancBtn = new Button() { Text = I18n.Tr("Cancel") };
      m_okBtn = new Button() { Text = I18n.Tr("OK") };

      TableLayout layout = new TableLayout()
      {
        Spacing = new Eto.Drawing.Size(5, 5),
        Rows =
        {
          m_ui.SizeLayout,
          m_ui.AdvancedExpander,
          TableLayout.Horizontal(5,null,m_cancBtn, m_okBtn)
        }
      };

      Content = layout;
      DefaultButton = m_okBtn;
    }

    /// <summary>
    /// Repeats the pick-and-fit steps of the OnBallPicked callback, without measuring the perimeter
    /// again or updating the steppers.
    /// </summary>
    void PickAndSetBallPlane(object s, EventArgs args)
    {
      Point3d a = default, b = default, c = default;
      GradingUtils.PickBallPlane(m_last, out a, out b, out c);
      var res = Plane.FitPlaneToPoints(new List<Point3d> { a, b, c }, out Plane plane);
      if (res == PlaneFitResult.Success)
      {
        m_data.SetBallPlane(plane);
      }
    }
  }
}
