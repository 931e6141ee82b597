// Part of the stand-in for Microsoft SQL Server (see Program.cs): the column types SQL Server
// declares, and how their values travel in TDS (TYPE_INFO and value encodings as [MS-TDS] 2.2.5
// describes them).
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// A SQL Server type. Length counts characters for character types and bytes for binary ones;
/// -1 is max.
/// </summary>
public sealed record SqlType(string Name, int Length = 0, byte Precision = 0, byte Scale = 0, string? Collation = null)
{
    public const string DefaultCollation = "SQL_Latin1_General_CP1_CI_AS";

    public static readonly SqlType Int = new("int");
    public static readonly SqlType SysName = new("nvarchar", 128, Collation: DefaultCollation);

    // The fixed-size types, with the TDS types of their nullable and NOT NULL forms and their size in bytes.
    private static readonly Dictionary<string, (byte Token, byte Fixed, int Size)> Sized = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tinyint"] = (0x26, 0x30, 1), ["smallint"] = (0x26, 0x34, 2), ["int"] = (0x26, 0x38, 4), ["bigint"] = (0x26, 0x7F, 8),
        ["bit"] = (0x68, 0x32, 1), ["real"] = (0x6D, 0x3B, 4), ["float"] = (0x6D, 0x3E, 8), ["smallmoney"] = (0x6E, 0x7A, 4),
        ["money"] = (0x6E, 0x3C, 8), ["smalldatetime"] = (0x6F, 0x3A, 4), ["datetime"] = (0x6F, 0x3D, 8),
        ["uniqueidentifier"] = (0x24, 0x24, 16),
    };

    // The fixed-size types by the TDS type of their NOT NULL form.
    private static readonly Dictionary<byte, string> FixedNames =
        Sized.Where(p => p.Value.Fixed != p.Value.Token).ToDictionary(p => p.Value.Fixed, p => p.Key);

    /// <summary>Whether a NOT NULL column of this type is sent in its fixed-size TDS form, whose values carry no length.</summary>
    private bool SentFixed(bool nullable) => !nullable && Sized.TryGetValue(Name, out var s) && s.Fixed != s.Token;


    private static readonly string[] Others =
    [
        "decimal", "numeric", "date", "time", "datetime2", "datetimeoffset", "char", "varchar", "nchar", "nvarchar",
        "binary", "varbinary", "text", "ntext", "image", "xml", "sql_variant", "sysname", "timestamp", "rowversion",
    ];

    public static bool IsKnown(string name) => Sized.ContainsKey(name) || Others.Contains(name, StringComparer.OrdinalIgnoreCase);

    public bool IsCharacter => Name is "char" or "varchar" or "text" or "nchar" or "nvarchar" or "ntext";
    public bool IsUnicode => Name is "nchar" or "nvarchar" or "ntext";
    private bool IsLob => Name is "text" or "ntext" or "image";

    /// <summary>The type from its SQL name and the numbers in its parentheses, with the defaults SQL Server gives.</summary>
    public static SqlType FromSql(string name, IReadOnlyList<int> args, string? collation)
    {
        name = name.ToLowerInvariant();
        int Arg(int i, int fallback) => i < args.Count ? args[i] : fallback;
        return name switch
        {
            "sysname" => SysName with { Collation = collation ?? DefaultCollation },
            "char" or "varchar" or "nchar" or "nvarchar" => new(name, Arg(0, 1), Collation: collation ?? DefaultCollation),
            "text" or "ntext" => new(name, Collation: collation ?? DefaultCollation),
            "binary" or "varbinary" => new(name, Arg(0, 1)),
            "timestamp" or "rowversion" => new("timestamp"),
            "decimal" or "numeric" => new(name, Precision: (byte)Arg(0, 18), Scale: (byte)Arg(1, 0)),
            "time" or "datetime2" or "datetimeoffset" => new(name, Scale: (byte)Arg(0, 7)),
            "float" => Arg(0, 53) <= 24 ? new("real") : new("float"),
            _ => new(name),
        };
    }

    /// <summary>The numbers INFORMATION_SCHEMA.COLUMNS reports: character length, precision, scale, datetime precision.</summary>
    public (int? Chars, int? Precision, int? Scale, int? DatetimePrecision) Facts() => Name switch
    {
        "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary" => (Length, null, null, null),
        "text" or "image" => (int.MaxValue, null, null, null),
        "ntext" => (int.MaxValue / 2, null, null, null),
        "xml" => (-1, null, null, null),
        "tinyint" => (null, 3, 0, null), "smallint" => (null, 5, 0, null), "int" => (null, 10, 0, null),
        "bigint" => (null, 19, 0, null), "decimal" or "numeric" => (null, Precision, Scale, null),
        "smallmoney" => (null, 10, 4, null), "money" => (null, 19, 4, null),
        "real" => (null, 24, null, null), "float" => (null, 53, null, null),
        "date" => (null, null, null, 0), "smalldatetime" => (null, null, null, 0), "datetime" => (null, null, null, 3),
        "time" or "datetime2" or "datetimeoffset" => (null, null, null, Scale),
        _ => (null, null, null, null),
    };

    private static int DecimalSize(int precision) => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;
    private static int TimeSize(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    // ----- TYPE_INFO -----

    public void WriteTypeInfo(BinaryWriter w, bool nullable = true)
    {
        if (SentFixed(nullable))
        {
            w.Write(Sized[Name].Fixed);
            return;
        }
        if (Sized.TryGetValue(Name, out var s))
        {
            w.Write(s.Token);
            w.Write((byte)s.Size);
            return;
        }
        switch (Name)
        {
            case "decimal" or "numeric":
                w.Write((byte)(Name == "decimal" ? 0x6A : 0x6C));
                // SQL Server declares the longest value size whatever the precision, and clients write that size.
                w.Write((byte)17);
                w.Write(Precision);
                w.Write(Scale);
                break;
            case "date": w.Write((byte)0x28); break;
            case "time" or "datetime2" or "datetimeoffset":
                w.Write((byte)(Name == "time" ? 0x29 : Name == "datetime2" ? 0x2A : 0x2B));
                w.Write(Scale);
                break;
            case "timestamp":
                w.Write((byte)0xAD);
                w.Write((ushort)8);
                break;
            case "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary":
                w.Write(Name switch { "char" => (byte)0xAF, "varchar" => (byte)0xA7, "nchar" => (byte)0xEF, "nvarchar" => (byte)0xE7, "binary" => (byte)0xAD, _ => (byte)0xA5 });
                w.Write((ushort)(Length == -1 ? 0xFFFF : IsUnicode ? Length * 2 : Length));
                if (IsCharacter)
                    w.Write(Collations.Wire(Collation));
                break;
            case "text" or "ntext" or "image":
                w.Write(Name switch { "text" => (byte)0x23, "ntext" => (byte)0x63, _ => (byte)0x22 });
                w.Write(Name == "ntext" ? 0x7FFFFFFE : 0x7FFFFFFF);
                if (IsCharacter)
                    w.Write(Collations.Wire(Collation));
                break;
            case "xml": w.Write((byte)0xF1); w.Write((byte)0); break;
            case "sql_variant": w.Write((byte)0x62); w.Write(8016); break;
            default: throw new SqlError(2715, $"Cannot find data type {Name}.");
        }
    }

    /// <summary>Writes a COLMETADATA entry's type part; the LOB types also name their table.</summary>
    public void WriteColumnTypeInfo(BinaryWriter w, string table, bool nullable)
    {
        WriteTypeInfo(w, nullable);
        if (IsLob)
        {
            w.Write((byte)1);
            w.Write((ushort)table.Length);
            w.Write(Encoding.Unicode.GetBytes(table));
        }
    }

    /// <summary>A TYPE_INFO the client sent, with its TDS type byte (fixed-size types carry no length in their values).</summary>
    public static (SqlType Type, byte Token) ReadTypeInfo(BinaryReader r, bool inColumnMetadata)
    {
        byte t = r.ReadByte();
        if (FixedNames.TryGetValue(t, out var fixedName))
            return (new(fixedName), t);
        SqlType type;
        switch (t)
        {
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24:
                int size = r.ReadByte();
                type = new(Sized.First(p => p.Value.Token == t && (p.Value.Size == size || t is 0x68 or 0x24)).Key);
                break;
            case 0x6A or 0x6C or 0x37 or 0x3F:
                r.ReadByte();
                type = new(t is 0x6A or 0x37 ? "decimal" : "numeric", Precision: r.ReadByte(), Scale: r.ReadByte());
                break;
            case 0x28: type = new("date"); break;
            case 0x29 or 0x2A or 0x2B: type = new(t == 0x29 ? "time" : t == 0x2A ? "datetime2" : "datetimeoffset", Scale: r.ReadByte()); break;
            case 0xAF or 0xA7 or 0xEF or 0xE7 or 0xAD or 0xA5:
                int max = r.ReadUInt16();
                string name = t switch { 0xAF => "char", 0xA7 => "varchar", 0xEF => "nchar", 0xE7 => "nvarchar", 0xAD => "binary", _ => "varbinary" };
                string? collation = t is 0xAF or 0xA7 or 0xEF or 0xE7 ? Collations.FromWire(r.ReadBytes(5)) : null;
                type = new(name, max == 0xFFFF ? -1 : t is 0xEF or 0xE7 ? max / 2 : max, Collation: collation);
                break;
            case 0x23 or 0x63 or 0x22:
                r.ReadInt32();
                type = new(t == 0x23 ? "text" : t == 0x63 ? "ntext" : "image", Collation: t == 0x22 ? null : Collations.FromWire(r.ReadBytes(5)));
                // A bulk load's column metadata names the table as one US_VARCHAR.
                if (inColumnMetadata)
                    r.ReadBytes(r.ReadUInt16() * 2);
                break;
            case 0xF1:
                if (r.ReadByte() != 0)
                {
                    r.ReadBytes(r.ReadByte() * 2);
                    r.ReadBytes(r.ReadByte() * 2);
                    r.ReadBytes(r.ReadUInt16() * 2);
                }
                type = new("xml");
                break;
            case 0x62: r.ReadInt32(); type = new("sql_variant"); break;
            default: throw new SqlError(8009, $"The TDS type 0x{t:X2} is not supported.");
        }
        return (type, t);
    }

    // ----- values -----

    /// <summary>
    /// Reads one value of this type, sent under TDS type <paramref name="token"/>; in a ROW token
    /// the LOB types carry a text pointer, as RPC parameters do not.
    /// </summary>
    public object? ReadValue(BinaryReader r, byte token, bool inRow)
    {
        if (FixedNames.ContainsKey(token))
            return Decode(r.ReadBytes(Sized[Name].Size));
        switch (token)
        {
            case 0x62:
                int total = r.ReadInt32();
                if (total == 0)
                    return null;
                byte baseToken = r.ReadByte();
                var props = r.ReadBytes(r.ReadByte());
                return Variant.Read(baseToken, props, r.ReadBytes(total - 2 - props.Length));
            case 0x23 or 0x63 or 0x22 when !inRow:
                int size = r.ReadInt32();
                return size == -1 ? null : Decode(r.ReadBytes(size));
            case 0x23 or 0x63 or 0x22:
                int pointer = r.ReadByte();
                if (pointer == 0)
                    return null;
                r.ReadBytes(pointer + 8);
                return Decode(r.ReadBytes(r.ReadInt32()));
            case 0xF1:
                return ReadPlp(r) is { } xml ? Decode(xml) : null;
        }
        if (Length == -1)
            return ReadPlp(r) is { } plp ? Decode(plp) : null;
        if (token is 0xAF or 0xA7 or 0xEF or 0xE7 or 0xAD or 0xA5)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : Decode(r.ReadBytes(length));
        }
        int n = r.ReadByte();
        return n == 0 ? null : Decode(r.ReadBytes(n));
    }

    private static byte[]? ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue)
            return null;
        var data = new MemoryStream();
        for (int chunk; (chunk = r.ReadInt32()) != 0;)
            data.Write(r.ReadBytes(chunk));
        return data.ToArray();
    }

    /// <summary>Writes one value of this type as a ROW token carries it.</summary>
    public void WriteValue(BinaryWriter w, object? value, bool nullable, int packetData)
    {
        if (SentFixed(nullable))
        {
            w.Write(Encode(value!));
            return;
        }
        if (Name == "sql_variant")
        {
            if (value is not Variant v)
            {
                w.Write(0);
                return;
            }
            var data = v.Type.Encode(v.Value);
            var props = v.Properties();
            w.Write(2 + props.Length + data.Length);
            w.Write(v.Token());
            w.Write((byte)props.Length);
            w.Write(props);
            w.Write(data);
            return;
        }
        if (IsLob)
        {
            if (value is null)
            {
                w.Write((byte)0);
                return;
            }
            var data = Encode(value);
            w.Write((byte)16);
            w.Write(new byte[16 + 8]);
            w.Write(data.Length);
            w.Write(data);
            return;
        }
        if (Length == -1 || Name == "xml")
        {
            if (value is null)
            {
                w.Write(ulong.MaxValue);
                return;
            }
            // Each chunk ends where its packet does (SqlClient fails on a character split across
            // two packets), as long as an even number of bytes fits after the chunk's length.
            var data = Encode(value);
            w.Write((ulong)data.Length);
            for (int offset = 0, size; offset < data.Length; offset += size)
            {
                int room = packetData - (int)((w.BaseStream.Position + 4) % packetData);
                size = Math.Min(data.Length - offset, room >= 2 ? room & ~1 : packetData - 4);
                w.Write(size);
                w.Write(data, offset, size);
            }
            w.Write(0);
            return;
        }
        if (Name is "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary" or "timestamp")
        {
            if (value is null)
            {
                w.Write((ushort)0xFFFF);
                return;
            }
            var data = Encode(value);
            w.Write((ushort)data.Length);
            w.Write(data);
            return;
        }
        if (value is null)
        {
            w.Write((byte)0);
            return;
        }
        var bytes = Encode(value);
        w.Write((byte)bytes.Length);
        w.Write(bytes);
    }

    private static readonly DateTime Epoch1900 = new(1900, 1, 1);

    /// <summary>A value's bytes in this type, without a length.</summary>
    public byte[] Encode(object value)
    {
        var b = new byte[16];
        switch (Name)
        {
            case "tinyint": return [Convert.ToByte(value, CultureInfo.InvariantCulture)];
            case "bit": return [(byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0)];
            case "smallint": BinaryPrimitives.WriteInt16LittleEndian(b, Convert.ToInt16(value, CultureInfo.InvariantCulture)); return b[..2];
            // Convert rounds a fractional value to the nearest whole number (2.7 to 3, and 2.5 to
            // 2), whereas SQL Server's conversion of a decimal to an integer type truncates it
            // (2.7 to 2); the same applies to tinyint, smallint and bigint.
            case "int": BinaryPrimitives.WriteInt32LittleEndian(b, Convert.ToInt32(value, CultureInfo.InvariantCulture)); return b[..4];
            case "bigint": BinaryPrimitives.WriteInt64LittleEndian(b, Convert.ToInt64(value, CultureInfo.InvariantCulture)); return b[..8];
            case "real": BinaryPrimitives.WriteSingleLittleEndian(b, Convert.ToSingle(value, CultureInfo.InvariantCulture)); return b[..4];
            case "float": BinaryPrimitives.WriteDoubleLittleEndian(b, Convert.ToDouble(value, CultureInfo.InvariantCulture)); return b[..8];
            // Digits past the fourth decimal place are cut off here for smallmoney and money
            // (1.23456 gives 1.2345), whereas SQL Server rounds them when it converts to a money
            // type (1.2346).
            case "smallmoney":
                BinaryPrimitives.WriteInt32LittleEndian(b, (int)(Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 10000m));
                return b[..4];
            case "money":
                long money = (long)(Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 10000m);
                BinaryPrimitives.WriteInt32LittleEndian(b, (int)(money >> 32));
                BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), (uint)money);
                return b[..8];
            case "smalldatetime":
                var small = (DateTime)value - Epoch1900;
                BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)small.Days);
                // Seconds are dropped here, so 10:00:45 is sent as 10:00, whereas SQL Server
                // rounds a smalldatetime to the nearest minute (10:01).
                BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), (ushort)(small.Ticks % TimeSpan.TicksPerDay / TimeSpan.TicksPerMinute));
                return b[..4];
            case "datetime":
                var since = (DateTime)value - Epoch1900;
                BinaryPrimitives.WriteInt32LittleEndian(b, (int)Math.Floor(since.TotalDays));
                BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), (uint)Math.Round((since.Ticks - Math.Floor(since.TotalDays) * TimeSpan.TicksPerDay) * 300.0 / TimeSpan.TicksPerSecond));
                return b[..8];
            case "uniqueidentifier": return ((Guid)value).ToByteArray();
            case "decimal" or "numeric":
                var bits = decimal.GetBits(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                var magnitude = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                int scale = (bits[3] >> 16) & 0xFF;
                // Digits past the column's scale are cut off by the integer division (1.25 into
                // scale 1 gives 1.2 here), whereas SQL Server rounds them (1.3).
                magnitude = scale <= Scale ? magnitude * BigInteger.Pow(10, Scale - scale) : magnitude / BigInteger.Pow(10, scale - Scale);
                var dec = new byte[DecimalSize(Precision)];
                dec[0] = (byte)(bits[3] < 0 ? 0 : 1);
                // A magnitude too large for the precision's byte count goes unreported here,
                // because the result of TryWriteBytes is ignored, whereas SQL Server raises an
                // arithmetic overflow error.
                magnitude.TryWriteBytes(dec.AsSpan(1), out _, isUnsigned: true);
                return dec;
            case "date": return Days((DateTime)value);
            case "time": return Time(((TimeSpan)value).Ticks);
            case "datetime2": return [.. Time(((DateTime)value).TimeOfDay.Ticks), .. Days((DateTime)value)];
            case "datetimeoffset":
                var dto = (DateTimeOffset)value;
                var offset = new byte[2];
                BinaryPrimitives.WriteInt16LittleEndian(offset, (short)dto.Offset.TotalMinutes);
                return [.. Time(dto.UtcDateTime.TimeOfDay.Ticks), .. Days(dto.UtcDateTime), .. offset];
            case "char" or "varchar" or "text": return Collations.Encoding(Collation).GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            case "nchar" or "nvarchar" or "ntext" or "xml": return Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            case "binary" or "varbinary" or "image" or "timestamp": return (byte[])value;
        }
        throw new SqlError(8009, $"Values of type {Name} are not supported.");
    }

    private static byte[] Days(DateTime value) => BitConverter.GetBytes((int)(value.Date - DateTime.MinValue).TotalDays)[..3];

    private byte[] Time(long ticks)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(b, ticks / (long)Math.Pow(10, 7 - Scale));
        return b[..TimeSize(Scale)];
    }

    /// <summary>The value of this type in <paramref name="b"/>.</summary>
    public object Decode(byte[] b)
    {
        switch (Name)
        {
            case "tinyint": return b[0];
            case "bit": return b[0] != 0;
            case "smallint": return BinaryPrimitives.ReadInt16LittleEndian(b);
            case "int": return BinaryPrimitives.ReadInt32LittleEndian(b);
            case "bigint": return BinaryPrimitives.ReadInt64LittleEndian(b);
            case "real": return BinaryPrimitives.ReadSingleLittleEndian(b);
            case "float": return BinaryPrimitives.ReadDoubleLittleEndian(b);
            case "smallmoney": return BinaryPrimitives.ReadInt32LittleEndian(b) / 10000m;
            case "money": return ((long)BinaryPrimitives.ReadInt32LittleEndian(b) << 32 | BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4))) / 10000m;
            case "smalldatetime": return Epoch1900.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(b)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(2)));
            case "datetime":
                return Epoch1900.AddDays(BinaryPrimitives.ReadInt32LittleEndian(b))
                    .AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)) * (double)TimeSpan.TicksPerSecond / 300));
            case "uniqueidentifier": return new Guid(b);
            case "decimal" or "numeric":
                var magnitude = new BigInteger(b.AsSpan(1), isUnsigned: true);
                // The conversion to .NET decimal only holds values of up to about 29 digits and
                // throws beyond that, whereas SQL Server's decimal and numeric reach 38 digits.
                var d = (decimal)magnitude / (decimal)BigInteger.Pow(10, Scale);
                return b[0] == 0 ? -d : d;
            case "date": return DateTime.MinValue.AddDays(b[0] | b[1] << 8 | b[2] << 16);
            case "time": return new TimeSpan(Ticks(b));
            case "datetime2":
                return DateTime.MinValue.AddDays(b[^3] | b[^2] << 8 | b[^1] << 16).AddTicks(Ticks(b[..^3]));
            case "datetimeoffset":
                var utc = DateTime.MinValue.AddDays(b[^5] | b[^4] << 8 | b[^3] << 16).AddTicks(Ticks(b[..^5]));
                var offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(b.Length - 2)));
                return new DateTimeOffset(utc + offset, offset);
            case "char" or "varchar" or "text": return Collations.Encoding(Collation).GetString(b);
            case "nchar" or "nvarchar" or "ntext" or "xml": return Encoding.Unicode.GetString(b);
            case "binary" or "varbinary" or "image" or "timestamp": return b;
        }
        throw new SqlError(8009, $"Values of type {Name} are not supported.");
    }

    private long Ticks(byte[] b)
    {
        long units = 0;
        for (int i = b.Length - 1; i >= 0; i--)
            units = units << 8 | b[i];
        return units * (long)Math.Pow(10, 7 - Scale);
    }
}

