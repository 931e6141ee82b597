using System.Globalization;
using SqlRestore.Core.Export;
using SqlRestore.Core.Inspection;

namespace SqlRestore.App.Services;

/// <summary>How numbers, sizes, dates and values read on screen.</summary>
public static class Format
{
    /// <summary>5000 gives "5,000".</summary>
    public static string Count(long count) => count.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>For totals: 1,284,512 gives "1.3 million"; below a million the full count.</summary>
    public static string ShortCount(long count) =>
        count >= 1_000_000_000 ? $"{count / 1e9:0.#} billion"
        : count >= 1_000_000 ? $"{count / 1e6:0.#} million"
        : Count(count);

    /// <summary>1572864 gives "1.5 MB".</summary>
    public static string Bytes(long bytes) =>
        bytes >= 1L << 40 ? $"{bytes / (double)(1L << 40):0.#} TB"
        : bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.#} GB"
        : bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):0.#} MB"
        : bytes >= 1L << 10 ? $"{bytes / 1024.0:0.#} KB"
        : $"{bytes} bytes";

    public static string Kilobytes(long kilobytes) => Bytes(kilobytes * 1024);

    /// <summary>Empty when the date is not known.</summary>
    public static string Date(DateTime? date) =>
        date is { } d ? d.ToString("d MMM yyyy HH:mm", CultureInfo.CurrentCulture) : "";

    public static string Kind(BackupKind kind) => kind switch
    {
        BackupKind.Full => "Full",
        BackupKind.Differential => "Differential",
        BackupKind.Log => "Transaction log",
        BackupKind.File => "File",
        BackupKind.FullWithDifferential => "Full + differential",
        _ => "Unknown",
    };

    /// <summary>"15.0.4430" gives "SQL Server 2019 (15.0.4430)".</summary>
    public static string SqlVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return "Unknown";
        string? name = version.Split('.') switch
        {
            ["10", "50", ..] => "2008 R2",
            [var major, ..] => major switch
            {
                "8" => "2000", "9" => "2005", "10" => "2008", "11" => "2012", "12" => "2014",
                "13" => "2016", "14" => "2017", "15" => "2019", "16" => "2022", "17" => "2025",
                _ => null,
            },
            _ => null,
        };
        return name is null ? version : $"SQL Server {name} ({version})";
    }

    /// <summary>The type as it is declared, e.g. "nvarchar(200)" or "decimal(19,4)".</summary>
    public static string ColumnType(ColumnInfo column) => SqlServerCopier.TypeText(column, column.TypeName);

    /// <summary>
    /// A value as the preview grid shows it: NULL for null, and long binary or text values cut, so
    /// a thousand rows of images stay small.
    /// </summary>
    public static string Cell(object? value, ColumnInfo column) => value switch
    {
        null => "NULL",
        byte[] { Length: > 64 } bytes => "0x" + Convert.ToHexString(bytes, 0, 64) + "…",
        string { Length: > 500 } text => text[..500] + "…",
        _ => ValueText.Format(value, column),
    };

    /// <summary>"the full backup of 14 Oct 2026 02:00", with " (set 2)" when the file holds several.</summary>
    public static string SetDescription(BackupSetSummary set, bool withPosition) =>
        $"the {Kind(set.Kind).ToLowerInvariant()} backup of {Date(set.BackupStart)}" + (withPosition ? $" (set {set.Position})" : "");
}
