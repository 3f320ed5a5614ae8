/*
 * Copies the modifier stack of one object onto other objects. If the source object has no stack,
 * the command stops. A target without a stack gets a duplicate of the source stack added to its
 * user data; a target with a stack receives the source through CopyInto. Each target is then
 * committed and its cached render mesh invalidated.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.Runtime;
using System;
using System.Linq;

namespace GaltaLio
{
  public class ModifierCopyCmd : ExceptionSafeCommand
  {
    public ModifierCopyCmd()
    {
      Instance = this;
    }

    public static ModifierCopyCmd Instance { get; private set; }

    public override string EnglishName => "B_ModifierCopy";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      ModifierStack sourceStack = null;
      using (var getObj = new GetObject())
      {
        getObj.SetCommandPrompt(I18n.Tr("Select object to copy the modifer from"));
        var r = getObj.Get();
        if (r != Rhino.Input.GetResult.Object)
        {
          return Result.Nothing;
        }
        var objRef = getObj.Object(0);
        sourceStack = ModifierStack.Get(objRef.Object());
      }

      if (sourceStack == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Selected object has no modifiers attached"));
        return Result.Failure;
      }

      using (var getObj = new GetObject())
      {
        getObj.SetCommandPrompt(I18n.Tr("Select objects to copy the modifer to"));
        // Preselection is turned off so the targets come from a fresh pick rather than from the
        // source picked just before.
        getObj.DisablePreSelect();
        var r = getObj.GetMultiple(1, 0);
        if (r != Rhino.Input.GetResult.Object)
        {
          return Result.Nothing;
        }

        for (var i = 0; i < getObj.ObjectCount; ++i)
        {
          var objRef = getObj.Object(i);
          var obj = objRef.Object();
          var stack = ModifierStack.Get(obj);
          if (stack == null)
          {
            var newStack = sourceStack.Duplicate();
            obj.Attributes.UserData.Add(newStack);
          }
          else
          {
            sourceStack.CopyInto(stack);
          }
          Modifier.SetOwner(obj);
          obj.CommitChanges();
          // The render mesh provider instance may be absent, hence the null-conditional call.
          ModifierRenderMeshProvider.Instance?.InvalidateCache(obj.Id);
        }
      }
      return Result.Success;
    }
  }
}
