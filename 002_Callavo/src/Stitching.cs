/*
 * Holds the settings for one line of stitching: thread diameter, style, depth, holes, pattern, and
 * whether and how far it is projected onto a mesh. Each property reads and writes a plain value,
 * except EndSpace, which is worked out from Style and the other sizes.
 */
namespace Callavo
{
    public class Stitching
    {
        public enum EStyle
        {
            Rounded,
            Curved,
            Chubby
        }

        public double ThreadDiam
        {
            get => m_ThreadDiam;
            set => m_ThreadDiam = value;
        }

        public EStyle Style { get; set; }
        public bool ProjectOnMesh { get; set; }
        public double CurvedRadius
        {
            get => m_CurvedRadius;
            set => m_CurvedRadius = value;
        }

        public double ProjectionMaxDistance { get; set; } = 2.0;

        /// <summary>
        /// Rounded gives half the thread diameter, so the default 0.25 yields 0.125. Curved and
        /// Chubby give CurvedRadius plus ThreadDiam, so the defaults yield 0.1 + 0.25 = 0.35.
        /// </summary>
        public double EndSpace
        {
            get
            {
                switch (Style)
                {
                    case EStyle.Rounded:
                        return ThreadDiam / 2.0;
                    case EStyle.Curved:
                    case EStyle.Chubby:
                        return CurvedRadius + ThreadDiam;
                }

                // Reached only for a Style value outside the three named members.
                return 0;
            }
        }

        public double Depth
        {
            get => m_Depth;
            set => m_Depth = value;
        }

        public bool Holes
        {
            get => m_holes;
            set => m_holes = value;
        }

        public StitchingPattern Pattern
        {
            get => m_pattern;
            set => m_pattern = value;
        }
        
        double m_ThreadDiam = 0.25;
        double m_Depth = 0;
        double m_CurvedRadius = 0.1;
        /// <summary>
        /// Stays null until a pattern is assigned.
        /// </summary>
        StitchingPattern m_pattern;
        bool m_holes;
    }
}
