// Stand-in for Rhino's own Eto platform (Rhino can't be had here): the one generic handler, written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
    /// <summary>
    /// A transparent proxy for any Eto handler interface: a property bag that answers getters with what setters
    /// stored and with defaults otherwise. A setter that changes a value raises the widget's On{Name}Changed
    /// callback; windows, common dialogs, message boxes, grids and timers get the few behaviours below.
    /// </summary>
    sealed class HeadlessHandler : RealProxy, IRemotingTypeInfo
    {
        const string ClosedKey = "\0closed";
        static readonly Dictionary<Type, Dictionary<string, Type>> s_properties = new Dictionary<Type, Dictionary<string, Type>>();
        static readonly Dictionary<(Type, string), MethodInfo> s_callbacks = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<Widget> StartedTimers = new HashSet<Widget>();

        readonly Type m_type;
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        object m_proxy;

        HeadlessHandler(Type type) : base(type) { m_type = type; }

        public static object Create(Type type)
        {
            var handler = new HeadlessHandler(type);
            return handler.m_proxy = handler.GetTransparentProxy();
        }

        string IRemotingTypeInfo.TypeName { get => m_type.FullName; set { } }

        bool IRemotingTypeInfo.CanCastTo(Type fromType, object o) => fromType.IsAssignableFrom(m_type);

        Widget Widget => m_values.TryGetValue("Widget", out var w) ? w as Widget : null;

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var args = call.Args;
            try
            {
                var result = Call((MethodInfo)call.MethodBase, args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e, call);
            }
        }

        object Call(MethodInfo method, object[] args)
        {
            var name = method.Name;
            if (method.DeclaringType == typeof(object))
            {
                if (name == "Equals") return ReferenceEquals(m_proxy, args[0]);
                if (name == "GetHashCode") return RuntimeHelpers.GetHashCode(this);
                return "Headless " + m_type.FullName;
            }
            if (name.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0)
                return Get(name.Substring(4), method.ReturnType);
            if (name.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
            {
                Set(name.Substring(4), args[0]);
                return null;
            }

            var parameters = method.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
                if (parameters[i].IsOut) args[i] = Default(parameters[i].Name, parameters[i].ParameterType.GetElementType());

            switch (name)
            {
                case "Show":
                case "ShowModal":
                case "ShowModalAsync":
                    if (Widget is Window window) Show(window, name != "Show");
                    break;
                case "Close":
                    if (Widget is Window) Close();
                    break;
                case "ShowDialog":
                    return ShowDialog();
                case "Invoke":
                case "AsyncInvoke":
                    // Both names run the action at once, on the calling thread, before returning.
                    // Eto's AsyncInvoke instead queues the action for the UI thread and returns
                    // without waiting.
                    if (args.Length == 1 && args[0] is Action action) action();
                    break;
                case "Start":
                    // Starting a timer only adds it to StartedTimers and sets no clock running,
                    // unlike Eto's UITimer, which raises Elapsed by itself every interval.
                    if (Widget is UITimer) lock (StartedTimers) StartedTimers.Add(Widget);
                    break;
                case "Stop":
                    if (Widget is UITimer) lock (StartedTimers) StartedTimers.Remove(Widget);
                    break;
                case "SelectRow":
                case "UnselectRow":
                case "SelectAll":
                case "UnselectAll":
                    SelectRows(name, args);
                    break;
                case "GetCellAt":
                    return CellAt((PointF)args[0]);
                case "GetDragInfo":
                    return DragInfo(((DragEventArgs)args[0]).Location);
            }
            if (name.StartsWith("Create", StringComparison.Ordinal))
                StoreArguments(parameters, args);
            return Default(name, method.ReturnType);
        }

        object Get(string name, Type type)
        {
            if (m_values.TryGetValue(name, out var value)) return value;
            switch (name)
            {
                case "Width":
                case "Height":
                    if (type == typeof(int) && m_values.TryGetValue("Size", out var s) && s is Size size) return name == "Width" ? size.Width : size.Height;
                    break;
                case "Size":
                    if (type == typeof(Size) && m_values.TryGetValue("Frames", out var f) && f is IEnumerable<IconFrame> frames && frames.Any())
                        return frames.First().Size;
                    break;
                case "SelectedItems":
                    if (m_values.TryGetValue("SelectedItem", out var item)) return item == null ? new List<object>() : new List<object> { item };
                    if (m_values.TryGetValue("DataStore", out var store) && store is IEnumerable<object> items)
                        return Rows().Where(r => r >= 0).Select(r => items.ElementAtOrDefault(r)).ToList();
                    break;
                case "VisualControls":
                    if (Widget is Eto.Forms.Container container) return container.Controls.Where(c => c != null).ToList();
                    break;
                case "Filenames":
                    var file = Get("FileName", typeof(string)) as string;
                    return string.IsNullOrEmpty(file) ? new List<string>() : new List<string> { file };
            }
            value = Default(name, type);
            if (value != null && !type.IsValueType && name != "SelectedItems") m_values[name] = value;   // the selection is computed on every read
            return value;
        }

        void Set(string name, object value)
        {
            var old = Get(name, PropertiesOf(m_type).TryGetValue(name, out var declared) ? declared : typeof(object));
            if (name == "SelectedRows") value = new List<int>(value as IEnumerable<int> ?? Enumerable.Empty<int>());
            m_values[name] = value;
            if (value is Size size && name == "Size")
            {
                m_values["Width"] = size.Width;
                m_values["Height"] = size.Height;
            }
            else if ((name == "Width" || name == "Height") && value is int length && Get("Size", typeof(Size)) is Size current)
                m_values["Size"] = name == "Width" ? new Size(length, current.Height) : new Size(current.Width, length);
            if (name == "DataStore") ClearSelection();
            if (!Equals(old, value)) RaiseChanged(name);
        }

        /// <summary>New data drops the selection, as the platforms do.</summary>
        void ClearSelection()
        {
            if (m_values.TryGetValue("SelectedIndex", out var index) && index is int i && i >= 0) Set("SelectedIndex", -1);
            if (m_values.TryGetValue("SelectedItem", out var item) && item != null) Set("SelectedItem", null);
            if (m_values.TryGetValue("SelectedRows", out var rows) && rows is List<int> list && list.Count > 0) SelectRows("UnselectAll", null);
        }

        void RaiseChanged(string name)
        {
            var widget = Widget;
            if (widget == null) return;
            RaiseCallback(widget, "On" + name + "Changed", EventArgs.Empty);
            if (name.StartsWith("Selected", StringComparison.Ordinal)) RaiseCallback(widget, "OnSelectionChanged", EventArgs.Empty);
        }

        /// <summary>Calls the widget's callback method of that name (the platform's way of raising its events).</summary>
        internal static bool RaiseCallback(Widget widget, string method, EventArgs e)
        {
            var callback = ((ICallbackSource)widget).Callback;
            if (callback == null) return false;
            MethodInfo target;
            lock (s_callbacks)
            {
                var key = (callback.GetType(), method);
                if (!s_callbacks.TryGetValue(key, out target))
                {
                    target = callback.GetType().GetInterfaces().SelectMany(i => i.GetMethods())
                        .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == 2
                            && m.GetParameters()[0].ParameterType.IsInstanceOfType(widget)
                            && m.GetParameters()[1].ParameterType.IsInstanceOfType(e));
                    s_callbacks[key] = target;
                }
            }
            if (target == null) return false;
            try { target.Invoke(callback, new object[] { widget, e }); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
            return true;
        }

        void Show(Window window, bool modal)
        {
            m_values[ClosedKey] = false;
            m_values["Visible"] = true;
            RaiseCallback(window, "OnLoadComplete", EventArgs.Empty);
            RaiseCallback(window, "OnShown", EventArgs.Empty);
            HeadlessEto.RaiseWindowShown(window);
            // A modal show closes the window again before it returns, while Eto's ShowModal waits
            // until the window is closed. Code after ShowModal therefore runs with OnClosing and
            // OnClosed already raised, unless OnClosing cancelled the close.
            if (modal) Close();
        }

        void Close()
        {
            if (m_values.TryGetValue(ClosedKey, out var closed) && (bool)closed) return;
            var window = Widget;
            var closing = new CancelEventArgs();
            RaiseCallback(window, "OnClosing", closing);
            if (closing.Cancel) return;
            m_values[ClosedKey] = true;
            m_values["Visible"] = false;
            RaiseCallback(window, "OnClosed", EventArgs.Empty);
        }

        /// <summary>Message boxes and common dialogs: print, then take a queued answer or the default one.</summary>
        DialogResult ShowDialog()
        {
            var kind = "Eto." + m_type.DeclaringType?.Name;
            var title = Get("Title", typeof(string)) as string;
            if (typeof(MessageBox.IHandler).IsAssignableFrom(m_type))
            {
                var buttons = (MessageBoxButtons)Get("Buttons", typeof(MessageBoxButtons));
                var preferred = (MessageBoxDefaultButton)Get("DefaultButton", typeof(MessageBoxDefaultButton));
                DialogResult result;
                if (HeadlessEto.TryTakeAnswer(out var answer)) result = answer is DialogResult r ? r : DialogResult.Cancel;
                else if (preferred == MessageBoxDefaultButton.No) result = DialogResult.No;
                else if (preferred == MessageBoxDefaultButton.Cancel) result = DialogResult.Cancel;
                else result = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.Ok;
                HeadlessEto.Print(kind, Get("Caption", typeof(string)) as string, Get("Text", typeof(string)) as string, result);
                return result;
            }
            if (typeof(FileDialog.IHandler).IsAssignableFrom(m_type) || typeof(SelectFolderDialog.IHandler).IsAssignableFrom(m_type))
            {
                var key = typeof(FileDialog.IHandler).IsAssignableFrom(m_type) ? "FileName" : "Directory";
                if (HeadlessEto.TryTakeAnswer(out var answer))
                {
                    var names = answer as string[] ?? (answer == null ? null : new[] { answer.ToString() });
                    if (names != null && names.Length > 0) Set(key, names[0]);
                    if (names != null && key == "FileName") m_values["Filenames"] = names.ToList();
                    if (names == null) m_values[key] = "";
                }
                var chosen = Get(key, typeof(string)) as string;
                HeadlessEto.Print(kind, title, "", string.IsNullOrEmpty(chosen) ? null : chosen);
                return string.IsNullOrEmpty(chosen) ? DialogResult.Cancel : DialogResult.Ok;
            }
            if (typeof(ColorDialog.IHandler).IsAssignableFrom(m_type))
            {
                if (HeadlessEto.TryTakeAnswer(out var answer))
                {
                    if (answer == null) return DialogResult.Cancel;
                    Set("Color", (Color)answer);
                }
                HeadlessEto.Print(kind, title, "", Get("Color", typeof(Color)));
                return DialogResult.Ok;
            }
            HeadlessEto.Print(kind, title, "", null);
            return DialogResult.Cancel;
        }

        List<int> Rows()
        {
            if (m_values.TryGetValue("SelectedRows", out var value) && value is List<int> rows) return rows;
            rows = new List<int>(value as IEnumerable<int> ?? Enumerable.Empty<int>());
            m_values["SelectedRows"] = rows;
            return rows;
        }

        void SelectRows(string name, object[] args)
        {
            var rows = Rows();
            var count = rows.Count;
            switch (name)
            {
                case "SelectRow":
                    if (!(bool)Get("AllowMultipleSelection", typeof(bool))) rows.Clear();
                    if (!rows.Contains((int)args[0])) rows.Add((int)args[0]);
                    break;
                case "UnselectRow":
                    rows.Remove((int)args[0]);
                    break;
                case "SelectAll":
                    rows.Clear();
                    if (Get("DataStore", typeof(object)) is IEnumerable store) rows.AddRange(Enumerable.Range(0, store.Cast<object>().Count()));
                    break;
                case "UnselectAll":
                    rows.Clear();
                    break;
            }
            if (Widget != null && (name.StartsWith("Select", StringComparison.Ordinal) || count != rows.Count))
                RaiseCallback(Widget, "OnSelectionChanged", EventArgs.Empty);
        }

        /// <summary>
        /// Where a point falls on a tree laid out headless: the header row (when shown), then the shown rows (each item, then
        /// its children while it is expanded), RowHeight tall each; the visible columns side by side, 100 wide where no
        /// width is set. The row is fractional: 2.5 is halfway down the third row, -0.5 on the header.
        /// </summary>
        float RowAt(PointF point, out List<ITreeGridItem> rows)
        {
            rows = new List<ITreeGridItem>();
            void Add(List<ITreeGridItem> list, IDataStore<ITreeGridItem> store)
            {
                for (int i = 0; store != null && i < store.Count; i++)
                {
                    list.Add(store[i]);
                    if (store[i].Expanded) Add(list, store[i] as IDataStore<ITreeGridItem>);
                }
            }
            Add(rows, Get("DataStore", typeof(object)) as IDataStore<ITreeGridItem>);
            var height = (int)Get("RowHeight", typeof(int));
            return point.Y / height - ((bool)Get("ShowHeader", typeof(bool)) ? 1 : 0);
        }

        TreeGridCell CellAt(PointF point)
        {
            var columns = ((Grid)Widget).Columns;
            float left = 0;
            var column = columns.Where(c => c.Visible).FirstOrDefault(c => point.X < (left += c.Width > 0 ? c.Width : 100));
            int row = (int)Math.Floor(RowAt(point, out var rows));
            var item = row >= 0 && row < rows.Count ? rows[row] : null;
            return new TreeGridCell(column, columns.IndexOf(column), row < 0 ? GridCellType.ColumnHeader : item == null ? GridCellType.None : GridCellType.Data, item);
        }

        /// <summary>A drop in the middle half of a row is over its item; above or below that, before or after it (past the rows, the last).</summary>
        TreeGridViewDragInfo DragInfo(PointF point)
        {
            var at = RowAt(point, out var rows);
            if (rows.Count == 0) return new TreeGridViewDragInfo((TreeGridView)Widget, null, null, null, GridDragPosition.Over);
            int row = Math.Max(0, Math.Min(rows.Count - 1, (int)Math.Floor(at)));
            var within = at - row;
            var position = within < 0.25f ? GridDragPosition.Before : within > 0.75f ? GridDragPosition.After : GridDragPosition.Over;
            return new TreeGridViewDragInfo((TreeGridView)Widget, rows[row].Parent, rows[row], null, position);
        }

        /// <summary>Create(...) arguments are kept under the property they name (family → Family, style → FontStyle).</summary>
        void StoreArguments(ParameterInfo[] parameters, object[] args)
        {
            var properties = PropertiesOf(m_type);
            for (int i = 0; i < parameters.Length; i++)
            {
                if (args[i] == null) continue;
                var match = properties.FirstOrDefault(p => string.Equals(p.Key, parameters[i].Name, StringComparison.OrdinalIgnoreCase))
                    .Key ?? properties.FirstOrDefault(p => p.Key.EndsWith(parameters[i].Name, StringComparison.OrdinalIgnoreCase)).Key;
                if (match != null && (Nullable.GetUnderlyingType(properties[match]) ?? properties[match]).IsInstanceOfType(args[i]))
                    m_values[match] = args[i];
            }
        }

        static Dictionary<string, Type> PropertiesOf(Type type)
        {
            lock (s_properties)
            {
                if (!s_properties.TryGetValue(type, out var properties))
                {
                    properties = new Dictionary<string, Type>();
                    foreach (var p in type.GetInterfaces().Concat(new[] { type }).SelectMany(t => t.GetProperties()))
                        properties[p.Name] = p.PropertyType;
                    s_properties[type] = properties;
                }
                return properties;
            }
        }

        /// <summary>What a value never set reads as: the platforms' usual defaults, empty collections, never a null Eto would trip on.</summary>
        static object Default(string name, Type type)
        {
            if (type == typeof(void)) return null;
            switch (name)
            {
                case "SelectedIndex" when type == typeof(int): return -1;
                case "RowHeight" when type == typeof(int): return 20;
                case "MaxValue" when type == typeof(int): return 100;
                case "MaxValue" when type == typeof(double): return double.MaxValue;
                case "MinValue" when type == typeof(double): return double.MinValue;
                case "Increment" when type == typeof(double): return 1.0;
                case "Opacity" when type == typeof(double): return 1.0;
                case "Scale" when type == typeof(float):
                case "RealScale" when type == typeof(float):
                case "LogicalPixelSize" when type == typeof(float):
                case "PointsPerPixel" when type == typeof(float): return 1f;
                case "Size" when type == typeof(float): return 9f;
                case "BitsPerPixel" when type == typeof(int): return 32;
                case "Enabled" when type == typeof(bool):
                case "Visible" when type == typeof(bool):
                case "IsPrimary" when type == typeof(bool):
                case "ShowHeader" when type == typeof(bool):
                case "RecurseToChildren" when type == typeof(bool): return true;
                case "Bounds" when type == typeof(RectangleF):
                // Screen geometry is fixed here: one primary screen, 1920 by 1080 at scale 1, in
                // place of the real displays that Eto's platforms report.
                case "WorkingArea" when type == typeof(RectangleF): return new RectangleF(0, 0, 1920, 1080);
                case "PrimaryScreen" when type == typeof(Screen): return new Screen();
                case "Screens" when type == typeof(IEnumerable<Screen>): return new List<Screen> { Screen.PrimaryScreen };
                case "Family" when type == typeof(FontFamily): return new FontFamily(FontFamilies.SansFamilyName);
                case "DataStore": return null;
            }
            if (type == typeof(string)) return "";
            if (type == typeof(bool?)) return false;
            if (type == typeof(Font)) return SystemFonts.Default();
            if (type == typeof(Task)) return Task.FromResult(true);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod("FromResult").MakeGenericMethod(type.GetGenericArguments()[0])
                    .Invoke(null, new[] { Default("", type.GetGenericArguments()[0]) });
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsInterface && typeof(IEnumerable).IsAssignableFrom(type))
            {
                var list = type.IsGenericType && type.GetGenericArguments().Length == 1
                    ? typeof(List<>).MakeGenericType(type.GetGenericArguments()[0]) : typeof(List<object>);
                return type.IsAssignableFrom(list) ? Activator.CreateInstance(list) : null;
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
