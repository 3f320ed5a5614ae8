/*
 * Applies one object-property change, picked from a command-line option list, to the components
 * that other code has placed in the static Items list and ReferenceItem before the command runs.
 * SafeRun shows the options and waits until one is picked, then hands off to a helper. Visibility
 * and lock state loop over Items directly, and renaming touches only the reference object. The
 * color, linetype and print-color settings pass both ReferenceItem and Items to
 * ObjectPropertiesManager, which does the work. The static selection is emptied on success and on
 * cancel, so each run needs it filled again.
 */
using System.Collections.Generic;

namespace GaltaLio
{
    using Rhino;
    using Rhino.Commands;
    using Rhino.DocObjects;
    using Rhino.Input;
    using Rhino.Input.Custom;
    using Rhino.Geometry;
    using Rhino.Render;
    using Callavo;

    [CommandStyle(Style.ScriptRunner)]
    public class ObjectPropertiesCmd : ExceptionSafeCommand
    {
        public ObjectPropertiesCmd()
        {
            // Each construction overwrites Instance, so it refers to the most recently created
            // command object.
            Instance = this;
        }

        ///<summary>The only instance of the ObjectPropertiesCmd command.</summary>
        public static ObjectPropertiesCmd Instance { get; private set; }

        public override string EnglishName => "B_ObjectProperties";

        /// <summary>
        /// Shared static selection read by SafeRun and its helpers. Items receives the bulk
        /// changes, and ReferenceItem is the rename target and the manager's reference. Both are
        /// reset on success or cancel.
        /// </summary>
        public static List<ModelComponent> Items = new List<ModelComponent>();
        public static ModelComponent ReferenceItem = null;

        /// <summary>
        /// These keys are the option names shown on the command line. ColorSourceKey is also passed
        /// as the property name to SetSourceProperty.
        /// </summary>
        internal const string NameKey = "Name";
        internal const string VisibilityKey       = "Visibility";
        internal const string LockStateKey        = "LockState";
        internal const string ColorKey            = "Color";
        internal const string ColorSourceKey      = "ColorSource";
        internal const string MaterialKey         = "Material";
        internal const string LineTypeSourceKey   = "LineTypeSource";
        internal const string LineTypeKey         = "LineType";
        internal const string PrintColorSourceKey = "PrintColorSource";
        internal const string PrintColorKey       = "PrintColor";
        internal const string PrintWidthKey       = "PrintWidth";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Fails before any prompt only when both are empty. A run with just a ReferenceItem,
            // or just Items, goes on.
            if (ReferenceItem == null && Items.Count == 0)
                return Result.Failure;

