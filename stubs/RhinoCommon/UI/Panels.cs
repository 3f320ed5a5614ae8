// Stand-in for RhinoCommon's Rhino.UI (Rhino can't be had here): dockable panels, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }

    public enum ShowPanelReason { Show }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    /// <summary>
    /// The panel registry. A panel is identified by its class's Guid; opening it creates it for the active document
    /// (PerDoc) or once (System), hosts it in a headless form so that it loads, and calls IPanel.PanelShown.
    /// Partial: RegisterPanel(PlugIn, ...) and GetPanel&lt;T&gt;(RhinoDoc) belong beside PlugIn and RhinoDoc, and call
    /// Register and GetPanel(Guid, object); the document stand-in sets ActiveDocument and SerialNumberOf.
    /// </summary>
    public static partial class Panels
    {
        sealed class Entry
        {
            public Type Type;
            public string Caption;
            public System.Drawing.Icon Icon;
            public PanelType Kind;
            public readonly Dictionary<object, Control> Instances = new Dictionary<object, Control>();
            public readonly Dictionary<object, Form> Hosts = new Dictionary<object, Form>();
        }

        static readonly Dictionary<Guid, Entry> s_entries = new Dictionary<Guid, Entry>();
        static readonly object s_noDocument = new object();

        internal static Func<object> ActiveDocument = () => null;
        internal static Func<object, uint> SerialNumberOf = document => 0;

        internal static void Register(Type panelType, string caption, System.Drawing.Icon icon, PanelType kind)
        {
            lock (s_entries) s_entries[panelType.GUID] = new Entry { Type = panelType, Caption = caption, Icon = icon, Kind = kind };
        }

        static Entry Find(Guid panelId)
        {
            lock (s_entries) return s_entries.TryGetValue(panelId, out var entry) ? entry : null;
        }

        static object KeyOf(Entry entry, object document) => entry.Kind == PanelType.PerDoc && document != null ? document : s_noDocument;

        public static void OpenPanel(Guid panelId)
        {
            var entry = Find(panelId) ?? throw new ArgumentException("no panel registered with id " + panelId);
            var document = ActiveDocument();
            var key = KeyOf(entry, document);
            if (entry.Hosts.TryGetValue(key, out var open) && open.Visible) return;
            if (!entry.Instances.TryGetValue(key, out var panel))
                entry.Instances[key] = panel = Create(entry.Type, document);
            HeadlessEto.Init();
            var host = new Form { Title = entry.Caption, Content = panel };
            entry.Hosts[key] = host;
            host.Show();
            (panel as IPanel)?.PanelShown(SerialNumberOf(document), ShowPanelReason.Show);
        }

        public static void ClosePanel(Guid panelId)
        {
            var entry = Find(panelId);
            if (entry == null) return;
            var document = ActiveDocument();
            var key = KeyOf(entry, document);
            if (!entry.Hosts.TryGetValue(key, out var host) || !host.Visible) return;
            (entry.Instances[key] as IPanel)?.PanelClosing(SerialNumberOf(document), false);
            host.Content = null;
            host.Close();
        }

        public static bool IsPanelVisible(Guid panelId) => IsPanelVisible(panelId, false);

        public static bool IsPanelVisible(Guid panelId, bool isSelectedTab)
        {
            var entry = Find(panelId);
            return entry != null && entry.Hosts.TryGetValue(KeyOf(entry, ActiveDocument()), out var host) && host.Visible;
        }

        /// <summary>The panel created for the document (or the system panel), null before it is first opened.</summary>
        internal static object GetPanel(Guid panelId, object document)
        {
            var entry = Find(panelId);
            return entry != null && entry.Instances.TryGetValue(KeyOf(entry, document), out var panel) ? panel : null;
        }

        /// <summary>A document closes: its open panels hear PanelClosing and are dropped.</summary>
        internal static void CloseDocument(object document)
        {
            Entry[] entries;
            lock (s_entries) entries = s_entries.Values.ToArray();
            foreach (var entry in entries.Where(e => e.Kind == PanelType.PerDoc && e.Instances.ContainsKey(document)))
            {
                if (entry.Hosts.TryGetValue(document, out var host) && host.Visible)
                {
                    (entry.Instances[document] as IPanel)?.PanelClosing(SerialNumberOf(document), true);
                    host.Content = null;
                    host.Close();
                }
                entry.Instances.Remove(document);
                entry.Hosts.Remove(document);
            }
        }

        /// <summary>Through the constructor that takes the document, else its serial number, else none.</summary>
        static Control Create(Type type, object document)
        {
            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var parameters = ctor.GetParameters();
                if (parameters.Length == 0) return (Control)ctor.Invoke(null);
                if (parameters.Length != 1) continue;
                if (document != null && parameters[0].ParameterType.IsInstanceOfType(document)) return (Control)Invoke(ctor, document);
                if (parameters[0].ParameterType == typeof(uint)) return (Control)Invoke(ctor, SerialNumberOf(document));
            }
            throw new MissingMethodException(type.FullName + " has no constructor that takes the document, its serial number or nothing");
        }

        static object Invoke(System.Reflection.ConstructorInfo ctor, object argument)
        {
            try { return ctor.Invoke(new[] { argument }); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
