using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Callavo
{
    /// <summary>
    /// Shoe-last grading. A last lies on its mesh plane (the world XY plane) with its length along Y, toe towards +Y and
    /// top towards +Z. Its length is its extent along the last line (heel to toe); its ball girth is what a tape round
    /// the section by the ball plane measures, the perimeter of the section's convex hull. Grading scales the last along
    /// the last line by the length ratio and across it by the girth ratio, again until both measures meet their targets;
    /// companion geometry follows the accumulated transform.
    /// </summary>
    public static class GradingUtils
    {
        /// <summary>
        /// Where the ball plane crosses the last line when none is picked, as a share of the line from the heel: the mean
        /// of the first (0.725) and fifth (0.635) metatarsal joints' places along the foot.
        /// </summary>
        const double BallRatio = 0.68;
        const double Inch = 25.4;

        public static Plane DefaultMeshPlane => Plane.WorldXY;

        public static string WrongInputString => I18n.Tr("The last must lie along the Y axis, toe towards +Y and top towards +Z");

        #region Nested types

        /// <summary>The measures and settings of one grading; lengths in model units (mm).</summary>
        public class LastGradingData
        {
            Plane m_ballPlane = Plane.Unset;

            public LastGradingData(Plane meshPlane, double tolerance, int maxIterations)
            {
                MeshPlane = meshPlane;
                Tolerance = tolerance;
                MaxIterations = maxIterations;
            }

            public Plane MeshPlane { get; }
            /// <summary>Largest length or girth error grading accepts.</summary>
            public double Tolerance { get; }
            public int MaxIterations { get; set; }
            public double OriginLength { get; set; }
            public double OriginPerimeter { get; set; }
            /// <summary>Height the companion solids are brought to after grading; 0 or less keeps the graded height.</summary>
            public double TargetToolingHeight { get; set; }
            /// <summary>True stretches the tooling height evenly, false with a cage that keeps its top and bottom shapes.</summary>
            public bool ToolingUniformScale { get; set; } = true;
            public LineCurve OriginalLastLine { get; set; }
            public ObjRef[] OtherObjs { get; set; } = new ObjRef[0];

            /// <summary>An invalid plane goes back to the default one, square to the last line at BallRatio from the heel.</summary>
            public void SetBallPlane(Plane plane) { m_ballPlane = plane; }

            /// <summary>The ball plane of the original last.</summary>
            internal Plane BallPlane
            {
                get
                {
                    if (m_ballPlane.IsValid || OriginalLastLine == null) return m_ballPlane;
                    var line = OriginalLastLine.Line;
                    return new Plane(line.PointAt(BallRatio), line.Direction);
                }
            }
        }

        /// <summary>One size of a grading: Measures.X is the last length, Measures.Y the ball girth.</summary>
        public class SizeItem
        {
            public SizeItem(Point2d measures, bool isCurrentSize, string name)
            {
                Measures = measures;
                IsCurrentSize = isCurrentSize;
                Name = name;
            }

            public Point2d Measures { get; set; }
            public bool IsCurrentSize { get; set; }
            public string Name { get; set; }
            public Eto.Drawing.Color SizeColor { get; set; } = Eto.Drawing.Colors.White;
        }

        /// <summary>
        /// A size system: sizes MinSize to MaxSize in steps of Increase, each step adding UpperIncrease (X to the last
        /// length, Y to the ball girth, mm); the last of SampleSize is SampleSizeLength long.
        /// </summary>
        public class SizeStyle
        {
            public string PresetName { get; set; }
            public double MinSize { get; set; }
            public double MaxSize { get; set; }
            public double Increase { get; set; }
            public double SampleSizeLength { get; set; }
            public double SampleSize { get; set; }
            public Point2d UpperIncrease { get; set; }
        }

        /// <summary>Shows the last line and the ball girth of the last being graded.</summary>
        public class CustomDisplayConduit : CallavoDisplayConduit, IDisposable
        {
            internal LineCurve LastLine;
            internal Curve[] Girth = new Curve[0];

            public CustomDisplayConduit(RhinoDoc doc) : base(doc) { }

            protected override void DrawForeground(DrawEventArgs e)
            {
                if (!IsValidDoc(e)) return;
                if (LastLine != null) e.Display.DrawLine(LastLine.Line, System.Drawing.Color.Red, 2);
                foreach (var crv in Girth) e.Display.DrawCurve(crv, System.Drawing.Color.Blue, 2);
            }

            public void Dispose()
            {
                if (!Enabled) return;
                Enabled = false;
                m_doc.Views.Redraw();
            }
        }

        #endregion

        #region Size tables

        // English sizes: a full size is a barleycorn (1/3 inch) of last length and 1/4 inch of girth; a UK 8 last is
        // 11 inches long (size = 3 x inches - 25) and a US (men's) size is one more.
        public static SizeStyle UkGradeTable { get; } = new SizeStyle
        {
            PresetName = "UK", MinSize = 2, MaxSize = 13, Increase = 0.5,
            UpperIncrease = new Point2d(Inch / 6, Inch / 8), SampleSize = 8, SampleSizeLength = 11 * Inch
        };

        public static SizeStyle USGradeTable { get; } = new SizeStyle
        {
            PresetName = "US", MinSize = 3, MaxSize = 14, Increase = 0.5,
            UpperIncrease = new Point2d(Inch / 6, Inch / 8), SampleSize = 9, SampleSizeLength = 11 * Inch
        };

        // French sizes (Paris points): a size is 2/3 cm of last length (size = 1.5 x cm) and 5 mm of girth.
        public static SizeStyle FrenchGradeTable { get; } = new SizeStyle
        {
            PresetName = "French", MinSize = 34, MaxSize = 48, Increase = 1,
            UpperIncrease = new Point2d(20.0 / 3, 5), SampleSize = 42, SampleSizeLength = 280
        };

        // Mondopoint: the size is the foot length in mm, graded in 5 mm steps; the last is taken 10 mm longer than the
        // foot, and the girth grows by 3/4 of the length, the ratio of the English and French rules.
        public static SizeStyle MondoPointGradeTable { get; } = new SizeStyle
        {
            PresetName = "Mondopoint", MinSize = 210, MaxSize = 320, Increase = 5,
            UpperIncrease = new Point2d(5, 3.75), SampleSize = 270, SampleSizeLength = 280
        };

        /// <summary>The presets in the order the size style lists show them.</summary>
        static SizeStyle[] Presets => new[] { UkGradeTable, FrenchGradeTable, USGradeTable, MondoPointGradeTable };

        public static string[] GetStyles() => Presets.Select(s => s.PresetName).ToArray();

        public static SizeStyle GetSizeStyleByName(string name) => Presets.FirstOrDefault(s => string.Equals(s.PresetName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The size of the style nearest to a last of the given length, kept within the style's sizes.</summary>
        public static double InferCurrentSizeByLength(SizeStyle style, double originLength)
        {
            if (style.UpperIncrease.X <= 0) return style.SampleSize;
            var size = style.SampleSize + Math.Round((originLength - style.SampleSizeLength) / style.UpperIncrease.X) * style.Increase;
            return Math.Max(style.MinSize, Math.Min(style.MaxSize, size));
        }

        /// <summary>Length (X) and ball girth (Y) of targetSize, graded from a last of currentSize; Unset if none.</summary>
        public static Point2d GetTargetMeasures(SizeStyle style, double currentSize, double targetSize, double originLength, double originPerimeter)
        {
            if (style == null || style.Increase <= 0) return Point2d.Unset;
            var steps = (targetSize - currentSize) / style.Increase;
            var measures = new Point2d(originLength + steps * style.UpperIncrease.X, originPerimeter + steps * style.UpperIncrease.Y);
            return measures.X > 0 && measures.Y > 0 ? measures : Point2d.Unset;
        }

        /// <summary>Every size of the style with its measures graded from the sample size's last, smallest first.</summary>
        public static List<SizeItem> GetGradingTable(SizeStyle style, double sampleSize, double originLength, double originPerimeter)
        {
            var table = new List<SizeItem>();
            if (style.Increase <= 0) return table;
            int count = (int)Math.Floor((style.MaxSize - style.MinSize) / style.Increase + 1e-9) + 1;
            for (int i = 0; i < count; i++)
            {
                var size = Math.Round(style.MinSize + i * style.Increase, 6);
                var measures = GetTargetMeasures(style, sampleSize, size, originLength, originPerimeter);
                if (!measures.IsValid) continue;
                table.Add(new SizeItem(measures, Math.Abs(size - sampleSize) < 1e-6, size.ToString(CultureInfo.InvariantCulture))
                {
                    // Hues from red for the smallest size to blue for the largest.
                    SizeColor = new Eto.Drawing.ColorHSB(240f * i / Math.Max(1, count - 1), 0.45f, 1f).ToColor()
                });
            }
            return table;
        }

        /// <summary>True when the sample size is one of the sizes min, min + increment, ... max.</summary>
        public static bool CheckSampleSize(double sample, double min, double max, double increment)
        {
            if (increment <= 0 || sample < min - 1e-6 || sample > max + 1e-6) return false;
            var steps = (sample - min) / increment;
            return Math.Abs(steps - Math.Round(steps)) < 1e-6;
        }

        #endregion

        #region Measures

        /// <summary>True when the last's longest side lies along Y and its back half (the cone) stands highest.</summary>
        public static bool CheckShoeLastPosition(GeometryBase last)
        {
            if (last == null) return false;
            var box = last.GetBoundingBox(DefaultMeshPlane);
            var size = box.Diagonal;
            if (!box.IsValid || size.Y <= size.X || size.Y <= size.Z) return false;
            var mesh = MeshUtils.ToMesh(last);
            if (mesh == null || mesh.Vertices.Count == 0) return true;
            double midY = (box.Min.Y + box.Max.Y) / 2, back = double.MinValue, front = double.MinValue;
            foreach (Point3f v in mesh.Vertices)
            {
                if (v.Y <= midY) back = Math.Max(back, v.Z);
                else front = Math.Max(front, v.Z);
            }
            return back >= front - 0.01 * size.Z;
        }

        public static LineCurve GetLastLine(Point3d from, Point3d to, out Point3d mid)
        {
            mid = from + (to - from) / 2;
            return new LineCurve(from, to);
        }

        /// <summary>The extent of the last along its last line.</summary>
        public static double GetLength(GeometryBase last, LineCurve lastLine, LastGradingData data)
        {
            if (last == null || lastLine == null) return 0;
            var box = last.GetBoundingBox(GradingFrame(lastLine, data.MeshPlane));
            return box.IsValid ? box.Max.X - box.Min.X : 0;
        }

        public static double GetPerimeter(GeometryBase last, LastGradingData data) => GetPerimeter(last, data, out _, out _);

        /// <summary>The ball girth on the data's ball plane; mid is the centre of the girth, fit its curve.</summary>
        public static double GetPerimeter(GeometryBase last, LastGradingData data, out Point3d mid, out Curve[] fit) =>
            Girth(MeshUtils.ToMesh(last), data.BallPlane, out mid, out fit);

        /// <summary>
        /// The frame grading scales in: on the mesh plane under the heel, X along the last line, Z up. Scaling in it
        /// keeps the last standing on the mesh plane.
        /// </summary>
        static Plane GradingFrame(LineCurve lastLine, Plane meshPlane)
        {
            var x = lastLine.PointAtEnd - lastLine.PointAtStart;
            return new Plane(meshPlane.ClosestPoint(lastLine.PointAtStart), x, Vector3d.CrossProduct(meshPlane.ZAxis, x));
        }

        /// <summary>Perimeter of the convex hull of the mesh's section by the plane: a tape round the last.</summary>
        static double Girth(Mesh mesh, Plane plane, out Point3d mid, out Curve[] fit)
        {
            mid = Point3d.Unset;
            fit = new Curve[0];
            if (mesh == null || !plane.IsValid) return 0;
            var dist = new double[mesh.Vertices.Count];
            for (int i = 0; i < dist.Length; i++) dist[i] = plane.DistanceTo(mesh.Vertices[i]);
            var section = new List<Point2d>();
            void Add(Point3d p) { plane.ClosestParameter(p, out double s, out double t); section.Add(new Point2d(s, t)); }
            foreach (var f in mesh.Faces)
            {
                int n = f.IsQuad ? 4 : 3;
                for (int k = 0; k < n; k++)
                {
                    int a = f[k], b = f[(k + 1) % n];
                    if (dist[a] == 0) Add(mesh.Vertices[a]);
                    else if (dist[a] * dist[b] < 0)
                    {
                        Point3d pa = mesh.Vertices[a], pb = mesh.Vertices[b];
                        Add(pa + (pb - pa) * (dist[a] / (dist[a] - dist[b])));
                    }
                }
            }
            var hull = ConvexHull(section);
            if (hull.Count < 3) return 0;
            double length = 0;
            for (int i = 0; i < hull.Count; i++) length += hull[i].DistanceTo(hull[(i + 1) % hull.Count]);
            mid = plane.PointAt(hull.Average(p => p.X), hull.Average(p => p.Y));
            var loop = hull.Select(p => plane.PointAt(p.X, p.Y)).ToList();
            loop.Add(loop[0]);
            fit = new Curve[] { new PolylineCurve(loop) };
            return length;
        }

        /// <summary>Andrew's monotone chain, counter-clockwise, without collinear points.</summary>
        static List<Point2d> ConvexHull(List<Point2d> points)
        {
            var pts = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count < 3) return pts;
            double Cross(Point2d o, Point2d a, Point2d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var hull = new Point2d[2 * pts.Count];
            int k = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                while (k >= 2 && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
                hull[k++] = pts[i];
            }
            for (int i = pts.Count - 2, lower = k + 1; i >= 0; i--)
            {
                while (k >= lower && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
                hull[k++] = pts[i];
            }
            return hull.Take(k - 1).ToList();
        }

        #endregion

        #region Grading

        /// <summary>
        /// One grading step: scales the geometry along the last line by target/current length and across it by
        /// target/current girth, adds the step to total, measures again and returns the larger measure error.
        /// </summary>
        public static double PerformScalingIteration(ref GeometryBase geometry, ref Point2d currentMeasures, Point2d target, ref LineCurve lastLine, ref Transform total, LastGradingData data)
        {
            if (!(currentMeasures.X > 0 && currentMeasures.Y > 0)) return double.PositiveInfinity;
            var girthScale = target.Y / currentMeasures.Y;
            var step = Transform.Scale(GradingFrame(lastLine, data.MeshPlane), target.X / currentMeasures.X, girthScale, girthScale);
            geometry.Transform(step);
            lastLine.Transform(step);
            total = step * total;
            var ballPlane = data.BallPlane;
            ballPlane.Transform(total);
            currentMeasures = new Point2d(GetLength(geometry, lastLine, data), Girth(MeshUtils.ToMesh(geometry), ballPlane, out _, out _));
            return Math.Max(Math.Abs(target.X - currentMeasures.X), Math.Abs(target.Y - currentMeasures.Y));
        }

        /// <summary>Grades the last to the target (X length, Y ball girth); preview holds the graded last.</summary>
        public static bool ExecuteGrading(GeometryBase last, LastGradingData data, Point2d target, out List<GeometryBase> preview, out Point2d measures, out Transform totalScale)
        {
            var ok = Grade(last, data, target, null, out var graded, out totalScale, out measures);
            preview = graded == null ? new List<GeometryBase>() : new List<GeometryBase> { graded };
            return ok;
        }

        /// <summary>Grades the last to the target (X length, Y ball girth) and the other geometries with it.</summary>
        public static bool ExecuteGrading(GeometryBase last, LastGradingData data, Point2d target, ref List<GeometryBase> others, out GeometryBase graded, out Transform totalScale, TextProgressReporter reporter)
        {
            if (!Grade(last, data, target, reporter, out graded, out totalScale, out _)) return false;
            if (others != null) ScaleDependantGeometries(ref others, totalScale, data.TargetToolingHeight, data.ToolingUniformScale);
            return true;
        }

        /// <summary>Iterates until the error is within tolerance or MaxIterations (at least one) have run.</summary>
        static bool Grade(GeometryBase last, LastGradingData data, Point2d target, TextProgressReporter reporter, out GeometryBase graded, out Transform total, out Point2d measures)
        {
            graded = null;
            total = Transform.Identity;
            measures = data == null ? Point2d.Unset : new Point2d(data.OriginLength, data.OriginPerimeter);
            if (last == null || data?.OriginalLastLine == null || !(target.X > 0 && target.Y > 0)) return false;
            graded = last.Duplicate();
            var lastLine = new LineCurve(data.OriginalLastLine);
            double error;
            int iteration = 0;
            do
            {
                error = PerformScalingIteration(ref graded, ref measures, target, ref lastLine, ref total, data);
                iteration++;
                reporter?.Invoke(I18n.Tr("Grading") + " " + iteration + "/" + data.MaxIterations + ", " + I18n.Tr("error") + " " + error.ToString("0.####", CultureInfo.InvariantCulture));
            } while (error > data.Tolerance && iteration < data.MaxIterations);
            return !double.IsInfinity(error) && !double.IsNaN(error);
        }

        /// <summary>
        /// Replaces each geometry with a copy moved by the grading transform. With a target tooling height above tol,
        /// each solid (mesh, brep, SubD, surface, extrusion) then gets that height along Z, keeping its top where it meets
        /// the last: stretched evenly when uniform, else by a cage that keeps the shapes of its top and bottom.
        /// </summary>
        public static void ScaleDependantGeometries(ref List<GeometryBase> geometries, Transform total, double targetToolingHeight, bool uniform, double tol = 0.001)
        {
            var result = new List<GeometryBase>(geometries.Count);
            foreach (var geometry in geometries)
            {
                var graded = geometry?.Duplicate();
                graded?.Transform(total);
                if (targetToolingHeight > tol && (graded is Mesh || graded is Brep || graded is SubD || graded is Surface || graded is Extrusion))
                    graded = SetHeight(graded, targetToolingHeight, uniform, tol);
                result.Add(graded);
            }
            geometries = result;
        }

        static GeometryBase SetHeight(GeometryBase geometry, double height, bool uniform, double tol)
        {
            var box = geometry.GetBoundingBox(false);
            var current = box.Max.Z - box.Min.Z;
            if (current <= tol || Math.Abs(current - height) <= tol) return geometry;
            if (!uniform)
            {
                // A cage four layers high: the lower two drop by the height change, the upper two stay, so the middle
                // stretches while the top and bottom keep their shapes.
                using (var cage = new CageDeformer(3, 3, 4, out _))
                {
                    var list = new List<GeometryBase> { geometry };
                    if (cage.SetInitialCagePoints(list, out _))
                    {
                        var moved = cage.CageStartingPoints.Select((p, i) => i % 4 < 2 ? p - Vector3d.ZAxis * (height - current) : p).ToList();
                        var caged = cage.Deform(list, moved, out _)?.FirstOrDefault();
                        if (caged != null) return caged;
                    }
                }
            }
            geometry.Transform(Transform.Scale(new Plane(new Point3d(0, 0, box.Max.Z), Vector3d.ZAxis), 1, 1, height / current));
            return geometry;
        }

        #endregion

        #region Rhino input

        /// <summary>
        /// Asks for the last, checks its position and measures it: the last line runs from its rearmost to its foremost
        /// point, the ball plane is the default one. In an interactive run the conduit shows the last line and the girth.
        /// </summary>
        public static bool PrepareGradingData(RhinoDoc doc, RunMode mode, out RhinoObject last, out LastGradingData data, out Mesh lastMesh, CustomDisplayConduit conduit)
        {
            last = null;
            data = null;
            lastMesh = null;
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the last to grade"));
                go.GeometryFilter = ObjectType.Mesh | ObjectType.SubD | ObjectType.PolysrfFilter;
                if (go.Get() != GetResult.Object) return false;
                last = go.Object(0).Object();
            }
            lastMesh = MeshUtils.ToMesh(last?.Geometry);
            if (lastMesh == null || lastMesh.Vertices.Count == 0) return false;
            if (!CheckShoeLastPosition(lastMesh))
            {
                RhinoApp.WriteLine(WrongInputString);
                return false;
            }

            Point3d heel = Point3d.Unset, toe = Point3d.Unset;
            foreach (Point3f v in lastMesh.Vertices)
            {
                if (!heel.IsValid || v.Y < heel.Y) heel = v;
                if (!toe.IsValid || v.Y > toe.Y) toe = v;
            }
            data = new LastGradingData(DefaultMeshPlane, 0.001, 50);
            data.OriginalLastLine = GetLastLine(heel, toe, out _);
            data.OriginLength = GetLength(lastMesh, data.OriginalLastLine, data);
            data.OriginPerimeter = GetPerimeter(lastMesh, data, out _, out var girth);
            RhinoApp.WriteLine(I18n.Tr("Last length") + ": " + data.OriginLength.ToString("0.##", CultureInfo.InvariantCulture) + ", " +
                I18n.Tr("ball girth") + ": " + data.OriginPerimeter.ToString("0.##", CultureInfo.InvariantCulture));
            if (conduit != null && mode == RunMode.Interactive)
            {
                conduit.LastLine = data.OriginalLastLine;
                conduit.Girth = girth;
                conduit.Enabled = true;
                doc.Views.Redraw();
            }
            return data.OriginLength > 0 && data.OriginPerimeter > 0;
        }

        /// <summary>Asks for the inner and outer ball points and the top of the ball girth on the last; Unset if cancelled.</summary>
        public static void PickBallPlane(Mesh last, out Point3d inner, out Point3d outer, out Point3d top)
        {
            if (!(PickOnLast(last, I18n.Tr("Inner ball point (first metatarsal joint)"), out inner) &&
                  PickOnLast(last, I18n.Tr("Outer ball point (fifth metatarsal joint)"), out outer) &&
                  PickOnLast(last, I18n.Tr("Top of the ball girth"), out top)))
                inner = outer = top = Point3d.Unset;
        }

        static bool PickOnLast(Mesh last, string prompt, out Point3d point)
        {
            point = Point3d.Unset;
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(prompt);
                if (last != null) gp.Constrain(last, false);
                if (gp.Get() != GetResult.Point) return false;
                point = gp.Point();
                return true;
            }
        }

        #endregion

        #region Texture grading

        /// <summary>
        /// UVs for the target (a graded copy of the source) that keep the source texture's look at its real size: the
        /// source UVs are carried over proportionally (the target laid onto the source's bounding box, closest points
        /// within maxDistance), then scaled about the UV under the snap point (or the UV centre) so one UV unit spans
        /// canvasSize. Relax then runs iterations of ARAP flattening from there and turns the result back onto the
        /// carried layout, the snap UV kept.
        /// </summary>
        public static Mesh GradeUvs(Mesh source, Mesh target, Point3d snapPoint, double canvasSize, int iterations, bool relax, double maxDistance)
        {
            if (source == null || target == null || canvasSize <= 0 || source.TextureCoordinates.Count != source.Vertices.Count) return null;
            BoundingBox sb = source.GetBoundingBox(true), tb = target.GetBoundingBox(true);
            double Ratio(double s, double t) => t > 1e-9 ? s / t : 1;
            var laid = target.DuplicateMesh();
            laid.Transform(Transform.Translation(sb.Min - tb.Min) * Transform.Scale(new Plane(tb.Min, Vector3d.XAxis, Vector3d.YAxis),
                Ratio(sb.Max.X - sb.Min.X, tb.Max.X - tb.Min.X), Ratio(sb.Max.Y - sb.Min.Y, tb.Max.Y - tb.Min.Y), Ratio(sb.Max.Z - sb.Min.Z, tb.Max.Z - tb.Min.Z)));
            TextureUtils.TransferUvs(source, laid, TextureUtils.TransferMethod.Distance, maxDistance);
            var uvs = laid.TextureCoordinates.ToFloatArray();

            var snap = snapPoint.IsValid ? source.ClosestMeshPoint(snapPoint, 0) : null;
            Point2d anchor;
            if (snap != null)
            {
                var f = source.Faces[snap.FaceIndex];
                int[] corners = { f.A, f.B, f.C, f.D };
                double u = 0, v = 0;
                for (int i = 0; i < 4; i++) { u += snap.T[i] * source.TextureCoordinates[corners[i]].X; v += snap.T[i] * source.TextureCoordinates[corners[i]].Y; }
                anchor = new Point2d(u, v);
            }
            else
            {
                var box = new BoundingBox(Enumerable.Range(0, uvs.Length / 2).Select(i => new Point3d(uvs[2 * i], uvs[2 * i + 1], 0)));
                anchor = new Point2d(box.Center.X, box.Center.Y);
            }

            var verts = target.Vertices.ToFloatArray();
            var tris = target.Faces.ToIntArray(true);
            var scale = MeshUtils.MeasureTexelDensity(verts, tris, uvs) / canvasSize;
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) scale = 1;
            for (int i = 0; i < uvs.Length; i += 2)
            {
                uvs[i] = (float)(anchor.X + (uvs[i] - anchor.X) * scale);
                uvs[i + 1] = (float)(anchor.Y + (uvs[i + 1] - anchor.Y) * scale);
            }
            if (relax && iterations > 0) Relax(verts, tris, uvs, anchor, canvasSize, iterations);

            var result = target.DuplicateMesh();
            result.TextureCoordinates.Clear();
            for (int i = 0; i < uvs.Length; i += 2) result.TextureCoordinates.Add(uvs[i], uvs[i + 1]);
            return result;
        }

        /// <summary>ARAP steps from the given UVs, then the rotation that best fits them back, about the vertex nearest the anchor.</summary>
        static void Relax(float[] verts, int[] tris, float[] uvs, Point2d anchor, double canvasSize, int iterations)
        {
            var relaxed = (float[])uvs.Clone();
            using (var arap = UnwrapUtils.Arap.Create(verts, verts.Length / 3, tris, tris.Length / 3, null, null, relaxed, true, canvasSize))
            {
                if (arap == null) return;
                for (int i = 0; i < iterations; i++) arap.Step();
            }
            int n = uvs.Length / 2, pin = 0;
            double cpx = 0, cpy = 0, cqx = 0, cqy = 0;
            for (int i = 0; i < n; i++)
            {
                cpx += relaxed[2 * i] / n; cpy += relaxed[2 * i + 1] / n; cqx += uvs[2 * i] / n; cqy += uvs[2 * i + 1] / n;
                if (new Point2d(uvs[2 * i], uvs[2 * i + 1]).DistanceTo(anchor) < new Point2d(uvs[2 * pin], uvs[2 * pin + 1]).DistanceTo(anchor)) pin = i;
            }
            double dot = 0, cross = 0;
            for (int i = 0; i < n; i++)
            {
                double px = relaxed[2 * i] - cpx, py = relaxed[2 * i + 1] - cpy, qx = uvs[2 * i] - cqx, qy = uvs[2 * i + 1] - cqy;
                dot += px * qx + py * qy;
                cross += px * qy - py * qx;
            }
            double angle = Math.Atan2(cross, dot), cos = Math.Cos(angle), sin = Math.Sin(angle);
            double ox = relaxed[2 * pin], oy = relaxed[2 * pin + 1], ax = uvs[2 * pin], ay = uvs[2 * pin + 1];
            for (int i = 0; i < n; i++)
            {
                double px = relaxed[2 * i] - ox, py = relaxed[2 * i + 1] - oy;
                uvs[2 * i] = (float)(ax + cos * px - sin * py);
                uvs[2 * i + 1] = (float)(ay + sin * px + cos * py);
            }
        }

        #endregion
    }
}
