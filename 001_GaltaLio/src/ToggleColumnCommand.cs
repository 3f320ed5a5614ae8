/*
 * Check menu item that, on each click, flips a tree grid column's visibility and records the new
 * state in ModelOutlinerPanel.s_columnViz under its key, with the tree's layout suspended during
 * the change.
 */
using System;
using Eto.Forms;

namespace GaltaLio
{
  class ToggleColumnCommand : CheckMenuItem 
  {
    private readonly TreeGridView m_tree;
    private readonly GridColumn m_column;
    private readonly string m_key;

    internal ToggleColumnCommand(TreeGridView tree, GridColumn column, string key)
    {
      m_tree = tree;
      m_column = column;
      m_key = key;
      Click += ToggleColumn;
    }

    public void ToggleColumn(object o, EventArgs e)
    {
      m_tree.SuspendLayout();
      m_column.Visible = !m_column.Visible;
      // Kept where the outliner saves the column state with the document.
      ModelOutlinerPanel.s_columnViz[m_key] = m_column.Visible;
      m_tree.ResumeLayout();
    }
  }
}
