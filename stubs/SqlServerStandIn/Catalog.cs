// Part of the stand-in for Microsoft SQL Server (see Program.cs): the databases, schemas, tables,
// columns and rows it keeps in memory while it runs.
namespace SqlServerStandIn;

/// <summary>A server error, sent to the client as an ERROR token with SQL Server's number for it.</summary>
public sealed class SqlError(int number, string message, byte severity = 16) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
}

public sealed record Column(string Name, SqlType Type, bool Nullable);

public sealed class Table(int id, string schema, string name, List<Column> columns)
{
    public int Id { get; } = id;
    public string Schema { get; } = schema;
    public string Name { get; } = name;
    public List<Column> Columns { get; } = columns;
    public List<object?[]> Rows { get; } = [];
}

public sealed class Database(int id, string name)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public string Collation { get; } = SqlType.DefaultCollation;
    public List<string> Schemas { get; } = ["dbo", "guest", "INFORMATION_SCHEMA", "sys"];
    public List<Table> Tables { get; } = [];

    public string? Schema(string name) => Schemas.FirstOrDefault(s => s.Equals(name, StringComparison.OrdinalIgnoreCase));

    public Table? Table(string schema, string name) => Tables.FirstOrDefault(t =>
        t.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase) && t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Everything the server holds. Every request runs under a lock on it.</summary>
public sealed class Catalog
{
    private int _nextObjectId = 1000;
    private long _timestamp = 2000;

    public List<Database> Databases { get; } =
        [new(1, "master"), new(2, "tempdb"), new(3, "model"), new(4, "msdb")];

    public Database? Database(string name) => Databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public int NextObjectId() => ++_nextObjectId;

    public long NextTimestamp() => ++_timestamp;
}
