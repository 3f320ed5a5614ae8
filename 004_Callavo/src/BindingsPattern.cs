/*
 * Holds a two-sided binding profile: two lists of 2D control points, a stitching location and a
 * name. GetCurve turns each list into a curve in the XY plane and caches it, and Draw scales both
 * curves, the second rotated half a turn, into a view rectangle and marks the stitching point. The
 * pattern round-trips through JSON with ReadFromJson and WriteToJson and through an
 * ArchivableDictionary with Read and Write, which use different keys. Both readers replace the
 * point lists and clear the curve cache before filling them.
 */
using Eto.Drawing;
using Rhino.Collections;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Callavo
{
    public class BindingsPattern
    {
        /// <summary>
        /// Dictionary keys. Write stores the points one per key, as the prefix followed by the
        /// index, for example "bindpattern.firstcontrolpt0", with the count under its own key; the
        /// JSON format uses the two array keys instead.
        /// </summary>
        const string NameKey = "bindpattern.name";
        const string FirstControlPtPrefixKey = "bindpattern.firstcontrolpt";
        const string SecondControlPtPrefixKey = "bindpattern.secondcontrolpt";
        const string FirstNumberPoints = "bindpattern.firstcontrolpNumber";
        const string FirstControlPointsArrayKey = "bindpattern.firstControlPoints";
        const string SecNumberPoints = "bindpattern.seccontrolpNumber";
        const string SecControlPointsArrayKey = "bindpattern.secControlPoints";
        const string StitchLocationKey = "bindpattern.stitchlocation";


        public string Name { get=>m_name; set=>m_name=value; }

        /// <summary>
        /// Create a new bindings pattern
        /// </summary>
        public BindingsPattern()
        {

        }


        /// <summary>
        /// A pair of points representing the top (left) and botton (right) of the binding.
        /// </summary>
        public List<Point2d>[] ControlPoints { get=>m_controlPoints; set=>m_controlPoints = value; }
        /// <summary>
        /// The location where on the height of the X we are stitching the bindings
        /// </summary>
        public Point2d StitchingLocation { get => m_stitchingLocation; set=> m_stitchingLocation = value; }

        /// <summary>
        /// Both slots stay null until ControlPoints is set or a reader runs, and GetCurve, Draw and
        /// Write need them filled.
        /// </summary>
        List<Point2d>[] m_controlPoints = new List<Point2d>[2];
        /// <summary>
        /// Lazy cache filled by GetCurve; it is not cleared when ControlPoints is replaced, and
        /// reading new data clears it.
        /// </summary>
        Curve[] m_curves = new Curve[2];
        /// <summary>
        /// Read leaves this value as it is when the dictionary has no stitch location key.
        /// </summary>
        Point2d m_stitchingLocation = Point2d.Unset;
        string m_name = "";

        /// <summary>
        /// Get the curve constructed from the control points
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public Curve GetCurve(int i)
        {
            // Indexes outside 0 and 1 return null.
            if (i < 0 || i >= m_curves.Length)
                return null;
            if (m_curves[i]==null)
            {
                var ptLst = new List<Point3d>();
                foreach(var controlPt in m_controlPoints[i])
                {
                    ptLst.Add(new Point3d(controlPt.X, controlPt.Y, 0));
                }
                // The curve is built once from the points lifted to z = 0, and later calls return
                // the cached instance.
                m_curves[i] = Curve.CreateControlPointCurve(ptLst);
            }
            return m_curves[i];
        }

        /// <summary>
        /// Draw itself on the passed graphic
        /// </summary>
        /// <param name="gfx"></param>
        /// <param name="viewRect"></param>
        public void Draw(Graphics gfx, Eto.Drawing.RectangleF viewRect, Color lineColor, Color stitchingColor, bool showWhiteBackground=false)
        {
            var drawRect = viewRect;
            // The extra 7 units of height only enlarge the optional white background fill.
            drawRect.Height += 7;
            if(showWhiteBackground)
                gfx.FillRectangle(Brushes.White, drawRect);
            // Union of both curves' bounding boxes, the second taken after its half turn, so the
            // scale fits the pair as drawn.
            var allContourBBox = BoundingBox.Empty;
            for(int i=0;i<m_curves.Length;i++)
            {
                var curveDuplicate = GetCurve(i)?.DuplicateCurve();
                if(curveDuplicate != null)
                {
                    // The second curve is given a half-turn about the origin so both sides appear
                    // as a pair facing each other, the same flip as sign = -1 below.
                    if(i==1)
                    {
                        var mirrorXT = Transform.Rotation(Math.PI, Point3d.Origin);
                        curveDuplicate.Transform(mirrorXT);
                    }
                    var bb = curveDuplicate.GetBoundingBox(false);
                    allContourBBox.Union(bb);
                }
            }
            var controlBBdx = (float)allContourBBox.Diagonal.X;
            var controlBBdy = (float)allContourBBox.Diagonal.Y;

            var xRatio = controlBBdx / viewRect.Width;
            var yRatio = controlBBdy / viewRect.Height;
            // The larger model-units-per-pixel ratio is used so the whole box fits. For a 20×10
            // box in a 200×200 view, xRatio 0.1 and yRatio 0.05 give vRatio 0.1, a 20×20 display
            // area, dX 0 and dY 5, which centers the shape vertically.
            float vRatio = Math.Max(xRatio, yRatio);
            float displayX = vRatio * viewRect.Width;
            float displayY = vRatio * viewRect.Height;

            var pen = new Pen(lineColor, 1);
            // Maps model offsets to pixels: divides by vRatio, flips Y so up in the model is up on
            // screen, rounds half away from zero and adds a 5-pixel margin.
            Func<float, float, Eto.Drawing.Point> flipV = (x, y) =>
            {
                var xV = (x - viewRect.Left) / vRatio;
                var yV = viewRect.Height + ((viewRect.Top - y) / vRatio);
                xV = (xV < 0) ? (float)(xV - .5) : (float)(xV + .5);
                yV = (yV < 0) ? (float)(yV - .5) : (float)(yV + .5);
                return new Eto.Drawing.Point((int)xV + 5, (int)yV + 5);
            };

            var dX = (displayX - controlBBdx) / 2;
            var dY = (displayY - controlBBdy) / 2;


            for(int i=0;i<m_curves.Length;i++)
            {
                var curveDuplicate = GetCurve(i)?.DuplicateCurve();
                if (curveDuplicate != null)
                {
                    // The curve is sampled with 0.1 tolerance, 0.01 angle tolerance and segment
                    // lengths between 0.1 and 100 before drawing.
                    var polyline = curveDuplicate.ToPolyline(.1, .01, .1, 100).ToPolyline();
                    var pts = new PointF[polyline.Count];
                    for (int p = 0; p < polyline.Count; p++)
                    {
                        var pt = polyline.PointAt(p);
                        // Negates X and Y of the second curve, matching the half-turn used for the
                        // bounding box.
                        double sign = i == 1 ? - 1 : 1;
                        // Offsets are measured from the box minimum plus the centering shift, so
                        // the drawn shape starts at the margin.
                        pts[p] = flipV(dX + (float)(sign * pt.X - allContourBBox.Min.X), dY + (float)(sign * pt.Y - allContourBBox.Min.Y));
                    }
                    gfx.DrawLines(pen, pts);
                }
            }

            // The stitching point goes through the same mapping without the half turn and is drawn
            // as a 4-pixel dot centred on it.
            var p2 = flipV(dX + (float)(m_stitchingLocation.X - allContourBBox.Min.X), dY + (float)(m_stitchingLocation.Y - allContourBBox.Min.Y));
            gfx.FillEllipse(stitchingColor, new Eto.Drawing.RectangleF(p2.X-2, p2.Y-2, 4, 4));


        }

        /// <summary>
        /// Each point is read as a two-element [x, y] array; the stitch location array is read with
        /// no presence check.
        /// </summary>
        internal void ReadFromJson(JSONNode node)
        {
            m_name = node[NameKey];
            m_controlPoints = new List<Point2d>[2];
            m_curves = new Curve[2];
            m_controlPoints[0] = new List<Point2d>();
            m_controlPoints[1] = new List<Point2d>();

            foreach(var pt in node[FirstControlPointsArrayKey].AsArray)
            {
                var ptNode = pt.Value.AsArray;
                m_controlPoints[0].Add(new Point2d(ptNode[0], ptNode[1]));
            }

            foreach (var pt in node[SecControlPointsArrayKey].AsArray)
            {
                var ptNode = pt.Value.AsArray;
                m_controlPoints[1].Add(new Point2d(ptNode[0], ptNode[1]));
            }
            var stitchLoc = node[StitchLocationKey].AsArray;
            m_stitchingLocation = new Point2d(stitchLoc[0], stitchLoc[1]);
        }

        /// <summary>
        /// Writes the same keys and [x, y] layout that ReadFromJson reads back.
        /// </summary>
        public JSONNode WriteToJson()
        {
            var json = new JSONObject();
            json[NameKey] = m_name;
            JSONArray jsonCtrlPtArray = new JSONArray();
            for (int i = 0; i < m_controlPoints[0].Count; i++)
            {
                var ptJson = new JSONArray();
                ptJson.Add(new JSONNumber(m_controlPoints[0][i].X));
                ptJson.Add(new JSONNumber(m_controlPoints[0][i].Y));
                jsonCtrlPtArray.Add(ptJson);
            }
            json[FirstControlPointsArrayKey] = jsonCtrlPtArray;
            jsonCtrlPtArray = new JSONArray();
            for (int i = 0; i < m_controlPoints[1].Count; i++)
            {
                var ptJson = new JSONArray();
                ptJson.Add(new JSONNumber(m_controlPoints[1][i].X));
                ptJson.Add(new JSONNumber(m_controlPoints[1][i].Y));
                jsonCtrlPtArray.Add(ptJson);
            }
            json[SecControlPointsArrayKey] = jsonCtrlPtArray;
            JSONArray ptLocArray = new JSONArray();
            ptLocArray.Add(new JSONNumber(StitchingLocation.X));
            ptLocArray.Add(new JSONNumber(StitchingLocation.Y));
            json[StitchLocationKey] = ptLocArray;
            return json;
        }

        /// <summary>
        /// Read the internal data from the dictionary
        /// </summary>
        /// <param name="dict"></param>
        internal void Read(ArchivableDictionary dict)
        {
            // Z is dropped from stored points. A missing per-point key is skipped, so a list can
            // end up shorter than its stored count.
            m_name = dict.GetString(NameKey);
            m_controlPoints = new List<Point2d>[2];
            m_curves = new Curve[2];
            m_controlPoints[0] = new List<Point2d>();
            m_controlPoints[1] = new List<Point2d>();
            if (dict.TryGetInteger(FirstNumberPoints, out int count1))
            {
                for(int i =0;i<count1;i++)
                {
                    if (dict.TryGetPoint3d(FirstControlPtPrefixKey+i.ToString(), out Point3d pt))
                    {
                        m_controlPoints[0].Add(new Point2d(pt.X,pt.Y));
                    }
                }
            }
            if (dict.TryGetInteger(SecNumberPoints, out int count2))
            {
                for (int i = 0; i < count2; i++)
                {
                    if (dict.TryGetPoint3d(SecondControlPtPrefixKey+i.ToString(), out Point3d pt))
                    {
                        m_controlPoints[1].Add(new Point2d(pt.X, pt.Y));
                    }
                }
            }
            if (dict.TryGetPoint3d(StitchLocationKey, out Point3d ptL))
            {
                m_stitchingLocation = new Point2d(ptL.X, ptL.Y);
            }
        }

        /// <summary>
        /// Write the internal data to the dictionary
        /// </summary>
        /// <param name="dict"></param>
        public void Write(ArchivableDictionary dict)
        {
            // Points are stored as Point3d with z = 0, and each count is written before its points
            // so Read knows how many keys to try.
            dict.Set(NameKey, m_name);
            dict.Set(FirstNumberPoints, m_controlPoints[0].Count);
            for (int i =0;i<m_controlPoints[0].Count;i++)
            {
                var pt = m_controlPoints[0][i];
                var pt3 = new Point3d(pt.X, pt.Y, 0);
                dict.Set(FirstControlPtPrefixKey + i.ToString(), pt3);
            }
            dict.Set(SecNumberPoints, m_controlPoints[1].Count);
            for (int i = 0; i < m_controlPoints[1].Count; i++)
            {
                var pt = m_controlPoints[1][i];
                var pt3 = new Point3d(pt.X, pt.Y, 0);
                dict.Set(SecondControlPtPrefixKey + i.ToString(), pt3);
            }
            dict.Set(StitchLocationKey, new Point3d(m_stitchingLocation.X, m_stitchingLocation.Y, 0));

        }

    }
}
