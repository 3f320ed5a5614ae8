using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
    public class GeodesicTests
    {
        /// <summary>LorneVia is built as LorneVia.gha, which the runtime does not probe for.</summary>
        static GeodesicTests()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => e.Name.StartsWith("LorneVia,")
                ? System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorneVia.gha")) : null;
        }

        /// <summary>The grid triangulated and cleaned as GeodesicPathNode does, with distances from vertex 0.</summary>
        static GeodesicDistanceManager Distances(int n, out Mesh mesh)
        {
            mesh = Meshes.Grid(n);
            mesh.Faces.ConvertQuadsToTriangles();
            var cm = new CM_Mesh();
            Assert.True(cm.Init(mesh, true));
            mesh = cm.GetMesh(true);
            var gdm = new GeodesicDistanceManager();
            gdm.Build(mesh, cm, new List<Point3d> { mesh.Vertices[0] }, 100000);
            return gdm;
        }

        [Fact]
        public void GeodesicDistanceOnAFlatGridIsTheEuclideanDistance()
        {
            var gdm = Distances(4, out Mesh mesh);
            for (int i = 0; i < mesh.Vertices.Count; i++)
                Assert.Equal(((Point3d)mesh.Vertices[i]).DistanceTo(Point3d.Origin), gdm.GeodesicDistances[i], 2);
        }

        [Fact]
        public void GeodesicPathBetweenGridCornersIsStraightAndContoursAreCircles()
        {
            var gdm = Distances(4, out Mesh mesh);
            // The distance to the far corner equals the chord, so the shortest path is the diagonal.
            Assert.Equal(4 * Math.Sqrt(2), gdm.GeodesicDistances[mesh.Vertices.Count - 1], 2);
            var contours = gdm.GetContouring(4, false);
            Assert.NotEmpty(contours);
            foreach (var c in contours)
                Assert.All(c.Item2, p => Assert.Equal(c.Item1 * gdm.IntervalStep, p.DistanceTo(Point3d.Origin), 1));
        }

        [Fact]
        public void CmMeshWeldsTheSeamOfSplitVerticesAndRejectsAFlippedNeighbour()
        {
            // Two unit quads side by side, their seam vertices split, as MeshProfileDeformerCmd takes them.
            var mesh = Meshes.Grid(1);
            var right = Meshes.Grid(1, 1);
            mesh.Append(right);
            var cm = new CM_Mesh();
            Assert.True(cm.Init(mesh, true));
            Assert.Equal(6, cm.GetMesh(true).Vertices.Count);
            Assert.Equal(7, cm.ArrayCoEdges.Select(c => c.Edge()).Distinct().Count());
            right.Flip(false, false, true);
            mesh = Meshes.Grid(1);
            mesh.Append(right);
            Assert.False(cm.Init(mesh, true));
        }

        [Fact]
        public void LaplacianHandleMovesToTargetWithFixedBorderAndSmoothFalloff()
        {
            // A quad grid as MeshProfileDeformerCmd gives it: handle, then the fixed border, and the rest free.
            var grid = Meshes.Grid(8);
            var map = Enumerable.Range(0, grid.Vertices.Count).ToDictionary(i => i, i => new List<int> { i });
            var border = map.Keys.Where(i => i % 9 == 0 || i % 9 == 8 || i < 9 || i > 71).ToList();
            var free = map.Keys.Where(i => i != 40 && !border.Contains(i)).ToList();
            using (var deformer = new LaplacianDeformer(grid, grid, map))
            {
                Assert.True(deformer.Init(new[] { 40 }.Concat(border).ToList(), free, 1));
                Assert.True(deformer.Deform(new List<Point3d> { new Point3d(4, 4, 2) }, new List<int> { 40 }, out Mesh result));
                Assert.Equal(new Point3f(4, 4, 2), result.Vertices[40]);
                Assert.All(border, i => Assert.Equal(grid.Vertices[i], result.Vertices[i]));
                // Along the row from the handle to the border the height falls step by step.
                var z = new[] { 40, 39, 38, 37, 36 }.Select(i => result.Vertices[i].Z).ToArray();
                for (int k = 1; k < z.Length; k++)
                    Assert.True(z[k] < z[k - 1] && z[k] >= 0, string.Join(" ", z));
            }
        }

        [Fact]
        public void GeodesicPathNodeSpiralsOutFromTheStartVertex()
        {
            var centre = new Point3d(4, 4, 0);
            var node = new LorneVia.GeodesicPathNode().Solve(Meshes.Grid(8), centre, 5);
            var radii = node.Out(1).Cast<PolylineCurve>().Select(p => Enumerable.Range(0, p.PointCount).Select(i => p.Point(i).DistanceTo(centre)).ToArray()).ToList();
            // Contours every sqrt(32)/5: a spiral from the first out across the closed ones, then
            // the four corner arcs the border cuts from the last.
            double step = Math.Sqrt(32) / 5;
            Assert.Equal(5, radii.Count);
            Assert.Equal(step, radii[0][0], 2);
            Assert.True(radii[0].Last() > 2.5 * step);
            Assert.All(radii[0].Zip(radii[0].Skip(1), (a, b) => b - a), d => Assert.True(d > -0.05));
            Assert.All(radii.Skip(1).SelectMany(r => r), r => Assert.Equal(4 * step, r, 1));
            // The isolines: the contours themselves, at the start, at each step and at the far corners.
            var levels = node.Out(0).Cast<PolylineCurve>().Select(p => Enumerable.Range(0, p.PointCount).Average(i => p.Point(i).DistanceTo(centre)) / step);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 4, 4, 4, 5 }, levels.Select(l => (int)Math.Round(l)));
            // Solved again, then on the grid scaled twice about the start: same counts and start, new distances.
            var big = Meshes.Grid(8);
            big.Transform(Transform.Scale(centre, 2));
            var first = node.Solve(Meshes.Grid(8), centre, 5).Solve(big, centre, 5).Out(1).Cast<PolylineCurve>().First();
            Assert.Equal(2 * step, first.Point(0).DistanceTo(centre), 2);
            // Scaled to a tenth, the contours come closer than one unit apart and still make the paths.
            var small = Meshes.Grid(8);
            small.Transform(Transform.Scale(centre, 0.1));
            Assert.Equal(0.1 * step, node.Solve(small, centre, 5).Out(1).Cast<PolylineCurve>().First().Point(0).DistanceTo(centre), 3);
        }
    }
}
