/*
 * Turns drawing calls into document objects. Each Add method maps its input through the matrix on
 * top of a transform stack, builds RhinoCommon geometry and passes it, with one shared attribute
 * adapter, to the DocAdapter, which returns the new object's Guid. Colour, layer, font and
 * justification are kept as state and apply to every later Add call until they are changed. The
 * constructor puts identity at the bottom of the stack, and callers nest local coordinate systems
 * with PushTransform, DoTransform and PopTransform. The leader and styled-dimension methods switch
 * the document's dimension style, and the leader also switches font and justification, restoring
 * them before they return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Drawing;

namespace Callavo
{
    public class DrawContext
    {
        #region attributes
        /// <summary>
        /// The top entry is the current transform read by Trf. If the bottom entry is popped, Peek
        /// throws on the empty stack, so Trf and every Add method fail and Render returns false.
        /// </summary>
        private Stack<Transform> m_Stack = new Stack<Transform>();
        private List<GeometryBase> m_Entities = new List<GeometryBase>();
        /// <summary>
        /// Stays Color.Empty until SetColor is called. It only mirrors the colour for the Color
        /// getter; the attributes carry the colour that is drawn.
        /// </summary>
        private Color m_Color = Color.Empty;
        /// <summary>
        /// The context owns this single instance. SetFont copies values into it rather than
        /// replacing the reference, so the object returned by Font stays the one in use.
        /// </summary>
        private FontData m_FontData = new FontData();
        /// <summary>
        /// Read by every AddText call at the moment the text is created.
        /// </summary>
        private TextJustification m_Justification = TextJustification.BottomLeft;

        #endregion attributes 

        #region getters

        /// <summary>
        /// Peek reads the top entry without removing it, so each call sees the transform as it
        /// stands at that moment.
        /// </summary>
        public Transform Trf { get { return m_Stack.Peek(); } }
        /// <summary>
        /// Returns the live internal instance, so changing its properties also changes every later
        /// text.
        /// </summary>
        public FontData Font { get { return m_FontData; } }
        public Color Color { get { return m_Color; } }
        /// <summary>
        /// The same adapter is passed to every AddObject and AddText call, so changes made through
        /// it affect all later objects.
        /// </summary>
        public AttributeAdapter Attributes { get { return m_Attributes; } }
        public TextJustification TextJustification
        {
            get { return m_Justification; }
            set { m_Justification = value; }
        }
        #endregion getters

        #region construction and destruction

        // Initializes a new instance of the DrawContext class.
        public DrawContext(DocAdapter doc)
        {
            m_doc = doc;
            m_Stack.Push(Transform.Identity); // the identity stays at the bottom of the stack
            // Attributes start from the document's defaults; SetColor, SetLayer and AddSolidHatch
            // modify them afterwards.
            m_Attributes = m_doc.CreateDefaultAttributes();
            // The current layer is captured once here. It reaches the attributes only when
            // SetLayer is called.
            m_LayerIndex = m_doc.CurrentLayerIndex;
        }

        #endregion construction and destruction
        // Returns whether the context holds a document and a transformation.
        public Boolean Render()
        {
            // Draws nothing; it only checks that a document and at least one transform are
            // present.
            if (m_doc == null)
                return false;

            if (m_Stack.Count == 0)
                return false;

            return true;
        }


        #region setters

        /// <summary>
        /// Sets the color
        /// </summary>
        /// <param name="color"></param>
        public void SetColor(Color color, ObjectColorSource objColorSource = ObjectColorSource.ColorFromObject)
        {
            m_Color = color;
            // ColorFromObject is the default so that the given colour is the one shown. With
            // another source the colour is still stored, but the source decides what is displayed.
            m_Attributes.ColorSource = objColorSource;
            m_Attributes.ObjectColor = color;
        }

        /// <summary>
        /// sets the font for new text, does not change any existing text
        /// </summary>
        /// <param name="font"></param>
        public void SetFont(FontData font) // changes the default settings
        {
            // Copies field by field so the held instance stays the same object. A caller can keep
            // changing its own FontData afterwards without affecting the context.
            m_FontData.FontName = font.FontName;
            m_FontData.FontHeight = font.FontHeight;
            m_FontData.FontBold = font.FontBold;
            m_FontData.FontItalic = font.FontItalic;
        }

        /// Sets the layer for subsequently added objects.
        public void SetLayer(int layerIndex)
        {
            m_LayerIndex = layerIndex;
            // Only objects added after this call get the new layer; objects already added keep
            // theirs.
            m_Attributes.LayerIndex = m_LayerIndex;
        }
        #endregion setters

        #region transformation stack

        /// <summary>
        /// pushes a copy of the top-most transformation matrix onto the stack so that the returned
        /// matrix is the new valid isometric transformation matrix i.e. combined transformation matrix
        /// </summary>
        public void PushTransform()
        {
            // Duplicates the top so that later DoTransform calls change only the new level.
            // PopTransform then returns to the unchanged matrix below.
            Transform copy = new Transform(m_Stack.Peek());
            m_Stack.Push(copy);
        }

        /// <summary>
        /// modifies the top-most transformation matrix by multiplication and returns this modified isometric transformation matrix
        /// </summary>
        /// <param name="trf"></param>
        /// <returns></returns>
        public Transform DoTransform(Transform trf)
        {
            // Replaces the top with top * trf, so trf acts on points first. Example: top
            // translates by (10,0,0) and trf rotates 90° about Z; the point (1,0,0) goes to
            // (0,1,0) and then to (10,1,0).
            Transform result = m_Stack.Pop() * trf;
            m_Stack.Push(result);
            return result;
        }

        /// <summary>
        /// pushes the given transformation matrix onto the stack, the given matrix is made the new valid
        /// isometric transformation matrix i.e. combined transformation matrix
        /// </summary>
        /// <param name="newTrf"></param>
        public void PushTransform(Transform newTrf)
        {
            // The given matrix replaces the current one outright and is not combined with it;
            // popping it restores the previous one.
            m_Stack.Push(newTrf);
        }

        /// <summary>
        /// pops the top-most transformation matrix from the stack, the returned matrix is the new valid isometric
        /// transformation matrix i.e. combined transformation matrix
        /// </summary>
        /// <returns></returns>
        public Transform PopTransform()
        {
            // Returns the removed matrix; the entry now on top becomes the current transform.
            return m_Stack.Pop();
        }

        #endregion transformation stack

        // define current default construction plane, i.e. XY plane in model space
        public Plane CurrentPlane { get { return Plane.WorldXY; } }

        public Guid AddPoint(Point3d point)
        {
            // The 3D point is mapped through the current transform before it is wrapped as a point
            // object.
            Point3d p = Trf * point;
            return m_doc.AddObject(new Rhino.Geometry.Point(p), m_Attributes);
        }

        public Guid AddPoint(Point2d point)
        {
            // The 2D point is lifted to z = 0 before the transform is applied.
            Point3d p = Trf * new Point3d(point.X, point.Y, 0.0);
            return m_doc.AddObject(new Rhino.Geometry.Point(p), m_Attributes);
        }

        public Guid AddLine(Point2d pt0, Point2d pt1)
        {
            Point3d p0 = Trf * new Point3d(pt0.X, pt0.Y, 0.0);
            Point3d p1 = Trf * new Point3d(pt1.X, pt1.Y, 0.0);
            // Both ends are mapped through the same current transform, so the line follows any
            // rotation or scaling in it.
            return m_doc.AddObject(new LineCurve(p0, p1), m_Attributes);
        }

        public Guid AddLine(Point3d pt0, Point3d pt1)
        {
            Point3d p0 = Trf * pt0;
            Point3d p1 = Trf * pt1;
            return m_doc.AddObject(new LineCurve(p0, p1), m_Attributes);
        }

        public Guid AddLine(Line line)
        {
            // Delegates to the 3D overload, so the transform is applied exactly once.
            return AddLine(line.From, line.To);
        }

        public Guid AddPolyline(IEnumerable<Point3d> points, bool close)
        {
            // TransformList maps every point at once. When close is set, the first mapped point is
            // appended, so four corners give five vertices; this needs at least one point because
            // pts[0] is read.
            Point3d[] pts = Trf.TransformList(points);
            if (close)
            {
                List<Point3d> closed = new List<Point3d>(pts);
                closed.Add(pts[0]);
                pts = closed.ToArray();
            }
            return m_doc.AddObject(new PolylineCurve(pts), m_Attributes);
        }

        public Guid AddPolyline(IEnumerable<Point2d> points, bool close)
        {
            // When close is set, one extra slot is reserved for repeating the first point.
            // Example: a square gives npts = 5, and k = 4 takes element 0.
            int npts = points.Count();
            if (close)
            {
                npts++;
            }

            Point3d[] pts = new Point3d[npts];

            for (int k = 0; k < npts; k++)
            {
                if (close && k == npts - 1)
                {
                    // ElementAt enumerates the sequence again for each index, so the input must
                    // give the same order on every enumeration.
                    pts[k] = Trf * AutoMesh.AM_Util.To3d(points.ElementAt(0));
                }
                else
                {
                    pts[k] = Trf * AutoMesh.AM_Util.To3d(points.ElementAt(k));
                }
            }

            return m_doc.AddObject(new PolylineCurve(pts), m_Attributes);
        }


        /// Adds the text.
        public Guid AddText(string text, Point2d location, double orientation=0)
        {
            // Lifts the 2D location to 3D and delegates, so the 3D overload handles transform and
            // rotation.
            return AddText(text, AutoMesh.AM_Util.To3d(location), orientation);
        }

        public Guid AddText(string text, Point3d location, double orientation =0)
        {
            Plane plane = CurrentPlane;
            // Only the origin goes through Trf. The axes stay on world XY unless orientation, in
            // radians about world Z, rotates them, so a rotation inside Trf does not turn the
            // text.
            plane.Origin = Trf * location;
            if (orientation != 0)
            {
                plane.Rotate(orientation, Vector3d.ZAxis);
            }
            // Font and justification are read at this moment, so the leader and dimension code can
            // change them briefly around a call.
            return m_doc.AddText(text, plane, m_FontData.FontHeight, m_FontData.FontName, m_FontData.FontBold, m_FontData.FontItalic, m_Justification, m_Attributes);
        }

        /// <summary>
        /// Adds the circle.
        /// </summary>
        public Guid AddCircle(Point3d center, double radius)
        {
            // Only the centre is transformed and the radius is used as given, so scaling in Trf
            // does not resize the circle. The circle lies parallel to world XY.
            Point3d c = Trf * center;
            return m_doc.AddObject(new ArcCurve(new Circle(c, radius)), m_Attributes);
        }

        /// Adds the arrow.
        public Guid[] AddArrow(Point3d center, Vector3d dir, double width, double height, bool solid = true, bool onApex=true)
        {
            // Unitizing makes height the arrow's length in input units. Both ends are transformed,
            // and side is taken in transformed space, so width is half the base width there.
            dir.Unitize();
            Point3d start = Trf * center;
            Point3d end = Trf * (center + height * dir);
            // The cross product with Z gives the left-hand perpendicular of the arrow axis in XY;
            // it is zero if the transformed axis runs along Z.
            Vector3d side = Vector3d.CrossProduct(Vector3d.ZAxis, end - start);
            side.Unitize();

            Point3d[] outline = null;
            if (onApex)
            {
                // With onApex, the tip sits at center and the base, twice width wide, lies height
                // along dir; repeating start closes the outline.
                outline = new Point3d[] { start, end - width * side, end + width * side, start };
            }
            else
            {
                // Otherwise the base lies at center and the tip at center + height * dir.
                outline = new Point3d[] { start - width * side, start + width * side, end, start - width * side };
            }

            List<Guid> ids = new List<Guid>();
            if (solid)
            {
                // Makes solid the document's current hatch pattern and reads its index; that
                // setting stays in place after the call.
                m_doc.SetHatchPattern(HatchPattern.Defaults.Solid.Name);
                int patternIndex = m_doc.CurrentHatchPatternIndex;
                Hatch[] hatches = Hatch.Create(new PolylineCurve(outline), patternIndex, 0.0, 1.0, m_doc.ModelTolerance);
                // A hatch is added only when Hatch.Create returns exactly one. The result is then
                // hatch id then outline id, or just the outline id.
                if (hatches != null && hatches.Length == 1)
                {
                    ids.Add(m_doc.AddObject(hatches[0], m_Attributes));
                }
            }
            ids.Add(m_doc.AddObject(new PolylineCurve(outline), m_Attributes));
            return ids.ToArray();
        }

        public Guid AddSolidHatch(Curve boundary, Color color)
        {
            // The boundary is duplicated so the caller's curve is not moved by the transform.
            Curve crv = boundary.DuplicateCurve();
            crv.Transform(Trf);
            m_doc.SetHatchPattern(HatchPattern.Defaults.Solid.Name);
            int patternIndex = m_doc.CurrentHatchPatternIndex;
            // Stays Guid.Empty when Hatch.Create does not return exactly one hatch, and then
            // nothing is added.
            Guid id = Guid.Empty;
            Hatch[] hatches = Hatch.Create(crv, patternIndex, 0.0, 1.0, m_doc.ModelTolerance);
            if (hatches != null && hatches.Length == 1)
            {
                // The current source and colour are saved first, so the override applies only to
                // this hatch.
                ObjectColorSource prevSource = m_Attributes.ColorSource;
                var prevColor = m_Attributes.ObjectColor;
                m_Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                m_Attributes.ObjectColor = color;
                id = m_doc.AddObject(hatches[0], m_Attributes);
                // The colour source and the object colour are both restored afterwards.
                m_Attributes.ColorSource = prevSource;
                m_Attributes.ObjectColor = prevColor;
            }
            return id;
        }

        internal Guid AddRectangle(Rect2d dsPaper)
        {
            // The four corners come counterclockwise from (left, bottom). Closing the polyline
            // gives five vertices.
            Point2d[] pts = dsPaper.Points;
            return AddPolyline(pts, true);
        }

        internal Guid AddCurve(Curve crv, bool transform = true)
        {
            // With transform set, a transformed duplicate is added. Otherwise the caller's curve
            // itself is passed on in its own coordinates, and Trf is ignored.
            if (transform)
            {
                Curve copy = crv.DuplicateCurve();
                copy.Transform(Trf);
                return m_doc.AddObject(copy, m_Attributes);
            }
            return m_doc.AddObject(crv, m_Attributes);
        }


        /// Adds an arc around center, starting at start and ending in the direction of end
        internal Guid AddArc(Point3d center, Point3d start, Point3d end, Boolean ccw)
        {
            Point3d c = Trf * center;
            Point3d s = Trf * start;
            Point3d e = Trf * end;
            Vector3d toStart = s - c;
            Vector3d toEnd = e - c;
            // Only the direction of end matters; the radius comes from start.
            toStart.Unitize();
            toEnd.Unitize();
            // The sweep runs from start toward end about world Z, counterclockwise when ccw is set,
            // and may exceed a half circle.
            Vector3d normal = ccw ? Vector3d.ZAxis : -Vector3d.ZAxis;
            // yAxis is the in-plane perpendicular of toStart on the sweep side. Example: centre
            // (0,0,0), start (1,0,0), end (0,1,0): with ccw it is (0,1,0) and the angle is π/2;
            // without ccw it is (0,-1,0) and the angle is -π/2 + 2π = 3π/2.
            Vector3d yAxis = Vector3d.CrossProduct(normal, toStart);
            // Vector3d.Multiply is the dot product here, so Atan2 gives the signed angle from
            // toStart to toEnd.
            double angle = Math.Atan2(Vector3d.Multiply(toEnd, yAxis), Vector3d.Multiply(toEnd, toStart));
            // Zero also becomes 2π, so an end in the same direction as start gives a full circle.
            if (angle <= 0.0)
                angle += 2.0 * Math.PI;
            // Putting the x axis on toStart makes the arc begin exactly at start.
            Plane plane = new Plane(c, toStart, yAxis);
            double radius = s.DistanceTo(c);
            return m_doc.AddObject(new ArcCurve(new Arc(plane, radius, angle)), m_Attributes);
        }
        internal Guid AddArc(Arc arc)
        {
            // Arc is a struct, so transforming the copy leaves the caller's arc unchanged.
            Arc copy = arc;
            copy.Transform(Trf);
            return m_doc.AddObject(new ArcCurve(copy), m_Attributes);
        }


        public Vector2d GetTextExtent(string text)
        {
            // Delegates to the document; the leader code uses the width to size the line under the
            // label.
            return m_doc.GetTextExtent(text);
        }

        public Guid AddLinearDim(Point3d start, Point3d end, Point3d insertPt, double height, double lenFactor = 1.0)
        {
            // Builds a plane at the transformed start with its x axis toward the end. Example with
            // identity: start (0,0,0), end (4,0,0), insertPt (2,1,0) give ext0 (0,0), ext1 (4,0)
            // and dimPt (2,1).
            Point3d p0 = Trf * start;
            Point3d p1 = Trf * end;
            Vector3d xAxis = p1 - p0;
            // yAxis is nonzero only when start and end differ in XY.
            Vector3d yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            Plane plane = new Plane(p0, xAxis, yAxis);

            double s, t;
            plane.ClosestParameter(p0, out s, out t);
            Point2d ext0 = new Point2d(s, t);
            plane.ClosestParameter(p1, out s, out t);
            Point2d ext1 = new Point2d(s, t);
            plane.ClosestParameter(Trf * insertPt, out s, out t);
            Point2d dimPt = new Point2d(s, t);

            LinearDimension dimension = new LinearDimension(plane, ext0, ext1, dimPt);
            // Text height and arrow size both take height. LengthFactor scales the displayed value
            // but not the geometry.
            dimension.TextHeight = height;
            dimension.ArrowSize = height;
            dimension.LengthFactor = lenFactor;
            dimension.Aligned = true;
            return m_doc.AddObject(dimension, m_Attributes);
        }
        /// <summary>
        /// Selects the direction of the dimension line in the style-based AddLinearDim.
        /// </summary>
        public enum EDimAlignment
        {
            Align,
            Horizontal,
            Vertical
        }
        public Guid AddLinearDim(Point3d start, Point3d end, Point3d insertPt, DimensionStyle ds, EDimAlignment alignment = EDimAlignment.Align)
        {
            Point3d p0 = Trf * start;
            Point3d p1 = Trf * end;
            Vector3d xAxis = p1 - p0;
            // Horizontal and Vertical swap the measuring axis for world X or world Y, so the
            // dimension shows the projected distance rather than the true length.
            if (alignment == EDimAlignment.Horizontal)
            {
                xAxis = Vector3d.XAxis;
            }
            else if (alignment == EDimAlignment.Vertical)
            {
                xAxis = Vector3d.YAxis;
            }
            Vector3d yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            Plane plane = new Plane(p0, xAxis, yAxis);

            double s, t;
            plane.ClosestParameter(p0, out s, out t);
            Point2d ext0 = new Point2d(s, t);
            plane.ClosestParameter(p1, out s, out t);
            Point2d ext1 = new Point2d(s, t);
            plane.ClosestParameter(Trf * insertPt, out s, out t);
            Point2d dimPt = new Point2d(s, t);

            // The style is switched only around creating the dimension; a null ds keeps the
            // current style.
            string prevDimStyle = m_doc.CurrentDimStyleName;
            if (ds != null)
            {
                m_doc.SetCurrentDimStyle(ds.Name);
            }
            LinearDimension dimension = new LinearDimension(plane, ext0, ext1, dimPt);
            Guid id = m_doc.AddObject(dimension, m_Attributes);
            // The previous style is restored whether or not it was switched.
            m_doc.SetCurrentDimStyle(prevDimStyle);
            return id;
        }

        internal Guid[] AddLeader(string label, Point3d[] leaderPts, DimensionStyle ds = null)
        {
            // AddLeader forwards all arguments unchanged to AddSimpleLeader.
            return AddSimpleLeader(label, leaderPts, ds);
        }
        internal Guid[] AddSimpleLeader(string label, Point3d[] leaderPts, DimensionStyle ds = null)
        {
            // Collects the leader polyline id and the label id.
            HashSet<Guid> ids = new HashSet<Guid>();
            string prevDimStyle = m_doc.CurrentDimStyleName;
            if (ds != null)
            {
                m_doc.SetCurrentDimStyle(ds.Name);
            }
            // Without a style, the document's current one, which the label is written in, gives
            // the scale and the gap.
            ds = ds ?? (m_doc.RhinoDoc ?? RhinoDoc.ActiveDoc).DimStyles.Current;

            FontData savedFont = new FontData(m_FontData);
            FontData leaderFont = new FontData(m_FontData);
            // The label height is the context font height divided by the style's DimensionScale.
            // Example: 5 with scale 2 gives 2.5.
            leaderFont.FontHeight /= ds.DimensionScale;
            TextJustification savedJustification = m_Justification;
            SetFont(leaderFont);
            m_Justification = TextJustification.BottomLeft;

            // Needs at least two points, because the last segment sets the label direction.
            Point3d last = leaderPts[leaderPts.Length - 1];
            Vector3d dir = last - leaderPts[leaderPts.Length - 2];
            dir.Unitize();
            Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
            normal.Unitize();
            // For a last segment pointing toward -X, the label is right-justified and the normal
            // is flipped, so the text stays above the line. Example: dir (-1,0) gives normal
            // (0,-1), flipped to (0,1).
            if (dir.X < 0.0)
            {
                m_Justification = TextJustification.BottomRight;
                normal = -normal;
            }

            Vector2d extent = GetTextExtent(label);
            List<Point3d> pts = new List<Point3d>(leaderPts);
            // Extends the leader along dir by (text width + gap) * DimensionScale. Example: width
            // 10, gap 1 and scale 2 give 22.
            pts.Add(last + (extent.X + ds.TextGap) * ds.DimensionScale * dir);
            ids.Add(m_doc.AddObject(new PolylineCurve(pts), m_Attributes));

            Transform inverse;
            // The leader points are added untransformed but AddText applies Trf, so the inverse is
            // applied first to keep the label at the leader end. The label is offset one unit
            // along dir and by gap times scale along the normal.
            if (Trf.TryGetInverse(out inverse))
            {
                ids.Add(AddText(label, inverse * (last + dir + ds.TextGap * ds.DimensionScale * normal), 0.0));
            }
            else
            {
                ids.Add(AddText(label, last, 0.0));
            }

            // Restores justification, font and dimension style in turn, so callers see the state
            // they had before.
            m_Justification = savedJustification;
            SetFont(savedFont);
            m_doc.SetCurrentDimStyle(prevDimStyle);
            return ids.ToArray();
        }

        #region private members

        /// Document adapter receiving the drawing primitives
        private DocAdapter m_doc;
        /// <summary>
        /// Set from the document at construction and kept in step with the attributes by SetLayer.
        /// </summary>
        private int m_LayerIndex;

        /// <summary>
        /// Created from document defaults in the constructor and shared by every Add call.
        /// </summary>
        private AttributeAdapter m_Attributes;
        #endregion private members



    }
}
