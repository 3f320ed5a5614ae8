// Stand-in for RhinoCommon (Rhino can't be had here): command-line input run the way Rhino scripts run it, written from what the project calls.
// Every prompt reads the next word of the running macro (RhinoApp.RunScript); with no word left it cancels (Nothing where AcceptNothing).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Undo = 6, Point = 8, Object = 12, String = 13 }
}

namespace Rhino.Input.Custom
{
    [Flags]
    public enum GeometryAttributeFilter : uint { ClosedCurve = 4, OpenCurve = 8, AcceptAllAttributes = 0xffffffff }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    enum OptionKind { Plain, Toggle, Double, Integer, List }

    /// <summary>A command-line option added to a prompt; Option() returns the one the last word named.</summary>
    public class CommandLineOption
    {
        internal OptionKind Kind;
        internal OptionToggle Toggle; internal OptionDouble Double; internal OptionInteger Integer;
        internal string[] ListEnglish = new string[0], ListLocal = new string[0];
        internal string ValueEnglish;
        internal Array EnumValues;
        public int Index { get; internal set; }
        public string EnglishName { get; internal set; }
        internal string LocalName { get; set; }
        public int CurrentListOptionIndex { get; internal set; } = -1;
        internal bool Matches(string name) => string.Equals(name, EnglishName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, LocalName, StringComparison.OrdinalIgnoreCase);
        internal int FindListValue(string value)
        {
            for (int i = 0; i < ListEnglish.Length; i++)
                if (string.Equals(value, ListEnglish[i], StringComparison.OrdinalIgnoreCase) || string.Equals(value, ListLocal[i], StringComparison.OrdinalIgnoreCase)) return i;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 0 && n < ListEnglish.Length ? n : -1;
        }
        /// <summary>Sets the option from the text after '='; false when the text does not fit.</summary>
        internal bool SetValue(string value)
        {
            switch (Kind)
            {
                case OptionKind.Toggle:
                    var v = Macro.StripPrefix(value);
                    if (Toggle.Matches(v, out bool b)) { Toggle.CurrentValue = b; return true; }
                    return false;
                case OptionKind.Double:
                    if (!GetBaseClass.TryParseNumber(value, out double d)) return false;
                    Double.CurrentValue = d; return true;
                case OptionKind.Integer:
                    if (!GetBaseClass.TryParseNumber(value, out double n)) return false;
                    Integer.CurrentValue = (int)Math.Round(n); return true;
                case OptionKind.List:
                    int i = FindListValue(Macro.StripPrefix(value));
                    if (i < 0) return false;
                    CurrentListOptionIndex = i; return true;
                default:
                    ValueEnglish = Macro.StripPrefix(value); return true;
            }
        }
    }

    public class OptionToggle
    {
        readonly string m_off, m_on;
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; m_off = offValue; m_on = onValue; }
        public OptionToggle(bool initialValue, LocalizeStringPair offValue, LocalizeStringPair onValue) : this(initialValue, offValue?.English, onValue?.English) { }
        public bool CurrentValue { get; set; }
        internal bool Matches(string word, out bool value)
        {
            value = string.Equals(word, m_on, StringComparison.OrdinalIgnoreCase) || string.Equals(word, "True", StringComparison.OrdinalIgnoreCase);
            return value || string.Equals(word, m_off, StringComparison.OrdinalIgnoreCase) || string.Equals(word, "False", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A number option; values outside the limits are clamped.</summary>
    public class OptionDouble
    {
        readonly double m_lower = double.MinValue, m_upper = double.MaxValue;
        double m_value;
        public OptionDouble(double initialValue) { m_value = initialValue; }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) : this(initialValue) { m_lower = lowerLimit; m_upper = upperLimit; }
        public OptionDouble(double initialValue, bool setLowerLimit, double limit) : this(initialValue) { if (setLowerLimit) m_lower = limit; else m_upper = limit; }
        public double CurrentValue { get => m_value; set => m_value = Math.Max(m_lower, Math.Min(m_upper, value)); }
    }

    /// <summary>An integer option; values outside the limits are clamped.</summary>
    public class OptionInteger
    {
        readonly int m_lower = int.MinValue, m_upper = int.MaxValue;
        int m_value;
        public OptionInteger(int initialValue) { m_value = initialValue; }
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit) : this(initialValue) { m_lower = lowerLimit; m_upper = upperLimit; }
        public OptionInteger(int initialValue, bool setLowerLimit, int limit) : this(initialValue) { if (setLowerLimit) m_lower = limit; else m_upper = limit; }
        public int CurrentValue { get => m_value; set => m_value = Math.Max(m_lower, Math.Min(m_upper, value)); }
    }

