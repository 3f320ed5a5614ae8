// Stand-in for RhinoCommon's Rhino.UI (Rhino can't be had here): the main window and the Eto helpers, written from what the project calls.
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        static Window s_mainWindow;

        /// <summary>Rhino's main window: a headless form, the parent the project's dialogs name.</summary>
        public static Window MainWindow
        {
            get
            {
                HeadlessEto.Init();
                return s_mainWindow ?? (s_mainWindow = new Form { Title = "Rhino" });
            }
        }
    }

    public static class EtoExtensions
    {
        static readonly Dictionary<string, Rectangle> s_positions = new Dictionary<string, Rectangle>();

        // The document is taken as object so that this folder builds alone; the dialog does not use it.
        public static T ShowSemiModal<T>(this Dialog<T> dialog, object document, Control parent)
        {
            dialog.ShowModal(parent);
            return dialog.Result;
        }

        public static void ShowSemiModal(this Dialog dialog, object document, Control parent) => dialog.ShowModal(parent);

        /// <summary>Runs a pick with the window stepped aside; headless there is nothing to step aside, so the handler runs at once.</summary>
        public static void PushPickButton(this Window window, EventHandler<EventArgs> handler) => handler?.Invoke(window, EventArgs.Empty);

        /// <summary>Remembers the window's location and size under its type (or the given name) for RestorePosition.</summary>
        public static void SavePosition(this Window window, string name = null)
        {
            lock (s_positions) s_positions[name ?? window.GetType().FullName] = new Rectangle(window.Location, window.Size);
        }

        public static bool RestorePosition(this Window window, string name = null)
        {
            Rectangle bounds;
            lock (s_positions)
                if (!s_positions.TryGetValue(name ?? window.GetType().FullName, out bounds)) return false;
            window.Location = bounds.Location;
            window.Size = bounds.Size;
            return true;
        }

        public static Color ToEto(this System.Drawing.Color color) => Color.FromArgb(color.R, color.G, color.B, color.A);

        public static System.Drawing.Color ToSystemDrawing(this Color color) => System.Drawing.Color.FromArgb(color.Ab, color.Rb, color.Gb, color.Bb);

        /// <summary>Copies the pixels into a new Eto bitmap.</summary>
        public static Bitmap ToEto(this System.Drawing.Image image)
        {
            if (image == null) return null;
            HeadlessEto.Init();
            var handler = new HeadlessBitmapHandler();
            handler.Load(image);
            return new Bitmap(handler);
        }
    }
}
