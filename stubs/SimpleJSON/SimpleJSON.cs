// Stand-in for the SimpleJSON library the project used, which is not in the repo. It holds only the
// members the project calls (001 MeshBrepCmd; 002 BindingsPattern, DigitalTexturesManager,
// MeshOffsetTemplatesManager, VectorizedDigitalTexture, JalriMex/*; 004 BindingsPattern), written
// from those callers. Text is parsed and written by Newtonsoft.Json; this file only holds the tree.
//
// Behaviour the callers rely on:
// - An absent key or an index out of range reads as null, and null converts to null / 0 / false.
// - foreach over a node yields KeyValuePair<string, JSONNode>: key and value for an object, an empty
//   key and the item for an array, nothing for a scalar.
// - JSON.Parse returns null for empty or blank text and throws Newtonsoft's JsonReaderException for
//   text that is not JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    /// <summary>How WriteToStringBuilder lays out the text: on one line, or one value per line.</summary>
    public enum JSONTextMode
    {
        Compact,
        Indent,
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            return JSONNode.Parse(aJSON);
        }
    }

    public abstract class JSONNode
    {
        #region Kind
        public virtual bool IsArray => false;
        public virtual bool IsObject => false;
        public virtual bool IsNumber => false;
        public virtual bool IsString => false;
        public virtual bool IsBool => false;
        public virtual bool IsNull => false;
        #endregion

        #region Content
        /// <summary>The scalar as text (numbers in invariant culture); null for JSON null, "" for a container.</summary>
        public abstract string Value { get; }

        public virtual int Count => 0;

        public virtual JSONNode this[string aKey]
        {
            get { return null; }
            set { throw new InvalidOperationException("JSON: only an object can be given a member by key"); }
        }

        public virtual JSONNode this[int aIndex]
        {
            get { return null; }
            set { throw new InvalidOperationException("JSON: only an array can be given an item by index"); }
        }

        public virtual IEnumerable<JSONNode> Children => Enumerable.Empty<JSONNode>();
        public virtual IEnumerable<string> Keys => Enumerable.Empty<string>();

        public virtual void Add(JSONNode aItem)
        {
            throw new InvalidOperationException("JSON: only an array can be added to without a key");
        }

        public virtual void Add(string aKey, JSONNode aItem)
        {
            throw new InvalidOperationException("JSON: only an object can be added to with a key");
        }

        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }

        internal virtual IEnumerable<KeyValuePair<string, JSONNode>> Enumerate()
        {
            return Enumerable.Empty<KeyValuePair<string, JSONNode>>();
        }
        #endregion

        #region Typed reads
        public virtual double AsDouble => 0.0;
        public virtual float AsFloat => (float)AsDouble;
        public virtual int AsInt => ToInt(AsDouble);
        public virtual bool AsBool => false;
        public JSONArray AsArray => this as JSONArray;
        public JSONObject AsObject => this as JSONObject;

        static int ToInt(double d)
        {
            if (double.IsNaN(d))
                return 0;
            if (d >= int.MaxValue)
                return int.MaxValue;
            if (d <= int.MinValue)
                return int.MinValue;
            return (int)d;
        }
        #endregion

        #region Conversions
        public static implicit operator JSONNode(string s)
        {
            return s == null ? (JSONNode)new JSONNull() : new JSONString(s);
        }

        public static implicit operator JSONNode(int n)
        {
            return new JSONNumber(n);
        }

        public static implicit operator JSONNode(double n)
        {
            return new JSONNumber(n);
        }

        public static implicit operator JSONNode(bool b)
        {
            return new JSONBool(b);
        }

        public static implicit operator string(JSONNode d)
        {
            return ReferenceEquals(d, null) ? null : d.Value;
        }

        public static implicit operator int(JSONNode d)
        {
            return ReferenceEquals(d, null) ? 0 : d.AsInt;
        }

        public static implicit operator double(JSONNode d)
        {
            return ReferenceEquals(d, null) ? 0.0 : d.AsDouble;
        }

        public static implicit operator bool(JSONNode d)
        {
            return !ReferenceEquals(d, null) && d.AsBool;
        }
        #endregion

        #region Text
        /// <summary>Parses JSON text. Null for empty or blank text; throws JsonReaderException for text that is not JSON.</summary>
        public static JSONNode Parse(string aJSON)
        {
            if (string.IsNullOrWhiteSpace(aJSON))
                return null;
            using (var text = new StringReader(aJSON))
            using (var reader = new JsonTextReader(text)
            {
                DateParseHandling = DateParseHandling.None, // "2024-05-15" stays the string it was
                FloatParseHandling = FloatParseHandling.Double,
            })
            {
                JToken token = JToken.ReadFrom(reader);
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                        throw new JsonReaderException("JSON: text follows the value at line " + reader.LineNumber + ", position " + reader.LinePosition);
                }
                return FromToken(token);
            }
        }

        /// <summary>Compact JSON text.</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            WriteToStringBuilder(sb, 0, 0, JSONTextMode.Compact);
            return sb.ToString();
        }

        /// <summary>JSON text with one value per line, each level indented aIndent spaces more.</summary>
        public virtual string ToString(int aIndent)
        {
            var sb = new StringBuilder();
            WriteToStringBuilder(sb, 0, aIndent, JSONTextMode.Indent);
            return sb.ToString();
        }

        /// <summary>
        /// Appends the node's JSON text. In Indent mode every line after the first starts with aIndent
        /// spaces (the level the node sits at) plus aIndentInc spaces per level inside it; in Compact
        /// mode both are ignored.
        /// </summary>
        public void WriteToStringBuilder(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            bool indent = aMode == JSONTextMode.Indent;
            using (var sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (var writer = new JsonTextWriter(sw)
                {
                    Formatting = indent ? Formatting.Indented : Formatting.None,
                    Indentation = Math.Max(0, aIndentInc),
                    IndentChar = ' ',
                    FloatFormatHandling = FloatFormatHandling.String,
                })
                {
                    ToToken().WriteTo(writer);
                }
                string text = sw.ToString();
                if (indent && aIndent > 0)
                    text = text.Replace(sw.NewLine, sw.NewLine + new string(' ', aIndent));
                aSB.Append(text);
            }
        }
        #endregion

        #region Newtonsoft bridge
        internal abstract JToken ToToken();

        internal static JSONNode FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = new JSONObject();
                    foreach (var property in ((JObject)token).Properties())
                        obj[property.Name] = FromToken(property.Value);
                    return obj;
                case JTokenType.Array:
                    var arr = new JSONArray();
                    foreach (var item in (JArray)token)
                        arr.Add(FromToken(item));
                    return arr;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return new JSONNumber(Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture));
                case JTokenType.Boolean:
                    return new JSONBool((bool)((JValue)token).Value);
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return new JSONNull();
                case JTokenType.String:
                    return new JSONString((string)((JValue)token).Value);
                default:
                    return new JSONString(token.ToString(Formatting.None).Trim('"'));
            }
        }
        #endregion
    }

    public class JSONObject : JSONNode
    {
        readonly List<string> m_order = new List<string>();
        readonly Dictionary<string, JSONNode> m_members = new Dictionary<string, JSONNode>();

        public override bool IsObject => true;
        public override string Value => "";
        public override int Count => m_order.Count;

        /// <summary>Null for an absent key; setting a key that exists replaces its value in place.</summary>
        public override JSONNode this[string aKey]
        {
            get
            {
                JSONNode node;
                return aKey != null && m_members.TryGetValue(aKey, out node) ? node : null;
            }
            set
            {
                if (aKey == null)
                    throw new ArgumentNullException(nameof(aKey));
                if (!m_members.ContainsKey(aKey))
                    m_order.Add(aKey);
                m_members[aKey] = value ?? new JSONNull();
            }
        }

        /// <summary>The value at that position in insertion order; null when out of range.</summary>
        public override JSONNode this[int aIndex]
        {
            get { return aIndex >= 0 && aIndex < m_order.Count ? m_members[m_order[aIndex]] : null; }
        }

        public override void Add(string aKey, JSONNode aItem)
        {
            this[aKey] = aItem;
        }

        public override IEnumerable<JSONNode> Children => m_order.Select(k => m_members[k]);
        public override IEnumerable<string> Keys => m_order.ToList();

        internal override IEnumerable<KeyValuePair<string, JSONNode>> Enumerate()
        {
            foreach (var key in m_order.ToList())
                yield return new KeyValuePair<string, JSONNode>(key, m_members[key]);
        }

        internal override JToken ToToken()
        {
            var obj = new JObject();
            foreach (var key in m_order)
                obj[key] = m_members[key].ToToken();
            return obj;
        }
    }

    public class JSONArray : JSONNode
    {
        readonly List<JSONNode> m_items = new List<JSONNode>();

        public override bool IsArray => true;
        public override string Value => "";
        public override int Count => m_items.Count;

        /// <summary>Null when out of range; setting replaces the item, or appends at index Count.</summary>
        public override JSONNode this[int aIndex]
        {
            get { return aIndex >= 0 && aIndex < m_items.Count ? m_items[aIndex] : null; }
            set
            {
                if (aIndex == m_items.Count)
                    m_items.Add(value ?? new JSONNull());
                else
                    m_items[aIndex] = value ?? new JSONNull(); // throws out of range
            }
        }

        public override void Add(JSONNode aItem)
        {
            m_items.Add(aItem ?? new JSONNull());
        }

        public override IEnumerable<JSONNode> Children => m_items.ToList();

        internal override IEnumerable<KeyValuePair<string, JSONNode>> Enumerate()
        {
            foreach (var item in m_items.ToList())
                yield return new KeyValuePair<string, JSONNode>(string.Empty, item);
        }

        internal override JToken ToToken()
        {
            var arr = new JArray();
            foreach (var item in m_items)
                arr.Add(item.ToToken());
            return arr;
        }
    }

    public class JSONNumber : JSONNode
    {
        readonly double m_value;

        public JSONNumber(double aValue)
        {
            m_value = aValue;
        }

        public override bool IsNumber => true;
        public override string Value => m_value.ToString("R", CultureInfo.InvariantCulture);
        public override double AsDouble => m_value;
        public override bool AsBool => m_value != 0.0;

        internal override JToken ToToken()
        {
            // Whole numbers are written without a fraction ("2", not "2.0").
            if (Math.Abs(m_value) < 9007199254740992.0 && Math.Floor(m_value) == m_value)
                return new JValue((long)m_value);
            return new JValue(m_value);
        }
    }

    public class JSONString : JSONNode
    {
        readonly string m_value;

        public JSONString(string aValue)
        {
            m_value = aValue ?? string.Empty;
        }

        public override bool IsString => true;
        public override string Value => m_value;

        public override double AsDouble
        {
            get
            {
                double d;
                return double.TryParse(m_value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0.0;
            }
        }

        public override bool AsBool
        {
            get
            {
                bool b;
                return bool.TryParse(m_value.Trim(), out b) && b;
            }
        }

        internal override JToken ToToken()
        {
            return new JValue(m_value);
        }
    }

    public class JSONBool : JSONNode
    {
        readonly bool m_value;

        public JSONBool(bool aValue)
        {
            m_value = aValue;
        }

        public override bool IsBool => true;
        public override string Value => m_value ? "true" : "false";
        public override double AsDouble => m_value ? 1.0 : 0.0;
        public override bool AsBool => m_value;

        internal override JToken ToToken()
        {
            return new JValue(m_value);
        }
    }

    public class JSONNull : JSONNode
    {
        public override bool IsNull => true;
        public override string Value => null;

        internal override JToken ToToken()
        {
            return JValue.CreateNull();
        }
    }
}