    public partial class GetBaseClass : IDisposable
    {
        readonly List<CommandLineOption> m_options = new List<CommandLineOption>();
        CommandLineOption m_option;
        bool m_acceptNothing, m_acceptNumber, m_acceptString, m_acceptUndo;
        GetResult m_result = GetResult.NoResult;
        double m_number = RhinoMath.UnsetValue;
        string m_string;
        Point3d m_point = Point3d.Unset;

        internal string Prompt { get; private set; } = "";
        public void SetCommandPrompt(string prompt) { Prompt = prompt ?? ""; }
        public void SetCommandPrompt(LocalizeStringPair prompt) => SetCommandPrompt(prompt?.Local);
        public void AcceptNothing(bool enable) { m_acceptNothing = enable; }
        /// <summary>
        /// The acceptZero argument is ignored in this stub, so a typed 0 is taken as a number. In
        /// RhinoCommon, passing false makes the prompt refuse zero.
        /// </summary>
        public void AcceptNumber(bool enable, bool acceptZero) { m_acceptNumber = enable; }
        public void AcceptString(bool enable) { m_acceptString = enable; }
        public void AcceptUndo(bool enable) { m_acceptUndo = enable; }
        /// <summary>
        /// This is empty in this stub, so only GetPoint reads points. In RhinoCommon, enabling it
        /// lets prompts such as GetOption or GetString return a typed point with a Point result.
        /// </summary>
        public void AcceptPoint(bool enable) { }
        public void AcceptEnterWhenDone(bool enable) { m_acceptNothing |= enable; }
        public RhinoView View() => RhinoDoc.ActiveDoc?.Views.ActiveView;
        public object Tag { get; set; }

        int Add(CommandLineOption o) { o.Index = m_options.Count + 1; m_options.Add(o); return o.Index; }
        CommandLineOption NewOption(string english, string local, OptionKind kind) => new CommandLineOption { EnglishName = english, LocalName = local ?? english, Kind = kind };

