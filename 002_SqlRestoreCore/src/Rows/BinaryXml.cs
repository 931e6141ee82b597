using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlRestore.Core.Rows;

/// <summary>
/// xml values, stored by SQL Server as binary XML ([MS-BINXML]): a header, then tokens that
/// define names once and refer to them by number, with text and attribute values stored as typed
/// atomic values. Decoding writes the equivalent XML text.
/// </summary>
public static class BinaryXml
{
    static BinaryXml()
    {
        // Code page encoded text may name any Windows code page, and .NET ships only a few.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string Decode(ReadOnlySpan<byte> data)
    {
        var parser = new Parser(data.ToArray());
        parser.Document(nested: false);
        return parser.Output.ToString();
    }

    private sealed class Parser(byte[] b)
    {
        private int _p;
        private List<string> _names = [];
        private List<(int Ns, int Prefix, int Local)> _qnames = [];
        /// <summary>The namespace bindings in scope, innermost last, as the text written so far declares them.</summary>
        private readonly List<(string Prefix, string Uri)> _scope = [];
        /// <summary>The open elements and how many scope entries each added.</summary>
        private readonly Stack<(string Name, int ScopeCount)> _open = new();
        /// <summary>A start tag whose closing bracket is not written yet, so an empty element can still end as "/>".</summary>
        private bool _startTagOpen;

        public StringBuilder Output { get; } = new();

        public void Document(bool nested)
        {
            if (b.Length < _p + 5 || b[_p] != 0xDF || b[_p + 1] != 0xFF || b[_p + 2] > 2 || b[_p + 3] != 0xB0 || b[_p + 4] != 0x04)
            {
                throw new InvalidDataException("The xml value is not in the binary XML format.");
            }
            _p += 5;
            // A nested document has its own name tables but shares the namespace scope.
            var (names, qnames) = (_names, _qnames);
            (_names, _qnames) = ([], []);
            while (_p < b.Length)
            {
                if (Metadata())
                {
                    continue;
                }
                var token = b[_p++];
                if (token == 0xEB && nested)
                {
                    break;
                }
                Token(token);
            }
            (_names, _qnames) = (names, qnames);
        }

        private void Token(byte token)
        {
            if (token is 0xF8 or 0xF2 or 0xF3 or 0xF4 or 0xEC || IsAtomic(token))
            {
                CloseStartTag();
            }
            switch (token)
            {
                case 0xF8:
                    Element();
                    break;
                case 0xF7 when _open.Count > 0:
                    var (name, scopeCount) = _open.Pop();
                    _scope.RemoveRange(_scope.Count - scopeCount, scopeCount);
                    Output.Append(_startTagOpen ? "/>" : $"</{name}>");
                    _startTagOpen = false;
                    break;
                case 0xF2:
                    Output.Append("<![CDATA[");
                    // Several chunks make one section, ended by the CDATA end token.
                    do
                    {
                        Output.Append(Text());
                    } while (b[_p++] == 0xF2);
                    Output.Append("]]>");
                    break;
                case 0xF3:
                    Output.Append("<!--").Append(Text()).Append("-->");
                    break;
                case 0xF4:
                    var target = Name(Mb32());
                    var data = Text();
                    Output.Append("<?").Append(target).Append(data.Length > 0 ? " " : "").Append(data).Append("?>");
                    break;
                case 0xEC:
                    Document(nested: true);
                    break;
                case 0xFE:
                    Output.Append("<?xml version=\"").Append(Text()).Append('"');
                    if (b[_p] == 0xFD)
                    {
                        _p++;
                        Output.Append(" encoding=\"").Append(Text()).Append('"');
                    }
                    var standalone = b[_p++];
                    Output.Append(standalone == 1 ? " standalone=\"yes\"" : standalone == 2 ? " standalone=\"no\"" : "").Append("?>");
                    break;
                case 0xFC:
                    Output.Append("<!DOCTYPE ").Append(Text());
                    string? system = null, pub = null, subset = null;
                    if (b[_p] == 0xFB) { _p++; system = Text(); }
                    if (b[_p] == 0xFA) { _p++; pub = Text(); }
                    if (b[_p] == 0xF9) { _p++; subset = Text(); }
                    Output.Append(pub is not null ? $" PUBLIC \"{pub}\" \"{system}\"" : system is not null ? $" SYSTEM \"{system}\"" : "")
                        .Append(subset is not null ? $" [{subset}]" : "").Append('>');
                    break;
                default:
                    if (!IsAtomic(token))
                    {
                        throw new InvalidDataException($"The xml value holds an unknown binary XML token 0x{token:X2} at byte {_p - 1}.");
                    }
                    Escape(Atomic(token), attribute: false);
                    break;
            }
        }

        /// <summary>Reads a name definition, extension or table flush, which write nothing, when one comes next.</summary>
        private bool Metadata()
        {
            if (b[_p] is not (0xF0 or 0xEF or 0xEA or 0xE9))
            {
                return false;
            }
            switch (b[_p++])
            {
                case 0xF0:
                    _names.Add(Text());
                    break;
                case 0xEF:
                    _qnames.Add((Mb32(), Mb32(), Mb32()));
                    break;
                case 0xEA:
                    var length = Mb32();
                    _p += length;
                    break;
                case 0xE9:
                    // Index 0 stays the empty name.
                    _names.Clear();
                    _qnames.Clear();
                    break;
            }
            return true;
        }

        private void Element()
        {
            var (ns, prefix, local) = QName(Mb32());
            var name = Join(prefix, local);
            var attributes = new List<(string Name, string Value, string Ns, string Prefix)>();
            var scopeStart = _scope.Count;
            // Attributes, each with its values, run to the end-of-attributes token; metadata may
            // come before any of them. A start tag without attributes goes straight to content.
            while (_p < b.Length)
            {
                if (Metadata())
                {
                    continue;
                }
                var token = b[_p];
                if (token == 0xF5)
                {
                    _p++;
                    break;
                }
                if (token != 0xF6)
                {
                    break;
                }
                _p++;
                var (ans, aprefix, alocal) = QName(Mb32());
                var value = new StringBuilder();
                while (_p < b.Length && (Metadata() || IsAtomic(b[_p])))
                {
                    if (IsAtomic(b[_p]))
                    {
                        value.Append(Atomic(b[_p++]));
                    }
                }
                var attributeName = Join(aprefix, alocal);
                attributes.Add((attributeName, value.ToString(), ans, aprefix));
                // A namespace declaration is an attribute named xmlns or xmlns:prefix.
                if (alocal.Length == 0 && (aprefix == "xmlns" || aprefix.StartsWith("xmlns:", StringComparison.Ordinal)))
                {
                    _scope.Add((aprefix.Length > 5 ? aprefix[6..] : "", value.ToString()));
                }
            }
            // The stored names carry their namespace, and a declaration the text needs may not be
            // stored as an attribute; such declarations are added so the text means the same.
            Declare(prefix, ns, attributes);
            foreach (var a in attributes.ToList())
            {
                // Namespace declarations themselves have an empty namespace.
                if (a.Prefix.Length > 0 && a.Ns.Length > 0)
                {
                    Declare(a.Prefix, a.Ns, attributes);
                }
            }
            Output.Append('<').Append(name);
            foreach (var a in attributes)
            {
                Output.Append(' ').Append(a.Name).Append("=\"");
                Escape(a.Value, attribute: true);
                Output.Append('"');
            }
            _open.Push((name, _scope.Count - scopeStart));
            _startTagOpen = true;
        }

        private void Declare(string prefix, string ns, List<(string Name, string Value, string Ns, string Prefix)> attributes)
        {
            if (prefix == "xml" || Lookup(prefix) == ns)
            {
                return;
            }
            _scope.Add((prefix, ns));
            attributes.Add((prefix.Length == 0 ? "xmlns" : "xmlns:" + prefix, ns, "", ""));
        }

        private string Lookup(string prefix)
        {
            for (var i = _scope.Count - 1; i >= 0; i--)
            {
                if (_scope[i].Prefix == prefix)
                {
                    return _scope[i].Uri;
                }
            }
            return "";
        }

        private void CloseStartTag()
        {
            if (_startTagOpen)
            {
                Output.Append('>');
                _startTagOpen = false;
            }
        }

        private (string Ns, string Prefix, string Local) QName(int index)
        {
            // qnames are numbered from 1; names from 1 too, with 0 the empty name.
            var (ns, prefix, local) = _qnames[index - 1];
            return (Name(ns), Name(prefix), Name(local));
        }

        private string Name(int index) => index == 0 ? "" : _names[index - 1];

        private static string Join(string prefix, string local) =>
            prefix.Length == 0 ? local : local.Length == 0 ? prefix : prefix + ":" + local;

        private static bool IsAtomic(byte token) => token is >= 0x01 and <= 0x18 and not 0x15 or 0x1B or >= 0x7A and <= 0x8C and not 0x80;

        /// <summary>The text form of one atomic value, as the XML Schema type it stands for writes it.</summary>
        private string Atomic(byte token)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (token)
            {
                case 0x01: return Read(2, BinaryPrimitives.ReadInt16LittleEndian).ToString(inv);
                case 0x02: return Read(4, BinaryPrimitives.ReadInt32LittleEndian).ToString(inv);
                case 0x03: return Read(4, BinaryPrimitives.ReadSingleLittleEndian).ToString("R", inv);
                case 0x04: return Read(8, BinaryPrimitives.ReadDoubleLittleEndian).ToString("R", inv);
                case 0x05: return ValueDecoder.MoneyValue(Read(8, BinaryPrimitives.ReadInt64LittleEndian)).ToString(inv);
                case 0x14: return ValueDecoder.MoneyValue(Read(4, BinaryPrimitives.ReadInt32LittleEndian)).ToString(inv);
                // A bit is reported as its number; a boolean is true for any nonzero byte.
                case 0x06: return b[_p++].ToString(inv);
                case 0x86: return b[_p++] != 0 ? "true" : "false";
                case 0x07: return ((sbyte)b[_p++]).ToString(inv);
                case 0x88: return b[_p++].ToString(inv);
                case 0x08: return Read(8, BinaryPrimitives.ReadInt64LittleEndian).ToString(inv);
                case 0x89: return Read(2, BinaryPrimitives.ReadUInt16LittleEndian).ToString(inv);
                case 0x8A: return Read(4, BinaryPrimitives.ReadUInt32LittleEndian).ToString(inv);
                case 0x8B: return Read(8, BinaryPrimitives.ReadUInt64LittleEndian).ToString(inv);
                case 0x09: return new Guid(Bytes(16)).ToString();
                case 0x0A or 0x0B or 0x87:
                {
                    // The length covers precision, scale and sign as well as the magnitude.
                    var length = Mb32();
                    var scale = b[_p + 1];
                    var positive = b[_p + 2] == 1;
                    var magnitude = new BigInteger(b.AsSpan(_p + 3, length - 3), isUnsigned: true);
                    _p += length;
                    return Convert.ToString(ValueDecoder.DecimalFrom(magnitude, positive, scale), inv)!;
                }
                case 0x0C or 0x1B or 0x85: return Convert.ToBase64String(Bytes(Mb32()));
                case 0x0F or 0x17: return Convert.ToBase64String(Bytes((int)Mb64()));
                case 0x84: return Convert.ToHexString(Bytes(Mb32()));
                case 0x0D: return CodePageText(Mb32());
                case 0x10 or 0x16: return CodePageText((int)Mb64());
                case 0x0E: return Text();
                case 0x11 or 0x18: return Encoding.Unicode.GetString(Bytes(2 * (int)Mb64()));
                case 0x12:
                {
                    // Days since 1900 come first, then the time in 1/300 seconds.
                    var days = Read(4, BinaryPrimitives.ReadInt32LittleEndian);
                    var ticks = Read(4, BinaryPrimitives.ReadUInt32LittleEndian);
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10.0 / 3.0))
                        .ToString("yyyy-MM-dd'T'HH:mm:ss.fff", inv);
                }
                case 0x13:
                {
                    var days = Read(2, BinaryPrimitives.ReadUInt16LittleEndian);
                    var minutes = Read(2, BinaryPrimitives.ReadUInt16LittleEndian);
                    return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes).ToString("yyyy-MM-dd'T'HH:mm:ss", inv);
                }
                case 0x81 or 0x82 or 0x83:
                    return XsdDateTime(token, Read(8, BinaryPrimitives.ReadInt64LittleEndian) >> 2);
                case 0x7F:
                    return ValueDecoder.DateValue(Bytes(3)).ToString("yyyy-MM-dd", inv);
                case 0x8C:
                {
                    var (_, prefix, local) = QName(Mb32());
                    return Join(prefix, local);
                }
                default:
                {
                    // The version 2 types: a time of the given precision, a date and, for the
                    // offset types, the zone in minutes; the time is UTC there.
                    var precision = b[_p++];
                    var time = ValueDecoder.TimeValue(Bytes(ValueDecoder.TimeLength(precision)), precision);
                    var date = ValueDecoder.DateValue(Bytes(3));
                    var zone = token is 0x7A or 0x7B or 0x7C ? Read(2, BinaryPrimitives.ReadInt16LittleEndian) : 0;
                    var local = date + time + TimeSpan.FromMinutes(zone);
                    var fraction = precision == 0 ? "" : "." + new string('f', precision);
                    var text = token switch
                    {
                        0x7E or 0x7B => local.ToString("yyyy-MM-dd'T'HH:mm:ss" + fraction, inv),
                        0x7C => date.ToString("yyyy-MM-dd", inv),
                        _ => local.ToString("HH:mm:ss" + fraction, inv),
                    };
                    return token is 0x7D or 0x7E ? text : text + Zone(zone);
                }
            }
        }

        /// <summary>
        /// The version 1 XML Schema date and time types: an integer of mixed radix, its lowest
        /// two bits already dropped. Dates keep their zone; times and date-times are stored in UTC.
        /// </summary>
        private static string XsdDateTime(byte token, long v)
        {
            var zone = 0;
            long ms = 0, seconds = 0, minutes = 0, hours = 0;
            if (token == 0x83)
            {
                // The zone adjustment is biased by 14 hours and runs opposite to the offset.
                zone = -(int)(v % 1740 - 840);
                v /= 1740;
            }
            else
            {
                ms = v % 1000; v /= 1000;
                seconds = v % 60; v /= 60;
                minutes = v % 60; v /= 60;
                hours = v % 24; v /= 24;
            }
            var inv = CultureInfo.InvariantCulture;
            var time = string.Create(inv, $"{hours:00}:{minutes:00}:{seconds:00}") + (ms == 0 ? "" : string.Create(inv, $".{ms:000}").TrimEnd('0'));
            if (token == 0x81)
            {
                return time + "Z";
            }
            var day = v % 31 + 1; v /= 31;
            var month = v % 12 + 1; v /= 12;
            var date = string.Create(inv, $"{v - 9999:0000}-{month:00}-{day:00}");
            return token == 0x83 ? date + Zone(zone) : date + "T" + time + "Z";
        }

        private static string Zone(int minutes) => minutes == 0 ? "Z"
            : string.Create(CultureInfo.InvariantCulture, $"{(minutes < 0 ? '-' : '+')}{Math.Abs(minutes) / 60:00}:{Math.Abs(minutes) % 60:00}");

        private string CodePageText(int length)
        {
            // The length counts the four code page bytes as well as the text.
            var codePage = Read(4, BinaryPrimitives.ReadInt32LittleEndian);
            return Encoding.GetEncoding(codePage).GetString(Bytes(length - 4));
        }

        private string Text() => Encoding.Unicode.GetString(Bytes(2 * Mb32()));

        private void Escape(string s, bool attribute)
        {
            foreach (var c in s)
            {
                var entity = c switch
                {
                    '&' => "&amp;",
                    '<' => "&lt;",
                    '>' => "&gt;",
                    '\r' => "&#xD;",
                    '"' when attribute => "&quot;",
                    '\n' when attribute => "&#xA;",
                    '\t' when attribute => "&#x9;",
                    _ => null,
                };
                if (entity is null)
                {
                    Output.Append(c);
                }
                else
                {
                    Output.Append(entity);
                }
            }
        }

        private T Read<T>(int length, Func<ReadOnlySpan<byte>, T> read) => read(Bytes(length));

        private ReadOnlySpan<byte> Bytes(int length)
        {
            var span = b.AsSpan(_p, length);
            _p += length;
            return span;
        }

        private int Mb32() => (int)Mb64();

        /// <summary>Seven bits a byte, lowest first; a clear top bit marks the last byte.</summary>
        private long Mb64()
        {
            long value = 0;
            for (var shift = 0; ; shift += 7)
            {
                var next = b[_p++];
                value |= (long)(next & 0x7F) << shift;
                if (next < 0x80)
                {
                    return value;
                }
            }
        }
    }
}
