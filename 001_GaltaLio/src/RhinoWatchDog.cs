/*
 * Routes Rhino document, selection and command events to the plugin's panels, conduits and
 * managers through static handlers. Init subscribes those handlers, so it must run before any
 * forwarding happens, and a second call would subscribe each handler again. Object add, delete,
 * replace and attribute events go to the outliner, the modifier conduit and the action-group
 * manager of the event's document, while selection events go to three panels. The end of a
 * command, and a short timer after attribute changes made outside a command, both trigger the
 * outliner's end-of-command refresh.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;

namespace GaltaLio
{
    public static class RhinoWatchDog
    {
        /// <summary>
        /// Created on the first attribute change made outside a command and reused after that;
        /// being static, it is shared by every document.
        /// </summary>
        static Eto.Forms.UITimer m_objChangeTimer = null;

        /// <summary>
        /// OnEndCommand compares CommandEventArgs.CommandId against these two ids; both GUID
        /// strings are parsed once, when the type is loaded.
        /// </summary>
        public static readonly Guid UndoCommandId = Guid.Parse("{8179e01c-8574-42df-8eae-210abf0adcf9}");
        public static readonly Guid RedoCommandId = Guid.Parse("{ef0c2bc3-94da-403e-894d-f36b6ffe7cea}");

        public static void Init()
        {
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
            // Undelete reuses the add handler, so an undeleted object is handled exactly like a
            // new one by the conduit, the outliner and the action groups.
            RhinoDoc.UndeleteRhinoObject += OnObjectAdded;
            RhinoDoc.LayerTableEvent += OnLayerStateChanged;
            RhinoDoc.ModifyObjectAttributes += OnObjectStateChanged;

            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoDoc.CloseDocument += OnCloseDocument;
            RhinoDoc.SelectObjects += OnSelectObjects;
            RhinoDoc.DeselectObjects += OnDeselectObjects;
            RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
            Rhino.Commands.Command.EndCommand += OnEndCommand;
        }

        static void OnObjectStateChanged(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            ModelOutlinerPanel.ObjectStateChanged(sender, e);

            // Changes made inside a running command are picked up by OnEndCommand, so only
            // out-of-command changes need the timer to trigger the same outliner refresh.
            if (!e.Document.IsCommandRunning)
            {
                if (m_objChangeTimer is null)
                {
                    m_objChangeTimer = new UITimer();
                    m_objChangeTimer.Interval = 0.1;    // wait 100 milliseconds
                    m_objChangeTimer.Elapsed += (object snd, EventArgs evt) =>
                    {
                        ModelOutlinerPanel.OnEndCommand(null, null);
                    };
                    m_objChangeTimer.Start();
                }
                else
                {
                    // Calling Stop and then Start restarts the 0.1 second interval, so each change
                    // in a quick burst pushes the refresh back again.
                    m_objChangeTimer.Stop();
                    m_objChangeTimer.Start();
                }
            }

            var conduit = ModifierConduit.Acquire(e.Document);
            conduit.OnObjectStateChanged(e.Document, e.RhinoObject);
        }
        static void OnLayerStateChanged(object sender, LayerTableEventArgs e)
        {
            ModelOutlinerPanel.LayerStateChanged(sender, e);

            var conduit = ModifierConduit.Acquire(e.Document);
            conduit.OnLayerStateChanged(e.Document, e.LayerIndex);
        }

        static void OnEndCommand(object sender, CommandEventArgs e)
        {
            ModelOutlinerPanel.OnEndCommand(sender, e);

            var ags = ActionGroupsManager.Acquire(e.Document);
            // The flag is true exactly when the ending command's id matches UndoCommandId or
            // RedoCommandId, and the same test below gates the texture bitmap regeneration.
            ags.LateApplyActions(e.Document, e.CommandId == UndoCommandId || e.CommandId == RedoCommandId);

            if (e.CommandId == UndoCommandId || e.CommandId == RedoCommandId)
            {
                var textureManager = UndoTextureManager.Acquire();
                textureManager.LateRigenerateBitmap(e.Document);
            }
        }

        static void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            ModifierRenderMeshProvider.Instance.ObjectWasReplaced(e.Document, e.ObjectId);
            ModelOutlinerPanel.ObjectReplaced(sender, e);

            var ags = ActionGroupsManager.Acquire(e.Document);
            // The id is only queued here, and OnEndCommand is the place where LateApplyActions
            // runs.
            ags.EnqueueForLateApplication(e.ObjectId);
        }
        static void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            ModelOutlinerPanel.ObjectDeleted(sender, e);

            // Every lookup in this handler goes through the deleted object's own document, so the
            // conduit, laces, tooling data and action groups all come from that document.
            var conduit = ModifierConduit.Acquire(e.TheObject.Document);
            conduit.OnObjectDeleted(e.TheObject);

            // Callavo specific: Remove laces associated with deleted object.
            var laces_manager = Callavo.LacesManager.AcquireFromDoc(e.TheObject.Document);
            laces_manager?.DeleteObjects(e.ObjectId);

            // when deleted, make sure to remove section lines.
            var toolingData = Callavo.ToolingDrawerData.AcquireFromDoc(e.TheObject.Document);
            toolingData.RemoveSectionLine(e.ObjectId);

            // remove deleted piece in outliner
            var ags = ActionGroupsManager.Acquire(e.TheObject.Document);
            ags.DeleteObject(e.ObjectId);
        }
        static void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            ModifierRenderMeshProvider.Instance.UpdateOwnership(e.TheObject);
            var conduit = ModifierConduit.Acquire(e.TheObject.Document);
            conduit.OnObjectAdded(e.TheObject.Document, e.TheObject);
            ModelOutlinerPanel.ObjectAdded(sender, e);

            var ags = ActionGroupsManager.Acquire(e.TheObject.Document);
            ags.RestoreObject(e.ObjectId);
        }

        static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Destroy runs before Init, so on each open an archive left from an earlier document
            // is dropped before a new one is set up.
            UndoRedoManager.DestroyArchive();
            UndoRedoManager.InitArchive();
        }
        static void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            // Closing only tears down: the undo archive and the remapper cache are cleared, and
            // each listed conduit and panel is told to drop its state for this document.
            Callavo.UndoRedoManager.DestroyArchive();
            RemapperCache.Clear();
            ModifierConduit.CloseDocument(e.Document);
            UvPreviewConduit.CloseDocument(e.Document);
            ActionGroupsPanel.OnCloseDocument(e.Document);
            ModelOutlinerPanel.OnCloseDocument(e.Document);
            ModifiersPanel.OnCloseDocument(e.Document);
            SoftEditPanel.OnCloseDocument(e.Document);
            UvEditorPanel.OnCloseDocument(e.Document);

            // Callavo panels
            UX.DigitalTexturesPanel.OnCloseDocument(e.Document);
            UX.LacesSchemaPanel.OnCloseDocument(e.Document);
            UX.StitchingPanel.OnCloseDocument(e.Document);
        }

        static void OnSelectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            ModifiersPanel.OnObjectSelected(sender, e);
            UvEditorPanel.OnObjectSelected(sender, e);
            SoftEditPanel.OnObjectSelected(sender, e);
        }
        static void OnDeselectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            ModifiersPanel.OnDeselectObjects(sender, e);
            UvEditorPanel.OnObjectDeselected(sender, e);
            SoftEditPanel.OnDeselectObjects(sender, e);
        }
        static void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            ModifiersPanel.OnDeselectAllObjects(sender, e);
            UvEditorPanel.OnDeselectAllObjects(sender, e);
            SoftEditPanel.OnDeselectAllObjects(sender, e);
        }

        public static void OneShotIdle(Action act)
        {
            // The handler starts as null so that the lambda can refer to itself, and it
            // unsubscribes after running act on the first Idle event, so act runs once.
            EventHandler? handler = null;
            handler = (object o, EventArgs e) =>
            {
                act();
                RhinoApp.Idle -= handler;
            };
            RhinoApp.Idle += handler;
        }
    }
}
