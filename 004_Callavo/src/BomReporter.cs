/*
 * Walks the layer tree of a Rhino document and streams a bill of materials to an IWriter. Write
 * sends the file name and a capture of the active view as the title, then visits each root layer
 * depth first: BeginLayer with the layer's render material, then the child layers, then the
 * layer's own objects, then EndLayer. It returns the writer's Finalize result, and Dispose only
 * sets a flag.
 */
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Callavo
{
    public class BomReporter : IDisposable
    {
        /// <summary>
        /// Calls arrive as WriteTitle, nested BeginLayer/EndLayer pairs with WriteObject between
        /// them, then Finalize.
        /// </summary>
        public interface IWriter
        {
            void WriteTitle(string documentName, Image previewImg);

            void BeginLayer(string layername, Rhino.DocObjects.Material material);
            void EndLayer();

            void WriteObject(RhinoObject obj, Rhino.DocObjects.Material material);



            bool Finalize();
        }
        Rhino.RhinoDoc m_doc;
        public BomReporter(Rhino.RhinoDoc doc)
        {
            m_doc = doc;
        }

        public bool Write(IWriter writer)
        {

            writer.WriteTitle(Path.GetFileNameWithoutExtension(m_doc.Path), m_doc.Views.ActiveView.CaptureToBitmap());

            List<Rhino.DocObjects.Layer> rootLayers = new List<Rhino.DocObjects.Layer>();
            foreach (var layer in m_doc.Layers)
            {
                // A layer whose parent id is Guid.Empty is a root layer.
                if (layer.ParentLayerId == Guid.Empty)
                {
                    rootLayers.Add(layer);
                }
            }
            foreach (var layer in rootLayers)
            {
                WriteLayer(writer, layer);
            }
            return writer.Finalize();
        }
        private void WriteLayer(IWriter writer, Rhino.DocObjects.Layer layer)
        {
            int matIndex = layer.RenderMaterialIndex;
            // A negative render material index means the layer has none, and the writer receives
            // null.
            Rhino.DocObjects.Material layermat = matIndex < 0 ? null : m_doc.Materials[matIndex];
            writer.BeginLayer(layer.Name, layermat);
            var childLayers = layer.GetChildren();
            if (childLayers != null)
            {
                foreach (var child in childLayers)
                {
                    WriteLayer(writer, child);
                }
            }
            // Objects are written after the child layers, so a layer's own objects follow its
            // sub-layers in the output.
            var objects = m_doc.Objects.FindByLayer(layer);
            foreach (var obj in objects)
            {
                // Only objects whose material comes from the object itself are reported; objects
                // of any other material source are skipped.
                if (obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject)
                {
                    matIndex = obj.Attributes.MaterialIndex;
                    Rhino.DocObjects.Material objmat = matIndex < 0 ? null : m_doc.Materials[matIndex];
                    writer.WriteObject(obj, objmat);
                }
            }
            writer.EndLayer();
        }

        #region IDisposable Support
        /// <summary>
        /// Set on the first Dispose call; there is nothing to release.
        /// </summary>
        private bool disposedValue = false; // Pour détecter les appels redondants

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Ne modifiez pas ce code. Placez le code de nettoyage dans Dispose(bool disposing) ci-dessus.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
