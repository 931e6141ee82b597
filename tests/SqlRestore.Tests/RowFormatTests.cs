using System.Text;
using SqlRestore.Core.Backup;
using SqlRestore.Core.Catalog;
using SqlRestore.Core.Pages;
using SqlRestore.Core.Rows;

namespace SqlRestore.Tests;

/// <summary>
/// xml values and compressed records, built by hand from [MS-BINXML] and the CD record layout,
/// since no sample backup holds either.
/// </summary>
public class RowFormatTests
{
    private static readonly Lazy<DatabaseCatalog> Pubs = new(() => new DatabaseCatalog(BackupFile.Open(TestData.Path("pubs.bak")).Sets[0]));

    /// <summary>A binary XML value: strings become a one-byte length and UTF-16 text, ints one byte, hex strings their bytes.</summary>
    private static string Xml(params object[] parts)
    {
        var b = new List<byte> { 0xDF, 0xFF, 0x01, 0xB0, 0x04 };
        foreach (var p in parts)
        {
            if (p is int i) b.Add((byte)i);
            else if (p is string s && s.StartsWith("0x")) b.AddRange(Convert.FromHexString(s[2..]));
            else { b.Add((byte)((string)p).Length); b.AddRange(Encoding.Unicode.GetBytes((string)p)); }
        }
        return (string)ValueDecoder.Decode(TypeId.Xml, b.ToArray(), 0, 0, 0)!;
    }

    [Fact]
    public void XmlDocumentFromTheSpecification() =>
        Assert.Equal("<root>\n\t<?pi text?>\n\t<!--comment-->\n</root>", Xml(0xF0, "root", 0xEF, 0, 0, 1, 0xF8, 1,
            0x11, "\n\t", 0xF0, "pi", 0xF4, 2, "text", 0x11, "\n\t", 0xF3, "comment", 0x11, "\n", 0xF7));

    [Fact]
    public void XmlNamespaceDeclarationFromTheSpecification() =>
        Assert.Equal("<prefix:localName xmlns:prefix=\"ns\"/>", Xml(0xF0, "ns", 0xF0, "prefix", 0xF0, "localName",
            0xEF, 1, 2, 3, 0xF8, 1, 0xF0, "xmlns:prefix", 0xEF, 0, 4, 0, 0xF6, 2, 0x11, "ns", 0xF5, 0xF7));

    [Fact]
    public void XmlEscapesTextAndDeclaresAnUnstoredNamespace() =>
        Assert.Equal("<p:e a=\"1&quot;&lt;\" xmlns:p=\"urn:x\">x&lt;y&amp;z<![CDATA[<b>]]></p:e>",
            Xml(0xF0, "urn:x", 0xF0, "p", 0xF0, "e", 0xF0, "a", 0xEF, 1, 2, 3, 0xEF, 0, 0, 4,
                0xF8, 1, 0xF6, 2, 0x11, "1\"<", 0xF5, 0x11, "x<y&z", 0xF2, "<b>", 0xF1, 0xF7));

    [Theory]
    [InlineData("0x0A070604015E0D0300", "20.0030")]
    [InlineData("0x8601", "true")]
    [InlineData("0x055992010000000000", "10.3001")]
    [InlineData("0x12AC8E00002C010000", "2000-01-01T00:00:01.000")]
    [InlineData("0x8379E2523C07000000", "2003-11-09-04:30")]
    [InlineData("0x8292FECEEB767B0500", "2003-11-09T10:20:30.5Z")]
    [InlineData("0x7B070010ACD153CB400B5A00", "2020-02-29T11:30:00.0000000+01:30")]
    [InlineData("0x8503010203", "AQID")]
    [InlineData("0x1006E40400004DFC", "Mü")]
    public void XmlTypedValues(string value, string text) =>
        Assert.Equal($"<v>{text}</v>", Xml(0xF0, "v", 0xEF, 0, 0, 1, 0xF8, 1, value, 0xF7));

    [Fact]
    public void DecimalBeyond28DigitsIsExactText() =>
        Assert.Equal("-100000000000000000000000000000000000.05", ValueDecoder.Decode(TypeId.Decimal,
            Convert.FromHexString("0005000000A036F400D946DAD510EE8507"), 38, 2, 0));

