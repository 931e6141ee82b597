namespace SqlRestore.Core.Rows.Columnstore;

using System.Buffers.Binary;
using System.Numerics;
using SqlRestore.Core.Catalog;

/// <summary>
/// Turning decoded columnstore integers back into typed SQL values. Columnstore stores
/// exact numerics, dates and times and money as 64-bit integers.
/// </summary>
internal static class ColumnstoreValues
{
    /// <summary>True for sys type ids whose columnstore form is one 64-bit integer.</summary>
    public static bool IsInteger(SysRsCol c) => c.XType switch
    {
        TypeId.Date or TypeId.Time or TypeId.DateTime2 or TypeId.TinyInt or TypeId.SmallInt or TypeId.Int
            or TypeId.SmallDateTime or TypeId.Real or TypeId.Money or TypeId.DateTime or TypeId.Float
            or TypeId.Bit or TypeId.SmallMoney or TypeId.BigInt => true,
        // decimal/numeric up to precision 18
        TypeId.Decimal or TypeId.Numeric => c.TiPrecision <= 18,
        TypeId.DateTimeOffset => c.TiScale <= 2, // datetimeoffset up to scale 2
        _ => false,
    };

    /// <summary>
    /// Maps one 64-bit columnstore integer to the CLR value for the column's sys type id; types
    /// without a case throw.
    /// </summary>
    public static object? FromInteger(SysRsCol c, long v) => c.XType switch
    {
        TypeId.BigInt => v,
        TypeId.Int => (int)v,
        TypeId.SmallInt => (short)v,
        TypeId.TinyInt => (byte)v,
        TypeId.Bit => v != 0,
        TypeId.Decimal or TypeId.Numeric => ValueDecoder.DecimalFrom(v < 0 ? -(BigInteger)v : (BigInteger)v, v >= 0, c.TiScale),
        TypeId.Money => ValueDecoder.MoneyValue(v),
        TypeId.SmallMoney => ValueDecoder.MoneyValue(v),
        // float and real keep the bit pattern of the double
        TypeId.Float => BitConverter.Int64BitsToDouble(v),
        TypeId.Real => (float)BitConverter.Int64BitsToDouble(v),
        TypeId.DateTime => DateTimeOf(v),
        TypeId.SmallDateTime => new DateTime(1900, 1, 1).AddDays(v >> 16).AddMinutes(v & 0xFFFF), // smalldatetime
        TypeId.Date => Epoch0001.AddDays(v), // date stores days since 0001-01-01
        TypeId.Time => TimeSpan.FromTicks(v), // time stores 100 ns ticks (scale 7)
        TypeId.DateTime2 => Epoch0001.AddDays(v >> 40).AddTicks(v & 0xFFFFFFFFFF), // datetime2 at scale 7
        // datetimeoffset: offset minutes in the top 16 bits, days from bit 24, and
        // units of 10 ms below.
        TypeId.DateTimeOffset => DateTimeOffsetOf(v),
        _ => throw new NotSupportedException($"Columnstore integer values of type {c.XType} are not supported."),
    };

    private static object DateTimeOf(long v)
    {
        // Rebuilds the 8-byte little-endian row store form so the shared datetime decoder can read
        // it.
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, v);
        return ValueDecoder.DateTimeValue(bytes);
    }

    private static DateTimeOffset DateTimeOffsetOf(long v)
    {
        // The top 16 bits are a signed minute offset; 0xFED4 reads as -300, that is UTC-05:00.
        var offset = TimeSpan.FromMinutes((short)(v >> 48));
        // The low 24 bits count 10 ms units, each 100,000 ticks; 150 units give 1.5 seconds.
        var ticks = (v & 0xFFFFFF) * 100_000;
        var utc = Epoch0001.AddDays((int)((v >> 24) & 0xFFFFFF)).AddTicks(ticks);
        // The stored time is UTC; adding the offset gives the local clock time that DateTimeOffset
        // expects with that offset.
        return new DateTimeOffset(utc + offset, offset);
    }

    public static object FromScaledFloat(SysRsCol c, long id, double magnitude)
    {
        // The id holds the value multiplied by the magnitude; id 314 with magnitude 100 gives
        // 3.14.
        var d = id / magnitude;
        return c.XType == TypeId.Real ? (object)(float)d : d;
    }

    private static long Pow10(int n)
    {
        long m = 1;
        for (var i = 0; i < n; i++) m *= 10;
        return m;
    }

    private static readonly DateTime Epoch0001 = new(1, 1, 1);
}
