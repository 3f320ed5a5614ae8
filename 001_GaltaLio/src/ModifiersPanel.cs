/*
 * Hosts a ModifiersStackPanel for one Rhino document and refills it from the current selection. A
 * static map keyed by document runtime serial number lets the static selection handlers find the
 * panel for the document raising each event. Events from documents with no panel are ignored, and
 * OnCloseDocument drops a document's entry.
 */
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GaltaLio
{
    [Guid("AEE07A45-8521-4AB5-81A1-85E1324C9101")]
    public class ModifiersPanel : Panel
    {
        private ModifiersStackPanel m_panel;

        private static Dictionary<uint, ModifiersPanel> s_instances = new Dictionary<uint, ModifiersPanel>();

        public ModifiersPanel(RhinoDoc doc)
        {
            // A later panel for the same document replaces the earlier entry, so only the newest
            // one is refreshed.
            s_instances[doc.RuntimeSerialNumber] = this;

            m_panel = new ModifiersStackPanel(doc);
            Content = m_panel;
        }

        public static void OnObjectSelected(object sender, RhinoObjectSelectionEventArgs e)
        {
            if (s_instances.TryGetValue(e.Document.RuntimeSerialNumber, out var instance))
            {
                // The panel is refilled from the whole current selection, not only the objects
                // named in the event.
                IEnumerable<RhinoObject> objs = e.Document.Objects.GetSelectedObjects(false, false);
                instance.m_panel.FillPanel(objs);
            }
        }

        public static void OnDeselectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            if (s_instances.TryGetValue(e.Document.RuntimeSerialNumber, out var instance))
            {
                IEnumerable<RhinoObject> objs = e.Document.Objects.GetSelectedObjects(false, false);
                instance.m_panel.FillPanel(objs);
            }
        }

        public static void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            if (s_instances.TryGetValue(e.Document.RuntimeSerialNumber, out var instance))
            {
                IEnumerable<RhinoObject> objs = e.Document.Objects.GetSelectedObjects(false, false);
                instance.m_panel.FillPanel(objs);
            }
        }

        internal static void OnCloseDocument(RhinoDoc document)
        {
            if (s_instances.TryGetValue(document.RuntimeSerialNumber, out _))
            {
                s_instances.Remove(document.RuntimeSerialNumber);
            }
        }
    }
}
