/*
 * Copies UVs from one source object onto any number of target objects. The source's mapping mesh
 * is fetched first; then the transfer method and distance come from a semi-modal dialog or from
 * command-line options and are saved in settings. Each UV mesh of a target is filled in turn
 * through TextureUtils.TransferUvs, using one shared TransferUvsData whose destination mesh
 * changes at each step. A target is written back only when no error message comes out of its
 * transfers. A progress meter is shown for large targets, and an error message box appears at most
 * once per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using static Callavo.TextureUtils;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace GaltaLio
{
    [System.Runtime.InteropServices.Guid("eedc40e9-6565-4c2c-a624-416d35a10bf1")]
    public class TransferUVsCmd : ExceptionSafeCommand
    {
        static TransferUVsCmd _instance;

        private const string DistanceKey = "setting-distance";
        private const string MethodKey = "setting-method";
        /// <summary>
        /// When one target has more UV meshes than this, the progress meter is shown, and the same
        /// comparison is passed as the flag to TransferUvs.
        /// </summary>
        private const int MaxComponents = 300;
        public TransferUVsCmd()
        {
            _instance = this;
        }

        public static TransferUVsCmd Instance => _instance;

        public override string EnglishName => "B_TransferUVs";

        protected override string CommandContextHelpUrl => "https://uv-plugin-docs.example/docs/uvedit/#b_transferuvs";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            RhinoObject source;
            var objs = new List<RhinoObject>();

            using (var go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Mesh | ObjectType.SubD | ObjectType.Surface | ObjectType.Brep;
                go.SetCommandPrompt(I18n.Tr("Please select the source mesh, subd, surface or polysurface"));
                var geRes = go.Get();
                // Cancel returns Cancel; any other non-object result returns Failure.
                if (geRes == GetResult.Cancel)
                    return Result.Cancel;
                if (geRes != GetResult.Object)
                    return Result.Failure;
                var objRef = go.Object(0);
                source = objRef.Object();
            }
            using (var go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Mesh | ObjectType.SubD | ObjectType.Surface | ObjectType.Brep;
                // With pre-selection disabled, a source that was already selected is not also
                // taken as a target.
                go.DisablePreSelect();
                go.SetCommandPrompt(I18n.Tr("Please select the meshes, subds, surfaces or polysurfaces to transfer the texture on. Press Enter when done"));
                go.AcceptNothing(true);
                // Clicking one member of a group picks up the whole group.
                go.GroupSelect = true;
                // Enter with no picks returns Nothing, which ends the command with Failure below.
                var geRes = go.GetMultiple(1, 0);
                if (geRes == GetResult.Cancel)
                    return Result.Cancel;
                if (geRes != GetResult.Object)
                    return Result.Failure;
                var objRefs = go.Objects();
                foreach (var objRef in objRefs)
                {
                    var ob = objRef.Object();
                    objs.Add(ob);
                }
            }

            // A null mapping mesh ends the command before any settings are asked for.
            var mappingMesh = UvUtils.GetMappingMesh(source);
            if (mappingMesh == null)
                return Result.Failure;


            // Last used method and distance, which default to ray casting and 5.
            var method = base.Settings.GetEnumValue(MethodKey, TransferMethod.RayCast);
            var distance = base.Settings.GetDouble(DistanceKey, 5);
            if (mode == RunMode.Interactive)
            {
                var dlg = new TransferUvsDialog(method, distance);
                // A false return cancels the command without saving settings.
                if (!dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow))
                    return Result.Cancel;
                method = dlg.Method;
                distance = dlg.Distance;
            }
            else
            {
                using (var go = new GetOption())
                {
                    var distanceOption = new OptionDouble(distance);
                    go.AddOptionDouble("Distance", ref distanceOption);
                    // The enum choice has to be read after each pick with GetSelectedEnumValue,
                    // while the distance option keeps its own current value.
                    var inOption = go.AddOptionEnumList("Method", method);
                    // Enter returns Nothing, which ends the loop with the current values.
                    go.AcceptNothing(true);
                    var geRes = go.Get();
                    while (geRes == GetResult.Option)
                    {
                        if (go.OptionIndex() == inOption)
                            method = go.GetSelectedEnumValue<TransferMethod>();
                        geRes = go.Get();
                    }
                    if (geRes == GetResult.Cancel)
                        return Result.Cancel;
                    distance = distanceOption.CurrentValue;
                }
            }
            base.Settings.SetEnumValue(MethodKey, method);
            base.Settings.SetDouble(DistanceKey, distance);


            // Measured once from the source and used as the canvas size when the source carries no
            // UV info.
            var texelDensity = MeshUtils.MeasureTexelDensity(mappingMesh);

            var displayErrorMessageBox = true;
            foreach (var ob in objs)
            {

                // A target with no UV meshes ends the whole command with Failure; targets already
                // processed keep the UVs written to them.
                var sms = UvUtils.GetUvMeshCoords(ob);
                var smCount = sms.Count;
                if (smCount == 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("Error while transfering, no uv object found"));
                    return Result.Failure;
                }
                var hasAsyncProgress = smCount > MaxComponents;
                var meshProgressCount = 0;
                foreach (var ms in sms)
                {
                    meshProgressCount += ms.OriginalMesh.Vertices.Count;
                }
                // Meter total is the vertex count of all the target's UV meshes plus one per mesh;
                // e.g. 400 meshes of 10 vertices give 4400.
                meshProgressCount += smCount;
                if (hasAsyncProgress)
                    StatusBar.ShowProgressMeter(0, meshProgressCount, "Transfering UVs", true, true);

                // Depends only on the source, so every target gets the same canvas size.
                var ud = UvInfoUserData.GetUserData(source);
                double canvasSize;
                if (ud != null)
                    canvasSize = ud.CanvasSize;
                else
                    canvasSize = texelDensity;

                // One data object is reused: the destination starts as the first mesh and is
                // swapped at each step.
                var transferUvsData = new TransferUvsData(method, mappingMesh, sms[0].OriginalMesh, distance);
                var errorMsg = "";
                for (int i = 0; i < smCount; i++)
                {
                    transferUvsData.MeshDest = sms[i].OriginalMesh;
                    // errorMsg is overwritten on each call, and the loop stops at the first
                    // failure, so after the loop it holds the message from the failed call or from
                    // the final one.
                    var res = TextureUtils.TransferUvs(transferUvsData, smCount > MaxComponents, out var uvs, out errorMsg);
                    if (!res)
                    {
                        StatusBar.HideProgressMeter();
                        break;
                    }
                    var converted = UvUtils.ConvertToFloatArray(uvs);
                    sms[i].Uvs.Uvs = converted;
                    sms[i].CanvasSize = canvasSize;
                    if (hasAsyncProgress)
                        StatusBar.UpdateProgressMeter(1, false);
                }
                // Write-back is decided by this message rather than by res.
                if (!String.IsNullOrEmpty(errorMsg))
                {
                    if (displayErrorMessageBox == true && mode == RunMode.Interactive)
                        MessageBox.Show(errorMsg, I18n.Tr("Transfering UVs failed for some objects"), MessageBoxType.Information);
                    // Cleared after the first message box, so later targets that fail are skipped
                    // without another box.
                    displayErrorMessageBox = false;
                }
                else
                {
                    UvUtils.ReplaceUvs(doc, ob, sms);

                    if (hasAsyncProgress)
                    {
                        StatusBar.UpdateProgressMeter(sms.Count, false);
                    }
                    StatusBar.HideProgressMeter();
                    doc.Views.Redraw();
                }
            }
            // The final hide and redraw also cover the case where the last target failed and
            // skipped the branch above.
            StatusBar.HideProgressMeter();
            doc.Views.Redraw();
            return Result.Success;
        }

    }
}
