/*
 * Saves a document's stitching patterns to a Rhino binary archive file and loads them back. Both
 * directions open the file through InitArchive and exchange a single ArchivableDictionary that the
 * StitchingManager fills or reads. Failures are logged, and the archive is closed in every case.
 */
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using Rhino.Collections;

namespace Callavo
{
  public class StitchingIO
  {
    public StitchingIO(string filepath, RhinoDoc doc)
    {
      m_filePath = filepath;
      m_manager = StitchingManager.Acquire(doc);
    }

    /// <summary>
    /// Opening with OpenOrCreate and closing at once makes sure a file exists at the path before
    /// the archive opens it, whichever mode is requested.
    /// </summary>
    public BinaryArchiveFile InitArchive(bool read)
    {
      // Ensure the file exists
      var stream = System.IO.File.Open(m_filePath, System.IO.FileMode.OpenOrCreate);
      stream.Close();

      BinaryArchiveFile arch = new BinaryArchiveFile(m_filePath, read ? BinaryArchiveMode.Read : BinaryArchiveMode.Write);
      arch.Open();
      return arch;
    }

    public void Export()
    {
      // The Patterns getter seeds the defaults when the set is empty, so this return is reached
      // only if that seeding also yields nothing.
      if (m_manager.Patterns.Count == 0)
        return;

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

    public void Import(bool clear)
    {
      var arch = InitArchive(true);
      // Always rewind the reader to be able to read again
      arch.Reader.SeekFromStart(0);

      try
      {
        ArchivableDictionary dict = arch.Reader.ReadDictionary();
        // clear chooses between dropping the existing patterns first and merging, where loaded
        // patterns overwrite those with the same name.
        m_manager.Read(dict, clear);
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

    string m_filePath;
    StitchingManager m_manager;
  }
}
