using System;
using System.IO;
using System.Linq;
using GaltaLio;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
    [Collection("GaltaLio")]
    public class DeformTests
    {
        static DeformTests()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(GaltaLioHost).TypeHandle);
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(LorneViaTests).TypeHandle);
        }

        /// <summary>An n x n quad grid over the unit UV square, the vertex of (u, v) placed at at(u, v).</summary>
        static Mesh UvGrid(int n, Func<double, double, Point3d> at)
        {
            var m = new Mesh();
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++)
                {
                    m.Vertices.Add(at((double)i / n, (double)j / n));
                    m.TextureCoordinates.Add((double)i / n, (double)j / n);
                }
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    m.Faces.AddFace(j * (n + 1) + i, j * (n + 1) + i + 1, (j + 1) * (n + 1) + i + 1, (j + 1) * (n + 1) + i);
            m.Normals.ComputeNormals();
            return m;
        }

        /// <summary>The target: the UV square scaled by 8 and bent up across u.</summary>
        static Point3d Bent(double u, double v) => new Point3d(8 * u, 8 * v, 2 * Math.Sin(Math.PI * u));

        /// <summary>A document with the flat 4 x 4 source (4 units wide) and the finer 8 x 8 bent target, both with UVs.</summary>
        static RhinoDoc WithUvMeshes(out Guid source, out Guid target)
        {
            var doc = GaltaLioHost.NewDoc();
            source = doc.Objects.Add(UvGrid(4, (u, v) => new Point3d(4 * u, 4 * v, 0)));
            target = doc.Objects.Add(UvGrid(8, Bent));
            return doc;
        }

        static T Added<T>(RhinoDoc doc, int before) where T : GeometryBase => (T)doc.Objects.Skip(before).Single().Geometry;

        static void Near(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-4, expected + " != " + actual);

        [Fact]
        public void RemapObjectsCarriesALineFromTheFlatMeshOntoTheBentOne()
        {
            // Different vertex counts: only the UV map can carry the line (Skinning needs the same vertices).
            var doc = WithUvMeshes(out var source, out var target);
            GaltaLioHost.AddSelected(doc, new LineCurve(new Point3d(1, 2, 0), new Point3d(3, 2, 0)));
            int before = doc.Objects.Count;

            RhinoApp.RunScript($"-_B_RemapObjects Strategy=UVMap Smooth=No SegmentLength=0.5 {source} {target}", false);

            var copy = Added<PolylineCurve>(doc, before);
            Assert.Equal(5, copy.PointCount);
            for (int i = 0; i < 5; i++)
                Near(Bent(0.25 + i / 8.0, 0.5), copy.Point(i));
        }

        [Fact]
        public void RemapActionAddsTheRemappedCopyOfItsObject()
        {
            var doc = WithUvMeshes(out var source, out var target);
            var curve = doc.Objects.Add(new LineCurve(new Point3d(1, 2, 0), new Point3d(3, 2, 0)));
            var square = doc.Objects.Add(Square());
            int before = doc.Objects.Count;

            RhinoApp.RunScript($"-_B_ActionCreate Kind=Remap {source} {target}", false);
            RhinoApp.RunScript($"-_B_ActionEdit Index 0 {curve} {square} _Enter", false);

            var copies = doc.Objects.Skip(before).Select(o => o.Geometry).ToList();
            var copy = copies.OfType<Curve>().Single();
            Near(Bent(0.25, 0.5), copy.PointAtStart);
            Near(Bent(0.75, 0.5), copy.PointAtEnd);
            var box = copies.OfType<Brep>().Single().GetBoundingBox(true);
            Near(Bent(0.25, 0.25), box.Min);
            Near(Bent(0.75, 0.75), box.Max);
        }

        [Fact]
        public void RemapModifierShowsTheMeshLaidOnTheTarget()
        {
            var doc = WithUvMeshes(out var source, out var target);
            var id = doc.Objects.Add(UvGrid(2, (u, v) => new Point3d(1 + 2 * u, 1 + 2 * v, 0)));
            new ModifierCommand { Operation = ModifierOps.Add, Kind = Modifier.Kind.Remap, ObjectId = id }.Execute();
            var stack = ModifierStack.Get(doc.Objects.FindId(id));
            var remap = (RemapMod)stack.Modifiers.Single();
            remap.Source = source;
            remap.Target = target;

            var shown = stack.BuildRenderMeshesFromObject(doc.Objects.FindId(id)).Single();

            Assert.Equal(9, shown.Vertices.Count);
            var flat = (Mesh)doc.Objects.FindId(id).Geometry;
            for (int i = 0; i < 9; i++)
                Near(Bent(flat.Vertices[i].X / 4, flat.Vertices[i].Y / 4), shown.Vertices[i]);
        }

        [Fact]
        public void ReflowSrfAddsTheSurfaceMovedOntoTheTarget()
        {
            var doc = WithUvMeshes(out var source, out var target);
            GaltaLioHost.AddSelected(doc, Square());
            int before = doc.Objects.Count;

            RhinoApp.RunScript($"-_B_ReflowSrf {source} {target}", false);

            // The corners (at u, v = 0.25 and 0.75) land where the target has them.
            var box = Added<Brep>(doc, before).GetBoundingBox(true);
            Near(Bent(0.25, 0.25), box.Min);
            Near(Bent(0.75, 0.75), box.Max);
        }

        /// <summary>A planar square from 1,1 to 3,3.</summary>
        static Brep Square() => Brep.CreatePlanarBreps(new Polyline(new[] { new Point3d(1, 1, 0), new Point3d(3, 1, 0), new Point3d(3, 3, 0), new Point3d(1, 3, 0), new Point3d(1, 1, 0) }).ToNurbsCurve(), 0.01)[0];

        [Fact]
        public void RemapObjectsLaysABrepOnTheTarget()
        {
            var doc = WithUvMeshes(out var source, out var target);
            GaltaLioHost.AddSelected(doc, Square());
            int before = doc.Objects.Count;

            RhinoApp.RunScript($"-_B_RemapObjects Strategy=UVMap Smooth=No {source} {target}", false);

            var box = Added<Brep>(doc, before).GetBoundingBox(true);
            Near(Bent(0.25, 0.25), box.Min);
            Near(Bent(0.75, 0.75), box.Max);
        }

        [Fact]
        public void MeshProfileMatcherLaysTheProfileOnTheTargetAndKeepsTheMeshOutsideTheRegion()
        {
            // A box (each side its own vertices, as Rhino makes it) whose top is an 8 x 8 grid; the
            // region square sits inside the top, the profile runs along its middle.
            var doc = GaltaLioHost.NewDoc();
            var box = Mesh.CreateFromBox(new BoundingBox(0, 0, -2, 8, 8, 0), 8, 8, 2);
            var before = box.DuplicateMesh();
            var id = GaltaLioHost.AddSelected(doc, box);
            var region = doc.Objects.Add(new Polyline(new[] { new Point3d(1.5, 1.5, 0), new Point3d(6.5, 1.5, 0), new Point3d(6.5, 6.5, 0), new Point3d(1.5, 6.5, 0), new Point3d(1.5, 1.5, 0) }).ToPolylineCurve());
            var profile = doc.Objects.Add(new LineCurve(new Point3d(2, 4, 0), new Point3d(6, 4, 0)));
            var bump = NurbsCurve.Create(false, 2, new[] { new Point3d(2, 4, 0), new Point3d(4, 4, 4), new Point3d(6, 4, 0) });
            var target = doc.Objects.Add(bump);

            // Invert makes the inside of the region the part that moves.
            RhinoApp.RunScript($"-_B_MeshProfileMatcher {region} {profile} AreaOfInfluence 0.5 Invert _Enter {target}", false);

            var mesh = GaltaLioHost.Geometry<Mesh>(doc, id);
            Assert.Equal(before.Vertices.Count, mesh.Vertices.Count);
            int Top(int x, int y) => Enumerable.Range(0, before.Vertices.Count).First(i => before.Vertices[i] == new Point3f(x, y, 0));
            foreach (int x in new[] { 3, 4, 5 })
            {
                bump.ClosestPoint(mesh.Vertices[Top(x, 4)], out double t);
                Near(bump.PointAt(t), mesh.Vertices[Top(x, 4)]);
            }
            Assert.Equal(2, mesh.Vertices[Top(4, 4)].Z, 3);
            Assert.InRange(mesh.Vertices[Top(4, 3)].Z, 0.5, 1.5);
            // Everything but the nine inner vertices of the region stays.
            Assert.Equal(before.Vertices.Count - 9, Enumerable.Range(0, before.Vertices.Count).Count(i => mesh.Vertices[i] == before.Vertices[i]));
        }

        [Fact]
        public void DeformScanPlacesScalesAndDeformsTheImageMesh()
        {
            // A 100 x 50 pixel image is 10 x 5 units; it is centred on 15,2.5, its corner 10,0 is
            // kept while its corner 20,0 goes to 30,0 (twice the size), then its middle is pulled up by 2.
            var doc = GaltaLioHost.NewDoc();
            var png = Path.Combine(Path.GetTempPath(), "deformscan_test.png");
            using (var bitmap = new System.Drawing.Bitmap(100, 50)) bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            Rhino.UI.HeadlessEto.Answers.Enqueue(png);

            RhinoApp.RunScript("-_B_DeformScan 15,2.5,0 10,0,0 10,0,0 20,0,0 30,0,0 20,5,0 20,7,0 _Enter", false);

            var scan = doc.Objects.Single();
            var mesh = (Mesh)scan.Geometry;
            var box = mesh.GetBoundingBox(true);
            Near(new Point3d(10, 0, 0), box.Min);
            Near(new Point3d(30, 10, 0), box.Max);
            int middle = Enumerable.Range(0, mesh.Vertices.Count).Single(i => new Point3d(20, 7, 0).DistanceTo(mesh.Vertices[i]) < 1e-4);
            Assert.Equal(new Point2f(0.5f, 0.5f), mesh.TextureCoordinates[middle]);
            Assert.Equal("DeformScan", scan.RenderMaterial.Name);
        }

        [Fact]
        public void DeformCurvesMovesTheCurvesWithTheDeformedHelperMesh()
        {
            // The curves stay where they are (centre and two points kept), then the point 5,5 is pulled to 5,8.
            var doc = GaltaLioHost.NewDoc();
            GaltaLioHost.AddSelected(doc, new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
            GaltaLioHost.AddSelected(doc, NurbsCurve.Create(false, 3, new[] { new Point3d(0, 5, 0), new Point3d(10 / 3.0, 5, 0), new Point3d(20 / 3.0, 5, 0), new Point3d(10, 5, 0) }));

            RhinoApp.RunScript("-_B_DeformCurves 5,2.5,0 0,0,0 0,0,0 10,0,0 10,0,0 5,5,0 5,8,0 _Enter", false);

            var curves = doc.Objects.Skip(2).Select(o => (Curve)o.Geometry).ToList();
            Assert.Equal(2, curves.Count);
            Assert.All(new[] { 0.0, 0.5, 1.0 }, s => Assert.Equal(0, curves[0].PointAtNormalizedLength(s).Y, 4));
            Assert.InRange(curves[1].PointAtNormalizedLength(0.5).Y, 6.5, 8);
            Assert.True(curves[1].PointAtStart.Y < curves[1].PointAtNormalizedLength(0.5).Y - 1);
        }

        [Fact]
        public void RemapObjectsStrategySkinningNeedsTheSameVertices()
        {
            // Skinning pairs the vertices: it carries the line onto a bent copy of the source, and
            // on a target with other vertices the native refusal leaves the copy where it was.
            var doc = WithUvMeshes(out var source, out var finer);
            var bentCopy = doc.Objects.Add(UvGrid(4, Bent));
            var line = GaltaLioHost.AddSelected(doc, new LineCurve(new Point3d(1, 2, 0), new Point3d(3, 2, 0)));
            int before = doc.Objects.Count;

            RhinoApp.RunScript($"-_B_RemapObjects Strategy=Skinning Smooth=No SegmentLength=0.5 {source} {bentCopy}", false);
            doc.Objects.Select(line);
            RhinoApp.RunScript($"-_B_RemapObjects Strategy=Skinning {source} {finer}", false);

            var copies = doc.Objects.Skip(before).Select(o => (Curve)o.Geometry).ToList();
            Near(Bent(0.25, 0.5), copies[0].PointAtStart);
            Near(new Point3d(1, 2, 0), copies[1].PointAtStart);
            Near(new Point3d(3, 2, 0), copies[1].PointAtEnd);
        }

        [Theory]
        [InlineData("DoNothing", 9, 0)]
        [InlineData("Copy", 9, 1)]
        [InlineData("ApplyBeforeRemap", 25, 0)]
        [InlineData("ApplyAfterRemap", 25, 0)]
        public void RemapObjectsKeepsTheModifiersOnlyWhenTheyAreCopied(string modifiers, int vertices, int modifierCount)
        {
            ExceptionSafeCommand.LicenseInitialized = true;
            var doc = WithUvMeshes(out var source, out var target);
            var patch = GaltaLioHost.AddSelected(doc, Meshes.Grid(2, 1));
            Stacks.Add<SubdivisionSurfaceMod>(patch, Modifier.Kind.SubdivisionSurf).Subdivision = 1;
            int before = doc.Objects.Count;

            RhinoApp.RunScript($"-_B_RemapObjects Strategy=UVMap Modifiers={modifiers} {source} {target}", false);

            // A modifier applied before or after the remap is in the copy's geometry, not in a stack on it.
            var copy = doc.Objects.Skip(before).Single();
            Assert.Equal(vertices, ((Mesh)copy.Geometry).Vertices.Count);
            Assert.Equal(modifierCount, ModifierStack.Get(copy)?.Modifiers.Count ?? 0);
        }

        [Fact]
        public void LaplacianNodeMovesThePickedVertexOfAnUnweldedMesh()
        {
            // Two grids side by side, unwelded along x = 4: the point 6,2 is topology vertex 34 but
            // mesh vertex 37 (mesh vertex 34 is 8,1, two rings away).
            var mesh = Meshes.Grid(4);
            mesh.Append(Meshes.Grid(4, 4));

            var moved = new LorneVia.LaplacianDeformerNode().Solve(mesh, new Point3d(6, 2, 0), 1, 1, 0.0, 0.0, 1.0).Out<Mesh>();

            Assert.Equal(new Point3f(6, 2, 1), moved.Vertices[37]);
            Assert.Equal(new Point3f(8, 1, 0), moved.Vertices[34]);
        }

        [Fact]
        public void LaplacianDeformerDragsThePickedVertexAndLeavesFarOnesStill()
        {
            ExceptionSafeCommand.LicenseInitialized = true;
            Rhino.ApplicationSettings.ModelAidSettings.AutoGumballEnabled = true;
            var doc = GaltaLioHost.NewDoc();
            var id = doc.Objects.Add(Meshes.Grid(10));

            // A 1-ring handle and 2 free rings; pick the vertex 5,5, drag the gumball to 5,5,2, then
            // 1 up from there; Enter ends. The second drag starts from the shape the first one left.
            RhinoApp.RunScript($"-_B_MeshLaplacianDeformer HandleSize=1 UnconstrainedSize=2 {id} 5,5,0 5,5,2 5,5,3 _Enter", false);

            var mesh = GaltaLioHost.Geometry<Mesh>(doc, id);
            Near(new Point3d(5, 5, 3), mesh.Vertices[60]);
            Near(new Point3d(0, 0, 0), mesh.Vertices[0]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProfileDeformerMovesTheProfileAndTheMeshAlongIt(bool alongX)
        {
            ExceptionSafeCommand.LicenseInitialized = true;
            var doc = GaltaLioHost.NewDoc();
            var id = doc.Objects.Add(Meshes.Grid(10));
            Point3d At(double along) => alongX ? new Point3d(along, 5, 0) : new Point3d(5, along, 0);
            var profile = doc.Objects.Add(new PolylineCurve(new[] { At(0), At(5), At(10) }));

            // No region (Enter), the profile, an area of influence of 2, edit point 5,5 dragged to 5,5,2, Enter ends.
            RhinoApp.RunScript($"-_B_MeshProfileDeformer {id} _Enter {profile} AreaOfInfluence 2 _Enter 5,5,0 5,5,2 _Enter", false);

            Near(new Point3d(5, 5, 2), GaltaLioHost.Geometry<Curve>(doc, profile).PointAt(1));
            var mesh = GaltaLioHost.Geometry<Mesh>(doc, id);
            Assert.True(mesh.Vertices[60].Z > 1);
            // The rows beside the profile keep their distance from it.
            Assert.Equal(4, alongX ? mesh.Vertices[49].Y : mesh.Vertices[59].X, 3);
        }

        /// <summary>Flows the edges of the row y = 3 of a 6 x 6 grid, picked as sub-objects, onto the target with
        /// B_FlowEdge, typing the options before the target's id and the picks after it; returns the added mesh.</summary>
        static Mesh FlowGridRowOnto(Curve targetCurve, string options = "", string picks = "")
        {
            ExceptionSafeCommand.LicenseInitialized = true;
            var doc = GaltaLioHost.NewDoc();
            var grid = Meshes.Grid(6);
            var id = doc.Objects.Add(grid);
            var target = doc.Objects.Add(targetCurve);
            var edges = string.Join(" ", Enumerable.Range(0, 6).Select(i => $"{id}:e{grid.TopologyEdges.GetEdgeIndex(21 + i, 22 + i)}"));
            int before = doc.Objects.Count;

            RhinoApp.RunScript($"-_B_FlowEdge {edges} _Enter {options}{target} {string.Format(picks, edges, target)}_Enter", false);

            return Added<Mesh>(doc, before);
        }

        /// <summary>B_FlowEdge's saved settings, which outlast a run as Rhino's do.</summary>
        static PersistentSettings FlowEdgeSettings => ((Rhino.Commands.Command)typeof(Rhino.Commands.Command)
            .GetMethod("Find", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { "B_FlowEdge" })).Settings;

        [Fact]
        public void FlowEdgeFlowsThePickedEdgeLoopOntoTheCurve()
        {
            var flowed = FlowGridRowOnto(new LineCurve(new Point3d(0, 4, 0), new Point3d(6, 4, 0)));
            Near(new Point3d(3, 4, 0), flowed.Vertices[24]);
            Near(new Point3d(6, 4, 0), flowed.Vertices[27]);
        }

        [Fact]
        public void FlowEdgeRunsTheSavedIterationCount()
        {
            var line = new LineCurve(new Point3d(0, 4, 0), new Point3d(6, 4, 0));
            var threeSteps = FlowGridRowOnto(line);
            FlowEdgeSettings.SetInteger("flow_iterations", 1);
            try
            {
                Assert.NotEqual(threeSteps.Vertices[10], FlowGridRowOnto(line).Vertices[10]);
            }
            finally { FlowEdgeSettings.SetInteger("flow_iterations", 3); }
        }

        [Fact]
        public void FlowEdgeLetsTheEdgesOfAnAbortedSubCurvePickBePickedAgain()
        {
            try
            {
                // The start of the sub-curve is not given: the same edges are picked again, then the line from 1 to 5.
                var flowed = FlowGridRowOnto(new LineCurve(new Point3d(0, 4, 0), new Point3d(6, 4, 0)), "SelectSubCurve=Yes ", "_Enter {0} _Enter {1} 1,4,0 5,4,0 ");
                Near(new Point3d(3, 4, 0), flowed.Vertices[24]);
            }
            finally { FlowEdgeSettings.SetBool("selectsubcurve", false); }
        }

        [Fact]
        public void FlowEdgeFlipsTheSubCurveOfAClosedTarget()
        {
            // Flipped, the span from 0,4 to 6,4 runs the long way round, over the top side.
            var flowed = FlowGridRowOnto(new PolylineCurve(new[] { new Point3d(6, 8, 0), new Point3d(0, 8, 0), new Point3d(0, 4, 0), new Point3d(6, 4, 0), new Point3d(6, 8, 0) }),
                "SelectSubCurve=Yes ", "0,4,0 Flip=Yes 6,4,0 ");
            Near(new Point3d(3, 8, 0), flowed.Vertices[24]);
        }

        [Fact]
        public void FlowEdgeFlowsTheLoopPickedOnTheFirstOfTwoPieces()
        {
            ExceptionSafeCommand.LicenseInitialized = true;
            var doc = GaltaLioHost.NewDoc();
            var grid = Meshes.Grid(6);
            grid.Append(Meshes.Grid(6, 10));
            var id = doc.Objects.Add(grid);
            var target = doc.Objects.Add(new LineCurve(new Point3d(0, 7, 0), new Point3d(6, 7, 0)));
            // The top row of the first piece, its first edge ending on that piece's last vertex (6,6).
            var edges = string.Join(" ", Enumerable.Range(0, 6).Reverse().Select(i => $"{id}:e{grid.TopologyEdges.GetEdgeIndex(42 + i, 43 + i)}"));
            int before = doc.Objects.Count;

            RhinoApp.RunScript($"-_B_FlowEdge {edges} _Enter {target} _Enter", false);

            var flowed = Added<Mesh>(doc, before);
            // Only the piece with the loop is added, its vertices in their order.
            Assert.Equal(49, flowed.Vertices.Count);
            Near(new Point3d(0, 7, 0), flowed.Vertices[42]);
            Near(new Point3d(6, 7, 0), flowed.Vertices[48]);
        }
    }
}
