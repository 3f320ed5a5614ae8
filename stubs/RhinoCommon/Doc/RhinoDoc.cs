// Stand-in for RhinoCommon (Rhino can't be had here): the in-memory document, its events and undo, written from what the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino
{
    public partial class RhinoDoc : IDisposable
    {
        static uint s_nextSerial = 1;
        static readonly List<RhinoDoc> s_docs = new List<RhinoDoc>();
        static RhinoDoc s_active;

        RhinoDoc()
        {
            RuntimeSerialNumber = s_nextSerial++;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable(this);
            Groups = new GroupTable(this);
            Views = new ViewTable(this);
            Strings = new StringTable(this);
            DimStyles = new DimStyleTable(this);
            Linetypes = new LinetypeTable(this);
            HatchPatterns = new HatchPatternTable(this);
            RenderMaterials = new RenderMaterialTable(this);
            RenderTextures = new RenderTextureTable(this);
            Layers.AddDefault();
            DimStyles.Add(new DimensionStyle { Name = "Default" }, true);
            s_docs.Add(this);
        }

        // ---- creation, lookup and the active document
        public static RhinoDoc ActiveDoc
        {
            get => s_active;
            set
            {
                if (s_active == value) return;
                s_active = value;
                if (value != null) ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(value));
            }
        }
        /// <summary>
        /// Create and CreateHeadless both ignore the template path, so the document starts empty
        /// apart from the default layer and dimension style, unlike RhinoCommon, which builds the
        /// document from the template file.
        /// </summary>
        public static RhinoDoc Create(string modelTemplateFileName) { var d = new RhinoDoc(); NewDocument?.Invoke(null, new DocumentEventArgs(d)); if (s_active == null) ActiveDoc = d; return d; }
        public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc { IsHeadless = true };
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => s_docs.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
        public static RhinoDoc FromId(Guid id) => s_docs.FirstOrDefault(d => d.DocumentId == id);
        public static RhinoDoc[] OpenDocuments() => s_docs.ToArray();
        public static RhinoDoc[] OpenDocuments(bool includeHeadless) => s_docs.Where(d => includeHeadless || !d.IsHeadless).ToArray();

        public uint RuntimeSerialNumber { get; }
        public Guid DocumentId { get; } = Guid.NewGuid();
        public bool IsHeadless { get; private set; }
        public bool IsAvailable => !m_disposed;
        public string Path { get; private set; } // null until saved, as Rhino gives an unsaved document
        public string Name => string.IsNullOrEmpty(Path) ? "" : System.IO.Path.GetFileName(Path);
        public string Title => string.IsNullOrEmpty(Path) ? "Untitled" : System.IO.Path.GetFileNameWithoutExtension(Path);
        public bool Modified { get; set; }
        public bool IsCommandRunning => Command.InCommand();
        public bool IsOpening { get; private set; }
        public bool IsClosing { get; private set; }
        /// <summary>
        /// These are always false here because this stub keeps no mail, lock or read-only state,
        /// whereas RhinoCommon reports them for the open document.
        /// </summary>
        public bool IsSendingMail => false;
        public bool IsLocked => false;
        public bool IsReadOnly => false;
        public string Notes { get; set; } = "";
        public DateTime DateCreated { get; } = DateTime.Now;
        public DateTime DateLastEdited { get; internal set; } = DateTime.Now;

        // ---- tables
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public GroupTable Groups { get; }
        public ViewTable Views { get; }
        public StringTable Strings { get; }
        public DimStyleTable DimStyles { get; }
        public LinetypeTable Linetypes { get; }
        public HatchPatternTable HatchPatterns { get; }
        public RenderMaterialTable RenderMaterials { get; }
        public RenderTextureTable RenderTextures { get; }

        // ---- tolerances and units
        public double ModelAbsoluteTolerance { get; set; } = 0.01;
        public double ModelRelativeTolerance { get; set; } = 0.01;
        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.DefaultAngleTolerance;
        public double ModelAngleToleranceDegrees { get => RhinoMath.ToDegrees(ModelAngleToleranceRadians); set => ModelAngleToleranceRadians = RhinoMath.ToRadians(value); }
        public double PageAbsoluteTolerance { get; set; } = 0.01;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelDistanceDisplayPrecision { get; set; } = 2;
        public int DistanceDisplayPrecision { get; set; } = 2;
        public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            if (scale && ModelUnitSystem != newUnitSystem)
            {
                var xf = Geometry.Transform.Scale(Geometry.Point3d.Origin, RhinoMath.UnitScale(ModelUnitSystem, newUnitSystem));
                foreach (var ro in Objects.ToList()) Objects.Transform(ro, xf, true);
            }
            ModelUnitSystem = newUnitSystem;
        }

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        // ---- events (only those the project subscribes to, plus the document life cycle)
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> PurgeRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;

        internal void OnAdd(RhinoObject ro) { Modified = true; AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(ro)); }
        internal void OnDelete(RhinoObject ro) { Modified = true; DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(ro)); }
        internal void OnUndelete(RhinoObject ro) { Modified = true; UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(ro)); }
        internal void OnPurge(RhinoObject ro) => PurgeRhinoObject?.Invoke(this, new RhinoObjectEventArgs(ro));
        internal void OnReplace(RhinoObject oldObject, RhinoObject newObject) { Modified = true; ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObject, newObject)); }
        internal void OnSelect(RhinoObject[] objects, bool selected)
        {
            var args = new RhinoObjectSelectionEventArgs(this, selected, objects);
            if (selected) SelectObjects?.Invoke(this, args); else DeselectObjects?.Invoke(this, args);
        }
        internal void OnDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
        internal void OnModifyAttributes(RhinoObject ro, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            Modified = true;
            ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, ro, oldAttributes, newAttributes));
        }
        internal void OnLayerEvent(LayerTableEventType type, int index, Layer oldState, Layer newState)
        {
            Modified = true;
            LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, type, index, oldState, newState));
        }

        // ---- undo: records hold the object table changes and the custom undo events, and run them backwards
        sealed class UndoRecord
        {
            public uint SerialNumber; public string Description; public bool CreatedByRedo;
            public readonly List<Action<bool>> Actions = new List<Action<bool>>();
        }
        uint m_nextUndoSerial = 1;
        UndoRecord m_openRecord;
        int m_openDepth;
        bool m_inUndo, m_inRedo;
        readonly List<UndoRecord> m_undoStack = new List<UndoRecord>();
        readonly List<UndoRecord> m_redoStack = new List<UndoRecord>();

        public bool UndoRecordingEnabled { get; set; } = true;
        public bool UndoRecordingIsActive => m_openRecord != null;
        public bool UndoActive => m_inUndo;
        public bool RedoActive => m_inRedo;
        public int UndoRecordCount => m_undoStack.Count;
        public int RedoRecordCount => m_redoStack.Count;

        public uint BeginUndoRecord(string description)
        {
            if (!UndoRecordingEnabled || m_inUndo || m_inRedo) return 0;
            if (m_openRecord != null) { m_openDepth++; return 0; }
            m_openRecord = new UndoRecord { SerialNumber = m_nextUndoSerial++, Description = description ?? "" };
            m_openDepth = 1;
            return m_openRecord.SerialNumber;
        }
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (m_openRecord == null) return false;
            if (undoRecordSerialNumber == 0) { if (m_openDepth > 1) m_openDepth--; return true; }
            if (undoRecordSerialNumber != m_openRecord.SerialNumber) return false;
            if (m_openRecord.Actions.Count > 0) { m_undoStack.Add(m_openRecord); m_redoStack.Clear(); }
            m_openRecord = null; m_openDepth = 0;
            return true;
        }
        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoHandler) => AddCustomUndoEvent(description, undoHandler, null);
        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoHandler, object tag)
        {
            if (undoHandler == null) return false;
            return RecordUndo(isRedo => undoHandler(this, new CustomUndoEventArgs(this, description, tag, isRedo)));
        }
        public void ClearUndoRecords(bool purgeDeletedObjects) { m_undoStack.Clear(); m_redoStack.Clear(); if (purgeDeletedObjects) Objects.PurgeDeleted(); }
        public void ClearRedoRecords() => m_redoStack.Clear();

        /// <summary>Adds a step to the open record; while an undo or redo runs, the step goes to the opposite record.</summary>
        internal bool RecordUndo(Action<bool> undo)
        {
            if (m_inUndo || m_inRedo) { m_replay?.Actions.Add(undo); return m_replay != null; }
            if (m_openRecord == null) return false;
            m_openRecord.Actions.Add(undo);
            return true;
        }
        UndoRecord m_replay;

        public bool Undo() => Replay(m_undoStack, m_redoStack, false);
        public bool Redo() => Replay(m_redoStack, m_undoStack, true);
        bool Replay(List<UndoRecord> from, List<UndoRecord> to, bool redo)
        {
            if (from.Count == 0 || m_inUndo || m_inRedo || m_openRecord != null) return false;
            var record = from[from.Count - 1]; from.RemoveAt(from.Count - 1);
            m_replay = new UndoRecord { SerialNumber = m_nextUndoSerial++, Description = record.Description, CreatedByRedo = redo };
            if (redo) m_inRedo = true; else m_inUndo = true;
            try { for (int i = record.Actions.Count - 1; i >= 0; i--) record.Actions[i](redo); }
            finally { m_inUndo = m_inRedo = false; }
            if (m_replay.Actions.Count > 0) to.Add(m_replay);
            m_replay = null;
            Views.Redraw();
            return true;
        }

        // ---- files: the stand-in's own format (a BinaryArchiveFile holding the model and each plug-in's document data)
        /// <summary>Set by the plug-in host: the loaded plug-ins whose WriteDocument/ReadDocument a save or open calls.</summary>
        internal static Func<IEnumerable<Rhino.PlugIns.PlugIn>> LoadedPlugIns;

        public bool Save() => !string.IsNullOrEmpty(Path) && SaveAs(Path);
        public bool SaveAs(string file3dmPath) => SaveAs(file3dmPath, 7);
        public bool SaveAs(string file3dmPath, int version) => Write3dmFile(file3dmPath, new FileWriteOptions { FileVersion = version }) && SetPath(file3dmPath);
        bool SetPath(string p) { Path = p; Modified = false; return true; }
        public bool Write3dmFile(string path, FileWriteOptions options)
        {
            options = options ?? new FileWriteOptions();
            BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, path, options.WriteSelectedObjectsOnly));
            bool ok;
            try { ok = DocumentFile.Write(this, path, options); }
            catch (Exception e) { Console.Error.WriteLine("Saving " + path + " failed: " + e.Message); ok = false; }
            EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, path, options.WriteSelectedObjectsOnly));
            return ok;
        }
        /// <summary>Opens a file of the stand-in's format in place of the active document (Rhino keeps one model open); null for other files.</summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            wasAlreadyOpen = false;
            var existing = s_docs.FirstOrDefault(d => !string.IsNullOrEmpty(d.Path) && string.Equals(System.IO.Path.GetFullPath(d.Path), System.IO.Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase));
            if (existing != null) { wasAlreadyOpen = true; return existing; }
            if (!File.Exists(filePath) || File3dm.ReadArchiveVersion(filePath) == 0) return null;
            var old = s_active;
            if (old != null && !old.IsHeadless) old.Dispose();
            var doc = new RhinoDoc { Path = filePath };
            ActiveDoc = doc;
            if (!doc.ReadFile(filePath, false)) { doc.Dispose(); return null; }
            doc.Modified = false;
            return doc;
        }
        public static RhinoDoc OpenHeadless(string filePath)
        {
            var doc = new RhinoDoc { IsHeadless = true };
            if (!doc.ReadFile(filePath, false)) { doc.Dispose(); return null; }
            doc.Path = filePath; return doc;
        }
        public bool Import(string filePath) => ReadFile(filePath, true);
        bool ReadFile(string filePath, bool merge)
        {
            var args = new DocumentOpenEventArgs(this, filePath, merge, false);
            IsOpening = true;
            BeginOpenDocument?.Invoke(this, args);
            bool ok;
            try { ok = DocumentFile.Read(this, filePath, new FileReadOptions { ImportMode = merge, OpenMode = !merge }); }
            catch (Exception e) { Console.Error.WriteLine("Opening " + filePath + " failed: " + e.Message); ok = false; }
            IsOpening = false;
            if (ok) EndOpenDocument?.Invoke(this, args);
            return ok;
        }

        bool m_disposed;
        /// <summary>Closes the document (CloseDocument event) and forgets it.</summary>
        public void Dispose()
        {
            if (m_disposed) return;
            IsClosing = true;
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            m_disposed = true;
            s_docs.Remove(this);
            if (s_active == this) ActiveDoc = s_docs.FirstOrDefault(d => !d.IsHeadless);
        }
        public override string ToString() => Title;
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
        public int DocumentId => (int)DocumentSerialNumber;
    }
    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc) { FileName = fileName; Merge = merge; Reference = reference; }
        public string FileName { get; }
        public bool Merge { get; }
        public bool Reference { get; }
    }
    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc, string fileName, bool exportSelected) : base(doc) { FileName = fileName; ExportSelected = exportSelected; }
        public string FileName { get; }
        public bool ExportSelected { get; }
    }
}

