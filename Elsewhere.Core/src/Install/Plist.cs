using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Elsewhere.Core.Install;

/// <summary>
/// Reads property lists, XML or binary (bplist00), into plain values: <see cref="string"/>, <see cref="long"/>,
/// <see cref="double"/>, <see cref="bool"/>, <see cref="DateTime"/> (UTC), <see cref="byte"/>[], lists and dictionaries.
/// </summary>
public static class Plist
{
    /// <summary>Dates in a property list count seconds from this instant.</summary>
    private static readonly DateTime Epoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The root dictionary of a property list; lists read as <see cref="IReadOnlyList{T}"/> and nested dictionaries as
    /// <see cref="IReadOnlyDictionary{TKey, TValue}"/>, both of <c>object?</c>.
    /// </summary>
    /// <exception cref="FormatException">The bytes are no property list, or its root is not a dictionary.</exception>
    public static IReadOnlyDictionary<string, object?> ReadDictionary(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var root = data.AsSpan().StartsWith("bplist00"u8) ? new Binary(data).Root() : ReadXml(data);
        return root as IReadOnlyDictionary<string, object?> ?? throw new FormatException("The property list's root is not a dictionary.");
    }

    private static object? ReadXml(byte[] data)
    {
        XDocument document;
        try
        {
            // The DOCTYPE names Apple's DTD; it is skipped, never fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using var reader = XmlReader.Create(new MemoryStream(data), settings);
            // Whitespace is kept so a string of spaces reads back as written.
            document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException ex) { throw new FormatException("The bytes are not a property list: " + ex.Message, ex); }

        if (document.Root is not { Name.LocalName: "plist" } plist || plist.Elements().Count() != 1)
            throw new FormatException("The XML is not a property list with one value.");
        return XmlValue(plist.Elements().Single());
    }

    private static object? XmlValue(XElement element)
    {
        var text = element.Value;
        try
        {
            switch (element.Name.LocalName)
            {
                case "string": return text;
                case "integer": return long.Parse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                case "real": return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                case "true": return true;
                case "false": return false;
                case "date":
                    return DateTime.Parse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                // Base64 in a plist is wrapped over lines and indented; the decoder skips that whitespace.
                case "data": return Convert.FromBase64String(text);
                case "array": return element.Elements().Select(XmlValue).ToList();
                case "dict":
                    var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
                    var children = element.Elements().ToList();
                    if (children.Count % 2 != 0)
                        throw new FormatException("A dict holds a key without a value.");
                    for (var i = 0; i < children.Count; i += 2)
                    {
                        if (children[i].Name.LocalName != "key")
                            throw new FormatException($"A dict holds <{children[i].Name.LocalName}> where a <key> belongs.");
                        dict[children[i].Value] = XmlValue(children[i + 1]);
                    }
                    return dict;
                default: throw new FormatException($"<{element.Name.LocalName}> is not a property list value.");
            }
        }
        catch (OverflowException ex) { throw new FormatException($"<{element.Name.LocalName}> is out of range.", ex); }
    }

    /// <summary>
    /// A binary property list: a 32-byte trailer gives the offset table, whose entries locate each object; containers
    /// refer to their members by index into that table.
    /// </summary>
    private sealed class Binary(byte[] data)
    {
        private int offsetSize, refSize;
        private long[] offsets = [];
        // The objects being read right now, so a container that holds itself is refused rather than followed forever.
        private readonly HashSet<long> open = [];

        public object? Root()
        {
            try
            {
                if (data.Length < 8 + 32)
                    throw new FormatException("The binary property list is too short.");
                var trailer = data.AsSpan(data.Length - 32);
                offsetSize = trailer[6];
                refSize = trailer[7];
                var count = BinaryPrimitives.ReadInt64BigEndian(trailer[8..]);
                var top = BinaryPrimitives.ReadInt64BigEndian(trailer[16..]);
                var table = BinaryPrimitives.ReadInt64BigEndian(trailer[24..]);
                if (offsetSize is < 1 or > 8 || refSize is < 1 or > 8 || count < 1 || top < 0 || top >= count ||
                    table < 8 || table > data.Length - 32 || count > (data.Length - 32 - table) / offsetSize)
                    throw new FormatException("The binary property list's trailer is damaged.");
                offsets = new long[count];
                for (var i = 0; i < count; i++)
                    offsets[i] = (long)Unsigned(table + i * offsetSize, offsetSize);
                return Object(top);
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
            {
                throw new FormatException("The binary property list is damaged.", ex);
            }
        }

