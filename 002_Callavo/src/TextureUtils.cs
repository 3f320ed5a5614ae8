using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Render;
using Rhino.UI;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rhino.Collections;

namespace Callavo
{
  public static class TextureUtils
  {
    /// <summary>
    /// The second argument of SetBitmapTexture picks the front face (true) or back face (false), so
    /// bothSides applies the same image file to the back as well.
    /// </summary>
    public static DisplayMaterial CreateTexturedMateral(DisplayPipeline d, string filename, bool bothSides)
    {
      DisplayMaterial m = new DisplayMaterial();
      m.SetBitmapTexture(filename, true);
      if (bothSides)
        m.SetBitmapTexture(filename, false);

      return m;
    }

    /// <summary>
    /// Bundles the transfer inputs so the per-vertex worker needs one argument. Distance is the
    /// search radius for ClosestMeshPoint in Distance mode and the half-length of the probe segment
    /// in RayCast mode; Topology does not read it.
    /// </summary>
    public class TransferUvsData
    {
      public Mesh MeshSrc;
      public Mesh MeshDest;
      public TransferMethod Method;
      public double Distance;

      public TransferUvsData(TransferMethod mode, Mesh meshSrc, Mesh meshDest, double distance)
      {
        MeshSrc = meshSrc;
        MeshDest = meshDest;
        Method = mode;
        Distance = distance;
      }
    }

    /// <summary>
    /// Distance takes the closest source point within the tolerance, RayCast probes along the
    /// destination vertex normal, and Topology copies coordinates by vertex index and needs equal
    /// vertex counts.
    /// </summary>
    public enum TransferMethod
    {
      Distance,
      RayCast,
      Topology
    }

    /// <summary>
    /// Returns false with a translated message in err when the source has no texture coordinates,
    /// or when Topology is asked for meshes with different vertex counts. The returned array is
    /// indexed by destination vertex; a vertex with no hit keeps its seeded value.
    /// </summary>
    public static bool TransferUvs(TransferUvsData data, bool executeSync, out Point2f[] newUvList, out string err)
    {
      err = "";
      TransferMethod mode = data.Method;
      Mesh meshDest = data.MeshDest;
      Mesh meshSrc = data.MeshSrc;
      double tol = data.Distance;

      // Starts as all (0, 0) so that every destination vertex has a slot even when the destination
      // has no coordinates yet.
      newUvList = new Point2f[meshDest.Vertices.Count];
      if (meshSrc.TextureCoordinates.Count == 0)
      {
        err = I18n.Tr("There are no texture coordinates associated with the source mesh");
        return false;
      }
      // Seeds the result with the destination's existing coordinates, so vertices the search
      // misses keep what they had.
      if (meshDest.TextureCoordinates.Count > 0)
      {
        newUvList = new List<Point2f>(meshDest.TextureCoordinates).ToArray();
      }

      // Pure index copy that assumes both meshes list vertices in the same order: destination
      // vertex 5 receives source coordinate 5, with no geometric check.
      if (mode == TransferMethod.Topology)
      {
        //check if both meshes have similar topology
        if (meshDest.Vertices.Count != meshSrc.Vertices.Count)
        {
          err = I18n.Tr("Some destination meshes are not topologically equivalent to the source mesh");
          return false;
        }
        for (int i = 0; i < meshDest.Vertices.Count; i++)
        {
          newUvList[i] = meshSrc.TextureCoordinates[i];
        }
        return true;
      }
      // The serial path advances the status bar progress meter by one per vertex; the parallel
      // path does not touch the meter.
      if (executeSync)
      {
        for (int i = 0; i < meshDest.Vertices.Count; i++)
        {
          TransferVertexUvs(data, i, newUvList);
          StatusBar.UpdateProgressMeter(1, false);
        }
      }
      else
      {
        // Lambdas cannot capture out parameters, so the array is reached through a local; it is
        // the same array, and every iteration writes a different index.
        var parallelUvList = newUvList;
        Parallel.For(0, meshDest.Vertices.Count, i =>
        {
          TransferVertexUvs(data, i, parallelUvList);
        });
        newUvList = parallelUvList;
      }
      return true;
    }

    /// <summary>
    /// Returns weights u, v, w for vertexA, vertexB and vertexC, found from dot products of edge
    /// vectors (Vector3d times Vector3d is a dot product), which also projects p onto the
    /// triangle's plane. Example: A=(0,0,0), B=(1,0,0), C=(0,1,0), p=(0.25,0.25,0) gives d00=1,
    /// d01=0, d11=1, d20=d21=0.25, denom=1, so v=0.25, w=0.25, u=0.5.
    /// </summary>
    private static bool CalculateBarycentriCoords(Point3d p, Point3d vertexA, Point3d vertexB, Point3d vertexC, out double u,
      out double v, out double w)
    {
      //https://gamedev.stackexchange.com/questions/23743/whats-the-most-efficient-way-to-find-barycentric-coordinates
      var v0 = vertexB - vertexA;
      var v1 = vertexC - vertexA;
      var v2 = p - vertexA;
      var d00 = v0 * v0;
      var d01 = v0 * v1;
      var d11 = v1 * v1;
      var d20 = v2 * v0;
      var d21 = v2 * v1;
      var denom = d00 * d11 - d01 * d01;
      v = (d11 * d20 - d01 * d21) / denom;
      w = (d00 * d21 - d01 * d20) / denom;
      u = 1.0 - v - w;

      // Together these tests mean u, v and w = 1 − u − v are all non-negative. The outputs are
      // assigned before the test, so callers still get the weights when false is returned.
      if (u < 0 || u > 1) // if not in bounds of triangle
        return false;
      if (v < 0 || (u + v) > 1) // if not in bounds of triangle
        return false;
      return true;
    }


