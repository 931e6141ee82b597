namespace SqlRestore.App.ViewModels;

/// <summary>Backup file view row. Sizes arrive already formatted.</summary>
public sealed record FileRow(
    string LogicalName,
    string PhysicalName,
    string Type,
    string? FileGroup,
    string SizeText,
    string BackupSizeText)
{
    /// <summary>
    /// Accepts either the spelled-out type name in any case or the single-letter code "L".
    /// </summary>
    public bool IsLog => string.Equals(Type, "Log", StringComparison.OrdinalIgnoreCase) || Type == "L";
}
