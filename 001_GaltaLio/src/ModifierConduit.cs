/*
 * Draws modifier results in the viewport as shaded meshes, alongside the document's own objects.
 * Acquire keeps one conduit per document in the static s_conduits map, keyed by the document's
 * runtime serial number. The document event handlers feed AddOrUpdateObject and RemoveObject.
 * These keep m_objMeshes holding the built meshes and conduit material of each visible object that
 * has a modifier stack. CalculateBoundingBox and PostDrawObjects read that map on every redraw.
 * Refresh and RefreshAll rebuild only the entries already in it.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Linq;

namespace GaltaLio
{

    internal class ModifierConduit: Callavo.CallavoDisplayConduit, IDisposable 
    {

        /// <summary>
        /// Holds one object's cached meshes together with the material they are drawn with.
        /// </summary>
        private struct ConduitData
        {
            public List<Mesh> Meshes;
            public ModifierDisplayMaterial Material;
            public ConduitData(List<Mesh> meshes, ModifierDisplayMaterial material)
            {
                Meshes = meshes;
                Material = material;
            }
        }

        /// <summary>
        /// Creates the conduit on the first request for a document. Later calls return the same
        /// instance until CloseDocument removes it.
        /// </summary>
        public static ModifierConduit Acquire(RhinoDoc doc)
        {
            if(!s_conduits.TryGetValue(doc.RuntimeSerialNumber, out var conduit))
            {
                conduit = new ModifierConduit(doc);
                s_conduits[doc.RuntimeSerialNumber] = conduit;
                conduit.Refresh();
            }
            return conduit;
        }

        /// <summary>
        /// Keyed by object id. Objects that are hidden, have no stack or get no conduit material
        /// have no entry here.
        /// </summary>
        Dictionary<Guid, ConduitData> m_objMeshes = new Dictionary<Guid, ConduitData>();

        ModifierConduit(RhinoDoc doc) : base(doc)
        {
            Enabled = true;
        }


        internal void OnObjectAdded(RhinoDoc doc, RhinoObject obj)
        {
            AddOrUpdateObject(doc, obj);
        }
        internal void OnObjectDeleted(RhinoObject obj)
        {
            RemoveObject(obj);
        }
        /// <summary>
        /// A state change can show or hide an object, so visible objects are rebuilt and hidden
        /// ones dropped.
        /// </summary>
        internal void OnObjectStateChanged(RhinoDoc doc, RhinoObject obj)
        {
            if(obj.Visible)
            {
                AddOrUpdateObject(doc, obj);
                return;
            }
            RemoveObject(obj);
        }
        internal void OnLayerStateChanged(RhinoDoc doc, int layerIndex)
        {   
            // Indices at or past the layer count are ignored rather than indexed.
            if(doc.Layers.Count <= layerIndex)
                return;

            var layer = doc.Layers[layerIndex];
            bool isVisible = layer.IsVisible;
            var objs = doc.Objects.FindByLayer(layer);

            if(isVisible)
            {
                foreach(var obj in objs)
                    AddOrUpdateObject(doc, obj);
                return;
            }
 
            foreach(var obj in objs)
                RemoveObject(obj);
        }

        /// <summary>
        /// This is the single place entries are written. A missing stack or a null material removes
        /// any stale entry instead of keeping old meshes.
        /// </summary>
        void AddOrUpdateObject(RhinoDoc doc, RhinoObject obj)
        {
            if(!obj.Visible)
                return;

            var mstack = ModifierStack.Get(obj);
            if(mstack == null)
            {
                m_objMeshes.Remove(obj.Id);
                return;
            }
            
            var conmaterial = mstack.UpdateConduitMaterial(doc, obj);
            if(conmaterial==null)
            {
                m_objMeshes.Remove(obj.Id);
                return;
            }

            var meshes = mstack.BuildRenderMeshesFromObject(obj);
            // Null meshes from the stack are filtered out here, so the draw and bounding box loops
            // can use every mesh without checks.
            m_objMeshes[obj.Id] = new ConduitData(new List<Mesh>(meshes.Where(m => m != null)), conmaterial);
        }

        void RemoveObject(RhinoObject obj)
        {
            m_objMeshes.Remove(obj.Id);
        }

        public void Refresh()
        {
            if(m_doc == null) 
                return;

            // AddOrUpdateObject writes to m_objMeshes, so the loop walks a copy to keep the
            // enumeration valid.
            var objMeshes = new Dictionary<Guid, ConduitData>(m_objMeshes);

            foreach(var item in objMeshes)
            {
                var obj = m_doc.Objects.Find(item.Key);
                AddOrUpdateObject(m_doc, obj);
            }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if(! IsValidDoc(e)) 
                return;
            
            
            // Every cached mesh is added to the box, so the viewport's clipping range covers
            // geometry drawn by this conduit.
            base.CalculateBoundingBox(e);
           
            foreach(var item in m_objMeshes)
            {
                foreach(var mesh in item.Value.Meshes)
                    e.IncludeBoundingBox(mesh.GetBoundingBox(false));
            }                    

        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if(! IsValidDoc(e)) 
                return;

            base.PostDrawObjects(e);
            {
                // A copy is walked because invalid materials cause entries to be removed or
                // replaced inside the loop.
                var objMeshes = new Dictionary<Guid, ConduitData>(m_objMeshes);
                foreach(var t in objMeshes)
                {
                    foreach(var mesh in t.Value.Meshes)
                    {
                        var material = t.Value.Material;
                        // An invalid material is rebuilt from the object's stack before drawing. A
                        // missing object or stack gives a null material through the
                        // null-conditional call.
                        if(!material.IsValid())
                        {
                            var rhObj = e.RhinoDoc.Objects.Find(t.Key);
                            var stack = ModifierStack.Get(rhObj);
                            material = stack?.UpdateConduitMaterial(e.RhinoDoc, rhObj);
                            // Drops the entry and moves on to the next object.
                            if(material == null)
                            {
                                m_objMeshes.Remove(t.Key);
                                break;
                            }

                            // The refreshed material is stored, so later frames skip the rebuild
                            // until it becomes invalid again.
                            m_objMeshes[t.Key]= new ConduitData(t.Value.Meshes, material);
                        }
                        e.Display.DrawMeshShaded(mesh, material);
                    }
                }
            }

        }

        /// <summary>
        /// Empties the cache and stops drawing. The conduit stays in s_conduits.
        /// </summary>
        public void Dispose()
        {
            m_objMeshes.Clear();
            Enabled = false;
        }
        internal static void RefreshAll()
        {
            foreach(var item in s_conduits)
                item.Value.Refresh();
        }

        /// <summary>
        /// Disables the conduit and forgets it, so a later Acquire for that serial number creates a
        /// fresh one.
        /// </summary>
        internal static void CloseDocument(RhinoDoc document)
        {
            if(s_conduits.TryGetValue(document.RuntimeSerialNumber, out var conduit))
            {
                conduit.Enabled = false;
                s_conduits.Remove(document.RuntimeSerialNumber);
            }
        }
        static Dictionary<uint, ModifierConduit> s_conduits =
            new Dictionary<uint, ModifierConduit>();

    }

}
