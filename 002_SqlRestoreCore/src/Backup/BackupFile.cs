using System.Buffers.Binary;
using System.Text;
using SqlRestore.Core.Compression;
using SqlRestore.Core.Crypto;
using SqlRestore.Core.Mtf;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Backup;

/// <summary>
/// A native SQL Server backup file: an MTF media with TAPE, SSET, MSDA and ESET blocks.
/// Each backup set found in the file is exposed as a lazy <see cref="PageStore"/>.
/// </summary>
public sealed class BackupFile : IDisposable
{
    private readonly Stream _stream;
    private readonly object _lock = new();
    private readonly Action<long, long>? _progress;
    private readonly bool _indexPages;

    public string Path { get; }
    public IReadOnlyList<MtfBlock> Blocks { get; }
    public IReadOnlyList<BackupSet> Sets { get; }

    /// <summary>The software that wrote the backup, e.g. "Microsoft SQL Server".</summary>
    public string? SoftwareName { get; }
    public bool IsCompressed { get; }

    /// <summary>
    /// The backup has encrypted blocks whose key is wrapped with a certificate
    /// (WITH ENCRYPTION, or a compressed backup of a TDE-encrypted database).
    /// </summary>
    public bool IsEncrypted { get; }
    public string? EncryptionAlgorithm { get; }

    /// <summary>
    /// The media set the file belongs to and its place in it. A striped backup is one media set
    /// spread over several files, with a family number each.
    /// </summary>
    public Guid MediaSetId { get; }
    public int FamilyCount { get; } = 1;
    public int FamilySequenceNumber { get; } = 1;
    public bool IsStriped => FamilyCount > 1;

    /// <summary>
    /// Re-assembles a striped backup from the complete set of its files (any order).
    /// The backup sets are returned as if they were in a single file.
    /// </summary>
    public static IReadOnlyList<BackupSet> MergeStripes(IReadOnlyList<BackupFile> files)
    {
        // Stripes are ordered by family sequence number, so each merged set's pages are built from
        // its parts in stripe order whatever order the files were passed in.
        var ordered = files.OrderBy(f => f.FamilySequenceNumber).ToList();
        // All files must share one media set id, and each must be a different stripe. A file without
        // a RAID stream keeps an empty id and number 1, so mixing it with striped files, passing
        // several such files or passing a stripe twice fails here.
        if (ordered.Select(f => f.MediaSetId).Distinct().Count() != 1 ||
            ordered.Select(f => f.FamilySequenceNumber).Distinct().Count() != ordered.Count)
            throw new InvalidOperationException("These files do not belong to the same striped backup.");

        // Backup sets are interleaved on the media: every set has blocks on every stripe.
        var sets = new List<BackupSet>();
        foreach (var set in ordered[0].Sets)
        {
            var parts = ordered.Select(f => f.Sets.FirstOrDefault(s => s.Position == set.Position)).ToList();
            // A set whose position is missing on any stripe is dropped rather than merged from
            // partial data, so the result can have fewer sets than the first file.
            if (parts.Any(p => p == null)) continue;
            sets.Add(set.WithPages(new PageStore(parts.Select(p => p!.Pages).ToList())));
        }
        return sets;
    }

