/*
 * Bakes a displacement texture from a UV-mapped source object onto a set of target objects, then
 * optionally applies it as a displacement modifier. SafeRun loads the last-used size, action,
 * output path and distance from Settings, asks for the source object and then the targets, and
 * asks for a PNG path. It saves the settings only after all three prompts succeed, so a cancelled
 * run leaves the stored values untouched. The chosen source is kept in m_sourceObject between
 * SafeRun and OnCommandFinish, because SafeRun locks it and OnCommandFinish unlocks it.
 */
using Rhino;
using Rhino.Commands;
using Eto.Forms;
using System;
using System.Linq;
using Callavo;
using Rhino.Geometry;
using Rhino.DocObjects.Custom;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Render;
using System.IO;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("2400ae3a-7ab1-454f-8642-7639e7bb7418")]
  public class BakeTextureCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Assigned by the constructor, so Instance returns the most recently constructed command.
    /// </summary>
    static BakeTextureCmd _instance;

    /// <summary>
    /// Settings keys under which the option values persist between runs.
    /// </summary>
    private const string BitmapSizeKey = "baketexture.sizekey";
    private const string ApplyKey = "baketexture.applykey";
    private const string NameKey = "baketexture.namekey";
    private const string DistanceKey = "baketexture.distancekey";

    /// <summary>
    /// Held past SafeRun so that OnCommandFinish can unlock the object that SafeRun locked.
    /// </summary>
    private RhinoObject m_sourceObject;

    public BakeTextureCmd()
    {
      _instance = this;
    }

    /// <summary>The only instance of the BakeTexture command.</summary>
    public static BakeTextureCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "B_BakeTexture"; }
    }

    protected override string CommandContextHelpUrl
    {
      get { return "https://docs.example/utils/b_baketexture"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      int size = Settings.GetInteger(BitmapSizeKey, 1024);
      // The default output file sits next to the saved document. For example, a model saved as
      // shoe.3dm gives shoe_BakeTexture.png in the same folder. An unsaved document gives a bare
      // BakeTexture.png.
      string defaultPath = string.IsNullOrEmpty(doc.Path)
        ? "BakeTexture.png"
        : Path.Combine(Path.GetDirectoryName(doc.Path), Path.GetFileNameWithoutExtension(doc.Path)) + "_BakeTexture.png";
      string texturePath = Settings.GetString(NameKey, defaultPath);
      // Index into actionStrings: 0 does nothing after baking, and 1 applies the texture as a
      // displacement modifier.
      int applyAction = Settings.GetInteger(ApplyKey, 0);
      double distance = Settings.GetDouble(DistanceKey, 10.0);

      var sizeOption = new OptionInteger(size);
      var actionStrings = new[] { I18n.RhinoTr("DoNothing"), I18n.RhinoTr("Apply") };
      var distanceOption = new OptionDouble(distance);

      // Prompt to select source mesh to bake texture to

      using (var go = new GetObject())
      {
        go.SetCommandPrompt(I18n.Tr("Please select original object to bake texture of"));
        go.AddOptionInteger(I18n.RhinoTr("TextureSize"), ref sizeOption);
        int actionOption = go.AddOptionList(I18n.RhinoTr("Action"), actionStrings, applyAction);
        go.AddOptionDouble(I18n.RhinoTr("MaxDistance"), ref distanceOption);
        go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.Mesh;

        var res = go.Get();

        // Each option click re-reads the size and distance, whichever option was clicked. The
        // action index is updated only when the action list itself was clicked.
        while (res == GetResult.Option)
        {
          size = sizeOption.CurrentValue;
          distance = distanceOption.CurrentValue;

          if (go.OptionIndex() == actionOption)
          {
            applyAction = go.Option().CurrentListOptionIndex;
          }

          res = go.Get();
        }

        if (res != GetResult.Object)
          return Result.Nothing;

        m_sourceObject = go.Object(0).Object();
      }

      if (m_sourceObject == null)
        return Result.Nothing;

      // The source must carry UV user data. Without it, the command reports the problem and stops
      // before touching the document.
      var uvData = UvInfoUserData.GetUserData(m_sourceObject);

      if (uvData == null)
      {
        MessageBox.Show(I18n.Tr("Add some UVs mapping to the object to bake texture"), 
          I18n.Tr("Bake texture failed"), MessageBoxType.Information);
        return Result.Failure;
      }

      doc.Objects.UnselectAll();
      // Locking the source keeps it from being picked again as a target. It is unlocked in
      // OnCommandFinish.
      doc.Objects.Lock(m_sourceObject, false);
      doc.Views.Redraw();

      var finalMesh = new Mesh();

      // Prompt to select target meshes

      using (var go = new GetObject())
      {
        // Pre-selection is disabled so that the source object, which is still selected from the
        // first prompt, is not taken as a target.
        go.DisablePreSelect();
        // The same option objects are reused here, so values changed at the first prompt carry
        // over and can be changed again.
        go.AddOptionInteger(I18n.RhinoTr("TextureSize"), ref sizeOption);
        int actionOption = go.AddOptionList(I18n.RhinoTr("Action"), actionStrings, applyAction);
        go.AddOptionDouble(I18n.RhinoTr("MaxDistance"), ref distanceOption);

        go.SetCommandPrompt(I18n.Tr("Please select the target objects"));
        go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.Mesh;

        var res = go.GetMultiple(1, 0);

        while (res == GetResult.Option)
        {
          size = sizeOption.CurrentValue;
          distance = distanceOption.CurrentValue;

          if (go.OptionIndex() == actionOption)
          {
            applyAction = go.Option().CurrentListOptionIndex;
          }

          res = go.GetMultiple(1, 0);
        }

        if (res != GetResult.Object)
          return Result.Nothing;

        // All targets are merged into one mesh. The source is skipped if picked, and any geometry
        // that MeshUtils.ToMesh turns into null is dropped.
        foreach (var objref in go.Objects())
        {
          if (objref.ObjectId == m_sourceObject.Id)
            continue;

          Mesh m = MeshUtils.ToMesh(objref.Geometry());
          if (m != null)
            finalMesh.Append(m);
        }
      }

      string msg = I18n.Tr("Select where to save the texture");
      // Interactive runs use a save dialog seeded with the stored path. Scripted runs read the
      // path as a string, and the stored path is the default.
      if (mode == RunMode.Interactive)
      {
        var dialog = new Rhino.UI.SaveFileDialog();
        dialog.Title = msg;
        dialog.FileName = texturePath;
        dialog.Filter = "PNG files (*.png)|*.png";
        dialog.DefaultExt = "png";

        if (!dialog.ShowSaveDialog())
          return Result.Nothing;

        texturePath = dialog.FileName;
      }
      else
      {
        if (RhinoGet.GetString(msg, true, ref texturePath) != Result.Success)
          return Result.Nothing;
      }

      Settings.SetInteger(BitmapSizeKey, size);
      Settings.SetInteger(ApplyKey, applyAction);
      Settings.SetString(NameKey, texturePath);
      Settings.SetDouble(DistanceKey, distance);

      // The source supplies two meshes: its UV mapping mesh and its plain geometry mesh. Both go
      // to the texture computation together with the merged targets.
      var sourceMesh = UvUtils.GetMappingMesh(m_sourceObject);

      var targetMesh = MeshUtils.ToMesh(m_sourceObject.Geometry);

      // Besides the bitmap, the call returns the displacement amount and baseline, which are used
      // if the modifier is applied.
      var bmp = TextureUtils.GetDisplacementTexture(sourceMesh, targetMesh, finalMesh, size, distance, out double amount, out double baseline);

      if (bmp == null)
        return Result.Failure;

      bmp.Save(texturePath);
      // The saved bitmap is also registered as a document render texture, named after the file, so
      // its Id can be handed to the modifier.
      var docTex = RenderTexture.NewBitmapTexture(bmp, doc);
      docTex.Name = Path.GetFileName(texturePath);
      doc.RenderTextures.Add(docTex);

      if (applyAction == 1)
      {
        AddDisplacementModifier(doc, m_sourceObject, amount, baseline, docTex.Id);
      }

      return Result.Success;
    }

    /// <summary>
    /// Gets the object's modifier stack, creating and attaching one if it is missing, and appends a
    /// displacement modifier set to the given amount, baseline and texture. It then replaces the
    /// object with its own geometry and commits the attribute changes so the document picks up the
    /// new stack.
    /// </summary>
    private void AddDisplacementModifier(RhinoDoc doc, RhinoObject obj, double amount, double baseline, Guid textureId)
    {
      ModifierStack stack = ModifierStack.Get(obj);
      if (stack == null)
      {
        stack = new ModifierStack();
        obj.Attributes.UserData.Add(stack);
      }

      var mod = DisplacementMod.Create(obj.Id) as DisplacementMod;
      mod.Amount = amount;
      mod.Baseline = baseline;
      mod.SetTexture(doc, textureId);

      stack.Modifiers.Add(mod);

      doc.Objects.Replace(obj.Id, obj.Geometry, false);
      obj.CommitChanges();

    }

    /// <summary>
    /// Runs when the command ends, including after an early return, and releases the lock placed on
    /// the source.
    /// </summary>
    protected override void OnCommandFinish(RhinoDoc doc)
    {
      base.OnCommandFinish(doc);

      if (m_sourceObject != null)
        doc.Objects.Unlock(m_sourceObject, false);
    }

  }
}
