/*
 * Manages color swatch files in a fixed shared folder and loads each into a SwatchExchangeData
 * keyed by file name. On construction, the default swatch is first copied out of an embedded
 * resource if it is not already on disk, and then every .ase file in the folder is loaded.
 * ImportSwatch adds a new file both to the in-memory map and to the folder, so it is loaded again
 * next time.
 */
using Rhino;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;

namespace Callavo
{
    public class SwatchesManager
    {
        public const string CallavoColorKey = "callavo-color";
        public const string CallavoPaletteKey = "callavo-palette";

        private string SwatchesFolder
        {
            get {
                string folder = "/Users/Shared/Library/Application Support/CallavoXRhino/Swatches";
                return folder;
            }
        }

        /// <summary>
        /// An existing default file is left as is. If the embedded resource is missing, nothing is
        /// written.
        /// </summary>
        private void LoadDefaultSwatch()
        {
            if(!Directory.Exists(SwatchesFolder)) {
                Directory.CreateDirectory(SwatchesFolder);
            }
            var filepath = Path.Combine(SwatchesFolder, DefaultSwatchName);
            if (File.Exists(filepath)) return;

            var assembly = FileUtils.GetAssemblyByName("GaltaLio.Rhino7");

            string resourceName = "GaltaLio.Rhino7.Resources.CallavoDefaultSwatch.ase";
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) {
                    return;
                }

                string destFilepath = Path.Combine(SwatchesFolder, DefaultSwatchName);
                using (var destStream = File.Create(destFilepath))
                {
                    stream.CopyTo(destStream);
                }
            }
        }

        const string AseExtension = ".ase";
        const string DefaultSwatchName = "CallavoDefaultSwatch.ase";
        private Dictionary<string,SwatchExchangeData>
            m_swatches = new Dictionary<string, SwatchExchangeData>();


        /// <summary>
        /// The default is written before the folder is scanned, so it is part of the first load.
        /// </summary>
        public SwatchesManager()
        {
            LoadDefaultSwatch();
            ReadExistingSwatches();
        }

        public Dictionary<string,SwatchExchangeData> Swatches => m_swatches;

        /// <summary>
        /// Returns false without loading if a swatch with the same file name is already known, even
        /// when it comes from a different folder.
        /// </summary>
        public bool ImportSwatch(string filepath)
        {
            string fileKey = Path.GetFileName(filepath);
            if (m_swatches.ContainsKey(fileKey))
            {
                RhinoApp.WriteLine(I18n.Tr("Import failed: a file with identical name has already been imported"));
                return false;
            }

            var swatch = new SwatchExchangeData();
            swatch.Load(filepath);
            // The swatch is loaded and registered before the copy; the copy overwrites any file of
            // that name in the folder.
            m_swatches[fileKey] = swatch;

            if (!Directory.Exists(SwatchesFolder)) {
                Directory.CreateDirectory(SwatchesFolder);
            }
            string destFilepath = Path.Combine(SwatchesFolder, fileKey);
            File.Copy(filepath, destFilepath, true);


            return true;
        }

        public void ReadExistingSwatches()
        {
            if (!Directory.Exists(SwatchesFolder)) {
                return;
            }
            var files = Directory.EnumerateFiles(SwatchesFolder);
            foreach(var file in files)
            {
                // The extension check is exact and case-sensitive, so a file ending in ".ASE" is
                // skipped.
                if(Path.GetExtension(file) != AseExtension) {
                    continue;
                }
                var swatch = new SwatchExchangeData();
                swatch.Load(file);
                string fileKey = Path.GetFileName(file);
                // Files are keyed by name, the same key that ImportSwatch checks for duplicates.
                m_swatches[fileKey] = swatch;
            }
        }
    }
}
