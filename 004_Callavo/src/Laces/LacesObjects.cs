/*
 * One lace setup: an optional Lace, an ordered list of constraints, an integer ID used by
 * LacesManager, and a per-instance Guid. Read and Write use matching key names, with constraints
 * stored as "lc0", "lc1" and so on, counted by "numCnstr", so any key change has to be made in
 * both methods.
 */
using Rhino;
using Rhino.Collections;
using System;
using System.Collections.Generic;

namespace Callavo.Laces
{
    public class LacesObjects
    {
        #region Members
        private Guid m_guid = Guid.Empty;
        private int m_id;
        private List<LacesConstraint> m_lacesConstraints = new List<LacesConstraint>();
        private Lace m_lace;
        #endregion

        #region Properties
        public Guid Guid { get { return m_guid; } }
        public int ID { get { return m_id; } }
        public double Thickness { get; set; }

        public List<LacesConstraint> LacesConstraints { get { return m_lacesConstraints; } }
        public Lace Lace { get { return m_lace; } }
        #endregion

        public LacesObjects(int id)
        {
            m_id = id;
            // A fresh Guid is generated for every instance, and Read replaces it with the stored
            // one.
            m_guid = Guid.NewGuid();
        }

        /// <summary>
        /// Duplicates are allowed, and the method always reports success.
        /// </summary>
        public bool AddConstraint(LacesConstraint lc)
        {
            m_lacesConstraints.Add(lc);
            return true;
        }

        #region Has
        public bool HasLace(Guid objectId)
        {
            return m_lace != null && m_lace.ObjectId == objectId;
        }

        public bool HasContraints(Guid objectId)
        {
            foreach (LacesConstraint c in m_lacesConstraints)
            {
                if (c.ObjectId == objectId)
                    return true;
            }

            return false;
        }
        #endregion

        #region Remove / Delete
        internal bool RemoveConstraint(Guid objectId)
        {
            foreach (LacesConstraint c in m_lacesConstraints)
            {
                if (c.ObjectId == objectId)
                {
                    // Returning right after Remove stops the foreach before it advances over the
                    // modified list. Only the first matching constraint is removed.
                    m_lacesConstraints.Remove(c);
                    return true;
                }
            }

            return false;
        }

        public bool RemoveLace(Guid objectId)
        {
            if (HasLace(objectId))
            {
                m_lace = null;
                return true;
            }

            return false;
        }
        #endregion

        #region Build / Create
        public Lace Build()
        {
            return null;
        }

        #endregion

        #region IO
        internal void Read(RhinoDoc doc, ArchivableDictionary loDict)
        {
            m_guid = loDict.GetGuid("guid");
            // Missing keys default to ID 0. The constraint count also defaults to 0, so no
            // constraints are read in that case.
            m_id = loDict.GetInteger("id", 0);
            Thickness = loDict.GetDouble("thickness");

            // The lace is optional and is created only when a "lace" sub-dictionary exists.
            if (loDict.TryGetDictionary("lace", out ArchivableDictionary laceDict))
            {
                m_lace = new Lace();
                m_lace.Read(laceDict);
            }

            int nbConstraints = loDict.GetInteger("numCnstr", 0);
            for (int i = 0; i < nbConstraints; i++)
            {
                ArchivableDictionary lcDict = loDict.GetDictionary("lc" + i);
                // A type that CreateFromType cannot build is skipped, so the list can end up
                // shorter than the stored count.
                LacesConstraint lc = LacesConstraint.CreateFromType(lcDict.GetEnumValue<LacesConstraint.EContraintType>());
                if (lc != null)
                {
                    lc.Read(doc, lcDict);
                    m_lacesConstraints.Add(lc);
                }
            }
        }

        internal void Write(ArchivableDictionary loDict)
        {
            loDict.Set("guid", m_guid);
            loDict.Set("id", m_id);
            loDict.Set("thickness", Thickness);

            if (m_lace != null)
            {
                ArchivableDictionary laceDict = new ArchivableDictionary();
                m_lace.Write(laceDict);
                loDict.Set("lace", laceDict);
            }

            loDict.Set("numCnstr", m_lacesConstraints.Count);
            for (int i = 0; i < m_lacesConstraints.Count; i++)
            {
                LacesConstraint lc = m_lacesConstraints[i];

                ArchivableDictionary lcDict = new ArchivableDictionary();
                // The constraint type is written into the same dictionary before the constraint's
                // own data, and Read uses it to choose which constraint class to create.
                lcDict.SetEnumValue<LacesConstraint.EContraintType>(lc.ContraintType);
                lc.Write(lcDict);
                loDict.Set("lc" + i, lcDict);
            }
        }
        #endregion
    }
}
