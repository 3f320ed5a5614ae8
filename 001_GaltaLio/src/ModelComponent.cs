/*
 * Wraps either a Rhino layer or a document object as a node for an Eto tree grid. Each node holds
 * a snapshot of visibility, lock, color, linetype and print settings, and raises PropertyChanged
 * whenever one of them is set. Layer nodes keep a child list filled by AcquireChild and ordered by
 * SortIdx, and the nested Visitor walks that list recursively. Renames, reparenting, visibility,
 * locking and new layers are written back to the RhinoDoc. Some go through the layer and object
 * tables directly, others through scripted Layer commands that name the layer by its cached full
 * path, so that path has to be refreshed after every rename or reparent.
 */
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Eto.Forms;
using Eto.Drawing;
using Rhino.Geometry;
using Rhino;
using Callavo;

namespace GaltaLio
{
    /// <summary>
    /// Equality compares the Id together with the layer flag, so a layer node never equals an
    /// object node. The tree-store Count and indexer expose this node's own child list.
    /// </summary>
    public sealed class ModelComponent : ITreeGridItem, ITreeGridStore<ModelComponent>, IEquatable<ModelComponent>, INotifyPropertyChanged
    {
        /// <summary>
        /// Set once by the constructor, true for the layer overload and false for the object
        /// overload, and it picks the layer or object branch in almost every method below.
        /// </summary>
        private bool m_isLayer = false;
        /// <summary>
        /// Used only by CreateNewLayer to pick a color for new layers.
        /// </summary>
        private readonly System.Random m_rand = new System.Random();
        /// <summary>
        /// The layer constructor takes the document as an argument, while the object constructor
        /// reads it from obj.Document.
        /// </summary>
        private Rhino.RhinoDoc m_doc;

        private string m_name;
        /// <summary>
        /// Path of "::"-separated layer names, filled only for layers; objects leave it null.
        /// Scripted commands address the layer by this string, so it is stale until UpdateFullPath
        /// runs.
        /// </summary>
        private string m_fullpath;
        private Guid m_id;
        /// <summary>
        /// Stays int.MaxValue until a parent assigns a position. Objects always keep it, because
        /// the SortIdx setter ignores them, so under the default comparer they sort after every
        /// placed layer child.
        /// </summary>
        private int m_sortIdx = int.MaxValue;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Loaded once by the static constructor and shared by all nodes.
        /// </summary>
        private static readonly Bitmap VisibleIcon;
        private static readonly Bitmap InvisibleIcon;
        private static readonly Bitmap LockedIcon;
        private static readonly Bitmap UnlockedIcon;
        private static readonly Bitmap ParentSourceIcon;
        private static readonly Bitmap LayerSourceIcon;
        private static readonly Bitmap DisplaySourceIcon;

        /// <summary>
        /// Holds both layer and object nodes, and its order is the display order used by MoveChild
        /// and SortChildren.
        /// </summary>
        private List<ModelComponent> m_children = new List<ModelComponent>();

        // editable entries
        private bool m_isVisible = true;
        private bool m_isLocked = false;
        /// <summary>
        /// These fields are a snapshot for display. Their setters only store the value and notify,
        /// and never write back to the document.
        /// </summary>
        private Eto.Drawing.Color m_color = Eto.Drawing.Colors.Black;
        private ObjectColorSource m_colorSource = ObjectColorSource.ColorFromObject;
        /// <summary>
        /// Holds -1 until a constructor copies the real linetype index.
        /// </summary>
        private int m_lineTypeIndex = -1;
        private ObjectLinetypeSource m_lineTypeSource = ObjectLinetypeSource.LinetypeFromObject;
        private Eto.Drawing.Color m_printColor = Eto.Drawing.Colors.Black;
        private ObjectPlotColorSource m_printColorSource = ObjectPlotColorSource.PlotColorFromObject;
        private double m_printWidth = 0.0;
        private ObjectPlotWeightSource m_printWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;

        // not editable
        public const bool PrintText = false;

