/*
 * Supplies Rhino's display pipeline with the modifier stack's output instead of an object's own
 * render meshes. It caches the meshes per object id. A cache entry counts only while the stored
 * runtime serial number matches the object's current one, so a new object instance under the same
 * id is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Display;

namespace GaltaLio
{
    public class ModifierRenderMeshProvider : CustomRenderMeshProvider2
    {
        public override string Name
        {
            get
            {
                return "Modifiers";
            }
        }

        public static readonly Guid ThisId = Guid.Parse("11fa67e2-0fc7-4755-9857-0a9dbde3dc92");
        /// <summary>
        /// Set by the constructor, so it refers to the most recently created provider.
        /// ModifierApplier checks it for null before building stacked meshes.
        /// </summary>
        public static ModifierRenderMeshProvider Instance { get; private set; }

        static public void ClearCache()
        {
            // Only the serial map is cleared. Built meshes stay in m_generatedMeshes, but
            // AcquireMeshes can no longer match them and rebuilds.
            Instance?.m_runtimeCache.Clear();
        }

        public Dictionary<Guid, uint> m_runtimeCache = new Dictionary<Guid, uint>();
        public uint m_internalHash = 0;
        public Dictionary<Guid, Mesh[]> m_generatedMeshes = new Dictionary<Guid, Mesh[]>();
        public ModifierRenderMeshProvider()
        {
            ModifierRenderMeshProvider.Instance = this;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void ObjectWasReplaced(RhinoDoc doc, Guid objid)
        {
            var rhinoObj = doc.Objects.FindId(objid);
            if (rhinoObj==null) return;
            // Asks Rhino to request fresh custom meshes for the object. A missing id is ignored.
            CustomRenderMeshProvider.ObjectChanged(doc, rhinoObj);
        }

        #region Provider Callback Functions

        internal void UpdateOwnership(RhinoObject rhObj)
        {
            Modifier.SetOwner(rhObj);
        }

        public void InvalidateCache(Guid id)
        {
            // Storing 0 makes the serial comparison in AcquireMeshes fail for any object whose
            // serial is not 0, forcing a rebuild.
            m_runtimeCache[id] = 0;
        }

        private Mesh[] AcquireMeshes(RhinoObject rhObj, ModifierStack modifierstack)
        {
            // A cache hit needs both a matching serial and stored meshes. Otherwise the stack is
            // rebuilt and both maps are updated together.
            if(m_runtimeCache.TryGetValue(rhObj.Id, out uint serial) && serial == rhObj.RuntimeSerialNumber)
            {
                if(m_generatedMeshes.TryGetValue(rhObj.Id, out var cachedMeshes)) 
                {
                    return cachedMeshes;
                }
            }

            var meshes = modifierstack.BuildRenderMeshesFromObject(rhObj); 
            m_generatedMeshes[rhObj.Id] = meshes;
            m_runtimeCache[rhObj.Id]= rhObj.RuntimeSerialNumber;

            return meshes;
        }

        public override bool BuildCustomMeshes(ViewportInfo vp, RhinoDoc doc, RenderPrimitiveList objMeshes, Guid requestingPlugIn, DisplayPipelineAttributes attrs)
        {
            RhinoObject rhObj = objMeshes.RhinoObject;

            if (rhObj == null) 
               return false;

            ModifierStack modifierstack = ModifierStack.Get(rhObj);
            if (modifierstack == null)
                return false;

            // Every generated mesh is rendered with the object's own render material.
            RenderMaterial rMat = rhObj.GetRenderMaterial(true);
            Mesh[] meshes = AcquireMeshes(rhObj, modifierstack);

            // Null entries from the stack are skipped. True is still returned when none remain.
            foreach(var mesh in meshes)
                if (mesh != null)
                    objMeshes.Add(mesh, rMat);
            return true;

        }

        public override bool WillBuildCustomMeshes(ViewportInfo vp, RhinoObject obj, RhinoDoc doc, Guid requestingPlugIn, DisplayPipelineAttributes attrs)
        {
            if (obj == null || obj.Geometry == null) return false;
            ModifierStack modifierstack = ModifierStack.Get(obj);
            if (modifierstack == null)
                return false;

            // An attached but empty stack lets Rhino use the object's normal meshes.
            return modifierstack.Modifiers.Count > 0 ;
        }


        #endregion

      
    }

}
