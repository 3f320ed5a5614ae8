using System;
using System.Drawing;

namespace Callavo
{
    /// <summary>
    /// Defines a set of colors associated with a block
    /// </summary>
    public class ColorEntry : Block
    {

        /// <summary>
        /// Gets or sets the blue value.
        /// </summary>
        public int B { get; set; }

        /// <summary>
        /// Gets or sets the green value.
        /// </summary>
        public int G { get; set; }

        /// <summary>
        /// Gets or sets the red value.
        /// </summary>
        public int R { get; set; }

        /// <summary>
        /// The color type for this specific color entry
        /// </summary>
        public ColorType Type { get; set; }

        /// <summary>
        /// Convert a colorEntry to a color object.
        /// </summary>
        /// <returns></returns>
        public Color ToColor()
        {
            // Alpha is always 255; each channel must lie in 0-255 or FromArgb throws.
            return Color.FromArgb(R, G, B);
        }
    }
}
