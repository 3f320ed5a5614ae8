// Stand-in for RhinoCommon (Rhino can't be had here): binary archives (the stand-in's own byte format), written from what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public enum BinaryArchiveMode { Unset = 0, Read = 1, Write = 2, ReadWrite = 3, Read3dm = 5, Write3dm = 6 }

    public partial class BinaryArchiveWriter
    {
        internal readonly BinaryWriter m_w;
        readonly Stack<long> m_chunks = new Stack<long>();
        internal BinaryArchiveWriter(Stream stream) { m_w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true); }
        internal Stream BaseStream => m_w.BaseStream;
        public bool WriteErrorOccured { get; set; }
        /// <summary>
        /// This is fixed at 70 unless set internally, so it does not report the version of the
        /// archive being written, unlike RhinoCommon.
        /// </summary>
        public int Archive3dmVersion { get; internal set; } = 70;
        public ulong CurrentPosition => (ulong)m_w.BaseStream.Position;

        T Guard<T>(Func<T> f, T failed) { try { return f(); } catch (Exception) { WriteErrorOccured = true; return failed; } }
        void Guard(Action a) { try { a(); } catch (Exception) { WriteErrorOccured = true; } }

        public void Write3dmChunkVersion(int major, int minor) => Guard(() => { m_w.Write(major); m_w.Write(minor); });
        public bool BeginWrite3dmChunk(uint typecode, int majorVersion, int minorVersion) => Guard(() =>
        {
            m_w.Write(typecode); m_chunks.Push(m_w.BaseStream.Position); m_w.Write(0L);
            m_w.Write(majorVersion); m_w.Write(minorVersion); return true;
        }, false);
        public bool BeginWrite3dmChunk(uint typecode, long value) => BeginWrite3dmChunk(typecode, (int)value, 0);
        public bool EndWrite3dmChunk() => Guard(() =>
        {
            if (m_chunks.Count == 0) return false;
            long start = m_chunks.Pop(), end = m_w.BaseStream.Position;
            m_w.BaseStream.Position = start; m_w.Write(end - start - 8); m_w.BaseStream.Position = end; return true;
        }, false);

        public void WriteBool(bool value) => Guard(() => m_w.Write(value));
        public void WriteByte(byte value) => Guard(() => m_w.Write(value));
        public void WriteSByte(sbyte value) => Guard(() => m_w.Write(value));
        public void WriteShort(short value) => Guard(() => m_w.Write(value));
        public void WriteUShort(ushort value) => Guard(() => m_w.Write(value));
        public void WriteInt(int value) => Guard(() => m_w.Write(value));
        public void WriteUInt(uint value) => Guard(() => m_w.Write(value));
        public void WriteInt64(long value) => Guard(() => m_w.Write(value));
        public void WriteSingle(float value) => Guard(() => m_w.Write(value));
        public void WriteDouble(double value) => Guard(() => m_w.Write(value));
        public void WriteString(string value) => Guard(() => { m_w.Write(value != null); if (value != null) m_w.Write(value); });
        public void WriteUtf8String(string value) => WriteString(value);
        public void WriteGuid(Guid value) => Guard(() => m_w.Write(value.ToByteArray()));
        public void WriteColor(Color value) => Guard(() => m_w.Write(value.ToArgb()));
        public void WritePoint(System.Drawing.Point value) { WriteInt(value.X); WriteInt(value.Y); }
        public void WritePointF(PointF value) { WriteSingle(value.X); WriteSingle(value.Y); }
        public void WriteSize(Size value) { WriteInt(value.Width); WriteInt(value.Height); }
        public void WriteSizeF(SizeF value) { WriteSingle(value.Width); WriteSingle(value.Height); }
        public void WriteRectangle(Rectangle value) { WriteInt(value.X); WriteInt(value.Y); WriteInt(value.Width); WriteInt(value.Height); }
        public void WriteRectangleF(RectangleF value) { WriteSingle(value.X); WriteSingle(value.Y); WriteSingle(value.Width); WriteSingle(value.Height); }
        public void WriteInterval(Interval value) { WriteDouble(value.T0); WriteDouble(value.T1); }
        public void WritePoint2d(Point2d value) { WriteDouble(value.X); WriteDouble(value.Y); }
        public void WritePoint3d(Point3d value) { WriteDouble(value.X); WriteDouble(value.Y); WriteDouble(value.Z); }
        public void WritePoint4d(Point4d value) { WriteDouble(value.X); WriteDouble(value.Y); WriteDouble(value.Z); WriteDouble(value.W); }
        public void WriteVector2d(Vector2d value) { WriteDouble(value.X); WriteDouble(value.Y); }
        public void WriteVector3d(Vector3d value) { WriteDouble(value.X); WriteDouble(value.Y); WriteDouble(value.Z); }
        public void WritePoint3f(Point3f value) { WriteSingle(value.X); WriteSingle(value.Y); WriteSingle(value.Z); }
        public void WriteVector3f(Vector3f value) { WriteSingle(value.X); WriteSingle(value.Y); WriteSingle(value.Z); }
        public void WriteBoundingBox(BoundingBox value) { WritePoint3d(value.Min); WritePoint3d(value.Max); }
        public void WriteRay3d(Ray3d value) { WritePoint3d(value.Position); WriteVector3d(value.Direction); }
        public void WriteLine(Line value) { WritePoint3d(value.From); WritePoint3d(value.To); }
        public void WritePlane(Plane value) { WritePoint3d(value.Origin); WriteVector3d(value.XAxis); WriteVector3d(value.YAxis); WriteVector3d(value.ZAxis); }
        public void WriteTransform(Transform value) { for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) WriteDouble(value[r, c]); }
        public void WriteBoolArray(IEnumerable<bool> value) { var a = value?.ToArray() ?? new bool[0]; WriteInt(a.Length); foreach (var v in a) WriteBool(v); }
        public void WriteByteArray(IEnumerable<byte> value) { var a = value?.ToArray() ?? new byte[0]; WriteInt(a.Length); Guard(() => m_w.Write(a)); }
        /// <summary>
        /// This stub writes the bytes uncompressed, as a plain length-prefixed byte array.
        /// RhinoCommon compresses the buffer.
        /// </summary>
        public void WriteCompressedBuffer(IEnumerable<byte> value) => WriteByteArray(value);
        public void WriteShortArray(IEnumerable<short> value) { var a = value?.ToArray() ?? new short[0]; WriteInt(a.Length); foreach (var v in a) WriteShort(v); }
        public void WriteIntArray(IEnumerable<int> value) { var a = value?.ToArray() ?? new int[0]; WriteInt(a.Length); foreach (var v in a) WriteInt(v); }
        public void WriteSingleArray(IEnumerable<float> value) { var a = value?.ToArray() ?? new float[0]; WriteInt(a.Length); foreach (var v in a) WriteSingle(v); }
        public void WriteDoubleArray(IEnumerable<double> value) { var a = value?.ToArray() ?? new double[0]; WriteInt(a.Length); foreach (var v in a) WriteDouble(v); }
        public void WriteGuidArray(IEnumerable<Guid> value) { var a = value?.ToArray() ?? new Guid[0]; WriteInt(a.Length); foreach (var v in a) WriteGuid(v); }
        public void WriteStringArray(IEnumerable<string> value) { var a = value?.ToArray() ?? new string[0]; WriteInt(a.Length); foreach (var v in a) WriteString(v); }
        public void WriteGeometry(GeometryBase value) => Guard(() => new GraphWriter(this).Write(value));
        public void WriteObjRef(ObjRef objref) { WriteGuid(objref?.ObjectId ?? Guid.Empty); }
        public void WriteObjRefArray(IEnumerable<ObjRef> objrefs) { var a = objrefs?.ToArray() ?? new ObjRef[0]; WriteInt(a.Length); foreach (var r in a) WriteObjRef(r); }
        public void WriteMeshingParameters(MeshingParameters value) => Guard(() => new GraphWriter(this).Write(value));
        internal void WriteObject(object value) => Guard(() => new GraphWriter(this).Write(value));

        /// <summary>Writes the dictionary: version, name, then each key with a typed value.</summary>
        public void WriteDictionary(ArchivableDictionary dictionary)
        {
            Guard(() =>
            {
                dictionary = dictionary ?? new ArchivableDictionary();
                m_w.Write(0x41524443); // "ARDC"
                m_w.Write(dictionary.Version);
                m_w.Write(dictionary.Name ?? "");
                var items = dictionary.ToList();
                m_w.Write(items.Count);
                foreach (var kv in items) { m_w.Write(kv.Key); WriteDictionaryValue(kv.Value); }
            });
        }

        // value codes: 0 null, 1-12 simple values, 13 colour, 33 dictionary, 34 geometry, 35 object reference,
        // 100 + code: sequences read back as arrays, 200 any other value (kept with its type)
        void WriteDictionaryValue(object v)
        {
            switch (v)
            {
                case null: m_w.Write((byte)0); return;
                case bool b: m_w.Write((byte)1); m_w.Write(b); return;
                case byte b: m_w.Write((byte)2); m_w.Write(b); return;
                case sbyte b: m_w.Write((byte)3); m_w.Write(b); return;
                case short s: m_w.Write((byte)4); m_w.Write(s); return;
                case ushort s: m_w.Write((byte)5); m_w.Write(s); return;
                case int i: m_w.Write((byte)6); m_w.Write(i); return;
                case uint i: m_w.Write((byte)7); m_w.Write(i); return;
                case long l: m_w.Write((byte)8); m_w.Write(l); return;
                case float f: m_w.Write((byte)9); m_w.Write(f); return;
                case double d: m_w.Write((byte)10); m_w.Write(d); return;
                case string s: m_w.Write((byte)11); m_w.Write(s); return;
                case Guid g: m_w.Write((byte)12); m_w.Write(g.ToByteArray()); return;
                case Color c: m_w.Write((byte)13); m_w.Write(c.ToArgb()); return;
                case ArchivableDictionary d: m_w.Write((byte)33); WriteDictionary(d); return;
                case GeometryBase g: m_w.Write((byte)34); new GraphWriter(this).Write(g); return;
                case ObjRef r: m_w.Write((byte)35); m_w.Write(r.ObjectId.ToByteArray()); return;
            }
            if (WriteSequence(v)) return;
            m_w.Write((byte)200); new GraphWriter(this).Write(v);
        }
        bool WriteSequence(object v)
        {
            void Seq<T>(byte code, IEnumerable<T> items, Action<T> write) { var a = items.ToArray(); m_w.Write((byte)(100 + code)); m_w.Write(a.Length); foreach (var x in a) write(x); }
            switch (v)
            {
                case IEnumerable<bool> e: Seq(1, e, x => m_w.Write(x)); return true;
                case IEnumerable<byte> e: Seq(2, e, x => m_w.Write(x)); return true;
                case IEnumerable<sbyte> e: Seq(3, e, x => m_w.Write(x)); return true;
                case IEnumerable<short> e: Seq(4, e, x => m_w.Write(x)); return true;
                case IEnumerable<ushort> e: Seq(5, e, x => m_w.Write(x)); return true;
                case IEnumerable<int> e: Seq(6, e, x => m_w.Write(x)); return true;
                case IEnumerable<uint> e: Seq(7, e, x => m_w.Write(x)); return true;
                case IEnumerable<long> e: Seq(8, e, x => m_w.Write(x)); return true;
                case IEnumerable<float> e: Seq(9, e, x => m_w.Write(x)); return true;
                case IEnumerable<double> e: Seq(10, e, x => m_w.Write(x)); return true;
                case IEnumerable<string> e: Seq(11, e, x => { m_w.Write(x != null); if (x != null) m_w.Write(x); }); return true;
                case IEnumerable<Guid> e: Seq(12, e, x => m_w.Write(x.ToByteArray())); return true;
                case IEnumerable<GeometryBase> e: Seq(34, e, x => new GraphWriter(this).Write(x)); return true;
                case IEnumerable<ObjRef> e: Seq(35, e, x => m_w.Write((x?.ObjectId ?? Guid.Empty).ToByteArray())); return true;
            }
            return false;
        }
    }

    public partial class BinaryArchiveReader
    {
        internal readonly BinaryReader m_r;
        readonly Stack<long> m_chunkEnds = new Stack<long>();
        internal BinaryArchiveReader(Stream stream) { m_r = new BinaryReader(stream, System.Text.Encoding.UTF8, true); }
        internal Stream BaseStream => m_r.BaseStream;
        public bool ReadErrorOccured { get; set; }
        /// <summary>
        /// This is fixed at 70 unless set internally, so it does not report the version of the
        /// archive being read, unlike RhinoCommon.
        /// </summary>
        public int Archive3dmVersion { get; internal set; } = 70;
        public ulong CurrentPosition => (ulong)m_r.BaseStream.Position;
        public bool SeekFromStart(ulong bytesFromStart) { try { m_r.BaseStream.Position = (long)bytesFromStart; return true; } catch (Exception) { return false; } }
        public bool SeekFromCurrentPosition(long byteOffset) { try { m_r.BaseStream.Position += byteOffset; return true; } catch (Exception) { return false; } }
        public bool SeekFromCurrentPosition(ulong byteOffset) => SeekFromCurrentPosition((long)byteOffset);
        public bool AtEnd() => m_r.BaseStream.Position >= m_r.BaseStream.Length;

        T Guard<T>(Func<T> f, T failed) { try { return f(); } catch (Exception) { ReadErrorOccured = true; return failed; } }

        public void Read3dmChunkVersion(out int major, out int minor)
        {
            int a = 0, b = 0;
            Guard(() => { a = m_r.ReadInt32(); b = m_r.ReadInt32(); return true; }, false);
            major = a; minor = b;
        }
        public bool BeginRead3dmChunk(uint expectedTypeCode, out int majorVersion, out int minorVersion)
        {
            int a = 0, b = 0;
            bool ok = Guard(() =>
            {
                long start = m_r.BaseStream.Position;
                uint code = m_r.ReadUInt32();
                if (code != expectedTypeCode) { m_r.BaseStream.Position = start; return false; }
                long length = m_r.ReadInt64(); m_chunkEnds.Push(m_r.BaseStream.Position + length);
                a = m_r.ReadInt32(); b = m_r.ReadInt32(); return true;
            }, false);
            majorVersion = a; minorVersion = b; return ok;
        }
        /// <summary>
        /// The argument is ignored in this stub: the position always jumps to the end recorded when
        /// the chunk began. RhinoCommon uses the argument to decide whether to warn about a
        /// partially read chunk.
        /// </summary>
        public bool EndRead3dmChunk(bool suppressPartiallyReadChunkWarning)
        {
            if (m_chunkEnds.Count == 0) return false;
            m_r.BaseStream.Position = m_chunkEnds.Pop(); return true;
        }

        public bool ReadBool() => Guard(() => m_r.ReadBoolean(), false);
        public byte ReadByte() => Guard(() => m_r.ReadByte(), (byte)0);
        public sbyte ReadSByte() => Guard(() => m_r.ReadSByte(), (sbyte)0);
        public short ReadShort() => Guard(() => m_r.ReadInt16(), (short)0);
        public ushort ReadUShort() => Guard(() => m_r.ReadUInt16(), (ushort)0);
        public int ReadInt() => Guard(() => m_r.ReadInt32(), 0);
        public uint ReadUInt() => Guard(() => m_r.ReadUInt32(), 0u);
        public long ReadInt64() => Guard(() => m_r.ReadInt64(), 0L);
        public float ReadSingle() => Guard(() => m_r.ReadSingle(), 0f);
        public double ReadDouble() => Guard(() => m_r.ReadDouble(), 0.0);
        public string ReadString() => Guard(() => m_r.ReadBoolean() ? m_r.ReadString() : null, null);
        public string ReadUtf8String() => ReadString();
        public Guid ReadGuid() => Guard(() => new Guid(m_r.ReadBytes(16)), Guid.Empty);
        public Color ReadColor() => Color.FromArgb(ReadInt());
        public System.Drawing.Point ReadPoint() => new System.Drawing.Point(ReadInt(), ReadInt());
        public PointF ReadPointF() => new PointF(ReadSingle(), ReadSingle());
        public Size ReadSize() => new Size(ReadInt(), ReadInt());
        public SizeF ReadSizeF() => new SizeF(ReadSingle(), ReadSingle());
        public Rectangle ReadRectangle() => new Rectangle(ReadInt(), ReadInt(), ReadInt(), ReadInt());
        public RectangleF ReadRectangleF() => new RectangleF(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Interval ReadInterval() => new Interval(ReadDouble(), ReadDouble());
        public Point2d ReadPoint2d() => new Point2d(ReadDouble(), ReadDouble());
        public Point3d ReadPoint3d() => new Point3d(ReadDouble(), ReadDouble(), ReadDouble());
        public Point4d ReadPoint4d() => new Point4d(ReadDouble(), ReadDouble(), ReadDouble(), ReadDouble());
        public Vector2d ReadVector2d() => new Vector2d(ReadDouble(), ReadDouble());
        public Vector3d ReadVector3d() => new Vector3d(ReadDouble(), ReadDouble(), ReadDouble());
        public Point3f ReadPoint3f() => new Point3f(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector3f ReadVector3f() => new Vector3f(ReadSingle(), ReadSingle(), ReadSingle());
        public BoundingBox ReadBoundingBox() => new BoundingBox(ReadPoint3d(), ReadPoint3d());
        public Ray3d ReadRay3d() => new Ray3d(ReadPoint3d(), ReadVector3d());
        public Line ReadLine() => new Line(ReadPoint3d(), ReadPoint3d());
        public Plane ReadPlane()
        {
            // The stored Z axis is read only to move past it, and the plane is rebuilt from the
            // origin and the X and Y axes through the Plane constructor. RhinoCommon reads back
            // the plane as it was written.
            var o = ReadPoint3d(); var x = ReadVector3d(); var y = ReadVector3d(); ReadVector3d();
            return new Plane(o, x, y);
        }
        public Transform ReadTransform() { var t = new Transform(); for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = ReadDouble(); return t; }
        T[] ReadArray<T>(Func<T> read) { int n = ReadInt(); if (n < 0 || ReadErrorOccured) return new T[0]; var a = new T[n]; for (int i = 0; i < n; i++) a[i] = read(); return a; }
        public bool[] ReadBoolArray() => ReadArray(ReadBool);
        public byte[] ReadByteArray() { int n = ReadInt(); return n <= 0 ? new byte[0] : Guard(() => m_r.ReadBytes(n), new byte[0]); }
        /// <summary>
        /// This reads the plain byte array written by WriteCompressedBuffer, with no decompression,
        /// unlike RhinoCommon.
        /// </summary>
        public byte[] ReadCompressedBuffer() => ReadByteArray();
        public short[] ReadShortArray() => ReadArray(ReadShort);
        public int[] ReadIntArray() => ReadArray(ReadInt);
        public float[] ReadSingleArray() => ReadArray(ReadSingle);
        public double[] ReadDoubleArray() => ReadArray(ReadDouble);
        public Guid[] ReadGuidArray() => ReadArray(ReadGuid);
        public string[] ReadStringArray() => ReadArray(ReadString);
        public GeometryBase ReadGeometry() => Guard(() => new GraphReader(this).Read() as GeometryBase, null);
        public ObjRef ReadObjRef() => new ObjRef(ReadGuid());
        public ObjRef[] ReadObjRefArray() => ReadArray(ReadObjRef);
        public MeshingParameters ReadMeshingParameters() => Guard(() => new GraphReader(this).Read() as MeshingParameters, null);
        internal object ReadObject() => Guard(() => new GraphReader(this).Read(), null);

        public ArchivableDictionary ReadDictionary()
        {
            return Guard(() =>
            {
                if (m_r.ReadInt32() != 0x41524443) throw new InvalidDataException("not a dictionary");
                var d = new ArchivableDictionary(m_r.ReadInt32(), m_r.ReadString());
                int n = m_r.ReadInt32();
                for (int i = 0; i < n; i++) { var key = m_r.ReadString(); d.SetItem(key, ReadDictionaryValue()); }
                return d;
            }, new ArchivableDictionary());
        }
        object ReadDictionaryValue()
        {
            byte code = m_r.ReadByte();
            if (code >= 100 && code < 200) return ReadSequence((byte)(code - 100));
            switch (code)
            {
                case 0: return null;
                case 1: return m_r.ReadBoolean();
                case 2: return m_r.ReadByte();
                case 3: return m_r.ReadSByte();
                case 4: return m_r.ReadInt16();
                case 5: return m_r.ReadUInt16();
                case 6: return m_r.ReadInt32();
                case 7: return m_r.ReadUInt32();
                case 8: return m_r.ReadInt64();
                case 9: return m_r.ReadSingle();
                case 10: return m_r.ReadDouble();
                case 11: return m_r.ReadString();
                case 12: return new Guid(m_r.ReadBytes(16));
                case 13: return Color.FromArgb(m_r.ReadInt32());
                case 33: return ReadDictionary();
                case 34: return new GraphReader(this).Read();
                case 35: return new ObjRef(new Guid(m_r.ReadBytes(16)));
                case 200: return new GraphReader(this).Read();
            }
            throw new InvalidDataException("unknown dictionary value " + code);
        }
        object ReadSequence(byte code)
        {
            int n = m_r.ReadInt32();
            T[] Seq<T>(Func<T> read) { var a = new T[n]; for (int i = 0; i < n; i++) a[i] = read(); return a; }
            switch (code)
            {
                case 1: return Seq(m_r.ReadBoolean);
                case 2: return m_r.ReadBytes(n);
                case 3: return Seq(m_r.ReadSByte);
                case 4: return Seq(m_r.ReadInt16);
                case 5: return Seq(m_r.ReadUInt16);
                case 6: return Seq(m_r.ReadInt32);
                case 7: return Seq(m_r.ReadUInt32);
                case 8: return Seq(m_r.ReadInt64);
                case 9: return Seq(m_r.ReadSingle);
                case 10: return Seq(m_r.ReadDouble);
                case 11: return Seq(() => m_r.ReadBoolean() ? m_r.ReadString() : null);
                case 12: return Seq(() => new Guid(m_r.ReadBytes(16)));
                case 34: return Seq(() => new GraphReader(this).Read() as GeometryBase);
                case 35: return Seq(() => new ObjRef(new Guid(m_r.ReadBytes(16))));
            }
            throw new InvalidDataException("unknown sequence " + code);
        }
    }

    /// <summary>A file opened as an archive; reader and writer share one stream position.</summary>
    public partial class BinaryArchiveFile : IDisposable
    {
        readonly string m_path;
        readonly BinaryArchiveMode m_mode;
        FileStream m_stream;
        public BinaryArchiveFile(string filename, BinaryArchiveMode mode) { m_path = filename; m_mode = mode; }
        public BinaryArchiveMode Mode => m_mode;
        public BinaryArchiveReader Reader { get; private set; }
        public BinaryArchiveWriter Writer { get; private set; }
        public bool Open()
        {
            if (m_stream != null) return true;
            try
            {
                switch (m_mode)
                {
                    case BinaryArchiveMode.Read: case BinaryArchiveMode.Read3dm: m_stream = new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); break;
                    case BinaryArchiveMode.Write: case BinaryArchiveMode.Write3dm: m_stream = new FileStream(m_path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read); break;
                    case BinaryArchiveMode.ReadWrite: m_stream = new FileStream(m_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read); break;
                    default: return false;
                }
            }
            catch (Exception) { m_stream = null; return false; }
            Reader = new BinaryArchiveReader(m_stream);
            Writer = m_stream.CanWrite ? new BinaryArchiveWriter(m_stream) : null;
            return true;
        }
        public void Close()
        {
            if (m_stream == null) return;
            try { m_stream.Flush(); m_stream.Dispose(); } catch (Exception) { }
            m_stream = null;
        }
        public void Dispose() => Close();
    }

    /// <summary>
    /// Writes an object graph field by field (the stand-in's geometry format): shared and cyclic references are kept,
    /// user data goes through its own Write, dictionaries and sets are written as their items.
    /// </summary>
    internal sealed class GraphWriter
    {
        readonly BinaryArchiveWriter m_archive;
        readonly BinaryWriter m_w;
        readonly Dictionary<object, int> m_refs = new Dictionary<object, int>(ReferenceComparer.Instance);
        readonly Dictionary<Type, int> m_types = new Dictionary<Type, int>();
        internal GraphWriter(BinaryArchiveWriter archive) { m_archive = archive; m_w = archive.m_w; }

        public void Write(object o)
        {
            if (o == null || GraphTypes.IsTransient(o.GetType())) { m_w.Write((byte)0); return; }
            var t = o.GetType();
            if (!t.IsValueType && m_refs.TryGetValue(o, out int id)) { m_w.Write((byte)1); m_w.Write(id); return; }
            m_w.Write((byte)2);
            WriteType(t);
            if (!t.IsValueType) m_refs[o] = m_refs.Count;
            WriteBody(o, t);
        }
        void WriteType(Type t)
        {
            if (m_types.TryGetValue(t, out int i)) { m_w.Write(i); return; }
            m_w.Write(-1); m_w.Write(t.AssemblyQualifiedName);
            m_types[t] = m_types.Count;
        }
        void WriteBody(object o, Type t)
        {
            if (t.IsEnum) { m_w.Write(Convert.ToInt64(o)); return; }
            switch (o)
            {
                case string s: m_w.Write(s); return;
                case bool v: m_w.Write(v); return;
                case char v: m_w.Write((ushort)v); return;
                case byte v: m_w.Write(v); return;
                case sbyte v: m_w.Write(v); return;
                case short v: m_w.Write(v); return;
                case ushort v: m_w.Write(v); return;
                case int v: m_w.Write(v); return;
                case uint v: m_w.Write(v); return;
                case long v: m_w.Write(v); return;
                case ulong v: m_w.Write(v); return;
                case float v: m_w.Write(v); return;
                case double v: m_w.Write(v); return;
                case decimal v: m_w.Write(v); return;
                case IntPtr _: case UIntPtr _: return;
                case DateTime v: m_w.Write(v.ToBinary()); return;
                case TimeSpan v: m_w.Write(v.Ticks); return;
                case Guid v: m_w.Write(v.ToByteArray()); return;
                case Type v: m_w.Write(v.AssemblyQualifiedName); return;
                case ArchivableDictionary d: m_archive.WriteDictionary(d); return;
                case Rhino.DocObjects.Custom.UserDataList list: WriteUserData(list); return;
                case Array a: WriteArray(a, t); return;
            }
            if (GraphTypes.IsSet(t, out var _)) { var items = ((IEnumerable)o).Cast<object>().ToList(); Write(GraphTypes.Comparer(o)); m_w.Write(items.Count); foreach (var x in items) Write(x); return; }
            if (o is IDictionary dict && t.IsGenericType)
            {
                Write(GraphTypes.Comparer(o));
                m_w.Write(dict.Count);
                foreach (DictionaryEntry e in dict) { Write(e.Key); Write(e.Value); }
                return;
            }
            foreach (var f in GraphTypes.Fields(t)) Write(f.GetValue(o));
        }
        void WriteArray(Array a, Type t)
        {
            m_w.Write(a.Rank);
            for (int d = 0; d < a.Rank; d++) m_w.Write(a.GetLength(d));
            var et = t.GetElementType();
            if (et.IsPrimitive && a.Rank == 1)
            {
                var bytes = new byte[Buffer.ByteLength(a)];
                Buffer.BlockCopy(a, 0, bytes, 0, bytes.Length);
                m_w.Write(bytes.Length); m_w.Write(bytes);
                return;
            }
            if (a.Rank == 1 && GraphTypes.IsBlittable(et))
            {
                // structs of numbers (points, vectors, faces) are copied as raw memory
                var bytes = new byte[a.Length * System.Runtime.InteropServices.Marshal.SizeOf(et)];
                var h = System.Runtime.InteropServices.GCHandle.Alloc(a, System.Runtime.InteropServices.GCHandleType.Pinned);
                try { if (bytes.Length > 0) System.Runtime.InteropServices.Marshal.Copy(h.AddrOfPinnedObject(), bytes, 0, bytes.Length); } finally { h.Free(); }
                m_w.Write(bytes.Length); m_w.Write(bytes);
                return;
            }
            foreach (var x in a) Write(x);
        }
        void WriteUserData(Rhino.DocObjects.Custom.UserDataList list)
        {
            var items = list.Items.Where(u => u.ShouldWrite).ToList();
            m_w.Write(items.Count);
            foreach (var u in items) WriteUserDataItem(m_archive, u);
        }
        /// <summary>One user data item: its type and the bytes its Write produced.</summary>
        internal static void WriteUserDataItem(BinaryArchiveWriter archive, Rhino.DocObjects.Custom.UserData u)
        {
            var ms = new MemoryStream();
            var sub = new BinaryArchiveWriter(ms);
            bool ok;
            try { ok = u.WriteTo(sub) && !sub.WriteErrorOccured; } catch (Exception) { ok = false; }
            var bytes = ok ? ms.ToArray() : new byte[0];
            archive.m_w.Write(u.GetType().AssemblyQualifiedName);
            archive.m_w.Write(ok);
            archive.m_w.Write(bytes.Length); archive.m_w.Write(bytes);
        }
    }

    internal sealed class GraphReader
    {
        readonly BinaryArchiveReader m_archive;
        readonly BinaryReader m_r;
        readonly List<object> m_refs = new List<object>();
        readonly List<Type> m_types = new List<Type>();
        internal GraphReader(BinaryArchiveReader archive) { m_archive = archive; m_r = archive.m_r; }

        public object Read()
        {
            byte tag = m_r.ReadByte();
            if (tag == 0) return null;
            if (tag == 1) return m_refs[m_r.ReadInt32()];
            if (tag != 2) throw new InvalidDataException("bad object tag");
            var t = ReadType();
            int slot = -1;
            if (!t.IsValueType) { slot = m_refs.Count; m_refs.Add(null); }
            return ReadBody(t, slot);
        }
        Type ReadType()
        {
            int i = m_r.ReadInt32();
            if (i >= 0) return m_types[i];
            var name = m_r.ReadString();
            var t = GraphTypes.Resolve(name) ?? throw new InvalidDataException("unknown type " + name);
            m_types.Add(t);
            return t;
        }
        object Keep(int slot, object o) { if (slot >= 0) m_refs[slot] = o; return o; }
        object ReadBody(Type t, int slot)
        {
            if (t.IsEnum) return Enum.ToObject(t, m_r.ReadInt64());
            if (t == typeof(string)) return Keep(slot, m_r.ReadString());
            if (t == typeof(bool)) return m_r.ReadBoolean();
            if (t == typeof(char)) return (char)m_r.ReadUInt16();
            if (t == typeof(byte)) return m_r.ReadByte();
            if (t == typeof(sbyte)) return m_r.ReadSByte();
            if (t == typeof(short)) return m_r.ReadInt16();
            if (t == typeof(ushort)) return m_r.ReadUInt16();
            if (t == typeof(int)) return m_r.ReadInt32();
            if (t == typeof(uint)) return m_r.ReadUInt32();
            if (t == typeof(long)) return m_r.ReadInt64();
            if (t == typeof(ulong)) return m_r.ReadUInt64();
            if (t == typeof(float)) return m_r.ReadSingle();
            if (t == typeof(double)) return m_r.ReadDouble();
            if (t == typeof(decimal)) return m_r.ReadDecimal();
            if (t == typeof(IntPtr)) return IntPtr.Zero;
            if (t == typeof(UIntPtr)) return UIntPtr.Zero;
            if (t == typeof(DateTime)) return DateTime.FromBinary(m_r.ReadInt64());
            if (t == typeof(TimeSpan)) return new TimeSpan(m_r.ReadInt64());
            if (t == typeof(Guid)) return new Guid(m_r.ReadBytes(16));
            if (typeof(Type).IsAssignableFrom(t)) return Keep(slot, GraphTypes.Resolve(m_r.ReadString()));
            if (t == typeof(ArchivableDictionary) || t.IsSubclassOf(typeof(ArchivableDictionary))) return Keep(slot, m_archive.ReadDictionary());
            if (t == typeof(Rhino.DocObjects.Custom.UserDataList)) return Keep(slot, UserDataFollows.Marker);
            if (t.IsArray) return ReadArray(t, slot);
            if (GraphTypes.IsSet(t, out var add))
            {
                var comparer = Read();
                var set = comparer != null ? Activator.CreateInstance(t, comparer) : Activator.CreateInstance(t);
                Keep(slot, set);
                int n = m_r.ReadInt32();
                for (int i = 0; i < n; i++) add.Invoke(set, new[] { Read() });
                return set;
            }
            if (typeof(IDictionary).IsAssignableFrom(t) && t.IsGenericType)
            {
                var comparer = Read();
                var dict = (IDictionary)(comparer != null ? Activator.CreateInstance(t, comparer) : Activator.CreateInstance(t));
                Keep(slot, dict);
                int n = m_r.ReadInt32();
                for (int i = 0; i < n; i++) { var k = Read(); dict[k] = Read(); }
                return dict;
            }
            var o = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            Keep(slot, o);
            foreach (var f in GraphTypes.Fields(t))
            {
                var v = Read();
                if (v == UserDataFollows.Marker) { ReadUserData(o as Rhino.Runtime.CommonObject); continue; }
                if (v != null && !f.FieldType.IsInstanceOfType(v)) continue;
                f.SetValue(o, v);
            }
            return o;
        }
        object ReadArray(Type t, int slot)
        {
            int rank = m_r.ReadInt32();
            var lengths = new int[rank];
            for (int d = 0; d < rank; d++) lengths[d] = m_r.ReadInt32();
            var et = t.GetElementType();
            var a = Array.CreateInstance(et, lengths);
            Keep(slot, a);
            if (et.IsPrimitive && rank == 1)
            {
                int n = m_r.ReadInt32();
                Buffer.BlockCopy(m_r.ReadBytes(n), 0, a, 0, n);
                return a;
            }
            if (rank == 1 && GraphTypes.IsBlittable(et))
            {
                var bytes = m_r.ReadBytes(m_r.ReadInt32());
                var h = System.Runtime.InteropServices.GCHandle.Alloc(a, System.Runtime.InteropServices.GCHandleType.Pinned);
                try { if (bytes.Length > 0) System.Runtime.InteropServices.Marshal.Copy(bytes, 0, h.AddrOfPinnedObject(), bytes.Length); } finally { h.Free(); }
                return a;
            }
            var index = new int[rank];
            for (int k = 0; k < a.Length; k++)
            {
                int rem = k;
                for (int d = rank - 1; d >= 0; d--) { index[d] = rem % lengths[d]; rem /= lengths[d]; }
                var v = Read();
                if (v == null || et.IsInstanceOfType(v)) a.SetValue(v, index);
            }
            return a;
        }
        // the user data list field comes as a null marker followed by the items
        void ReadUserData(Rhino.Runtime.CommonObject owner)
        {
            int n = m_r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var u = ReadUserDataItem(m_archive);
                if (u != null && owner != null) owner.UserData.Add(u);
            }
        }
        internal static Rhino.DocObjects.Custom.UserData ReadUserDataItem(BinaryArchiveReader archive)
        {
            var typeName = archive.m_r.ReadString();
            bool ok = archive.m_r.ReadBoolean();
            var bytes = archive.m_r.ReadBytes(archive.m_r.ReadInt32());
            var t = GraphTypes.Resolve(typeName);
            if (!ok || t == null) return null;
            try
            {
                var u = (Rhino.DocObjects.Custom.UserData)Activator.CreateInstance(t, true);
                var sub = new BinaryArchiveReader(new MemoryStream(bytes));
                return u.ReadFrom(sub) ? u : null;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Read in place of a user data list: its items follow and are added to the owner.</summary>
    internal sealed class UserDataFollows { internal static readonly UserDataFollows Marker = new UserDataFollows(); }

    internal static class GraphTypes
    {
        static readonly Dictionary<Type, System.Reflection.FieldInfo[]> s_fields = new Dictionary<Type, System.Reflection.FieldInfo[]>();
        static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();

        /// <summary>Values that belong to the running session (documents, objects, UI, delegates) are written as null.</summary>
        internal static bool IsTransient(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(RhinoDoc).IsAssignableFrom(t) || typeof(RhinoObject).IsAssignableFrom(t)) return true;
            if (typeof(Stream).IsAssignableFrom(t) || typeof(System.Threading.WaitHandle).IsAssignableFrom(t) || typeof(System.Threading.Thread).IsAssignableFrom(t)) return true;
            if (typeof(System.Reflection.MemberInfo).IsAssignableFrom(t) && !typeof(Type).IsAssignableFrom(t)) return true;
            if (typeof(Image).IsAssignableFrom(t) || typeof(System.Drawing.Font).IsAssignableFrom(t)) return true;
            var ns = t.Namespace ?? "";
            return !t.IsValueType && (ns.StartsWith("Eto") || ns.StartsWith("Rhino.Display") || ns.StartsWith("Rhino.UI") || ns.StartsWith("System.Windows"));
        }
        static readonly Dictionary<Type, bool> s_blittable = new Dictionary<Type, bool>();
        /// <summary>Structs made only of numeric fields (no bool, char or references), whose memory can be copied as is.</summary>
        internal static bool IsBlittable(Type t)
        {
            lock (s_blittable)
            {
                if (s_blittable.TryGetValue(t, out var b)) return b;
                b = t.IsValueType && !t.IsPrimitive && !t.IsEnum && !t.IsGenericType && t.IsLayoutSequential && Fields(t).Length > 0
                    && Fields(t).All(f => f.FieldType.IsPrimitive && f.FieldType != typeof(bool) && f.FieldType != typeof(char) && f.FieldType != typeof(IntPtr) && f.FieldType != typeof(UIntPtr));
                return s_blittable[t] = b;
            }
        }
        internal static bool IsSet(Type t, out System.Reflection.MethodInfo add)
        {
            add = null;
            if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(HashSet<>)) return false;
            add = t.GetMethod("Add");
            return true;
        }
        internal static object Comparer(object collection)
        {
            var p = collection.GetType().GetProperty("Comparer");
            var c = p?.GetValue(collection);
            if (c == null) return null;
            var ct = c.GetType();
            // the default comparers are recreated by the constructors
            if (ct.Namespace == "System.Collections.Generic" && ct.Name.Contains("EqualityComparer")) return null;
            if (ct.Namespace == "System.Collections.Generic" && ct.Name.Contains("Comparer`")) return null;
            return c;
        }
        internal static System.Reflection.FieldInfo[] Fields(Type t)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(t, out var fs)) return fs;
                var list = new List<System.Reflection.FieldInfo>();
                for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                    list.AddRange(b.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized).OrderBy(f => f.Name, StringComparer.Ordinal));
                return s_fields[t] = list.ToArray();
            }
        }
        internal static Type Resolve(string assemblyQualifiedName)
        {
            if (assemblyQualifiedName == null) return null;
            lock (s_types)
            {
                if (s_types.TryGetValue(assemblyQualifiedName, out var t)) return t;
                t = Type.GetType(assemblyQualifiedName, false);
                // plug-in assemblies loaded from a path are found among the loaded assemblies
                if (t == null) t = Type.GetType(assemblyQualifiedName, a => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == a.Name), null, false);
                if (t == null && !assemblyQualifiedName.Contains("["))
                {
                    var fullName = assemblyQualifiedName.Split(',')[0].Trim();
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) { t = asm.GetType(fullName, false); if (t != null) break; }
                }
                if (t != null) s_types[assemblyQualifiedName] = t;
                return t;
            }
        }
    }

    internal sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }
}
