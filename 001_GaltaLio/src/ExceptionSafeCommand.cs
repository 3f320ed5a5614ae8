/*
 * Base class for Rhino commands that wraps each run in license checking, logging and exception
 * handling. RunCommand refuses to run without the static license flag, then calls SafeRun inside
 * try/catch, so an exception becomes a console message and log entries rather than an error
 * leaving the command. OnCommandFinish runs afterwards whether or not SafeRun threw. Helpers
 * register custom undo events that call UndoRedo, and build named attributes for output objects.
 */
using System;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace GaltaLio
{
    public abstract class ExceptionSafeCommand : Command
    {
        // Derived classes override SafeRun(RhinoDoc doc, RunMode mode) instead of 
        // RunCommand(RhinoDoc doc, RunMode mode). 
        // If an exception is thrown, it will be caught and logged without
        // actually exiting.
        protected abstract Result SafeRun(RhinoDoc doc, RunMode mode);

        protected virtual String OutputName => default(String);
        /// <summary>
        /// Static, so it is shared by every derived command; while false, RunCommand returns
        /// UnknownCommand before any logging.
        /// </summary>
        internal static bool LicenseInitialized = false;
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!LicenseInitialized)
            {
                RhinoApp.WriteLine("No callavo license");
                return Result.UnknownCommand;
            }
            string name = this.EnglishName;
            Log.Info("Begin _" + name);
            // If SafeRun throws, result is never assigned, so the command reports Nothing rather
            // than Failure.
            Result result = Result.Nothing;
            try
            {
                result = this.SafeRun(doc, mode);
            }
            catch (Exception exception)
            {
                RhinoApp.WriteLine("== Error while running command: " + exception.Message);
                Log.Error("Exception running _" + name + $" :{exception.Message}");
                Log.Error(exception.StackTrace);
            }
            finally
            {
                // Sits in finally so the cleanup hook runs on both the success path and the
                // exception path.
                this.OnCommandFinish(doc);
            }
            Log.Info("End _" + name);
            return result;
        }

        protected void RegisterUndo<T>(RhinoDoc doc, string description, T tag)
        {
            // The tag is stored with the event and comes back as e.Tag in PrivateUndoFunc, where
            // it is passed on to UndoRedo.
            doc.AddCustomUndoEvent(description, PrivateUndoFunc, tag);
        }

        private void PrivateUndoFunc(Object sender, CustomUndoEventArgs e)
        {
            var doc = e.Document;
            try
            {
                UndoRedo(e.CreatedByRedo, doc, e.Tag);
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so the re-registration below still
                // happens.
                CallavoNative.LogError(exception.Message);
            }
            // Registering the same handler, description and tag again makes the opposite step
            // available: a redo after an undo, or an undo after a redo.
            doc.AddCustomUndoEvent(e.ActionDescription, PrivateUndoFunc, e.Tag);
        }

        // This will be called on both Undo and Redo operations. isRedo is true if the undo operation was
        // created by a redo.
        protected virtual void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            // default no op
        }

        protected virtual void OnCommandFinish(RhinoDoc doc)
        {
            // default no op
        }

        protected ObjectAttributes CreateOutputAttributes(RhinoDoc doc, RhinoObject input = null, string toAppend = "")
        {

            // Copies the input's attributes so layer, color and other settings carry over; with no
            // input, the document defaults are used.
            ObjectAttributes outputAttributes = input == null ? doc.CreateDefaultAttributes() : input.Attributes.Duplicate();

            string newName = input != null && !String.IsNullOrEmpty(input.Name) ? input.Name : "";

            if (!String.IsNullOrEmpty(OutputName))
            {
                if (!String.IsNullOrEmpty(newName))
                {
                    newName += "_";
                }
                newName += OutputName;
            }

            // Example: input named "Part", OutputName "Flat", toAppend "2" gives "Part_Flat_2"; no
            // input, empty OutputName and toAppend "2" gives just "2".
            if (!String.IsNullOrEmpty(toAppend))
            {
                newName += String.IsNullOrEmpty(newName) ? toAppend : "_" + toAppend;
            }
            outputAttributes.Name = newName;
            return outputAttributes;
        }



    }
}
