namespace SqlRestore.Core.Catalog;

/// <summary>
/// Row from MSResources sys.sysschobjs.
/// Key columns we use: id (object id), name, nsid (schema id), type char.
/// </summary>
public sealed record SysSchObj(
    int Id,
    string Name,
    int SchemaId,
    string Type,         // 'U'=table, 'S'=system table, 'V'=view, 'P'=proc, 'TF'=tvf etc
    int Status,          // bit flags on schema objects
    int ParentId,
    DateTime Created,
    DateTime Modified,
    int Status2);
