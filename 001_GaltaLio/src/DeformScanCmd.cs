/*
 * Interactive command that imports an image as a textured mesh, lets the user place it, align it
 * by two point pairs and then warp it by dragging picked points, and finally adds the warped mesh
 * to the document. SafeRun drives the sequence: Initialize sizes the image and stores plane
 * transforms, CreateOptions builds persisted settings, CreateGeometryData and CreateConduit wrap
 * the mesh and its preview, and Finalize writes the result. The shared state is a
 * MeshGeometryData, which holds the original, transformed and deformed meshes, plus a point
 * mapping whose keys are target positions and whose values are positions on the undeformed mesh.
 * The conduit's numbered Points mirror that mapping for display, and options can regenerate the
 * mesh at any prompt. The order of steps matters because each stage applies its transform on top
 * of the previous one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Callavo;

namespace GaltaLio
{
    public class DeformScanCmd : ExceptionSafeCommand
    {
        #region Static Members
        /// <summary>
        /// Set only by the parameterless constructor, so it refers to the most recently created
        /// instance built that way.
        /// </summary>
        static DeformScanCmd _instance;
        public static readonly Color LineColor = Color.Purple;

        /// <summary>
        /// Settings keys for values that survive between runs; the mesh-mode key is read when
        /// options are created.
        /// </summary>
        protected const string EdgeLenKey = "deformscan.edgelen";
        const string TransparencyKey = "deformscan.transparency";
        protected const string MeshModeKey = "deformscan.meshmode";

        /// <summary>
        /// Positions in the Mode option list, compared against BaseOptions.ModeIndex to choose add,
        /// edit or remove behaviour for a picked point.
        /// </summary>
        protected const int AddIndex = 0;
        protected const int EditIndex = 1;
        protected const int RemoveIndex = 2;

        /// <summary>
        /// Percent value; it becomes the material transparency after multiplying by 0.01, so 45
        /// gives 0.45.
        /// </summary>
        const int DefaultTransparency = 45;
        protected const double DefaultEdgeLen = 2.0;

        /// <summary>
        /// Image pixels are scaled by this factor into model units, so a 400 by 300 pixel image
        /// becomes a 40 by 30 unit mesh.
        /// </summary>
        public const double UnitsPerPixel = 0.1;
        #endregion

        public static DeformScanCmd Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Step identifiers, used as keys into CommandPromptDict; values 1 and 2 also serve as the
        /// conduit Points keys of the two alignment anchors, and 0 suppresses the cursor dot in
        /// OnDynamicDraw.
        /// </summary>
        protected const int FirstPosition = 0;
        protected const int TranslationOriginPoint = 1;
        protected const int TranslationTargetPoint = 2;
        protected const int RotationScaleOriginPoint = 3;
        protected const int RotationScaleTargetPoint = 4;
        protected const int DeformationOriginPoint = 5;
        protected const int DeformationTargetPoint = 6;

        public DeformScanCmd()
        {
            _instance = this;
        }

        /// <summary>
        /// Leaves the static instance untouched; the argument is ignored.
        /// </summary>
        public DeformScanCmd(int skipInstance)
        {

        }

        public override string EnglishName
        {
            get { return "B_DeformScan"; }
        }

        protected override string OutputName
        {
            get
            {
                return "deformed";
            }
        }

        /// <summary>
        /// Rebuilt on each read and virtual, so a subclass can replace the wording for any step
        /// key.
        /// </summary>
        protected virtual Dictionary<int, string> CommandPromptDict
        {
            get
            {
                var prompts = new Dictionary<int, string>
                {
                    { FirstPosition, Callavo.I18n.Tr("Please select the target position where the image will be moved to") },
                    { TranslationOriginPoint, Callavo.I18n.Tr("Please select the first point") },
                    { TranslationTargetPoint, Callavo.I18n.Tr("Please select the target position") },
                    { RotationScaleOriginPoint, Callavo.I18n.Tr("Please select the second point on the image") },
                    { RotationScaleTargetPoint, Callavo.I18n.Tr("Please select the target position. The mesh will be rotated and scaled to match that") },
                    { DeformationOriginPoint, Callavo.I18n.Tr("Please select the image point to move") },
                    { DeformationTargetPoint, Callavo.I18n.Tr("Please select the target position") }
                }; 

                return prompts;
            }
        }

        protected override string CommandContextHelpUrl
        {
            get { return "https://help.example/docs/utils/#b_deformscan"; }
        }

        /// <summary>
        /// Runs the whole interaction: place, align by a first point, rotate and scale by a second
        /// point, deform in a loop, then save settings and add the result. Any prompt ending with
        /// something other than a point, an option, undo or Enter returns Cancel without touching
        /// the document.
        /// </summary>
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {            
            // A null result means the user cancelled the file dialog or the image could not be
            // read.
            var meshGenerationData = Initialize(doc, out var filename, out var curves);
            if (meshGenerationData == null)
            {
                return Result.Cancel;
            }

            BaseOptions optInfo = CreateOptions();

            var mapping = new Dictionary<Point3d, Point3d>();
            Mesh origMesh;
            // The Morph toggle chooses between a mesh built from sample vertices and one
            // triangulated at a uniform edge length.
            if (optInfo.SamplesAsVerts.CurrentValue)
            {
                origMesh = DeformScanUtils.GenMeshWithSamplesAsVertices(meshGenerationData, mapping, Point3d.Unset);
            }
            else
            {
                origMesh = DeformScanUtils.GenHomogeneouslyTriangulatedMesh(meshGenerationData, optInfo.EdgeLen.CurrentValue);
            }

            var geoData = CreateGeometryData(origMesh, curves);

            // Disposing the conduit disables it, so the preview disappears on every exit path,
            // including the early Cancel returns.
            using (var conduit = CreateConduit(doc, filename, optInfo))
            {
                conduit.Points = new SortedList<int, Point3d>();

                doc.Views.Redraw();
                // Centre of the image rectangle in world XY, moved onto the construction plane;
                // for a 40 by 30 unit image this is (20, 15, 0) before the plane transform.
                Point3d centerPoint = new Point3d(meshGenerationData.Size.X * 0.5, meshGenerationData.Size.Y * 0.5, 0.0);
                centerPoint.Transform(meshGenerationData.ToCPlane);

                // Get the translation transformation
                Transform trans;
                using (GetPoint translateGp = new GetPoint())
                {
                    translateGp.SetCommandPrompt(CommandPromptDict[FirstPosition]);
                    // Preview works on a duplicate so the stored geometry is not moved until a
                    // point is actually picked.
                    translateGp.DynamicDraw += (s, e) =>
                    {
                        Transform tempTrans = Transform.Translation(e.CurrentPoint - centerPoint);
                        var meshData = geoData.Duplicate();
                        meshData.ApplyTransformation(tempTrans);
                        conduit.OnDynamicDraw(e, meshData, FirstPosition);
                    };
                    if (translateGp.Get() != GetResult.Point)
                    {
                        return Result.Cancel;
                    }
                    trans = Transform.Translation(translateGp.Point() - centerPoint);
                }
                // Stored so later mesh regeneration can reproduce the placement, and later
                // composed with the first alignment move.
                meshGenerationData.Translation = trans;

                geoData.ApplyTransformation(trans);
                conduit.Update(geoData);

                Point3d firstPointOriginal = new Point3d();
                Point3d secondPointOriginal = new Point3d();
                Point3d firstPointTarget = new Point3d();
                Point3d secondPointTarget = new Point3d();
                using (GetPoint firstPointGp = new GetPoint())
                {
                    firstPointGp.SetCommandPrompt(CommandPromptDict[TranslationOriginPoint]);
                    // Picking is restricted to the placed mesh so the first point lies on the
                    // image.
                    firstPointGp.Constrain(geoData.TransformedMesh, false);
                    optInfo.AddOptions(firstPointGp);

                    GetResult firstGetRes = firstPointGp.Get();
                    // Choosing an option returns GetResult.Option instead of a point, so options
                    // are applied and the same prompt is asked again until a point or another
                    // result arrives.
                    while (firstGetRes == GetResult.Option)
                    {
                        optInfo.RegenerateWithNewOptions(ref geoData, conduit, firstPointGp, mapping, meshGenerationData);
                        doc.Views.Redraw();
                        firstGetRes = firstPointGp.Get();
                    }

                    if (firstGetRes != GetResult.Point)
                    {
                        return Result.Cancel;
                    }

                    firstPointOriginal = firstPointGp.Point();


                    firstPointGp.SetCommandPrompt(CommandPromptDict[TranslationTargetPoint]);
                    // The target may be anywhere, so the mesh constraint set for the origin pick
                    // is removed.
                    firstPointGp.ClearConstraints();
                    firstPointGp.DynamicDraw += (s, e) =>
                    {
                        Transform tempTrans = Transform.Translation(e.CurrentPoint - firstPointOriginal);
                        var meshData = geoData.Duplicate();
                        meshData.ApplyTransformation(tempTrans);
                        conduit.OnDynamicDraw(e, meshData, TranslationOriginPoint);
                    };

                    // The persistent drawing is turned off while the dynamic preview shows the
                    // moving mesh, so the mesh is not drawn twice.
                    conduit.Toggle(false);

                    doc.Views.Redraw();

                    GetResult firstTargetGetRes = firstPointGp.Get();
                    while (firstTargetGetRes == GetResult.Option)
                    {
                        optInfo.RegenerateWithNewOptions(ref geoData, conduit, firstPointGp, mapping, meshGenerationData);
                        doc.Views.Redraw();
                        firstTargetGetRes = firstPointGp.Get();
                    }

                    if (firstTargetGetRes != GetResult.Point)
                    {
                        return Result.Cancel;
                    }

                    firstPointTarget = firstPointGp.Point();
                }

                // Composes the alignment move onto the stored placement translation.
                meshGenerationData.Translation *= Transform.Translation(firstPointTarget - firstPointOriginal);
                geoData.ApplyTransformation(Transform.Translation(firstPointTarget - firstPointOriginal));
                // Key 1 labels the first anchor; its dot is excluded from snapping and from edit
                // or remove matching.
                conduit.Points[TranslationOriginPoint] = firstPointTarget;
                conduit.Update(geoData);

                conduit.Toggle(true);
                doc.Views.Redraw();

                using (GetPoint secondPointGp = new GetPoint())
                {
                    secondPointGp.SetCommandPrompt(CommandPromptDict[RotationScaleOriginPoint]);
                    // The rotation-and-scale origin must also lie on the mesh that was just moved.
                    secondPointGp.Constrain(geoData.TransformedMesh, false);
                    optInfo.AddOptions(secondPointGp);


                    GetResult secondGetRes = secondPointGp.Get();
                    while (secondGetRes == GetResult.Option)
                    {
                        optInfo.RegenerateWithNewOptions(ref geoData, conduit, secondPointGp, mapping, meshGenerationData);
                        doc.Views.Redraw();
                        secondGetRes = secondPointGp.Get();
                    }

                    if (secondGetRes != GetResult.Point)
                    {
                        return Result.Cancel;
                    }

                    secondPointOriginal = secondPointGp.Point();


                    secondPointGp.SetCommandPrompt(CommandPromptDict[RotationScaleTargetPoint]);
                    secondPointGp.ClearConstraints();

                    // Preview rotates about the first target point toward the cursor, then scales
                    // about the same point by the ratio of the cursor distance to the rotated
                    // origin's distance, matching what is applied after the pick.
                    secondPointGp.DynamicDraw += (s, e) =>
                    {
                        var meshData = geoData.Duplicate();

                        Transform tempRot = DeformScanUtils.ComputeRotation(firstPointTarget, secondPointOriginal, e.CurrentPoint);
                        meshData.ApplyTransformation(tempRot);

                        Point3d pointCopy = new Point3d(secondPointOriginal);
                        pointCopy.Transform(tempRot);
                        double tempScaleFactor = (e.CurrentPoint - firstPointTarget).Length / (pointCopy - firstPointTarget).Length;
                        Transform tempScale = Transform.Scale(firstPointTarget, tempScaleFactor);
                        meshData.ApplyTransformation(tempScale);
                        // Index 2 makes the cursor dot read "2", the label the second anchor
                        // receives once placed.
                        conduit.OnDynamicDraw(e, meshData, TranslationTargetPoint);
                    };

                    conduit.Toggle(false);
                    doc.Views.Redraw();

                    GetResult secondTargetGetRes = secondPointGp.Get();
                    while (secondTargetGetRes == GetResult.Option)
                    {
                        optInfo.RegenerateWithNewOptions(ref geoData, conduit, secondPointGp, mapping, meshGenerationData);
                        doc.Views.Redraw();
                        secondTargetGetRes = secondPointGp.Get();
                    }
                    if (secondTargetGetRes != GetResult.Point)
                    {
                        return Result.Cancel;
                    }

                    secondPointTarget = secondPointGp.Point();
                }

                meshGenerationData.Rotation = DeformScanUtils.ComputeRotation(firstPointTarget, secondPointOriginal, secondPointTarget);
                // The origin is rotated first so both distances in the ratio are measured from the
                // same centre after rotation.
                secondPointOriginal.Transform(meshGenerationData.Rotation);
                geoData.ApplyTransformation(meshGenerationData.Rotation);


                // Scale factor is target distance over rotated origin distance; if the rotated
                // second point is 10 units from the first target and the second target 15 units
                // away, the factor is 1.5.
                meshGenerationData.ScaleFactor = (secondPointTarget - firstPointTarget).Length / (secondPointOriginal - firstPointTarget).Length;
                meshGenerationData.Scale = Transform.Scale(firstPointTarget, meshGenerationData.ScaleFactor);
                geoData.ApplyTransformation(meshGenerationData.Scale);

                // Each alignment target maps to itself, giving the deformation two entries with no
                // displacement; these are the two entries that make the first deformation point
                // number 3.
                mapping[firstPointTarget] = firstPointTarget;
                mapping[secondPointTarget] = secondPointTarget;

                // The mesh is rebuilt from the generation data, which now carries translation,
                // rotation and scale, instead of keeping the incrementally transformed one.
                if (optInfo.SamplesAsVerts.CurrentValue)
                {
                    geoData.TransformedMesh = DeformScanUtils.GenMeshWithSamplesAsVertices(meshGenerationData, mapping, Point3d.Unset);
                }
                else
                {
                    geoData.TransformedMesh = DeformScanUtils.GenHomogeneouslyTriangulatedMesh(meshGenerationData, optInfo.EdgeLen.CurrentValue);
                }
                conduit.Update(geoData);
                conduit.Points[TranslationTargetPoint] = secondPointTarget;

                conduit.Toggle(true);

                var originalPoint = Point3d.Unset;

                doc.Views.Redraw();


                // Snapshots of the mapping and of the dot labels taken before each pick, popped
                // together on undo so both stay in step.
                var mappingHistory = new Stack<Dictionary<Point3d, Point3d>>();
                var conduitPointsHistory = new Stack<SortedList<int, Point3d>>();
                // Label of the point being placed or edited, filled in by TryRemovePoint before
                // the target pick.
                int nextIndex = -1;
                using (var deformationGp = new GetPoint())
                {
                    // Pressing Enter yields GetResult.Nothing, which ends the loop and leads to
                    // saving the result.
                    deformationGp.AcceptNothing(true);
                    optInfo.AddOptions(deformationGp);
                    optInfo.AddEditModeOption(deformationGp);
                    deformationGp.AcceptUndo(true);

                    // Only draws while a source point is chosen; it previews the deformation with
                    // the cursor added as one more target for that source.
                    deformationGp.DynamicDraw += (s, e) =>
                    {
                        if (originalPoint != Point3d.Unset)
                        {
                            // A copy of the mapping keeps the trial target out of the real mapping
                            // until the user confirms it.
                            var tempMapping = new Dictionary<Point3d, Point3d>(mapping);
                            var tempOriginalPoint = new Point3d(originalPoint);

                            var meshData = geoData.Duplicate();
                            tempMapping[e.CurrentPoint] = tempOriginalPoint;
                            meshData.ApplyDeformation(meshGenerationData, optInfo, tempMapping);
                            conduit.OnDynamicDraw(e, meshData, nextIndex);
                        }
                    };

                    var deformResult = GetResult.Point;
                    // Each pass first asks for a source point on the deformed mesh and then for
                    // its target; undo, options and Enter are handled at both stages.
                    while (deformResult != GetResult.Nothing)
                    {
                        // Reset so the dynamic preview stays idle while the source point is being
                        // picked.
                        originalPoint = Point3d.Unset;

                        conduit.Toggle(true);
                        doc.Views.Redraw();

                        deformationGp.SetCommandPrompt(CommandPromptDict[DeformationOriginPoint]);

                        // Constrained to the deformed mesh because that is what the user currently
                        // sees.
                        deformationGp.Constrain(geoData.DeformedMesh, false);

                        // Outside add mode, existing deformation dots become snap targets so they
                        // can be picked exactly for editing or removal.
                        conduit.UpdateSnapPoints(deformationGp, optInfo.ModeIndex);

                        deformResult = deformationGp.Get();

                        if (deformResult == GetResult.Undo)
                        {
                            // Undo at the source stage restores the state saved before the
                            // previous edit; with an empty history nothing changes.
                            if (mappingHistory.Count != 0)
                            {
                                mapping = mappingHistory.Pop();
                                conduit.Points = conduitPointsHistory.Pop();
                                geoData.ApplyDeformation(meshGenerationData, optInfo, mapping);
                                conduit.Update(geoData);
                            }
                        }
                        else if (deformResult == GetResult.Option)
                        {
                            optInfo.RegenerateWithNewOptions(ref geoData, conduit, deformationGp, mapping, meshGenerationData);
                            doc.Views.Redraw();
                        }
                        else if (deformResult == GetResult.Nothing)
                        {
                            break;
                        }
                        else if (deformResult != GetResult.Point)
                        {
                            return Result.Cancel;
                        }
                        else
                        {
                            // A maximum distance of zero means no distance limit, so the closest
                            // mesh point is always found; it is then converted to the position
                            // stored as the mapping value.
                            var mp = geoData.DeformedMesh.ClosestMeshPoint(deformationGp.Point(), 0.0);
                            originalPoint = DeformScanUtils.GetPointOnOriginalMesh(meshGenerationData, geoData.DeformedMesh, mp);
                            deformationGp.SetCommandPrompt(CommandPromptDict[DeformationTargetPoint]);

                            deformationGp.ClearConstraints();

                            // Snapshots are pushed before TryRemovePoint because that call may
                            // remove an entry in edit or remove mode.
                            mappingHistory.Push(new Dictionary<Point3d, Point3d>(mapping));
                            conduitPointsHistory.Push(new SortedList<int, Point3d>(conduit.Points));

                            // A false result in edit or remove mode means no existing dot was at
                            // the picked point, so the snapshots are discarded and the click has
                            // no effect.
                            if (!conduit.TryRemovePoint(ref mapping, ref nextIndex, deformationGp, optInfo.ModeIndex))
                            {
                                mappingHistory.Pop();
                                conduitPointsHistory.Pop();
                                continue;
                            }

                            // Removal needs no target point; the mesh is re-deformed from the
                            // reduced mapping and the loop asks for the next source.
                            if (optInfo.ModeIndex == RemoveIndex)
                            {
                                geoData.ApplyDeformation(meshGenerationData, optInfo, mapping);
                                conduit.Update(geoData);
                                continue;
                            }

                            // In sample-vertex mode a newly added source point triggers a rebuild
                            // of the mesh from the mapping and that point before the target is
                            // chosen.
                            if (optInfo.SamplesAsVerts.CurrentValue && optInfo.ModeIndex == AddIndex)
                            {
                                geoData.TransformedMesh = DeformScanUtils.GenMeshWithSamplesAsVertices(meshGenerationData, mapping, originalPoint);
                            }

                            conduit.Toggle(false);

                            doc.Views.Redraw();

                            deformationGp.AcceptUndo(true);

                            var deformTargetGetResult = deformationGp.Get();

                            // Undo here pops the snapshot just pushed, returning to the state
                            // before this source pick, including any entry removed by an edit.
                            if (deformTargetGetResult == GetResult.Undo)
                            {
                                if (mappingHistory.Count != 0)
                                {
                                    mapping = mappingHistory.Pop();
                                    conduit.Points = conduitPointsHistory.Pop();
                                    geoData.ApplyDeformation(meshGenerationData, optInfo, mapping);
                                    conduit.Update(geoData);
                                }
                                continue;
                            }
                            else if (deformTargetGetResult == GetResult.Option)
                            {
                                optInfo.RegenerateWithNewOptions(ref geoData, conduit, deformationGp, mapping, meshGenerationData);
                                doc.Views.Redraw();
                                continue;
                            }
                            else if (deformTargetGetResult == GetResult.Nothing)
                            {
                                break;
                            }
                            else if (deformTargetGetResult != GetResult.Point)
                            {
                                return Result.Cancel;
                            }

                            var targetPoint = deformationGp.Point();

                            // Mapping key is the chosen target, value the source on the original
                            // mesh; an edited point returns under its old label because nextIndex
                            // came from the removed entry.
                            mapping[targetPoint] = originalPoint;
                            conduit.Points[nextIndex] = targetPoint;

                            geoData.ApplyDeformation(meshGenerationData, optInfo, mapping);
                            conduit.Update(geoData);
                        }
                    }
                }
            }

            // Only reached by Enter; cancellations return earlier and leave the settings unsaved.
            SaveOptions(optInfo);

            Finalize(doc, optInfo, filename, geoData);
            
            return Result.Success;
        }
        #region Specific Plugin functions
        /// <summary>
        /// Lets the user choose an image file and initializes the size and the matrixes needed for the rest of the command
        /// </summary>
        /// <param name="doc">Current RhinoDocument, no modifications done on this variable</param>
        /// <param name="filename">Full path of the image chosen by the user</param>
        /// <param name="curves">Original curves obtained from the image</param>
        /// <returns>
        /// The mesh generation data, or null if no image could be loaded
        /// </returns>
        virtual internal DeformScanUtils.MeshGenerationData Initialize(RhinoDoc doc, out string filename, out List<Curve> curves)
        {
            // Outputs are nulled first so every early return leaves them defined.
            curves = null;

            filename = null;

            RhinoApp.WriteLine(Callavo.I18n.Tr("Please open an image to import and deform"));

            var fileDialog = new Rhino.UI.OpenFileDialog
            {
                Filter = "Image Files (*.bmp;*.png;*.jpg,*.jpeg)|*.bmp;*.png;*.jpg;*.jpeg"
            };

            if (fileDialog.ShowOpenDialog())
            {
                filename = fileDialog.FileName;
                if(filename == null)
                    return null;


                // The file image is copied into a Bitmap and then disposed, so only its pixel
                // dimensions are used here.
                var tempImage = System.Drawing.Image.FromFile(filename);
                if (tempImage == null)
                {
                    return null;
                }

                Bitmap tempBitmap = new Bitmap(tempImage);
                tempImage.Dispose();


                // Mesh size in model units from pixel counts; see UnitsPerPixel for a worked case.
                double x = UnitsPerPixel * tempBitmap.Width;
                double y = UnitsPerPixel * tempBitmap.Height;

                DeformScanUtils.MeshGenerationData meshGenerationData = new DeformScanUtils.MeshGenerationData();
                
                RhinoView view = doc.Views.ActiveView;
                RhinoViewport viewport = view.ActiveViewport;
				
				// The active construction plane defines where the image is laid out; both
				// directions of the plane-to-world-XY mapping are kept for later mesh generation
				// and placement.
				Plane activeplane = viewport.ConstructionPlane();
				
				Transform origToWorldXY;
				Transform worldXYtoOrig;
				
                origToWorldXY = Transform.PlaneToPlane(activeplane, Plane.WorldXY);
				worldXYtoOrig = Transform.PlaneToPlane(Plane.WorldXY, activeplane);
				
                meshGenerationData.ToWorldXY = origToWorldXY;
                meshGenerationData.ToCPlane = worldXYtoOrig;
                meshGenerationData.Size = new Point2d(x, y);

                return meshGenerationData;
            }

            return null;
        }
        #endregion

        #region Helper functions
        /// <summary>
        /// Virtual so a subclass can carry its curves in its own geometry data; this version
        /// ignores them.
        /// </summary>
        virtual internal MeshGeometryData CreateGeometryData(Mesh mesh, List<Curve> curves = null)
        {
            return new MeshGeometryData(mesh);
        }

        virtual internal BaseDeformConduit CreateConduit(RhinoDoc doc, string filename, BaseOptions optInfo)
        {
            DeformScanOptions opt = optInfo as DeformScanOptions;
            // Transparency percent becomes a 0 to 1 value for the display material.
            return new DeformScanConduit(doc, filename, opt.Transparency.CurrentValue * 0.01);
        }

        virtual internal BaseOptions CreateOptions()
        {
            // Each option reads its saved value or the default; edge length is bounded to 0
            // through 100000000 and transparency to 0 through 100 percent.
            var edgeLen = new OptionDouble(Settings.GetDouble(EdgeLenKey, DefaultEdgeLen), 0.0, 100000000);
            var transparency = new OptionInteger(Settings.GetInteger(TransparencyKey, DefaultTransparency), 0, 100);
            var samplesAsVerts = new OptionToggle(Settings.GetBool(MeshModeKey, true), Callavo.I18n.RhinoTr("Weighted"), Callavo.I18n.RhinoTr("Mesh"));

            // The mode starts as add on every run; it is not read from settings.
            var optInfo = new DeformScanOptions(transparency, edgeLen, samplesAsVerts, AddIndex);

            return optInfo;
        }

        virtual internal void SaveOptions(BaseOptions opt)
        {
            DeformScanOptions options = opt as DeformScanOptions;
            Settings.SetInteger(TransparencyKey, options.Transparency.CurrentValue);
            Settings.SetDouble(EdgeLenKey, options.EdgeLen.CurrentValue);
        }
        /// <summary>
        /// The render material is attached to the object found after adding, and the Rendered
        /// display mode is set per view; CommitChanges is needed so those attribute edits reach the
        /// document object.
        /// </summary>
        virtual internal void Finalize(RhinoDoc doc, BaseOptions opt, string filename, MeshGeometryData data)
        {
            DeformScanOptions options = opt as DeformScanOptions;

            var attributes = CreateOutputAttributes(doc, null, "scan");
            // The material uses the same image file and transparency fraction as the preview.
            var renderMaterial = MaterialUtils.CreateMaterialWithImage(doc, filename, "DeformScan", options.Transparency.CurrentValue * 0.01);
            attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;

            // add the mesh to the main document
            Guid resultGuid = doc.Objects.AddMesh(data.DeformedMesh, attributes);

            // retrieve the object that is actually in the doc
            RhinoObject resultRhinoObject = doc.Objects.Find(resultGuid);
            resultRhinoObject.RenderMaterial = renderMaterial;


            DisplayModeDescription renderedDisplayMode = DisplayModeDescription.FindByName("Rendered");
            foreach (RhinoView view in doc.Views)
            {
                resultRhinoObject.Attributes.SetDisplayModeOverride(renderedDisplayMode, view.ActiveViewportID);
            }
            resultRhinoObject.CommitChanges();
        }
        #endregion

        #region Internal classes
        /// <summary>
        /// Holds three stages of the mesh: as generated, after placement and alignment, and after
        /// point deformation; the preview and the final output both read DeformedMesh.
        /// </summary>
        internal class MeshGeometryData
        {
            #region Properties
            public Mesh OriginalMesh { get; set; } = null;
            public Mesh TransformedMesh { get; set; } = null;
            public Mesh DeformedMesh { get; set; } = null;

            #endregion

            #region Constructors
            public MeshGeometryData()
            {
            }

            /// <summary>
            /// All three properties start as the same mesh instance, so an in-place transform of
            /// one affects the others until they are replaced.
            /// </summary>
            public MeshGeometryData(Mesh originalMesh)
            {
                OriginalMesh = originalMesh;
                TransformedMesh = originalMesh;
                DeformedMesh = originalMesh;
            }
            #endregion

            /// <summary>
            /// The result gets its own copies of all three meshes, letting previews change it
            /// without touching the source.
            /// </summary>
            public virtual MeshGeometryData Duplicate()
            {
                MeshGeometryData res = new MeshGeometryData(OriginalMesh.DuplicateMesh());
                CloneInto(res);
                return res;
            }

            public virtual void CloneInto(MeshGeometryData other)
            {
                other.OriginalMesh = OriginalMesh.DuplicateMesh();
                other.TransformedMesh = TransformedMesh.DuplicateMesh();
                other.DeformedMesh = DeformedMesh.DuplicateMesh();
            }

            #region Helper functions
            /// <summary>
            /// Transforms in place and makes DeformedMesh the same instance, so any previous
            /// deformation is discarded until ApplyDeformation runs again.
            /// </summary>
            virtual internal void ApplyTransformation(Transform trans)
            {
                TransformedMesh.Transform(trans);
                DeformedMesh = TransformedMesh;
            }

            /// <summary>
            /// Always deforms from TransformedMesh with the full mapping, so repeated calls do not
            /// accumulate earlier deformations.
            /// </summary>
            virtual internal void ApplyDeformation(DeformScanUtils.MeshGenerationData meshGenerationData, BaseOptions optInfo, Dictionary<Point3d, Point3d> mapping)
            {
                DeformedMesh = DeformScanUtils.DeformMesh(TransformedMesh, meshGenerationData, optInfo.SamplesAsVerts.CurrentValue, mapping, false);
            }
            #endregion
        }

        /// <summary>
        /// Shared preview: numbered dots for Points, cursor dots during picks, and bookkeeping that
        /// keeps Points and the mapping consistent for edit and remove modes.
        /// </summary>
        internal abstract class BaseDeformConduit : CallavoDisplayConduit, IDisposable
        {
            private Color m_pointsColor = Color.Purple;

            /// <summary>
            /// Keys are the labels shown in the dots, values the target positions; keys 1 and 2 are
            /// the alignment anchors.
            /// </summary>
            public SortedList<int, Point3d> Points = new SortedList<int, Point3d>();

            public BaseDeformConduit(RhinoDoc doc)
                : base(doc)
            {
                Enabled = true;
            }

            abstract internal void Update(MeshGeometryData geoData);
            public void Toggle(bool enabled)
            {
                Enabled = enabled;
            }
            public void Dispose()
            {
                Enabled = false;
            }
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e)) return;
                base.PostDrawObjects(e);
                DrawDots(e);
            }

            /// <summary>
            /// Index 0 marks the initial placement step, which draws existing dots but no cursor
            /// label.
            /// </summary>
            virtual public void OnDynamicDraw(GetPointDrawEventArgs e, MeshGeometryData data, int index)
            {
                if (!IsValidDoc(e))
                    return;
                DrawDots(e);
                if (index == 0)
                    return;

                var dot = new TextDot(index.ToString(), e.CurrentPoint);
                e.Display.DrawDot(dot, m_pointsColor, Color.White, m_pointsColor);
            }

            protected void DrawDots(DrawEventArgs e)
            {
                foreach (var point in Points)
                {
                    var dot = new TextDot(point.Key.ToString(), point.Value);
                    e.Display.DrawDot(dot, m_pointsColor, Color.White, m_pointsColor);
                }
            }

            /// <summary>
            /// In add mode no snapping is added, so a new source point can be picked freely on the
            /// mesh.
            /// </summary>
            internal void UpdateSnapPoints(GetPoint gp, int currentModeIndex)
            {
                if (currentModeIndex != AddIndex)
                {
                    foreach (var p in Points)
                    {
                        if (p.Key != TranslationOriginPoint && p.Key != TranslationTargetPoint)
                        {
                            gp.AddSnapPoint(p.Value);
                        }
                    }
                }
            }


            /// <summary>
            /// Sets nextIndex to one more than the mapping size, so with the two anchors the first
            /// new point is 3. In add mode it returns true at once. Otherwise it removes the first
            /// non-anchor dot whose squared distance to the pick is below Eps, from both Points and
            /// the mapping, and reuses its label.
            /// </summary>
            internal bool TryRemovePoint(ref Dictionary<Point3d, Point3d> mapping, ref int nextIndex, GetPoint gp, int currentIndex)
            {
                nextIndex = mapping.Count + 1;

                if (currentIndex == AddIndex)
                {
                    return true;
                }


                bool removed = false;
                var tempPoints = new SortedList<int, Point3d>(Points);
                foreach (var c in tempPoints)
                {
                    if (c.Key != TranslationOriginPoint && c.Key != TranslationTargetPoint)
                    {
                        if (c.Value.DistanceToSquared(gp.Point()) < DeformScanUtils.Eps)
                        {
                            Points.Remove(c.Key);
                            mapping.Remove(c.Value);
                            nextIndex = c.Key;
                            removed = true;
                            break;
                        }
                    }
                }


                // In remove mode labels are renumbered from 1 in key order; the anchors, holding
                // the smallest keys, stay 1 and 2, and later dots close the gap.
                if (currentIndex == RemoveIndex)
                {
                    SortedList<int, Point3d> tempPoints2 = new SortedList<int, Point3d>(Points);
                    Points.Clear();
                    int index = 1;
                    foreach (var c in tempPoints2)
                    {
                        Points.Add(index, c.Value);
                        index++;
                    }
                }
                return removed;
            }
        }
        /// <summary>
        /// Adds a shaded, semi-transparent image mesh under the base dots and widens the view
        /// bounds to include it.
        /// </summary>
        internal class DeformScanConduit : BaseDeformConduit
        {
            DisplayMaterial m_material;
            DisplayMaterial m_transparencyMaterial;
            /// <summary>
            /// Write-only; takes a 0 to 1 fraction and is updated live when the Transparency option
            /// changes.
            /// </summary>
            public double Transparency { set { m_transparencyMaterial.Transparency = value; } }

            public Mesh MeshToShow { get; set; } = null;

            public DeformScanConduit(RhinoDoc doc, string filename, double transparency) : base(doc)
            {
                Enabled = true;

                m_material = new DisplayMaterial();
                m_material.SetBitmapTexture(filename, true);

                m_transparencyMaterial = new DisplayMaterial();
                m_transparencyMaterial.SetBitmapTexture(filename, true);
                Transparency = transparency;
            }

            override internal void Update(MeshGeometryData geoData)
            {
                MeshToShow = geoData.DeformedMesh;
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e)) return;

                if (MeshToShow != null)
                {
                    // Drawn before the base dots so the dots appear on top of the mesh.
                    e.Display.DrawMeshShaded(MeshToShow, m_transparencyMaterial);
                }

                base.PostDrawObjects(e);
            }

            override public void OnDynamicDraw(GetPointDrawEventArgs e, MeshGeometryData data, int index)
            {
                if (!IsValidDoc(e)) return;

                if (data.DeformedMesh != null)
                {
                    e.Display.DrawMeshShaded(data.DeformedMesh, m_transparencyMaterial);
                }

                base.OnDynamicDraw(e, data, index);
            }

            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                if (!IsValidDoc(e)) return;

                base.CalculateBoundingBox(e);
                if (MeshToShow != null)
                {
                    // Including the mesh keeps it from being clipped when it lies outside the
                    // document's objects.
                    e.IncludeBoundingBox(MeshToShow.GetBoundingBox(false));
                }
            }
        }

        /// <summary>
        /// Wraps the command-line options and remembers the index each one received on the current
        /// GetPoint, so a returned option index can be matched back to it.
        /// </summary>
        internal class BaseOptions
        {
            #region Properties
            private OptionDouble m_edgeLen;
            public OptionDouble EdgeLen
            {
                get
                {
                    return m_edgeLen;
                }
            }

            private OptionToggle m_samplesAsVerts;
            public OptionToggle SamplesAsVerts
            {
                get
                {
                    return m_samplesAsVerts;
                }
            }

            private int m_modeIndex;
            public int ModeIndex { get { return m_modeIndex; } set { m_modeIndex = value; } }
            #endregion

            #region Options Indexes
            /// <summary>
            /// Starting values only; AddOptions and AddEditModeOption overwrite them with the
            /// indices the GetPoint assigns.
            /// </summary>
            protected int m_meshModeOptIndex = 1;
            protected int m_edgeLenOptIndex = 2;
            protected int m_editModeOptIndex = 4;
            #endregion

            public BaseOptions(OptionDouble edgeLen, OptionToggle samplesAsVerts, int modeIndex)
            {
                m_edgeLen = edgeLen;
                m_samplesAsVerts = samplesAsVerts;
                m_modeIndex = modeIndex;
            }
            virtual public void AddOptions(GetPoint gp)
            {
                m_meshModeOptIndex = gp.AddOptionToggle(Callavo.I18n.RhinoTr("Morph"), ref m_samplesAsVerts);
                m_edgeLenOptIndex = gp.AddOptionDouble(Callavo.I18n.RhinoTr("EdgeLen"), ref m_edgeLen);
            }
            public void AddEditModeOption(GetPoint gp)
            {
                m_editModeOptIndex = gp.AddOptionList(Callavo.I18n.RhinoTr("Mode"), new List<string> { Callavo.I18n.RhinoTr("AddPoint"), Callavo.I18n.RhinoTr("EditPoint"), Callavo.I18n.RhinoTr("RemovePoint") }, m_modeIndex);
            }

            /// <summary>
            /// Picks the action from the option just chosen: a mode change only updates ModeIndex,
            /// the Morph toggle rebuilds the mesh in the new style, and an edge length change
            /// rebuilds only when the uniform triangulation is in use. Any other option keeps the
            /// current mesh, and in every rebuilding case the existing mapping is reapplied and the
            /// conduit refreshed.
            /// </summary>
            virtual public void RegenerateWithNewOptions(ref MeshGeometryData data, BaseDeformConduit conduit, GetPoint gp, Dictionary<Point3d, Point3d> mapping, DeformScanUtils.MeshGenerationData meshGenerationData)
            {
                Mesh newMesh = new Mesh();

                if (gp.OptionIndex() == m_editModeOptIndex)
                {
                    int i = gp.Option().CurrentListOptionIndex;
                    ModeIndex = i;
                    return;
                }
                else if (gp.OptionIndex() == m_meshModeOptIndex)
                {
                    if (SamplesAsVerts.CurrentValue)
                    {
                        newMesh = DeformScanUtils.GenMeshWithSamplesAsVertices(meshGenerationData, mapping, Point3d.Unset);
                    }
                    else
                    {
                        newMesh = DeformScanUtils.GenHomogeneouslyTriangulatedMesh(meshGenerationData, EdgeLen.CurrentValue);
                    }
                }
                else if (gp.OptionIndex() == m_edgeLenOptIndex && SamplesAsVerts.CurrentValue == false)
                {
                    newMesh = DeformScanUtils.GenHomogeneouslyTriangulatedMesh(meshGenerationData, EdgeLen.CurrentValue);
                }
                else
                {
                    newMesh = data.TransformedMesh;
                }
                data.TransformedMesh = newMesh;
                data.ApplyDeformation(meshGenerationData, this, mapping);
                conduit.Update(data);
            }
        }
        /// <summary>
        /// Adds the Transparency option on top of the base options.
        /// </summary>
        private class DeformScanOptions : BaseOptions
        {
            #region Properties
            private OptionInteger m_transparency;
            public OptionInteger Transparency
            {
                get
                {
                    return m_transparency;
                }
            }
            #endregion

            #region Options Indexes
            private int m_transparencyOptIndex = 3;
            #endregion

            public DeformScanOptions(OptionInteger transparency, OptionDouble edgeLen, OptionToggle samplesAsVerts, int modeIndex) : base(edgeLen, samplesAsVerts, modeIndex)
            {
                m_transparency = transparency;
            }

            override public void AddOptions(GetPoint gp)
            {
                base.AddOptions(gp);
                m_transparencyOptIndex = gp.AddOptionInteger(Callavo.I18n.RhinoTr("Transparency"), ref m_transparency);
            }

            override public void RegenerateWithNewOptions(ref MeshGeometryData data, BaseDeformConduit conduit, GetPoint gp, Dictionary<Point3d, Point3d> mapping, DeformScanUtils.MeshGenerationData meshGenerationData)
            {
                DeformScanConduit ccond = conduit as DeformScanConduit;
                // A transparency change only updates the preview material and skips mesh
                // regeneration.
                if (gp.OptionIndex() == m_transparencyOptIndex)
                {
                    ccond.Transparency = Transparency.CurrentValue * 0.01;
                    return;
                }
                base.RegenerateWithNewOptions(ref data, conduit, gp, mapping, meshGenerationData);
                ccond.MeshToShow = data.DeformedMesh;
            }
        }
        #endregion
    }
}