            int optsID = -1;
            // Main loop
            using (GetOption go = new GetOption())
            {
                // options
                int iName = go.AddOption(NameKey);
                // The toggles start as Visible and Unlocked. Picking a toggle flips it, so
                // CurrentValue read after Get is the value the user just chose.
                var iBoolVis = new OptionToggle(true, "Hidden", "Visible");
                int iVisibility = go.AddOptionToggle(VisibilityKey, ref iBoolVis);
                var iBoolLock = new OptionToggle(false, "Unlocked", "Locked");
                int iLockState = go.AddOptionToggle(LockStateKey, ref iBoolLock);
                // ColorSource
                int iColorSource = go.AddOptionEnumList<ObjectColorSource>(ColorSourceKey, ObjectColorSource.ColorFromLayer);
                int iColor = go.AddOption(ColorKey);
                // LineTypeSource
                int iLinetypeSource = go.AddOptionEnumList<ObjectLinetypeSource>(LineTypeSourceKey, ObjectLinetypeSource.LinetypeFromLayer);
                int iLineType = go.AddOption(LineTypeKey);
                // Print Color source
                int iPlotColorSource = go.AddOptionEnumList<ObjectPlotColorSource>(PrintColorSourceKey, ObjectPlotColorSource.PlotColorFromLayer);
                int iPrintColor = go.AddOption(PrintColorKey);
                // Print Width
                int iPrintWidth = go.AddOption(PrintWidthKey);

                // Keeps prompting until an option is clicked. Only Cancel leaves early, and any
                // other result just asks again. Exactly one option is handled per run.
                Rhino.Input.GetResult res = go.Get();
                while (res != Rhino.Input.GetResult.Option)
                {
                    if (res == Rhino.Input.GetResult.Cancel)
                    {
                        return Cancel();
                    }
                    res = go.Get();
                }

                optsID = go.OptionIndex();
                // commit stays true for branches that return nothing, so visibility, lock state
                // and any option without a branch here all end in Success.
                bool commit = true;
                if (optsID == iName)
                {
                    commit = SetName(doc);
                }
                else if (optsID == iVisibility)
                {
                    // Set visibility
                    SetVisibility(doc, iBoolVis.CurrentValue);
                }
                else if (optsID == iLockState)
                {
                    // Set lockState
                    SetLockState(doc, iBoolLock.CurrentValue);
                }
                else if (optsID == iColorSource)
                {
                    // Set color source
                    ObjectPropertiesManager.SetInput(ReferenceItem, Items);
                    // Each manager call is preceded by SetInput, so the manager works on the
                    // current static selection.
                    commit = ObjectPropertiesManager.SetSourceProperty(doc, ColorSourceKey, go.GetSelectedEnumValue<ObjectColorSource>());
                }
                else if (optsID == iColor)
                {
                    // Set color
                    commit = SetColor(doc);
                }
                else if (optsID == iLinetypeSource)
                {
                    // Set LineType source
                    ObjectPropertiesManager.SetInput(ReferenceItem, Items);
                    commit = ObjectPropertiesManager.SetSourceProperty(doc, "LinetypeSource", go.GetSelectedEnumValue<ObjectLinetypeSource>());
                }
                else if (optsID == iLineType)
                {
                    // Set LineType
                    commit = SetLineType(doc);
                }
                else if (optsID == iPlotColorSource)
                {
                    // Set Print Color source
                    ObjectPropertiesManager.SetInput(ReferenceItem, Items);
                    commit = ObjectPropertiesManager.SetSourceProperty(doc, "PlotColorSource", go.GetSelectedEnumValue<ObjectPlotColorSource>());
                }
                else if (optsID == iPrintColor)
                {
                    // Set Print Color
                    commit = SetPrintColor(doc);
                }
                // A false result from any helper becomes Cancel, which also clears the selection.
                if (!commit)
                    return Cancel();
            }
            // Resets the static state so the next run does not reuse this selection.
            Items.Clear();
            ReferenceItem = null;
            return Result.Success;
        }

        /// <summary>
        /// Renames only the document object of ReferenceItem, not the rest of Items. Returns false
        /// when there is no reference or the user enters no string; otherwise it returns the result
        /// of CommitChanges.
        /// </summary>
        bool SetName(RhinoDoc doc)
        {
            bool commit = true;
            using (GetString go = new GetString())
            {
                if (ReferenceItem == null)
                    return false;
                go.SetCommandPrompt("Object name");
                if (go.Get() != Rhino.Input.GetResult.String)
                    return false;

                // The name is set on the document's RhinoObject looked up by the component's Id,
                // then committed.
                var obj = doc.Objects.FindId(ReferenceItem.Id);
                obj.Attributes.Name = go.StringResult();
                commit &= obj.CommitChanges();
            }
            return commit;
        }

        /// <summary>
        /// Applies the toggle value to every component in Items. ReferenceItem is changed only if
        /// it is also in Items.
        /// </summary>
        void SetVisibility(RhinoDoc doc, bool vis)
        {
            foreach (var item in Items)
                item.SetVisibility(doc, vis);
        }

        void SetLockState(RhinoDoc doc, bool locked)
        {
            foreach (var item in Items)
                item.SetLockState(doc, locked);
        }

        /// <summary>
        /// Color, linetype and print color share one pattern: pass the selection to
        /// ObjectPropertiesManager, then return its bool so SafeRun can cancel on false.
        /// </summary>
        bool SetColor(RhinoDoc doc)
        {
            ObjectPropertiesManager.SetInput(ReferenceItem, Items);
            return ObjectPropertiesManager.SetColor(doc);
        }

        bool SetLineType(RhinoDoc doc)
        {
            ObjectPropertiesManager.SetInput(ReferenceItem, Items);
            return ObjectPropertiesManager.SetLineType(doc);
        }

        bool SetPrintColor(RhinoDoc doc)
        {
            ObjectPropertiesManager.SetInput(ReferenceItem, Items);
            return ObjectPropertiesManager.SetPrintColor(doc);
        }

        /// <summary>
        /// Canceled method, clears the selection of objects
        /// </summary>
        /// <returns></returns>
        Result Cancel()
        {
            // Clears the same static state as the success path before reporting Cancel.
            Items.Clear();
            ReferenceItem = null;
            return Result.Cancel;
        }
    }
}
