/*
 * Turns a decoded column value into text: the value's runtime type picks the branch, and for date
 * and time values the column's type name and scale pick the layout, always with the invariant
 * culture.
 */
using System.Buffers.Binary;
using System.Globalization;
using SqlRestore.Core.Inspection;

namespace SqlRestore.Core.Export;

/// <summary>
/// Formats a decoded value the way SQL Server would print it.
/// </summary>
public static class ValueText
{
    public static string Format(object? value, ColumnInfo? column = null)
    {
        // The system type name wins over the declared type name, and lowercasing lets the date and
        // time names below match in any case.
        var type = (column?.SystemTypeName ?? column?.TypeName)?.ToLowerInvariant();
        // Without a column the scale is 7, so datetime2, time and datetimeoffset show all seven
        // fraction digits.
        var scale = column?.Scale ?? (byte)7;

        // Case order matters: bool, double and float are caught before the general IFormattable
        // case. A DateTime with no known type prints only the date at midnight and trims trailing
        // zeros otherwise, so 12:30:00.5000000 becomes 12:30:00.5.
        return value switch
        {
            null => "",
            SqlVariantValue v => Format(v.Value),
            string s => s,
            bool b => b ? "1" : "0",
            byte[] b => "0x" + Convert.ToHexString(b),
            Guid g => g.ToString().ToUpperInvariant(),
            DateTime d => type switch
            {
                "date" => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "datetime" => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                "smalldatetime" => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                "datetime2" => d.ToString("yyyy-MM-dd HH:mm:ss" + Fraction(scale), CultureInfo.InvariantCulture),
                _ => d.TimeOfDay == TimeSpan.Zero
                    ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : (d.Ticks % TimeSpan.TicksPerSecond != 0
                        ? d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture).TrimEnd('0')
                        : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
            },
            DateTimeOffset dto => dto.ToString(
                "yyyy-MM-dd HH:mm:ss" + (type == "datetimeoffset" ? Fraction(scale) : ".fffffff") + " zzz",
                CultureInfo.InvariantCulture),
            TimeSpan t => type == "time"
                ? t.ToString(@"hh\:mm\:ss" + Fraction(scale).Replace(".", @"\."), CultureInfo.InvariantCulture)
                : t.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.'),
            double f => f.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
    }

    /// <summary>
    /// Scale 3 gives ".fff" and scale 0 gives "" with no dot; the cap of 7 keeps the pattern within
    /// seven fraction digits.
    /// </summary>
    private static string Fraction(byte scale) => scale == 0 ? "" : "." + new string('f', Math.Min(scale, (byte)7));
}
