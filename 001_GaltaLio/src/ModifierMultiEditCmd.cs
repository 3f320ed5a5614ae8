/*
 * Applies one modifier operation to many objects at once and records it for undo. The user picks
 * an operation first and then the objects. Each object with a non-empty modifier stack is edited
 * between BeginEdit and EndEdit. Its geometry is replaced, or for CopyResult a baked copy is added
 * instead. The edit records are registered as one undo step, which UndoRedo replays.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using static Callavo.UndoRedoManager;

namespace GaltaLio
{
  public class ModifierMultiEditCmd : ExceptionSafeCommand
  {
    public ModifierMultiEditCmd()
    {
      Instance = this;
    }

    public static ModifierMultiEditCmd Instance { get; private set; }

    public override string EnglishName => "B_ModifierMultiEdit";

    protected override string CommandContextHelpUrl => "https://help.example/docs/modifiers/#modifiers-on-multiple-objects";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var op = ModifierMultiObjOps.BakeAll;
      using (var getOp = new GetOption())
      {
        getOp.SetCommandPrompt(I18n.Tr("Select operation to do"));
        var bakeOp = getOp.AddOption(I18n.RhinoTr("BakeAll"));
        var copyOp = getOp.AddOption(I18n.RhinoTr("CopyResult"));
        var removeOp = getOp.AddOption(I18n.RhinoTr("RemoveAll"));
        var showOp = getOp.AddOption(I18n.RhinoTr("Show"));
        var hideOp = getOp.AddOption(I18n.RhinoTr("Hide"));
        getOp.AcceptNothing(true);
        var r = getOp.Get();
        // Only choosing an option leaves this loop. Enter, which is accepted as nothing, simply
        // asks again, and Cancel ends the command.
        for (; r != Rhino.Input.GetResult.Option; r = getOp.Get())
        {
          if (r == Rhino.Input.GetResult.Cancel)
          {
            return Result.Cancel;
          }
        }
        if (getOp.OptionIndex() == bakeOp)
        {
          op = ModifierMultiObjOps.BakeAll;
        }
        else if (getOp.OptionIndex() == copyOp)
        {
          op = ModifierMultiObjOps.CopyAndBakeAll;
        }
        else if (getOp.OptionIndex() == removeOp)
        {
          op = ModifierMultiObjOps.RemoveAll;
        }
        else if (getOp.OptionIndex() == showOp)
        {
          op = ModifierMultiObjOps.Activate;
        }
        else
        {
          op = ModifierMultiObjOps.Deactivate;
        }
      }

      ObjRef[] objRefs;
      using (var getObj = new GetObject())
      {
        getObj.AcceptNothing(true);
        var r = getObj.GetMultiple(1, 0);
        if (r != Rhino.Input.GetResult.Object)
        {
          return Result.Cancel;
        }
        objRefs = getObj.Objects();
      }

      var recs = new List<Record>();
      foreach (var objRef in objRefs)
      {
        var obj = objRef.Object();
        var stack = ModifierStack.Get(obj);
        // Objects without modifiers are skipped and add no undo record.
        if (stack == null || stack.Modifiers.Count == 0)
        {
          continue;
        }

        stack.BeginEdit();
        var curGeom = obj.Geometry;

        // For RemoveAll, Show and Hide, curGeom stays the object's own geometry. The Replace below
        // therefore writes that geometry back, while the stack change is committed.
        switch (op)
        {
          case ModifierMultiObjOps.BakeAll:
            curGeom = stack.BuildRenderMesh(doc, curGeom, true);
            stack.Modifiers.Clear();
            break;
          case ModifierMultiObjOps.CopyAndBakeAll:
            curGeom = stack.BuildRenderMesh(doc, curGeom, true);
            break;
          case ModifierMultiObjOps.RemoveAll:
            stack.Modifiers.Clear();
            break;
          case ModifierMultiObjOps.Activate:
            stack.SetVisibility(true);
            break;
          case ModifierMultiObjOps.Deactivate:
            stack.SetVisibility(false);
            break;
          default:
            break;
        }

        obj.CommitChanges();
        if (op == ModifierMultiObjOps.CopyAndBakeAll)
        {
          // The baked copy goes on the current layer, using attributes whose modifier stack has
          // been emptied. The source object keeps its modifiers.
          var att = obj.Attributes.Duplicate();
          var newStack = att.UserData.Find(ModifierStack.Type) as ModifierStack;
          newStack.Modifiers.Clear();
          att.LayerIndex = doc.Layers.CurrentLayerIndex;
          doc.Objects.Add(curGeom, att);
        }
        else
        {
          var r = doc.Objects.Replace(obj.Id, curGeom, false);
        }

        // EndEdit closes the edit opened by BeginEdit and returns the record that undo and redo
        // replay for this object.
        var rec = stack.EndEdit();
        recs.Add(rec);
      }

      RegisterUndo(doc, "Undo modifier action on multiple objects", Tuple.Create(recs));

      return Result.Success;
    }

    /// <summary>
    /// The tag is the tuple registered in SafeRun. After the base handling, every record is redone
    /// or undone in list order.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      base.UndoRedo(isRedo, doc, tag);
      var tuple = tag as Tuple<List<Record>>;
      var recs = tuple.Item1;
      if (isRedo)
      {
        foreach (var r in recs)
        {
          r.Redo();
        }
      }
      else
      {
        foreach (var r in recs)
        {
          r.Undo();
        }
      }
    }
  }
}