    /// <summary>
    /// Finds a point on the source mesh for one destination vertex, then blends the source
    /// coordinates of that point's face using barycentric weights. The result goes into newUvList
    /// at vertexIndex only; if nothing is found, the slot is left unchanged.
    /// </summary>
    private static void TransferVertexUvs(TransferUvsData data, int vertexIndex, Point2f[] newUvList)
    {
      TransferMethod mode = data.Method;
      Mesh meshDest = data.MeshDest;
      Mesh meshSrc = data.MeshSrc;
      double tol = data.Distance;

      // Unset marks "no hit"; it survives only when the search fails, and the check after the
      // switch then returns early.
      var ptClosest = Point3d.Unset;
      int faceId = 0;
      var vertPt = meshDest.Vertices[vertexIndex];
      switch (mode)
      {
        case TransferMethod.Distance:
          // Returns null when no source point lies within tol of the vertex.
          var mp = meshSrc.ClosestMeshPoint(vertPt, tol);
          if (mp != null)
          {
            faceId = mp.FaceIndex;
            ptClosest = mp.Point;
          }
          break;
        case TransferMethod.RayCast:


          vertPt = meshDest.Vertices[vertexIndex];
          // Needs vertex normals on the destination mesh. The normal is wrapped as a point so it
          // can be scaled and added, giving a segment from vertex + n·tol to vertex − n·tol; with
          // a unit normal and tol 5, the segment reaches 5 units on each side.
          var vertNormalPt = new Point3d(meshDest.Normals[vertexIndex]);
          var lineStart = vertNormalPt * tol + new Point3d(vertPt);
          var lineEnd = -vertNormalPt * tol + new Point3d(vertPt);

          int[] ptIndices;
          // Intersection points and ptIndices are parallel arrays: ptIndices[i] is the source face
          // hit at vertexOnLines[i].
          var vertexOnLines = Intersection.MeshLine(meshSrc, new Line(lineStart, lineEnd), out ptIndices);
          if (vertexOnLines.Length == 0)
            return; //no intersection found

          // Of all hits along the segment, keeps the one nearest the destination vertex, whichever
          // side of it the hit lies on.
          double closestDist = double.MaxValue;
          int closestIndex = 0;
          for (int i = 0; i < vertexOnLines.Length; i++)
          {
            var dist = vertexOnLines[i].DistanceTo(vertPt);
            if (dist < closestDist)
            {
              closestDist = dist;
              closestIndex = i;
            }
          }

          faceId = ptIndices[closestIndex];
          ptClosest = vertexOnLines[closestIndex];
          break;
      }

      if (ptClosest == Point3d.Unset)
        return;

      //interpolate texture coordinates from closest face on source mesh
      var face = meshSrc.Faces[faceId];
      var faceUv1 = meshSrc.TextureCoordinates[face.A];
      var faceUv2 = meshSrc.TextureCoordinates[face.B];
      var faceUv3 = meshSrc.TextureCoordinates[face.C];
      var p1 = meshSrc.Vertices[face.A];
      var p2 = meshSrc.Vertices[face.B];
      var p3 = meshSrc.Vertices[face.C];
      // If no branch assigns s and t, the slot keeps its current value.
      double s = newUvList[vertexIndex].X;
      double t = newUvList[vertexIndex].Y;

      // A quad is split along its A‑C diagonal: the A‑B‑C half is tried first, and if the point
      // falls outside it, weights are taken on A‑C‑D instead.
      if (face.IsQuad)
      {
        if (CalculateBarycentriCoords(ptClosest, p1, p2, p3, out double uint1, out double vint1, out double wint1))
        {
          s = faceUv1.X * uint1 + faceUv2.X * vint1 + faceUv3.X * wint1;
          t = faceUv1.Y * uint1 + faceUv2.Y * vint1 + faceUv3.Y * wint1;
        }
        else
        {
          //Closest face is quad
          var ptD = meshSrc.Vertices[face.D];
          // The return value here is ignored, so the A‑C‑D weights are applied as computed.
          CalculateBarycentriCoords(ptClosest, p1, p3, ptD, out double u, out double v, out double w);
          var faceUv4 = meshSrc.TextureCoordinates[face.D];
          s = faceUv1.X * u + faceUv3.X * v + faceUv4.X * w;
          t = faceUv1.Y * u + faceUv3.Y * v + faceUv4.Y * w;
        }
      }
      else
      {
        //closest face is triangle
        CalculateBarycentriCoords(ptClosest, p1, p2, p3, out double u, out double v, out double w);
        s = faceUv1.X * u + faceUv2.X * v + faceUv3.X * w;
        t = faceUv1.Y * u + faceUv2.Y * v + faceUv3.Y * w;
      }

      newUvList[vertexIndex] = new Point2f((float) s, (float) t);
    }

    /// <summary>
    /// Replaces destMesh's texture coordinates in place with coordinates transferred from
    /// sourceMesh; distance is passed through as the search radius or ray half-length.
    /// </summary>
    public static void TransferUvs(Mesh sourceMesh, Mesh destMesh, TransferMethod mode, double distance)
    {
      // Clearing first means every vertex without a hit ends up with UV (0, 0), and no old
      // coordinates survive; a transfer that fails puts the old ones back.
      var oldUvs = destMesh.TextureCoordinates.ToArray();
      destMesh.TextureCoordinates.Clear();
      var transferUvData = new TransferUvsData(mode, sourceMesh, destMesh, distance);
      // False selects the Parallel.For path, so no progress meter is updated, and the err message
      // from the transfer is discarded.
      var executeSync = false;
      destMesh.TextureCoordinates.AddRange(TransferUvs(transferUvData, executeSync, out var newUvList, out var err) ? newUvList : oldUvs);
    }


