/*
 * Deletes the model components queued in the static ToDelete list, but first runs three checks
 * over the whole queue. It cancels if any component is locked or sits in a locked layer, and it
 * asks for confirmation when any queued layer still has sublayers or objects. Once confirmed,
 * DeleteHierarchy walks each component's tree depth first with an explicit stack. It removes
 * leaves from the Rhino document before their parents and detaches each removed node from its
 * parent component. Callers fill ToDelete before the command runs, and every return past the
 * empty-queue check clears it, so a cancelled run leaves nothing queued for the next.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;
using System;
using System.Collections.Generic;
				
namespace GaltaLio
{
    /// <summary>
    /// Delete all selected components
    /// </summary>
    [CommandStyle(Style.Hidden)]
    public class DeleteComponentCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Shared queue that callers fill before running the command. It is static, so it does not
        /// depend on which instance runs, and SafeRun empties it whether it finishes or cancels.
        /// </summary>
        public static List<ModelComponent> ToDelete = new List<ModelComponent>();

        public DeleteComponentCmd()
        {
            // Each construction overwrites Instance with the newest object.
            Instance = this;
        }

        ///<summary>
        ///The only instance of the DeleteComponentCmd command.
        ///</summary>
        public static DeleteComponentCmd Instance
        {
            get;
            private set;
        }

        public override string EnglishName
        {
            get { return "B_DeleteComponent"; }
        }

        protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
        {
            // With nothing queued the command returns without any prompt or message.
            if (ToDelete.Count <= 0)
                return Rhino.Commands.Result.Nothing;

            bool isLocked = false;
            // The loop breaks at the first locked component so that isLocked stays true; without
            // the break, a later unlocked component would reset it to false.
            foreach (ModelComponent comp in ToDelete)
            {
                isLocked = comp.IsLocked;
                if (isLocked)
                    break;
            }

            if (isLocked)
            {
                //Can't delete locked elements
                string msg = I18n.Tr("Impossible to delete a locked component");
                MessageBox.Show(msg, MessageBoxType.Error);
                ToDelete.Clear();
                return Rhino.Commands.Result.Cancel;
            }
            bool inLockedLayer = false;
            // Same break pattern as the lock check: the first component found in a locked layer
            // stops the scan with the flag still set.
            foreach (ModelComponent comp in ToDelete)
            {
                inLockedLayer = IsInLockedLayer(doc, comp);
                if (inLockedLayer)
                    break;
            }
            if (inLockedLayer)
            {
                //Can't delete locked elements
                string msg = I18n.Tr("Impossible to delete objects in locked layers");
                MessageBox.Show(msg, MessageBoxType.Error);
                ToDelete.Clear();
                return Rhino.Commands.Result.Cancel;
            }

            //Ask for confirmation if part of it isn't empty
            bool allEmpty = true;
            // allEmpty starts true and the &= makes it false at the first non-empty layer. Null
            // and non-layer components count as empty, so a queue of plain objects is deleted
            // without a question.
            foreach (ModelComponent comp in ToDelete)
            {
                allEmpty &= IsEmptyLayer(doc, comp);
                if (!allEmpty)
                    break;
            }
            if (!allEmpty)
            {
                string msg = I18n.Tr("Are you sure you want to delete the selected item and ALL their children?");
                DialogResult answer = MessageBox.Show(msg, MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default);
                if (answer != DialogResult.Yes)
                {
                    ToDelete.Clear();
                    return Rhino.Commands.Result.Cancel;
                }
            }

            //Proceed with hierarchical deletion
            foreach (ModelComponent comp in ToDelete)
            {
                DeleteHierarchy(comp, doc);
            }
            ToDelete.Clear();
            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Returns true for null and non-layer components. A layer counts as empty only if its id
        /// is found in the layer table and it has neither child layers nor objects; a layer id not
        /// found in the table returns false, so the confirmation is still shown.
        /// </summary>
        private bool IsEmptyLayer(RhinoDoc doc, ModelComponent comp)
        {
            if (comp == null || !comp.IsLayer)
                return true;
            bool isEmpty = false;
            // The third argument is the value returned when the id is not in the table, which is
            // what the following comparison tests for.
            int idx = doc.Layers.Find(comp.Id, false, RhinoMath.UnsetIntIndex);
            if (idx != RhinoMath.UnsetIntIndex)
            {
                Layer l = doc.Layers[idx];
                // GetChildren can give null when there are no sublayers, so null is treated as
                // zero children.
                bool hasChildren = (l.GetChildren()?.Length ?? 0) != 0;
                isEmpty = !hasChildren && doc.Objects.FindByLayer(l).Length == 0;
            }
            return isEmpty;
        }

        /// <summary>
        /// For a layer, this reports its parent component's lock flag, and a layer whose Parent is
        /// not a ModelComponent is never reported as locked. For an object, it finds the document
        /// object and returns the IsLocked of the layer at its LayerIndex; an object that is not
        /// found returns false.
        /// </summary>
        private bool IsInLockedLayer(RhinoDoc doc, ModelComponent comp)
        {
            if (comp.IsLayer)
            {
                var parent = comp.Parent as ModelComponent;
                if (parent == null)
                {
                    return false;
                }
                else
                {
                    return parent.IsLocked; //If parent is a layer
                }
            }
            else
            {
                var obj = doc.Objects.Find(comp.Id);
                if (obj == null)
                    return false;

                var layerIndex = obj.Attributes.LayerIndex;
                if (layerIndex != RhinoMath.UnsetIntIndex)
                {
                    var ltable = doc.Layers[layerIndex];
                    return ltable.IsLocked;
                }
                return false;
            }
        }

        /// <summary>
        /// A component that is current is skipped together with all its children. Each stack entry
        /// pairs a component with its parent component, and the root's parent is null, so no
        /// RemoveChild is called for the root itself.
        /// </summary>
        public static void DeleteHierarchy(ModelComponent comp, RhinoDoc doc)
        {
            if (comp.IsCurrent)
                return;
            //While hierarchy isn't processed:
            Stack<Tuple<ModelComponent, ModelComponent>> unprocessedComps = new Stack<Tuple<ModelComponent, ModelComponent>>();
            unprocessedComps.Push(Tuple.Create(comp, (ModelComponent)null));
            List<Guid> unlockedLayers = new List<Guid>();
            // Trace for root R with children A and B. Pop R (Count 2), then push R, A and B. Pop B
            // and delete it, and R.RemoveChild(B) leaves Count 1. Pop A and delete it, leaving
            // Count 0. Pop R and delete it.
            while (unprocessedComps.Count > 0)
            {
                //Step 0 : Search for children
                Tuple<ModelComponent, ModelComponent> comp_ = unprocessedComps.Pop();
                // The parent is pushed back below its children, so it is popped again only after
                // they are removed. Each removal calls RemoveChild, so Count reaches 0 and the
                // parent is then deleted. A child that is missing from the document is still
                // removed from its parent.
                if (comp_.Item1.Count > 0) //Push all children before deleting element
                {
                    unprocessedComps.Push(comp_);
                    foreach (ModelComponent child in comp_.Item1.Children)
                    {
                        unprocessedComps.Push(Tuple.Create(child, comp_.Item1));
                    }
                }
                else //When there's no child, it's time to delete
                {
                    Guid compId = comp_.Item1.Id;
                    if (comp_.Item1.IsLayer)
                    {
                        Layer layer = doc.Layers.FindId(compId);
                        // The layer may already be gone from the document; only detach it from
                        // the tree.
                        if (layer == null)
                        {
                            comp_.Item2?.RemoveChild(comp_.Item1.Id);
                            continue;
                        }
                        // The second argument asks Rhino to delete quietly, without warning
                        // messages.
                        doc.Layers.Delete(comp_.Item1.Id, true);
                    }
                    else
                    {
                        var obj = doc.Objects.FindId(compId);
                        if (obj == null)
                        {
                            comp_.Item2?.RemoveChild(comp_.Item1.Id);
                            continue;
                        }
                        //Make sure the object is visible before deleting it
                        obj.Attributes.Visible = true;
                        // The visibility change is committed to the document before the delete
                        // call.
                        obj.CommitChanges();
                        doc.Objects.Delete(compId, true);
                    }
                    // Detaching after each deletion is what lets the parent's Count reach zero, so
                    // the parent is deleted when it is popped again.
                    comp_.Item2?.RemoveChild(comp_.Item1.Id);
                }
            }
        }

        /// <summary>
        /// Records the id only if the layer was locked before, so a list built by repeated calls
        /// holds just the layers this code actually unlocked.
        /// </summary>
        private static void UnlockLayer(List<Guid> unlockedLayers, Layer layer)
        {
            if (layer.IsLocked)
                unlockedLayers.Add(layer.Id);
            layer.IsLocked = false;
        }
    }
}
