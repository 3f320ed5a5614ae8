/*
 * Holds a raster image as a library texture, loaded from a file or passed in as a bitmap, and
 * gives it a physical size that keeps the image's aspect ratio. SaveToFile writes the image as PNG
 * and renames the texture to match, and GetSquaredThumbNail cuts a square preview from it.
 */
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;
using System;
using System.Drawing.Imaging;
using System.IO;

namespace Callavo
{
  public class DigitalTexture: BaseDigitalTexture
  {
    private System.Drawing.Bitmap m_image;
    public System.Drawing.Bitmap Image { get => m_image; set => m_image = value; }

    public DigitalTexture(string name, System.Drawing.Bitmap bitmap) : base (name)
    {
      m_image = bitmap;
      SetDefaultSize();
    }

    public DigitalTexture (string filepath): base(Path.GetFileName(filepath))
    {
      System.Drawing.Bitmap image;
      // HDR and EXR files are first reduced to a displayable image. Any other file is opened
      // directly by System.Drawing.
      if (filepath.EndsWith(".hdr", StringComparison.OrdinalIgnoreCase) || filepath.EndsWith(".exr", StringComparison.OrdinalIgnoreCase))
      {
        using (var bmp = TextureUtils.ConvertHDRtoSimpleImage(filepath))
        {
          image = new System.Drawing.Bitmap(TextureUtils.ToSystemDrawing(bmp));
        }
      } 
      else
      {
        // A Bitmap opened from a file keeps that file locked until it is disposed, so the pixels
        // are copied into a new Bitmap and the file-bound one is released.
        using (var sysImage = new System.Drawing.Bitmap(filepath))
        {
          image = new System.Drawing.Bitmap(sysImage);
        }
      }
      m_image = image;
      SetDefaultSize();
    }

    /// <summary>
    /// Fills whichever of width and height is still -1 from the image's aspect ratio, rounded to
    /// two decimals. A 200×100 image with both unset gets width 30 and height 15; with only the
    /// width unset and height 20, it gets width 40.
    /// </summary>
    private void SetDefaultSize ()
    {
      if (m_width==-1 && m_height==-1)
      {
        m_width = 30;
        m_height = Math.Round((float)m_image.Height / (float)m_image.Width * m_width, 2);
      } 
      else if (m_width==-1)
      {
        m_width = Math.Round((float)m_image.Width / (float)m_image.Height * (float)m_height, 2);
      } 
      else if (m_height==-1)
      {
        m_height = Math.Round((float)m_image.Height / (float)m_image.Width * (float)m_width, 2);
      }
    }

    public override bool SaveToFile(string folder)
    {
      var filepath = GetCorrectNameAndFilepath(folder, out string cleanName);
      if (filepath == null)
        return false;
      filepath += ".png";
      // Name changes to the cleaned name plus .png, so a caller keying textures by name must
      // re-read Name after saving.
      m_name = cleanName + ".png";
      m_image.Save(filepath, System.Drawing.Imaging.ImageFormat.Png);
      return true;
    }

    public override System.Drawing.Bitmap GetSquaredThumbNail()
    {
      // The square side is the smaller image dimension, and the top-left square is copied: a
      // 300×200 image gives a 200×200 thumbnail of its left part.
      var maxDim = Math.Min(m_image.Width, m_image.Height);
      var destRect = new System.Drawing.Rectangle(0, 0, maxDim, maxDim);
      var destImage = new System.Drawing.Bitmap(maxDim, maxDim);

      using (var graphics = System.Drawing.Graphics.FromImage(destImage))
      {
        graphics.DrawImage(m_image, 0, 0, destRect, System.Drawing.GraphicsUnit.Pixel);
        return destImage;
      }
    }
  }
}