    /// <summary>
    /// Packs three greyscale maps into one image: the red channel of occlusion goes to R, roughness
    /// to G and metalness to B. The output size is the largest input size, never below 64×64. Each
    /// input is sampled nearest-neighbour through normalised coordinates, so the inputs may differ
    /// in size.
    /// </summary>
    public static Eto.Drawing.Bitmap CombineOrmTexture(Eto.Drawing.Bitmap occlusion, Eto.Drawing.Bitmap roughness, Eto.Drawing.Bitmap metalness)
    {
      var width = 64;
      var height = 64;
      if (occlusion != null)
      {
        width = Math.Max(width, occlusion.Width);
        height = Math.Max(height, occlusion.Height);
      }

      if (roughness != null)
      {
        width = Math.Max(width, roughness.Width);
        height = Math.Max(height, roughness.Height);
      }

      if (metalness != null)
      {
        width = Math.Max(width, metalness.Width);
        height = Math.Max(height, metalness.Height);
      }

      var outputBitmap = new Eto.Drawing.Bitmap(width, height, Eto.Drawing.PixelFormat.Format32bppRgb);
      using (var data = outputBitmap.Lock())
      {
        for (int y = 0; y < outputBitmap.Height; y++)
        {
          for (int x = 0; x < outputBitmap.Width; x++)
          {
            //defaults
            var col = Eto.Drawing.Color.FromArgb(0, 0, 0, 255);

            //get normalized X and Y coords of output image
            var xNorm = Convert.ToDouble(x) / Convert.ToDouble(outputBitmap.Width);
            var yNorm = Convert.ToDouble(y) / Convert.ToDouble(outputBitmap.Height);

            if (occlusion != null)
            {
              var xConvertedCoord = (int)(xNorm * occlusion.Width);
              var yConvertedCoord = (int)(yNorm * occlusion.Height);
              col.R = occlusion.GetPixel(xConvertedCoord, yConvertedCoord).R;
            }

            if (roughness != null)
            {
              var xConvertedCoord = (int)(xNorm * roughness.Width);
              var yConvertedCoord = (int)(yNorm * roughness.Height);
              col.G = roughness.GetPixel(xConvertedCoord, yConvertedCoord).R;
            }

            if (metalness != null)
            {
              var xConvertedCoord = (int)(xNorm * metalness.Width);
              var yConvertedCoord = (int)(yNorm * metalness.Height);
              col.B = metalness.GetPixel(xConvertedCoord, yConvertedCoord).R;
            }

            data.SetPixel(x, y, col);
          }
        }
      }

      return outputBitmap;
    }


    /// <summary>
    /// Locks the bitmap for the duration of the swap and passes the lock to the overload below.
    /// </summary>
    public static void FlipRedAndBlue(Eto.Drawing.Bitmap bmp)
    {
      using (var data = bmp.Lock())
      {
        FlipRedAndBlue(bmp, data);
      }

    }

    /// <summary>
    /// Swaps the R and B values of every pixel in place through already-locked data, so the caller
    /// must hold the lock on bmp.
    /// </summary>
    public static void FlipRedAndBlue(Eto.Drawing.Bitmap bmp, Eto.Drawing.BitmapData data)
    {
      for (int i = 0; i < bmp.Height; i++)
      {
        for (int j = 0; j < bmp.Width; j++)
        {
          var col = data.GetPixel(j, i);
          var r = col.R;
          var b = col.B;
          col.R = b;
          col.B = r;
          data.SetPixel(j, i, col);
        }
      }
    }

    /// <summary>
    /// Output has the input's size. newWidth and newHeight are the input size divided by the repeat
    /// counts, clamped to at least 2 so that the steps newWidth−1 and newHeight−1 stay at least 1
    /// and both loops end. Each step draws a source clip into a destination rectangle anchored at
    /// the origin.
    /// </summary>
    public static Eto.Drawing.Bitmap Repeat(Eto.Drawing.Bitmap bmp, float xRepeat, float yRepeat)
    {
      var newWidth = Math.Max(bmp.Width / xRepeat, 2f);
      var newHeight = Math.Max(bmp.Height / yRepeat, 2f);
      var resized = new Eto.Drawing.Bitmap(bmp.Width, bmp.Height, Eto.Drawing.PixelFormat.Format32bppRgba);
      using (var g = new Eto.Drawing.Graphics(resized))
      {
        float y = 0;
        while (y < bmp.Height)
        {
          float x = 0;
          while (x < bmp.Width)
          {
            //copy image width
            float currXClipSize = newWidth;
            int currXDestSize = bmp.Width;

            //if candidate goes out of bounds, clip
            if (x + newWidth > bmp.Width)
            {
              currXClipSize = bmp.Width - x;
              currXDestSize = Convert.ToInt32(currXClipSize / newWidth * bmp.Width);
            }

            //copy image height
            float currYClipSize = newHeight;
            int currYDestSize = bmp.Height;

            //if candidate goes out of bounds, clip
            if (y + newHeight > bmp.Height)
            {
              currYClipSize = bmp.Height - y;
              currYDestSize = Convert.ToInt32(currYClipSize / newHeight * bmp.Height);
            }

            var clipRect = new Eto.Drawing.Rectangle(Convert.ToInt32(x), Convert.ToInt32(y), Convert.ToInt32(currXClipSize),
              Convert.ToInt32(currYClipSize));
            Eto.Drawing.Rectangle destRect = new Eto.Drawing.Rectangle(0, 0, currXDestSize, currYDestSize);
            g.DrawImage(bmp, destRect, clipRect);
            x += (newWidth - 1);


          }

          y += (newHeight - 1);
        }
      }

      return resized;

    }

    /// <summary>
    /// Linear scan of the document's render textures; an empty id returns null without scanning.
    /// </summary>
    public static RenderTexture FindRenderTexture(RhinoDoc doc, Guid textureId)
    {
      if (textureId == Guid.Empty) return null;
      for (int i = 0; i < doc.RenderTextures.Count; i++)
      {
        var t = doc.RenderTextures[i];
        if (t.Id == textureId)
        {
          return t;
        }
      }

      return null; // Catch-all for all failing cases.
    }

