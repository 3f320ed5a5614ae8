using Callavo;
using Rhino.Collections;
using Rhino.Geometry;
using System;

namespace GaltaLio
{
    /// <summary>
    /// Reference to a document object by id; equality is by id alone.
    /// </summary>
    public class ActionObject : IEquatable<ActionObject>
    {
        public Guid Id { get; set; } = Guid.Empty;
        public bool IsValid { get; set; } = true;
        public ActionObject Original { get; set; } = null;
        public bool IsReplacing { get; set; } = false;

        /// <summary>
        /// The geometry of the document object with this id, or null when it is missing or of another type.
        /// </summary>
        public T GetGeometry<T>(Rhino.RhinoDoc doc) where T : GeometryBase
        {
            return doc.Objects.FindId(Id)?.Geometry as T;
        }

        public bool Equals(ActionObject other)
        {
            return this.Id == other.Id;
        }
        public override bool Equals(object obj)
        {
            // The cast throws for a non-ActionObject argument.
            return Equals((ActionObject)obj);
        }
        /// <summary>
        /// Every instance hashes to 0 so hash lookups fall back to Equals on the id, at the cost of
        /// linear lookups.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        private string IdKey = "actionobjkey";
        private string OriginalKey = "originalactobjkey";
        private string IsValidKey = "actionobjvalidkey";

        public void Read(ArchivableDictionary dict)
        {
            Id = dict.GetGuid(IdKey);
            var origActObj = new ActionObject();
            // The stored original is read into a local object and assigned to Original.
            if(dict.ContainsKey(OriginalKey))
            {
                origActObj.Read(dict.GetDictionary(OriginalKey));
                Original = origActObj;
            }
            // GetBool throws if the key is missing, so dictionaries must come from Write.
            IsValid = dict.GetBool(IsValidKey);
        }
        public ArchivableDictionary Write()
        {
            var dict = new ArchivableDictionary();
            dict.Set(IdKey, Id);
            if(Original != null)
            {
                var origDict = Original.Write();
                dict.Set(OriginalKey, origDict);
            }
            dict.Set(IsValidKey, IsValid);
            return dict;
        }
    }
}
