/*
 * Lets the user select faces of a mesh interactively and splits that selection off into a new mesh
 * object. The picked mesh's normals and vertex colours are prepared and a face RTree is built. The
 * original object is then hidden while SplitFaceConduit draws the mesh shaded by vertex colour. A
 * GetPointDraggable loop edits one shared set of face indices in one of two ways. In Brush mode,
 * dragging a circle adds the faces it fully contains, or removes them with Shift. In AdjacentFaces
 * mode, clicking a face grows a region of neighbours with similar normals. Each change is kept on
 * an undo stack and shown by recolouring vertices. On Enter the options are saved and the selected
 * faces are extracted into a new object, and the rest of the mesh can be added as a complementary
 * object.
 */
using System;
using System.Collections.Generic;

using Eto.Forms;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Runtime;

using static Callavo.I18n;

using Callavo;

namespace GaltaLio
{
    /// <summary>
    /// GetPoint that also tracks mouse drags through a CustomBaseMouseCallback, so brush strokes
    /// can act while the button is held.
    /// </summary>
    public class GetPointDraggable : GetPoint
    {
        public CustomBaseMouseCallback Callback;
        RhinoDoc m_doc;

        public GetPointDraggable(RhinoDoc doc)
        {
            m_doc = doc;
            Callback = new CustomBaseMouseCallback(doc);
        }

