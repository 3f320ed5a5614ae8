// Stand-in for Rhino's own Eto platform (Rhino can't be had here): bitmaps with real pixels, written from what the project calls.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Eto;
using Eto.Drawing;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;

namespace Rhino.UI
{
    /// <summary>
    /// Bitmap handler with real pixels: a pinned buffer laid out as GDI+ lays it out (BGR / BGRA rows, 4-byte
    /// aligned), read by System.Drawing (libgdiplus) to resize and save. libgdiplus draws into a copy of a bitmap
    /// made over outside memory, so drawing goes to a bitmap of its own whose pixels are then copied in.
    /// </summary>
    sealed class HeadlessBitmapHandler : Bitmap.IHandler, IDisposable
    {
        byte[] m_pixels;
        GCHandle m_pin;
        int m_width, m_height, m_stride;
        SDI.PixelFormat m_format = SDI.PixelFormat.Format32bppArgb;

        public string ID { get; set; }
        public Widget Widget { get; set; }
        /// <summary>
        /// Always IntPtr.Zero in this stub, whereas an Eto platform handler returns the native
        /// object behind the bitmap.
        /// </summary>
        public IntPtr NativeHandle => IntPtr.Zero;
        public void Initialize() { }
        public void HandleEvent(string id, bool defaultEvent) { }
        public void UnhandleEvent(string id) { }
        public Size Size => new Size(m_width, m_height);

        int BitsPerPixel => m_format == SDI.PixelFormat.Format24bppRgb ? 24 : 32;
        IntPtr Scan0 => m_pin.AddrOfPinnedObject();

        /// <summary>A System.Drawing bitmap over the same pixels, to read from.</summary>
        internal SD.Bitmap Wrap() => new SD.Bitmap(m_width, m_height, m_stride, m_format, Scan0);

        void Allocate(int width, int height, SDI.PixelFormat format)
        {
            Free();
            m_width = Math.Max(1, width);
            m_height = Math.Max(1, height);
            m_format = format;
            m_stride = (m_width * BitsPerPixel + 31) / 32 * 4;
            m_pixels = new byte[m_stride * m_height];
            m_pin = GCHandle.Alloc(m_pixels, GCHandleType.Pinned);
        }

        void Free()
        {
            if (m_pin.IsAllocated) m_pin.Free();
            m_pixels = null;
        }

        public void Dispose() { Free(); GC.SuppressFinalize(this); }
        ~HeadlessBitmapHandler() { if (m_pin.IsAllocated) m_pin.Free(); }

