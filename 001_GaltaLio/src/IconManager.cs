/*
 * Hands out 16 by 16 colour swatch images for a colour and shape pair. Each image is drawn on its
 * first request and cached in a static two-level dictionary, keyed first by colour and then by
 * shape. AcquireColorIcon is the entry point and CreateImage does the drawing, so repeated
 * requests for the same pair return the same Image instance.
 */
using Eto.Drawing;
using System.Collections.Generic;

namespace GaltaLio
{
    public class IconManager
    {
        /// <summary>
        /// An inner entry is added only after its image has been drawn, so a key that is present
        /// always maps to a finished image.
        /// </summary>
        private static Dictionary<Color, Dictionary<ShapeType, Image>> m_colorIcons =
            new Dictionary<Color, Dictionary<ShapeType, Image>>();

        public enum ShapeType
        {
            Rect,
            Diamond
        }

        /// <summary>
        /// The returned image is shared with every later caller that asks for the same colour and
        /// shape, so callers should neither dispose it nor draw on it.
        /// </summary>
        public static Image AcquireColorIcon(Color color, ShapeType shape)
        {
            Image image;
            if (m_colorIcons.ContainsKey(color))
            {
                if (m_colorIcons[color].ContainsKey(shape))
                {
                    return m_colorIcons[color][shape];
                }
                else
                {
                    image = CreateImage(shape, color);
                    m_colorIcons[color].Add(shape, image);
                    return image;
                }
            }
            else
            {
                var image2 = CreateImage(shape, color);
                var dict = new Dictionary<ShapeType, Image>();
                dict.Add(shape, image2);
                m_colorIcons.Add(color, dict);
                return image2;
            }
        }


        static private Image CreateImage(ShapeType shape, Color color)
        {
            var bmp = new Bitmap(16, 16, PixelFormat.Format32bppRgba);

            using (var g = new Graphics(bmp))
            {
                switch (shape)
                {
                    case ShapeType.Diamond:
                        // With antialiasing off and a transparent background, only the diamond
                        // shows, with a crisp black outline. Its corners sit at the edge midpoints
                        // of the 0..15 square: (7.5,0), (15,7.5), (7.5,15) and (0,7.5).
                        g.AntiAlias = false;
                        g.Clear(Colors.Transparent);
                        var points = new[] {
                            new PointF(15 / 2f, 0),
                            new PointF(15, 15 / 2f),
                            new PointF(15 / 2f, 15),
                            new PointF(0, 15 / 2f)
                        };

                        g.FillPolygon(color, points);
                        g.DrawPolygon(Colors.Black, points);

                        break;
                    case ShapeType.Rect:
                        // The whole bitmap is filled with the colour, and the black border then
                        // traces the outermost pixel rows and columns.
                        g.Clear(color);
                        var points2 = new[] {
                            new PointF(0, 0),
                            new PointF(15, 0),
                            new PointF(15, 15),
                            new PointF(0, 15)
                        };

                        g.DrawPolygon(Colors.Black, points2);

                        break;
                }

            }
            return bmp;
        }
    }
}