    /// <summary>
    /// Returns the first texture whose name matches exactly, using ordinal, case-sensitive string
    /// equality.
    /// </summary>
    public static RenderTexture FindRenderTexture(RhinoDoc doc, string name)
    {

      for (int i = 0; i < doc.RenderTextures.Count; i++)
      {
        var t = doc.RenderTextures[i];
        if (t.Name == name)
          return t;
      }

      return null; // Catch-all for all failing cases.
    }

    /// <summary>
    /// Inverse mapping: each output pixel (x, y) is pushed through transform to find which source
    /// pixel to copy. Convert.ToInt32 rounds to the nearest integer, and the modulo wraps
    /// coordinates so the source repeats in every direction.
    /// </summary>
    public static Eto.Drawing.Bitmap ApplyTransform(Eto.Drawing.Bitmap bmp, Transform transform)
    {
      var output = new Eto.Drawing.Bitmap(bmp.Width, bmp.Height, Eto.Drawing.PixelFormat.Format32bppRgba);
      using (var data = output.Lock())
      {
        for (int y = 0; y < bmp.Height; y++)
        {
          for (int x = 0; x < bmp.Width; x++)
          {
            var point = transform * new Point3d(x, y, 0);
            var xAdj = (Convert.ToInt32(point.X) % bmp.Width);
            var yAdj = (Convert.ToInt32(point.Y) % bmp.Height);
            // C# % keeps the sign of the dividend. Example: width 100 and transformed x −3 give −3
            // % 100 = −3, which becomes 97; x −250 gives −50, which becomes 50.
            if (xAdj < 0)
            {
              xAdj = Math.Abs(bmp.Width + xAdj);
            }

            if (yAdj < 0)
            {
              yAdj = Math.Abs(bmp.Height + yAdj);
            }

            var col = bmp.GetPixel(xAdj, yAdj);
            data.SetPixel(x, y, col);
          }
        }
      }

      return output;

    }

    /// <summary>
    /// Byte offsets into a locked buffer laid out in GDI+ order (blue, green, red, then alpha for
    /// 32-bit formats). Example: x=3, y=2, stride 400 and 4 bytes per pixel give blue 812, green
    /// 813, red 814, with alpha at 815.
    /// </summary>
    public static void GetPixelColorIndices(int x, int y, int stride, int bytesPerPixel, out int blueIndex, out int greenIndex, out int redIndex)
    {
      var index = y * stride + x * bytesPerPixel;
      blueIndex = index;
      greenIndex = index + 1;
      redIndex = index + 2;
    }

    /// <summary>
    /// uvMesh is modified in place: its vertices are moved to their texture coordinates in pixel
    /// space. It must share face indexing with originalMesh, because a face found in uvMesh is read
    /// from originalMesh. amount returns the distance range and baseLine the minimum distance.
    /// </summary>
    public static System.Drawing.Bitmap GetDisplacementTexture(Mesh uvMesh, Mesh originalMesh, Mesh targetMesh, int bitmapSize, double maxSearchDist, out double amount, out double baseLine, double closestPtTol = 0.1)
    {
      for (int i = 0; i < uvMesh.Vertices.Count; i++)
      {
        var uv = uvMesh.TextureCoordinates[i];
        // V is flipped because image rows grow downward. Example: bitmapSize 512 and uv (0.25,
        // 0.75) place the vertex at (128, 128).
        uvMesh.Vertices.SetVertex(i, uv.X * bitmapSize, (1 - uv.Y) * bitmapSize, 0);
      }


      var output = new System.Drawing.Bitmap(bitmapSize, bitmapSize);
      var distPointsSigned = new double[bitmapSize * bitmapSize];
      double maxDist = double.MinValue;
      double minDist = double.MaxValue;
      // Refreshes normals so the FaceNormals used by GetDistanceOnOriginalMesh match the current
      // geometry.
      originalMesh.RebuildNormals();
      for (int y = 0; y < bitmapSize; y++)
      {
        for (int x = 0; x < bitmapSize; x++)
        {
          // Pixels with no uvMesh face within closestPtTol keep distance 0 in the array and are
          // still normalised below.
          var queryPoint = new Point3f(x, y, 0);
          var mpt = uvMesh.ClosestMeshPoint(queryPoint, closestPtTol);
          if (mpt != null)
          {
            var closestFace = uvMesh.Faces[mpt.FaceIndex];
            var p1 = originalMesh.Vertices[closestFace.A];
            var p2 = originalMesh.Vertices[closestFace.B];
            var p3 = originalMesh.Vertices[closestFace.C];
            // mpt.T holds the hit's weights on the flattened face; applying them to the same
            // corners of originalMesh maps the pixel onto the 3D surface, with the fourth weight
            // added for quads.
            var pt = p1 * (float)mpt.T[0] + p2 * (float)mpt.T[1] + p3 * (float)mpt.T[2];
            if (closestFace.IsQuad)
            {
              var p4 = originalMesh.Vertices[closestFace.D];
              pt += p4 * (float)mpt.T[3];
            }
            //find dist
            
            var dist = GetDistanceOnOriginalMesh(pt, mpt.FaceIndex, originalMesh, targetMesh, maxSearchDist);
            distPointsSigned[bitmapSize * y + x] = dist;

            if (dist < minDist)
            {
              minDist = dist;
            }

            if (dist > maxDist)
            {
              maxDist = dist;
            }
          }
        }
      }

      baseLine = minDist;
      amount = maxDist - minDist;
      // When every distance is equal, rangeMap is 0 and every pixel comes out black.
      var rangeMap = maxDist > minDist ? 1 / (maxDist - minDist) : 0.0;

      var rect = new System.Drawing.Rectangle(0, 0, output.Width, output.Height);
      // new Bitmap(width, height) is 32bpp ARGB, so there are 4 bytes per pixel and alpha sits at
      // red + 1.
      var bmpData = output.LockBits(rect, ImageLockMode.ReadWrite, output.PixelFormat);

      IntPtr ptr = bmpData.Scan0;

      // For 32-bit there are 4 bytes per pixel, 1 for each R, G, B and A
      int numBytes = Math.Abs(bmpData.Stride) * output.Height;
      byte[] rgbValues = new byte[numBytes];

      // Copy the RGB values into the array.
      Marshal.Copy(ptr, rgbValues, 0, numBytes);
      var bpp = System.Drawing.Image.GetPixelFormatSize(bmpData.PixelFormat) / 8;
      for (int y = 0; y < bitmapSize; y++)
      {
        for (int x = 0; x < bitmapSize; x++)
        {
          var pt = new Point3f(x, y, 0);
          var col = System.Drawing.Color.Black;

          GetPixelColorIndices(x, y, bmpData.Stride, bpp, out var blueIndex, out var greenIndex, out var redIndex);
          // Example: min −2 and max 6 give rangeMap 1/8; a distance of 2 maps to 0.5, which gives
          // grey level 127.
          var colValue = (distPointsSigned[bitmapSize * y + x] - minDist) * rangeMap;
          if (colValue < 0 || colValue > 1)
          {
            colValue = 0;
          }

          col = System.Drawing.Color.FromArgb(255,
            (int)Math.Floor(255 * colValue),
            (int)Math.Floor(255 * colValue),
            (int)Math.Floor(255 * colValue));

          rgbValues[blueIndex] = col.B;
          rgbValues[greenIndex] = col.G;
          rgbValues[redIndex] = col.R;
          rgbValues[redIndex+1] = 255;


        }
      }

      // The edited bytes must go back to the locked memory before UnlockBits, or the bitmap keeps
      // its original pixels.
      Marshal.Copy(rgbValues, 0, ptr, numBytes);
      output.UnlockBits(bmpData);



      return output;
    }

