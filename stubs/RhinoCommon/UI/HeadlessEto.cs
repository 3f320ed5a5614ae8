// Stand-in for Rhino's own Eto platform (Rhino can't be had here): a headless Eto platform, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
    /// <summary>
    /// The headless Eto platform: every handler keeps the values set on it, nothing is painted, ShowModal and Show
    /// return at once, and events fire only when code raises them. Init() is the entry point; it is idempotent.
    /// </summary>
    public static class HeadlessEto
    {
        static readonly object s_lock = new object();
        static Platform s_platform;

        /// <summary>Answers that the next prompts take in turn (a ShowMessageResult or DialogResult, a string, a file name, an item, a colour; null cancels); with none queued a prompt takes its default.</summary>
        public static readonly Queue<object> Answers = new Queue<object>();

        /// <summary>Raised when a window is shown (Show, ShowModal, ShowSemiModal), after its Shown event: the place where a test plays the user.</summary>
        public static event Action<Window> WindowShown;

        /// <summary>Creates the platform and the Eto application once, and makes them current.</summary>
        public static void Init()
        {
            lock (s_lock)
            {
                if (s_platform == null)
                {
                    s_platform = new HeadlessPlatform();
                    Platform.AllowReinitialize = true;
                    Platform.Initialize(s_platform);
                }
                else if (Platform.Instance != s_platform)
                    Platform.Initialize(s_platform);
                if (Application.Instance == null)
                    new Application(s_platform);
            }
        }

        /// <summary>Raises Elapsed once on every started UITimer (time passing, on request).</summary>
        public static void ElapseTimers()
        {
            Widget[] timers;
            lock (HeadlessHandler.StartedTimers) timers = HeadlessHandler.StartedTimers.ToArray();
            foreach (var timer in timers)
                HeadlessHandler.RaiseCallback(timer, "OnElapsed", EventArgs.Empty);
        }

        internal static void RaiseWindowShown(Window window) => WindowShown?.Invoke(window);

        /// <summary>Takes the next queued answer if one is there.</summary>
        internal static bool TryTakeAnswer(out object answer)
        {
            lock (Answers)
            {
                answer = null;
                if (Answers.Count == 0) return false;
                answer = Answers.Dequeue();
                return true;
            }
        }

        internal static void Print(string kind, string title, string message, object answer)
        {
            var text = string.Join(": ", new[] { title, message }.Where(t => !string.IsNullOrEmpty(t)));
            Console.WriteLine("[" + kind + "] " + text + (text.Length > 0 ? " " : "") + "-> " + (answer ?? "(cancel)"));
        }
    }

    /// <summary>Registers one factory for every handler interface in Eto.dll; images get real pixel storage, drawn on through System.Drawing.</summary>
    sealed class HeadlessPlatform : Platform
    {
        public HeadlessPlatform()
        {
            var widgetHandler = typeof(Widget.IHandler);
            Type[] types;
            try { types = typeof(Widget).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                if (!type.IsInterface || !(type.IsPublic || type.IsNestedPublic)) continue;
                if (!(widgetHandler.IsAssignableFrom(type) || type.Name.EndsWith("Handler", StringComparison.Ordinal))) continue;
                var handlerType = type;
                Add(handlerType, () => HeadlessHandler.Create(handlerType));
            }
            Add<Bitmap.IHandler>(() => new HeadlessBitmapHandler());
            Add<Graphics.IHandler>(() => new HeadlessGraphicsHandler());
            Add<GraphicsPath.IHandler>(() => new HeadlessGraphicsPathHandler());
            Add<SolidBrush.IHandler>(() => new HeadlessSolidBrushHandler());
            Add<Pen.IHandler>(() => new HeadlessPenHandler());
            Add<IconFrame.IHandler>(() => new HeadlessIconFrameHandler());
            Add<Matrix.IHandler>(() => new HeadlessMatrixHandler()); // a typed factory: Eto finds matrices through Find<T>
        }

        public override string ID => "Headless";
        public override bool IsDesktop => true;
        public override bool IsValid => true;
    }
}
