/*
 * Converts colours between RGB and the CMYK, CIE XYZ, CIE L*a*b*, HSV and 0–1 float forms, and
 * picks black or white text for an Eto background. The LAB functions go through the XYZ ones, and
 * XYZ values use a 0–100 scale on both sides, with white near Y = 100. HSV output goes through
 * FromFloats. BlendColors mixes two colours or builds a fixed red-to-blue ramp. Every method is
 * static and keeps no state.
 */
using System;
using Eto;
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;

namespace Callavo
{
    public static class ColorUtils
    {
        #region Converison Functions

        #region CMYK
        public static System.Drawing.Color FromCMYK(float cyan,float magenta,float yellow,float black)
        {
            // Each channel is 255 scaled down by its ink and then by black. For cyan 0, magenta 1,
            // yellow 1, black 0.5, red is 255 × 1 × 0.5 = 127.5, which Convert.ToInt32 rounds to
            // the even 128; green and blue are 0.
            int red = Convert.ToInt32((255 * (1 - cyan)) * (1 - black));
            int green = Convert.ToInt32((255 * (1 - magenta)) * (1 - black));
            int blue = Convert.ToInt32((255 * (1 - yellow)) * (1 - black));

            return System.Drawing.Color.FromArgb(red,green,blue);
        }

        public static float[] ToCMYK(System.Drawing.Color color)
        {
            float cyan, magenta, yellow, black;

            // see https://www.rapidtables.com/convert/color/rgb-to-cmyk.html for actual implementation
            float r_ = color.R / 255.0f;
            float g_ = color.G / 255.0f;
            float b_ = color.B / 255.0f;

            // Black is one minus the brightest channel. For (255, 128, 0), black = 0, so cyan = 0,
            // magenta ≈ 0.498 and yellow = 1.
            black = 1 - Math.Max(r_,Math.Max(g_,b_));

            cyan = (1 - r_ - black) / (1 - black);
            magenta = (1 - g_ - black) / (1 - black);
            yellow = (1 - b_ - black) / (1 - black);

            float[] cmyk = new float[4] { cyan, magenta, yellow, black };
            return cmyk;
        }
#endregion
#region XYZ

        public static System.Drawing.Color FromXYZ(float x_, float y_, float z_)
        {
            double R, G, B;

            // Inputs are on the 0–100 scale that ToXYZ returns, so they are brought back to 0–1
            // before the matrix.
            double x = x_ / 100.0;
            double y = y_ / 100.0;
            double z = z_ / 100.0;

            // see https://www.easyrgb.com/en/math.php
            R = x * 3.2404542 + y * -1.5371385 + z * -0.4985314;
            G = x * -0.9692660 + y * 1.8760108 + z * 0.0415560;
            B = x * 0.0556434 + y * -0.2040259 + z * 1.0572252;
            // Gamma-encodes each linear channel: above 0.0031308 it takes the 1/2.4 power curve,
            // below that a straight 12.92 slope, and the result is scaled to 0–255.
            R = ((R) > 0.0031308 ? 1.055 * Math.Pow((R), (1 / 2.4)) - 0.055 : 12.92 * (R)) * 255;
            G = ((G) > 0.0031308 ? 1.055 * Math.Pow((G), (1 / 2.4)) - 0.055 : 12.92 * (G)) * 255;
            B = ((B) > 0.0031308 ? 1.055 * Math.Pow((B), (1 / 2.4)) - 0.055 : 12.92 * (B)) * 255;

            return System.Drawing.Color.FromArgb(Convert.ToInt32(R), Convert.ToInt32(G), Convert.ToInt32(B));
        }