    /// <summary>
    /// Probes from the point along the face normal and against it, maxDistance each way, and keeps
    /// the nearest target hit on each side. The nearer side wins, a positive-side hit wins ties,
    /// and a negative-side hit gives a negative result. Example: hits at 0.3 along the normal and
    /// 0.5 against it return 0.3; a single hit 0.2 against it returns −0.2.
    /// </summary>
    private static double GetDistanceOnOriginalMesh(
      Point3d pointOnOrigMesh, 
      int faceIndex, 
      Mesh originalMesh,
      Mesh targetMesh,
      double maxDistance = 10.0)
    {
      //assume that pointOnMesh is from orignal mesh
      var closestFaceNormal = originalMesh.FaceNormals[faceIndex];

      //Shoot a ray with the same normal of original mesh
      var point1 = (Vector3d)(closestFaceNormal * (float)maxDistance) + pointOnOrigMesh;
      var point2 = (Vector3d)(-closestFaceNormal * (float)maxDistance) + pointOnOrigMesh;
      
      var linePos = new Line(pointOnOrigMesh, point1);
      var lineNeg = new Line(pointOnOrigMesh, point2);

      var minDistPos = double.MaxValue;
      var minDistNeg = double.MaxValue;
      var minDist = double.MaxValue;
      
      var intsNeg = Intersection.MeshLine(targetMesh, lineNeg, out var indicesNeg);
      for (int i = 0; i < intsNeg.Length; i++)
      {
        var dist = intsNeg[i].DistanceTo(pointOnOrigMesh);
        if (dist < minDistNeg)
          minDistNeg = dist;
      }

      var ints = Intersection.MeshLine(targetMesh, linePos, out var indices);
      for (int i = 0; i < ints.Length; i++)
      {
        var dist = ints[i].DistanceTo(pointOnOrigMesh);
        if (dist < minDistPos)
          minDistPos = dist;
      }
      

      if (minDistNeg < minDistPos)
      {
        minDist = minDistNeg * -1.0;
      }
      else
      {
        minDist = minDistPos;
      }

      // With no hit on either side, both minima stay at double.MaxValue and the result becomes 0;
      // any real distance above 100000 also becomes 0.
      if (minDist > 100000)
      {
        minDist = 0;
      }

      return minDist;
    }

    /// <summary>
    /// Separable blur with sigma = radius/6: a horizontal pass fills intermediateRgbValues, then a
    /// vertical pass over that fills the output. Sampling wraps around the edges, so the left
    /// border mixes with the right and the top with the bottom. Output alpha is forced to 255.
    /// </summary>
    public static System.Drawing.Bitmap GaussianBlur(System.Drawing.Bitmap originalBitmap, int radius = 10)
    
