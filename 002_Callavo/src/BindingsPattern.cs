/*
 * Holds a two-part binding pattern made of two lists of 2D control points, a stitching point and a
 * name. GetCurve turns each list into a planar curve at Z = 0 and caches it. Draw fits both curves
 * into a view rectangle, with the second given a half-turn, and marks the stitching point.
 * ReadFromJson/WriteToJson and Read/Write move the same data through JSON and through a Rhino
 * ArchivableDictionary. Both readers rebuild the lists and empty the curve cache, so GetCurve
 * rebuilds from the new points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Callavo;
using Eto.Drawing;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.UI;

namespace Callavo
{
    public class BindingsPattern
    {
        string? m_name = "";

        /// <summary>
        /// These keys are shared by the JSON and dictionary formats. The two count keys and the two
        /// prefix keys are used only by Read and Write, which append the point index, as in
        /// "bindpattern.firstcontrolpt0".
        /// </summary>
        const string NameKey = "bindpattern.name";
        const string FirstControlPtPrefixKey = "bindpattern.firstcontrolpt";
        const string SecondControlPtPrefixKey = "bindpattern.secondcontrolpt";
        const string FirstNumberPoints = "bindpattern.firstcontrolpNumber";
        const string FirstControlPointsArrayKey = "bindpattern.firstControlPoints";
        const string SecNumberPoints = "bindpattern.seccontrolpNumber";
        const string SecControlPointsArrayKey = "bindpattern.secControlPoints";
        const string StitchLocationKey = "bindpattern.stitchlocation";

        public string? Name { get => m_name; set => m_name = value; }

        /// <summary>
        /// Index 0 holds the first curve's points and index 1 the second's. The lists start null,
        /// so a new instance needs ControlPoints set, or Read or ReadFromJson called, before
        /// GetCurve, Draw, Write or WriteToJson run.
        /// </summary>
        private List<Point2d>[] m_controlPoints = new List<Point2d>[2];
        
        public List<Point2d>[] ControlPoints { get => m_controlPoints; set => m_controlPoints = value; }
        /// <summary>
        /// The curve cache is filled on demand by GetCurve. Replacing ControlPoints leaves cached
        /// curves in place, so old curves keep being returned; reading new data clears them.
        /// </summary>
        private Curve?[] m_curves = new Curve[2];
        /// <summary>
        /// This stays Unset until it is assigned or read. Read leaves it unchanged when the
        /// dictionary lacks the key.
        /// </summary>
        private Point2d m_stitchingLocation = Point2d.Unset;
        public Point2d StitchingLocation { get => m_stitchingLocation; set => m_stitchingLocation = value; }
        public BindingsPattern()
        {
        }


        /// <summary>
        /// Creates the curve from counter i = 0 or 1 to get the proper cloth curve.
        /// Only defines the curve once it is first called.
        /// </summary>
        public Curve? GetCurve(int i)
        {
            // Indices other than 0 and 1 return null rather than throwing.
            if (i < 0 || i >= m_curves.Length) return null;
            if (m_curves[i] == null)
            {
                var points3d = new List<Point3d>();
                // Each 2D point is lifted onto the XY plane, so the cached curve is planar.
                foreach (var point in m_controlPoints[i])
                {
                    points3d.Add(new Point3d(point.X, point.Y, 0.0));
                }
                m_curves[i] = Curve.CreateControlPointCurve(points3d);
            }
            return m_curves[i];
        }

        /// <summary>
        /// Draws the bindings pattern
        /// </summary>

        public void Draw(Graphics gfx, RectangleF viewRect, Color lineColor, Color stitchingColor,
            bool showWhiteBackground = false)
        {
            // RectangleF is a struct, so this copy can grow by 7 pixels for the background fill
            // while viewRect, which the scaling below still uses, stays unchanged.
            var viewRectHeightAdjusted = viewRect;

            viewRectHeightAdjusted.Height += 7;

            if (showWhiteBackground) gfx.FillRectangle(Brushes.White, viewRectHeightAdjusted);

            // Both curves share one box so that they are scaled together. Duplicates are
            // transformed, so the cached curves stay unrotated.
            BoundingBox bbox = BoundingBox.Empty;
            for (int i = 0; i < m_curves.Length; ++i)
            {
                Curve? curve = GetCurve(i)?.DuplicateCurve();
                if (curve is not null)
                {
                    if (i == 1)
                    {
                        // The second curve is given a half-turn about the origin, which maps (X, Y)
                        // to (-X, -Y). This must match the flip applied to its points when drawing.
                        var mirror = Transform.Rotation(Math.PI, Point3d.Origin);
                        curve.Transform(mirror);
                    }
                    var bboxi = curve.GetBoundingBox(false);
                    bbox.Union(bboxi);
                }
            }

            // vRatio is model units per pixel, taken from the tighter axis so that the whole box
            // fits. Example: a 200 by 100 box in a 100 by 100 view gives ratios 2 and 1, so vRatio
            // = 2 and the fitted area is 200 by 200 model units.
            float curveWidth = (float)bbox.Diagonal.X;
            float curveHeight = (float)bbox.Diagonal.Y;
            float ratioWidth = curveWidth / viewRect.Width;
            float ratioHeight = curveHeight / viewRect.Height;
            float vRatio = (float)Math.Max(ratioWidth, ratioHeight);
            var fittedWidth = vRatio * viewRect.Width;
            var fittedHeight = vRatio * viewRect.Height;

            Eto.Drawing.Pen lineColorPen = new Pen(lineColor, 1);
            // Converts a box-relative model point to pixels: it divides by vRatio, flips Y so that
            // larger model Y sits higher on screen, rounds half away from zero and adds a 5 pixel
            // margin. With Left = Top = 0 and vRatio = 2, model (0, 50) gives ax = 0, pixel 5, and
            // ay = 100 − 25 = 75, pixel 80.
            Func<float, float, Eto.Drawing.Point> mapPoint = (x, y) =>
                {
                    float ax = (float)(((x - viewRect.Left)) / vRatio);
                    float ay = (float)(viewRect.Height + (viewRect.Top - y) / vRatio);
                    ax = (ax < 0) ? (float)(ax - 0.5) : (float)(ax + 0.5);
                    ay = (ay < 0) ? (float)(ay - 0.5) : (float)(ay + 0.5);
                    return new Eto.Drawing.Point((int)ax + 5, (int)ay + 5);
                };

            // Centers the box in the fitted area. In the 200 by 100 example, offsetX is 0 and
            // offsetY is 50, so the curves span pixel rows 25 to 75 before the margin is added.
            float offsetX = (float)(fittedWidth - curveWidth) / 2;
            float offsetY = (float)(fittedHeight - curveHeight) / 2;
            for (int i = 0; i < m_curves.Length; ++i)
            {
                Curve? curve = GetCurve(i)?.DuplicateCurve();
                if (curve is not null)
                {
                    // The duplicate is approximated by a polyline so that its vertices can be
                    // mapped one by one and drawn as line segments.
                    var polyline = curve.ToPolyline(0.1, 0.01, 0.1, 100).ToPolyline();
                    Eto.Drawing.PointF[] points = new Eto.Drawing.PointF[polyline.Count];
                    for (int j = 0; j < polyline.Count; ++j)
                    {
                        Point3d pt = polyline.PointAt(j);
                        // X and Y are negated together, the half-turn used for the bbox; the second
                        // list is stored with Y negated, so it shows as the mirror image.
                        double flip = (i == 1) ? -1 : 1;
                        points[j] = mapPoint(offsetX + (float)(flip*pt.X - bbox.Min.X), offsetY + (float)(flip*pt.Y - bbox.Min.Y));
                    }
                    gfx.DrawLines(lineColorPen, points);
                }
            }

            Eto.Drawing.Pen stitchingPen = new Pen(stitchingColor, 1);
            // The stitching point is mapped against the same box and offsets as the curves but
            // without the flip, so it lies in the unrotated frame.
            var stitchingLocationInPixels = mapPoint(offsetX + (float)(m_stitchingLocation.X - bbox.Min.X), offsetY + (float)(m_stitchingLocation.Y - bbox.Min.Y));
            gfx.FillEllipse(stitchingColor, new RectangleF(stitchingLocationInPixels.X - 2, stitchingLocationInPixels.Y - 2, 4, 4));
        }

       internal void ReadFromJson(JSONNode node)
        {
            // The expected shape is the name, each control point list as an array of [x, y]
            // arrays, and the stitching location as one [x, y] array. The point counts come from
            // the array lengths.
            m_name = (string?)node[NameKey]!;
            m_controlPoints = new List<Point2d>[2];
            // Fresh arrays drop any cached curves, so GetCurve rebuilds from the points read here.
            m_curves = new Curve[2];

            m_controlPoints[0] = new List<Point2d>();
            m_controlPoints[1] = new List<Point2d>();
            var points2d = node[FirstControlPointsArrayKey].AsArray;
            foreach (var point in points2d)
            {
                var coords = point.Value.AsArray;
                m_controlPoints[0].Add(new Point2d((double)coords[0], (double)coords[1]));
            }

            var points2dSec = node[SecControlPointsArrayKey].AsArray;

            foreach (var point in points2dSec)
            {
                var coords = point.Value.AsArray;
                m_controlPoints[1].Add(new Point2d((double)coords[0], (double)coords[1]));
            }

            var stitchingLocation = node[StitchLocationKey].AsArray;

            m_stitchingLocation = new Point2d((double)stitchingLocation[0], (double)stitchingLocation[1]);


        }

        public JSONNode WriteToJson()
        {
            // Writes the layout that ReadFromJson expects, so the two round-trip. No count keys
            // are written because the arrays carry their own length.
            JSONObject node = new ();
            node[NameKey] = m_name;
            var points2d = new JSONArray();
            for (int i = 0; i < m_controlPoints[0].Count; ++i)
            {
                var pt = m_controlPoints[0][i];
                var coords = new JSONArray();
                coords.Add(new JSONNumber(pt.X));
                coords.Add(new JSONNumber(pt.Y));
                points2d.Add(coords);
            }
            
            node[FirstControlPointsArrayKey] = points2d;
            var points2dSec = new JSONArray();

            for (int i = 0; i < m_controlPoints[1].Count; ++i)
            {
                var pt = m_controlPoints[1][i];
                var coords = new JSONArray();
                coords.Add(new JSONNumber(pt.X));
                coords.Add(new JSONNumber(pt.Y));
                points2dSec.Add(coords);
            }

            node[SecControlPointsArrayKey] = points2dSec;
            var stitchingLocation = new JSONArray();
            stitchingLocation.Add(new JSONNumber(StitchingLocation.X));
            stitchingLocation.Add(new JSONNumber(StitchingLocation.Y));
            node[StitchLocationKey] = stitchingLocation;

            return node;
        }
        internal void Read(ArchivableDictionary dict)
        {
            // Points are stored one per key, as prefix plus index. A missing count leaves that
            // list empty, and a missing index is skipped, so later points move down one place.
            m_name = dict.GetString(NameKey);
            m_controlPoints =new List<Point2d>[2];
            m_curves = new Curve[2];
            m_controlPoints[0] = new List<Point2d>();
            m_controlPoints[1] = new List<Point2d>();

            if (dict.TryGetInteger(FirstNumberPoints, out int num1stPts))
            {
                for (int i = 0; i < num1stPts; ++i)
                {
                    if (dict.TryGetPoint3d(FirstControlPtPrefixKey + i.ToString(), out Point3d pt))
                    {
                        m_controlPoints[0].Add(new Point2d(pt.X, pt.Y));
                    }
                }
            }
            if (dict.TryGetInteger(SecNumberPoints, out int num2ndPts))
            {
                for (int i = 0; i < num2ndPts; ++i)
                {
                    if (dict.TryGetPoint3d(SecondControlPtPrefixKey + i.ToString(), out Point3d pt))
                    {
                        m_controlPoints[1].Add(new Point2d(pt.X, pt.Y));
                    }
                }
            }
            // Z is dropped here, and Write stores every point at Z = 0.
            if (dict.TryGetPoint3d(StitchLocationKey, out Point3d stitchingPt))
            {
                m_stitchingLocation = new Point2d(stitchingPt.X, stitchingPt.Y);
            }
        }

        public void Write(ArchivableDictionary dict)
        {
            // Each count is written before its points so that Read knows how many indexed keys to
            // look for. Read looks only at indices below the stored count.
            dict.Set(NameKey, m_name!);
            dict.Set(FirstNumberPoints, m_controlPoints[0].Count);
            for (int i = 0; i < m_controlPoints[0].Count; ++i)
            {
                Point2d pt = m_controlPoints[0][i];
                Point3d pt3d = new Point3d(pt.X, pt.Y, 0.0);
                dict.Set(FirstControlPtPrefixKey + i.ToString(), pt3d);
            }
            dict.Set(SecNumberPoints, m_controlPoints[1].Count);
            for (int i = 0; i < m_controlPoints[1].Count; ++i)
            {
                Point2d pt = m_controlPoints[1][i];
                Point3d pt3d = new Point3d(pt.X, pt.Y, 0.0);
                dict.Set(SecondControlPtPrefixKey + i.ToString(), pt3d);
            }
            dict.Set(StitchLocationKey, new Point3d(m_stitchingLocation.X, m_stitchingLocation.Y, 0));
        }
    }
}
