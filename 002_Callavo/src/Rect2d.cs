/*
 * Mutable axis-aligned rectangle stored as its left, right, bottom and top edges. Width, Height,
 * Area, Center and Points are derived from the edges on every read. Unset marks a rectangle with
 * no extent using inverted extreme values, and IsValid tests for exactly those values. Offset and
 * Inflate move or grow the edges in place.
 */
using System;
using Rhino.Geometry;

namespace Callavo
{
    public struct Rect2d
    {
        #region members
        private double m_left;
        private double m_right;
        private double m_bottom;
        private double m_top;        
        #endregion members
        #region construction and destruction
        public Rect2d(double l, double r, double b, double t)
        {
            m_left = l;
            m_right = r;
            m_bottom = b;
            m_top = t;
        }

        /// <summary>
        /// A negative size component gives right &lt; left or top &lt; bottom; nothing reorders the
        /// edges.
        /// </summary>
        public Rect2d(Point2d origin, Vector2d size)
        {
            m_left = origin.X;
            m_right = origin.X+size.X;
            m_bottom = origin.Y;
            m_top = origin.Y + size.Y;
        }
        public Rect2d(Rect2d rval)
        {
            m_left = rval.m_left;
            m_right = rval.m_right;
            m_bottom = rval.m_bottom;
            m_top = rval.m_top;
        }
        #endregion construction and destruction

        #region operators
        /// <summary>
        /// Left and bottom at MaxValue and right and top at MinValue make Width and Height hugely
        /// negative and IsValid false. Empty, by contrast, is a valid zero-size rectangle at the
        /// origin.
        /// </summary>
        public static Rect2d Unset { get { return new Rect2d(double.MaxValue, double.MinValue, double.MaxValue, double.MinValue); } }
        public static Rect2d Empty { get { return new Rect2d(0, 0, 0, 0); } }
        public override bool Equals(object o)
        {
            Rect2d rval = (Rect2d)o;
            return ((m_left == rval.m_left) && (m_right == rval.m_right) && (m_top == rval.m_top) && (m_bottom == rval.m_bottom));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Compares all four edges with exact floating-point equality.
        /// </summary>
        public static bool operator ==(Rect2d r1, Rect2d r2)
        {
            return r1.Equals(r2);
        }

        public static bool operator !=(Rect2d r1, Rect2d r2)
        {
            return !r1.Equals(r2);
        }
        #endregion operators

        #region properties
        public double Left { get { return m_left; } }
        public double Right { get { return m_right; } }
        public double Top { get { return m_top; } }
        public double Bottom { get { return m_bottom; } }
        /// <summary>
        /// Not clamped: Width is negative when left exceeds right.
        /// </summary>
        public double Width { get { return m_right - m_left; } }
        public double Height { get { return m_top - m_bottom; } }
        /// <summary>
        /// Example: edges (0, 10, 0, 5) give Width 10, Height 5 and Area 50.
        /// </summary>
        public double Area { get { return Width * Height; } }
        public Point2d Center { get { return new Point2d(0.5 * (m_left + m_right), 0.5 * (m_bottom + m_top)); } }
        public Point2d Max { get { return new Point2d(m_right, m_top); } set { m_right = value.X; m_top = value.Y; } }
        /// <summary>
        /// Returns a new array on each read, counterclockwise from the (left, bottom) corner.
        /// </summary>
        public Point2d[] Points
        {
            get
            {
                return new Point2d[]
                {
                    new Point2d(m_left, m_bottom), 
                    new Point2d(m_right, m_bottom),  
                    new Point2d(m_right, m_top),
                    new Point2d(m_left, m_top)
                };
            }
                
        }
        public Point2d Min { get { return new Point2d(m_left, m_bottom); } set { m_left = value.X; m_bottom = value.Y; } } 
        /// <summary>
        /// Checks only the Unset sentinel values, not edge order, so a rectangle with left &gt;
        /// right still counts as valid.
        /// </summary>
        public bool IsValid { get { return m_left != double.MaxValue && m_bottom != double.MaxValue && m_right != double.MinValue && m_top != double.MinValue; } }
        #endregion properties

        #region methods
        internal void Offset(double dx, double dy)
        {
            // Moves all four edges by the same amounts. As a struct, calling this on a copy leaves
            // the original unchanged.
            m_left += dx;
            m_bottom += dy;
            m_right += dx;
            m_top += dy;
        }
        internal void Inflate(double dx, double dy)
        {
            // Grows each side outward. Example: (0, 10, 0, 5) inflated by (1, 2) becomes (-1, 11,
            // -2, 7).
            m_left -= dx;
            m_bottom -= dy;
            m_right += dx;
            m_top += dy;
        }

        #endregion methods
    }
}
