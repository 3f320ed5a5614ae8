/*
 * Attaches plugin data to Rhino objects as two UserData classes and persists each one through a
 * single ArchivableDictionary. DrawOnMeshUserData stores a mesh id, a list of picked points, a
 * curve degree and a knot style. VertexGroupUserData stores a list of VertexGroup entries and
 * looks them up by id or by name. Each class routes its IUndoRedo Read and Write to its archive
 * Read and Write, so file saving and undo snapshots use one format. OnDuplicate gives each copy
 * its own list.
 */
using Callavo;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GaltaLio
{
    /// <summary>
    /// UserData for a curve drawn on a mesh: the mesh it was drawn on,
    /// the picked points, the curve degree and the knot style
    /// </summary>
    [Guid("13520098-44c6-4981-b198-f4684c2ff0bb")]
    public class DrawOnMeshUserData : UserData, IUndoRedo
    {
        /// <summary>
        /// Stays Guid.Empty until it is assigned. Read keeps the current value when the archive has
        /// no "mesh" key.
        /// </summary>
        public Guid Mesh { get; set; } = Guid.Empty;
        public List<Point3d> Points { get; set; } = new List<Point3d>();
        public int Degree { get; set; } = 3;
        public CurveKnotStyle Style { get; set; } = CurveKnotStyle.Chord;
        /// <summary>
        /// Always true, so the data is saved even when Points is empty.
        /// </summary>
        public override bool ShouldWrite => true;
        protected override void OnDuplicate(UserData source)
        {
            if (source is DrawOnMeshUserData data)
            {
                this.Mesh = data.Mesh;
                // Point3d is a struct, so the new list holds its own point values and does not
                // share them with the source.
                this.Points = new List<Point3d>(data.Points);
                this.Degree = data.Degree;
                this.Style = data.Style;
            }
        }
        protected override bool Read(BinaryArchiveReader archive)
        {
            ArchivableDictionary dict = archive.ReadDictionary();
            if (dict.ContainsKey("mesh"))
            {
                this.Mesh = dict.GetGuid("mesh", this.Mesh);
            }
            // A key missing from the archive leaves the current value, so a fresh instance keeps
            // degree 3 and Chord.
            this.Degree = dict.GetInteger("degree", this.Degree);
            // The knot style is stored as its integer value and cast back to the enum here,
            // matching Write.
            this.Style = (CurveKnotStyle) dict.GetInteger("knotstyle", (int) this.Style);
            if (dict.ContainsKey("points"))
            {
                // Points are stored as a PolylineCurve, and ToPolyline returns that curve's
                // vertices in order, which rebuilds the list.
                var pl = dict["points"] as PolylineCurve;
                this.Points = new List<Point3d>(pl.ToPolyline());
            }
            return true;
        }

        protected override bool Write(BinaryArchiveWriter archive)
        {
            ArchivableDictionary dict = new ArchivableDictionary();
            dict.Set("degree", this.Degree);
            dict.Set("knotstyle", (int)this.Style);
            dict.Set("mesh", this.Mesh);
            // Wrapping the points in a PolylineCurve lets the dictionary hold the whole list as
            // one entry under "points".
            dict.Set("points", new PolylineCurve(this.Points));
            archive.WriteDictionary(dict);
            return true;
        }

        void IUndoRedo.Read(BinaryArchiveReader archive)
        {
            // The bool result is discarded because the IUndoRedo method returns void.
            this.Read(archive);
        }

        void IUndoRedo.Write(BinaryArchiveWriter archive)
        {
            this.Write(archive);
        }
    }

    /// <summary>
    /// UserData for grouping vertices on a mesh.
    /// multiple groups can exist per mesh, each found by its id or name
    /// </summary>
    [Guid("ecdcd68d-7d05-4ff5-876d-451768d3a3a7")]
    public class VertexGroupUserData : UserData, IUndoRedo
    {
        /// <summary>
        /// Only OnDuplicate and Read replace the list. Other code changes its contents.
        /// </summary>
        public List<VertexGroup> Groups { get; private set; } = new List<VertexGroup>();

        /// <summary>
        /// An object with no groups writes nothing.
        /// </summary>
        public override bool ShouldWrite => Groups.Count > 0;

        /// <summary>
        /// Returns the first group with a matching Id, or null when none matches.
        /// </summary>
        public VertexGroup FindFromId(Guid id)
        {
            foreach (var group in Groups)
            {
                if (group.Id == id)
                {
                    return group;
                }
            }
            return null;
        }

        public VertexGroup FindFromName(string name)
        {
            // A null or empty name returns null at once, even if some group has an empty Name.
            if (String.IsNullOrEmpty(name))
            {
                return null;
            }
            foreach (var group in Groups)
            {
                // Uses ordinal, case-sensitive string equality, and the first match wins when
                // names repeat.
                if (group.Name == name)
                {
                    return group;
                }
            }
            return null;
        }

        protected override void OnDuplicate(UserData source)
        {
            if(source is VertexGroupUserData groups){
                // The list is new, but it holds the same VertexGroup objects as the source, so a
                // change to a group is seen through both.
                this.Groups = new List<VertexGroup>(groups.Groups);
            }
        }

        protected override bool Read(BinaryArchiveReader archive)
        {
            // Replaces the whole list with the groups read from the archive.
            this.Groups = VertexGroup.Read(archive.ReadDictionary());
            return true;
        }

        protected override bool Write(BinaryArchiveWriter archive)
        {
            ArchivableDictionary dict = new ArchivableDictionary();
            VertexGroup.Write(dict, this.Groups);
            archive.WriteDictionary(dict);
            return true;
        }

        public static VertexGroupUserData Get(RhinoObject obj)
        {
            // Looks the data up by its type, and the "as" cast yields null when the object carries
            // no VertexGroupUserData.
            UserData ud = obj.Attributes.UserData.Find(ThisType);
            return ud as VertexGroupUserData;
        }
        public static Type ThisType = typeof(VertexGroupUserData);

        void IUndoRedo.Read(BinaryArchiveReader archive)
        {
            this.Read(archive);
        }

        void IUndoRedo.Write(BinaryArchiveWriter archive)
        {
            this.Write(archive);
        }

    }
}