    {
      var sigma = radius / 6.0;
      var kernel = ComputeOneDimensionGaussianKernel(sigma, radius);
      var kernelSize = 2 * radius + 1;
      var width = originalBitmap.Width;
      var height = originalBitmap.Height;
      var output = new System.Drawing.Bitmap(width, height);
      var rect = new System.Drawing.Rectangle(0, 0, width, height);

      // The output is locked in the original's pixel format so both buffers share one byte layout
      // and length.
      var bmpData = output.LockBits(rect, ImageLockMode.ReadWrite, originalBitmap.PixelFormat);

      



      // Get the address of the first line.
      IntPtr ptr = bmpData.Scan0;
      
      // For 32-bit there are 4 bytes per pixel, 1 for each R, G, B and A
      int numBytes = Math.Abs(bmpData.Stride) * height;
      byte[] rgbValues = new byte[numBytes];

      // Copy the RGB values into the array.
      Marshal.Copy(ptr, rgbValues, 0, numBytes);

      var originalData = originalBitmap.LockBits(rect, ImageLockMode.ReadOnly, originalBitmap.PixelFormat);

      // Get the address of the first line.
      IntPtr originalPtr = originalData.Scan0;

      // Declare an array to hold the bytes of the bitmap.
      byte[] originalRgbValues = new byte[numBytes];
      byte[] intermediateRgbValues = new byte[numBytes];

      // Copy the RGB values into the array.
      Marshal.Copy(originalPtr, originalRgbValues, 0, numBytes);
      var bpp = System.Drawing.Image.GetPixelFormatSize(bmpData.PixelFormat) / 8;
      
      // Rows run in parallel, and each iteration writes only its own row of intermediateRgbValues,
      // so the writes do not overlap.
      Parallel.For(0, height, y =>
      {
        for (int x = 0; x < width; x++)
        {
          GetPixelColorIndices(x, y, bmpData.Stride, bpp, out var blueIndex, out var greenIndex, out var redIndex);
          for (int k = 0; k < kernelSize; k++)
          {
            var kernelItem = kernel[k];
            // Example: width 100, x=2, radius 10 and k=0 give −8, which wraps to 92.
            var convX = (x + k - radius) % width;
            convX = convX < 0 ? width + convX : convX;
            GetPixelColorIndices(convX, y, originalData.Stride, bpp, out var blueIndexConv, out var greenIndexConv, out var redIndexConv);

            AdjustColorValue(ref intermediateRgbValues, originalRgbValues, redIndexConv, redIndex, kernelItem);
            AdjustColorValue(ref intermediateRgbValues, originalRgbValues, blueIndexConv, blueIndex, kernelItem);
            AdjustColorValue(ref intermediateRgbValues, originalRgbValues, greenIndexConv, greenIndex, kernelItem);

            
          }
        }
      });

      // Parallel.For returns only after every row is done, so this vertical pass reads a finished
      // horizontal result.
      Parallel.For(0, height, y =>
      {
        for (int x = 0; x < width; x++)
        {
          GetPixelColorIndices(x, y, bmpData.Stride, bpp, out var blueIndex, out var greenIndex, out var redIndex);
          for (int k = 0; k < kernelSize; k++)
          {
            var kernelItem = kernel[k];
            var convY = (y + k - radius) % height;
            convY = convY < 0 ? height + convY : convY;
            GetPixelColorIndices(x, convY, originalData.Stride, bpp, out var blueIndexConv, out var greenIndexConv, out var redIndexConv);
            

            AdjustColorValue(ref rgbValues, intermediateRgbValues, redIndexConv, redIndex, kernelItem);
            AdjustColorValue(ref rgbValues, intermediateRgbValues, blueIndexConv, blueIndex, kernelItem);
            AdjustColorValue(ref rgbValues, intermediateRgbValues, greenIndexConv, greenIndex, kernelItem);
            
          }
          rgbValues[redIndex + 1] = 255;
        }
      });

      



      // Copy the RGB values back to the bitmap
      Marshal.Copy(rgbValues, 0, ptr, numBytes);
      // Writes the unchanged source bytes back before unlocking the original bitmap.
      Marshal.Copy(originalRgbValues, 0, originalPtr, numBytes);
      originalBitmap.UnlockBits(originalData);
      // Unlock the bits.
      output.UnlockBits(bmpData);

      
      return output;
    }

    /// <summary>
    /// Adds one kernel tap to the accumulator: the source byte times the weight, rounded per tap
    /// and capped at 255. Example: source 200 with weight 0.1 adds 20.
    /// </summary>
    private static void AdjustColorValue(ref byte[] intermediateRgbValues, byte[] originalRgbValues, int oldIndex, int newIndex, double kernelRowItem)
    {
      var val = Math.Round(originalRgbValues[oldIndex] * kernelRowItem);
      var accumValue = intermediateRgbValues[newIndex] + val;
      if (accumValue > 255)
        accumValue = 255;
      intermediateRgbValues[newIndex] = (byte)accumValue;
    }

    /// <summary>
    /// Samples exp(−x²/(2σ²)) for x from −radius to radius, then divides by the sum so the weights
    /// add to 1. Example: radius 3 and sigma 0.5 give a centre weight of about 0.787 and about
    /// 0.106 at x=±1.
    /// </summary>
    private static double[] ComputeOneDimensionGaussianKernel(double sigma, int radius)
    {
      int kernelSize = 2 * radius + 1;
      var kernel = new double[kernelSize];
      double expFactor = -1 / (2 * Math.Pow(sigma, 2));
      double total = 0;
      for (int i = 0; i < kernelSize; i++)
      {
        int x = i - radius;
        var val = Math.Exp(Math.Pow(x, 2) * expFactor);
        kernel[i] = val;
        total += val;
      }

      var recip = 1 / total;

      for (int i = 0; i < kernelSize; i++)
      {
        kernel[i] = kernel[i] * recip;
      }

      return kernel;

    }


