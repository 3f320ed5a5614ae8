/*
 * Builds a binding between two meshes, or along two stretches of one mesh, from a named pattern.
 * The user picks the meshes, then SelectEdge runs once per mesh: it takes the mesh's longest
 * naked-edge loop, lets the user mark a start and an end on it, and ExtractCurve cuts out that
 * stretch. SelectEdgesConduit is the state shared by these steps. SelectEdge writes each perimeter
 * and chosen border into it, and SafeRun reads FirstBorder and SecondBorder back before calling
 * BindingsManager.Create. The pattern, depth and toggles come from stored settings and are written
 * back only after both borders are chosen. The result either replaces the input meshes or is added
 * as new meshes, with optional stitching on top.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GaltaLio
{
    public class BindingsCreateCmd : ExceptionSafeCommand
    {
        public BindingsCreateCmd()
        {
            Instance = this;
        }

        public static BindingsCreateCmd Instance { get; private set; }

        public override string EnglishName => "B_BindingsCreate";

        protected override string OutputName => "binding";

        /// <summary>
        /// Settings keys shared by SetSettings and GetSettings, so each run starts from the
        /// previous run's choices.
        /// </summary>
        const string PatternKey = "setting-bindpattrn";
        const string DepthKey = "setting-binddepth";
        const string JoinKey = "setting-bindjoin";
        const string StitchKey = "setting-bindstitch";
        const string ByEdgeKey = "setting-bindbyedge";
        /// <summary>
        /// Length of the preview direction arrow in screen pixels. Each frame converts it to world
        /// units by dividing by the viewport's world-to-screen scale; at 2 pixels per unit the
        /// arrow is 30 units long.
        /// </summary>
        const double ArrowPixelLength = 60.0;

        protected override string CommandContextHelpUrl => "https://help.example/bxrdocs/utils/#b_bindingscreate";


        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {

            BindingsManager bm = BindingsManager.Acquire(doc);

            // Récupérer les patterns 
            Dictionary<string, BindingsPattern> bdgPatterns = bm.Patterns;
            // The names list keeps the dictionary's key order and is the list handed to the
            // Pattern option, so a list index maps straight back to a key of bdgPatterns.
            List<string> bdgPatternsNames = new List<string>(bdgPatterns.Keys);

            double depthVal;
            bool stitching;
            bool joinToMesh;
            bool selectByEdge;
            // Récupérer la pattern précédemment utilisé
            string optionValue = GetSettings(out depthVal, out stitching, out joinToMesh, out selectByEdge);
            // A stored name that is no longer among the patterns falls back to the first pattern.
            // With an empty list, optionValue keeps the stored name.
            int patternSelected = bdgPatternsNames.IndexOf(optionValue);
            if (patternSelected == -1)
            {
                patternSelected = 0;
                if (bdgPatternsNames.Count > 0)
                    optionValue = bdgPatternsNames[0];
            }

            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select first mesh"));
                // Only whole mesh objects are accepted. The selection is neither cleared on entry
                // nor unselected on exit, because the command clears it explicitly after each
                // pick.
                go.GeometryFilter = ObjectType.Mesh;
                go.GroupSelect = true;
                go.SubObjectSelect = false;
                go.EnableClearObjectsOnEntry(false);
                go.EnableUnselectObjectsOnExit(false);
                go.DeselectAllBeforePostSelect = false;

                // Depth is bounded to 0.1 through 10000 in the option, whatever value was stored.
                OptionDouble optDepth = new OptionDouble(depthVal, 0.1, 10000.0);

                OptionToggle optJoinToMesh = new OptionToggle( joinToMesh, "no", "yes");
                OptionToggle optStiching = new OptionToggle(stitching, "no", "yes");
                OptionToggle optSelectByEdge = new OptionToggle(selectByEdge, "no", "yes");

                // An index of -1 marks an option that was not added because ShowOptions is false.
                int byEdgeIdx = -1;
                int depthIdx = -1;
                int optListIdx = -1;
                int joinListIdx = -1;
                int stitchIdx = -1;
                if (ShowOptions)
                {
                    // Filtre
                    optListIdx = go.AddOptionList(I18n.RhinoTr("Pattern"), bdgPatternsNames, patternSelected);

                    depthIdx = go.AddOptionDouble(I18n.RhinoTr("Depth"), ref optDepth);

                    joinListIdx = go.AddOptionToggle(I18n.RhinoTr("JoinToMesh"), ref optJoinToMesh);

                    stitchIdx = go.AddOptionToggle(I18n.RhinoTr("Stitching"), ref optStiching);

                    byEdgeIdx = go.AddOptionToggle(I18n.RhinoTr("ByEdge"), ref optSelectByEdge);
                }

                // Starting from Option makes the loop prompt at least once. Each option click
                // updates the local copy of that setting and re-prompts, and any other non-object
                // result cancels.
                GetResult res = GetResult.Option;
                while (res != GetResult.Object)
                {
                    res = go.Get();

                    if (res == GetResult.Option)
                    {
                        // check if the user clicked the pattern option's list
                        if (go.OptionIndex() == optListIdx)
                        {
                            // get the last used option
                            CommandLineOption clo = go.Option();
                            // CurrentListOptionIndex indexes the same bdgPatternsNames list passed
                            // to AddOptionList, so it yields the pattern name directly.
                            optionValue = bdgPatternsNames[clo.CurrentListOptionIndex];
                        }
                        else if (go.OptionIndex() == depthIdx)
                        {
                            depthVal = optDepth.CurrentValue;
                        }
                        else if (go.OptionIndex() == joinListIdx)
                        {
                            joinToMesh = optJoinToMesh.CurrentValue;
                        }
                        else if (go.OptionIndex() == stitchIdx)
                        {
                            stitching = optStiching.CurrentValue;
                        }
                        else if (go.OptionIndex() == byEdgeIdx)
                        {
                            selectByEdge = optSelectByEdge.CurrentValue;
                        }
                    }
                    else if (res != GetResult.Object)
                    {
                        return Result.Cancel;
                    }
                }

                ObjRef objRef = go.Object(0);

                // Clearing the pick and allowing an empty answer lets Enter return Nothing, which
                // reuses the first mesh for both sides.
                doc.Objects.UnselectAll();
                go.ClearObjects();
                go.AcceptNothing(true);

                ObjRef objRef2 = null;
                go.SetCommandPrompt(I18n.Tr("Select second mesh or [Enter] to keep the same mesh"));
                res = go.Get();
                if (res != GetResult.Object && res != GetResult.Nothing)
                {
                    return Result.Cancel;
                }

                if (res == GetResult.Nothing) // Si l'utilisateur a appuyé sur Enter
                {
                    objRef2 = objRef;
                }
                else
                {
                    objRef2 = go.Object(0);
                    // Picking the same object explicitly is refused; only Enter may pair a mesh
                    // with itself, and then objRef2 is the same reference as objRef.
                    if (objRef.ObjectId == objRef2.ObjectId)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Objects need to be different"));
                        return Result.Cancel;
                    }
                }
                doc.Objects.UnselectAll();
                doc.Views.Redraw();

                // Select perimeter
                SelectEdgesConduit conduit = new SelectEdgesConduit(doc);

                // The first call fills the conduit's First properties and the second call fills
                // its Second properties. The borders array below relies on that order matching
                // inputMeshes.
                Result resFirstCrv = SelectEdge(doc, objRef.Object(), true, selectByEdge, conduit);
                if (resFirstCrv != Result.Success)
                {
                    conduit.Dispose();
                    return resFirstCrv;
                }

                Result resSecondCrv = SelectEdge(doc, objRef2.Object(), false, selectByEdge, conduit);
                if (resSecondCrv != Result.Success)
                {
                    conduit.Dispose();
                    return resSecondCrv;
                }

                Curve[] borders = new Curve[]
                {
                    conduit.FirstBorder,
                    conduit.SecondBorder
                };

                conduit.Dispose();
                doc.Views.Redraw();

                // Sauvegarder les paramètres choisis
                SetSettings(optionValue, depthVal, stitching, joinToMesh, selectByEdge);

                // Appel du builder
                BindingsPattern bindingPattern = bdgPatterns[optionValue];
                Mesh[] inputMeshes = new Mesh[] { objRef.Object().Geometry as Mesh, objRef2.Object().Geometry as Mesh };

                Mesh[] unityBindingMeshes;
                Curve[] unityStitchingCurves;
                // Create receives the document tolerances, the pattern, both meshes with their
                // borders, the depth and the join flag. Only a true result leads to any change in
                // the document.
                if (BindingsManager.Create(doc.ModelAbsoluteTolerance,
                    doc.ModelAngleToleranceRadians, bindingPattern,
                    inputMeshes, borders, depthVal, joinToMesh, out unityBindingMeshes, out unityStitchingCurves))
                {
                    Mesh joinMesh = null;

                    // When joining, each picked object is replaced by the matching entry of
                    // inputMeshes, and the first input mesh becomes the stitching target.
                    if (joinToMesh)
                    {
                        joinMesh = inputMeshes[0];
                        
                        for (int i = 0; i < 2 ; ++ i)
                        {
                            if (i == 0)
                            {
                                doc.Objects.Replace(objRef.ObjectId, inputMeshes[i]);
                            }
                            else
                            {
                                doc.Objects.Replace(objRef2.ObjectId, inputMeshes[i]);
                            }
                        }
                        
                    }
                    else
                    {
                        // When not joining, every binding mesh is added as a new object with the
                        // command's output attributes, and the first of them receives the
                        // stitching.
                        joinMesh = unityBindingMeshes[0];

                        foreach (var item in unityBindingMeshes)
                        {
                            ObjectAttributes attributes = CreateOutputAttributes(doc, null, "");
                            doc.Objects.AddMesh(item, attributes);
                        }
                    }

                    // Only the first stitching curve is used, and only when stitching is on and
                    // Create supplied curves.
                    if (stitching && unityStitchingCurves != null)
                    {
                        if (inputMeshes[0] != null)
                        {
                            AddStitching(doc, joinMesh, unityStitchingCurves[0]);
                        }
                    }
                }
            }


            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Parameter order is name, depth, stitching, join, by-edge, which differs from the order
        /// of GetSettings' out parameters; callers must match it by position.
        /// </summary>
        public void SetSettings(string name, double depth, bool stiching, bool joinToMesh, bool selectByEdge)
        {
            Settings.SetString(PatternKey, name);
            Settings.SetDouble(DepthKey, depth);
            Settings.SetBool(JoinKey, joinToMesh);
            Settings.SetBool(StitchKey, stiching);
            Settings.SetBool(ByEdgeKey, selectByEdge);
        }

        public string GetSettings(out double depth, out bool stiching, out bool joinToMesh, out bool selectByEdge)
        {
            // Defaults on a first run are the default pattern name, depth 1 and all three toggles
            // off.
            string ptrnName = Settings.GetString(PatternKey, BindingsDefaultPatterns.DefaultPatternName);
            depth = Settings.GetDouble(DepthKey, 1);
            joinToMesh = Settings.GetBool(JoinKey, false);
            stiching = Settings.GetBool(StitchKey, false);
            selectByEdge = Settings.GetBool(ByEdgeKey, false);
            return ptrnName;
        }

        /// <summary>
        /// Static, so the setting is shared by every instance. When it is false the first prompt
        /// shows no options and the stored settings are used unchanged.
        /// </summary>
        public static bool ShowOptions { get; set; } = true;

        /// <summary>
        /// Adds the stitching curve itself as an object, then builds a stitching mesh along it on
        /// the given mesh with fixed settings. The result is true even when the build yields
        /// nothing.
        /// </summary>
        private bool AddStitching(RhinoDoc doc, Mesh mesh, Curve stitchingCurve)
        {
            // Récupérer les patterns 
            StitchingManager sm = StitchingManager.Acquire(doc);
            
            doc.Objects.AddCurve(stitchingCurve);

            // Valeurs par défaut pour le stitching
            if (true)
            {
                Stitching settings = new Stitching();
                settings.ThreadDiam = 0.2;
                settings.Style = Stitching.EStyle.Rounded;
                // The pattern is looked up in the StitchingManager's patterns under the default
                // stitching pattern name.
                settings.Pattern = sm.Patterns[StitchingDefaultPatterns.DefaultPatternName];
                settings.ProjectOnMesh = true;
                settings.ProjectionMaxDistance = 3;

                // Depth is minus half the thread diameter, so a 0.2 thread sits 0.1 below the
                // surface.
                settings.Depth = -0.5 * settings.ThreadDiam;

                StitchingBuilder m_stBuilder = new StitchingBuilder();

                Mesh outputMesh = null;

                Mesh resMesh = m_stBuilder.Build(mesh, stitchingCurve, settings, out outputMesh);

                // Ajouter le mesh du Stitching
                if (resMesh != null)
                {
                    doc.Objects.AddMesh(resMesh);
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the longest naked-edge loop of the mesh as the constraint curve, then asks for a
        /// start and an end on it. Picks can be plain points or, by edge, the mesh edges under the
        /// cursor. The resulting stretch is stored in the conduit's First or Second border
        /// according to isFirst.
        /// </summary>
        Result SelectEdge(RhinoDoc doc, RhinoObject rhObj, bool isFirst, bool selectByEdge, SelectEdgesConduit conduit)
        {
            Mesh mesh = null;
            PolylineCurve constrainCurve;
            List<Curve> borders = new List<Curve>();
            // MaxValue marks an edge that is not resolved yet. The DynamicDraw lambdas assign
            // these captured locals as the cursor moves, so at click time they hold whatever the
            // last drawn frame found.
            double startEdgeParam0 = double.MaxValue;
            double startEdgeParam1 = double.MaxValue;
            double endEdgeParam0 = double.MaxValue;
            double endEdgeParam1 = double.MaxValue;

            // Récupérer les bords du mesh 
            if (rhObj.Geometry is Mesh)
            {
                mesh = (rhObj.Geometry as Mesh);
                Polyline[] naked = mesh.GetNakedEdges();
                // A null result from GetNakedEdges ends the step as a failure.
                if (naked == null)
                    return Result.Failure;

                foreach (var pol in naked)
                {
                    borders.Add(new PolylineCurve(pol));
                }
            }

            // The naked edges are joined, and the longest joined curve is kept. For lengths 10, 42
            // and 7, index 1 wins.
            Curve[] joinedCurves = Curve.JoinCurves(borders);

            if (joinedCurves == null || joinedCurves.Length == 0)
            {
                return Result.Failure;
            }

            
            int maxCrvIdx = 0;
            double maxLength = joinedCurves[0].GetLength();
            for (int i = 1; i < joinedCurves.Length; i++)
            {
                double crvLength = joinedCurves[i].GetLength();
                if (maxLength < crvLength)
                {
                    maxCrvIdx = i;
                    maxLength = crvLength;
                }
            }

            // Convert to polyline curve
            constrainCurve = joinedCurves[maxCrvIdx] as PolylineCurve;
            // Storing the perimeter before prompting makes the conduit draw it in red, with its
            // start and end points, while the user picks.
            if (isFirst)
            {
                conduit.FirstPerimeterCurve = constrainCurve;
            }
            else
            {
                conduit.SecondPerimeterCurve = constrainCurve;
            }
            doc.Views.Redraw();

            

            // One toggle object is added to both prompts, so a flip chosen at the start prompt
            // carries into the end preview and the final extraction.
            OptionToggle optFlipCrv = new OptionToggle(false, I18n.RhinoTr("No"), I18n.RhinoTr("Yes")); 
            var flipOption = I18n.RhinoTr("FlipCurveDirection");
            double startParam = 0;

            using (GetPoint getPoint = new GetPoint())
            {
                getPoint.AddOptionToggle(flipOption, ref optFlipCrv);
                if (selectByEdge)
                {
                    getPoint.SetCommandPrompt(I18n.Tr("Select a point of a start edge"));
                    getPoint.DynamicDraw += (s, e) =>
                    {
                        // A maximum distance of 0 places no limit on the search, so a mesh point
                        // is found wherever the cursor is.
                        MeshPoint mp = mesh.ClosestMeshPoint(e.CurrentPoint, 0);
                        if (mp != null)
                        {
                            // A cursor on a topology edge uses that edge directly. On a face, the
                            // face's edge lying within 0.0001 of the cursor is used instead.
                            if (mp.ComponentIndex.ComponentIndexType == ComponentIndexType.MeshTopologyEdge)
                            {
                                Line edgeLine = mesh.TopologyEdges.EdgeLine(mp.ComponentIndex.Index);
                                e.Display.DrawLine(edgeLine.From, edgeLine.To, System.Drawing.Color.Blue, 5);

                                // Both edge ends are projected onto the constraint curve, and the
                                // parameters are sorted so that param0 is the lower one. A failed
                                // projection resets both to the sentinel.
                                if ( !constrainCurve.ClosestPoint(edgeLine.From, out startEdgeParam0) || 
                                     !constrainCurve.ClosestPoint(edgeLine.To, out startEdgeParam1) )
                                {
                                    startEdgeParam0 = double.MaxValue;
                                    startEdgeParam1 = double.MaxValue;
                                    return;
                                }

                                if (startEdgeParam0 > startEdgeParam1)
                                {
                                    AutoMesh.AM_Util.Swap(ref startEdgeParam0, ref startEdgeParam1);
                                }
                            }
                            else if (mp.ComponentIndex.ComponentIndexType == ComponentIndexType.MeshFace)
                            {
                                int[] edgeIdxs = mesh.TopologyEdges.GetEdgesForFace(mp.ComponentIndex.Index);
                                foreach (var edgeIdx in edgeIdxs)
                                {
                                    Line edgeLine = mesh.TopologyEdges.EdgeLine(edgeIdx);
                                    if (edgeLine.DistanceTo(e.CurrentPoint, true) < 0.0001)
                                    {
                                        e.Display.DrawLine(edgeLine.From, edgeLine.To, System.Drawing.Color.Blue, 5);

                                        if (!constrainCurve.ClosestPoint(edgeLine.From, out startEdgeParam0) ||
                                         !constrainCurve.ClosestPoint(edgeLine.To, out startEdgeParam1))
                                        {
                                            startEdgeParam0 = double.MaxValue;
                                            startEdgeParam1 = double.MaxValue;
                                            return;
                                        }

                                        if (startEdgeParam0 > startEdgeParam1)
                                        {
                                            AutoMesh.AM_Util.Swap(ref startEdgeParam0, ref startEdgeParam1);
                                        }

                                        break;
                                    }
                                }
                            }
                        }

                    };
                }
                else
                {
                    getPoint.SetCommandPrompt(I18n.Tr("Select the start point"));
                }
                


                getPoint.Constrain(constrainCurve, false);
                GetResult result = getPoint.Get();

                // Option clicks only update the flip toggle, so the prompt repeats until a point,
                // a cancel or another result arrives.
                while (result == GetResult.Option)
                {
                    result = getPoint.Get();
                }

                if (result == GetResult.Cancel)
                {
                    return Result.Cancel;
                }
                else if (result == GetResult.Point) // A point is picked, get the parameter with the closest point
                {
                    // In edge mode a click with no edge resolved under the cursor fails the step.
                    if (selectByEdge && ( startEdgeParam0 == double.MaxValue && startEdgeParam1 == double.MaxValue))
                    {
                        return Result.Failure;
                    }

                    // startParam drives the plain-point mode. In edge mode it is replaced after
                    // the end pick by startEdgeParam0.
                    if (!constrainCurve.ClosestPoint(getPoint.Point(), out startParam))
                    {
                        return Result.Failure;
                    }
                }
            }


            double endParam = 0;
            PolylineCurve extractedCurve = null;

            using (GetPoint getPoint1 = new GetPoint())
            {
                getPoint1.AddOptionToggle(flipOption, ref optFlipCrv);

                if (selectByEdge)
                {
                    getPoint1.SetCommandPrompt(I18n.Tr("Select a point of the end edge"));

                    getPoint1.DynamicDraw += (s, e) =>
                    {
                        MeshPoint mp = mesh.ClosestMeshPoint(e.CurrentPoint, 0);
                        if (mp != null)
                        {
                            if (mp.ComponentIndex.ComponentIndexType == ComponentIndexType.MeshTopologyEdge)
                            {
                                Line edgeLine = mesh.TopologyEdges.EdgeLine(mp.ComponentIndex.Index);

                                if (!constrainCurve.ClosestPoint(edgeLine.From, out endEdgeParam0) ||
                                    !constrainCurve.ClosestPoint(edgeLine.To, out endEdgeParam1))
                                {
                                    endEdgeParam0 = double.MaxValue;
                                    endEdgeParam1 = double.MaxValue;
                                    return;
                                }

                                if (endEdgeParam0 > endEdgeParam1)
                                {
                                    AutoMesh.AM_Util.Swap(ref endEdgeParam0, ref endEdgeParam1);
                                }

                                PolylineCurve crvFromTo;
                                Nullable<Line> arrowLine;
                                // The edge preview spans from the low end of the start edge to the
                                // high end of the end edge, so both whole edges are included. With
                                // a start edge at 3..4 and an end edge at 9..10, the span is
                                // 3..10.
                                crvFromTo = ExtractCurve(doc, constrainCurve, startEdgeParam0, endEdgeParam1, optFlipCrv.CurrentValue, out arrowLine);
                                if (crvFromTo != null)
                                {                                
                                    e.Display.DrawPolyline(crvFromTo.ToPolyline(), System.Drawing.Color.Blue, 5);
                                }

                                if (arrowLine.HasValue)
                                {
                                    double stScale;
                                    e.Display.Viewport.GetWorldToScreenScale(arrowLine.Value.From, out stScale);
                                    // Dividing the pixel length by the pixels-per-unit scale keeps
                                    // the arrow a constant on-screen size as the view zooms.
                                    double displayRatio = ArrowPixelLength / stScale;

                                    Line displayArrow = new Line(arrowLine.Value.From, arrowLine.Value.Direction * displayRatio);
                                    e.Display.DrawArrow(displayArrow, System.Drawing.Color.Yellow);
                                }

                            }
                            else if (mp.ComponentIndex.ComponentIndexType == ComponentIndexType.MeshFace)
                            {
                                int[] edgeIdxs = mesh.TopologyEdges.GetEdgesForFace(mp.ComponentIndex.Index);
                                foreach (var edgeIdx in edgeIdxs)
                                {
                                    Line edgeLine = mesh.TopologyEdges.EdgeLine(edgeIdx);
                                    if (edgeLine.DistanceTo(e.CurrentPoint, true) < 0.0001)
                                    {
                                        if (!constrainCurve.ClosestPoint(edgeLine.From, out endEdgeParam0) ||
                                            !constrainCurve.ClosestPoint(edgeLine.To, out endEdgeParam1))
                                        {
                                            endEdgeParam0 = double.MaxValue;
                                            endEdgeParam1 = double.MaxValue;
                                            return;
                                        }

                                        if (endEdgeParam0 > endEdgeParam1)
                                        {
                                            AutoMesh.AM_Util.Swap(ref endEdgeParam0, ref endEdgeParam1);
                                        }

                                        PolylineCurve crvFromTo;
                                        Nullable<Line> arrowLine;
                                        crvFromTo = ExtractCurve(doc, constrainCurve, startEdgeParam0, endEdgeParam1, optFlipCrv.CurrentValue, out arrowLine);
                                        if (crvFromTo != null)
                                        {
                                            e.Display.DrawPolyline(crvFromTo.ToPolyline(), System.Drawing.Color.Blue, 5);
                                        }

                                        if (arrowLine.HasValue)
                                        {
                                            double stScale;
                                            e.Display.Viewport.GetWorldToScreenScale(arrowLine.Value.From, out stScale);
                                            double displayRatio = ArrowPixelLength / stScale;

                                            Line displayArrow = new Line(arrowLine.Value.From, arrowLine.Value.Direction * displayRatio);
                                            e.Display.DrawArrow(displayArrow, System.Drawing.Color.Yellow);
                                        }

                                        break;
                                    }
                                }
                            }
                        }

                    };
                }
                else
                {
                    getPoint1.SetCommandPrompt(I18n.Tr("Select the end point"));

                    getPoint1.DynamicDraw += (s, e) =>
                    {
                        // In point mode the preview runs from the chosen start parameter to the
                        // cursor's parameter on the constraint curve.
                        PolylineCurve crvFromTo = new PolylineCurve();
                        double param;

                        if (constrainCurve.ClosestPoint(e.CurrentPoint, out param))
                        {
                            Nullable<Line> arrowLine;
                            crvFromTo = ExtractCurve(doc, constrainCurve, startParam, param, optFlipCrv.CurrentValue, out arrowLine);
                            if (crvFromTo != null)
                            {
                                e.Display.DrawPolyline(crvFromTo.ToPolyline(), System.Drawing.Color.Blue, 5);
                            }

                            if (arrowLine.HasValue)
                            {
                                double stScale;
                                e.Display.Viewport.GetWorldToScreenScale(arrowLine.Value.From, out stScale);
                                double displayRatio = ArrowPixelLength / stScale;

                                Line displayArrow = new Line(arrowLine.Value.From, arrowLine.Value.Direction * displayRatio);
                                e.Display.DrawArrow(displayArrow, System.Drawing.Color.Yellow);
                            }
                        }

                    };
                }
                
                
                getPoint1.Constrain(constrainCurve, false);
                GetResult result = getPoint1.Get();
                while (result == GetResult.Option)
                {
                    result = getPoint1.Get();
                }

                if (result == GetResult.Cancel)
                {
                    return Result.Cancel;
                }
                else if (result == GetResult.Point) // A point is picked, get the parameter with the closest point
                {
                    
                    if (!constrainCurve.ClosestPoint(getPoint1.Point(), out endParam))
                    {
                        return Result.Failure;
                    }

                    // In edge mode the clicked point only confirms the pick. The span is reset to
                    // the start edge's low parameter and the end edge's high parameter.
                    if (selectByEdge)
                    {
                        if (endEdgeParam0 == double.MaxValue && endEdgeParam1 == double.MaxValue)
                        {
                            return Result.Failure;
                        }
                        startParam = startEdgeParam0;
                        endParam = endEdgeParam1;
                    }

                    // Extraire la courbe exacte
                    Nullable<Line> arrLine;
                    extractedCurve = ExtractCurve(doc, constrainCurve, startParam, endParam, optFlipCrv.CurrentValue, out arrLine); 

                    // A zero-length span or a failed cut yields null, which fails the step.
                    if (extractedCurve == null)
                    {
                        return Result.Failure;
                    }
                }
            }

            if (isFirst)
            {
                conduit.FirstBorder = extractedCurve;
            }
            else
            {
                conduit.SecondBorder = extractedCurve;
            }

            return Result.Success;
        }

        /// <summary>
        /// Cuts the stretch between t0 and t1 out of a polyline curve. It also returns a direction
        /// line at the stretch's end, but only for closed curves. Parameters closer than tol give
        /// null, because no zero-length piece is produced.
        /// </summary>
        PolylineCurve ExtractCurve(RhinoDoc doc, PolylineCurve crv, double t0, double t1, bool flipCurve, out Nullable<Line> arrowLine, double tol = 0.00001)
        {
            arrowLine = null;
            if (Math.Abs(t0 - t1) < tol)
            {
                return null; // Pas de courber de longeur nulle
            }

            // An open curve cannot wrap, so the parameters are ordered ascending. On a closed
            // curve the order is kept, and it decides which way around the loop the piece runs.
            if (!(crv.IsClosed) && t0 > t1)
            {
                AutoMesh.AM_Util.Swap(ref t0, ref t1);
            }

            // Flipping reverses a duplicate and restores the original domain, so the input curve
            // is untouched. Each parameter is mirrored as Max minus t; with domain 0 to 10, t0 = 2
            // and t1 = 7 become 8 and 3.
            if (crv.IsClosed && flipCurve)
            {
                PolylineCurve clone = (crv.Duplicate() as PolylineCurve);
                clone.Reverse();
                clone.Domain = crv.Domain;
                crv = clone;
                t0 = crv.Domain.Max - t0;
                t1 = crv.Domain.Max - t1;
            }
            // The curve is split at both parameters. The piece whose domain starts at t0 within
            // tol is kept, and if several match, the last one wins.
            Curve[] splittedCurves = crv.Split(new double[] { t0, t1 });
            Curve cutCurve = null;
            foreach (var curve in splittedCurves)
            {
                if (Math.Abs(curve.Domain.Min - t0 ) < tol)
                {
                    cutCurve = curve;
                }
            }

            PolylineCurve resCrv = cutCurve as PolylineCurve;

            // A piece that is not already a polyline is converted using the document's absolute
            // and angle tolerances.
            if (resCrv == null && cutCurve != null)
            {
                resCrv = cutCurve.ToPolyline(doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians, 0, 0);
            }

            // Compute arrow
            
            if (crv.IsClosed && resCrv != null)
            {
                // The arrow starts at the piece's end point and runs along its end tangent,
                // showing which side of a closed loop the flip toggle selects.
                arrowLine = new Line(resCrv.PointAtEnd, resCrv.PointAtEnd + resCrv.TangentAtEnd);
            }

            return resCrv;
        }
    }


    /// <summary>
    /// Preview drawn while borders are chosen: perimeter loops in red with their start and end
    /// points, chosen borders in blue. Construction turns drawing on and Dispose only turns it off,
    /// so the owner must dispose it to stop the preview.
    /// </summary>
    class SelectEdgesConduit : CallavoDisplayConduit, IDisposable
    {
        PolylineCurve m_firstPerimeterCurve = null;
        PolylineCurve m_secondPerimeterCurve = null;

        PolylineCurve m_firstEdge = null;
        PolylineCurve m_secondEdge = null;

        public SelectEdgesConduit(RhinoDoc doc) : base(doc)
        {
            Enabled = true;
        }

        public void Dispose()
        {
            Enabled = false;
        }

        public PolylineCurve FirstPerimeterCurve { get => m_firstPerimeterCurve; set => m_firstPerimeterCurve = value; }
        public PolylineCurve SecondPerimeterCurve { get => m_secondPerimeterCurve; set => m_secondPerimeterCurve = value; }

        public PolylineCurve FirstBorder { get => m_firstEdge; set => m_firstEdge = value; }
        public PolylineCurve SecondBorder { get => m_secondEdge; set => m_secondEdge = value; }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!IsValidDoc(e)) return;
            base.PostDrawObjects(e);

            if (m_firstPerimeterCurve != null)
            {
                e.Display.DrawPolyline(m_firstPerimeterCurve.ToPolyline(), System.Drawing.Color.Red, 4);
                // The start and end points of the loop mark where the closed perimeter begins,
                // which is where parameters restart.
                e.Display.DrawPoint(m_firstPerimeterCurve.PointAtStart);
                e.Display.DrawPoint(m_firstPerimeterCurve.PointAtEnd);
            }

            if (m_firstEdge != null)
            {
                e.Display.DrawPolyline(m_firstEdge.ToPolyline(), System.Drawing.Color.Blue, 5);
            }

            if (m_secondPerimeterCurve != null)
            {
                e.Display.DrawPolyline(m_secondPerimeterCurve.ToPolyline(), System.Drawing.Color.Red, 4);
                e.Display.DrawPoint(m_secondPerimeterCurve.PointAtStart);
                e.Display.DrawPoint(m_secondPerimeterCurve.PointAtEnd);
            }

            if (m_secondEdge != null)
            {
                e.Display.DrawPolyline(m_secondEdge.ToPolyline(), System.Drawing.Color.Blue, 5);
            }
        }

    }

}
