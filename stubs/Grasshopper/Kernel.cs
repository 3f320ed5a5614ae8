// Stand-in for Grasshopper (the host can't be had here): the component kernel, written from what LorneVia calls.
// Solving a component takes the values set on its input params and fills its outputs' values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_LoadingInstruction { Proceed, Abort }

    [Flags]
    public enum GH_Exposure { hidden = 1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128, obscure = 65536 }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public class GH_Document
    {
        public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();
        public List<IGH_DocumentObject> SelectedObjects() => Objects.Where(o => o.Attributes.Selected).ToList();
    }

    public class GH_Attributes
    {
        public bool Selected { get; set; }
    }

    public interface IGH_DocumentObject
    {
        GH_Attributes Attributes { get; }
    }

    public interface IGH_PreviewArgs
    {
        GH_Document Document { get; }
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
        System.Drawing.Color WireColour { get; }
        System.Drawing.Color WireColour_Selected { get; }
        int DefaultCurveThickness { get; }
        DisplayMaterial ShadeMaterial { get; }
    }

    /// <summary>One input or output of a component: its description and the values it holds.</summary>
    public class GH_Param
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public Type DataType { get; set; }
        /// <summary>The values the param holds: set on inputs before solving, filled on outputs by solving.</summary>
        public List<object> VolatileData { get; } = new List<object>();
        internal List<object> PersistentData { get; } = new List<object>();
        public void AddVolatileData(params object[] values) => VolatileData.AddRange(values);
    }

    public class GH_ComponentParamServer
    {
        public List<GH_Param> Input { get; } = new List<GH_Param>();
        public List<GH_Param> Output { get; } = new List<GH_Param>();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
        int Iteration { get; }
    }

    public abstract class GH_Component : IGH_DocumentObject
    {
        readonly List<Tuple<GH_RuntimeMessageLevel, string>> m_messages = new List<Tuple<GH_RuntimeMessageLevel, string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string Message { get; set; }
        public GH_Attributes Attributes { get; } = new GH_Attributes();
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public abstract Guid ComponentGuid { get; }
        protected virtual System.Drawing.Bitmap Icon => null;
        public System.Drawing.Bitmap Icon_24x24 => Icon;
        /// <summary>
        /// The clipping box is always empty and baking is off unless overridden; Grasshopper's
        /// component derives both from its output params.
        /// </summary>
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        public virtual bool IsBakeCapable => false;
        public bool Hidden { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => m_messages.Add(Tuple.Create(level, text));
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => m_messages.Where(m => m.Item1 == level).Select(m => m.Item2).ToList();
        public void ClearRuntimeMessages() => m_messages.Clear();

        /// <summary>Solves the component as Grasshopper does: clears the outputs; when a required input has no data, warns
        /// and stops; else BeforeSolveInstance, then SolveInstance once per item of the longest item-access input.</summary>
        public void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Output) p.VolatileData.Clear();
            foreach (var p in Params.Input.Where(p => !p.Optional && p.VolatileData.Count == 0 && p.PersistentData.Count == 0))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + p.NickName + " failed to collect data");
            if (RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count > 0) return;
            BeforeSolveInstance();
            int count = Params.Input.Where(p => p.Access == GH_ParamAccess.item).Select(p => Math.Max(p.VolatileData.Count, 1)).DefaultIfEmpty(1).Max();
            // The iterations run synchronously and nothing follows them, unlike Grasshopper's
            // solver, which calls AfterSolveInstance after the last SolveInstance.
            for (int i = 0; i < count; i++) SolveInstance(new GH_DataAccess(this, i));
        }

        protected virtual void BeforeSolveInstance() { }
        /// <summary>Asks the canvas and viewports to redraw; there are none here.</summary>
        public void OnDisplayExpired(bool redraw) { }

        public void ExpireSolution(bool recompute)
        {
            // Recomputes only this component, at once; in Grasshopper, ExpireSolution also expires
            // the objects downstream and leaves the new solution to the document.
            if (recompute) ComputeData();
        }

        public virtual void RemovedFromDocument(GH_Document document) { }
        /// <summary>
        /// Both previews draw nothing here; Grasshopper's component draws its output params'
        /// preview geometry by default.
        /// </summary>
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids) => BakeGeometry(doc, null, obj_ids);
        public virtual void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var p in Params.Output)
                foreach (var v in p.VolatileData.OfType<GeometryBase>())
                    obj_ids.Add(doc.Objects.Add(v, att));
        }

        /// <summary>
        /// Adds no items and reports success; Grasshopper's component menu also carries its
        /// standard entries, such as preview, enable and bake.
        /// </summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu) => true;
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click)
        {
            var item = new ToolStripMenuItem(text, null, click);
            menu.Items.Add(item);
            return item;
        }
        public static void Menu_AppendSeparator(ToolStrip menu) => menu.Items.Add(new ToolStripSeparator());

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(List<GH_Param> list) : base(list) { }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(List<GH_Param> list) : base(list) { }
        }

        public abstract class GH_ParamManager
        {
            readonly List<GH_Param> m_params;
            internal GH_ParamManager(List<GH_Param> list) { m_params = list; }
            public GH_Param this[int index] => m_params[index];
            public int ParamCount => m_params.Count;

            int Add<T>(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<object> defaults)
            {
                var p = new GH_Param { Name = name, NickName = nickname, Description = description, Access = access, DataType = typeof(T) };
                if (defaults != null) p.PersistentData.AddRange(defaults);
                m_params.Add(p);
                return m_params.Count - 1;
            }
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Mesh>(name, nickname, description, access, null);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Curve>(name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GeometryBase>(name, nickname, description, access, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<object>(name, nickname, description, access, null);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Line>(name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Point3d>(name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d d) => Add<Point3d>(name, nickname, description, access, new object[] { d });
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Vector3d>(name, nickname, description, access, null);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d d) => Add<Vector3d>(name, nickname, description, access, new object[] { d });
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Plane>(name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane d) => Add<Plane>(name, nickname, description, access, new object[] { d });
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<double>(name, nickname, description, access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double d) => Add<double>(name, nickname, description, access, new object[] { d });
            public int AddAngleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<double>(name, nickname, description, access, null);
            public int AddAngleParameter(string name, string nickname, string description, GH_ParamAccess access, double d) => Add<double>(name, nickname, description, access, new object[] { d });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<int>(name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int d) => Add<int>(name, nickname, description, access, new object[] { d });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<bool>(name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool d) => Add<bool>(name, nickname, description, access, new object[] { d });
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<string>(name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string d) => Add<string>(name, nickname, description, access, new object[] { d });
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<System.Drawing.Color>(name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, System.Drawing.Color d) => Add<System.Drawing.Color>(name, nickname, description, access, new object[] { d });
        }
    }

    /// <summary>Hands the input params' values to SolveInstance, converting them as Grasshopper casts, and stores its outputs.</summary>
    class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component m_component;
        public GH_DataAccess(GH_Component component, int iteration) { m_component = component; Iteration = iteration; }
        public int Iteration { get; }

        /// <summary>An item-access input gives this iteration's item (its last item once it runs out), a list input all its items.</summary>
        List<object> Values(int index)
        {
            var p = m_component.Params.Input[index];
            var values = p.VolatileData.Count > 0 ? p.VolatileData : p.PersistentData;
            return p.Access != GH_ParamAccess.item || values.Count == 0 ? values : new List<object> { values[Math.Min(Iteration, values.Count - 1)] };
        }
        int IndexOf(List<GH_Param> list, string name) => list.FindIndex(p => p.Name == name || p.NickName == name);

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= m_component.Params.Input.Count) return false;
            var values = Values(index);
            if (values.Count == 0 || !TryCast(values[0], out T value)) return false;
            destination = value;
            return true;
        }
        public bool GetData<T>(string name, ref T destination) => GetData(IndexOf(m_component.Params.Input, name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= m_component.Params.Input.Count) return false;
            var values = Values(index);
            foreach (var v in values)
                if (TryCast(v, out T value)) list.Add(value);
            return values.Count > 0;
        }
        public bool GetDataList<T>(string name, List<T> list) => GetDataList(IndexOf(m_component.Params.Input, name), list);

        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= m_component.Params.Output.Count) return false;
            m_component.Params.Output[index].VolatileData.Add(data);
            return true;
        }
        public bool SetData(string name, object data) => SetData(IndexOf(m_component.Params.Output, name), data);

        public bool SetDataList(int index, IEnumerable data)
        {
            if (index < 0 || index >= m_component.Params.Output.Count) return false;
            if (data != null) m_component.Params.Output[index].VolatileData.AddRange(data.Cast<object>());
            return true;
        }
        public bool SetDataList(string name, IEnumerable data) => SetDataList(IndexOf(m_component.Params.Output, name), data);

        /// <summary>The casts Grasshopper makes between the values the code passes: same type, goo, numbers, curves and meshes.</summary>
        static bool TryCast<T>(object source, out T value)
        {
            value = default(T);
            if (source is IGH_Goo goo && !(source is T)) source = goo.ScriptVariable();
            if (source is T t) { value = t; return true; }
            if (source == null) return false;
            var target = typeof(T);
            try
            {
                if (target.IsAssignableFrom(typeof(GH_GeometryGoo)) && (source is GeometryBase || source is Point3d)) { value = (T)(object)new GH_GeometryGoo(source); return true; }
                if (target == typeof(Curve) && source is Line line) { value = (T)(object)new LineCurve(line); return true; }
                if (target == typeof(Curve) && source is Polyline pl) { value = (T)(object)new PolylineCurve(pl); return true; }
                if (target == typeof(Point3d) && source is Point pt) { value = (T)(object)pt.Location; return true; }
                if (target == typeof(GeometryBase) && source is Point3d p3) { value = (T)(object)new Point(p3); return true; }
                if (target.IsPrimitive || target == typeof(string) || target == typeof(decimal))
                {
                    if (source is IConvertible) { value = (T)Convert.ChangeType(source, target, System.Globalization.CultureInfo.InvariantCulture); return true; }
                }
            }
            catch (Exception) { }
            // Any other pair fails here, such as an Arc or Circle to a Curve or a Brep to a Mesh,
            // which Grasshopper casts; a conversion that throws also ends as false.
            return false;
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string IsValidWhyNot { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        IGH_GooProxy EmitProxy();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
        bool Write(GH_IO.Serialization.GH_IWriter writer);
        bool Read(GH_IO.Serialization.GH_IReader reader);
    }

    public interface IGH_GooProxy
    {
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
    }

    /// <summary>The goo a geometry param holds: a GeometryBase or a Point3d, cast to what it is (a Point3d also from a Point).</summary>
    class GH_GeometryGoo : IGH_GeometricGoo
    {
        readonly object m_value;
        public GH_GeometryGoo(object value) { m_value = value; }
        public bool IsValid => m_value != null;
        public string IsValidWhyNot => IsValid ? "" : "No geometry";
        public string TypeName => m_value is Point3d ? "Point" : m_value.GetType().Name;
        public string TypeDescription => TypeName;
        public IGH_Goo Duplicate() => new GH_GeometryGoo(m_value is GeometryBase g ? g.Duplicate() : m_value);
        public IGH_GooProxy EmitProxy() => null;
        public bool CastFrom(object source) => false;
        public bool CastTo<T>(out T target)
        {
            object v = m_value is Point p && typeof(T) == typeof(Point3d) ? p.Location : m_value;
            target = v is T t ? t : default(T);
            return v is T;
        }
        public object ScriptVariable() => m_value;
        /// <summary>
        /// Writing and reading store nothing and give false, unlike Grasshopper's goo types, which
        /// serialize their value.
        /// </summary>
        public bool Write(GH_IO.Serialization.GH_IWriter writer) => false;
        public bool Read(GH_IO.Serialization.GH_IReader reader) => false;
    }
}

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
    }

    public interface GH_IReader
    {
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>Loads a .gha as Grasshopper does: its priority classes first; on Proceed, its components.</summary>
    public static class GH_ComponentServer
    {
        public static List<GH_Component> Components { get; } = new List<GH_Component>();

        public static GH_LoadingInstruction LoadAssembly(System.Reflection.Assembly assembly)
        {
            foreach (var t in assembly.GetTypes().Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract))
                if (((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad() == GH_LoadingInstruction.Abort)
                    return GH_LoadingInstruction.Abort;
            foreach (var t in assembly.GetTypes().Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && t.IsPublic && t.GetConstructor(Type.EmptyTypes) != null))
                Components.Add((GH_Component)Activator.CreateInstance(t));
            return GH_LoadingInstruction.Proceed;
        }
    }
}
