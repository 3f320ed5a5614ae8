/*
 * Builds one collapsible row of the actions panel for a single action. The header row holds an
 * expand toggle, an editable name, a select button, an object count, add and remove object buttons
 * and a delete button. Below the header sit a divider and the action's own editor control, and
 * both are shown only while the row is expanded. The expanded flag lives on the action rather than
 * on this control, so it survives when the panel discards and rebuilds every row. Add and remove
 * go through the per-document manager inside the action's Edit callback, while delete runs a Rhino
 * command and then rebuilds the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.UI.Controls;

namespace GaltaLio
{
    public class ActionContainerControl : GroupBox
    {
        private Rhino.UI.Controls.Divider m_divider = new Rhino.UI.Controls.Divider();

        private TextBox m_nameBox = new TextBox {Width = -1};

        private ImageButton m_deleteBtn = new ImageButton();

        private ImageButton m_expandBtn = new ImageButton();
        private ImageButton m_selectBtn = new ImageButton();
        private ImageButton m_addObjBtn = new ImageButton();
        private ImageButton m_removeObjBtn = new ImageButton();

        private Control m_actionControl;
        private ActionGroupsManager m_manager;
        private RhinoDoc m_doc;

        public AbstractAction CurrentAction { get; set; }

        /// <summary>
        /// Reads and writes the action's own flag, so a freshly built container for the same action
        /// opens in the state the user left it.
        /// </summary>
        private bool IsExpanded
        {
            get { return CurrentAction.IsExpanded; }
            set
            {
                // If the value changed.
                if (CurrentAction.IsExpanded != value)
                {
                    CurrentAction.IsExpanded = value;
                }
            }
        }

        /// <summary>
        /// The manager is the shared per-document instance from Acquire. m_actionControl must exist
        /// before InitializeComponents, because the layout places it in a row and sets its
        /// visibility.
        /// </summary>
        public ActionContainerControl(AbstractAction action, RhinoDoc doc)
        {
            CurrentAction = action;
            m_manager = ActionGroupsManager.Acquire(doc);
            m_doc = doc;

            m_deleteBtn.Image = Resources.BinIcon;
            m_selectBtn.Image = Resources.PointerIcon;
            m_addObjBtn.Image = Resources.PlusIcon;
            m_removeObjBtn.Image = Resources.MinusIcon;

            m_actionControl = CurrentAction.GetUiControl(doc);

            InitializeComponents();
            MapEvents();
        }

        private void MapEvents()
        {
            m_deleteBtn.Click += OnDeleteClicked;
            m_addObjBtn.Click += OnAddObjectClicked;
            m_removeObjBtn.Click += OnRemoveObjectClicked;

            // Every keystroke renames the action directly; nothing is deferred or validated.
            m_nameBox.TextChanged += (s, e) => { CurrentAction.Name = m_nameBox.Text; };
            m_selectBtn.Click += OnSelectClicked;
            m_expandBtn.Click += OnExpandClicked;
        }

        private void OnDeleteClicked(object sender, EventArgs e)
        {
            // The index is the action's position in the manager's ActionGroups and is passed to
            // the remove command as text. The panel rebuild that follows replaces this control.
            var index = m_manager.FindActionIndex(CurrentAction);
            RhinoApp.RunScript(ActionRemoveCmd.Instance.EnglishName + " " + index.ToString(), true);
            ActionGroupsPanel.UpdatePanel(m_doc);
        }

        private void OnAddObjectClicked(object sender, EventArgs e)
        {
            if (ActionEditCmd.Instance == null)
            {
                return;
            }

            List<Guid> objectsIds;
            // If picking is cancelled, the action and the manager stay unchanged.
            if (!CurrentAction.PickObjectsToAssign(m_doc, out objectsIds, RunMode.Interactive))
            {
                return;
            }

            // AssignObjectToAction either replaces the original or applies the action to produce a
            // new object, and it keeps the link only when an object results.
            CurrentAction.Edit(() =>
            {
                foreach (var id in objectsIds)
                {
                    m_manager.AssignObjectToAction(id, CurrentAction);
                }
            });
        }

        private void OnRemoveObjectClicked(object sender, EventArgs e)
        {
            ObjRef[] objs;
            GetResult res;


            // We are going to ask the user to pick the objects.
            if (ActionEditCmd.Instance == null)
            {
                return;
            }


            using (var gc = new GetObject())
            {
                gc.SetCommandPrompt(I18n.Tr("Please select the objects you want to remove from the action"));
                // Picks are limited to points, curves, breps, meshes and SubDs. GetMultiple(0, 0)
                // accepts any number of objects.
                gc.GeometryFilter = ObjectType.Point |
                                    ObjectType.Curve |
                                    ObjectType.Brep |
                                    ObjectType.Mesh |
                                    ObjectType.SubD;

                res = gc.GetMultiple(0, 0);

                // Any result other than objects (cancel, option, nothing) exits without editing
                // the action.
                if (res != GetResult.Object)
                {
                    // Possibly escape-key catcher.
                    return;
                }

                objs = gc.Objects();
            }

            CurrentAction.Edit(() =>
            {
                foreach (var obj in objs)
                {
                    // Objects the action does not link are ignored. The manager forgets an object
                    // once no action references it as a key or a value.
                    m_manager.RemoveObjectFromAction(obj.ObjectId, CurrentAction);
                }
            });
        }

        private void OnSelectClicked(object sender, EventArgs e)
        {
            // The selection is cleared first, so afterwards only this action's objects are
            // selected.
            m_doc.Objects.UnselectAll();
            var selection = CurrentAction.GetInvolvedRhinoObjects();
            m_doc.Objects.Select(selection);
            m_doc.Views.Redraw();
        }

        private void OnExpandClicked(object sender, EventArgs e)
        {
            // The toggle is written first, then the icon, the divider and the editor are synced to
            // the new state, and Invalidate relays out the box.
            IsExpanded = !IsExpanded;


            m_expandBtn.Image = IsExpanded ? Resources.DownArrow : Resources.RightArrow;

            m_divider.Visible = IsExpanded;
            m_actionControl.Visible = IsExpanded;

            Invalidate();
        }

        private void InitializeComponents()
        {
            m_expandBtn.Image = IsExpanded ? Resources.DownArrow : Resources.RightArrow;

            m_nameBox.Text = CurrentAction.Name;

            // The count is read once here and only changes when the panel rebuilds its rows.
            var currentnbLbl = new Label {Text = I18n.Tr("Objects")
                                                + " (" 
                                                + CurrentAction.CountActiveKeys()
                                                + ")"};

            m_selectBtn.ToolTip = I18n.Tr("Select affected objects");
            m_addObjBtn.ToolTip = I18n.Tr("Add object to action");
            m_removeObjBtn.ToolTip = I18n.Tr("Remove object from action");
            // Only the name cell scales, so the buttons keep their natural width.
            var topLayout = TableLayout.Horizontal(
                5,
                m_expandBtn,
                new TableCell(m_nameBox, false) {ScaleWidth = true},
                m_selectBtn,
                currentnbLbl,
                m_addObjBtn,
                m_removeObjBtn,
                m_deleteBtn
            );


            Content = new TableLayout
            {
                Spacing = new Size(2, 2),
                Rows =
                {
                    topLayout, m_divider, m_actionControl
                }
            };

            // The initial visibility follows the stored expanded state, matching what
            // OnExpandClicked sets.
            m_divider.Visible = IsExpanded;
            m_actionControl.Visible = IsExpanded;
        }
    }
}
