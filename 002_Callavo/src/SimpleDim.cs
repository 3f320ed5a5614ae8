/*
 * Draws a dimension from primitives: a dimension line, arrowheads drawn by SimpleArrow, and one or
 * more text labels. Shared static settings control number format, font, arrow size and type, value
 * scaling and label position. Draw first finds the two dimension-line endpoints in input
 * coordinates according to the alignment. It then draws through the DrawContext, which applies its
 * transform, and takes the text angle from the transformed endpoints.
 */
using System;
using System.Linq;
using AutoMesh;
using Rhino;
using Rhino.Geometry;

namespace Callavo
{
    /// <summary>
    /// Helper class to have simple dimensions inserted into a 2D plot
    /// </summary>
    internal class SimpleDim
    {
		/// <summary>
		/// Format for the measured value; "{0:0}" rounds it to a whole number.
		/// </summary>
		public static string m_FormatString = "{0:0}";
		public static string m_FontName = "Arial";
		public  static int m_FixedSize = 12;
		public static SimpleArrow.ETypeArrow m_ExtensType= SimpleArrow.ETypeArrow.STANDARD ;
        public static TextJustification  m_Position = TextJustification.BottomCenter ;
        /// <summary>
        /// When nonzero, replaces strFactor as the multiplier on the displayed length.
        /// </summary>
        public static double m_DimScale = 0.0;
		public static int m_NumDigit = -1;

