// Stand-in for RhinoCommon (Rhino can't be had here): plug-ins and their loading, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
    public enum PlugInLoadTime { AtStartup = 1, WhenNeeded = 2 }
    public enum WriteFileResult { Failure = 0, Success = 1, Cancel = 2 }

    public abstract partial class PlugIn
    {
        static readonly List<PlugIn> s_loaded = new List<PlugIn>();
        readonly List<Command> m_commands = new List<Command>();
        PersistentSettings m_settings;

        static PlugIn() { RhinoDoc.LoadedPlugIns = () => s_loaded.ToArray(); }
        protected PlugIn() { }

        Assembly PlugInAssembly => GetType().Assembly;
        /// <summary>The assembly's Guid attribute, as Rhino reads it.</summary>
        public Guid Id
        {
            get
            {
                var attr = PlugInAssembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false).OfType<System.Runtime.InteropServices.GuidAttribute>().FirstOrDefault();
                return attr != null && Guid.TryParse(attr.Value, out var id) ? id : Command.TypeId(GetType());
            }
        }
        public string Name => PlugInAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false).OfType<AssemblyTitleAttribute>().FirstOrDefault()?.Title ?? PlugInAssembly.GetName().Name;
        public string Version => PlugInAssembly.GetName().Version?.ToString() ?? "0.0.0.0";
        public PersistentSettings Settings => m_settings ?? (m_settings = new PersistentSettings());
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }
        protected virtual void OptionsDialogPages(List<Rhino.UI.OptionsDialogPage> pages) { }
        protected virtual void ObjectPropertiesPages(Rhino.UI.ObjectPropertiesPageCollection pages) { }

        public static PlugIn Find(Guid pluginId) => s_loaded.FirstOrDefault(p => p.Id == pluginId);

        /// <summary>
        /// Does Rhino's part in loading a plug-in assembly (not a RhinoCommon member; the host program and tests call it):
        /// creates its PlugIn subclass, creates and registers every public non-abstract Command subclass, then calls OnLoad.
        /// A plug-in whose OnLoad fails is not counted as loaded (Find does not see it and no document data is written for
        /// it) and its error message comes back in errorMessage; its commands stay registered, so they answer through their
        /// own guards.
        /// </summary>
        public static LoadReturnCode LoadPlugIn(Assembly assembly, out PlugIn plugIn, out string errorMessage)
        {
            errorMessage = ""; plugIn = null;
            Rhino.UI.HeadlessEto.Init(); // Rhino's Eto platform is up before any plug-in is created
            var types = assembly.GetTypes();
            var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (plugInType == null) { errorMessage = "No plug-in class in " + assembly.GetName().Name; return LoadReturnCode.ErrorNoDialog; }
            plugIn = (PlugIn)Activator.CreateInstance(plugInType, true);
            foreach (var t in types.Where(t => (t.IsPublic || t.IsNestedPublic) && !t.IsAbstract && typeof(Command).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var command = (Command)Activator.CreateInstance(t);
                plugIn.m_commands.Add(command);
                Command.Register(command);
            }
            s_loaded.Add(plugIn);
            LoadReturnCode rc;
            try { rc = plugIn.OnLoad(ref errorMessage); }
            catch (Exception e) { errorMessage = e.Message; rc = LoadReturnCode.ErrorShowDialog; }
            if (rc != LoadReturnCode.Success) s_loaded.Remove(plugIn);
            return rc;
        }
        public static LoadReturnCode LoadPlugIn(Assembly assembly, out string errorMessage) => LoadPlugIn(assembly, out _, out errorMessage);

        /// <summary>Calls every loaded plug-in's OnShutdown (Rhino does so on exit) and forgets them.</summary>
        public static void ShutdownAll()
        {
            foreach (var p in s_loaded.ToArray()) { p.OnShutdown(); foreach (var c in p.m_commands) Command.Unregister(c); }
            s_loaded.Clear();
        }

        // For the document's save and open (the doc area calls these for each loaded plug-in).
        internal bool CallShouldWriteDocument(FileWriteOptions options) => ShouldCallWriteDocument(options);
        internal void CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WriteDocument(doc, archive, options);
        internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
    }
}
