// Part of the stand-in for Microsoft SQL Server (see Program.cs): the databases, schemas, tables,
// columns, primary keys and rows it keeps in memory while it runs.
using System.Globalization;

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

    /// <summary>The primary key's constraint name and the places of its key columns, if the table has one.</summary>
    public (string Name, List<int> Columns)? PrimaryKey { get; init; }

    /// <summary>Refuses <paramref name="added"/> with error 2627 when a row's key is in the table or earlier in the list already.</summary>
    public void CheckKeys(List<object?[]> added)
    {
        if (PrimaryKey is not (var constraint, var columns))
            return;
        // Keys compare as the case-insensitive collation does: trailing spaces and case aside.
        string Key(object?[] row) => string.Join("\u0001", columns.Select(i => row[i] switch
        {
            string s => s.TrimEnd().ToUpperInvariant(),
            byte[] b => Convert.ToHexString(b),
            var v => Convert.ToString(v, CultureInfo.InvariantCulture),
        }));
        var keys = Rows.Select(Key).ToHashSet();
        foreach (var row in added.Where(r => !keys.Add(Key(r))))
        {
            var value = string.Join(", ", columns.Select(i => Convert.ToString(row[i], CultureInfo.InvariantCulture) ?? "<NULL>"));
            throw new SqlError(2627, $"Violation of PRIMARY KEY constraint '{constraint}'. Cannot insert duplicate key in object '{Schema}.{Name}'. The duplicate key value is ({value}).", 14);
        }
    }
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