        public int AddOption(string englishOption) => Add(NewOption(englishOption, null, OptionKind.Plain));
        public int AddOption(string englishOption, string englishOptionValue) { var o = NewOption(englishOption, null, OptionKind.Plain); o.ValueEnglish = englishOptionValue; return Add(o); }
        public int AddOption(LocalizeStringPair optionName) => Add(NewOption(optionName.English, optionName.Local, OptionKind.Plain));
        public int AddOption(LocalizeStringPair optionName, LocalizeStringPair optionValue) { var o = NewOption(optionName.English, optionName.Local, OptionKind.Plain); o.ValueEnglish = optionValue?.English; return Add(o); }
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) { var o = NewOption(englishName, null, OptionKind.Toggle); o.Toggle = toggleValue; return Add(o); }
        public int AddOptionToggle(LocalizeStringPair optionName, ref OptionToggle toggleValue) { var o = NewOption(optionName.English, optionName.Local, OptionKind.Toggle); o.Toggle = toggleValue; return Add(o); }
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => AddOptionDouble(englishName, ref numberValue, null);
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt) { var o = NewOption(englishName, null, OptionKind.Double); o.Double = numberValue; return Add(o); }
        public int AddOptionDouble(LocalizeStringPair optionName, ref OptionDouble numberValue) => AddOptionDouble(optionName, ref numberValue, null);
        public int AddOptionDouble(LocalizeStringPair optionName, ref OptionDouble numberValue, string prompt) { var o = NewOption(optionName.English, optionName.Local, OptionKind.Double); o.Double = numberValue; return Add(o); }
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => AddOptionInteger(englishName, ref intValue, null);
        public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt) { var o = NewOption(englishName, null, OptionKind.Integer); o.Integer = intValue; return Add(o); }
        public int AddOptionInteger(LocalizeStringPair optionName, ref OptionInteger intValue) => AddOptionInteger(optionName, ref intValue, null);
        public int AddOptionInteger(LocalizeStringPair optionName, ref OptionInteger intValue, string prompt) { var o = NewOption(optionName.English, optionName.Local, OptionKind.Integer); o.Integer = intValue; return Add(o); }
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            var o = NewOption(englishOptionName, null, OptionKind.List); o.ListEnglish = o.ListLocal = listValues.ToArray(); o.CurrentListOptionIndex = listCurrentIndex; return Add(o);
        }
        public int AddOptionList(LocalizeStringPair optionName, IEnumerable<LocalizeStringPair> listValues, int listCurrentIndex)
        {
            var o = NewOption(optionName.English, optionName.Local, OptionKind.List); var values = listValues.ToArray();
            o.ListEnglish = values.Select(v => v.English).ToArray(); o.ListLocal = values.Select(v => v.Local).ToArray(); o.CurrentListOptionIndex = listCurrentIndex; return Add(o);
        }
        public int AddOptionEnumList<T>(string englishOptionName, T defaultValue) where T : struct, IConvertible => AddOptionEnumList(englishOptionName, defaultValue, (T[])Enum.GetValues(typeof(T)));
        public int AddOptionEnumList<T>(string englishOptionName, T defaultValue, T[] include) where T : struct, IConvertible
        {
            var o = NewOption(englishOptionName, null, OptionKind.List);
            o.ListEnglish = o.ListLocal = include.Select(v => v.ToString()).ToArray(); o.EnumValues = include;
            o.CurrentListOptionIndex = Math.Max(0, Array.IndexOf(include, defaultValue)); return Add(o);
        }
        public int AddOptionEnumList<T>(LocalizeStringPair optionName, T defaultValue) where T : struct, IConvertible { int i = AddOptionEnumList(optionName.English, defaultValue); m_options[i - 1].LocalName = optionName.Local; return i; }
        public T GetSelectedEnumValue<T>() where T : struct, IConvertible
        {
            var o = m_option;
            if (o == null || o.EnumValues == null || o.CurrentListOptionIndex < 0 || o.CurrentListOptionIndex >= o.EnumValues.Length) throw new InvalidOperationException("no enum option was chosen");
            return (T)o.EnumValues.GetValue(o.CurrentListOptionIndex);
        }
        public void ClearCommandOptions() { m_options.Clear(); }

        public CommandLineOption Option() => m_option;
        public int OptionIndex() => m_option?.Index ?? -1;
        public double Number() => m_number;
        public string StringResult() => m_string ?? "";
        public Point3d Point() => m_point;
        public GetResult Result() => m_result;
        public Result CommandResult()
        {
            switch (m_result)
            {
                case GetResult.Cancel: case GetResult.NoResult: return Commands.Result.Cancel;
                case GetResult.Nothing: return Commands.Result.Nothing;
                default: return Commands.Result.Success;
            }
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        // ---- the scripted-input engine shared by every prompt ----
        /// <summary>Ends a prompt; Option() names an option only after an Option result, as in Rhino.</summary>
        internal GetResult Finish(GetResult result) { m_result = result; if (result != GetResult.Option) m_option = null; return result; }
        internal GetResult FinishNumber(double number) { m_number = number; return Finish(GetResult.Number); }
        internal GetResult FinishString(string text) { m_string = text; return Finish(GetResult.String); }
        internal GetResult FinishPoint(Point3d point) { m_point = point; return Finish(GetResult.Point); }
        /// <summary>
        /// Result when the macro gives Enter or has no word left. A prompt asked again and again with no word left cancels
        /// after a while, so a command that loops until Cancel ends.
        /// </summary>
        internal GetResult FinishEmpty() => Finish(m_acceptNothing && Macro.EmptyReads() < 100 ? GetResult.Nothing : GetResult.Cancel);

        internal static bool TryParseNumber(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Unset;
            if (string.IsNullOrEmpty(text)) return false;
            // Here the leading w is only stripped, and every typed point is taken as world
            // coordinates. In Rhino, a point typed without a prefix is read in the active
            // construction plane, and only the w prefix makes it world.
            if (text[0] == 'w' || text[0] == 'W') text = text.Substring(1);
            var parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var c = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!TryParseNumber(parts[i], out c[i])) return false;
            point = new Point3d(c[0], c[1], c[2]); return true;
        }

        CommandLineOption FindOption(string name) => m_options.FirstOrDefault(o => o.Matches(name));

        /// <summary>
        /// Reads the option word at the head of the macro: "Name=Value" sets the option, a bare option name flips a toggle
        /// or takes the following word when it fits; either makes the prompt return Option, as Rhino does.
        /// </summary>
        internal bool ReadOptions(out GetResult result)
        {
            result = GetResult.NoResult;
            var w = Macro.Peek();
            if (w == null || w.Quoted) return false;
            string name = w.Text, value = null; int eq = name.IndexOf('=');
            if (eq > 0) { value = name.Substring(eq + 1); name = name.Substring(0, eq); }
            var o = FindOption(Macro.StripPrefix(name));
            if (o == null) return false;
            Macro.Next();
            m_option = o;
            if (value != null) o.SetValue(value);
            else if (o.Kind == OptionKind.Toggle) o.Toggle.CurrentValue = !o.Toggle.CurrentValue;
            else if (o.Kind != OptionKind.Plain)
            {
                var next = Macro.Peek();
                if (next != null && !Macro.IsEnter(next) && o.SetValue(next.Text)) Macro.Next();
            }
            result = Finish(GetResult.Option); return true;
        }

        /// <summary>The common tail of a prompt: options, then Enter / number / string / undo; anything else cancels.</summary>
        internal GetResult ReadSimple(Func<MacroWord, GetResult?> own)
        {
            if (ReadOptions(out var rc)) return rc;
            var w = Macro.Next();
            if (w == null || Macro.IsEnter(w)) return FinishEmpty();
            var r = own?.Invoke(w);
            if (r.HasValue) return r.Value;
            if (m_acceptUndo && !w.Quoted && string.Equals(Macro.StripPrefix(w.Text), "Undo", StringComparison.OrdinalIgnoreCase)) return Finish(GetResult.Undo);
            if (m_acceptNumber && TryParseNumber(w.Text, out double d)) return FinishNumber(d);
            if (m_acceptString) return FinishString(w.Text);
            return Finish(GetResult.Cancel);
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => ReadSimple(null);
    }

    public class GetString : GetBaseClass
    {
        public GetResult Get() => ReadSimple(w => FinishString(w.Text));
    }

    public class GetNumber : GetBaseClass
    {
        public GetResult Get() => ReadSimple(w => TryParseNumber(w.Text, out double d) ? FinishNumber(d) : (GetResult?)null);
    }

    public class GetInteger : GetBaseClass
    {
        public new int Number() => (int)Math.Round(base.Number());
        public GetResult Get() => ReadSimple(w => TryParseNumber(w.Text, out double d) ? FinishNumber(Math.Round(d)) : (GetResult?)null);
    }

    public partial class GetPoint : GetBaseClass
    {
        Func<Point3d, Point3d> m_constraint;
        public GetPoint() { }
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        public event EventHandler<GetPointMouseEventArgs> MouseMove;
        public event EventHandler<GetPointMouseEventArgs> MouseDown;
        public event EventHandler<DrawEventArgs> PostDrawObjects;
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) => DynamicDraw?.Invoke(this, e);
        protected virtual void OnMouseMove(GetPointMouseEventArgs e) => MouseMove?.Invoke(this, e);
        protected virtual void OnMouseDown(GetPointMouseEventArgs e) => MouseDown?.Invoke(this, e);
        protected virtual void OnPostDrawObjects(DrawEventArgs e) => PostDrawObjects?.Invoke(this, e);

        /// <summary>
        /// This is empty in this stub. In RhinoCommon, it sets the base point used by ortho snap
        /// and by the distance shown in the status bar.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        // Snap points only attract the (absent) mouse; typed points never snap.
        public void AddSnapPoint(Point3d point) { }
        public void AddSnapPoints(Point3d[] points) { }
        /// <summary>
        /// This is empty in this stub. In RhinoCommon, it draws a dynamic line from startPoint to
        /// the cursor while the point is picked.
        /// </summary>
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }
        public void PermitObjectSnap(bool permit) { }
        public void PermitOrthoSnap(bool permit) { }
        public bool FullFrameRedrawDuringGet { get; set; }

        /// <summary>
        /// Here allowPickingPointOffObject is ignored, as it is in the Curve overload below: every
        /// typed point is moved onto the object. In RhinoCommon, true lets a point off the object
        /// through.
        /// </summary>
        public bool Constrain(Mesh mesh, bool allowPickingPointOffObject) { if (mesh == null) return false; m_constraint = p => mesh.ClosestPoint(p); return true; }
        public bool Constrain(Curve curve, bool allowPickingPointOffObject)
        {
            if (curve == null) return false;
            m_constraint = p => curve.ClosestPoint(p, out double t) ? curve.PointAt(t) : p; return true;
        }
        public bool Constrain(Plane plane, bool allowElevator) { m_constraint = p => plane.ClosestPoint(p); return plane.IsValid; }
        public bool Constrain(Line line) { m_constraint = p => line.ClosestPoint(p, false); return line.IsValid; }
        public bool Constrain(Point3d from, Point3d to) => Constrain(new Line(from, to));
        public void ClearConstraints() { m_constraint = null; }

        /// <summary>Reads a point "x,y,z" (or "x,y") from the macro; a constraint moves it onto the object as Rhino does.</summary>
        public GetResult Get() => Get(false, false);
        public GetResult Get(bool onMouseUp) => Get(onMouseUp, false);
        /// <summary>
        /// Here get2DPoint is ignored, and the answer is a 3-D point with a Point result. In
        /// RhinoCommon, true asks for a 2-D window point instead.
        /// </summary>
        public GetResult Get(bool onMouseUp, bool get2DPoint) => ReadSimple(w =>
        {
            if (w.Quoted || !TryParsePoint(w.Text, out var p)) return null;
            // With a gumball shown, a typed point is its drag: a mouse down on it, then a move to the point.
            var dc = Rhino.UI.Gumball.GumballDisplayConduit.Shown;
            if (dc != null && dc.Enabled)
            {
                var vp = View()?.ActiveViewport;
                OnMouseDown(new GetPointMouseEventArgs(this, vp, dc.Gumball.Frame.Plane.Origin, default(System.Drawing.Point)));
                OnMouseMove(new GetPointMouseEventArgs(this, vp, p, default(System.Drawing.Point)));
            }
            var rc = FinishPoint(m_constraint != null ? m_constraint(p) : p);
            PointRead(Point());
            return rc;
        });
        internal virtual void PointRead(Point3d point) { }
    }

    public class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(GetPoint source, Point3d currentPoint, RhinoViewport viewport, DisplayPipeline display) : base(viewport, display, RhinoDoc.ActiveDoc)
        { Source = source; CurrentPoint = currentPoint; }
        public GetPoint Source { get; }
        public Point3d CurrentPoint { get; }
    }

    public class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(GetPoint source, RhinoViewport viewport, Point3d point, System.Drawing.Point windowPoint) { Source = source; Viewport = viewport; Point = point; WindowPoint = windowPoint; }
        public GetPoint Source { get; }
        public RhinoViewport Viewport { get; }
        public Point3d Point { get; }
        public System.Drawing.Point WindowPoint { get; }
        /// <summary>
        /// These are fixed at false in this stub. RhinoCommon reports whether Shift or Control was
        /// held when the mouse event fired.
        /// </summary>
        public bool ShiftKeyDown => false;
        public bool ControlKeyDown => false;
        public bool Cancel { get; set; }
    }

    public class GetLine : GetBaseClass
    {
        /// <summary>Reads the two end points from the macro.</summary>
        public Result Get(out Line line)
        {
            line = Line.Unset;
            var a = new GetPoint(); var ra = a.Get();
            if (ra != GetResult.Point) { Finish(ra); return ra == GetResult.Nothing ? Commands.Result.Nothing : Commands.Result.Cancel; }
            var b = new GetPoint(); var rb = b.Get();
            if (rb != GetResult.Point) { Finish(rb); return Commands.Result.Cancel; }
            line = new Line(a.Point(), b.Point()); Finish(GetResult.Point); return Commands.Result.Success;
        }
    }

    /// <summary>A transform prompt: it reads a point like GetPoint, and a point read sets Transform from CalculateTransform.</summary>
    public abstract class GetTransform : GetPoint
    {
        public abstract Transform CalculateTransform(RhinoViewport viewport, Point3d point);
        public bool HaveTransform { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        internal override void PointRead(Point3d point)
        {
            Transform = CalculateTransform(View()?.ActiveViewport, point); HaveTransform = true;
        }
        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            Transform = CalculateTransform(e.Viewport, e.Point); HaveTransform = true; base.OnMouseMove(e);
        }
    }

    public enum PickStyle { PointPick = 1 }

    /// <summary>Pick state handed to gumball picking; nothing is ever under the (absent) mouse.</summary>
    public class PickContext : IDisposable
    {
        public RhinoView View { get; set; }
        public PickStyle PickStyle { get; set; }
        public Line PickLine { get; set; }
        /// <summary>
        /// SetPickTransform and UpdateClippingPlanes are empty in this stub. In RhinoCommon, they
        /// set the transform and the clipping planes that hit tests use.
        /// </summary>
        public void SetPickTransform(Transform transform) { }
        public void UpdateClippingPlanes() { }
        public void Dispose() { }
    }

    public partial class GetObject : GetBaseClass
    {
        readonly List<ObjRef> m_objects = new List<ObjRef>();
        GetObjectGeometryFilter m_filter;
        bool m_preSelect = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; } = GeometryAttributeFilter.AcceptAllAttributes;
        public bool SubObjectSelect { get; set; } = true;
        /// <summary>
        /// The selection code shown here does not read this property. In RhinoCommon, true makes
        /// picking one member of a group select the whole group.
        /// </summary>
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { m_preSelect = enable; }
        public void DisablePreSelect() { m_preSelect = false; }
        public void EnableUnselectObjectsOnExit(bool enable) { }
        public void EnableClearObjectsOnEntry(bool enable) { }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) { m_filter = filter; }

        public int ObjectCount => m_objects.Count;
        public ObjRef Object(int index) => m_objects[index];
        public ObjRef[] Objects() => m_objects.ToArray();
        public void ClearObjects() { m_objects.Clear(); }

        public GetResult Get() => GetMultiple(1, 1);
        /// <summary>
        /// Takes the document's selected objects that pass the filters (as Rhino takes a preselection); when they are fewer
        /// than minimumNumber, the object ids at the head of the macro are added (up to maximumNumber, 0 = any count; an
        /// Enter after them ends the list). Nothing selected and Enter gives Nothing where AcceptNothing or minimumNumber
        /// is 0; any other word cancels.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            m_objects.Clear();
            if (ReadOptions(out var rc)) return rc;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Finish(GetResult.Cancel);
            int min = Math.Max(1, minimumNumber);
            bool Full() => maximumNumber > 0 && m_objects.Count >= maximumNumber;
            if (m_preSelect)
            {
                foreach (var o in doc.Objects.GetSelectedObjects(false, (GeometryFilter & ObjectType.Grip) != 0).Where(Accepts))
                    if (!Full()) m_objects.Add(new ObjRef(o));
                if (m_objects.Count >= min) return Finish(GetResult.Object);
            }
            MacroWord w;
            // A word "{id}:e5" / "{id}:v12" picks that mesh topology edge / topology vertex of the object as a sub-object.
            while (!Full() && (w = Macro.Peek()) != null && !w.Quoted && TryParseObject(w.Text, out var id, out var ci))
            {
                Macro.Next();
                var obj = doc.Objects.FindId(id);
                if (obj == null || !Accepts(obj, ci)) return Finish(GetResult.Cancel);
                if (m_objects.All(r => r.ObjectId != id || r.GeometryComponentIndex.Index != ci.Index || r.GeometryComponentIndex.ComponentIndexType != ci.ComponentIndexType))
                    m_objects.Add(new ObjRef(obj, ci));
            }
            w = Macro.Peek();
            if (m_objects.Count == 0) { Macro.Next(); return w != null && Macro.IsEnter(w) && minimumNumber <= 0 ? Finish(GetResult.Nothing) : w == null || Macro.IsEnter(w) ? FinishEmpty() : Finish(GetResult.Cancel); }
            if (w != null && Macro.IsEnter(w) && !Full()) Macro.Next();
            return Finish(m_objects.Count >= min ? GetResult.Object : GetResult.Cancel);
        }

        static bool TryParseObject(string text, out Guid id, out ComponentIndex ci)
        {
            ci = ComponentIndex.Unset;
            int colon = text.LastIndexOf(':');
            if (colon < 0) return Guid.TryParse(text, out id);
            var part = text.Substring(colon + 1);
            var type = part.StartsWith("e") ? ComponentIndexType.MeshTopologyEdge : part.StartsWith("v") ? ComponentIndexType.MeshTopologyVertex : ComponentIndexType.InvalidType;
            if (!Guid.TryParse(text.Substring(0, colon), out id) || type == ComponentIndexType.InvalidType || !int.TryParse(part.Substring(1), out int index)) return false;
            ci = new ComponentIndex(type, index); return true;
        }

        bool Accepts(RhinoObject obj) => Accepts(obj, ComponentIndex.Unset);
        bool Accepts(RhinoObject obj, ComponentIndex ci)
        {
            if (obj == null) return false;
            var type = obj.ObjectType; var f = GeometryFilter;
            if (ci.ComponentIndexType != ComponentIndexType.InvalidType)
            {
                if (!SubObjectSelect || !(obj.Geometry is Mesh mesh)) return false;
                bool edge = ci.ComponentIndexType == ComponentIndexType.MeshTopologyEdge;
                if (ci.Index < 0 || ci.Index >= (edge ? mesh.TopologyEdges.Count : mesh.TopologyVertices.Count)) return false;
                type = edge ? ObjectType.MeshEdge : ObjectType.MeshVertex;
            }
            bool ok = f == ObjectType.None || f == ObjectType.AnyObject || (f & type) != 0;
            if (!ok && (type == ObjectType.Extrusion || type == ObjectType.Brep) && (f & (ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter)) != 0) ok = true;
            if (!ok) return false;
            var geometry = obj.Geometry;
            var a = GeometryAttributeFilter;
            if (a != GeometryAttributeFilter.AcceptAllAttributes && geometry is Curve curve)
            {
                bool closed = curve.IsClosed;
                if ((a & (GeometryAttributeFilter.ClosedCurve | GeometryAttributeFilter.OpenCurve)) != 0 &&
                    !((closed && (a & GeometryAttributeFilter.ClosedCurve) != 0) || (!closed && (a & GeometryAttributeFilter.OpenCurve) != 0))) return false;
            }
            return m_filter == null || m_filter(obj, geometry, ci);
        }
    }
}

