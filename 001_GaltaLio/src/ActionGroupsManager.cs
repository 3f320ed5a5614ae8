using System.Collections.Generic;
using Rhino.Geometry;
using System;
using Rhino.DocObjects;
using Rhino;
using System.Linq;
using Rhino.UI;
using Rhino.Commands;
using Rhino.Collections;
using Callavo;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Controls;
using Rhino.FileIO;



namespace GaltaLio
{
    /// <summary>
    /// Keeps the action groups of one document, the map from object ids to action objects and the
    /// queue of objects waiting for the late pass. One instance exists per document, obtained
    /// through Acquire.
    /// </summary>
    public class ActionGroupsManager : IUndoRedo
    {
        private RhinoDoc m_doc;
        private const string ActionGroupsKey = "actionskey";
        private const string ActionKindKey = "actionkindkey";
        private HashSet<ActionObject> m_lateApplicationSet = new HashSet<ActionObject>();
        private Dictionary<Guid, ActionObject> m_actionObjects = new Dictionary<Guid, ActionObject>();
        private List<AbstractAction> m_actionGroups = new List<AbstractAction>();
        public bool StopActionImmediately { get; set; }

        public List<AbstractAction> ActionGroups
        {
            get { return m_actionGroups; }
            set { m_actionGroups = value; }
        }

        /// <summary>
        /// Keyed by the document runtime serial number, so each open document gets its own manager.
        /// Entries are never removed here.
        /// </summary>
        private static Dictionary<uint, ActionGroupsManager> s_instances =
            new Dictionary<uint, ActionGroupsManager>();

        public static ActionGroupsManager Acquire(RhinoDoc doc)
        {
            ActionGroupsManager instance;
            if (s_instances.TryGetValue(doc.RuntimeSerialNumber, out instance))
            {
                return instance;
            }

            instance = new ActionGroupsManager();
            instance.m_doc = doc;
            s_instances[doc.RuntimeSerialNumber] = instance;
            return instance;
        }


        /// <summary>
        /// Returns the position of the first group equal to act. When none matches, it returns the
        /// group count, one past the last valid index (with 3 groups and no match, 3).
        /// </summary>
        public int FindActionIndex(AbstractAction act)
        {
            int index = 0;
            foreach (var action in m_actionGroups)
            {
                if (act.Equals(action))
                {
                    break;
                }

                index++;
            }

            return index;
        }

        /// <summary>
        /// Adds obj to act. The link is entered before the action runs, so the action already sees
        /// the object as linked. If the action yields no result, the link is removed again.
        /// </summary>
        public void AssignObjectToAction(Guid obj, AbstractAction act)
        {
            // First the action object map is updated.
            var actObject = AcquireActionObject(obj);

            // We initialize the action object into the dictionary so it has an empty list value
            // of transform operations applied to it.
            act.Links[actObject] = null;
            ActionObject newObject = null;

            // When the action changes the original, the object is replaced in place, so the link
            // points from the object to itself instead of to a copy.
            if (act.ChangeOriginal)
            {
                // We perform the action and get the new object ready to be put onto the document. 
                if (act.ReplaceObject(m_doc, actObject))
                {
                    newObject = actObject;
                    act.Links[actObject] = actObject;
                    

                }
            }
            else
            {
                // We perform the action and get the new object ready to be put onto the document. 
                newObject = act.Apply(m_doc, actObject);
            }

            // A null result means the replace failed or Apply produced nothing. Keeping the link
            // would leave an entry with no result object.
            if (newObject == null)
            {
                act.Links.Remove(actObject);
            }
            else
            {
                // Add to action map.
                RegisterActionObject(newObject);
            }
        }

        /// <summary>
        /// Unlinks obj from act and forgets it in the id map. An id never seen before still gets
        /// registered first by AcquireActionObject, and stays registered when act has no link for
        /// it.
        /// </summary>
        public void RemoveObjectFromAction(Guid obj, AbstractAction act)
        {
            // First the action object map is updated.
            var actObject = AcquireActionObject(obj);

            if (act.Links.ContainsKey(actObject))
            {
                // The linked result is removed from the transformed objects before the link itself
                // disappears, because the lookup needs the link.
                act.TransformedObjects.Remove(act.Links[actObject]);
                act.Links.Remove(actObject);
                if (!m_actionGroups.Any(g => g.Links.ContainsKey(actObject) || g.Links.Values.Contains(actObject)))
                {
                    RemoveActionObject(obj);
                }
                return;
            }
        }


