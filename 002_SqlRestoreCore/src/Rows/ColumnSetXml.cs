using System.Globalization;
using System.Text;

namespace SqlRestore.Core.Rows;

/// <summary>
/// Renders the value of a <c>COLUMN_SET FOR ALL_SPARSE_COLUMNS</c>, one element per sparse
/// column that has a value.
/// </summary>
public static class ColumnSetXml
{
    /// <summary>
    /// The XML of a row's sparse columns, or <c>null</c> for a row with none of them set.
    /// </summary>
    /// <param name="values">Each sparse column in column order, with its value or <c>null</c>.</param>
    public static string? Render(IEnumerable<SparseValue> values)
    {
        var sb = new StringBuilder();
        // Columns with no value produce no element at all, so absent and null columns look the
        // same.
        foreach (var (name, xtype, scale, value) in values)
        {
            if (value == null)
            {
                continue;
            }

            string text = Text(xtype, scale, value);
            sb.Append('<').Append(name);
            // An empty rendering, such as an empty string, is written as a self-closing element.
            if (text.Length == 0)
            {
                sb.Append("/>");
            }
            else
            {
                sb.Append('>').Append(text).Append("</").Append(name).Append('>');
            }
        }

        // If every column was null the result is null rather than an empty string.
        return sb.Length == 0 ? null : sb.ToString();
    }

    private static string Text(byte xtype, byte scale, object value)
    {
        return value switch
        {
            bool v => v ? "1" : "0",
            double v => v.ToString("0.000000000000000e+000", CultureInfo.InvariantCulture),
            float v => v.ToString("0.0000000e+000", CultureInfo.InvariantCulture),
            DateTime v => xtype == TypeId.Date
                ? v.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : v.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) +
                  Fraction(v.Ticks % TimeSpan.TicksPerSecond, FractionDigits(xtype, scale)),
            TimeSpan v => v.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) +
                          Fraction(v.Ticks % TimeSpan.TicksPerSecond, scale),
            DateTimeOffset v => v.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) +
                                Fraction(v.Ticks % TimeSpan.TicksPerSecond, scale) +
                                (v.Offset == TimeSpan.Zero ? "Z" : v.ToString("zzz", CultureInfo.InvariantCulture)),
            byte[] v => Convert.ToBase64String(v),
            Guid v => v.ToString().ToUpperInvariant(),
            string v => xtype == TypeId.Xml ? v : Escape(v),
            IFormattable v => v.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };
    }

    // A string's XML escapes the metacharacters and carriage returns. A value made only of
    // whitespace has its last character written as a character reference, so that it is kept.
    private static string Escape(string s)
    {
        if (s.Length == 0)
        {
            return "";
        }

        var sb = new StringBuilder(s.Length);
        // For example "  " becomes " &#x20;", keeping the whitespace from being dropped on
        // reading.
        bool allWhitespace = s.All(char.IsWhiteSpace);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (allWhitespace && i == s.Length - 1)
            {
                // Characters are formatted with at least two hex digits, so a tab gives "&#x09;".
                sb.Append("&#x").Append(((int)c).ToString("X2")).Append(';');
                continue;
            }

            sb.Append(
                c switch
                {
                    '&' => "&amp;",
                    '<' => "&lt;",
                    '>' => "&gt;",
                    '\r' => "&#x0D;",
                    _ => c.ToString()
                });
        }

        return sb.ToString();
    }

    // smalldatetime has no fraction of a second and datetime keeps milliseconds; the other
    // types keep their scale.
    private static int FractionDigits(byte xtype, byte scale) => xtype switch
    {
        TypeId.SmallDateTime => 0,
        TypeId.DateTime => 3,
        _ => scale
    };

    private static string Fraction(long ticksInSecond, int digits)
    {
        // A whole second or zero digits writes no fraction, not ".000".
        if (digits == 0 || ticksInSecond == 0)
        {
            return "";
        }

        // The fraction is formatted as "0.ddd" and the "0." cut off; 1234567 ticks at three digits
        // gives 0.1234567, then "0.123", then ".123". Rounding up to 1.000 would give ".000" here.
        return "." + (ticksInSecond / (double)TimeSpan.TicksPerSecond)
            .ToString("F" + digits, CultureInfo.InvariantCulture)[2..];
    }

    /// <summary>One sparse column's name, type and value or <c>null</c>.</summary>
    public readonly record struct SparseValue(string Name, byte XType, byte Scale, object? Value);
}
