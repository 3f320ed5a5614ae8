/*
 * Builds a glTF scene through a native exporter handle (m_extid) created in the constructor and
 * released by Dispose, then writes it to disk with Export. WriteDocument drives the conversion: it
 * makes a root node, walks the document's objects, and creates on demand a node per layer (with
 * its parent chain), a material, and any textures; each meshed object then becomes a mesh node
 * under its layer's node. Dictionaries keyed by Guid map Rhino layers, materials and textures to
 * the native indices already issued, so each is added only once. Export must come after
 * WriteDocument; for non-GLB output the written files are then moved into a folder named after the
 * file.
 */
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Callavo
{
  public class GltfWriter : IDisposable
  {

    /// <summary>
    /// Guards Dispose so the native exporter is deleted at most once.
    /// </summary>
    bool m_disposed = false;

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfCreate")]
    private static extern int bkGltfCreate();

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfExport")]
    private static extern int bkGltfExport(int expid, string filename,
      bool embedBuffers, bool embedImg, bool binFile);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfAddCameraNode")]
    private static extern int bkGltfAddCameraNode(int expid,
      float[] translation, float[] rotation);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfAddTransformToNode")]
    private static extern int bkGltfAddTransformToNode(int expid, int nodeIdx,
      float[] matrix);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfAddMeshNode")]
    private static extern int bkGltfAddMeshNode(int expid, string name,
      uint vertexCount, uint triangleCount, uint[] indices, float[] vertices,
      float[] normals, float[] uvs, float[] tangents, int materialIdx);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfAddTexture")]
    private static extern int bkGltfAddTexture(int expid, int width,
      int height, int components, int bits, IntPtr data, string uri);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfAddMaterial")]
    private static extern int bkGltfAddMaterial(int expid, int colorTex,
      int brdfMapTex, int normalMapTex, float[] baseColor, float metalFactor,
      float roughFactor, bool blend);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfAddEmptyNode")]
    private static extern int bkGltfAddEmptyNode(int expid, string name);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfAddChildNode")]
    private static extern int bkGltfAddChildNode(int expid, int parentIdx,
      int childIdx);

    [System.Runtime.InteropServices.DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkGltfDelete")]
    private static extern int bkGltfDelete(int expid);

    /// <summary>
    /// Native exporter handle returned by bkGltfCreate; every native call takes it as its first
    /// argument.
    /// </summary>
    int m_extid = -1;

    /// <summary>
    /// Node index of the "RhinoRoot" node made by WriteDocument; AcquireLayer hangs top-level
    /// layers under it, so WriteDocument must set it before any layer is acquired.
    /// </summary>
    int m_rootLayer = -1;

    /// <summary>
    /// Layer Id to node index; cleared at the start of each WriteDocument.
    /// </summary>
    private Dictionary<Guid, int> m_layerDict = new Dictionary<Guid, int>();

    private Dictionary<Guid, int> m_materialDict = new Dictionary<Guid, int>();

    /// <summary>
    /// Shared by plain textures, rendered textures and combined ORM textures; a cached -1 records a
    /// texture file that was missing.
    /// </summary>
    private Dictionary<Guid, int> m_textureDict = new Dictionary<Guid, int>();

    /// <summary>
    /// Keyed by the caller's digital texture id, and maps to a material index, not a texture index.
    /// </summary>
    private Dictionary<Guid, int> m_digitalTextureDict = new Dictionary<Guid, int>();

    public GltfWriter() { m_extid = bkGltfCreate(); }

    protected virtual void Dispose(bool disposing)
    {
      if (!m_disposed)
      {
        bkGltfDelete(m_extid);
        m_disposed = true;
      }
    }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

    public bool Export(string filename, bool embedBuffers, bool embedImages, bool isGlb)
    {
      // CallavoNative.Check decides from the native status whether the write worked; on failure
      // nothing is moved.
      if (!CallavoNative.Check(bkGltfExport(m_extid, filename, embedBuffers, embedImages, isGlb)))
        return false;

      // A GLB is a single file, so only the .gltf form is regrouped.
      if (!isGlb)
        WrapAllInFolder(filename);

      return true;
    }

    // glTF textures refers to .bin files that are relative to the curent base
    // folder, means that texture.png would be the root folder, when actually a
    // given gltf file may actually have an indiviual
    // folder.../textures/texture.png
    private void WrapAllInFolder(string filename)
    {
      // Example: filename /out/scene.gltf gives folder /out/scene, into which scene.gltf and every
      // .bin in /out whose name starts with "scene" (scene.bin, scene_0.bin, and also sceneA.bin)
      // are moved; files of other types stay in /out.
      var folder_path = Path.GetDirectoryName(filename);
      var filename_only = Path.GetFileNameWithoutExtension(filename);
      var new_folder_path = folder_path + Path.DirectorySeparatorChar + 
        filename_only;
      Directory.CreateDirectory(new_folder_path);
      var files = Directory.GetFiles(folder_path);
      foreach (var file in files)
      {
        var name = Path.GetFileNameWithoutExtension(file);
        var extension = Path.GetExtension(file);
        if ((name.StartsWith(filename_only) && extension == ".bin") 
          || file == filename)
        {
          string newFile = new_folder_path + Path.DirectorySeparatorChar + 
            Path.GetFileName(file);
          // File.Move throws if the target already exists, so an earlier file of the same name is
          // removed first.
          if (File.Exists(newFile))
            File.Delete(newFile);
          File.Move(file, newFile);          
        }
      }
    }

    /// <summary>
    /// Adds the mesh as a glTF mesh node and returns the native node index, which WriteDocument
    /// then attaches under a layer node.
    /// </summary>
    public int AddMesh(
      string name, Mesh mesh, int materialId)
    {
      float[] vertices = mesh.Vertices.ToFloatArray();
      int vertexCount = mesh.Vertices.Count;
      // Passing true splits each quad into two triangles, so the result is always a flat triangle
      // list; two quads give 12 indices and triangleCount 4.
      int[] _indices = mesh.Faces.ToIntArray(true);
      int triangleCount = _indices.Length / 3;
      uint[] tris = new uint[_indices.Length];
      for (int i = 0; i < _indices.Length; i++)
        tris[i] = Convert.ToUInt32(_indices[i]);

      // The mesh passed in is modified here when it has no normals, since the native call always
      // receives a normal array.
      if (mesh.Normals.Count == 0)
        mesh.RebuildNormals();

      float[] normals = mesh.Normals.ToFloatArray();
      // Stays null for meshes without texture coordinates; tangents are always passed as null.
      float[] uvs = null;
      // mesh has UVs
      if (mesh.TextureCoordinates.Count > 0)
      {
        uvs = mesh.TextureCoordinates.ToFloatArray();
      }

      return bkGltfAddMeshNode(
        m_extid, name, 
        Convert.ToUInt32(vertexCount), 
        Convert.ToUInt32(triangleCount),
        tris, vertices, normals, uvs, null, materialId);
    }

    /// <summary>
    /// Registers a texture by size, format and URI only; no pixel data is sent (IntPtr.Zero).
    /// </summary>
    public int AddTexture(int width, int height, int components, int bits, string uri)
    {
      return bkGltfAddTexture(
          m_extid, width, height, components, bits, IntPtr.Zero, uri);
    }

    public int AddTexture(Eto.Drawing.Bitmap bmp)
    {
      int width = bmp.Width;
      int height = bmp.Height;
      int res;
      using (var locked = bmp.Lock())
      {
        // Red and blue are swapped only for 8, 24 and 32 bits per pixel; other depths go through
        // with their channel order unchanged.
        if (locked.BitsPerPixel == 8 || locked.BitsPerPixel == 24 || locked.BitsPerPixel == 32)
          TextureUtils.FlipRedAndBlue(bmp, locked);
        
        // The native side reads tightly packed rows, so padded rows (24-bit widths that are not
        // a multiple of 4) are packed first.
        int row = width * locked.BytesPerPixel;
        // Example: width 5 at 3 bytes per pixel gives row 15, while ScanWidth may be 16; each row
        // copies just its 15 bytes from Data + y * ScanWidth, dropping the padding.
        var packed = new byte[row * height];
        for (int y = 0; y < height; y++)
          System.Runtime.InteropServices.Marshal.Copy(locked.Data + y * locked.ScanWidth, packed, y * row, row);
        // Pinning keeps the managed array from moving while the native side reads it through the
        // raw pointer; it is freed only after the call returns.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(packed, System.Runtime.InteropServices.GCHandleType.Pinned);
        // The bits argument is bits per channel, e.g. 32 / 4 = 8. The URI number is the cache size
        // at this moment, because the acquiring caller adds its entry only after this returns.
        res = bkGltfAddTexture(
          m_extid, width, height, locked.BytesPerPixel, 
          locked.BitsPerPixel / locked.BytesPerPixel,
          pin.AddrOfPinnedObject(), 
          "Texture_" + m_textureDict.Count.ToString() + ".png");               
        pin.Free();
      }
      return res;
    }

    /// <summary>
    /// Bakes a render texture to a 2048 x 2048, 32-bit PNG in the temp folder, reloads it and adds
    /// it; the result is cached by tex.Id.
    /// </summary>
    public int AcquireTexture(Rhino.Render.RenderTexture tex)
    {      
      if (m_textureDict.TryGetValue(tex.Id, out int texIdx))
        return texIdx;
      
      var tempName = Path.GetTempFileName();
      var pngName = tempName + ".png";
      if (!tex.SaveAsImage(pngName, 2048, 2048, 32))
        return -1;
      using (Eto.Drawing.Bitmap bmp = new Eto.Drawing.Bitmap(pngName))
      {
        texIdx = AddTexture(bmp);
      }
      m_textureDict[tex.Id] = texIdx;
      return texIdx;
    }

    public int AcquireTexture(Rhino.DocObjects.Texture tex)
    {
      if (m_textureDict.TryGetValue(tex.Id, out int texIdx))
        return texIdx;

      // A missing file is cached as -1, so later requests return -1 straight away.
      if (!File.Exists(tex.FileName))
      {
        texIdx = -1;
        m_textureDict[tex.Id] = texIdx;
        return texIdx;
      }

      using (Eto.Drawing.Bitmap bmp = new Eto.Drawing.Bitmap(tex.FileName))
      {
        // Only the diagonal U and V scale entries are tested; when both lie within 0.001 of 1 the
        // bitmap is used as loaded, otherwise (e.g. U scale 2) the UVW transform is baked into a
        // new bitmap.
        var uScale = tex.UvwTransform[0, 0];
        var vScale = tex.UvwTransform[1, 1];
        var newBmp = bmp;
        if (!Rhino.RhinoMath.EpsilonEquals(uScale, 1.0, 0.001) ||
          !Rhino.RhinoMath.EpsilonEquals(vScale, 1.0, 0.001))
        {
          newBmp = TextureUtils.ApplyTransform(bmp, tex.UvwTransform);
        }
        
        texIdx = AddTexture(newBmp);
      }
      m_textureDict[tex.Id] = texIdx;      
      return texIdx;
    }

    /// <summary>
    /// The cache key is derived from the ids of all loaded inputs, so only materials sharing the
    /// same rough, metal and occlusion maps reuse a combined texture.
    /// </summary>
    public int CombineRoughMetalTexture(Rhino.DocObjects.Texture rough,
      Texture metal, Texture occlusion)
    {
      // Set to the Id of whichever map loaded last, this only records whether any map loaded; the
      // cache key is computed afterwards.
      Guid textureId = System.Guid.Empty;
      Bitmap roughBitmap = null;
      Bitmap metalBitmap = null;
      Bitmap occlusionBitmap = null;

      // Each map is used only when present, enabled and its file exists; its UVW transform is
      // baked in only when it is not identity and the texture asks for it.
      if (rough != null && rough.Enabled && File.Exists(rough.FileName))
      {
        roughBitmap = new Bitmap(rough.FileName);
        if (!rough.UvwTransform.IsIdentity && rough.ApplyUvwTransform)
          roughBitmap = TextureUtils.ApplyTransform(roughBitmap, rough.UvwTransform);
        textureId = rough.Id;
      }

      if (metal != null && metal.Enabled && File.Exists(metal.FileName))
      {
        metalBitmap = new Bitmap(metal.FileName);
        if (!metal.UvwTransform.IsIdentity && metal.ApplyUvwTransform)
          metalBitmap = TextureUtils.ApplyTransform(metalBitmap, metal.UvwTransform);
        textureId = metal.Id;
      }
      
      if (occlusion != null && occlusion.Enabled && File.Exists(occlusion.FileName))
      {
        occlusionBitmap = new Bitmap(occlusion.FileName);
        if (!occlusion.UvwTransform.IsIdentity && occlusion.ApplyUvwTransform)
          occlusionBitmap = TextureUtils.ApplyTransform(occlusionBitmap, occlusion.UvwTransform);
        textureId = occlusion.Id;
      }

      // With none of the three maps loaded the material gets no ORM texture.
      if (textureId == System.Guid.Empty)
        return -1;


      // Slots are positional with Guid.Empty for a map that did not load, so (rough, metal, none)
      // and (none, rough, metal) hash to different keys.
      textureId = CombineIds(
        roughBitmap != null ? rough.Id : Guid.Empty,
        metalBitmap != null ? metal.Id : Guid.Empty,
        occlusionBitmap != null ? occlusion.Id : Guid.Empty);

      if (m_textureDict.TryGetValue(textureId, out int texId))
        return texId;

      // Argument order is occlusion, roughness, metal, matching the R, G, B packing noted in
      // AddMaterial.
      var combined = TextureUtils.CombineOrmTexture(
          occlusionBitmap, roughBitmap, metalBitmap);
      
      texId = AddTexture(combined);
      m_textureDict[textureId] = texId;
      return texId;
    }

    /// <summary>
    /// MD5 yields exactly 16 bytes, the size the Guid constructor requires, from the 48 input
    /// bytes; the same three ids always give the same Guid.
    /// </summary>
    private static Guid CombineIds(Guid a, Guid b, Guid c)
    {
      using (var md5 = System.Security.Cryptography.MD5.Create())
      {
        var bytes = a.ToByteArray().Concat(b.ToByteArray()).Concat(c.ToByteArray()).ToArray();
        return new Guid(md5.ComputeHash(bytes));
      }
    }

    public int AddMaterial(Rhino.DocObjects.PhysicallyBasedMaterial pbrMaterial)
    {
      // BaseColor channels are passed to the native side directly, unlike the other AddMaterial
      // overload, which divides byte channels by 255.
      var bc = pbrMaterial.BaseColor;
      var colorTexture = pbrMaterial.GetTexture(TextureType.PBR_BaseColor);
      var metalTexture = pbrMaterial.GetTexture(TextureType.PBR_Metallic);
      var roughTexture = pbrMaterial.GetTexture(TextureType.PBR_Roughness);
      var occlusionTexture = pbrMaterial.GetTexture(
        TextureType.PBR_AmbientOcclusion);
      // The Bump slot supplies the glTF normal map.
      var normalMapTexture = pbrMaterial.GetTexture(TextureType.Bump);
    
      int colorTex = -1;
      int normalTex = -1;
      
      // An absent or disabled texture leaves -1, which the native call receives as no texture.
      if (colorTexture != null && colorTexture.Enabled)
        colorTex = AcquireTexture(colorTexture);

      if (normalMapTexture != null && normalMapTexture.Enabled)
        normalTex = AcquireTexture(normalMapTexture);

      // packed together: Occlusion = R, Rough = G, Metal = B
      int ormTex = this.CombineRoughMetalTexture(
        roughTexture, metalTexture, occlusionTexture);

      // blend is always false for document materials.
      return bkGltfAddMaterial(m_extid, colorTex, ormTex, normalTex, 
        new float[] { bc.R, bc.G, bc.B, bc.A },
        Convert.ToSingle(pbrMaterial.Metallic), 
        Convert.ToSingle(pbrMaterial.Roughness), false);
    }

    /// <summary>
    /// Example: a channel of 128 becomes 128 / 255 ≈ 0.502.
    /// </summary>
    public int AddMaterial(int colorTex, int ormTex, int normalTex, System.Drawing.Color color, 
      float metalFactor, float roughnessFactor, bool blend)
    {
      float[] col = new float[] {
        Convert.ToSingle(color.R) / 255.0f,
        Convert.ToSingle(color.G) / 255.0f,
        Convert.ToSingle(color.B) / 255.0f,
        Convert.ToSingle(color.A) / 255.0f
      };
      return bkGltfAddMaterial(m_extid, colorTex, ormTex, normalTex, col, metalFactor, roughnessFactor, blend);
    }

    /// <summary>
    /// Wraps one render texture in a white, non-metallic, fully rough material without ORM or
    /// normal maps; if the texture bake fails, the material has no color texture.
    /// </summary>
    public int AcquireDigitalTexture(Guid id, RenderTexture tex)
    {
      if (m_digitalTextureDict.TryGetValue(id, out int idx))
        return idx;

      var colorIdx = this.AcquireTexture(tex);
      idx = bkGltfAddMaterial(m_extid, colorIdx, -1, -1, new float[] { 1, 1, 1, 1 }, 
        0.0f, 1.0f, false);
      m_digitalTextureDict[id] = idx;
      return idx;
    }

    public int AcquireMaterial(Guid id, Rhino.DocObjects.PhysicallyBasedMaterial pbrMaterial)
    {
      if (m_materialDict.TryGetValue(id, out int idx))
        return idx;

      idx = AddMaterial(pbrMaterial);
      m_materialDict[id] = idx;
      return idx;
    }

    /// <summary>
    /// Returns the node index for a layer, creating any missing ancestors recursively and linking
    /// each new node to its parent (or to the root node for top-level layers).
    /// </summary>
    public int AcquireLayer(RhinoDoc doc, Rhino.DocObjects.Layer layer)
    {
      if (m_layerDict.TryGetValue(layer.Id, out int idx))
        return idx;

      // The node is cached before the parent is resolved, so a parent's node may get a higher
      // index than its child's.
      idx = bkGltfAddEmptyNode(m_extid, layer.Name);
      m_layerDict[layer.Id] = idx;
      if (layer.ParentLayerId != Guid.Empty)
      {
        var parent = doc.Layers.FindId(layer.ParentLayerId);
        var parentIdx = AcquireLayer(doc, parent);
        // parent idx set up
        CallavoNative.Check(bkGltfAddChildNode(
          m_extid,
          parentIdx,
          idx));
      }
      else
      {
        CallavoNative.Check(bkGltfAddChildNode(
          m_extid,
          m_rootLayer,
          idx));
      }

      return idx;
    }

    public void WriteDocument(RhinoDoc doc, bool onlySelected, IExportMeshHandling convertMesh, string uiLabel, bool yUp = true)
    {      
      // Texture caches are not cleared here, so textures added by an earlier call on the same
      // writer are reused.
      m_layerDict.Clear();
      m_materialDict.Clear();      
      m_rootLayer = bkGltfAddEmptyNode(m_extid, "RhinoRoot");      
      StatusBar.ShowProgressMeter(0, doc.Objects.Count, uiLabel,
        true, false);
      foreach (var obj in doc.Objects)
      {
        // IsSelected returns 0 for an unselected object; such objects are skipped without
        // advancing the progress meter.
        if (onlySelected && obj.IsSelected(true) == 0)
          continue;
                
        var layer = doc.Layers[obj.Attributes.LayerIndex];
        var layerIdx = AcquireLayer(doc, layer);
        var mat = obj.GetMaterial(true);
        // Non-PBR materials are converted so that mat.PhysicallyBased can be read below.
        if (!mat.IsPhysicallyBased)
          mat.ToPhysicallyBased();
                
        Rhino.Geometry.Mesh mesh = convertMesh.ConvertRhinoObject(obj);

        // Objects that mesh to nothing get no node, though their layer node has already been
        // created.
        if (mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
          continue;
                
        // All rhino geometry must be reoriented to Y-up before export
        // as that is the glTF standard.
        if (yUp)
          mesh.Rotate(-Rhino.RhinoMath.HalfPI, Rhino.Geometry.Vector3d.XAxis,
            Rhino.Geometry.Point3d.Origin);

        int matIdx = -1;

        Guid digitalTextureId = Guid.Empty;

        // Objects with a digital texture use the texture-only material instead of their document
        // material.
        if (convertMesh.HasDigitalTextures(obj, out digitalTextureId))
        {          
          var texture = TextureUtils.FindRenderTexture(doc, digitalTextureId);
          matIdx = AcquireDigitalTexture(digitalTextureId, texture);
        }
        else
        {
          matIdx = AcquireMaterial(mat.Id, mat.PhysicallyBased);
        }

        int meshIdx = AddMesh("obj_" + obj.Id.ToString(), mesh, matIdx);
        bkGltfAddChildNode(
            m_extid,
            layerIdx,
            meshIdx);

        StatusBar.UpdateProgressMeter(1, false);
        // Lets Rhino process pending UI events so the progress meter updates during long exports.
        RhinoApp.Wait();
      }
      StatusBar.HideProgressMeter();      
    }
  }
}
