/*
 * Turns SQL Server's stored bytes for a column value into a .NET value, chosen by system type id.
 * FixedLength gives each fixed type's width in a row, and Decode dispatches to the helpers, which
 * expect spans of at least that width. VariantValue reads a sql_variant's own header and calls
 * Decode again for the base type it names, then wraps the result with that type's name.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using SqlRestore.Core.Inspection;

namespace SqlRestore.Core.Rows;

/// <summary>
/// Decodes SQL Server's stored binary forms of column values by their system type id.
/// </summary>
public static partial class ValueDecoder {
	/// <summary>
	/// The base date for datetime and smalldatetime; Epoch0001 serves date, datetime2 and
	/// datetimeoffset.
	/// </summary>
	private static readonly DateTime Epoch1900 = new(1900, 1, 1);
	private static readonly DateTime Epoch0001 = new(1, 1, 1);

	public static int FixedLength(byte xtype, int tiLength, byte precision, byte scale) => xtype switch {
		TypeId.BigInt => 8, TypeId.Int => 4, TypeId.SmallInt => 2, TypeId.TinyInt => 1, TypeId.Bit => 1,
		TypeId.Decimal or TypeId.Numeric => DecimalLength(precision),
		TypeId.Money => 8, TypeId.SmallMoney => 4, TypeId.Float => 8, TypeId.Real => 4,
		TypeId.Date => 3, TypeId.Time => TimeLength(scale), TypeId.DateTime => 8, TypeId.DateTime2 => TimeLength(scale) + 3,
		TypeId.DateTimeOffset => TimeLength(scale) + 5, TypeId.SmallDateTime => 4,
		// binary, char and nchar take their declared length.
		TypeId.Binary or TypeId.Char or TypeId.NChar => tiLength,
		TypeId.UniqueIdentifier => 16, TypeId.Timestamp => 8,
		_ => tiLength,
	};

	/// <summary>
	/// One sign byte plus 4, 8, 12 or 16 bytes of magnitude.
	/// </summary>
	public static int DecimalLength(int precision) =>
		precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;

	public static int TimeLength(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

	public static bool IsTextType(byte xtype) => xtype is 0x22 or TypeId.Text or TypeId.NText;

	public static object? Decode(byte xtype, ReadOnlySpan<byte> b, byte precision, byte scale, int collationId) => xtype switch {
		TypeId.BigInt => BinaryPrimitives.ReadInt64LittleEndian(b),
		TypeId.Int => BinaryPrimitives.ReadInt32LittleEndian(b),
		TypeId.SmallInt => BinaryPrimitives.ReadInt16LittleEndian(b),
		TypeId.TinyInt => b[0],
		TypeId.Bit => b[0] != 0,
		TypeId.Decimal or TypeId.Numeric => DecimalValue(b, scale),
		TypeId.Money => MoneyValue(BinaryPrimitives.ReadInt64LittleEndian(b)),
		TypeId.SmallMoney => MoneyValue(BinaryPrimitives.ReadInt32LittleEndian(b)),
		TypeId.Float => BinaryPrimitives.ReadDoubleLittleEndian(b),
		TypeId.Real => BinaryPrimitives.ReadSingleLittleEndian(b),
		TypeId.Date => DateValue(b),
		TypeId.Time => TimeValue(b, scale),
		TypeId.DateTime => DateTimeValue(b),
		TypeId.DateTime2 => DateValue(b[TimeLength(scale)..]) + TimeValue(b, scale),
		TypeId.DateTimeOffset => DateTimeOffsetValue(b, scale),
		// smalldatetime is two words: minutes past midnight, then days since 1900.
		TypeId.SmallDateTime => Epoch1900.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(b[2..])).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(b)),
		TypeId.Text or TypeId.Varchar or TypeId.Char => Collations.GetEncoding(collationId).GetString(b),
		TypeId.NText or TypeId.NVarchar or TypeId.NChar => Encoding.Unicode.GetString(b),
		0x22 or 0xA5 or TypeId.Binary or TypeId.Timestamp or 0xF0 => b.ToArray(),
		TypeId.UniqueIdentifier => new Guid(b),
		// A sql_variant carries its own base type.
		0x62 => VariantValue(b),
		TypeId.Xml => BinaryXml.Decode(b),
		_ => b.ToArray(),
	};

	public static decimal MoneyValue(long tenThousandths) {
		// Negating x + 1 and then adding 1 keeps long.MinValue from overflowing. The value is
		// scaled by 4, so -12345 gives -1.2345.
		ulong a = tenThousandths < 0 ? (ulong)-(tenThousandths + 1) + 1 : (ulong)tenThousandths;
		return new decimal((int)(a & uint.MaxValue), (int)(a >> 32), 0, tenThousandths < 0, 4);
	}

	public static object DecimalValue(ReadOnlySpan<byte> b, int scale) {
		// Byte 0 is the sign, nonzero meaning positive, and the magnitude follows little-endian.
		var value = new BigInteger(b[1..], isUnsigned: true, isBigEndian: false);
		return DecimalFrom(value, b[0] != 0, scale);
	}

	/// <summary>
	/// A decimal or numeric value from its magnitude, sign and scale. Up to 28 digits it is a
	/// decimal; a wider value does not fit one and is given as its exact text instead.
	/// </summary>
	public static object DecimalFrom(BigInteger magnitude, bool positive, int scale) {
		// A negative zero drops its sign here, as the text branch does.
		if (magnitude.GetBitLength() <= 96 && scale <= 28) {
			Span<byte> bits = stackalloc byte[12];
			magnitude.TryWriteBytes(bits, out _, isUnsigned: true);
			return new decimal(BinaryPrimitives.ReadInt32LittleEndian(bits), BinaryPrimitives.ReadInt32LittleEndian(bits[4..]),
				BinaryPrimitives.ReadInt32LittleEndian(bits[8..]), !positive && !magnitude.IsZero, (byte)scale);
		}
		// Padding to scale + 1 digits keeps a leading zero: magnitude 5 at scale 3 gives 0005,
		// then 0.005.
		string digits = magnitude.ToString(CultureInfo.InvariantCulture).PadLeft(scale + 1, '0');
		string text = scale == 0 ? digits : digits[..^scale] + "." + digits[^scale..];
		return positive || magnitude.IsZero ? text : "-" + text;
	}

	public static DateTime DateValue(ReadOnlySpan<byte> b) => Epoch0001.AddDays(b[0] | b[1] << 8 | b[2] << 16);

	public static TimeSpan TimeValue(ReadOnlySpan<byte> b, int scale) {
		int n = TimeLength(scale);
		long ticks = 0;
		// The time is an unsigned little-endian count of 10^-scale seconds. At scale 3 it has 4
		// bytes, and 1000 becomes 1000 * 10^4 ticks, which is one second.
		for (int i = n - 1; i >= 0; i--) ticks = ticks << 8 | b[i];
		return TimeSpan.FromTicks(ticks * Pow10(7 - scale));
	}

	public static DateTime DateTimeValue(ReadOnlySpan<byte> b) {
		int ticks = BinaryPrimitives.ReadInt32LittleEndian(b);
		int days = BinaryPrimitives.ReadInt32LittleEndian(b[4..]);
		// The time word counts 1/300 seconds, so 300 becomes 1000 milliseconds; the days are
		// signed and can go before 1900.
		return Epoch1900.AddDays(days).AddMilliseconds(Math.Round(ticks * 10.0 / 3.0));
	}

	public static DateTimeOffset DateTimeOffsetValue(ReadOnlySpan<byte> b, int scale) {
		int timeLen = TimeLength(scale);
		// The time bytes come first, then three date bytes, then a 16-bit offset in minutes.
		DateTime local = DateValue(b[timeLen..]) + TimeValue(b, scale);
		TimeSpan offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(b[(timeLen + 3)..]));
		// The stored date and time are moved by the offset, so a stored 10:00 with offset 120
		// reads as 12:00 +02:00.
		return new DateTimeOffset(local + offset, offset);
	}

	private static long Pow10(int n) { long p = 1; for (int i = 0; i < n; i++) p *= 10; return p; }

	/// <summary>
	/// Byte 0 names the base type, and byte 1 is skipped. Decimals carry precision and scale at 2
	/// and 3. Strings carry a 16-bit field at 2 and a collation id at 4. Binary types carry a
	/// 16-bit field at 2. Time types carry their scale at 2. The value starts after these fields,
	/// or at 2 for other types. Input shorter than 2 bytes gives null.
	/// </summary>
	public static object? VariantValue(ReadOnlySpan<byte> b) {
		if (b.Length < 2) return null;
		byte type = b[0];
		object? value;
		byte precision = 0, scale = 0;
		int codePage = 0;
		string? collation = null;
		switch (type) {
			case TypeId.Decimal or TypeId.Numeric:
				precision = b[2];
				scale = b[3];
				value = Decode(type, b[4..], precision, scale, 0);
				break;
			case TypeId.Varchar or TypeId.Char or TypeId.NVarchar or TypeId.NChar:
				codePage = BinaryPrimitives.ReadUInt16LittleEndian(b[2..]);
				int collationId = BinaryPrimitives.ReadInt32LittleEndian(b[4..]);
				collation = SqlRestore.Core.Rows.Collations.Name(collationId);
				value = Decode(type, b[8..], 0, 0, collationId);
				break;
			case 0xA5 or TypeId.Binary:
				codePage = BinaryPrimitives.ReadUInt16LittleEndian(b[2..]);
				value = Decode(type, b[4..], 0, 0, 0);
				break;
			case TypeId.Time or TypeId.DateTime2 or TypeId.DateTimeOffset:
				scale = b[2];
				value = Decode(type, b[3..], 0, scale, 0);
				break;
			default:
				value = Decode(type, b[2..], 0, 0, 0);
				break;
		}
		return value is null ? null : new SqlVariantValue(value, VariantBaseTypeName(type), precision, scale, codePage, collation);
	}

	private static string VariantBaseTypeName(byte type) => type switch {
		0x7F => "bigint",
		0x38 => "int",
		0x34 => "smallint",
		0x30 => "tinyint",
		0x68 => "bit",
		0x6A => "decimal",
		0x6C => "numeric",
		0x3C => "money",
		0x7A => "smallmoney",
		0x3E => "float",
		0x3B => "real",
		0x3D => "datetime",
		0x3A => "smalldatetime",
		0x28 => "date",
		0x29 => "time",
		0x2A => "datetime2",
		0x2B => "datetimeoffset",
		0xA7 => "varchar",
		0xAF => "char",
		0xE7 => "nvarchar",
		0xEF => "nchar",
		0xA5 => "varbinary",
		0xAD => "binary",
		0x24 => "uniqueidentifier",
		_ => $"type {type}",
	};
}