/// <summary>A <c>sql_variant</c> value: its base type and its value.</summary>
public sealed record Variant(SqlType Type, object Value)
{
    public static Variant Read(byte token, byte[] props, byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(props));
        SqlType type = token switch
        {
            0x6A or 0x6C => new(token == 0x6A ? "decimal" : "numeric", Precision: r.ReadByte(), Scale: r.ReadByte()),
            0x29 or 0x2A or 0x2B => new(token == 0x29 ? "time" : token == 0x2A ? "datetime2" : "datetimeoffset", Scale: r.ReadByte()),
            0xAF or 0xA7 or 0xEF or 0xE7 => new(token switch { 0xAF => "char", 0xA7 => "varchar", 0xEF => "nchar", _ => "nvarchar" },
                Collation: Collations.FromWire(r.ReadBytes(5)), Length: r.ReadUInt16()),
            0xAD or 0xA5 => new(token == 0xAD ? "binary" : "varbinary", r.ReadUInt16()),
            _ => SqlType.ReadTypeInfo(new BinaryReader(new MemoryStream([token, (byte)data.Length])), false).Type,
        };
        return new Variant(type, type.Decode(data));
    }

    public byte Token()
    {
        var info = new MemoryStream();
        Type.WriteTypeInfo(new BinaryWriter(info), nullable: false);
        return info.GetBuffer()[0];
    }

    public byte[] Properties() => Type.Name switch
    {
        "decimal" or "numeric" => [Type.Precision, Type.Scale],
        "time" or "datetime2" or "datetimeoffset" => [Type.Scale],
        "char" or "varchar" or "nchar" or "nvarchar" => [.. Collations.Wire(Type.Collation), .. BitConverter.GetBytes((ushort)8000)],
        "binary" or "varbinary" => BitConverter.GetBytes((ushort)8000),
        _ => [],
    };

    public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
}

