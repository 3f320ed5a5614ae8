using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Callavo
{
    /// <summary>
    /// An Adobe Swatch Exchange (.ase) palette: "ASEF", version 1.0, a block count, then group
    /// start/end and colour blocks, all big-endian. Colours in CMYK, LAB or Gray are kept as RGB.
    /// </summary>
    public class SwatchExchangeData
    {
        const ushort GroupStart = 0xC001, GroupEnd = 0xC002, ColorBlock = 0x0001;

        /// <summary>Colours outside any group, in file order.</summary>
        internal ColorEntryCollection Colors { get; } = new ColorEntryCollection();

        internal ColorGroupCollection Groups { get; } = new ColorGroupCollection();

        public SwatchExchangeData()
        {
        }

        /// <summary>
        /// Adds the file's colours and groups to those already held. Throws InvalidDataException
        /// for a file that is not a swatch exchange file.
        /// </summary>
        public void Load(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "ASEF")
                    throw new InvalidDataException("Not an Adobe Swatch Exchange file: " + path);
                ReadUInt16(reader); ReadUInt16(reader); // version 1.0
                uint blockCount = ReadUInt32(reader);

                ColorGroup group = null;
                for (uint i = 0; i < blockCount; i++)
                {
                    ushort type = ReadUInt16(reader);
                    long end = ReadUInt32(reader);
                    end += reader.BaseStream.Position;
                    Block block = null;
                    if (type == GroupStart)
                    {
                        block = group = new ColorGroup() { Name = ReadName(reader) };
                        Groups.Add(group);
                    }
                    else if (type == GroupEnd)
                        group = null;
                    else if (type == ColorBlock)
                    {
                        var entry = ReadColor(reader);
                        (group != null ? group.Colors : Colors).Add(entry);
                        block = entry;
                    }
                    // Bytes of a block beyond what its type defines, or of an unknown block type.
                    int extra = (int)(end - reader.BaseStream.Position);
                    byte[] extraData = reader.ReadBytes(extra);
                    if (block != null && extra > 0)
                        block.ExtraData = extraData;
                }
            }
        }

        /// <summary>
        /// The ungrouped colours first, then each group's colours.
        /// </summary>
        public IEnumerable<ColorEntry> RetrieveColors()
        {
            return Colors.Concat(Groups.SelectMany(g => g));
        }

        static ColorEntry ReadColor(BinaryReader reader)
        {
            var entry = new ColorEntry() { Name = ReadName(reader) };
            string model = Encoding.ASCII.GetString(reader.ReadBytes(4));
            double r, g, b;
            switch (model)
            {
                case "RGB ":
                    r = ReadSingle(reader); g = ReadSingle(reader); b = ReadSingle(reader);
                    break;
                case "CMYK":
                    double c = ReadSingle(reader), m = ReadSingle(reader), y = ReadSingle(reader), k = ReadSingle(reader);
                    r = (1 - c) * (1 - k); g = (1 - m) * (1 - k); b = (1 - y) * (1 - k);
                    break;
                case "LAB ":
                    LabToRgb(ReadSingle(reader) * 100, ReadSingle(reader), ReadSingle(reader), out r, out g, out b);
                    break;
                case "Gray":
                    r = g = b = ReadSingle(reader);
                    break;
                default:
                    throw new InvalidDataException("Unknown swatch colour model: " + model);
            }
            entry.R = ToByte(r); entry.G = ToByte(g); entry.B = ToByte(b);
            entry.Type = (ColorType)ReadUInt16(reader);
            return entry;
        }

        /// <summary>
        /// CIE L*a*b* (D50, as Adobe stores it) to sRGB through XYZ and the Bradford-adapted matrix.
        /// </summary>
        static void LabToRgb(double l, double a, double bb, out double r, out double g, out double b)
        {
            double fy = (l + 16) / 116, fx = fy + a / 500, fz = fy - bb / 200;
            Func<double, double> f = t => t > 6.0 / 29 ? t * t * t : 3 * (6.0 / 29) * (6.0 / 29) * (t - 4.0 / 29);
            double x = 0.96422 * f(fx), y = f(fy), z = 0.82521 * f(fz);
            Func<double, double> gamma = v => v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
            r = gamma(3.1338561 * x - 1.6168667 * y - 0.4906146 * z);
            g = gamma(-0.9787684 * x + 1.9161415 * y + 0.0334540 * z);
            b = gamma(0.0719453 * x - 0.2289914 * y + 1.4052427 * z);
        }

        static int ToByte(double v) => (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);

        /// <summary>
        /// A length in UTF-16 units that counts the terminating zero, then the UTF-16BE text.
        /// </summary>
        static string ReadName(BinaryReader reader)
        {
            int length = ReadUInt16(reader);
            return Encoding.BigEndianUnicode.GetString(reader.ReadBytes(length * 2)).TrimEnd('\0');
        }

        static byte[] ReadBigEndian(BinaryReader reader, int count)
        {
            var bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
                throw new EndOfStreamException();
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        static ushort ReadUInt16(BinaryReader reader) => BitConverter.ToUInt16(ReadBigEndian(reader, 2), 0);
        static uint ReadUInt32(BinaryReader reader) => BitConverter.ToUInt32(ReadBigEndian(reader, 4), 0);
        static float ReadSingle(BinaryReader reader) => BitConverter.ToSingle(ReadBigEndian(reader, 4), 0);
    }
}
