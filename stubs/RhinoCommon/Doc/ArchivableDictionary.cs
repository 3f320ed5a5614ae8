// Stand-in for RhinoCommon (Rhino can't be had here): the string-keyed dictionary that Rhino archives, written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Collections
{
    /// <summary>
    /// Values keep the object they were set with; sequences come back as arrays once the dictionary has been through an archive.
    /// </summary>
    public partial class ArchivableDictionary : ICollection<KeyValuePair<string, object>>
    {
        readonly List<KeyValuePair<string, object>> m_items = new List<KeyValuePair<string, object>>();
        readonly Dictionary<string, int> m_index = new Dictionary<string, int>();

        public ArchivableDictionary() { }
        public ArchivableDictionary(int version) { Version = version; }
        public ArchivableDictionary(int version, string name) { Version = version; Name = name; }
        public ArchivableDictionary(Rhino.Runtime.CommonObject parent) { }

        public int Version { get; set; }
        public string Name { get; set; } = "";
        public int Count => m_items.Count;
        public bool IsReadOnly => false;
        public string[] Keys => m_items.Select(kv => kv.Key).ToArray();
        public object[] Values => m_items.Select(kv => kv.Value).ToArray();
        public bool ContainsKey(string key) => key != null && m_index.ContainsKey(key);
        public object this[string key]
        {
            get => TryGetValue(key, out var v) ? v : throw new KeyNotFoundException(key);
            set => SetItem(key, value);
        }
        public bool TryGetValue(string key, out object value)
        {
            if (key != null && m_index.TryGetValue(key, out int i)) { value = m_items[i].Value; return true; }
            value = null; return false;
        }
        public bool Remove(string key)
        {
            if (key == null || !m_index.TryGetValue(key, out int i)) return false;
            m_items.RemoveAt(i); Reindex(); return true;
        }
        public void Clear() { m_items.Clear(); m_index.Clear(); }
        public object Pop(string key) { TryGetValue(key, out var v); Remove(key); return v; }
        void Reindex() { m_index.Clear(); for (int i = 0; i < m_items.Count; i++) m_index[m_items[i].Key] = i; }
        internal bool SetItem(string key, object value)
        {
            if (key == null) return false;
            var kv = new KeyValuePair<string, object>(key, value);
            if (m_index.TryGetValue(key, out int i)) m_items[i] = kv; else { m_index[key] = m_items.Count; m_items.Add(kv); }
            return true;
        }

        // ---- setting
        public bool Set(string key, bool val) => SetItem(key, val);
        public bool Set(string key, byte val) => SetItem(key, val);
        public bool Set(string key, sbyte val) => SetItem(key, val);
        public bool Set(string key, short val) => SetItem(key, val);
        public bool Set(string key, ushort val) => SetItem(key, val);
        public bool Set(string key, int val) => SetItem(key, val);
        public bool Set(string key, uint val) => SetItem(key, val);
        public bool Set(string key, long val) => SetItem(key, val);
        public bool Set(string key, float val) => SetItem(key, val);
        public bool Set(string key, double val) => SetItem(key, val);
        public bool Set(string key, string val) => SetItem(key, val);
        public bool Set(string key, Guid val) => SetItem(key, val);
        public bool Set(string key, Color val) => SetItem(key, val);
        public bool Set(string key, System.Drawing.Point val) => SetItem(key, val);
        public bool Set(string key, PointF val) => SetItem(key, val);
        public bool Set(string key, Rectangle val) => SetItem(key, val);
        public bool Set(string key, RectangleF val) => SetItem(key, val);
        public bool Set(string key, Size val) => SetItem(key, val);
        public bool Set(string key, SizeF val) => SetItem(key, val);
        public bool Set(string key, Interval val) => SetItem(key, val);
        public bool Set(string key, Point2d val) => SetItem(key, val);
        public bool Set(string key, Point3d val) => SetItem(key, val);
        public bool Set(string key, Point4d val) => SetItem(key, val);
        public bool Set(string key, Vector2d val) => SetItem(key, val);
        public bool Set(string key, Vector3d val) => SetItem(key, val);
        public bool Set(string key, BoundingBox val) => SetItem(key, val);
        public bool Set(string key, Ray3d val) => SetItem(key, val);
        public bool Set(string key, Transform val) => SetItem(key, val);
        public bool Set(string key, Plane val) => SetItem(key, val);
        public bool Set(string key, Line val) => SetItem(key, val);
        public bool Set(string key, Point3f val) => SetItem(key, val);
        public bool Set(string key, Vector3f val) => SetItem(key, val);
        public bool Set(string key, ArchivableDictionary val) => SetItem(key, val);
        public bool Set(string key, GeometryBase val) => SetItem(key, val);
        public bool Set(string key, ObjRef val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<bool> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<byte> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<sbyte> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<short> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<ushort> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<int> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<uint> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<long> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<float> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<double> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<string> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<Guid> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<GeometryBase> val) => SetItem(key, val);
        public bool Set(string key, IEnumerable<ObjRef> val) => SetItem(key, val);
        public bool SetEnumValue<T>(T enumValue) where T : struct, IConvertible => SetEnumValue(typeof(T).Name, enumValue);
        public bool SetEnumValue<T>(string key, T enumValue) where T : struct, IConvertible => SetItem(key, enumValue.ToString());
        public bool AddContentsFrom(ArchivableDictionary source)
        {
            if (source == null) return false;
            foreach (var kv in source.m_items) if (!ContainsKey(kv.Key)) SetItem(kv.Key, kv.Value);
            return true;
        }
        public bool ReplaceContentsWith(ArchivableDictionary source)
        {
            if (source == null) return false;
            Clear(); foreach (var kv in source.m_items) SetItem(kv.Key, kv.Value);
            return true;
        }

        // ---- getting (numbers convert between their types; a missing key or another type gives the default)
        bool TryGet<T>(string key, out T value)
        {
            value = default(T);
            if (!TryGetValue(key, out var v) || v == null) return false;
            if (v is T t) { value = t; return true; }
            // Only in this stub does a stored number convert to the requested numeric type. For
            // example, an int 3 read with TryGetDouble gives 3.0, and a long too large for int
            // read with TryGetInteger gives false through the caught OverflowException.
            // RhinoCommon's typed getters succeed only when the stored value already is the
            // requested type.
            if (IsNumber(v) && IsNumberType(typeof(T)))
            {
                try { value = (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture); return true; } catch (OverflowException) { return false; }
            }
            return false;
        }
        static bool IsNumber(object v) => v is int || v is double || v is float || v is long || v is short || v is byte || v is uint || v is ushort || v is sbyte;
        static bool IsNumberType(Type t) => t == typeof(int) || t == typeof(double) || t == typeof(float) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ushort) || t == typeof(sbyte);
        T Get<T>(string key) => TryGet(key, out T v) ? v : throw new KeyNotFoundException(key);
        T Get<T>(string key, T defaultValue) => TryGet(key, out T v) ? v : defaultValue;

        public bool TryGetBool(string key, out bool value) => TryGet(key, out value);
        public bool TryGetInteger(string key, out int value) => TryGet(key, out value);
        public bool TryGetDouble(string key, out double value) => TryGet(key, out value);
        public bool TryGetFloat(string key, out float value) => TryGet(key, out value);
        public bool TryGetString(string key, out string value) => TryGet(key, out value);
        public bool TryGetGuid(string key, out Guid value) => TryGet(key, out value);
        public bool TryGetPoint3d(string key, out Point3d value) => TryGet(key, out value);
        public bool TryGetVector3d(string key, out Vector3d value) => TryGet(key, out value);
        public bool TryGetPlane(string key, ref Plane value) { if (!TryGet(key, out Plane v)) return false; value = v; return true; }
        public bool TryGetColor(string key, out Color value) => TryGet(key, out value);
        public bool TryGetTransform(string key, out Transform value) => TryGet(key, out value);
        public bool TryGetDictionary(string key, out ArchivableDictionary value) => TryGet(key, out value);
        public bool TryGetBytes(string key, out byte[] value)
        {
            value = null;
            if (!TryGetValue(key, out var v) || !(v is IEnumerable<byte> e)) return false;
            value = e as byte[] ?? e.ToArray(); return true;
        }
        public bool TryGetEnumValue<T>(string key, out T enumValue) where T : struct, IConvertible
        {
            enumValue = default(T);
            if (!TryGetValue(key, out var v) || v == null) return false;
            if (v is string s) return Enum.TryParse(s, out enumValue);
            if (v is T t) { enumValue = t; return true; }
            if (IsNumber(v)) { enumValue = (T)Enum.ToObject(typeof(T), Convert.ToInt64(v)); return true; }
            return false;
        }

        public bool GetBool(string key) => Get<bool>(key);
        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public int GetInteger(string key) => Get<int>(key);
        public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
        public double GetDouble(string key) => Get<double>(key);
        public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
        public float GetFloat(string key) => Get<float>(key);
        public float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public string GetString(string key) => Get<string>(key);
        public string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public Guid GetGuid(string key) => Get<Guid>(key);
        public Guid GetGuid(string key, Guid defaultValue) => Get(key, defaultValue);
        public Point3d GetPoint3d(string key) => Get<Point3d>(key);
        public Point3d GetPoint3d(string key, Point3d defaultValue) => Get(key, defaultValue);
        public Vector3d GetVector3d(string key) => Get<Vector3d>(key);
        public Vector3d GetVector3d(string key, Vector3d defaultValue) => Get(key, defaultValue);
        public Plane GetPlane(string key) => Get<Plane>(key);
        public Plane GetPlane(string key, Plane defaultValue) => Get(key, defaultValue);
        public Color GetColor(string key) => Get<Color>(key);
        public Color GetColor(string key, Color defaultValue) => Get(key, defaultValue);
        public ArchivableDictionary GetDictionary(string key) => Get<ArchivableDictionary>(key);
        public ArchivableDictionary GetDictionary(string key, ArchivableDictionary defaultValue) => Get(key, defaultValue);
        public byte[] GetBytes(string key) => TryGetBytes(key, out var b) ? b : throw new KeyNotFoundException(key);
        public byte[] GetBytes(string key, byte[] defaultValue) => TryGetBytes(key, out var b) ? b : defaultValue;
        public T GetEnumValue<T>() where T : struct, IConvertible => GetEnumValue<T>(typeof(T).Name);
        public T GetEnumValue<T>(string key) where T : struct, IConvertible => TryGetEnumValue(key, out T v) ? v : throw new KeyNotFoundException(key);
        public bool RemoveEnumValue<T>() where T : struct, IConvertible => Remove(typeof(T).Name);

        /// <summary>A copy: nested dictionaries are copied and geometry is duplicated; other values are shared.</summary>
        public ArchivableDictionary Clone()
        {
            var c = new ArchivableDictionary(Version, Name);
            foreach (var kv in m_items)
            {
                object v = kv.Value;
                if (v is ArchivableDictionary d) v = d.Clone();
                else if (v is GeometryBase g) v = g.Duplicate();
                else if (v is Array a) v = a.Clone();
                c.SetItem(kv.Key, v);
            }
            return c;
        }

        // ---- ICollection
        public void Add(KeyValuePair<string, object> item) => SetItem(item.Key, item.Value);
        public bool Contains(KeyValuePair<string, object> item) => TryGetValue(item.Key, out var v) && Equals(v, item.Value);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => m_items.CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<string, object> item) => Contains(item) && Remove(item.Key);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