/// <summary>
/// Collation names and their 5-byte TDS form (LCID, comparison flags, version, sort id), taken from
/// the same collations.txt the engine ships.
/// </summary>
public static class Collations
{
    private static readonly Dictionary<string, (int Id, int Lcid)> ByName = Load();
    private static readonly Dictionary<string, string> ByWire = ByName.Keys
        .GroupBy(n => Convert.ToHexString(Wire(n))).ToDictionary(g => g.Key, g => g.First());

    static Collations() => System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static Dictionary<string, (int, int)> Load()
    {
        var names = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StreamReader(typeof(Collations).Assembly.GetManifestResourceStream("collations.txt")!);
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            var parts = line.Split('|');
            if (!line.StartsWith('#') && parts.Length == 3)
                names.TryAdd(parts[0], (int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture)));
        }
        return names;
    }

    public static bool Exists(string name) => ByName.ContainsKey(name);

    public static string Canonical(string name) => ByName.Keys.First(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static byte[] Wire(string? name)
    {
        name ??= SqlType.DefaultCollation;
        var (id, lcid) = ByName[name];
        string upper = name.ToUpperInvariant();
        bool binary = upper.Contains("_BIN");
        int flags = (!binary && upper.Contains("_CI") ? 0x01 : 0) | (!binary && upper.Contains("_AI") ? 0x02 : 0)
            | (!binary && !upper.Contains("_KS") ? 0x04 : 0) | (!binary && !upper.Contains("_WS") ? 0x08 : 0)
            | (binary && !upper.Contains("_BIN2") ? 0x10 : 0) | (upper.Contains("_BIN2") ? 0x20 : 0) | (upper.Contains("_UTF8") ? 0x40 : 0);
        int version = upper.Contains("_140_") ? 3 : upper.Contains("_100_") ? 2 : upper.Contains("_90_") ? 1 : 0;
        int sortId = upper.StartsWith("SQL_") ? (id >> 24) & 0xFF : 0;
        int info = (lcid & 0xFFFFF) | flags << 20 | version << 28;
        return [(byte)info, (byte)(info >> 8), (byte)(info >> 16), (byte)(info >> 24), (byte)sortId];
    }

    public static string FromWire(byte[] wire) => ByWire.GetValueOrDefault(Convert.ToHexString(wire), SqlType.DefaultCollation);

    /// <summary>The code page text under this collation is stored in.</summary>
    public static Encoding Encoding(string? name)
    {
        name ??= SqlType.DefaultCollation;
        if (name.Contains("_UTF8", StringComparison.OrdinalIgnoreCase))
            return System.Text.Encoding.UTF8;
        // SQL collations name their code page (CP1 is 1252); Windows collations take their language's.
        var cp = Regex.Match(name, @"^SQL_.*?_CP(\d+)", RegexOptions.IgnoreCase);
        int codePage = cp.Success
            ? (cp.Groups[1].Value == "1" ? 1252 : int.Parse(cp.Groups[1].Value, CultureInfo.InvariantCulture))
            : CultureInfo.GetCultureInfo(ByName[name].Lcid).TextInfo.ANSICodePage;
        return System.Text.Encoding.GetEncoding(codePage);
    }
}