        /// <summary>
        /// Convert to XYZ color space, with RHINO CIE units (i.e. x=[0,100], y=[0,100], z=[0,100]
        /// </summary>
        public static Vector3d ToXYZ(System.Drawing.Color color)
        {
            double X, Y, Z;

            double r_ = color.R / 255.0;
            double g_ = color.G / 255.0;
            double b_ = color.B / 255.0;

            // Inverse of the curve in FromXYZ: linearises each channel, then scales it to 0–100,
            // so pure white gives Y ≈ 100.
            r_ = (r_ > 0.04045 ? Math.Pow((r_ + 0.055) / 1.055, 2.4) : r_ / 12.92) * 100.0;
            g_ = (g_ > 0.04045 ? Math.Pow((g_ + 0.055) / 1.055, 2.4) : g_ / 12.92) * 100.0;
            b_ = (b_ > 0.04045 ? Math.Pow((b_ + 0.055) / 1.055, 2.4) : b_ / 12.92) * 100.0;

            // see https://www.easyrgb.com/en/math.php
            X = r_ * 0.4124564 + g_ * 0.3575761 + b_ * 0.1804375;
            Y = r_ * 0.2126729 + g_ * 0.7151522 + b_ * 0.0721750;
            Z = r_ * 0.0193339 + g_ * 0.1191920 + b_ * 0.9503041;

            return new Vector3d(X, Y, Z);
        }

#endregion XYZ
#region LAB

        public static System.Drawing.Color FromLAB(float l, float a, float b)
        {
            double fx, fy, fz, xr, yr, zr;

            // Undoes ToLAB. For L = 100, a = 0, b = 0, all three f values are 1 and cube to 1.
            // That gives X = 95.047, Y = 100, Z = 108.883, which FromXYZ turns into white.
            fy = (l + 16.0) / 116.0;
            fx = a / 500.0 + fy;
            fz = fy - b / 200.0;

            xr = fx * fx * fx;
            yr = fy * fy * fy;
            zr = fz * fz * fz;

            // Ratios at or below 0.008856 come from the linear segment rather than the cube,
            // mirroring the branch in ToLAB. Each ratio is then scaled by the same white point
            // that ToLAB divides by.
            fx = (xr > 0.008856 ? xr : (fx - 16.0 / 116.0) / 7.787) * 95.047;
            fy = (yr > 0.008856 ? yr : (fy - 16.0 / 116.0) / 7.787) * 100.0;
            fz = (zr > 0.008856 ? zr : (fz - 16.0 / 116.0) / 7.787) * 108.883;

            return FromXYZ((float)fx, (float)fy, (float)fz);
        }

        public static Vector3d ToLAB(System.Drawing.Color color)
        {
            double fx, fy, fz;
            Vector3d xyz = ToXYZ(color);
            double xr = xyz.X / 95.047;
            double yr = xyz.Y / 100.0;
            double zr = xyz.Z / 108.883;

            // Above the 0.008856 threshold the ratio goes through MathUtils.Cbrt; below it, the
            // linear segment 7.787·r + 16/116 is used instead.
            fx = xr > 0.008856 ? MathUtils.Cbrt(xr) : 7.787 * xr + 16.0 / 116.0;
            fy = yr > 0.008856 ? MathUtils.Cbrt(yr) : 7.787 * yr + 16.0 / 116.0;
            fz = zr > 0.008856 ? MathUtils.Cbrt(zr) : 7.787 * zr + 16.0 / 116.0;

            double l = (116.0 * fy) - 16.0;
            double a = 500 * (fx - fy);
            double b = 200 * (fy - fz);

            return new Vector3d(l, a, b);
        }

#endregion LAB

#region Floating Point Colors

