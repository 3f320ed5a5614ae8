using System.Collections.Generic;

namespace Callavo
{
    /// <summary>
    /// Defines a collection of colors associated with a block
    /// </summary>
    public class ColorGroup : Block, IEnumerable<ColorEntry>
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ColorGroup()
        {
            // Starts with an empty collection so enumeration works at once.
            Colors = new ColorEntryCollection();
        }

        /// <summary>
        /// Gets the color entries within the group
        /// </summary>
        public ColorEntryCollection Colors { get; set; }

        #region IEnumerable Members
        /// <summary>
        /// Gets the enumerator for the color entries within the group
        /// </summary>
        /// <returns></returns>
        public IEnumerator<ColorEntry> GetEnumerator()
        {
            // Enumerates the entries of Colors, so replacing Colors changes what is enumerated.
            return Colors.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
