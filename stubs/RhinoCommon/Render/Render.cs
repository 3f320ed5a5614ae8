// Stand-in for RhinoCommon (Rhino can't be had here): render contents as small in-memory objects, written from what the project calls.
// Bitmap textures keep their image (or file name) and evaluate it, blend textures mix their inputs; other kinds evaluate to black.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render
{
    public enum DynamicIconUsage { Normal = 1 }

    /// <summary>Content type ids (the stand-in's own values).</summary>
    public static class ContentUuids
    {
        internal static Guid BasicMaterialType => new Guid("3c1f6a10-0000-4000-8000-000000000001");
        internal static Guid BitmapTextureType => new Guid("3c1f6a10-0000-4000-8000-000000000002");
        public static Guid BlendTextureType => new Guid("3c1f6a10-0000-4000-8000-000000000003");
        public static Guid HDRTextureType => new Guid("3c1f6a10-0000-4000-8000-000000000004");
    }

    /// <summary>A render content: its parameters and child contents kept by name.</summary>
    public abstract partial class RenderContent
    {
        public enum ChangeContexts { UI = 0, Drop = 1, Program = 2, Ignore = 3, Tree = 4, Undo = 5, FieldInitialization = 6, Serialization = 7, RealTimeUI = 8 }

        Dictionary<string, object> m_parameters = new Dictionary<string, object>();
        Dictionary<string, RenderContent> m_children = new Dictionary<string, RenderContent>();

        public Guid Id { get; private set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        internal Guid TypeId { get; set; }
        public virtual string Filename { get; set; }

        public bool SetParameter(string parameterName, object value) { m_parameters[parameterName] = value; return true; }
        public object GetParameter(string parameterName) => m_children.TryGetValue(parameterName, out var c) ? c : m_parameters.TryGetValue(parameterName, out var v) ? v : null;
        public bool SetChild(RenderContent renderContent, string childSlotName)
        {
            if (renderContent == null) m_children.Remove(childSlotName); else m_children[childSlotName] = renderContent;
            return true;
        }
        public RenderContent FindChild(string childSlotName) => m_children.TryGetValue(childSlotName, out var c) ? c : null;
        public void BeginChange(ChangeContexts changeContext) { }
        public bool EndChange() => true;

        /// <summary>A copy with a new id, its own parameters and copies of the children.</summary>
        public RenderContent MakeCopy()
        {
            var copy = (RenderContent)MemberwiseClone();
            copy.Id = Guid.NewGuid();
            copy.m_parameters = new Dictionary<string, object>(m_parameters);
            copy.m_children = m_children.ToDictionary(kv => kv.Key, kv => kv.Value.MakeCopy());
            CopyInto(copy);
            return copy;
        }
        protected virtual void CopyInto(RenderContent copy) { }

        // The file form, as Rhino keeps render content in the model: type, id, name, file, parameters, child contents, then a kind's own part.
        internal void Write(BinaryArchiveWriter a)
        {
            a.WriteGuid(TypeId); a.WriteGuid(Id); a.WriteString(Name); a.WriteString(Filename);
            var parameters = new Rhino.Collections.ArchivableDictionary();
            foreach (var kv in m_parameters) parameters[kv.Key] = kv.Value;
            a.WriteDictionary(parameters);
            a.WriteInt(m_children.Count);
            foreach (var kv in m_children) { a.WriteString(kv.Key); kv.Value.Write(a); }
            WriteOwn(a);
        }
        internal static RenderContent Read(BinaryArchiveReader a)
        {
            var c = RenderContentType.NewContentFromTypeId(a.ReadGuid());
            c.Id = a.ReadGuid(); c.Name = a.ReadString(); c.Filename = a.ReadString();
            foreach (var kv in a.ReadDictionary()) c.m_parameters[kv.Key] = kv.Value;
            for (int i = a.ReadInt(); i > 0; i--) c.m_children[a.ReadString()] = Read(a);
            c.ReadOwn(a);
            return c;
        }
        internal virtual void WriteOwn(BinaryArchiveWriter a) { }
        internal virtual void ReadOwn(BinaryArchiveReader a) { }

        // For undo: a same-id copy of the state, and swapping every field with such a copy.
        internal RenderContent Snapshot()
        {
            var copy = (RenderContent)MemberwiseClone();
            copy.m_parameters = new Dictionary<string, object>(m_parameters);
            copy.m_children = new Dictionary<string, RenderContent>(m_children);
            return copy;
        }
        internal void SwapState(RenderContent other)
        {
            for (var t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var mine = f.GetValue(this); f.SetValue(this, f.GetValue(other)); f.SetValue(other, mine);
                }
        }

        /// <summary>A content of the given type: basic material, bitmap, blend or HDR texture; null for other types.</summary>
        public static RenderContent Create(RhinoDoc doc, Guid type) => RenderContentType.NewContentFromTypeId(type);
        /// <summary>A bitmap texture for an image file (an HDR texture for .hdr/.exr); null when the file does not exist.</summary>
        public static RenderContent LoadFromFile(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return null;
            var ext = Path.GetExtension(filename).ToLowerInvariant();
            return new RenderTexture(ext == ".hdr" || ext == ".exr" ? ContentUuids.HDRTextureType : ContentUuids.BitmapTextureType) { Filename = filename, Name = Path.GetFileNameWithoutExtension(filename) };
        }
    }

    public static class RenderContentType
    {
        public static RenderContent NewContentFromTypeId(Guid typeId)
        {
            if (typeId == ContentUuids.BasicMaterialType) return new RenderMaterial(typeId);
            if (typeId == ContentUuids.BitmapTextureType || typeId == ContentUuids.BlendTextureType || typeId == ContentUuids.HDRTextureType) return new RenderTexture(typeId);
            return null;
        }
    }

    public partial class RenderMaterial
    {
        internal RenderMaterial(Guid typeId) { TypeId = typeId; }
        /// <summary>The document material this render material stands for.</summary>
        internal Material Material { get; set; } = new Material();

        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
        {
            var m = new RenderMaterial(ContentUuids.BasicMaterialType);
            if (material != null) { m.Material = material; m.Name = material.Name ?? ""; }
            return m;
        }
        public static RenderMaterial FromMaterial(Material material, RhinoDoc doc) => CreateBasicMaterial(material, doc);
        /// <summary>No preview renderer here: the icon is a swatch of the material's diffuse colour.</summary>
        public bool DynamicIcon(Size size, out Bitmap bitmap, DynamicIconUsage usage) { bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height)); using (var g = Graphics.FromImage(bitmap)) g.Clear(Material.DiffuseColor); return true; }
    }

    public partial class RenderTexture
    {
        public enum TextureEvaluatorFlags { Normal = 0 }

        Bitmap m_bitmap;
        Vector3d m_repeat = new Vector3d(1, 1, 1), m_rotation;
        internal RenderTexture(Guid typeId) { TypeId = typeId; }

        public override string Filename { get => base.Filename; set { base.Filename = value; m_bitmap = null; } }

        /// <summary>A bitmap texture holding a copy of the image.</summary>
        public static RenderTexture NewBitmapTexture(Bitmap bitmap, RhinoDoc doc)
        {
            if (bitmap == null) return null;
            return new RenderTexture(ContentUuids.BitmapTextureType) { m_bitmap = new Bitmap(bitmap) };
        }

        public Vector3d GetRepeat() => m_repeat;
        public Vector3d GetRotation() => m_rotation;
        public void SetRepeat(Vector3d value, ChangeContexts changeContext) { m_repeat = value; }
        public void SetRotation(Vector3d value, ChangeContexts changeContext) { m_rotation = value; }
        protected override void CopyInto(RenderContent copy) { var t = (RenderTexture)copy; t.m_bitmap = m_bitmap == null ? null : new Bitmap(m_bitmap); }
        /// <summary>Repeat, rotation, and the image itself when it is not in a file that can be read (Rhino embeds such bitmaps in the model).</summary>
        internal override void WriteOwn(BinaryArchiveWriter a)
        {
            a.WriteVector3d(m_repeat); a.WriteVector3d(m_rotation);
            var image = File.Exists(Filename) ? null : Image;
            using (var ms = new MemoryStream()) { if (image != null) lock (image) image.Save(ms, System.Drawing.Imaging.ImageFormat.Png); a.WriteByteArray(ms.ToArray()); }
        }
        internal override void ReadOwn(BinaryArchiveReader a)
        {
            m_repeat = a.ReadVector3d(); m_rotation = a.ReadVector3d();
            var png = a.ReadByteArray();
            if (png.Length > 0) using (var ms = new MemoryStream(png)) using (var b = new Bitmap(ms)) m_bitmap = new Bitmap(b);
        }

        /// <summary>The image behind a bitmap texture (kept, or read from Filename); null for other kinds or an unreadable file.</summary>
        internal Bitmap Image
        {
            get
            {
                if (m_bitmap == null && TypeId == ContentUuids.BitmapTextureType && File.Exists(Filename))
                    try { using (var b = new Bitmap(Filename)) m_bitmap = new Bitmap(b); } catch (Exception) { m_bitmap = null; }
                return m_bitmap;
            }
        }
        public void PixelSize(out int width, out int height, out int depth)
        {
            var b = Image; width = b?.Width ?? 0; height = b?.Height ?? 0; depth = b != null ? 1 : 0;
        }
        public TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags) => new TextureEvaluator(this, evaluatorFlags);
        /// <summary>Writes the evaluated texture over the unit square as an image file (format from the extension).</summary>
        public bool SaveAsImage(string fullPath, int width, int height, int depth)
        {
            if (string.IsNullOrEmpty(fullPath) || width <= 0 || height <= 0) return false;
            try
            {
                var eval = CreateEvaluator(TextureEvaluatorFlags.Normal);
                using (var bmp = new Bitmap(width, height))
                {
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                            bmp.SetPixel(x, y, eval.GetColor(new Point3d((x + 0.5) / width, 1 - (y + 0.5) / height, 0), Vector3d.Zero, Vector3d.Zero).AsSystemColor());
                    var ext = Path.GetExtension(fullPath).ToLowerInvariant();
                    var format = ext == ".jpg" || ext == ".jpeg" ? System.Drawing.Imaging.ImageFormat.Jpeg : ext == ".bmp" ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Png;
                    bmp.Save(fullPath, format);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Evaluates a texture at (u,v) through its repeat and rotation: a bitmap by its nearest pixel (wrapping), a blend
    /// texture by mixing "color-one" and "color-two" (child textures or colours) by "blend-texture" (its luminance) or
    /// "blend-factor"; other kinds are black.
    /// </summary>
    public class TextureEvaluator : IDisposable
    {
        readonly Func<Point3d, Color4f> m_eval;
        internal TextureEvaluator(RenderTexture texture, RenderTexture.TextureEvaluatorFlags flags)
        {
            var r = texture.GetRepeat();
            var uvw = Transform.Rotation(RhinoMath.ToRadians(texture.GetRotation().Z), Vector3d.ZAxis, Point3d.Origin) * Transform.Scale(Plane.WorldXY, r.X, r.Y, 1);
            var local = Local(texture, flags);
            m_eval = p => local(uvw * p);
        }
        static Func<Point3d, Color4f> Local(RenderTexture texture, RenderTexture.TextureEvaluatorFlags flags)
        {
            if (texture.TypeId == ContentUuids.BlendTextureType)
            {
                var one = Input(texture, "color-one", flags, Color4f.Black); var two = Input(texture, "color-two", flags, Color4f.White);
                var mask = texture.FindChild("blend-texture") as RenderTexture;
                var maskEval = mask != null ? new TextureEvaluator(mask, flags) : null;
                double factor = texture.GetParameter("blend-factor") is IConvertible c ? c.ToDouble(null) : 0.5;
                return p => one(p).BlendTo((float)(maskEval != null ? maskEval.GetColor(p, Vector3d.Zero, Vector3d.Zero).L : factor), two(p));
            }
            var b = texture.Image;
            if (b == null) return p => Color4f.Black;
            Color[,] pixels;
            lock (b)
            {
                pixels = new Color[b.Width, b.Height];
                for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) pixels[x, y] = b.GetPixel(x, y);
            }
            int w = pixels.GetLength(0), h = pixels.GetLength(1);
            return p =>
            {
                double u = p.X - Math.Floor(p.X), v = p.Y - Math.Floor(p.Y);
                return new Color4f(pixels[Math.Min(w - 1, (int)(u * w)), Math.Min(h - 1, (int)((1 - v) * h))]);
            };
        }
        static Func<Point3d, Color4f> Input(RenderTexture texture, string slot, RenderTexture.TextureEvaluatorFlags flags, Color4f fallback)
        {
            if (texture.FindChild(slot) is RenderTexture child) { var e = new TextureEvaluator(child, flags); return p => e.GetColor(p, Vector3d.Zero, Vector3d.Zero); }
            var value = texture.GetParameter(slot);
            var color = value is Color4f c4 ? c4 : value is Color c ? new Color4f(c) : fallback;
            return p => color;
        }
        public Color4f GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy) => m_eval(uvw);
        public void Dispose() { }
    }

    /// <summary>
    /// Records render-content changes as one undo step: the constructor opens an undo record, ModifyContent keeps the
    /// content's state as it is before the change, and undo (or redo) swaps the kept state back in.
    /// </summary>
    public sealed class ContentUndoHelper : IDisposable
    {
        readonly RhinoDoc m_doc;
        readonly uint m_record;
        public ContentUndoHelper(RhinoDoc doc, string description) { m_doc = doc; m_record = doc?.BeginUndoRecord(description) ?? 0; }
        public bool ModifyContent(RenderContent content)
        {
            if (m_doc == null || content == null) return false;
            var kept = content.Snapshot();
            Action<bool> step = null;
            step = redo => { content.SwapState(kept); m_doc.RecordUndo(step); };
            return m_doc.RecordUndo(step);
        }
        public void Dispose() { m_doc?.EndUndoRecord(m_record); }
    }

    /// <summary>Plug-in mesh providers; registered ones are kept, and nothing renders here, so Rhino never asks them for meshes.</summary>
    public abstract class CustomRenderMeshProvider
    {
        static readonly List<CustomRenderMeshProvider> s_providers = new List<CustomRenderMeshProvider>();
        public abstract string Name { get; }
        public static void RegisterProviders(Assembly assembly, Guid pluginId)
        {
            foreach (var t in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(CustomRenderMeshProvider).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                if (s_providers.All(p => p.GetType() != t)) s_providers.Add((CustomRenderMeshProvider)Activator.CreateInstance(t));
        }
        public static void ObjectChanged(RhinoDoc doc, RhinoObject obj) { }
    }

    public abstract class CustomRenderMeshProvider2 : CustomRenderMeshProvider
    {
        public abstract bool WillBuildCustomMeshes(ViewportInfo vp, RhinoObject obj, RhinoDoc doc, Guid requestingPlugIn, DisplayPipelineAttributes attrs);
        public abstract bool BuildCustomMeshes(ViewportInfo vp, RhinoDoc doc, RenderPrimitiveList objMeshes, Guid requestingPlugIn, DisplayPipelineAttributes attrs);
    }

    /// <summary>The meshes a provider hands over for one object (never asked for here).</summary>
    public class RenderPrimitiveList
    {
        readonly List<Tuple<Mesh, RenderMaterial>> m_meshes = new List<Tuple<Mesh, RenderMaterial>>();
        internal RenderPrimitiveList(RhinoObject obj) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        public void Add(Mesh mesh, RenderMaterial material) { m_meshes.Add(Tuple.Create(mesh, material)); }
    }
}

namespace Rhino.Render.Fields
{
    /// <summary>The code imports this namespace; nothing in it is called.</summary>
    public static class FieldsNamespace { }
}
namespace Rhino.Render.Fields.Implementations
{
    /// <summary>The code imports this namespace; nothing in it is called.</summary>
    public static class FieldImplementationsNamespace { }
}
namespace Rhino.Render.ChangeQueue
{
    /// <summary>The code imports this namespace; nothing in it is called.</summary>
    public static class ChangeQueueNamespace { }
}
