/*
 * Tests the reading of compressed backups at two levels. At the top, BackupInspector opens a
 * compressed file and TableReader reads its rows, and the test compares header fields, file sizes,
 * table counts and chosen values. Below that, CompressedBackupStream is checked for its unpacked
 * length and a SHA-256 hash, read straight through and in two halves after a seek, and
 * XpressHuffman is run on a small hand-built input and on damaged copies of it. Damaged backup
 * copies are written to a temp folder and must fail with InvalidDataException and one fixed
 * opening message.
 */
using System.Security.Cryptography;
using SqlRestore.Core.Compression;
using SqlRestore.Core.Inspection;

namespace SqlRestore.Tests;

public class CompressionTests
{
    /// <summary>
    /// Folder for the damaged copies written by the theory; every test instance creates it, and
    /// each damage case writes its own file name there.
    /// </summary>
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "sqlrestore-compression-tests");
    /// <summary>
    /// The one-set compressed backup that most tests here open or damage.
    /// </summary>
    private static readonly string Single = TestData.Path("compressed/SharePoint_Config.bak");

    // The [MS-XCA] 3.2 example: "abcdefghijklmnopqrstuvwxyz" as literals, its 256-byte table
    // giving 'a'..'v' 5 bits, 'w'..'z' and the end symbol 256 4 bits.
    private static readonly byte[] Example = BuildExample();

    // The damaged copies go here; the index cache goes where TestData puts it for the whole run.
    public CompressionTests() => Directory.CreateDirectory(Temp);

    /// <summary>
    /// The input is 276 bytes: the 256-byte code-length table first, then 20 bytes of bitstream
    /// copied in at offset 256. Every table byte not set here stays zero.
    /// </summary>
    private static byte[] BuildExample()
    {
        var input = new byte[256 + 20];
        input[48] = 0x50;
        input.AsSpan(49, 10).Fill(0x55);
        (input[59], input[60], input[61], input[128]) = (0x45, 0x44, 0x04, 0x04);
        Convert.FromHexString("d8523ed794115be9195ff9d67cdf8d0400000000").CopyTo(input, 256);
        return input;
    }

    /// <summary>
    /// Builds a new TableReader on the set's own BackupPath for each call, so no reader state is
    /// carried between tables.
    /// </summary>
    private static Task<List<object?[]>> Rows(BackupSetSummary set, string table) =>
        TestData.Rows(new TableReader(set.BackupPath), set, table);

    [Fact]
    public async Task CompressedBackupOpensWithHeaderFilesTablesAndRows()
    {
        // Assert.Single fails unless the file holds exactly one backup set.
        var set = Assert.Single((await new BackupInspector().OpenAsync(Single)).Sets);
        Assert.True(set.IsCompressed);
        Assert.False(set.IsEncrypted);
        Assert.Equal(BackupKind.Full, set.Kind);
        Assert.Equal(Guid.Parse("67885baf-4ed8-4fce-821a-14a40a9d7441"), set.BackupSetGuid);
        Assert.Equal(("SharePoint_Config", "SQLCLUSTER", @"BASE\ctrlb", "12.0.4100"), (set.DatabaseName, set.ServerName, set.UserName, set.SqlVersion));
        Assert.Equal(new DateTime(2018, 10, 6, 20, 53, 23), set.BackupStart);
        Assert.Equal(14_759_936, set.BackupSizeBytes);
        Assert.Equal([("SharePoint_Config", 14_286_848L, 14_286_848L), ("SharePoint_Config_log", 1_048_576L, 0L)],
            set.Files.Select(f => (f.LogicalName, f.SizeBytes, f.BackupSizeBytes)));
        Assert.Equal(20, set.Tables.Count);
        Assert.Equal(2052, set.Tables.Sum(t => t.RowCount));

        var versions = await Rows(set, "Versions");
        Assert.Equal(7, versions.Count);
        // Rows are picked by the int in column 2 and not by their place, so the test does not
        // depend on the order the reader returns them in.
        var first = versions.Single(r => (int)r[2]! == 1);
        Assert.Equal([Guid.Empty, "16.0.4327.1000", 1, @"BASE\ctrlb"], first[..4]);
        // SQL Server datetime keeps time in 1/300-second steps, so the decoded milliseconds are
        // compared with a 1 ms tolerance.
        Assert.Equal(new DateTime(2018, 7, 5, 18, 21, 0, 967), (DateTime)first[4]!, TimeSpan.FromMilliseconds(1));
        Assert.Equal([null, int.MaxValue], first[5..7]);
        var fifth = versions.Single(r => (int)r[2]! == 5);
        Assert.Equal([Guid.Parse("c017847a-635d-4358-ad4a-2f53857bf911"), "1629047812.314400098.225873849.819886140", 5, null], fifth[..4]);

        // Properties (nvarchar(max), column 7) sits on LOB pages behind 16-byte text pointers.
        var objects = await Rows(set, "Objects");
        Assert.Equal(586, objects.Count);
        var o = objects.Single(r => (Guid)r[0]! == Guid.Parse("e88e0de3-fa7f-4814-8dbe-302a0093e620"));
        Assert.Equal([Guid.Parse("edb4b5f7-7680-4dd2-951e-0f7e5843f47f"), Guid.Parse("dc093f55-c58d-4e59-96f9-7451ad0e27b8"), "", 0], o[1..5]);
        // Index 6 of the zero-based row; the value has to come back as one string put together
        // from its LOB pages.
        var properties = Assert.IsType<string>(o[6]);
        Assert.Equal(27_324, properties.Length);
        Assert.StartsWith("<object type=\"Microsoft.SharePoint.Administration.UserLicensing.", properties);
        Assert.EndsWith("</sFld></object>", properties);
    }

    [Fact]
    public void UnpackedStreamHasItsLengthAndHashFromStartAndAfterSeeking()
    {
        // The stream wraps the raw file and exposes the unpacked bytes; HashData reads it from
        // position 0 to its end.
        using var stream = new CompressedBackupStream(File.OpenRead(Single));
        Assert.Equal(14_768_640, stream.Length);
        Assert.Equal("bf790b36a521ffedebd4723531cfe2fc2516061dd344b44644dcfc8f3acec6fe", Convert.ToHexStringLower(SHA256.HashData(stream)));

        // The second half read after a seek into the middle, then the first half, hash the same.
        var whole = new byte[stream.Length];
        // 14,768,640 / 2 + 12,345 = 7,396,665, an odd offset, so the seek cannot land on any
        // power-of-two block boundary and the stream has to start partway into unpacked data.
        long middle = stream.Length / 2 + 12_345;
        stream.Seek(middle, SeekOrigin.Begin);
        stream.ReadExactly(whole, (int)middle, whole.Length - (int)middle);
        // After the second half is read, the stream is at its end and a further read returns 0
        // bytes.
        Assert.Equal(0, stream.Read(new byte[1]));
        // Going back to 0 and filling the first half puts the buffer together in file order, so
        // its hash must match the one read straight through.
        stream.Position = 0;
        stream.ReadExactly(whole, 0, (int)middle);
        Assert.Equal("bf790b36a521ffedebd4723531cfe2fc2516061dd344b44644dcfc8f3acec6fe", Convert.ToHexStringLower(SHA256.HashData(whole)));
    }

    [Fact]
    public async Task CompressedBackupWithTwoSetsListsBoth()
    {
        var sets = (await new BackupInspector().OpenAsync(TestData.Path("compressed-two-sets/SharePoint_Config.bak"))).Sets;
        Assert.Equal([1, 2], sets.Select(s => s.Position));
        Assert.Equal([Guid.Parse("f19f3548-0e2b-41cc-a473-3a4b9e17a8e8"), Guid.Parse("82d28802-f4e0-4de5-9752-32058f603aae")], sets.Select(s => s.BackupSetGuid));
        // Each set is checked on its own: both must be compressed and each must give the full
        // catalog of 20 tables and 2,052 rows.
        Assert.All(sets, s => Assert.True(s.IsCompressed && s.Tables.Count == 20 && s.Tables.Sum(t => t.RowCount) == 2052));
    }

    [Theory]
    [InlineData("cut")]       // ends inside a record
    [InlineData("kind")]      // a record of unknown kind
    [InlineData("payload")]   // the first record's code table zeroed
    public async Task CutOrDamagedCompressedBackupCannotBeRead(string damage)
    {
        var bytes = File.ReadAllBytes(Single);
        // Each kind of damage is made on a fresh copy in memory: a cut at 1,000,000 bytes, one
        // byte overwritten at 0x1E0, or 256 bytes zeroed from 0x1E0 + 28.
        if (damage == "cut") bytes = bytes[..1_000_000];
        else if (damage == "kind") bytes[0x1E0] = 0x77;
        else Array.Clear(bytes, 0x1E0 + 28, 256);
        var path = Path.Combine(Temp, damage + ".bak");
        File.WriteAllBytes(path, bytes);
        // All three kinds of damage must end in the same exception type and the same opening
        // message, so the test does not tell which check caught them.
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => new BackupInspector().OpenAsync(path));
        Assert.StartsWith("This file could not be read as a SQL Server backup", e.Message);
    }

    [Fact]
    public void XcaExampleDecodesThroughBothEntryPoints()
    {
        var output = new byte[26];
        // One entry point writes into a buffer the caller sizes to the expected 26 bytes, the
        // other returns its own array; both must give the same letters.
        XpressHuffman.Decompress(Example, output);
        Assert.Equal("abcdefghijklmnopqrstuvwxyz"u8.ToArray(), output);
        Assert.Equal("abcdefghijklmnopqrstuvwxyz"u8.ToArray(), XpressHuffman.DecompressChunk(Example));
    }

    [Fact]
    public void DamagedXpressHuffmanInputThrowsInvalidData()
    {
        // Cut inside its bitstream, the example runs out of input before its output or end symbol.
        Assert.Throws<InvalidDataException>(() => XpressHuffman.Decompress(Example.AsSpan(0, 264), new byte[26]));
        // 264 bytes keep the whole 256-byte table but only 8 of the 20 bitstream bytes.
        Assert.Throws<InvalidDataException>(() => XpressHuffman.DecompressChunk(Example.AsSpan(0, 264)));
        // One more 4-bit code overfills the code space.
        var overfull = (byte[])Example.Clone();
        // Byte 200 lies inside the table, so only a code length changes and the bitstream stays as
        // it was.
        overfull[200] = 0x04;
        Assert.Throws<InvalidDataException>(() => XpressHuffman.DecompressChunk(overfull));
    }
}
