using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using static Callavo.UndoRedoManager;
using System;
using Eto.Forms;
using GaltaLio.UX;
using System.IO.Compression;
using Eto.Drawing;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.DocObjects;

namespace GaltaLio
{
  public struct ModifierCommand
  {
    public ModifierOps Operation;
    public Guid ObjectId;
    public Modifier.Kind Kind;
    public int Index;
    public string TextureFilename;

    /// <summary>
    /// Queues this action without running the command. Flush later runs everything queued.
    /// </summary>
    public void Schedule()
    {
      ModifierUtilCmd.Instance.AddAction(this);
    }

    public void Execute()
    {
      ModifierUtilCmd.Instance.AddAction(this);
      // Running the command by its English name with a leading underscore makes it resolve the
      // same way in any interface language; the '-' runs it scripted, so it takes the queued
      // actions instead of prompting for an object and an operation.
      RhinoApp.RunScript("-_" + ModifierUtilCmd.Instance.EnglishName, true);
    }

    public static void Flush()
    {
      RhinoApp.RunScript("-_" + ModifierUtilCmd.Instance.EnglishName, true);
    }
  }
}
