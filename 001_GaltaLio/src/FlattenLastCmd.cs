/*
 * Flattens a selected last into 2D outlines by cutting it along curves and unwrapping each piece.
 * The picked mesh, surface, brep or SubD becomes m_lastMesh, and GetCurves fills m_cutCurves after
 * SafeRun clears it. The curves are pulled onto the mesh and used as guides for a quad remesh.
 * Mesh edges lying along them are unwelded, and the mesh is exploded into pieces. Each piece is
 * unwrapped by an Arap solver into texture coordinates, which BakeUnwrappedMesh turns into flat
 * geometry. The two options are shared by both prompts and saved to Settings only once the remesh
 * succeeds.
 */
using System;
using System.Collections.Generic;
using Callavo;
using static Callavo.UnwrapUtils;
using AutoMesh;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Forms;
using Rhino.DocObjects;

namespace GaltaLio
{
    /// <summary>
    /// FlattenLast command
    /// </summary>
    [System.Runtime.InteropServices.Guid("5eb7bd3d-abbe-49b6-aa0e-7210b3bbe684")]
    [CommandStyle(Style.ScriptRunner)]
    public class FlattenLastCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor to the command object itself.
        /// </summary>
        private FlattenLastCmd _instance;
        public FlattenLastCmd Instance
        {
            get { return _instance; }
        }

        #region Fields

        /// <summary>
        /// Mesh built or taken from the selected object; GetLastObject sets it, and
        /// PullCurvesToMesh and the remesh read it afterwards.
        /// </summary>
        private Mesh m_lastMesh;
        /// <summary>
        /// Curves picked in GetCurves; cleared at the start of every run so curves from a previous
        /// run do not carry over.
        /// </summary>
        private List<Curve> m_cutCurves = new List<Curve>();
        /// <summary>
        /// Settings keys under which the iteration count and remesh edge length are remembered
        /// between runs.
        /// </summary>
        private const string ArapIterationKey = "flatten-iter";
        private const string EdgeLengthKey = "flatten-edge";

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public FlattenLastCmd()
        {
            _instance = this;
        }

        #region Rhino Command run functions

        public override string EnglishName
        {
            get { return "B_FlattenLastOLD"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return "https://docs.example/last/#b_flattenlast"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Run state lives in fields, so the previous run's curves must be dropped before
            // GetCurves appends new ones.
            m_cutCurves.Clear();

            
            // Both option objects are passed by ref to each prompt, so a value changed in either
            // prompt is kept for the rest of the run.
            var arapIterations = new OptionInteger(Settings.GetInteger(ArapIterationKey, 25));
            var remeshEdgeLength = new OptionDouble(Settings.GetDouble(EdgeLengthKey, 2.0));

            // Must run before PullCurvesToMesh and the remesh, because it sets m_lastMesh, which
            // both of them use.
            Result rc = GetLastObject(doc, arapIterations, remeshEdgeLength);
            if (rc != Result.Success)
                return rc;

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            rc = GetCurves(doc, arapIterations, remeshEdgeLength);
            if (rc != Result.Success)
                return rc;

            

            Rhino.UI.StatusBar.ShowProgressMeter(0, 100, Callavo.I18n.Tr("Flattening..."), true, true);

            // Cut curves are rebuilt on the mesh surface before remeshing so the quad remesher can
            // follow them as guide curves.
            List<Curve> remeshedCurves = PullCurvesToMesh();

            Rhino.UI.StatusBar.UpdateProgressMeter(5, true);

            // remesh
            var remeshParams = new QuadRemeshParameters { GuideCurveInfluence = 2, TargetEdgeLength = remeshEdgeLength.CurrentValue};
            // The pulled curves guide the quad remesh, so mesh edges tend to form along the future
            // cuts; TargetEdgeLength is the user's RemeshEdgeLength option.
            Mesh remeshedMesh = m_lastMesh.QuadRemesh(remeshParams, remeshedCurves);
            if(remeshedMesh == null)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("Could not remesh the input mesh"));
                Rhino.UI.StatusBar.HideProgressMeter();
                return Result.Failure;
            }

            Rhino.UI.StatusBar.UpdateProgressMeter(15, true);