    private BackupFile(string path, Stream stream, bool isCompressed, string? encryptionAlgorithm,
        Action<long, long>? progress, bool indexPages = true)
    {
        Path = path;
        _stream = stream;
        _progress = progress;
        _indexPages = indexPages;
        IsCompressed = isCompressed;
        IsEncrypted = encryptionAlgorithm != null;
        EncryptionAlgorithm = encryptionAlgorithm;
        Blocks = MtfReader.ReadBlocks(stream);
        SoftwareName = ReadSoftwareName(Blocks.FirstOrDefault(b => b.Type == "TAPE"));
        var tape = Blocks.FirstOrDefault(b => b.Type == "TAPE");
        // The RAID stream needs at least 26 bytes, since the fields read below reach offset 24
        // plus two bytes. Without it the file counts as a single family (count 1, sequence 1).
        var raid = tape?.Streams.FirstOrDefault(s => s.Id == "RAID" && s.Length >= 26);
        if (raid != null)
        {
            var d = ReadStream(raid);
            MediaSetId = new Guid(d.AsSpan(0, 16));
            FamilyCount = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(20));
            FamilySequenceNumber = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(24));
        }
        Sets = BuildSets(Blocks);
    }

    /// <summary>Opens a backup file of any format: native, compressed or TDE-compressed.</summary>
    public static BackupFile Open(string path, IEnumerable<CertificateKey>? certificates = null,
        Action<long, long>? progress = null)
        => Open(path, certificates, progress, indexPages: true);

    /// <summary>
    /// Reads the backup set headers without indexing page extents: a quick pass (no cache used)
    /// that still opens encrypted backups, since their keys are in the headers.
    /// </summary>
    public static IReadOnlyList<BackupSet> ReadSetHeaders(string path, IEnumerable<CertificateKey>? certificates = null)
    {
        using var file = Open(path, certificates, progress: null, indexPages: false);
        return file.Sets;
    }

    /// <summary>The media identity of a file without indexing its pages.</summary>
    public static (Guid MediaSetId, int FamilyCount, int FamilySequenceNumber) ReadMediaInfo(string path,
        IEnumerable<CertificateKey>? certificates = null)
    {
        using var file = Open(path, certificates, progress: null, indexPages: false);
        return (file.MediaSetId, file.FamilyCount, file.FamilySequenceNumber);
    }

    private static BackupFile Open(string path, IEnumerable<CertificateKey>? certificates,
        Action<long, long>? progress, bool indexPages)
    {
        // Write and delete sharing lets the file be opened while another process still holds it
        // for writing. Random access suits the block cache, which seeks to aligned blocks.
        Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: BlockSize, FileOptions.RandomAccess);
        try
        {
            bool compressed = CompressedBackupStream.IsCompressedBackup(stream);
            uint flags = compressed ? CompressedBackupStream.ReadFlags(stream) : 0;
            // A compressed container with encrypted blocks but no compressed flag holds a TDE
            // backup, so it is reported as not compressed even though it goes through the same
            // container reader.
            bool isCompressed = compressed && (CompressedBackupStream.IsCompressedFlag(flags) || !CompressedBackupStream.HasEncryptedBlocks(flags));
            string? encryptionAlgorithm = null;
            if (compressed && CompressedBackupStream.HasEncryptedBlocks(flags))
            {
                // the blocks are encrypted; their key is stored in the header,
                // wrapped with a certificate
                var key = OpenBlockKey(stream, flags, certificates);
                encryptionAlgorithm = key.Algorithm;
                // The key is read from the header before wrapping, because the wrapping stream
                // then takes over the raw stream.
                stream = new CompressedBackupStream(stream, key);
            }
            else if (compressed)
            {
                stream = new CompressedBackupStream(stream);
            }

            var file = new BackupFile(path, stream, isCompressed, encryptionAlgorithm, progress, indexPages);
            // TDE keys are attached after the sets are built, because the key sits in the boot
            // page of each set's data.
            foreach (var set in file.Sets) AttachTdeKey(set.Pages, certificates);
            return file;
        }
        catch
        {
            // The stream is disposed on any failure, including a missing certificate. After a
            // successful open the BackupFile owns it and disposes it.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>The block key of a compressed backup with encrypted blocks (WITH ENCRYPTION or TDE).</summary>
    private static SymmetricKeyBlob OpenBlockKey(Stream stream, uint flags,
        IEnumerable<CertificateKey>? certificates)
    {
        // Encrypted blocks without the encrypted flag mean the blocks are encrypted by TDE, and
        // the wrapped key is the database encryption key rather than the backup key.
        bool tde = !CompressedBackupStream.IsEncryptedFlag(flags);
        var cert = CompressedBackupStream.ReadEncryptedKey(stream);
        string what = tde ? "This is a compressed backup of a TDE-encrypted database" : "This backup was made WITH ENCRYPTION";
        if (cert == null)
            throw new EncryptedBackupException(what + ", but the backup key was not found in its header.");
        var (thumbprint, wrappedKey) = cert.Value;
        // Thumbprints are compared without regard to case, so hex in upper or lower case matches.
        if (certificates == null || !certificates.Any(c => c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase)))
            throw new EncryptedBackupException(what + $" (certificate thumbprint {thumbprint}). " +
                "Add the certificate and its private key to read it.", thumbprint);
        var key = SymmetricKeyBlob.Decrypt(certificates.First(c => c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase)),
            wrappedKey, tde ? "database encryption key" : "backup key");
        if (!key.IsAes)
            throw new EncryptedBackupException(what + $" with {key.Algorithm}; only AES encrypted backups can be read yet.", thumbprint);
        return key;
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>If the backup comes from an encrypted database, finds its key and attaches a decryptor.</summary>
    private static void AttachTdeKey(PageStore pages, IEnumerable<CertificateKey>? certificates)
    {
        // A set with no pages or no encrypted pages needs no decryptor and leaves the thumbprint
        // unset.
        if (pages.IsEmpty || !pages.HasEncryptedPages()) return;

        // the boot page holds the database encryption key, encrypted with the user certificate
        Span<byte> bootRaw = stackalloc byte[PageHeader.PageSize];
        if (!pages.TryReadRaw(TdeDecryptor.BootPage, bootRaw) || TdeDecryptor.FindEncryptedKey(bootRaw) is not { } found)
            return;
        pages.TdeThumbprint = found.Item1;
        // A missing certificate is not an error here. The thumbprint is still recorded, so the
        // caller can report which certificate is needed, and encrypted pages stay undecrypted.
        var cert = certificates?.FirstOrDefault(c => c.Thumbprint.Equals(found.Item1, StringComparison.OrdinalIgnoreCase));
        if (cert != null)
            pages.Decryptor = TdeDecryptor.Create(cert, found.Item2);
    }

    /// <summary>Actual bytes read from the file, including the read-ahead around each MTF block access.</summary>
    public long BytesRead { get; private set; }

    // Most of the file is contiguous block data, read with many small reads (headers, strings,
    // pages): serving them from a cache of aligned blocks turns many reads
    // into one per block and serves the shared headers from memory.
    private const int BlockSize = 64 * 1024;
    /// <summary>
    /// 256 blocks of 64 KB give the 16 MB cap. Once it is passed, the least recently used block is
    /// evicted.
    /// </summary>
    private const int BlockCapacity = 256; // 16 MB
    private readonly Dictionary<long, LinkedListNode<(long Block, byte[] Data)>> _blocks = new();
    private readonly LinkedList<(long Block, byte[] Data)> _blockOrder = new();

    internal long StreamLength => _stream.Length;

    internal void ReadAt(long offset, Span<byte> buffer)
    {
        // buffers larger than a page are read directly, bypassing the block cache
        if (buffer.Length > PageHeader.PageSize)
        {
            ReadSequential(offset, buffer);
            return;
        }

        lock (_lock)
        {
            int filled = 0;
            while (filled < buffer.Length)
            {
                // A read can span two blocks. For example, 8 bytes at offset 65532 take 4 bytes
                // from block 0 and 4 from block 1.
                long block = (offset + filled) / BlockSize;
                int within = (int)((offset + filled) % BlockSize);
                var data = Block(block);
                int n = Math.Min(buffer.Length - filled, data.Length - within);
                // The last block can be short. A read past the end of the stream gives n <= 0 and
                // throws instead of looping forever.
                if (n <= 0) throw new EndOfStreamException();
                data.AsSpan(within, n).CopyTo(buffer.Slice(filled));
                filled += n;
            }
        }
    }

    private byte[] Block(long block)
    {
        if (_blocks.TryGetValue(block, out var node))
        {
            // move to front, most recently used
            _blockOrder.Remove(node);
            _blockOrder.AddFirst(node);
            return node.Value.Data;
        }

        long position = block * BlockSize;
        // The last block is clamped to the bytes left in the stream, so it may be shorter than
        // BlockSize.
        var data = new byte[(int)Math.Clamp(_stream.Length - position, 0, BlockSize)];
        _stream.Position = position;
        MtfReader.ReadExactly(_stream, data);
        BytesRead += data.Length;

        var added = _blockOrder.AddFirst((block, data));
        _blocks[block] = added;
        // Only one block is added per call, so evicting a single entry keeps the count at
        // BlockCapacity.
        if (_blocks.Count > BlockCapacity)
        {
            var evicted = _blockOrder.Last!;
            _blocks.Remove(evicted.Value.Block);
            _blockOrder.RemoveLast();
        }
        return data;
    }

    internal void ReadSequential(long offset, Span<byte> buffer)
    {
        // The shared lock with ReadAt keeps the stream position from being changed by another
        // thread between the seek and the read.
        lock (_lock)
        {
            _stream.Position = offset;
            MtfReader.ReadExactly(_stream, buffer);
            BytesRead += buffer.Length;
        }
    }

    private string? ReadSoftwareName(MtfBlock? tape)
    {
        if (tape == null) return null;
        Span<byte> raw = stackalloc byte[4];
        // The software name's tape address sits 28 bytes into the TAPE block's own fields, which
        // start after the 52-byte common header.
        ReadAt(tape.Offset + MtfReader.BlockHeaderSize + 28, raw);
        return ReadString(tape, raw, tape.StringType);
    }

    private string? ReadString(MtfBlock block, ReadOnlySpan<byte> tapeAddress, byte stringType)
    {
        // A tape address is a 16-bit length followed by a 16-bit offset from the start of the
        // block.
        int length = BinaryPrimitives.ReadUInt16LittleEndian(tapeAddress);
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(tapeAddress[2..]);
        // An empty string or a length over 4096 is treated as absent, which bounds the allocation
        // when the data is damaged.
        if (length == 0 || length > 4096) return null;
        var data = new byte[length];
        ReadAt(block.Offset + offset, data);
        // String type 2 means UTF-16 little endian; any other type is read as ASCII. Trailing null
        // padding is removed.
        return (stringType == 2 ? Encoding.Unicode.GetString(data) : Encoding.ASCII.GetString(data)).TrimEnd('\0');
    }

    /// <summary>
    /// Groups the data, log and configuration streams under the backup set they follow,
    /// then reads each set's attributes and header and indexes its pages.
    /// </summary>
    private List<BackupSet> BuildSets(IReadOnlyList<MtfBlock> blocks)
    {
        var sets = new List<BackupSet>();
        BackupSet? current = null;
        foreach (var block in blocks)
        {
            switch (block.Type)
            {
                case "SSET":
                    current = ReadSet(block);
                    sets.Add(current);
                    break;
                case "MSDA":
                    // Streams that come before any SSET, or after an ESET has closed the set,
                    // belong to no set and are skipped.
                    if (current == null) continue;
                    foreach (var stream in block.Streams.Where(s => s.Id == "MQDA" && s.Length > 0))
                        current.DataStreams.Add(stream);
                    break;
                case "MSTL":
                    if (current == null) continue;
                    foreach (var stream in block.Streams.Where(s => s.Id == "MQTL" && s.Length > 0))
                        current.LogStreams.Add(stream);
                    break;
                case "MSCI":
                case "MSLS":
                    if (current == null) continue;
                    foreach (var stream in block.Streams.Where(s => s.Id == "MQCI" && s.Length > 0))
                        current.ConfigStreams.Add(stream);
                    break;
                case "ESET":
                    current = null;
                    break;
            }
        }

        // progress is reported over the data of all the sets together
        long total = sets.Sum(s => s.DataStreams.Sum(d => d.Length));
        long dataOffset = 0;
        // the page index of every set, restored from the cache or built stream by stream
        var cached = _indexPages ? IndexCache.TryLoad(this, sets) : null;
        foreach (var set in sets)
        {
            // The running offset is copied per set, because the progress lambda captures it and
            // must not see later increments.
            long offset = dataOffset;
            set.Attributes = ReadSetAttributes(set.Block);
            set.Header = BackupHeader.Read(set.ConfigStreams.Select(ReadStream).ToList());
            set.Header.IsCopyOnly = (set.Attributes & 0x2) != 0;
            // page addresses are a cross check for native backups only; in striped ones
            // they are relative to the whole data set, which a single stripe does not cover
            var checkAgainst = IsStriped ? null : set.Header;
            // The cache is used only when it returned an index for this exact position. Otherwise
            // the pages are indexed from the streams.
            set.Pages = !_indexPages ? new PageStore(this, Array.Empty<MtfStream>()) // header-only pass
                : cached?.TryGetValue(set.Position, out var pages) == true ? pages
                : new PageStore(this, set.DataStreams, checkAgainst,
                    _progress == null ? null : (done, _) => _progress(offset + done, total));
            // Any set whose index becomes invalid drops the cache for the whole file.
            set.Pages.IndexInvalidated += _ => IndexCache.Invalidate(this);
            dataOffset += set.DataStreams.Sum(d => d.Length);
        }
        // The cache is saved only after a fresh index of all sets, never after a load from cache
        // or a header-only pass.
        if (_indexPages && cached == null) IndexCache.Save(this, sets);
        return sets;
    }

    /// <summary>MTF attributes of the backup set.</summary>
    private uint ReadSetAttributes(MtfBlock sset)
    {
        Span<byte> raw = stackalloc byte[4];
        ReadAt(sset.Offset + MtfReader.BlockHeaderSize, raw);
        return BinaryPrimitives.ReadUInt32LittleEndian(raw);
    }

    internal byte[] ReadStream(MtfStream s)
    {
        // Config streams are read whole into memory, so any claim over 16 MB is treated as damage
        // rather than allocated.
        if (s.Length > 16L * 1024 * 1024)
            throw new InvalidDataException($"The backup is damaged: a {s.Id} stream claims {s.Length:N0} bytes.");
        // Clamping to the bytes left in the file lets a truncated file return a shorter array
        // instead of failing in the read.
        var data = new byte[Math.Clamp(Math.Min(s.Length, StreamLength - s.DataOffset), 0, 16L * 1024 * 1024)];
        ReadAt(s.DataOffset, data);
        return data;
    }

    /// <summary>The SSET block: position, names, write date and software version of the backup set.</summary>
    private BackupSet ReadSet(MtfBlock sset)
    {
        Span<byte> raw = stackalloc byte[64];
        // The 64 bytes are the SSET fields after the 52-byte common header. The offsets below are
        // relative to them: the position at 10, tape addresses at 12, 16 and 24, the date at 36
        // and the GUID at 48 to 64.
        ReadAt(sset.Offset + MtfReader.BlockHeaderSize, raw);
        return new BackupSet
        {
            Position = BinaryPrimitives.ReadUInt16LittleEndian(raw[10..]),
            Name = ReadString(sset, raw[12..], sset.StringType),
            Description = ReadString(sset, raw[16..], sset.StringType),
            UserName = ReadString(sset, raw[24..], sset.StringType),
            MediaWriteDate = MtfReader.DecodeDate(raw[36..]),
            SoftwareMajorVersion = raw[41],
            SoftwareMinorVersion = raw[42],
            BackupSetGuid = new Guid(raw[48..64]),
            Block = sset
        };
    }
}

