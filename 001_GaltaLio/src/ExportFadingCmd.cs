/*
 * Exports UV fade masks as PNG images for selected surfaces, breps, meshes and SubDs that carry
 * UvInfoUserData. The fade amount and save mode are command-line options, and their values are
 * remembered in the plugin Settings between runs. Selected objects without UV data are left out
 * and reported in a single message. In combined mode UvUtils builds one mask from all remaining
 * objects and saves it to a file chosen in a save dialog; in separate mode each object gets its
 * own fading_<id>.png in a chosen folder.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GaltaLio
{
    public class ExportFadingCmd : ExceptionSafeCommand
    {
        #region instance members
        private static ExportFadingCmd _instance;
        /// <summary>
        /// Settings keys for the last fade amount and save mode used.
        /// </summary>
        private const string FadeAmountKey = "exportfading.fadeamountkey";
        private const string SingleFileKey = "exportfading.singlesheetkey";
        #endregion

        #region constructors
        public ExportFadingCmd()
        {
            _instance = this;
        }
        #endregion

        #region interface
        ///<summary>The only instance of the ExportFadingCmd command.</summary>
        public static ExportFadingCmd Instance { get { return _instance; } }

        public override string EnglishName
        {
            get { return "B_ExportFading"; }
        }
        #endregion

        #region overridden routines
        protected override string CommandContextHelpUrl
        {
            get { return "https://docs.example/toolingtools/#b_exportfading"; }
        }

        #endregion

        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            //First ask for fading amount and if all or separated
            double amount = Settings.GetDouble(FadeAmountKey, 5.0);
            bool singleSheet = Settings.GetBool(SingleFileKey, true);

            // The fade amount option is limited to the range 1 to 100.
            var amountOption = new OptionDouble(amount, 1.0, 100.0);
            // The third and fourth arguments are the off and on labels, so true shows "Combine"
            // and means a single output file.
            var saveMode = new OptionToggle(singleSheet, I18n.RhinoTr("Separate"), I18n.RhinoTr("Combine"));

            List<RhinoObject> objs = new List<RhinoObject>();
            bool failed = false;
            using (GetObject gb = new GetObject())
            {
                gb.SetCommandPrompt(I18n.Tr("Select objects to export fading of"));
                // Enter with nothing selected is accepted, and the empty selection then ends the
                // command as Failure below.
                gb.AcceptNothing(true);
                gb.GeometryFilter = ObjectType.Surface | ObjectType.Brep |
                    ObjectType.Mesh | ObjectType.SubD; //Accept mesh and surface
                gb.AddOptionDouble(I18n.RhinoTr("FadeAmount"), ref amountOption);
                gb.AddOptionToggle(I18n.RhinoTr("SaveMode"), ref saveMode);

                // Requires at least one object with no upper limit; after each option change the
                // prompt is shown again.
                GetResult gres = gb.GetMultiple(1, 0);
                while (gres == GetResult.Option)
                    gres = gb.GetMultiple(1, 0);
                // Only Cancel leaves here; any other result goes on with whatever objects were
                // picked.
                if (gres == GetResult.Cancel)
                    return Rhino.Commands.Result.Cancel;

                //Get all object without UVInfo
                for (int i = 0; i < gb.ObjectCount; i++)
                {
                    var uvInfo = UvInfoUserData.GetUserData(gb.Object(i).Object());
                    if (uvInfo == null)
                        failed = true;
                    else
                        objs.Add(gb.Object(i).Object());
                }
            }

            //Store new user defaults
            Settings.SetDouble(FadeAmountKey, amountOption.CurrentValue);
            Settings.SetBool(SingleFileKey, saveMode.CurrentValue);

            //Warn user about objects without uvInfo
            if (failed)
            {
                MessageBox.Show(I18n.Tr("Some objects have no UV mapping"), I18n.Tr("Export failed"), MessageBoxType.Information);
            }

            // This is also reached when every selected object lacked UV data, after the warning
            // has been shown.
            if (objs.Count == 0)
                return Rhino.Commands.Result.Failure;

            Bitmap uvMask = null;
            if (saveMode.CurrentValue)
            {
                //Save into one file
                Rhino.UI.SaveFileDialog sfd = new Rhino.UI.SaveFileDialog();
                sfd.Filter = "PNG files (*.png)|*.png";
                sfd.DefaultExt = "png";
                if (!sfd.ShowSaveDialog())
                    return Rhino.Commands.Result.Cancel;

                // Both modes use the manager's FadePixelSize, so combined and separate masks share
                // the same pixel size.
                uvMask = UvUtils.GenerateUvMaskTexture(objs, amountOption.CurrentValue, DigitalTexturesManager.FadePixelSize);
                if (uvMask == null)
                    return Rhino.Commands.Result.Failure;
                uvMask.Save(sfd.FileName);
            }
            else
            {
                //Save all in a given folder
                SelectFolderDialog sfd = new SelectFolderDialog();
                if (sfd.ShowDialog(RhinoEtoApp.MainWindow) != DialogResult.Ok)
                    return Rhino.Commands.Result.Cancel;
                string folder = sfd.Directory;
                if (!System.IO.Directory.Exists(folder))
                    return Rhino.Commands.Result.Failure;
                foreach (var obj in objs)
                {
                    // An object whose mask comes back null is skipped without a message, and the
                    // command still returns Success.
                    uvMask = UvUtils.GenerateUvMaskTexture(obj, amountOption.CurrentValue, DigitalTexturesManager.FadePixelSize);
                    if (uvMask != null)
                    {
                        // The object's Guid makes each file name distinct within one export.
                        string imgPath = System.IO.Path.Combine(folder, "fading_" + obj.Id.ToString() + ".png");
                        uvMask.Save(imgPath);
                    }
                }
            }
            return Rhino.Commands.Result.Success;
        }
    }
}
