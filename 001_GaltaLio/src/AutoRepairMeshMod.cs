/*
 * Repairs a mesh by passing four stored settings to MeshVoodoo.AutoRepair, and returns the input
 * unchanged if that call throws. The settings live in private fields. Duplicate copies them to the
 * clone, Read and Write store them under "autorepair." keys, and GetUiControl edits them through
 * three steppers and a drop-down. Each change calls BeginEdit, stores the value, then calls
 * Refresh.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Callavo;

namespace GaltaLio
{
  class AutoRepairMeshMod : Modifier
  {
    public override Kind ModKind => Kind.AutoRepairMesh;

    public static Modifier Create(Guid id)
    {
      return new AutoRepairMeshMod(id);
    }

    private double m_repairTolerance = 0.001;
    private double m_minEdgeTolerance = 0.01;
    private int m_erosionIterations = 5;
    /// <summary>
    /// Index into the Remove drop-down built in GetUiControl: 0 is Nothing, 1 is Interior Tris and
    /// 2 is Occluded Tris. Reordering those items changes what a stored value means.
    /// </summary>
    private int m_removeMode = 0;

    public AutoRepairMeshMod() : base("AutoRepair", Guid.Empty) { }
    public AutoRepairMeshMod(Guid id) : base("AutoRepair", id) { }

    public override Mesh Apply(RhinoDoc doc, Mesh input)
    {
      try
      {
        return MeshVoodoo.AutoRepair(input, m_repairTolerance, m_minEdgeTolerance, m_erosionIterations, m_removeMode);
      }
      catch(Exception ex)
      {
        Log.Error(ex.Message);
        return input;
      }
    }

    public override Eto.Forms.Control GetUiControl(RhinoDoc doc)
    {
      var repairToleranceStepper = new NumericStepper() { Value = m_repairTolerance, DecimalPlaces = 4 };
      var minEdgeToleranceStepper = new NumericStepper() { Value = m_minEdgeTolerance, DecimalPlaces = 3 };
      // This stepper shows one decimal, but its handler converts with Convert.ToInt32, which
      // rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4.
      var erosionIterationsStepper = new NumericStepper() { Value = m_erosionIterations, DecimalPlaces = 1 };

      var removeModeDropDown = new DropDown();
      removeModeDropDown.Items.Add(I18n.Tr("Nothing"));
      removeModeDropDown.Items.Add(I18n.Tr("Interior Tris"));
      removeModeDropDown.Items.Add(I18n.Tr("Occluded Tris"));
      // The selection is set before SelectedIndexChanged is hooked below, so building the control
      // starts no edit.
      removeModeDropDown.SelectedIndex = m_removeMode;

      repairToleranceStepper.ValueChanged += (s, e) => { BeginEdit(doc); m_repairTolerance = repairToleranceStepper.Value; Refresh(ModifierOps.Refresh); };
      minEdgeToleranceStepper.ValueChanged += (s, e) => { BeginEdit(doc); m_minEdgeTolerance = minEdgeToleranceStepper.Value; Refresh(ModifierOps.Refresh); };
      erosionIterationsStepper.ValueChanged += (s, e) => { BeginEdit(doc); m_erosionIterations = Convert.ToInt32(erosionIterationsStepper.Value); Refresh(ModifierOps.Refresh); };
      removeModeDropDown.SelectedIndexChanged += (s, e) => { BeginEdit(doc); m_removeMode = removeModeDropDown.SelectedIndex; Refresh(ModifierOps.Refresh); };

      return new ModifierLayout
      {
        Rows =
        {
          ModifierLayout.CreateRow(I18n.Tr("Tolerance"), repairToleranceStepper),
          ModifierLayout.CreateRow(I18n.Tr("Min edge"), minEdgeToleranceStepper),
          ModifierLayout.CreateRow(I18n.Tr("Erosion steps"), erosionIterationsStepper),
          ModifierLayout.CreateRow(I18n.Tr("Remove"), removeModeDropDown)
        }
      };
    }

    /// <summary>
    /// The fields are private, so the clone from base.Duplicate gets them only through these
    /// assignments.
    /// </summary>
    public override Modifier Duplicate()
    {
      var rc = base.Duplicate() as AutoRepairMeshMod;
      rc.m_repairTolerance = m_repairTolerance;
      rc.m_minEdgeTolerance = m_minEdgeTolerance;
      rc.m_erosionIterations = m_erosionIterations;
      rc.m_removeMode = m_removeMode;
      return rc;
    }

    /// <summary>
    /// Each missing key keeps the current field value.
    /// </summary>
    public override void Read(ArchivableDictionary dict)
    {
      base.Read(dict);
      m_repairTolerance = dict.GetDouble("autorepair.tol", m_repairTolerance);
      m_minEdgeTolerance = dict.GetDouble("autorepair.minedge", m_minEdgeTolerance);
      m_erosionIterations = dict.GetInteger("autorepair.erosionit", m_erosionIterations);
      m_removeMode = dict.GetInteger("autorepair.removemode", m_removeMode);
    }

    public override void Write(ArchivableDictionary dict)
    {
      base.Write(dict);
      dict.Set("autorepair.tol", m_repairTolerance);
      dict.Set("autorepair.minedge", m_minEdgeTolerance);
      dict.Set("autorepair.erosionit", m_erosionIterations);
      dict.Set("autorepair.removemode", m_removeMode);
    }

    public static Modifier.Descriptor ThisDesc = new Descriptor
    {
      Name = I18n.Tr("Auto repair"),
      Description = I18n.Tr("Automatically repair a mesh"),
      ModKind = Kind.AutoRepairMesh
    };
  }
}
