// Stand-in for RhinoCommon (Rhino can't be had here): custom user data attached to objects, written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects.Custom
{
    /// <summary>Plug-in data attached to geometry or attributes; copied with its owner through OnDuplicate, archived through Write/Read.</summary>
    public partial class UserData : IDisposable
    {
        protected UserData() { }
        public Rhino.Runtime.CommonObject Owner { get; internal set; }
        public virtual string Description => GetType().Name;
        public virtual bool ShouldWrite => false;
        public Transform Transform { get; set; } = Transform.Identity;
        protected virtual void OnDuplicate(UserData source) { }
        protected virtual void OnTransform(Transform transform) { Transform = transform * Transform; }
        protected virtual bool Read(BinaryArchiveReader archive) => true;
        protected virtual bool Write(BinaryArchiveWriter archive) => true;

        internal bool CopyOnDuplicate => true;
        /// <summary>A new instance of the same type, filled by its OnDuplicate from this one.</summary>
        internal UserData DuplicateFor(Rhino.Runtime.CommonObject owner)
        {
            var copy = (UserData)Activator.CreateInstance(GetType(), true);
            copy.Transform = Transform;
            copy.OnDuplicate(this);
            copy.Owner = owner;
            return copy;
        }
        internal void ApplyTransform(Transform xform) => OnTransform(xform);
        internal bool WriteTo(BinaryArchiveWriter archive) => Write(archive);
        internal bool ReadFrom(BinaryArchiveReader archive) => Read(archive);

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        public static bool Copy(Rhino.Runtime.CommonObject source, Rhino.Runtime.CommonObject destination)
        {
            if (source == null || destination == null) return false;
            foreach (var ud in source.UserData.Items) destination.UserData.Add(ud.DuplicateFor(destination));
            return true;
        }
        /// <summary>
        /// This stub ignores every argument and moves nothing, unlike RhinoCommon, which moves the
        /// object's user data into storage kept under the given id.
        /// </summary>
        public static void MoveUserDataFrom(Rhino.Runtime.CommonObject objectWithUserData, Guid id, bool append) { }
    }

    public partial class UserDataList : IEnumerable<UserData>
    {
        readonly Rhino.Runtime.CommonObject m_owner;
        readonly List<UserData> m_items = new List<UserData>();
        internal UserDataList(Rhino.Runtime.CommonObject owner) { m_owner = owner; }
        public int Count => m_items.Count;
        internal IEnumerable<UserData> Items => m_items.ToList();
        /// <summary>Adds the data to the owner; one item per type, as Rhino keys user data by its class id.</summary>
        public bool Add(UserData userdata)
        {
            if (userdata == null || m_items.Contains(userdata) || m_items.Any(u => u.GetType() == userdata.GetType())) return false;
            userdata.Owner = m_owner;
            m_items.Add(userdata);
            return true;
        }
        public UserData Find(Type userdataType) => userdataType == null ? null : m_items.FirstOrDefault(u => userdataType.IsInstanceOfType(u));
        public bool Remove(UserData userdata)
        {
            if (userdata == null || !m_items.Remove(userdata)) return false;
            userdata.Owner = null; return true;
        }
        public void Purge() { foreach (var u in m_items) u.Owner = null; m_items.Clear(); }
        public bool Contains(Guid userdataId) => m_items.Any(u => u.GetType().GUID == userdataId);
        public IEnumerator<UserData> GetEnumerator() => m_items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
