/*
 * Holds the shared state of a texture (name, physical width and height, black and white levels,
 * category) and reads the numeric values from letter-prefixed tokens in the name. The constructor
 * parses each value from a letter followed by a number. GetBasename cuts the name before the first
 * marker letter, and GetCorrectNameAndFilepath rebuilds a name from that basename plus the current
 * values, so a saved name parses back to the same values. CreateFromFile picks the concrete
 * subclass from the file extension, and subclasses supply saving and thumbnails.
 */
using System;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Callavo
{
  public abstract class BaseDigitalTexture
  {
    /// <summary>
    /// The name is kept as given, but matching runs on a copy with spaces removed, so "X 12.5"
    /// parses like "X12.5". Each field keeps its default when its token is missing, and the first
    /// match of each letter wins. Only the black level accepts a leading minus; e.g.
    /// "woodX120_Y80_B-0.5_W1" gives width 120, height 80, black -0.5 and white 1.
    /// </summary>
    public BaseDigitalTexture(string name)
    {
      m_name = name;

      name = name.Replace(" ", "");
      string patternWidth = @"X(\d+(\.\d+)?)";
      Match matchWidth = Regex.Match(name, patternWidth);
      if (matchWidth.Success)
      {
        // Invariant culture makes the dot the decimal separator whatever the system locale; the
        // same holds for the three parses below.
        this.m_width = double.Parse(matchWidth.Groups[1].Value, CultureInfo.InvariantCulture);
      }

      string patternHeight = @"Y(\d+(\.\d+)?)";
      Match matchHeight = Regex.Match(name, patternHeight);
      if (matchHeight.Success)
      {
        this.m_height = double.Parse(matchHeight.Groups[1].Value, CultureInfo.InvariantCulture);
      }

      string patternBlack = @"B(\-?\d+(\.\d+)?)";
      Match matchBlack = Regex.Match(name, patternBlack);
      if (matchBlack.Success)
      {
        this.m_black = double.Parse(matchBlack.Groups[1].Value, CultureInfo.InvariantCulture);
      }

      string patternWhite = @"W(\d+(\.\d+)?)";
      Match matchWhite = Regex.Match(name, patternWhite);
      if (matchWhite.Success)
      {
        this.m_white = double.Parse(matchWhite.Groups[1].Value, CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// Checks if a given file name it free or not, and if its not free, gives back a free name
    /// </summary>
    /// <param name="folder"></param>
    /// <returns>If null, the filename is already taken</returns>
    protected string GetCorrectNameAndFilepath(string folder, out string name)
    {
      // Builds basename + "X120.00_Y80.00_B-0.50_W1.00": two decimals, invariant culture, an
      // underscore before Y, B and W, and no extension. Parsing it with the constructor gives the
      // values back rounded to two decimals.
      var basename = this.GetBasename();
      name = basename
        + "X" + this.WidthInMM.ToString("F2", CultureInfo.InvariantCulture)
        + "_Y" + this.HeightInMM.ToString("F2", CultureInfo.InvariantCulture)
        + "_B" + this.Black.ToString("F2", CultureInfo.InvariantCulture)
        + "_W" + this.White.ToString("F2", CultureInfo.InvariantCulture);

      var filepath = Path.Combine(folder, name);

      // A null return means the path is taken; the out name is still set in that case.
      if (File.Exists(filepath))
        return null;
      return filepath;
    }

    protected string m_name;
    public string Name{ get { return m_name; } set { m_name = value; } }

    /// <summary>
    /// Stays -1 when the name has no X or Y token.
    /// </summary>
    protected double m_width = -1;
    protected double m_height = -1;
    protected double m_black = DigitalTexturesManager.InitialBlack;
    protected double m_white = DigitalTexturesManager.InitialWhite;
    protected string m_category = I18n.Tr("Default");

    public double WidthInMM { get { return m_width; } set { m_width = value; } }
    public double HeightInMM { get { return m_height; } set { m_height = value; } }
    public double Black { get { return m_black; } set { m_black = value; } }
    public double White { get { return m_white; } set { m_white = value; } }
    public string Category { get { return m_category; } set { m_category = value; } }

    /// <summary>
    /// Gets the basename wird a texture name that doesnt contain the WidthInMM, HeightInMM, etc nor the extension
    /// </summary>
    /// <returns></returns>
    public string GetBasename()
    {
      // Letters are tried in the fixed order X, Y, B, W rather than by position, and matching is
      // case-sensitive. The extension is stripped only when none of the four letters occurs.
      var idxWidth = m_name.IndexOf('X');
      if (idxWidth >= 0)
        return m_name.Substring(0, idxWidth);

      var idxHeight = m_name.IndexOf('Y');
      if (idxHeight >= 0)
        return m_name.Substring(0, idxHeight);

      var idxBlack = m_name.IndexOf('B');
      if (idxBlack >= 0)
        return m_name.Substring(0, idxBlack);

      var idxWhite = m_name.IndexOf('W');
      if (idxWhite >= 0)
        return m_name.Substring(0, idxWhite);

      return System.IO.Path.GetFileNameWithoutExtension(m_name);
    }

    public static BaseDigitalTexture CreateFromFile(string filename)
    {
      // The comparison ignores case, so ".JSON" also takes the vectorized path; every other
      // extension goes to DigitalTexture.
      var ext = System.IO.Path.GetExtension(filename);
      BaseDigitalTexture text;
      // Returns null for a file that cannot be read; the error text is discarded.
      if (string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase))
      {
        text = new VectorizedDigitalTexture(filename, out string error);
        if (!string.IsNullOrEmpty(error))
          return null;
      }
      else
      {
        // Only ArgumentException becomes null here; other exceptions reach the caller.
        try { text = new DigitalTexture(filename); }
        catch (ArgumentException) { return null; }
      }
      return text;
    }

    public abstract bool SaveToFile(string folder);
    public abstract Bitmap GetSquaredThumbNail();
  }


}
