/*
 * Assigns one category, picked from a combo list of the manager's existing categories, to every
 * texture whose name is in DigTexturesToEdit, and then refreshes the textures panel. Callers fill
 * DigTexturesToEdit on Instance before running the command. OnCommandFinish empties the list, so
 * names from one run are not carried into the next.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System.Collections.Generic;

namespace GaltaLio
{
    public class DigitalTextureAssignCategoryCmd : ExceptionSafeCommand
    {
        public static DigitalTextureAssignCategoryCmd Instance { get; private set; }
        /// <summary>
        /// Names of the textures to recategorise. They are looked up in the manager one by one, and
        /// each texture's Category is set in place.
        /// </summary>
        public List<string> DigTexturesToEdit
        {
            get;
            set;
        } = new List<string>();

        public DigitalTextureAssignCategoryCmd()
        {
            if (Instance == null)
                Instance = this;
        }

        public override string EnglishName
        {
            get { return "B_DigitalTextureAssignCategory"; }
        }

        protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
        {
            DigitalTexturesManager manager = DigitalTexturesManager.Acquire();

            object selected = Dialogs.ShowComboListBox(I18n.Tr("Categories"), I18n.Tr("Select category to assign"), manager.GetAllCategories());

            // Closing the list without a choice gives null, which ends the command as Cancel.
            if (selected == null)
                return Rhino.Commands.Result.Cancel;
            string category = (string)selected;
            if (category == null)
                return Rhino.Commands.Result.Failure;

            foreach (var t in DigTexturesToEdit)
            {
                var tex = manager.GetTextureFromName(t);
                tex.Category = category;
            }
            UX.DigitalTexturesPanel.RefreshTexturesList(doc);
            return Rhino.Commands.Result.Success;
        }

        protected override void OnCommandFinish(RhinoDoc doc)
        {
            base.OnCommandFinish(doc);
            // Clearing after the base call resets the list for the next caller.
            DigTexturesToEdit.Clear();
        }
    }
}
