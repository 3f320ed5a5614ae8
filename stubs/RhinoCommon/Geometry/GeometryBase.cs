// Stand-in for RhinoCommon (Rhino can't be had here): the geometry base class, written from what the project calls.
using System;
using System.Collections.Generic;
using Rhino.Collections;
using Rhino.DocObjects;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        ArchivableDictionary m_userDictionary;
        Rhino.DocObjects.Custom.UserDataList m_userData;
        public virtual bool IsValid => true;
        public bool IsValidWithLog(out string log) { log = IsValid ? "" : "invalid object"; return IsValid; }
        public bool Disposed { get; private set; }
        public ArchivableDictionary UserDictionary => m_userDictionary ?? (m_userDictionary = new ArchivableDictionary());
        public Rhino.DocObjects.Custom.UserDataList UserData => m_userData ?? (m_userData = new Rhino.DocObjects.Custom.UserDataList(this));
        public bool HasUserData => (m_userDictionary != null && m_userDictionary.Count > 0) || (m_userData != null && m_userData.Count > 0);
        internal void CopyUserDataFrom(CommonObject other)
        {
            m_userDictionary = other.m_userDictionary?.Clone();
            if (other.m_userData != null) foreach (var ud in other.m_userData.Items) if (ud.CopyOnDuplicate) UserData.Add(ud.DuplicateFor(this));
        }
        /// <summary>
        /// In RhinoCommon, Dispose also frees the native object; this stub only sets Disposed, so
        /// nothing is released and the object stays usable afterwards.
        /// </summary>
        public void Dispose() { Disposed = true; GC.SuppressFinalize(this); }
        /// <summary>Curves only (the form the project round-trips); other objects give null.</summary>
        public string ToJSON(Rhino.FileIO.SerializationOptions options) => this is Rhino.Geometry.Curve c ? c.ToJsonText() : null;
        public static CommonObject FromJSON(string json) => Rhino.Geometry.Curve.FromJsonText(json);
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        readonly Dictionary<string, string> m_userStrings = new Dictionary<string, string>();
        public virtual ObjectType ObjectType => ObjectType.None;
        public virtual bool HasBrepForm => false;
        public virtual bool IsDeformable => true;
        public virtual bool MakeDeformable() => true;
        /// <summary>
        /// Always false in this stub; in RhinoCommon it is true for geometry owned by a document
        /// object.
        /// </summary>
        public bool IsDocumentControlled => false;
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract GeometryBase Duplicate();
        /// <summary>
        /// A full Duplicate here; RhinoCommon's DuplicateShallow shares the source's underlying
        /// data until one of them is changed.
        /// </summary>
        public GeometryBase DuplicateShallow() => Duplicate();
        public BoundingBox GetBoundingBox(Transform xform)
        {
            var g = Duplicate(); if (g == null || !g.Transform(xform)) return BoundingBox.Empty; return g.GetBoundingBox(true);
        }
        public BoundingBox GetBoundingBox(Plane plane) => GetBoundingBox(Geometry.Transform.ChangeBasis(Plane.WorldXY, plane));
        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
        {
            var b = GetBoundingBox(plane); worldBox = new Box(plane, new Interval(b.Min.X, b.Max.X), new Interval(b.Min.Y, b.Max.Y), new Interval(b.Min.Z, b.Max.Z)); return b;
        }
        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(x, y, z));
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public bool Scale(double factor) => Transform(Geometry.Transform.Scale(Point3d.Origin, factor));
        public bool SetUserString(string key, string value) { if (value == null) m_userStrings.Remove(key); else m_userStrings[key] = value; return true; }
        public string GetUserString(string key) => m_userStrings.TryGetValue(key, out var v) ? v : null;
        public System.Collections.Specialized.NameValueCollection GetUserStrings() { var c = new System.Collections.Specialized.NameValueCollection(); foreach (var kv in m_userStrings) c.Add(kv.Key, kv.Value); return c; }
        public int UserStringCount => m_userStrings.Count;
        public bool DeleteUserString(string key) => m_userStrings.Remove(key);
        public void DeleteAllUserStrings() => m_userStrings.Clear();
        /// <summary>Copies user strings, user dictionary and user data onto a duplicate.</summary>
        protected T CopyBaseTo<T>(T target) where T : GeometryBase
        {
            foreach (var kv in m_userStrings) target.m_userStrings[kv.Key] = kv.Value;
            target.CopyUserDataFrom(this); return target;
        }
        public virtual GeometryBase ComponentIndexGeometry(ComponentIndex ci) => null;
    }
}
