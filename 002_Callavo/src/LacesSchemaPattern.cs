/*
 * Holds one named lacing pattern: its build delegate, the option passed to that delegate, an image
 * file name and a right-side priority flag. GetConstraintsSequence forwards the eyelet list and
 * the stored option to the delegate and returns its ordered list of (eyelet, position) pairs. When
 * no delegate was supplied, it returns null.
 */
using System;
using System.Collections.Generic;

namespace Callavo
{
    public class LacesSchemaPattern
    {
        public delegate List<Tuple<LacesConstraint, LacesConstraint.EPosition>> BuildFunction(List<LacesConstraint> eyelets, int option);

        private string m_name;
        private string m_imagefilename;
        /// <summary>
        /// Set at construction and passed unchanged on every build. Only the delegate interprets
        /// it.
        /// </summary>
        private int m_option;
        private BuildFunction m_schemaFunction;
        private bool m_forceRightSidePriority;

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public bool ForceRightSidePriority
        {
            get { return m_forceRightSidePriority; }
            set { m_forceRightSidePriority = value; }
        }


        public string PatternImageFilename => m_imagefilename;

        public LacesSchemaPattern(String name, BuildFunction buildFunction, int option, string imageFilename, bool  fp=false)
        {
            m_name = name;
            m_option = option;
            m_schemaFunction = buildFunction;
            m_imagefilename = imageFilename;
            m_forceRightSidePriority = fp;
        }

        //generated positions
        //list of eyelets constraint, eyelet constraint enum type
        public List<Tuple<LacesConstraint, LacesConstraint.EPosition>> GetConstraintsSequence(List<LacesConstraint> eyelets)
        {
            if (m_schemaFunction != null)
                return m_schemaFunction.Invoke(eyelets, m_option);

            // Callers get null rather than an empty list when the pattern has no builder.
            return null;
        }
    }
}
