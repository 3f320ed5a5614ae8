// Stand-in for RhinoCommon (Rhino can't be had here): the application (output, version, events) and its settings, written from what the project calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace Rhino
{
    public static partial class RhinoApp
    {
        /// <summary>
        /// Version is fixed in this stub, unlike RhinoCommon, where it reports the build of the
        /// running Rhino.
        /// </summary>
        public static Version Version { get; } = new Version(7, 37, 24107, 15001);
        public static int ExeVersion => Version.Major;
        public static int ExeServiceRelease => Version.Minor;
        public static string Name => "Rhinoceros 7";
        /// <summary>
        /// Both flags are always true here, whereas RhinoCommon reports them true only when Rhino
        /// actually runs without its interface or under automation.
        /// </summary>
        public static bool IsRunningHeadless => true;
        public static bool IsRunningAutomated => true;
        public static int LocalizationLanguageId => 1033;
        public static string CommandPrompt { get; set; } = "Command";
        public static DirectoryInfo GetExecutableDirectory() => new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// No window exists here, so the handle is always zero and the window object always null,
        /// unlike RhinoCommon, which returns Rhino's main window.
        /// </summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
        public static object MainApplicationWindow => null;

        public static void WriteLine() => Console.WriteLine();
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);
        public static void WriteLine(string format, object arg0, object arg1) => Console.WriteLine(format, arg0, arg1);
        public static void WriteLine(string format, object arg0, object arg1, object arg2) => Console.WriteLine(format, arg0, arg1, arg2);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);
        public static void Write(string message) => Console.Write(message);
        public static void Write(string format, object arg0) => Console.Write(format, arg0);
        public static void Write(string format, object arg0, object arg1) => Console.Write(format, arg0, arg1);
        public static void Write(string format, params object[] args) => Console.Write(format, args);
        /// <summary>
        /// These command-window and focus calls do nothing and the history text is always empty,
        /// unlike RhinoCommon, which clears and reads the command history, focuses the main window
        /// and sends keystrokes to the running Rhino.
        /// </summary>
        public static void ClearCommandHistoryWindow() { }
        public static string CommandHistoryWindowText => "";
        public static void SetFocusToMainWindow() { }
        public static void SendKeystrokes(string characters, bool appendReturn) { }
        /// <summary>
        /// Exit here only raises Closing and the process keeps running, whereas in RhinoCommon
        /// Rhino itself shuts down.
        /// </summary>
        public static bool Exit() { Closing?.Invoke(null, EventArgs.Empty); return true; }

        /// <summary>The main (UI) thread: the one that first touches RhinoApp, which runs the commands.</summary>
        static readonly Thread s_uiThread = Thread.CurrentThread;
        static readonly ConcurrentQueue<Action> s_uiCalls = new ConcurrentQueue<Action>();
        /// <summary>On the main thread, runs the calls other threads queued for it (as the host does when a command ends).</summary>
        public static void Wait() { while (!InvokeRequired && s_uiCalls.TryDequeue(out var call)) call(); }
        /// <summary>On the main thread the call runs at once; from another thread it is queued, to run in Wait on the main thread.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) { if (InvokeRequired) s_uiCalls.Enqueue(() => method?.DynamicInvoke(args)); else method?.DynamicInvoke(args); }
        public static bool InvokeRequired => Thread.CurrentThread != s_uiThread;

        public static event EventHandler Idle;
        public static event EventHandler Closing;
        public static event EventHandler Initialized;
        public static event EventHandler AppSettingsChanged;
        public static event EventHandler EscapeKeyPressed;
        /// <summary>Raised by the host after each line it runs, once the calls queued for the main thread have run.</summary>
        internal static void RaiseIdle() { Wait(); Idle?.Invoke(null, EventArgs.Empty); }
        internal static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);
        internal static void RaiseInitialized() => Initialized?.Invoke(null, EventArgs.Empty);
        internal static void RaiseEscapeKeyPressed() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
        internal static void RaiseAppSettingsChanged() => AppSettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>A plug-in's or command's settings: typed values and child groups, kept for the session.</summary>
    public partial class PersistentSettings
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        readonly Dictionary<string, PersistentSettings> m_children = new Dictionary<string, PersistentSettings>();
        public PersistentSettings() { }
        /// <summary>
        /// Settings live only in memory here, whereas RhinoCommon writes them to disk so they
        /// outlast the session.
        /// </summary>
        public static PersistentSettings RhinoAppSettings { get; } = new PersistentSettings();
        public static PersistentSettings FromPlugInId(Guid pluginId) => s_plugIns.TryGetValue(pluginId, out var s) ? s : (s_plugIns[pluginId] = new PersistentSettings());
        static readonly Dictionary<Guid, PersistentSettings> s_plugIns = new Dictionary<Guid, PersistentSettings>();

        public ICollection<string> Keys => m_values.Keys.ToList();
        public ICollection<string> ChildKeys => m_children.Keys.ToList();
        /// <summary>
        /// Always false, and ClearChangedFlag does nothing, because this stub tracks no modified
        /// state, unlike RhinoCommon, which compares these values against the given all-user
        /// settings.
        /// </summary>
        public bool ContainsModifiedValues(PersistentSettings allUserSettings) => false;
        public bool HiddenFromUserInterface { get; set; }
        public PersistentSettings AddChild(string key) => m_children.TryGetValue(key, out var c) ? c : (m_children[key] = new PersistentSettings());
        public PersistentSettings GetChild(string key) => m_children.TryGetValue(key, out var c) ? c : throw new KeyNotFoundException(key);
        public bool TryGetChild(string key, out PersistentSettings value) => m_children.TryGetValue(key, out value);
        public bool DeleteChild(string key) => m_children.Remove(key);
        public void DeleteItem(string key) => m_values.Remove(key);
        public void ClearChangedFlag() { }

        bool TryGet<T>(string key, out T value)
        {
            value = default(T);
            if (key == null || !m_values.TryGetValue(key, out var v)) return false;
            if (v is T t) { value = t; return true; }
            try { value = (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture); return true; } catch (Exception) { return false; }
        }
        T Get<T>(string key) => TryGet(key, out T v) ? v : throw new KeyNotFoundException(key);
        T Get<T>(string key, T defaultValue) => TryGet(key, out T v) ? v : defaultValue;
        void Set(string key, object value) { if (key != null) m_values[key] = value; }

        public bool GetBool(string key) => Get<bool>(key);
        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public bool TryGetBool(string key, out bool value) => TryGet(key, out value);
        public void SetBool(string key, bool value) => Set(key, value);
        public int GetInteger(string key) => Get<int>(key);
        public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
        public bool TryGetInteger(string key, out int value) => TryGet(key, out value);
        public void SetInteger(string key, int value) => Set(key, value);
        public uint GetUnsignedInteger(string key, uint defaultValue) => Get(key, defaultValue);
        public void SetUnsignedInteger(string key, uint value) => Set(key, value);
        public double GetDouble(string key) => Get<double>(key);
        public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
        public bool TryGetDouble(string key, out double value) => TryGet(key, out value);
        public void SetDouble(string key, double value) => Set(key, value);
        public string GetString(string key) => Get<string>(key);
        public string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public bool TryGetString(string key, out string value) => TryGet(key, out value);
        public void SetString(string key, string value) => Set(key, value);
        public string[] GetStringList(string key) => Get<string[]>(key);
        public string[] GetStringList(string key, string[] defaultValue) => Get(key, defaultValue);
        public bool TryGetStringList(string key, out string[] value) => TryGet(key, out value);
        public void SetStringList(string key, string[] value) => Set(key, value?.ToArray());
        public Color GetColor(string key) => Get<Color>(key);
        public Color GetColor(string key, Color defaultValue) => Get(key, defaultValue);
        public bool TryGetColor(string key, out Color value) => TryGet(key, out value);
        public void SetColor(string key, Color value) => Set(key, value);
        public Guid GetGuid(string key) => Get<Guid>(key);
        public Guid GetGuid(string key, Guid defaultValue) => Get(key, defaultValue);
        public bool TryGetGuid(string key, out Guid value) => TryGet(key, out value);
        public void SetGuid(string key, Guid value) => Set(key, value);
        public Point GetPoint(string key, Point defaultValue) => Get(key, defaultValue);
        public void SetPoint(string key, Point value) => Set(key, value);
        public Geometry.Point3d GetPoint3d(string key, Geometry.Point3d defaultValue) => Get(key, defaultValue);
        public bool TryGetPoint3d(string key, out Geometry.Point3d value) => TryGet(key, out value);
        public void SetPoint3d(string key, Geometry.Point3d value) => Set(key, value);
        public Size GetSize(string key, Size defaultValue) => Get(key, defaultValue);
        public void SetSize(string key, Size value) => Set(key, value);
        public Rectangle GetRectangle(string key, Rectangle defaultValue) => Get(key, defaultValue);
        public void SetRectangle(string key, Rectangle value) => Set(key, value);
        public DateTime GetDate(string key, DateTime defaultValue) => Get(key, defaultValue);
        public bool TryGetDate(string key, out DateTime value) => TryGet(key, out value);
        public void SetDate(string key, DateTime value) => Set(key, value);
        public T GetEnumValue<T>(T defaultValue) where T : struct, IConvertible => GetEnumValue(typeof(T).Name, defaultValue);
        public T GetEnumValue<T>(string key) where T : struct, IConvertible => TryGetEnumValue(key, out T v) ? v : throw new KeyNotFoundException(key);
        public T GetEnumValue<T>(string key, T defaultValue) where T : struct, IConvertible => TryGetEnumValue(key, out T v) ? v : defaultValue;
        public bool TryGetEnumValue<T>(string key, out T enumValue) where T : struct, IConvertible
        {
            enumValue = default(T);
            if (key == null || !m_values.TryGetValue(key, out var v)) return false;
            if (v is T t) { enumValue = t; return true; }
            return v is string s && Enum.TryParse(s, out enumValue);
        }
        public void SetEnumValue<T>(T enumValue) where T : struct, IConvertible => SetEnumValue(typeof(T).Name, enumValue);
        public void SetEnumValue<T>(string key, T enumValue) where T : struct, IConvertible => Set(key, enumValue.ToString());
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        static Color s_feedback = Color.Black, s_selected = Color.Yellow, s_defaultLayer = Color.Black, s_promptText = Color.Black, s_promptBack = Color.White, s_windowFill = Color.FromArgb(64, 0, 0, 255);
        static Color Changed(ref Color field, Color value) { if (field != value) { field = value; RhinoApp.RaiseAppSettingsChanged(); } return value; }
        public static Color FeedbackColor { get => s_feedback; set => Changed(ref s_feedback, value); }
        public static Color SelectedObjectColor { get => s_selected; set => Changed(ref s_selected, value); }
        public static Color DefaultLayerColor { get => s_defaultLayer; set => Changed(ref s_defaultLayer, value); }
        public static Color CommandPromptTextColor { get => s_promptText; set => Changed(ref s_promptText, value); }
        public static Color CommandPromptBackgroundColor { get => s_promptBack; set => Changed(ref s_promptBack, value); }
        public static Color SelectionWindowFillColor { get => s_windowFill; set => Changed(ref s_windowFill, value); }
        public static Color LockedObjectColor { get; set; } = Color.FromArgb(105, 105, 105);
        public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(190, 190, 190);
        public static bool UsePaintColors { get; set; }
        public static int LanguageIdentifier { get; set; } = 1033;
        /// <summary>
        /// Paint colors are fixed here, with white for NormalStart and the same light gray for
        /// every other entry, and SetPaintColor ignores its arguments, unlike RhinoCommon, which
        /// reads and stores each color.
        /// </summary>
        public static Color GetPaintColor(PaintColor whichColor) => whichColor == PaintColor.NormalStart ? Color.White : Color.FromArgb(240, 240, 240);
        public static void SetPaintColor(PaintColor whichColor, Color c) { }
    }
    public enum PaintColor { NormalStart = 0, NormalEnd = 1, NormalBorder = 2, HotStart = 3, HotEnd = 4, HotBorder = 5, PressedStart = 6, PressedEnd = 7, PressedBorder = 8, TextEnabled = 9, TextDisabled = 10, MouseOverControlStart = 11, MouseOverControlEnd = 12, MouseOverControlBorder = 13, ActiveCaption = 14, InactiveCaption = 15, PanelBackground = 16, ActiveViewportTitle = 17, InactiveViewportTitle = 18 }

    public static class ModelAidSettings
    {
        public static bool GridSnap { get; set; }
        public static bool Ortho { get; set; }
        public static bool Planar { get; set; }
        public static bool Osnap { get; set; } = true;
        public static bool ProjectSnapToCPlane { get; set; }
        public static bool AutoGumballEnabled { get; set; }
        public static bool SnappyGumballEnabled { get; set; }
        public static bool UseHorizontalDialog { get; set; }
        public static double OrthoAngle { get; set; } = 90;
    }

    public static class CommandAliasList
    {
        static readonly Dictionary<string, string> s_aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static int Count => s_aliases.Count;
        public static string[] GetNames() => s_aliases.Keys.ToArray();
        public static string GetMacro(string alias) => alias != null && s_aliases.TryGetValue(alias, out var m) ? m : null;
        public static bool SetMacro(string alias, string macro) { if (string.IsNullOrEmpty(alias)) return false; s_aliases[alias] = macro; return true; }
        public static bool Add(string alias, string macro) => !IsAlias(alias) && SetMacro(alias, macro);
        public static bool Delete(string alias) => alias != null && s_aliases.Remove(alias);
        public static bool IsAlias(string alias) => alias != null && s_aliases.ContainsKey(alias);
        public static void Clear() => s_aliases.Clear();
    }

    public enum ShortcutKey { F1 = 0, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, CtrlF1, CtrlF2, CtrlF3, CtrlF4, CtrlF5, CtrlF6, CtrlF7, CtrlF8, CtrlF9, CtrlF10, CtrlF11, CtrlF12, ShiftCtrlF1, ShiftCtrlF2, ShiftCtrlF3, ShiftCtrlF4, ShiftCtrlF5, ShiftCtrlF6, ShiftCtrlF7, ShiftCtrlF8, ShiftCtrlF9, ShiftCtrlF10, ShiftCtrlF11, ShiftCtrlF12, AltCtrlF1, AltCtrlF2, AltCtrlF3, AltCtrlF4, AltCtrlF5, AltCtrlF6, AltCtrlF7, AltCtrlF8, AltCtrlF9, AltCtrlF10, AltCtrlF11, AltCtrlF12, CtrlA, CtrlB, CtrlC, CtrlD, CtrlE, CtrlF, CtrlG, CtrlH, CtrlI, CtrlJ, CtrlK, CtrlL, CtrlM, CtrlN, CtrlO, CtrlP, CtrlQ, CtrlR, CtrlS, CtrlT, CtrlU, CtrlV, CtrlW, CtrlX, CtrlY, CtrlZ }

    public static class ShortcutKeySettings
    {
        static readonly Dictionary<ShortcutKey, string> s_macros = new Dictionary<ShortcutKey, string>();
        public static string GetMacro(ShortcutKey key) => s_macros.TryGetValue(key, out var m) ? m : "";
        public static void SetMacro(ShortcutKey key, string macro) => s_macros[key] = macro ?? "";
    }
}

