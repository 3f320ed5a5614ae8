/*
 * Keeps one manager per open Rhino document, found by the document's runtime serial number. Each
 * manager holds numbered LacesObjects groups and tracks which group is current. IDs start at 1, so
 * a current value of 0 means no group is selected. Read and Write store the current index and one
 * sub-dictionary per group in an ArchivableDictionary.
 */
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Callavo.Laces
{
    public class LacesManager
    {
        #region Members
        /// <summary>
        /// Created lazily and shared by every document in the process.
        /// </summary>
        private static Dictionary<uint, LacesManager> s_storage;
        private Dictionary<int, LacesObjects> m_lacesObjects = new Dictionary<int, LacesObjects>();
        private int m_current;
        #endregion

        #region Const
        private const string CurrentKey = "lacesmanager.current";
        private const string LoKey = "lacesmanager.lo";
        private const string DictionaryNameKey = "dictName";
        #endregion

        #region Properties
        /// <summary>
        /// Null when the current index does not match any stored group.
        /// </summary>
        public LacesObjects Current
        {
            get
            {
                if (m_lacesObjects.ContainsKey(m_current))
                    return m_lacesObjects[m_current];

                return null;
            }
        }

        public int Count
        {
            get { return m_lacesObjects.Count; }
        }

        public Dictionary<int, LacesObjects> Objects
        {
            get { return m_lacesObjects; }
        }
        #endregion

        public LacesManager()
        {
        }

        /// <summary>
        /// Creates and registers an empty manager the first time a document is seen.
        /// </summary>
        public static LacesManager AcquireFromDoc(RhinoDoc doc)
        {
            if (s_storage == null)
                s_storage = new Dictionary<uint, LacesManager>();

            if (!s_storage.ContainsKey(doc.RuntimeSerialNumber))
                s_storage[doc.RuntimeSerialNumber] = new LacesManager();

            return s_storage[doc.RuntimeSerialNumber];
        }

        public bool SetCurrentLaceObjects(int index)
        {
            if (m_lacesObjects.ContainsKey(index))
            {
                m_current = index;
                return true;
            }

            return false;
        }

        #region Add / Remove
        /// <summary>
        /// Returns the smallest unused positive ID. For existing keys {1, 2, 4}, it returns 3.
        /// </summary>
        private int GetNextID()
        {
            int index = 1;
            while (m_lacesObjects.ContainsKey(index))
            {
                index++;
            }

            return index;
        }

        public LacesObjects CreateLacesObjects(bool setCurrent = true)
        {
            LacesObjects objects = new LacesObjects(GetNextID());
            if (AddLaces(objects, setCurrent))
                return objects;

            return null;
        }

        /// <summary>
        /// Rejects a group whose ID is already registered, and leaves the current index unchanged
        /// in that case.
        /// </summary>
        public bool AddLaces(LacesObjects co, bool setCurrent = true)
        {
            if (!m_lacesObjects.ContainsKey(co.ID))
            {
                m_lacesObjects[co.ID] = co;
                if (setCurrent)
                    m_current = co.ID;
                return true;
            }
            return false;
        }

        /// <summary>
        /// In each group, a matching constraint is removed first. The lace is cleared only if that
        /// group has no matching constraint.
        /// </summary>
        public void DeleteObjects(Guid objectId)
        {
            foreach (var s in m_lacesObjects)
            {
                if (s.Value.HasContraints(objectId))
                {
                    s.Value.RemoveConstraint(objectId);
                }
                else if (s.Value.HasLace(objectId))
                {
                    s.Value.RemoveLace(objectId);
                }
            }
        }

        public bool RemoveLaces(RhinoDoc doc, LacesObjects co)
        {
            if (m_lacesObjects.ContainsKey(co.ID))
            {
                m_lacesObjects.Remove(co.ID);
                if (m_current == co.ID)
                {
                    // We change the current
                    if (m_lacesObjects.Count > 0)
                    {
                        // The new current group is whichever entry the dictionary enumerates
                        // first, which is not necessarily the lowest ID.
                        var enumerator = m_lacesObjects.GetEnumerator();
                        enumerator.MoveNext();

                        KeyValuePair<int, LacesObjects> sm = enumerator.Current;
                        m_current = sm.Key;
                    }
                    else
                    {
                        // There will be no more current
                        m_current = 0;
                    }
                }

                return true;
            }

            return false;
        }
        #endregion

        #region IO
        /// <summary>
        /// Existing groups are not cleared first, and groups read from the file overwrite those
        /// with the same ID.
        /// </summary>
        public void Read(RhinoDoc doc, ArchivableDictionary lacesManagerDict)
        {
            m_current = lacesManagerDict.GetInteger(CurrentKey);

            // Every entry other than the current index and the name key is treated as a group if
            // it is a dictionary. The group's ID comes from its own stored "id" value, not from
            // the entry's key.
            foreach (var pair in lacesManagerDict)
            {
                if (pair.Key != CurrentKey && pair.Key != DictionaryNameKey)
                {
                    if (pair.Value is ArchivableDictionary ad)
                    {
                        LacesObjects lo = new LacesObjects(-1);
                        lo.Read(doc, ad);
                        m_lacesObjects[lo.ID] = lo;
                    }
                }
            }
        }

        public void Write(ArchivableDictionary lacesManagerDict)
        {
            lacesManagerDict.Set(CurrentKey, m_current);

            foreach (KeyValuePair<int, LacesObjects> lo in m_lacesObjects)
            {
                ArchivableDictionary loDict = new ArchivableDictionary();
                lo.Value.Write(loDict);

                // The key is built from the pair's string form. Read ignores these key names, so
                // all they need is to stay unique.
                lacesManagerDict.Set(LoKey + lo.ToString(), loDict);
            }
        }
        #endregion
    }
}
