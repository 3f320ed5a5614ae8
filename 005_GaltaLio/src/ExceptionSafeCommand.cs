/*
 * Base class for Rhino commands. RunCommand refuses to run until the static LicenseInitialized
 * flag is set. It then calls the subclass's SafeRun inside a try block, so any exception is logged
 * and printed instead of escaping, and OnCommandFinish runs either way. RegisterUndo attaches a
 * tag to a custom undo event whose handler passes it to the overridable UndoRedo and then
 * registers itself again. CreateOutputAttributes builds attributes for new objects, naming them
 * from the input's name, OutputName and a suffix.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using System;
using Rhino.DocObjects;

namespace GaltaLio
{
    public abstract class ExceptionSafeCommand : Command
    {
        internal static bool LicenseInitialized = false;
        protected abstract Result SafeRun(RhinoDoc doc, RunMode mode);
        virtual protected string OutputName { get { return ""; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (LicenseInitialized == false)
            { 
                Rhino.RhinoApp.WriteLine("No callavo license");
                return Result.UnknownCommand;
            }
            string name = EnglishName;
            Log.Info("Begin _" + name);
            // Stays Nothing when SafeRun throws, so a failed command reports Result.Nothing.
            Result result = Result.Nothing;
            try
            {
                result = SafeRun(doc, mode);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("== Error while running command: " + ex.Message);
                Log.Error("Exception running _" + name + " :" + ex.Message);
                Log.Error(ex.StackTrace);
            }
            finally
            {
                OnCommandFinish(doc);
            }
            Log.Info("End _" + name);
            return result;
        }
        protected void RegisterUndo<T>(RhinoDoc doc, string description, T tag)
        {
            doc.AddCustomUndoEvent(description, PrivateUndoFunc, tag);
        }
        private void PrivateUndoFunc(object sender, Rhino.Commands.CustomUndoEventArgs e)
        {
            RhinoDoc doc = e.Document;
            try
            {
                // Exceptions from UndoRedo are only logged, so the handler still registers itself
                // again afterwards.
                UndoRedo(e.CreatedByRedo, doc, e.Tag);
            }
            catch (Exception ex)
            {
                CallavoNative.LogError(ex.Message);
            }
            // re-register the undo handler so the user can redo the operation
            doc.AddCustomUndoEvent(e.ActionDescription, PrivateUndoFunc, e.Tag);
        }

        virtual protected void UndoRedo(bool isRedo, RhinoDoc doc, object tag) { }
        virtual protected void OnCommandFinish(RhinoDoc doc) { }

        protected ObjectAttributes CreateOutputAttributes(RhinoDoc doc, RhinoObject input=null, string toAppend="")
        {
            ObjectAttributes attr = input == null ? doc.CreateDefaultAttributes() : input.Attributes.Duplicate();
            // For example, an input named "Part" with OutputName "Shell" and toAppend "2" gives
            // "Part_Shell_2". With no input name and no OutputName the result is just "2".
            string name = (input == null || String.IsNullOrEmpty(input.Name)) ? "" : input.Name;
            if (!String.IsNullOrEmpty(OutputName))
            {
                if (!String.IsNullOrEmpty(name))
                    name += "_";
                name += OutputName;
            }
            if (!String.IsNullOrEmpty(toAppend))
            {
                name += String.IsNullOrEmpty(name) ? toAppend : ("_" + toAppend);
            }
            attr.Name = name;
            return attr;
        }
    }
}
