// Stand-in for RhinoCommon (Rhino can't be had here): members the plug-in calls that the area files lacked, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public partial class GetPoint
    {
        readonly List<Point3d> m_constructionPoints = new List<Point3d>();
        /// <summary>Construction points are only snap targets, and nothing snaps here.</summary>
        public void AddConstructionPoint(Point3d point) => m_constructionPoints.Add(point);
        public void ClearConstructionPoints() => m_constructionPoints.Clear();
    }
}

namespace Rhino.UI.Controls
{
    public partial class NumericUpDownWithUnitParsing
    {
        public void SetFormatUnitSystem(RhinoDoc doc) => FormatUnitSystem = doc?.ModelUnitSystem ?? UnitSystem.None;
        public UnitSystem FormatUnitSystem { get; set; }
    }
}

namespace Rhino.Collections
{
    public partial class ArchivableDictionary
    {
        public bool Set(string key, MeshingParameters value) => SetItem(key, value);
    }
}

namespace Rhino.FileIO
{
    /// <summary>A PDF of vector pages: each page holds the polylines drawn on it, written as PDF 1.4.</summary>
    public class FilePdf
    {
        class Page { public int Width, Height, Dpi; public StringBuilder Content = new StringBuilder(); }
        readonly List<Page> m_pages = new List<Page>();

        public static FilePdf Create() => new FilePdf();

        public int AddPage(int widthInDots, int heightInDots, int dotsPerInch)
        {
            m_pages.Add(new Page { Width = widthInDots, Height = heightInDots, Dpi = dotsPerInch });
            return m_pages.Count - 1;
        }

        /// <summary>Draws the polyline in page dots, y growing downward, filled with fillColor (where not transparent) and stroked with strokeColor.</summary>
        public void DrawPolyline(int pageNumber, PointF[] polyline, Color fillColor, Color strokeColor, float strokeWidth)
        {
            if (pageNumber < 0 || pageNumber >= m_pages.Count || polyline == null || polyline.Length < 2) return;
            var page = m_pages[pageNumber];
            double k = 72.0 / page.Dpi;
            string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            var c = page.Content;
            c.Append($"{F(strokeWidth * k)} w {F(strokeColor.R / 255.0)} {F(strokeColor.G / 255.0)} {F(strokeColor.B / 255.0)} RG {F(fillColor.R / 255.0)} {F(fillColor.G / 255.0)} {F(fillColor.B / 255.0)} rg\n");
            for (int i = 0; i < polyline.Length; i++)
                c.Append($"{F(polyline[i].X * k)} {F((page.Height - polyline[i].Y) * k)} {(i == 0 ? "m" : "l")}\n");
            c.Append(fillColor.A > 0 ? "B\n" : "S\n");
        }

        public void Write(string filename)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new List<string>();
            foreach (var page in m_pages)
            {
                double k = 72.0 / page.Dpi;
                string content = page.Content.ToString();
                objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}endstream");
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] /Contents {2} 0 R >>", page.Width * k, page.Height * k, objects.Count));
                kids.Add($"{objects.Count} 0 R");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(filename, pdf.ToString(), Encoding.ASCII);
        }
    }
}
