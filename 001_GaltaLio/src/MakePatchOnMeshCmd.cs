/*
 * Builds a patch mesh bounded by a curve drawn on a support object. It either cuts the support
 * mesh along the pulled curve, or flattens the curve into the support's UV space, meshes it there
 * and maps the result back. SafeRun asks for the curve and builds a first patch through
 * InitializePatch. It then loops: it quad-remeshes the current patch to the chosen edge length,
 * shows it through PreviewConduit and collects guide curves until the user finishes. PatchData
 * caches the split components and the two Remapper instances, so switching modes reuses them. The
 * final patch is remeshed once more and added as a mesh, or as a SubD when the support is a SubD
 * object.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GaltaLio
{
    /// <summary>
    /// See: http://developer.rhino3d.com/guides/opennurbs/custom-mesh-classes/
    /// See: http://developer.rhino3d.com/api/RhinoCommon/html/T_Rhino_Geometry_Mesh.htm
    /// </summary>
    public class MakePatchOnMeshCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Reassigned by every constructor call, so Instance returns the most recently created
        /// command object.
        /// </summary>
        static MakePatchOnMeshCmd _instance;

        public MakePatchOnMeshCmd ()
        {
            _instance = this;
        }

        // Singleton to provide shared access to command in script environment (GHCS)
        public static MakePatchOnMeshCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "B_MakePatchOnMesh"; }
        }


        protected override string OutputName
        {
            get { return "patch"; }
        }


        /// <summary>
        /// Tolerance handed to Curve.PullToMesh when the drawn curve is turned into a polyline
        /// lying on the support mesh.
        /// </summary>
        const double PullTolerance = 0.1;
        /// <summary>
        /// Cast to float and passed, together with EdgeLenRemapper, to both Remapper instances
        /// built in CreateRemappers.
        /// </summary>
        const double RemapTolerance = 10;
        const double SplitTolerance = .00001;
        /// <summary>
        /// Limit on the mean squared distance from the pulled curve's vertices to a split
        /// component. For vertex distances 1 and 2, the mean of 1 and 4 is 2.5, which passes.
        /// </summary>
        const double MaxCurveDistance = 5;
        /// <summary>
        /// Edge length of the planar quad mesh built in UV space. The preview remesh afterwards
        /// applies the user's target length.
        /// </summary>
        const double InitialEdgeLen = 1;
        /// <summary>
        /// Also used as the second edge-length argument of CreatePlanarQuadMesh, besides
        /// configuring both remappers.
        /// </summary>
        const double EdgeLenRemapper = 10;
        /// <summary>
        /// Distance each pulled-curve vertex is moved along its tangent when
        /// TryGetComponentInsideCurve scores the components.
        /// </summary>
        const double TestLineLen = 10;
        /// <summary>
        /// Split pieces with fewer faces than this are dropped before distances are measured.
        /// </summary>
        const int MinFacesCount = 4;

        /// <summary>
        /// Keys under which the edge length and mode are stored after a finished run and read back
        /// as the next defaults.
        /// </summary>
        const string EdgeLenKey = "makepatchonmesh.edgelen";
        const string ModeKey = "makepatchonmesh.mode";


        protected override string CommandContextHelpUrl { get { return "https://help.example/docs/meshgen/#b_makepatchonmesh"; } }


        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Ask for the support mesh
            Mesh supportMesh = EditCurveOnMeshCmd.AskCurveOnGeometry(doc, true, out CurveObject supportCurveObj, out DrawOnMeshUserData supportMeshUserData, out UndoRedoManager.Record rec, out Point3d clickPoint, 0.5);
            if (supportMesh == null)
            {
                return Result.Failure;
            }

            OptionDouble targetEdgeLenghtOption = new OptionDouble(Settings.GetDouble(EdgeLenKey, 2.0));
            // False selects the split mode and true the UV-remapped mode, matching the order of
            // the two labels.
            OptionToggle patchModeOption = new OptionToggle(Settings.GetBool(ModeKey, true), I18n.Tr("RhinoSplit"), I18n.Tr("UVsRemapped"));

            Curve supportCurveNurbs = supportCurveObj.CurveGeometry;
            // The support object is looked up by the id kept in the curve's user data. Without it
            // there are no UVs to test or remap.
            RhinoObject polySrf = doc.Objects.Find(supportMeshUserData.Mesh);
            if (polySrf == null)
            {
                return Result.Failure;
            }

            // Check if the object we are drawing onto has valid uv coordinates that represent a flat plane
            bool uvsAreValid = true;
            List<UvUtils.MeshStorage> uvMeshes = UvUtils.GetUvMeshCoords(polySrf, false, false);
            // A support with no UV meshes, or with any UV mesh lacking coordinates, cannot be
            // remapped. The mode is therefore forced to split before the first patch is built.
            if (uvMeshes == null || uvMeshes.Count == 0 || uvMeshes.Any(m => m.Uvs.Uvs.Length == 0))
            {
                uvsAreValid = false;
                patchModeOption.CurrentValue = false;
            }

            PatchData patchData = new PatchData();
            patchData.SupportObject = polySrf;
            patchData.SupportMesh = supportMesh;
            patchData.Curve = supportCurveNurbs;
            // The first patch decides which PatchData cache gets filled: the split components in
            // split mode, the remappers in UV mode.
            Mesh generatedPatch = InitializePatch(patchData, patchModeOption.CurrentValue, InitialEdgeLen);

            if (generatedPatch == null)
            {
                return Result.Failure;
            }


            OptionToggle complementaryModeOption = new OptionToggle(false, I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));

            // Picked curves accumulate over every pass of the loop and are never cleared, so each
            // later remesh uses all curves picked so far.
            List<Curve> curves = new List<Curve>(); // used for quadremesh guide curves

            using (GetObject go = new GetObject())
            using( PreviewConduit previewer = new PreviewConduit(doc))
            {
                go.AcceptNothing(true);
                go.GeometryFilter = ObjectType.Curve;
                go.SetCommandPrompt(I18n.Tr("Select edge loop curves"));
                int modeOptionIndex = go.AddOptionToggle(I18n.RhinoTr("Mode"), ref patchModeOption);
                int targetEdgeLenOptionIndex = go.AddOptionDouble(I18n.RhinoTr("EdgeLength"), ref targetEdgeLenghtOption);
                // Complementary is offered only when split mode starts with exactly two
                // components, because it swaps to the other one. The mode is tested first, so
                // SplitComponents, which is null in UV mode, is never read there.
                if (patchModeOption.CurrentValue == false && uvsAreValid && patchData.SplitComponents.Count == 2)
                {
                    go.AddOptionToggle(I18n.RhinoTr("Complementary"), ref complementaryModeOption);

                }

                double prevRemeshEdge = targetEdgeLenghtOption.CurrentValue;
                // Starting at Option makes the first pass run before any prompt, so a preview
                // exists when the user is first asked.
                GetResult res = GetResult.Option;
                while (res != GetResult.Cancel && res != GetResult.Nothing)
                {
                    go.DisablePreSelect();

                    // Only a mode change rebuilds the patch. InitializePatch reuses what PatchData
                    // already holds, so toggling back and forth neither splits again nor rebuilds
                    // remappers.
                    if (res == Rhino.Input.GetResult.Option && go.OptionIndex() == modeOptionIndex)
                    {
                        generatedPatch = InitializePatch(patchData, patchModeOption.CurrentValue, InitialEdgeLen);
                        if (generatedPatch == null)
                        {
                            return Result.Failure;
                        }
                    }

                    if (patchModeOption.CurrentValue == false)
                    {
                        // With two components and ComponentIndex 0, turning Complementary on
                        // selects index 1, and the reverse.
                        int compIndex = complementaryModeOption.CurrentValue ? 1 - patchData.ComponentIndex : patchData.ComponentIndex;
                        generatedPatch = patchData.SplitComponents[compIndex];
                    }

                    QuadRemeshParameters quadRemeshParams = new QuadRemeshParameters();
                    // The edge length is read on every pass, so a changed value shows in the next
                    // preview without rebuilding the patch.
                    quadRemeshParams.TargetEdgeLength = targetEdgeLenghtOption.CurrentValue;
                    Mesh preview = generatedPatch.QuadRemesh(quadRemeshParams, curves); // If we expose the remesh guide curves why not
                    if (preview == null)
                        return Result.Failure;

                    // Assigning the mesh only changes what the conduit draws; the redraw makes it
                    // visible before the next prompt.
                    previewer.PreviewMesh = preview;
                    doc.Views.Redraw();

                    res = go.GetMultiple(1, 0); // min: 1, max: 0 means no upper limit
                    // Enter ends the loop as Nothing, while a pick or an option click runs another
                    // preview pass.
                    if (res == GetResult.Object)
                    {
                        for (int i = 0; i < go.ObjectCount; i++)
                        {
                            Curve curve = go.Object(i).Curve();
                            curves.Add(curve);
                        }
                    }
                }

                // Cancel adds nothing to the document and skips saving the options.
                if (res == Rhino.Input.GetResult.Cancel)
                {
                    return Rhino.Commands.Result.Nothing;
                }
            }

            // Saved only on a finished run, to become the defaults next time.
            Settings.SetDouble(EdgeLenKey, targetEdgeLenghtOption.CurrentValue);
            Settings.SetBool(ModeKey, patchModeOption.CurrentValue);

            // Commit the final version (because of the conduit preview result may be not relevant)
            Mesh resultPatch = generatedPatch.QuadRemesh(new QuadRemeshParameters() { TargetEdgeLength = targetEdgeLenghtOption.CurrentValue }, curves);
            ObjectAttributes attribs = CreateOutputAttributes(doc, polySrf, "");
            if (polySrf is SubDObject)
            {
                // For a SubD support the remeshed quad patch is converted, so the output matches
                // the support's type.
                SubD patchSubD = SubD.CreateFromMesh(resultPatch);
                doc.Objects.AddSubD(patchSubD, attribs);
            }
            else
            {
                doc.Objects.Add(resultPatch, attribs);
            }
            return Result.Success;
        }


        /// <summary>
        /// State shared by SafeRun and InitializePatch. The remappers are filled only in UV mode,
        /// and SplitComponents with ComponentIndex only in split mode, each on first need.
        /// </summary>
        class PatchData
        {
            public Remapper ToUVsRemapper;
            public Remapper ToMeshRemapper;
            public List<Mesh> SplitComponents;
            public int ComponentIndex;
            public Mesh SupportMesh;
            public Curve Curve;
            public RhinoObject SupportObject;
        }




        /// <summary>
        /// Draws the preview mesh as wires during the overlay pass, in the application's feedback
        /// colour. It is enabled on construction and disabled by Dispose.
        /// </summary>
        public class PreviewConduit : Callavo.CallavoDisplayConduit, IDisposable
        {
            public Mesh PreviewMesh;
            public Color PreviewColor;


            public PreviewConduit(RhinoDoc doc) : base(doc)
            {
                Enabled = true;
                PreviewColor = Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor;
            }

            public void Dispose()
            {
                Enabled = false;
            }

            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                if (!IsValidDoc(e))
                {
                    return;
                }

                base.CalculateBoundingBox(e);
                if (PreviewMesh != null)
                {
                    // Adding the preview's box to the view bounds keeps it from being clipped when
                    // it extends past other geometry.
                    e.IncludeBoundingBox(PreviewMesh.GetBoundingBox(false));
                }
            }

            protected override void DrawOverlay(DrawEventArgs e)
            {
                if (!IsValidDoc(e))
                {
                    return;
                }

                base.DrawOverlay(e);

                if (PreviewMesh != null)
                {
                    e.Display.DrawMeshWires(PreviewMesh, PreviewColor);
                }
            }
        }






        /// <summary>
        /// Returns null when the support has no usable UVs, when the remap yields anything but a single curve, or when the split leaves
        /// zero or more than two usable components.
        /// </summary>
        Mesh InitializePatch(PatchData data, bool remappedMode, double edgeLen)
        {
            Mesh generatedMesh = null;
            if (remappedMode)
            {
                // Remappers are built once. A ToUVsRemapper still null after the call means the
                // support had no usable UVs.
                if (data.ToUVsRemapper == null)
                {
                    data.ToMeshRemapper = CreateRemappers(data.SupportObject, data.SupportMesh, out data.ToUVsRemapper);
                    if (data.ToUVsRemapper == null)
                    {
                        return null;
                    }
                }

                generatedMesh = CreatePlanarPatchAndRemap(data, edgeLen);
            }
            else
            {
                // The curve is pulled on each call but split only the first time; later calls
                // reuse the cached components.
                PolylineCurve pCurve = data.Curve.PullToMesh(data.SupportMesh, PullTolerance);

                if (data.SplitComponents == null)
                {
                    Mesh[] splitResult = data.SupportMesh.SplitWithProjectedPolylines(new List<PolylineCurve>() { pCurve }, SplitTolerance);
                    data.SplitComponents = RemoveInvalidComponents(splitResult, pCurve, MaxCurveDistance);
                    if (data.SplitComponents == null)
                    {
                        return null;
                    }

                    // With two components, the one chosen by the tangent test becomes the default
                    // patch.
                    data.ComponentIndex = TryGetComponentInsideCurve(pCurve, data.SplitComponents, TestLineLen);
                }

                generatedMesh = data.SplitComponents[data.ComponentIndex];
            }

            return generatedMesh;
        }


        Mesh CreatePlanarPatchAndRemap(PatchData data, double edgeLen)
        {
            // The drawn curve is carried into UV space. A result other than exactly one curve,
            // including none, makes the method return null.
            Curve[] seamsUVs = data.ToUVsRemapper.Remap(data.Curve);

            if (seamsUVs == null || seamsUVs.Length != 1)
            {
                return null;
            }

            Curve rectilinearUVs = seamsUVs[0];
            // Projecting onto world XY drops any Z component, so the planar mesher receives a flat
            // outline.
            Curve onXYplane = Curve.ProjectToPlane(rectilinearUVs, Plane.WorldXY);
            Mesh planarMesh = MeshUtils.CreatePlanarQuadMesh(onXYplane, edgeLen, EdgeLenRemapper);
            // The flat quad mesh is carried back onto the support through the reverse remapper.
            Mesh remapped = data.ToMeshRemapper.Remap(planarMesh);

            return remapped;
        }


        Remapper CreateRemappers(RhinoObject obj, Mesh mesh, out Remapper toUVsRemapper)
        {
            // Same UV test as in SafeRun; on failure both remappers come back null.
            List<UvUtils.MeshStorage> uvMeshes = UvUtils.GetUvMeshCoords(obj, false, false);
            if (uvMeshes == null || uvMeshes.Count == 0 || uvMeshes.Any(m => m.Uvs.Uvs.Length == 0))
            {
                toUVsRemapper = null;
                return null;
            }
            // All UV pieces are appended into one mesh, so a support made of several meshes maps
            // into a single target.
            Mesh uvMesh = new Mesh();
            foreach (UvUtils.MeshStorage meshStore in uvMeshes)
            {
                uvMesh.Append(meshStore.BuildUvMesh());
            }

            // Each remapper needs its source and target set before Prepare. The two run in
            // opposite directions and share the same parameters.
            toUVsRemapper = new Remapper(EdgeLenRemapper, (float)RemapTolerance);
            toUVsRemapper.SetSourceMesh(mesh);
            toUVsRemapper.SetTargetMesh(uvMesh);
            toUVsRemapper.Prepare();

            Remapper toMeshRemapper;
            toMeshRemapper = new Remapper(EdgeLenRemapper, (float)RemapTolerance);
            toMeshRemapper.SetSourceMesh(uvMesh);
            toMeshRemapper.SetTargetMesh(mesh);
            toMeshRemapper.Prepare();

            return toMeshRemapper;
        }




        /// <summary>
        /// Moves every curve point along the curve tangent by testLineLen and, for each component, accumulates the distance
        /// between the closest mesh point and the curve. Returns the index of the component closer to the curve.
        /// </summary>
        /// <param name="polyCurve"></param>
        /// <param name="splitted"></param>
        /// <param name="testLineLen">Must be much smaller than the patch flange, at least 1</param>
        /// <returns></returns>
        int TryGetComponentInsideCurve(PolylineCurve polyCurve, List<Mesh> splitted, double testLineLen = TestLineLen)
        {
            double dist0 = 0.0;
            double dist1 = 0.0;

            // A single component needs no scoring.
            if (splitted.Count == 1)
            {
                return 0;
            }

            List<Point3d> plusPts = new List<Point3d>();
            for (int i = 0; i < polyCurve.PointCount; i++)
            {
                double t = polyCurve.Parameter(i);
                Vector3d tangent = polyCurve.TangentAt(t);
                // Each test point lies testLineLen along the tangent from a vertex. For example,
                // vertex (0,0,0) with tangent (1,0,0) and length 10 gives (10,0,0).
                Point3d testPoint = polyCurve.Point(i) + tangent * testLineLen;
                for (int j = 0; j < splitted.Count; j++)
                {
                    Mesh component = splitted[j];
                    Point3d closestMeshPt = component.ClosestPoint(testPoint);
                    // Measures how far the component's nearest point to the test point lies from
                    // the curve; a component hugging that spot scores low.
                    polyCurve.ClosestPoint(closestMeshPt, out double t1);
                    Point3d closestCurvePt = polyCurve.PointAt(t1);
                    double distance = closestCurvePt.DistanceTo(closestMeshPt);
                    // Only components 0 and 1 are scored; RemoveInvalidComponents returns at most
                    // two.
                    dist0 += j == 0 ? distance : 0.0;
                    dist1 += j == 1 ? distance : 0.0;
                }
            }

            // Lower total wins and ties give 1. Totals 3.2 and 7.5 return 0.
            if (dist0 < dist1)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }


        /// <summary>
        /// Keeps the valid mesh components near the input curve, out of the result of the SplitWithProjectedPolylines call.
        /// Returns null when none or more than two components are found.
        /// </summary>
        /// <param name="splitted"></param>
        /// <param name="curve"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        List<Mesh> RemoveInvalidComponents(Mesh[] splitted, PolylineCurve curve, double tol = MaxCurveDistance)
        {
            HashSet<Mesh> valid = new HashSet<Mesh>();
            for (int i = 0; i < splitted.Length; i++)
            {
                Mesh component = splitted[i];
                if (!component.IsValid)
                {
                    continue;
                }

                if (component.Faces.Count < MinFacesCount)
                {
                    continue;
                }

                // tol is compared with a mean of squared distances, so the default 5 matches a
                // root-mean-square distance of about 2.24.
                double dist = ComputeCurveMeshDistance(curve, component);
                if (dist < tol)
                {
                    valid.Add(component);
                }
            }

            // A null result makes InitializePatch return null, which ends SafeRun with Failure.
            if (valid.Count == 0 || valid.Count > 2)
            {
                return null;
            }

            return new List<Mesh>(valid);
        }


        double ComputeCurveMeshDistance(PolylineCurve curve, Mesh component)
        {
            double totDist = 0.0;
            for (int i = 0; i < curve.PointCount; i++)
            {
                Point3d curvePt = curve.Point(i);
                Point3d meshPt = component.ClosestPoint(curvePt);
                // Squared distances are summed, so the return value is the mean squared distance.
                // A curve with no points gives 0/0, which is NaN and fails the caller's < test.
                double distance = meshPt.DistanceToSquared(curvePt);
                totDist += distance;
            }

            return totDist / curve.PointCount;
        }


    }
}
