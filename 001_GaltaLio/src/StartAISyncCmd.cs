/*
 * Exports the UV outlines of selected meshes as an Illustrator file beside the saved model and
 * points each mesh at per-index texture PNGs in that folder. An unsaved document is first saved
 * through a dialog so there is a folder to write to. When an earlier sync file exists and the user
 * confirms, it is deleted together with its texture and displacement PNGs. For each mesh, the UV
 * boundary curves and a square canvas frame go on a child layer of AI_Sync, placed side by side
 * along X. A new material and, when chosen, displacement modifiers are also assigned. Objects on
 * those layers are then selected, exported from the Top view, and deleted again, and the folder is
 * opened.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.IO;

namespace GaltaLio
{
    [CommandStyle(Style.Hidden | Style.ScriptRunner)]
    public class StartAISyncCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Fixed names that tie the export to its files: the root layer, the PNG name prefixes, the
        /// export file name, and the settings key for the displacement default.
        /// </summary>
        internal const string LayerNameRoot = "AI_Sync";
        internal const string ImgFileNameRoot = "texture_";
        internal const string DisplFileNameRoot = "displace_";
        internal const string AIFileName = "Textures.ai";
        internal const string DisplacementKey = "displace.key";

        public StartAISyncCmd()
        {
            Instance = this;
        }

        public static StartAISyncCmd Instance { get; private set; }

        public override string EnglishName
        {
            get { return "B_StartAISync"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // The toggle starts from the value stored under DisplacementKey, default off; off
            // reads Nothing, on reads Export.
            OptionToggle optDisplacement = new OptionToggle(Settings.GetBool(DisplacementKey, false), I18n.RhinoTr("Nothing") , I18n.RhinoTr("Export"));

            List<RhinoObject> selectedObjs = new List<RhinoObject>();
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select objects to export"));
                go.AddOptionToggle(I18n.RhinoTr("Displacement"), ref optDisplacement);
                go.GeometryFilter = ObjectType.Mesh;

                // At least one mesh with no upper limit; toggling the option ends GetMultiple with
                // Option, so the loop asks again.
                var res = go.GetMultiple(1, -1);
                while (res == GetResult.Option) res = go.GetMultiple(1, -1);
                if (res != GetResult.Object) return Result.Cancel;

                foreach (var obj in go.Objects())
                    selectedObjs.Add(obj.Object());
            }

            if (selectedObjs.Count < 1) return Result.Cancel;

            // Clears the picked meshes from the selection, so the selected objects exported later
            // are the curves built below.
            doc.Objects.UnselectAll();

            // check if doc is saved
            string folderPath = "";
            // An unsaved document has no path, so Save As both saves the file and sets the folder
            // for every output file.
            if (string.IsNullOrEmpty(doc.Path))
            {
                using (var saveDlg = new Eto.Forms.SaveFileDialog())
                {
                    saveDlg.Title = I18n.Tr("Save current file");
                    var dlgRes = saveDlg.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow);
                    if (dlgRes != Eto.Forms.DialogResult.Ok) return Result.Cancel;
                    folderPath = Path.GetDirectoryName(saveDlg.FileName);
                    doc.SaveAs(saveDlg.FileName);
                }
            }
            else
            {
                folderPath = Directory.GetParent(doc.Path).FullName;
            }
            var filename = Path.Combine(folderPath, AIFileName);

            RhinoDoc onlyDoc = doc;
            // An existing Textures.ai marks an earlier sync in this folder; confirming deletes it
            // and every texture_*.png and displace_*.png file there.
            if (File.Exists(filename))
            {
                string msg = I18n.Tr("Current file was already synced to an illustrator file, do you want to overwrite current sync?");
                var mdlRes = Eto.Forms.MessageBox.Show(msg, Eto.Forms.MessageBoxButtons.YesNo, Eto.Forms.MessageBoxType.Warning);
                if (mdlRes != Eto.Forms.DialogResult.Yes) return Result.Cancel;
                File.Delete(filename);
                string[] files = Directory.GetFiles(folderPath, ImgFileNameRoot + "*.png");
                foreach (string file in files)
                {
                    File.Delete(file);
                }
                files = Directory.GetFiles(folderPath, DisplFileNameRoot + "*.png");
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }

            // Running X offset for each mesh's drawing. With canvas sizes 1024 and 512, the first
            // frame spans 0 to 1024, the second 1034 to 1546, and a third would start at 1556.
            int drawHoriDisplacementted = 0;
            var rootLayer = CommonUtils.AcquireLayer(onlyDoc, LayerNameRoot);
            for (int counter = 0; counter < selectedObjs.Count; counter++)
            {
                var meshObj = selectedObjs[counter];
                int canvasSize = 0;
                // canvasSize comes from the first UV mesh of this object.
                var curveOuts = ExtractUvOutline(meshObj, out canvasSize);
                // A null or empty outline list stops the whole command with Failure; curves
                // already added for earlier meshes stay in the document.
                if (!(curveOuts?.Count > 0))
                {
                    Log.Error("Cannot extract outline of some uv mesh");
                    return Result.Failure;
                }

                // The layer is named after the object's Id, giving each mesh its own child layer
                // under the root.
                var objLayer = CommonUtils.AcquireLayer(onlyDoc, meshObj.Id.ToString());
                objLayer.ParentLayerId = rootLayer.Id;

                var curveAttr = onlyDoc.CreateDefaultAttributes();
                curveAttr.LayerIndex = objLayer.Index;
                foreach (var outCrv in curveOuts)
                {
                    outCrv.Translate(drawHoriDisplacementted, 0, 0);
                    onlyDoc.Objects.Add(outCrv, curveAttr);
                }



                // Five points with the first repeated close the square that marks the canvas
                // bounds at the current offset.
                List<Point3d> pts = new List<Point3d>(5)
                {
                    new Point3d(drawHoriDisplacementted,0,0),
                    new Point3d(drawHoriDisplacementted,canvasSize,0),
                    new Point3d(drawHoriDisplacementted + canvasSize, canvasSize,0),
                    new Point3d(drawHoriDisplacementted + canvasSize,0,0),
                    new Point3d(drawHoriDisplacementted,0,0)
                };

                var plCrv = new PolylineCurve(pts);
                onlyDoc.Objects.Add(plCrv, curveAttr);

                drawHoriDisplacementted = drawHoriDisplacementted + canvasSize + 10;

                // File names follow the selection order: the first mesh gets texture_0.png, the
                // second texture_1.png.
                string filepath = Path.Combine(folderPath, ImgFileNameRoot + counter.ToString() + ".png");
                if (File.Exists(filepath)) File.Delete(filepath);

                // Stays empty when displacement is off; the check on that empty value below skips
                // the displacement modifiers.
                string dispFilePath = string.Empty;
                if (optDisplacement.CurrentValue)
                {
                    dispFilePath = Path.Combine(folderPath, DisplFileNameRoot + counter.ToString() + ".png");
                    if (File.Exists(dispFilePath)) File.Delete(dispFilePath);
                }

                MaterialUtils.AssignNewMaterialWithNewTexture(doc, meshObj, canvasSize, filepath, dispFilePath);

                if (!string.IsNullOrEmpty(dispFilePath))
                    AddDisplacementModifiers(doc, meshObj, dispFilePath);
            }

            // Selects everything on the direct child layers of AI_Sync; these selected objects are
            // what the export and the deletion that follows act on.
            foreach (var layer in rootLayer.GetChildren())
            {
                foreach (var obj in onlyDoc.Objects.FindByLayer(layer))
                {
                    onlyDoc.Objects.Select(obj.Id);
                }
            }

            var currentView = doc.Views.ActiveView;
            // Switches to a Top projection for the export; PreviousViewProjection below restores
            // the earlier view.
            currentView.ActiveViewport.SetProjection(DefinedViewportProjection.Top, "", false);
            currentView.Redraw();
            // export ai file
            RhinoApp.RunScript($"_-ExportWithOrigin 0,0,0 \"{filename}\" _OrderLayers=_Yes _PreserveUnits=Yes _Unit=point _ViewportBoundary=_No _Enter", true);

            // delete the exported objects
            foreach (var selObjs in doc.Objects.GetSelectedObjects(false, false))
            {
                // Deletes the curves and frames drawn for the export; the layers they were on are
                // kept.
                doc.Objects.Delete(selObjs);
            }
            currentView.ActiveViewport.PreviousViewProjection();
            currentView.Redraw();

            FileUtils.OpenFolder(folderPath);

            return Result.Success;
        }

        /// <summary>
        /// Adds two modifiers to the object's modifier stack: a multiresolution modifier at
        /// subdivision 3, then a displacement modifier. The displacement modifier uses a texture
        /// loaded from the given file and added to the document's texture table. They are added in
        /// that order.
        /// </summary>
        private void AddDisplacementModifiers(RhinoDoc doc, RhinoObject obj, string filename)
        {
            var modStack = ModifierStack.Acquire(obj);

            var mrMod = MultiResolutionMod.Create(obj.Id) as MultiResolutionMod;
            mrMod.Subdivision = 3;

            var tex = Rhino.Render.RenderContent.LoadFromFile(filename) as Rhino.Render.RenderTexture;
            doc.RenderTextures.Add(tex);
            var dispMod = DisplacementMod.Create(obj.Id) as DisplacementMod;
            dispMod.SetTexture(doc, tex.Id);

            modStack.Modifiers.Add(mrMod);
            modStack.Modifiers.Add(dispMod);
        }

        /// <summary>
        /// Builds outline curves from each UV mesh's naked edges. canvasSize comes from the first
        /// UV mesh; with no UV meshes the method returns null and sets canvasSize to -1. An invalid
        /// UV mesh is logged and stops the loop, keeping the curves gathered so far. A UV mesh with
        /// no naked edges is skipped.
        /// </summary>
        static List<Curve> ExtractUvOutline(RhinoObject meshObj, out int canvasSize)
        {
            var crvOuts = new List<Curve>();

            var uvMeshes = UvUtils.GetUvMeshCoords(meshObj, true, false);
            if (!(uvMeshes?.Count > 0))
            {
                canvasSize = -1;
                return null;
            }
            canvasSize = (int)uvMeshes[0].CanvasSize;

            bool goAhead = true;
            foreach (var uvMesh in uvMeshes)
            {
                if (!uvMesh.IsValid(out string check))
                {
                    Log.Error("Error while extracting outline: " + check);
                    goAhead = false;
                    break;
                }
                if (!goAhead) break;

                var msh = uvMesh.BuildUvMesh();
                var lns = msh.GetNakedEdges();

                if (lns == null)
                {
                    Log.Error("Cannot extract outline of some uv mesh");
                    continue;
                }

                // One PolyCurve per UV mesh collects edge polylines that chain onto its current
                // end; it is added to the result even if nothing was appended.
                PolyCurve plCrv = new PolyCurve();
                foreach (var l in lns)
                {
                    // An edge polyline is joined when its first or last point lies within 0.01 of
                    // the chain's end. Edges that do not touch the end, or that AppendSegment
                    // rejects, are kept as separate curves.
                    if (l.First.EpsilonEquals(plCrv.PointAtEnd, 0.01) || l.Last.EpsilonEquals(plCrv.PointAtEnd, 0.01))
                    {
                        var success = plCrv.AppendSegment(new PolylineCurve(l));
                        if (!success) crvOuts.Add(new PolylineCurve(l));
                    }
                    else crvOuts.Add(new PolylineCurve(l));
                }

                crvOuts.Add(plCrv);
            }

            return crvOuts;
        }
    }
}
