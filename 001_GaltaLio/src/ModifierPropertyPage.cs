/*
 * Adds a Modifiers tab to the object properties panel for meshes and SubD objects. One
 * ModifiersStackPanel is reused for every selection: UpdatePage sends a single object to
 * UpdatePanel and several objects to DisplayMultipleObjsPanel.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.UI;

namespace GaltaLio
{

    public class ModifierPropertyPage: ObjectPropertiesPage
    {
        private ModifiersStackPanel m_panel = new ModifiersStackPanel(null);

        public override string EnglishPageTitle => "Modifiers";
        public override string LocalPageTitle => Callavo.I18n.Tr("Modifiers");
        public override ObjectType SupportedTypes => 
            ObjectType.Mesh | ObjectType.SubD;
        public override object PageControl => m_panel;

        Icon m_panelIcon;
        /// <summary>
        /// The icon is loaded on first request and then reused, whatever size is asked for.
        /// </summary>
        public override Icon PageIcon(Size sizeInPixels) 
        {
            if (m_panelIcon == null)
            {
                m_panelIcon = Resources.IconFromBitmapRes("Icons.ic_modifiers.png");
            }
            return m_panelIcon;
        }

        public override void UpdatePage(ObjectPropertiesPageEventArgs e)
        {
            base.UpdatePage(e);

            RhinoObject[] objs = e.Objects;
            // An empty selection leaves the panel showing its previous content.
            if(objs.Length == 0) return;
            if(e.ObjectCount == 1)
            {   
                m_panel.UpdatePanel(objs[0]);
                return;
            }
            m_panel.DisplayMultipleObjsPanel(new List<RhinoObject>(objs));
        }
    }
}
