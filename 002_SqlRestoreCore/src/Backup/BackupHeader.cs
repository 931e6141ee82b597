using System.Buffers.Binary;
using System.Text;
using SqlRestore.Core.Mtf;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Backup;

/// <summary>The kind of a database file in a backup set's file list (SFIN offset 0x1C).</summary>
public static class BackupFileType
{
    public const int Data = 1;
    public const int Log = 2;
}

/// <summary>A log sequence number: virtual log file, log block and slot.</summary>
public readonly record struct Lsn(uint Vlf, uint Block, ushort Slot)
{
    public static Lsn Read(ReadOnlySpan<byte> b) => new(
        BinaryPrimitives.ReadUInt32LittleEndian(b),
        BinaryPrimitives.ReadUInt32LittleEndian(b[4..]),
        BinaryPrimitives.ReadUInt16LittleEndian(b[8..]));

    public override string ToString() => $"{Vlf}:{Block}:{Slot}";
}

/// <summary>One database file of the backed-up database (an SFIN record).</summary>
public sealed record BackupFileEntry(int FileId, int Type, int FileGroupId, string LogicalName,
    string PhysicalName, long SizeBytes, long BackupSizeBytes);

/// <summary>One filegroup of the backed-up database (an SFGI record).</summary>
public sealed record BackupFileGroupEntry(int Id, string? Name);

/// <summary>
/// The SQL Server description of a backup set, read from its configuration streams: the copy
/// written at the start of the set (MSCI) and the one written at its end (MSLS).
/// </summary>
public sealed class BackupHeader
{
    public string? DatabaseName { get; private init; }
    public string? ServerName { get; private init; }
    public int SoftwareMajor { get; private init; }
    public string? SoftwareVersion { get; private init; }
    public DateTime? BackupStart { get; private init; }
    public DateTime? BackupFinish { get; private init; }
    public long BackupSizeBytes { get; private init; }
    public bool IsDifferential { get; private init; }

    /// <summary>Set from the SSET block's copy bit, which the configuration streams do not carry.</summary>
    public bool IsCopyOnly { get; internal set; }

    public Lsn CheckpointLsn { get; private init; }

    /// <summary>For a differential, the checkpoint LSN of the full backup it is based on.</summary>
    public Lsn DifferentialBaseLsn { get; private init; }

    /// <summary>For a differential, the set GUID of the full backup it is based on.</summary>
    public Guid DifferentialBaseGuid { get; private init; }

    public IReadOnlyList<BackupFileEntry> Files { get; private init; } = [];
    public IReadOnlyList<BackupFileGroupEntry> FileGroups { get; private init; } = [];

    /// <summary>
    /// Parses the set's configuration streams in the order they stand in the set. Sizes, the finish
    /// date and the LSNs come from the last stream, which is written when the backup ends; the
    /// per-file backup sizes come from the first, because from SQL Server 2019 on the last copy
    /// describes only the set's second data stream.
    /// </summary>
    public static BackupHeader Read(List<byte[]> configStreams)
    {
        if (configStreams.Count == 0) return new BackupHeader();
        var first = Records(configStreams[0]);
        var last = Records(configStreams[^1]);
        var scin = Find(first, "SCIN");
        var lastScin = Find(last, "SCIN") ?? scin;
        if (scin is not { } s || lastScin is not { } l) return new BackupHeader();
        return new BackupHeader
        {
            DatabaseName = Str(s, 0x68),
            ServerName = Str(s, 0x6C),
            SoftwareMajor = s[0x1B],
            SoftwareVersion = $"{s[0x1B]}.{s[0x1A]}.{U16(s, 0x18)}",
            BackupStart = MtfReader.DecodeDate(s.AsSpan(0x4D)),
            BackupFinish = MtfReader.DecodeDate(l.AsSpan(0x52)),
            BackupSizeBytes = (long)BinaryPrimitives.ReadUInt64LittleEndian(l.AsSpan(0x60)),
            IsDifferential = (char)s[0x57] == 'I',
            CheckpointLsn = Lsn.Read(l.AsSpan(0x34)),
            DifferentialBaseLsn = Lsn.Read(s.AsSpan(0x3E)),
            DifferentialBaseGuid = new Guid(s.AsSpan(0xC8, 16)),
            FileGroups = first.Where(r => Tag(r) == "SFGI").Select(r => new BackupFileGroupEntry(I32(r, 0x0C), Str(r, 0x10))).ToList(),
            Files = first.Where(r => Tag(r) == "SFIN").Select(r => new BackupFileEntry(
                FileId: I32(r, 0x14),
                Type: I32(r, 0x1C),
                FileGroupId: I32(r, 0x24),
                LogicalName: Str(r, 0x30) ?? "",
                PhysicalName: Str(r, 0x34) ?? "",
                SizeBytes: (long)BinaryPrimitives.ReadUInt64LittleEndian(r.AsSpan(0x28)),
                BackupSizeBytes: (long)BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(0x18)) * PageHeader.PageSize)).ToList(),
        };
    }

    /// <summary>Splits a configuration stream into its tagged records; a damaged length ends the list.</summary>
    private static List<byte[]> Records(byte[] stream)
    {
        var records = new List<byte[]>();
        for (int at = 0; at + 8 <= stream.Length;)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(stream.AsSpan(at + 4));
            if (length < 8 || length > stream.Length - at) break;
            records.Add(stream.AsSpan(at, length).ToArray());
            at += length;
        }
        return records;
    }

    private static byte[]? Find(List<byte[]> records, string tag) => records.FirstOrDefault(r => Tag(r) == tag && r.Length >= 0xD8);

    private static string Tag(byte[] record) => Encoding.ASCII.GetString(record, 0, 4);

    private static int U16(byte[] r, int at) => BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(at));

    private static int I32(byte[] r, int at) => r.Length >= at + 4 ? BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(at)) : 0;

    /// <summary>
    /// A UTF-16 string given by its byte length and its offset from the record start; null when
    /// the length is zero or the pointer leaves the record.
    /// </summary>
    private static string? Str(byte[] r, int at)
    {
        if (r.Length < at + 4) return null;
        int length = U16(r, at), offset = U16(r, at + 2);
        if (length == 0 || offset + length > r.Length) return null;
        return Encoding.Unicode.GetString(r, offset, length);
    }
}
