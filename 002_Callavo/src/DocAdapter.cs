/*
 * Gives callers one set of object, layer, group and style operations that either go straight to a
 * bound RhinoDoc or, when built without one, work on in-memory dictionaries keyed by generated
 * Guids and layer indices. Each method checks m_doc first, so the constructor decides the mode. In
 * memory mode a layer is stored twice, by index in m_layers and by Id in m_mappingLayers, and path
 * lookups walk parents through the Id map. The selected dimension style and hatch pattern are kept
 * as name and index fields. Some methods fall back to RhinoDoc.ActiveDoc when no document is
 * bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Callavo
{
    public class DocAdapter
    {
        /// <summary>
        /// Memory mode: no document is bound, and ModelTolerance keeps the 0.001 default.
        /// </summary>
        public DocAdapter() { }
        public DocAdapter(RhinoDoc doc)
        {
            m_doc = doc;
            // The tolerance is read once here, so later changes to the document's tolerance do not
            // show through ModelTolerance.
            m_modelTolerance = doc.ModelAbsoluteTolerance;
        }

        public Dictionary<Guid, ObjectAdapter> Objects => m_objects;
        public RhinoDoc RhinoDoc => m_doc;
        /// <summary>
        /// With no bound document this is -1, because memory-mode layers have no current layer.
        /// </summary>
        public int CurrentLayerIndex => m_doc == null ? -1 : m_doc.Layers.CurrentLayerIndex;
        public string CurrentDimStyleName => m_currentDimStyle;
        public int CurrentDimStyleIndex => m_currentDimStyleIndex;
        public int CurrentHatchPatternIndex => m_currentHatchPatternIndex;
        public SortedDictionary<int, Layer> AdapterLayers => m_layers;
        public Dictionary<string, List<Guid>> Groups => m_groups;

        /// <summary>
        /// The constructors do not read this from the document, so it stays millimeters unless
        /// internal code sets it.
        /// </summary>
        public Rhino.UnitSystem ModelUnitSystem { get; internal set; } = Rhino.UnitSystem.Millimeters;

        /// <summary>
        /// Looks the name up in the bound document, or in the active document when none is bound.
        /// On a match it records the index and name and makes that style current. An unknown name
        /// leaves the stored selection unchanged and returns false.
        /// </summary>
        public bool SetCurrentDimStyle(string dimStyleName)
        {
            if (m_doc != null)
            {
                var dim = m_doc.DimStyles.FindName(dimStyleName);
                if (dim != null)
                {
                    m_currentDimStyleIndex = dim.Index;
                    m_currentDimStyle = dimStyleName;
                    m_doc.DimStyles.SetCurrent(m_currentDimStyleIndex, true);
                    return true;
                }
                return false;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;
            var ds = doc.DimStyles.FindName(dimStyleName);
            if (ds != null)
            {
                m_currentDimStyleIndex = ds.Index;
                m_currentDimStyle = dimStyleName;
                doc.DimStyles.SetCurrent(m_currentDimStyleIndex, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null until a SetCurrentDimStyle call has succeeded, because the index starts at
        /// -1.
        /// </summary>
        public DimensionStyle GetCurrentDimStyle()
        {
            var doc = m_doc ?? RhinoDoc.ActiveDoc;
            if (doc == null || m_currentDimStyleIndex == -1)
                return null;
            return doc.DimStyles[m_currentDimStyleIndex];
        }

        /// <summary>
        /// Returns true only when the name exists. For a missing name the default solid pattern is
        /// added to the table, but the current pattern fields stay unchanged and the method returns
        /// false.
        /// </summary>
        public bool SetHatchPattern(string hatchPatternName)
        {
            if (m_doc == null)
                return false;
            var hp = m_doc.HatchPatterns.FindName(hatchPatternName);
            if (hp == null)
                m_doc.HatchPatterns.Add(HatchPattern.Defaults.Solid);
            if (hp != null)
            {
                m_currentHatchPatternIndex = hp.Index;
                m_currentHatchPattern = hatchPatternName;
                return true;
            }
            return false;
        }

        public double ModelTolerance => m_modelTolerance;

        /// <summary>
        /// Invalid geometry is rejected with Guid.Empty before either mode is tried.
        /// </summary>
        public Guid AddObject(GeometryBase geometry, AttributeAdapter attributes)
        {
            if (!geometry.IsValid)
                return Guid.Empty;

            if (m_doc == null)
            {
                var id = Guid.NewGuid();
                // The adapter gets a duplicate of the attributes under a fresh Guid, and
                // Dictionary.Add cannot collide with that new key.
                m_objects.Add(id, new ObjectAdapter(geometry, attributes.Duplicate(), id));
                return id;
            }

            return m_doc.Objects.Add(geometry, attributes.RhinoAttributes);
        }

        /// <summary>
        /// Returns null for an unknown id in either mode.
        /// </summary>
        public GeometryBase GetObjectGeometry(Guid id)
        {
            if (m_doc != null)
            {
                var obj = m_doc.Objects.FindId(id);
                return obj?.Geometry;
            }
            m_objects.TryGetValue(id, out var objectAdapter);
            return objectAdapter == null ? null : objectAdapter.Geometry;
        }

        public Guid TransformObject(Guid id, Transform xForm)
        {
            if (m_doc != null)
            {
                var obj = m_doc.Objects.FindId(id);
                if (obj != null)
                    return m_doc.Objects.Transform(id, xForm, true);
            }

            if (m_objects.TryGetValue(id, out var objectAdapter))
            {
                // The geometry is changed in place and then stored again under a new id, matching
                // the document call. After this the old id no longer resolves, so callers must
                // keep the returned id.
                objectAdapter.Geometry.Transform(xForm);
                m_objects.Remove(id);
                var newId = Guid.NewGuid();
                m_objects[newId] = new ObjectAdapter(objectAdapter.Geometry, objectAdapter.Attributes, newId);
                return newId;
            }

            // Guid.Empty means the id was found in neither the document nor the dictionary.
            return Guid.Empty;
        }

        /// <summary>
        /// Returns how many objects were removed. In memory mode an id listed twice counts once,
        /// because the second Remove returns false.
        /// </summary>
        public int DeleteObjects(List<Guid> guids)
        {
            if (m_doc != null)
                return m_doc.Objects.Delete(guids, true);

            int result = 0;
            foreach (var id in guids)
            {
                if (m_objects.Remove(id))
                    result++;
            }
            return result;
        }

        public List<Guid> GetObjectsIdByLayer(int layerIndex)
        {
            var result = new List<Guid>();
            if (m_doc != null)
            {
                // The index is used directly as a layer table index, so it must be valid for the
                // bound document.
                var objs = m_doc.Objects.FindByLayer(m_doc.Layers[layerIndex]);
                foreach (var obj in objs)
                {
                    result.Add(obj.Id);
                }
            }
            else
            {
                // Memory mode scans every stored object and compares its attribute layer index.
                foreach (var objectAdapter in m_objects)
                {
                    if (objectAdapter.Value.Attributes.LayerIndex == layerIndex)
                        result.Add(objectAdapter.Key);
                }
            }
            return result;
        }

        public Layer GetLayer(int layerIndex)
        {
            if (m_doc != null)
                return m_doc.Layers[layerIndex];

            // Returns null for an index that AddLayer never handed out.
            m_layers.TryGetValue(layerIndex, out var layer);
            return layer;
        }

        /// <summary>
        /// Memory mode builds the path by recursing through parents registered in m_mappingLayers.
        /// A ParentLayerId that is not in the map, such as Guid.Empty, ends the recursion. Example:
        /// layer "B" whose parent is "A" gives "A::B".
        /// </summary>
        public string GetLayerFullPath(Layer layer)
        {
            if (layer == null)
                return "";

            if (m_doc != null)
                return layer.FullPath;

            string fullPath = "";
            if (m_mappingLayers.TryGetValue(layer.ParentLayerId, out var parentLayer))
            {
                fullPath += GetLayerFullPath(parentLayer) + "::";
            }

            fullPath += layer.Name;
            return fullPath;
        }

        public int FindLayerByFullPath(string fullPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(fullPath))
                return notFoundReturnValue;

            if (m_doc != null)
                return m_doc.Layers.FindByFullPath(fullPath, notFoundReturnValue);

            // The SortedDictionary is walked in ascending index order, so the lowest index with an
            // equal path wins.
            foreach (var dl in m_layers)
            {
                if (GetLayerFullPath(dl.Value) == fullPath)
                    return dl.Key;
            }
            return notFoundReturnValue;
        }

        /// <summary>
        /// A null layer returns -1. In memory mode the passed layer object itself is changed,
        /// getting a new Index and Id.
        /// </summary>
        public int AddLayer(Layer layer)
        {
            if (layer == null)
                return -1;

            if (m_doc != null)
                return m_doc.Layers.Add(layer);

            // Memory indices start at 1 and follow the current maximum. With keys {1, 2, 5}, the
            // next layer gets 6.
            int layerIndex = 1;
            if (m_layers.Count > 0)
            {
                layerIndex = m_layers.Keys.Max() + 1;
            }

            layer.Index = layerIndex;
            m_layers.Add(layerIndex, layer);

            // The Id must be registered here so that GetLayerFullPath can find this layer as a
            // parent of later layers.
            layer.Id = Guid.NewGuid();
            m_mappingLayers.Add(layer.Id, layer);
            return layerIndex;
        }

        /// <summary>
        /// Memory mode returns the first layer in ascending index order whose Name matches exactly.
        /// </summary>
        public Layer FindLayerByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            if (m_doc != null)
                return m_doc.Layers.FindName(name);

            foreach (var layer in m_layers)
            {
                if (layer.Value.Name == name)
                    return layer.Value;
            }
            return null;
        }

        public int AddGroup(string name, List<Guid> guids)
        {
            if (m_doc != null)
                return m_doc.Groups.Add(name, guids);

            // Dictionary.Add throws when the name is already used. The returned number is the
            // group's position by count, so the first group is 0.
            m_groups.Add(name, guids);
            return m_groups.Count - 1;
        }

        /// <summary>
        /// The memory path still needs an active document to copy its current dimension style. When
        /// there is none it returns Guid.Empty before anything is stored.
        /// </summary>
        public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic,
            TextJustification justification, AttributeAdapter attributes)
        {
            if (m_doc == null)
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    return Guid.Empty;
                // Working on a duplicate keeps the active document's current style unchanged,
                // while the text records that copy's Id.
                var style = doc.DimStyles.Current.Duplicate();
                var tText = TextEntity.Create(text, plane, style, false, 0, 0);
                tText.DimensionStyleId = style.Id;
                
                tText.TextHeight = height;
                tText.Justification = justification;
                // Goes through AddObject, so invalid text geometry also returns Guid.Empty here.
                return AddObject(tText, attributes);
            }

            return m_doc.Objects.AddText(text, plane, height, fontName, bold, italic, justification, attributes.RhinoAttributes);
        }
        
        private static void SetJustification(DimensionStyle ds, TextJustification justification)
        {
            switch (justification)
            {
                default:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Left;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Bottom;
                    break;

                case TextJustification.BottomLeft:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Left;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Bottom;
                    break;

                case TextJustification.BottomCenter:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Center;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Bottom;
                    break;

                case TextJustification.BottomRight:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Right;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Bottom;
                    break;

                case TextJustification.MiddleLeft:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Left;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Middle;
                    break;

                case TextJustification.MiddleCenter:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Center;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Middle;
                    break;

                case TextJustification.MiddleRight:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Right;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Middle;
                    break;

                case TextJustification.TopLeft:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Left;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Top;
                    break;

                case TextJustification.TopCenter:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Center;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Top;
                    break;

                case TextJustification.TopRight:
                    ds.TextHorizontalAlignment = TextHorizontalAlignment.Right;
                    ds.TextVerticalAlignment = TextVerticalAlignment.Top;
                    break;
            }
        }

        public Rhino.Geometry.Vector2d GetTextExtent(string text)
        {
            return Vector2d.Unset;
        }

        /// <summary>
        /// Without a document the attributes come from the AttributeAdapter default constructor,
        /// not from any document defaults.
        /// </summary>
        public AttributeAdapter CreateDefaultAttributes()
        {
            if (m_doc == null)
                return new AttributeAdapter();
            return new AttributeAdapter(m_doc.CreateDefaultAttributes());
        }

        /// <summary>
        /// Returns -1 when no document can be found or no linetype has the name. The loop runs to
        /// the end, so the last match wins.
        /// </summary>
        internal int GetLineTypeIndex(string ltName)
        {
            var doc = m_doc ?? RhinoDoc.ActiveDoc;
            var index = -1;
            if (doc == null)
                return index;
            foreach (var ld in doc.Linetypes)
            {
                if (ld.Name == ltName)
                    index = ld.LinetypeIndex;
            }
            return index;
        }

        /// <summary>
        /// Null means memory mode, and almost every method branches on it.
        /// </summary>
        Rhino.RhinoDoc m_doc;
        double m_modelTolerance = 0.001;
        string m_currentDimStyle = "";
        string m_currentHatchPattern = "";
        /// <summary>
        /// -1 means no selection yet. GetCurrentDimStyle checks the dimension style index for this
        /// value.
        /// </summary>
        int m_currentDimStyleIndex = -1;
        int m_currentHatchPatternIndex = -1;

        /// <summary>
        /// Keyed by the indices that AddLayer hands out. Only used in memory mode.
        /// </summary>
        SortedDictionary<int, Rhino.DocObjects.Layer> m_layers = new SortedDictionary<int, Layer>();
        /// <summary>
        /// The same layers keyed by their generated Id, used to resolve ParentLayerId when building
        /// paths.
        /// </summary>
        Dictionary<Guid, Rhino.DocObjects.Layer> m_mappingLayers = new Dictionary<Guid, Layer>();
        Dictionary<Guid, ObjectAdapter> m_objects = new Dictionary<Guid, ObjectAdapter>();
        /// <summary>
        /// Group names map to the Guid lists passed to AddGroup. Only filled in memory mode.
        /// </summary>
        Dictionary<string, List<Guid>> m_groups = new Dictionary<string, List<Guid>>();
    }
}
