using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlRestore.Core.Rows;

/// <summary>
/// Decodes a compressed row's column writers into the values <see cref="ValueDecoder"/> decodes
/// from an uncompressed one.
/// </summary>
public static class CompressedValueDecoder
{
    /// <summary>
    /// The value of one column in a compressed row. Most types' payloads are the uncompressed
    /// ones with zero bytes dropped; a few store their value differently, and
    /// <see cref="Decode"/> translates those before handing off to the shared decoder.
    /// </summary>
    /// <param name="xtype">The column's type tag.</param>
    /// <param name="payload">The compressed writer's bytes, after its type information.</param>
    /// <param name="tiLength">The length the type's own type information recorded.</param>
    public static object? Decode(byte xtype, ReadOnlySpan<byte> payload, int tiLength, byte precision, byte scale, int collationId)
    {
        switch (xtype)
        {
            case TypeId.BigInt:
                return SignedInt(payload);
            case TypeId.Int:
                // The narrower integers truncate the shared sign-flipped long, which is exact for
                // values that fit the column.
                return (int)SignedInt(payload);
            case TypeId.SmallInt:
                return (short)SignedInt(payload);
            case TypeId.TinyInt: // An empty payload is zero.
                // tinyint is unsigned, so its single byte is taken as is without the sign-bit
                // flip.
                return payload.Length == 0 ? (byte)0 : payload[0];
            case TypeId.Bit:
                // A bit is true only when a first byte is present and nonzero.
                return payload.Length > 0 && payload[0] != 0;
            case TypeId.Decimal or TypeId.Numeric: // Stored in vardecimal form.
                return VarDecimal(payload, scale);
            case TypeId.Money:
                return ValueDecoder.MoneyValue(SignedInt(payload));
            case TypeId.SmallMoney:
                // smallmoney goes through the same money scaling as money.
                return ValueDecoder.MoneyValue(SignedInt(payload));
            case TypeId.Float:
                // Floats keep their low-order bytes and lose leading zero bytes, so zeros are
                // restored at the front before reading little-endian.
                return BinaryPrimitives.ReadDoubleLittleEndian(PadLeft(payload, 8));
            case TypeId.Real:
                return BinaryPrimitives.ReadSingleLittleEndian(PadLeft(payload, 4));
            case TypeId.DateTime:
            {
                // The uncompressed datetime's eight bytes, stored as a compressed integer.
                long v = SignedInt(payload);
                Span<byte> packed = stackalloc byte[8];
                // Written back little-endian so the shared datetime decoder sees the uncompressed
                // layout.
                BinaryPrimitives.WriteInt64LittleEndian(packed, v);
                return ValueDecoder.DateTimeValue(packed);
            }
            case TypeId.SmallDateTime:
            {
                // Four bytes, two or none; two fill the high half of the uncompressed value and
                // the rest stays zero.
                Span<byte> raw = stackalloc byte[4];
                raw.Clear();
                if (payload.Length == 4)
                {
                    payload.CopyTo(raw);
                }
                else if (payload.Length == 2)
                {
                    // Two bytes land in the upper half of the four-byte value; the lower half
                    // stays zero.
                    payload.CopyTo(raw[2..]);
                }
                else if (payload.Length != 0)
                {
                    throw new InvalidDataException($"A compressed smalldatetime of {payload.Length} bytes.");
                }

                return ValueDecoder.Decode(TypeId.SmallDateTime, raw, 0, 0, 0);
            }
            case TypeId.Date or TypeId.Time or TypeId.DateTime2 or TypeId.DateTimeOffset:
            {
                // Trailing zero bytes are dropped; padding them back gives the uncompressed
                // bytes for the shared decoder.
                int full = ValueDecoder.FixedLength(xtype, tiLength, precision, scale);
                // The full length comes from the type information, so a payload already that long
                // is passed through unchanged.
                return ValueDecoder.Decode(xtype, PadRight(payload, full), precision, scale, 0);
            }
            case TypeId.Char:
                // Fixed-width text loses its trailing spaces, which are put back up to the
                // column's declared length.
                return Collations.GetEncoding(collationId).GetString(PadRight(payload, tiLength, (byte)' '));
            case TypeId.NChar:
            {
                // SCSU-compressed Unicode, padded back out to the full column.
                string scsu = Scsu.DecodeUnicodeValue(payload);
                // tiLength is in bytes and each UTF-16 character is two, so padding is to half the
                // length.
                return scsu.PadRight(tiLength / 2);
            }
            case TypeId.NVarchar when tiLength == 0: // With no recorded length the value is plain UTF-16.
                return Encoding.Unicode.GetString(payload);
            case TypeId.NVarchar:
                // SCSU-compressed Unicode.
                return Scsu.DecodeUnicodeValue(payload);
            case TypeId.Binary:
                // Fixed-width binary loses its trailing zero bytes.
                return PadRight(payload, tiLength, 0).ToArray();
            case TypeId.Timestamp:
                // Its leading zero bytes are dropped.
                return PadLeft(payload, 8).ToArray();
            case TypeId.UniqueIdentifier:
                // An empty payload is the all-zero GUID; any other length not sixteen makes the
                // Guid constructor throw.
                return payload.Length == 0 ? Guid.Empty : new Guid(payload);
            default:
                // The rest are stored as in an uncompressed row.
                return ValueDecoder.Decode(xtype, payload, precision, scale, collationId);
        }
    }

