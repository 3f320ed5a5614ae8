// Stand-in for RhinoCommon (Rhino can't be had here): document objects and object references, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        static uint s_nextSerial = 1;
        internal RhinoDoc m_doc;
        internal GeometryBase m_geometry;
        internal ObjectAttributes m_attributes = new ObjectAttributes();
        internal ObjectAttributes m_committed;
        internal bool m_deleted;
        internal int m_selected;
        bool m_gripsOn;
        GripObject[] m_grips;
        internal readonly Dictionary<int, Tuple<TextureMapping, Transform>> m_mappings = new Dictionary<int, Tuple<TextureMapping, Transform>>();

        internal RhinoObject() { RuntimeSerialNumber = s_nextSerial++; }

        /// <summary>Creates the document object class that matches the geometry, as Rhino does.</summary>
        internal static RhinoObject Create(GeometryBase geometry)
        {
            RhinoObject ro;
            switch (geometry)
            {
                case Mesh _: ro = new MeshObject(); break;
                case Curve _: ro = new CurveObject(); break;
                case Extrusion _: ro = new ExtrusionObject(); break;
                case Brep _: case Surface _: ro = new BrepObject(); break;
                case Rhino.Geometry.Point _: ro = new PointObject(); break;
                case PointCloud _: ro = new PointCloudObject(); break;
                case SubD _: ro = new SubDObject(); break;
                case TextEntity _: ro = new TextObject(); break;
                case InstanceReferenceGeometry _: ro = new InstanceObject(); break;
                default: ro = new RhinoObject(); break;
            }
            ro.m_geometry = geometry;
            return ro;
        }

        public Guid Id { get; internal set; }
        public uint RuntimeSerialNumber { get; private set; }
        public RhinoDoc Document => m_doc;
        /// <summary>A copy, as in Rhino: an edit reaches the document only through Replace.</summary>
        public GeometryBase Geometry => m_geometry?.Duplicate();
        public ObjectAttributes Attributes { get => m_attributes; set => m_attributes = value?.Duplicate() ?? new ObjectAttributes(); }
        public virtual ObjectType ObjectType => m_geometry?.ObjectType ?? ObjectType.None;
        public string Name { get => m_attributes.Name; set => m_attributes.Name = value; }
        public int GroupCount => m_attributes.GroupCount;
        public int[] GetGroupList() => m_attributes.GetGroupList();
        public bool IsDeleted => m_deleted;
        public bool IsHidden => m_attributes.Mode == ObjectMode.Hidden || !m_attributes.Visible;
        public bool IsLocked => m_attributes.Mode == ObjectMode.Locked;
        public bool IsNormal => m_attributes.Mode == ObjectMode.Normal;
        public bool Visible => !IsHidden && !m_deleted && (m_doc == null || m_doc.Layers.IsLayerVisible(m_attributes.LayerIndex));
        /// <summary>
        /// Always false in this stub, whereas Rhino reports true for objects that come from a
        /// linked or worksession file and so cannot be changed.
        /// </summary>
        public bool IsReference => false;
        public bool IsInstanceDefinitionGeometry => m_attributes.Mode == ObjectMode.InstanceDefinitionObject;
        public override bool IsValid => m_geometry != null && m_geometry.IsValid;
        public virtual string ShortDescription(bool plural) => DescriptionOf(ObjectType, plural);
        public RhinoObject Parent => null;

        internal static string DescriptionOf(ObjectType t, bool plural)
        {
            string s;
            switch (t)
            {
                case ObjectType.Mesh: s = "mesh"; break;
                case ObjectType.Curve: s = "curve"; break;
                case ObjectType.Brep: s = "polysurface"; break;
                case ObjectType.Surface: s = "surface"; break;
                case ObjectType.Extrusion: s = "extrusion"; break;
                case ObjectType.Point: s = "point"; break;
                case ObjectType.PointSet: s = "point cloud"; break;
                case ObjectType.SubD: s = "SubD"; break;
                case ObjectType.Annotation: s = "annotation"; break;
                case ObjectType.InstanceReference: s = "block instance"; break;
                case ObjectType.Grip: s = "grip"; break;
                default: s = "object"; break;
            }
            if (!plural) return s;
            return s == "mesh" ? "meshes" : s + "s";
        }

        public GeometryBase DuplicateGeometry() => m_geometry?.Duplicate();

        /// <summary>Writes edits made to Attributes back to the document.</summary>
        public bool CommitChanges()
        {
            if (m_doc == null || m_deleted) return false;
            return m_doc.Objects.CommitObject(this);
        }

        /// <summary>
        /// The checkSubObjects argument is ignored here, and the result is only 0, 1 or 2; in
        /// Rhino, asking about sub-objects can also return 3 when only parts of the object are
        /// selected.
        /// </summary>
        public int IsSelected(bool checkSubObjects) => m_deleted ? 0 : m_selected;
        public bool IsSelectable() => IsSelectable(false, false, false, false);
        public bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
        {
            if (m_deleted || IsHidden || IsLocked) return false;
            if (!ignoreSelectionState && m_selected != 0) return false;
            if (m_doc != null && !ignoreLayerVisibility && !m_doc.Layers.IsLayerVisible(m_attributes.LayerIndex)) return false;
            if (m_doc != null && !ignoreLayerLocking && m_doc.Layers.IsLayerLocked(m_attributes.LayerIndex)) return false;
            return true;
        }
        public int Select(bool on) => Select(on, true, true, false, false, false);
        public int Select(bool on, bool syncHighlight) => Select(on, syncHighlight, true, false, false, false);
        /// <summary>
        /// The syncHighlight argument has no effect in this stub, because highlighting is not
        /// tracked apart from selection; in Rhino it decides whether the object's highlight follows
        /// its selection state.
        /// </summary>
        public int Select(bool on, bool syncHighlight, bool persistentSelect, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
        {
            if (m_deleted) return 0;
            if (on)
            {
                if (!IsSelectable(true, ignoreGripsState, ignoreLayerLocking, ignoreLayerVisibility)) return 0;
                int old = m_selected; m_selected = persistentSelect ? 2 : 1;
                if (old == 0) m_doc?.OnSelect(new[] { this }, true);
                return m_selected;
            }
            if (m_selected != 0) { m_selected = 0; m_doc?.OnSelect(new[] { this }, false); }
            return 0;
        }
        /// <summary>
        /// Does nothing and returns true in this stub: the sub-objects recorded by SelectSubObject
        /// stay in m_subSelection, whereas Rhino clears every sub-object selection.
        /// </summary>
        public bool UnselectAllSubObjects() => true;
        public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight) => SelectSubObject(componentIndex, select, syncHighlight, false);
        public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight, bool persistentSelect)
        {
            if (select) m_subSelection.Add(componentIndex); else m_subSelection.Remove(componentIndex);
            return select ? (persistentSelect ? 2 : 1) : 0;
        }
        readonly HashSet<ComponentIndex> m_subSelection = new HashSet<ComponentIndex>();
        public ComponentIndex[] GetSelectedSubObjects() => m_subSelection.Count == 0 ? null : m_subSelection.ToArray();
        public bool IsSubObjectSelected(ComponentIndex componentIndex) => m_subSelection.Contains(componentIndex);
        /// <summary>
        /// The enable argument is ignored, so highlighting cannot be turned on or off in this stub;
        /// IsHighlighted simply mirrors the selection state, whereas Rhino keeps highlighting
        /// separately.
        /// </summary>
        public bool Highlight(bool enable) => true;
        public bool IsHighlighted(bool checkSubObjects) => m_selected != 0;

        // grips: control points of curves, vertices of meshes, the location of points
        internal Rhino.DocObjects.Custom.CustomObjectGrips m_customGrips;
        public bool GripsOn
        {
            get => m_gripsOn;
            set
            {
                if (value == m_gripsOn && (m_grips != null || !value)) return;
                m_gripsOn = value;
                m_customGrips = null;
                m_grips = value ? GripObject.MakeGrips(this) : null;
            }
        }
        public bool GripsSelected => m_grips != null && m_grips.Any(g => g.m_selected != 0);
        public GripObject[] GetGrips() => m_gripsOn ? m_grips : null;
        public bool EnableCustomGrips(Rhino.DocObjects.Custom.CustomObjectGrips customGrips)
        {
            m_customGrips = customGrips;
            m_gripsOn = customGrips != null;
            if (customGrips == null) { m_grips = null; return true; }
            customGrips.Attach(this);
            m_grips = customGrips.Grips;
            return true;
        }

        // materials and meshes
        public virtual int MeshCount(MeshType meshType, MeshingParameters parameters) => GetMeshes(meshType).Length;
        /// <summary>Brep, surface and extrusion objects give the stand-in's brep meshes (default parameters, new each call) as render meshes.</summary>
        public virtual Mesh[] GetMeshes(MeshType meshType) => meshType == MeshType.Render && (m_geometry as Brep ?? (m_geometry as Surface)?.ToBrep()) is Brep b ? Mesh.CreateFromBrep(b, MeshingParameters.Default) ?? new Mesh[0] : new Mesh[0];
        public virtual bool IsMeshable(MeshType meshType) => m_geometry is Brep || m_geometry is Surface;
        public Material GetMaterial(bool frontMaterial)
        {
            if (m_doc == null) return Material.DefaultMaterial;
            int index = -1;
            if (m_attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject) index = m_attributes.MaterialIndex;
            else { var layer = m_doc.Layers.FindIndex(m_attributes.LayerIndex); if (layer != null) index = layer.RenderMaterialIndex; }
            var m = index >= 0 && index < m_doc.Materials.Count ? m_doc.Materials[index] : null;
            return m ?? Material.DefaultMaterial;
        }
        public Material GetMaterial(ComponentIndex componentIndex, Guid plugInId, Guid viewportId) => GetMaterial(true);
        public Rhino.Render.RenderMaterial RenderMaterial
        {
            get
            {
                if (m_attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject || m_doc == null) return m_attributes.RenderMaterial;
                return m_doc.Layers.FindIndex(m_attributes.LayerIndex)?.RenderMaterial;
            }
            set { m_attributes.RenderMaterial = value; CommitChanges(); }
        }
        public Rhino.Render.RenderMaterial GetRenderMaterial(bool frontMaterial) => RenderMaterial;
        public Rhino.Render.RenderMaterial GetRenderMaterial(ComponentIndex componentIndex, Guid plugInId, Guid viewportId) => RenderMaterial;

        public int[] GetTextureChannels() => m_mappings.Keys.OrderBy(k => k).ToArray();
        public TextureMapping GetTextureMapping(int channel) => m_mappings.TryGetValue(channel, out var m) ? m.Item1 : null;
        public TextureMapping GetTextureMapping(int channel, out Transform objectTransform)
        {
            if (m_mappings.TryGetValue(channel, out var m)) { objectTransform = m.Item2; return m.Item1; }
            objectTransform = Transform.Identity; return null;
        }
        public int SetTextureMapping(int channel, TextureMapping tm) => SetTextureMapping(channel, tm, Transform.Identity);
        public int SetTextureMapping(int channel, TextureMapping tm, Transform objectTransform)
        {
            if (tm == null) m_mappings.Remove(channel); else m_mappings[channel] = Tuple.Create(tm, objectTransform);
            return channel;
        }
        internal void CopyMappingsFrom(Dictionary<int, Tuple<TextureMapping, Transform>> mappings) { foreach (var kv in mappings) m_mappings[kv.Key] = kv.Value; }

        /// <summary>The render meshes of the objects that have one, as references.</summary>
        public static ObjRef[] GetRenderMeshes(IEnumerable<RhinoObject> rhinoObjects, bool okToCreate, bool returnAllObjects)
        {
            var list = new List<ObjRef>();
            foreach (var ro in rhinoObjects) if (ro != null && (returnAllObjects || ro.GetMeshes(MeshType.Render).Length > 0)) list.Add(new ObjRef(ro));
            return list.ToArray();
        }
        public static int MeshObjects(IEnumerable<RhinoObject> rhinoObjects, MeshingParameters parameters, out Mesh[] meshes, out ObjectAttributes[] attributes, out Transform[] transforms)
        {
            var ms = new List<Mesh>(); var ats = new List<ObjectAttributes>(); var xs = new List<Transform>();
            foreach (var ro in rhinoObjects) foreach (var m in ro.GetMeshes(MeshType.Render)) { ms.Add(m); ats.Add(ro.Attributes); xs.Add(Transform.Identity); }
            meshes = ms.ToArray(); attributes = ats.ToArray(); transforms = xs.ToArray();
            return meshes.Length;
        }
        public override string ToString() => ShortDescription(false);
    }

    public partial class MeshObject
    {
        public Mesh MeshGeometry => Geometry as Mesh;
        public override Mesh[] GetMeshes(MeshType meshType) => MeshGeometry == null ? new Mesh[0] : new[] { MeshGeometry };
        public override bool IsMeshable(MeshType meshType) => true;
    }
    public partial class CurveObject { public Curve CurveGeometry => Geometry as Curve; }
    public partial class BrepObject
    {
        public Brep BrepGeometry => Geometry as Brep;
        public override ObjectType ObjectType => m_geometry is Surface && !(m_geometry is Brep) ? ObjectType.Surface : ObjectType.Brep;
    }
    public partial class PointObject { public Rhino.Geometry.Point PointGeometry => Geometry as Rhino.Geometry.Point; }
    public class PointCloudObject : RhinoObject { public PointCloud PointCloudGeometry => Geometry as PointCloud; }
    public class SubDObject : RhinoObject { public SubD SubDGeometry => Geometry as SubD; }
    public class ExtrusionObject : RhinoObject { public Extrusion ExtrusionGeometry => Geometry as Extrusion; }
    public class AnnotationObjectBase : RhinoObject { public AnnotationBase AnnotationGeometry => Geometry as AnnotationBase; }
    public class TextObject : AnnotationObjectBase { public TextEntity TextGeometry => Geometry as TextEntity; }
    public class TextDotObject : RhinoObject { }
    public class InstanceObject : RhinoObject { public InstanceReferenceGeometry InstanceGeometry => Geometry as InstanceReferenceGeometry; }

    /// <summary>A grip of an object whose grips are on: moving it changes the owner on GripUpdate.</summary>
    public partial class GripObject
    {
        internal RhinoObject m_owner;
        internal Point3d m_original;
        Point3d m_current;
        public int Index { get; internal set; }
        public Point3d OriginalLocation => m_original;
        /// <summary>The grip's geometry is a point at its current location.</summary>
        public Point3d CurrentLocation { get => m_current; set { m_current = value; m_geometry = new Rhino.Geometry.Point(value); } }
        public bool Moved => m_current != m_original;
        public void Move(Transform xform) => CurrentLocation = xform * m_current;
        public void Move(Vector3d delta) => CurrentLocation = m_current + delta;
        public void Move(Point3d newLocation) => CurrentLocation = newLocation;
        public void UndoMove() => CurrentLocation = m_original;
        public RhinoObject OwnerObject => m_owner;
        public Guid OwnerId => m_owner?.Id ?? Guid.Empty;
        public override ObjectType ObjectType => ObjectType.Grip;
        public double Weight { get; set; } = 1.0;

        internal static GripObject[] MakeGrips(RhinoObject owner)
        {
            var pts = GripPoints(owner.Geometry);
            var grips = new GripObject[pts.Count];
            for (int i = 0; i < grips.Length; i++)
                grips[i] = new GripObject { m_owner = owner, m_original = pts[i], CurrentLocation = pts[i], Index = i, m_doc = owner.Document, Id = Guid.NewGuid() };
            return grips;
        }
        static List<Point3d> GripPoints(GeometryBase g)
        {
            var pts = new List<Point3d>();
            if (g is Mesh m) for (int i = 0; i < m.Vertices.Count; i++) pts.Add(m.Vertices[i]);
            else if (g is Curve c) { var nc = c.ToNurbsCurve(); if (nc != null) for (int i = 0; i < nc.Points.Count; i++) pts.Add(nc.Points[i].Location); }
            else if (g is Rhino.Geometry.Point p) pts.Add(p.Location);
            return pts;
        }
        /// <summary>The owner's geometry with the grips' current locations, or null when nothing can be rebuilt.</summary>
        internal static GeometryBase Rebuild(RhinoObject owner, GripObject[] grips)
        {
            if (grips == null) return null;
            if (owner.m_customGrips != null) return owner.m_customGrips.BuildGeometry();
            var g = owner.Geometry;
            if (g is Mesh m) { var d = m.DuplicateMesh(); foreach (var gr in grips) d.Vertices.SetVertex(gr.Index, gr.m_current); return d; }
            if (g is Curve c)
            {
                var nc = c.ToNurbsCurve(); if (nc == null) return null;
                foreach (var gr in grips) nc.Points.SetPoint(gr.Index, gr.m_current);
                return nc;
            }
            if (g is Rhino.Geometry.Point && grips.Length == 1) return new Rhino.Geometry.Point(grips[0].m_current);
            return null;
        }
    }

    public partial class ObjRef : IDisposable
    {
        readonly RhinoDoc m_doc;
        RhinoObject m_object;
        GeometryBase m_geometry;
        public ObjRef(Guid id) : this(RhinoDoc.ActiveDoc, id) { }
        public ObjRef(RhinoDoc doc, Guid id) { m_doc = doc; ObjectId = id; }
        public ObjRef(RhinoObject rhinoObject) { m_object = rhinoObject; m_doc = rhinoObject?.Document; ObjectId = rhinoObject?.Id ?? Guid.Empty; }
        public ObjRef(RhinoObject rhinoObject, ComponentIndex componentIndex) : this(rhinoObject) { GeometryComponentIndex = componentIndex; }
        internal ObjRef(GeometryBase geometry) { m_geometry = geometry; }

        public Guid ObjectId { get; }
        public ComponentIndex GeometryComponentIndex { get; internal set; } = ComponentIndex.Unset;
        public uint RuntimeSerialNumber => Object()?.RuntimeSerialNumber ?? 0;
        /// <summary>
        /// Always Point3d.Unset in this stub, whereas Rhino returns the picked point when the
        /// reference came from a point pick.
        /// </summary>
        public Point3d SelectionPoint() => Point3d.Unset;
        /// <summary>
        /// Always Other in this stub, whereas Rhino reports how the object was actually picked,
        /// such as a mouse pick or a window.
        /// </summary>
        public SelectionMethod SelectionMethod() => DocObjects.SelectionMethod.Other;
        /// <summary>The document's current object with the id (a replaced object is followed to its replacement).</summary>
        public RhinoObject Object()
        {
            var doc = m_object?.Document ?? m_doc;
            var current = doc != null && ObjectId != Guid.Empty ? doc.Objects.FindId(ObjectId) : null;
            if (current != null) m_object = current;
            return m_object;
        }
        public GeometryBase Geometry()
        {
            if (m_geometry != null) return m_geometry;
            var g = Object()?.Geometry;
            if (g == null) return null;
            if (GeometryComponentIndex.ComponentIndexType != ComponentIndexType.InvalidType && GeometryComponentIndex.Index >= 0)
                return g.ComponentIndexGeometry(GeometryComponentIndex) ?? g;
            return g;
        }
        public Mesh Mesh() => Object()?.Geometry as Mesh;
        public Curve Curve() => Geometry() as Curve;
        public Brep Brep() { var g = Object()?.Geometry; return g as Brep ?? (g as Surface)?.ToBrep(); }
        public Surface Surface() => Geometry() as Surface;
        public SubD SubD() => Object()?.Geometry as SubD;
        public Rhino.Geometry.Point Point() => Geometry() as Rhino.Geometry.Point;
        public PointCloud PointCloud() => Object()?.Geometry as PointCloud;
        public TextEntity TextEntity() => Object()?.Geometry as TextEntity;
        /// <summary>
        /// The parameter is always RhinoMath.UnsetValue in this stub, whereas Rhino gives the curve
        /// parameter at the pick point when the curve was picked.
        /// </summary>
        public Curve CurveParameter(out double parameter) { parameter = RhinoMath.UnsetValue; return Curve(); }
        /// <summary>
        /// An empty body here; in Rhino, Dispose frees the unmanaged reference that the ObjRef
        /// holds.
        /// </summary>
        public void Dispose() { }
        public override string ToString() => ObjectId.ToString();
    }
}