            // Options are saved only after a successful remesh, so a run that fails earlier leaves
            // the stored values unchanged.
            Settings.SetInteger(ArapIterationKey, arapIterations.CurrentValue);
            Settings.SetDouble(EdgeLengthKey, remeshEdgeLength.CurrentValue);

            // Vertices within 0.55 edge lengths of a curve count as lying on it; with the default
            // edge length 2.0 that is 1.1 units, a little more than half an edge.
            Mesh cutMesh = CutMeshAlongCurves(remeshedMesh, remeshedCurves, remeshEdgeLength.CurrentValue*0.55);

            Rhino.UI.StatusBar.UpdateProgressMeter(20, true);

            // Unwelded edges split the mesh into separate pieces, and each piece is flattened on
            // its own.
            Mesh[] subMeshes = cutMesh.ExplodeAtUnweldedEdges();

            int startProgress  = 20;
            int endProgress = 100;

            // The 20 to 100 progress range is split evenly by integer division; with 3 pieces each
            // gets 80 / 3 = 26 steps: 20-46, 46-72, 72-98.
            int progressPerMesh = (endProgress - startProgress) / subMeshes.Length;

            for (int i = 0; i < subMeshes.Length; i++)
            {
                var mesh = subMeshes[i];
               
                // Each piece gets its own slice of the progress bar; one failed unwrap aborts the
                // run, leaving pieces already baked in the document.
                bool success = UnwrapMesh(mesh, arapIterations.CurrentValue, startProgress + progressPerMesh * i, startProgress + progressPerMesh * (i + 1) );

                if (!success)
                {
                    RhinoApp.WriteLine(Callavo.I18n.Tr("Could not unwrap the mesh"));
                    Rhino.UI.StatusBar.HideProgressMeter();
                    return Result.Failure;
                }

                BakeUnwrappedMesh(doc, mesh);
            }