/// <summary>
/// The project reaches the settings both through `using Rhino.ApplicationSettings;` and as `ApplicationSettings.AppearanceSettings...`
/// from files that import only `Rhino`; this global-namespace class serves the second form and forwards to Rhino.ApplicationSettings.
/// </summary>
public static class ApplicationSettings
{
    public static class AppearanceSettings
    {
        public static System.Drawing.Color FeedbackColor { get => Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor; set => Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor = value; }
        public static System.Drawing.Color SelectedObjectColor { get => Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor; set => Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor = value; }
        public static System.Drawing.Color DefaultLayerColor { get => Rhino.ApplicationSettings.AppearanceSettings.DefaultLayerColor; set => Rhino.ApplicationSettings.AppearanceSettings.DefaultLayerColor = value; }
        public static System.Drawing.Color CommandPromptTextColor { get => Rhino.ApplicationSettings.AppearanceSettings.CommandPromptTextColor; set => Rhino.ApplicationSettings.AppearanceSettings.CommandPromptTextColor = value; }
        public static System.Drawing.Color CommandPromptBackgroundColor { get => Rhino.ApplicationSettings.AppearanceSettings.CommandPromptBackgroundColor; set => Rhino.ApplicationSettings.AppearanceSettings.CommandPromptBackgroundColor = value; }
        public static System.Drawing.Color SelectionWindowFillColor { get => Rhino.ApplicationSettings.AppearanceSettings.SelectionWindowFillColor; set => Rhino.ApplicationSettings.AppearanceSettings.SelectionWindowFillColor = value; }
        public static int LanguageIdentifier { get => Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier; set => Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier = value; }
    }
    public static class ModelAidSettings
    {
        public static bool GridSnap { get => Rhino.ApplicationSettings.ModelAidSettings.GridSnap; set => Rhino.ApplicationSettings.ModelAidSettings.GridSnap = value; }
        public static bool Osnap { get => Rhino.ApplicationSettings.ModelAidSettings.Osnap; set => Rhino.ApplicationSettings.ModelAidSettings.Osnap = value; }
        public static bool Ortho { get => Rhino.ApplicationSettings.ModelAidSettings.Ortho; set => Rhino.ApplicationSettings.ModelAidSettings.Ortho = value; }
        public static bool AutoGumballEnabled { get => Rhino.ApplicationSettings.ModelAidSettings.AutoGumballEnabled; set => Rhino.ApplicationSettings.ModelAidSettings.AutoGumballEnabled = value; }
    }
}
