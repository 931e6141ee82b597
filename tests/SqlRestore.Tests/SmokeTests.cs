using SqlRestore.Core.Inspection;

namespace SqlRestore.Tests;

public class SmokeTests
{
    [Fact]
    public async Task Pubs()
    {
        var summary = await new BackupInspector().OpenAsync(TestData.Path("pubs.bak"));
        var set = Assert.Single(summary.Sets);
        Assert.Null(set.Warning);
        Assert.Equal(18, set.Tables.Count);
        var reader = new TableReader(TestData.Path("pubs.bak"));
        var t = set.Tables.First(t => t.Name == "titles");
        var rows = new List<object?[]>();
        await foreach (var r in reader.ReadRowsAsync(set, t)) rows.Add(r);
        Assert.Equal(18, rows.Count);
    }
}
