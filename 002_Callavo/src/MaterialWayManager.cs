/*
 * Keeps one list of material snapshots per open Rhino document, found in a static map keyed by the
 * document's runtime serial number. Get only looks a manager up, while Acquire creates and
 * registers one on first use. Read and Write store the list as nested ArchivableDictionary
 * entries, one per snapshot, under indexed keys.
 */
using Rhino;
using Rhino.Collections;
using System.Collections.Generic;

namespace Callavo
{
    public class MaterialWayManager
    {
        /// <summary>
        /// Get the manager of the document by its serial number, or null if none exists
        /// </summary>
        public static MaterialWayManager Get(RhinoDoc doc)
        {
            uint docId = doc.RuntimeSerialNumber;
            if (s_managers.TryGetValue(docId, out MaterialWayManager mgr))
                return mgr;
            else
                return null;
        }

        /// <summary>
        /// Unlike Get, this never returns null; it creates and registers a manager the first time a
        /// document is seen.
        /// </summary>
        public static MaterialWayManager Acquire(RhinoDoc doc)
        {
            uint docId = doc.RuntimeSerialNumber;
            if (s_managers.TryGetValue(docId, out MaterialWayManager mgr))
                return mgr;
            else
            {
                MaterialWayManager newMgr = new MaterialWayManager();
                s_managers[docId] = newMgr;
                return newMgr;
            }
        }


        /// <summary>
        /// The map is shared by all documents and keyed by serial number.
        /// </summary>
        private static Dictionary<uint, MaterialWayManager>
            s_managers = new Dictionary<uint, MaterialWayManager>();


        /// <summary>
        /// All material ways
        /// </summary>
        public List<MaterialWay> Ways { get; private set; }

        /// <summary>
        /// The constructor is private, so managers are created only through Acquire.
        /// </summary>
        private MaterialWayManager()
        {
            Ways = new List<MaterialWay>();
        }


        const string ColorWayCountKey = "matway.waycount";
        const string ColorWayPrefixKey = "matway.way";
        /// <summary>
        /// Read stored material ways from <see cref="ArchivableDictionary"/>
        /// </summary>
        public void Read(ArchivableDictionary dict)
        {
            Ways.Clear();

            int count = dict.GetInteger(ColorWayCountKey, 0);
            for (int i=0; i<count; ++i)
            {
                // An index with no sub-dictionary is skipped, so later snapshots move down and the
                // list can be shorter than the stored count.
                if(dict.TryGetDictionary(ColorWayPrefixKey+i.ToString(), out var objDict))
                {
                    MaterialWay item = new MaterialWay();
                    item.Read(objDict);
                    Ways.Add(item);
                }
            }
        }


        /// <summary>
        /// Write to <see cref="ArchivableDictionary"/>
        /// </summary>
        public void Write(ArchivableDictionary dict)
        {
            dict.Set(ColorWayCountKey, Ways.Count);
            for (int i = 0; i < Ways.Count; ++i)
            {
                var objDict = new ArchivableDictionary();
                Ways[i].Write(objDict);
                // Each snapshot is written into its own nested dictionary, so its keys do not
                // clash with those of other snapshots.
                dict.Set(ColorWayPrefixKey + i.ToString(), objDict);
            }
        }



    }
}