        // tree
        private bool m_expanded = false;
        /// <summary>
        /// Set through Parent by AcquireChild and cleared by ChangeParent when a layer moves to the
        /// root.
        /// </summary>
        private ITreeGridItem m_parent = null;

        /// <summary>
        /// Color and linetype sources are forced to FromLayer, because a layer owns those values
        /// itself. The print color and print width sources keep their FromObject defaults.
        /// </summary>
        public ModelComponent(Rhino.DocObjects.Layer layer, Rhino.RhinoDoc doc)
        {
            m_isLayer = true;
            m_doc = doc;
            m_id = layer.Id;
            m_name = layer.Name;
            m_fullpath = layer.FullPath;
            // Uses the persistent flags, not the state currently shown in a viewport.
            IsVisible = layer.GetPersistentVisibility();
            IsLocked = layer.GetPersistentLocking();
            // A node counts as current when its layer index matches the document's current layer
            // index. A current node gets no eye or lock icon, and SetVisibility and SetLockState
            // do nothing for it.
            IsCurrent = (doc.Layers.CurrentLayerIndex == layer.Index);
            Color = layer.Color.ToEto();
            ColorSource = ObjectColorSource.ColorFromLayer;
            LineTypeIndex = layer.LinetypeIndex;
            LineTypeSource = ObjectLinetypeSource.LinetypeFromLayer;
            PrintColor = layer.PlotColor.ToEto();
            PrintWidth = layer.PlotWeight;
        }
        static ModelComponent()
        {
            VisibleIcon = Resources.Visibile;
            InvisibleIcon = Resources.Hidden;
            LockedIcon = Resources.LockedIcon;
            UnlockedIcon = Resources.UnlockedIcon;
            ParentSourceIcon = Resources.ParentSourceIcon;
            LayerSourceIcon = Resources.LayerSourceIcon;
            DisplaySourceIcon = Resources.DisplaySourceIcon;
        }

        /// <summary>
        /// Object nodes never get a full path, and IsCurrent stays false for them.
        /// </summary>
        public ModelComponent(Rhino.DocObjects.RhinoObject obj)
        {
            m_isLayer = false;
            m_id = obj.Id;
            // Only a null name falls back to the type name; an empty name is kept as it is.
            m_name = obj.Name ?? CommonUtils.GetObjectTypeName(obj.ObjectType);
            m_doc = obj.Document;
            IsVisible = obj.Attributes.Visible;
            IsLocked = obj.IsLocked;
            Color = obj.Attributes.ObjectColor.ToEto();
            ColorSource = obj.Attributes.ColorSource;
            LineTypeIndex = obj.Attributes.LinetypeIndex;
            LineTypeSource = obj.Attributes.LinetypeSource;
            PrintColor = obj.Attributes.PlotColor.ToEto();
            PrintColorSource = obj.Attributes.PlotColorSource;
            PrintWidth = obj.Attributes.PlotWeight;
            PrintWidthSource = obj.Attributes.PlotWeightSource;
        }

        /// <summary>
        /// Layers.Add() with no arguments adds a layer with default settings and returns its index,
        /// which is then used to fetch the layer and wrap it. The returned node has no parent.
        /// </summary>
        public static ModelComponent Create(RhinoDoc doc)
        {
            var layer = doc.Layers.Add();
            var l = doc.Layers[layer];
            var mc = new ModelComponent(l, doc);
            return mc;
        }

        public Guid Id { get { return m_id; } }
        public string Name
        {
            get { return m_name; }
            set
            {
                // The event fires even when RenameItem refuses the name, so bound cells re-read
                // m_name and show whatever name was actually kept.
                RenameItem(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }

        public int SortIdx
        {
            get { return m_sortIdx; }
            set
            {
                // Only layers store a position; for objects the assignment is silently dropped.
                if (IsLayer)
                {
                    m_sortIdx = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SortIdx)));
                }
            }
        }

