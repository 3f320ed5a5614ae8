using Eto.Drawing;
using System;
using System.Runtime.InteropServices;

namespace GaltaLio
{
    /// <summary>
    /// A bitmap that can be fast accessed. To open the bitmap, call the LockBits method. To close it call the UnlockBits method.
    /// When finished we recommend calling the Dispose method, otherwise you could leave the image locked.
    /// Do not use the Bitmap class methods during the locking operation, for example calling GetPixel is disastrous in terms of performance.
    /// Even a simple resize can cause host operating system exceptions, so please ensure you unlock any LockBitmaps before performing
    /// other operations on them.
    /// </summary>
    public class LockBitmap : IDisposable
    {
        private readonly Bitmap m_source;
        private IntPtr m_iptr = IntPtr.Zero;
        private BitmapData m_bitmapData;
        private bool m_locked;

        public byte[] Pixels { get; set; }
        public int Depth { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public LockBitmap(Bitmap source)
        {
            m_source = source;
        }

        /// <summary>
        /// Lock bitmap data
        /// </summary>
        public void LockBits()
        {
            // Size is captured at lock time, and Pixels is sized from it.
            Width = m_source.Width;
            Height = m_source.Height;

            // Get width and height of bitmap
            int pixelCount = Width * Height;

            // Lock bitmap and return bitmap data
            m_bitmapData = m_source.Lock();

            Depth = m_bitmapData.BitsPerPixel;

            // Only whole-byte depths are handled, so channel offsets can be taken in bytes.
            if (Depth != 8 && Depth != 24 && Depth != 32)
            {
                throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
            }

            // Calculate bitmap sizes in bytes
            int depthInBytes = Depth / 8;

            // Create storage for pixel data
            Pixels = new byte[m_bitmapData.ScanWidth * Height];

            // Copy data from pointer to array
            m_iptr = m_bitmapData.Data;

            // Pixels is a copy, so edits reach the image only when UnlockBits copies the array
            // back.
            Marshal.Copy(m_iptr, Pixels, 0, Pixels.Length);
            m_locked = true;
        }

        /// <summary>
        /// Unlock bitmap data
        /// </summary>
        public void UnlockBits()
        {
            // Copy data from byte array to pointer
            Marshal.Copy(Pixels, 0, m_iptr, Pixels.Length);

            // Unlock bitmap data
            m_bitmapData.Dispose();
            m_locked = false;
        }

        /// <summary>
        /// Get the color of the specified pixel
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            Color clr = Color.FromArgb(255, 255, 255, 0);

            // Get color components count
            int depthInBytes = Depth / 8;

            // Get start index of the specified pixel
            int i = ((y * m_bitmapData.ScanWidth) + (x * depthInBytes));

            // This rejects a start index whose last channel byte would fall past the array. For
            // example, at 32 bpp with 400 bytes, i may be at most 396.
            if (i > Pixels.Length - depthInBytes)
            {
                throw new IndexOutOfRangeException();
            }

            // Bytes are stored in the order blue, green, red, then alpha.
            if (Depth == 32) // For 32 bpp get Red, Green, Blue and Alpha
            {
                byte b = Pixels[i];
                byte g = Pixels[i + 1];
                byte r = Pixels[i + 2];
                byte a = Pixels[i + 3]; // a
                clr = Color.FromArgb(r, g, b, a);
            }
            if (Depth == 24) 
            {
                byte b = Pixels[i];
                byte g = Pixels[i + 1];
                byte r = Pixels[i + 2];
                clr = Color.FromArgb(r, g, b, 255);
            }

            // An 8 bpp pixel is read back as a grey with equal red, green and blue.
            if (Depth == 8) // For 8 bpp get color value (Red, Green and Blue values are the same)
            {
                byte c = Pixels[i];
                clr = Color.FromArgb(c, c, c, 255);
            }
            return clr;
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Get color components count
            int depthInBytes = Depth / 8;

            // Get start index of the specified pixel
            int i = ((y * m_bitmapData.ScanWidth) + (x * depthInBytes));

            // The byte order matches GetPixel: blue, green, red, then alpha.
            if (Depth == 32) // For 32 bpp set Red, Green, Blue and Alpha
            {
                Pixels[i] = Convert.ToByte(color.Bb);
                Pixels[i + 1] = Convert.ToByte(color.Gb);
                Pixels[i + 2] = Convert.ToByte(color.Rb);
                Pixels[i + 3] = Convert.ToByte(color.Ab);
            }
            if (Depth == 24) 
            {
                Pixels[i] = Convert.ToByte(color.Bb);
                Pixels[i + 1] = Convert.ToByte(color.Gb);
                Pixels[i + 2] = Convert.ToByte(color.Rb);
            }
            if (Depth == 8) // For 8 bpp set color value (Red, Green and Blue values are the same)
            {
                // At 8 bpp only the blue channel is stored as the single grey byte.
                Pixels[i] = Convert.ToByte(color.Bb);
            }
        }

        /// <summary>
        /// Disposing writes Pixels back and releases the lock if the bitmap is still locked, and
        /// does nothing otherwise.
        /// </summary>
        public void Dispose()
        {
            if (m_locked)
            {
                UnlockBits();
            }
        }
    }
}