        /// <summary>
        /// This method enqueues in a hashset an action object in order to delay its processing during the onRedraw
        /// event. This central decision is taken not to process onAddGeometry, onModifyObject and onReplaceObject
        /// in their respective handlers to avoid race conditions.
        /// </summary>
        /// <param name="objId">The object id.</param>
        public void EnqueueForLateApplication(Guid objId)
        {
            ActionObject obj;

            // If the object is not registered in the action objects we're done.
            if (!m_actionObjects.TryGetValue(objId, out obj))
            {
                return;
            }

            // If the object is being replaced, we're done.
            if (obj.IsReplacing)
            {
                return;
            }

            // A hash set, so several events for one object during a single redraw lead to one
            // application.
            m_lateApplicationSet.Add(obj);
        }

        private void FlushLateApplication()
        {
            m_lateApplicationSet.Clear();
        }

        public void LateApplyActions(RhinoDoc doc, bool isUndoRedo)
        {
            // If our doc triggers undo, we need to cleanup our hashset since we might try to apply actions
            // to an object that is not controlled by our addgeometry transaction anymore.
            if (isUndoRedo)
            {
                FlushLateApplication();
                return;
            }

            // We move and flush the hashsets in case it is updated during the for loop.
            var tempSet = new HashSet<ActionObject>(m_lateApplicationSet);
            ApplyActions(doc, tempSet);
            m_lateApplicationSet.Clear();
        }

        // The action application needs to know about the objects to be checked because some are simply
        // replaced objects and don't need to pass through the action. There are objects that need to be
        // checked right away as well since the copy refers to the original that will be discarded.
        public void ApplyActions(RhinoDoc doc, HashSet<ActionObject> applicationSet)
        {
            // While paused, nothing is applied and the set is left as it was. Queued objects are
            // then cleared by LateApplyActions without being applied; a refresh brings them up to
            // date.
            if (StopActionImmediately)
            {
                return;
            }

            if (applicationSet.Count == 0)
            {
                return;
            }

            // Groups run in list order. Objects made by an earlier group are merged into the set
            // that later groups receive, so reordering the groups changes the results.
            foreach (var act in m_actionGroups)
            {
                var newObjects = act.ApplyOnObjects(doc, applicationSet);

                // The eventual new objects created by this action are added to the set in order 
                // to be applied by the next actions in case of cascading actions (example: copy a curve 
                // that is also remapped by a previous action).
                applicationSet.UnionWith(newObjects);
            }

            // We register all the new objects.
            foreach (var actObj in applicationSet)
            {
                if (!m_actionObjects.ContainsKey(actObj.Id))
                {
                    RegisterActionObject(actObj);
                }
            }
        }

        public void DeleteObject(Guid objId)
        {
            ActionObject obj;

            // If the object is not registered in the action objects we're done.
            if (!m_actionObjects.TryGetValue(objId, out obj))
            {
                return;
            }

            // If the object is being replaced we're done.
            if (obj.IsReplacing)
            {
                return;
            }

            // The object stays in the map and in its links so that undoing the delete can mark it
            // valid again through RestoreObject.
            obj.IsValid = false;
            ActionGroupsPanel.UpdatePanel(m_doc);
        }

        public void RestoreObject(Guid objId)
        {
            ActionObject obj;

            // If the object is not registered in the action objects we're done.
            if (!m_actionObjects.TryGetValue(objId, out obj))
            {
                return;
            }

            // If the object is being replaced we're done.
            if (obj.IsReplacing)
            {
                return;
            }


            obj.IsValid = true;
            ActionGroupsPanel.UpdatePanel(m_doc);
        }


        /// <summary>
        /// Registers both sides of every link. RegisterActionObject ignores null, so links without
        /// a result object are allowed.
        /// </summary>
        private void RegisterObjectsFromAction(AbstractAction action)
        {
            foreach (var link in action.Links)
            {
                RegisterActionObject(link.Key);
                RegisterActionObject(link.Value);
            }

            RegisterAccessories(action);
        }