        /// <summary>
        /// Forces a full view redraw only while dragging, so the vertex colours the conduit draws
        /// are refreshed as the stroke paints them.
        /// </summary>
        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Callback.DragFlag)
            {
                m_doc.Views.Redraw();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the callback together with the point getter; the using block in SafeRun
            // relies on this.
            Callback.Dispose();
            base.Dispose(disposing);
        }
    }

    public class SplitMeshByFaceSelectionCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Colour for selected faces, taken from the application's selected-object colour;
        /// m_noHighlighFaceColor is the base colour for every other vertex.
        /// </summary>
        private readonly System.Drawing.Color m_highlighFaceColor = Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;
        private readonly System.Drawing.Color m_noHighlighFaceColor = System.Drawing.Color.FromArgb(23, 133, 234);
        /// <summary>
        /// Setting keys under which the options are stored between runs.
        /// </summary>
        const string ModeKey = "MODE";
        const string IterationsKey = "ITERATIONS";
        const string NormalThresholdKey = "NORM-THRESH";
        const string GenerateCompMeshKey = "GEN-COMP-MESH";
        const string BrushSizeKey = "BRUSH-SIZE";

        public SplitMeshByFaceSelectionCmd()
        {
            Instance = this;
        }

        public static SplitMeshByFaceSelectionCmd Instance { get; private set; }

        public override string EnglishName => "B_SplitMeshByFaceSelection";
        protected override string OutputName => "splitted";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            //Select Mesh
            Mesh mesh;
            HashSet<int> highlightFaces = new HashSet<int>();
            RTree meshRtree;
            int[] allFaces;
            using (var gs = new GetObject())
            {
                gs.GeometryFilter = ObjectType.Mesh;
                gs.SetCommandPrompt(Tr("Select mesh object"));
                var getrc = gs.Get();
                if (getrc == GetResult.Cancel) { return Result.Cancel; }
                if (getrc != GetResult.Object)
                {
                    RhinoApp.WriteLine(Tr("Unrecognised object"));
                    return Result.Failure;
                }
                var rhobj = gs.Object(0);
                // Vertex colours are painted on this mesh, and faces are later extracted from it.
                mesh = gs.Object(0).Geometry() as Mesh;
                if (mesh == null)
                {
                    RhinoApp.WriteLine(Tr("The selected object is not a valid mesh"));
                    return Result.Failure;
                }
                // Normals are rebuilt and unified so the angle test between face normals compares
                // consistently oriented faces.
                mesh.DestroyTopology();
                mesh.RebuildNormals();
                mesh.UnifyNormals();
                mesh.VertexColors.CreateMonotoneMesh(m_noHighlighFaceColor);
                // Built once and used by the brush to find faces near the cursor; its ids are
                // indices into mesh.Faces, so the face list must not change while selecting.
                meshRtree = RTree.CreateMeshFaceTree(mesh);
                // Lists every face index from 0 to n-1 so the conduit's DrawMeshShaded draws all
                // faces.
                allFaces = new int[mesh.Faces.Count];
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    allFaces[i] = i;
                }

                // The original is hidden while the working copy is drawn by the conduit. It is
                // shown again when this command ends, including on cancel.
                doc.Objects.Hide(rhobj.ObjectId, false);
                EventHandler<CommandEventArgs> show = null;
                // The handler removes itself on its first matching run and ignores other commands
                // that end, so the object is shown again exactly once.
                show = (s, e) => { if (e.CommandId != Id) return; Rhino.Commands.Command.EndCommand -= show; doc.Objects.Show(rhobj.ObjectId, false); };
                Rhino.Commands.Command.EndCommand += show;
            }

            doc.Objects.UnselectAll();
            // True means Brush and false means AdjacentFaces.
            OptionToggle brushModeOpt = new OptionToggle(Settings.GetBool(ModeKey, true), "AdjacentFaces", "Brush");
            OptionToggle generateComplementaryMeshOpt = new OptionToggle(Settings.GetBool(GenerateCompMeshKey, true), "No", "Yes");
            // The brush radius is limited to 0.5 through 50.
            OptionDouble brushSizeOpt = new OptionDouble(Settings.GetDouble(BrushSizeKey, 10.0), 0.5, 50.0);
            // Iterations range from -1 to 50 with -1 as the default; the value goes straight to
            // GetAdjacentMeshFaceIndices.
            OptionInteger iterationsOpt = new OptionInteger(Settings.GetInteger(IterationsKey, -1), -1, 50);
            // The threshold is stored in radians but edited in degrees from 1 to 90; the default
            // 10·π/180 appears as 10, and it is converted back when saved.
            OptionDouble normalThresholdOpt = new OptionDouble(RhinoMath.ToDegrees(Settings.GetDouble(NormalThresholdKey, 10.0 * Math.PI / 180.0)), 1, 90.0);

            using (SplitFaceConduit conduit = new SplitFaceConduit(doc))
            {
                using (var gp = new GetPointDraggable(doc))
                {
                    gp.AcceptUndo(true);
                    gp.AcceptPoint(true);
                    gp.AcceptNothing(true);
                    gp.Constrain(mesh, false);
                    gp.SetCommandPrompt(Tr("Select mesh faces or Enter to finish"));
                    conduit.Mesh = mesh;
                    conduit.Allfaces = allFaces;
                    conduit.FaceSearchTree = meshRtree;
                    // Runs on each mouse move: the conduit gets the cursor and current options,
                    // draws the brush, and while dragging changes the shared highlight set, which
                    // is then repainted onto the vertex colours.
                    gp.DynamicDraw += (s, e) =>
                    {
                        conduit.CurrentPoint = e.CurrentPoint;
                        conduit.IsBrushMode = brushModeOpt.CurrentValue;
                        conduit.BrushSize = brushSizeOpt.CurrentValue;
                        conduit.IsDragging = gp.Callback.DragFlag;
                        conduit.UpdateBrushing(e.Display);
                        if (conduit.IsDragging)
                            ApplyVertexColor(mesh, highlightFaces);
                    };
                    // Each entry is a full copy of the highlight set taken before one edit, so
                    // undo restores a state by replacing the set.
                    Stack<HashSet<int>> previousHighlitedFaceStack = new Stack<HashSet<int>>();
                    HashSet<int> preStrokeFaces = new HashSet<int>(highlightFaces);
                    // Starting with Option makes the first pass build the command options before
                    // the first Get.
                    GetResult findFace = GetResult.Option;
                    do
                    {
                        if (findFace == GetResult.Cancel)
                        {
                            return Result.Cancel;
                        }
                        if (findFace == GetResult.Option)
                        {
                            // Options are rebuilt after every option change because the listed
                            // options depend on the mode: brush size for Brush, iterations and
                            // normal threshold for AdjacentFaces.
                            gp.ClearCommandOptions();
                            gp.AddOptionToggle("Mode", ref brushModeOpt);
                            if (brushModeOpt.CurrentValue)
                            {
                                gp.AddOptionDouble("BrushSize", ref brushSizeOpt);
                                gp.AddOptionToggle("GenerateComplementaryMesh", ref generateComplementaryMeshOpt);
                            }
                            else
                            {
                                gp.AddOptionInteger("Iterations", ref iterationsOpt);
                                gp.AddOptionDouble("NormalThreshold", ref normalThresholdOpt);
                                gp.AddOptionToggle("GenerateComplementaryMesh", ref generateComplementaryMeshOpt);
                            }
                        }
                        else if (findFace == GetResult.Undo && previousHighlitedFaceStack.Count > 0)
                        {
                            // The popped set replaces highlightFaces, and the assignment to
                            // conduit.HighlightFaces below makes the brush edit that set from then
                            // on.
                            highlightFaces = previousHighlitedFaceStack.Pop();
                            ApplyVertexColor(mesh, highlightFaces);
                        }
                        else if (brushModeOpt.CurrentValue)
                        {
                            // In brush mode the conduit changes the set while dragging, so only the
                            // snapshot taken before the stroke is kept for undo here.
                            previousHighlitedFaceStack.Push(preStrokeFaces);
                        }
                        else if (gp.Result() == GetResult.Point)
                        {
                            previousHighlitedFaceStack.Push(new HashSet<int>(highlightFaces));
                            // Click mode: faces reached from the clicked point are found, gaps
                            // between them are filled by GetIncludedFaces, and the result is
                            // merged into the current set.
                            HashSet<int> result = LookupAdjacentFacesByLocation(mesh, gp.Point(), highlightFaces, normalThresholdOpt.CurrentValue, iterationsOpt.CurrentValue);
                            HashSet<int> includedFaces = GetIncludedFaces(mesh, result);
                            highlightFaces.UnionWith(includedFaces);
                            ApplyVertexColor(mesh, highlightFaces);
                        }

                        // Conduit and command share one set object, so brush edits made in
                        // DynamicDraw appear directly in highlightFaces.
                        conduit.HighlightFaces = highlightFaces;
                        // Snapshot taken before the next Get, so a brush stroke made during that
                        // Get can be undone back to this state.
                        preStrokeFaces = new HashSet<int>(highlightFaces);
                        findFace = gp.Get();

                    } while (findFace != GetResult.Nothing);
                }
            }

            Settings.SetBool(ModeKey, brushModeOpt.CurrentValue);
            Settings.SetInteger(IterationsKey, iterationsOpt.CurrentValue);
            Settings.SetDouble(NormalThresholdKey, RhinoMath.ToRadians(normalThresholdOpt.CurrentValue));
            Settings.SetBool(GenerateCompMeshKey, generateComplementaryMeshOpt.CurrentValue);
            Settings.SetDouble(BrushSizeKey, brushSizeOpt.CurrentValue);

            // ExtractFaces removes the highlighted faces from mesh and returns them as a new mesh,
            // so what stays in mesh is the complement added below; a null result ends with
            // Failure.
            var splittedMesh = mesh.Faces.ExtractFaces(highlightFaces);
            if (splittedMesh == null) { return Result.Failure; }
            // The selection colours exist only for display while picking and are cleared from both
            // outputs.
            splittedMesh.VertexColors.Clear();
            ObjectAttributes att = CreateOutputAttributes(doc, null, "");
            doc.Objects.Add(splittedMesh, att);

            // The remaining faces are added as a second object only when this option is on.
            if (generateComplementaryMeshOpt.CurrentValue)
            {
                att = CreateOutputAttributes(doc, null, "complementary");
                mesh.VertexColors.Clear();
                doc.Objects.Add(mesh, att);
            }
            return Result.Success;
        }

        /// <summary>
        /// Finds the face under pnt and passes it, the current set and a normal test to
        /// GetAdjacentMeshFaceIndices. Two faces pass the test when their normals differ by less
        /// than normalTol degrees; e.g. 10° gives a limit of about 0.1745 rad, so normals 15° apart
        /// fail. If no mesh point lies within 10.0 of pnt, the result is empty and nothing is
        /// added.
        /// </summary>
        private static HashSet<int> LookupAdjacentFacesByLocation(Mesh mesh, Point3d pnt, HashSet<int> highlightFaces, double normalTol, int iterations)
        {
            HashSet<int> result = new HashSet<int>();
            double normalThresholdRadians = RhinoMath.ToRadians(normalTol);
            Func<int, int, bool> evalNormalThreshold = (a, b) =>
            {
                var normalA = mesh.FaceNormals[a];
                var normalB = mesh.FaceNormals[b];
                var radians = Vector3d.VectorAngle(normalA, normalB);
                return radians < normalThresholdRadians;
            };

            // Use some gaurding constant to look for this face
            MeshPoint mpnt = mesh.ClosestMeshPoint(pnt, 10.0);
            if (mpnt == null) { return result; }
            result = GeometryUtils.GetAdjacentMeshFaceIndices(mesh, mpnt.FaceIndex, evalNormalThreshold, highlightFaces, iterations);
            return result;
        }

        /// <summary>
        /// Fills gaps in a single pass. A face outside processedFaces is included when at least two
        /// of its neighbours are selected for a triangle, or three for a quad; e.g. a quad with
        /// three selected neighbours out of four is added. Counts use only processedFaces, so faces
        /// included in this pass do not help others qualify. The returned set is the inclusions
        /// plus processedFaces.
        /// </summary>
        HashSet<int> GetIncludedFaces(Mesh mesh, HashSet<int> processedFaces)
        {
            HashSet<int> includedFaces = new HashSet<int>();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                if (processedFaces.Contains(f)) { continue; }

                MeshFace face = mesh.Faces[f];
                int[] adjacentFaces = mesh.Faces.AdjacentFaces(f);
                int adjacentProcessedCount = 0;
                // The threshold is checked after each neighbour, so the loop stops at the first
                // count that qualifies.
                for (int i = 0; i < adjacentFaces.Length; i++)
                {
                    if (processedFaces.Contains(adjacentFaces[i]))
                    {
                        adjacentProcessedCount++;
                    }

                    // Include a triangle with at least 2 highlighted neighbours or
                    // a quad with at least 3 highlighted neighbours
                    if ((face.IsTriangle && adjacentProcessedCount >= 2) || (face.IsQuad && adjacentProcessedCount >= 3))
                    {
                        includedFaces.Add(f);
                        break;
                    }
                }
            }

            includedFaces.UnionWith(processedFaces);
            return includedFaces;
        }

        /// <summary>
        /// Repaints all vertices in the base colour, then every highlighted face in the highlight
        /// colour. Going through topology vertices colours every mesh vertex at each corner
        /// position, including duplicated vertices along seams.
        /// </summary>
        private void ApplyVertexColor(Mesh mesh, HashSet<int> highlightFaces, System.Drawing.Color? faceColor = null)
        {
            mesh.VertexColors.CreateMonotoneMesh(m_noHighlighFaceColor);
            System.Drawing.Color highlightClr = faceColor ?? m_highlighFaceColor;
            foreach (int faceIdx in highlightFaces)
            {
                int[] vertexIndices = mesh.TopologyVertices.IndicesFromFace(faceIdx);
                foreach (int topoVtxIdx in vertexIndices)
                {
                    int[] meshVertexIndices = mesh.TopologyVertices.MeshVertexIndices(topoVtxIdx);
                    foreach (int vtxIdx in meshVertexIndices)
                    {
                        mesh.VertexColors[vtxIdx] = highlightClr;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the working mesh with vertex colours and, in brush mode, the brush circle and the
        /// faces under it. Its fields are set from SafeRun and DynamicDraw, and HighlightFaces is
        /// the same set the command edits.
        /// </summary>
        private class SplitFaceConduit : CallavoDisplayConduit, IDisposable
        {
            public Mesh Mesh;
            public RTree FaceSearchTree;
            public HashSet<int> HighlightFaces;
            public int[] Allfaces;
            public Point3d CurrentPoint;
            public bool IsBrushMode;
            public double BrushSize;
            public bool IsDragging;

            private readonly DisplayMaterial DefaultMaterial = new DisplayMaterial();

            public SplitFaceConduit(RhinoDoc doc) : base(doc)
            {
                Enabled = true;
            }

            /// <summary>
            /// Adds the mesh box so the view's clipping range covers the mesh even though the
            /// original object is hidden.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                if (!IsValidDoc(e)) { return; }

                base.CalculateBoundingBox(e);
                e.IncludeBoundingBox(Mesh.GetBoundingBox(false));
            }

            /// <summary>
            /// Shading with vertex colours, lighting and mesh wires are switched on for this
            /// pipeline so the face colours and face edges show.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e)) { return; }

                e.Display.DisplayPipelineAttributes.ShadingEnabled = true;
                e.Display.DisplayPipelineAttributes.ShadeVertexColors = true;
                e.Display.EnableLighting(true);
                e.Display.DisplayPipelineAttributes.MeshSpecificAttributes.ShowMeshWires = true;
                e.Display.DrawMeshShaded(Mesh, DefaultMaterial, Allfaces);
            }

            /// <summary>
            /// Does nothing outside brush mode, or when no mesh point lies within 0.5 of the
            /// cursor.
            /// </summary>
            public void UpdateBrushing(DisplayPipeline display)
            {
                if (IsBrushMode)
                {
                    MeshPoint meshPoint = Mesh.ClosestMeshPoint(CurrentPoint, 0.5);
                    if (meshPoint == null) { return; }
                    var normal = Mesh.NormalAt(meshPoint);
                    // The circle's plane is normal to the mesh at the hit point, and the circle is
                    // centred on that point with radius BrushSize.
                    var cirPlane = new Plane(meshPoint.Point + normal * 5.0, normal);
                    Circle cir = new Circle(cirPlane, meshPoint.Point, BrushSize);
                    var crv = cir.ToNurbsCurve();
                    display.DrawCurve(crv, System.Drawing.Color.Magenta, 2);

                    // Contained faces get a translucent magenta fill, and every face the search
                    // returned gets a black outline.
                    HashSet<int> containedFaces = GetFaceIndicesInsideBrushArea(Mesh, FaceSearchTree, meshPoint.Point, BrushSize, out var containedFacePolygons, out var touchedFacePolygons);
                    foreach (var pnts in containedFacePolygons)
                    {
                        display.DrawPolygon(pnts, System.Drawing.Color.FromArgb(130, System.Drawing.Color.Magenta), true);
                    }
                    foreach (var pnts in touchedFacePolygons)
                    {
                        display.DrawPolygon(pnts, System.Drawing.Color.FromArgb(110, System.Drawing.Color.Black), false);
                    }
                    if (IsDragging)
                    {
                        // Holding Shift while dragging removes contained faces from the set;
                        // otherwise they are added, so each mouse move extends the stroke.
                        if (Eto.Forms.Keyboard.Modifiers.HasFlag(Keys.Shift))
                        {
                            HighlightFaces.ExceptWith(containedFaces);
                        }
                        else
                        {
                            HighlightFaces.UnionWith(containedFaces);
                        }
                    }
                }
            }

            /// <summary>
            /// Disabling the conduit stops its drawing when the using block in SafeRun ends,
            /// including on cancel.
            /// </summary>
            public void Dispose()
            {
                Enabled = false;
            }
        }

        /// <summary>
        /// Uses the RTree to find faces whose boxes meet a sphere of brushRadius around
        /// brushCenter, then checks each face's three or four corners. A face counts as contained
        /// only if every corner lies within brushRadius in 3D distance; e.g. with radius 10,
        /// corners at 4, 7 and 12 make it touched but not contained. touchedFacePolygons receives
        /// every face the search returned, contained ones included, while the return value holds
        /// only the contained indices.
        /// </summary>
        private static HashSet<int> GetFaceIndicesInsideBrushArea(Mesh mesh, RTree meshRtree, Point3d brushCenter, double brushRadius, out List<List<Point3d>> containedFacePolygons, out List<List<Point3d>> touchedFacePolygons)
        {
            List<List<Point3d>> containedFaces = new List<List<Point3d>>();
            List<List<Point3d>> touchedFaces = new List<List<Point3d>>();

            HashSet<int> containedFaceIndices = new HashSet<int>();
            meshRtree.Search(new Sphere(brushCenter, brushRadius), (snd, evt) =>
            {
                bool isContained = true;
                List<Point3d> currentPolygon = new List<Point3d>();
                MeshFace currentFace = mesh.Faces[evt.Id];
                Point3f curVerticesA = mesh.Vertices[currentFace.A];
                if (brushCenter.DistanceTo(curVerticesA) > brushRadius)
                {
                    isContained = false;
                }
                currentPolygon.Add(curVerticesA);

                Point3f curVerticesB = mesh.Vertices[currentFace.B];
                if (brushCenter.DistanceTo(curVerticesB) > brushRadius)
                {
                    isContained = false;
                }
                currentPolygon.Add(curVerticesB);

                Point3f curVerticesC = mesh.Vertices[currentFace.C];
                if (brushCenter.DistanceTo(curVerticesC) > brushRadius)
                {
                    isContained = false;
                }
                currentPolygon.Add(curVerticesC);

                // The fourth corner is tested only for quads; a triangle's D is never read.
                if (mesh.Faces[evt.Id].IsQuad)
                {
                    Point3f curVerticesD = mesh.Vertices[currentFace.D];
                    if (brushCenter.DistanceTo(curVerticesD) > brushRadius)
                    {
                        isContained = false;
                    }
                    currentPolygon.Add(curVerticesD);
                }

                if (isContained)
                {
                    containedFaceIndices.Add(evt.Id);
                    containedFaces.Add(currentPolygon);
                }
                touchedFaces.Add(currentPolygon);
            });
            containedFacePolygons = containedFaces;
            touchedFacePolygons = touchedFaces;
            return containedFaceIndices;
        }
    }
}
