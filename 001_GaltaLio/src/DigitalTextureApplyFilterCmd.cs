/*
 * Applies a filter to a digital texture chosen by name. It looks the texture up in the manager and
 * opens a filter dialog semi-modally over the main Rhino window; the textures panel is refreshed
 * only when the dialog reports success. FilterToApply is a public property, so callers set it on
 * Instance before running the command, and it keeps its value between runs.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.UI;

namespace GaltaLio
{
    public class DigitalTextureApplyFilterCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Only the first constructed object becomes Instance; later constructions leave it
        /// unchanged.
        /// </summary>
        public static DigitalTextureApplyFilterCmd Instance { get; private set; }

        public enum Filter
        {
            Blur,
            MakeTileable,
        }

        public Filter FilterToApply { get; set; }

        public DigitalTextureApplyFilterCmd()
        {
            if (Instance == null)
                Instance = this;
        }

        public override string EnglishName
        {
            get { return "B_DigitalTextureApplyFilter"; }
        }

        protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
        {
            //Get name first then action
            string texName = string.Empty;
            // A cancelled or failed name prompt returns Nothing rather than Cancel.
            if (RhinoGet.GetString(I18n.Tr("Name of the texture to apply filter on"), false, ref texName) != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Nothing; //Handle result codes
            DigitalTexturesManager manager = DigitalTexturesManager.Acquire();
			//Handle renamed tiles
            DigitalTexture texToEdit = manager.GetTextureFromName(texName) as DigitalTexture; //Here we specifically need a digital texture
            string oldName = texName;
            if (texToEdit == null)
                return Rhino.Commands.Result.Failure; //Not found
            //Ask for filters
            using (var dialog = DigitalTextureFilterDialog.CreateDialog(FilterToApply, texToEdit))
            {
                dialog.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
                // When the dialog result is false the command fails and the panel is not
                // refreshed.
                if (!dialog.Result)
                    return Rhino.Commands.Result.Failure;
            }
            //Once done, update panel
            UX.DigitalTexturesPanel.RefreshTexturesList(doc);
            return Rhino.Commands.Result.Success;
        }
    }
}
