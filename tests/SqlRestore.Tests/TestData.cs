using System.Runtime.CompilerServices;
using SqlRestore.Core.Inspection;

namespace SqlRestore.Tests;

/// <summary>Finds ../shared/testdata beside the repository (the folder that holds SqlRestore.sln).</summary>
internal static class TestData
{
    public static string Root { get; } = Find();

    public static string Path(string relative) => System.IO.Path.Combine(Root, relative);

    /// <summary>Every row of the named table, read through <paramref name="reader"/>.</summary>
    public static async Task<List<object?[]>> Rows(ITableReader reader, BackupSetSummary set, string table)
    {
        var rows = new List<object?[]>();
        await foreach (var row in reader.ReadRowsAsync(set, set.Tables.Single(t => t.Name == table)))
            rows.Add(row);
        return rows;
    }

    /// <summary>Keeps the engine's index cache out of the user's profile while the tests run.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryIndexFolder() => Environment.SetEnvironmentVariable("SQLRESTORE_INDEX_FOLDER",
        Directory.CreateTempSubdirectory("sqlrestore-index-").FullName);

    private static string Find()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(System.IO.Path.Combine(dir.FullName, "SqlRestore.sln")))
                return System.IO.Path.GetFullPath(System.IO.Path.Combine(dir.FullName, "..", "shared", "testdata"));
        }
        throw new DirectoryNotFoundException("SqlRestore.sln was not found above the test assembly.");
    }
}
