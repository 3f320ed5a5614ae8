/*
 * Defines named color patterns for mold angle analysis and turns a pattern into a texture strip
 * 180 pixels wide and 1 pixel high. MoldAnglesConduit saves that strip and maps each normal's
 * angle to the mold direction onto it. Its BuildMaterialSet pairs each breakpoint after the first
 * with that breakpoint's color.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Rhino.UI;

namespace GaltaLio
{
    public class MoldAngleAnalysisPattern
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// Ascending breakpoints in degrees from 0 to 180. Each entry after the first closes the
        /// band that takes its color, so the first entry's color is only seen when it is the sole
        /// entry.
        /// </summary>
        public List<Tuple<double, Color>> AngleRanges { get; set; } = new List<Tuple<double, Color>>();

        public MoldAngleAnalysisPattern()
        { }

        public static List<MoldAngleAnalysisPattern> GetDefaultPatterns()
        {
            var pattern_list = new List<MoldAngleAnalysisPattern>();

            var default_pattern = new MoldAngleAnalysisPattern();
            default_pattern.Name = Callavo.I18n.Tr("Default");
            default_pattern.AngleRanges.Add(new Tuple<double, Color>(0, Color.YellowGreen));
            default_pattern.AngleRanges.Add(new Tuple<double, Color>(30, Color.YellowGreen));
            // With AngleTolerance at 1, the red band covers angles just above 89 up to 91 degrees.
            default_pattern.AngleRanges.Add(new Tuple<double, Color>(90 - MoldAnglesConduit.AngleTolerance, Color.Orange));
            default_pattern.AngleRanges.Add(new Tuple<double, Color>(90 + MoldAnglesConduit.AngleTolerance, Color.Red));
            default_pattern.AngleRanges.Add(new Tuple<double, Color>(150, Color.PeachPuff));
            default_pattern.AngleRanges.Add(new Tuple<double, Color>(180, Color.Cyan));
            pattern_list.Add(default_pattern);

            var temperature_pattern = new MoldAngleAnalysisPattern();
            temperature_pattern.Name = Callavo.I18n.Tr("Temperature");
            temperature_pattern.AngleRanges.Add(new Tuple<double, Color>(0, Color.FromArgb(255, 0, 0)));
            temperature_pattern.AngleRanges.Add(new Tuple<double, Color>(30, Color.FromArgb(255, 0, 0)));
            temperature_pattern.AngleRanges.Add(new Tuple<double, Color>(60, Color.FromArgb(255, 204, 0)));
            temperature_pattern.AngleRanges.Add(new Tuple<double, Color>(90, Color.FromArgb(102, 255, 0)));
            temperature_pattern.AngleRanges.Add(new Tuple<double, Color>(120, Color.FromArgb(0, 255, 102)));
            temperature_pattern.AngleRanges.Add(new Tuple<double, Color>(150, Color.FromArgb(0, 204, 255)));
            temperature_pattern.AngleRanges.Add(new Tuple<double, Color>(180, Color.FromArgb(0, 0, 255)));
            pattern_list.Add(temperature_pattern);

            var zebra_pattern = new MoldAngleAnalysisPattern();
            zebra_pattern.Name = Callavo.I18n.Tr("Zebra");
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(0, Color.FromArgb(191, 0, 0)));
            // Wide colored bands are separated by white bands 2 × AngleTolerance wide around 45,
            // 90 and 135, plus a white band over the last AngleTolerance degrees before 180.
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(MoldAnglesConduit.AngleTolerance, Color.FromArgb(191, 0, 0)));
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(45 - MoldAnglesConduit.AngleTolerance, Color.FromArgb(153, 191, 0)));
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(45 + MoldAnglesConduit.AngleTolerance, Color.White));
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(90 - MoldAnglesConduit.AngleTolerance, Color.FromArgb(0, 191, 77)));
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(90 + MoldAnglesConduit.AngleTolerance, Color.White));
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(135 - MoldAnglesConduit.AngleTolerance, Color.FromArgb(0, 77, 191)));
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(135 + MoldAnglesConduit.AngleTolerance, Color.White));
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(180 - MoldAnglesConduit.AngleTolerance, Color.FromArgb(153, 0, 191)));
            zebra_pattern.AngleRanges.Add(new Tuple<double, Color>(180, Color.White));
            pattern_list.Add(zebra_pattern);

            var onlysplit_pattern = new MoldAngleAnalysisPattern();
            onlysplit_pattern.Name = Callavo.I18n.Tr("Split");
            onlysplit_pattern.AngleRanges.Add(new Tuple<double, Color>(0, Color.YellowGreen));
            onlysplit_pattern.AngleRanges.Add(new Tuple<double, Color>(90 - MoldAnglesConduit.AngleTolerance, Color.YellowGreen));
            onlysplit_pattern.AngleRanges.Add(new Tuple<double, Color>(90 + MoldAnglesConduit.AngleTolerance, Color.Red));
            onlysplit_pattern.AngleRanges.Add(new Tuple<double, Color>(180, Color.Cyan));
            pattern_list.Add(onlysplit_pattern);
            
            return pattern_list;
        }

        public Eto.Drawing.Bitmap GetTexture()
        {
            var bitmap = new Eto.Drawing.Bitmap(180, 1, Eto.Drawing.PixelFormat.Format24bppRgb);
            // i points at the breakpoint that closes the current band. The list needs at least one
            // entry.
            int i = 1;
            for (int x = 0; x < 180; ++x)
            {
                Color color = AngleRanges[i - 1].Item2;
                if (i < AngleRanges.Count)
                {
                    var angle = AngleRanges[i].Item1;
                    color = AngleRanges[i].Item2;
                    // The breakpoint pixel itself keeps the closing band's color before i moves
                    // on. In the default pattern, pixels 0 to 30 are YellowGreen, 31 to 89 Orange,
                    // 90 and 91 Red, 92 to 150 PeachPuff and 151 to 179 Cyan.
                    if (x >= angle)
                    {
                        i++;
                    }
                }

                bitmap.SetPixel(x, 0, color.ToEto());
            }

            return bitmap;
        }
    }
}
