/*
 * Holds a lace's closed cross-section curve drawn in the world XY plane, together with a flipped
 * variant used for the opposite normal side. Each Set*Section method replaces both curves and the
 * foldable flag only when its dimensions pass a positivity check; otherwise the previous section
 * stays. GetSectionPolyline is the read path: it turns both stored curves counter-clockwise in
 * place, then returns the matching curve directly if it is already a polyline, or a tessellated
 * copy if not. Thickness is the section's extent along Y.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Callavo.Laces
{
    public partial class Lace
    {
        /// <summary>
        /// Identifier that LacesObjects.HasLace compares against; it starts empty.
        /// </summary>
        protected Guid m_lacesObjectId = Guid.Empty;
        private Curve m_section;
        /// <summary>
        /// Used by GetSectionPolyline when it is called with a negative normal sign; several
        /// setters point it at the same curve object as the main section.
        /// </summary>
        private Curve m_flippedSection;
        /// <summary>
        /// Only SetFlatSection can set this to true.
        /// </summary>
        private bool m_profileFoldable;

        #region Properties
        public Guid ObjectId { get { return m_lacesObjectId; } }
        public Curve Section { get { return m_section; } }
        public double Thickness 
        { 
            get 
            {
                // The Y extent of the section's bounding box: 2 × radius for a round section, and
                // the height for a flat one.
                if (m_section != null)
                    return m_section.GetBoundingBox(true).Diagonal.Y;

                return 0.0; 
            } 
        }
        public bool IsProfileFoldable { get { return m_profileFoldable; } }
        #endregion

        public Lace()
        {

        }

        /// <summary>
        /// A circle of the given radius centred at the origin; a radius of zero or less leaves the
        /// current section unchanged.
        /// </summary>
        public void SetRoundSection(double radius)
        {
            if (radius > 0)
            {
                // The circle starts at the bottom point (0, -r) with its tangent along +X and
                // passes through the top point. The flipped copy starts at the top with the same
                // tangent, so it runs in the other direction.
                m_section = new ArcCurve(new Circle(new Point3d(0, -radius, 0), Vector3d.XAxis, new Point3d(0, radius, 0)));
                m_flippedSection = new ArcCurve(new Circle(new Point3d(0, radius, 0), Vector3d.XAxis, new Point3d(0, -radius, 0)));
                m_profileFoldable = false;
            }
        }

        /// <summary>
        /// The loop goes from the bottom midpoint through the four corners of a width × height
        /// rectangle and back to the bottom midpoint.
        /// </summary>
        public void SetFlatSection(double width, double height)
        {
            if (width > 0 && height > 0)
            {
                Point3d[] points = GetFlatSectionPoints(width,height, 1);
                m_section = new PolylineCurve(points);
                points = GetFlatSectionPoints(width, height, -1);
                m_flippedSection = new PolylineCurve(points);

                // For example, 4 × 1 is foldable, while 2 × 1 is not, because the test is strict.
                m_profileFoldable = width > 2 * height;
            }
        }

        /// <summary>
        /// A sign of -1 negates both coordinates, which reflects every point through the origin, so
        /// the loop starts at the top midpoint instead of the bottom one.
        /// </summary>
        private Point3d[] GetFlatSectionPoints(double width, double height, int signNormal)
        {
            return new Point3d[]
            {
                new Point3d(0, -signNormal * height / 2.0, 0),
                new Point3d(signNormal * width / 2.0, -signNormal * height / 2.0, 0),
                new Point3d(signNormal * width / 2.0, signNormal * height / 2.0, 0),
                new Point3d(0, signNormal * height / 2.0, 0),
                new Point3d(-signNormal * width / 2.0, signNormal * height / 2.0, 0),
                new Point3d(-signNormal * width / 2.0, -signNormal * height / 2.0, 0),
                new Point3d(0, -signNormal * height / 2.0, 0),
            };
        }

        /// <summary>
        /// The same closed square of the given side, centred at the origin, is used for both the
        /// main and the flipped section.
        /// </summary>
        public void SetSquaredSection(double side)
        {
            if (side > 0)
            {
                PolylineCurve curve = new PolylineCurve(new Point3d[]
                {
                    new Point3d(-side/2.0,-side/2.0, 0),
                    new Point3d(-side/2.0,-side/2.0, 0),
                    new Point3d(side/2.0,-side/2.0, 0),
                    new Point3d(side/2.0,-side/2.0, 0),
                    new Point3d(side/2.0, side/2.0, 0),
                    new Point3d(side/2.0, side/2.0, 0),
                    new Point3d(-side/2.0, side/2.0, 0),
                    new Point3d(-side/2.0, side/2.0, 0),
                    new Point3d(-side/2.0, -side/2.0, 0),
                    new Point3d(-side/2.0, -side/2.0, 0),
                });
                m_section = curve;
                m_flippedSection = curve;
                m_profileFoldable = false;
            }
        }

        /// <summary>
        /// A round profile of the given radius with a rectangular tab of the given height on its
        /// left side, or on its right side when sideOnRight is true. The height must not exceed the
        /// diameter, which keeps the arcsine argument in [-1, 1].
        /// </summary>
        public void SetStitchedSection(double radius, double stitchedSideWidth, double stitchedSideHeight, bool sideOnRight = false)
        {
            if (radius > 0 && stitchedSideHeight <= 2 * radius)
            {
                //stitchedSideWidth should be larger than the radius*cosAsinB

                double asinB = Math.Asin(stitchedSideHeight / (2 * radius));
                // The tab's top and bottom edges meet the circle at x = -r·cos(asin(h/2r)). For
                // example, r = 1 and h = 1.2 give asin(0.6) and a junction at x = -0.8. The tab
                // then reaches out to x = -(width + 0.8).
                double cusAsinBxRadius = radius * Math.Cos(asinB);
                double xPosition = (stitchedSideWidth + cusAsinBxRadius);
                int steps = 12; // Sufficient as we will do MyCurve.ToPolyline
                double stepAngle = 2 * Math.PI / steps;

                // The first two points are the tab's bottom-left corner and its bottom junction
                // with the circle.
                List<Point3d> pts = new List<Point3d>() {
                        new Point3d(-xPosition, -stitchedSideHeight/2, 0),
                        new Point3d(-cusAsinBxRadius, -stitchedSideHeight/2, 0)
                    };

                // Angles start at π and step 30° around the circle. With the junction at -0.8, the
                // samples at 150°, 180° and 210° lie inside the tab and are dropped, while 240°
                // through 120° are kept.
                for (int i = 0; i < steps; i++)
                {
                    double angle = stepAngle * i + Math.PI;
                    double px = radius * Math.Cos(angle);
                    double py = radius * Math.Sin(angle);

                    if (!(px < -cusAsinBxRadius))
                    {
                        Point3d pt = new Point3d(px, py, 0);
                        pts.Add(pt);
                    }
                }
                // The polyline closes through the top junction and the tab's top-left corner, then
                // returns to the starting point.
                pts.Add(new Point3d(-cusAsinBxRadius, stitchedSideHeight / 2, 0));
                pts.Add(new Point3d(-xPosition, stitchedSideHeight / 2, 0));
                pts.Add(new Point3d(-xPosition, stitchedSideHeight / 2, 0));
                pts.Add(new Point3d(-xPosition, -stitchedSideHeight / 2, 0));

                // Mirroring X on every point moves the tab to the right side.
                if (sideOnRight)
                {
                    // Flip in X
                    for (int i = 0; i < pts.Count; i++)
                    {
                        pts[i] = new Point3d(-pts[i].X, pts[i].Y, 0);
                    }
                }

                PolylineCurve curve = new PolylineCurve(pts);
                m_section = curve;
                m_flippedSection = curve;
                m_profileFoldable = false;
            }
        }

        /// <summary>
        /// Replaces the main section and uses the same curve as the flipped section. The foldable
        /// flag is left untouched, and null, open or invalid curves are rejected with false.
        /// </summary>
        public bool SetSection(Curve section)
        {
            if (section != null && section.IsClosed && section.IsValid)
            {
                m_section = section;
                m_flippedSection = section;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stored curves are reversed in place when clockwise, so callers see counter-clockwise
        /// sections afterwards even if they discard the result. Returns null when no section has
        /// been set.
        /// </summary>
        internal PolylineCurve GetSectionPolyline(double signNormal = 1)
        {
            if (m_section == null || m_flippedSection == null)
                return null;

            // Adjust the curve orientation
            if (m_section.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                m_section.Reverse();

            // When both fields hold the same curve object, the first check has already reversed
            // it, so this check leaves it as it is.
            if (m_flippedSection.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                m_flippedSection.Reverse();

            // Test where is the convenient curve
            if (signNormal == 1.0 && m_section is PolylineCurve)
            {
                // The stored curve itself is returned, not a copy.
                return m_section as PolylineCurve;
            }
            else if (signNormal == -1.0 && m_flippedSection is PolylineCurve)
            {
                return m_flippedSection as PolylineCurve;
            }
            else
            {
                // Reached for non-polyline sections, or for a sign other than ±1. In that case any
                // sign other than 1 selects the flipped curve. The maximum segment length is
                // capped at the bounding-box diagonal.
                BoundingBox bbox = m_section.GetBoundingBox(true);
                // The tolerance is the smaller bbox side, capped at 0.5. No minimum edge length is
                // imposed, so small sections keep enough segments.
                double tol = Math.Min(Math.Min(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y), 0.5);
                if (signNormal != 1.0)
                    return (m_flippedSection.ToPolyline(0.01, 0.1, 0.0, bbox.Diagonal.Length));
                else
                    return (m_section.ToPolyline(0.01, 0.1, 0.0, bbox.Diagonal.Length));
            }
        }
    }
}
