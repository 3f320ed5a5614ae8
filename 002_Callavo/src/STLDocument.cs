using System.Collections.Generic;
using System.IO;
using System.Text;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace Callavo.STL
{
  /// <summary>
  /// The meshes of a document, written as one binary STL: an 80-byte header, the triangle count,
  /// then per triangle its normal, three vertices and a zero attribute word, all little-endian.
  /// </summary>
  public class STLDocument
  {
    readonly List<Mesh> m_meshes = new List<Mesh>();

    /// <summary>
    /// Takes each object (only the selected ones with onlySelected) as the mesh convert gives;
    /// objects that give no faces are left out.
    /// </summary>
    public static STLDocument FromRhinoDoc(RhinoDoc doc, bool onlySelected, IExportMeshHandling convert, string progressLabel)
    {
      var stl = new STLDocument();
      StatusBar.ShowProgressMeter(0, doc.Objects.Count, progressLabel, true, false);
      foreach (var obj in doc.Objects)
      {
        if (onlySelected && obj.IsSelected(true) == 0)
          continue;
        var mesh = convert.ConvertRhinoObject(obj);
        if (mesh != null && mesh.Faces.Count > 0)
          stl.m_meshes.Add(mesh);
        StatusBar.UpdateProgressMeter(1, false);
      }
      StatusBar.HideProgressMeter();
      return stl;
    }

    /// <summary>
    /// Quads are split along their a-c diagonal.
    /// </summary>
    public void SaveAsBinary(string path)
    {
      var triangles = new List<Point3f[]>();
      foreach (var mesh in m_meshes)
      {
        foreach (var f in mesh.Faces)
        {
          triangles.Add(new[] { mesh.Vertices[f.A], mesh.Vertices[f.B], mesh.Vertices[f.C] });
          if (f.IsQuad)
            triangles.Add(new[] { mesh.Vertices[f.A], mesh.Vertices[f.C], mesh.Vertices[f.D] });
        }
      }

      using (var writer = new BinaryWriter(File.Create(path)))
      {
        var header = new byte[80];
        Encoding.ASCII.GetBytes("Callavo binary STL").CopyTo(header, 0);
        writer.Write(header);
        writer.Write((uint)triangles.Count);
        foreach (var t in triangles)
        {
          var normal = Vector3f.CrossProduct(t[1] - t[0], t[2] - t[0]);
          normal.Unitize();
          writer.Write(normal.X); writer.Write(normal.Y); writer.Write(normal.Z);
          foreach (var p in t)
          {
            writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z);
          }
          writer.Write((ushort)0);
        }
      }
    }
  }
}
