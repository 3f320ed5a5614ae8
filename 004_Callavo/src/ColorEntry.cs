using System.Drawing;

namespace Callavo
{

    /// <summary>
    /// One RGB colour entry, each channel stored as an int.
    /// </summary>
    public class ColorEntry : Block
    {

        public int  B { get; set; }

    
        public int  G { get; set; }

    
        public int  R { get; set; }

    
        public ColorType Type { get; set; }


        /// <summary>
        /// Converts the entry to a Color.
        /// </summary>
        /// <returns>Color</returns>
        public Color ToColor()
        {
            // Color.FromArgb throws when a channel is outside 0 to 255.
            return Color.FromArgb(R, G, B);
        }

    }
}
