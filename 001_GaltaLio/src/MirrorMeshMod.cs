/*
 * Adds mirrored copies of a mesh across the world planes through the origin, and can trim each
 * half where it crosses the plane. Apply runs one mirror-and-cut pass for each axis bit set in
 * m_mirrorAxis, in X, Y, Z order, and each pass works on the output of the one before. When the
 * axis bit is also set in m_cutAxis and the mesh spans the plane, MirrorAndCut builds a cut box
 * for each copy and MergeMeshes drops the pieces that lie inside it. An optional weld follows. The
 * UI toggles, the Duplicate copy and the Read/Write archive all share the same bit masks and
 * tolerances, and every UI edit goes BeginEdit, then change, then Refresh.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Input;

using Callavo;

namespace GaltaLio
{
  internal class MirrorMeshMod : Modifier
  {
    /// <summary>
    /// Slack added to both cut boxes before the inside test in MergeMeshes, so a piece may stick
    /// out of a box by up to this much and still be removed.
    /// </summary>
    double m_mergeTolerance = 0.1;
    /// <summary>
    /// Weld angle in degrees; Apply converts it to radians before calling Mesh.Weld.
    /// </summary>
    double m_weldDegreeTol = 40.0;
    /// <summary>
    /// Bit masks built from DirectionX, DirectionY and DirectionZ; both start as X only (1). For
    /// example, X and Z set gives 5.
    /// </summary>
    int m_cutAxis = DirectionX;
    int m_mirrorAxis = DirectionX;
    /// <summary>
    /// Padding added around both bounding boxes before cutting, so each cut box reaches well past
    /// the mesh on the two axes that are not being cut.
    /// </summary>
    const double InflatingAmout = 3.0;
    bool m_weld = false;

    /// <summary>
    /// Unlike the UI handlers, these setters change the field directly, without BeginEdit or
    /// Refresh.
    /// </summary>
    internal double MergeTolerance
    {
      get { return m_mergeTolerance; }
      set { m_mergeTolerance = value; }
    }

    void SetMergeTolerance(RhinoDoc doc, double val)
    {
      // Skips the edit and refresh when the stepper reports the value that is already stored.
      if (val != m_mergeTolerance)
      {
        BeginEdit(doc);
        m_mergeTolerance = val;
        Refresh();
      }
    }

    internal bool Weld
    {
      get { return m_weld; }
      set { m_weld = value; }
    }

    internal double WeldTol
    {
      get { return m_weldDegreeTol; }
      set { m_weldDegreeTol = value; }
    }
    public override Kind ModKind { get { return Kind.MirrorMesh; } }

    public static Modifier Create(Guid id) { return new MirrorMeshMod(id); }

    /// <summary>
    /// Values are distinct powers of two, so they can be combined with | and tested with &amp;.
    /// </summary>
    public const int DirectionX = 1;
    public const int DirectionY = 2;
    public const int DirectionZ = 4;
    /// <summary>
    /// These keys are written by Write and looked up by Read, so renaming one leaves data saved
    /// under the old key unread and the current default in place.
    /// </summary>
    const string CutAxisKey = "mirror.cutaxis";
    const string MirrorAxisKey = "mirror.mirroraxis";
    const string MergeToleranceKey = "mirror.mergetol";
    const string WeldKey = "mirror.weld";
    const string WeldToleranceKey = "mirror.weldtol";

    /// <summary>
    /// Used by Create to bind the modifier to its owning object's id; the public constructor leaves
    /// the owner as Guid.Empty.
    /// </summary>
    MirrorMeshMod(Guid id)
      : base("Mirror", id)
    {
    }

    public MirrorMeshMod(): base("Mirror", Guid.Empty)
    {
    }

    /// <summary>
    /// True only when other lies completely inside big on all three axes, with the bounds
    /// inclusive; boxes that are disjoint or only partly overlap give false.
    /// </summary>
    bool BoxContains(BoundingBox big, BoundingBox other)
    {
      if (other.Max.X < big.Min.X || other.Min.X > big.Max.X ||
        other.Max.Y < big.Min.Y || other.Min.Y > big.Max.Y ||
        other.Max.Z < big.Min.Z || other.Min.Z > big.Max.Z)
        return false;

      if (other.Min.X >= big.Min.X && other.Max.X <= big.Max.X &&
        other.Min.Y >= big.Min.Y && other.Max.Y <= big.Max.Y &&
        other.Min.Z >= big.Min.Z && other.Max.Z <= big.Max.Z)
        return true;

      return false;
    }

    /// <summary>
    /// Both meshes are passed by ref and replaced with new meshes built from the pieces that
    /// survive.
    /// </summary>
    void MergeMeshes(ref Mesh result, ref Mesh mirrored,
      BoundingBox originalCutBox, BoundingBox mirroredCutBox)
    {
      /*Cutting to box can't work if the mesh gets appended
      * We'll have to make boxes on the fly, split both pieces and then
      * go through mesh patchs and remove the ones that are in the boxes
      */
      Mesh origBox = Mesh.CreateFromBox(originalCutBox, 1, 1, 1);
      Mesh mirrBox = Mesh.CreateFromBox(mirroredCutBox, 1, 1, 1);
      // The split uses the cut boxes before inflation; inflation below affects only the inside
      // test.
      Mesh[] origList = Mesh.CreateBooleanSplit(new Mesh[] { result }, new Mesh[] { origBox });
      Mesh[] mirrList = Mesh.CreateBooleanSplit(new Mesh[] { mirrored }, new Mesh[] { mirrBox });

      // With a tolerance of 0.1, a piece whose bounds pass a cut-box face by 0.05 still counts as
      // inside and is dropped.
      originalCutBox.Inflate(m_mergeTolerance);
      mirroredCutBox.Inflate(m_mergeTolerance);

      // Each split result is broken up by MeshUtils.ExplodeMesh, and a piece is kept unless its
      // whole bounding box is inside the inflated cut box.
      result = new Mesh();
      foreach (Mesh m in origList)
      {
        Mesh[] patchs = MeshUtils.ExplodeMesh(m);
        foreach (Mesh patch in patchs)
        {
          BoundingBox pBox = patch.GetBoundingBox(true);
          if (!BoxContains(originalCutBox, pBox))
            result.Append(patch);
        }
      }
      mirrored = new Mesh();
      foreach (Mesh m in mirrList)
      {
        Mesh[] patchs = MeshUtils.ExplodeMesh(m);
        foreach (Mesh patch in patchs)
        {
          BoundingBox pBox = patch.GetBoundingBox(true);
          if (!BoxContains(mirroredCutBox, pBox))
            mirrored.Append(patch);
        }
      }
    }

    /// <summary>
    /// Works on a copy, so the input mesh stays unchanged. The mirror transform reverses face
    /// winding, and Flip turns the normals and faces back so the copy faces outward like the
    /// original.
    /// </summary>
    private Mesh MirrorMesh(Mesh result, Plane mirrPlane)
    {
      Mesh result2 = result.DuplicateMesh();
      result2.Transform(Transform.Mirror(mirrPlane));
      result2.Flip(true, true, true);
      return result2;
    }

    /// <summary>
    /// Returns result with the mirrored copy appended. When trimming applies, result is first
    /// replaced by its trimmed pieces.
    /// </summary>
    Mesh MirrorAndCut(Mesh result, int coordIdx, int direction, Plane cutPlane)
    {
      Mesh mirrored = MirrorMesh(result, cutPlane);

      BoundingBox originalBox = result.GetBoundingBox(true);
      BoundingBox mirroredBox = mirrored.GetBoundingBox(true);
      // Trimming runs only when this axis is also set in the cut mask; otherwise the two copies
      // are appended untouched and may overlap.
      if ((m_cutAxis & direction) != 0)
      {
        //This is the Blender trick. Cut one size if sign changes between them chop off 
        //the surplus
        if (Math.Sign(originalBox.Min[coordIdx]) != Math.Sign(originalBox.Max[coordIdx]))
        {
          originalBox.Inflate(InflatingAmout);
          mirroredBox.Inflate(InflatingAmout);

          BoundingBox origCutBox = originalBox;
          BoundingBox mirrCutBox = mirroredBox;

          // The side that reaches further from the plane is kept. For X from -2 to 5, inflation
          // gives -5 to 8, and the else branch sets the original cut box to X -5..0, removing its
          // negative side. The mirrored copy spans -5 to 2, inflates to -8 to 5, and its cut box
          // becomes 0..5, removing its positive side.
          if (Math.Abs(originalBox.Min[coordIdx]) > Math.Abs(originalBox.Max[coordIdx]))
          {
            Point3d origMin = origCutBox.Min;
            origMin[coordIdx] = 0.0;
            origCutBox.Min = origMin;

            Point3d mirrMax = mirrCutBox.Max;
            mirrMax[coordIdx] = 0.0;
            mirrCutBox.Max = mirrMax;
          }
          else
          {
            Point3d origMax = origCutBox.Max;
            origMax[coordIdx] = 0.0;
            origCutBox.Max = origMax;

            Point3d mirrMin = mirrCutBox.Min;
            mirrMin[coordIdx] = 0.0;
            mirrCutBox.Min = mirrMin;
          }

          MergeMeshes(ref result, ref mirrored, origCutBox, mirrCutBox);
        }
      }
      // After a trim, the two surviving halves meet at the plane without overlapping.
      result.Append(mirrored);
      return result;
    }

    /// <summary>
    /// Each pass mirrors the mesh as it stands after the earlier passes, so setting X and Y gives
    /// four copies.
    /// </summary>
    public override Mesh Apply(RhinoDoc doc, Mesh input)
    {
      Mesh m = input.DuplicateMesh();
      if ((m_mirrorAxis & DirectionX) != 0)
        m = MirrorAndCut(m, 0, DirectionX, Plane.WorldYZ);
      if ((m_mirrorAxis & DirectionY) != 0)
        m = MirrorAndCut(m, 1, DirectionY, Plane.WorldZX);
      if ((m_mirrorAxis & DirectionZ) != 0)
        m = MirrorAndCut(m, 2, DirectionZ, Plane.WorldXY);

      if (m_weld)
      {
        // Compact runs before Weld so that unused vertices and invalid faces are removed first.
        // For example, 40 degrees is about 0.698 radians.
        m.Compact();
        m.Weld(RhinoMath.ToRadians(m_weldDegreeTol));
      }
      return m;
    }

    /// <summary>
    /// Sets or clears the given bit without touching the others. For example, with the mask at 1,
    /// SetMirror(true, DirectionZ) makes it 5, and then SetMirror(false, DirectionX) makes it 4.
    /// </summary>
    internal void SetMirror(bool mirror, int flag)
    {
      if (mirror)
        m_mirrorAxis |= flag;
      else
        m_mirrorAxis &= (~flag);
    }

    internal void SetCutDirection(bool cut, int flag)
    {
      if (cut)
        m_cutAxis |= flag;
      else
        m_cutAxis &= (~flag);
    }

    /// <summary>
    /// Applies the same BeginEdit, change, Refresh order as the other UI edits.
    /// </summary>
    void SetMirrorAndRefresh(RhinoDoc doc, bool mirror, int flag)
    {
      BeginEdit(doc);
      SetMirror(mirror, flag);
      Refresh();
    }

    void SetCutDirectionAndRefresh(RhinoDoc doc, bool cut, int flag)
    {
      BeginEdit(doc);
      SetCutDirection(cut, flag);
      Refresh();
    }

    public override Control GetUiControl(RhinoDoc doc)
    {
      // Each toggle starts from the matching bit of the current mask and routes its changes
      // through the refresh helpers, so the model and the display stay in step.
      var m_xMirrorCheck = new ToggleButton {
        Text = "X", Checked = (m_mirrorAxis & DirectionX) != 0 };
      m_xMirrorCheck.CheckedChanged += (s, e) => {
        SetMirrorAndRefresh(doc, m_xMirrorCheck.Checked, DirectionX); };

      var m_yMirrorCheck = new ToggleButton {
        Text = "Y", Checked = (m_mirrorAxis & DirectionY) != 0 };
      m_yMirrorCheck.CheckedChanged += (s, e) => {
        SetMirrorAndRefresh(doc, m_yMirrorCheck.Checked, DirectionY); };

      var m_zMirrorCheck = new ToggleButton {
        Text = "Z", Checked = (m_mirrorAxis & DirectionZ) != 0 };
      m_zMirrorCheck.CheckedChanged += (s, e) => {
        SetMirrorAndRefresh(doc, m_zMirrorCheck.Checked, DirectionZ); };

      var m_xCutCheck = new ToggleButton {
        Text = "X", Checked = (m_cutAxis & DirectionX) != 0 };
      m_xCutCheck.CheckedChanged += (s, e) => {
        SetCutDirectionAndRefresh(doc, m_xCutCheck.Checked, DirectionX); };

      var m_yCutCheck = new ToggleButton {
        Text = "Y", Checked = (m_cutAxis & DirectionY) != 0 };
      m_yCutCheck.CheckedChanged += (s, e) => {
        SetCutDirectionAndRefresh(doc, m_yCutCheck.Checked, DirectionY); };

      var m_zCutCheck = new ToggleButton {
        Text = "Z", Checked = (m_cutAxis & DirectionZ) != 0 };
      m_zCutCheck.CheckedChanged += (s, e) => {
        SetCutDirectionAndRefresh(doc, m_zCutCheck.Checked, DirectionZ); };

      var mergeTol = new NumericStepper {
        Value = m_mergeTolerance, DecimalPlaces = 3, MinValue = 0.0001 };
      mergeTol.ValueChanged += (s, e) => { SetMergeTolerance(doc, mergeTol.Value); };

      var useWeld = new ToggleButton { Text = I18n.Tr("Weld"), Checked = m_weld };
      // Limits the weld angle to between 0.5 and 360 degrees.
      var weldToleranceStepper = new NumericStepper
      {
        Value = m_weldDegreeTol,
        DecimalPlaces = 2,
        MinValue = 0.5,
        MaxValue = 360,
      };

      useWeld.CheckedChanged += (s, e) =>
      {
        BeginEdit(doc);
        m_weld = useWeld.Checked;
        Refresh();
      };

      weldToleranceStepper.ValueChanged += (s, e) =>
      {
        BeginEdit(doc);
        m_weldDegreeTol = weldToleranceStepper.Value;
        Refresh();
      };

      var layout = new ModifierLayout();
      layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Mirror axis"),
        new StackLayout { Orientation = Orientation.Horizontal, Spacing = DefaultUiSpacing,
        Items = { new StackLayoutItem(m_xMirrorCheck, true),
                new StackLayoutItem(m_yMirrorCheck, true),
                new StackLayoutItem(m_zMirrorCheck, true)}}));
      layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Cut axis"),
        new StackLayout { Orientation = Orientation.Horizontal, Spacing = DefaultUiSpacing,
          Items = {
          new StackLayoutItem(m_xCutCheck, true),
          new StackLayoutItem(m_yCutCheck, true),
          new StackLayoutItem(m_zCutCheck, true)
        } }));
      layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Merge tolerance"), mergeTol));
      layout.Rows.Add(new TableRow(
        new TableCell(useWeld),
        new TableCell(weldToleranceStepper)));

      return layout;
    }

    public override Modifier Duplicate()
    {
      // base.Duplicate creates a new MirrorMeshMod through ModifierProvider using ModKind and
      // copies the shared fields; the mirror-specific settings are copied here.
      MirrorMeshMod m = base.Duplicate() as MirrorMeshMod;
      m.m_cutAxis = m_cutAxis;
      m.m_mergeTolerance = m_mergeTolerance;
      m.m_mirrorAxis = m_mirrorAxis;
      m.m_weld = m_weld;
      m.m_weldDegreeTol = m_weldDegreeTol;
      return m;
    }

    public override void Read(ArchivableDictionary dict)
    {
      base.Read(dict);
      // Each read falls back to the current field value when its key is missing.
      m_cutAxis = dict.GetInteger(CutAxisKey, m_cutAxis);
      m_mirrorAxis = dict.GetInteger(MirrorAxisKey, m_mirrorAxis);
      m_mergeTolerance = dict.GetDouble(MergeToleranceKey, m_mergeTolerance);
      m_weld = dict.GetBool(WeldKey, m_weld);
      m_weldDegreeTol = dict.GetDouble(WeldToleranceKey, m_weldDegreeTol);
    }

    public override void Write(ArchivableDictionary dict)
    {
      base.Write(dict);
      dict.Set(CutAxisKey, m_cutAxis);
      dict.Set(MirrorAxisKey, m_mirrorAxis);
      dict.Set(MergeToleranceKey, m_mergeTolerance);
      dict.Set(WeldKey, m_weld);
      dict.Set(WeldToleranceKey, m_weldDegreeTol);
    }

    /// <summary>
    /// Listed in ModifierProvider.Descriptors, which supplies the name and description for this
    /// kind.
    /// </summary>
    public static Descriptor ThisDesc = new Descriptor
    {
      Name = I18n.Tr("Mirror"),
      Description = I18n.Tr("Mirror the object you are modelling along some axis"),
      ModKind = Kind.MirrorMesh
    };
  }
}
