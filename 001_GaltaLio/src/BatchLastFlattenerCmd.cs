/*
 * Shows the batch last-flattening dialog semi-modally, with no mesh and with the shoe side last
 * stored by the flatten-last command under that command's key. When the dialog closes, its
 * settings are written back and its preview is disposed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("db19006c-8d95-44e0-8b1c-85b00f7420ea")]
  public class BatchLastFlattenerCmd : ExceptionSafeCommand
  {
    public BatchLastFlattenerCmd()
    {
      Instance = this;
    }

    public static BatchLastFlattenerCmd Instance { get; private set; }

    public override string EnglishName => "B_BatchLastFlattener";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var shoeSide = Settings.GetBool(DetlefsFlattenLastCmd.Instance.RightLeftKey, true);
      
      var dlg = new BatchLastFlattenerDialog(doc, null, shoeSide, Settings);
      
      dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow);

      // This runs only after ShowSemiModal has returned, so the dialog's choices are stored once
      // the user has finished with it.
      dlg.WriteSettings(Settings);
      dlg.DisposePreview();

      return Result.Success;
    }
  }
}
