namespace SqlRestore.Core.Catalog;

/// <summary>
/// The allocation unit types of sys.sysallocunits.type.
/// </summary>
public static class AuType
{
    public const byte InRow = 1;
}
