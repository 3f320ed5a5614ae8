/*
 * An image button that flips a checked flag on each click, shows ImageOn or ImageOff to match it,
 * and raises CheckChanged.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.ApplicationSettings;
using Rhino.UI.Controls;
using System;

namespace GaltaLio
{
    public class ToggleImageButton : ImageButton
    {

        public delegate void CheckHandler(object sender, EventArgs e);
        public event CheckHandler CheckChanged;

        bool m_checked = false;
        public Bitmap ImageOn;
        public Bitmap ImageOff;

        public bool Checked
        {
            get
            {
                return m_checked;
            }
            set
            {
                Image = value ? ImageOn : ImageOff;
                m_checked = value;
                // Fires on every assignment, even when the value is unchanged; the constructor's
                // assignment runs before any handler can subscribe.
                CheckChanged?.Invoke(this, new EventArgs());
            }
        }

        public ToggleImageButton(Bitmap imageOn, Bitmap imageOff, Boolean checkState)
        {
            ImageOn = imageOn;
            ImageOff = imageOff;
            Checked = checkState;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Checked = !Checked;
        }

    }
}
