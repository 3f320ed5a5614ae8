/*
 * Defines four Rhino commands that create, edit, re-evaluate and remove the action groups held by
 * a per-document manager. Each run gets the manager and opens an undo record on it before changing
 * anything. It then changes the manager, stores the record with isRedo true and registers it with
 * Rhino's undo, so UndoRedo can replay it and refresh the actions panel. The edit command gathers
 * delegates per action id through Schedule, Execute or AddDelegate, runs them all in one command
 * run, and drops them when the command finishes. Interactive creation relies on CreationKind being
 * set beforehand; a successful run resets it to Invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
	public class ActionCreateCmd : ExceptionSafeCommand
	{
		public ActionCreateCmd()
		{
			// Stores the object Rhino creates in the static Instance, so other code can reach this
			// command.
			Instance = this;
		}

		public static ActionCreateCmd Instance { get; private set; }

		public override string EnglishName => "B_ActionCreate";
		protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/actions/";
		/// <summary>
		/// Set from inside the assembly before an interactive run. While it is Invalid, SafeRun
		/// returns Nothing without touching the manager.
		/// </summary>
		public AbstractAction.Kind CreationKind { get; internal set; }

		protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
		{
			// If the scripted option prompt does not return an option, CreationKind keeps its
			// previous value, usually Invalid, and the next check ends the run with Nothing.
			if(mode == Rhino.Commands.RunMode.Scripted)
			{
				//ask for kind in scripting mode
				SetKind();
			}

			if (CreationKind == AbstractAction.Kind.Invalid) return Result.Nothing;

			//need a record manager because data is stored in manager
			var manager = ActionGroupsManager.Acquire(doc);
			// The record is opened on the manager before the action is added, and Store is called
			// only after the changes. Both states must therefore bracket every change that undo is
			// meant to cover.
			var record = Callavo.UndoRedoManager.CreateRecord(manager);
			var action = ActionsProvider.Create(CreationKind);
			// A failed initialization adds nothing and registers no undo, and CreationKind keeps
			// its value for the next run.
			if (!action.Initialize(doc, mode)) return Result.Failure;

			manager.ActionGroups.Add(action);
			manager.RegisterAccessories(action);
			record.Store(isRedo: true);

			RegisterUndo(doc, "Undo action creation", record);

			CreationKind = AbstractAction.Kind.Invalid;//prepare for next command run
			return Result.Success;
		}

		protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
		{
			base.UndoRedo(isRedo, doc, tag);
			// The tag is the record passed to RegisterUndo. Any other tag skips the replay and the
			// panel refresh after the base call.
			var record = tag as Callavo.UndoRedoManager.Record;
			if(record == null) return;
			if(isRedo) record.Redo(); else record.Undo();
			ActionGroupsPanel.UpdatePanel(doc);
		}

		bool SetKind()
		{
			//ask user for kind of action in scripting mode
			using (GetOption get = new GetOption())
			{
				// All values of the Kind enum are listed, with Remap as the default.
				get.AddOptionEnumList("Kind", AbstractAction.Kind.Remap);
				if (get.Get() != GetResult.Option) return false;
				CreationKind = get.GetSelectedEnumValue<AbstractAction.Kind>();
				return true;
			}
		}
	}//cmd create

	[CommandStyle(Style.Hidden)]
	public class ActionEditCmd : ExceptionSafeCommand
	{
		/// <summary>
		/// Nothing runs here. The delegate waits in Operations until the edit command next runs,
		/// for example through Flush or Execute.
		/// </summary>
		public static void Schedule(AbstractAction action, EditDelegate del)
		{
			//just add delegate, running the command will delay execution until end of command
			Instance.AddDelegate(action, del);
		}

		public static void Execute(AbstractAction action, EditDelegate del)
		{
			Instance.AddDelegate(action, del);
			// Runs the hidden command by its English name with a leading underscore, so SafeRun
			// invokes this delegate together with any others already queued.
			Rhino.RhinoApp.RunScript("_" + Instance.EnglishName, true);
		}

		public static void Flush()
		{
			//we rely on the delegate container to complete changes
			Rhino.RhinoApp.RunScript("_" + Instance.EnglishName, true);
		}

		/// <summary>
		/// Delegates are grouped by action Id in the order they arrive. Two edits to the same
		/// action share one container, so that action is reapplied once per run.
		/// </summary>
		public void AddDelegate(AbstractAction action, EditDelegate del)
		{
			EditDelegatesContainer con;
			if (Operations.TryGetValue(action.Id, out con))
			{
				con.Delegates.Add(del);
			}
			else 
			{
				Operations[action.Id] = new EditDelegatesContainer { Action = action, Delegates = new List<EditDelegate> { del } };
			}
		}

		private class EditDelegatesContainer
		{
			public void Invoke()
			{
				foreach (var del in Delegates)
				{
					del.Invoke();
				}
			}
			public AbstractAction Action;
			public List<EditDelegate> Delegates = new List<EditDelegate>();
		}

		/// <summary>
		/// Pending edits keyed by action Id. AddDelegate fills it, SafeRun runs it, and
		/// OnCommandFinish empties it.
		/// </summary>
		Dictionary<Guid, EditDelegatesContainer> Operations = new Dictionary<Guid, EditDelegatesContainer>();

		public ActionEditCmd()
		{
			Instance = this;
		}

		public static ActionEditCmd Instance { get; private set; }

		public override string EnglishName => "B_ActionEdit";
		protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/actions/";

		protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
		{
			//need a record manager because data is stored in manager
			var manager = ActionGroupsManager.Acquire(doc);
			var record = Callavo.UndoRedoManager.CreateRecord(manager);

			if (mode == RunMode.Scripted)
			{
				AbstractAction action = GetActionToEdit(manager);
				if (action == null) return Result.Failure;

				//since we will add objects manually the eval remap mapping will not know it on first pass
				EditDelegate del = CreateAddObjectsDelegate(doc, manager, action);
				AddDelegate(action, del);
			}

			// For each queued action, its delegates run first. The manager then reapplies actions
			// to the objects linked to that action, and accessories are registered last.
			// Containers whose Action is null are skipped.
			foreach (var oper in Operations)
			{
				var con = oper.Value;
				if(con.Action != null)
				{
					con.Invoke();
					manager.ApplyActions(doc, new HashSet<ActionObject>(con.Action.Links.Keys));
					manager.RegisterAccessories(con.Action);
				}
			}

			record.Store(isRedo: true);
			ActionGroupsPanel.UpdatePanel(doc);
			RegisterUndo(doc, "Undo action edit", record);
			return Result.Success;
		}

		AbstractAction GetActionToEdit(ActionGroupsManager manager)
		{
			//ask user for index in scripting mode
			//don't write commandline prompts from commands
			int intindex = 0;
			using (GetOption get = new GetOption())
			{
				OptionInteger index = new OptionInteger(0);
				get.AddOptionInteger("Index", ref index);
				get.Get();
				intindex = index.CurrentValue;
			}

			// With 3 groups, indexes 0 to 2 are valid; 3 or -1 return null and the command fails.
			if (intindex < 0 || manager.ActionGroups.Count <= intindex) return null;
			return manager.ActionGroups[intindex];
		}

		EditDelegate CreateAddObjectsDelegate(RhinoDoc doc, ActionGroupsManager actionManager, AbstractAction action)
		{
			List<Guid> objs;
			// The objects are picked now, while the command prompts. The returned closure only
			// assigns them later, inside the SafeRun loop.
			action.PickObjectsToAssign(doc, out objs, RunMode.Scripted);
			EditDelegate toSchedule = () =>
			{
				foreach (var objId in objs)
				{
					actionManager.AssignObjectToAction(objId, action);
				}
			};
			return toSchedule;
		}

		protected override void OnCommandFinish(RhinoDoc doc)
		{
			// Emptying the queue here keeps delegates from one run from being replayed in the next
			// run.
			Operations.Clear();
		}

		protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
		{
			base.UndoRedo(isRedo, doc, tag);
			var record = tag as Callavo.UndoRedoManager.Record;
			if (record == null) return;
			if (isRedo) record.Redo(); else record.Undo();
			ActionGroupsPanel.UpdatePanel(doc);
		}

	}

	public class ActionRefreshAllCmd : ExceptionSafeCommand
	{
		public ActionRefreshAllCmd()
		{
			Instance = this;
		}

		public static ActionRefreshAllCmd Instance { get; private set; }

		public override string EnglishName => "B_ActionRefreshAll";

		protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
		{
			//need a record manager because data is stored in manager
			var manager = ActionGroupsManager.Acquire(doc);
			var record = Callavo.UndoRedoManager.CreateRecord(manager);

			// All actions are re-evaluated under one record, so a single undo reverts the whole
			// refresh.
			manager.ReevaluateAllActions(doc);

			record.Store(isRedo: true);
			ActionGroupsPanel.UpdatePanel(doc);
			RegisterUndo(doc, "Undo action refresh", record);
			return Result.Success;
		}

		protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
		{
			base.UndoRedo(isRedo, doc, tag);
			var record = tag as Callavo.UndoRedoManager.Record;
			if (record == null) return;
			if (isRedo) record.Redo(); else record.Undo();
			ActionGroupsPanel.UpdatePanel(doc);
		}

	}


	public class ActionRemoveCmd : ExceptionSafeCommand
	{
		public ActionRemoveCmd()
		{
			Instance = this;
		}

		public static ActionRemoveCmd Instance { get; private set; }
		public override string EnglishName => "B_ActionRemove";
		protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/actions/";

		protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
		{
			//need a record manager because data is stored in manager
			var manager = ActionGroupsManager.Acquire(doc);
			var record = Callavo.UndoRedoManager.CreateRecord(manager);

			// An index of -1 means remove every group. With 4 groups, -1 to 3 are accepted, while
			// 4 or -2 fail.
			int index = 0;
			using (GetInteger get = new GetInteger())
			{
				get.SetCommandPrompt(Callavo.I18n.Tr("Please select the action index"));
				GetResult res = get.Get();
				// Any non-number answer cancels before the manager changes and registers no undo.
				if (res != GetResult.Number) return Result.Cancel;
				index = get.Number();
			}
			if (index >= manager.ActionGroups.Count || index < -1) return Result.Failure;
			if (index == -1)
			{
				manager.ActionGroups.Clear();
			}
			else 
			{
				manager.ActionGroups.RemoveAt(index);
			}

			record.Store(isRedo: true);
			RegisterUndo(doc, "Undo action deletion", record);
			return Result.Success;
		}

		protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
		{
			base.UndoRedo(isRedo, doc, tag);
			var record = tag as Callavo.UndoRedoManager.Record;
			if (record == null) return;
			if (isRedo) record.Redo(); else record.Undo();
			ActionGroupsPanel.UpdatePanel(doc);
		}
	}//cmd remove
}//ns
