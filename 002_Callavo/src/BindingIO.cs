using Rhino;
using Rhino.FileIO;
using System;
using System.Text;
using Rhino.Collections;

namespace Callavo
{
  /// <summary>
  /// Reads and writes the document's binding patterns: a binary pattern archive (.bpa) or JSON.
  /// </summary>
  public class BindingIO
  {
    public BindingIO(string filepath, RhinoDoc doc)
    {
      m_filePath = filepath;
      m_manager = BindingsManager.Acquire(doc);
    }

    /// <summary>
    /// The file is touched first so that read mode always has a file to open, as in StitchingIO.
    /// </summary>
    BinaryArchiveFile InitArchive(bool read)
    {
      var stream = System.IO.File.Open(m_filePath, System.IO.FileMode.OpenOrCreate);
      stream.Close();

      BinaryArchiveFile arch = new BinaryArchiveFile(m_filePath, read ? BinaryArchiveMode.Read : BinaryArchiveMode.Write);
      arch.Open();
      return arch;
    }

    public void Export()
    {
      var arch = InitArchive(false);
      ArchivableDictionary dict = new ArchivableDictionary();
      m_manager.Write(dict);
      try
      {
        arch.Writer.WriteDictionary(dict);
      }
      catch (Exception ex)
      {
        CallavoNative.LogError(ex.Message);
      }
      finally
      {
        arch.Close();
      }
    }

    /// <summary>
    /// Errors are logged, not thrown. With overrideOld, the old patterns are dropped before reading.
    /// </summary>
    public void Import(bool overrideOld)
    {
      var arch = InitArchive(true);
      arch.Reader.SeekFromStart(0);
      try
      {
        m_manager.Read(arch.Reader.ReadDictionary(), overrideOld);
      }
      catch (Exception ex)
      {
        CallavoNative.LogError(ex.Message);
      }
      finally
      {
        arch.Close();
      }
    }

    public void ExportJson()
    {
      var sb = new StringBuilder();
      m_manager.WriteToJson().WriteToStringBuilder(sb, 4, 2, JSONTextMode.Indent);
      try
      {
        System.IO.File.WriteAllText(m_filePath, sb.ToString());
      }
      catch (Exception ex)
      {
        CallavoNative.LogError(ex.Message);
      }
    }

    public void ImportJson(bool overrideOld)
    {
      try
      {
        m_manager.ReadFromJson(JSON.Parse(System.IO.File.ReadAllText(m_filePath)), overrideOld);
      }
      catch (Exception ex)
      {
        CallavoNative.LogError(ex.Message);
      }
    }

    string m_filePath;
    BindingsManager m_manager;
  }
}
