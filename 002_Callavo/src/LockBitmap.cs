using Eto.Drawing;
using System;
using System.Runtime.InteropServices;

namespace Callavo
{
    /// <summary>
    /// Copies a locked Eto bitmap into a managed byte array for fast pixel edits. Changes are
    /// written back on UnlockBits or Dispose. LockBits must be called before any pixel access.
    /// </summary>
    public class LockBitmap : IDisposable
    {
        private readonly Eto.Drawing.Bitmap m_source = null;
        public byte[] Pixels { get; set; }

        public int Depth { get; private set;}

        public int Width { get; private set;}

        public int Height { get; private set;}  

        IntPtr m_iptr = IntPtr.Zero;

        BitmapData m_bitmapData = null;

        bool m_locked = false;

        public LockBitmap(Eto.Drawing.Bitmap source)
        {
            m_source = source;
        }

        /// <summary>
        /// Lock bitmap data
        /// </summary>
        public void LockBits()
        {
            Width = m_source.Width;
            Height = m_source.Height;

            int PixelCount = Width * Height;

            // Lock bitmap.
            m_bitmapData = m_source.Lock();

            Depth = m_bitmapData.BitsPerPixel;

            // Check if bpp (Bits Per Pixel) is 8, 24, or 32
            if (Depth != 8 && Depth != 24 && Depth != 32)
            {
                throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
            } 

            int rgbaPixelCount = Depth / 8;

            // The buffer holds ScanWidth*Height bytes, matching the ScanWidth-based indexing.
            Pixels = new byte[m_bitmapData.ScanWidth * Height];

            m_iptr = m_bitmapData.Data;

            Marshal.Copy(m_iptr,Pixels,0,Pixels.Length);
            m_locked = true;
        }

        /// <summary>
        /// Unlock bitmap data
        /// </summary>
        public void UnlockBits()
        {
            // Writes the edited buffer back into the locked memory before releasing the lock.
            // Calling this without LockBits throws because m_bitmapData is null.
            Marshal.Copy(Pixels, 0, m_iptr, Pixels.Length);
            m_bitmapData.Dispose();
            m_locked = false;
        }

        /// <summary>
        /// Get pixel from LockBitmap buffer
        /// </summary>
        public Eto.Drawing.Color GetPixel(int x, int y)
        {
            // Yellow is the fallback colour, though LockBits rejects every depth other than 8, 24
            // and 32.
            Eto.Drawing.Color clr = Eto.Drawing.Color.FromArgb(255, 255,255,0);
            int rgbaPixelCount = Depth / 8;

            // Rows are addressed by ScanWidth, the stride in bytes, not Width.
            int index = y * m_bitmapData.ScanWidth + x * rgbaPixelCount;

            if (index > Pixels.Length - rgbaPixelCount)
			{
                throw new IndexOutOfRangeException();
			}

			if (Depth == 32) //For 32 bpp get Red, Green, Blue and Alpha
            {

                // Bytes are laid out as B, G, R, A in memory.
                byte b = Pixels[index];
                byte g = Pixels[index + 1];
                byte r = Pixels[index + 2];
                byte a = Pixels[index + 3];
                clr = Eto.Drawing.Color.FromArgb(r,g, b, a);
            }

            if (Depth == 24) // For 24 bpp get Red, Green and Blue
            {
                byte b = Pixels[index];
                byte g = Pixels[index + 1];
                byte r = Pixels[index + 2];
                clr = Eto.Drawing.Color.FromArgb(r,g,b,255);
            }

            if (Depth == 8) // For 8 bpp get color value (Red, Green and Blue values are the same)
            {
                byte c = Pixels[index];
                clr = Eto.Drawing.Color.FromArgb(c,c,c,255);
            }

            return clr;
        }

        //	Set pixel color directly to bitmap buffer
        public void SetPixel(int x, int y, Eto.Drawing.Color color)
        {
            int rgbaPixelCount = Depth / 8;

            int index = y * m_bitmapData.ScanWidth + x * rgbaPixelCount;

            if (Depth == 32) //For 32 bpp set Red, Green, Blue and Alpha
            {
                Pixels[index] = Convert.ToByte(color.Bb);
                Pixels[index+1] = Convert.ToByte(color.Gb);
                Pixels[index+2] = Convert.ToByte(color.Rb);
                Pixels[index + 3] = Convert.ToByte(color.Ab);
                
            }
            if (Depth == 24) // For 24 bpp set Red, Green and Blue
            {
                Pixels[index] = Convert.ToByte(color.Bb);
                Pixels[index + 1] = Convert.ToByte(color.Gb);
                Pixels[index + 2] = Convert.ToByte(color.Rb);
            }
            if (Depth == 8) // For 8 bpp set color value (Red, Green and Blue values are the same)
            {
                // An 8 bpp pixel stores only the blue component.
                Pixels[index] = Convert.ToByte(color.Bb);
            }

        }

		/// <summary>
		/// Dispose unlocks and writes back, so a using block commits the edits.
		/// </summary>
		public void Dispose()
		{
			if (m_locked)
				UnlockBits();
		}
	}
}