		/// <summary>
		/// Chooses whether the measured length is the X span, the Y span or the true distance.
		/// </summary>
		internal enum EAlignFlag
        {
            AF_HORIZ = 1,   // horizontal
			AF_VERT = 2,    // vertical
			AF_ALIGN = 4  // aligned


        };
		/// <summary>
		/// Draws the SimpleDimension into the DrawContext
		/// </summary>
		/// <param name="dc">DrawContext to draw into</param>        
		/// <param name="p1">Dimensioned from</param>
		/// <param name="p2">Dimensioned to</param>
		/// <param name="pthrough">Reference handles </param>
		/// <param name="offset">User defined offset </param>
		public static void Draw(DrawContext dc, Point2d p1, Point2d p2, Point2d pthrough, double offset=0.0, double dim=0.0, EAlignFlag alignFlag=EAlignFlag.AF_HORIZ, string strQuote="", string strFormat="", double strFactor=1.0 )
        {
            // Zero dim means the shared m_FixedSize is used as the arrow and text size.
            double dim_used = (dim != 0.0) ? dim : m_FixedSize;
			Point2d p10 = Point2d.Origin;
			Point2d p11 = Point2d.Origin;
            Vector2d dvec = p2 - p1;
			Vector2d udvec = dvec;
            udvec.Unitize();

			switch (alignFlag)
			{
			case EAlignFlag.AF_HORIZ:
				{
					// Horizontal dimension. Example: p1 (0,0), p2 (10,3) and pthrough (5,8) give a
					// line from (0,8) to (10,8) and a length of 10.
					dvec = new Vector2d(Math.Abs(dvec.X), 0.0);
					p10.X = Math.Min(p1.X, p2.X);
					p11.X = Math.Max(p1.X, p2.X);
					p11.Y = p10.Y = pthrough.Y;
				}
				break;
			case EAlignFlag.AF_VERT:
				{
					dvec = new Vector2d(0.0, Math.Abs(dvec.Y));
					p10.Y = Math.Min(p1.Y, p2.Y);
					p11.Y = Math.Max(p1.Y, p2.Y);
					p11.X = p10.X = pthrough.X;
				}
				break;
			case EAlignFlag.AF_ALIGN:
			default:
				{
					// pvec is the left-hand perpendicular of the measured direction.
					Vector2d pvec = new Vector2d(-udvec.Y, udvec.X);
					Line reference = new Line(AM_Util.To3d(p1),AM_Util.To3d(dvec));
					// With no offset given, the offset is the distance of pthrough from the
					// reference line, made negative when pthrough lies on the right of pvec.
					if (offset == 0)
					{
						offset = reference.DistanceTo(AM_Util.To3d(pthrough), false);
                        Vector2d vHelp = pthrough - p1;
                        vHelp.Unitize();
						if ((pvec * vHelp) < 0.0)
							offset = -offset;
					}
					// For coincident points the endpoints stay at the origin.
					if (dvec.Length > 0.0)
					{
                        Line line = reference;
						line.From += AM_Util.To3d(offset * pvec);
						line.To += AM_Util.To3d(offset * pvec);
						p10 = new Point2d(line.From.X, line.From.Y);
						p11 = new Point2d(line.To.X, line.To.Y);
					}
				}
				break;
			}
            // Recomputed because the horizontal and vertical cases replace dvec.
            udvec = dvec;
            udvec.Unitize();
			// The angle is taken after the transform so the text follows Trf's rotation; the
			// Point2d conversion drops Z.
			Point2d dp0 = new Point2d(dc.Trf * AM_Util.To3d(p10));
			Point2d dp1 = new Point2d(dc.Trf * AM_Util.To3d(p11));
			Vector2d dvec2 = dp1 - dp0;
            double baseAngle = Math.Atan2(dvec2.Y, dvec2.X);
			double texta = Rhino.RhinoMath.ToRadians(90.0);
			// Angles beyond 90° are turned by π so the label never reads upside down. Example:
			// 180° becomes 360°, the same as 0°.
			if (Math.Abs(baseAngle) > ( texta + 0.00001))
				baseAngle += Math.PI;	// keep text on top 

			// write dimension
			double dl = dvec.Length;
            if (strQuote == "")
            {
                // Example: a length of 10 with factor 1 and the default format gives "10".
                double zooming = (m_DimScale != 0) ? m_DimScale : strFactor;
                strQuote = String.Format((strFormat == "")?m_FormatString:strFormat, dl * zooming);
            }
            // Font height scales with strFactor and stays set on the context after Draw returns.
            FontData fd = new FontData(m_FontName, strFactor * dim_used, false, false);
            dc.SetFont(fd);
            if (m_ExtensType != SimpleArrow.ETypeArrow.SEGMENT)
			{	if (dl > 2.5 * dim_used)
				{
					SimpleArrow.Draw(dc, p10, -dvec, m_ExtensType, dim_used);
					SimpleArrow.Draw(dc, p11, dvec, m_ExtensType, dim_used);
					
					dc.AddLine(p10, p11);
				}
				else
                {
                    SimpleArrow.Draw(dc, p10, dvec, m_ExtensType, dim_used);
                    SimpleArrow.Draw(dc, p11, -dvec, m_ExtensType, dim_used);
                    Point2d p10h = p10;
                    p10h -= 2.0* dim_used * udvec;
                    Point2d p11h = p11;
                    p11h += 2.0* dim_used * udvec;
					dc.AddLine(p10h, p11h);
				}
			}
			else
			{
				// The SEGMENT type draws the line first and then ticks at half size at both ends.
				dc.AddLine(p10, p11);
                SimpleArrow.Draw(dc, p10,-dvec, m_ExtensType, dim_used *0.5);
                SimpleArrow.Draw(dc, p11, dvec, m_ExtensType, dim_used *0.5);
			}
            // Lifts the label by 0.2 of the font height perpendicular to the dimension line.
            Vector2d posvec = fd.FontHeight * 0.2 * new Vector2d(-Math.Sin(baseAngle), Math.Cos(baseAngle));

            // Each flag that matches adds its own label, so a combined position draws the text
            // more than once; the context's justification stays changed afterwards.
            if ((m_Position & TextJustification.Left) > 0)
            {
                dc.TextJustification = TextJustification.BottomRight;
                dc.AddText(strQuote, AM_Util.To3d(p10 + posvec), (double)(baseAngle));
            }


            if ((m_Position & TextJustification.Right) > 0)
            {
                dc.TextJustification = TextJustification.BottomLeft;
                dc.AddText(strQuote, AM_Util.To3d(p11 + posvec), (double)(baseAngle));
            }

            if ((m_Position & TextJustification.Center) > 0)
            {
                dc.TextJustification = TextJustification.BottomCenter;
                dc.AddText(strQuote, AM_Util.To3d(0.5*(p10 + p11) + posvec), (double)(baseAngle));
            }
        }
    }
}
