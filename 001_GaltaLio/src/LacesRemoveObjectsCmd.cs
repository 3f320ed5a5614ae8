/*
 * Removes the laces held as current by the document's laces manager and redraws the views. The
 * command reports success even when nothing is current.
 */
using Rhino;
using Rhino.Commands;
using System;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("9cc143bd-ada8-4584-8c2f-f29ed0fe53d8")]
  public class LacesRemoveObjectsCmd : Command
  {
    public LacesRemoveObjectsCmd()
    {
      Instance = this;
    }

    ///<summary>The only instance of the LacesRemoveObjectsCmd command.</summary>
    public static LacesRemoveObjectsCmd Instance { get; private set; }

    public override string EnglishName => "B_LacesRemoveObjects";
    protected override string CommandContextHelpUrl => "https://help.example/bxrdocs/utils/#b_lacesremoveobjects";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var manager = Callavo.LacesManager.AcquireFromDoc(doc);
      var cur = manager.Current;
      // The views are redrawn only when something was removed.
      if (cur != null)
      {
        manager.RemoveLaces(doc, cur);
        doc.Views.Redraw();
      }
      return Result.Success;
    }
  }
}
