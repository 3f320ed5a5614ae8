/*
 * Builds the built-in catalogue of thirteen stitching patterns, keyed by name: three dash patterns
 * given as signed length lists and ten shapes given as line segments over one repeat. Each shape
 * goes through StitchingPattern.CreateShape with a direction line, whose length becomes the repeat
 * length, and a stitch length used to resample the segments. StitchingManager falls back to the
 * returned dictionary whenever it holds no patterns.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Callavo
{
  public class StitchingDefaultPatterns
  {
    /// <summary>
    /// Passed through I18n.Tr, so the linear default's key depends on the current language, while
    /// the other names are fixed strings.
    /// </summary>
    public static readonly string DefaultPatternName = I18n.Tr("Linear");
    /// <summary>
    /// These fields are static but writable; the dictionary keys are taken from their values at the
    /// moment CreateDefaultPatterns runs.
    /// </summary>
    public static class DefaultPatternsNames
    {
      public static string Default = DefaultPatternName;
      public static string DashDot = "DashDot";
      public static string Dots = "Dots";
      public static string ZigZagSmall = "ZigZag 0.5";
      public static string ZigZagBig = "ZigZag 1";
      public static string Cross = "Cross stitch";
      public static string OrthoSmall = "Ortho 0.5";
      public static string OrthoBig = "Ortho 1";
      public static string Shape1 = "Shape1";
      public static string Shape2 = "Shape2";
      public static string Shape3 = "Shape3";
      public static string Shape4 = "Shape4";
      public static string Shape5 = "Shape5";
    }

    public static Dictionary<string, StitchingPattern> CreateDefaultPatterns()
    {
      // Positive values are drawn as stitches and negative ones as gaps; e.g. {3, -0.3} repeats a
      // 3-unit stitch and a 0.3 gap, a Length of 3.3. These patterns are built with an initializer
      // instead of CreateLinear, and their type stays Linear because it is the enum's default
      // value.
      var config0 = new double[] {3, -0.3};
      var config1 = new double[] {3, -0.25, 1.0, -0.25};
      var config2 = new double[] {0.65, -1.0};
      Dictionary<string, StitchingPattern> patterns = new Dictionary<string, StitchingPattern>();
      StitchingPattern pattern0 = new StitchingPattern() { Name = DefaultPatternsNames.Default, Data = new List<double>(config0) };
      StitchingPattern pattern1 = new StitchingPattern() { Name = DefaultPatternsNames.DashDot, Data = new List<double>(config1) };
      StitchingPattern pattern2 = new StitchingPattern() { Name = DefaultPatternsNames.Dots, Data = new List<double>(config2) };

      patterns[pattern0.Name] = pattern0;
      patterns[pattern1.Name] = pattern1;
      patterns[pattern2.Name] = pattern2;


      // ZigZag small
      var dir = new Line(Point3d.Origin, new Point3d(0.5, 0, 0));
      Curve[] curves = new Curve[]
      {
                new LineCurve(new Point2d(0, -0.5), new Point2d(0.25, 0.5)),
                new LineCurve(new Point2d(0.25, 0.5), new Point2d(0.5, -0.5)),
      };
      // The direction line's length 0.5 becomes the repeat, so the legs up from y -0.5 to 0.5 and
      // back down fill one repeat. Each leg is about 1.03 long, under the stitch length 2.0, so
      // CreateShape keeps it as a single straight segment.
      var pattern3 = StitchingPattern.CreateShape(dir, curves, 2.0);
      pattern3.Name = DefaultPatternsNames.ZigZagSmall;
      patterns[pattern3.Name] = pattern3;

      // ZigZag big
      dir = new Line(Point3d.Origin, new Point3d(1, 0, 0));
      curves = new Curve[]
      {
                new LineCurve(new Point2d(0, -1.0), new Point2d(0.5, 1.0)),
                new LineCurve(new Point2d(0.5, 1.0), new Point2d(1.0, -1.0)),
      };
      // Double the small zigzag: a repeat of 1 and legs about 2.06 long, under the stitch length
      // 4.0, so each stays one segment.
      var pattern4 = StitchingPattern.CreateShape(dir, curves, 4.0);
      pattern4.Name = DefaultPatternsNames.ZigZagBig;
      patterns[pattern4.Name] = pattern4;

      // Cross stitch
      dir = new Line(Point3d.Origin, new Point3d(0.5, 0, 0));
      curves = new Curve[]
      {
                new LineCurve(new Point2d(-0.25, -0.5), new Point2d(0.25, 0.5))
      };
      // The single slanted stroke starts at x -0.25, before the repeat's start, and ends halfway
      // along the 0.5 repeat.
      var pattern5 = StitchingPattern.CreateShape(dir, curves, 4.0);
      pattern5.Name = DefaultPatternsNames.Cross;
      patterns[pattern5.Name] = pattern5;

      // Ortho small
      dir = new Line(Point3d.Origin, new Point3d(0.5, 0, 0));
      curves = new Curve[]
      {
                new LineCurve(new Point2d(0, -0.5), new Point2d(0, 0.5))
      };
      var pattern6 = StitchingPattern.CreateShape(dir, curves, 4.0);
      pattern6.Name = DefaultPatternsNames.OrthoSmall;
      patterns[pattern6.Name] = pattern6;
      
      // Ortho big
      dir = new Line(Point3d.Origin, new Point3d(0.5, 0, 0));
      curves = new Curve[]
      {
                new LineCurve(new Point2d(0, -1.0), new Point2d(0, 1.0))
      };
      // Uses the same 0.5 repeat as the small ortho pattern; only the vertical stroke is twice as
      // tall, and at 2.0 it stays below the 4.0 stitch length as one segment.
      var pattern7 = StitchingPattern.CreateShape(dir, curves, 4.0);
      pattern7.Name = DefaultPatternsNames.OrthoBig;
      patterns[pattern7.Name] = pattern7;

      // Shape


      dir = new Line(Point3d.Origin, new Point3d(2.0, 0, 0));
      // Point3d endpoints with z 0 still pass the XY-plane check in CreateShape; the second
      // segment ends at x 3, past the 2-unit repeat.
      curves = new Curve[]
      {
                new LineCurve(Point3d.Origin, new Point3d(2, 1, 0)),
                new LineCurve(new Point3d(1, 0.5, 0), new Point3d(3.0, -0.5, 0)),
      };
      var shape1 = StitchingPattern.CreateShape(dir, curves, 4.0);
      shape1.Name = DefaultPatternsNames.Shape1;
      patterns[shape1.Name] = shape1;

      curves = new Curve[]
      {
                new LineCurve(Point3d.Origin, new Point3d(1.75, 0, 0)),
                new LineCurve(new Point3d(0.75, -0.5, 0), new Point3d(0.75, 0.5, 0)),
      };
      // With stitch length 2.0 both segments (1.75 and 1.0 long) are kept as single straight
      // stitches.
      var shape2 = StitchingPattern.CreateShape(dir, curves, 2.0);
      shape2.Name = DefaultPatternsNames.Shape2;
      patterns[shape2.Name] = shape2;

      curves = new Curve[]
      {
                new LineCurve(new Point2d(0, 0.5), new Point2d(2.0, -0.5)),
                new LineCurve(new Point2d(0, -0.5), new Point2d(2.0, 0.5)),
      };

      // Two crossing diagonals about 2.24 long, below the stitch length 3.0, so neither is
      // resampled.
      var shape3 = StitchingPattern.CreateShape(dir, curves, 3.0);
      shape3.Name = DefaultPatternsNames.Shape3;
      patterns[shape3.Name] = shape3;

      curves = new Curve[]
      {
                new LineCurve(new Point2d(0, -0.5), new Point2d(0, 0.5)),
                new LineCurve(new Point2d(0, 0.5), new Point2d(1, -0.5)),
      };

      // new Line(0,0,0,1,0,0) runs one unit along X from the origin, so this shape alone repeats
      // every 1.
      var shape4 = StitchingPattern.CreateShape(new Line(0,0,0,1,0,0), curves, 3.0);
      shape4.Name = DefaultPatternsNames.Shape4;
      patterns[shape4.Name] = shape4;
      
      curves = new Curve[]
      {
                new LineCurve(new Point2d(0, -0.5), new Point2d(0, 0.5)),
                new LineCurve(new Point2d(0.5, -0.5), new Point2d(0.5, 0.75)),
                new LineCurve(new Point2d(1, -0.5), new Point2d(1, 1)),
                new LineCurve(new Point2d(1.5, -0.5), new Point2d(1.5, 0.75)),
      };

      // Four vertical strokes at x 0, 0.5, 1 and 1.5 with heights 1, 1.25, 1.5 and 1.25, all
      // inside the 2-unit repeat.
      var shape5 = StitchingPattern.CreateShape(dir, curves, 3.0);
      shape5.Name = DefaultPatternsNames.Shape5;
      patterns[shape5.Name] = shape5;

      return patterns;
    }

  }
}
