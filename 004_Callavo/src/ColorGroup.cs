using System.Collections.Generic;

namespace Callavo
{

    /// <summary>
    /// Represents an CT_ColorGroup element.
    /// </summary>
    public class ColorGroup : Block, IEnumerable<ColorEntry>
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorGroup"/> class.
        /// </summary>
        public ColorGroup()
        {
            // Starts empty, so enumeration works before any colour is added.
            Colors = new ColorEntryCollection();
        }

        /// <summary>
        /// Gets or sets the colors defined by a <see cref="ColorGroup"/> instance.
        /// </summary>
        public ColorEntryCollection Colors { get; set; }

#region IEnumerable<ColorEntry> Implementation
        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.</returns>
        public IEnumerator<ColorEntry> GetEnumerator() => Colors.GetEnumerator();

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
#endregion
    }
}