    /// <summary>
    /// A big-endian integer whose first byte has its sign bit flipped, with its redundant
    /// high-order bytes dropped.
    /// </summary>
    public static long SignedInt(ReadOnlySpan<byte> b)
    {
        if (b.Length == 0)
        {
            return 0;
        }

        // More than eight bytes cannot fit a long.
        if (b.Length > 8)
        {
            throw new InvalidDataException($"A compressed integer of {b.Length} bytes.");
        }

        // Flipping the sign bit of the first byte and sign-extending it gives the high part; for
        // example 0x80 0x05 is 5 and 0x7F 0xFF is -1.
        long v = unchecked((sbyte)(b[0] ^ 0x80));
        for (int i = 1; i < b.Length; i++)
        {
            // Every later byte is shifted in unsigned.
            v = (v << 8) | b[i];
        }

        return v;
    }

    /// <summary>
    /// A vardecimal: a byte of sign and exponent, then base-1000 digits of ten bits each.
    /// </summary>
    public static object VarDecimal(ReadOnlySpan<byte> b, int scale)
    {
        if (b.Length == 0)
        {
            // An empty vardecimal is positive zero.
            return ValueDecoder.DecimalFrom(BigInteger.Zero, true, scale);
        }

        // The sign bit set means positive; the other seven bits are the exponent biased by 0x40.
        bool positive = (b[0] & 0x80) != 0;
        int exponent = (b[0] & 0x7F) - 0x40;
        var digits = b[1..];
        // Digits are ten-bit groups, and a partial group at the end is padded with zero bits;
        // three bytes give 24 bits, three groups.
        int groups = (digits.Length * 8 + 9) / 10;
        var value = BigInteger.Zero;
        for (int g = 0; g < groups; g++)
        {
            int group = 0;
            for (int bit = 0; bit < 10; bit++)
            {
                int at = g * 10 + bit;
                int b1 = at / 8 < digits.Length ? (digits[at / 8] >> (7 - at % 8)) & 1 : 0;
                group = (group << 1) | b1;
            }

            value = value * 1000 + group;
        }

        // The digits form a number with the decimal point after the first group, so it is scaled
        // to the column's scale; with exponent 0, one group 123 and scale 2, shift is 0+1-3+2=0,
        // giving 123 hundredths for 1.23.
        int shift = exponent + 1 - 3 * groups + scale;
        value = shift >= 0
            ? value * BigInteger.Pow(10, shift)
            : BigInteger.Divide(value, BigInteger.Pow(10, -shift));
        return ValueDecoder.DecimalFrom(value, positive, scale);
    }

    private static ReadOnlySpan<byte> PadLeft(ReadOnlySpan<byte> b, int length)
    {
        if (b.Length >= length)
        {
            return b;
        }

        var padded = new byte[length];
        // Zeros go at the front, since the dropped bytes were the high-order ones.
        b.CopyTo(padded.AsSpan(length - b.Length));
        return padded;
    }

    private static ReadOnlySpan<byte> PadRight(ReadOnlySpan<byte> b, int length, byte pad = 0)
    {
        if (b.Length >= length)
        {
            return b;
        }

        var padded = new byte[length];
        b.CopyTo(padded);
        // Zero padding is already in place from the fresh array.
        if (pad != 0)
        {
            padded.AsSpan(b.Length).Fill(pad);
        }
        return padded;
    }
}