        public static System.Drawing.Color FromFloats(float r, float g, float b, float a)
        {
            // FromArgb takes alpha first, so a moves to the front. For (1, 0.5, 0, 1), green is
            // 127.5, which rounds to 128, and alpha is 255.
            return System.Drawing.Color.FromArgb(Convert.ToInt32(a * 255),Convert.ToInt32(r * 255),Convert.ToInt32(g * 255),Convert.ToInt32(b * 255));
        }

#endregion
#region Etoファクトリアルな戻り値
        public static Eto.Drawing.Color GetForeColorFromBack(Eto.Drawing.Color c)
        {
            // Weighted brightness of the byte channels, truncated to an int. Pure blue gives
            // √(255² × 0.068) ≈ 66, which is at most 130, so text is white. Yellow gives ≈ 246, so
            // text is black.
            int D = (int)System.Math.Sqrt(c.Rb*c.Rb*0.241+c.Gb*c.Gb*0.691+c.Bb*c.Bb*0.068);
            if (D <= 130)
            {
                return Eto.Drawing.Colors.White;
            }
            return Eto.Drawing.Colors.Black;
        }
#endregion

#region HSV
public static System.Drawing.Color FromHsv(double h, double s, double v, double alpha = 1d)
   {
     double r = 0; double g = 0; double b = 0;

     // With zero saturation the colour is a grey of value v, whatever the hue.
     if (s == 0)
     {
        r = v;
        g = v;
        b = v;
     }
     else
     {
        // The hue is in degrees. 360 is treated as 0, and other hues become sixths of the circle.
        // For h = 90, h becomes 1.5, giving sector 1 and f = 0.5, so r = v(1 − 0.5s), g = v and b
        // = p.
        if (h == 360) { h = 0; } else { h = h / 60; }

        int sector = (int)Math.Truncate(h);
        double f = h - sector;

        double p = v * (1.0 - s);
        double q = v * (1.0 - (s * f));
        double t = v * (1.0 - (s * (1.0 - f)));

        switch (sector)
        {
             case 0: r = v; g = t; b = p; break;
             case 1: r = q; g = v; b = p; break;
             case 2: r = p; g = v; b = t; break;
             case 3: r = p; g = q; b = v; break;
             case 4: r = t; g = p; b = v; break;
             // Catches sector 5, the 300–360° range.
             default: r = v; g = p; b = q; break;
        }
     }

     // Each channel passes through MathUtils.Clamp with bounds 0 and 1 before FromFloats scales it
     // to bytes.
     r = MathUtils.Clamp(0,1,r);
     g = MathUtils.Clamp(0,1,g);
     b = MathUtils.Clamp(0,1,b);

     return FromFloats((float)r,(float)g,(float)b,(float)alpha);
   }
#endregion

#endregion Conversion Functions

public static System.Drawing.Color BlendColors(double amount, bool simpleRamp, bool transparency, System.Drawing.Color fst,System.Drawing.Color snd)
{
    if (simpleRamp == true)
    {
        // The simple ramp blends each channel of fst toward snd by amount. Alpha follows amount
        // only when transparency is set; otherwise it stays opaque.
        double alpha = transparency ? amount * 255 : 255;
        return System.Drawing.Color.FromArgb(
            MathUtils.Clamp(0,255,Convert.ToInt32(alpha)),
            MathUtils.Clamp(0,255,MathUtils.Lerp(fst.R,snd.R,amount)),
            MathUtils.Clamp(0,255,MathUtils.Lerp(fst.G,snd.G,amount)),
            MathUtils.Clamp(0,255,MathUtils.Lerp(fst.B,snd.B,amount))
            );
    }
    else
    {
        // Here fst and snd are ignored. Alpha is amount × 255, red goes through MathUtils.Lerp
        // from 255 toward 0, blue from 0 toward 255, and green stays 0; at amount 0.5 alpha is
        // 127.5, which rounds to 128.
        double amt = amount * 255;
        return System.Drawing.Color.FromArgb(
            MathUtils.Clamp(0, 255, Convert.ToInt32(amt)),
            MathUtils.Clamp(0, 255, MathUtils.Lerp((byte)255, (byte)0, amount)),
            0,
            MathUtils.Clamp(0, 255, MathUtils.Lerp((byte)0, (byte)255, amount)));
    }
}
}
}
