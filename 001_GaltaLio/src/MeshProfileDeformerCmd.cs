/*
 * Deforms a selected mesh by binding the vertices near a profile curve to that curve and then
 * letting the user edit the curve's points. SafeRun drives the whole sequence. It picks and
 * validates the mesh, builds a welded copy with a map back to the original vertices, and
 * temporarily caps holes. It optionally splits the mesh into free and fixed regions with a closed
 * curve, then picks the profile and turns nearby vertices into handles. After the options prompt,
 * CleanConstraints and InitializeDeformer build the solver, and HandleDeformation runs the edit
 * loop. CommandData carries this shared state between the steps and into derived commands that
 * override HandleDeformation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace GaltaLio
{
    public class MeshProfileDeformerCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Settings key for the area-of-influence distance. SafeRun reads it with a default of 2.0
        /// and writes back whatever value AskOptions ends with.
        /// </summary>
        protected const string DistanceKey = "deformer-distance-key";

        public MeshProfileDeformerCmd()
        {
            Instance = this;
        }

        public static MeshProfileDeformerCmd Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "B_MeshProfileDeformer";

        protected override string CommandContextHelpUrl
        {
            get { return "https://help.example/docs/meshgen/#b_meshprofiledeformer"; }
        }

        /// <summary>
        /// The conduit and deformer live in using blocks, so both are disposed on every return
        /// path, whether the command succeeds, fails or is cancelled.
        /// </summary>
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            Result res = SelectObjectMesh(I18n.Tr("Please select the mesh to deform"), out MeshObject meshObj);
            if (res != Result.Success)
            {
                return res;
            }
            Mesh mesh = meshObj.Geometry as Mesh;
            if (null == mesh)
            {
                RhinoApp.WriteLine(I18n.Tr("Invalid mesh selection"));
                return Result.Failure;
            }
            doc.Objects.UnselectAll();
            CM_Mesh cmMesh = new CM_Mesh();
            if (!cmMesh.Init(mesh, true))
            {
                RhinoApp.WriteLine(I18n.Tr("Mesh is not valid. There are issues with the topology, i.e. faces direction or t-junction"));
                return Result.Failure;
            }
            // Indexes every vertex of the original, unwelded mesh by its own index, so that
            // GetToUnweldedMap can find all coincident copies of a welded vertex.
            RTree tree = BuildRTree(mesh);
            Mesh weldedMesh = mesh.DuplicateMesh();
            // A topology vertex count below the vertex count means coincident duplicate vertices
            // exist. Only then is the merged mesh from cmMesh used; otherwise a plain copy keeps
            // the same indices as the original.
            if (mesh.TopologyVertices.Count != mesh.Vertices.Count)
            {
                // merge vertices and rebuild normals
                weldedMesh = cmMesh.GetMesh(true);
                weldedMesh.RebuildNormals();
            }
            Dictionary<int, List<int>> vertsMap = GetToUnweldedMap(tree, mesh, weldedMesh, doc.ModelAbsoluteTolerance);
            // Caps the holes of the welded mesh in place. The returned face indices let the
            // deformed output drop those caps again.
            List<int> fillHolesFaces = FindFillHoleFaces(doc, weldedMesh);

            // The region curve is optional. Enter yields Nothing, which falls through with
            // highlight null, so later the whole mesh is free; only Cancel stops the command.
            res = SelectCurve(I18n.Tr("Please select a closed curve to define the region of deformation"), true, true, out CurveObject highlight);
            if (res == Result.Cancel)
            {
                return res;
            }
            doc.Objects.UnselectAll();

            // Starts empty and is shared with the gumball. HandleDeformation only undoes while it
            // holds entries.
            Stack<LocalUndo> localUndos = new Stack<LocalUndo>();
            ConstrainGroup constrainRegion = null;
            if (highlight != null)
            {
                // A null result means the curve crossed no mesh edge, and the command fails
                // instead of deforming without a region.
                constrainRegion = FindSetsFromBoundary(weldedMesh, highlight);
                if (constrainRegion == null)
                {
                    return Result.Failure;
                }
            }

            // The preview data receives the regions now and the handles once the profile is
            // picked. The conduit stays active for the rest of the interaction.
            SplitMeshDrawData splitMeshData = new SplitMeshDrawData(mesh, fillHolesFaces);
            splitMeshData.SetRegions(constrainRegion);
            using (SplitMeshConduit splitMeshConduit = new SplitMeshConduit(doc, splitMeshData))
            {
                doc.Views.Redraw();
                res = SelectCurve(I18n.Tr("Please select the profile curve"), false, false, out CurveObject profileCrvObj);
                if (res != Result.Success)
                {
                    return res;
                }
                Curve profileCrv = profileCrvObj.CurveGeometry;
                if (profileCrv == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Profile curve is invalid"));
                    return Result.Failure;
                }
                double dist = Settings.GetDouble(DistanceKey, 2.0);
                // Binds every welded-mesh topology vertex within dist of the profile. The fixed
                // axis is kept for the edit loop, because it depends only on the curve.
                Dictionary<int, Tuple<double, Point3d>> handlePositions = InitializeHandles(weldedMesh, profileCrv, dist, out Vector3d fixedAxis);
                splitMeshData.SetHandles(handlePositions.Keys);
                doc.Views.Redraw();
                CommandData data = new CommandData
                {
                    MeshId = meshObj.Id,
                    CurveObj = profileCrvObj,
                    CmMesh = cmMesh,
                    Constrain = constrainRegion,
                    Distance = dist,
                    VertsMap = vertsMap,
                    WeldedMesh = weldedMesh,
                    UnweldedMesh = mesh,
                    HandlePositions = handlePositions
                };
                // Option changes can replace data.HandlePositions and invert data.Constrain, so
                // every later step reads from data rather than from the locals above.
                AskOptions(doc, splitMeshData, ref data);
                Settings.SetDouble(DistanceKey, data.Distance);
                // Must run after the options, because it reconciles the final handle set with the
                // final region: border vertices become fixed, and handles that landed on fixed
                // vertices are dropped.
                CleanConstraints(weldedMesh, ref data.Constrain, ref data.HandlePositions);
                // The handle keys are read after CleanConstraints, so dropped handles never reach
                // the solver. A using statement accepts a null deformer, which is why the failure
                // check can sit inside it.
                using (LaplacianDeformer deformer = InitializeDeformer(data, data.HandlePositions.Keys, data.Constrain))
                {
                    if (null == deformer)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Cannot initialize deformer"));
                        return Result.Failure;
                    }
                    data.FixedAxis = fixedAxis;
                    data.Deformer = deformer;
                    data.FillHolesFaces = fillHolesFaces;
                    // Derived commands override this step; here it runs the interactive edit-point
                    // loop.
                    bool success = HandleDeformation(doc, data, localUndos, splitMeshData);

                    if (!success)
                    {
                        return Result.Failure;
                    }
                }
            }
            return Result.Success;
        }

        /// <summary>
        /// Stores each vertex position under its own index, so that sphere searches return original
        /// vertex indices.
        /// </summary>
        RTree BuildRTree(Mesh mesh)
        {
            var tree = new RTree();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                tree.Insert(mesh.Vertices[i], i);
            }
            return tree;
        }

        /// <summary>
        /// For each welded vertex, collects every original vertex lying within tol. A seam vertex
        /// split into three copies therefore maps to a list of three indices. A welded vertex with
        /// no copy inside tol gets no entry, and distinct vertices closer together than tol end up
        /// in the same list.
        /// </summary>
        Dictionary<int, List<int>> GetToUnweldedMap(RTree tree, Mesh unwelded, Mesh welded, double tol)
        {
            var dict = new Dictionary<int, List<int>>();
            for (int iWeldedVtx = 0; iWeldedVtx < welded.Vertices.Count; iWeldedVtx++)
            {
                Point3f pt = welded.Vertices[iWeldedVtx];
                tree.Search(new Sphere(pt, tol), (s, e) =>
                {
                    int iUnweldedVtx = e.Id;
                    List<int> indices;
                    // The callback runs once per vertex found in the sphere. It appends to the
                    // existing list, or creates the list on the first hit.
                    if (dict.TryGetValue(iWeldedVtx, out indices))
                    {
                        indices.Add(iUnweldedVtx);
                    }
                    else
                    {
                        dict[iWeldedVtx] = new List<int> { iUnweldedVtx };
                    }
                });
            }
            return dict;
        }

        /// <summary>
        /// Loops until SelectEditPoints returns false. Each pass picks edit points on the profile,
        /// then hands them to the gumball along with the deformer, handles, fixed axis and cap
        /// faces. The method always returns true.
        /// </summary>
        protected virtual bool HandleDeformation(RhinoDoc doc, CommandData data, Stack<LocalUndo> localUndos, SplitMeshDrawData splitMeshData)
        {
            Guid profileCrvId = data.CurveObj.Id;
            using (GumballGetPoint gbGetPoint = new GumballGetPoint(profileCrvId, doc, localUndos, splitMeshData))
            {
                using (GetEditPointOnCurve gpEditPtsOnCurves = new GetEditPointOnCurve(doc, profileCrvId))
                {
                    gpEditPtsOnCurves.InitializeEditPoints();
                    GetResult rGetEditPoints;
                    bool getEditPts = true;
                    do
                    {
                        getEditPts = gpEditPtsOnCurves.SelectEditPoints(out rGetEditPoints);
                        if (!getEditPts)
                        {
                            break;
                        }
                        // NoResult repeats the prompt without touching the gumball.
                        if (rGetEditPoints == GetResult.NoResult)
                        {
                            continue;
                        }
                        // Undo is honoured only when a previous move left an entry. With an empty
                        // stack the Undo result falls through and is handled like a pick.
                        if (rGetEditPoints == GetResult.Undo && localUndos.Count > 0)
                        {
                            gbGetPoint.UndoEditPoints(data.Deformer, data.HandlePositions, data.FillHolesFaces, data.MeshId);
                            continue;
                        }

                        gbGetPoint.EditPoints = gpEditPtsOnCurves.EditPoints;
                        gbGetPoint.SelectedIndices = gpEditPtsOnCurves.SelectedIndices;

                        gbGetPoint.ShowGumball();
                        gpEditPtsOnCurves.ToggleConduit(false); // disable gizmo conduit

                        gbGetPoint.MoveGumball(data.MeshId, profileCrvId, data.HandlePositions, data.FixedAxis, data.Deformer, data.FillHolesFaces);
                        gpEditPtsOnCurves.ToggleConduit(true); // enable gizmo conduit
                        // Edit points are reread after each move, so the next pick starts from the
                        // curve's current state.
                        gpEditPtsOnCurves.InitializeEditPoints();
                    } while (getEditPts);
                }
            }
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            return true;
        }


        /// <summary>
        /// Any result other than an object pick returns Cancel. Failure is reserved for a picked
        /// object whose geometry is not a mesh.
        /// </summary>
        static Result SelectObjectMesh(string prompt, out MeshObject meshObj)
        {
            meshObj = null;
            using (GetObject getObj = new GetObject())
            {
                getObj.SetCommandPrompt(prompt);
                getObj.AcceptNothing(false);
                getObj.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;

                GetResult rc = getObj.Get();

                if (rc != GetResult.Object)
                {
                    return Result.Cancel;
                }
                var objRef = getObj.Object(0);
                var obj = objRef.Object();

                if (obj.Geometry is Mesh)
                {
                    meshObj = obj as MeshObject;
                    return Result.Success;
                }
            }
            return Result.Failure;
        }

        /// <summary>
        /// Returns Cancel on Escape, Nothing on Enter when acceptNothing allows it, and Success
        /// with outputCurve set once a suitable curve is picked. Preselection is disabled, so each
        /// prompt needs a fresh pick.
        /// </summary>
        protected static Result SelectCurve(string prompt, bool mustBeClosed, bool acceptNothing, out CurveObject outputCurve)
        {

            outputCurve = null;
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(prompt);
                go.AcceptNothing(acceptNothing);
                go.DisablePreSelect();
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                if (mustBeClosed)
                {
                    go.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
                }

                GetResult rc = go.Get();
                // With mustBeClosed set, an open curve prints a message and the prompt repeats
                // until a closed curve, Enter or Cancel arrives.
                while (outputCurve == null)
                {
                    // Cancel
                    if (rc == GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }
                    // Return Pressed, do nothing and exit;
                    if (rc == GetResult.Nothing)
                    {
                        return Result.Nothing;
                    }
                    var objRef = go.Object(0);
                    var obj = objRef.Object();

                    Curve curve = obj.Geometry as Curve;
                    if (curve != null)
                    {
                        if (mustBeClosed && !curve.IsClosed)
                        {
                            RhinoApp.WriteLine(I18n.Tr("The curve is open or a edge of } a mesh. Select a closed curve"));
                        }
                        else
                        {
                            outputCurve = obj as CurveObject;
                            return Result.Success;
                        }
                    }
                    rc = go.Get();
                }
            }
            return Result.Failure;
        }



        /// <summary>
        /// Loops while the user clicks options and ends on any other result, which it returns. Each
        /// Invert click flips the region and refreshes the preview. Each distance change rebuilds
        /// all handles from scratch with the new radius, and the results are written into data.
        /// </summary>
        protected GetResult AskOptions(RhinoDoc doc, SplitMeshDrawData splitMeshData, ref CommandData data)
        {
            // The area of influence is bounded to the range 0.1 to 100.
            OptionDouble optDist = new OptionDouble(data.Distance, 0.1, 100);
            OptionToggle optFlipRegion = new OptionToggle(false, I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));

            Curve profileCrv = data.CurveObj.CurveGeometry;

            using (var go = new GetOption())
            {
                go.SetCommandPrompt(I18n.Tr("Please set options"));
                go.AcceptNothing(true);

                int distOptionIndex = go.AddOptionDouble(I18n.RhinoTr("AreaOfInfluence"), ref optDist);
                int toggleIndex = -1;
                if (data.Constrain != null)
                {
                    toggleIndex = go.AddOptionToggle(I18n.RhinoTr("Invert"), ref optFlipRegion);
                }

                GetResult rc = go.Get();

                while (rc == GetResult.Option)
                {
                    if (go.OptionIndex() == toggleIndex) // inverse constrain region
                    {
                        data.Constrain.Invert();
                        splitMeshData.SetRegions(data.Constrain);
                    }
                    // if distance/area of influence was set, then we need to rebuild the handles
                    else if (go.OptionIndex() == distOptionIndex)
                    {
                        data.Distance = optDist.CurrentValue;
                        // The axis returned here is discarded, since it depends only on the
                        // profile curve and so matches the one SafeRun already holds.
                        data.HandlePositions = InitializeHandles(data.WeldedMesh, profileCrv, data.Distance, out Vector3d _);
                        splitMeshData.SetHandles(data.HandlePositions.Keys);
                    }
                    doc.Views.Redraw();
                    rc = go.Get();
                }
                return rc;
            }
        }

        /// <summary>
        /// Find naked edges and fill holes with faces and adjust neighbor vertex normals
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="mesh"></param>
        static List<int> FindFillHoleFaces(RhinoDoc doc, Mesh mesh)
        {
            var toBeDeleted = new List<int>();
            // Mesh vertices are indexed so that cap corners can be matched back to them. No
            // vertices are added; the caps reuse existing ones.
            var tree = new RTree();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                tree.Insert(mesh.Vertices[i], i);
            }

            Polyline[] nakedEdges = mesh.GetNakedEdges();
            double tol = doc.ModelAbsoluteTolerance;
            if (nakedEdges != null)
            {
                foreach (var ngon in nakedEdges)
                {
                    // Each naked-edge loop becomes a polygon mesh, and a loop for which this
                    // returns null is skipped.
                    Mesh polygon = Mesh.CreateFromClosedPolyline(ngon);
                    if (polygon != null)
                    {
                        Dictionary<int, int> map = new Dictionary<int, int>();
                        for (int iVtx = 0; iVtx < polygon.Vertices.Count; iVtx++)
                        {
                            // Maps each polygon corner to the mesh vertex within model tolerance.
                            // If several lie within reach, the last one reported wins.
                            tree.Search(new Sphere(polygon.Vertices[iVtx], tol), (s, e) =>
                            {
                                map[iVtx] = e.Id;
                            });
                        }
                        polygon.RebuildNormals();
                        // Compares the cap's first normal with the mesh normal at the vertex
                        // matching the cap's first corner. A negative dot product means the two
                        // face opposite ways, so the cap is flipped to agree with the surrounding
                        // surface.
                        Vector3d polyNormal = (Vector3d)polygon.Normals[0];
                        Vector3d meshNormal = (Vector3d)mesh.Normals[map[0]];
                        if (Vector3d.Multiply(polyNormal, meshNormal) < 0)
                        {
                            polygon.Flip(true, true, true);
                        }

                        // Faces are appended after the existing ones, and their indices are
                        // collected so they can be deleted later.
                        foreach (var face in polygon.Faces)
                        {
                            int idx = -1;
                            if (face.IsQuad)
                            {
                                idx = mesh.Faces.AddFace(map[face.A], map[face.B], map[face.C], map[face.D]);
                            }
                            else
                            {
                                idx = mesh.Faces.AddFace(map[face.A], map[face.B], map[face.C]);
                            }
                            toBeDeleted.Add(idx);
                        }
                    }
                }
            }
            return toBeDeleted;
        }

        /// <summary>
        /// Splits the welded mesh along a closed curve. Faces on edges the curve crosses form a
        /// boundary band, and the faces on either side are flood-filled into two sets whose
        /// topology vertices become free or fixed. Returns null when the curve crosses no edge.
        /// </summary>
        static ConstrainGroup FindSetsFromBoundary(Mesh mesh, CurveObject boundary)
        {
            ConstrainGroup sets = new ConstrainGroup();
            double avgEdgeLen = 0;
            for (int iEdge = 0; iEdge < mesh.TopologyEdges.Count; iEdge++)
            {
                Line edge = mesh.TopologyEdges.EdgeLine(iEdge);
                avgEdgeLen += edge.Length;
            }
            avgEdgeLen /= mesh.TopologyEdges.Count;
            // The tolerance is a fifth of the mean edge length, capped at 3: a mean of 10 gives 2,
            // and a mean of 20 gives 3.
            double tol = Math.Min(avgEdgeLen / 5, 3);
            sets.BoundaryFacesIndices = new HashSet<int>();

            double crossingTol = 0.00001;
            for (int iEdge = 0; iEdge < mesh.TopologyEdges.Count; iEdge++)
            {
                Line edge = mesh.TopologyEdges.EdgeLine(iEdge);
                CurveIntersections crossing = Intersection.CurveLine(boundary.CurveGeometry, edge, tol, tol / 1000);
                if (crossing.Count > 0)
                {
                    foreach (IntersectionEvent cross in crossing)
                    {
                        // CurveLine intersects with the infinite line through the edge. A line
                        // parameter between 0 and 1 lies on the edge itself, so this keeps only
                        // those hits, allowing a tiny overshoot at either end.
                        if (-crossingTol <= cross.ParameterB && cross.ParameterB <= 1 + crossingTol)
                        {
                            int[] faces = mesh.TopologyEdges.GetConnectedFaces(iEdge);
                            foreach (var iface in faces)
                            {
                                sets.BoundaryFacesIndices.Add(iface);
                            }
                        }
                    }
                }
            }

            if (sets.BoundaryFacesIndices.Count == 0)
            {
                return null;
            }

            //Now the border faces are in the BorderFacesIndicesHash so we start from one boundaryFace and we avoid visiting the borderFaces
            //We stop when we get to a borderFace 
            //We stop also when we find another already visited face
            List<int> boundaryFacesIndicesList = new List<int>(sets.BoundaryFacesIndices);

            // Each unclassified neighbour of a boundary face starts a flood fill. The first fill
            // becomes UnconstrainedFaces and every later fill goes to ConstrainedFaces, so which
            // side is free depends on the enumeration order of the boundary set.
            for (int iBoundaryFace = 0; iBoundaryFace < boundaryFacesIndicesList.Count; iBoundaryFace++)
            {
                int initialFaceIndex = boundaryFacesIndicesList[iBoundaryFace];

                int[] adjacentFaces = mesh.Faces.AdjacentFaces(initialFaceIndex);
                foreach (int adjFaceIndex in adjacentFaces)
                {
                    if (!sets.BoundaryFacesIndices.Contains(adjFaceIndex) &&
                        !sets.UnconstrainedFaces.Contains(adjFaceIndex) &&
                        !sets.ConstrainedFaces.Contains(adjFaceIndex))
                    {
                        if (sets.UnconstrainedFaces.Count > 0)
                        {
                            FillSide(mesh, sets.BoundaryFacesIndices, sets.ConstrainedFaces, adjFaceIndex);
                        }
                        else
                        {
                            FillSide(mesh, sets.BoundaryFacesIndices, sets.UnconstrainedFaces, adjFaceIndex);
                        }
                    }
                }
            }
            // Vertices are collected as topology indices. A vertex shared by a boundary face and a
            // side face lands in both VerticesOnBorder and that side's set, and CleanConstraints
            // resolves this later.
            foreach (int index in sets.UnconstrainedFaces)
            {
                int[] ptInds = mesh.Faces.GetTopologicalVertices(index);

                foreach (int ptInd in ptInds)
                {
                    sets.UnconstrainedVerts.Add(ptInd);
                }
            }
            foreach (int index in sets.ConstrainedFaces)
            {
                int[] ptInds = mesh.Faces.GetTopologicalVertices(index);

                foreach (int ptInd in ptInds)
                {
                    sets.ConstrainedVerts.Add(ptInd);
                }
            }
            foreach (int faceIdx in sets.BoundaryFacesIndices)
            {
                int[] ptInds = mesh.Faces.GetTopologicalVertices(faceIdx);

                foreach (int ptInd in ptInds)
                {
                    sets.VerticesOnBorder.Add(ptInd);
                }
            }
            return sets;
        }


        /// <summary>
        /// Without a region, every non-handle topology vertex is free. With a region, border
        /// vertices move from free to fixed and handles leave the free set. Any handle that is
        /// fixed is deleted from handlePositions, so no vertex is both driven by the profile and
        /// held in place.
        /// </summary>
        protected void CleanConstraints(Mesh mesh, ref ConstrainGroup constraints, ref Dictionary<int, Tuple<double, Point3d>> handlePositions)
        {
            // Iterating a copy of the keys lets handlePositions shrink inside the loop below.
            HashSet<int> handleIndices = new HashSet<int>(handlePositions.Keys);
            if (null == constraints)
            {
                constraints = new ConstrainGroup();
                for (int iVtx = 0; iVtx < mesh.TopologyVertices.Count; iVtx++)
                {
                    if (!handleIndices.Contains(iVtx))
                    {
                        constraints.UnconstrainedVerts.Add(iVtx);
                    }
                }
                // No fixed vertices are added on this path, so InitializeDeformer passes startIdx
                // -1.
                return;
            }
            foreach (int iVtx in constraints.VerticesOnBorder)
            {
                constraints.UnconstrainedVerts.Remove(iVtx);
                constraints.ConstrainedVerts.Add(iVtx);
            }
            foreach (int iHandle in handleIndices)
            {
                if (constraints.UnconstrainedVerts.Contains(iHandle))
                {
                    constraints.UnconstrainedVerts.Remove(iHandle);
                }
                if (constraints.ConstrainedVerts.Contains(iHandle))
                {
                    // handle on border -> remove this handle
                    handlePositions.Remove(iHandle);
                }
            }
        }

        /// <summary>
        /// Stores, for each topology vertex within dist of the profile, the closest-point parameter
        /// t and the vertex position in a frame at that curve point. The frame's X axis runs along
        /// the tangent and its Y axis along fixedAxis × tangent. Rebuilding the frame at the same t
        /// on a changed curve and mapping the local point back gives the vertex's new target. For
        /// example, with dist 2, a vertex 3 units from the curve gets no handle.
        /// </summary>
        protected Dictionary<int, Tuple<double, Point3d>> InitializeHandles(Mesh mesh, Curve profileCrv, double dist, out Vector3d fixedAxis)
        {
            var handlePositions = new Dictionary<int, Tuple<double, Point3d>>();
            fixedAxis = Vector3d.XAxis;
            fixedAxis = -ProfileDeformerUtils.GetSkewNormal(profileCrv);
            fixedAxis.Unitize();
            for (int iVtx = 0; iVtx < mesh.TopologyVertices.Count; iVtx++)
            {
                Point3f vtx = mesh.TopologyVertices[iVtx];
                // ClosestPoint with a maximum distance returns false beyond that distance, which
                // is what limits the handles to the area of influence.
                if (profileCrv.ClosestPoint(vtx, out double t, dist))
                {
                    Point3d crvPt = profileCrv.PointAt(t);
                    Vector3d tangent = profileCrv.TangentAt(t);
                    Vector3d cross = Vector3d.CrossProduct(fixedAxis, tangent);
                    cross.Unitize();
                    Plane newPlane = new Plane(crvPt, tangent, cross);
                    newPlane.RemapToPlaneSpace(vtx, out Point3d ptLocal);
                    handlePositions.Add(iVtx, new Tuple<double, Point3d>(t, ptLocal));
                }
            }

            return handlePositions;
        }

        /// <summary>
        /// Builds one index list with handles first and fixed vertices after them, with startIdx
        /// marking where the fixed ones begin. With 5 handles and 20 fixed vertices, entries 0–4
        /// are handles, entries 5–24 are fixed and startIdx is 5. With no fixed vertices, startIdx
        /// stays -1. A failed Init disposes the deformer and returns null.
        /// </summary>
        protected static LaplacianDeformer InitializeDeformer(CommandData data, IEnumerable<int> handleIdx, ConstrainGroup constraints)
        {
            List<int> handleIdxList = new List<int>(handleIdx);
            int startIdx = -1;
            if (constraints.ConstrainedVerts != null && constraints.ConstrainedVerts.Count > 0)
            {
                startIdx = handleIdxList.Count;
                handleIdxList.AddRange(constraints.ConstrainedVerts);
            }
            var deformer = new LaplacianDeformer(data.WeldedMesh, data.UnweldedMesh, data.VertsMap);
            if (!deformer.Init(handleIdxList, new List<int>(constraints.UnconstrainedVerts), startIdx))
            {
                deformer.Dispose();
                return null;
            }
            return deformer;
        }

        /// <summary>
        /// Iterative flood fill across face adjacency from startFace that stops at boundary faces.
        /// A face can be pushed twice before it is popped; the repeat is harmless because the
        /// HashSet ignores duplicate adds.
        /// </summary>
        static void FillSide(Mesh mesh, HashSet<int> boundaryFaces, HashSet<int> sideFaces, int startFace)
        {
            Stack<int> facesToVisit = new Stack<int>();
            facesToVisit.Push(startFace);
            while (facesToVisit.Count > 0)
            {
                int iFace = facesToVisit.Pop();
                sideFaces.Add(iFace);
                int[] adjacentFaces = mesh.Faces.AdjacentFaces(iFace);
                foreach (int adjFace in adjacentFaces)
                {
                    if (!sideFaces.Contains(adjFace) && !boundaryFaces.Contains(adjFace))
                    {
                        facesToVisit.Push(adjFace);
                    }
                }
            }
        }

        protected class CommandData
        {
            public Guid MeshId;
            public CurveObject CurveObj;
            /// <summary>
            /// Indices of the temporary cap faces that FindFillHoleFaces added to the welded mesh.
            /// </summary>
            public List<int> FillHolesFaces;
            public LaplacianDeformer Deformer;
            public Vector3d FixedAxis;
            /// <summary>
            /// Key is a welded-mesh topology vertex index; the value holds its curve parameter and
            /// its local frame coordinates from InitializeHandles.
            /// </summary>
            public Dictionary<int, Tuple<double, Point3d>> HandlePositions;
            public CM_Mesh CmMesh;
            public ConstrainGroup Constrain;
            /// <summary>
            /// Output of GetToUnweldedMap: each welded vertex index mapped to the original vertex
            /// indices at the same position.
            /// </summary>
            public Dictionary<int, List<int>> VertsMap;
            public Mesh WeldedMesh;
            public Mesh UnweldedMesh;
            public double Distance;
        }
    }
}