            Rhino.UI.StatusBar.HideProgressMeter();
            return Result.Success;
        }




        /// <summary>
        /// Prompts for the last, converts it to m_lastMesh, and rejects meshes that are invalid or
        /// have clashing faces. Returns Cancel or Failure without setting a usable mesh, so SafeRun
        /// stops there.
        /// </summary>
        private Result GetLastObject(RhinoDoc doc, OptionInteger iterationsOption, OptionDouble edgeLengthOpt)
        {
            using (var go = new GetObject())
            {
                // Accepts meshes, surfaces, polysurfaces and SubDs; the switch below converts each
                // kind to a single mesh.
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.SubD;

                go.SetCommandPrompt(Callavo.I18n.Tr("Select the last"));

                go.AddOptionInteger(Callavo.I18n.RhinoTr("Iterations"), ref iterationsOption);
                go.AddOptionDouble(Callavo.I18n.RhinoTr("RemeshEdgeLength"), ref edgeLengthOpt);

                GetResult gor = go.Get();

                // Choosing an option makes Get return without an object, so the prompt is repeated
                // until an object is picked or the user cancels.
                while (gor != GetResult.Object)
                {
                    if(gor == GetResult.Cancel)
                        return Result.Cancel;

                    gor = go.Get();
                }

                RhinoObject lastObj = go.Object(0).Object();

                // Fixed meshing settings used only when the selection is not already a mesh.
                var meshingParams = new MeshingParameters
                {
                    MaximumEdgeLength = 2.0f,
                    MinimumEdgeLength = 0.5f,
                    Tolerance = 0.01
                };

                // NOTE : Has to extend to include all objs types which can represent generic geometry for last
                m_lastMesh = null;
                switch (lastObj.Geometry)
                {
                    case Mesh mesh:
                        m_lastMesh = (Mesh)lastObj.Geometry;
                        break;

                    case Surface surface:
                        m_lastMesh = Mesh.CreateFromSurface(surface, meshingParams);
                        break;

                    case SubD subD:
                        // Only the first mesh of a multi-face conversion is kept; an empty result
                        // leaves m_lastMesh null, which the validity check below reports.
                        var meshes = Mesh.CreateFromBrep(subD.ToBrep(), meshingParams);
                        if (meshes == null || meshes.Length == 0)
                            break;
                        m_lastMesh = meshes[0];
                        break;


                    case Brep brep:
                        var meshes2 = Mesh.CreateFromBrep(brep, meshingParams);
                        if (meshes2 == null || meshes2.Length == 0)
                            break;
                        m_lastMesh = meshes2[0];
                        break;

                    default:
                        RhinoApp.WriteLine(Callavo.I18n.Tr("Unknown kind of selected object")+". "+ Callavo.I18n.Tr("Please select a Mesh, Brep, SubD or Surface") +".");
                        return Result.Failure;
                }


                if (m_lastMesh == null || !m_lastMesh.IsValid)
                {
                    RhinoApp.WriteLine(Callavo.I18n.Tr("Could not obtain a valid mesh from the selected object"));
                    return Result.Failure;
                }

                // Self-intersecting faces make the mesh unusable for flattening, so any clashing
                // pair found ends the command below.
                var intersectingFacePairs = m_lastMesh.Faces.GetClashingFacePairs(0);

                if(intersectingFacePairs.Length > 0)
                {
                    var messageBoxResult = Eto.Forms.MessageBox.Show(Callavo.I18n.Tr("Some clashing face pairs have been detected. Do you want to show them in the model?"), Callavo.I18n.Tr("Clashing faces detected") , Eto.Forms.MessageBoxButtons.YesNo, Eto.Forms.MessageBoxType.Warning);

                    // Answering Yes draws a closed blue polyline around both faces of each pair so
                    // the user can find them in the model.
                    if (messageBoxResult == DialogResult.Yes)
                    {
                        foreach (var pair in intersectingFacePairs)
                        {
                            
                            Action<MeshFace> showFace = (f) =>
                            {
                                var pts = new List<Point3d>
                                {
                                    m_lastMesh.Vertices[f.A],
                                    m_lastMesh.Vertices[f.B],
                                    m_lastMesh.Vertices[f.C]
                                };


                                if (f.IsQuad) pts.Add(m_lastMesh.Vertices[f.D]);

                                pts.Add(m_lastMesh.Vertices[f.A]); // to close the polyline

                                var polyline = new PolylineCurve(pts);
                                if (polyline != null)
                                {
                                    doc.Objects.Add(polyline, new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = System.Drawing.Color.Blue });
                                }
                            };

                            showFace(m_lastMesh.Faces[pair.I]);
                            showFace(m_lastMesh.Faces[pair.J]);
                        }
                    }

                    // Returns Failure whether or not the faces were shown.
                    return Result.Failure;
                }
            }
            return Result.Success;
        }

        /// <summary>
        /// Prompts for one or more cut curves and appends them to m_cutCurves, skipping any picked
        /// object whose geometry is not a Curve. The same option objects as in GetLastObject are
        /// offered again, so they can still be changed at this step.
        /// </summary>
        private Result GetCurves(RhinoDoc doc, OptionInteger iterationsOption, OptionDouble edgeOpt)
        {
            using (var go = new GetObject())
            {
                go.AddOptionInteger(Callavo.I18n.RhinoTr("Iterations"), ref iterationsOption);
                go.AddOptionDouble(Callavo.I18n.RhinoTr("RemeshEdgeLength"), ref edgeOpt);

                go.SetCommandPrompt(Callavo.I18n.Tr("Select the curve where the last needs to be cut"));
                go.SetCustomGeometryFilter(CommonUtils.CurveCustomFilter);
                // At least one curve is required, with no upper limit; option changes come back as
                // non-object results and re-prompt.
                GetResult gor = go.GetMultiple(1, 0);

                while (gor != GetResult.Object)
                {
                    if (gor == GetResult.Cancel)
                        return Result.Cancel;

                    gor = go.GetMultiple(1, 0);
                }

                if (gor != GetResult.Object)
                    return Result.Failure;

                foreach (ObjRef currentObjRef in go.Objects())
                {
                    Curve curve = currentObjRef.Object().Geometry as Curve;
                    if (curve != null)
                        m_cutCurves.Add(curve);
                }
            }

            return Result.Success;
        }

        // Pull the cut curves onto the mesh as interpolated curves.
        private List<Curve> PullCurvesToMesh()
        {

            // One interpolated curve is returned for each cut curve, in the same order.
            List<Curve> remeshedCurves = new List<Curve>();
            foreach (Curve curve in m_cutCurves)
            {
                double length = curve.GetLength();
                List<Point3d> pts = new List<Point3d>();

                // Samples a point at each whole unit of arc length and then at the end; a 3.4 long
                // curve gives samples at 0, 1, 2, 3 and the end, five points in all.
                for (int i = 0; i <= length; i++)
                {
                    Point3d pt = curve.PointAtLength(i);
                    pts.Add(pt);
                }

                pts.Add(curve.PointAtEnd);

                // Moves each sample onto the mesh so the rebuilt curve lies on the last's surface.
                Point3d[] remeshedPts = m_lastMesh.PullPointsToMesh(pts);

                // A degree-3 curve through the pulled points replaces the original curve for
                // remeshing and cutting.
                Curve remeshedCurve = Curve.CreateInterpolatedCurve(remeshedPts, 3);
                remeshedCurves.Add(remeshedCurve);
            }

            return remeshedCurves;
        }

        /// <summary>
        /// Finds the mesh vertices within maxDist of each curve, orders them along that curve, and
        /// unwelds the mesh edges joining consecutive ones. Changes the given mesh and returns that
        /// same mesh.
        /// </summary>
        private Mesh CutMeshAlongCurves(Mesh mesh, List<Curve> curves, double maxDist)
        {
            // One list per curve, keyed by the curve parameter of a vertex's closest point, so
            // vertex indices are sorted in the order they lie along the curve.
            SortedList<double, int>[] curveCutVertices = new SortedList<double, int>[curves.Count];


            for (int i = 0; i < curves.Count; i++)
            {
                curveCutVertices[i] = new SortedList<double, int>();
            }

            //find closest verts and sort them across the curves
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                for (int j = 0; j < curves.Count; j++)
                {
                    Point3f pt = mesh.Vertices[i];
                    double t;  

                    if (curves[j].ClosestPoint(pt,out t, maxDist))
                    {
                        // Two vertices with exactly the same parameter share a key, so only the
                        // one with the higher index is kept.
                        curveCutVertices[j][t] = i;
                    }
                }
            }

            // build a list of all the edges we need to unweld
            HashSet<int> edgesId = new HashSet<int>();
            for (int c = 0; c < curves.Count; c++)
            {
                var verts = curveCutVertices[c].Values;

                // Each pair of vertices that follow each other along a curve gives a candidate cut
                // edge; on a closed curve the last vertex is followed by the first.
                for (int i = 1; i < verts.Count + (curves[c].IsClosed ? 1 : 0); i++)
                {
                    // Mesh vertex indices are mapped to topology vertices because the topology
                    // edge lookup works on topology indices.
                    var topoVert1 = mesh.TopologyVertices.TopologyVertexIndex(verts[i-1]);
                    var topoVert2 = mesh.TopologyVertices.TopologyVertexIndex(verts[i % verts.Count]);

                    


                    // The lookup is tried in both vertex orders; consecutive vertices with no edge
                    // between them add nothing to the cut.
                    int id = mesh.TopologyEdges.GetEdgeIndex(topoVert1, topoVert2);
                    if (id != -1)
                    {
                        edgesId.Add(id);
                    }
                    else
                    {
                        id = mesh.TopologyEdges.GetEdgeIndex(topoVert2, topoVert1);
                        if (id != -1)
                        {
                            edgesId.Add(id);
                        }
                    }
                }
            }

            // The set holds each edge once even when several curves or pairs find it; the true
            // argument lets normals be changed along the unwelded edges.
            bool ok = mesh.UnweldEdge(edgesId, true);
            return mesh;
        }

        /// <summary>
        /// Flattens one mesh piece with the Arap solver and stores the 2D result as the mesh's
        /// texture coordinates, one per vertex. Returns false if the solver cannot be created or
        /// anything throws; exceptions are logged, not rethrown.
        /// </summary>
        private bool UnwrapMesh(Mesh mesh, int steps, int startProgress, int endProgress)
        {
            try
            {
                float[] verts = mesh.Vertices.ToFloatArray();
                // Faces are exported as triangles, so the face count passed to the solver is the
                // index count divided by 3.
                int[] indexes = mesh.Faces.ToIntArray(true);


                // Appends one zeroed coordinate per vertex so uvs below has two floats for each
                // vertex, the size the solver and the copy-back loop use.
                mesh.TextureCoordinates.AddRange(new Point2f[mesh.Vertices.Count]);

                float[] uvs = mesh.TextureCoordinates.ToFloatArray();

                Arap arap = Arap.Create(
                    verts,
                    mesh.Vertices.Count,
                    indexes,
                    indexes.Length / 3,
                    null,
                    null,
                    uvs,
                    false, 1.0);


                if (arap == null)
                {
                    return false;
                }

                // Spreads the piece's progress slice over the steps; a 20-46 slice with 25 steps
                // advances 1.04 per step, so step 10 shows 20 + floor(10.4) = 30.
                var incStep = (float)(endProgress - startProgress) / steps;
                for (var i = 0; i < steps; i++)
                {
                    arap.Step();
                    Rhino.UI.StatusBar.UpdateProgressMeter(startProgress + (int)(Math.Floor(i * incStep)) , true);
                }


                // Copies uvs back in x, y pairs: vertex i takes uvs[2i] and uvs[2i+1].
                var texCoords = new Point2f[mesh.Vertices.Count];
                for (var i = 0; i < texCoords.Length; i++)
                {
                    texCoords[i] = new Point2f(uvs[2 * i], uvs[2 * i + 1]);
                }

                mesh.TextureCoordinates.SetTextureCoordinates(texCoords);


            }
            catch (Exception ex)
            {
                CallavoNative.LogError(ex.Message);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Builds a flat mesh whose vertices are the piece's texture coordinates at z = 0, keeping
        /// the original faces. Vertex i of the new mesh comes from texture coordinate i, so the
        /// copied face indices still match. SafeRun uses the default, which outputs outlines rather
        /// than the mesh; the method returns true on every path.
        /// </summary>
        private bool BakeUnwrappedMesh( RhinoDoc doc, Mesh originalMesh, bool borderOnly = true)
        {
            // Create new mesh with the texture coords as vertex positions
            Mesh newMesh = new Mesh();

            // Copy over the faces
            newMesh.Faces.AddFaces(originalMesh.Faces);

            // Add vertices with new coords
            foreach (var tc in originalMesh.TextureCoordinates)
            {
                newMesh.Vertices.Add(tc.X, tc.Y, 0);
                newMesh.TextureCoordinates.Add(tc.X, tc.Y);
            }

            newMesh.RebuildNormals();
            newMesh.Compact();
            
            if (borderOnly) //output outlines
            {
                // Outlines are the flat mesh's boundary polylines seen from the XY plane.
                Polyline[] outlines = newMesh.GetOutlines(Plane.WorldXY);

                foreach (var outline in outlines)
                {
                    // get direction and orient
                    var dir = AM_Util.GetPrincipalDirection(new PolylineCurve(outline));
                    // The angle runs counter-clockwise from the principal direction to X, so
                    // rotating by it about the bounding-box corner turns that direction onto X.
                    var angle = Vector3d.VectorAngle(dir, new Vector3d(1, 0, 0), Plane.WorldXY);

                    var rot = Transform.Rotation(angle, outline.BoundingBox.Min);
                    outline.Transform(rot);

                    // After rotating, the outline is moved so its bounding box starts at the world
                    // origin.
                    var bb = outline.BoundingBox;
                    var trans = Transform.Translation(-bb.Min.X, -bb.Min.Y, 0);
                    outline.Transform(trans);

                    doc.Objects.AddPolyline(outline);
                }
            }
            else //ouput solid mesh
            {
                //orient
                var bb = newMesh.GetBoundingBox(Plane.WorldXY);
                var trans = Transform.Translation(-bb.Min.X, -bb.Min.Y, 0);
                newMesh.Transform(trans);

                doc.Objects.Add(newMesh);
            }

            return true;
        }
        #endregion
    }
}
