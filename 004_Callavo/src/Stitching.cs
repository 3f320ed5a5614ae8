/*
 * Plain settings object for one stitch line: thread size, style, depth, pattern and projection
 * options are stored exactly as set, with no range checks, and only EndSpace is computed from the
 * stored values.
 */
using System;

namespace Callavo
{
    public class Stitching
    {
        Double m_ThreadDiam = 0.25;
        Double m_CurvedRadius = 0.1;
        Double m_Depth;
        StitchingPattern m_pattern;
        bool m_holes;

        public double ProjectionMaxDistance { get; set; } = 2.0;

        public enum EStyle
        {
            Rounded,
            Curved,
            Chubby
        }

        public double     ThreadDiam { get { return m_ThreadDiam; } set { m_ThreadDiam = value; } }
        public EStyle         Style { get; set; }
        public bool   ProjectOnMesh { get; set; }
        public double    CurvedRadius { get { return m_CurvedRadius; } set { m_CurvedRadius = value; } }
        /// <summary>
        /// The end gap depends on Style. With the default values, Rounded gives 0.25 / 2 = 0.125,
        /// and Curved or Chubby give 0.1 + 0.25 = 0.35.
        /// </summary>
        public double        EndSpace { get 
            {
                switch (Style)
                {
                    case EStyle.Rounded: return ThreadDiam / 2.0;
                    case EStyle.Curved: return m_CurvedRadius + ThreadDiam;
                    case EStyle.Chubby: return m_CurvedRadius + ThreadDiam;
                }
                // Reached only when Style holds a value outside the three named members, such as
                // an integer cast to EStyle; the gap is then zero.
                return 0.0;
            }
        }
        public double           Depth { get { return m_Depth; } set { m_Depth = value; } }
        public bool             Holes { get { return m_holes; } set { m_holes = value; } }
        public StitchingPattern Pattern { get { return m_pattern; } set { m_pattern = value; } }
    }
}
