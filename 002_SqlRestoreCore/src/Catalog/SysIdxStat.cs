namespace SqlRestore.Core.Catalog;

/// <summary>
/// Row from MSResources sys.sysidxstats.
/// Maps indexes (including PK constraints, UQ constraints) to their owning objects.
/// </summary>
public sealed record SysIdxStat(
    int ObjectId,     // FK to sysschobjs.id
    int IndexId,      // index id (col 1). 0=heap, 1=clustered, 2+=nonclustered
    string Name,      // index name (used to match constraint names)
    int Status,       // bit flags: see MSSQLSERVER index status flags
    byte Type);       // 0=heap,1=clustered,2=nonclustered,3=XML,5=spatial,...
