/*
 * Docked panel that lists one document's actions as ActionContainerControl rows in a scrollable
 * area. Its header holds buttons to add an action from a menu, pause or resume, and re-evaluate
 * everything. One panel per document is kept in a static map keyed by runtime serial number, so
 * other classes can rebuild the right panel through the static UpdatePanel. Creating and
 * refreshing actions run Rhino commands through RunScript rather than calling the manager
 * directly.
 */
using System;
using System.Runtime.InteropServices;
using Callavo;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;

namespace GaltaLio
{
    using System.Collections.Generic;
    using Eto.Drawing;
    using Eto.Forms;
    using Rhino.Commands;
    using Rhino.UI.Controls;

    [System.Runtime.InteropServices.Guid("d1881cbd-0fd5-40be-b900-33eb072d7ddf")]
    public class ActionGroupsPanel : Panel
    {
        /// <summary>
        /// A panel built later for the same document replaces the earlier entry. OnCloseDocument
        /// removes the entry.
        /// </summary>
        private static Dictionary<uint, ActionGroupsPanel> s_instances =
            new Dictionary<uint, ActionGroupsPanel>();

        private ActionGroupsManager m_manager;
        private RhinoDoc m_doc;
        private const int k_buttonWidth = 24;
        private ContextMenu m_actionMenu = new ContextMenu();
        private Scrollable m_scrollContainer = new Scrollable();
        private Button m_addActionBttn = new Button {Width = -1};
        private Button m_refreshBttn = new Button {Width = k_buttonWidth};
        private Button m_stopBtn = new Button {Width = k_buttonWidth, Height = 24};

        public ActionGroupsPanel(RhinoDoc doc)
        {
            // m_manager must be set before UpdatePanel, which reads its ActionGroups. The Click
            // handlers are attached after InitializeComponent so they bind to the button objects
            // it installs.
            s_instances[doc.RuntimeSerialNumber] = this;
            InitializeComponent();
            m_doc = doc;
            m_manager = ActionGroupsManager.Acquire(doc);
            UpdatePanel();
            FillContextMenu();
            m_addActionBttn.Click += OnAddClick;
            m_refreshBttn.Click += OnRefreshClick;
            m_stopBtn.Click += OnStopClick;
        }

        /// <summary>
        /// The icon shows the next action the button performs: play while paused, stop while
        /// running.
        /// </summary>
        private void UpdateStopButtonIcon()
        {
            bool value = m_manager.StopActionImmediately;

            m_stopBtn.Image = value ? Resources.PlayIcon : Resources.StopIcon;

            m_stopBtn.ToolTip = value ? I18n.Tr("Resume"): I18n.Tr("Pause");
        }

        /// <summary>
        /// The Tag carries each menu item's kind, which OnCreateNewAction casts back.
        /// </summary>
        private void FillContextMenu()
        {
            foreach (var v in ActionsProvider.ActionDescriptors)
            {
                var newItem = new ButtonMenuItem();
                newItem.Text = v.Name;
                newItem.ToolTip = v.Description;
                newItem.Tag = v.ActionKind;
                newItem.Click += OnCreateNewAction;
                m_actionMenu.Items.Add(newItem);
            }
        }

        private void OnCreateNewAction(object sender, EventArgs e)
        {
            var bttn = sender as ButtonMenuItem;
            if (bttn == null)
            {
                return;
            }

            AbstractAction.Kind kind = (AbstractAction.Kind) bttn.Tag;
            
            // The kind is stored on the command instance because the script string carries only
            // the command's name.
            ActionCreateCmd.Instance.CreationKind = kind;
            RhinoApp.RunScript("_" + ActionCreateCmd.Instance.EnglishName, false);

            UpdatePanel();
        }

        public static void UpdatePanel(RhinoDoc doc)
        {
            ActionGroupsPanel panel;
            if (s_instances.TryGetValue(doc.RuntimeSerialNumber, out panel))
            {
                panel.UpdatePanel();
            }
        }

        /// <summary>
        /// All rows are discarded and rebuilt each time. The trailing null row takes the spare
        /// height so rows stay packed at the top.
        /// </summary>
        private void UpdatePanel()
        {
            var layout = new TableLayout {Padding = 5, Spacing = new Size(5, 5)};

            foreach (var action in m_manager.ActionGroups)
            {
                layout.Rows.Add(new ActionContainerControl(action, m_doc));
            }
            
            layout.Rows.Add(null);

            m_scrollContainer.Content = layout;
        }

        private void OnAddClick(object sender, EventArgs e)
        {
            m_actionMenu.Show(m_addActionBttn);
        }

        private void OnStopClick(object sender, EventArgs e)
        {
            if (m_doc == null)
            {
                return;
            }
            
            // While paused, ApplyActions returns immediately, so resuming triggers a full refresh
            // to catch up.
            m_manager.StopActionImmediately = !m_manager.StopActionImmediately;
            UpdateStopButtonIcon();

            // If we're resuming we update the actions.
            if (!m_manager.StopActionImmediately)
            {
                OnRefreshClick(null, null);
            }
        }

        private void OnRefreshClick(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + ActionRefreshAllCmd.Instance.EnglishName, false);
        }

        internal static void OnCloseDocument(RhinoDoc document)
        {
            ActionGroupsPanel panel;
            if (s_instances.TryGetValue(document.RuntimeSerialNumber, out panel))
            {
                s_instances.Remove(document.RuntimeSerialNumber);
            }
        }

        /// <summary>
        /// This replaces the m_addActionBttn created by the field initializer, so the Width = -1
        /// set there does not carry over.
        /// </summary>
        private void InitializeComponent()
        {
            Padding = 5;

            m_addActionBttn = new Button
            {
                Text = I18n.Tr("Add action"),
            };
            
            m_stopBtn.Image = Resources.StopIcon;

            m_refreshBttn.Image = Resources.Refresh24Icon;
            m_refreshBttn.ImagePosition = ButtonImagePosition.Overlay;
            
            // We create the layout now
            TableLayout layout = new TableLayout();
            layout.Spacing = new Size(0, 5);
            layout.Rows.Add(TableLayout.Horizontal(
                    5,
                    new TableCell(m_addActionBttn, false) {ScaleWidth = true},
                    new TableCell(m_stopBtn, false) {ScaleWidth = false},
                    new TableCell(m_refreshBttn, false) {ScaleWidth = false}
                )
            );

            // We create the layout
            layout.Rows.Add(new TableRow(m_scrollContainer) {ScaleHeight = true});

            Content = layout;
        }
    }
}
