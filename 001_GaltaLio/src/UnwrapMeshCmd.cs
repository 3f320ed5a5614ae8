/*
 * Rhino command that lets the user pick meshes, Breps or SubD objects, computes new texture
 * coordinates for them and writes them back. SafeRun gathers the options, which persist in plug-in
 * settings, and the objects, then takes one of two paths. Unwrap solves each storage returned by
 * GetUvMeshCoords, clears pinned vertices, lays the results out and replaces the UVs. UnwrapWelded
 * welds a copy of each mapping mesh, solves every piece separately and maps the results back to
 * the original vertices by position. Both paths return a failure count, which SafeRun uses to
 * decide whether to offer a mesh repair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Render;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.UI.Gumball;
using Rhino.UI;
using Callavo;
using Rhino.Render.ChangeQueue;
using static GaltaLio.UvUtils;

namespace GaltaLio
{
    [CommandStyle(Style.ScriptRunner)]
    public class UnwrapMeshCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        static UnwrapMeshCmd _instance;
        public UnwrapMeshCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the UnwrapMeshCmd command.</summary>
        public static UnwrapMeshCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "B_Unwrap"; }
        }

        protected override string CommandContextHelpUrl => "http://docs.example/bxrdocs/uvedit/#b_unwrap";

        private const string SubDStrategy = "subd_strat";
        private const string StepsKey = "steps_count";
        private const string SizeKey = "canvas_size";
        private const string UseUnweldedEdgesKey = "use_unwelded";
        private const string MethodKey = "unwrap_method";

        /// <summary>
        /// These are indices into the Method option list, in the order Rigid, AngleBased; the
        /// chosen index is stored under MethodKey.
        /// </summary>
        private const int ArapIndex = 0;
        private const int ABFIndex = 1;

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var objs = new List<RhinoObject>();

            var stepsOption = new OptionInteger(Settings.GetInteger(StepsKey, 30));
            var sizeOption = new OptionDouble(Settings.GetDouble(SizeKey, 100.0));
            // OptionToggle takes the off label before the on label, so false means the render mesh
            // and true the control mesh. The value is passed on as useControlPolygon.
            var useSubDForStrategyOption = new OptionToggle(Settings.GetBool(SubDStrategy, false),
                I18n.RhinoTr("UseRenderMesh"), I18n.RhinoTr("UseControlMesh"));
            var useUnweldedEdgesOption = new OptionToggle(Settings.GetBool(UseUnweldedEdgesKey, true),
                I18n.RhinoTr("IgnoreDoubleEdges"), I18n.RhinoTr("SplitAtDoubleEdges"));
            // List options have no ref-bound value, so the selected index is tracked here and
            // updated whenever the user picks the Method option.
            int methodOption = Settings.GetInteger(MethodKey, ArapIndex);
            int clashingCount = 0;
            using (var getObj = new GetObject())
            {
                getObj.SetCommandPrompt("Please select the mesh");
                getObj.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.SubD;
                getObj.AddOptionInteger(I18n.RhinoTr("Steps"), ref stepsOption);
                getObj.AddOptionDouble(I18n.RhinoTr("UVSize"), ref sizeOption);
                getObj.AddOptionToggle(I18n.RhinoTr("SubD"), ref useSubDForStrategyOption);
                getObj.AddOptionToggle(I18n.RhinoTr("Divide"), ref useUnweldedEdgesOption);

                var modeEnum = getObj.AddOptionList(I18n.RhinoTr("Method"), new[] {
                    I18n.RhinoTr("Rigid"),
                    I18n.RhinoTr("AngleBased"),
                }, methodOption);


                var res = GetResult.Option;
                // GetMultiple returns Option each time the user changes an option, so the loop
                // keeps prompting until objects are picked or the prompt ends some other way.
                while (res == GetResult.Option)
                {
                    res = getObj.GetMultiple(0, 0);
                    if (res == GetResult.Option)
                    {
                        if (getObj.OptionIndex() == modeEnum)
                        {
                            var optList = getObj.Option();
                            methodOption = optList.CurrentListOptionIndex;
                        }
                    }
                }


                if (res != GetResult.Object)
                    return Result.Nothing;

                for (int i = 0; i < getObj.ObjectCount; i++)
                {
                    var obj = getObj.Object(i).Object();
                    var mesh = obj.Geometry as Mesh;
                    // Only Mesh geometry is tested here. For a Brep or SubD the null-conditional
                    // yields null, the comparison is false and the object is kept. Meshes with
                    // clashing faces are counted as failures and left out.
                    if (mesh?.Faces.GetClashingFacePairs(-1).Length > 0)
                    {
                        clashingCount++;
                        continue;
                    }
                    objs.Add(obj);
                }
            }

            // Options are saved even when no object was accepted, so the next run starts from
            // these values.
            Settings.SetBool(SubDStrategy, useSubDForStrategyOption.CurrentValue);
            Settings.SetBool(UseUnweldedEdgesKey, useUnweldedEdgesOption.CurrentValue);
            Settings.SetInteger(StepsKey, stepsOption.CurrentValue);
            Settings.SetDouble(SizeKey, sizeOption.CurrentValue);
            Settings.SetInteger(MethodKey, methodOption);

            var methodErrors = new List<string>();
            // An on Divide toggle selects the per-storage path and an off toggle the welded path.
            // Only Unwrap fills methodErrors, so the message below may list no reasons.
            clashingCount +=
                useUnweldedEdgesOption.CurrentValue
                ? Unwrap(doc, objs, stepsOption.CurrentValue, sizeOption.CurrentValue,
                    useSubDForStrategyOption.CurrentValue, methodOption, methodErrors)
                : UnwrapWelded(doc, objs, stepsOption.CurrentValue, sizeOption.CurrentValue,
                    useSubDForStrategyOption.CurrentValue, methodOption);

            // Afterwards exactly the processed objects are selected; skipped clashing meshes are
            // not reselected.
            doc.Objects.UnselectAll();
            foreach (var item in objs)
            {
                doc.Objects.Select(item.Id);
            }

            // A failure from either the selection loop or the unwrap methods brings up the dialog,
            // and Yes runs _MeshRepair as a script. The command reports success either way.
            if (clashingCount != 0)
            {
                var message = I18n.Tr("Some errors occurred while unwrapping") + ": ";
                for (int i = 0; i < methodErrors.Count; i++)
                {
                    message += "\n  • " + methodErrors[i];
                }

                message += "\n\n" + I18n.Tr("Do you want to try to repair these meshes?");
                var hint = Dialogs.ShowMessage(message, I18n.Tr("Error unwrapping"),
                    ShowMessageButton.YesNo,
                    ShowMessageIcon.Error);
                if (hint == ShowMessageResult.Yes)
                {
                    RhinoApp.RunScript("_MeshRepair", false);
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Returns false as soon as any storage's UV bounding-box diagonal exceeds the fixed limit;
        /// an empty list returns true.
        /// </summary>
        private bool ObjectFitIntoUdim(List<MeshStorage> flatList)
        {
            foreach (var uvMeshCoord in flatList)
            {
                if (uvMeshCoord.Uvs.GetBounds().Diagonal.Length > 1.41423356)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hides the progress meter that Unwrap and UnwrapWelded show while solving.
        /// </summary>
        protected override void OnCommandFinish(RhinoDoc doc)
        {
            Rhino.UI.StatusBar.HideProgressMeter();
        }

        private int Unwrap(RhinoDoc doc,
            List<RhinoObject> objs, int stepCount, double canvasSize, bool useControlPolygon, int method, List<string> methodErrors)
        {
            // Storages are built for every object first so the total step count is known for the
            // progress meter. For example, two objects with 3 and 1 storages at 30 steps give 120
            // ticks.
            int totalSteps = 0;
            var objStorage = new List<List<MeshStorage>>();
            for (int i = 0; i < objs.Count; i++)
            {
                var meshes = GetUvMeshCoords(objs[i], true, useControlPolygon);
                totalSteps += stepCount * meshes.Count;
                objStorage.Add(meshes);
            }
            Rhino.UI.StatusBar.ShowProgressMeter(0, totalSteps, "Unwrapping", true, true);
            int clashingCount = 0;
            var flatList = new List<MeshStorage>();
            for (int i = 0; i < objs.Count; i++)
            {
                clashingCount += UnwrapSingle(objStorage[i], stepCount, canvasSize, method, ref methodErrors);
                flatList.AddRange(objStorage[i]);
            }

            // Pinned vertices on every storage are cleared after solving, and one message is
            // printed if any storage had them.
            bool hasPinnedVerts = false;
            for (int i = 0; i < flatList.Count; i++)
            {
                if (flatList[i].PinnedVerts.Count > 0)
                {
                    hasPinnedVerts = true;
                    flatList[i].PinnedVerts.Clear();
                }
            }

            if (hasPinnedVerts)
            {
                RhinoApp.WriteLine(I18n.Tr("Resetting pinned vertices"));
            }

            // The || short-circuits, so LayoutMeshes runs only when every storage fits. Either
            // failure just prints a message, and the UVs are still written.
            if (!ObjectFitIntoUdim(flatList) ||
                !UnwrapUtils.LayoutMeshes(GetPureUvMeshes(flatList), 1024, 1))
            {
                RhinoApp.WriteLine(I18n.Tr("Unable to layout meshes"));
            }

            // Each object's UVs are replaced from its own storage list, which sits at the same
            // index as the object in objs.
            for (int i = 0; i < objs.Count; i++)
            {
                ReplaceUvs(doc, objs[i], objStorage[i]);
            }
            return clashingCount;
        }

        /// <summary>
        /// Returns the number of storages rejected by IsValid, and appends each rejection message
        /// to errors. A null solver or a failed AngleBasedFlattening skips the storage without
        /// counting it, and CanvasSize and MakeCorrectSideUp are then skipped too.
        /// </summary>
        private int UnwrapSingle(
            List<UvUtils.MeshStorage> storage, int steps, double uvSize, int method,
            ref List<String> errors)
        {
            int clashingCount = 0;
            for (int i = 0; i < storage.Count; i++)
            {
                var mesh = storage[i].OriginalMesh;
                UvMesh uvMeshCoord = storage[i].Uvs;
                // UVs are sized to the vertex count before the validity check, so even a rejected
                // storage holds an array of matching length.
                uvMeshCoord.InitUvs(mesh.Vertices.Count);
                if (!storage[i].IsValid(out string err))
                {
                    clashingCount++;
                    errors.Add(err);
                    continue;
                }
                // Quads are split into triangles, giving three indices per triangle, which is why
                // Length / 3 is passed as the triangle count.
                var triChunk = mesh.Faces.ToIntArray(true);
                var chunk = mesh.Vertices.ToFloatArray();
                if (method == ArapIndex)
                {
                    using (var arap = UnwrapUtils.Arap.Create(
                       chunk, mesh.Vertices.Count, triChunk, triChunk.Length / 3, null, null, uvMeshCoord.Uvs, false, uvSize))
                    {
                        if (arap is null)
                            continue;
                        // Each solver step advances the progress meter by one and yields to Rhino
                        // through Wait so the UI can repaint.
                        for (int j = 0; j < steps; j++)
                        {
                            arap.Step();
                            Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
                            Rhino.RhinoApp.Wait();
                        }
                    }
                }
                else if (method == ABFIndex)
                {
                    var outUvs = uvMeshCoord.Uvs;
                    if (!UnwrapUtils.AngleBasedFlattening(chunk, triChunk, uvSize, steps, ref outUvs))
                        continue;
                }

                storage[i].CanvasSize = uvSize;
                uvMeshCoord.MakeCorrectSideUp();
            }

            return clashingCount;
        }

        /// <summary>
        /// Returns the number of exploded pieces for which the solver could not be created; those
        /// pieces get no UVs written.
        /// </summary>
        private int UnwrapWelded(RhinoDoc doc,
            List<RhinoObject> objs, int stepCount, double canvasSize, bool useControlPolygon, int method)
        {
            int clashingCount = 0;
            Rhino.UI.StatusBar.ShowProgressMeter(0, objs.Count * stepCount, "Unwrapping", true, true);
            for (int i = 0; i < objs.Count; i++)
            {
                Mesh mapMesh = null;
                var mesh = GetMappingMesh(objs[i], true, useControlPolygon,
                    out int channel, out TextureMapping mapping, ref mapMesh);
                // The R-tree indexes the vertices of the unwelded mapping mesh so that solved
                // positions can be looked up by location.
                var rtree = Callavo.MeshUtils.GenRtree(mesh);
                var weldedMesh = mesh.DuplicateMesh();
                // An angle tolerance of pi welds across every crease before ExplodeMesh splits the
                // copy into pieces that are solved one by one.
                weldedMesh.Weld(Math.PI);
                // Holds one u,v pair per vertex of the unwelded mesh; any vertex that no lookup
                // reaches stays at (0, 0).
                var originalUvs = new float[mesh.Vertices.Count * 2];
                var explodedMeshes = Callavo.MeshUtils.ExplodeMesh(weldedMesh);

                for (int k = 0; k < explodedMeshes.Length; k++)
                {
                    var chunk = explodedMeshes[k].Vertices.ToFloatArray();
                    var vertex_count = explodedMeshes[k].Vertices.Count;
                    var triChunk = explodedMeshes[k].Faces.ToIntArray(true);
                    var explodedOutUvs = new float[vertex_count * 2];
                    using (var arap = UnwrapUtils.Arap.Create(
                        chunk, vertex_count, triChunk, triChunk.Length / 3, null, null, explodedOutUvs, false, canvasSize))
                    {
                        if (arap is null)
                        {
                            clashingCount++;
                            continue;
                        }
                        for (int j = 0; j < stepCount; j++)
                        {
                            arap.Step();
                            Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
                            Rhino.RhinoApp.Wait();
                        }
                    }
                    for (int j = 0; j < vertex_count; j++)
                    {
                        // Every original vertex within the model's absolute tolerance of a piece
                        // vertex takes that vertex's UV. Coincident vertices split at seams in the
                        // original mesh therefore end up sharing one coordinate.
                        rtree.Search(new Sphere(explodedMeshes[k].Vertices[j], doc.ModelAbsoluteTolerance),
                            (object s, RTreeEventArgs e) =>
                            {
                                originalUvs[e.Id * 2 + 0] = explodedOutUvs[j * 2 + 0];
                                originalUvs[e.Id * 2 + 1] = explodedOutUvs[j * 2 + 1];
                            });
                    }
                }

                // The result is packed as a single storage with an identity transform so
                // ReplaceUvs writes it the same way as Unwrap's output; no layout step runs on
                // this path.
                var result = new MeshStorage(objs[i].Id)
                {
                    OriginalMesh = mesh,
                    Uvs = new UvMesh { Uvs = originalUvs },
                    Channel = channel,
                    CanvasSize = canvasSize,
                    StoredTrafo = Rhino.Geometry.Transform.Identity
                };
                ReplaceUvs(doc, objs[i], new List<MeshStorage>() { result });
            }

            return clashingCount;
        }
    }
}
