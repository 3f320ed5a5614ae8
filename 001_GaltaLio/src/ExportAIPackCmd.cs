/*
 * Packs an Illustrator-synced document for sharing. It requires a saved .3dm with a Textures.ai
 * beside it and asks before saving the document. It then copies Textures.ai, every texture_*.png
 * in that folder and the saved document into a subfolder named after the document, and zips that
 * subfolder next to the document. An old zip with the same name is deleted first, because
 * ZipFile.CreateFromDirectory throws when its target file already exists.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.IO;

namespace GaltaLio
{
    public class ExportAIPackCmd : ExceptionSafeCommand
    {
        public ExportAIPackCmd()
        {
            Instance = this;
        }

        ///<summary>The only instance of the ExportAIPackCmd command.</summary>
        public static ExportAIPackCmd Instance
        {
            get;
            private set;
        }

        public override string EnglishName
        {
            get { return "B_ExportAIPack"; }
        }

        protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
        {
            //Step 1 check if document already exported to AI
            string docPath = doc.Path;
            // An unsaved document has no path, so there is no folder to look in.
            if (string.IsNullOrEmpty(docPath))
            {
                RhinoApp.WriteLine(I18n.Tr("Current file wasn't exported to AI, use B_StartAISync first"));
                return Rhino.Commands.Result.Failure;
            }
            // The export folder is the .3dm's own folder. Textures.ai must already be there from a
            // previous B_StartAISync.
            string exportFolderPath = Path.GetDirectoryName(docPath);
            string aiFile = Path.Combine(exportFolderPath, "Textures.ai");
            if (!File.Exists(aiFile))
            {
                RhinoApp.WriteLine(I18n.Tr("Current file wasn't exported to AI, use B_StartAISync first"));
                return Rhino.Commands.Result.Failure;
            }
            DialogResult ans = MessageBox.Show(I18n.Tr("Current document will be saved, do you want to proceed?"), MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default);
            if (ans != DialogResult.Yes)
                return Rhino.Commands.Result.Cancel;


            // doc.Name serves both as the pack prefix and, further down, as the name of the
            // document file copied from the folder.
            string exportFolder = doc.Name + "_AISyncPack";

            //Step 2 create pack
            string packZipName = Path.Combine(exportFolderPath, exportFolder + ".zip");
            if (File.Exists(packZipName))
            {
                // If the old zip cannot be deleted, the command stops with Failure before anything
                // is copied or saved.
                try
                {
                    File.Delete(packZipName);
                }
                catch (Exception)
                {
                    RhinoApp.WriteLine(I18n.Tr("Couldn't delete old package, please check it"));
                    return Rhino.Commands.Result.Failure;
                }
            }

            List<string> filesToCopy = new List<string>(10)
            {
                "Textures.ai"
            };
            // GetFiles returns full paths; only the file name is kept so the source and target
            // paths can both be rebuilt under their folders.
            var pngFiles = Directory.GetFiles(exportFolderPath, "texture_*.png");
            if (pngFiles != null)
            {
                foreach (string item in pngFiles)
                {
                    filesToCopy.Add(Path.GetFileName(item));
                }
            }
            // The document is saved before copying so the packed file holds the current changes.
            doc.Save();
            filesToCopy.Add(doc.Name);//Add original file
            string packFolder = Path.Combine(exportFolderPath, exportFolder);
            Directory.CreateDirectory(packFolder);
            foreach (var fileToCopy in filesToCopy)
            {
                // Copies overwrite files of the same name left in the pack folder by an earlier
                // run.
                File.Copy(Path.Combine(exportFolderPath, fileToCopy), Path.Combine(packFolder, fileToCopy), true);
            }

            //Zip folder
            System.IO.Compression.ZipFile.CreateFromDirectory(packFolder, packZipName);
            return Rhino.Commands.Result.Success;
        }
    }
}
