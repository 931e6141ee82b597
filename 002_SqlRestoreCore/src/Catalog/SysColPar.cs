namespace SqlRestore.Core.Catalog;

/// <summary>Row from MSResources sys.syscolpars (source of column type info at build time).</summary>
public sealed record SysColPar(
    int ObjectId,
    int ColumnId,
    string Name,
    byte XType,          // 56=int,167=varchar,231=nvarchar,106=decimal...
    int UType,           // user-defined type id (0 = system)
    short Length,        // bytes for variable-length; -1/max for max variants
    byte Precision,
    byte Scale,
    int CollationId,     // non-zero => char-type, resolved via collation table
    int Status)          // bit 0x00000001 = NOT NULL
{
    /// <summary>FK to syscolpars.cdefault; 0 = no explicit default.</summary>
    public int DefaultObjectId { get; init; }

    /// <summary>True if the NOT NULL bit (0x1) is set in status.</summary>
    public bool IsNotNull => (Status & 0x0001) != 0;
}
