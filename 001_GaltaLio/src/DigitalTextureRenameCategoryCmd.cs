/*
 * Renames a digital texture category. The old name comes from a command-line prompt and the new
 * name from an edit box; the manager's RenameCategory does the rename and the textures panel is
 * then refreshed. A failed prompt or an empty or null new name ends with Nothing and changes
 * nothing.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Runtime;
using Rhino.UI;
using System;

namespace GaltaLio
{
    public class DigitalTextureRenameCategoryCmd : ExceptionSafeCommand
    {
        public static DigitalTextureRenameCategoryCmd Instance { get; private set; }

        public DigitalTextureRenameCategoryCmd()
        {
            if (Instance == null)
                Instance = this;
        }

        public override string EnglishName
        {
            get { return "B_DigitalTextureRenameCategory"; }
        }

        protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
        {
            string oldCat = string.Empty;
            // The old name is passed to the manager exactly as typed; it is not checked against
            // existing categories here.
            if (RhinoGet.GetString(I18n.Tr("Name of the category to rename"), false, ref oldCat) != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Nothing; //Handle result codes
            string newCat;
            // The box's return value is not read; only the contents of newCat decide whether to
            // continue.
            Dialogs.ShowEditBox(I18n.Tr("Rename category"), I18n.Tr("Type new name"), string.Empty, false, out newCat);
            if (string.IsNullOrEmpty(newCat))
                return Rhino.Commands.Result.Nothing;
            DigitalTexturesManager manager = DigitalTexturesManager.Acquire();
            manager.RenameCategory(oldCat, newCat);
            UX.DigitalTexturesPanel.RefreshTexturesList(doc);
            return Rhino.Commands.Result.Success;
        }
    }
}
