/*
 * Base for modifiers that depend on an image file on disk. A FileSystemWatcher is created with
 * each instance, and its events are wired in the constructor. It is pointed at m_fileToWatchName
 * only when a subclass calls SetupWatcher. File events are sent to the UI thread, where BeginEdit
 * is run on the document that Apply last received and then the subclass's RefreshTexture is
 * called. Apply itself leaves the mesh unchanged.
 */
using System;
using System.Drawing;
using System.IO;

using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.UI;

namespace GaltaLio
{
    public abstract class TextureMod : Modifier
    {
        public TextureMod(string name) : base(name, Guid.Empty)
        {
            InitFileWatcher();
        }

        public TextureMod(string name, Guid id) : base(name, id)
        {
            InitFileWatcher();
        }

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            // The document stored here is the one OnTextureChanged later uses; until Apply runs or
            // a duplicate copies it, it is null.
            m_doc = doc;
            return input;
        }

        /// <summary>
        /// Both constructors call this, so the handlers are attached once per instance.
        /// </summary>
        public void InitFileWatcher()
        {
            m_watcher.Changed += OnTextureChanged;
            m_watcher.Created += OnTextureChanged;
            m_watcher.Deleted += OnTextureChanged;
            m_watcher.Renamed += OnTextureChanged;

            m_watcher.NotifyFilter = NotifyFilters.LastWrite
                           | NotifyFilters.LastAccess
                           | NotifyFilters.FileName
                           | NotifyFilters.DirectoryName
                           | NotifyFilters.DirectoryName
                           | NotifyFilters.Attributes
                           | NotifyFilters.Size
                           | NotifyFilters.LastWrite
                           | NotifyFilters.LastAccess
                           | NotifyFilters.CreationTime
                           | NotifyFilters.Security;
        }

        public void SetupWatcher()
        {
            // With no file name, or a file that does not exist, the watcher keeps its previous
            // path and filter.
            if (string.IsNullOrEmpty(m_fileToWatchName) || !File.Exists(m_fileToWatchName))
                return;

            // Events are turned off while Path and Filter change and turned back on afterwards, so
            // the watcher only ever reports on the new file.
            m_watcher.EnableRaisingEvents = false;

            m_watcher.Path = Path.GetDirectoryName(m_fileToWatchName);
            m_watcher.Filter = Path.GetFileName(m_fileToWatchName);
            m_watcher.EnableRaisingEvents = true;
        }

        private void OnTextureChanged(object sender, FileSystemEventArgs e)
        {
            // Update texture color values
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // RefreshTexture runs only when BeginEdit reports success.
                if (BeginEdit(m_doc))
                    RefreshTexture();
            }));
        }

        protected abstract void RefreshTexture();

        public override Modifier Duplicate()
        {
            var modifier = base.Duplicate() as TextureMod;
            modifier.m_texid = m_texid;
            modifier.m_fileToWatchName = m_fileToWatchName;

            modifier.m_doc = m_doc;
            // The copy already has its own watcher from its constructor; this points it at the
            // same file so both instances react to changes.
            modifier.SetupWatcher();
            return modifier;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Events are stopped before disposal, and the field is set to null, so the watcher
                // cannot be used after Dispose.
                m_watcher.EnableRaisingEvents = false;
                m_watcher.Dispose();
                m_watcher = null;
            }
        }

        protected FileSystemWatcher m_watcher = new FileSystemWatcher();
        protected string m_fileToWatchName;
        protected Guid m_texid = Guid.Empty;
        protected RhinoDoc m_doc;
    }
}
