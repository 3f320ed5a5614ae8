using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Callavo
{
    /// <summary>
    /// Curves drawn on a mesh: pulling a curve back onto it, the points a curve is interpolated
    /// through, and the interactive edit and continuation of such curves. The callers put the
    /// resulting curve in the document.
    /// </summary>
    public static class DrawOnMeshUtils
    {
        /// <summary>
        /// Turn, in degrees, above which a point of a curve counts as a kink when points are
        /// created from the curve.
        /// </summary>
        private const double KinkAngle = 6.666666666666667;

        /// <summary>
        /// Previews skip the pull onto meshes with more vertices than this, as
        /// RefitCurveOnMeshCmd does.
        /// </summary>
        private const int PreviewPullTolerance = 20000;

        private static readonly string[] EditModes = { "Move", "Insert", "Remove", "Kink" };

        /// <summary>
        /// Pulls each segment of the curve onto the mesh, refits the pulled polylines with the
        /// degree, and joins them. The longest joined curve is returned, or null when nothing
        /// could be pulled.
        /// </summary>
        public static Curve PullToMeshAndJoin(Curve curve, Mesh mesh, int degree, double tol, double angleTolRad)
        {
            var pieces = new List<Curve>();
            foreach (var segment in curve.DuplicateSegments())
            {
                Curve pulled = segment.PullToMesh(mesh, tol);
                if (pulled == null)
                    continue;
                if (degree > 1)
                    pulled = pulled.Fit(degree, tol, angleTolRad) ?? pulled;
                pieces.Add(pulled);
            }

            return Curve.JoinCurves(pieces, tol).GetArgMax(c => c.GetLength());
        }

        /// <summary>
        /// Points spread evenly along each smooth span of the curve (at least three a span), the
        /// span ends included, then marked where the curve turns sharply. A closed curve gives a
        /// list whose last point repeats the first.
        /// </summary>
        public static List<InterpolationPoint> CreateInterpolationPoints(Curve curve, double pointsPerUnit)
        {
            var dom = curve.Domain;
            var breaks = new List<double> { dom.Min };
            while (curve.GetNextDiscontinuity(Continuity.G1_continuous, breaks[breaks.Count - 1], dom.Max, out double t))
                breaks.Add(t);
            breaks.Add(dom.Max);

            var points = new List<InterpolationPoint>();
            for (int k = 0; k < breaks.Count - 1; k++)
            {
                double start = curve.GetLength(new Interval(dom.Min, breaks[k]));
                double length = curve.GetLength(new Interval(breaks[k], breaks[k + 1]));
                int count = Math.Max(3, (int)Math.Round(length * pointsPerUnit));
                // The first point of a span is the last of the one before.
                for (int i = k == 0 ? 0 : 1; i < count; i++)
                {
                    double t = breaks[k + 1];
                    if (i < count - 1)
                        curve.LengthParameter(start + i * length / (count - 1), out t);
                    points.Add(new InterpolationPoint(curve.PointAt(t)));
                }
            }

            MarkKinks(curve, ref points, KinkAngle);
            return points;
        }

        /// <summary>
        /// Marks the points where the curve turns by more than angleDeg, measured just before and
        /// just after each point. The ends of an open list are never kinks; the seam of a closed
        /// list (last point on the first) is tested like any other point.
        /// </summary>
        public static void MarkKinks(Curve curve, ref List<InterpolationPoint> points, double angleDeg)
        {
            int n = points.Count;
            bool closed = IsClosed(points, RhinoMath.ZeroTolerance);
            double length = curve.GetLength();
            for (int i = 0; i < n; i++)
            {
                int prev = i > 0 ? i - 1 : (closed ? n - 2 : -1);
                int next = i < n - 1 ? i + 1 : (closed ? 1 : -1);
                if (prev < 0 || next < 0 || n < 3)
                {
                    points[i].IsKink = false;
                    continue;
                }

                // The turn is measured over a twentieth of the shorter gap to the neighbours.
                Point3d pt = points[i].Point;
                double step = 0.05 * Math.Min(pt.DistanceTo(points[prev].Point), pt.DistanceTo(points[next].Point));
                curve.ClosestPoint(pt, out double t);
                double s = curve.GetLength(new Interval(curve.Domain.Min, t));
                if (closed && i == 0)
                    s = 0;
                else if (closed && i == n - 1)
                    s = length;
                Point3d before = curve.PointAtLength(Wrap(s - step, length, curve.IsClosed));
                Point3d after = curve.PointAtLength(Wrap(s + step, length, curve.IsClosed));
                Point3d onCurve = curve.PointAt(t);
                points[i].IsKink = Vector3d.VectorAngle(onCurve - before, after - onCurve) > RhinoMath.ToRadians(angleDeg);
            }
        }

        /// <summary>
        /// Interpolates on the mesh through the points, one smooth curve for each run between kink
        /// points, and joins the runs. A closed list is started at a kink, when it has one, so that
        /// the seam is not smoothed over. Returns null when no run could be interpolated.
        /// </summary>
        public static Curve InterpolateAndJoin(Mesh mesh, List<InterpolationPoint> points, int degree, double tol)
        {
            var pts = points;
            int n = pts.Count;
            int first = IsClosed(pts, tol) ? pts.FindIndex(1, p => p.IsKink) : -1;
            if (first > 0 && first < n - 1)
                pts = pts.GetRange(first, n - 1 - first).Concat(pts.GetRange(0, first + 1)).ToList();

            var pieces = new List<Curve>();
            var run = new List<Point3d>();
            for (int i = 0; i < n; i++)
            {
                run.Add(pts[i].Point);
                if (i == n - 1 || (i > 0 && pts[i].IsKink))
                {
                    Curve piece = MathUtils.InterpolateOnMesh(mesh, run, degree, CurveKnotStyle.Chord, tol);
                    if (piece != null)
                        pieces.Add(piece);
                    run = new List<Point3d> { pts[i].Point };
                }
            }

            return Curve.JoinCurves(pieces, tol).GetArgMax(c => c.GetLength());
        }

        /// <summary>
        /// Lets the user edit the points on the mesh: pick a point to move it (Mode Move), to add
        /// one on the nearest span (Insert), to delete the nearest (Remove) or to switch its kink
        /// (Kink). Enter ends the edit and returns true with the list changed in place; Escape
        /// returns false. The curve is shown until the first edit.
        /// </summary>
        public static bool EditCurveOnMesh(RhinoDoc doc, Curve curve, List<InterpolationPoint> points, Mesh mesh, int degree)
        {
            double tol = doc.ModelAbsoluteTolerance * 5;
            Color color = Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor;
            Curve preview = curve;
            int mode = 0;
            while (true)
            {
                int index;
                Point3d picked;
                using (var gp = new GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Pick a point on the mesh. Press Enter when done"));
                    int modeOption = gp.AddOptionList("Mode", EditModes, mode);
                    gp.AcceptNothing(true);
                    gp.Constrain(mesh, false);
                    gp.DynamicDraw += (s, e) => DrawPoints(e.Display, preview, points, color);
                    GetResult res = gp.Get();
                    if (res == GetResult.Nothing)
                        return true;
                    if (res == GetResult.Option)
                    {
                        if (gp.OptionIndex() == modeOption)
                            mode = gp.Option().CurrentListOptionIndex;
                        continue;
                    }
                    if (res != GetResult.Point)
                        return false;
                    picked = gp.Point();
                    index = ClosestIndex(points, picked);
                }
                if (index < 0)
                    continue;

                bool closed = IsClosed(points, tol);
                // On a closed list the first and last points are the same point and change together.
                bool seam = closed && (index == 0 || index == points.Count - 1);
                switch (EditModes[mode])
                {
                    case "Move":
                        using (var gp = new GetPoint())
                        {
                            gp.SetCommandPrompt(I18n.Tr("New location of the point"));
                            gp.Constrain(mesh, false);
                            Point3d from = points[index].Point;
                            gp.DynamicDraw += (s, e) =>
                            {
                                DrawPoints(e.Display, preview, points, color);
                                e.Display.DrawDottedLine(from, e.CurrentPoint, color);
                            };
                            GetResult res = gp.Get();
                            if (res == GetResult.Cancel)
                                return false;
                            if (res != GetResult.Point)
                                continue;
                            points[index].Point = gp.Point();
                            if (seam)
                                points[index == 0 ? points.Count - 1 : 0].Point = gp.Point();
                        }
                        break;
                    case "Insert":
                        int span = 0;
                        double best = double.MaxValue;
                        for (int i = 0; i < points.Count - 1; i++)
                        {
                            double d = new Line(points[i].Point, points[i + 1].Point).DistanceTo(picked, true);
                            if (d < best)
                            {
                                best = d;
                                span = i;
                            }
                        }
                        points.Insert(span + 1, new InterpolationPoint(picked));
                        break;
                    case "Remove":
                        if (seam)
                        {
                            points.RemoveAt(points.Count - 1);
                            points.RemoveAt(0);
                            if (points.Count > 0)
                                points.Add(new InterpolationPoint(points[0].Point, points[0].IsKink));
                        }
                        else
                        {
                            points.RemoveAt(index);
                        }
                        break;
                    case "Kink":
                        bool kink = !points[index].IsKink;
                        points[index].IsKink = kink;
                        if (seam)
                            points[index == 0 ? points.Count - 1 : 0].IsKink = kink;
                        break;
                }

                preview = InterpolateAndJoin(mesh, points, degree, tol) ?? preview;
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// EditCurveOnMesh for plain points: kinks are not kept, and the list is changed in place
        /// only when the edit is confirmed.
        /// </summary>
        public static bool EditCurveOnMesh(RhinoDoc doc, Curve curve, List<Point3d> points, Mesh mesh, int degree)
        {
            var ipoints = InterpolationPoint.CreateList(points);
            if (!EditCurveOnMesh(doc, curve, ipoints, mesh, degree))
                return false;

            points.Clear();
            points.AddRange(InterpolationPoint.GetPoints(ipoints));
            return true;
        }

        /// <summary>
        /// Adds control points picked on the mesh after the last one, or before the first one when
        /// reverse is set; Undo drops the last added point. Enter ends and returns true with the list
        /// changed in place; Escape returns false.
        /// </summary>
        public static bool ContinueCurveOnMesh(RhinoDoc doc, List<Point3d> points, Mesh mesh, int degree, bool reverse)
        {
            double tol = doc.ModelAbsoluteTolerance * 5;
            Color color = Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor;
            if (reverse)
                points.Reverse();

            bool done;
            int added = 0;
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(I18n.Tr("Pick the next point on the mesh. Press Enter when done"));
                gp.AcceptNothing(true);
                gp.AcceptUndo(true);
                gp.Constrain(mesh, false);
                gp.DynamicDraw += (s, e) =>
                {
                    var pts = new List<Point3d>(points) { e.CurrentPoint };
                    Curve crv = MathUtils.CreateControlPointCurveOnMesh(mesh, pts, degree, tol, PreviewPullTolerance);
                    if (crv != null)
                        e.Display.DrawCurve(crv, color, 2);
                };
                while (true)
                {
                    GetResult res = gp.Get();
                    if (res == GetResult.Point)
                    {
                        points.Add(gp.Point());
                        added++;
                    }
                    else if (res == GetResult.Undo)
                    {
                        if (added > 0)
                        {
                            points.RemoveAt(points.Count - 1);
                            added--;
                        }
                    }
                    else
                    {
                        done = res == GetResult.Nothing;
                        break;
                    }
                }
            }

            if (reverse)
                points.Reverse();
            return done;
        }

        private static bool IsClosed(List<InterpolationPoint> points, double tol)
        {
            return points.Count > 2 && points[0].Point.DistanceTo(points[points.Count - 1].Point) <= tol;
        }

        private static double Wrap(double s, double length, bool closed)
        {
            if (closed)
                return s < 0 ? s + length : (s > length ? s - length : s);
            return Math.Max(0, Math.Min(length, s));
        }

        private static int ClosestIndex(List<InterpolationPoint> points, Point3d pt)
        {
            int index = -1;
            double best = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                double d = points[i].Point.DistanceTo(pt);
                if (d < best)
                {
                    best = d;
                    index = i;
                }
            }
            return index;
        }

        private static void DrawPoints(DisplayPipeline display, Curve curve, List<InterpolationPoint> points, Color color)
        {
            if (curve != null)
                display.DrawCurve(curve, color, 2);
            foreach (var ip in points)
                display.DrawPoint(ip.Point, ip.IsKink ? PointStyle.X : PointStyle.RoundControlPoint, 3, Color.Black);
        }
    }
}
