/*
 * Builds one mesh that holds a 3D grid of moved copies of the input mesh, with the number of
 * copies and their spacing set per axis by six properties. Apply reads those six values. Read and
 * Write move them to and from an ArchivableDictionary under "array." keys, and Duplicate copies
 * them onto the clone that the base class returns. GetUiControl binds one stepper to each value,
 * and every change calls BeginEdit, stores the value, then calls Refresh.
 */
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using System;
using Callavo;

namespace GaltaLio
{
  public class ArrayMod : Modifier
  {
    public override Modifier.Kind ModKind => Modifier.Kind.Array;

    public static Modifier Create(Guid id)
    {
      return new ArrayMod(id);
    }

    /// <summary>
    /// Copy counts per axis; each count includes the unmoved original, so a count of 1 adds no
    /// extra copies along that axis.
    /// </summary>
    public int XCopies { get; set; }=1;
    public int YCopies { get; set; }=1;
    public int ZCopies { get; set; }=1;

    public double XDistance { get; set; }=50.0;
    public double YDistance { get; set; }=50.0;
    public double ZDistance { get; set; }=50.0;

    public ArrayMod() : base("Array geometry", Guid.Empty) { }
    public ArrayMod(Guid id) : base("Array geometry", id) { }

    /// <summary>
    /// Each missing key keeps the current property value. Values are used as read, so the steppers'
    /// ranges do not limit them here.
    /// </summary>
    public override void Read(ArchivableDictionary dict)
    {
      base.Read(dict);
      XCopies = dict.GetInteger("array.xcopies", XCopies);
      YCopies = dict.GetInteger("array.ycopies", YCopies);
      ZCopies = dict.GetInteger("array.zcopies", ZCopies);
      XDistance = dict.GetDouble("array.xdist", XDistance);
      YDistance = dict.GetDouble("array.ydist", YDistance);
      ZDistance = dict.GetDouble("array.zdist", ZDistance);
    }

    /// <summary>
    /// Key names must match those used in Read, or saved values fall back to the current ones on
    /// load.
    /// </summary>
    public override void Write(ArchivableDictionary dict)
    {
      base.Write(dict);
      dict.Set("array.xcopies", XCopies);
      dict.Set("array.ycopies", YCopies);
      dict.Set("array.zcopies", ZCopies);

      dict.Set("array.xdist", XDistance);
      dict.Set("array.ydist", YDistance);
      dict.Set("array.zdist", ZDistance);
    }

    /// <summary>
    /// The output holds XCopies*YCopies*ZCopies copies, and the copy at grid index (i, j, k) is
    /// shifted by (XDistance*i, YDistance*j, ZDistance*k). For example, XCopies 3 with XDistance 50
    /// gives X offsets of 0, 50 and 100. A count of zero or less skips the loops and returns an
    /// empty mesh.
    /// </summary>
    public override Mesh Apply(RhinoDoc doc, Mesh input)
    {
      var b = new Mesh();
      for(int i = 0; i<XCopies; ++i)
      {
        for(int j = 0; j<YCopies; ++j)
        {
          for(int k = 0; k<ZCopies; ++k)
          {
            // Each copy is duplicated before it is moved, so the input mesh itself is not
            // translated.
            var m = input.DuplicateMesh();
            m.Translate(XDistance * i, YDistance * j, ZDistance * k);
            b.Append(m);
          }
        }
      }
      // Normals are rebuilt once, on the combined mesh, after all copies are appended.
      b.RebuildNormals();
      return b;

    }

    public override Modifier Duplicate()
    {
      var rc = base.Duplicate() as ArrayMod;
      rc.XCopies = XCopies; rc.YCopies = YCopies; rc.ZCopies = ZCopies;
      rc.XDistance = XDistance; rc.YDistance = YDistance; rc.ZDistance = ZDistance;
      return rc;
    }

    public override Eto.Forms.Control GetUiControl(RhinoDoc doc)
    {
      // Count steppers allow whole numbers from 1 to 10, and distance steppers allow 0 to 500 in
      // steps of 0.1. Value is set in the initializer before ValueChanged is hooked, so setting
      // the first value starts no edit.
      var xCopiesStepper = new NumericStepper() { DecimalPlaces = 0, MinValue = 1, MaxValue = 10, Value = XCopies };
      var yCopiesStepper = new NumericStepper() { DecimalPlaces = 0, MinValue = 1, MaxValue = 10, Value = YCopies };
      var zCopiesStepper = new NumericStepper() { DecimalPlaces = 0, MinValue = 1, MaxValue = 10, Value = ZCopies };

      var xDistStepper = new NumericStepper() { DecimalPlaces = 2, MinValue = 0, MaxValue = 500, Increment = 0.1, Value = XDistance };
      var yDistStepper = new NumericStepper() { DecimalPlaces = 2, MinValue = 0, MaxValue = 500, Increment = 0.1, Value = YDistance };
      var zDistStepper = new NumericStepper() { DecimalPlaces = 2, MinValue = 0, MaxValue = 500, Increment = 0.1, Value = ZDistance };

      // Convert.ToInt32 turns the stepper's double into the integer count.
      xCopiesStepper.ValueChanged += (s,e) => { BeginEdit(doc); XCopies = Convert.ToInt32(xCopiesStepper.Value); Refresh(ModifierOps.Refresh); };
      yCopiesStepper.ValueChanged += (s,e) => { BeginEdit(doc); YCopies = Convert.ToInt32(yCopiesStepper.Value); Refresh(ModifierOps.Refresh); };
      zCopiesStepper.ValueChanged += (s,e) => { BeginEdit(doc); ZCopies = Convert.ToInt32(zCopiesStepper.Value); Refresh(ModifierOps.Refresh); };
      xDistStepper.ValueChanged += (s,e) => { BeginEdit(doc); XDistance = Convert.ToDouble(xDistStepper.Value); Refresh(ModifierOps.Refresh); };
      yDistStepper.ValueChanged += (s,e) => { BeginEdit(doc); YDistance = Convert.ToDouble(yDistStepper.Value); Refresh(ModifierOps.Refresh); };
      zDistStepper.ValueChanged += (s,e) => { BeginEdit(doc); ZDistance = Convert.ToDouble(zDistStepper.Value); Refresh(ModifierOps.Refresh); };

      return new ModifierLayout
      {
        Rows =
        {
          ModifierLayout.CreateRow(I18n.Tr("Copies along X axis"), xCopiesStepper),
          ModifierLayout.CreateRow(I18n.Tr("Copies along Y axis"), yCopiesStepper),
          ModifierLayout.CreateRow(I18n.Tr("Copies along Z axis"), zCopiesStepper),

          ModifierLayout.CreateRow(I18n.Tr("Distance along X axis"), xDistStepper),
          ModifierLayout.CreateRow(I18n.Tr("Distance along Y axis"), yDistStepper),
          ModifierLayout.CreateRow(I18n.Tr("Distance along Z axis"), zDistStepper),
        }
      };
    }

    /// <summary>
    /// Descriptor whose ModKind matches the ModKind override above.
    /// </summary>
    public static Modifier.Descriptor ThisDesc = new Descriptor
    {
      Name = I18n.Tr("Array geometry"),
      Description = I18n.Tr("Array some copies of the current object along the main axes"),
      ModKind = Kind.Array
    };

  }
}
