/*
 * A Rhino user-data record that attaches an ordered list of modifiers to a document object, saves
 * them with the object, and replays them to build derived meshes. Get looks up the stack already
 * on an object, while Acquire creates, attaches and commits one when there is none.
 * BuildRenderMesh turns mesh or SubD input into a mesh, runs each active modifier in list order,
 * and rebuilds a SubD when the input was one. BuildRenderMeshesFromObject wraps that for a whole
 * object and transfers UVs around the SubD round trip. Edits are bracketed by BeginEdit and
 * EndEdit, and one Write/Read format serves both file archives and the undo interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;
using Eto.Drawing;
using Point = Eto.Drawing.Point;
using System.Runtime.InteropServices;

namespace GaltaLio
{
    /// <summary>
    /// The fixed Guid is how saved archives identify this user data type, so changing it would stop
    /// existing files from reading their stacks back.
    /// </summary>
    [Guid("E608CAF6-4F1F-4E66-A46A-4E1DC5F03073")]
    public class ModifierStack : UserData, Callavo.IUndoRedo
    {

        //  Constants
        private const double k_UVsTransferDistance = 50;
        /// <summary>
        /// Subdivision level for meshing the rebuilt SubD in BuildRenderMeshesFromObject, whereas
        /// the SubD is meshed at level 2 before modifiers run.
        /// </summary>
        private const int k_subDivisions = 3;
        /// <summary>
        /// This method and the distance of 50 are used for both UV transfers in
        /// BuildRenderMeshesFromObject.
        /// </summary>
        private const TextureUtils.TransferMethod k_transferMethod = TextureUtils.TransferMethod.RayCast;

        /// <summary>
        /// Flag to force usage of limit surface when converting to mesh
        /// </summary>
        public bool ApplyToLimitSrf = false;

        // Panel-specific data.
        private Point m_scrollPosition;
        /// <summary>
        /// Held only for the panel: Write, Duplicate, CopyInto and OnDuplicate never carry it.
        /// </summary>
        public Point ScrollPosition { get => m_scrollPosition; set => m_scrollPosition = value; }

        /// <summary>
        /// List order is application order: each active modifier receives the previous one's
        /// output.
        /// </summary>
        public List<Modifier> Modifiers = new List<Modifier>();

        /// <summary>
        /// Null between edits; a non-null value means BeginEdit has opened a record that EndEdit
        /// has not yet closed.
        /// </summary>
        private UndoRedoManager.Record m_lastUndoRecord = null;

        /// <summary>
        /// Always true, so even an empty stack is saved (as a count of zero).
        /// </summary>
        public override bool ShouldWrite => true;

        public static Type Type => typeof(ModifierStack);

        public static ModifierStack Get(RhinoObject obj)
        {
            // Yields null when the object carries no stack.
            return obj.Attributes.UserData.Find(Type) as ModifierStack;
        }
        public static ModifierStack Acquire(RhinoObject obj)
        {
            var stack = Get(obj);

            if (stack != null)
                return stack;
            
            stack = new ModifierStack();
            
            // Committing stores the changed attributes on the object so the new stack is kept with
            // it.
            obj.Attributes.UserData.Add(stack);
            obj.CommitChanges();

            return stack;
        }

        //  Undo / Redo
        public void BeginEdit()
        {
            // Repeated BeginEdit calls before EndEdit keep the first record, so one record spans
            // the whole edit.
            if (m_lastUndoRecord == null)
                m_lastUndoRecord = UndoRedoManager.CreateRecord(this);
           
        }

        /// <summary>
        /// Must follow BeginEdit, because it stores into the open record without checking it for
        /// null.
        /// </summary>
        public UndoRedoManager.Record EndEdit()
        {
            var record = m_lastUndoRecord;
            
            // Stores into the record with isRedo set, then clears the field so the next BeginEdit
            // opens a new record.
            m_lastUndoRecord.Store(isRedo: true);
            m_lastUndoRecord = null;

            return record;
        }

        /// <summary>
        /// Deep copy: each modifier is duplicated and the limit-surface flag is copied, but the
        /// scroll position is not.
        /// </summary>
        public ModifierStack Duplicate()
        {
            var newStack = new ModifierStack();
            
            for (int i = 0; i < Modifiers.Count; i++)
            {
                newStack.Modifiers.Add(Modifiers[i].Duplicate());
            }

            newStack.ApplyToLimitSrf = ApplyToLimitSrf;

            return newStack;
        }

        /// <summary>
        /// Sync calls this after copying modifiers so every modifier points at its new object.
        /// </summary>
        public void SetOwnerId(Guid newId)
        {
            for (int i = 0; i < Modifiers.Count; i++)
            {
                Modifiers[i].OwnerId = newId;
            }
        }

        public void SetVisibility(bool visibility)
        {
            for (int i = 0; i < Modifiers.Count; i++)
            {
                Modifiers[i].IsActive = visibility;
            }
        }

        /// <summary>
        /// Copies from this stack into the argument, discarding the argument's previous modifiers.
        /// </summary>
        internal void CopyInto(ModifierStack oldStack)
        {
            oldStack.Modifiers.Clear();

            for (int i = 0; i < Modifiers.Count; i++)
            {
                oldStack.Modifiers.Add(Modifiers[i].Duplicate());
            }

            oldStack.ApplyToLimitSrf = ApplyToLimitSrf;
        }

        /// <summary>
        /// Passes a null mapping mesh, so only the input geometry is modified.
        /// </summary>
        public GeometryBase BuildRenderMesh(RhinoDoc doc, GeometryBase input, bool isBaking = false)
        {
            Mesh nul = null;
            return BuildRenderMesh(doc, input, ref nul, isBaking);
        }
        
        public GeometryBase BuildRenderMesh(RhinoDoc doc, GeometryBase input, ref Mesh mappingMesh, bool isBaking)
        {
            // With solving turned off, the input instance is returned unchanged.
            if (!Modifier.SolveImmediately)
                return input;
            Mesh mesh = null;
            ObjectType objType = ObjectType.Mesh;
            if (input is Mesh m)
            {
                mesh = m;
                objType = ObjectType.Mesh;
            }
            else if (input is SubD subD)
            {
                // A SubD is meshed from its limit surface at level 2 when ApplyToLimitSrf is set,
                // otherwise from its control net.
                mesh = this.ApplyToLimitSrf? Mesh.CreateFromSubD(subD, 2) : Mesh.CreateFromSubDControlNet(subD);
                objType = ObjectType.SubD;
            }

            // Any other geometry, for example a Brep, matches neither branch and is returned as
            // given.
            if (mesh == null)
                return input;
            
            for (int i = 0; i < Modifiers.Count; i++)
            {
                // Inactive modifiers are skipped: with A and C active and B inactive, the result
                // is C(A(mesh)).
                if (Modifiers[i].IsActive)
                {
                    mesh = Modifiers[i].Apply(doc, mesh);
                    if (isBaking)
                    {
                        // AfterBake runs right after that modifier's Apply and only when baking;
                        // the mapping mesh gets Apply alone.
                        mesh = Modifiers[i].AfterBake(doc, mesh);
                    }
                    if (mappingMesh != null)
                        mappingMesh = Modifiers[i].Apply(doc, mappingMesh);
                }
            }
            // A SubD input is rebuilt as a SubD without interpolating vertices, with creases taken
            // from doubled mesh edges.
            if(objType == ObjectType.SubD)
                return Rhino.Geometry.SubD.CreateFromMesh(mesh, new SubDCreationOptions { InterpolateMeshVertices = false, InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshDoubleEdge });
            return mesh;
        }

        public Mesh[] BuildRenderMeshesFromObject(RhinoObject rhObj)
        {
            Mesh[] inputMeshes = new Mesh[0];
            bool isSubD = false;
            if (rhObj.Geometry is SubD subDObj)
            {
                isSubD = true;
                

                //  In the Rhino Viewport, the SubD object uses the Control Net, not the limit surface. This is a consistency issue for me, 
                //  so by default I'll pass the Control Net. In this case, I'll pass the limit surface in order
                //  to pass to the limit surface if specified using the user data.
                Mesh meshResult = this.ApplyToLimitSrf? Mesh.CreateFromSubD(subDObj, 2) : Mesh.CreateFromSubDControlNet(subDObj);
                // Before any modifier runs, UVs from the object's mapping mesh are ray-cast onto
                // the fresh SubD mesh.
                Mesh mappingMesh = UvUtils.GetMappingMesh(rhObj, true, false);

                TextureUtils.TransferUvs(mappingMesh, meshResult, k_transferMethod, k_UVsTransferDistance);

                // If meshing fails, inputMeshes stays empty and an empty array is returned.
                if (meshResult != null)
                    inputMeshes = new Mesh[] { meshResult };
            }
            else
                inputMeshes = MeshUtils.GetRenderMeshes(rhObj);

            Mesh[] meshList = new Mesh[inputMeshes.Length];
            for (int i = 0; i < inputMeshes.Length; i++)
            {
                var input = inputMeshes[i];
                var mesh = input;

                // A null result ends the loop at once, returning the array with this and later
                // slots left null.
                var modMesh = BuildRenderMesh(rhObj.Document, mesh, false) as Mesh;
                if (modMesh == null)
                    return meshList;

                if (isSubD)
                {
                    // The modified mesh is rebuilt as a SubD and meshed at level 3. UVs are then
                    // transferred from modMesh onto the subdivided result.
                    SubD subD = Rhino.Geometry.SubD.CreateFromMesh(modMesh, new SubDCreationOptions { InterpolateMeshVertices = false, InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshDoubleEdge });
                    mesh = Mesh.CreateFromSubD(subD, k_subDivisions);
                    TextureUtils.TransferUvs(modMesh, mesh, k_transferMethod, k_UVsTransferDistance);
                }
                else
                    mesh = modMesh;

                meshList[i] = mesh;
            }
            return meshList;
        }

        /// <summary>
        /// The first modifier in stack order that returns a material wins; null when none does.
        /// </summary>
        internal ModifierDisplayMaterial UpdateConduitMaterial(RhinoDoc doc, RhinoObject obj)
        {
            foreach (var mod in Modifiers)
            {
                var mat = mod.UpdateConduitMaterial(doc, obj);
                if (mat != null)
                    return mat;
            }
            return null;
        }

        //  Serialization
        protected override void OnDuplicate(UserData source)
        {
            // Replaces this stack's modifiers with deep copies of the source's. A source of
            // another type leaves only the base copy.
            base.OnDuplicate(source);

            if (!(source is ModifierStack stack))
                return;

            Modifiers.Clear();
            for (int i = 0; i < stack.Modifiers.Count; i++)
            {
                Modifiers.Add(stack.Modifiers[i].Duplicate());
            }
            ApplyToLimitSrf = stack.ApplyToLimitSrf;
        }

        protected override bool Read(BinaryArchiveReader archive)
        {
            // The format is an int count followed by one dictionary per modifier, matching Write.
            var chunkCount = archive.ReadInt();

            Modifiers.Clear();
            for (int i = 0; i < chunkCount; i++)
            {
                var dict = archive.ReadDictionary();

                // The flag is only ever stored in the first dictionary, so it is only looked for
                // there.
                if (i == 0 && dict.TryGetBool("base.applytolimitsrf", out var applyToLimitSrf))
                    ApplyToLimitSrf = applyToLimitSrf;

                // Entries without a kind read as Invalid, which has no creator.
                var modKind = (Modifier.Kind)dict.GetInteger("base.modkind", (int)Modifier.Kind.Invalid);

                // A kind the provider cannot create yields null and is skipped, so fewer modifiers
                // than chunkCount may load. Later entries still read correctly, because each
                // dictionary has already been consumed.
                var mod = ModifierProvider.Create(Guid.Empty, modKind);

                if (mod == null)
                    continue;

                mod.Read(dict);
                Modifiers.Add(mod);
            }

            return true;
        }

        /// <summary>
        /// After an undo or redo restores the stack, the first DigitalTextureMod found is queued
        /// with the texture manager.
        /// </summary>
        void Callavo.IUndoRedo.Read(BinaryArchiveReader archive)
        {
            Read(archive);

            //  Bind after read
            foreach (var mod in Modifiers)
            {
                if (mod is DigitalTextureMod texMod)
                {
                    var texManager = UndoTextureManager.Acquire();
                    texManager.Enqueue(texMod);

                    // Only one texture modifier is queued per restore.
                    break;
                }
            }
        }

        protected override bool Write(BinaryArchiveWriter archive)
        {
            // The count comes first so Read knows how many dictionaries follow.
            archive.WriteInt(Modifiers.Count);

            for (int i = 0; i < Modifiers.Count; i++)
            {
                var dict = new ArchivableDictionary();

                // A stack with no modifiers writes no dictionary, so the flag is not saved and a
                // freshly read stack keeps its default of false.
                if (i == 0)
                    dict.Set("base.applytolimitsrf", ApplyToLimitSrf);

                var mod = Modifiers[i];

                // The kind is stored so Read can ask ModifierProvider for the matching modifier
                // type.
                dict.Set("base.modkind", (int)mod.ModKind);

                mod.Write(dict);
                archive.WriteDictionary(dict);
            }
            return true;
        }
        void Callavo.IUndoRedo.Write(BinaryArchiveWriter archive) => Write(archive);

        /// <summary>
        /// Reports the id of the last DigitalTextureMod in stack order, or Guid.Empty and false
        /// when there is none.
        /// </summary>
        public bool HasDigitalTexture(out Guid textureId)
        {
            //  We read modifiers in said order, that's why we loop reverse
            for (int i = Modifiers.Count - 1; i >= 0; i--)
            {
                if (Modifiers[i] is DigitalTextureMod mod)
                {
                    textureId = mod.TextureId;
                    return true;
                }
            }
            textureId = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Modifiers are disposed and the list emptied only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                for (int i = Modifiers.Count - 1; i >= 0; i--)
                {
                    Modifiers[i].Dispose();
                }
                Modifiers.Clear();
            }
        }

        /// <summary>
        /// Returns false and leaves the target untouched when the source has no stack. Otherwise
        /// the target gets a stack (created if needed), copies of the source's modifiers, and its
        /// own id as their owner.
        /// </summary>
        public static bool Sync(RhinoObject source, RhinoObject target)
        {
            var stack = Get(source);
            if (stack == null)
                return false;

            var other = Acquire(target);
            stack.CopyInto(other);
            other.SetOwnerId(target.Id);

            return true;
        }
    }
}
