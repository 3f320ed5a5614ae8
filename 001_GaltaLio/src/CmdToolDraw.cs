/*
 * Provides three commands around tooling blueprints: one builds a drawing from selected geometry,
 * one opens the blocks template file for editing, and one puts the template back from its backup.
 * The draw command widens the user's pick to every member of any group a picked object belongs to
 * and selects them. It then lets a dialog collect settings and hands the id set, the data read
 * from the document and a shared blocks importer to a drawer. The edit command creates the backup
 * copy only when none exists, and the restore command copies that backup over the template and
 * deletes it, so both commands rely on the same pair of file names in the templates folder.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;

using Callavo;
using System.IO;
using System;
using System.Collections.Generic;

namespace GaltaLio
{
    [CommandStyle(Style.ScriptRunner)]
    public class ToolingDrawCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Not reassigned anywhere in this class, so a successful build hides the source objects,
        /// their groups and the section lines.
        /// </summary>
        private bool m_hideAfterBuild = true;
        public ToolingDrawCmd()
        {
            // Each construction replaces the static Instance, so it refers to the most recently
            // created command object.
            Instance = this;
        }

        public static ToolingDrawCmd Instance { get; private set; }

        public override string EnglishName => "B_BlueprintGen";
        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/toolingtools/#b_blueprintgen";
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(Callavo.I18n.Tr("Select the object"));
                go.AcceptNothing(false);
                go.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Surface | ObjectType.SubD | ObjectType.Mesh;

                // At least one object must be picked before the prompt returns an object result.
                GetResult res = go.GetMultiple(1, -1);
                // Both a cancel and any other non-object result end the command as cancelled, with
                // nothing selected or changed.
                if (res == GetResult.Cancel)
                {
                    return Result.Cancel;
                }
                else if (res != GetResult.Object)
                {
                    return Result.Cancel;
                }

                // A set, so an object reached both directly and through a shared group is listed
                // once; the same ids are later given to the drawer and hidden.
                var toSelect = new HashSet<Guid>();
                // Filled as a side effect of GetObjectsInGroups with the indexes of groups that
                // contain a picked object; these groups are hidden after a successful build.
                var groupIndicesToHide = new HashSet<int>();

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    RhinoObject toHide = go.Object(i).Object();
                    toSelect.Add(toHide.Id);
                    toSelect.UnionWith(GetObjectsInGroups(doc, toHide, groupIndicesToHide));
                }
                // Selecting the whole widened set shows which objects the blueprint will include
                // before the dialog opens.
                foreach (var guid in toSelect)
                {
                    RhinoObject ro = doc.Objects.FindId(guid);
                    ro.Select(true);
                }
                doc.Views.Redraw();

                // The same importer instance is passed to both the dialog and the drawer.
                var blocksImporter = new BlocksImporter(new DocAdapter(doc));

                // open dialog to let user select class
                using (ToolingDialog dlg = new ToolingDialog(doc, blocksImporter))
                {
                    dlg.ShowSemiModal(doc, Rhino.UI.RhinoEtoApp.MainWindow);
                    // A false DialogResult means the dialog was dismissed; the command then
                    // cancels before any data is read or anything is built.
                    if (!dlg.DialogResult)
                    {
                        return Result.Cancel;
                    }
                }
                var toolingData = ToolingDrawerData.AcquireFromDoc(doc);
                var toolingDrawer = new ToolingDrawer(doc, toSelect, toolingData, blocksImporter);
                // Both branches report success; only a successful build leads to hiding.
                if (toolingDrawer.Build())
                {
                    if (m_hideAfterBuild)
                    {
                        if (groupIndicesToHide.Count > 0)
                        {
                            foreach (var indx in groupIndicesToHide)
                            {
                                doc.Groups.Hide(indx);
                            }
                        }

                        foreach (var id in toSelect)
                        {
                            doc.Objects.Hide(id, true);
                        }
                        // Each key of SectionLines is used as an object id and hidden together
                        // with the source objects.
                        foreach (var data in toolingData.SectionLines)
                        {
                            doc.Objects.Hide(data.Key, true);
                        }
                        doc.Views.Redraw();
                    }
                    return Result.Success;
                }
                else
                {
                    return Result.Success;
                }
            }
        }

        /// <summary>
        /// Returns the object's id plus the ids of every member of each group that contains it, and
        /// adds those group indexes to groupToHideIndices. Every document group is scanned, and the
        /// member loop for a group stops once the object is found in it. Example: object A in group
        /// 3 with B and C gives {A, B, C} and adds 3; an ungrouped object gives only its own id.
        /// </summary>
        HashSet<Guid> GetObjectsInGroups(RhinoDoc doc, RhinoObject obj, HashSet<int> groupToHideIndices)
        {
            var ids = new HashSet<Guid>();
            if (obj.GroupCount != 0)
            {
                foreach (var group in doc.Groups)
                {
                    int groupIndex = group.Index;
                    RhinoObject[] grpObjs = doc.Groups.GroupMembers(groupIndex);
                    foreach (var go in grpObjs)
                    {
                        if (go.Id == obj.Id)
                        {
                            foreach (var go2 in grpObjs)
                            {
                                ids.Add(go2.Id);
                            }
                            groupToHideIndices.Add(group.Index);
                            break;
                        }
                    }
                }
            }
            else
            {
                ids.Add(obj.Id);
            }
            return ids;
        }
    }

    [CommandStyle(Style.ScriptRunner)]
    public class ToolingEditTemplateCmd : ExceptionSafeCommand
    {
        public ToolingEditTemplateCmd()
        {
            Instance = this;
        }

        public static ToolingEditTemplateCmd Instance { get; private set; }

        public override string EnglishName => "B_BlueprintEditTemplate";
        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/toolingtools/#b_blueprintgen";
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Called before the template file in TemplatesFolder is copied and opened.
            BlocksImporter.LoadDefaultBlocksFile3dm();
            
            var currentPath = Path.Combine(ToolingDrawer.TemplatesFolder, "ToolingBlocksTemplates.3dm");
            var currentPathBack = Path.Combine(ToolingDrawer.TemplatesFolder, "ToolingTemplatesBackUp.3dm");
            // The backup is written only when no backup exists, so later runs keep the first copy
            // instead of overwriting it with an edited template.
            if (!File.Exists(currentPathBack))
            {
                File.Copy(currentPath, currentPathBack);
            }
            // Opens the template file as a Rhino document; the out value is discarded.
            RhinoDoc.Open(Path.Combine(ToolingDrawer.TemplatesFolder, "ToolingBlocksTemplates.3dm"), out _);

            return Result.Success;

        }
    }

    [CommandStyle(Style.ScriptRunner)]
    public class ToolingRestoreDefaultCmd : ExceptionSafeCommand
    {
        public ToolingRestoreDefaultCmd()
        {
            Instance = this;
        }

        public static ToolingRestoreDefaultCmd Instance { get; private set; }

        public override string EnglishName => "B_BlueprintRestoreTemplate";
        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/toolingtools/#b_blueprintgen";
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var currentPath = Path.Combine(ToolingDrawer.TemplatesFolder, "ToolingBlocksTemplates.3dm");
            try
            {
                // Opening with FileShare.None throws while another process holds the file, and the
                // catch turns that into the message asking to close it; OpenOrCreate means a
                // missing template is created empty instead of throwing.
                var fs = File.Open(currentPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
                fs.Close();
            }
            catch
            {
                string msg = Callavo.I18n.Tr("Close") + " ToolingBlocksTemplates.3dm " + Callavo.I18n.Tr("to restore the default one");
                Eto.Forms.MessageBox.Show(msg, Eto.Forms.MessageBoxType.Error);
                return Result.Failure;
            }

            BlocksImporter.LoadDefaultBlocksFile3dm();
            var backupPath = Path.Combine(ToolingDrawer.TemplatesFolder, "ToolingTemplatesBackUp.3dm");
            File.Delete(currentPath);
            if (File.Exists(backupPath))
            {
                File.Copy(backupPath, currentPath);
            }
            // The backup is removed after it has been copied over, so the next edit command makes
            // a fresh backup from the restored template.
            File.Delete(backupPath);
            return Result.Success;

        }
    }
}
