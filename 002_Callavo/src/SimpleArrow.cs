using System;
using Rhino;
using Rhino.Geometry;

namespace Callavo
{
    /// <summary>
    /// Helper class to have simple Arrows inserted into a 2D plot
    /// </summary>
    internal class SimpleArrow
    {
        /// <summary>
        /// Shared default size for every arrow whose dim argument is 0.
        /// </summary>
        public static int m_Dim = 10;
        public static bool m_Filled = true;
        /// <summary>
        /// Enums for ArrowTypes
        /// </summary>
        public enum ETypeArrow
        {
            NONE,
            STANDARD,
            TRIEQUAL,
            SEGMENT,
            FILLED
        }

        /// <summary>
        /// Constructor for SimpleArrow
        /// </summary>
        /// <param name="ta">Default for the arrow type</param>
        public SimpleArrow(ETypeArrow ta=ETypeArrow.STANDARD)
        {
            m_ActualArrow = ta;
        }

        /// <summary>
        /// Adds the Arrow to a given DrawContext
        /// </summary>
        /// <param name="dc">DrawContext to be written into </param>
        /// <param name="pt"> Point to place the Arrow</param>
        /// <param name="vc"> Vector where the Point </param>
        /// <param name="dim">Override the dimension of the Arrows</param>
        public void Draw(DrawContext dc, Point2d pt, Vector2d vc, double dim = 0.0)
        { 
            Draw(dc, pt, vc, m_ActualArrow, dim);
        }

        /// <summary>
        /// Adds the Arrow to a given DrawContext
        /// </summary>
        /// <param name="dc">DrawContext to be written into </param>
        /// <param name="pt"> Point to place the Arrow</param>
        /// <param name="vc"> Vector where the Point </param>
        /// <param name="dim">Override the dimension of the Arrows</param>
        public static void Draw(DrawContext dc, Point2d pt, Vector2d vc, ETypeArrow typeArrow, double dim = 0.0)
        {
            // A dim of exactly 0 selects m_Dim; a zero vc draws nothing.
            dim = dim != 0.0 ? dim : m_Dim;
            if (vc.Y != 0.0 || vc.X != 0.0)
            {
                // draw arrow 
                double theta = Math.Atan2(-vc.Y, -vc.X); // pointing outward for arrow heads	
                switch (typeArrow)
                {
                    case ETypeArrow.STANDARD:
                    case ETypeArrow.TRIEQUAL:
                    case ETypeArrow.FILLED:
                    default:
                        // Half-opening angle: 30 degrees gives an equilateral head, 7.5 a narrow
                        // one; FILLED is still drawn as an outline only.
                        double dradian = (typeArrow == ETypeArrow.TRIEQUAL) ? 30.0 : 7.5;
                        dradian = dradian / 180 * Math.PI;
						double pd = dim;
                        Point2d[] pta = new Point2d[3] {
                                    pt,
                                    new Point2d(pt.X + pd*Math.Cos(theta - dradian), pt.Y + pd*Math.Sin(theta - dradian)),
                                    new Point2d(pt.X + pd*Math.Cos(theta + dradian), pt.Y + pd*Math.Sin(theta + dradian))
                                    };
                        if (typeArrow == ETypeArrow.FILLED )
                        {
							dc.AddPolyline(pta, true);
						}
						else
						{
							dc.AddPolyline(pta, true);
                        }

                        break;
                    case ETypeArrow.SEGMENT:
                        {
                            // The short stroke has length dim times about 0.53, lying along the
                            // direction; the cross stroke at 90 degrees is 1.2 times dim long.
                            double di = dim * 0.7071067811865 * 0.75;
                            double dif = 0.0;
                            Vector2d vcs = new Vector2d((di / 2.0) * Math.Cos(theta + dif), (di / 2.0) * Math.Sin(theta + dif));
                            dc.AddLine(pt + vcs, pt - vcs);
                            di = dim * 0.6;
                            dif = Math.PI / 2.0;
                            vcs = new Vector2d(di * Math.Cos(theta + dif), di * Math.Sin(theta + dif));
                            dc.AddLine(pt + vcs, pt - vcs);
                        }
                        break;
                    case ETypeArrow.NONE:
                        break;
                }
            }
        }
        /// <summary>
        /// This overload draws nothing.
        /// </summary>
        public static void Draw(DrawContext dc, Point3d p1, Point3d p2, ETypeArrow TypeArrow, double dim = 0.0)
        {
        }
        #region private members
        private ETypeArrow m_ActualArrow;
        #endregion private members
    }
}