namespace Rhino.Input
{
    /// <summary>One-call prompts, each run on the macro like the Get classes.</summary>
    public static class RhinoGet
    {
        static Result ToResult(GetResult r) => r == GetResult.Nothing ? Result.Nothing : r == GetResult.Cancel || r == GetResult.NoResult ? Result.Cancel : Result.Success;

        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            rhObject = null;
            using (var go = new Custom.GetObject())
            {
                go.SetCommandPrompt(prompt); go.AcceptNothing(acceptNothing); go.GeometryFilter = filter;
                var r = go.Get();
                if (r == GetResult.Object) { rhObject = go.Object(0); return Result.Success; }
                return ToResult(r);
            }
        }
        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            rhObjects = null;
            using (var go = new Custom.GetObject())
            {
                go.SetCommandPrompt(prompt); go.AcceptNothing(acceptNothing); go.GeometryFilter = filter;
                var r = go.GetMultiple(1, 0);
                if (r == GetResult.Object) { rhObjects = go.Objects(); return Result.Success; }
                return ToResult(r);
            }
        }
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            using (var gs = new Custom.GetString())
            {
                gs.SetCommandPrompt(prompt); gs.AcceptNothing(acceptNothing);
                var r = gs.Get();
                if (r == GetResult.String) outputString = gs.StringResult();
                return ToResult(r);
            }
        }
    }
}
