/*
 * Keeps undo and redo snapshots of IUndoRedo objects in a single temporary Rhino binary archive
 * that all records share. A Record remembers the archive offset where its object's state was
 * written. Undo or Redo later seeks there, reads the state back into the object, and restores the
 * reader position. The archive is created on the first Store and removed by DestroyArchive.
 */
using System.IO;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.FileIO;

namespace Callavo
{ 
    public static class UndoRedoManager
    {
        public static BinaryArchiveFile Archive { get; set; }
        public static string FilePath { get; set; }

        public static void InitArchive()
        {
            // The empty file must exist before BinaryArchiveFile opens it in ReadWrite mode.
            FilePath = System.IO.Path.GetTempFileName()+".undoredo";
            FileStream fs = File.Create(FilePath);
            fs.Close();
            Archive = new BinaryArchiveFile(FilePath, BinaryArchiveMode.ReadWrite);
            Archive.Open();
        }

        public static void DestroyArchive()
        {
            if(Archive != null)
            {
                Archive.Close();
                Archive = null;
                // Archive is nulled before deleting, so the next Store creates a new file.
                File.Delete(FilePath);
            }
        }

        public static Record CreateRecord(IUndoRedo objToUndo)
        {
            Record result = new Record(objToUndo);
            result.Store(false);
            return result;
        }

        public static bool LastIsRedo { get; set; } = true;

        public class Record
        {
            private IUndoRedo m_object;

            private ulong m_undoIndex = ulong.MaxValue;
            private ulong m_redoIndex = ulong.MaxValue;

            public Record(IUndoRedo objToUndo)
            {
                this.m_object = objToUndo;
            }

            public void Store(bool isRedo)
            {
                if (UndoRedoManager.Archive == null)
                    UndoRedoManager.InitArchive();

                if (m_object == null)
                    return;

                // The offset is captured before writing, so it points at the start of this
                // snapshot. A null object writes nothing and keeps the offsets at ulong.MaxValue.
                if (isRedo)
                    m_redoIndex = UndoRedoManager.Archive.Reader.CurrentPosition;
                else
                    m_undoIndex = UndoRedoManager.Archive.Reader.CurrentPosition;
                m_object.Write(UndoRedoManager.Archive.Writer);
            }

            public void Undo()
            {
                SeekAndRead(m_undoIndex);
            }

            public void Redo()
            {
                SeekAndRead(m_redoIndex);
            }


            private void SeekAndRead(ulong offset)
            {
                // Saving and restoring the position means reading an old snapshot leaves later
                // reads where they were.
                ulong cur = UndoRedoManager.Archive.Reader.CurrentPosition;
                UndoRedoManager.Archive.Reader.SeekFromStart(offset);
                m_object.Read(UndoRedoManager.Archive.Reader);
                UndoRedoManager.Archive.Reader.SeekFromStart(cur);
            }


            
        }
    }
       
}
