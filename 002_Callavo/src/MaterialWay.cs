/*
 * Captures, stores and restores which render material each layer and object of a Rhino document
 * uses, as a named, id-tagged snapshot. ReadCurrent builds a snapshot from the live document, and
 * Apply pushes it back onto the layers and objects that still exist. Read and Write flatten the
 * two maps into an ArchivableDictionary under indexed keys so snapshots can be saved with document
 * data.
 */
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Render;
using System;
using System.Collections.Generic;

namespace Callavo
{
    public class MaterialWay
    {
        public Guid Id { get; private set; }

        public string Name { get; set; }

        /// <summary>
        /// Keyed by object id; each entry keeps the material source as well as the material id.
        /// </summary>
        public Dictionary<Guid, Item> ObjectMaterials { get; private set; }

        /// <summary>
        /// Maps layer id to render material id, or to Guid.Empty when the layer has no render
        /// material.
        /// </summary>
        public Dictionary<Guid, Guid> LayerMaterials { get; private set; }

        public MaterialWay()
        {
            Id = Guid.NewGuid();
            ObjectMaterials = new Dictionary<Guid, Item>();
            LayerMaterials = new Dictionary<Guid, Guid>();
        }

        public static MaterialWay ReadCurrent(RhinoDoc doc)
        {
            MaterialWay colorWay = new MaterialWay();

            // layers
            foreach (Layer layer in doc.Layers)
            {
                var mat = layer.RenderMaterial;
                // Layers without a render material are stored as Guid.Empty.
                colorWay.LayerMaterials[layer.Id] = mat != null ? mat.Id : Guid.Empty;
            }

            // objects
            foreach(var obj in doc.Objects)
            {
                var mat = obj.RenderMaterial;
                var source=obj.Attributes.MaterialSource;
                colorWay.ObjectMaterials[obj.Id] = new Item { MaterialSource = source, MaterialId = mat != null ? mat.Id : Guid.Empty };
            }


            return colorWay;
        }

        /// <summary>
        /// Looks up each stored material id among the document's current render materials; ids with
        /// no matching material leave that layer or object's material unchanged.
        /// </summary>
        public void Apply(RhinoDoc doc)
        {
            Dictionary<Guid, RenderMaterial> materials = new Dictionary<Guid, RenderMaterial>();
            foreach(RenderMaterial selectedMaterial in doc.RenderMaterials)
            {
                materials[selectedMaterial.Id] = selectedMaterial;
            }

            // layers
            foreach(Layer layer in doc.Layers)
            {
                if(LayerMaterials.TryGetValue(layer.Id,out var matStored))
                {
                    if(materials.TryGetValue(matStored,out var selectedMaterial))
                    {
                        layer.RenderMaterial = selectedMaterial;
                        // The change is committed quietly.
                        doc.Layers.Modify(layer, layer.Id,true);
                    }
                }
            }

            // objects
            foreach (RhinoObject rhObj in doc.Objects)
            {
                if(ObjectMaterials.TryGetValue(rhObj.Id, out var item))
                {
                    // The material source is always restored, but the material itself is assigned
                    // only when the source is MaterialFromObject and the material still exists.
                    rhObj.Attributes.MaterialSource = item.MaterialSource;
                    if (item.MaterialSource == ObjectMaterialSource.MaterialFromObject)
                        if (materials.TryGetValue(item.MaterialId, out var selectedMaterial))
                            rhObj.RenderMaterial = selectedMaterial;
                    // Objects and layers absent from the snapshot are not touched.
                    rhObj.CommitChanges();
                }
            }
        }

        const string IdKey = "matway.id";
        const string NameKey = "matway.name";
        const string LayerCountKey = "matway.layercount";
        const string ObjectCountKey = "matway.objcount";
        const string LayerPrefix = "matway.layer";
        const string ObjectPrefix = "matway.object";
        /// <summary>
        /// Missing id or name keys keep the current values. The maps are cleared first, so the
        /// result holds only the stored entries.
        /// </summary>
        public void Read(ArchivableDictionary dict)
        {
            Id = dict.GetGuid(IdKey, Id);
            Name = dict.GetString(NameKey, Name);

            LayerMaterials.Clear();
            ObjectMaterials.Clear();
            int ncLayer = dict.GetInteger(LayerCountKey, 0);
            for(int i=0; i<ncLayer; ++i)
            {
                // Missing entries come back as Guid.Empty, so several of them would collapse into
                // one key.
                Guid layerId = dict.GetGuid(LayerPrefix + "_id" + i.ToString(), Guid.Empty);
                Guid matId = dict.GetGuid(LayerPrefix + "_mat" + i.ToString(), Guid.Empty);
                LayerMaterials[layerId] = matId;
            }

            int ncObj = dict.GetInteger(ObjectCountKey, 0);
            for (int i = 0; i < ncObj; ++i)
            {
                Guid objId = dict.GetGuid(ObjectPrefix + "_id" + i.ToString(), Guid.Empty);
                Guid matId = dict.GetGuid(ObjectPrefix + "_mat" + i.ToString(), Guid.Empty);
                // The source is stored as the enum name written by Write.
                var source = dict.GetEnumValue<ObjectMaterialSource>(ObjectPrefix + "_src" + i.ToString());
                ObjectMaterials[objId] = new Item { MaterialId= matId, MaterialSource = source };
            }
        }

        /// <summary>
        /// With two layers, this writes matway.layercount=2 and matway.layer_id0,
        /// matway.layer_mat0, matway.layer_id1 and matway.layer_mat1.
        /// </summary>
        public void Write(ArchivableDictionary dict)
        {
            dict.Set(IdKey, Id);
            dict.Set(NameKey, Name);

            var layerIds = new List<Guid>(LayerMaterials.Keys);
            // A Dictionary enumerates Keys and Values in the same order, so index i pairs each id
            // with its own material.
            var layerMats = new List<Guid>(LayerMaterials.Values);
            dict.Set(LayerCountKey, layerIds.Count);
            for (int i = 0; i < layerIds.Count; ++i)
            {
                dict.Set(LayerPrefix + "_id" + i.ToString(), layerIds[i]);
                dict.Set(LayerPrefix + "_mat" + i.ToString(), layerMats[i]);
            }

            var objIds = new List<Guid>(ObjectMaterials.Keys);
            var objMats= new List<Item>(ObjectMaterials.Values);
            dict.Set(ObjectCountKey, objIds.Count);
            for (int i = 0; i < objIds.Count; ++i)
            {
                dict.Set(ObjectPrefix + "_id" + i.ToString(), objIds[i]);
                dict.Set(ObjectPrefix + "_mat" + i.ToString(), objMats[i].MaterialId);
                dict.Set(ObjectPrefix + "_src" + i.ToString(), objMats[i].MaterialSource.ToString());
            }
        }




        /// <summary>
        /// Stored material of one object
        /// </summary>
        public struct Item
        {
            /// <summary>
            /// Material source
            /// </summary>
            public ObjectMaterialSource MaterialSource;

            /// <summary>
            /// Material ID
            /// </summary>
            public Guid MaterialId;


            
        }
    }
}
