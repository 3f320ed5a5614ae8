/*
 * Softens a mesh's edges with RhinoCommon's Mesh.WithEdgeSoftening and can then weld it. Angles
 * are kept in degrees and converted to radians only in Apply. Six private fields hold the
 * settings, and the internal properties expose them. Duplicate copies them to the clone, Read and
 * Write store them under "bevel." keys, and GetUiControl binds one control to each. Every control
 * change calls BeginEdit, stores the value, then calls Refresh.
 */
using System;

using Eto.Forms;

using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Callavo;

namespace GaltaLio
{
  /// <summary>
  /// The bevel edge modifier. Handles edge softening.
  /// </summary>
  class BevelEdgeMod : Modifier
  {
    public override Kind ModKind => Kind.BevelEdge;

    public static Modifier Create(Guid id)
    {
      return new BevelEdgeMod(id);
    }

    internal double Angle
    {
      get { return m_angleThreshold; }
      set { m_angleThreshold = value; }
    }

    internal double BevelAmount
    {
      get { return m_bevelAmount; }
      set { m_bevelAmount = value; }
    }

    internal double WeldThresold
    {
      get { return m_weldThreshold; }
      set { m_weldThreshold = value; }
    }

    internal bool Chamfer
    {
      get { return m_chamfer; }
      set { m_chamfer = value; }
    }

    internal bool Smooth
    {
      get { return m_smooth; }
      set { m_smooth = value; }
    }

    internal bool Weld
    {
      get { return m_autoweld; }
      set { m_autoweld = value; }
    }

    /// <summary>
    /// Both thresholds are in degrees; the default of 60 becomes about 1.047 radians in Apply.
    /// </summary>
    private double m_angleThreshold = 60;
    private double m_bevelAmount = 2.0;
    private double m_weldThreshold = 60;

    private bool m_chamfer = true;
    private bool m_smooth = false;
    private bool m_autoweld = true;

    public BevelEdgeMod() : base("Bevel", Guid.Empty) { }
    public BevelEdgeMod(Guid id) : base("Bevel", id) { }


    public override Modifier Duplicate()
    {
      var rc = base.Duplicate() as BevelEdgeMod;
      rc.m_angleThreshold = m_angleThreshold;
      rc.m_bevelAmount = m_bevelAmount;
      rc.m_chamfer = m_chamfer;
      rc.m_smooth = m_smooth;
      rc.m_weldThreshold = m_weldThreshold;
      rc.m_autoweld = m_autoweld;
      return rc;
    }

    public override Mesh Apply(RhinoDoc doc, Mesh input)
    {
      var angleRads = RhinoMath.ToRadians(m_angleThreshold);

      // The arguments are softening radius, chamfer, faceted, force and angle threshold in
      // radians. Faceted is the inverse of m_smooth, so with Smooth off the result is faceted.
      var mesh = input.WithEdgeSoftening(m_bevelAmount, m_chamfer, !m_smooth, true, angleRads);
      // A null result means softening failed, and the input is returned without welding.
      if (mesh == null)
        return input;

      // Welding runs on the softened mesh, and its angle is also converted from degrees, so 60
      // becomes π/3.
      if (m_autoweld)
        mesh.Weld(RhinoMath.ToRadians(m_weldThreshold));

      return mesh;
    }

    public override Eto.Forms.Control GetUiControl(RhinoDoc doc)
    {
      // The angle steppers allow 0 to 360 degrees. Values loaded by Read are not limited to that
      // range.
      var angleStepper = new NumericStepper() { DecimalPlaces = 2, MinValue = 0, MaxValue = 360, Value = m_angleThreshold };
      angleStepper.ValueChanged += (s, e) => { BeginEdit(doc); m_angleThreshold = angleStepper.Value; Refresh(ModifierOps.Refresh); };

      var amountStepper = new NumericStepper() { DecimalPlaces = 2, MinValue = 0, MaxValue = 10000, Value = m_bevelAmount };
      amountStepper.ValueChanged += (s, e) => { BeginEdit(doc); m_bevelAmount = amountStepper.Value; Refresh(ModifierOps.Refresh); };

      var chamferCheck = new CheckBox() { Text = "", Checked = m_chamfer };
      // CheckBox.Checked is a bool?, so it is cast to bool here.
      chamferCheck.CheckedChanged += (s, e) => { BeginEdit(doc); m_chamfer = (bool)chamferCheck.Checked; Refresh(ModifierOps.Refresh); };

      var smoothCheck = new CheckBox() { Text = "", Checked = m_smooth };
      smoothCheck.CheckedChanged += (s, e) => { BeginEdit(doc); m_smooth = (bool)smoothCheck.Checked; Refresh(ModifierOps.Refresh); };

      // The weld toggle and its angle stepper share one unlabelled row, and the toggle's own text
      // serves as the label.
      var weldCheckbox = new ToggleButton() { Text = I18n.Tr("Weld"), Checked = m_autoweld };
      weldCheckbox.CheckedChanged += (s, e) => { BeginEdit(doc); m_autoweld = weldCheckbox.Checked; Refresh(ModifierOps.Refresh); };

      var weldStepper = new NumericStepper() { DecimalPlaces = 2, MinValue = 0, MaxValue = 360, Value = m_weldThreshold };
      weldStepper.ValueChanged += (s, e) => { BeginEdit(doc); m_weldThreshold = weldStepper.Value; Refresh(ModifierOps.Refresh); };

      return new ModifierLayout
      {
        Rows = {
          ModifierLayout.CreateRow(I18n.Tr("Angle"), angleStepper),
          ModifierLayout.CreateRow(I18n.Tr("Amount"), amountStepper),
          ModifierLayout.CreateRow(I18n.Tr("Chamfer"), chamferCheck),
          ModifierLayout.CreateRow(I18n.Tr("Smooth"), smoothCheck),
          new TableRow(weldCheckbox, weldStepper)}
      };
    }

    /// <summary>
    /// Each missing key keeps the current field value.
    /// </summary>
    public override void Read(ArchivableDictionary dict)
    {
      base.Read(dict);
      m_angleThreshold = dict.GetDouble("bevel.angle", m_angleThreshold);
      m_bevelAmount = dict.GetDouble("bevel.amount", m_bevelAmount);
      m_chamfer = dict.GetBool("bevel.chamfer", m_chamfer);
      m_smooth = dict.GetBool("bevel.smooth", m_smooth);
      m_autoweld = dict.GetBool("bevel.autoweld", m_autoweld);
      m_weldThreshold = dict.GetDouble("bevel.weldamount", m_weldThreshold);
    }

    public override void Write(ArchivableDictionary dict)
    {
      base.Write(dict);
      dict.Set("bevel.angle", m_angleThreshold);
      dict.Set("bevel.amount", m_bevelAmount);
      dict.Set("bevel.chamfer", m_chamfer);
      dict.Set("bevel.smooth", m_smooth);
      dict.Set("bevel.autoweld", m_autoweld);
      dict.Set("bevel.weldamount", m_weldThreshold);
    }

    public static Modifier.Descriptor ThisDesc = new Descriptor
    {
      Name = I18n.Tr("Bevel edge"),
      Description = I18n.Tr("Bevel all the edges up to a certain angle"),
      ModKind = Kind.BevelEdge
    };
  }
}
