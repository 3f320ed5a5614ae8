// Stand-in for RhinoCommon (Rhino can't be had here): the document's object table, written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool SelectedObjectsFilter { get; set; }
        public bool VisibleFilter { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
        public bool ReferenceObjects { get; set; } = true;
        public bool ActiveObjects { get; set; } = true;
        public bool InstanceDefinitionObjects { get; set; }
        public int LayerIndexFilter { get; set; } = -1;
        public string NameFilter { get; set; }
        public Type ClassTypeFilter { get; set; }
        public Rhino.Display.RhinoViewport ViewportFilter { get; set; }
        /// <summary>
        /// Accepts never reads IncludeLights, IncludeGrips, IncludePhantoms, ReferenceObjects,
        /// ActiveObjects or ViewportFilter. Because of this, light objects in the table pass the
        /// filter even when IncludeLights is false, unlike RhinoCommon, which leaves lights out of
        /// an enumeration unless IncludeLights is set.
        /// </summary>
        internal bool Accepts(RhinoObject ro)
        {
            if (ro.IsDeleted && !DeletedObjects) return false;
            if (!ro.IsDeleted && !(NormalObjects || LockedObjects || HiddenObjects)) return false;
            if (ObjectTypeFilter != ObjectType.AnyObject && (ro.ObjectType & ObjectTypeFilter) == 0) return false;
            var mode = ro.Attributes.Mode;
            if (mode == ObjectMode.Normal && ro.Attributes.Visible && !NormalObjects) return false;
            if (mode == ObjectMode.Locked && !LockedObjects) return false;
            if ((mode == ObjectMode.Hidden || !ro.Attributes.Visible) && !HiddenObjects) return false;
            if (mode == ObjectMode.InstanceDefinitionObject && !InstanceDefinitionObjects) return false;
            if (SelectedObjectsFilter && ro.IsSelected(false) == 0) return false;
            if (VisibleFilter && !ro.Visible) return false;
            if (LayerIndexFilter >= 0 && ro.Attributes.LayerIndex != LayerIndexFilter) return false;
            if (NameFilter != null && !Tables.ObjectTable.WildcardMatch(ro.Attributes.Name ?? "", NameFilter)) return false;
            if (ClassTypeFilter != null && !ClassTypeFilter.IsInstanceOfType(ro)) return false;
            return true;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc m_doc;
        readonly List<RhinoObject> m_objects = new List<RhinoObject>();          // live objects in insertion order
        readonly Dictionary<Guid, RhinoObject> m_byId = new Dictionary<Guid, RhinoObject>();
        readonly List<RhinoObject> m_deleted = new List<RhinoObject>();          // kept for undo
        internal ObjectTable(RhinoDoc doc) { m_doc = doc; }

        public RhinoDoc Document => m_doc;
        public int Count => m_objects.Count;
        public int ObjectCount(ObjectEnumeratorSettings filter) => GetObjectList(filter).Count();
        public BoundingBox BoundingBox => Bounds(m_objects);
        public BoundingBox BoundingBoxVisible => Bounds(m_objects.Where(o => o.Visible));
        static BoundingBox Bounds(IEnumerable<RhinoObject> objects)
        {
            var bb = BoundingBox.Empty;
            foreach (var o in objects) if (o.Geometry != null) bb.Union(o.Geometry.GetBoundingBox(true));
            return bb;
        }

        // ---- the primitive changes; each records its inverse for undo
        void Insert(RhinoObject ro)
        {
            ro.m_doc = m_doc; ro.m_deleted = false;
            m_objects.Add(ro); m_byId[ro.Id] = ro;
            ro.m_committed = ro.m_attributes.Duplicate();
            m_doc.RecordUndo(_ => Remove(ro));
            m_doc.OnAdd(ro);
        }
        void Remove(RhinoObject ro)
        {
            if (ro.m_selected != 0) ro.m_selected = 0;
            ro.m_deleted = true;
            m_objects.Remove(ro); m_byId.Remove(ro.Id); m_deleted.Add(ro);
            m_doc.RecordUndo(_ => Restore(ro));
            m_doc.OnDelete(ro);
        }
        void Restore(RhinoObject ro)
        {
            m_deleted.Remove(ro);
            ro.m_deleted = false;
            m_objects.Add(ro); m_byId[ro.Id] = ro;
            m_doc.RecordUndo(_ => Remove(ro));
            m_doc.OnUndelete(ro);
        }
        void Swap(RhinoObject oldObject, RhinoObject newObject)
        {
            int i = m_objects.IndexOf(oldObject);
            newObject.m_doc = m_doc; newObject.m_deleted = false; newObject.m_selected = oldObject.m_selected;
            newObject.m_committed = newObject.m_attributes.Duplicate();
            if (i >= 0) m_objects[i] = newObject; else m_objects.Add(newObject);
            m_byId[newObject.Id] = newObject;
            m_deleted.Remove(newObject);
            oldObject.m_deleted = true; oldObject.m_selected = 0; m_deleted.Add(oldObject);
            m_doc.RecordUndo(_ => Swap(newObject, oldObject));
            // Rhino reports a replacement as replace, then delete of the old object, then add of the new one
            m_doc.OnReplace(oldObject, newObject);
            m_doc.OnDelete(oldObject);
            m_doc.OnAdd(newObject);
        }
        void SetAttributes(RhinoObject ro, ObjectAttributes newAttributes)
        {
            var old = ro.m_committed ?? ro.m_attributes.Duplicate();
            ro.m_attributes = newAttributes;
            ro.m_committed = newAttributes.Duplicate();
            if (ro.m_selected != 0 && (newAttributes.Mode != ObjectMode.Normal || !newAttributes.Visible)) ro.m_selected = 0;
            m_doc.RecordUndo(_ => SetAttributes(ro, old.Duplicate()));
            m_doc.OnModifyAttributes(ro, old, newAttributes);
        }
        internal bool CommitObject(RhinoObject ro)
        {
            if (!m_byId.TryGetValue(ro.Id, out var live) || live != ro) return false;
            SetAttributes(ro, ro.m_attributes);
            return true;
        }
        internal void PurgeDeleted() { foreach (var ro in m_deleted) m_doc.OnPurge(ro); m_deleted.Clear(); }

        // ---- adding
        Guid AddObject(GeometryBase geometry, ObjectAttributes attributes, bool copy = true)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var ro = RhinoObject.Create(copy ? geometry.Duplicate() : geometry);
            ro.m_attributes = attributes?.Duplicate() ?? m_doc.CreateDefaultAttributes();
            if (ro.m_attributes.LayerIndex < 0 || ro.m_attributes.LayerIndex >= m_doc.Layers.Count) ro.m_attributes.LayerIndex = m_doc.Layers.CurrentLayerIndex;
            var id = ro.m_attributes.ObjectId;
            ro.Id = id == Guid.Empty || m_byId.ContainsKey(id) ? Guid.NewGuid() : id;
            ro.m_attributes.ObjectId = ro.Id;
            Insert(ro);
            return ro.Id;
        }
        public Guid Add(GeometryBase geometry) => AddObject(geometry, null);
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => AddObject(geometry, attributes);
        /// <summary>
        /// This overload and the other Add overloads that take history and reference ignore both
        /// arguments. In the same way, AddBrep ignores splitKinkySurfaces and AddMesh ignores
        /// requireValidMesh. In RhinoCommon, a true reference adds the object as a reference object
        /// that is not saved with the document.
        /// </summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes, HistoryRecord history, bool reference) => AddObject(geometry, attributes);
        public Guid AddMesh(Mesh mesh) => AddObject(mesh, null);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => AddObject(mesh, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes, HistoryRecord history, bool reference) => AddObject(mesh, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes, HistoryRecord history, bool reference, bool requireValidMesh) => AddObject(mesh, attributes);
        public Guid AddCurve(Curve curve) => AddObject(curve, null);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => AddObject(curve, attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes, HistoryRecord history, bool reference) => AddObject(curve, attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points) => AddPolyline(points, null);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => AddObject(new PolylineCurve(points), attributes, false);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes, HistoryRecord history, bool reference) => AddPolyline(points, attributes);
        public Guid AddLine(Point3d from, Point3d to) => AddLine(new Line(from, to), null);
        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => AddLine(new Line(from, to), attributes);
        public Guid AddLine(Line line) => AddLine(line, null);
        public Guid AddLine(Line line, ObjectAttributes attributes) => AddObject(new LineCurve(line), attributes, false);
        public Guid AddCircle(Circle circle) => AddCircle(circle, null);
        public Guid AddCircle(Circle circle, ObjectAttributes attributes) => AddObject(new ArcCurve(circle), attributes, false);
        public Guid AddArc(Arc arc) => AddArc(arc, null);
        public Guid AddArc(Arc arc, ObjectAttributes attributes) => AddObject(new ArcCurve(arc), attributes, false);
        public Guid AddPoint(Point3d point) => AddPoint(point, null);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => AddObject(new Rhino.Geometry.Point(point), attributes, false);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes, HistoryRecord history, bool reference) => AddPoint(point, attributes);
        public Guid AddPoint(Point3f point) => AddPoint(new Point3d(point.X, point.Y, point.Z), null);
        public Guid AddPoint(Point3f point, ObjectAttributes attributes) => AddPoint(new Point3d(point.X, point.Y, point.Z), attributes);
        public Guid[] AddPoints(IEnumerable<Point3d> points) => AddPoints(points, null);
        public Guid[] AddPoints(IEnumerable<Point3d> points, ObjectAttributes attributes) => points.Select(p => AddPoint(p, attributes)).ToArray();
        public Guid AddPointCloud(PointCloud cloud) => AddObject(cloud, null);
        public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes) => AddObject(cloud, attributes);
        public Guid AddBrep(Brep brep) => AddObject(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => AddObject(brep, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes, HistoryRecord history, bool reference) => AddObject(brep, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes, HistoryRecord history, bool reference, bool splitKinkySurfaces) => AddObject(brep, attributes);
        public Guid AddSurface(Surface surface) => AddObject(surface, null);
        public Guid AddSurface(Surface surface, ObjectAttributes attributes) => AddObject(surface, attributes);
        public Guid AddExtrusion(Extrusion extrusion) => AddObject(extrusion, null);
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) => AddObject(extrusion, attributes);
        public Guid AddSubD(SubD subD) => AddObject(subD, null);
        public Guid AddSubD(SubD subD, ObjectAttributes attributes) => AddObject(subD, attributes);
        public Guid AddSubD(SubD subD, ObjectAttributes attributes, HistoryRecord history, bool reference) => AddObject(subD, attributes);
        public Guid AddText(TextEntity text) => AddObject(text, null);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => AddObject(text, attributes);
        public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic, TextJustification justification) => AddText(text, plane, height, fontName, bold, italic, justification, null);
        public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic, TextJustification justification, ObjectAttributes attributes)
        {
            var te = TextEntity.Create(text, plane, m_doc.DimStyles.Current, false, 0, 0);
            if (te == null) return Guid.Empty;
            te.TextHeight = height;
            te.Font = Font.FromQuartetProperties(fontName, bold, italic);
            te.Justification = justification;
            return AddObject(te, attributes, false);
        }
        public Guid AddTextDot(string text, Point3d location) => AddTextDot(text, location, null);
        public Guid AddTextDot(string text, Point3d location, ObjectAttributes attributes) => AddObject(new TextDot(text, location), attributes, false);
        public Guid AddTextDot(TextDot dot) => AddObject(dot, null);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => AddObject(dot, attributes);

        // ---- finding
        public RhinoObject FindId(Guid id) => id != Guid.Empty && m_byId.TryGetValue(id, out var ro) ? ro : null;
        public RhinoObject Find(Guid id) => FindId(id);
        public RhinoObject Find(uint runtimeSerialNumber) => m_objects.FirstOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber) ?? m_deleted.FirstOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber);
        public GeometryBase FindGeometry(Guid id) => FindId(id)?.Geometry;
        public RhinoObject[] FindByLayer(Layer layer) => layer == null ? new RhinoObject[0] : m_objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        public RhinoObject[] FindByLayer(string layerName) => FindByLayer(m_doc.Layers.FindName(layerName));
        public RhinoObject[] FindByObjectType(ObjectType typeFilter) => m_objects.Where(o => (o.ObjectType & typeFilter) != 0).ToArray();
        public RhinoObject[] FindByGroup(int groupIndex) => m_objects.Where(o => (o.Attributes.GetGroupList() ?? new int[0]).Contains(groupIndex)).ToArray();
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive) => FindByUserString(key, value, caseSensitive, true, true, ObjectType.AnyObject);
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive, bool searchGeometry, bool searchAttributes, ObjectType filter)
        {
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            bool Match(string v) => v != null && (value == null || WildcardMatch(v, value, cmp));
            return m_objects.Where(o => (filter == ObjectType.AnyObject || (o.ObjectType & filter) != 0)
                && ((searchAttributes && Match(o.Attributes.GetUserString(key))) || (searchGeometry && Match(o.Geometry?.GetUserString(key))))).ToArray();
        }
        public RhinoObject[] FindByFilter(ObjectEnumeratorSettings filter) => GetObjectList(filter).ToArray();
        public RhinoObject MostRecentObject() => m_objects.LastOrDefault();
        public RhinoObject[] AllObjectsSince(uint runtimeSerialNumber) => m_objects.Where(o => o.RuntimeSerialNumber > runtimeSerialNumber).ToArray();
        public uint NextRuntimeSerialNumber => (uint)(m_objects.Count == 0 ? 1 : m_objects.Max(o => o.RuntimeSerialNumber) + 1);

        internal static bool WildcardMatch(string text, string pattern, StringComparison cmp = StringComparison.OrdinalIgnoreCase)
        {
            if (pattern.IndexOf('*') < 0 && pattern.IndexOf('?') < 0) return string.Equals(text, pattern, cmp);
            var rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(text, rx, cmp == StringComparison.Ordinal ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // ---- enumeration
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });
        public IEnumerable<RhinoObject> GetObjectList(Type typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ClassTypeFilter = typeFilter });
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            var source = settings.DeletedObjects ? m_objects.Concat(m_deleted) : m_objects;
            return source.Where(settings.Accepts).ToList();
        }
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            var list = m_objects.Where(o => o.m_selected != 0).ToList();
            // includeLights is ignored, so selected light objects in m_objects are returned either
            // way, whereas RhinoCommon leaves selected lights out when includeLights is false.
            if (includeGrips) foreach (var o in m_objects) { var g = o.GetGrips(); if (g != null) list.AddRange(g.Where(x => x.m_selected != 0)); }
            return list;
        }
        public bool SelectedObjectsExist(ObjectType objectType, bool checkSubObjects) => m_objects.Any(o => o.m_selected != 0 && (objectType == ObjectType.AnyObject || (o.ObjectType & objectType) != 0));
        public IEnumerator<RhinoObject> GetEnumerator() => m_objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ---- replacing
        bool ReplaceGeometry(Guid id, GeometryBase geometry, bool copy = true)
        {
            var old = FindId(id);
            if (old == null || geometry == null) return false;
            var ro = RhinoObject.Create(copy ? geometry.Duplicate() : geometry);
            ro.Id = old.Id;
            ro.m_attributes = old.m_attributes.Duplicate();
            ro.CopyMappingsFrom(old.m_mappings);
            ro.CopyUserDataFrom(old);
            Swap(old, ro);
            return true;
        }
        /// <summary>
        /// ignoreModes is ignored, and ReplaceGeometry never looks at the object's mode. Locked and
        /// hidden objects are therefore replaced here whatever the flag is, while RhinoCommon uses
        /// the flag to decide whether such objects may be replaced.
        /// </summary>
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes) => ReplaceGeometry(objectId, geometry);
        public bool Replace(Guid objectId, Mesh mesh) => ReplaceGeometry(objectId, mesh);
        public bool Replace(Guid objectId, Curve curve) => ReplaceGeometry(objectId, curve);
        public bool Replace(Guid objectId, Brep brep) => ReplaceGeometry(objectId, brep);
        public bool Replace(Guid objectId, Surface surface) => ReplaceGeometry(objectId, surface);
        public bool Replace(Guid objectId, Extrusion extrusion) => ReplaceGeometry(objectId, extrusion);
        public bool Replace(Guid objectId, SubD subD) => ReplaceGeometry(objectId, subD);
        public bool Replace(Guid objectId, PointCloud pointcloud) => ReplaceGeometry(objectId, pointcloud);
        public bool Replace(Guid objectId, TextEntity text) => ReplaceGeometry(objectId, text);
        public bool Replace(Guid objectId, TextDot dot) => ReplaceGeometry(objectId, dot);
        public bool Replace(Guid objectId, Rhino.Geometry.Point point) => ReplaceGeometry(objectId, point);
        public bool Replace(Guid objectId, Point3d point) => ReplaceGeometry(objectId, new Rhino.Geometry.Point(point), false);
        public bool Replace(Guid objectId, Line line) => ReplaceGeometry(objectId, new LineCurve(line), false);
        public bool Replace(Guid objectId, Circle circle) => ReplaceGeometry(objectId, new ArcCurve(circle), false);
        public bool Replace(Guid objectId, Arc arc) => ReplaceGeometry(objectId, new ArcCurve(arc), false);
        public bool Replace(Guid objectId, Polyline polyline) => ReplaceGeometry(objectId, new PolylineCurve(polyline), false);
        public bool Replace(ObjRef objref, Mesh mesh) => ReplaceGeometry(objref.ObjectId, mesh);
        public bool Replace(ObjRef objref, Curve curve) => ReplaceGeometry(objref.ObjectId, curve);
        public bool Replace(ObjRef objref, Brep brep) => ReplaceGeometry(objref.ObjectId, brep);
        public bool Replace(ObjRef objref, Surface surface) => ReplaceGeometry(objref.ObjectId, surface);
        public bool Replace(ObjRef objref, SubD subD) => ReplaceGeometry(objref.ObjectId, subD);
        public bool Replace(ObjRef objref, Rhino.Geometry.Point point) => ReplaceGeometry(objref.ObjectId, point);
        public bool Replace(ObjRef objref, Point3d point) => Replace(objref.ObjectId, point);
        public bool Replace(ObjRef objref, Line line) => Replace(objref.ObjectId, line);
        public bool Replace(ObjRef objref, Polyline polyline) => Replace(objref.ObjectId, polyline);
        public bool Replace(ObjRef objref, RhinoObject newObject)
        {
            var old = FindId(objref.ObjectId);
            if (old == null || newObject == null || newObject.m_doc != null) return false;
            newObject.Id = old.Id;
            if (newObject.m_attributes == null) newObject.m_attributes = old.m_attributes.Duplicate();
            Swap(old, newObject);
            return true;
        }

        // ---- attributes
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);
        public bool ModifyAttributes(ObjRef objref, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(objref?.Object(), newAttributes, quiet);
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || obj.m_doc != m_doc || obj.IsDeleted) return false;
            var a = newAttributes.Duplicate(); a.ObjectId = obj.Id;
            SetAttributes(obj, a);
            return true;
        }
        public bool ModifyRenderMaterial(RhinoObject obj, Rhino.Render.RenderMaterial material)
        {
            if (obj == null) return false;
            var a = obj.Attributes.Duplicate(); a.RenderMaterial = material;
            return ModifyAttributes(obj, a, true);
        }

        // ---- deleting
        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);
        public bool Delete(ObjRef objref, bool quiet) => Delete(objref?.Object(), quiet);
        public bool Delete(RhinoObject obj) => Delete(obj, true);
        public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            if (obj is GripObject || obj == null || obj.IsDeleted || !m_byId.TryGetValue(obj.Id, out var live) || live != obj) return false;
            if (!ignoreModes && obj.IsLocked) return false;
            Remove(obj);
            return true;
        }
        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Distinct().Count(id => Delete(id, quiet));
        public int Delete(IEnumerable<RhinoObject> objects, bool quiet) => objects.ToList().Count(o => Delete(o, quiet));
        public bool Undelete(RhinoObject rhinoObject)
        {
            if (rhinoObject == null || !m_deleted.Contains(rhinoObject) || m_byId.ContainsKey(rhinoObject.Id)) return false;
            Restore(rhinoObject); return true;
        }
        public bool Undelete(uint runtimeSerialNumber) => Undelete(m_deleted.FirstOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber));
        public bool Purge(RhinoObject rhinoObject)
        {
            if (rhinoObject == null) return false;
            if (!rhinoObject.IsDeleted && !Delete(rhinoObject, true, true)) return false;
            m_deleted.Remove(rhinoObject); m_doc.OnPurge(rhinoObject);
            return true;
        }
        public bool Purge(uint runtimeSerialNumber) => Purge(Find(runtimeSerialNumber));

        // ---- selecting
        public bool Select(Guid objectId) => Select(objectId, true);
        public bool Select(Guid objectId, bool select) => Select(objectId, select, true);
        public bool Select(Guid objectId, bool select, bool syncHighlight) => Select(objectId, select, syncHighlight, true);
        public bool Select(Guid objectId, bool select, bool syncHighlight, bool persistentSelect) => Select(objectId, select, syncHighlight, persistentSelect, false, false, false);
        public bool Select(Guid objectId, bool select, bool syncHighlight, bool persistentSelect, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
        {
            var ro = FindId(objectId);
            if (ro == null) return false;
            int rc = ro.Select(select, syncHighlight, persistentSelect, ignoreGripsState, ignoreLayerLocking, ignoreLayerVisibility);
            return select ? rc != 0 : true;
        }
        public bool Select(ObjRef objref) => Select(objref, true);
        public bool Select(ObjRef objref, bool select) => Select(objref, select, true);
        public bool Select(ObjRef objref, bool select, bool syncHighlight) => Select(objref, select, syncHighlight, true);
        public bool Select(ObjRef objref, bool select, bool syncHighlight, bool persistentSelect) => objref != null && Select(objref.ObjectId, select, syncHighlight, persistentSelect);
        public bool Select(ObjRef objref, bool select, bool syncHighlight, bool persistentSelect, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
            => objref != null && Select(objref.ObjectId, select, syncHighlight, persistentSelect, ignoreGripsState, ignoreLayerLocking, ignoreLayerVisibility);
        public int Select(IEnumerable<Guid> objectIds) => Select(objectIds, true);
        public int Select(IEnumerable<Guid> objectIds, bool select) => objectIds.Count(id => Select(id, select));
        public int Select(IEnumerable<ObjRef> objRefs) => Select(objRefs, true);
        public int Select(IEnumerable<ObjRef> objRefs, bool select) => objRefs.Count(r => Select(r, select));
        public int UnselectAll() => UnselectAll(false);
        public int UnselectAll(bool ignorePersistentSelections)
        {
            int n = 0;
            foreach (var o in m_objects)
            {
                if (o.m_selected == 0 || (ignorePersistentSelections && o.m_selected == 2)) continue;
                o.m_selected = 0; n++;
                var grips = o.GetGrips(); if (grips != null) foreach (var g in grips) g.m_selected = 0;
            }
            if (n > 0) m_doc.OnDeselectAll(n);
            return n;
        }

        // ---- modes
        ObjectAttributes WithMode(RhinoObject ro, ObjectMode mode) { var a = ro.Attributes.Duplicate(); a.Mode = mode; return a; }
        bool SetMode(RhinoObject ro, ObjectMode mode, bool visible)
        {
            if (ro == null) return false;
            var a = WithMode(ro, mode); a.Visible = visible;
            return ModifyAttributes(ro, a, true);
        }
        public bool Hide(Guid objectId, bool ignoreLayerMode) => Hide(FindId(objectId), ignoreLayerMode);
        public bool Hide(ObjRef objref, bool ignoreLayerMode) => Hide(objref?.Object(), ignoreLayerMode);
        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => obj != null && !obj.IsHidden && SetMode(obj, ObjectMode.Hidden, obj.Attributes.Visible);
        public bool Show(Guid objectId, bool ignoreLayerMode) => Show(FindId(objectId), ignoreLayerMode);
        public bool Show(ObjRef objref, bool ignoreLayerMode) => Show(objref?.Object(), ignoreLayerMode);
        public bool Show(RhinoObject obj, bool ignoreLayerMode) => obj != null && obj.IsHidden && SetMode(obj, ObjectMode.Normal, true);
        public bool Lock(Guid objectId, bool ignoreLayerMode) => Lock(FindId(objectId), ignoreLayerMode);
        public bool Lock(ObjRef objref, bool ignoreLayerMode) => Lock(objref?.Object(), ignoreLayerMode);
        public bool Lock(RhinoObject obj, bool ignoreLayerMode) => obj != null && !obj.IsLocked && SetMode(obj, ObjectMode.Locked, obj.Attributes.Visible);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => Unlock(FindId(objectId), ignoreLayerMode);
        public bool Unlock(ObjRef objref, bool ignoreLayerMode) => Unlock(objref?.Object(), ignoreLayerMode);
        public bool Unlock(RhinoObject obj, bool ignoreLayerMode) => obj != null && obj.IsLocked && SetMode(obj, ObjectMode.Normal, obj.Attributes.Visible);

        // ---- transforming and duplicating
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal) => Transform(FindId(objectId), xform, deleteOriginal);
        public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) => Transform(objref?.Object(), xform, deleteOriginal);
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj == null || obj.Geometry == null) return Guid.Empty;
            var g = obj.Geometry.Duplicate();
            if (!g.Transform(xform)) return Guid.Empty;
            if (deleteOriginal) return ReplaceGeometry(obj.Id, g, false) ? obj.Id : Guid.Empty;
            var a = obj.Attributes.Duplicate(); a.ObjectId = Guid.Empty;
            return AddObject(g, a, false);
        }
        /// <summary>
        /// No history is recorded, so this is the same as Transform with deleteOriginal true,
        /// whereas RhinoCommon records the transform as history on the new object when history
        /// recording is on.
        /// </summary>
        public Guid TransformWithHistory(Guid objectId, Transform xform) => Transform(objectId, xform, true);
        public Guid Duplicate(Guid objectId) => Transform(objectId, Geometry.Transform.Identity, false);
        public Guid Duplicate(RhinoObject obj) => Transform(obj, Geometry.Transform.Identity, false);

        /// <summary>Builds the owner's geometry from its moved grips: replaces the owner (deleteOriginal) or adds a new object.</summary>
        public RhinoObject GripUpdate(RhinoObject obj, bool deleteOriginal)
        {
            if (obj == null) return null;
            var g = GripObject.Rebuild(obj, obj.GetGrips());
            if (g == null) return null;
            if (deleteOriginal) return ReplaceGeometry(obj.Id, g, false) ? FindId(obj.Id) : null;
            var a = obj.Attributes.Duplicate(); a.ObjectId = Guid.Empty;
            return FindId(AddObject(g, a, false));
        }
    }
}
