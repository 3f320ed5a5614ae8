// Stand-in for RhinoCommon (Rhino can't be had here): layers, materials, textures, styles and the other table entries, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>What the document tables need from their entries.</summary>
    internal interface IDocComponent { int Index { get; set; } Guid Id { get; set; } string Name { get; set; } bool IsDeleted { get; set; } RhinoDoc Doc { get; set; } }

    /// <summary>What every entry of a document table has: its index, id, name, deletion and document.</summary>
    public abstract class DocComponent : Rhino.Runtime.CommonObject, IDocComponent
    {
        public int Index { get; set; } = -1;
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsDeleted { get; internal set; }
        public bool HasId => Id != Guid.Empty;
        public bool HasIndex => Index >= 0;
        internal RhinoDoc m_doc;
        bool IDocComponent.IsDeleted { get => IsDeleted; set => IsDeleted = value; }
        RhinoDoc IDocComponent.Doc { get => m_doc; set => m_doc = value; }
        public abstract string Name { get; set; }
    }

    public partial class Layer
    {
        public const string PathSeparator = "::";
        bool m_persistentVisibility = true, m_persistentLocking;

        public Layer() { }
        public static Layer GetDefaultLayerProperties() => new Layer();
        public static bool IsValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name != name.Trim()) return false;
            if (name.Contains(PathSeparator)) return false;
            return name.IndexOfAny(new[] { '{', '}', '[', ']', '(', ')' }) != 0 && !name.Any(char.IsControl);
        }
        string m_name = "";
        Guid m_parentId;
        Color m_color = Color.Black;
        bool m_visible = true, m_locked;
        public override string Name { get => m_name; set => Live(() => m_name = value); }
        public string FullPath
        {
            get
            {
                var parent = m_doc == null || ParentLayerId == Guid.Empty ? null : m_doc.Layers.FindId(ParentLayerId);
                return parent == null || parent == this ? Name : parent.FullPath + PathSeparator + Name;
            }
        }
        public Guid ParentLayerId { get => m_parentId; set => Live(() => m_parentId = value); }
        public Color Color { get => m_color; set => Live(() => m_color = value); }
        public Color PlotColor { get; set; } = Color.Black;
        public double PlotWeight { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public bool IsVisible { get => m_visible; set => Live(() => m_visible = value); }
        public bool IsLocked { get => m_locked; set => Live(() => m_locked = value); }
        public bool IsExpanded { get; set; } = true;
        public int RenderMaterialIndex { get; set; } = -1;
        public Rhino.Render.RenderMaterial RenderMaterial { get; set; }
        public override bool IsValid => IsValidName(Name);
        public int SortIndex => Index;
        public bool GetPersistentVisibility() => m_persistentVisibility;
        public void SetPersistentVisibility(bool persistentVisibility) => m_persistentVisibility = persistentVisibility;
        public void UnsetPersistentVisibility() => m_persistentVisibility = true;
        public bool GetPersistentLocking() => m_persistentLocking;
        public void SetPersistentLocking(bool persistentLocking) => m_persistentLocking = persistentLocking;
        public void UnsetPersistentLocking() => m_persistentLocking = false;
        public Layer[] GetChildren() => m_doc == null ? null : NullIfEmpty(m_doc.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == Id && Id != Guid.Empty).ToArray());
        static Layer[] NullIfEmpty(Layer[] a) => a.Length == 0 ? null : a;
        public bool IsParentOf(Layer otherLayer) => otherLayer != null && otherLayer.IsChildOf(this);
        public bool IsParentOf(Guid otherLayer) => m_doc != null && IsParentOf(m_doc.Layers.FindId(otherLayer));
        public bool IsChildOf(Layer otherLayer)
        {
            if (otherLayer == null || m_doc == null) return false;
            var p = ParentLayerId == Guid.Empty ? null : m_doc.Layers.FindId(ParentLayerId);
            for (int guard = 0; p != null && guard < 1000; guard++)
            {
                if (p.Id == otherLayer.Id) return true;
                p = p.ParentLayerId == Guid.Empty ? null : m_doc.Layers.FindId(p.ParentLayerId);
            }
            return false;
        }
        public bool IsChildOf(int layerIndex) => m_doc != null && IsChildOf(m_doc.Layers.FindIndex(layerIndex));
        public bool CommitChanges() => m_doc != null && Index >= 0 && m_doc.Layers.Modify(this, Index, false);
        /// <summary>A property set on a layer of the document's table is committed at once, as in Rhino, raising the table's Modified event.</summary>
        void Live(Action set)
        {
            var table = m_doc != null && Index >= 0 && !IsDeleted && !m_doc.Layers.Committing ? m_doc.Layers : null;
            table?.KeepCommitted(Index);
            set();
            table?.Modify(this, Index, true);
        }
        public void CopyAttributesFrom(Layer otherLayer)
        {
            Color = otherLayer.Color; PlotColor = otherLayer.PlotColor; PlotWeight = otherLayer.PlotWeight; LinetypeIndex = otherLayer.LinetypeIndex;
            IsVisible = otherLayer.IsVisible; IsLocked = otherLayer.IsLocked; RenderMaterialIndex = otherLayer.RenderMaterialIndex; RenderMaterial = otherLayer.RenderMaterial;
        }
        internal Layer Copy()
        {
            var l = new Layer { Name = Name, Index = Index, Id = Id, ParentLayerId = ParentLayerId, IsExpanded = IsExpanded };
            l.CopyAttributesFrom(this); l.m_persistentVisibility = m_persistentVisibility; l.m_persistentLocking = m_persistentLocking;
            l.CopyUserDataFrom(this); return l;
        }
        public override string ToString() => FullPath;
    }

    public partial class Texture
    {
        public Texture() { }
        public Guid Id { get; set; } = Guid.NewGuid();
        public string FileName { get; set; } = "";
        public FileReference FileReference { get => new FileReference(FileName); set => FileName = value?.FullPath ?? ""; }
        public bool Enabled { get; set; } = true;
        public TextureType TextureType { get; set; } = TextureType.Bitmap;
        public int MappingChannelId { get; set; } = 1;
        public Transform UvwTransform { get; set; } = Transform.Identity;
        public bool ApplyUvwTransform { get; set; } = true;
        public double Opacity { get; set; } = 1.0;
        public TextureCombineMode TextureCombineMode { get; set; } = TextureCombineMode.Modulate;
        internal Texture Copy() => new Texture { Id = Id, FileName = FileName, Enabled = Enabled, TextureType = TextureType, MappingChannelId = MappingChannelId, UvwTransform = UvwTransform, ApplyUvwTransform = ApplyUvwTransform, Opacity = Opacity, TextureCombineMode = TextureCombineMode };
    }
    public enum TextureCombineMode { None = 0, Modulate = 1, Decal = 2, Blend = 3 }

    public class FileReference
    {
        public FileReference(string fullPath) { FullPath = fullPath ?? ""; }
        public static FileReference CreateFromFullPath(string fullPath) => new FileReference(fullPath);
        public string FullPath { get; }
        /// <summary>
        /// RelativePath gives only the file name of FullPath in this stub; in RhinoCommon it is the
        /// path relative to the document's folder.
        /// </summary>
        public string RelativePath => System.IO.Path.GetFileName(FullPath);
        public bool IsSet => FullPath.Length > 0;
    }

    public partial class Material
    {
        internal readonly Dictionary<TextureType, Texture> m_textures = new Dictionary<TextureType, Texture>();
        internal PhysicallyBasedMaterial m_pbr;
        public Material() { }
        public static Material DefaultMaterial => new Material { Index = -1, Id = Guid.Empty, Name = "Default" };
        public override string Name { get; set; } = "";
        public Color DiffuseColor { get; set; } = Color.FromArgb(255, 255, 255);
        public Color AmbientColor { get; set; } = Color.Black;
        public Color EmissionColor { get; set; } = Color.Black;
        public Color SpecularColor { get; set; } = Color.White;
        public Color ReflectionColor { get; set; } = Color.White;
        public Color TransparentColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Shine { get; set; }
        public double Reflectivity { get; set; }
        public double IndexOfRefraction { get; set; } = 1.0;
        public double FresnelIndexOfRefraction { get; set; } = 1.56;
        public bool DisableLighting { get; set; }
        public Guid RenderMaterialInstanceId { get; set; }
        public static double MaxShine => 255.0;
        public int MaterialIndex => Index;
        public void Default() => CopyFrom(new Material());
        public void CopyFrom(Material other)
        {
            Name = other.Name; DiffuseColor = other.DiffuseColor; AmbientColor = other.AmbientColor; EmissionColor = other.EmissionColor; SpecularColor = other.SpecularColor;
            ReflectionColor = other.ReflectionColor; TransparentColor = other.TransparentColor; Transparency = other.Transparency; Shine = other.Shine; Reflectivity = other.Reflectivity;
            IndexOfRefraction = other.IndexOfRefraction; FresnelIndexOfRefraction = other.FresnelIndexOfRefraction; DisableLighting = other.DisableLighting; RenderMaterialInstanceId = other.RenderMaterialInstanceId;
            m_textures.Clear(); foreach (var kv in other.m_textures) m_textures[kv.Key] = kv.Value.Copy();
            m_pbr = other.m_pbr == null ? null : other.m_pbr.CopyFor(this);
        }
        internal Material Copy() { var m = new Material { Index = Index, Id = Id }; m.CopyFrom(this); m.CopyUserDataFrom(this); return m; }

        public Texture GetTexture(TextureType which) => m_textures.TryGetValue(which, out var t) ? t : null;
        public Texture[] GetTextures() => m_textures.Values.ToArray();
        public bool SetTexture(Texture texture, TextureType which)
        {
            if (texture == null) return false;
            var t = texture.Copy(); t.TextureType = which; m_textures[which] = t; return true;
        }
        public bool DeleteTexture(TextureType which) => m_textures.Remove(which);
        public Texture GetBitmapTexture() => GetTexture(TextureType.Bitmap);
        public bool SetBitmapTexture(string filename) => SetTexture(new Texture { FileName = filename }, TextureType.Bitmap);
        public bool SetBitmapTexture(Texture texture) => SetTexture(texture, TextureType.Bitmap);
        public Texture GetBumpTexture() => GetTexture(TextureType.Bump);
        public bool SetBumpTexture(string filename) => SetTexture(new Texture { FileName = filename }, TextureType.Bump);
        public bool SetBumpTexture(Texture texture) => SetTexture(texture, TextureType.Bump);
        public Texture GetTransparencyTexture() => GetTexture(TextureType.Transparency);
        public bool SetTransparencyTexture(string filename) => SetTexture(new Texture { FileName = filename }, TextureType.Transparency);
        public bool SetTransparencyTexture(Texture texture) => SetTexture(texture, TextureType.Transparency);
        public Texture GetEnvironmentTexture() => GetTexture(TextureType.Emap);
        public bool SetEnvironmentTexture(string filename) => SetTexture(new Texture { FileName = filename }, TextureType.Emap);
        public bool SetEnvironmentTexture(Texture texture) => SetTexture(texture, TextureType.Emap);

        /// <summary>The document's render material for this material (made from it when the document has none).</summary>
        public Rhino.Render.RenderMaterial RenderMaterial
        {
            get
            {
                var found = m_doc?.RenderMaterials.FirstOrDefault(r => r.Id == RenderMaterialInstanceId || r.Material == this);
                return found ?? Rhino.Render.RenderMaterial.FromMaterial(this, m_doc);
            }
        }
        public bool IsPhysicallyBased => m_pbr != null;
        public PhysicallyBasedMaterial PhysicallyBased => m_pbr;
        public void ToPhysicallyBased()
        {
            if (m_pbr != null) return;
            m_pbr = new PhysicallyBasedMaterial(this) { BaseColor = new Rhino.Display.Color4f(DiffuseColor), Opacity = 1.0 - Transparency };
        }
        public bool CommitChanges() => m_doc != null && Index >= 0 && m_doc.Materials.Modify(this, Index, false);
    }

    /// <summary>The physically based view of a material: its values and the material's textures.</summary>
    public class PhysicallyBasedMaterial
    {
        readonly Material m_material;
        internal PhysicallyBasedMaterial(Material material) { m_material = material; }
        internal PhysicallyBasedMaterial CopyFor(Material m) => new PhysicallyBasedMaterial(m) { BaseColor = BaseColor, Metallic = Metallic, Roughness = Roughness, Opacity = Opacity, Specular = Specular, Emission = Emission };
        public Material Material => m_material;
        public bool Supported => true;
        public Rhino.Display.Color4f BaseColor { get; set; }
        public double Metallic { get; set; }
        public double Roughness { get; set; } = 0.5;
        public double Opacity { get; set; } = 1.0;
        public double Specular { get; set; } = 0.5;
        public double OpacityIOR { get; set; } = 1.52;
        public Rhino.Display.Color4f Emission { get; set; }
        public Texture GetTexture(TextureType which) => m_material.GetTexture(which);
        public bool SetTexture(Texture texture, TextureType which) => m_material.SetTexture(texture, which);
        public Texture[] GetTextures() => m_material.GetTextures();
        public bool DeleteTexture(TextureType which) => m_material.DeleteTexture(which);
    }

    public class Font
    {
        public enum FontWeight { Unset = 0, Thin = 1, Ultralight = 2, Light = 3, Normal = 4, Medium = 5, Semibold = 6, Bold = 7, Ultrabold = 8, Heavy = 9 }
        public enum FontStyle { Unset = 0, Upright = 1, Italic = 2, Oblique = 3 }
        public Font(string familyName) { FamilyName = familyName ?? "Arial"; }
        public Font(string familyName, FontWeight weight, FontStyle style, bool underlined, bool strikethrough) : this(familyName) { Bold = weight >= FontWeight.Bold; Italic = style != FontStyle.Upright && style != FontStyle.Unset; Underlined = underlined; Strikeout = strikethrough; }
        public string FamilyName { get; }
        /// <summary>
        /// FaceName, QuartetName and EnglishFamilyName all return FamilyName here; in RhinoCommon,
        /// FaceName also names the weight and style of a face that is not regular, such as a bold
        /// one.
        /// </summary>
        public string FaceName => FamilyName;
        public string QuartetName => FamilyName;
        public string EnglishFamilyName => FamilyName;
        public bool Bold { get; }
        public bool Italic { get; }
        public bool Underlined { get; }
        public bool Strikeout { get; }
        /// <summary>
        /// The constructor keeps only a bold flag, so Weight reads back Bold for Bold or heavier
        /// and Normal for everything lighter, so Semibold comes back as Normal, and Style turns
        /// Oblique into Italic; RhinoCommon keeps the weight and style the font was made with.
        /// </summary>
        public FontWeight Weight => Bold ? FontWeight.Bold : FontWeight.Normal;
        public FontStyle Style => Italic ? FontStyle.Italic : FontStyle.Upright;
        public static Font FromQuartetProperties(string quartetName, bool bold, bool italic) => new Font(quartetName, bold ? FontWeight.Bold : FontWeight.Normal, italic ? FontStyle.Italic : FontStyle.Upright, false, false);
        public override string ToString() => FamilyName;
    }

    public partial class DimensionStyle
    {
        public DimensionStyle() { }
        public override string Name { get; set; } = "Default";
        public DimensionStyle Duplicate()
        {
            var d = new DimensionStyle
            {
                Index = Index, Id = Id, Name = Name, ParentId = ParentId, Font = Font, TextHeight = TextHeight, TextGap = TextGap, DimensionScale = DimensionScale,
                ArrowLength = ArrowLength, LeaderArrowLength = LeaderArrowLength, ExtensionLineExtension = ExtensionLineExtension, ExtensionLineOffset = ExtensionLineOffset,
                LengthFactor = LengthFactor, LengthResolution = LengthResolution, AngleResolution = AngleResolution, DimensionLineExtension = DimensionLineExtension,
                CenterMarkSize = CenterMarkSize, TextHorizontalAlignment = TextHorizontalAlignment, TextVerticalAlignment = TextVerticalAlignment, DrawForward = DrawForward,
            };
            d.CopyUserDataFrom(this); return d;
        }
        public DimensionStyle Duplicate(string newName, Guid newId, Guid newParentId) { var d = Duplicate(); d.Name = newName; d.Id = newId; d.ParentId = newParentId; d.Index = -1; return d; }
        public Guid ParentId { get; set; }
        public Font Font { get; set; } = new Font("Arial");
        public double TextHeight { get; set; } = 1.0;
        public double TextGap { get; set; } = 0.25;
        public double DimensionScale { get; set; } = 1.0;
        public double ArrowLength { get; set; } = 1.0;
        public double LeaderArrowLength { get; set; } = 1.0;
        public double ExtensionLineExtension { get; set; } = 0.5;
        public double ExtensionLineOffset { get; set; } = 0.5;
        public double LengthFactor { get; set; } = 1.0;
        public int LengthResolution { get; set; } = 2;
        public int AngleResolution { get; set; } = 2;
        public double DimensionLineExtension { get; set; }
        public double CenterMarkSize { get; set; } = 0.5;
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; } = TextHorizontalAlignment.Left;
        public TextVerticalAlignment TextVerticalAlignment { get; set; } = TextVerticalAlignment.Top;
        public bool DrawForward { get; set; } = true;
        public bool IsChild => ParentId != Guid.Empty;
        public bool CommitChanges() => m_doc != null && Index >= 0 && m_doc.DimStyles.Modify(this, Index, false);
    }

    public class Linetype : DocComponent
    {
        public override string Name { get; set; } = "Continuous";
        public int LinetypeIndex => Index;
        public double PatternLength { get; set; }
        /// <summary>
        /// SegmentCount is always 1 in this stub; RhinoCommon counts the segments of the linetype's
        /// pattern.
        /// </summary>
        public int SegmentCount => 1;
    }

    public class HatchPattern : DocComponent
    {
        public HatchPattern() { }
        public override string Name { get; set; } = "Solid";
        public string Description { get; set; } = "";
        public HatchPatternFillType FillType { get; set; } = HatchPatternFillType.Solid;
        public static class Defaults
        {
            public static HatchPattern Solid => new HatchPattern { Name = "Solid", FillType = HatchPatternFillType.Solid };
            public static HatchPattern Hatch1 => new HatchPattern { Name = "Hatch1", FillType = HatchPatternFillType.Lines };
            public static HatchPattern Grid => new HatchPattern { Name = "Grid", FillType = HatchPatternFillType.Lines };
        }
    }
    public enum HatchPatternFillType { Solid = 0, Lines = 1, Gradient = 2 }

    public class Group : DocComponent
    {
        public override string Name { get; set; } = "";
    }

    /// <summary>The inputs a command records with the objects it makes (kept; the stand-in does not replay history by itself).</summary>
    public partial class HistoryRecord : IDisposable
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public HistoryRecord(Rhino.Commands.Command command, int version) { Command = command; Version = version; }
        internal Rhino.Commands.Command Command { get; }
        internal int Version { get; }
        public bool SetInt(int id, int value) { m_values[id] = value; return true; }
        public bool SetDouble(int id, double value) { m_values[id] = value; return true; }
        public bool SetBool(int id, bool value) { m_values[id] = value; return true; }
        public bool SetString(int id, string value) { m_values[id] = value; return true; }
        public bool SetGuid(int id, Guid value) { m_values[id] = value; return true; }
        public bool SetColor(int id, Color value) { m_values[id] = value; return true; }
        public bool SetPoint3d(int id, Point3d value) { m_values[id] = value; return true; }
        public bool SetVector3d(int id, Vector3d value) { m_values[id] = value; return true; }
        public bool SetTransorm(int id, Transform value) { m_values[id] = value; return true; }
        public bool SetObjRef(int id, ObjRef value) { m_values[id] = value; return true; }
        public bool SetGeometry(int id, GeometryBase value) { m_values[id] = value; return true; }
        public bool SetIntegers(int id, IEnumerable<int> values) { m_values[id] = values?.ToArray(); return true; }
        public bool SetDoubles(int id, IEnumerable<double> values) { m_values[id] = values?.ToArray(); return true; }
        public void Dispose() { }
    }

    /// <summary>What a command's ReplayHistory reads: the recorded values and the objects to update.</summary>
    public class ReplayHistoryData : IDisposable
    {
        readonly HistoryRecord m_record;
        internal ReplayHistoryData(RhinoDoc doc, HistoryRecord record, IEnumerable<RhinoObject> existing)
        {
            Document = doc; m_record = record;
            Results = (existing ?? Enumerable.Empty<RhinoObject>()).Select(o => new ReplayHistoryResult(doc, o)).ToArray();
        }
        public RhinoDoc Document { get; }
        public int HistoryVersion => m_record.Version;
        public ReplayHistoryResult[] Results { get; }
        bool TryGet<T>(int id, out T value) { if (m_record.m_values.TryGetValue(id, out var v) && v is T t) { value = t; return true; } value = default(T); return false; }
        public ObjRef GetRhinoObjRef(int id) => TryGet(id, out ObjRef r) ? r : null;
        public bool TryGetInt(int id, out int value) => TryGet(id, out value);
        public bool TryGetDouble(int id, out double value) => TryGet(id, out value);
        public bool TryGetBool(int id, out bool value) => TryGet(id, out value);
        public bool TryGetString(int id, out string value) => TryGet(id, out value);
        public bool TryGetGuid(int id, out Guid value) => TryGet(id, out value);
        public bool TryGetColor(int id, out Color value) => TryGet(id, out value);
        public bool TryGetPoint3d(int id, out Point3d value) => TryGet(id, out value);
        public bool TryGetVector3d(int id, out Vector3d value) => TryGet(id, out value);
        public bool TryGetTransform(int id, out Transform value) => TryGet(id, out value);
        public void Dispose() { }
    }

    public class ReplayHistoryResult
    {
        readonly RhinoDoc m_doc;
        internal ReplayHistoryResult(RhinoDoc doc, RhinoObject existing) { m_doc = doc; ExistingObject = existing; }
        public RhinoObject ExistingObject { get; }
        bool Update(GeometryBase g, ObjectAttributes attributes)
        {
            if (m_doc == null || ExistingObject == null || g == null || !m_doc.Objects.Replace(ExistingObject.Id, g, true)) return false;
            if (attributes != null) m_doc.Objects.ModifyAttributes(ExistingObject.Id, attributes, true);
            return true;
        }
        public bool UpdateToCurve(Curve curve, ObjectAttributes attributes) => Update(curve, attributes);
        public bool UpdateToMesh(Mesh mesh, ObjectAttributes attributes) => Update(mesh, attributes);
        public bool UpdateToSubD(SubD subD, ObjectAttributes attributes) => Update(subD, attributes);
        public bool UpdateToBrep(Brep brep, ObjectAttributes attributes) => Update(brep, attributes);
        public bool UpdateToSurface(Surface surface, ObjectAttributes attributes) => Update(surface, attributes);
        public bool UpdateToPoint(Point3d point, ObjectAttributes attributes) => Update(new Rhino.Geometry.Point(point), attributes);
    }

    public partial class ViewportInfo
    {
        public ViewportInfo() { }
        public ViewportInfo(Rhino.Display.RhinoViewport rhinoViewport)
        {
            CameraLocation = rhinoViewport.CameraLocation; CameraDirection = rhinoViewport.CameraDirection; CameraUp = rhinoViewport.CameraUp;
            IsParallelProjection = rhinoViewport.IsParallelProjection; TargetPoint = rhinoViewport.CameraTarget;
        }
        public Point3d CameraLocation { get; set; } = new Point3d(0, 0, 100);
        public Vector3d CameraDirection { get; set; } = -Vector3d.ZAxis;
        public Vector3d CameraUp { get; set; } = Vector3d.YAxis;
        public Point3d TargetPoint { get; set; } = Point3d.Origin;
        public bool IsParallelProjection { get; set; } = true;
        public bool IsPerspectiveProjection => !IsParallelProjection;
        public bool IsValid => CameraDirection.Length > 0 && CameraUp.Length > 0;
        public double FrustumAspect { get; set; } = 1.0;
    }

    public enum TextureMappingType { None = 0, SurfaceParameters = 1, PlaneMapping = 2, CylinderMapping = 3, SphereMapping = 4, BoxMapping = 5, MeshMappingPrimitive = 6, SurfaceMappingPrimitive = 7, BrepMappingPrimitive = 8, OcsMapping = 9, FalseColors = 10 }

    /// <summary>A texture mapping: its kind, primitive transform, plane and, for custom mesh mappings, the mapping mesh.</summary>
    public partial class TextureMapping : Rhino.Runtime.CommonObject
    {
        internal Mesh m_mesh;
        public TextureMapping() { }
        public Guid Id { get; } = Guid.NewGuid();
        public TextureMappingType MappingType { get; internal set; } = TextureMappingType.None;
        public Transform PrimitiveTransform { get; set; } = Transform.Identity;
        public Transform NormalTransform { get; set; } = Transform.Identity;
        public Transform UvwTransform { get; set; } = Transform.Identity;
        public Plane Plane { get; internal set; } = Plane.WorldXY;
        public bool Capped { get; internal set; }
        public static TextureMapping CreateCustomMeshMapping(Mesh mesh) => mesh == null ? null : new TextureMapping { MappingType = TextureMappingType.MeshMappingPrimitive, m_mesh = mesh.DuplicateMesh() };
        public static TextureMapping CreateSurfaceParameterMapping() => new TextureMapping { MappingType = TextureMappingType.SurfaceParameters };
        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz) => CreatePlaneMapping(plane, dx, dy, dz, false);
        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
            => new TextureMapping { MappingType = TextureMappingType.PlaneMapping, Plane = plane, Capped = capped, PrimitiveTransform = BoxTransform(plane, dx, dy, dz) };
        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
            => new TextureMapping { MappingType = TextureMappingType.BoxMapping, Plane = plane, Capped = capped, PrimitiveTransform = BoxTransform(plane, dx, dy, dz) };
        static Transform BoxTransform(Plane plane, Interval dx, Interval dy, Interval dz)
        {
            // world -> plane coordinates -> unit box
            var toPlane = Transform.ChangeBasis(Plane.WorldXY, plane);
            var scale = Transform.Identity;
            scale[0, 0] = dx.Length == 0 ? 1 : 1.0 / dx.Length; scale[0, 3] = dx.Length == 0 ? 0 : -dx.T0 / dx.Length;
            scale[1, 1] = dy.Length == 0 ? 1 : 1.0 / dy.Length; scale[1, 3] = dy.Length == 0 ? 0 : -dy.T0 / dy.Length;
            scale[2, 2] = dz.Length == 0 ? 1 : 1.0 / dz.Length; scale[2, 3] = dz.Length == 0 ? 0 : -dz.T0 / dz.Length;
            return scale * toPlane;
        }
        public bool TryGetMappingMesh(out Mesh mesh) { mesh = m_mesh?.DuplicateMesh(); return mesh != null; }
        /// <summary>
        /// This stub always gives unit intervals for dx, dy and dz, not the extents passed to
        /// CreatePlaneMapping or CreateBoxMapping, which RhinoCommon reads back from the mapping.
        /// </summary>
        public bool TryGetMappingPlane(out Plane plane, out Interval dx, out Interval dy, out Interval dz)
        {
            plane = Plane; dx = new Interval(0, 1); dy = new Interval(0, 1); dz = new Interval(0, 1);
            return MappingType == TextureMappingType.PlaneMapping || MappingType == TextureMappingType.BoxMapping;
        }
    }
}
