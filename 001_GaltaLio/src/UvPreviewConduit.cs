/*
 * Keeps one UV preview conduit per open Rhino document, keyed by its runtime serial number, and
 * draws merged meshes shaded with a bitmap texture. Callers get it through Acquire, then feed
 * meshes with ProcessMeshes and an image with SetBitmap. Bounding-box and overlay drawing read
 * that state; CloseDocument disables the conduit and drops it.
 */
using Rhino;
using Rhino.Display;
using Callavo;
using System;
using System.Collections.Generic;
using System.IO;
using Rhino.Geometry;

namespace GaltaLio
{
    class UvPreviewConduit : CallavoDisplayConduit, IDisposable
    {
        /// <summary>
        /// Returns the registered conduit or creates and registers one, so repeated calls share the
        /// same meshes and material.
        /// </summary>
        public static UvPreviewConduit Acquire(RhinoDoc doc)
        {
            UvPreviewConduit conduit;
            if (!s_instances.TryGetValue(doc.RuntimeSerialNumber, out conduit))
            {
                conduit = new UvPreviewConduit(doc);
                s_instances[doc.RuntimeSerialNumber] = conduit;
            }
            return conduit;
        }

        internal static void CloseDocument(RhinoDoc document)
        {
            UvPreviewConduit conduit;
            if (s_instances.TryGetValue(document.RuntimeSerialNumber, out conduit))
            {
                conduit.Enabled = false;
                s_instances.Remove(document.RuntimeSerialNumber);
            }
        }

        /// <summary>
        /// Entries leave only through CloseDocument; Dispose merely disables.
        /// </summary>
        static Dictionary<uint, UvPreviewConduit> s_instances = new Dictionary<uint, UvPreviewConduit>();
        public List<Mesh> Meshes { get; private set;} = new List<Mesh>();
        string m_preFilename;
        DisplayMaterial m_material;
        private UvPreviewConduit(RhinoDoc doc) : base(doc)
        {
            
        }

        /// <summary>
        /// The list is cleared before the Enabled check, so a disabled conduit ends with no meshes.
        /// </summary>
        public void ProcessMeshes(List<UvUtils.MeshStorage> storages)
        {
            Meshes.Clear();
            if (!Enabled)
            {
                return;
            }
            Meshes = UvUtils.MergeUvs(storages);
        }

        /// <summary>
        /// The previous temp PNG is deleted first; a null bitmap clears the filename, which makes
        /// DrawOverlay skip drawing.
        /// </summary>
        public void SetBitmap(Eto.Drawing.Bitmap previewBmp)
        {
            if (!string.IsNullOrEmpty(m_preFilename) && File.Exists(m_preFilename))
            {
                File.Delete(m_preFilename);
            }
            if (previewBmp == null)
            {
                m_material = null;
                m_preFilename = string.Empty;
                return;
            }
            // GetTempFileName returns a rooted path, so Path.Combine yields that path with ".png"
            // appended.
            m_preFilename = Path.Combine(Path.GetTempPath(), Path.GetTempFileName() + ".png");
            previewBmp.Save(m_preFilename, Eto.Drawing.ImageFormat.Png);
            m_material = new DisplayMaterial();
            m_material.SetBitmapTexture(m_preFilename, true);
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (!IsValidDoc(e))
            {
                return;
            }
            base.CalculateBoundingBox(e);
            foreach(var m in Meshes)
            {
                e.IncludeBoundingBox(m.GetBoundingBox(false));
            }
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (!IsValidDoc(e))
            {
                return;
            }
            if (string.IsNullOrEmpty(m_preFilename))
            {
                return;
            }
            // Depth testing is pushed on for the meshes and popped afterwards, restoring the
            // previous state.
            e.Display.PushDepthTesting(true);
            foreach(var m in Meshes)
            {
                e.Display.DrawMeshShaded(m, m_material);
            }
            e.Display.PopDepthTesting();
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }
}
