using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System;

namespace Callavo
{
    /// <summary>
    /// Receives progress messages from long operations.
    /// </summary>
    public delegate void TextProgressReporter(string message);

    /// <summary>
    /// An object whose state UndoRedoManager stores in a record and restores on undo or redo.
    /// </summary>
    public interface IUndoRedo
    {
        void Read(BinaryArchiveReader archive);
        void Write(BinaryArchiveWriter archive);
    }

    /// <summary>
    /// Converts document objects to the meshes an exporter writes.
    /// </summary>
    public interface IExportMeshHandling
    {
        Mesh ConvertRhinoObject(RhinoObject obj);
        bool HasDigitalTextures(RhinoObject obj, out Guid textureId);
    }

    /// <summary>
    /// Kind of a swatch colour.
    /// </summary>
    public enum ColorType
    {
        Global,
        Spot,
        Normal
    }

    public static class StringExtensions
    {
        public static string Tr(this string original) => I18n.Tr(original);
    }
}
