/*
 * Walks a Rhino document's layer tree and sends it to an IWriter to produce a bill of materials.
 * Write sends the document name and a capture of the active view, then visits each top-level
 * layer. WriteLayer recurses depth first, so every BeginLayer is matched by an EndLayer after that
 * layer's children and objects, and writers rely on this pairing for nesting. Finalize's result is
 * returned from Write.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Callavo
{
    public class BomReporter : IDisposable
    {
        public interface IWriter
        {
            void WriteTitle(string documentName, System.Drawing.Image previewImg);
            void BeginLayer(string layername, Rhino.DocObjects.Material material);
            void EndLayer();
            void WriteObject(RhinoObject obj, Material material);
            bool Finalize();
        }

        RhinoDoc m_doc;
        public BomReporter(RhinoDoc doc)
        {
            m_doc = doc;
        }

        public bool Write(IWriter writer)
        {
            writer.WriteTitle(System.IO.Path.GetFileNameWithoutExtension(m_doc.Path),m_doc.Views.ActiveView.CaptureToBitmap());


            // get list of layers to enumerate 
            System.Collections.Generic.List<Rhino.DocObjects.Layer> layers = new System.Collections.Generic.List<Rhino.DocObjects.Layer>();
            // Only top-level layers are collected here; children are reached through recursion in
            // WriteLayer.
            foreach (Layer layer in m_doc.Layers)
            {
                if (layer.ParentLayerId == System.Guid.Empty)
                    layers.Add(layer);
            }
            foreach (Layer layer in layers)
                WriteLayer(writer, layer);

            return writer.Finalize();

        }

        void WriteLayer(IWriter writer, Layer layer)
        {
            int material_index = layer.RenderMaterialIndex;
            // A negative index means the layer has no render material, and the writer receives
            // null.
            Rhino.DocObjects.Material material = material_index < 0 ? null : m_doc.Materials[material_index];
            writer.BeginLayer(layer.Name, material);
            // Child layers are written before this layer's own objects.
            Layer[] child_layers = layer.GetChildren();
            if (child_layers != null)
            {
                foreach (Layer child in child_layers)
                    WriteLayer(writer, child);
            }

            RhinoObject[] objs = m_doc.Objects.FindByLayer(layer);
            foreach (RhinoObject obj in objs)
            {
                // Only objects whose material comes from the object itself are listed; others are
                // skipped.
                if (obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject)
                {
                    material_index = obj.Attributes.MaterialIndex;
                    Rhino.DocObjects.Material m = material_index < 0 ? null : m_doc.Materials[material_index];
                    writer.WriteObject(obj, m);
                }
            }
            writer.EndLayer();
        }

        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Nothing is released; the method only records that disposal happened.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
        }


        private bool disposedValue;
        #endregion
    }
}
