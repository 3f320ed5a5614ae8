/*
 * Adapts a tree grid's selection to the ICommand pattern. CanExecute uses the current selection
 * and the SelectionRequired flags to decide whether the command is enabled. Execute either runs a
 * parameterless action or applies a per-component action to the selected ModelComponent items. An
 * optional per-item predicate, set through SetAdditionalExecCheck, narrows enabling further. Every
 * Execute ends with a redraw of the active Rhino document's views.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Callavo;
using Color = Eto.Drawing.Color;
using Mesh = Rhino.Geometry.Mesh;
using Rhino.Input.Custom;
using System.Windows.Input;
using static GaltaLio.MenuCommand;
using Rhino.Display;
using Rhino.Input;
using static GaltaLio.UvUtils;

namespace GaltaLio
{
    public class MenuCommand : ICommand
    {
        /// <summary>
        /// None is 1 rather than 0, so HasFlag(None) is true only when None is set explicitly. Any
        /// is Single|Multiple (6), so HasFlag(Any) needs both bits.
        /// </summary>
        [Flags]
        public enum SelectionRequired
        {
            None = 1,
            Single = 2,
            Multiple = 4,
            Any = Single | Multiple
        }

        protected TreeGridView m_tree;
        /// <summary>
        /// When this is set, Execute calls it and ignores both the selection and m_simpleAction.
        /// </summary>
        protected Action m_executeAction;
        protected Action<ModelComponent> m_simpleAction;
        protected Func<ModelComponent, bool> m_additionalCanExecuteFunc;
        private SelectionRequired m_needSelection = SelectionRequired.None;

        public MenuCommand(TreeGridView tree, Action<ModelComponent> simpleAction, SelectionRequired needSelection)
        {
            m_tree = tree;
            m_simpleAction = simpleAction;
            m_needSelection = needSelection;
        }

        public MenuCommand(TreeGridView tree, Action executeAction, SelectionRequired needSelection)
        {
            m_tree = tree;
            m_executeAction = executeAction;
            m_needSelection = needSelection;
        }

        /// <summary>
        /// The predicate is checked per item. For a multiple selection every selected component
        /// must pass, stopping at the first failure; for a single selection only the selected item
        /// is checked.
        /// </summary>
        public void SetAdditionalExecCheck(Func<ModelComponent, bool> additionalCheck)
        {
            m_additionalCanExecuteFunc = additionalCheck;
        }
        public bool CanExecute(object parameter)
        {
            var selectedCount = m_tree.SelectedItems.Count();
            // The selection counts as multiple only when more than one item is selected and every
            // one is a ModelComponent. A single non-component item drops the whole selection out
            // of the multiple case.
            bool isMultiple = selectedCount > 1;
            foreach (var item in m_tree.SelectedItems)
            {
                if (!(item is ModelComponent))
                {
                    isMultiple = false;
                    break;
                }
            }

            // For example, one selected ModelComponent gives isMultiple false and isSingle true,
            // so a command flagged Single or Any goes on to the predicate check.
            bool isSingle = m_tree.SelectedItem is ModelComponent && !isMultiple;

            if (m_needSelection.HasFlag(SelectionRequired.Multiple) && isMultiple)
            {
                bool allTrue = true;
                if (m_additionalCanExecuteFunc != null)
                {
                    foreach (ModelComponent item in m_tree.SelectedItems)
                    {
                        allTrue &= m_additionalCanExecuteFunc(item);
                        if (!allTrue)
                            break;
                    }
                }
                return allTrue;
            }
            else if (m_needSelection.HasFlag(SelectionRequired.Single) && isSingle)
            {
                bool addCheck = true;
                if (m_tree.SelectedItem is ModelComponent modelComponent && m_additionalCanExecuteFunc != null)
                {
                    addCheck = m_additionalCanExecuteFunc(modelComponent);
                }
                return addCheck;
            }
            else if (m_needSelection.HasFlag(SelectionRequired.None) )
            {
                return true;
            }

            return false;
        }

        public void Execute(object parameter)
        {
            if(m_executeAction != null)
            {
                m_executeAction();
            }
            else if (m_needSelection.HasFlag(SelectionRequired.Multiple))
            {
                bool noSelected = false;
                List<object> selectedItems = new List<object>(m_tree.SelectedItems);
                // A mixed selection falls back to the focused item alone if it is a component, and
                // otherwise to nothing.
                if (!selectedItems.All(i => i is ModelComponent))
                    selectedItems = m_tree.SelectedItem is ModelComponent ? new List<object> { m_tree.SelectedItem } : new List<object>();
                foreach (ModelComponent item in selectedItems)
                {
                    m_simpleAction(item);
                    noSelected = true;
                }
                // This applies only to commands flagged both Single and Multiple. When no item was
                // processed, the action runs on the first top-level data store entry if that entry
                // is a ModelComponent.
                if (m_needSelection.HasFlag(SelectionRequired.Any) && !noSelected && m_tree.DataStore.Count > 0)
                {
                    if (m_tree.DataStore[0] is ModelComponent modelComponent)
                    {
                        m_simpleAction(modelComponent);
                    }
                }
            }
            else if (m_tree.SelectedItem != null && m_needSelection.HasFlag(SelectionRequired.Single))
            {
                if (m_tree.SelectedItem is ModelComponent modelComponent)
                {
                    m_simpleAction(modelComponent);
                }
            }
            else if (m_needSelection.HasFlag(SelectionRequired.None))
            {
                // Commands that need no selection receive null instead of a component.
                m_simpleAction(null);
            }


            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }

        public event EventHandler CanExecuteChanged;
    }
}
