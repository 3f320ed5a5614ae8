/*
 * Shows a Rhino panel where the user runs and tunes an angle analysis against a pull direction. On
 * construction the panel reads the stored settings into its controls. It then fills the pattern
 * drop-down from the shared static MoldAngleAnalysisUtils.Patterns list and shows the chosen
 * pattern's angle bands as grid rows with colour swatches. Control changes push the current state
 * to MoldAngleAnalysisUtils.UpdateAnalysis. The Analyze toggle starts the analysis from the
 * selected objects or resets it. Hiding or closing the panel stores the settings and resets the
 * analysis.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;

using Eto.Forms;
using Eto.Drawing;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

using Callavo;

namespace GaltaLio.UX
{
  [Guid("0A2951B1-2B20-4EB1-A59C-5D54A3E82975")]
  public class MoldPanel : Panel, IPanel
  {

    public static readonly Guid ThisGuid = new Guid("0A2951B1-2B20-4EB1-A59C-5D54A3E82975");

    RhinoDoc m_doc;

    const int ImageWidth = 80;
    const int IconSize = 20;

    GroupBox m_containerGroup;
    ToggleButton m_analyzeBttn;

    Label m_tolLbl;
    NumericStepper m_tolStepper;

    Label m_patternLbl;
    DropDown m_patternSet;

    Label m_directionLbl;
    DropDown m_directionList;

    CheckBox m_showDirectionChk;
    Button m_setDirectionBttn;

    GridView m_patternListView;

    /// <summary>
    /// A zero vector means no custom direction has been picked; GetCustomDirection then supplies a
    /// default.
    /// </summary>
    Vector3d m_customDir = Vector3d.Zero;


    #region Init

    // constructor
    public MoldPanel(RhinoDoc doc)
    {
      m_doc = doc;

      // The order matters: controls must exist before FillForm loads settings and regenerates
      // Patterns, and events are hooked last so the initial filling does not trigger analysis
      // updates.
      InitializeComponent();
      FillForm();
      FillPatterns(true);
      RefreshPatternList();

      LocalizeForm();
      MapEvents();
    }

    void FillPatterns(bool restoreOldPattern)
    {
      // The index is captured before DataStore is replaced, because replacing the list clears the
      // selection.
      int index = m_patternSet.SelectedIndex;

      // pattern DropDown
      string[] pSet = new string[MoldAngleAnalysisUtils.Patterns.Count];
      for (int i = 0; i < MoldAngleAnalysisUtils.Patterns.Count; i++)
        pSet[i] = MoldAngleAnalysisUtils.Patterns[i].Name;

      m_patternSet.DataStore = pSet;

      // With restoreOldPattern false the first pattern is selected.
      m_patternSet.SelectedIndex = (restoreOldPattern ? index : 0);
    }

    void FillForm()
    {
      double tolerance;
      bool split;
      MoldAngleAnalysisUtils.Direction selectedDirection;
      Vector3d customDir;
      bool showDirection;
      int selectedPattern;
      MoldAngleAnalysisUtils.ReadSettings(GaltaLioPlugin.Instance.Settings, out tolerance, out split, out selectedDirection, out customDir, out showDirection, out selectedPattern);

      MoldAnglesConduit.AngleTolerance = tolerance;
      // AngleTolerance is assigned before the default patterns are regenerated, the same order
      // OnChangeTolerance uses.
      MoldAngleAnalysisUtils.Patterns = MoldAngleAnalysisPattern.GetDefaultPatterns();

      // tolerance
      m_tolStepper.Value = tolerance;

      // direction
      m_directionList.SelectedIndex = (int)selectedDirection;
      m_customDir = customDir;

      // showDirection
      m_showDirectionChk.Checked = showDirection;

      // patterns
      FillPatterns(false);
      // FillPatterns(false) selects index 0 first, and the stored pattern index then overrides it.
      m_patternSet.SelectedIndex = selectedPattern;
    }

    void RefreshPatternList()
    {
      ObservableCollection<MoldAnglesItem> items = new ObservableCollection<MoldAnglesItem>();

      var angleRanges = MoldAngleAnalysisUtils.Patterns;

      int s = m_patternSet.SelectedIndex;
      // Any index outside the list, such as -1 when nothing is selected, falls back to the first
      // pattern.
      if (s < 0 || s >= angleRanges.Count)
      {
        s = 0;
      }
      var selectedRange = angleRanges[s];

      // Boundaries are paired consecutively, so N boundaries give N-1 rows; boundaries 0, 5 and 90
      // give the rows 0–5 and 5–90.
      for (int i = 0; i < selectedRange.AngleRanges.Count - 1; i++)
      {
        var startRange = selectedRange.AngleRanges[i];
        var endRange = selectedRange.AngleRanges[i + 1];

        items.Add(new MoldAnglesItem(startRange, endRange));
      }
      m_patternListView.DataStore = items;
    }

    void MapEvents()
    {
      // gridview item double click
      m_patternListView.CellDoubleClick += OnItemDoubleClick;

      // analyze
      m_analyzeBttn.Click += OnAnalyzeClick;

      m_patternSet.SelectedIndexChanged += (s, e) => OnChangePattern(s, e); ;

      // events - tolerance
      m_tolStepper.ValueChanged += (s, e) => OnChangeTolerance(s, e);

      // events - direction
      m_showDirectionChk.CheckedChanged += (s, e) => OnShowDirectionClick(s, e);
      m_directionList.SelectedIndexChanged += (s, e) => OnChangeDirection(s, e);
      m_setDirectionBttn.Click += (s, e) => OnSetDirection(s, e);
    }

    void UpdateAnalysis()
    {
      // Split view is off.
      bool split = false;
      // Split view is always passed as false here.
      MoldAngleAnalysisUtils.UpdateAnalysis(
        m_doc,
        (MoldAngleAnalysisUtils.Direction)m_directionList.SelectedIndex,
        GetCustomDirection(),
        split,
        m_showDirectionChk.Checked.GetValueOrDefault(),
        m_patternSet.SelectedIndex);
    }

    void OnShowDirectionClick(object s, EventArgs e)
    {
      UpdateAnalysis();
    }

    Vector3d GetCustomDirection()
    {
      if (m_customDir == Vector3d.Zero)
      {
        // The fallback is the diagonal (1,1,1), unitized to about (0.577, 0.577, 0.577).
        m_customDir = new Vector3d(1, 1, 1);
        m_customDir.Unitize();
      }
      return m_customDir;
    }

    void OnChangeDirection(object s, EventArgs e)
    {
      UpdateAnalysis();
    }

    void OnSetDirection(object s, EventArgs e)
    {
      GetLine gl = new GetLine();
      Result res;
      // The user is prompted for a line in the viewport, and only its direction is kept.
      res = gl.Get(out Line l);
      if (res == Result.Success)
      {
        Vector3d dir;
        dir = l.Direction;
        dir.Unitize();
        m_customDir = dir;
        // Selecting Custom may itself fire OnChangeDirection. The explicit UpdateAnalysis below
        // still covers the case where Custom was already selected and no change event fires.
        m_directionList.SelectedIndex = (int)MoldAngleAnalysisUtils.Direction.Custom;
        UpdateAnalysis();
      }
    }

    #endregion

    #region Events

    void OnChangePattern(object s, EventArgs e)
    {
      // FillPatterns clears the selection when it replaces the list, then restores it.
      if (m_patternSet.SelectedIndex < 0) return;
      RefreshPatternList();
      UpdateAnalysis();
      if (m_analyzeBttn.Checked)
      {
        bool split = false;
        MoldAngleAnalysisUtils.UpdateAnalysis(
          m_doc,
          (MoldAngleAnalysisUtils.Direction)m_directionList.SelectedIndex,
          GetCustomDirection(),
          split,
          m_showDirectionChk.Checked.GetValueOrDefault(),
          m_patternSet.SelectedIndex);

        // While the analysis toggle is on, the views are redrawn so the new pattern colours
        // appear.
        m_doc.Views.Redraw();
      }
    }

    void LocalizeForm()
    {
      // ToolTip
      m_analyzeBttn.ToolTip = I18n.Tr("Analyze");
    }

    void OnAnalyzeClick(object sender, EventArgs e)
    {

      // For a ToggleButton, Checked already holds the new state when Click runs.
      bool on = m_analyzeBttn.Checked;

      if (on)
      {
        bool split = false;
        MoldAngleAnalysisUtils.InitWithSelectedObjects(
          m_doc,
          (MoldAngleAnalysisUtils.Direction)m_directionList.SelectedIndex,
          GetCustomDirection(),
          split,
          m_showDirectionChk.Checked.GetValueOrDefault(),
          m_patternSet.SelectedIndex);
      }
      else
      {
        // Turning the toggle off clears the analysis from the document.
        MoldAngleAnalysisUtils.Reset(m_doc);
      }
    }

    void OnChangeTolerance(object s, EventArgs e)
    {
      // The stepper's MinValue keeps this at 0.1 or above.
      MoldAnglesConduit.AngleTolerance = m_tolStepper.Value;
      MoldAngleAnalysisUtils.Patterns = MoldAngleAnalysisPattern.GetDefaultPatterns();

      FillPatterns(true);
      RefreshPatternList();
      UpdateAnalysis();
    }

    void OnSplitClick(object s, EventArgs e)
    {
      UpdateAnalysis();
    }

    void OnItemDoubleClick(object sender, GridCellMouseEventArgs e)
    {
      var source = e.Item as MoldAnglesItem;

      if (source == null) return;

      var column = e.Column;
    }


    #endregion

    #region Panel Interface Methods
    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
      // Hiding unchecks the toggle, persists the current control values, then clears the analysis;
      // PanelClosing repeats the same steps.
      m_analyzeBttn.Checked = false;
      StoreSettings();
      MoldAngleAnalysisUtils.Reset(m_doc);
    }

    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
      m_analyzeBttn.Checked = false;
      StoreSettings();
      MoldAngleAnalysisUtils.Reset(m_doc);
    }

    void StoreSettings()
    {
      // The stored split flag is always false from here.
      bool split = false;
      // GetCustomDirection is used, so the default diagonal is stored when no custom direction was
      // picked.
      MoldAngleAnalysisUtils.StoreSettings(
        GaltaLioPlugin.Instance.Settings,
        m_tolStepper.Value,
        split,
        (MoldAngleAnalysisUtils.Direction)m_directionList.SelectedIndex,
        GetCustomDirection(),
        m_showDirectionChk.Checked.GetValueOrDefault(),
        m_patternSet.SelectedIndex);
    }
    #endregion
    
    /// <summary>
    /// The direction entries are cast straight to MoldAngleAnalysisUtils.Direction by index, so
    /// their order must match that enum, with Custom at the enum's Custom value. The pattern
    /// drop-down is created empty and filled later by FillPatterns.
    /// </summary>
    void InitializeComponent()
    {
      m_patternListView = new GridView { RowHeight = 30 };

      m_patternListView.Columns.Add(new GridColumn()
      {
        DataCell = new TextBoxCell { Binding = Binding.Property<MoldAnglesItem, string>(p => p.Name) },
        HeaderText = I18n.Tr("Degree"),
        Width = 110,
        HeaderTextAlignment = TextAlignment.Center
      });
      m_patternListView.Columns.Add(new GridColumn()
      {
        DataCell = new MoldAnglesColorCell(),
        HeaderText = I18n.Tr("Colors"),
        Expand = true
      });

      m_analyzeBttn = new ToggleButton
      {
        Text = I18n.Tr("Analyze"),
        Width = 60,
        Height = 30,
        Checked = false,
      };

      m_tolLbl = new Label { Text = I18n.Tr("Tolerance (°)") };

      double tdefault = 1.0;
      m_tolStepper = new NumericStepper
      {
        Width = 60,
        Value = tdefault,
        Increment = 0.1,
        DecimalPlaces = 1,
        MinValue = 0.1
      };

      m_directionLbl = new Label { Text = I18n.Tr("Direction") };

      var dirSet = new string[]
      {
        I18n.Tr("+X-Axis"),
        I18n.Tr("+Y-Axis"),
        I18n.Tr("+Z-Axis"),

        I18n.Tr("-X-Axis"),
        I18n.Tr("-Y-Axis"),
        I18n.Tr("-Z-Axis"),

        I18n.Tr("Custom"),
      };

      m_directionList = new DropDown
      {
        DataStore = dirSet,
        Width = 100,
        SelectedIndex = 0
      };

      m_showDirectionChk = new CheckBox() { Text = I18n.Tr("Show"), Checked = true };
      m_setDirectionBttn = new Button() { Text = I18n.Tr("Set") };

      m_containerGroup = new GroupBox
      {
        Content = new TableLayout
        {
          Padding = new Padding(5),
          Spacing = new Eto.Drawing.Size(5, 5),
          Rows =
          {
              new TableRow
              {
                  Cells =
                  {
                       m_tolLbl,
                       m_tolStepper,
                   }
              },
              new TableRow
              {
                  Cells =
                  {
                       m_directionLbl,
                       m_directionList,
                       m_showDirectionChk,
                       m_setDirectionBttn
                   }
              },
            }
        }
      };

      m_patternLbl = new Label { Text = I18n.Tr("Pattern") };

      m_patternSet = new DropDown();


      // Overall Layout

      var stackLayout = new TableLayout();
      stackLayout.Padding = new Padding(5);
      stackLayout.Spacing = new Eto.Drawing.Size(5, 5);


      stackLayout.Rows.Add(TableLayout.Horizontal(5, m_analyzeBttn));

      stackLayout.Rows.Add(m_containerGroup);

      stackLayout.Rows.Add(TableLayout.Horizontal(5, m_patternLbl, m_patternSet));

      stackLayout.Rows.Add(new TableRow(m_patternListView) { ScaleHeight = true });

      Content = stackLayout;
    }
    internal void OnEndAnalyzeMoldAngles(object sender, CommandEventArgs e)
    {
      // Only the toggle state is cleared here; no Reset is called.
      m_analyzeBttn.Checked = false;
    }

    #region MoldAnglesItem

    /// <summary>
    /// One grid row: the angle band between two boundaries, each pairing an angle with a colour.
    /// </summary>
    public class MoldAnglesItem
    {
      Tuple<double, System.Drawing.Color> m_start;
      Tuple<double, System.Drawing.Color> m_end;

      public MoldAnglesItem(Tuple<double, System.Drawing.Color> rangeStart, Tuple<double, System.Drawing.Color> rangeEnd)
      {
        m_start = rangeStart;
        m_end = rangeEnd;
      }

      public string Name
      {
        get
        {
          // Both ends are shown with two decimals, so 3 and 87.5 become "3.00° - 87.50°".
          return string.Format("{0:0.00}° - {1:0.00}°", m_start.Item1, m_end.Item1);
        }
      }

      public System.Drawing.Color Color
      {
        get
        {
          // The band's colour is taken from its end boundary, not its start.
          return m_end.Item2;
        }
      }

    }
    #endregion

    #region MoldAnglesColorCell

    /// <summary>
    /// Draws a colour swatch by giving a plain Panel the row item's colour as its background.
    /// </summary>
    class MoldAnglesColorCell : CustomCell
    {
      protected override Eto.Forms.Control OnCreateCell(CellEventArgs e)
      {
        return new Eto.Forms.Panel();
      }

      protected override void OnConfigureCell(CellEventArgs e, Eto.Forms.Control control)
      {
        base.OnConfigureCell(e, control);

        var d = control as Eto.Forms.Panel;
        if (d == null) return;

        var item = e.Item as MoldAnglesItem;
        if (item == null)
        {
          // Rows without a MoldAnglesItem get a transparent swatch.
          d.BackgroundColor = Eto.Drawing.Colors.Transparent;
          return;
        }

        // The System.Drawing colour is copied channel by channel into an Eto colour, keeping
        // alpha.
        d.BackgroundColor = Eto.Drawing.Color.FromArgb(item.Color.R, item.Color.G, item.Color.B, item.Color.A);
      }

      protected override string OnGetIdentifier(CellEventArgs args)
      {
        var item = args.Item as MoldAnglesItem;
        // The cell identifier is the band text, and an empty string when the row holds no item.
        return item?.Name ?? string.Empty;
      }
    }

    #endregion
  }
}
