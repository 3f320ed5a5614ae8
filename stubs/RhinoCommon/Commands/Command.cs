// Stand-in for RhinoCommon (Rhino can't be had here): commands and their registry, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0fffffff }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Command command, RhinoDoc doc, Result result) { m_command = command; Document = doc; CommandResult = result; }
        readonly Command m_command;
        public Guid CommandId => m_command?.Id ?? Guid.Empty;
        public Result CommandResult { get; }
        public RhinoDoc Document { get; }
    }

    public abstract partial class Command
    {
        static readonly Dictionary<string, Command> s_registry = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        static readonly Stack<Command> s_running = new Stack<Command>();
        PersistentSettings m_settings;

        protected Command() { }

        public abstract string EnglishName { get; }
        /// <summary>The class's Guid attribute; without one, an id made from the class name (the same in every run).</summary>
        public virtual Guid Id => TypeId(GetType());
        public PersistentSettings Settings => m_settings ?? (m_settings = new PersistentSettings());
        protected virtual string CommandContextHelpUrl => null;
        internal Style Styles => GetType().GetCustomAttributes(typeof(CommandStyleAttribute), true).OfType<CommandStyleAttribute>().FirstOrDefault()?.Styles ?? Style.None;
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>Called when an object made with a history record of this command needs updating (the document area calls CallReplayHistory).</summary>
        protected virtual bool ReplayHistory(Rhino.DocObjects.ReplayHistoryData replayData) => false;
        internal bool CallReplayHistory(Rhino.DocObjects.ReplayHistoryData replayData) => ReplayHistory(replayData);

        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        /// <summary>True while a command runs (RunScript sets it).</summary>
        public static bool InCommand() => s_running.Count > 0;
        /// <summary>The innermost running command, or null.</summary>
        internal static Command Running => s_running.Count > 0 ? s_running.Peek() : null;

        internal static Guid TypeId(Type type)
        {
            var attr = type.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false).OfType<System.Runtime.InteropServices.GuidAttribute>().FirstOrDefault();
            if (attr != null && Guid.TryParse(attr.Value, out var id)) return id;
            using (var md5 = System.Security.Cryptography.MD5.Create()) return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(type.FullName)));
        }

        /// <summary>Adds a command to the registry under its English name (a later command of the same name replaces it).</summary>
        internal static void Register(Command command)
        {
            if (command == null || string.IsNullOrEmpty(command.EnglishName)) return;
            s_registry[command.EnglishName] = command;
        }
        internal static void Unregister(Command command)
        {
            if (command != null && command.EnglishName != null && Find(command.EnglishName) == command) s_registry.Remove(command.EnglishName);
        }
        internal static Command Find(string englishName) => englishName != null && s_registry.TryGetValue(englishName, out var c) ? c : null;

        /// <summary>Runs the command as Rhino does: BeginCommand, one undo record around RunCommand, EndCommand.</summary>
        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            BeginCommand?.Invoke(this, new CommandEventArgs(this, doc, Result.Nothing));
            s_running.Push(this);
            uint undo = doc != null ? doc.BeginUndoRecord(EnglishName) : 0;
            Result rc;
            try { rc = RunCommand(doc, mode); }
            catch (Exception e) { Console.Error.WriteLine("Command " + EnglishName + " failed: " + e); rc = Result.Failure; }
            finally
            {
                doc?.EndUndoRecord(undo);
                s_running.Pop();
            }
            EndCommand?.Invoke(this, new CommandEventArgs(this, doc, rc));
            return rc;
        }
    }
}
