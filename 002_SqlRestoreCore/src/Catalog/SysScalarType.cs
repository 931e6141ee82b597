namespace SqlRestore.Core.Catalog;

/// <summary>Row from MSResources sys.scalartypes (user-defined scalar types).</summary>
public sealed record SysScalarType(
    int Id,
    int SchemaId,
    string Name,
    byte XType,
    short Length,
    byte Precision,
    byte Scale);
