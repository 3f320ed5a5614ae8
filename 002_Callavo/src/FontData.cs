/*
 * Mutable holder for a font name, height and bold and italic flags, defaulting to Arial at height
 * 1 with neither flag set. The copy constructor makes an independent instance; DrawContext uses it
 * to save and restore its font around a leader and to hold its own font apart from callers'
 * objects.
 */
namespace Callavo
{
    /// <summary>
    /// FontData - Font data
    /// </summary>
    public class FontData
    {
        public FontData() { }
        /// <summary>
        /// Copies the backing fields directly, so later changes to either instance do not affect
        /// the other.
        /// </summary>
        public FontData(FontData f)
        {
            m_FontHeight = f.m_FontHeight;
            m_FontName = f.m_FontName;
            m_FontBold = f.m_FontBold;
            m_FontItalic = f.m_FontItalic;

        }
        // Initializes a new instance of the FontData class.
        public FontData(string fontName, double fontHeight, bool fontBold = false, bool fontItalic = false)
        {
            m_FontHeight = fontHeight;
            m_FontName = fontName;
            m_FontBold = fontBold;
            m_FontItalic = fontItalic;
        }

        // Setter.
        public void SetFont(string name, double height, bool bold = false, bool italic = false)
        {
            // Replaces all four values at once; bold and italic reset to false unless they are
            // passed.
            m_FontName = name;
            m_FontHeight = height;
            m_FontBold = bold;
            m_FontItalic = italic;


        }
        #region members
        /// <summary>
        /// Defaults used by the parameterless constructor.
        /// </summary>
        private double m_FontHeight = 1.0;
        private string m_FontName = "Arial";
        private bool m_FontBold = false;
        private bool m_FontItalic = false;
        #endregion members

        #region getter/setter
        public double FontHeight
        {
            get
            {
                return m_FontHeight;
            }
            set
            {
                m_FontHeight = value;
            }
        }

        public string FontName
        {
            get
            {
                return m_FontName;
            }
            set
            {
                m_FontName = value;
            }
        }

        public bool FontBold
        {
            get
            {
                return m_FontBold;
            }
            set
            {
                m_FontBold = value;
            }
        }

        public bool FontItalic
        {
            get
            {
                return m_FontItalic;
            }
            set
            {
                m_FontItalic = value;
            }
        }
        #endregion getter/setter
    }
}
