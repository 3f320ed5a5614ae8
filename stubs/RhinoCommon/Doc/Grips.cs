// Stand-in for RhinoCommon (Rhino can't be had here): plug-in grips (custom grip objects and their owner container), written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Custom
{
    public delegate void TurnOnGripsEventHandler(RhinoObject rhObj);

    /// <summary>A grip made by a plug-in; its owner container builds the new geometry.</summary>
    public class CustomGripObject : GripObject
    {
        public CustomGripObject() { Id = Guid.NewGuid(); }
        public new Point3d OriginalLocation { get => m_original; set { m_original = value; CurrentLocation = value; } }
        public override string ShortDescription(bool plural) => plural ? "grips" : "grip";
    }

    /// <summary>The grips a plug-in turns on for an object (RhinoObject.EnableCustomGrips).</summary>
    public class CustomObjectGrips : IDisposable
    {
        static readonly List<Tuple<TurnOnGripsEventHandler, Type>> s_enablers = new List<Tuple<TurnOnGripsEventHandler, Type>>();
        readonly List<CustomGripObject> m_grips = new List<CustomGripObject>();
        protected CustomObjectGrips() { }
        public static void RegisterGripsEnabler(TurnOnGripsEventHandler enabler, Type customGripsType) { if (enabler != null) s_enablers.Add(Tuple.Create(enabler, customGripsType)); }

        public RhinoObject OwnerObject { get; internal set; }
        public int GripCount => m_grips.Count;
        public bool GripsMoved { get => m_moved || m_grips.Any(g => g.Moved); set => m_moved = value; }
        bool m_moved;
        /// <summary>
        /// Dragging is fixed at false in this stub, whereas RhinoCommon reports whether the grips
        /// are currently being dragged in a view.
        /// </summary>
        public bool Dragging => false;
        public bool NewLocation { get; set; }
        public CustomGripObject Grip(int index) => index >= 0 && index < m_grips.Count ? m_grips[index] : null;
        public void AddGrip(CustomGripObject grip)
        {
            if (grip == null) return;
            grip.Index = m_grips.Count;
            m_grips.Add(grip);
            if (OwnerObject != null) grip.m_owner = OwnerObject;
        }
        internal GripObject[] Grips => m_grips.ToArray();
        internal void Attach(RhinoObject owner) { OwnerObject = owner; foreach (var g in m_grips) { g.m_owner = owner; g.m_doc = owner.Document; } }
        internal GeometryBase BuildGeometry() => NewGeometry();

        protected virtual void OnReset() { foreach (var g in m_grips) g.UndoMove(); m_moved = false; }
        protected virtual void OnResetMeshes() { }
        protected virtual void OnUpdateMesh(MeshType meshType) { }
        protected virtual GeometryBase NewGeometry() => null;
        protected virtual void OnDraw(GripsDrawEventArgs args) { }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class GripsDrawEventArgs : Rhino.Display.DrawEventArgs
    {
        internal GripsDrawEventArgs(Rhino.Display.RhinoViewport viewport, Rhino.Display.DisplayPipeline display, RhinoDoc doc) : base(viewport, display, doc) { }
    }
}
