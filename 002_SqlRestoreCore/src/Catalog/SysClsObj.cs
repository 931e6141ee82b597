namespace SqlRestore.Core.Catalog;

/// <summary>
/// A row from <c>sys.sysclsobjs</c>.
/// </summary>
public sealed record SysClsObj(
    byte Class,
    int Id,
    string Name,
    int Status,
    string Type);
