/*
 * Stores a texture as closed planar curves inside a bounding curve, kept in JSON and turned into a
 * white-on-black square thumbnail on demand. Built from curves, the texture moves the curves and
 * bound so the bound's box starts at the origin. Built from a file, it reads the JSON and takes
 * its width and height from the bound's box.
 */
using Eto.Forms;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Callavo
{
  public class VectorizedDigitalTexture : BaseDigitalTexture
  {
    private List<Curve> m_curves = new List<Curve>();
    private Curve m_bound;
    public const double PolylineTol = 0.01;
    private const double ThumbnailSize = 500.0;

    public List<Curve> Curves => m_curves;
    public Curve Bound => m_bound;

    public VectorizedDigitalTexture(string filepath, out string err) : base(Path.GetFileName(filepath))
    {
      err = FileUtils.TryOpenFile(filepath, out string fileContent);
      // On any error the constructor returns early and err is non-empty, leaving the size at the
      // base defaults.
      if (!string.IsNullOrEmpty(err))
        return;
      var jsonNode = SimpleJSON.JSON.Parse(fileContent);
      if (!jsonNode.IsObject)
      {
        err = I18n.Tr("error reading json file");
        return;
      }
      var obj = jsonNode.AsObject;
      ReadFromJson(obj);
      // A missing "bound" or a missing "curves" array leaves m_bound null, which is reported as a
      // read error.
      if (m_bound == null)
      {
        err = I18n.Tr("error reading json file");
        return;
      }
      var bb = m_bound.GetBoundingBox(false);
      m_width = bb.Diagonal.X;
      m_height = bb.Diagonal.Y;
    }

    public VectorizedDigitalTexture(string name, List<Curve> curves, Curve bound) : base(name)
    {
      var bb = bound.GetBoundingBox(false);
      m_width = bb.Diagonal.X;
      m_height = bb.Diagonal.Y;
      // Curve.Transform changes the caller's curve objects in place, so after this the passed
      // curves are also moved to the origin.
      var xform = Transform.Translation(new Vector3d(-bb.Min.X, -bb.Min.Y, 0));
      foreach (var c in curves)
      {
        c.Transform(xform);
        m_curves.Add(c);
      }
      bound.Transform(xform);
      m_bound = bound;
    }

    public override System.Drawing.Bitmap GetSquaredThumbNail()
    {
      var bb = m_bound.GetBoundingBox(false);
      // Scale maps the bound width to about 500 pixels, e.g. width 20 gives 25.
      var scale = ThumbnailSize / bb.Diagonal.X;
      bb.Transform(Transform.Scale(bb.Min, scale));
      int thumbNailWidth = (int)bb.Diagonal.X;
      int thumbnailHeight = (int)bb.Diagonal.Y;
      var biggestDim = Math.Min(thumbNailWidth, thumbnailHeight);
      System.Drawing.Bitmap destImage = new System.Drawing.Bitmap(biggestDim, biggestDim) ;

      // A 20×10 bound gives scale 25, a 500×250 box, a 250-pixel square, offsetX 125 and offsetY
      // 0. Point (10, 5) then maps to pixel (125, 125).
      var offsetX = (thumbNailWidth - biggestDim) * 0.5;
      var offsetY = (thumbnailHeight - biggestDim) * 0.5;
      using (var graphics = System.Drawing.Graphics.FromImage(destImage))
      {
        graphics.Clear(System.Drawing.Color.Black);
        foreach (var c in m_curves)
        {
          // The polyline uses tolerance 0.01 and segment lengths from 0.01 to 100. Coordinates are
          // scaled without subtracting the bound's minimum, which relies on the bound starting at
          // the origin.
          var l = c.ToPolyline(PolylineTol, 1.0, PolylineTol, 100.0);
          var polyline = l.ToPolyline();
          var points = new System.Drawing.PointF[polyline.Count];
          for (int i = 0; i < polyline.Count; i++)
          {
            // Y is flipped because bitmap rows grow downward while model Y grows upward.
            points[i] = new PointF(
              (float)(polyline[i].X * scale - offsetX),
              biggestDim - (float)(polyline[i].Y * scale - offsetY) );
          }
          graphics.FillPolygon(System.Drawing.Brushes.White, points);
        }
      }
      return destImage;
    }

    public override bool SaveToFile(string folder)
    {
      var filepath = GetCorrectNameAndFilepath(folder, out string cleanName);
      if (filepath == null)
        return false;
      filepath += ".json";
      // Like the raster texture, the name becomes the cleaned name plus .json after saving.
      m_name = cleanName + ".json";
      SimpleJSON.JSONNode node = WriteToJson();

      var sb = new System.Text.StringBuilder();
      node.WriteToStringBuilder(sb, 4, 2, SimpleJSON.JSONTextMode.Indent);
      File.WriteAllText(filepath, sb.ToString());
      return true;
    }

    public SimpleJSON.JSONNode WriteToJson()
    {
      var obj = new SimpleJSON.JSONObject();
      var jsonCurves = new SimpleJSON.JSONArray();
      for (int i = 0; i < m_curves.Count; i++)
      {
        var curve = m_curves[i];
        // Each curve is stored as Rhino's own JSON string inside the array.
        jsonCurves.Add(curve.ToJSON(new Rhino.FileIO.SerializationOptions()));
      }
      obj["curves"] = jsonCurves;
      obj["bound"] = m_bound.ToJSON(new Rhino.FileIO.SerializationOptions());
      return obj;
    }

    internal void ReadFromJson(SimpleJSON.JSONNode node)
    {
      // Curves are replaced rather than merged.
      m_curves = new List<Curve>();
      var curvesJson = node["curves"] as SimpleJSON.JSONArray;
      if (curvesJson == null)
        return;
      foreach (var c in curvesJson)
      {
        var curve = Rhino.Runtime.CommonObject.FromJSON((string)c.Value) as Curve;
        // Curves that fail to parse or are not closed are dropped without an error, since only
        // closed curves can be filled.
        if (curve != null && curve.IsClosed)
        {
          m_curves.Add(curve);
        }
      }

      // The bound is only replaced when it parses as a curve, so a failed parse keeps any previous
      // bound.
      var boundJson = Rhino.Runtime.CommonObject.FromJSON((string)node["bound"]) as Curve;
      if (boundJson != null)
        m_bound = boundJson;

    }
  }
}
