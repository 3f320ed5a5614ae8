/*
 * Keeps a digital-texture modifier's mask in sync as a render texture, and builds a displaced mesh
 * by tiling one module of vector curves across an object's UV space. On the mask path,
 * RefreshRenderTexture finds the modifier and its render texture, records the texture for undo,
 * and has UpdateMaskTexture load or regenerate the mask bitmap. On the mesh path,
 * DisplaceAlongCurves turns the module curves into flat and hole meshes (GenerateModule, tiled by
 * GenerateFlatAndHoles). It clips each piece to every UV island outline in parallel, collecting
 * the results in each island's DisplacementData bags. It then offsets and thickens the pieces,
 * strips coincident walls, welds and remaps the result back onto the object.
 */
using Callavo;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Render;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GaltaLio
{
    public static class DigitalTexturesUtils
    {
        /// <summary>
        /// Returns without changes when the stack has no digital-texture modifier or its TextureId
        /// matches no render texture; otherwise the mask becomes the texture's "blend-texture"
        /// child.
        /// </summary>
        public static void RefreshRenderTexture(RhinoDoc doc, ModifierStack stack, RhinoObject obj)
        {
            // Takes the first modifier of DigitalTexture or VectorizedDT kind on the stack and
            // casts it to DigitalTextureMod.
            if (!FindDigitalTextureMod<DigitalTextureMod>(stack, out var mod))
                return;

            Guid texId = mod.TextureId;
            var texture = TextureUtils.FindRenderTexture(doc, texId);
            if (texture == null)
                return;

            using (var recorder = new ContentUndoHelper(doc, "Refresh texture"))
            {
                // The content is recorded with the undo helper before BeginChange, so undo
                // restores the texture as it was before the mask child is swapped.
                recorder.ModifyContent(texture);
                texture.BeginChange(RenderContent.ChangeContexts.Program);

                var maskTexture = UpdateMaskTexture(doc, texture, mod, obj);
                if (maskTexture == null) return;

                texture.SetChild(maskTexture, "blend-texture");
                texture.EndChange();
            }
        }

        /// <summary>
        /// Picks one of three sources for the mask: if no file exists at MaskFilepath, it generates
        /// one, saves it under the manager's path for the owner's Id and stores that path on the
        /// modifier. If the file exists and regenerateMask is set, it regenerates and overwrites
        /// that file. Otherwise it loads the existing file. Whichever applies, the bitmap is
        /// wrapped in a new bitmap render texture.
        /// </summary>
        public static RenderTexture UpdateMaskTexture(RhinoDoc doc, RenderTexture rTex, DigitalTextureMod mod, RhinoObject owner, bool regenerateMask = false)
        {
            var dtmanager = DigitalTexturesManager.Acquire();
            // When FadeAtBorders is off, a fade of 0 goes to the mask generator rather than the
            // modifier's FadeAmount.
            double fade = mod.FadeAtBorders ? mod.FadeAmount : 0;
            Bitmap maskBitmap;

            if (!File.Exists(mod.MaskFilepath))
            {
                // The last two arguments are passed as -1 and 0, and the fade pixel size is the
                // manager's shared constant, so every mask is generated with the same settings
                // apart from the fade.
                maskBitmap = UvUtils.GenerateUvMaskTexture
                (
                    owner,
                    fade,
                    DigitalTexturesManager.FadePixelSize,
                    -1,
                    0
                );

                string maskPath = dtmanager.GetMaskFilepath(doc, owner.Id);
                maskBitmap.Save(maskPath);
                // Stores the new path on the modifier, so later calls find the file and take the
                // load or regenerate branch instead of generating it again.
                mod.SetMaskBitmapPath(maskPath);
            }
            else if (regenerateMask)
            {
                maskBitmap = UvUtils.GenerateUvMaskTexture
                (
                    owner,
                    fade,
                    DigitalTexturesManager.FadePixelSize,
                    -1,
                    0
                );
                maskBitmap.Save(mod.MaskFilepath);
            }
            else using (var loadTexture = new Bitmap(mod.MaskFilepath))
            {
                // Copying into a fresh Bitmap lets the file-backed one be disposed at the end of
                // the using; a GDI+ bitmap loaded from a file keeps that file locked while it
                // lives.
                maskBitmap = new Bitmap(loadTexture);
            }

            if (maskBitmap == null) return null;

            var renderTex = RenderTexture.NewBitmapTexture(maskBitmap, doc);
            // The modifier's rotation is negated and applied on the Z component, so the mask turns
            // about the texture's normal axis opposite to the stored value.
            renderTex.SetRotation(new Vector3d(0,0,-mod.Rotation), RenderContent.ChangeContexts.Program);
            return renderTex;
        }

        /// <summary>
        /// Returns the gray level at which a displacement range from trueBlack to trueWhite passes
        /// through zero. Example: black -1, white 3 gives 1/4 = 0.25, 255 × 0.25 = 63.75, rounded
        /// to 64. A black of 0 or above clamps the ratio to 0, giving pure black.
        /// </summary>
        public static Color ComputeZeroLevelGray(double trueBlack, double trueWhite)
        {
            double zeroLevelRatio = Math.Max(-trueBlack / (trueWhite - trueBlack), 0);
            int gray = (int)Math.Round(255 * zeroLevelRatio);
            Color zeroLevelGray = Color.FromArgb(255, gray, gray, gray);
            return zeroLevelGray;
        }

        /// <summary>
        /// Sets mod to default and returns false when the stack is null or holds no DigitalTexture
        /// or VectorizedDT modifier. Otherwise it returns the first such modifier in stack order,
        /// cast to T through IDTmodifier.
        /// </summary>
        public static bool FindDigitalTextureMod<T>(ModifierStack stack, out T mod) where T : IDTmodifier
        {
            mod = default;

            if (stack == null) return false;

            for (int i = 0; i < stack.Modifiers.Count; i++)
            {
                var modifier = stack.Modifiers[i];
                if (modifier.ModKind == Modifier.Kind.DigitalTexture || modifier.ModKind == Modifier.Kind.VectorizedDT)
                {
                    var typeMod = stack.Modifiers[i] as IDTmodifier;
                    mod = (T)typeMod;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when every object carries a digital-texture modifier equal to the first one's; mods
        /// then holds them in the objects' order.
        /// </summary>
        public static bool FindDigitalTexturesMods(List<RhinoObject> objects, out List<IDTmodifier> mods)
        {
            // An empty object list yields false through the final Count check. Each modifier is
            // compared only with the first one found, not with its neighbour.
            mods = new List<IDTmodifier>();
            foreach (var obj in objects)
            {
                if (!FindDigitalTextureMod<IDTmodifier>(ModifierStack.Get(obj), out var mod))
                    return false;
                if (mods.Count > 0 && !mods[0].IsEqualTo(mod))
                    return false;
                mods.Add(mod);
            }
            return mods.Count > 0;
        }

        /// <summary>
        /// Tiles over a square canvas from the origin to (canvasSize, canvasSize) and discards the
        /// perimeter polyline.
        /// </summary>
        public static List<Curve> RepeatCurvesOnCanvas(double canvasSize, double moduleW, double moduleH, List<Curve> curves)
        {
            return RepeatCurvesOnRectangle(new BoundingBox(Point3d.Origin, new Point3d(canvasSize, canvasSize, 0)), moduleW, moduleH, curves, out _);
        }

        /// <summary>
        /// Repeats the module curves on a grid of moduleW by moduleH cells that covers bbox. It
        /// returns the translated copies and, through planarMeshPerimeter, a closed rectangle
        /// around the whole grid grown by inflation on every side.
        /// </summary>
        public static List<Curve> RepeatCurvesOnRectangle(
            BoundingBox bbox,
            double moduleW,
            double moduleH,
            List<Curve> curves,
            out PolylineCurve planarMeshPerimeter,
            double inflation = 5)
        {
            // 1. Snap bbox to module grid
            double gridX = Math.Floor(bbox.Min.X / moduleW) * moduleW;
            // Flooring the minimum to a multiple of the module size snaps every tile to the same
            // global grid, whatever the bbox offset.
            double gridY = Math.Floor(bbox.Min.Y / moduleH) * moduleH;
            double width = bbox.Max.X - gridX;
            double height = bbox.Max.Y - gridY;

            // Example: Min.X 2.5, Max.X 5.2, moduleW 1 gives gridX 2, width 3.2, countX 4 and
            // finalMaxX 6, so the tiles cover 2..6 and the bbox lies fully inside.
            int countX = (int)Math.Ceiling(width / moduleW);
            int countY = (int)Math.Ceiling(height / moduleH);

            double finalMaxX = gridX + (countX * moduleW);
            double finalMaxY = gridY + (countY * moduleH);

            // 2. Generate Repeated Curves
            List<Curve> repeatedCurves = new List<Curve>();

            var moduleOffset = new Vector3d(gridX, gridY, 0);
            var moduleWOffset = new Vector3d(moduleW, 0, 0);
            var moduleHOffset = new Vector3d(0, moduleH, 0);
            for (int x = 0; x < countX; x++)
            {
                for (int y = 0; y < countY; y++)
                {
                    // Each cell is translated by the snapped grid origin plus x module widths and
                    // y module heights. The curves are duplicated, so the caller's list is left
                    // unmoved.
                    var offset = Transform.Translation(moduleOffset + x * moduleWOffset + y * moduleHOffset);

                    foreach (var curve in curves)
                    {
                        var newCurve = curve.DuplicateCurve();
                        newCurve.Transform(offset);
                        repeatedCurves.Add(newCurve);
                    }
                }
            }

            // 3. Generate inflated perimeter (Polyline)
            Point3d p1 = new Point3d(gridX - inflation, gridY - inflation, 0);
            Point3d p2 = new Point3d(finalMaxX + inflation, finalMaxY + inflation, 0);
            Point3d p3 = new Point3d(p2.X, p1.Y, 0);
            Point3d p4 = new Point3d(p1.X, p2.Y, 0);

            // The corners run min-min, max-min, max-max, min-max, which is counterclockwise in XY,
            // and p1 is repeated to close the polyline.
            planarMeshPerimeter = new PolylineCurve(new Point3d[5] { p1, p3, p2, p4, p1 });

            return repeatedCurves;
        }

        // Tiles a single module's flat pieces and holes over the bounding box.
        private static List<Mesh> GenerateFlatAndHoles(
            BoundingBox bbox,
            double moduleW, 
            double moduleH, 
            List<Curve> curves,
            double edgeLen,
            out List<Mesh> holes,
            double inflation = 5)
        {
            // 1. Snap bbox to module grid
            double gridX = Math.Floor(bbox.Min.X / moduleW) * moduleW;
            // Uses the same grid snapping as RepeatCurvesOnRectangle, so curve tiles and mesh
            // tiles from the same bbox line up.
            double gridY = Math.Floor(bbox.Min.Y / moduleH) * moduleH;
            double width = bbox.Max.X - gridX;
            double height = bbox.Max.Y - gridY;

            int countX = (int)Math.Ceiling(width / moduleW);
            int countY = (int)Math.Ceiling(height / moduleH);

            double finalMaxX = gridX + (countX * moduleW);
            double finalMaxY = gridY + (countY * moduleH);

            // 2. Generate Meshes
            holes = new List<Mesh>();
            List<Mesh> filledMeshes = new List<Mesh>();
            // The module is meshed once in its own local frame from (0,0) to (moduleW,moduleH);
            // every tile below is a translated duplicate of those meshes, which keeps all tiles
            // identical.
            List<Mesh> moduleMeshes = GenerateModule(moduleW, moduleH, curves, edgeLen, out var moduleHoles);
            // A null result from GenerateModule makes this method return null, with holes already
            // set to an empty list.
            if (moduleMeshes == null || moduleHoles == null)
                return null;

            var moduleOffset = new Vector3d(gridX, gridY, 0);
            var moduleWOffset = new Vector3d(moduleW, 0, 0);
            var moduleHOffset = new Vector3d(0, moduleH, 0);
            for (int x = 0; x < countX; x++)
            {
                for (int y = 0; y < countY; y++)
                {
                    var offset = Transform.Translation(moduleOffset + x * moduleWOffset + y * moduleHOffset);
                    foreach (var mesh in moduleMeshes)
                    {
                        var newMesh = mesh.DuplicateMesh();
                        newMesh.Transform(offset);
                        filledMeshes.Add(newMesh);
                    }
                    foreach (var hole in moduleHoles)
                    {
                        var newHole = hole.DuplicateMesh();
                        newHole.Transform(offset);
                        holes.Add(newHole);
                    }
                }
            }

            // The filled pieces are returned, and the matching hole copies go out through holes,
            // in the same cell order.
            return filledMeshes;
        }

        // Turns the module's curves into mesh pieces (flat areas and holes)
        private static List<Mesh> GenerateModule(double moduleW, double moduleH, List<Curve> curves, double edgeLen, out List<Mesh> holeMeshes, double tol = 0.0001, double degenerateTol = 0.01)
        {
            // Meshes one module: it builds a closed border for the module rectangle, cuts it into
            // regions with the module's hole curves, and triangulates each region. Pieces that are
            // not holes are returned; regions that are holes come back through holeMeshes.
            List<Mesh> meshPieces = new List<Mesh>();

            // The module rectangle runs from (0,0) to (moduleW,moduleH); tiling later translates
            // it, so all geometry here is in module-local coordinates.
            Point3d downLeft    = new Point3d(0, 0, 0);
            Point3d downRight   = new Point3d(moduleW, 0, 0);
            Point3d topRight    = new Point3d(moduleW, moduleH, 0);
            Point3d topLeft     = new Point3d(0, moduleH, 0);
            var downPoints      = new List<Point3d>();
            var rightPoints     = new List<Point3d>();

            var line_downLeft   = new Line(downLeft, downRight);
            var line_downRight  = new Line(downRight, topRight);
            var line_upRight    = new Line(topRight, topLeft);
            var line_upLeft     = new Line(topLeft, downLeft);
            var poly            = new Polyline(new[] { downLeft, downRight, topRight, topLeft, downLeft });
            var polyCurve       = poly.ToPolylineCurve();
            // The bottom and right edges are subdivided into segments of length edgeLen; only
            // these two edges are subdivided, because the top and left edges are derived from them
            // further down.
            var downPoly        = line_downLeft.ToNurbsCurve().ToPolyline(tol, tol, edgeLen, edgeLen).ToPolyline();
            var rightPoly       = line_downRight.ToNurbsCurve().ToPolyline(tol, tol, edgeLen, edgeLen).ToPolyline();

            holeMeshes = new List<Mesh>();

            // Only the holePolylines output of this first conversion is used: later code matches
            // region boundaries against the cleaned curves' polylines (holePolylines2) instead.
            ToPolylines(curves, edgeLen, tol, out var holePolylines);
            // Segments of the hole curves that lie along the module border (within 0.1) are
            // removed, so a hole touching the edge is not traced twice when the border polyline is
            // added.
            var modifiedCurves = CleanHoleCurves(curves, polyCurve, tol: 0.1);
            // modifiedHoles holds the cleaned curves as PolylineCurves, and holePolylines2 the
            // matching Polylines in the same order; GetHolesAndFilled uses the latter to recognise
            // hole boundaries.
            var modifiedHoles  = ToPolylines(modifiedCurves, edgeLen, tol, out var holePolylines2);

            for (int i = 0; i < modifiedHoles.Count; i++)
            {
                var curve = modifiedHoles[i];

                // Where a hole crosses the bottom edge, the crossing point becomes a division
                // point on that edge, so the border polyline has a vertex exactly where the hole
                // meets it.
                CurveIntersections intersSection = Intersection.CurveLine(curve, line_downLeft, tol, tol);
                foreach (IntersectionEvent int_event in intersSection)
                {
                    var pointOnDownLine = int_event.PointB;
                    downPoints.Add(pointOnDownLine);
                }

                CurveIntersections intersSection1 = Intersection.CurveLine(curve, line_downRight, tol, tol);
                foreach (IntersectionEvent int_event in intersSection1)
                {
                    var pointOnRightLine = int_event.PointB;
                    rightPoints.Add(pointOnRightLine);
                }

                // Crossings on the top edge are copied down to y = 0. Opposite edges share one
                // list of X coordinates, so a tile's top edge has the same vertices as the bottom
                // edge of the tile above.
                CurveIntersections intersSection2 = Intersection.CurveLine(curve, line_upRight, tol, tol);
                foreach (IntersectionEvent int_event in intersSection2)
                {
                    var point = int_event.PointB;
                    var downPoint = new Point3d(point.X, 0, 0);
                    // DistanceToSquared below 0.01 means closer than 0.1, so a mirrored point that
                    // near an existing point is treated as the same one and skipped.
                    int indexD = downPoints.FindIndex(x => x.DistanceToSquared(downPoint) < degenerateTol);
                    if (indexD == -1)
                        downPoints.Add(downPoint);
                }

                CurveIntersections intersSection3 = Intersection.CurveLine(curve, line_upLeft, tol, tol);
                foreach (IntersectionEvent int_event in intersSection3)
                {
                    var point = int_event.PointB;
                    // Likewise, crossings on the left edge are copied to x = moduleW, so the left
                    // and right edges of adjacent tiles share Y coordinates.
                    var rightPoint = new Point3d(moduleW, point.Y, 0);
                    int indexR = rightPoints.FindIndex(x => x.DistanceToSquared(rightPoint) < degenerateTol);
                    if (indexR == -1)
                        rightPoints.Add(rightPoint);
                }
            }
            // Merges the regular edgeLen subdivisions into the crossing points, skipping any
            // already present within 0.1.
            AddPolylinePoints(ref downPoints, ref rightPoints, downPoly, rightPoly);

            // Sorting puts the bottom points left to right and the right points bottom to top, the
            // order in which the closed border is walked.
            downPoints.Sort((p, q) => p.X.CompareTo(q.X));
            rightPoints.Sort((p, q) => p.Y.CompareTo(q.Y));

            // Builds the border counterclockwise: bottom edge, right edge, then the top as the
            // bottom points in reverse at y = moduleH, then the left as the right points in
            // reverse at x = 0. With W = H = 2 and unit subdivisions this yields
            // (0,0),(1,0),(2,0),(2,1),(2,2),(1,2),(0,2),(0,1),(0,0).
            List<Point3d> divisionPoints = new List<Point3d>(downPoints);
            divisionPoints.AddRange(rightPoints);

            // This stops at index 1, so downPoints[0] at x = 0 is not mirrored; the corner
            // (0,moduleH) comes from the left-edge loop instead, which avoids a duplicate vertex.
            for (int i = downPoints.Count - 1; i >= 1; i--)
            {
                var p = downPoints[i];
                divisionPoints.Add(new Point3d(p.X, moduleH, 0));
            }

            // The loop runs down to index 0, and rightPoints[0] is the corner (moduleW,0), so its
            // mirror (0,0) closes the polyline.
            for (int i = rightPoints.Count - 1; i >= 0; i--)
            {
                var p = rightPoints[i];
                divisionPoints.Add(new Point3d(0, p.Y, 0));
            }
            // The rebuilt border replaces the plain rectangle, so the boolean regions below share
            // vertices with the hole crossings and the edge subdivisions.
            poly = new Polyline(divisionPoints);
            polyCurve = poly.ToPolylineCurve();

            // 1. Collect the holes and the border for the boolean regions.
            List<Curve> booleanHolesAndBorder = new List<Curve>(modifiedHoles) { polyCurve };

            // 2. Create the regions.
            var regions = Curve.CreateBooleanRegions(booleanHolesAndBorder, Plane.WorldXY, false, tol);

            // 3. Classify curves as holes or filled areas.
            var polyDic = GetHolesAndFilled(regions, holePolylines2, out var filledPolylines);

            // 4. Triangulate each filled region
            HashSet<int> holeUvIndices = null;
            // Each non-hole region boundary is triangulated with its hole polylines as inner
            // loops, giving the module's filled pieces.
            foreach (var kvp in polyDic)
            {
                var outlinePoly = kvp.Key;
                var innerPolys  = kvp.Value;
                // holeUvIndices starts null and is passed by ref to every triangulation call in
                // both loops, so each call sees what the previous one left in it.
                var mesh = AM_API.TriangulateMeshFromPolylines(outlinePoly, innerPolys, new List<Polyline>(), edgeLen, ref holeUvIndices);
                if (mesh != null)
                {
                    meshPieces.Add(mesh);
                }
            }
                
            
            // The polylines GetHolesAndFilled returns through processedHoles, the regions that are
            // holes themselves, are triangulated on their own and returned through holeMeshes.
            foreach (var polyline in filledPolylines)
            {
                var mesh = AM_API.TriangulateMeshFromPolylines(polyline, new List<Polyline>(), new List<Polyline>(), edgeLen, ref holeUvIndices);
                if (mesh != null)
                    holeMeshes.Add(mesh);
            }

            return meshPieces;
        }

        /// <summary>
        /// Adds the bottom subdivision points except the last one, the corner (moduleW,0), which
        /// the right edge already supplies. Every right-edge point is added, both corners included.
        /// A point is skipped when one already lies within 0.1 (squared distance 0.01).
        /// </summary>
        static void AddPolylinePoints(ref List<Point3d> downPoints, ref List<Point3d> rightPoints, Polyline downPoly, Polyline rightPoly, double tol = 0.01)
        {
            for (int i = 0; i < downPoly.Count - 1; i++)
            {
                var point = downPoly[i];
                int index = downPoints.FindIndex(x => x.DistanceToSquared(point) < tol);
                if (index == -1)
                    downPoints.Add(point);
            }

            for (int i = 0; i < rightPoly.Count; i++)
            {
                var point = rightPoly[i];
                int index = rightPoints.FindIndex(x => x.DistanceToSquared(point) < tol);
                if (index == -1)
                    rightPoints.Add(point);
            }
        }

        /// <summary>
        /// Sorts each boolean region's boundaries into hole outlines and filled outlines. The
        /// result maps every non-hole outline to the list of holes found in its region. Regions
        /// bounded only by a single hole outline are the holes themselves and go to processedHoles.
        /// </summary>
        private static Dictionary<Polyline, List<Polyline>> GetHolesAndFilled(CurveBooleanRegions regions, List<Polyline> holePolylines, out List<Polyline> processedHoles, double tol = 0.1, double degenerateTol = 0.001)
        {
            Dictionary<Polyline, List<Polyline>> connections = new Dictionary<Polyline, List<Polyline>>();
            processedHoles = new List<Polyline>();

            // Process each region
            for (int i = 0; i < regions.RegionCount; i++)
            {
                Curve[] regionCurves = regions.RegionCurves(i);

                List<Polyline> holes = new List<Polyline>();

                for (int c = 0; c < regionCurves.Length; c++)
                {
                    var curve = regionCurves[c];
                    // Open boundaries, and any that cannot be read as a polyline, are skipped, so
                    // they end up neither in the result nor among the holes.
                    if (!curve.IsClosed || !curve.TryGetPolyline(out var poly))
                        continue;

                    // Segments shorter than 0.001 are dropped before matching, so tiny slivers
                    // from the region split do not add to the match distance.
                    poly.DeleteShortSegments(degenerateTol);
                    // A boundary counts as a hole when its vertices lie on one of the module's
                    // hole polylines, using IsCurveInList's summed squared-distance test against
                    // 0.1.
                    if (IsCurveInList(poly, holePolylines, tol: 0.1))
                    {
                        holes.Add(poly);
                        // A region whose only boundary is a hole outline is the inside of that
                        // hole, so the outline is also reported as a hole region.
                        if (regions.BoundaryCount(i) == 1)
                            processedHoles.Add(poly);
                        continue;
                    }

                    // Every non-hole outline in the region maps to the same holes list instance,
                    // so holes met after the outline in this loop are still attached to it.
                    connections[poly] = holes;
                }
            }

            return connections;
        }

        /// <summary>
        /// Measures only from polyA's vertices to their closest points on polyB, so the result is
        /// one-sided. An empty polyA returns double.MinValue.
        /// </summary>
        public static double GetMaxDistanceBySampling(Polyline polyA, Polyline polyB, int divisionCount = 200)
        {
            double maxDist = double.MinValue;

            for (int k = 0; k < polyA.Count; k++)
            {
                var p = polyA[k];
                var closestP = polyB.ClosestPoint(p);
                double dist = closestP.DistanceTo(p);
                if (dist > maxDist)
                    maxDist = dist;
            }

            return maxDist;
        }

        /// <summary>
        /// For each hole curve, it drops segments that lie along the border (farthest sampled point
        /// within tol) and rejoins the rest. One input can therefore yield several curves, open
        /// ones included.
        /// </summary>
        static List<Curve> CleanHoleCurves(List<Curve> oldHoles, Curve border, double tol = 0.1)
        {
            List<Curve> newHoles = new List<Curve>();

            foreach (var old in oldHoles)
            {
                var segments = old.DuplicateSegments();
                var pickedSegments = new List<Curve>();

                foreach (var segment in segments)
                {
                    // A segment that cannot be divided makes the sampling return -1, which is
                    // below tol, so that segment is dropped too.
                    double maxDist = GetMaxDistanceBySampling(segment, border, 500);
                    if (maxDist < tol)
                        continue;

                    pickedSegments.Add(segment);
                }

                newHoles.AddRange(Curve.JoinCurves(pickedSegments));
            }

            return newHoles;
        }

        /// <summary>
        /// Samples curveA at sampleCount + 1 parameters, endpoints included, and returns the
        /// largest distance to curveB. Samples whose closest point fails are ignored, so if every
        /// projection fails the result is 0.
        /// </summary>
        public static double GetMaxDistanceBySampling(Curve curveA, Curve curveB, int sampleCount = 500)
        { 
            double maxDistance = 0;

            double[] t = curveA.DivideByCount(sampleCount, true);
            if (t == null) return -1;

            foreach (var u in t)
            {
                Point3d p = curveA.PointAt(u);
                if (curveB.ClosestPoint(p, out double tB))
                {
                    var pB = curveB.PointAt(tB);
                    double dist = p.DistanceTo(pB);
                    if (dist > maxDistance)
                        maxDistance = dist;
                }
            }
            return maxDistance;
        }

        /// <summary>
        /// Converts each curve to a PolylineCurve with the given tolerance and edgeLen as both
        /// minimum and maximum edge length. It returns those curves and, through holePolylines, the
        /// matching Polylines in the same order.
        /// </summary>
        static List<Curve> ToPolylines(List<Curve> curves, double edgeLen, double tol, out List<Polyline> holePolylines)
        {
            List<Curve> polyCurves = new List<Curve>();
            holePolylines = new List<Polyline>();

            foreach (var curve in curves)
            {
                var polyCurve = curve.ToPolyline(tol, tol, edgeLen, edgeLen);
                polyCurves.Add(polyCurve);
                holePolylines.Add(polyCurve.ToPolyline());
            }

            return polyCurves;
        }

        /// <summary>
        /// Reports a match when the squared distances from all of curve's vertices to some
        /// candidate add up to less than tol. Example: with tol 0.1, ten vertices each 0.1 away sum
        /// to exactly 0.1, which fails the strict test, so more vertices make the test stricter.
        /// </summary>
        static bool IsCurveInList(Polyline curve, List<Polyline> curves, double tol = 0.1)
        {
            foreach (var c in curves)
            {
                double totalDist = 0;
                for (int k = 0; k < curve.Count; k++)
                {
                    var p = curve[k];
                    // The loop stops early once the running sum passes tol, since that candidate
                    // can no longer match.
                    totalDist += p.DistanceToSquared(c.ClosestPoint(p));
                    if (totalDist > tol)
                        break;
                }

                if (totalDist < tol)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the displaced mesh in UV space: flat pieces are moved along their normals by
        /// black, and displaced pieces are moved by black and then thickened by white − black. All
        /// of them are faded near the UV island borders, merged, and remapped onto the object. A
        /// null remap result returns input unchanged.
        /// </summary>
        public static Mesh DisplaceAlongCurves(
            RhinoObject owner,
            Mesh input,
            Remapper remapper,
            List<Curve> curves,
            double edgeLen,
            double width,
            double height,
            double black,
            double white,
            double fadeAmount = -1,
            double tol = 1)
        {
            // The thickness passed to Thicken is relative to black. Example: black 0.5, white 2
            // gives 1.5.
            double newWhite = white - black;

            // uvMeshes[0] is read straight after this call, so the owner must yield at least one
            // UV mesh.
            var uvMeshes = UvUtils
                .GetUvMeshCoords(owner, false, false);
            var userData    = uvMeshes[0].GetUserData();
            double cnvSize  = userData.CanvasSize;
            
            // The union of all UV island boxes sets how far the module grid is tiled, so every
            // island is covered by whole tiles.
            var inputUvBBox = BoundingBox.Empty;
            var uvMeshesS = new List<Mesh>();
            foreach (var uvMesh in uvMeshes)
            {
                var mesh = uvMesh.BuildUvMesh();
                uvMeshesS.Add(mesh);
                inputUvBBox.Union(mesh.GetBoundingBox(false));
            }

            // Flat pieces come back from GenerateFlatAndHoles as the return value and hole pieces
            // through holeMeshes; further down the former stay flat and the latter are thickened.
            var filledMeshes    = GenerateFlatAndHoles(inputUvBBox, width, height, curves, edgeLen, out var holeMeshes);
            // UV meshes without naked edges produce no entry, so this list can be shorter than
            // uvMeshesS.
            var uvOutlinesList  = CreateDisplacementData(uvMeshesS);

            // Both loops run in parallel and add into each island's ConcurrentBag, so the order of
            // pieces within an island is not fixed.
            Parallel.For(0, filledMeshes.Count, i => { SplitPieceWithOutline(filledMeshes[i], uvOutlinesList, false); });
            Parallel.For(0, holeMeshes.Count,   i => { SplitPieceWithOutline(holeMeshes[i], uvOutlinesList,   true ); });

            var localFlatRes = new Mesh();
            var localDisp    = new Mesh();

            foreach (var uvData in uvOutlinesList)
            {
                foreach (var flatModule in uvData.Flat)
                {
                    // The weight map is built per piece against that island's own outline and
                    // holes, so fading follows the island border in which the piece lies.
                    var fadingMap = CreateWeightMap(flatModule, uvData.GetAllCurves(), fading: fadeAmount);
                    var flat = flatModule.MoveVerticesAlongNormal((float)black, fadingMap);
                    localFlatRes.Append(flat);
                }

                foreach (var displacedModule in uvData.Displaced)
                {
                    var fadingMap = CreateWeightMap(displacedModule, uvData.GetAllCurves(), fading: fadeAmount);
                    var mesh = displacedModule.MoveVerticesAlongNormal((float)black, fadingMap);
                    // Thicken gets the same weight map as the offset, so the fade near island
                    // borders applies to both.
                    var thick = mesh.Thicken((float)newWhite, false, fadingMap);
                    localDisp.Append(thick);
                }
            }

            // Wall removal runs on the displaced part alone, before the flat pieces are appended.
            RemoveWalls(ref localDisp);
            localFlatRes.RebuildNormals();

            // An angle tolerance of π merges coincident flat vertices whatever their normals. The
            // later Weld(0) on the combined mesh uses a zero angle, so vertices at creases between
            // flat and displaced parts keep separate normals.
            localFlatRes.Weld(Math.PI);
            localDisp.Append(localFlatRes);
            localDisp.RebuildNormals();
            localDisp.Weld(0);

            var remapped = remapper.Remap(localDisp);
            if(remapped == null)
                return input;

            return remapped;
        }

        /// <summary>
        /// Deletes every face that GetDuplicateFaces reports, then culls the vertices left unused.
        /// For vertices A and B of each such face it also adds the faces around that position, but
        /// only when all of those are parallel.
        /// </summary>
        private static void RemoveWalls(ref Mesh displacedRes)
        {
            int[] duplicateIndices = displacedRes.Faces.GetDuplicateFaces();
            HashSet<int> finalDuplicateIndices = new HashSet<int>(duplicateIndices);
            foreach (int index in duplicateIndices)
            {
                var displacedFace = displacedRes.Faces[index];
                // Only vertices A and B of each duplicate face are checked here, unlike the
                // overload below, which checks all four corners.
                finalDuplicateIndices.UnionWith(CollectAdjacentFacesAroundVertex(displacedRes, displacedFace.A));
                finalDuplicateIndices.UnionWith(CollectAdjacentFacesAroundVertex(displacedRes, displacedFace.B));

            }
            displacedRes.Faces.DeleteFaces(finalDuplicateIndices);
            displacedRes.Vertices.CullUnused();
        }

        /// <summary>
        /// Deletes the duplicate faces and grows the set like the overload above, but only around
        /// corners whose Z lies between 0 and black, widened by tol. Vertices are not culled
        /// afterwards.
        /// </summary>
        private static void RemoveWalls(ref Mesh displacedRes, double black, double tol = 1e-5)
        {
            int[] duplicateIndices = displacedRes.Faces.GetDuplicateFaces();
            // Example: black -0.3, tol 1e-5 gives a Z band from -0.30001 to 0.00001, whichever
            // sign black has.
            double minZ = Math.Min(0, black) - tol;
            double maxZ = Math.Max(0, black) + tol;
            HashSet<int> finalDuplicateIndices = new HashSet<int>(duplicateIndices);
            foreach (int index in duplicateIndices)
            {
                var displacedFace = displacedRes.Faces[index];
                var z = displacedRes.Vertices[displacedFace.A].Z;
                if (z > minZ && z < maxZ)
                    finalDuplicateIndices.UnionWith(CollectAdjacentFacesAroundVertex(displacedRes, displacedFace.A));
                z = displacedRes.Vertices[displacedFace.B].Z;
                if (z > minZ && z < maxZ)
                    finalDuplicateIndices.UnionWith(CollectAdjacentFacesAroundVertex(displacedRes, displacedFace.B));
                z = displacedRes.Vertices[displacedFace.C].Z;
                if (z > minZ && z < maxZ)
                    finalDuplicateIndices.UnionWith(CollectAdjacentFacesAroundVertex(displacedRes, displacedFace.C));
                z = displacedRes.Vertices[displacedFace.D].Z;
                if (z > minZ && z < maxZ)
                    finalDuplicateIndices.UnionWith(CollectAdjacentFacesAroundVertex(displacedRes, displacedFace.D));
            }
            displacedRes.Faces.DeleteFaces(finalDuplicateIndices);
        }

        /// <summary>
        /// Gathers the faces around every vertex at the same position as vertexIndex, but only if
        /// each vertex's faces are all parallel to the first of them. One non-parallel face, or a
        /// vertex without faces, makes the whole result empty.
        /// </summary>
        private static HashSet<int> CollectAdjacentFacesAroundVertex(Mesh mesh, int vertexIndex, double tol = 1e-3)
        {
            int[] duplicateVertices = mesh.Vertices.GetTopologicalIndenticalVertices(vertexIndex);
            if (duplicateVertices == null)
                return new HashSet<int>();

            HashSet<int> res = new HashSet<int>();
            foreach (int v in duplicateVertices)
            {
                int[] vFaces = mesh.Vertices.GetVertexFaces(v);
                if (vFaces == null || vFaces.Length == 0)
                    return new HashSet<int>();

                var normal = mesh.FaceNormals[vFaces[0]];
                for (int j = 1; j < vFaces.Length; j++)
                {
                    var newNormal = mesh.FaceNormals[vFaces[j]];
                    double dot = Math.Abs(Vector3d.Multiply(normal, newNormal));
                    // With tol 1e-3 a |dot| of 0.999 still counts, so faces up to about 2.6
                    // degrees apart, or facing opposite ways, count as parallel.
                    if (RhinoMath.EpsilonEquals(dot, 1, tol))
                        res.UnionWith(vFaces);
                    else
                        return new HashSet<int>();
                }
            }

            return res;
        }

        /// <summary>
        /// Reads the module settings from the modifier. Width and height are scaled by Scale, and
        /// fading becomes -1 when FadeAtBorders is off, which makes CreateWeightMap return all
        /// weights at 1.
        /// </summary>
        public static Mesh DisplaceAlongCurves(RhinoObject owner, Mesh input, VectorDigitalTextureMod mod, Remapper remapper)
        {
            var curves          = mod.GetCorrectlyScaledCurves();
            double fading       = mod.FadeAtBorders ? mod.FadeAmount : -1;
            double width        = mod.Width * mod.Scale;
            double height       = mod.Height * mod.Scale;
            double black        = mod.Black;
            double white        = mod.White;

            // The final 1 is passed positionally as tol.
            return DisplaceAlongCurves(owner, input, remapper, curves, mod.EdgeLen, width, height, black, white, fadeAmount: fading, 1);
        }

        /// <summary>
        /// Subtracts hole from rect and sorts the pieces that lie farther than tol from
        /// curveCentroid: pieces whose bounding-box area is close to rectArea are returned as the
        /// accepted piece, and others go to holeBrep. Pieces within tol of the centroid are
        /// ignored, and a later match overwrites an earlier one.
        /// </summary>
        private static Brep TrySplitWithBooleanDifference(Brep rect, Brep hole, Point3d curveCentroid, double rectArea, out Brep holeBrep, double tol = 0.1)
        {
            holeBrep = null;
            Brep accepted = null;
            var diff = Brep.CreateBooleanDifference(rect, hole, 0.1);
            foreach (var piece in diff)
            {
                var dist = piece.ClosestPoint(curveCentroid).DistanceTo(curveCentroid);
                if (dist > tol)
                {
                    var bBox = piece.GetBoundingBox(true);
                    double pieceArea = bBox.Diagonal.X * bBox.Diagonal.Y;
                    // Example: with rectArea 100 and tol 0.1, a piece whose box is 95 gives a
                    // ratio of about 1.05 and is accepted, while one of 50 gives 2 and becomes
                    // holeBrep.
                    if (rectArea / pieceArea < 1 + tol)
                        accepted = piece.DuplicateBrep();
                    else
                        holeBrep = piece;
                }
            }
            return accepted;
        }

        /// <summary>
        /// Weights start at 1 for every vertex. A vertex closer than fading to any curve gets
        /// distance / fading, keeping the smallest value over all curves. Example: fading 2 and a
        /// vertex 0.5 from a border gives 0.25, and a vertex on the border gives 0.
        /// </summary>
        private static Dictionary<int, float> CreateWeightMap(Mesh mesh, List<Curve> curves, double fading)
        {
            var weightMap = VertexGroup.InitWeightMap(mesh, 1f);
            if (fading < 0)
                return weightMap;

            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var v = mesh.Vertices[i];
                foreach (var curve in curves)
                {
                    double t;
                    // Passing fading as the maximum distance lets ClosestPoint reject curves
                    // beyond the fade band early; the q check below enforces that limit again.
                    if (!curve.ClosestPoint(v, out t, fading))
                        continue;

                    var q = curve.PointAt(t).DistanceTo(v);
                    if (q > fading)
                        continue;

                    weightMap[i] = Math.Min((float)(q / fading), weightMap[i]);
                }
            }

            return weightMap;
        }

        /// <summary>
        /// Turns each UV mesh into an island record: the naked edges are joined, the first curve
        /// PlaceExternalFirst returns becomes the outline, and the rest become holes.
        /// </summary>
        private static List<DisplacementData> CreateDisplacementData(List<Mesh> uvMeshes)
        {
            List<DisplacementData> res = new List<DisplacementData>();

            foreach (var uvMesh in uvMeshes)
            {
                List<Curve> borders = new List<Curve>();
                var nakedEdges = uvMesh.GetNakedEdges();
                if (nakedEdges == null)
                    continue;

                foreach (var edge in nakedEdges)
                    borders.Add(edge.ToPolylineCurve());

                var joined = Curve.JoinCurves(borders);
                // The index-0 curve of this result is taken as the island outline and every later
                // one as a hole, so the order it returns decides which is which.
                borders = GeometryUtils.PlaceExternalFirst(joined);
                var outline = borders[0];
                // Open joined polylines are closed by appending their start point, since
                // GetComponentsInsideUVs rejects an outline that is not closed.
                if (!outline.IsClosed && outline is PolylineCurve polOutline)
                {
                    Polyline poly = polOutline.ToPolyline();
                    poly.Add(polOutline.PointAtStart);
                    outline = new PolylineCurve(poly);
                }

                var holes = new List<Curve>();
                for (int i = 1; i < borders.Count; i++)
                {
                    var hole = borders[i];
                    if (!hole.IsClosed && hole is PolylineCurve polHole)
                    {
                        Polyline poly = polHole.ToPolyline();
                        poly.Add(polHole.PointAtStart);
                        hole = new PolylineCurve(poly);
                    }

                    holes.Add(hole);
                }

                var displacementData = new DisplacementData(outline, holes);
                res.Add(displacementData);
            }

            return res;
        }

        /// <summary>
        /// Cuts one tiled piece along every island's outline and holes projected straight down Z.
        /// Each part lying inside an island, and outside all its holes, is added to that island's
        /// Displaced or Flat bag. A piece straddling several islands can contribute parts to each.
        /// </summary>
        private static void SplitPieceWithOutline(Mesh meshPiece, List<DisplacementData> uvOutlinesList, bool displaced, double tol = 0.0001)
        {
            if (meshPiece == null) return;

            foreach (var uv in uvOutlinesList)
            {
                var projectedBorders = new List<Curve>(Curve.ProjectToMesh(uv.GetAllCurves(), new List<Mesh>() {meshPiece}, Vector3d.ZAxis, tol));
                Mesh[] components;
                // When no border projects onto the piece, it is tested whole against the island.
                if (projectedBorders.Count == 0)
                {
                    components = new[] { meshPiece };
                }
                else
                {
                    var polys = new List<PolylineCurve>();
                    foreach (var border in projectedBorders)
                        if (border.TryGetPolyline(out var poly))
                            polys.Add(poly.ToPolylineCurve());

                    // Projected borders that cannot be read as polylines are left out of the
                    // split.
                    components = meshPiece.SplitWithProjectedPolylines(polys, tol);
                }

                // Only tol (0.01) affects the result; the two distance tolerances passed here are
                // not read by GetComponentsInsideUVs.
                var toInsert = GetComponentsInsideUVs(uv.UvOutline, uv.UvHoles, components, 0.01, 0.01, 2);
                if (displaced)
                {
                    foreach (var m in toInsert)
                        uv.Displaced.Add(m);
                }
                else
                {
                    foreach (var m in toInsert)
                        uv.Flat.Add(m);
                }
            }
        }

        /// <summary>
        /// Keeps components that lie inside the closed border and are not inside any hole. An open
        /// border returns null instead of an empty list.
        /// </summary>
        private static List<Mesh> GetComponentsInsideUVs(Curve border, List<Curve> holes, Mesh[] components, double tol = 0.01, double distTol = 0.01, double maxDistTol = 2)
        {
            if (!border.IsClosed)
                return null;

            List<Mesh> compFinal = new List<Mesh>();
            for (int i = 0; i < components.Length; i++)
            {
                // A component is tested against each hole only after it passes the border test;
                // the first hole containing it excludes it.
                if (components[i].PlanarMeshInsideCurve(border, tol))
                {
                    bool isInsideHole = false;
                    foreach (var hole in holes)
                    {
                        if (components[i].PlanarMeshInsideCurve(hole, tol))
                        {
                            isInsideHole = true;
                            break;
                        }
                    }
                    if (!isInsideHole)
                        compFinal.Add(components[i]);
                }
            }

            return compFinal;
        }

        /// <summary>
        /// With Conditional("DEBUG"), calls to this method are dropped unless DEBUG is defined
        /// where they are made.
        /// </summary>
        [Conditional("DEBUG")]
        static void DrawDebug(List<Curve> curves, List<Polyline> polylines, List<Mesh> meshes, List<Brep> breps, Color color)
        {
            // Each non-null list is added to the active document in the given color; breps are
            // added without that color.
            var doc = RhinoDoc.ActiveDoc;
            if (curves != null)
            {
                foreach (var curve in curves)
                    doc.Objects.AddCurve(curve, new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = color });
            }

            if (polylines != null)
            {
                foreach (var polyline in polylines)
                    doc.Objects.AddPolyline(polyline, new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = color });
                    
            }

            if (meshes != null)
            {
                foreach (var mesh in meshes)
                    doc.Objects.AddMesh(mesh, new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = color });
            }

            if (breps != null)
            {
                foreach (var brep in breps)
                    doc.Objects.AddBrep(brep);
            }
        }

        /// <summary>
        /// Holds one UV island: its outline and holes, plus the mesh parts SplitPieceWithOutline
        /// assigns to it. The bags are ConcurrentBags because the Parallel.For loops add to them
        /// from several threads at once.
        /// </summary>
        private class DisplacementData
        {
            public Curve                                UvOutline;
            public List<Curve>                          UvHoles;
            public ConcurrentBag<Mesh>                  Displaced { get; set; } = new ConcurrentBag<Mesh>();
            public ConcurrentBag<Mesh>                  Flat { get; set; }      = new ConcurrentBag<Mesh>();

            public DisplacementData(Curve curve, List<Curve> uvHoles)
            {
                UvOutline = curve;
                UvHoles = uvHoles;
            }

            /// <summary>
            /// Returns a new list with the holes first and the outline last, so callers can change
            /// it without touching UvHoles.
            /// </summary>
            public List<Curve> GetAllCurves()
            {
                var res = new List<Curve>(UvHoles);
                res.Add(UvOutline);
                return res;
            }
        }
    }
}