        public bool IsLayer { get { return m_isLayer; } }
        /// <summary>
        /// Plain auto-property with no notification, so changing it does not refresh bound cells on
        /// its own.
        /// </summary>
        public bool IsCurrent { get; set; }
        public bool IsVisible
        {
            get { return m_isVisible; }
            set
            {
                m_isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }

        public Eto.Drawing.Image VisibileImg
        {
            get
            {
                // No eye icon is shown for the current item, which matches SetVisibility refusing
                // to change it.
                if (IsCurrent)
                    return null;
                else
                    return IsVisible ? VisibleIcon : InvisibleIcon;
            }
        }

        public Eto.Drawing.Image ObjectTypeImg
        {
            get
            {
                if (IsLayer)
                    return Resources.EmptyIcon;

                // The object is looked up on every read. If it no longer exists, the result is
                // null and the getter falls through to EmptyIcon.
                var obj = m_doc.Objects.Find(m_id);
                if (obj?.ObjectType != null)
                {
                    switch (obj?.ObjectType)
                    {
                        // Types not listed here, for example points, get EmptyIcon.
                        case Rhino.DocObjects.ObjectType.Curve:
                            return Resources.CurveIcon;

                        case Rhino.DocObjects.ObjectType.Annotation:
                            return Resources.AnnotationIcon;

                        case Rhino.DocObjects.ObjectType.Mesh:
                            return Resources.MeshIcon;

                        case Rhino.DocObjects.ObjectType.SubD:
                            return Resources.SubDIcon;

                        case Rhino.DocObjects.ObjectType.Surface:
                        // Surfaces and breps share one icon.
                        case Rhino.DocObjects.ObjectType.Brep:
                            return Resources.SurfaceIcon;
                    }
                }

                return Resources.EmptyIcon;
            }
        }

        public bool IsLocked
        {
            get { return m_isLocked; }
            set
            {
                m_isLocked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLocked)));
            }
        }
        public Eto.Drawing.Image LockImg
        {
            get
            {
                // Same rule as VisibileImg: the current item shows no lock icon.
                if (IsCurrent)
                    return null;
                else
                    return IsLocked ? LockedIcon : UnlockedIcon;
            }
        }

        public Eto.Drawing.Color Color
        {
            get { return m_color; }
            set
            {
                m_color = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
            }
        }
        public ObjectColorSource ColorSource
        {
            get { return m_colorSource; }
            set
            {
                m_colorSource = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorSource)));
            }
        }

        public Eto.Drawing.Image ColorIcon
        {
            get
            {
                // A layer always shows a swatch of its own color, whatever ColorSource says. An
                // object shows a swatch only when it owns its color, and otherwise an icon for the
                // source. Any source not listed, such as ColorFromMaterial, falls back to
                // ParentSourceIcon.
                if (m_isLayer || ColorSource == ObjectColorSource.ColorFromObject)
                    return IconManager.AcquireColorIcon(Color, IconManager.ShapeType.Rect);
                switch (ColorSource)
                {
                    case ObjectColorSource.ColorFromLayer:
                        return LayerSourceIcon;

                    case ObjectColorSource.ColorFromParent:
                        return ParentSourceIcon;
                }
                return ParentSourceIcon;
            }
        }

        public int LineTypeIndex
        {
            get { return m_lineTypeIndex; }
            set
            {
                m_lineTypeIndex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LineTypeIndex)));
            }
        }
        public ObjectLinetypeSource LineTypeSource
        {
            get { return m_lineTypeSource; }
            set
            {
                m_lineTypeSource = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LineTypeSource)));
            }
        }
        public string LineTypeName
        {
            get
            {
                // Layers always resolve their own index. A linetype index that is not found yields
                // an empty string.
                if (m_isLayer)
                    return m_doc.Linetypes.FindIndex(LineTypeIndex)?.Name ?? "";
                switch (LineTypeSource)
                {
                    case ObjectLinetypeSource.LinetypeFromObject:
                        return m_doc.Linetypes.FindIndex(LineTypeIndex)?.Name ?? "";
                    case ObjectLinetypeSource.LinetypeFromLayer:
                        // Inherited linetypes show a bracketed, translated label instead of a
                        // linetype name.
                        return "[" + I18n.Tr("From Layer") + "]";
                    case ObjectLinetypeSource.LinetypeFromParent:
                        return "[" + I18n.Tr("From Parent") + "]";
                }
                return "";
            }
        }

        public Eto.Drawing.Color PrintColor
        {
            get { return m_printColor; }
            set
            {
                m_printColor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintColor)));
            }
        }
        public ObjectPlotColorSource PrintColorSource
        {
            get { return m_printColorSource; }
            set
            {
                m_printColorSource = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintColorSource)));
            }
        }

        public Eto.Drawing.Image PrintColorIcon
        {
            get
            {
                // Same scheme as ColorIcon but with a diamond shape. A print-color source not
                // listed below returns null, so the cell stays empty.
                if (m_isLayer || PrintColorSource == ObjectPlotColorSource.PlotColorFromObject)
                    return IconManager.AcquireColorIcon(PrintColor, IconManager.ShapeType.Diamond);

                switch (PrintColorSource)
                {
                    case ObjectPlotColorSource.PlotColorFromLayer:
                        return LayerSourceIcon;

                    case ObjectPlotColorSource.PlotColorFromParent:
                        return ParentSourceIcon;

                    case ObjectPlotColorSource.PlotColorFromDisplay:
                        return DisplaySourceIcon;
                }

                return null;
            }
        }

        public double PrintWidth
        {
            get { return m_printWidth; }
            set
            {
                m_printWidth = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintWidth)));
            }
        }
        public ObjectPlotWeightSource PrintWidthSource
        {
            get { return m_printWeightSource; }
            set
            {
                m_printWeightSource = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintWidthSource)));
            }
        }
        public string SerializedPrintWidth { get { return CommonUtils.ConvertPlotWidthToName(PrintWidth); } }
        public bool Expanded
        {
            get { return m_expanded; }
            set
            {
                m_expanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Expanded)));
            }
        }
        /// <summary>
        /// Only layers with at least one child can expand; object nodes never do.
        /// </summary>
        public bool Expandable { get { return m_isLayer && m_children.Count != 0; } }
        public ITreeGridItem Parent { get { return m_parent; } set { m_parent = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Parent))); } }

        public int Count => m_children.Count;
        public ModelComponent this[int index] => m_children[index];
        /// <summary>
        /// Returns a copy, so callers such as Visitor can iterate it while the real list changes.
        /// </summary>
        public IEnumerable<ModelComponent> Children { get { return new List<ModelComponent>(m_children); } }

        /// <summary>
        /// Walks up the Parent chain past object nodes and returns the first layer above this node,
        /// never the node itself. It returns null at the root or when a parent is not a
        /// ModelComponent.
        /// </summary>
        public ITreeGridItem GetNearestAncestorLayer()
        {
            var p = m_parent as ModelComponent;
            while(p != null)
            {
                if (p.IsLayer)
                    return p;
                p = p.Parent as ModelComponent;
            }
            return null;
        }

        public bool Equals(ModelComponent other)
        {
            return Id == other.Id && m_isLayer == other.IsLayer;
        }

        /// <summary>
        /// Changes only the cached name, never the document. For layers it then re-reads the full
        /// paths of this layer and of every descendant layer from the document, so call it after
        /// the document change has been applied.
        /// </summary>
        public void SetInternalName(string name)
        {
            m_name = name;
            if(m_isLayer)
            {
                UpdateFullPath();
                using(var visitor = new Visitor())
                {
                    visitor.VisitLayer = (child) => 
                    {
                        child.UpdateFullPath();
                        return null;
                    };

                    // Only VisitLayer is set and LayerFilter stays null, so every descendant layer
                    // is refreshed and object nodes are only recorded.
                    visitor.VisitCollection(m_children); // also updates the children's children
                }
            }
        }

        /// <summary>
        /// Does nothing for objects. If the layer has vanished, the old path is kept.
        /// </summary>
        public void UpdateFullPath()
        {
            if (!m_isLayer) return;
            var layer = m_doc.Layers.FindId(Id);
            if(layer != null)
                m_fullpath = layer.FullPath;
        }

        /// <summary>
        /// Returns true only when the move was applied. A null target means moving a layer to the
        /// root; objects cannot be moved there.
        /// </summary>
        public bool ChangeParent(ModelComponent nuParent)
        {
            if(nuParent == null)
            {
                if(!m_isLayer)
                {
                    Log.Info("Moving an object to root");
                    return false;
                }
                // Looks among the root-level layers, which have no parent Id, for the same name.
                // The last argument is the value returned when nothing is found, so any other
                // index means a name clash.
                int index = m_doc.Layers.Find(System.Guid.Empty, Name, -1);
                if(index != -1)
                {
                    Log.Info("The target layer already contains a sublayer with the same name");
                    return false;
                }
                var layer = m_doc.Layers.FindId(Id);
                if(layer != null)
                    layer.ParentLayerId = System.Guid.Empty;

                // Only the root case detaches the node from its old parent's list. Moves to
                // another parent leave both nodes' child lists and Parent as they are, so the
                // caller has to rebuild the tree.
                var p = m_parent as ModelComponent;
                if (p != null)
                    p.RemoveChild(Id);

                m_parent = null;
                // Refreshes the cached paths; for example "A::B" becomes "B" and its child
                // "A::B::C" becomes "B::C".
                SetInternalName(m_name); // refreshes this and all descendant full paths
                return true;
            }

            // A drop onto the node itself is refused.
            if (Id == nuParent.Id)
                return false; // we do not want to do any self-moving malarkey

            if (m_isLayer)
            {
                if(!nuParent.IsLayer)
                {
                    Log.Info("Moving a layer over an object");
                    return false;
                }
                // Refuses the move when the new parent already has a sublayer with this name.
                int index = m_doc.Layers.Find(nuParent.Id, Name, -1);
                if(index != -1)
                {
                    Log.Info("The target layer already contains a sublayer with the same name");
                    return false;
                }

                var layer = m_doc.Layers.FindId(Id);
                // IsParentOf is true when the target lies below this layer. Moving A onto A::B
                // would make A its own ancestor, so that case is refused, as is a layer that no
                // longer exists.
                if (layer == null || layer.IsParentOf(nuParent.Id))
                {
                    Log.Info("Invalid reparenting of layers");
                    return false; // do not allow nested circular looping of layers or ENONE_DEREF
                }

                layer.ParentLayerId = nuParent.Id;
                SetInternalName(m_name); // refreshes this and all descendant full paths
            }
            else
            {
                // An object takes the target's layer. Dropped onto another object, it moves to
                // that object's layer; for example, an object on "Walls" dropped onto an object on
                // "Doors" ends up on "Doors".
                var rhobj = m_doc.Objects.Find(Id);
                int layerIndex = -1;
                if(nuParent.IsLayer)
                {
                    var layer = m_doc.Layers.FindId(nuParent.Id);
                    layerIndex = layer.Index;
                }
                else // is rhinoObject
                {
                    var obj = m_doc.Objects.Find(nuParent.Id);
                    layerIndex = obj.Attributes.LayerIndex;
                }
                rhobj.Attributes.LayerIndex = layerIndex;
                // Attribute edits reach the document only through CommitChanges.
                rhobj.CommitChanges();
            }

            return true;
        }

        /// <summary>
        /// If a child with the same Id already exists, that existing node is returned and the
        /// argument is discarded. A new child is appended and its SortIdx set to its position, so a
        /// third child gets 2.
        /// </summary>
        public ModelComponent AcquireChild(ModelComponent child)
        {
            var possibleChild = m_children.Find((x) => { return x.Id == child.Id; });
            if(possibleChild != null)
                return possibleChild; // don't allow re-add

            m_children.Add(child);
            child.Parent = this;
            child.SortIdx = m_children.Count - 1;
            return child;
        }

        public void RemoveChild(Guid id)
        {
            // Removes every node with this Id. It does not clear their Parent or renumber the
            // remaining SortIdx values, which leaves gaps, but the relative order still sorts
            // correctly.
            m_children.RemoveAll((child) => { return child.Id == id; });
        }

        public void MoveChild(ModelComponent child, bool moveUp)
        {
            // The check is by reference, so children of any other node are ignored.
            if (child.Parent != this) return;

            int currIdx = m_children.FindIndex((item) => { return item.Id == child.Id; });
            // For example, index 2 moving up targets 1. Index 0 moving up gives -1, and the last
            // index moving down goes past the end; both return unchanged.
            int targIdx = moveUp ? (currIdx - 1) : (currIdx + 1);
            if (targIdx < 0 || targIdx > m_children.Count - 1)
                return;

            // The SortIdx values are swapped as well as the entries, so a later SortChildren with
            // the default comparer keeps this order.
            m_children[currIdx].SortIdx = targIdx;
            m_children[targIdx].SortIdx = currIdx;

            var temp = m_children[targIdx];
            m_children[targIdx] = m_children[currIdx];
            m_children[currIdx] = temp;
        }

        /// <summary>
        /// Without a comparer the children are sorted by ascending SortIdx.
        /// </summary>
        internal void SortChildren(Comparison<ModelComponent> comparer = null)
        {
            if (comparer == null)
            {
                // default comparer
                comparer = (a, b) =>
                {
                    return a.SortIdx.CompareTo(b.SortIdx);
                };
            }
            m_children.Sort(comparer);
        }

        private void RenameItem(string name)
        {
            // An unchanged name does nothing.
            if (name == m_name)
                return;

            // a quote would break out of the quoted script argument
            if (name != null && name.IndexOf('"') >= 0)
                return;

            if (m_isLayer)
            {
                // The second argument of RunScript is echo, so the command is not echoed. The old
                // name is addressed by the cached full path.
                RhinoApp.RunScript("-_Layer _Rename \"" + m_fullpath + "\" \"" + name + "\" _Enter", false);

                // validate
                var lay = m_doc.Layers.FindId(m_id);
                // The document is read back because the script can fail to rename. The cached name
                // and paths change only when the layer really carries the new name.
                if (lay != null && lay.Name == name)
                    SetInternalName(name);
            }
            else
            {
                // rhino objects doesn't set names from the script, so we need to use a separate command
                ObjectPropertiesCmd.ReferenceItem = this;
                var str = "-_" + ObjectPropertiesCmd.Instance.EnglishName + " Name \"" + name + "\" ";
                RhinoApp.RunScript(str, false);
                // The cached name is updated without reading the object back.
                SetInternalName(name);
            }
        }

        /// <summary>
        /// A layer becomes the current layer, while an object becomes the only selected object. The
        /// views are redrawn in both cases.
        /// </summary>
        public void SelectItem()
        {
            if(m_isLayer)
            {
                SetCurrent();
            }
            else
            {
                m_doc.Objects.UnselectAll();
                m_doc.Objects.Select(m_id);
            }
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Selects this object, if it is one, and the direct child objects. Sublayers are included
        /// only when selectSublayers is true. The recursion passes false for deselectFirst, so the
        /// selection is cleared at most once, at the top.
        /// </summary>
        public void SelectObjects(bool deselectFirst = false, bool selectSublayers = false)
        {
            if (deselectFirst)
                m_doc.Objects.UnselectAll();

            if(!m_isLayer)
            {
                m_doc.Objects.Select(Id);
            }

            foreach(var child in m_children)
            {
                if(!child.IsLayer)
                {
                    m_doc.Objects.Select(child.Id);
                }
                else
                {
                    if (selectSublayers)
                        child.SelectObjects(false, true);
                }
            }
        }

        /// <summary>
        /// Moves the currently selected objects onto this layer. The two false arguments leave
        /// lights and grips out.
        /// </summary>
        public void SetObjectsLayer()
        {
            if (!m_isLayer) return;
            var layer = m_doc.Layers.FindId(Id);
            if (layer == null) return;
            var objects = m_doc.Objects.GetSelectedObjects(false, false);
            foreach(var o in objects)
            {
                o.Attributes.LayerIndex = layer.Index;
                o.CommitChanges();
            }
        }

        /// <summary>
        /// Adds a copy of each selected object, with duplicated geometry and attributes, onto this
        /// layer. The originals stay where they are.
        /// </summary>
        public void CopyObjectsToLayer()
        {
            if (!m_isLayer) return;
            var layer = m_doc.Layers.FindId(Id);
            if (layer == null) return;
            var objects = m_doc.Objects.GetSelectedObjects(false, false);
            foreach (var o in objects)
            {
                Rhino.Geometry.GeometryBase geom = o.DuplicateGeometry();
                var attr = o.Attributes.Duplicate();
                attr.LayerIndex = layer.Index;
                m_doc.Objects.Add(geom, attr);
            }
        }

        /// <summary>
        /// Writes only to the document; m_isVisible is not updated here. A current item or a
        /// missing target leaves everything unchanged.
        /// </summary>
        public void SetVisibility(Rhino.RhinoDoc doc, bool targetValue)
        {
            if (IsCurrent)
                return;

            if (m_isLayer)
            {
                var layer = doc.Layers.FindId(Id);
                if (layer == null)
                    return;

                layer.IsVisible = targetValue;
            }
            else
            {
                var obj = doc.Objects.FindId(Id);
                if (obj == null)
                    return;

                obj.Attributes.Visible = targetValue;
                obj.CommitChanges();
            }
        }

        /// <summary>
        /// The current item is skipped. Objects go through Lock or Unlock, whose false argument is
        /// ignoreLayerMode.
        /// </summary>
        public void SetLockState(Rhino.RhinoDoc doc, bool targetState)
        {
            if (IsCurrent)
                return;

            if (m_isLayer)
            {
                var layer = doc.Layers.FindId(Id);
                layer.IsLocked = targetState;
            }
            else
            {
                if (targetState)
                    doc.Objects.Lock(Id, false);
                else
                    doc.Objects.Unlock(Id, false);
            }
        }

        /// <summary>
        /// Makes this layer current by script, then reloads the row if a tree is given. IsCurrent
        /// is not updated here.
        /// </summary>
        public void SetCurrent(TreeGridView tree = null)
        {
            if (!m_isLayer) return;

            Rhino.RhinoApp.RunScript("-_Layer _Current \"" + m_fullpath + "\" _Enter", false);
            tree?.ReloadItem(this);
        }

        /// <summary>
        /// Opens the material browser for the layer at the cached full path and returns the
        /// script's result.
        /// </summary>
        public bool ChangeMaterial(TreeGridView tree = null)
        {
            var str = "-_Layer _Material \"" + m_fullpath + "\" _Browse _Enter";
            bool result = Rhino.RhinoApp.RunScript(str, false);
            tree?.ReloadItem(this);
            return result;
        }

        /// <summary>
        /// Builds the parent's path from the ancestors' names. Under A::B the loop gives "B::" and
        /// then "A::B::", so the new layer becomes "A::B::Layer 01"; at the root the prefix stays
        /// empty.
        /// </summary>
        public bool AddSiblingLayer()
        {
            string targetKey = "";
            var iterator = m_parent;
            while(iterator != null)
            {
                var p = iterator as ModelComponent;
                targetKey = p.Name + "::" + targetKey;

                iterator = iterator.Parent;
            }
            return CreateNewLayer(targetKey);
        }

        /// <summary>
        /// Uses this layer's own full path as the prefix, so the new layer is created one level
        /// below it.
        /// </summary>
        public bool AddSubLayer()
        {
            return CreateNewLayer(m_fullpath + "::");
        }

        /// <summary>
        /// FindByFullPath returns its second argument when nothing matches, so the loop stops at
        /// the first free name. If "Layer 01" and "Layer 02" exist, "Layer 03" is chosen; from 100
        /// on, the D2 format shows three digits.
        /// </summary>
        private bool CreateNewLayer(string pathToParent)
        {
            int counter = 1;
            string targetName = pathToParent + "Layer " + counter.ToString("D2");
            while (m_doc.Layers.FindByFullPath(targetName, int.MaxValue) != (int.MaxValue))
            {
                counter++;
                targetName = pathToParent + "Layer " + counter.ToString("D2");
            }

            // Each RGB component is 0 to 254, because the upper bound of Next is exclusive.
            var str = m_rand.Next(0, 255).ToString() + "," + m_rand.Next(0, 255).ToString() + "," + m_rand.Next(0, 255).ToString();
            // Creates the layer and then sets its color by the same full path, all in one script.
            var cmd = "-_Layer _New " + "\"" + targetName + "\"" + " _Color \"" + targetName + "\"  " + str + " _Enter";
            return RhinoApp.RunScript(cmd, false);
        }

        /// <summary>
        /// Sets the field directly without an event. Recursion passes no tree, so only this node's
        /// direct children are reloaded, although all descendants have their flag set.
        /// </summary>
        public void SetExpandedSublayers(bool expand, TreeGridView tree = null)
        {
            m_expanded = expand;  
            foreach (var child in m_children)
            {
                child.SetExpandedSublayers(expand);
                tree?.ReloadItem(child);
            }
        }

        /// <summary>
        /// Walks nodes depth-first and calls VisitLayer or VisitObject on each one, recording each
        /// callback's result per node. Dispose only drops the callbacks and the filter.
        /// </summary>
        public class Visitor : IDisposable
        {
            private Dictionary<ModelComponent, object> m_visitedLayers = new Dictionary<ModelComponent, object>();
            private Dictionary<ModelComponent, object> m_visitedObjects = new Dictionary<ModelComponent, object>();
            public Func<ModelComponent, object> VisitObject { get; set; } = null;
            public Func<ModelComponent, object> VisitLayer { get; set; } = null;

            /// <summary>
            /// When null, all layers are visited. Otherwise a layer whose Id is not in the set is
            /// skipped together with its whole subtree, while objects are always visited.
            /// </summary>
            public HashSet<Guid> LayerFilter { get; set; } = null;

            /// <summary>
            /// These are read-only wrappers over the live dictionaries, so a later VisitCollection
            /// that clears results empties them too.
            /// </summary>
            public ReadOnlyDictionary<ModelComponent, object> VisitedLayers { get { return new ReadOnlyDictionary<ModelComponent, object>(m_visitedLayers); } }
            public ReadOnlyDictionary<ModelComponent, object> VisitedObjects { get { return new ReadOnlyDictionary<ModelComponent, object>(m_visitedObjects); } }

            public void Dispose()
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }

            public virtual void Dispose(bool disposing)
            {
                VisitObject = null;
                VisitLayer = null;
                LayerFilter = null;
            }

            public void VisitCollection(IEnumerable<ITreeGridItem> collection, bool clearResults = true)
            {
                // Only the top-level call clears results. Recursive calls pass false, so results
                // from the whole tree pile up together.
                if (clearResults)
                {
                    m_visitedLayers.Clear();
                    m_visitedObjects.Clear();
                }

                foreach (var item in collection)
                {
                    var mc = item as ModelComponent;
                    if (mc.IsLayer)
                    {
                        if (LayerFilter == null || LayerFilter.Contains(mc.Id))
                        {
                            var result = VisitLayer?.Invoke(mc);
                            // A result is recorded even when no callback is set, as null, so every
                            // visited node appears in the dictionary.
                            m_visitedLayers[mc] = result;
                            // Recurses into Children, which is a copy, so a callback may change
                            // the real child list during the walk.
                            VisitCollection(mc.Children, clearResults: false);
                        }
                    }
                    else
                    {
                        var result = VisitObject?.Invoke(mc);
                        m_visitedObjects[mc] = result;
                    }
                }
            }
        }
    }
}
