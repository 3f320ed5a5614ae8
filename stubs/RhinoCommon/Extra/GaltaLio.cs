// Stand-in for RhinoCommon (Rhino can't be had here): members GaltaLio calls that no other area holds, written from
// what GaltaLio calls: the panel registry's plug-in calls, the mouse callback, the gumball (no mouse here: a typed
// point drags it) and a dense matrix with real math.
using System;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino.UI
{
    public static partial class Panels
    {
        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugIn, Type type, string caption, System.Drawing.Icon icon, PanelType panelType)
            => Register(type, caption, icon, panelType);

        /// <summary>The panel of this class created for the document, null before it is first opened.</summary>
        public static T GetPanel<T>(RhinoDoc rhinoDoc) where T : class => GetPanel(typeof(T).GUID, rhinoDoc) as T;
    }

    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4, X1 = 8, X2 = 16 }

    public class MouseCallbackEventArgs : EventArgs
    {
        public Rhino.Display.RhinoView View { get; internal set; }
        public MouseButton MouseButton { get; internal set; }
        public System.Drawing.Point ViewportPoint { get; internal set; }
        public bool ShiftKeyDown { get; internal set; }
        public bool CtrlKeyDown { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>Hears the view's mouse while enabled; the stand-in has no mouse, so no event is ever raised.</summary>
    public abstract class MouseCallback
    {
        public bool Enabled { get; set; }
        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }
    }
}

namespace Rhino.UI.Gumball
{
    public enum GumballMode { None = 0, Menu, TranslateFree, TranslateX, TranslateY, TranslateZ, TranslateXY, TranslateYZ, TranslateZX, RotateX, RotateY, RotateZ, ScaleX, ScaleY, ScaleZ }

    public struct GumballFrame
    {
        public Plane Plane { get; set; }
        public Vector3d ScaleGripDistance { get; set; }
    }

    public class GumballAppearanceSettings { }

    /// <summary>A gumball's frame: placed from a plane or at a box's centre, world-aligned.</summary>
    public class GumballObject : IDisposable
    {
        public GumballObject() { Frame = new GumballFrame { Plane = Plane.WorldXY, ScaleGripDistance = new Vector3d(1, 1, 1) }; }
        public GumballFrame Frame { get; set; }
        public bool SetFromPlane(Plane plane)
        {
            if (!plane.IsValid) return false;
            Frame = new GumballFrame { Plane = plane, ScaleGripDistance = Frame.ScaleGripDistance };
            return true;
        }
        public bool SetFromBoundingBox(BoundingBox boundingBox)
        {
            if (!boundingBox.IsValid) return false;
            var plane = Plane.WorldXY; plane.Origin = boundingBox.Center;
            return SetFromPlane(plane);
        }
        public void Dispose() { }
    }

    public class GumballPickResult
    {
        public GumballMode Mode { get; internal set; }
        public void SetToDefault() { Mode = GumballMode.None; }
    }

    /// <summary>
    /// Shows a gumball. There is no mouse: a point typed while it is shown is a drag (GetPoint raises a mouse down,
    /// which picks its free move, and a move to the point), translating the gumball's origin to the typed point.
    /// </summary>
    public class GumballDisplayConduit : IDisposable
    {
        Transform m_drag = Transform.Identity;
        bool m_enabled;
        /// <summary>The gumball enabled last, which a typed point drags.</summary>
        internal static GumballDisplayConduit Shown { get; private set; }
        public bool Enabled { get => m_enabled; set { m_enabled = value; if (value) Shown = this; } }
        public GumballObject BaseGumball { get; private set; } = new GumballObject();
        public GumballObject Gumball { get; private set; } = new GumballObject();
        public GumballPickResult PickResult { get; } = new GumballPickResult();
        public bool InRelocate => false;
        public Transform PreTransform { get; set; } = Transform.Identity;
        public Transform GumballTransform => m_drag;
        public Transform TotalTransform => GumballTransform * PreTransform;

        public void SetBaseGumball(GumballObject gumball, GumballAppearanceSettings appearanceSettings)
        {
            BaseGumball = gumball;
            Gumball = new GumballObject { Frame = gumball.Frame };
            m_drag = Transform.Identity; PickResult.SetToDefault();
        }
        public bool PickGumball(Rhino.Input.Custom.PickContext pickContext, GetPoint getPoint) { PickResult.Mode = Enabled ? GumballMode.TranslateFree : GumballMode.None; return Enabled; }
        public bool UpdateGumball(Point3d point, Line worldLine)
        {
            if (PickResult.Mode == GumballMode.None) return false;
            m_drag = Transform.Translation(point - BaseGumball.Frame.Plane.Origin);
            var plane = BaseGumball.Frame.Plane; plane.Origin = point;
            Gumball.Frame = new GumballFrame { Plane = plane, ScaleGripDistance = Gumball.Frame.ScaleGripDistance };
            return true;
        }
        public void CheckShiftAndControlKeys() { }
        public void Dispose() { Enabled = false; if (Shown == this) Shown = null; }
    }
}

namespace Rhino.Geometry
{
    /// <summary>A dense rows-by-columns matrix of doubles.</summary>
    public class Matrix
    {
        double[,] m_values;

        public Matrix(int rowCount, int columnCount) { m_values = new double[rowCount, columnCount]; }
        public int RowCount => m_values.GetLength(0);
        public int ColumnCount => m_values.GetLength(1);
        public double this[int row, int column] { get => m_values[row, column]; set => m_values[row, column] = value; }

        /// <summary>Transposes in place.</summary>
        public bool Transpose()
        {
            var t = new double[ColumnCount, RowCount];
            for (int i = 0; i < RowCount; i++)
                for (int j = 0; j < ColumnCount; j++)
                    t[j, i] = m_values[i, j];
            m_values = t;
            return true;
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            if (a.ColumnCount != b.RowCount) throw new ArgumentException("matrix sizes do not match");
            var m = new Matrix(a.RowCount, b.ColumnCount);
            for (int i = 0; i < a.RowCount; i++)
                for (int k = 0; k < a.ColumnCount; k++)
                {
                    double v = a.m_values[i, k];
                    if (v == 0) continue;
                    for (int j = 0; j < b.ColumnCount; j++)
                        m.m_values[i, j] += v * b.m_values[k, j];
                }
            return m;
        }
    }
}