        private ulong Unsigned(long at, int size)
        {
            ulong value = 0;
            foreach (var b in data.AsSpan(checked((int)at), size))
                value = value << 8 | b;
            return value;
        }

        private object? Object(long index)
        {
            if (index < 0 || index >= offsets.Length)
                throw new FormatException("An object reference points outside the binary property list.");
            if (!open.Add(index))
                throw new FormatException("The binary property list refers to itself.");
            var at = offsets[index];
            if (at < 8 || at >= data.Length - 32)
                throw new FormatException("An object lies outside the binary property list.");
            var marker = data[at];
            int low = marker & 0xF;
            object? value;
            switch (marker >> 4)
            {
                case 0x0 when marker == 0x00: value = null; break;
                case 0x0 when marker == 0x08: value = false; break;
                case 0x0 when marker == 0x09: value = true; break;
                case 0x1 when low <= 4: value = Integer(at + 1, 1 << low); break;
                case 0x2 when low == 2: value = (double)BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(checked((int)at + 1), 4)); break;
                case 0x2 when low == 3: value = BinaryPrimitives.ReadDoubleBigEndian(data.AsSpan(checked((int)at + 1), 8)); break;
                case 0x3 when low == 3:
                    value = Epoch.AddSeconds(BinaryPrimitives.ReadDoubleBigEndian(data.AsSpan(checked((int)at + 1), 8))); break;
                case 0x4: value = data.AsSpan(Length(ref at, low), checked((int)at)).ToArray(); break;
                case 0x5: value = Encoding.ASCII.GetString(data.AsSpan(Length(ref at, low), checked((int)at))); break;
                case 0x6: value = Encoding.BigEndianUnicode.GetString(data.AsSpan(Length(ref at, low), checked((int)at * 2))); break;
                case 0xA:
                {
                    var start = Length(ref at, low);
                    var list = new List<object?>(checked((int)at));
                    for (var i = 0; i < at; i++)
                        list.Add(Object((long)Unsigned(start + (long)i * refSize, refSize)));
                    value = list;
                    break;
                }
                case 0xD:
                {
                    var start = Length(ref at, low);
                    var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
                    for (var i = 0; i < at; i++)
                    {
                        var key = Object((long)Unsigned(start + (long)i * refSize, refSize)) as string
                                  ?? throw new FormatException("A dictionary key is not a string.");
                        dict[key] = Object((long)Unsigned(start + (at + i) * refSize, refSize));
                    }
                    value = dict;
                    break;
                }
                default: throw new FormatException($"Object marker 0x{marker:X2} is not a supported property list value.");
            }
            open.Remove(index);
            return value;
        }

        /// <summary>
        /// Big-endian integers of 1, 2 and 4 bytes are unsigned, 8 bytes signed; a 16-byte one keeps its low 8 bytes,
        /// which is where a value beyond <see cref="long.MaxValue"/> is written.
        /// </summary>
        private long Integer(long at, int size) =>
            size == 16 ? (long)Unsigned(at + 8, 8) : (long)Unsigned(at, size);

        /// <summary>
        /// The element count of a data, string or container object: its marker's low nibble, or when that is 0xF the
        /// integer object that follows. Returns where the content starts and leaves the count in <paramref name="at"/>.
        /// </summary>
        private int Length(ref long at, int low)
        {
            var start = at + 1;
            long count = low;
            if (low == 0xF)
            {
                var marker = data[start];
                if (marker >> 4 != 0x1 || (marker & 0xF) > 4)
                    throw new FormatException("An object's length is not an integer.");
                var size = 1 << (marker & 0xF);
                count = Integer(start + 1, size);
                start += 1 + size;
            }
            if (count < 0 || count > data.Length)
                throw new FormatException("An object's length runs past the binary property list.");
            at = count;
            return checked((int)start);
        }
    }
}
