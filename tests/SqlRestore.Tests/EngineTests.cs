/*
 * Tests the backup engine on sample backup files at two levels. Most tests open a file with
 * BackupInspector, which gives one BackupSetSummary per set, and read rows through TableReader by
 * way of TestData.Rows, checking exact header fields, catalog details and decoded values of many
 * SQL types, and CSV output from CsvExporter. Other tests work one level lower with BackupFile,
 * PageStore, IndexCache and DatabaseCatalog. Several copy a sample into a fresh temp folder and
 * patch chosen bytes first, so that damage, a missing stripe or a changed bitmap is seen only by
 * that test and a copy under a new path starts without an index cache entry.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SqlRestore.Core.Backup;
using SqlRestore.Core.Catalog;
using SqlRestore.Core.Export;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Pages;

namespace SqlRestore.Tests;

public class EngineTests
{
    /// <summary>
    /// Fails the test unless the file holds exactly one backup set.
    /// </summary>
    private static async Task<BackupSetSummary> OpenSingle(string file) =>
        Assert.Single((await new BackupInspector().OpenAsync(TestData.Path(file))).Sets);

    /// <summary>
    /// A new TableReader is opened on the named file for each table read.
    /// </summary>
    private static Task<List<object?[]>> Rows(string file, BackupSetSummary set, string table) =>
        TestData.Rows(new TableReader(TestData.Path(file)), set, table);

    [Fact]
    public async Task PubsOpensWithHeaderFilesAndTables()
    {
        var set = await OpenSingle("pubs.bak");
        Assert.Equal((BackupKind.Full, "pubs", "DESKTOP-7LEAC57", "11.0.6020"), (set.Kind, set.DatabaseName, set.ServerName, set.SqlVersion));
        Assert.Equal(new DateTime(2026, 4, 27, 10, 29, 52), set.BackupStart);
        Assert.Equal(new DateTime(2026, 4, 27, 10, 29, 52), set.BackupFinish);
        Assert.Equal(3_230_720, set.BackupSizeBytes);
        Assert.Null(set.Warning);
        // The log file has no filegroup and a backup size of 0, while the data file's backup size
        // is smaller than its size.
        Assert.Equal([(1, "pubs", "D", "PRIMARY", 3_211_264L, 3_145_728L), (2, "pubs_log", "L", null, 802_816L, 0L)],
            set.Files.Select(f => (f.FileId, f.LogicalName, f.Type, f.FileGroup, f.SizeBytes, f.BackupSizeBytes)));
        Assert.EndsWith(@"MSSQL\DATA\pubs.mdf", set.Files[0].PhysicalName);

        Assert.Equal(18, set.Tables.Count);
        // No table whose name starts with trace_xe may be listed among the 18 tables.
        Assert.DoesNotContain(set.Tables, t => t.Name.StartsWith("trace_xe"));
        Assert.Equal(86, set.Tables.Single(t => t.Name == "roysched").RowCount);
        var authors = set.Tables.Single(t => t.Name == "authors");
        Assert.Equal(23, authors.RowCount);
        var phone = authors.Columns.Single(c => c.Name == "phone");
        Assert.Equal(("char", 12, false, "SQL_Latin1_General_CP1_CI_AS"), (phone.TypeName, (int)phone.MaxLength, phone.IsNullable, phone.Collation));
        Assert.True(authors.Columns.Single(c => c.Name == "address").IsNullable);
        Assert.Equal("bit", authors.Columns.Single(c => c.Name == "contract").TypeName);
        // Exactly one clustered index is allowed on authors, and its only key column is au_id.
        var key = Assert.Single(authors.Indexes, i => i.IsClustered);
        Assert.Equal(["au_id"], key.KeyColumns.Select(k => k.Name));
        Assert.True(set.Tables.Single(t => t.Name == "discounts").IsHeap);
        var discount = set.Tables.Single(t => t.Name == "discounts").Columns.Single(c => c.Name == "discount");
        Assert.Equal(("decimal", 4, 2), (discount.TypeName, (int)discount.Precision, (int)discount.Scale));
    }

    [Fact]
    public async Task RowsHoldExactValues()
    {
        var pubs = await OpenSingle("pubs.bak");
        var titles = await Rows("pubs.bak", pubs, "titles");
        var bu2075 = titles.Single(r => (string?)r[0] == "BU2075");
        // A fixed-length value comes back with its trailing spaces: "business" is 8 characters,
        // padded to 12.
        Assert.Equal("business    ", bu2075[2]);
        // Money comes back as a decimal with four decimal places.
        Assert.Equal(3.2890m, bu2075[4]);
        Assert.Equal(new DateTime(1991, 6, 30), bu2075[9]);
        // Sum over nullable decimals skips nulls, so MC3026's null price does not affect the
        // total.
        Assert.Equal(236.5590m, titles.Sum(r => (decimal?)r[4]));
        Assert.Null(titles.Single(r => (string?)r[0] == "MC3026")[4]);
        // Bits come back as bool; the four false values in column 8 are asserted one by one.
        Assert.Equal([false, false, false, false],
            (await Rows("pubs.bak", pubs, "authors")).Where(r => r[8] is false).Select(r => r[8]));
        Assert.Equal([10.50m, 6.70m, 5.00m], (await Rows("pubs.bak", pubs, "discounts")).Select(r => r[4]));
        var item = (await Rows("pubs.bak", pubs, "Items")).First();
        // The first Items row gives 4000 as a float and a date with no time.
        Assert.Equal((4000f, new DateTime(2023, 9, 27)), (item[3], item[5]));
        // The stored byte comes back as the single character U+0081, not mapped to another
        // character.
        Assert.Equal("M\u0081nchen", (await Rows("pubs.bak", pubs, "publishers")).Single(r => (string?)r[0] == "9901")[2]);

        var pubInfo = (await Rows("pubs.bak", pubs, "pub_info")).ToDictionary(r => (string)r[0]!);
        Assert.Equal([643, 523, 466, 914, 939, 396, 801, 534], pubInfo.Values.Select(r => ((byte[])r[1]!).Length));
        var longText = (string)pubInfo["0736"][2]!;
        // At 64,123 characters the text is far larger than one 8 KB page, so it has to be put
        // together from several LOB pages.
        Assert.Equal(64_123, longText.Length);
        Assert.StartsWith("This is sample text data for ", longText);
        // Only the first 16 hex digits of the SHA-256 over the text's Latin-1 bytes are compared.
        Assert.Equal("a43b198aeb0d2468", Convert.ToHexStringLower(SHA256.HashData(Encoding.Latin1.GetBytes(longText)))[..16]);
        Assert.EndsWith("GGG&G is located in München, Germany.", (string)pubInfo["9901"][2]!);

        var reports = await OpenSingle("dbareports.bak");
        Assert.Equal(14, reports.Tables.Count);
        var server = await Rows("dbareports.bak", reports, "ServerInfo");
        Assert.Equal(new DateTime(2017, 2, 17, 0, 46, 15, 847), server[0][1]);
        Assert.Equal("Microsoft Windows Server 2008 R2 Enterprise ", server[0][5]);
        Assert.Equal((byte)4, server[0][6]);
        // In the second row, every column from index 3 onward must be null.
        Assert.All(server[1].Skip(3), Assert.Null);
        var db1 = (await Rows("dbareports.bak", reports, "Databases")).Single(r => (string?)r[2] == "db1");
        // A tick is 100 ns, so 795,955 ticks add 79.5955 ms; the value keeps precision finer than
        // a millisecond.
        Assert.Equal(new DateTime(2017, 2, 17, 0, 47, 2).AddTicks(795_955), db1[3]);
        Assert.Equal(2051.375, db1[33]);
        Assert.Equal((true, false), (db1[6], db1[7]));
        Assert.Equal("Microsoft.SqlServer.Management.Smo.LinkedServerCollection", (await Rows("dbareports.bak", reports, "SQLInfo"))[0][41]);
    }

    [Fact]
    public async Task CsvExportWritesNullsBareAndEmptyStringsQuoted()
    {
        var set = await OpenSingle("dbareports.bak");
        var output = new MemoryStream();
        var count = await CsvExporter.ExportAsync(new TableReader(TestData.Path("dbareports.bak")), set,
            set.Tables.Single(t => t.Name == "ServerInfo"), output);
        // The count returned is the number of data rows, the header line excluded.
        Assert.Equal(2, count);
        // The output starts with a UTF-8 BOM and ends each line with CRLF; dates are written as
        // yyyy-MM-dd HH:mm:ss.fff, null fields are written as nothing, and the value ending in a
        // space is quoted.
        Assert.Equal("\uFEFFServerID,DateChecked,ServerName,DNSHostName,Domain,OperatingSystem,NoProcessors,IPAddress,RAM\r\n" +
            "1,2017-02-17 00:46:15.847,SQL2008,sql2008,base.local,\"Microsoft Windows Server 2008 R2 Enterprise \",4,10.0.1.167,6\r\n" +
            "2,,SQL2000,,,,,,\r\n", Encoding.UTF8.GetString(output.ToArray()));
        var instances = new MemoryStream();
        await CsvExporter.ExportAsync(new TableReader(TestData.Path("dbareports.bak")), set, set.Tables.Single(t => t.Name == "InstanceList"), instances);
        // Empty strings are written as "" so they stay apart from nulls, which are left bare.
        Assert.EndsWith("1,1,sql2008,SQL2008,SQL2008,MSSQLSERVER,0,1433,0,\"\",\"\",0\r\n2,2,sql2000,SQL2000,SQL2000,MSSQLSERVER,0,1433,0,\"\",\"\",0\r\n",
            Encoding.UTF8.GetString(instances.ToArray()));
    }

    [Fact]
    public async Task TwoSetsOfSqlServer2005KeepTheirOwnIdentities()
    {
        // Two sets in one file from an old server version; each must keep its own position, GUID
        // and start time.
        var sets = (await new BackupInspector().OpenAsync(TestData.Path("two-sets/StDb2Sql.bak"))).Sets;
        Assert.Equal([1, 2], sets.Select(s => s.Position));
        Assert.Equal([Guid.Parse("54e03e87-3787-4fa1-b877-33d49d30b7ed"), Guid.Parse("fa8ec667-2b90-409e-9d2d-94abf0f14797")], sets.Select(s => s.BackupSetGuid));
        Assert.Equal([new DateTime(2009, 8, 11, 14, 57, 39), new DateTime(2010, 12, 2, 23, 8, 33)], sets.Select(s => s.BackupStart));
        Assert.All(sets, s => Assert.Equal(("StDb2SQL", "PICO2", "9.0.3077", BackupKind.Full), (s.DatabaseName, s.ServerName, s.SqlVersion, s.Kind)));
        // Files[1] is the set's second file; its size differs between the two sets.
        Assert.Equal([5_832_704L, 8_585_216L], sets.Select(s => s.Files[1].SizeBytes));
    }

    [Fact]
    public async Task DifferentialIsCombinedWithItsFullBackup()
    {
        var inspector = new BackupInspector();
        var diff = await OpenSingle("differential/RestoreTimeClean2.bak");
        Assert.Equal(BackupKind.Differential, diff.Kind);
        // A differential read on its own carries a warning that it holds only changed pages, and
        // it names the GUID of the full backup it was based on.
        Assert.Contains("differential backup holds only the pages changed", diff.Warning);
        Assert.Equal(Guid.Parse("c6c44151-8a2c-4c6c-9bf5-2e02090c8ebc"), diff.DifferentialBaseGuid);

        // The search must find exactly one matching full backup, the one stored beside the
        // differential.
        var full = Assert.Single(await inspector.FindBaseAsync(diff));
        Assert.EndsWith("RestoreTimeClean.bak", full.BackupPath);
        // Page 1:153 still holds ten old rows of dbo.steps, but the full backup's PFS and catalog
        // mark it unallocated: the table was empty when the full backup was taken.
        var fullAlone = await OpenSingle(full.BackupPath);
        // Read alone, the full backup gives no steps rows at all.
        Assert.Empty(await Rows(full.BackupPath, fullAlone, "steps"));

        // Combining gives a new set whose kind shows both parts and whose warning is gone; its
        // rows are still read through the full backup's file path.
        var combined = await inspector.CombineAsync(full, diff);
        Assert.Equal(BackupKind.FullWithDifferential, combined.Kind);
        Assert.Null(combined.Warning);
        var steps = await Rows(full.BackupPath, combined, "steps");
        // All 30 rows, keys 0 to 29 in order, come out only once the differential's pages are laid
        // over the full backup.
        Assert.Equal(Enumerable.Range(0, 30), steps.Select(r => (int)r[0]!));
        Assert.Equal(30, combined.Tables.Single(t => t.Name == "steps").RowCount);
        Assert.Equal((29, new DateTime(2019, 5, 2, 21, 15, 26, 243)), ((int)steps[^1][0]!, (DateTime)steps[^1][1]!));

        // A damaged backup in the folder (its first file record cut to 8 bytes) is skipped in the search.
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The folder holds the differential, a good copy of the full backup and a damaged copy of
        // it.
        File.Copy(diff.BackupPath!, Path.Combine(folder, "diff.bak"));
        File.Copy(full.BackupPath, Path.Combine(folder, "full.bak"));
        var damaged = await File.ReadAllBytesAsync(full.BackupPath);
        damaged[4378 + 4] = 8;
        damaged[4378 + 5] = 0;
        await File.WriteAllBytesAsync(Path.Combine(folder, "damaged.bak"), damaged);
        // A record copy with only BackupPath changed, so the base search runs in the new folder.
        var moved = diff with { BackupPath = Path.Combine(folder, "diff.bak") };
        // The damaged copy is skipped and not reported as an error, leaving full.bak as the single
        // match.
        Assert.EndsWith("full.bak", Assert.Single(await inspector.FindBaseAsync(moved)).BackupPath);
    }

    [Fact]
    public void DifferentialWhoseChangeMapLeavesOutExtentZeroIsStillComputed()
    {
        // The DCM page 1:6 sits at byte 57,856 and its bitmap 194 bytes further; extent 0 is still
        // in the stream when its change bit is clear.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "diff.bak");
        var bytes = File.ReadAllBytes(TestData.Path("differential/RestoreTimeClean2.bak"));
        // Clears only the lowest bit of the first bitmap byte.
        bytes[57_856 + 194] &= 0xFE;
        File.WriteAllBytes(path, bytes);
        using var diff = BackupFile.Open(path);
        // The page index must still be computed although that change bit is clear.
        Assert.True(diff.Sets[0].Pages!.IsComputed);
    }

    [Fact]
    public async Task StripesAreFoundAndAMissingOneIsReported()
    {
        // Only stripe a is copied into an empty folder, so its partner cannot be found beside it.
        var folder = Directory.CreateTempSubdirectory("stripe-").FullName;
        File.Copy(TestData.Path("striped/RestoreTimeStripe2a.bak"), Path.Combine(folder, "RestoreTimeStripe2a.bak"));
        var alone = await OpenSingle(Path.Combine(folder, "RestoreTimeStripe2a.bak"));
        Assert.Equal([1], alone.MissingStripes);
        Assert.True(alone.IsIncomplete);

        // Here both stripes lie next to each other and are found together.
        var both = await OpenSingle("striped/RestoreTimeStripe2.bak");
        Assert.Empty(both.MissingStripes);
        Assert.Equal(2, both.StripeFiles.Count);
        var steps = await Rows("striped/RestoreTimeStripe2.bak", both, "steps");
        Assert.Equal(Enumerable.Range(0, 30), steps.Select(r => (int)r[0]!));
        Assert.Equal(new DateTime(2017, 12, 15, 12, 49, 19, 447), steps[^1][1]);
        // A stripe passed twice, or files that are not stripes of one backup, are not merged.
        using (var stripe = BackupFile.Open(TestData.Path("striped/RestoreTimeStripe2a.bak")))
        using (var pubs = BackupFile.Open(TestData.Path("pubs.bak")))
        using (var other = BackupFile.Open(TestData.Path("dbareports.bak")))
        {
            // Passing the same stripe twice must throw.
            Assert.Throws<InvalidOperationException>(() => BackupFile.MergeStripes([stripe, stripe]));
            // Two unrelated single-file backups must also throw rather than be merged.
            Assert.Throws<InvalidOperationException>(() => BackupFile.MergeStripes([pubs, other]));
        }

        var chinook = await OpenSingle("stripe-missing/Chinook.bak");
        Assert.Equal([2], chinook.MissingStripes);
        Assert.Equal("17.0.1050", chinook.SqlVersion);
        Assert.Contains("file 2 of 2 is missing", chinook.Warning);
        Assert.Equal(12, chinook.Tables.Count);
        // With one stripe missing, the backup still lists 12 tables and the Artist table still
        // gives all 275 rows.
        Assert.Equal(275, (await Rows("stripe-missing/Chinook.bak", chinook, "Artist")).Count);
    }

    [Fact]
    public void SecondOpenUsesTheIndexCache()
    {
        // A copy under a new path has no cache entry yet.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pubs.bak");
        File.Copy(TestData.Path("pubs.bak"), path);
        using (var first = BackupFile.Open(path))
            Assert.DoesNotContain(first.Sets[0].Pages!.IndexNotes, n => n.Contains("index cache"));
        using var second = BackupFile.Open(path);
        // The second open of the same path must load its index from the entry the first open left.
        Assert.Contains(second.Sets[0].Pages!.IndexNotes, n => n.StartsWith("index loaded from the index cache"));
    }

    [Fact]
    public void PageInfoAfterAFallBackGivesWhereThePageIs()
    {
        using var bak = BackupFile.Open(TestData.Path("pubs.bak"));
        var set = bak.Sets[0];
        // A persisted index one extent off: the boot page's slot holds page 1:17, and the read falls back.
        var right = set.Pages!.Snapshot().Computed;
        // Copies the real index but moves file 1's offset forward by 8 × 8,192 = 65,536 bytes, one
        // 8-page extent, so every page lookup lands one extent too far.
        var wrong = new ComputedIndex { StreamLength = right.StreamLength };
        wrong.Files[1] = new ComputedIndex.FileMap { FileId = 1, Offset = right.Files[1].Offset + 8 * 8192 };
        wrong.Files[1].Intervals.AddRange(right.Files[1].Intervals);
        var store = new PageStore(bak, set.DataStreams, wrong, null, false, 0, false, 0);
        // Even with the shifted index, the info for page 1:9 must give the page's real offset.
        Assert.True(store.TryGetInfo(new PageId(1, 9), out var info));
        Assert.True(set.Pages.TryGetInfo(new PageId(1, 9), out var real));
        Assert.Equal(real.Offset, info.Offset);
    }

    [Fact]
    public void CacheEntryWithAHugePageCountIsAMiss()
    {
        // One stripe alone is indexed by the linear pass, so its entry holds a page catalogue.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "stripe.bak");
        File.Copy(TestData.Path("striped/RestoreTimeStripe2.bak"), path);
        string entry;
        using (var first = BackupFile.Open(path))
            entry = (string)typeof(IndexCache).GetMethod("FileOf", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [first])!;
        var bytes = File.ReadAllBytes(entry);
        Assert.Equal(2, bytes[58]); // the catalogue kind, then its page count
        // Writes int.MaxValue as the page count in the four bytes from offset 59.
        BitConverter.GetBytes(int.MaxValue).CopyTo(bytes, 59);
        File.WriteAllBytes(entry, bytes);
        using var second = BackupFile.Open(path);
        // The oversized count makes the entry unusable, so the second open indexes the file again
        // and reports no cache use.
        Assert.DoesNotContain(second.Sets[0].Pages!.IndexNotes, n => n.Contains("index cache"));
    }

    [Fact]
    public void APageThatTheIamChainNamesTwiceIsListedOnce()
    {
        // authors' IAM page 1:285 (at byte 2,351,104, its bitmap record at 190) names data page 1:284 in
        // a single page slot; marking extent 35 in its bitmap names the page a second time.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pubs.bak");
        var bytes = File.ReadAllBytes(TestData.Path("pubs.bak"));
        // 35 / 8 = 4 and 35 % 8 = 3, so bit 3 (0x08) of byte 2,351,104 + 190 + 4 + 4 = 2,351,302
        // is set.
        bytes[2_351_104 + 190 + 4 + 35 / 8] |= 1 << (35 % 8);
        File.WriteAllBytes(path, bytes);
        using var bak = BackupFile.Open(path);
        var catalog = new DatabaseCatalog(bak.Sets[0]);
        var (_, _, units) = catalog.BaseRowsets(catalog.Objects.First(o => o.Name == "authors").Id).First();
        // Page 1:284 is named by both the single page slot and the bitmap, yet the in-row unit
        // must list it only once.
        Assert.Equal([new PageId(1, 284)], catalog.Map.Pages(units.First(u => u.Type == AuType.InRow).Id).Select(p => p.Id));
    }

    [Fact]
    public async Task AFileThatIsNotABackupIsRefused()
    {
        var text = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.bak");
        // 1,000 copies of a 13-character phrase make a 13,000-byte text file with no backup
        // structure in it.
        await File.WriteAllTextAsync(text, string.Concat(Enumerable.Repeat("not a backup ", 1000)));
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => new BackupInspector().OpenAsync(text));
        // The refusal comes as InvalidDataException, with a message saying the file holds no
        // backup set.
        Assert.StartsWith("This file holds no SQL Server backup set. It is not a SQL Server backup", e.Message);
    }
}