    [Fact]
    public void DecimalDefaultWithAScaleAbove28IsRead() =>
        Assert.Equal(1.5m, MissingColumnDefault.FromDefinition("((1.5))", TypeId.Decimal, 30));

    [Fact]
    public void ScaledColumnstoreValueOfARealColumnIsAFloat() =>
        Assert.IsType<float>(Core.Rows.Columnstore.ColumnstoreValues.FromScaledFloat(Column(1, TypeId.Real, 4), 314, 100));

    private static SysRsCol Column(int id, byte xtype, int length, int offset = 0) =>
        new(1, id, id, xtype | length << 8, 0, 0, 0, 0, offset, id, 0);

    private static RowsetReader Reader(byte compression, bool allowDeleted, params SysRsCol[] columns) =>
        new(Pubs.Value, new SysRowset(1, 1, 1, 1, 1, 0, 0, compression, 0), [.. columns], [],
            [.. columns.Select(c => c.ColumnId)], default, false, allowDeleted);

    /// <summary>The in-row pointer of the first pr_info text value in pubs (64,123 characters off-row).</summary>
    private static byte[] PrInfoPointer()
    {
        var c = Pubs.Value;
        var (_, columns, units) = c.BaseRowsets(c.Objects.First(o => o.Name == "pub_info").Id).First();
        var page = c.Pages.Read(c.Map.LeafPages(units.First(u => u.Type == AuType.InRow).Id, true).First().Id)!;
        return new Core.Pages.Record(Core.Pages.Record.At(page, 0)).Variable(-columns.First(x => x.XType == TypeId.Text).LeafOffset, out _).ToArray();
    }

    [Fact]
    public void RowCompressedRecord()
    {
        // Six columns: int 5 in one byte, bit one, empty int, null int, a long in-row varchar and
        // an off-row text value, the last two in the long data region.
        var record = Convert.FromHexString("2106B201AA85" + "00" + "0200" + "0A00" + "1A80"
            + Convert.ToHexString("0123456789"u8) + Convert.ToHexString(PrInfoPointer()));
        var row = Reader(1, false, Column(1, TypeId.Int, 4), Column(2, TypeId.Bit, 1), Column(3, TypeId.Int, 4),
            Column(4, TypeId.Int, 4), Column(5, TypeId.Varchar, 50), Column(6, TypeId.Text, 16)).DecodeSlot(record, null)!;
        Assert.Equal(new object?[] { 5, true, 0, null, "0123456789" }, row[..5]);
        var text = Assert.IsType<string>(row[5]);
        Assert.Equal(64123, text.Length);
        Assert.StartsWith("This is sample text data for ", text);
    }

    [Fact]
    public void PageCompressedRecordUsesAnchorAndDictionary()
    {
        // Compression info: flags for anchor and dictionary, their end offsets, an anchor record
        // with column 2 = "Anton" and column 4 = "Paulo", and a dictionary of one entry, "Maria".
        var page = new byte[8192];
        page[2] = 0x80;
        Convert.FromHexString("060000" + "15001E00" + "01046060" + Convert.ToHexString("AntonPaulo"u8) + "01000900"
            + Convert.ToHexString("Maria"u8)).CopyTo(page, CompressionInfo.Offset);
        var scratch = new int[64];
        var ci = CompressionInfo.Read(page, ref scratch);
        // int 5; prefix 5 of the anchor then "io"; dictionary symbol 0; the empty code, which is
        // the anchor value itself.
        var record = Convert.FromHexString("0104421C8505696F00");
        var row = Reader(2, false, Column(1, TypeId.Int, 4), Column(2, TypeId.Varchar, 50),
            Column(3, TypeId.Varchar, 50), Column(4, TypeId.Varchar, 50)).DecodeSlot(record, ci);
        Assert.Equal(new object?[] { 5, "Antonio", "Maria", "Paulo" }, row);
    }

    [Fact]
    public void GhostRecordsAreRowsOnlyWhereDeletedRowsAreAllowed()
    {
        // A ghost data record with a null bitmap: int 42 at offset 4, one column, not null.
        var ghost = Convert.FromHexString("1C0008002A000000010000");
        Assert.Equal(new object?[] { 42 }, Reader(0, true, Column(1, TypeId.Int, 4, offset: 4)).DecodeSlot(ghost));
        Assert.Null(Reader(0, false, Column(1, TypeId.Int, 4, offset: 4)).DecodeSlot(ghost));
    }
}