        public void RegisterAccessories(AbstractAction action)
        {
            // We check if the action has any items that can be transformed by remapping them on the spot.
            // We include them in the action object map so they can react to events such as OnModifyGeometry.
            var accessories = action.GetAccessories();
            foreach (var accessory in accessories)
            {
                RegisterActionObject(accessory);
            }
        }

        /// <summary>
        /// Registers an action object given its identifier.
        /// </summary>
        /// <param name="actObj">The action object.</param>
        private void RegisterActionObject(ActionObject actObj)
        {
            if (actObj == null)
            {
                return;
            }

            m_actionObjects[actObj.Id] = actObj;
        }


        /// <summary>
        /// Returns the one instance for each id, so links and the late queue compare the same
        /// object.
        /// </summary>
        private ActionObject AcquireActionObject(Guid id)
        {
            // If the object already exists, we return it.
            if (m_actionObjects.ContainsKey(id))
            {
                return m_actionObjects[id];
            }

            // If it doesn't we create a new one.
            var obj = new ActionObject();
            obj.Id = id;
            m_actionObjects[id] = obj;
            return obj;
        }

        private void RemoveActionObject(Guid id)
        {
            m_actionObjects.Remove(id);
        }

        public void ReevaluateAllActions(RhinoDoc doc)
        {
            // The meter counts groups, moving forward one step per group.
            var pointIndex = StatusBar.ShowProgressMeter(0, m_actionGroups.Count, I18n.Tr("Applying actions"), true, true);

            // We create one hashset, one step only.
            HashSet<ActionObject> applicationSet = new HashSet<ActionObject>();
            foreach (var action in m_actionGroups)
            {
                var newObjects = action.Reevaluate(doc);

                // The eventual new objects created by this action are added to the set in order 
                // to be applied by the next actions in case of cascading actions (example: copy a curve 
                // that is also remapped by a previous action).
                applicationSet.UnionWith(newObjects);

                StatusBar.UpdateProgressMeter(1, false);
            }

            StatusBar.HideProgressMeter();

            // We register the new objects.
            foreach (var actObj in applicationSet)
            {
                if (!m_actionObjects.ContainsKey(actObj.Id))
                {
                    RegisterActionObject(actObj);
                }
            }
        }

        public void Read(ArchivableDictionary dict)
        {
            // We clean the groups beforehand.
            m_actionGroups.Clear();
            m_actionObjects.Clear();
            
            // We get the dictionary with the groups of actions.
            var gm = dict.GetDictionary(ActionGroupsKey);

            // We iterate through the groups.
            foreach (var actionDicEntry in gm)
            {
                // We take the group dictionary.
                var actionDic = (ArchivableDictionary) actionDicEntry.Value;

                // Groups saved without a kind entry are read as Remap.
                AbstractAction.Kind kind = AbstractAction.Kind.Remap;
                int value;
                if (actionDic.TryGetInteger(ActionKindKey, out value))
                {
                    // The stored integer is cast without checking, so an unknown number still
                    // becomes a Kind value and is handed to ActionsProvider.Create.
                    kind = (AbstractAction.Kind) value;
                }

                // We read it in an action
                var action = ActionsProvider.Create(kind);
                action.Read(actionDic);

                // We add all the objects to the document
                RegisterObjectsFromAction(action);

                // We add the action to the list of groups.
                m_actionGroups.Add(action);
            }
        }

        /// <summary>
        /// Each group is stored under its list index as a string key ("0", "1", ...), together with
        /// its kind as an integer. Read goes through the entries in dictionary order.
        /// </summary>
        public ArchivableDictionary Write()
        {
            // We create a new dictionary where we can write the action groups.
            var dict = new ArchivableDictionary();

            // We create a new dictionary where we can write all other dictionaries.
            var groupsMap = new ArchivableDictionary();

            // We iterate through the groups list.
            int index = 0;
            foreach (var action in m_actionGroups)
            {
                var newDict = action.Write();
                newDict.Set(ActionKindKey, (int) action.ActionKind);
                groupsMap.Set(index.ToString(), newDict);
                index++;
            }

            // We write this into the other.
            dict.Set(ActionGroupsKey, groupsMap);

            // We can now give back the result.
            return dict;
        }

        public void Read(BinaryArchiveReader archive)
        {
            var dict = archive.ReadDictionary();
            Read(dict);
        }

        public void Write(BinaryArchiveWriter archive)
        {
            var dict = Write();
            archive.WriteDictionary(dict);
        }
    }
}