namespace Rhino.Commands
{
    public class CustomUndoEventArgs : EventArgs
    {
        internal CustomUndoEventArgs(RhinoDoc doc, string description, object tag, bool createdByRedo) { Document = doc; ActionDescription = description; Tag = tag; CreatedByRedo = createdByRedo; }
        public RhinoDoc Document { get; }
        public string ActionDescription { get; }
        public object Tag { get; }
        /// <summary>True when the handler runs for a redo.</summary>
        public bool CreatedByRedo { get; }
        /// <summary>
        /// Both are fixed here, with CommandId always empty and UndoSerialNumber always 0, unlike
        /// RhinoCommon, which gives the command and the undo record that the event belongs to.
        /// </summary>
        public Guid CommandId => Guid.Empty;
        public uint UndoSerialNumber => 0;
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject ro) { TheObject = ro; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject?.Id ?? Guid.Empty;
    }
    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject) { Document = doc; OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoDoc Document { get; }
        public Guid ObjectId => NewRhinoObject?.Id ?? OldRhinoObject?.Id ?? Guid.Empty;
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }
    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected, RhinoObject[] objects) { Document = doc; Selected = selected; RhinoObjects = objects; }
        public RhinoDoc Document { get; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
    }
    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject ro, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) { Document = doc; RhinoObject = ro; OldAttributes = oldAttributes; NewAttributes = newAttributes; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }
    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer oldState, Layer newState) { Document = doc; EventType = type; LayerIndex = index; OldState = oldState; NewState = newState; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer OldState { get; }
        public Layer NewState { get; }
    }
}
