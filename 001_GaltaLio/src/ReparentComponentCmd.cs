/*
 * A hidden command that applies queued parent changes to model components. Callers add (item, new
 * parent) pairs to the static ToReparent list and then run the command, which moves each item in
 * list order and empties the queue.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
  [CommandStyle(Style.Hidden)]
  public class ReparentComponentCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// A shared queue: Item1 is the component to move, and Item2 is its new parent, which may be
    /// null.
    /// </summary>
    public static List<Tuple<ModelComponent, ModelComponent>> ToReparent = new List<Tuple<ModelComponent, ModelComponent>>();

    public ReparentComponentCmd()
    {
      Instance = this;
    }

    public static ReparentComponentCmd Instance
    {
      get;
      private set;
    }

    public override string EnglishName
    {
      get { return "B_ReparentComponent"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      foreach (var typeAndParent in ToReparent)
      {
        MoveToNewParent(typeAndParent.Item1, typeAndParent.Item2);
      }

      // The queue is cleared after every pair has been applied, so no pair is applied again on the
      // next run.
      ToReparent.Clear();

      return Result.Success;
    }

    internal void MoveToNewParent(ModelComponent draggedItem, ModelComponent targetItem)
    {
      // Note: even if dragging onto itself, no-op. This too-grained operation
      // could become annoying to use.
      if (targetItem != null && targetItem.Id == draggedItem.Id)
        return;

      draggedItem.ChangeParent(targetItem);

    }
  }
}
