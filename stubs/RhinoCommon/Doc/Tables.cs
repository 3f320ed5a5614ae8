// Stand-in for RhinoCommon (Rhino can't be had here): the document's layer, material, group, string, style and render content tables, written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.DocObjects.Tables
{
    /// <summary>A list of document components addressed by index (deleted entries keep their index).</summary>
    public abstract class ComponentTable<T> : IEnumerable<T> where T : class
    {
        internal readonly RhinoDoc m_doc;
        internal readonly List<T> m_items = new List<T>();
        internal ComponentTable(RhinoDoc doc) { m_doc = doc; }
        static IDocComponent C(T item) => (IDocComponent)item;
        public RhinoDoc Document => m_doc;
        public int Count => m_items.Count;
        public int ActiveCount => m_items.Count(i => !C(i).IsDeleted);
        public T this[int index] => Out(At(index));
        internal T At(int index) => index >= 0 && index < m_items.Count ? m_items[index] : null;
        /// <summary>What the table hands out for an entry: the entry itself, or a copy where Rhino's table hands out one.</summary>
        internal virtual T Out(T item) => item;
        public T FindIndex(int index) => this[index];
        public T FindId(Guid id) => id == Guid.Empty ? null : Out(m_items.FirstOrDefault(i => C(i).Id == id && !C(i).IsDeleted));
        public T FindName(string name) => name == null ? null : Out(m_items.FirstOrDefault(i => !C(i).IsDeleted && string.Equals(C(i).Name, name, StringComparison.OrdinalIgnoreCase)));
        public IEnumerator<T> GetEnumerator() => m_items.Where(i => !C(i).IsDeleted).Select(Out).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal int Append(T item)
        {
            var c = C(item);
            c.Index = m_items.Count; c.Doc = m_doc; c.IsDeleted = false;
            if (c.Id == Guid.Empty || m_items.Any(i => C(i).Id == c.Id)) c.Id = Guid.NewGuid();
            m_items.Add(item);
            m_doc.Modified = true;
            return c.Index;
        }
        internal string UniqueName(string prefix)
        {
            for (int n = 1; ; n++) { var name = prefix + " " + n.ToString("00"); if (FindName(name) == null) return name; }
        }
    }

    public sealed class LayerTable : ComponentTable<Layer>
    {
        public const int InvalidLayerIndex = -1;
        readonly Dictionary<int, Layer> m_committed = new Dictionary<int, Layer>();
        int m_current;
        internal LayerTable(RhinoDoc doc) : base(doc) { }
        internal void AddDefault() { Append(new Layer { Name = "Default" }); Snapshot(0); }
        void Snapshot(int index) => m_committed[index] = m_items[index].Copy();
        /// <summary>Keeps the layer's state as it is before a change, when the table has none (a layer read from a file).</summary>
        internal void KeepCommitted(int index) { if (!m_committed.ContainsKey(index)) Snapshot(index); }
        /// <summary>True while Modify copies settings into a layer, whose property sets then commit nothing of their own.</summary>
        internal bool Committing { get; private set; }

        public int CurrentLayerIndex => m_current;
        public Layer CurrentLayer => this[m_current];
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || l.IsDeleted) return false;
            if (layerIndex == m_current) return true;
            m_current = layerIndex;
            if (!l.IsVisible) { l.IsVisible = true; Snapshot(layerIndex); }
            m_doc.OnLayerEvent(LayerTableEventType.Current, layerIndex, l, l);
            return true;
        }

        internal bool IsLayerVisible(int index)
        {
            var l = this[index];
            for (int guard = 0; l != null && guard < 1000; guard++) { if (!l.IsVisible) return false; l = l.ParentLayerId == Guid.Empty ? null : FindId(l.ParentLayerId); }
            return true;
        }
        internal bool IsLayerLocked(int index)
        {
            var l = this[index];
            for (int guard = 0; l != null && guard < 1000; guard++) { if (l.IsLocked) return true; l = l.ParentLayerId == Guid.Empty ? null : FindId(l.ParentLayerId); }
            return false;
        }

        public int Find(string layerName, bool ignoreDeletedLayers) => m_items.FindIndex(l => (!ignoreDeletedLayers || !l.IsDeleted) && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        public int Find(Guid layerId, bool ignoreDeletedLayers) => Find(layerId, ignoreDeletedLayers, -1);
        public int Find(Guid layerId, bool ignoreDeletedLayers, int notFoundReturnValue)
        {
            int i = m_items.FindIndex(l => l.Id == layerId && (!ignoreDeletedLayers || !l.IsDeleted));
            return i < 0 ? notFoundReturnValue : i;
        }
        public int Find(Guid parentId, string layerName, int notFoundReturnValue)
        {
            int i = m_items.FindIndex(l => !l.IsDeleted && l.ParentLayerId == parentId && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? notFoundReturnValue : i;
        }
        public Layer FindName(string layerName, int startIndex) => m_items.Skip(Math.Max(0, startIndex)).FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath)) return notFoundReturnValue;
            int i = m_items.FindIndex(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? notFoundReturnValue : i;
        }

        public int Add()
        {
            return Add(new Layer { Name = UniqueName("Layer") });
        }
        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
        public int Add(Layer layer)
        {
            if (layer == null || !Layer.IsValidName(layer.Name)) return InvalidLayerIndex;
            if (Find(layer.ParentLayerId, layer.Name, -1) >= 0) return InvalidLayerIndex;
            if (layer.ParentLayerId != Guid.Empty && FindId(layer.ParentLayerId) == null) return InvalidLayerIndex;
            var l = layer.Copy();
            int index = Append(l);
            Snapshot(index);
            m_doc.RecordUndo(_ => DeleteAt(index));
            m_doc.OnLayerEvent(LayerTableEventType.Added, index, null, l);
            return index;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || newSettings == null || l.IsDeleted) return false;
            if (newSettings.Name != l.Name && (!Layer.IsValidName(newSettings.Name) || Find(newSettings.ParentLayerId, newSettings.Name, -1) >= 0)) return false;
            if (newSettings.ParentLayerId == l.Id) return false;
            var old = m_committed.TryGetValue(layerIndex, out var c) ? c : l.Copy();
            Committing = true;
            try
            {
                if (!ReferenceEquals(newSettings, l))
                {
                    l.Name = newSettings.Name; l.ParentLayerId = newSettings.ParentLayerId; l.IsExpanded = newSettings.IsExpanded;
                    l.CopyAttributesFrom(newSettings);
                }
                if (layerIndex == m_current && !l.IsVisible) l.IsVisible = true;
            }
            finally { Committing = false; }
            Snapshot(layerIndex);
            var restore = old.Copy();
            m_doc.RecordUndo(_ => Modify(restore, layerIndex, true));
            m_doc.OnLayerEvent(LayerTableEventType.Modified, layerIndex, old, l);
            return true;
        }
        public bool Modify(Layer newSettings, Guid layerId, bool quiet) => Modify(newSettings, Find(layerId, true, -1), quiet);

        /// <summary>Deletes a layer, its sub-layers and the objects on them; the current layer and the last layer can't be deleted.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || l.IsDeleted || layerIndex == m_current || ActiveCount <= 1) return false;
            var children = m_items.Where(c => !c.IsDeleted && c.ParentLayerId == l.Id).ToList();
            if (children.Any(c => c.Index == m_current || IsAncestorOfCurrent(c))) return false;
            foreach (var c in children) Delete(c.Index, quiet);
            // In this stub, deleting a layer also deletes the objects on it and on its sub-layers,
            // while RhinoCommon's LayerTable.Delete returns false for a layer that still holds
            // active geometry.
            foreach (var ro in m_doc.Objects.Where(o => o.Attributes.LayerIndex == layerIndex).ToList()) m_doc.Objects.Delete(ro, true, true);
            return DeleteAt(layerIndex);
        }
        bool IsAncestorOfCurrent(Layer l) { var cur = CurrentLayer; return cur != null && cur.IsChildOf(l); }
        public bool Delete(Guid layerId, bool quiet) => Delete(Find(layerId, true, -1), quiet);
        public bool Delete(Layer layer, bool quiet) => layer != null && Delete(layer.Index, quiet);
        bool DeleteAt(int layerIndex)
        {
            var l = this[layerIndex];
            if (l == null || l.IsDeleted) return false;
            l.IsDeleted = true;
            m_doc.RecordUndo(_ => Undelete(layerIndex));
            m_doc.OnLayerEvent(LayerTableEventType.Deleted, layerIndex, l, l);
            return true;
        }
        public bool Undelete(int layerIndex)
        {
            var l = this[layerIndex];
            if (l == null || !l.IsDeleted) return false;
            l.IsDeleted = false;
            m_doc.RecordUndo(_ => DeleteAt(layerIndex));
            m_doc.OnLayerEvent(LayerTableEventType.Undeleted, layerIndex, l, l);
            return true;
        }
        public bool Purge(int layerIndex, bool quiet) => Delete(layerIndex, quiet);
    }

    public sealed class MaterialTable : ComponentTable<Material>
    {
        internal MaterialTable(RhinoDoc doc) : base(doc) { }
        /// <summary>As in Rhino, a material handed out is the caller's copy: it changes the document only through Modify or CommitChanges.</summary>
        internal override Material Out(Material m) { if (m == null) return null; var c = m.Copy(); c.m_doc = m_doc; c.IsDeleted = m.IsDeleted; return c; }
        public int CurrentMaterialIndex { get; set; } = -1;
        public int Add() => Add(new Material { Name = UniqueName("Material") });
        public int Add(Material material) => Add(material, false);
        /// <summary>
        /// The reference argument is ignored here, so the material is added as an ordinary one; in
        /// Rhino, true adds it as a reference component.
        /// </summary>
        public int Add(Material material, bool reference)
        {
            if (material == null) return -1;
            var m = material.Copy();
            if (FindId(m.Id) != null) m.Id = Guid.NewGuid();
            return Append(m);
        }
        public int Find(string materialName, bool ignoreDeletedMaterials) => m_items.FindIndex(m => (!ignoreDeletedMaterials || !m.IsDeleted) && string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));
        public int Find(Guid materialId, bool ignoreDeletedMaterials) => m_items.FindIndex(m => m.Id == materialId && (!ignoreDeletedMaterials || !m.IsDeleted));
        public bool Modify(Material newSettings, int materialIndex, bool quiet)
        {
            var m = At(materialIndex);
            if (m == null || newSettings == null) return false;
            if (!ReferenceEquals(m, newSettings)) m.CopyFrom(newSettings);
            m_doc.Modified = true;
            return true;
        }
        public bool ResetMaterial(int materialIndex) { var m = At(materialIndex); if (m == null) return false; m.Default(); return true; }
        public bool Delete(int materialIndex, bool quiet) { var m = At(materialIndex); if (m == null || m.IsDeleted) return false; m.IsDeleted = true; return true; }
        public bool Delete(Material material) => material != null && Delete(material.Index, true);
    }

    public sealed class GroupTable : ComponentTable<Group>
    {
        internal GroupTable(RhinoDoc doc) : base(doc) { }
        public int Add() => Add(UniqueName("Group"));
        public int Add(string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) groupName = UniqueName("Group");
            if (FindName(groupName) != null) return -1;
            return Append(new Group { Name = groupName });
        }
        public int Add(IEnumerable<Guid> objectIds) => Add(null, objectIds);
        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            int index = Add(groupName);
            if (index >= 0 && objectIds != null) AddToGroup(index, objectIds);
            return index;
        }
        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var ro = m_doc.Objects.FindId(objectId);
            if (ro == null || this[groupIndex] == null) return false;
            var a = ro.Attributes.Duplicate(); a.AddToGroup(groupIndex);
            return m_doc.Objects.ModifyAttributes(ro, a, true);
        }
        public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds) => objectIds.ToList().Count(id => AddToGroup(groupIndex, id)) > 0;
        public int Find(string groupName) => FindName(groupName)?.Index ?? -1;
        public string GroupName(int groupIndex) => this[groupIndex]?.Name;
        public string[] GroupNames(bool ignoreDeletedGroups) => m_items.Where(g => !ignoreDeletedGroups || !g.IsDeleted).Select(g => g.Name).ToArray();
        public bool ChangeGroupName(int groupIndex, string newName) { var g = this[groupIndex]; if (g == null) return false; g.Name = newName; return true; }
        public RhinoObject[] GroupMembers(int groupIndex) => m_doc.Objects.FindByGroup(groupIndex);
        public int GroupObjectCount(int groupIndex) => GroupMembers(groupIndex).Length;
        public bool Delete(int groupIndex)
        {
            var g = this[groupIndex];
            if (g == null || g.IsDeleted) return false;
            foreach (var ro in GroupMembers(groupIndex)) { var a = ro.Attributes.Duplicate(); a.RemoveFromGroup(groupIndex); m_doc.Objects.ModifyAttributes(ro, a, true); }
            g.IsDeleted = true;
            return true;
        }
        public bool Undelete(int groupIndex) { var g = this[groupIndex]; if (g == null || !g.IsDeleted) return false; g.IsDeleted = false; return true; }
        public bool IsDeleted(int groupIndex) => this[groupIndex]?.IsDeleted ?? true;
        public int Hide(int groupIndex) => GroupMembers(groupIndex).Count(o => m_doc.Objects.Hide(o, true));
        public int Show(int groupIndex) => GroupMembers(groupIndex).Count(o => m_doc.Objects.Show(o, true));
        public int Lock(int groupIndex) => GroupMembers(groupIndex).Count(o => m_doc.Objects.Lock(o, true));
        public int Unlock(int groupIndex) => GroupMembers(groupIndex).Count(o => m_doc.Objects.Unlock(o, true));
    }

    public sealed class DimStyleTable : ComponentTable<DimensionStyle>
    {
        int m_current;
        internal DimStyleTable(RhinoDoc doc) : base(doc) { }
        public DimensionStyle Current => this[m_current] ?? this[0];
        public int CurrentIndex => m_current;
        public Guid CurrentId => Current?.Id ?? Guid.Empty;
        public bool SetCurrent(int index, bool quiet) { var d = this[index]; if (d == null || d.IsDeleted) return false; m_current = index; return true; }
        public int Add(string name) => Add(new DimensionStyle { Name = name }, false);
        public int Add(string name, bool reference) => Add(new DimensionStyle { Name = name }, reference);
        /// <summary>
        /// The reference argument is ignored here, so the style is added as an ordinary one; in
        /// Rhino, true adds it as a reference component.
        /// </summary>
        public int Add(DimensionStyle dimstyle, bool reference)
        {
            if (dimstyle == null || string.IsNullOrEmpty(dimstyle.Name) || FindName(dimstyle.Name) != null) return -1;
            return Append(dimstyle.Duplicate());
        }
        public bool Modify(DimensionStyle newSettings, int dimstyleIndex, bool quiet)
        {
            var d = this[dimstyleIndex];
            if (d == null || newSettings == null) return false;
            if (!ReferenceEquals(d, newSettings)) { var copy = newSettings.Duplicate(); copy.Index = d.Index; copy.Id = d.Id; ((IDocComponent)copy).Doc = m_doc; m_items[dimstyleIndex] = copy; }
            return true;
        }
        public bool Modify(DimensionStyle newSettings, Guid dimstyleId, bool quiet) { var d = FindId(dimstyleId); return d != null && Modify(newSettings, d.Index, quiet); }
        public bool Delete(int index, bool quiet) { var d = this[index]; if (d == null || index == m_current) return false; d.IsDeleted = true; return true; }
    }

    public sealed class LinetypeTable : ComponentTable<Linetype>
    {
        internal LinetypeTable(RhinoDoc doc) : base(doc) { Append(new Linetype { Name = "Continuous" }); }
        public int CurrentLinetypeIndex { get; set; }
        public Linetype CurrentLinetype => this[CurrentLinetypeIndex];
        public int Find(string name) => FindName(name)?.Index ?? -1;
        /// <summary>
        /// ignoreDeletedLinetypes is ignored in this stub, so a deleted linetype is never found,
        /// unlike RhinoCommon, which also searches deleted linetypes when the flag is false.
        /// </summary>
        public int Find(string name, bool ignoreDeletedLinetypes) => Find(name);
        public int Add(string name, IEnumerable<double> segmentLengths) => FindName(name) != null || string.IsNullOrEmpty(name) ? -1 : Append(new Linetype { Name = name, PatternLength = segmentLengths?.Sum(Math.Abs) ?? 0 });
        public int Add(Linetype linetype) => linetype == null || FindName(linetype.Name) != null ? -1 : Append(new Linetype { Name = linetype.Name, PatternLength = linetype.PatternLength });
        /// <summary>Adds the standard patterns that are missing.</summary>
        public int LoadDefaultLinetypes()
        {
            int n = 0;
            var defaults = new[] { ("Border", 2.5), ("Center", 2.5), ("DashDot", 1.5), ("Dashed", 1.0), ("Dots", 0.25), ("Hidden", 1.0) };
            foreach (var (name, len) in defaults) if (FindName(name) == null) { Append(new Linetype { Name = name, PatternLength = len }); n++; }
            return n;
        }
        public int LinetypeIndexForObject(RhinoObject rhinoObject)
        {
            if (rhinoObject == null) return -1;
            if (rhinoObject.Attributes.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject) return rhinoObject.Attributes.LinetypeIndex;
            return m_doc.Layers.FindIndex(rhinoObject.Attributes.LayerIndex)?.LinetypeIndex ?? -1;
        }
    }

    public sealed class HatchPatternTable : ComponentTable<HatchPattern>
    {
        internal HatchPatternTable(RhinoDoc doc) : base(doc) { }
        public int CurrentHatchPatternIndex { get; set; } = -1;
        public int Add(HatchPattern pattern) => pattern == null || string.IsNullOrEmpty(pattern.Name) || FindName(pattern.Name) != null ? -1 : Append(new HatchPattern { Name = pattern.Name, Description = pattern.Description, FillType = pattern.FillType });
        /// <summary>
        /// ignoreDeleted is ignored in this stub, so a deleted pattern is never found, unlike
        /// RhinoCommon, which also searches deleted patterns when the flag is false.
        /// </summary>
        public int Find(string name, bool ignoreDeleted) => FindName(name)?.Index ?? -1;
    }

    /// <summary>The document's named strings (keys "section\entry" when a section is given).</summary>
    public sealed class StringTable
    {
        readonly RhinoDoc m_doc;
        readonly List<KeyValuePair<string, string>> m_items = new List<KeyValuePair<string, string>>();
        internal StringTable(RhinoDoc doc) { m_doc = doc; }
        public RhinoDoc Document => m_doc;
        public int Count => m_items.Count;
        public int DocumentDataCount => m_items.Count(kv => kv.Key.Contains("\\"));
        public int DocumentUserTextCount => m_items.Count(kv => !kv.Key.Contains("\\"));
        static string Key(string section, string entry) => section + "\\" + entry;
        int IndexOf(string key) => m_items.FindIndex(kv => kv.Key == key);
        public string GetKey(int i) => i >= 0 && i < m_items.Count ? m_items[i].Key : null;
        public string GetValue(int i) => i >= 0 && i < m_items.Count ? m_items[i].Value : null;
        public string GetValue(string key) { int i = IndexOf(key); return i < 0 ? null : m_items[i].Value; }
        public string GetValue(string section, string entry) => GetValue(Key(section, entry));
        public string SetString(string key, string value)
        {
            int i = IndexOf(key); string old = i < 0 ? null : m_items[i].Value;
            if (value == null) { if (i >= 0) m_items.RemoveAt(i); }
            else if (i >= 0) m_items[i] = new KeyValuePair<string, string>(key, value);
            else m_items.Add(new KeyValuePair<string, string>(key, value));
            m_doc.Modified = true;
            return old;
        }
        public string SetString(string section, string entry, string value) => SetString(Key(section, entry), value);
        public void Delete(string key) => SetString(key, null);
        public void Delete(string section, string entry) => SetString(Key(section, entry), null);
        public string[] GetSectionNames() => m_items.Where(kv => kv.Key.Contains("\\")).Select(kv => kv.Key.Substring(0, kv.Key.IndexOf('\\'))).Distinct().ToArray();
        public string[] GetEntryNames(string section) => m_items.Where(kv => kv.Key.StartsWith(section + "\\")).Select(kv => kv.Key.Substring(section.Length + 1)).ToArray();
        internal IEnumerable<KeyValuePair<string, string>> Items => m_items;
    }

    /// <summary>Render contents the document holds (materials or textures); they are kept as added.</summary>
    public abstract class RenderContentTableBase<T> : IEnumerable<T> where T : Rhino.Render.RenderContent
    {
        internal readonly RhinoDoc m_doc;
        internal readonly List<T> m_items = new List<T>();
        int m_changeDepth;
        internal RenderContentTableBase(RhinoDoc doc) { m_doc = doc; }
        public int Count => m_items.Count;
        public T this[int index] => index >= 0 && index < m_items.Count ? m_items[index] : null;
        public bool Add(T content) { if (content == null || m_items.Contains(content)) return false; m_items.Add(content); Added(content); m_doc.Modified = true; return true; }
        internal virtual void Added(T content) { }
        public bool Remove(T content) => m_items.Remove(content);
        public void BeginChange(Rhino.Render.RenderContent.ChangeContexts changeContext) => m_changeDepth++;
        public bool EndChange() { if (m_changeDepth == 0) return false; m_changeDepth--; return true; }
        public IEnumerator<T> GetEnumerator() => m_items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public sealed class RenderMaterialTable : RenderContentTableBase<Rhino.Render.RenderMaterial>
    {
        internal RenderMaterialTable(RhinoDoc doc) : base(doc) { }
        /// <summary>As in Rhino, a render material in the document has a document material, linked by RenderMaterialInstanceId, that carries its
        /// colour and textures: the material it was made from when that is the document's, else a copy of it added.</summary>
        internal override void Added(Rhino.Render.RenderMaterial content)
        {
            var m = content.Material;
            var live = m_doc.Materials.At(m.Index);
            if (live == null || live.Id != m.Id) live = m_doc.Materials.At(m_doc.Materials.Add(m));
            live.RenderMaterialInstanceId = content.Id;
            content.Material = live;
        }
    }
    public sealed class RenderTextureTable : RenderContentTableBase<Rhino.Render.RenderTexture> { internal RenderTextureTable(RhinoDoc doc) : base(doc) { } }
}
