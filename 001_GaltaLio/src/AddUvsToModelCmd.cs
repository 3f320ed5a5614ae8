/*
 * Turns UV layouts into real mesh objects in the document, placed at a point the user picks. The
 * meshes and their material indices come from MeshesToBake and MaterialsToBake when a caller has
 * already filled them; otherwise they are generated by the UV editor panel's controller. While the
 * user picks, wireframe copies follow the cursor. Once a point is picked, each mesh is duplicated,
 * moved and added with its material. OnCommandFinish clears MeshesToBake, so a later run without
 * new input regenerates the meshes from the panel.
 */
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace GaltaLio
{
    public class AddUvsToModelCmd : ExceptionSafeCommand
    {
        static AddUvsToModelCmd _instance;

        public AddUvsToModelCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the AddUvsToModelCmd command.</summary>
        public static AddUvsToModelCmd Instance => _instance;

        public override string EnglishName => "B_AddUvToModel";

        protected override string OutputName => "uvs";

        protected override string CommandContextHelpUrl => "http://help.example/docs/uvedit/#b_adduvtomodel";

        /// <summary>
        /// Can be filled by the caller before the command runs; when null or empty, SafeRun fills
        /// it from the panel.
        /// </summary>
        internal System.Collections.Generic.List<Rhino.Geometry.Mesh> MeshesToBake { get; set; }
        /// <summary>
        /// Matched to MeshesToBake by index and may be shorter; a mesh with no entry here keeps the
        /// default material from CreateOutputAttributes.
        /// </summary>
        internal System.Collections.Generic.List<int> MaterialsToBake { get; set; }

        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            if (MeshesToBake == null || MeshesToBake.Count == 0)
            {
                // When the panel is not open yet, it is opened and then looked up again, because
                // UvController is needed to produce the meshes.
                var panel = Panels.GetPanel<UvEditorPanel>(doc);
                if (null == panel)
                {
                    Panels.OpenPanel(UvEditorPanel.ThisId);
                    panel = Panels.GetPanel<UvEditorPanel>(doc);
                }
                MeshesToBake = panel.UvController.GenerateUvMeshes(doc, out List<int> materials);
                MaterialsToBake = materials;
            }
            // Checked again because the panel can also return nothing to bake.
            if (MeshesToBake == null || MeshesToBake.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot bake UV meshes. Run the command from the panel"));
                return Result.Failure;
            }

            // The selection color is read once and used to draw every preview mesh.
            var col = Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt(I18n.Tr("Please select where to add the meshes"));
                gp.DynamicDraw += (o, e) =>
                {
                    Transform t = Rhino.Geometry.Transform.Translation(new Vector3d(e.CurrentPoint));
                    foreach(var m in MeshesToBake)
                    {
                        // Each redraw works on a duplicate, so the stored meshes keep their
                        // original coordinates. A vertex at (1,2,0) with the cursor at (10,0,0) is
                        // drawn at (11,2,0).
                        var tM = m.DuplicateMesh();
                        tM.Translate(e.CurrentPoint.X, e.CurrentPoint.Y, e.CurrentPoint.Z);
                        e.Display.DrawMeshWires(tM, col);
                    }
                };

                // Cancel or any other non-point result ends the command with nothing added.
                if(gp.Get() != GetResult.Point)
                    return Result.Nothing;

                var pt = gp.Point();
                for (int i = 0; i < MeshesToBake.Count; i++)
                {
                    var tM = MeshesToBake[i].DuplicateMesh();
                    tM.Translate(pt.X, pt.Y, pt.Z);

                    // Not much to check really, if it wasn't valid the UI wouldn't be able to do the display
                    if(!tM.IsValidWithLog(out string log))
                    {
                        // An invalid mesh is only logged; it is still added below.
                        Log.Error("Problem with baking: " + log);
                    }

                    var atts = CreateOutputAttributes(doc);
                    // Guards against MaterialsToBake being shorter than MeshesToBake.
                    if(MaterialsToBake.Count > i)
                    {
                        atts.MaterialIndex = MaterialsToBake[i];
                        atts.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                    }
                    // The duplicated mesh is added with a history record tied to this command.
                    doc.Objects.AddMesh(tM,
                      atts,
                      new Rhino.DocObjects.HistoryRecord(this, 20240307), false, false);
                }
            }

            return Result.Success;
        }

        protected override void OnCommandFinish(RhinoDoc doc)
        {
            // Clearing the list means the next run regenerates the meshes instead of baking the
            // same ones again.
            MeshesToBake?.Clear();
        }
    }
}
