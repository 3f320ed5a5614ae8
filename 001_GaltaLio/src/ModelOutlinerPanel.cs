/*
 * Shows a Rhino document's layers and their objects as a tree grid and keeps that tree in step
 * with document events. Static handlers receive layer, object and command events, look up the
 * panel registered for the event's document by runtime serial number, and forward to instance
 * methods that patch the ModelComponent tree in place and reload the view. Attribute changes are
 * stored as snapshots in a pending dictionary and applied in one pass by UpdateUICollection, which
 * also runs when a command ends. Cell clicks, menus, keys and drag and drop either call
 * ObjectPropertiesManager directly or queue components on the reparent or delete command and run
 * it by script. Expanded state, sibling order and column visibility are read from and written to
 * archivable dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.UI;

using Eto;
using Eto.Drawing;
using Eto.Forms;

using Color = Eto.Drawing.Color;
using DColor = System.Drawing.Color;

using RectangleI = System.Drawing.Rectangle;

using Callavo;

namespace GaltaLio
{
    [Guid("B98CC265-A13B-4621-87AD-387DD7F641B2")]
    public class ModelOutlinerPanel : Panel, IPanel
    {
        /// <summary>
        /// Same value as the class Guid attribute; the two strings must stay identical for both to
        /// name this panel.
        /// </summary>
        public static readonly Guid ThisId = new Guid("B98CC265-A13B-4621-87AD-387DD7F641B2");

        // keys that should be let passing so documents shortcuts can be executed
        static Keys[] s_skipKeys =
        {
            Keys.Enter
        };

        // We need to update the whole collection everytime commands are executed between these 2 events
        // so we keep track of the modified objects
        struct ObjData
        {
            /// <summary>
            /// Snapshot of one object's attributes taken in ObjectStateChanged; UpdateUICollection
            /// copies these values onto the tree node whose Id matches the dictionary key.
            /// </summary>
            public bool IsVisible;
            public bool IsLocked;
            public string Name;
            public Color Color;
            public ObjectColorSource ColorSource;
            public int LineTypeIndex;
            public ObjectLinetypeSource LineTypeSource;
            public Color PrintColor;
            public ObjectPlotColorSource PrintColorSource;
            public double PrintWidth;
            public ObjectPlotWeightSource PrintWidthSource;
            /// <summary>
            /// Layer table indices, not Guids; when the two differ, UpdateUICollection moves the
            /// object's node from the old layer node to the new one.
            /// </summary>
            public int OldLayerIndex;
            public int NewLayerIndex;
        }

        /// <summary>
        /// Row index to component for the items a primary press started on. OnMouseDown fills it,
        /// CellClick uses it to restore a multi-row selection, OnMouseMove turns it into the drag
        /// payload, and it is cleared after each drag.
        /// </summary>
        Dictionary<int, ModelComponent> m_dragStartComps = new Dictionary<int, ModelComponent>();

        /// <summary>
        /// A new list is built from the current selection, so later selection changes do not alter
        /// what the caller holds.
        /// </summary>
        public List<object> GetSelectedItems()
        {
            return new List<object>(m_tree.SelectedItems);
        }

        /// <summary>
        /// Tree state loaded before the panel exists; ReadTreeState reads per-layer expansion and
        /// sort index from it and clears it once any stored sort index was found.
        /// </summary>
        internal static ArchivableDictionary PersistencyData = new ArchivableDictionary();

        /// <summary>
        /// One panel per open document, keyed by RuntimeSerialNumber. The static event handlers
        /// route through it, and events from a document without an entry are ignored. A second
        /// panel for the same document replaces the first.
        /// </summary>
        static Dictionary<uint, ModelOutlinerPanel> s_instances = new Dictionary<uint, ModelOutlinerPanel>();
        /// <summary>
        /// Column key to visibility, shared by every panel; a key missing here is treated as
        /// visible by AcquireColumnViz.
        /// </summary>
        internal static Dictionary<string, bool> s_columnViz = new Dictionary<string, bool>();

        RhinoDoc m_doc;

        /// <summary>
        /// Pending attribute snapshots keyed by object id; emptied at the end of every
        /// UpdateUICollection call.
        /// </summary>
        Dictionary<Guid, ObjData> m_updatedObjects = new Dictionary<Guid, ObjData>();

        /// <summary>
        /// Root level of the tree: top layers sit here, while nested layers and objects are
        /// children of ModelComponent nodes.
        /// </summary>
        TreeGridItemCollection m_collection = new TreeGridItemCollection();

        /// <summary>
        /// Fires 0.3 seconds after a double-click to make the name column editable again; see
        /// CellDoubleClick.
        /// </summary>
        UITimer m_timer = new UITimer { Interval = 0.3 };

        /// <summary>
        /// Set by a replace event so that OnObjectDeleted skips exactly the next delete event for
        /// this document.
        /// </summary>
        bool m_objectReplaced = false;
        /// <summary>
        /// While true, layer and object attribute events are ignored by this panel.
        /// </summary>
        bool m_inhibitEvents = false;

        /// <summary>
        /// Row last clicked outside the name column; passed to ObjectPropertiesManager as the
        /// reference item for the property setters.
        /// </summary>
        ModelComponent m_referenceClickedItem = null;

        /// <summary>
        /// When true, the next UpdateUICollection selects the model's selected objects in the tree
        /// and then resets this flag.
        /// </summary>
        public bool LocateOnEndCommand;

        /// <summary>
        /// Registration in s_instances comes first so document events reach this panel.
        /// InitializeComponent must run before FillTree, because FillTree assigns m_tree.DataStore.
        /// ReadTreeState runs last because it walks the filled collection.
        /// </summary>
        public ModelOutlinerPanel(RhinoDoc doc)
        {
            s_instances[doc.RuntimeSerialNumber] = this;
            m_doc = doc;

            InitializeComponent();
            FillTree();
            ReadTreeState();

            Content = m_mainLayout;
            m_tree.AllowMultipleSelection = true;
            m_tree.CellClick += CellClick;
            // Reloads the edited row so the cell shows the value the item holds after the edit.
            m_tree.CellEdited += (object s, GridViewCellEventArgs e) =>
            {
                m_tree.ReloadItem(e.Item as ITreeGridItem);
            };
            m_tree.CellDoubleClick += CellDoubleClick;
            m_tree.MouseDown += OnMouseDown;
            m_tree.MouseMove += OnMouseMove;
            m_tree.DragOver += ItemDragOver;
            m_tree.DragDrop += ItemDropped;

            // One-shot: the handler stops the timer after restoring editability, so each
            // double-click produces a single re-enable.
            m_timer.Elapsed += (object a, EventArgs b) =>
            {
                m_nameColumn.Editable = true;
                m_timer.Stop();
            };

            KeyUp += KeyPressed;
        }

        /// <summary>
        /// Rebuilds the tree from scratch. Each non-deleted layer gets a node through AddLayerNode,
        /// then each object found on that layer becomes its child. The finished collection is
        /// assigned as DataStore only at the end.
        /// </summary>
        void FillTree()
        {
            m_collection.Clear();

            foreach (Layer layer in m_doc.Layers)
            {
                // Layers flagged as deleted get no node.
                if (layer.IsDeleted)
                {
                    continue;
                }

                var layerNode = AddLayerNode(layer);

                RhinoObject[] objs = m_doc.Objects.FindByLayer(layer);

                foreach (var obj in objs)
                {
                    var node = new ModelComponent(obj);
                    layerNode.AcquireChild(node);
                }
            }

            m_tree.DataStore = m_collection;
        }

        /// <summary>
        /// Creates a node for the layer, attaches it under its parent and returns the node the tree
        /// holds; the value AcquireChild returns replaces the freshly built node. Root layers are
        /// appended to m_collection. For a nested layer, only root items are searched for the
        /// parent. When none matches, the parent layer is looked up in the table and AddLayerNode
        /// recurses on it, so A::B::C gets nodes for A and B before C is attached. A parent id that
        /// no longer resolves puts the layer at root with a warning.
        /// </summary>
        ModelComponent AddLayerNode(Layer layer)
        {
            ModelComponent layerNode = new ModelComponent(layer, m_doc);

            Guid parentLayerGuid = layer.ParentLayerId;
            if (parentLayerGuid != Guid.Empty)
            {
                // Search for the item
                bool acquired = false;
                foreach (ModelComponent rootItem in m_collection)
                {
                    if (rootItem == null)
                    {
                        continue;
                    }

                    if (rootItem.Id == parentLayerGuid)
                    {
                        // Object has the right parent
                        layerNode = rootItem.AcquireChild(layerNode);

                        acquired = true;
                        break;
                    }
                }
                if (!acquired)
                {
                    // Make sure the whole chain is recreated
                    Layer parent = m_doc.Layers.FindId(parentLayerGuid);
                    if (parent != null)
                    {
                        ModelComponent parentNode = AddLayerNode(parent);
                        layerNode = parentNode.AcquireChild(layerNode);
                    }
                    else
                    {
                        Log.Warn("Adding an object as root");
                        m_collection.Add(layerNode);
                    }
                }
            }
            else
            {
                m_collection.Add(layerNode);
            }

            return layerNode;
        }

        /// <summary>
        /// Static entry point for object additions from any document; it forwards only when a panel
        /// is registered for the object's document.
        /// </summary>
        public static void ObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            ModelOutlinerPanel panel;
            uint uid = e.TheObject.Document.RuntimeSerialNumber;
            if (!s_instances.TryGetValue(uid, out panel))
            {
                // Not ours
                return;
            }

            panel.ObjectAdded(e);
        }

        /// <summary>
        /// Walks all layer nodes, attaches a new object node to each one whose Id matches the
        /// object's layer, then reloads the whole tree. The layer index in the object's attributes
        /// is resolved through the layer table to a Guid, because tree nodes are matched by Id.
        /// </summary>
        void ObjectAdded(RhinoObjectEventArgs e)
        {
            int layerIdx = e.TheObject.Attributes.LayerIndex;

            Guid layerId = m_doc.Layers[layerIdx].Id;

            Func<ModelComponent, object> a = (ModelComponent node) =>
            {
                if (node.Id == layerId)
                {
                    var obj = new ModelComponent(e.TheObject);
                    node.AcquireChild(obj);
                }

                return null;
            };
            using (var visitor = new ModelComponent.Visitor())
            {
                visitor.VisitLayer = a;
                visitor.VisitCollection(m_collection);
            }

            m_tree.ReloadData();
        }

        /// <summary>
        /// Only raises the flag; the tree itself is not touched for a replace.
        /// </summary>
        public static void ObjectReplaced(object s, RhinoReplaceObjectEventArgs e)
        {
            ModelOutlinerPanel panel;
            uint uid = e.Document.RuntimeSerialNumber;
            if (!s_instances.TryGetValue(uid, out panel))
            {
                // Not ours
                return;
            }

            panel.m_objectReplaced = true;
        }

        public static void ObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            ModelOutlinerPanel panel;
            uint uid = e.TheObject.Document.RuntimeSerialNumber;
            if (!s_instances.TryGetValue(uid, out panel))
            {
                // Not ours
                return;
            }

            panel.OnObjectDeleted(e);
        }

        /// <summary>
        /// Removes the deleted object's node from the layer node that matches its layer. Right
        /// after a replace, this one event is swallowed and the flag cleared, so the replaced
        /// object keeps its node.
        /// </summary>
        void OnObjectDeleted(RhinoObjectEventArgs e)
        {
            if (m_objectReplaced)
            {
                m_objectReplaced = false;
                return;
            }

            int layerIdx = e.TheObject.Attributes.LayerIndex;

            Guid layerId = m_doc.Layers[layerIdx].Id;

            Func<ModelComponent, object> a = (ModelComponent node) =>
            {
                if (node.Id == layerId)
                {
                    node.RemoveChild(e.ObjectId);
                }

                return null;
            };
            using (var visitor = new ModelComponent.Visitor())
            {
                visitor.VisitLayer = a;
                visitor.VisitCollection(m_collection);
            }

            m_tree.ReloadData();
        }

        /// <summary>
        /// Static entry point for layer table events, routed by document serial number like the
        /// object events.
        /// </summary>
        public static void LayerStateChanged(object s, LayerTableEventArgs e)
        {
            ModelOutlinerPanel panel;
            uint uid = e.Document.RuntimeSerialNumber;
            if (!s_instances.TryGetValue(uid, out panel))
            {
                // Not ours
                return;
            }

            panel.LayerStateChanged(e);
        }
        /// <summary>
        /// Patches the tree for one layer table event instead of rebuilding it. Added and Undeleted
        /// create a node and attach it at root or under the parent the visitor finds. Deleted
        /// removes the node from root or from its parent. Modified copies layer properties and
        /// handles a change of parent. Current flags one layer and clears the flag on the others.
        /// Any other event type only reloads the view.
        /// </summary>
        void LayerStateChanged(LayerTableEventArgs e)
        {
            if (m_inhibitEvents)
            {
                return;
            }

            Func<ModelComponent, object> a = null;

            Guid parentId = Guid.Empty;
            // Root-level nodes of a modified layer whose parent changed. They are removed from
            // m_collection only after the visitor finishes, so the collection is not changed while
            // it is being walked.
            HashSet<ModelComponent> toRemove = new HashSet<ModelComponent>();
            ModelComponent layerItem = null;
            // Set when the new parent layer is visited before the modified layer itself; that
            // parent then acquires the layer after the walk.
            ModelComponent newParentItem = null;

            switch (e.EventType)
            {
                case LayerTableEventType.Added:
                case LayerTableEventType.Undeleted:
                    layerItem = new ModelComponent(e.NewState, m_doc);
                    parentId = e.NewState.ParentLayerId;
                    // A root layer is appended directly, and no visitor callback is needed.
                    if (parentId == Guid.Empty)
                    {
                        m_collection.Add(layerItem);
                    }
                    else
                    {
                        a = (ModelComponent comp) =>
                        {
                            if (comp.Id == parentId)
                            {
                                comp.AcquireChild(layerItem);
                            }

                            return null;
                        };
                    }
                    break;

                case LayerTableEventType.Deleted:
                    // Root layers are found by a linear scan of m_collection and removed at their
                    // index; nested ones are detached from their parent node during the visit.
                    parentId = e.NewState.ParentLayerId;
                    if (parentId == Guid.Empty)
                    {
                        for (int i = 0; i < m_collection.Count; i++)
                        {
                            ModelComponent item = m_collection[i] as ModelComponent;

                            if (item?.Id == e.NewState.Id)
                            {
                                m_collection.RemoveAt(i);
                                break;
                            }
                        }
                    }
                    else
                    {
                        a = (ModelComponent comp) =>
                        {
                            if (comp.Id == e.NewState.Id)
                            {
                                (comp.Parent as ModelComponent)?.RemoveChild(comp.Id);
                            }

                            return null;
                        };
                    }
                    break;

                case LayerTableEventType.Modified:
                    // The linetype, print color and print width sources are set to their
                    // from-layer values on the layer node, whatever they held before.
                    a = (ModelComponent comp) =>
                    {
                        if (comp.Id == e.NewState.Id)
                        {
                            layerItem = comp;
                            comp.IsVisible = e.NewState.IsVisible;
                            comp.IsLocked = e.NewState.IsLocked;
                            comp.Color = e.NewState.Color.ToEto();
                            comp.LineTypeIndex = e.NewState.LinetypeIndex;
                            comp.LineTypeSource = ObjectLinetypeSource.LinetypeFromLayer;
                            comp.PrintColor = e.NewState.PlotColor.ToEto();
                            comp.PrintColorSource = ObjectPlotColorSource.PlotColorFromLayer;
                            comp.PrintWidth = e.NewState.PlotWeight;
                            comp.PrintWidthSource = ObjectPlotWeightSource.PlotWeightFromLayer;
                            // Update name
                            comp.SetInternalName(e.NewState.Name);

                            // Make sure there's no duplicate
                            if (e.OldState.ParentLayerId != e.NewState.ParentLayerId)
                            {
                                // If the node still sits under its old parent, it is detached
                                // there. Otherwise it goes into toRemove, which covers a layer
                                // that was at root level; that entry leaves m_collection after the
                                // walk.
                                ModelComponent parent = comp.Parent as ModelComponent;
                                if (parent != null && parent.Id == e.OldState.ParentLayerId)
                                {
                                    parent.RemoveChild(comp.Id);
                                }
                                else
                                {
                                    toRemove.Add(comp);
                                }
                            }
                        }

                        // Example: layer L moves from root to under P. If L is visited first,
                        // layerItem is set, and P acquires L when P is visited. If P comes first,
                        // newParentItem records P and the acquisition happens after the walk.
                        // Either way L, which was at root, sits in toRemove and leaves
                        // m_collection at the end.
                        if (comp.Id == e.NewState.ParentLayerId)
                        {
                            if (layerItem != null)
                            {
                                comp.AcquireChild(layerItem);
                            }
                            else
                            {
                                newParentItem = comp;
                            }
                        }
                        return null;
                    };
                    break;

                case LayerTableEventType.Current:
                    // Every visited layer node is written, so only the node whose Id matches the
                    // event ends with IsCurrent true.
                    a = (ModelComponent comp) =>
                    {
                        if (comp.Id == e.NewState.Id)
                        {
                            comp.IsCurrent = true;
                        }
                        else
                        {
                            comp.IsCurrent = false;
                        }

                        return null;
                    };
                    break;
            }

            if (a != null)
            {
                using (var visitor = new ModelComponent.Visitor())
                {
                    visitor.VisitLayer = a;
                    visitor.VisitCollection(m_collection);
                }
            }

            // Finishes a reparent. A move to root appends the node; a parent visited before the
            // layer acquires it now; root entries in toRemove are then dropped.
            if (e.EventType == LayerTableEventType.Modified && e.OldState.ParentLayerId != e.NewState.ParentLayerId)
            {
                if (e.NewState.ParentLayerId == Guid.Empty)
                {
                    m_collection.Add(layerItem);
                }
                else if (newParentItem != null)
                {
                    newParentItem.AcquireChild(layerItem);
                }

                foreach (ModelComponent comp in toRemove)
                {
                    m_collection.Remove(comp);
                }
            }

            m_tree.ReloadData();
        }

        /// <summary>
        /// Static entry point for object attribute changes, routed by document serial number.
        /// </summary>
        public static void ObjectStateChanged(object s, RhinoModifyObjectAttributesEventArgs e)
        {
            ModelOutlinerPanel panel;
            uint uid = e.Document.RuntimeSerialNumber;
            if (!s_instances.TryGetValue(uid, out panel))
            {
                // Not ours
                return;
            }

            panel.ObjectStateChanged(e);
        }

        /// <summary>
        /// Stores a snapshot of the object's attributes, overwriting any earlier one for the same
        /// id, and applies it at once through UpdateUICollection. Visibility comes from
        /// NewAttributes, while the other values are read from the object itself at event time.
        /// </summary>
        void ObjectStateChanged(RhinoModifyObjectAttributesEventArgs e)
        {
            if (m_inhibitEvents)
            {
                return;
            }

            m_updatedObjects[e.RhinoObject.Id] = new ObjData
            {
                IsVisible = e.NewAttributes.Visible,
                IsLocked = e.RhinoObject.IsLocked,
                Name = e.RhinoObject.Name,
                Color = e.RhinoObject.Attributes.ObjectColor.ToEto(),
                ColorSource = e.RhinoObject.Attributes.ColorSource,
                LineTypeIndex = e.RhinoObject.Attributes.LinetypeIndex,
                LineTypeSource = e.RhinoObject.Attributes.LinetypeSource,
                PrintColor = e.RhinoObject.Attributes.PlotColor.ToEto(),
                PrintColorSource = e.RhinoObject.Attributes.PlotColorSource,
                PrintWidth = e.RhinoObject.Attributes.PlotWeight,
                PrintWidthSource = e.RhinoObject.Attributes.PlotWeightSource,
                OldLayerIndex = e.OldAttributes.LayerIndex,
                NewLayerIndex = e.NewAttributes.LayerIndex
            };

            UpdateUICollection();
        }

        /// <summary>
        /// A null argument returns before the document is read.
        /// </summary>
        public static void OnEndCommand(object s, CommandEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            ModelOutlinerPanel panel;
            uint uid = e.Document.RuntimeSerialNumber;
            if (!s_instances.TryGetValue(uid, out panel))
            {
                // Not ours
                return;
            }

            panel.OnEndCommand();
        }
        /// <summary>
        /// Applies any snapshots still pending when a command finishes, and honours
        /// LocateOnEndCommand.
        /// </summary>
        void OnEndCommand()
        {
            UpdateUICollection();
        }

        /// <summary>
        /// Applies pending snapshots to the tree in one visitor pass. It first collects the ids of
        /// every layer a snapshot touches, plus all ancestors of those layers, and hands that set
        /// to the visitor as LayerFilter. Layer callbacks move object nodes whose layer index
        /// changed; object callbacks copy the snapshot values. Pending entries are cleared
        /// afterwards, so a later call does not repeat the moves.
        /// </summary>
        void UpdateUICollection()
        {
            // Collect modified layers
            HashSet<Guid> modifiedLayers = new HashSet<Guid>();
            foreach (var kvp in m_updatedObjects)
            {
                var objV = kvp.Value;
                Layer oldLayer = m_doc.Layers[objV.OldLayerIndex];
                Layer newLayer = m_doc.Layers[objV.NewLayerIndex];
                modifiedLayers.Add(oldLayer.Id);
                // Example: an object moves from C (path A::B::C) to D at root. The set becomes C,
                // B and A from the old chain, and D from the new one.
                while (oldLayer != null && oldLayer.ParentLayerId != Guid.Empty)
                {
                    modifiedLayers.Add(oldLayer.ParentLayerId);
                    oldLayer = m_doc.Layers.FindId(oldLayer.ParentLayerId);
                }

                // The new layer's chain is added only when the object changed layers.
                if (objV.OldLayerIndex != objV.NewLayerIndex)
                {
                    modifiedLayers.Add(newLayer.Id);
                    while (newLayer != null && newLayer.ParentLayerId != Guid.Empty)
                    {
                        modifiedLayers.Add(newLayer.ParentLayerId);
                        newLayer = m_doc.Layers.FindId(newLayer.ParentLayerId);
                    }
                }
            }

            // Move updated objects into their new layer
            Func<ModelComponent, object> layerFunc = (ModelComponent item) =>
            {
                // Snapshot layer indices are compared with this layer's table index. The old layer
                // loses the child, and the new layer gains a node built from the current document
                // object.
                Rhino.DocObjects.Layer layer = m_doc.Layers.FindId(item.Id);

                int layerIdx = layer.Index;
                foreach (var kvp in m_updatedObjects)
                {
                    var objV = kvp.Value;
                    // Snapshots without a layer change are handled only by objFunc.
                    if (objV.OldLayerIndex == objV.NewLayerIndex)
                    {
                        continue;
                    }

                    if (objV.OldLayerIndex == layerIdx)
                    {
                        item.RemoveChild(kvp.Key);
                    }
                    else if (objV.NewLayerIndex == layerIdx)
                    {
                        RhinoObject rObj = m_doc.Objects.FindId(kvp.Key);
                        var obj = new ModelComponent(rObj);
                        item.AcquireChild(obj);
                    }
                }
                return null;
            };

            Func<ModelComponent, object> objFunc = (ModelComponent item) =>
            {
                if (m_updatedObjects.ContainsKey(item.Id))
                {
                    var objV = m_updatedObjects[item.Id];
                    item.IsVisible = objV.IsVisible;
                    item.IsLocked = objV.IsLocked;
                    item.Color = objV.Color;
                    item.ColorSource = objV.ColorSource;
                    item.LineTypeIndex = objV.LineTypeIndex;
                    item.LineTypeSource = objV.LineTypeSource;
                    item.PrintColor = objV.PrintColor;
                    item.PrintColorSource = objV.PrintColorSource;
                    item.PrintWidth = objV.PrintWidth;
                    item.PrintWidthSource = objV.PrintWidthSource;
                    // A null or empty name leaves the node's current label in place.
                    if (!string.IsNullOrEmpty(objV.Name))
                    {
                        item.SetInternalName(objV.Name);
                    }
                }

                return null;
            };

            using (var visitor = new ModelComponent.Visitor())
            {
                visitor.LayerFilter = modifiedLayers;
                visitor.VisitLayer = layerFunc;
                visitor.VisitObject = objFunc;
                visitor.VisitCollection(m_collection);
            }

            m_tree.ReloadData();

            m_updatedObjects.Clear();

            // Locating runs after the tree has been updated, so new or moved object nodes can be
            // found.
            if (LocateOnEndCommand)
            {
                LocateObjects();
                LocateOnEndCommand = false;
            }
        }

        /// <summary>
        /// Maps the document's current object selection to tree nodes. Selected ids go into a set,
        /// the visitor returns the node for each object whose Id is in it, and the non-null results
        /// from VisitedObjects are returned. An empty model selection yields an empty set without
        /// visiting.
        /// </summary>
        HashSet<ModelComponent> RetrieveItemsInModelSelection()
        {
            HashSet<ModelComponent> items = new HashSet<ModelComponent>();

            // The two false arguments leave lights and grips out of the selection.
            var selectedObjs = new List<RhinoObject>(m_doc.Objects.GetSelectedObjects(false, false));
            if (selectedObjs.Count > 0)
            {
                HashSet<Guid> selectedIds = new HashSet<Guid>();
                foreach (RhinoObject obj in selectedObjs)
                {
                    selectedIds.Add(obj.Id);
                }

                // collect rhino items visible in tree
                using (var visitor = new ModelComponent.Visitor())
                {
                    visitor.VisitObject = (ModelComponent node) =>
                    {
                        if (selectedIds.Contains(node.Id))
                        {
                            return node;
                        }

                        return null;
                    };
                    visitor.VisitCollection(m_collection);

                    foreach (ModelComponent compAndTreeItem in visitor.VisitedObjects.Values)
                    {
                        if (compAndTreeItem != null)
                        {
                            items.Add(compAndTreeItem);
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Queues every selected row on ObjectPropertiesCmd and hands over the reference item. The
        /// reference is then cleared, so the next click must set it again.
        /// </summary>
        void InitSetterCommand()
        {
            foreach (ModelComponent item in m_tree.SelectedItems)
            {
                ObjectPropertiesCmd.Items.Add(item);
            }
            ObjectPropertiesCmd.ReferenceItem = m_referenceClickedItem;

            m_referenceClickedItem = null;
        }

        /// <summary>
        /// Applies the visibility to each selected row through ObjectPropertiesManager; a row that
        /// is not a ModelComponent is passed as null.
        /// </summary>
        public void SetVisibility(bool visibility)
        {
            foreach (object item in m_tree.SelectedItems)
            {
                ObjectPropertiesManager.SetVisibility(m_doc, item as ModelComponent, visibility);
            }
        }

        public void SetLockState(bool lockState)
        {
            foreach (object item in m_tree.SelectedItems)
            {
                ObjectPropertiesManager.SetLockState(m_doc, item as ModelComponent, lockState);
            }
        }

        /// <summary>
        /// The setters below share one pattern: SetInput receives the reference item and the
        /// current selection, then the manager applies the change to m_doc. Here the string names
        /// the attribute source property, and the enum value makes it follow the layer.
        /// </summary>
        public void SetColorFromLayer()
        {
            ObjectPropertiesManager.SetInput(m_referenceClickedItem, m_tree.SelectedItems);
            ObjectPropertiesManager.SetSourceProperty<ObjectColorSource>(m_doc, "ColorSource", ObjectColorSource.ColorFromLayer);
        }

        public void SetLineTypeFromLayer()
        {
            ObjectPropertiesManager.SetInput(m_referenceClickedItem, m_tree.SelectedItems);
            ObjectPropertiesManager.SetSourceProperty<ObjectLinetypeSource>(m_doc, "LinetypeSource", ObjectLinetypeSource.LinetypeFromLayer);
        }

        public void SetPrintColorFromLayer()
        {
            ObjectPropertiesManager.SetInput(m_referenceClickedItem, m_tree.SelectedItems);
            ObjectPropertiesManager.SetSourceProperty<ObjectPlotColorSource>(m_doc, "PlotColorSource", ObjectPlotColorSource.PlotColorFromLayer);
        }

        public void ChangeColor()
        {
            ObjectPropertiesManager.SetInput(m_referenceClickedItem, m_tree.SelectedItems);
            ObjectPropertiesManager.SetColor(m_doc);
        }

        public void ChangeLineType()
        {
            ObjectPropertiesManager.SetInput(m_referenceClickedItem, m_tree.SelectedItems);
            ObjectPropertiesManager.SetLineType(m_doc);
        }

        public void ChangePrintColor()
        {
            ObjectPropertiesManager.SetInput(m_referenceClickedItem, m_tree.SelectedItems);
            ObjectPropertiesManager.SetPrintColor(m_doc);
        }

        public void ChangePrintWidth()
        {
            ObjectPropertiesManager.SetInput(m_referenceClickedItem, m_tree.SelectedItems);
            ObjectPropertiesManager.SetPrintWidth(m_doc);
        }

        /// <summary>
        /// Handles single clicks on property columns. Clicks in the name column are left to
        /// in-place editing. The clicked row becomes the reference item even for a right click,
        /// which returns early so the context menu can act on it. For a primary click, the
        /// selection is reset and the clicked column picks the action.
        /// </summary>
        void CellClick(object s, GridCellMouseEventArgs e)
        {
            ModelComponent item = e.Item as ModelComponent;
            if (item == null)
            {
                return;
            }

            if (e.GridColumn == m_nameColumn)
            {
                return;
            }

            // item can be a layer or rhino obj
            m_referenceClickedItem = item;

            if (e.Buttons == MouseButtons.Alternate)
            {
                return;
            }

            // If we are clicking outside of the selection, we are changing selection and setting values on a single item
            if (!m_dragStartComps.ContainsValue(item))
            {
                // A row outside the set captured in OnMouseDown narrows the selection to that row
                // alone; a row inside it restores every captured row, so the action covers the
                // whole multi-selection.
                m_tree.SelectedRows = new List<int> { e.Row };
            }
            else
            {
                m_tree.SelectedRows = m_dragStartComps.Keys;
            }

            if (e.GridColumn == m_currentColumn)
            {
                // SetCurrent gets null here, while the context menu command passes the tree.
                item.SetCurrent(null);
            }
            else if (e.GridColumn == m_visibleColumn)
            {
                // The new state is the inverse of the clicked row's state and is applied to every
                // selected row, so a mixed selection follows the clicked row.
                SetVisibility(!item.IsVisible);
            }
            else if (e.GridColumn == m_lockedColumn)
            {
                SetLockState(!item.IsLocked);
            }
            else if (e.GridColumn == m_colorColumn)
            {
                ChangeColor();
            }
            else if (e.GridColumn == m_lineTypeColumn)
            {
                ChangeLineType();
            }
            else if (e.GridColumn == m_printColorColumn)
            {
                ChangePrintColor();
            }
            else if (e.GridColumn == m_printWidthColumn)
            {
                ChangePrintWidth();
            }

            // Views are redrawn so the model shows the change, and the clicked row is reloaded to
            // show its new values.
            m_doc.Views.Redraw();
            m_tree.ReloadItem(item);
        }

        /// <summary>
        /// Calls SelectItem on the double-clicked item and blocks editing of the clicked column, so
        /// the double-click does not also start an edit; the timer makes the name column editable
        /// again 0.3 seconds later.
        /// </summary>
        public void CellDoubleClick(object s, GridCellMouseEventArgs e)
        {
            ModelComponent item = e.Item as ModelComponent;
            if (item != null)
            {
                item.SelectItem();
            }

            if (e.GridColumn != null)
            {
                e.GridColumn.Editable = false;
            }

            m_timer.Start();
        }

        /// <summary>
        /// Records which components a primary press starts on. A press on a row inside the current
        /// selection captures every selected row with its row index; a press outside it captures
        /// only that row. A right click opens the column filter on a header, or the context menu on
        /// empty space; right clicks on rows are left to the tree's own context menu.
        /// </summary>
        void OnMouseDown(object sender, MouseEventArgs e)
        {
            // Start of a drag, forget previously selected components
            m_dragStartComps.Clear();
            TreeGridCell cell = m_tree.GetCellAt(e.Location);

            if (e.Buttons == MouseButtons.Primary)
            {
                if (cell != null && cell.Item is ModelComponent)
                {
                    // There might be more than one item selected
                    foreach (ModelComponent selectedItem in m_tree.SelectedItems)
                    {
                        int row = GetRowForItem(selectedItem);
                        m_dragStartComps[row] = selectedItem;
                    }

                    var comp = cell.Item as ModelComponent;
                    if (!m_dragStartComps.ContainsValue(comp))
                    {
                        // Click outside of selection
                        m_dragStartComps.Clear();
                        int row = GetRowForItem(comp);
                        m_dragStartComps[row] = comp;
                    }
                }
            }
            else if (e.Buttons == MouseButtons.Alternate)
            {
                if (cell != null && cell.Type == GridCellType.ColumnHeader)
                {
                    m_columnFilterMenu.Show();
                    return;
                }

                if (cell == null || cell.Item == null)
                {
                    m_contextMenu.Show(m_tree, e.Location);
                }
            }
        }

        /// <summary>
        /// Starts a move drag once the primary button is held and OnMouseDown captured components.
        /// The payload is the captured ids joined by ';', so two layers give "id1;id2" once the
        /// trailing separator is trimmed. Editing in progress blocks the drag, and the captured set
        /// is cleared after DoDragDrop, so one press starts at most one drag.
        /// </summary>
        void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (m_tree.IsEditing)
            {
                // Editing has priority over drag'n'drop
                return;
            }

            if (e.Buttons != MouseButtons.Primary)
            {
                return;
            }

            if (m_dragStartComps.Count == 0)
            {
                return;
            }

            DataObject data = new DataObject();
            data.Text = "";
            foreach (var comp in m_dragStartComps)
            {
                data.Text = data.Text + comp.Value.Id.ToString() + ";";
            }
            data.Text = data.Text.TrimEnd(';');

            m_tree.DoDragDrop(data, DragEffects.Move);

            m_dragStartComps.Clear();
            e.Handled = true;
        }

        /// <summary>
        /// Every drag over the tree is offered as a move, whatever the data.
        /// </summary>
        void ItemDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragEffects.Move;
        }

        /// <summary>
        /// Resolves the ';'-separated ids in the drop data to tree nodes, picks the target layer,
        /// queues each dragged node with that target on ReparentComponentCmd, and runs the command
        /// by script. Ids that do not parse as Guids are ignored; when none matches a node, nothing
        /// is queued.
        /// </summary>
        void ItemDropped(object sender, DragEventArgs e)
        {
            string[] idStr = e.Data.Text.Split(';');
            if (idStr == null || idStr.Length == 0)
            {
                return;
            }

            var dragged = new List<ModelComponent>(idStr.Length);
            Func<ModelComponent, object> find = (ModelComponent item) =>
            {
                foreach (string itemId in idStr)
                {
                    Guid id;
                    bool parsed = Guid.TryParse(itemId, out id);
                    if (parsed && item.Id == id)
                    {
                        dragged.Add(item);
                    }
                }
                return null;
            };

            using (var visitor = new ModelComponent.Visitor())
            {
                visitor.VisitLayer = find;
                visitor.VisitObject = find;
                visitor.VisitCollection(m_collection);
            }

            if (dragged.Count == 0)
            {
                return;
            }

            // There is a bug in GetItemAt as explained here https://discourse.mcneel.com/t/tree-view-with-drag-n-drop/153018/2
            var info = m_tree.GetDragInfo(e);
            // The drag info gives the row under the drop and whether the drop lands on it or
            // beside it.
            ModelComponent target = info.Item as ModelComponent;

            // We can only drop item in layers, we'll drop them in the parent layer in that case
            if (info.Position != GridDragPosition.Over || (target != null && !target.IsLayer))
            {
                // Example: a drop between rows, or onto an object row, uses that row's parent
                // node; a drop with no row under it leaves the target null.
                target = target?.Parent as ModelComponent;
            }

            // ToReparent is a HashSet of Tuple. That helps us keeping the items and their new parent together
            foreach (var item in dragged)
            {
                ReparentComponentCmd.ToReparent.Add(Tuple.Create<ModelComponent, ModelComponent>(item, target));
            }

            // The "-_" prefix runs the command by its English name without its dialog, so the
            // queue filled above is processed.
            RhinoApp.RunScript("-_" + ReparentComponentCmd.Instance.EnglishName, false);
        }

        /// <summary>
        /// Sets the expansion on each selected row, and reloads only if at least one row changed.
        /// </summary>
        void ExpandItems(bool expand)
        {
            bool modified = false;

            foreach (ModelComponent item in m_tree.SelectedItems)
            {
                if (item.Expanded != expand)
                {
                    item.Expanded = expand;
                    modified = true;
                }
            }

            if (modified)
            {
                m_tree.ReloadData();
            }
        }

        /// <summary>
        /// Expands the node and then each ancestor up to the root, reloading each one. Because of
        /// the recursion order, an ancestor is reloaded before its child.
        /// </summary>
        void ExpandNodeAncestors(ModelComponent node)
        {
            if (node == null)
            {
                return;
            }

            node.Expanded = true;

            if (node.Parent != null)
            {
                ExpandNodeAncestors(node.Parent as ModelComponent);
            }

            m_tree.ReloadItem(node);
        }

        /*
         * Locate the objects in tree
         * 
         * Expand items until obj is visible
         * Scroll to obj
         * Select obj
         * 
         */
        internal bool LocateObjects()
        {
            // Clearing the selection first means a model selection with no matching node leaves
            // nothing selected. Ancestors are expanded before rows are computed, since
            // GetRowsForItems counts only rows under expanded nodes; it also empties the set it is
            // given. The tree then scrolls to the first selected row.
            m_tree.SelectedRows = new List<int>();
            var items = RetrieveItemsInModelSelection();
            if (items.Count == 0)
            {
                return false;
            }

            foreach (ModelComponent item in items)
            {
                ExpandNodeAncestors(item);
            }

            m_tree.SelectedRows = GetRowsForItems(items);

            List<int> selected = new List<int>(m_tree.SelectedRows);
            if (selected.Count == 0)
            {
                return false;
            }
            m_tree.ScrollToRow(selected[0]);
            return true;
        }


        /// <summary>
        /// Computes the full path a layer would get one level up, or null for objects and for
        /// missing layers. The path is split on "::" and the segment before the last is removed, so
        /// "A::B::C" becomes "A::C", while a root layer "A" returns "A" unchanged.
        /// </summary>
        string GetNewLayerFullPath(ModelComponent comp)
        {
            if (!comp.IsLayer)
            {
                // We only move layer object. Rhino objects will follow their layer
                return null;
            }

            Layer layer = m_doc.Layers.FindId(comp.Id);
            if (layer == null)
            {
                return null;
            }

            string[] fp = layer.FullPath.Split(new string[] { "::" }, StringSplitOptions.None);
            if (fp.Length == 0)
            {
                // Children of root can't be moved
                return null;
            }

            var lst = new List<string>(fp);
            if (lst.Count > 1)
            {
                lst.RemoveAt(lst.Count - 2);
                return String.Join("::", lst);
            }
            else
            {
                return lst[0];
            }
        }

        /// <summary>
        /// Queues each selected layer to move under its grandparent node, which is null when the
        /// parent is a root layer. A layer is queued only when no layer already exists at the
        /// computed path; for a root layer "A" the path is its own, so it is never queued. The
        /// command runs even with an empty queue, and its result is returned.
        /// </summary>
        internal bool MoveLeftSelection()
        {
            foreach (ModelComponent item in m_tree.SelectedItems)
            {
                string newParentPath = GetNewLayerFullPath(item);
                // Make sure there is no sibling layer named the same
                if (newParentPath != null && m_doc.Layers.FindByFullPath(newParentPath, -1) == -1)
                {
                    ReparentComponentCmd.ToReparent.Add(Tuple.Create<ModelComponent, ModelComponent>(item, item.Parent?.Parent as ModelComponent));
                }
            }

            bool res = RhinoApp.RunScript("-_" + ReparentComponentCmd.Instance.EnglishName, false);
            return res;
        }

        /// <summary>
        /// Moves a node one place among its siblings. A nested node is moved by its parent node,
        /// which is then reloaded. A root node swaps places with its neighbour in m_collection, and
        /// both get their new positions as SortIdx, which WriteTreeState stores. A move past either
        /// end does nothing. Example: moving the item at 2 up swaps it with 1, giving SortIdx 1 and
        /// 2.
        /// </summary>
        internal void MoveItem(ModelComponent item, bool moveUp)
        {
            // Check the parent
            ModelComponent parent = item.Parent as ModelComponent;
            if (parent != null)
            {
                parent.MoveChild(item, moveUp);
                // We need to update the parent or the children won't be drawn in the right order
                // as the actual layer item lives in the child, not in the parent!
                m_tree.ReloadItem(parent);
                return;
            }

            // Top layers live in m_collection
            int idx = m_collection.IndexOf(item);
            int newIdx = moveUp ? idx - 1 : idx + 1;
            if (newIdx < 0 || newIdx > m_collection.Count - 1)
            {
                return;
            }

            var item1 = m_collection[idx] as ModelComponent;
            var item2 = m_collection[newIdx] as ModelComponent;
            if (item1 != null && item2 != null)
            {
                // Swap their sorting indices
                item1.SortIdx = newIdx;
                item2.SortIdx = idx;
            }

            m_collection.Move(idx, newIdx);
            m_tree.ReloadData();
        }

        /// <summary>
        /// A null item falls back to the first root entry before the node adds its sibling layer.
        /// </summary>
        internal void AddSiblingLayer(ModelComponent item)
        {
            if (item == null)
            {
                // That means there's nothing in the tree, or nothing cliked
                item = m_collection[0] as ModelComponent;
            }

            item.AddSiblingLayer();
        }

        /// <summary>
        /// Moves the selected model objects onto a new layer inside one undo record. The layer is
        /// created as a sublayer of the selected layer, or of the selected object's nearest
        /// ancestor layer, or as a sibling of the first root entry. The last layer in the table is
        /// taken as the new one, and each object's LayerIndex is committed to it.
        /// LocateOnEndCommand then makes the tree select those objects after the next
        /// UpdateUICollection.
        /// </summary>
        internal void AddLayerWithObjects()
        {
            var selected = new List<RhinoObject>(m_doc.Objects.GetSelectedObjects(false, false));
            // Without a model selection, nothing is created and a message is printed.
            if (selected.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Select some objects in the model"));
                return;
            }

            uint sn = m_doc.BeginUndoRecord("New layer with objects");

            ModelComponent selectedComp = this.m_tree.SelectedItem as ModelComponent;
            ModelComponent root = m_collection[0] as ModelComponent;
            if (selectedComp == null)
            {
                AddSiblingLayer(root);
            }
            else
            {
                // Get the top layer component
                if (selectedComp.IsLayer)
                {
                    AddSubLayer(selectedComp);
                }
                else
                {
                    ModelComponent ancestor = selectedComp.GetNearestAncestorLayer() as ModelComponent;
                    if (ancestor == null)
                    {
                        AddSiblingLayer(root);
                    }
                    else
                    {
                        AddSubLayer(ancestor);
                    }
                }
            }

            // Get the newly added layer (last one in the list)
            Layer layer = m_doc.Layers[m_doc.Layers.Count - 1];

            foreach (var obj in selected)
            {
                obj.Attributes.LayerIndex = layer.Index;
                obj.CommitChanges();
            }

            m_doc.EndUndoRecord(sn);

            LocateOnEndCommand = true;
        }

        /// <summary>
        /// An object row gets a sibling layer rather than a sublayer. The item is expanded and
        /// reloaded so the new child shows at once.
        /// </summary>
        internal void AddSubLayer(ModelComponent item)
        {
            if (!item.IsLayer)
            {
                // Add the new layers as siblings of the selected object
                // we don't want to add a sublayer for RhinoObjects
                item.AddSiblingLayer();
            }
            else
            {
                item.AddSubLayer();
            }

            item.Expanded = true;
            m_tree.ReloadItem(item);
        }

        /// <summary>
        /// Queues every selected node on DeleteComponentCmd, runs the command by script and returns
        /// RunScript's result.
        /// </summary>
        internal bool DeleteSelection()
        {
            foreach (ModelComponent item in m_tree.SelectedItems)
            {
                DeleteComponentCmd.ToDelete.Add(item);
            }

            return RhinoApp.RunScript("-_" + DeleteComponentCmd.Instance.EnglishName, false);
        }

        /// <summary>
        /// Handles key releases while no cell is being edited. Plus and Minus expand or collapse
        /// the selection. Delete with no modifiers deletes through m_deleteCmd, which keeps that
        /// command's selection checks. Other keys, except those in s_skipKeys, are mapped to a
        /// Rhino macro: a plain key whose code lies strictly between 1 and 26 is looked up as a
        /// command alias, any other combination as a shortcut key, and a non-empty macro is run
        /// with echo.
        /// </summary>
        void KeyPressed(object s, KeyEventArgs e)
        {
            if (m_tree.IsEditing)
            {
                return;
            }

            if (e.Key == Keys.Plus || e.Key == Keys.Minus)
            {
                ExpandItems(e.Key == Keys.Plus);
                return;
            }

            // Delete with no modifiers and no selected row does nothing; Delete with a modifier
            // goes through the macro lookup below.
            if (e.Modifiers == Keys.None && e.Key == Keys.Delete)
            {
                if (m_tree.SelectedItem != null)
                {
                    m_deleteCmd.Execute(null);
                    return;
                }
            }
            else
            {
                foreach (var key in s_skipKeys)
                {
                    if (e.Key == key)
                    {
                        return;
                    }
                }

                string macro = "";

                // Letter alone, could be a macro
                if (e.Modifiers == Keys.None && (int)e.Key > 1 && (int)e.Key < 26)
                {
                    macro = CommandAliasList.GetMacro(e.Key.ToString());
                }
                else
                {
                    ShortcutKey parsed;
                    if (KeyCodeToRhinoKey(e.Key, e.Modifiers, out parsed))
                    {
                        macro = ShortcutKeySettings.GetMacro(parsed);
                    }
                }

                if (!string.IsNullOrEmpty(macro))
                {
                    RhinoApp.RunScript(macro, true);
                }
            }
        }

        /*
         * Transform an Eto.Key to a Rhino shortcut key
         */
        public static bool KeyCodeToRhinoKey(Keys keyCode, Keys modifiers, out ShortcutKey parsed)
        {
            // Builds the enum name by prefixing modifiers to the key name: Ctrl first, then Alt,
            // then Shift, so each later prefix ends up in front. Ctrl+Shift+F gives "ShiftCtrlF",
            // and Ctrl+Alt+Shift+F gives "ShiftAltCtrlF". Returns false when no ShortcutKey has
            // that name.
            string pressedString = keyCode.ToString();
            if (modifiers.HasFlag(Keys.Control))
            {
                pressedString = "Ctrl" + pressedString;
            }
            if (modifiers.HasFlag(Keys.Alt))
            {
                pressedString = "Alt" + pressedString;
            }
            if (modifiers.HasFlag(Keys.Shift))
            {
                pressedString = "Shift" + pressedString;
            }
            return Enum.TryParse(pressedString, out parsed);
        }

        #region IPanel interface

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        #endregion

        /// <summary>
        /// Unregisters the document's panel, so later events for that serial number are ignored.
        /// </summary>
        internal static void OnCloseDocument(RhinoDoc document)
        {
            ModelOutlinerPanel panel;
            if (s_instances.TryGetValue(document.RuntimeSerialNumber, out panel))
            {
                s_instances.Remove(document.RuntimeSerialNumber);
            }
        }

        /// <summary>
        /// Returns the visible row index of item, counting rows in display order and descending
        /// only into expanded nodes. Example: roots A (expanded, with children a1 and a2) and B
        /// give the rows A=0, a1=1, a2=2 and B=3.
        /// </summary>
        public int GetRowForItem(ModelComponent item)
        {
            int rowIdx = -1;

            foreach (ModelComponent root in m_collection)
            {
                rowIdx++;
                if (root.Equals(item))
                {
                    return rowIdx;
                }

                if (root.Expanded)
                {
                    if (GetRowForItemRecursive(root, item, ref rowIdx))
                    {
                        return rowIdx;
                    }
                }
            }
            return rowIdx;
        }

        /// <summary>
        /// Uses the same row counting as GetRowForItem for many items at once. Each found item is
        /// removed from the caller's set, and counting stops once the set is empty, so the set is
        /// consumed.
        /// </summary>
        public List<int> GetRowsForItems(HashSet<ModelComponent> items)
        {
            List<int> rows = new List<int>();

            int rowIdx = -1;

            foreach (ModelComponent root in m_collection)
            {
                rowIdx++;

                if (items.Contains(root))
                {
                    rows.Add(rowIdx);
                    items.Remove(root);
                }

                if (items.Count == 0)
                {
                    break;
                }

                if (root.Expanded)
                {
                    GetRowForItemsRecursive(root, items, rows, ref rowIdx);
                }
            }
            return rows;
        }

        /// <summary>
        /// Advances rowIdx for each child in order and records the rows of matches, returning as
        /// soon as no items remain; children of collapsed nodes are not counted.
        /// </summary>
        void GetRowForItemsRecursive(ModelComponent curr, HashSet<ModelComponent> items, List<int> indices, ref int rowIdx)
        {
            foreach (ModelComponent c in curr.Children)
            {
                rowIdx++;

                if (items.Contains(c))
                {
                    indices.Add(rowIdx);
                    items.Remove(c);
                }

                if (items.Count == 0)
                {
                    return;
                }

                if (c.Expanded && c.Count > 0)
                {
                    GetRowForItemsRecursive(c, items, indices, ref rowIdx);
                }
            }
        }

        /// <summary>
        /// Depth-first search under item. On a match, rowIdx keeps the matching row, so the caller
        /// can return it directly.
        /// </summary>
        bool GetRowForItemRecursive(ModelComponent item, ModelComponent toFind, ref int rowIdx)
        {
            foreach (ModelComponent c in item.Children)
            {
                rowIdx++;

                if (c.Equals(toFind))
                {
                    return true;
                }

                if (c.Expanded && c.Count > 0)
                {
                    bool found = GetRowForItemRecursive(c, toFind, ref rowIdx);

                    if (found)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes two entries per layer node, Id to expanded state and Id + "_sortIdx" to SortIdx;
        /// these are the keys ReadTreeState reads back.
        /// </summary>
        public void WriteTreeState(ArchivableDictionary archive)
        {
            Func<ModelComponent, object> visitLayerFunc = (ModelComponent item) =>
            {
                archive.Set(item.Id.ToString(), item.Expanded);
                archive.Set(item.Id.ToString() + "_sortIdx", item.SortIdx);
                return null;
            };

            using (var visitor = new ModelComponent.Visitor())
            {
                visitor.VisitLayer = visitLayerFunc;
                visitor.VisitCollection(m_collection);
            }
        }

        /// <summary>
        /// Restores expanded state and sort order from PersistencyData. Each layer gets its stored
        /// expansion, collapsed by default, and its sort index, int.MaxValue by default, and its
        /// parent re-sorts its children. The callback returns the item only when a sort index was
        /// stored, and the shared data is cleared when the visitor reports any such layer, so a
        /// later panel does not apply it again. Root entries are then sorted by ascending SortIdx,
        /// so roots without a stored index come after all the others.
        /// </summary>
        public void ReadTreeState()
        {
            Func<ModelComponent, object> visitLayerFunc = (ModelComponent item) =>
            {
                string id = item.Id.ToString();
                item.Expanded = PersistencyData.GetBool(id, false);

                int sortIdx = PersistencyData.GetInteger(id + "_sortIdx", int.MaxValue);
                item.SortIdx = sortIdx;
                (item.Parent as ModelComponent)?.SortChildren();
                if (sortIdx == int.MaxValue)
                {
                    return null;
                }

                return item;
            };

            using (var visitor = new ModelComponent.Visitor())
            {
                visitor.VisitLayer = visitLayerFunc;
                visitor.VisitCollection(m_collection);

                if (visitor.VisitedLayers.Count > 0)
                {
                    PersistencyData.Clear();
                }
            }

            // Items that are not in the cache will be presented at the beginning, they need to be sorted
            m_collection.Sort((ITreeGridItem a, ITreeGridItem b) =>
            {
                ModelComponent comp1 = a as ModelComponent;
                ModelComponent comp2 = b as ModelComponent;
                return comp1.SortIdx.CompareTo(comp2.SortIdx);
            });

            m_tree.ReloadData();
        }

        /// <summary>
        /// Copies the shared column visibility map into the given archive; the keys are the column
        /// keys used in InitializeComponent.
        /// </summary>
        public void WriteColumnViz(ArchivableDictionary dict)
        {
            foreach (var kvp in s_columnViz)
            {
                dict.Set(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Replaces the shared map with the archive's contents, reading each value as a bool with
        /// false as default. Columns read this map only when a panel is built, so this must run
        /// before construction to take effect.
        /// </summary>
        public static void ReadColumnViz(ArchivableDictionary dict)
        {
            s_columnViz = new Dictionary<string, bool>();

            foreach (var kvp in dict)
            {
                s_columnViz[kvp.Key] = dict.GetBool(kvp.Key, false);
            }
        }

        public void SelectAllItems()
        {
            m_tree.SelectAll();
        }

        /// <summary>
        /// Inverts the selection over visible rows. Selected ids are saved and the selection
        /// cleared, then nodes are walked in display order: the children of an expanded node are
        /// inserted directly after it in the linked list, which yields a pre-order walk. Every node
        /// not previously selected adds its row number. Example: rows A, a1, a2, B with a1 selected
        /// give rows 0, 2 and 3.
        /// </summary>
        public void InvertSelection()
        {
            // Save selected ids
            HashSet<Guid> selectedIds = new HashSet<Guid>();
            foreach (object item in m_tree.SelectedItems)
            {
                ModelComponent comp = item as ModelComponent;
                if (comp != null)
                {
                    selectedIds.Add(comp.Id);
                }
            }
            // Start from scratch
            m_tree.UnselectAll();

            LinkedList<ModelComponent> bfs = new LinkedList<ModelComponent>();
            foreach (ModelComponent root in m_collection)
            {
                bfs.AddLast(root);
            }

            List<int> invert = new List<int>();
            int nextRowToSelect = 0;

            while (bfs.Count > 0)
            {
                LinkedListNode<ModelComponent> node = bfs.First;
                ModelComponent item = node.Value;

                // Expand it, so we can select nested items
                if (item.Expanded)
                {
                    foreach (ModelComponent c in item.Children)
                    {
                        node = bfs.AddAfter(node, c);
                    }
                }

                if (!selectedIds.Contains(item.Id))
                {
                    invert.Add(nextRowToSelect);
                }

                bfs.RemoveFirst();
                nextRowToSelect++;
            }

            m_tree.SelectedRows = invert;
        }

        TreeGridView m_tree;
        DynamicLayout m_mainLayout;

        const int ColumnWidth = 32;

        /// <summary>
        /// Column used for in-place renaming; CellClick ignores clicks on it, and its editability
        /// is switched off and back on around double-clicks.
        /// </summary>
        GridColumn m_nameColumn;

        GridColumn m_currentColumn;
        GridColumn m_visibleColumn;
        GridColumn m_lockedColumn;
        GridColumn m_colorColumn;
        GridColumn m_lineTypeColumn;
        GridColumn m_printColorColumn;
        GridColumn m_printWidthColumn;

        StackLayout m_topBar;

        ContextMenu m_contextMenu;
        ContextMenu m_columnFilterMenu;



        MenuCommand m_setCurrentCmd;
        MenuCommand m_setOnCmd;
        MenuCommand m_setOffCmd;
        MenuCommand m_lockCmd;
        MenuCommand m_unlockCmd;
        MenuCommand m_colorCmd;
        MenuCommand m_colorLayerCmd;
        MenuCommand m_materialCmd;
        MenuCommand m_lineTypeCmd;
        MenuCommand m_lineTypeLayerCmd;
        MenuCommand m_printColorCmd;
        MenuCommand m_printLayerCmd;
        MenuCommand m_printWidthCmd;

        MenuCommand m_addLayerCmd;
        MenuCommand m_addLayerWithObjectsCmd;
        MenuCommand m_addSubLayerCmd;
        MenuCommand m_deleteCmd;
        MenuCommand m_renameLayerCmd;
        MenuCommand m_moveUpCmd;
        MenuCommand m_moveDownCmd;
        MenuCommand m_moveLeftCmd;

        MenuCommand m_locateObjectCmd;
        MenuCommand m_filterColumnsCmd;

        MenuCommand m_selectObjectsCmd;
        MenuCommand m_selectSublayerObjectsCmd;
        MenuCommand m_setObjectsLayerCmd;
        MenuCommand m_copyObjectsToLayerCmd;

        MenuCommand m_selectAllItemsCmd;
        MenuCommand m_invertSelectionCmd;

        MenuCommand m_collapseSublayerCmd;
        MenuCommand m_expandSublayerCmd;

        /// <summary>
        /// Builds every menu command with the selection it requires. MenuCommand takes these flags
        /// and the extra checks into account in CanExecute, which the SelectionChanged handler
        /// calls to enable buttons and menu items. Commands whose lambda takes a ModelComponent
        /// guard against null before using it.
        /// </summary>
        void InitCommands()
        {
            MenuCommand.SelectionRequired none = MenuCommand.SelectionRequired.None;
            MenuCommand.SelectionRequired single = MenuCommand.SelectionRequired.Single;
            MenuCommand.SelectionRequired multiple = MenuCommand.SelectionRequired.Multiple;
            MenuCommand.SelectionRequired any = MenuCommand.SelectionRequired.Any;

            m_setCurrentCmd = new MenuCommand(m_tree, (ModelComponent comp) => { comp?.SetCurrent(m_tree); }, single);
            m_setOnCmd = new MenuCommand(m_tree, () => { SetVisibility(true); }, single | multiple);
            m_setOffCmd = new MenuCommand(m_tree, () => { SetVisibility(false); }, single | multiple);
            // The current layer can't be turned off
            m_setOffCmd.SetAdditionalExecCheck((ModelComponent comp) => comp?.IsCurrent != true);
            m_lockCmd = new MenuCommand(m_tree, () => { SetLockState(true); }, single | multiple);
            // The current layer can't be locked
            m_lockCmd.SetAdditionalExecCheck((ModelComponent comp) => comp?.IsCurrent != true);
            m_unlockCmd = new MenuCommand(m_tree, () => { SetLockState(false); }, single | multiple);
            m_colorCmd = new MenuCommand(m_tree, () => { ChangeColor(); }, single | multiple);
            m_colorLayerCmd = new MenuCommand(m_tree, () => { SetColorFromLayer(); }, single | multiple);
            // Setting a source from layer is refused when the checked row is a layer.
            m_colorLayerCmd.SetAdditionalExecCheck((ModelComponent comp) => comp?.IsLayer != true);
            m_materialCmd = new MenuCommand(m_tree, (ModelComponent comp) => { comp?.ChangeMaterial(m_tree); }, single | multiple);
            m_lineTypeCmd = new MenuCommand(m_tree, () => { ChangeLineType(); }, single | multiple);
            m_lineTypeLayerCmd = new MenuCommand(m_tree, () => { SetLineTypeFromLayer(); }, single | multiple);
            m_lineTypeLayerCmd.SetAdditionalExecCheck((ModelComponent comp) => comp?.IsLayer != true);
            m_printColorCmd = new MenuCommand(m_tree, () => { ChangePrintColor(); }, single | multiple);
            m_printLayerCmd = new MenuCommand(m_tree, () => { SetPrintColorFromLayer(); }, single | multiple);
            m_printLayerCmd.SetAdditionalExecCheck((ModelComponent comp) => comp?.IsLayer != true);
            m_printWidthCmd = new MenuCommand(m_tree, () => { ChangePrintWidth(); }, single | multiple);

            // Adding a layer allows no selected row or one; with none, AddSiblingLayer falls back
            // to the first root entry.
            m_addLayerCmd = new MenuCommand(m_tree, (ModelComponent comp) => { AddSiblingLayer(comp); }, none | single);
            m_addLayerWithObjectsCmd = new MenuCommand(m_tree, () => { AddLayerWithObjects(); }, any);
            m_addSubLayerCmd = new MenuCommand(m_tree, (ModelComponent comp) => { AddSubLayer(comp); }, single);
            m_deleteCmd = new MenuCommand(m_tree, () => { DeleteSelection(); }, single | multiple);
            m_moveUpCmd = new MenuCommand(m_tree, (ModelComponent comp) => { MoveItem(comp, true); }, single | multiple);
            m_moveDownCmd = new MenuCommand(m_tree, (ModelComponent comp) => { MoveItem(comp, false); }, single | multiple);
            // The component argument is ignored; MoveLeftSelection works on the whole selection.
            m_moveLeftCmd = new MenuCommand(m_tree, (ModelComponent comp) => { MoveLeftSelection(); }, single | multiple);

            m_locateObjectCmd = new MenuCommand(m_tree, () => { LocateObjects(); }, any);
            m_filterColumnsCmd = new MenuCommand(m_tree, () => { ShowColumnFilter(); }, any);

            m_selectObjectsCmd = new MenuCommand(m_tree, (ModelComponent comp) => { comp?.SelectObjects(false, false); }, single | multiple);
            m_selectSublayerObjectsCmd = new MenuCommand(m_tree, (ModelComponent comp) => { comp?.SelectObjects(false, true); }, single | multiple);
            m_setObjectsLayerCmd = new MenuCommand(m_tree, (ModelComponent comp) => { comp?.SetObjectsLayer(); }, single);
            m_copyObjectsToLayerCmd = new MenuCommand(m_tree, (ModelComponent comp) => { comp?.CopyObjectsToLayer(); }, single | multiple);

            // Starts editing column 0, the name column, on the selected row.
            m_renameLayerCmd = new MenuCommand(m_tree, () => { m_tree.BeginEdit(m_tree.SelectedRow, 0); }, single);

            m_selectAllItemsCmd = new MenuCommand(m_tree, () => { SelectAllItems(); }, any);
            m_invertSelectionCmd = new MenuCommand(m_tree, () => { InvertSelection(); }, any);

            // The row is reloaded after its sublayers' expansion changes, so the tree redraws
            // them.
            m_collapseSublayerCmd = new MenuCommand(m_tree, (ModelComponent comp) =>
            {
                comp?.SetExpandedSublayers(false, null);
                m_tree.ReloadItem(comp);
            }, single | multiple);
            m_expandSublayerCmd = new MenuCommand(m_tree, (ModelComponent comp) =>
            {
                comp?.SetExpandedSublayers(true, null);
                m_tree.ReloadItem(comp);
            }, single | multiple);
        }

        /// <summary>
        /// Returns the stored visibility for a column key and adds a new key as visible, so on
        /// first use every column is shown.
        /// </summary>
        bool AcquireColumnViz(string key)
        {
            if (!s_columnViz.ContainsKey(key))
            {
                s_columnViz[key] = true;
            }

            return s_columnViz[key];
        }

        /// <summary>
        /// Builds the tree grid with its eight columns, the command buttons, the context menu, the
        /// column filter menu and the layout. Column visibility comes from AcquireColumnViz with
        /// the same keys later given to ToggleColumnCommand, so toggles and stored state refer to
        /// the same entries. Selection changes re-evaluate CanExecute on each command button and
        /// each top-level context menu item, and items without a command stay enabled. InitCommands
        /// must run before the buttons and menus are built, because they reference the commands.
        /// </summary>
        void InitializeComponent()
        {
            m_tree = new TreeGridView
            {
                RowHeight = 20,
                AllowDrop = true
            };

            ImageTextCell textCell = new ImageTextCell()
            {
                ImageBinding = Binding.Property((ModelComponent c) => c.ObjectTypeImg),
                TextBinding = Binding.Property((ModelComponent c) => c.Name)
            };
            m_nameColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Name"),
                Visible = AcquireColumnViz("name"),
                DataCell = textCell,
                Sortable = true,
                Editable = true
            };
            m_tree.Columns.Add(m_nameColumn);

            m_currentColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Current"),
                Visible = AcquireColumnViz("current"),
                DataCell = new TextBoxCell { Binding = Binding.Property((ModelComponent c) => (c.IsCurrent ? "✓" : "")) },
                AutoSize = true
            };
            m_tree.Columns.Add(m_currentColumn);

            m_visibleColumn = new GridColumn
            {
                HeaderText = I18n.Tr("On"),
                Visible = AcquireColumnViz("on"),
                DataCell = new ImageViewCell { Binding = Binding.Property((ModelComponent c) => c.VisibileImg) },
                Sortable = false,
                AutoSize = true
            };
            m_tree.Columns.Add(m_visibleColumn);

            m_lockedColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Lock"),
                Visible = AcquireColumnViz("lock"),
                DataCell = new ImageViewCell { Binding = Binding.Property((ModelComponent c) => c.LockImg) },
                Sortable = false,
                AutoSize = true
            };
            m_tree.Columns.Add(m_lockedColumn);

            m_colorColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Color"),
                Visible = AcquireColumnViz("color"),
                DataCell = new ImageViewCell { Binding = Binding.Property((ModelComponent c) => c.ColorIcon) },
                Sortable = false,
                AutoSize = true
            };
            m_tree.Columns.Add(m_colorColumn);

            m_lineTypeColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Linetype"),
                Visible = AcquireColumnViz("linetype"),
                DataCell = new TextBoxCell { Binding = Binding.Property((ModelComponent c) => c.LineTypeName) },
                Sortable = false,
                AutoSize = true
            };
            m_tree.Columns.Add(m_lineTypeColumn);

            m_printColorColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Print color"),
                Visible = AcquireColumnViz("print-color"),
                DataCell = new ImageViewCell { Binding = Binding.Property((ModelComponent c) => c.PrintColorIcon) },
                Sortable = false,
                AutoSize = true
            };
            m_tree.Columns.Add(m_printColorColumn);

            m_printWidthColumn = new GridColumn
            {
                HeaderText = I18n.Tr("Print width"),
                Visible = AcquireColumnViz("print-width"),
                DataCell = new TextBoxCell { Binding = Binding.Property((ModelComponent c) => c.SerializedPrintWidth) },
                Sortable = false,
                AutoSize = true
            };
            m_tree.Columns.Add(m_printWidthColumn);

            m_tree.SelectionChanged += (object s, EventArgs e) =>
            {
                foreach (var w in m_topBar.Items)
                {
                    var b = w.Control as OutlinerCommandButton;
                    if (b == null)
                    {
                        continue;
                    }

                    b.Enabled = b.Command.CanExecute(null);
                }

                foreach (var item in m_contextMenu.Items)
                {
                    ButtonMenuItem mi = item as ButtonMenuItem;
                    if (mi == null)
                    {
                        continue;
                    }

                    mi.Enabled = mi.Command?.CanExecute(null) ?? true;
                }
            };

            InitCommands();

            string addLayerMsg = I18n.Tr("New Layer");
            string addSubLayerMsg = I18n.Tr("New Sublayer");
            string deleteMsg = I18n.Tr("Delete");

            m_topBar = new StackLayout
            {
                Orientation = Orientation.Horizontal
            };
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.NewLayerIcon,
                Width = 23,
                Command = m_addLayerCmd,
                ToolTip = addLayerMsg
            });
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.NewSubLayerIcon,
                Width = 23,
                Command = m_addSubLayerCmd,
                ToolTip = addSubLayerMsg
            });
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.BinIcon,
                Width = 23,
                Command = m_deleteCmd,
                ToolTip = deleteMsg
            });
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.NewLayerFromObjectsIcon,
                Width = 23,
                Height = 23,
                Command = m_addLayerWithObjectsCmd,
                ToolTip = I18n.Tr("New Layer with selected objects")
            });
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.UpArrowIcon,
                Width = 23,
                Command = m_moveUpCmd,
                ToolTip = I18n.Tr("Shift up")
            });
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.DownArrow,
                Width = 23,
                Command = m_moveDownCmd,
                ToolTip = I18n.Tr("Shift down")
            });
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.LeftArrowIcon,
                Width = 23,
                Command = m_moveLeftCmd,
                ToolTip = I18n.Tr("Move one level up")
            });
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.ColumnFilterIcon,
                Width = 23,
                Command = m_filterColumnsCmd,
                Height = 23,
                ToolTip = I18n.Tr("Filter columns")
            });
            m_topBar.Items.Add(new OutlinerCommandButton
            {
                Image = Resources.LocateIcon,
                Width = 23,
                Command = m_locateObjectCmd,
                Height = 23,
                ToolTip = I18n.Tr("Locate objects")
            });


            m_contextMenu = new ContextMenu();
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Set Current"), Command = m_setCurrentCmd });
            m_contextMenu.Items.AddSeparator();
            m_contextMenu.Items.Add(new ButtonMenuItem
            {
                Text = I18n.Tr("Set properties"),
                Items =
                {new ButtonMenuItem{Text = I18n.Tr("On"), Command = m_setOnCmd},
                new ButtonMenuItem{Text = I18n.Tr("Off"), Command = m_setOffCmd},
                new SeparatorMenuItem(),
                new ButtonMenuItem{Text = I18n.Tr("Lock"), Command = m_lockCmd},
                new ButtonMenuItem{Text = I18n.Tr("Unlock"), Command = m_unlockCmd},
                new SeparatorMenuItem(),
                new ButtonMenuItem{Text = I18n.Tr("Color") + "...", Command = m_colorCmd},
                new ButtonMenuItem{Text = I18n.Tr("Set color from layer"), Command = m_colorLayerCmd},
                new ButtonMenuItem{Text = I18n.Tr("Material") + "...", Command = m_materialCmd},
                new SeparatorMenuItem(),
                new ButtonMenuItem{Text = I18n.Tr("Linetype") + "...", Command = m_lineTypeCmd},
                new ButtonMenuItem{Text = I18n.Tr("Set line type from layer"), Command = m_lineTypeLayerCmd},
                new ButtonMenuItem{Text = I18n.Tr("Print Color") + "...", Command = m_printColorCmd},
                new ButtonMenuItem{Text = I18n.Tr("Set print color from layer"), Command = m_printLayerCmd},
                new ButtonMenuItem{Text = I18n.Tr("Print width") + "...", Command = m_printWidthCmd}
                }
            });
            m_contextMenu.Items.AddSeparator();
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = addLayerMsg, Command = m_addLayerCmd });
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = addSubLayerMsg, Command = m_addSubLayerCmd });
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Rename"), Command = m_renameLayerCmd });
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = deleteMsg, Command = m_deleteCmd });
            m_contextMenu.Items.AddSeparator();
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Select All"), Command = m_selectAllItemsCmd });
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Invert Selection"), Command = m_invertSelectionCmd });
            m_contextMenu.Items.AddSeparator();
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Select Objects"), Command = m_selectObjectsCmd });
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Select Sublayer Objects"), Command = m_selectSublayerObjectsCmd });
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Change Objects Layer"), Command = m_setObjectsLayerCmd });
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Copy Objects to Layer"), Command = m_copyObjectsToLayerCmd });
            m_contextMenu.Items.AddSeparator();
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Collapse Sublayers"), Command = m_collapseSublayerCmd });
            m_contextMenu.Items.Add(new ButtonMenuItem { Text = I18n.Tr("Expand Sublayers"), Command = m_expandSublayerCmd });

            m_tree.ContextMenu = m_contextMenu;

            m_columnFilterMenu = new ContextMenu();
            m_columnFilterMenu.Items.Add(new ToggleColumnCommand(m_tree, m_currentColumn, "current") { Checked = m_currentColumn.Visible, Text = I18n.Tr("Current") });
            m_columnFilterMenu.Items.Add(new ToggleColumnCommand(m_tree, m_visibleColumn, "on") { Checked = m_visibleColumn.Visible, Text = I18n.Tr("Visibility") });
            m_columnFilterMenu.Items.Add(new ToggleColumnCommand(m_tree, m_lockedColumn, "lock") { Checked = m_lockedColumn.Visible, Text = I18n.Tr("Lock state") });
            m_columnFilterMenu.Items.Add(new ToggleColumnCommand(m_tree, m_colorColumn, "color") { Checked = m_colorColumn.Visible, Text = I18n.Tr("Color") });
            m_columnFilterMenu.Items.Add(new ToggleColumnCommand(m_tree, m_lineTypeColumn, "linetype") { Checked = m_lineTypeColumn.Visible, Text = I18n.Tr("Linetype") });
            m_columnFilterMenu.Items.Add(new ToggleColumnCommand(m_tree, m_printColorColumn, "print-color") { Checked = m_printColorColumn.Visible, Text = I18n.Tr("Print color") });
            m_columnFilterMenu.Items.Add(new ToggleColumnCommand(m_tree, m_printWidthColumn, "print-width") { Checked = m_printWidthColumn.Visible, Text = I18n.Tr("Print width") });

            m_mainLayout = new DynamicLayout
            {
                Padding = 3,
                Spacing = new Eto.Drawing.Size(3, 3)
            };

            m_mainLayout.AddSeparateRow(m_topBar);
            m_mainLayout.AddSeparateRow(m_tree);
        }

        /// <summary>
        /// Opens the same menu that a right click on a column header shows.
        /// </summary>
        public void ShowColumnFilter()
        {
            m_columnFilterMenu.Show();
        }
    }
}
