/*
 * Image button that, after the base click handling, runs its assigned MenuCommand with a null
 * argument, and does nothing if no command is set.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI.Controls;

namespace GaltaLio
{
  class OutlinerCommandButton : ImageButton
  {
    public MenuCommand Command { get; set; }

    protected override void OnClick(EventArgs e)
    {
      base.OnClick(e);
      Command?.Execute(null);
    }
  }
}
