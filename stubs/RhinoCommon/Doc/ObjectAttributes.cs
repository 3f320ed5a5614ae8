// Stand-in for RhinoCommon (Rhino can't be had here): object attributes, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.DocObjects
{
    public partial class ObjectAttributes
    {
        readonly Dictionary<string, string> m_userStrings = new Dictionary<string, string>();
        readonly List<int> m_groups = new List<int>();
        readonly Dictionary<Guid, Rhino.Display.DisplayModeDescription> m_displayModes = new Dictionary<Guid, Rhino.Display.DisplayModeDescription>();

        public ObjectAttributes() { }
        public Guid ObjectId { get; set; }
        public string Name { get; set; } = "";
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        internal Rhino.Render.RenderMaterial m_renderMaterial;
        /// <summary>As in Rhino, assigning a render material makes it the object's own: MaterialFromObject, with its document material's index.</summary>
        public Rhino.Render.RenderMaterial RenderMaterial { get => m_renderMaterial; set { m_renderMaterial = value; MaterialSource = ObjectMaterialSource.MaterialFromObject; MaterialIndex = value?.Material.Index ?? -1; } }
        public int LinetypeIndex { get; set; } = -1;
        public ObjectLinetypeSource LinetypeSource { get; set; } = ObjectLinetypeSource.LinetypeFromLayer;
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; } = ObjectPlotColorSource.PlotColorFromLayer;
        public double PlotWeight { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; } = ObjectPlotWeightSource.PlotWeightFromLayer;
        public bool Visible { get; set; } = true;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public int WireDensity { get; set; } = 1;
        public int DisplayOrder { get; set; }
        public string Url { get; set; } = "";
        public bool CastsShadows { get; set; } = true;
        public bool ReceivesShadows { get; set; } = true;
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public Guid ViewportId { get; set; }
        public bool IsInstanceDefinitionObject => Mode == ObjectMode.InstanceDefinitionObject;

        public int GroupCount => m_groups.Count;
        public int[] GetGroupList() => m_groups.Count == 0 ? null : m_groups.ToArray();
        public void AddToGroup(int groupIndex) { if (groupIndex >= 0 && !m_groups.Contains(groupIndex)) m_groups.Add(groupIndex); }
        public void RemoveFromGroup(int groupIndex) => m_groups.Remove(groupIndex);
        public void RemoveFromAllGroups() => m_groups.Clear();

        public bool SetUserString(string key, string value) { if (value == null) m_userStrings.Remove(key); else m_userStrings[key] = value; return true; }
        public string GetUserString(string key) => m_userStrings.TryGetValue(key, out var v) ? v : null;
        public System.Collections.Specialized.NameValueCollection GetUserStrings() { var c = new System.Collections.Specialized.NameValueCollection(); foreach (var kv in m_userStrings) c.Add(kv.Key, kv.Value); return c; }
        public int UserStringCount => m_userStrings.Count;
        public bool DeleteUserString(string key) => m_userStrings.Remove(key);
        public void DeleteAllUserStrings() => m_userStrings.Clear();

        public bool SetDisplayModeOverride(Rhino.Display.DisplayModeDescription mode) => SetDisplayModeOverride(mode, Guid.Empty);
        public bool SetDisplayModeOverride(Rhino.Display.DisplayModeDescription mode, Guid rhinoViewportId) { if (mode == null) return false; m_displayModes[rhinoViewportId] = mode; return true; }
        public void RemoveDisplayModeOverride() => m_displayModes.Clear();
        public void RemoveDisplayModeOverride(Guid rhinoViewportId) => m_displayModes.Remove(rhinoViewportId);
        public bool HasDisplayModeOverride(Guid viewportId) => m_displayModes.ContainsKey(viewportId) || m_displayModes.ContainsKey(Guid.Empty);
        /// <summary>
        /// Always gives Guid.Empty in this stub, even when SetDisplayModeOverride has stored a mode
        /// for that viewport, whereas RhinoCommon returns the id of the display mode that overrides
        /// the given viewport.
        /// </summary>
        public Guid GetDisplayModeSetting(Guid viewportId) => Guid.Empty;

        public ObjectAttributes Duplicate()
        {
            var d = new ObjectAttributes
            {
                ObjectId = ObjectId, Name = Name, LayerIndex = LayerIndex, ObjectColor = ObjectColor, ColorSource = ColorSource,
                RenderMaterial = RenderMaterial, MaterialIndex = MaterialIndex, MaterialSource = MaterialSource,
                LinetypeIndex = LinetypeIndex, LinetypeSource = LinetypeSource, PlotColor = PlotColor, PlotColorSource = PlotColorSource,
                PlotWeight = PlotWeight, PlotWeightSource = PlotWeightSource, Visible = Visible, Mode = Mode, WireDensity = WireDensity,
                DisplayOrder = DisplayOrder, Url = Url, CastsShadows = CastsShadows, ReceivesShadows = ReceivesShadows, Space = Space, ViewportId = ViewportId,
            };
            foreach (var kv in m_userStrings) d.m_userStrings[kv.Key] = kv.Value;
            foreach (var kv in m_displayModes) d.m_displayModes[kv.Key] = kv.Value;
            d.m_groups.AddRange(m_groups);
            d.CopyUserDataFrom(this);
            return d;
        }
    }
}