    /// <summary>
    /// width, height and borderWidth share one unit and convert the border into pixel bands.
    /// Example: width 2.0, borderWidth 0.1 and 1000 pixels give a 50-pixel band. Returns null when
    /// two horizontal bands do not fit in the image width. Band pixels are blended with their
    /// mirror pixels on the opposite edge so that opposite edges match.
    /// </summary>
    public static System.Drawing.Bitmap MakeTileable(System.Drawing.Bitmap originalBitmap, double width, double height, double borderWidth, bool blendXDir, bool blendYDir)
    {
      var pixelsInWidth = originalBitmap.Width;
      var pixelsInHeight = originalBitmap.Height;
      var pixelsBlendWidth =  (int)Math.Round(borderWidth / width * pixelsInWidth);
      var maxX = pixelsInWidth - 2 * pixelsBlendWidth;
      if (maxX < 0)
        return null;
      var pixelsBlendHeight = (int)Math.Round(borderWidth / height * pixelsInHeight);
      var output = new System.Drawing.Bitmap(pixelsInWidth, pixelsInHeight);
      var rect = new System.Drawing.Rectangle(0, 0, pixelsInWidth, pixelsInHeight);
      var bmpData = output.LockBits(rect, ImageLockMode.ReadWrite, originalBitmap.PixelFormat);

      // Get the address of the first line.
      IntPtr ptr = bmpData.Scan0;

      // For 32-bit there are 4 bytes per pixel, 1 for each R, G, B and A
      int numBytes = Math.Abs(bmpData.Stride) * pixelsInHeight;
      byte[] rgbValues = new byte[numBytes];

      var originalData = originalBitmap.LockBits(rect, ImageLockMode.ReadOnly, originalBitmap.PixelFormat);

      // Get the address of the first line.
      IntPtr originalPtr = originalData.Scan0;

      // Declare an array to hold the bytes of the bitmap.
      byte[] originalRgbValues = new byte[numBytes];

      // Copy the RGB values into the array.
      Marshal.Copy(originalPtr, originalRgbValues, 0, numBytes);
      // Both working buffers start as copies of the original, so pixels outside the bands pass
      // through unchanged.
      Marshal.Copy(originalPtr, rgbValues, 0, numBytes);

      // Copy the RGB values into the array.
      byte[] intermediateRgbValues = new byte[numBytes];
      Marshal.Copy(originalPtr, intermediateRgbValues, 0, numBytes);
      var bpp = System.Drawing.Image.GetPixelFormatSize(bmpData.PixelFormat) / 8;
      // The X pass writes both the intermediate buffer and the output, so the Y pass can read the
      // X-blended values.
      if (blendXDir)
      {
        Parallel.For(0, pixelsInHeight, y =>
        {
          for (int x = 0; x < pixelsInWidth; x++)
          {
            if (x >= pixelsBlendWidth && x < pixelsInWidth - pixelsBlendWidth && y >= pixelsBlendHeight && y < pixelsInHeight - pixelsBlendHeight)
              continue;
            var xNeg = x;
            // Mirror partner across the vertical centre line: x=0 pairs with the last column.
            var xPos = pixelsInWidth - x - 1;
            GetPixelColorIndices(x, y, bmpData.Stride, bpp, out var blueIndex, out var greenIndex, out var redIndex);
            if (xNeg < pixelsBlendWidth || xNeg >= pixelsInWidth - pixelsBlendWidth)
            {
              // The weight of the pixel's own colour grows from one half at the edge inward and
              // reaches 1 at the inner end of the band. At the edge both pixels take the mean of the
              // two edges, so both edges end up matching.
              double tPos = Math.Min(1.0, 0.5 + Math.Min(x, pixelsInWidth - x - 1) / (2.0 * pixelsBlendWidth));
              double tNeg = 1.0 - tPos;

              // Example with a 50-pixel band: x=0 gives tPos 0.5, x=25 gives 0.75 and x=49 gives
              // 0.99; the last column mirrors x=0 and also gives 0.5.
              GetPixelColorIndices(xNeg, y, originalData.Stride, bpp, out var blueIndexConvNeg,
                out var greenIndexConvPosNeg, out var redIndexConvNeg);

              


              var colRNeg = originalRgbValues[redIndexConvNeg];
              // Each value is written back to the same byte index it was read from, so channels
              // stay paired whatever the variable names say.
              var colGNeg = originalRgbValues[blueIndexConvNeg];
              var colBNeg = originalRgbValues[greenIndexConvPosNeg];
              var colANeg = originalRgbValues[redIndexConvNeg + 1];
              GetPixelColorIndices(xPos, y, originalData.Stride, bpp, out var blueIndexConvPos, out var greenIndexConvPos, out var redIndexConvPos);
              var colRPos = originalRgbValues[redIndexConvPos];
              var colGPos = originalRgbValues[blueIndexConvPos];
              var colBPos = originalRgbValues[greenIndexConvPos];
              var colAPos = originalRgbValues[redIndexConvPos + 1];
              // The byte cast truncates, so 127.9 becomes 127.
              intermediateRgbValues[redIndex] = (byte)(tPos * colRNeg + tNeg * colRPos);
              intermediateRgbValues[blueIndex] = (byte)(tPos * colGNeg + tNeg * colGPos);
              intermediateRgbValues[greenIndex] = (byte)(tPos * colBNeg + tNeg * colBPos);
              intermediateRgbValues[redIndex + 1] = (byte)(tPos * colANeg + tNeg * colAPos);


              rgbValues[redIndex] = intermediateRgbValues[redIndex];
              rgbValues[blueIndex] = intermediateRgbValues[blueIndex];
              rgbValues[greenIndex] = intermediateRgbValues[greenIndex];
              rgbValues[redIndex + 1] = intermediateRgbValues[redIndex + 1];
              
            }
          }
        });

      }

      // Reads only the X-blended intermediate buffer, which this pass never writes, so parallel
      // rows see stable input and corner pixels end up blended in both directions.
      if (blendYDir)
      {
        Parallel.For(0, pixelsInHeight, y =>
        {
          for (int x = 0; x < pixelsInWidth; x++)
          {
            GetPixelColorIndices(x, y, bmpData.Stride, bpp, out var blueIndex, out var greenIndex, out var redIndex);
            var yNeg = y;
            var yPos = pixelsInHeight - y - 1;
            if (yNeg < pixelsBlendHeight || yNeg >= pixelsInHeight - pixelsBlendHeight)
            {
              GetPixelColorIndices(x, yNeg, originalData.Stride, bpp, out var blueIndexConvNeg,
                out var greenIndexConvNeg, out var redIndexConvNeg);
              // Same ramp as the X pass, measured from the nearer of the top and bottom edges.
              double tPos = Math.Min(1.0, 0.5 + Math.Min(y, pixelsInHeight - y - 1) / (2.0 * pixelsBlendHeight));
              double tNeg = 1.0 - tPos;
              var colRNeg = intermediateRgbValues[redIndexConvNeg];
              var colGNeg = intermediateRgbValues[blueIndexConvNeg];
              var colBNeg = intermediateRgbValues[greenIndexConvNeg];
              var colANeg = intermediateRgbValues[redIndexConvNeg + 1];
              GetPixelColorIndices(x, yPos, originalData.Stride, bpp, out var blueIndexConvPos, out var greenIndexConvPos, out var redIndexConvPos);
              var colRPos = intermediateRgbValues[redIndexConvPos];
              var colGPos = intermediateRgbValues[blueIndexConvPos];
              var colBPos = intermediateRgbValues[greenIndexConvPos];
              var colAPos = intermediateRgbValues[redIndexConvPos + 1];
              rgbValues[redIndex] = (byte)(tPos * colRNeg + tNeg * colRPos);
              rgbValues[blueIndex] = (byte)(tPos * colGNeg + tNeg * colGPos);
              rgbValues[greenIndex] = (byte)(tPos * colBNeg + tNeg * colBPos);
              rgbValues[redIndex + 1] = (byte)(tPos * colANeg + tNeg * colAPos);
            }
          }
        });
      }

      // Copy the RGB values back to the bitmap
      Marshal.Copy(rgbValues, 0, ptr, numBytes);
      Marshal.Copy(originalRgbValues, 0, originalPtr, numBytes);
      originalBitmap.UnlockBits(originalData);
      // Unlock the bits.
      output.UnlockBits(bmpData);

      return output;
    }

