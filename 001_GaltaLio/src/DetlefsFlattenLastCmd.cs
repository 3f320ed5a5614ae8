/*
 * Asks for a last mesh, with a right/left shoe-side toggle whose value is stored in the settings.
 * The mesh must pass the shoe-last position check. It is then flattened through a semi-modal
 * dialog, whose settings are saved and whose preview is disposed once it closes.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Runtime.Serialization.Json;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("9091c3e9-adce-44f1-9f99-153262d45ce0")]
  public class DetlefsFlattenLastCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// The batch flattener reads its default shoe side through this key.
    /// </summary>
    public readonly string RightLeftKey = "isrightshoe";

    public DetlefsFlattenLastCmd()
    {
      Instance = this;
    }

    public static DetlefsFlattenLastCmd Instance { get; private set; }

    public override string EnglishName => "B_FlattenLast";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      ObjRef lastRef = null;

      OptionToggle rightLeft = new OptionToggle(Settings.GetBool(RightLeftKey, true), "Right", "Left");
      using (GetObject go = new GetObject())
      {
        go.SetCommandPrompt(I18n.Tr("Get last mesh"));
        // Only a mesh pick ends the prompt. Cancelling returns Nothing without touching the
        // settings.
        go.AcceptNothing(false);
        go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
        go.AddOptionToggle("ShoeSide", ref rightLeft);
        Rhino.Input.GetResult getResult = go.Get();
        while (getResult == Rhino.Input.GetResult.Option)
        {
          getResult = go.Get();
          continue;
        }

        if (getResult != Rhino.Input.GetResult.Object)
          return Result.Nothing;

        lastRef = go.Object(0);
      }
      // The side is saved before the mesh is validated, so it persists even if a later check
      // fails.
      Settings.SetBool(RightLeftKey, rightLeft.CurrentValue);

      var lastMesh = lastRef.Mesh();
      if (lastMesh == null)
        return Result.Failure;

      // A last in the wrong position prints the library's message and ends with Nothing rather
      // than Failure.
      if (!Callavo.GradingUtils.CheckShoeLastPosition(lastMesh))
      {
        RhinoApp.WriteLine(Callavo.GradingUtils.WrongInputString);
        return Result.Nothing;
      }
      
        var dlg = new LastFlattenerDialog(doc, lastMesh, rightLeft.CurrentValue, Settings);
      
      dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow);

      dlg.WriteSettings(Settings);
      dlg.DisposePreview();

      return Result.Success;
    }
  }
}
