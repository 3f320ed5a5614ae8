/*
 * Exports the current UV layout as outlines. Each storage's mesh is duplicated, its vertices are
 * moved to their UV coordinates scaled by the canvas size, and its naked edges are collected as
 * polylines. All polylines then go to a PDF page or a 3dm file, chosen by the filename's ending.
 * Any exception during export is logged and reported as false.
 */
using System;
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Geometry;
using Rhino.FileIO;

namespace GaltaLio
{
    public static class UvWriter
    {
        /// <summary>
        /// Writes the UVs based on a filename.
        /// </summary>
        /// <param name="filename">The filename. If it has the ending pdf, a pdf is written, if it has the ending 3dm, a 3dm file.</param>
        /// <param name="storages">The storages.</param>
        public static bool WriteUvs(Rhino.RhinoDoc doc, string filename, List<UvUtils.MeshStorage> storages)
        {
            List<Polyline> pls = new List<Polyline>();
            double canvasSize = 0;
            // The shared canvas is the largest CanvasSize of any storage; an empty list leaves it
            // at 0.
            foreach (UvUtils.MeshStorage ms in storages)
            {
                pls.AddRange(StorageToPolyline(ms));
                canvasSize = Math.Max(ms.CanvasSize, canvasSize);
            }
            // This factor converts model units to inches, and is used only for the PDF page size.
            double unitToInch = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Inches);
            try
            {
                // The ending is checked case-sensitively and without a dot; any other ending
                // writes nothing and returns false.
                if (filename.EndsWith("pdf"))
                    return ExportPdf(filename, pls, canvasSize, unitToInch);
                else if (filename.EndsWith("3dm"))
                    return Export3dm(filename, pls, canvasSize);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return false;
            }
            return false;
        }
        private static Polyline[] StorageToPolyline(UvUtils.MeshStorage storage)
        {
            Mesh m = storage.OriginalMesh.DuplicateMesh();
          
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                // UVs are stored as flat x,y pairs, so vertex i reads entries 2i and 2i+1, and z
                // is set to 0.
                m.Vertices.SetVertex(i, storage.Uvs.Uvs[i * 2] * storage.CanvasSize,
                    storage.Uvs.Uvs[i * 2 + 1] * storage.CanvasSize, 0);
            }
            // Naked edges give the boundary outlines of the flattened mesh; a null result becomes
            // an empty array.
            return m.GetNakedEdges() ?? new Polyline[0];
        }
        private static bool ExportPdf(string filename, List<Polyline> pls, double canvasSize, double unitToInch)
        {
            FilePdf pdf = FilePdf.Create();
            // The page is sized at 150 dots per inch. For example, a canvas of 10 in millimetres
            // gives 10 / 25.4 × 150 ≈ 59 dots.
            int width = Convert.ToInt32(canvasSize * unitToInch * 150);
            int height = Convert.ToInt32(canvasSize * unitToInch * 150);

            int page = pdf.AddPage(width, height, 150);

            var background = System.Drawing.Color.FromArgb(0, 255, 255, 255);
            var color = System.Drawing.Color.FromArgb(255, 0, 0, 0);
            float thickness = 1;

            foreach (Polyline pl in pls)
            {
                var points = new System.Drawing.PointF[pl.Count];
                for (int i = 0; i < points.Length; i++)
                {
                    Point3d p = pl[i] * unitToInch * 150 ;
                    // The y value is subtracted from the page height, which flips the vertical
                    // axis between the model's upward y and the drawing's downward y.
                    points[i] = new System.Drawing.PointF(Convert.ToSingle(p.X), Convert.ToSingle(height - p.Y));
                }
                pdf.DrawPolyline(page, points, background, color, thickness);
            }
            pdf.Write(filename);
            return true;
        }
        private static bool Export3dm(string filename, List<Polyline> pls, double canvasSize)
        {
            var file3dm = new File3dm();
            foreach (Polyline pl in pls)
            {
                file3dm.Objects.AddPolyline(pl);
            }
            // A square frame at the origin with the canvas size marks the full UV area next to the
            // outlines.
            Rectangle3d rec = new Rectangle3d(Plane.WorldXY, canvasSize, canvasSize);
            file3dm.Objects.AddPolyline(rec.ToPolyline());
            return file3dm.Write(filename, 6);
        }
    }
}