    /// <summary>
    /// JPEG is lossy and has no alpha channel, so transparency is lost in the encoded string.
    /// </summary>
    public static string ToBase64(System.Drawing.Bitmap bitmap)
    {
      using (MemoryStream stream = new MemoryStream())
      {
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);

        return Convert.ToBase64String(stream.ToArray());
      }
    }

    /// <summary>
    /// Renders the material's preview icon at the requested size, or returns null when DynamicIcon
    /// reports failure.
    /// </summary>
    public static System.Drawing.Bitmap GetMaterialPreview(this Material self, int width, int height)
    {
      if (self.RenderMaterial.DynamicIcon(new System.Drawing.Size(width, height), out System.Drawing.Bitmap bitmap,
            DynamicIconUsage.Normal))
        return bitmap;
      return null;
    }

    /// <summary>
    /// Samples the HDR texture at every pixel, applies gamma 2.2, clamps to 8 bits and flips rows
    /// so that V=0 lands on the bottom row. Returns null if the new content is not a RenderTexture.
    /// </summary>
    public static Eto.Drawing.Bitmap ConvertHDRtoSimpleImage(string hdrFilePath)
    {
      var texture = RenderContentType.NewContentFromTypeId(ContentUuids.HDRTextureType);
      texture.Filename = hdrFilePath;
      var rTexture = texture as RenderTexture;
      if (rTexture == null)
        return null;
      rTexture.PixelSize(out int width, out int height, out int _);
      var evaluator = rTexture.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.Normal);
      var bitmap = new Eto.Drawing.Bitmap(width, height, Eto.Drawing.PixelFormat.Format24bppRgb);
      var lockedBitmap = new LockBitmap(bitmap);
      lockedBitmap.LockBits();
      Func<float, float, float> gammaCorrect =
        (float value, float gamma) => (float) Math.Pow(Math.Max(0f, value), 1f / gamma);
      Func<float, byte> fToInt8 = (float value) => (byte) RhinoMath.Clamp(value, 0f, 255f);

      for (int y = 0; y < height; y++)
      for (int x = 0; x < width; x++)
      {
        // Both ends are included: width 5 gives u = 0, 0.25, 0.5, 0.75, 1.
        var u = (double) x / (width - 1);
        var v = (double) y / (height - 1);
        var uv = new Point3d(u, v, 0.0);
        var color = evaluator.GetColor(uv, Vector3d.Zero, Vector3d.Zero);
        var r = gammaCorrect(color.R, 2.2f);
        var g = gammaCorrect(color.G, 2.2f);
        var b = gammaCorrect(color.B, 2.2f);
        var bColor = Eto.Drawing.Color.FromArgb(fToInt8(r * 255f), fToInt8(g * 255f), fToInt8(b * 255f));
        // Row height−1−y puts texture V=0 at the bottom of the image.
        lockedBitmap.SetPixel(x, height - 1 - y, bColor);
      }

      lockedBitmap.UnlockBits();
      return bitmap;
    }

    /// <summary>
    /// Icons become their frame at scale 1, and a missing frame yields null. A bitmap is
    /// round-tripped through a PNG stream and then copied, so the result does not depend on the
    /// stream, which GDI+ would otherwise need kept open. Any other image type returns null.
    /// </summary>
    public static System.Drawing.Bitmap ToSystemDrawing(this Eto.Drawing.Image image)
    {
      if (image == null)
        return null;
      if (image is Eto.Drawing.Icon icon)
      {
        image = icon.GetFrame(1f)?.Bitmap;
      }

      if (image is Eto.Drawing.Bitmap bmp)
      {
        var bmi = new MemoryStream();
        bmp.Save(bmi, Eto.Drawing.ImageFormat.Png);
        bmi.Position = 0;
        System.Drawing.Bitmap sd;
        using (var streamed = new System.Drawing.Bitmap(bmi))
          sd = new System.Drawing.Bitmap(streamed);
        bmi.Close();
        bmi.Dispose();
        return sd;
      }

      return null;
    }


  }

}