        public void Create(int width, int height, PixelFormat pixelFormat)
        {
            Allocate(width, height, pixelFormat == PixelFormat.Format24bppRgb ? SDI.PixelFormat.Format24bppRgb
                : pixelFormat == PixelFormat.Format32bppRgb ? SDI.PixelFormat.Format32bppRgb : SDI.PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// The graphics argument is ignored here, so the bitmap is always 32-bit with alpha. Eto
        /// instead uses the given graphics to pick a format suited to drawing on it.
        /// </summary>
        public void Create(int width, int height, Graphics graphics) => Allocate(width, height, SDI.PixelFormat.Format32bppArgb);

        public void Create(Image image, int width, int height, ImageInterpolation interpolation)
        {
            // Only an image from this handler is scaled. Any other image gives a blank bitmap of
            // the requested size, unlike Eto, which returns a resized copy of the source.
            if (!(image?.Handler is HeadlessBitmapHandler source))
            {
                Allocate(width, height, SDI.PixelFormat.Format32bppArgb);
                return;
            }
            using (var scaled = new SD.Bitmap(Math.Max(1, width), Math.Max(1, height), SDI.PixelFormat.Format32bppArgb))
            {
                using (var from = source.Wrap())
                using (var g = SD.Graphics.FromImage(scaled))
                {
                    g.CompositingMode = SD.Drawing2D.CompositingMode.SourceCopy;
                    g.PixelOffsetMode = SD.Drawing2D.PixelOffsetMode.Half;
                    g.InterpolationMode = interpolation == ImageInterpolation.None ? SD.Drawing2D.InterpolationMode.NearestNeighbor
                        : interpolation == ImageInterpolation.High ? SD.Drawing2D.InterpolationMode.HighQualityBicubic : SD.Drawing2D.InterpolationMode.Bilinear;
                    g.DrawImage(from, new SD.Rectangle(0, 0, scaled.Width, scaled.Height));
                }
                Load(scaled);
            }
        }

        public void Create(Stream stream)
        {
            using (var loaded = new SD.Bitmap(stream)) Load(loaded);
        }

        public void Create(string fileName)
        {
            using (var stream = File.OpenRead(fileName)) Create(stream);
        }

        /// <summary>Copies a System.Drawing image in: 24-bit stays 24-bit, opaque 32-bit stays opaque, the rest becomes 32-bit with alpha.</summary>
        internal void Load(SD.Image image)
        {
            var format = image.PixelFormat == SDI.PixelFormat.Format24bppRgb || image.PixelFormat == SDI.PixelFormat.Format32bppRgb
                ? image.PixelFormat : SDI.PixelFormat.Format32bppArgb;
            Allocate(image.Width, image.Height, format);
            var bitmap = image as SD.Bitmap ?? new SD.Bitmap(image);
            try
            {
                var data = bitmap.LockBits(new SD.Rectangle(0, 0, m_width, m_height), SDI.ImageLockMode.ReadOnly, format);
                try
                {
                    for (int y = 0; y < m_height; y++)
                        Marshal.Copy(data.Scan0 + y * data.Stride, m_pixels, y * m_stride, Math.Min(m_stride, Math.Abs(data.Stride)));
                }
                finally { bitmap.UnlockBits(data); }
            }
            finally { if (!ReferenceEquals(bitmap, image)) bitmap.Dispose(); }
        }

        public Bitmap Clone(Rectangle? rectangle)
        {
            var r = rectangle ?? new Rectangle(0, 0, m_width, m_height);
            var clone = new HeadlessBitmapHandler();
            clone.Allocate(r.Width, r.Height, m_format);
            var bytes = BitsPerPixel / 8;
            for (int y = 0; y < clone.m_height; y++)
                Buffer.BlockCopy(m_pixels, (r.Y + y) * m_stride + r.X * bytes, clone.m_pixels, y * clone.m_stride, clone.m_width * bytes);
            return new Bitmap(clone);
        }

        public Color GetPixel(int x, int y) => Read(Scan0, m_stride, BitsPerPixel, m_format != SDI.PixelFormat.Format32bppArgb, x, y);

        /// <summary>A copy of the pixels in a bitmap System.Drawing owns: libgdiplus misreads the end of a 24-bit bitmap over outside memory when it saves.</summary>
        SD.Bitmap Owned()
        {
            var bitmap = new SD.Bitmap(m_width, m_height, m_format);
            var data = bitmap.LockBits(new SD.Rectangle(0, 0, m_width, m_height), SDI.ImageLockMode.WriteOnly, m_format);
            for (int y = 0; y < m_height; y++) Marshal.Copy(m_pixels, y * m_stride, data.Scan0 + y * data.Stride, Math.Min(m_stride, data.Stride));
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public void Save(Stream stream, ImageFormat format)
        {
            using (var bitmap = Owned()) bitmap.Save(stream, Map(format));
        }

        public void Save(string fileName, ImageFormat format)
        {
            using (var bitmap = Owned()) bitmap.Save(fileName, Map(format));
        }

        public BitmapData Lock() => new HeadlessBitmapData((Image)Widget, Scan0, m_stride, BitsPerPixel, m_format != SDI.PixelFormat.Format32bppArgb);

        public void Unlock(BitmapData bitmapData) { }

        static SDI.ImageFormat Map(ImageFormat format)
        {
            switch (format)
            {
                case ImageFormat.Jpeg: return SDI.ImageFormat.Jpeg;
                case ImageFormat.Bitmap: return SDI.ImageFormat.Bmp;
                case ImageFormat.Tiff: return SDI.ImageFormat.Tiff;
                case ImageFormat.Gif: return SDI.ImageFormat.Gif;
                default: return SDI.ImageFormat.Png;
            }
        }

        internal static Color Read(IntPtr data, int stride, int bitsPerPixel, bool opaque, int x, int y)
        {
            var p = data + y * stride + x * (bitsPerPixel / 8);
            if (bitsPerPixel == 24) return Color.FromArgb(Marshal.ReadByte(p, 2), Marshal.ReadByte(p, 1), Marshal.ReadByte(p, 0), 255);
            var argb = Marshal.ReadInt32(p);
            return Color.FromArgb(opaque ? argb | unchecked((int)0xFF000000) : argb);
        }

        internal static void Write(IntPtr data, int stride, int bitsPerPixel, int x, int y, Color color)
        {
            var p = data + y * stride + x * (bitsPerPixel / 8);
            if (bitsPerPixel == 24)
            {
                Marshal.WriteByte(p, 0, (byte)color.Bb);
                Marshal.WriteByte(p, 1, (byte)color.Gb);
                Marshal.WriteByte(p, 2, (byte)color.Rb);
            }
            else Marshal.WriteInt32(p, color.ToArgb());
        }
    }

    /// <summary>A lock on a headless bitmap: the buffer itself, so locks may nest and need no copying back.</summary>
    sealed class HeadlessBitmapData : BitmapData
    {
        readonly bool m_opaque;

        public HeadlessBitmapData(Image image, IntPtr data, int scanWidth, int bitsPerPixel, bool opaque)
            : base(image, data, scanWidth, bitsPerPixel, null, false) { m_opaque = opaque; }

        public override Color GetPixel(int x, int y) => HeadlessBitmapHandler.Read(Data, ScanWidth, BitsPerPixel, m_opaque, x, y);
        public override void SetPixel(int x, int y, Color color) => HeadlessBitmapHandler.Write(Data, ScanWidth, BitsPerPixel, x, y, color);
        public override int TranslateArgbToData(int argb) => argb;
        public override int TranslateDataToArgb(int bitmapData) => m_opaque ? bitmapData | unchecked((int)0xFF000000) : bitmapData;
    }

    /// <summary>Icon frames hold an Eto bitmap.</summary>
    sealed class HeadlessIconFrameHandler : IconFrame.IHandler
    {
        public object Create(IconFrame frame, Bitmap bitmap) => bitmap;
        public object Create(IconFrame frame, Func<Stream> load) { using (var stream = load()) return new Bitmap(stream); }
        public object Create(IconFrame frame, Stream stream) => new Bitmap(stream);
        public Bitmap GetBitmap(IconFrame frame) => frame.ControlObject as Bitmap;
        public Size GetPixelSize(IconFrame frame) => (frame.ControlObject as Bitmap)?.Size ?? Size.Empty;
    }
}
