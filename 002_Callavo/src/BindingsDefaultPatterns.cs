using System.Collections.Generic;
using Rhino.Geometry;

namespace Callavo
{
  public class BindingsDefaultPatterns
  {
    /// <summary>
    /// This name is translated, so its dictionary key depends on the UI language, unlike the fixed
    /// names below.
    /// </summary>
    public static readonly string DefaultPatternName = I18n.Tr("Round");

    /// <summary>
    /// A profile runs from its mesh border (x = -1) to the middle of the gap (x = 0); the builder
    /// scales x by half the gap and y by the depth. The second side is the first with y negated:
    /// the builder's frame on that side is turned the other way, so the two strips meet at the
    /// middle, and Draw's half-turn shows it as the mirror image. The stitch sits on the first
    /// side, a fifth of the way along its curve.
    /// </summary>
    public static Dictionary<string, BindingsPattern> CreateDefaultPatterns()
    {
      var patterns = new Dictionary<string, BindingsPattern>();
      Add(patterns, DefaultPatternName, -1, 0, -1, 0.55, -0.45, 1, 0, 1);
      Add(patterns, "Flat", -1, 0, -1, 0.3, -0.7, 0.3, 0, 0.3);
      Add(patterns, "Ridge", -1, 0, -0.5, 0.5, 0, 1);
      return patterns;
    }

    static void Add(Dictionary<string, BindingsPattern> patterns, string name, params double[] xy)
    {
      var pattern = new BindingsPattern() { Name = name, ControlPoints = new[] { new List<Point2d>(), new List<Point2d>() } };
      for (int i = 0; i < xy.Length; i += 2)
      {
        pattern.ControlPoints[0].Add(new Point2d(xy[i], xy[i + 1]));
        pattern.ControlPoints[1].Add(new Point2d(xy[i], -xy[i + 1]));
      }
      var stitch = pattern.GetCurve(0).PointAtNormalizedLength(0.2);
      pattern.StitchingLocation = new Point2d(stitch.X, stitch.Y);
      patterns[name] = pattern;
    }
  }
}
