/*
 * Keeps the in-memory library of digital textures, keyed by file name, and mirrors it in an
 * application-data folder. The constructor loads every supported file there, then applies
 * categories from categories.dtc, so categories only reach textures already loaded. Imports copy
 * or extract files into that folder before or after registering them. Edits such as update, blur,
 * tileable and vectorize save a texture first and then key it by the name the save produced. A
 * nested DTStorage, shared across instances in a static map, gives each Rhino document its own
 * folder for mask and texture images.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.UI;
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Callavo
{
  public class DigitalTexturesManager
  {
    private const int DefaultImageSize = 1024;
    private const double DefaultBlack = -0.15;
    private const double DefaultWhite = 0.15;
    private const int DefaultPreviewResolution = 2048;
    private const bool DefaultPreviewMode = false;
    private const double DefaultFadePixelSize = 0.2;
    

    private string m_editorPath;
    private const string CategoryKey = "dt.categorykey";

    /// <summary>
    /// Per-document location of cached mask images. An unsaved document uses a temporary folder
    /// that moves next to the document once the document has a path.
    /// </summary>
    public class DTStorage {
      private string m_tempFolderPath;
      private string m_maskFolderPath;
      private const string DigTextMaskPathKey = "callavo.digitaltexturemaskpath";

      public string MaskFolderPath { get => m_maskFolderPath; set => m_maskFolderPath = value; }

      public string AcquireMaskFolderPath(RhinoDoc doc)
      {
        if (m_maskFolderPath != null && Directory.Exists(m_maskFolderPath))
          return m_maskFolderPath;
        if (doc.Path == null)
          return CreateTempDirectory();
        m_maskFolderPath = Path.Combine(Path.GetDirectoryName(doc.Path), Path.GetFileNameWithoutExtension(doc.Path)) + "_DT_Cache";
        // When a temp folder was in use, its files are copied only if the cache folder does not
        // exist yet. The temp folder is then deleted in either case, so files from an unsaved
        // session do not survive once a cache folder already exists.
        if (m_tempFolderPath != null && Directory.Exists(m_tempFolderPath))
        {
          if (!Directory.Exists(m_maskFolderPath))
          {
            Directory.CreateDirectory(m_maskFolderPath);
            foreach (var file in Directory.GetFiles(m_tempFolderPath))
              File.Copy(file, Path.Combine(m_maskFolderPath, Path.GetFileName(file)));
          }
          if (Directory.Exists(m_tempFolderPath))
            Directory.Delete(m_tempFolderPath, true);
          m_tempFolderPath = null;
          return m_maskFolderPath;
        }
        Directory.CreateDirectory(m_maskFolderPath);
        m_tempFolderPath = null;
        return m_maskFolderPath;
      }

      private string CreateTempDirectory()
      {
        if (m_tempFolderPath != null && Directory.Exists(m_tempFolderPath))
          return m_tempFolderPath;
        // GetTempPath ends with a directory separator, so this creates a "_"-prefixed folder with
        // a random name inside the system temp folder.
        m_tempFolderPath = Path.GetTempPath() + "_" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
        Directory.CreateDirectory(m_tempFolderPath);
        return m_tempFolderPath;
      }

      /// <summary>
      /// Only overrides the mask path when the key is present; otherwise the current value stays.
      /// </summary>
      public void Read(ArchivableDictionary dtDict)
      {
        if(dtDict.TryGetString(DigTextMaskPathKey, out string path))
        {
          m_maskFolderPath = path;
        }
      }

      public ArchivableDictionary Write()
      {
        var dict = new ArchivableDictionary();
        dict.Set(DigTextMaskPathKey, m_maskFolderPath);
        return dict;
      }
    }

    /// <summary>
    /// Keyed by the document's runtime serial number and static, so every manager instance sees the
    /// same per-document storage.
    /// </summary>
    private static Dictionary<UInt32, DTStorage> s_storages = new Dictionary<uint, DTStorage>();
    public DTStorage AcquireStorageFromDoc(RhinoDoc doc)
    {
      if (s_storages.TryGetValue(doc.RuntimeSerialNumber, out DTStorage storage))
        return storage;
      storage = new DTStorage();
      s_storages[doc.RuntimeSerialNumber] = storage;
      return storage;
    }

    /// <summary>
    /// Resolving the folder can create directories and move temp files as a side effect. The mask
    /// is stored as "&lt;guid&gt;_mask.png" beside the texture image "&lt;guid&gt;_texture.png".
    /// </summary>
    public string GetMaskFilepath(RhinoDoc doc, Guid guid)
    {
      var storage = AcquireStorageFromDoc(doc);
      return Path.Combine(storage.AcquireMaskFolderPath(doc), guid.ToString() + "_mask.png");
    }

    public string GetTextureImageFilepath(RhinoDoc doc, Guid guid)
    {
      var storage = AcquireStorageFromDoc(doc);
      return Path.Combine(storage.AcquireMaskFolderPath(doc), guid.ToString() + "_texture.png");
    }

    private string DigitalTexturesFolder
    {
      get
      {
        var textureFolder = Path.Combine(FileUtils.AppDataFolder, "DigitalTextures");
        return textureFolder;
      }
    }
    private string CategoriesFilepath => Path.Combine(DigitalTexturesFolder, "categories.dtc");

    /// <summary>
    /// Lower-case with a leading dot, the form IsSupportedImageFormat compares against. The list
    /// also contains .zip and .json, which are containers and vector textures rather than raster
    /// images.
    /// </summary>
    public static readonly List<string> SupportedExtensions = new List<string>()
    { ".png", ".jpg", ".jpeg", ".bmp", ".tiff", ".hdr", ".exr", ".zip", ".json" };
    public readonly FileFilter SupportedFileFilters = new FileFilter(
      "Supported files (" + string.Join(", ", SupportedExtensions) + ")",
      SupportedExtensions.ToArray());

    // Singleton
    static DigitalTexturesManager s_instance = null;

    public string MaskEditorFilepath { get => m_editorPath; set => m_editorPath = value; }



    /// <summary>
    /// Resets only the static preview and level settings; the loaded textures and editor path are
    /// untouched.
    /// </summary>
    public static void RestoreDefaults()
    {
      InitialBlack = DefaultBlack;
      InitialWhite = DefaultWhite;
      PreviewResolution = DefaultPreviewResolution;
      InitialPreviewMode = DefaultPreviewMode;
      FadePixelSize = DefaultFadePixelSize;
    }

    public static double InitialBlack { get; set; } = DefaultBlack;
    public static double InitialWhite { get; set; } = DefaultWhite;
    public static int PreviewResolution { get; set; } = DefaultPreviewResolution;
    public static bool InitialPreviewMode { get; set; } = DefaultPreviewMode;
    public static double FadePixelSize { get; set; } = DefaultFadePixelSize;


    private Dictionary<string, BaseDigitalTexture> m_digitalTextures = new Dictionary<string, BaseDigitalTexture>();

    public Dictionary<string, BaseDigitalTexture> DigitalTextures => m_digitalTextures;

    // Singleton
    public static DigitalTexturesManager Acquire()
    {
      // Lazily creates the shared instance on first call, which triggers the disk scan in the
      // constructor.
      if (s_instance == null)
      {
        s_instance = new DigitalTexturesManager();
      }
      return s_instance;
    }

    // Class
    public DigitalTexturesManager()
    {
      // Textures must be loaded before categories, because ReadCategories only assigns to entries
      // already in the dictionary.
      ReadExistingTextures();
      ReadCategories();
    }

    /// <summary>
    /// Null or empty entries are skipped. A .zip extension, matched case-insensitively, routes to
    /// archive import and everything else to single-file import. Per-file success is not reported
    /// back.
    /// </summary>
    public void ImportFiles(List<string> filenames)
    {
      // Here, load the textures.

      foreach (var file in filenames)
      {
        if (!String.IsNullOrEmpty(file))
        {
          if (string.Equals(Path.GetExtension(file), ".zip", StringComparison.OrdinalIgnoreCase))
          {
            LoadTexturesFromZip(file);
          }
          else
          {
            LoadTextureFromFile(file);
          }
        }
      }
    }

    public bool IsSupportedImageFormat(string extension)
    {
      // The extension is lower-cased before lookup, so ".PNG" matches. A null extension stays null
      // and is not found.
      if (SupportedExtensions.Contains(extension?.ToLowerInvariant()))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Returns false if any entry was skipped or failed, but keeps processing the remaining
    /// entries.
    /// </summary>
    public bool LoadTexturesFromZip(string filepath)
    {
      bool result = true;
      using (ZipArchive archive = ZipFile.OpenRead(filepath))
      {
        foreach (var entry in archive.Entries)
        {
          // Directory entries have an empty Name, so their extension is empty and they are skipped
          // and counted as failures.
          string extension = Path.GetExtension(entry.Name);
          if (!IsSupportedImageFormat(extension))
          {
            result = false; continue;
          }

          if (!CheckForDuplicates(entry.Name))
          {
            result = false; continue;
          }

          if (!Directory.Exists(DigitalTexturesFolder))
          {
            Directory.CreateDirectory(DigitalTexturesFolder);
          }

          // Extract the zip entry.
          var finalFilepath = Path.Combine(DigitalTexturesFolder, entry.Name);
          // Only the entry's file name is used, so folders inside the archive are flattened.
          // ExtractToFile without overwrite throws if a file of that name is already in the
          // library folder.
          entry.ExtractToFile(finalFilepath);
          // Returns null for unreadable files. Those are reported and not registered.
          var texture = BaseDigitalTexture.CreateFromFile(finalFilepath);
          if (texture != null)
          {
            m_digitalTextures[entry.Name] = texture;
          }
          else
          {
            RhinoApp.WriteLine("The file '" + finalFilepath + "' is not a valid image and was not loaded.");
            result = false;
          }
        }
      }
      return result;
    }


    /// <summary>
    /// Rejects names already registered, loads the texture, registers it, then copies the source
    /// into the library folder, overwriting any file of the same name.
    /// </summary>
    private bool LoadTextureFromFile(string filepath)
    {
      string filenameWithoutPath = Path.GetFileName(filepath);

      // Check if we already have a file with the same name.
      if (!CheckForDuplicates(filenameWithoutPath))
      {
        return false;
      }

      BaseDigitalTexture tex = BaseDigitalTexture.CreateFromFile(filepath);
      if (tex == null)
      {
        RhinoApp.WriteLine("The file '" + filepath + "' is not a valid image and was not loaded.");
        return false;
      }

      // load file.
      m_digitalTextures[filenameWithoutPath] = tex;

      // Keep a copy of the image file somewhere.
      if (!Directory.Exists(DigitalTexturesFolder))
      {
        Directory.CreateDirectory(DigitalTexturesFolder);
      }

      var newFilePath = Path.Combine(DigitalTexturesFolder, filenameWithoutPath);
      // Files with the same name in different source folders count as duplicates, since the key is
      // only the file name.
      File.Copy(filepath, newFilePath, true);
      return true;
    }

    /// <summary>
    /// Returns true when the name is free. The dictionary uses the default case-sensitive comparer,
    /// so "Wood.png" and "wood.png" are different keys.
    /// </summary>
    private bool CheckForDuplicates(string fileNameWithoutPath)
    {
      if (m_digitalTextures.ContainsKey(fileNameWithoutPath))
      {
        RhinoApp.WriteLine(I18n.Tr("Import failed: a file with identical name has already been imported"));
        return false;
      }
      return true;
    }

    /// <returns>true if all files have been loaded. false otherwise</returns>
    public bool ReadExistingTextures()
    {
      // A missing library folder reports false even though there was nothing to load.
      if (!Directory.Exists(DigitalTexturesFolder))
        return false;

      bool result = true;
      // Read all files in the textures folder.
      foreach (var file in Directory.EnumerateFiles(DigitalTexturesFolder))
      {
        string extension = Path.GetExtension(file);
        // categories.dtc is skipped here because .dtc is not a supported extension, while stored
        // .zip and .json files are passed to CreateFromFile.
        if (IsSupportedImageFormat(extension))
        {
          string filenamewithoutpath = Path.GetFileName(file);
          var tex = BaseDigitalTexture.CreateFromFile(file);
          if (tex == null)
          {
            RhinoApp.WriteLine("The file '" + file + "' is not a valid image and was not loaded.");
            result = false;
          }
          else
          {
            m_digitalTextures[filenamewithoutpath] = tex;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Writes {"dt.categorykey": {"&lt;texture name&gt;": "&lt;category&gt;", ...}} with
    /// indentation, replacing the whole file. Categories of deleted textures therefore disappear on
    /// the next store.
    /// </summary>
    public void StoreCategories()
    {
      var jsonNode = new JSONObject();
      var categoriesNode = new JSONObject();
      foreach (var pair in m_digitalTextures)
      {
        categoriesNode[pair.Key] = pair.Value.Category;
      }
      jsonNode[CategoryKey] = categoriesNode;

      var sb = new System.Text.StringBuilder();
      jsonNode.WriteToStringBuilder(sb, 4, 2, JSONTextMode.Indent);
      if (!Directory.Exists(DigitalTexturesFolder))
        Directory.CreateDirectory(DigitalTexturesFolder);
      File.WriteAllText(CategoriesFilepath, sb.ToString());

    }

    private void ReadCategories()
    {
      // Read All categories
      var err = FileUtils.TryOpenFile(CategoriesFilepath, out string fileContent);

      // A non-empty error, such as a missing file on first run, leaves every category as it is.
      if (!String.IsNullOrEmpty(err))
        return;

      var node = SimpleJSON.JSON.Parse(fileContent);
      if (!node.IsObject)
        return;

      var obj = node.AsObject;
      var catNode = node[CategoryKey];

      foreach (var pair in m_digitalTextures)
      {
        var valueNode = catNode[pair.Key];
        // Only non-empty values overwrite a category, so textures absent from the file keep their
        // current one.
        if (!String.IsNullOrEmpty(valueNode))
        {
          pair.Value.Category = valueNode;
        }
      }

    }

    public BaseDigitalTexture GetTextureFromName(string filename)
    {
      if (m_digitalTextures.TryGetValue(filename, out BaseDigitalTexture tex))
      {
        return tex;
      }
      return null;
    }

    public List<BaseDigitalTexture> GetDigitalTexturesInCategory(string category)
    {
      List<BaseDigitalTexture> res = new List<BaseDigitalTexture>();
      foreach (var pair in DigitalTextures)
      {
        if (pair.Value.Category == category)
        {
          res.Add(pair.Value);
        }
      }
      return res;
    }

    public void RenameCategory(string oldCatName, string newCatName)
    {
      foreach (var pair in DigitalTextures)
      {
        if (pair.Value.Category == oldCatName)
        {
          pair.Value.Category = newCatName;
        }
      }
    }

    /// <summary>
    /// A HashSet removes duplicates, so each category appears once, in no guaranteed order.
    /// </summary>
    public List<string> GetAllCategories()
    {
      HashSet<string> categories = new HashSet<string>();
      foreach (var pair in DigitalTextures)
      {
        categories.Add(pair.Value.Category);
      }
      return new List<string>(categories);
    }

    /// <summary>
    /// Rebuilds a raster texture from the "color-two" child of a document render texture. A copy of
    /// the child is rendered to a PNG in the library folder and registered, replacing any entry
    /// with the same file name.
    /// </summary>
    public DigitalTexture RegenerateFromRenderTexture(Guid textureId, RhinoDoc doc, double dtWidth, double dtHeight)
    {
      var rt = TextureUtils.FindRenderTexture(doc, textureId);
      if (rt == null)
        return null;

      var name = rt.Name;
      var colorTwo = rt.FindChild("color-two");
      var repeat = rt.GetRepeat();
      // The child's repeat is inverted on a copy, so the document's texture is unchanged. For
      // example, a repeat of 4 becomes 0.25.
      var newRepeat = new Vector3d(1.0 / repeat.X, 1.0 / repeat.Y, 1.0 / repeat.Z);
      var texTwo = colorTwo as Rhino.Render.RenderTexture;
      if (texTwo == null)
        return null;
      var copy = texTwo.MakeCopy() as Rhino.Render.RenderTexture;
      copy.SetRepeat(newRepeat, Rhino.Render.RenderContent.ChangeContexts.Program);
      if (!Directory.Exists(DigitalTexturesFolder))
      {
        Directory.CreateDirectory(DigitalTexturesFolder);
      }
      // A name that already ends in a supported extension is kept; otherwise ".png" is appended.
      var fileName = IsSupportedImageFormat(Path.GetExtension(name)) ? name : name + ".png";
      var newFilePath = Path.Combine(DigitalTexturesFolder, fileName);
      // With dtWidth 200 and dtHeight 100, the ratio is 2. The value passed first to SaveAsImage
      // is 2048, the second is 1024, and the bit depth is 32.
      double ratio = dtWidth / dtHeight;
      int width = DefaultImageSize;
      double height = DefaultImageSize * ratio;
      copy.SaveAsImage(newFilePath, (int)height, width, 32);

      var texture = new DigitalTexture(newFilePath);
      if (texture == null)
      {
        RhinoApp.WriteLine("The file '" + newFilePath + "' is not a valid image and was not loaded.");
        return null;
      }
      else
      {
        m_digitalTextures[fileName] = texture;
        return texture;
      }
    }

    /// <summary>
    /// If the stored path is empty or no longer exists, the user is asked for an executable. On
    /// cancel, the previous value is returned as is, possibly null or pointing to a missing file.
    /// </summary>
    public string AcquireMaskEditorName()
    {
      if (string.IsNullOrEmpty(m_editorPath) || !File.Exists(m_editorPath))
      {
        if (AskExeFile(out string newEditorPath))
        {
          m_editorPath = newEditorPath;
        }
      }
      return m_editorPath;
    }

    public bool AskExeFile(out string exe)
    {
      exe = null;
      var dialog = new Rhino.UI.OpenFileDialog();
      dialog.Filter = "EXE files (*.exe)|*.exe";
      dialog.DefaultExt = "exe";
      if (!dialog.ShowOpenDialog())
        return false;
      exe = dialog.FileName;
      return true;
    }

    /// <summary>
    /// Saving can rename the texture, so the old key is removed and the texture is re-added under
    /// tex.Name. Nothing changes if oldname is unknown or the save fails.
    /// </summary>
    public bool UpdateTexture(BaseDigitalTexture tex, string oldname)
    {
      // Update the old one
      if (!m_digitalTextures.ContainsKey(oldname))
        return false;
      if (!tex.SaveToFile(DigitalTexturesFolder))
        return false;

      m_digitalTextures.Remove(oldname);
      m_digitalTextures[tex.Name] = tex;
      var oldPath = Path.Combine(DigitalTexturesFolder, oldname);
      // The comparison ignores case because on a case-insensitive file system the old path would
      // be the file just written. Renaming "wood.png" to "Wood.png" keeps the file.
      if (!string.Equals(oldname, tex.Name, StringComparison.OrdinalIgnoreCase) && File.Exists(oldPath))
        File.Delete(oldPath);
      return true;
    }

    /// <summary>
    /// Unknown names are ignored. The categories file is not rewritten here.
    /// </summary>
    public void DeleteTextures(List<string> names)
    {
      foreach (var name in names)
      {
        m_digitalTextures.Remove(name);
        var path = Path.Combine(DigitalTexturesFolder, name);
        if (File.Exists(path))
          File.Delete(path);
      }
    }

    /// <summary>
    /// The existence check uses the prefixed name before saving, while registration uses the name
    /// after SaveToFile, which may differ. A texture that fails to save is not registered.
    /// </summary>
    public void AddBlurred(DigitalTexture tex, int radius)
    {
      var newName = "blurred_" + tex.Name;
      if (m_digitalTextures.ContainsKey(newName))
        return;
      var image = TextureUtils.GaussianBlur(tex.Image, radius);
      var newTex = new DigitalTexture(newName, image);
      if (!newTex.SaveToFile(DigitalTexturesFolder))
        return;
      m_digitalTextures[newTex.Name] = newTex;
    }


    public void AddTileable(DigitalTexture tex, double blendThickness, bool xDir, bool yDir)
    {
      var newName = "tileable_" + tex.Name;
      if (m_digitalTextures.ContainsKey(newName))
        return;
      // Tiling uses the texture's physical size in millimetres and the blend thickness, along the
      // selected axes.
      var image = TextureUtils.MakeTileable(tex.Image, tex.WidthInMM, tex.HeightInMM, blendThickness, xDir, yDir);
      var newTex = new DigitalTexture(newName, image);
      if (!newTex.SaveToFile(DigitalTexturesFolder))
        return;
      m_digitalTextures[newTex.Name] = newTex;
    }

    /// <summary>
    /// The constructor translates the passed curves in place. The texture is registered whatever
    /// SaveToFile returns, and CreateDirectory does nothing if the folder already exists.
    /// </summary>
    public VectorizedDigitalTexture AddVectorized(string name, List<Curve> curves, Curve bound)
    {
      var newTex = new VectorizedDigitalTexture(name, curves, bound);
      Directory.CreateDirectory(DigitalTexturesFolder);
      newTex.SaveToFile(DigitalTexturesFolder);
      m_digitalTextures[newTex.Name] = newTex;
      return newTex;
    }

  }  
}
