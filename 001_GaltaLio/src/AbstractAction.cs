using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaltaLio
{
    /// <summary>
    /// Base for editing actions that keep each source object linked to one derived object in the
    /// document and rebuild the derived one when its source changes.
    /// </summary>
    public abstract class AbstractAction
    {
        public enum Kind
        {
            Invalid = 0,
            Remap = 1,
            QuadPlanarMesh = 2,
            ArrayOnMesh = 3,
            Laces = 4,
            BrepMesh = 5,
            ExtrudeCurve = 6,
            CleanupCurves = 7,
            GradeTexture = 8,
            Grade = 9,
            // don't forget to add the new kind to ActionsProvider
        }

        public AbstractAction()
        {
            m_id = Guid.NewGuid();
        }

        public abstract Kind ActionKind { get; }

        public abstract ActionObject Apply(RhinoDoc doc, ActionObject actObj);
        public abstract ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj);
        public string Name { get; set; }
        public abstract Control GetUiControl(RhinoDoc doc);

        public virtual HashSet<ActionObject> GetAccessories()
        {
            return new HashSet<ActionObject>();
        }

        /// <summary>
        /// When true, the action rewrites the source object in place through ReplaceObject instead
        /// of writing a separate derived object.
        /// </summary>
        protected internal virtual bool ChangeOriginal
        {
            get { return false; }
        }

        /// <summary>
        /// Key is the source object, value the derived object; a null or invalid value makes
        /// AddOrReplaceInRhinoDoc add a fresh object.
        /// </summary>
        public Dictionary<ActionObject, ActionObject> Links { get; set; } = new Dictionary<ActionObject, ActionObject>();
        public HashSet<ActionObject> TransformedObjects { get; set; } = new HashSet<ActionObject>();

        public bool IsExpanded { get; set; } = true;

        /// <summary>
        /// Returns the count of keys in the action that are still valid objects
        /// </summary>
        public int CountActiveKeys()
        {
            var count = 0;
            foreach (var link in Links)
            {
                var orig = link.Key;
                if (orig.IsValid)
                    count++;
            }
            return count;
        }

        public List<Guid> GetInvolvedRhinoObjects()
        {
            var ret = new List<Guid>();
            foreach (var link in Links)
            {
                var orig = link.Key;
                // Both sides of a link are listed when valid and non-empty, so a list may hold the
                // same id twice if an object is source and result.
                if (orig.IsValid && orig.Id != Guid.Empty)
                    ret.Add(orig.Id);
                var tx = link.Value;
                if (tx.IsValid && tx.Id != Guid.Empty)
                    ret.Add(tx.Id);
            }
            return ret;
        }

        public virtual void ResetCache() { }

        public bool IsTransformed(ActionObject obj, out ActionObject original)
        {
            // The set lookup rules out most objects quickly; the scan finds the source whose
            // derived value matches.
            if (TransformedObjects.Contains(obj))
            {
                foreach (var link in Links)
                {
                    if (link.Value.Equals(obj))
                    {
                        original = link.Key;
                        return true;
                    }
                }
            }
            original = null;
            return false;
        }

        /// <summary>
        /// Rebuilds every linked result from its source, keeping only non-null results.
        /// </summary>
        public HashSet<ActionObject> Reevaluate(RhinoDoc doc)
        {
            var ret = new HashSet<ActionObject>();
            foreach (var keyValue in Links)
            {
                var newObj = Apply(doc, keyValue.Key);
                if (newObj != null)
                    ret.Add(newObj);
            }
            return ret;
        }

        /// <summary>
        /// Dispatches each changed object: a source is reapplied, a derived object is pushed back
        /// to its source, and an accessory forces a rebuild of all links. One object can hit more
        /// than one branch.
        /// </summary>
        public HashSet<ActionObject> ApplyOnObjects(RhinoDoc doc, HashSet<ActionObject> actObjs)
        {
            var ret = new HashSet<ActionObject>();
            foreach (var actObj in actObjs)
            {
                if (actObj.IsValid)
                {
                    if (Links.ContainsKey(actObj))
                    {
                        if (!ChangeOriginal)
                        {
                            var transformedObj = Apply(doc, actObj);
                            if (transformedObj != null)
                                ret.Add(transformedObj);
                        }
                        else
                        {
                            if (ReplaceObject(doc, actObj))
                                ret.Add(actObj);
                        }
                    }
                    if (IsTransformed(actObj, out var original))
                    {
                        var originalObj = ApplyInverse(doc, actObj);
                        if (originalObj != null)
                            ret.Add(originalObj);
                    }
                    if (GetAccessories().Contains(actObj))
                    {
                        // targets are changed, so all need to be applied
                        ResetCache();
                        var reApplied = Reevaluate(doc);
                        ret.UnionWith(reApplied);
                    }
                }
            }
            return ret;
        }

        protected void AddOrReplaceInRhinoDoc(RhinoDoc doc, ActionObject originalObj, GeometryBase transformedGeom)
        {
            string log = string.Empty;
            if (transformedGeom != null && transformedGeom.IsValidWithLog(out log))
            {
                // Links[originalObj] throws if the source has no entry, so the caller must add the
                // key first.
                if (Links[originalObj] == null || Links[originalObj].IsValid == false)
                {
                    var transId = doc.Objects.Add(transformedGeom);
                    AddModifiers(doc, transId);
                    var tObj = new ActionObject() { Id = transId };
                    Links[originalObj] = tObj;
                    TransformedObjects.Add(tObj);
                    tObj.Original = originalObj;
                }
                else
                {
                    Replace(doc, originalObj, transformedGeom);
                }
            }
            else
            {
                Log.Error($"Cannot remap object: {log}");
            }
        }

        void Replace(RhinoDoc doc, ActionObject originalObj, GeometryBase newTransformedGeom)
        {
            var type = newTransformedGeom.ObjectType;
            var transObj = Links[originalObj];
            var oldGeom = transObj.GetGeometry<GeometryBase>(doc);

            // IsReplacing is set around the document edit so change handlers can tell this write
            // apart from a user edit.
            transObj.IsReplacing = true;

            // Replace keeps the id only when the object type is unchanged; a different type needs
            // delete and add, which gives a new id and a new link.
            if (oldGeom.ObjectType == newTransformedGeom.ObjectType)
            {
                doc.Objects.Replace(transObj.Id, newTransformedGeom, true);
            }
            else
            {
                doc.Objects.Delete(transObj.Id, true);
                var transId = doc.Objects.Add(newTransformedGeom);
                AddModifiers(doc, transId);
                var tObj = new ActionObject() { Id = transId };
                Links[originalObj] = tObj;
                TransformedObjects.Add(tObj);
                tObj.Original = originalObj;
            }

            transObj.IsReplacing = false;
        }

        protected void ReplaceInverse(RhinoDoc doc, ActionObject originalObj, GeometryBase newGeom)
        {
            originalObj.IsReplacing = true;
            doc.Objects.Replace(originalObj.Id, newGeom, true);
            originalObj.IsReplacing = false;
        }

        protected virtual void AddModifiers(RhinoDoc doc, Guid transformedId)
        {
        }

        public virtual bool PickObjectsToAssign(RhinoDoc doc, out List<Guid> objs, RunMode mode = RunMode.Interactive)
        {
            objs = new List<Guid>();
            using (var obj = new GetObject())
            {
                obj.SetCommandPrompt(I18n.Tr("Please select the objects you want to assign the action to"));
                obj.GeometryFilter = ObjectType.Point | ObjectType.Curve | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;

                // GetMultiple(0, 0) lets the user pick any number of objects; cancelling returns
                // false with an empty list.
                var result = obj.GetMultiple(0, 0);
                if (result != Rhino.Input.GetResult.Object)
                    return false;

                foreach (var rhobj in obj.Objects())
                    objs.Add(rhobj.ObjectId);
            }
            return true;
        }

        protected internal virtual bool ReplaceObject(RhinoDoc doc, ActionObject actobj) { return false; }

        public class Descriptor
        {
            public Kind ActionKind { get; set; }
            public string Name { get; set; } = "";
            public string Description { get; set; } = "";
        }

        #region actions

        public void Edit(EditDelegate del)
        {
            ActionEditCmd.Execute(this, del);
        }

        public void PauseAndEdit(EditDelegate del)
        {
            ActionsProvider.PauseAndEdit(this, del);
        }

        #endregion

        #region Serialization

        Guid m_id;

        private const string IdKey = "idkey";
        private const string OriginalObjKey = "objkey";
        private const string TransformedObjKey = "objtranskey";
        private const string LinksKeysKey = "objectskeyskey";
        private const string LinksValuesKey = "objectvalueskey";
        private const string NameKey = "namekey";
        private const string IsExpandedKey = "expandedkey";

        public Guid Id
        {
            get { return m_id; }
            set { m_id = value; }
        }

        public virtual void Read(ArchivableDictionary dict)
        {
            var keys = dict.GetDictionary(LinksKeysKey);
            var values = dict.GetDictionary(LinksValuesKey);
            // Key and value dictionaries are matched by index, so on a count mismatch nothing is
            // read, not even the id or name.
            if (keys.Count != values.Count)
                return;
            if (!dict.TryGetGuid(IdKey, out var id))
                id = Guid.NewGuid();
            m_id = id;
            // Entries are stored as "objkey0", "objkey1"... in the order Write enumerated Links.
            for (int i = 0; i < keys.Count; i++)
            {
                var orig = new ActionObject();
                orig.Read(keys.GetDictionary(OriginalObjKey + i));
                var tran = new ActionObject();
                tran.Read(values.GetDictionary(TransformedObjKey + i));
                Links.Add(orig, tran);
                TransformedObjects.Add(tran);
            }

            if (dict.TryGetString(NameKey, out var name))
                Name = name;

            if (dict.TryGetBool(IsExpandedKey, out var expanded))
                IsExpanded = expanded;
        }

        /// <summary>
        /// Keys and values go into two dictionaries, paired by the shared index suffix that Read
        /// expects.
        /// </summary>
        public virtual ArchivableDictionary Write()
        {
            var dict = new ArchivableDictionary();
            dict.Set(IdKey, m_id);
            var keys = new ArchivableDictionary();
            var values = new ArchivableDictionary();
            int i = 0;
            foreach (var link in Links)
            {
                var orig = link.Key.Write();
                keys.Set(OriginalObjKey + i, orig);
                var tran = link.Value.Write();
                values.Set(TransformedObjKey + i, tran);
                i++;
            }
            dict.Set(LinksKeysKey, keys);
            dict.Set(LinksValuesKey, values);
            dict.Set(NameKey, Name);
            dict.Set(IsExpandedKey, IsExpanded);

            return dict;
        }

        #endregion

        public virtual bool Initialize(RhinoDoc doc, RunMode mode) 
        {
            return true;
        }
    }
}