/// <summary>A backup set (one backup) in a backup file, its data being a <see cref="PageStore"/>.</summary>
public sealed class BackupSet
{
    public int Position { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? UserName { get; init; }
    public DateTime? MediaWriteDate { get; init; }
    public byte SoftwareMajorVersion { get; init; }
    public byte SoftwareMinorVersion { get; init; }
    public Guid BackupSetGuid { get; init; }
    public required MtfBlock Block { get; init; }

    /// <summary>The full backup this differential backup is a diff against.</summary>
    public BackupSet? Base { get; private init; }

    /// <summary>
    /// Only a full backup can be a base, and the link is made by set GUID alone.
    /// </summary>
    public bool IsBaseOf(BackupSet differential) => differential.Header is { IsDifferential: true } h
        && Header is { IsDifferential: false }
        && h.DifferentialBaseGuid == BackupSetGuid;

    /// <summary>Combines a differential backup with the full backup it was made on top of.</summary>
    public static BackupSet Combine(BackupSet full, BackupSet differential)
    {
        // The pattern also rejects a null header on either set.
        if (full.Header is not { IsDifferential: false } || differential.Header is not { IsDifferential: true })
            throw new InvalidOperationException("Combine a full backup with a differential backup.");
        if (!full.IsBaseOf(differential))
            throw new InvalidOperationException(
                $"This differential backup was not made on top of this full backup: its base is the full backup with checkpoint LSN " +
                $"{differential.Header.DifferentialBaseLsn} (set GUID {differential.Header.DifferentialBaseGuid}), " +
                $"this full backup has checkpoint LSN {full.Header.CheckpointLsn} (set GUID {full.BackupSetGuid}).");
        // The result keeps the differential's identity and header, with the full backup's pages
        // underneath its own.
        return differential.WithPages(new PageStore(full.Pages, differential.Pages), full);
    }

    /// <summary>
    /// A copy of the set with the pages read back from another place: a merged
    /// full + differential stack, or a set re-assembled from several stripes.
    /// </summary>
    /// <param name="base">The full backup the differential was made on top of, when known.</param>
    internal BackupSet WithPages(PageStore pages, BackupSet? @base = null)
    {
        var copy = new BackupSet
        {
            Position = Position,
            Name = Name,
            Description = Description,
            UserName = UserName,
            MediaWriteDate = MediaWriteDate,
            SoftwareMajorVersion = SoftwareMajorVersion,
            SoftwareMinorVersion = SoftwareMinorVersion,
            BackupSetGuid = BackupSetGuid,
            Block = Block,
            Base = @base ?? Base,
            Attributes = Attributes,
            Header = Header,
            Pages = pages,
        };
        // The stream lists are copied into new lists, so changes to the copy's lists do not affect
        // the original.
        copy.DataStreams.AddRange(DataStreams);
        copy.LogStreams.AddRange(LogStreams);
        copy.ConfigStreams.AddRange(ConfigStreams);
        return copy;
    }

    /// <summary>Attributes of the backup set block.</summary>
    public uint Attributes { get; internal set; }

    public List<MtfStream> DataStreams { get; } = new();
    public List<MtfStream> LogStreams { get; } = new();
    public List<MtfStream> ConfigStreams { get; } = new();
    public BackupHeader? Header { get; internal set; }
    public PageStore? Pages { get; internal set; }
}
