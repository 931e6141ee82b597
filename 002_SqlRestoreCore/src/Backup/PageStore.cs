using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SqlRestore.Core.Crypto;
using SqlRestore.Core.Mtf;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Backup;

/// <summary>
/// The pages held in a backup's data streams, indexed by the page id each page carries in its header.
/// <para>
/// The pages are not stored in page order, so every page has to be located. Where the allocation pages
/// allow it, the index of the first data stream is computed from them rather than read
/// (<see cref="ComputedIndex"/>). Every page placed that way is checked against its own header before it
/// is used, and a mismatch gives the computed index up for a linear pass over every page header.
/// </para>
/// <para>
/// Several stores can be stacked oldest-first – a full backup and its differentials – and a page is then
/// answered by the newest layer that holds it.
/// </para>
/// </summary>
public sealed class PageStore
{
    private const int PageSize = PageHeader.PageSize;
    private const int PagesPerRead = 256;

    private readonly BackupFile _file;
    private readonly IReadOnlyList<MtfStream> _streams;

    /// <summary>The formula's answer, or null when this backup was read by the linear pass.</summary>
    private ComputedIndex _computed;
    private Dictionary<PageId, PageInfo> _scanned;

    /// <summary>True when the backup ends before the pages its directory reserves space for.</summary>
    public bool IsIncomplete { get; private set; }

    internal PageStore(
        BackupFile file,
        IReadOnlyList<MtfStream> dataStreams,
        BackupHeader? header = null,
        Action<long, long>? progress = null)
    {
        _file = file;
        _streams = dataStreams;

        var total = dataStreams.Sum(s => s.Length);
        long done = 0;
        // With no data streams the store stays empty, with neither a computed nor a scanned index,
        // so IsEmpty is true.
        if (dataStreams.Count == 0) { progress?.Invoke(total, total); return; }

        // Where the allocation pages give the index of the first data stream, it is computed rather
        // than read. The other data streams are still scanned, and their pages are kept as extras.
        // When the index cannot be computed, the linear pass below reads every stream.
        if (header is not null && !ForceScan
            && TryCompute(header, out var computed))
        {
            _computed = computed;
            var chunk = new byte[PagesPerRead * PageSize];
            var extras = new Dictionary<PageId, PageInfo>();
            // The first stream is indexed by the formula without being read, so its whole length
            // counts as done straight away.
            done = dataStreams[0].Length;
            for (int i = 1; i < dataStreams.Count; i++)
            {
                Scan(dataStreams[i], chunk, extras, isFirst: false,
                    b => progress?.Invoke(done + b, total));
                done += dataStreams[i].Length;
            }
            // The extra pages are kept next to the computed slots, and ReadRun skips any slot
            // whose page the extras also hold.
            foreach (var (id, info) in extras) computed.Extra[id] = info.Offset;
            _otherUnformatted = UnformattedPages;
            progress?.Invoke(total, total);
            return;
        }
        // A missing header means a striped backup, where the layout cannot be computed, so the
        // pages are scanned.
        if (header is null) IndexNotes.Add(
            "index scanned: a striped backup (the extents are spread over its files in the order the writers took them)");
        else if (ForceScan) IndexNotes.Add("index scanned: every page header read, as asked");

        ScanAll(progress);
    }

    private bool TryCompute(BackupHeader header, out ComputedIndex computed)
    {
        computed = null;
        string reason;
        try
        {
            var c = ComputedIndex.TryBuild(_file, header, _streams[0], out reason, out var incomplete);
            if (c is not null)
            {
                IsIncomplete = incomplete;
                IndexNotes.Add($"index computed from the allocation pages: {c.Files.Count} file(s), {c.SlotCount:N0} pages");
                computed = c;
                return true;
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException
                                        or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            reason = ex.Message;
        }
        IndexNotes.Add("index scanned: " + reason);
        return false;
    }

    /// <summary>Reads every page header in every data stream in one linear pass – 256 pages per read.</summary>
    private void ScanAll(Action<long, long> progress)
    {
        var index = new Dictionary<PageId, PageInfo>();
        var total = _streams.Sum(s => s.Length);
        long done = 0;
        var chunk = new byte[PagesPerRead * PageSize];
        // A fallback scans again the streams the constructor already counted.
        UnformattedPages = 0;
        SkippedStreams = 0;
        for (int i = 0; i < _streams.Count; i++)
        {
            Scan(_streams[i], chunk, index, isFirst: i == 0,
                 b => progress?.Invoke(done + b, total));
            done += _streams[i].Length;
        }
        progress?.Invoke(total, total);
        _scanned = index;
        _computed = null;
        // Counting here lets HasEncryptedPages answer without enumerating every page again.
        _encryptedPages = index.Values.Count(i => TdeDecryptor.IsEncryptedFlags(i.Flags));
    }

    /// <summary>
    /// Reads every 8 KB page in <paramref name="s"/> and records its header. Only the first 96 bytes
    /// of each page are looked at, and the stream is read sequentially.
    /// </summary>
    private void Scan(MtfStream s, byte[] chunk, Dictionary<PageId, PageInfo> into,
                      bool isFirst, Action<long> progress)
    {
        // What does not make up a whole page is skipped at the start of the stream.
        long fixedHead = s.Length % PageSize;
        // Any partial page sits at the start of the stream, so the pages begin this many bytes
        // past its data offset. For example, a length of 3 × 8192 + 100 starts the pages 100 bytes
        // in.
        long pageStart = s.DataOffset + fixedHead;

        // A backup file that was cut short holds fewer pages than its stream declares: the read stops
        // at the end of the file and the backup is marked incomplete.
        long fittingPages = (s.Length - fixedHead) / PageSize;
        // This is clamped at zero, because a stream that starts past the end of a truncated file
        // would otherwise give a negative count.
        long availablePages = Math.Max(0L, (_file.StreamLength - pageStart) / PageSize);
        if (availablePages < fittingPages) { IsIncomplete = true; fittingPages = availablePages; }

        for (long start = 0; start < fittingPages; start += PagesPerRead)
        {
            int pages = (int)Math.Min(PagesPerRead, fittingPages - start);
            _file.ReadSequential(pageStart + start * PageSize, chunk.AsSpan(0, pages * PageSize));

            for (int i = 0; i < pages; i++)
            {
                long p = start + i;
                var header = chunk.AsSpan(i * PageSize, PageHeader.Size);
                long offset = pageStart + p * PageSize;
                if (PageHeader.LooksValid(header))
                {
                    var h = PageHeader.Read(header);
                    // A later page that carries the same id overwrites the earlier entry, so the
                    // last one read wins.
                    into[h.PageId] = new PageInfo(offset, h.Type, h.Level, h.FlagBits,
                                                  h.AllocationUnitId, h.PrevPage, h.NextPage);
                    continue;
                }

                // A first page that is neither a page header nor all zeros means the stream does not
                // hold pages: the first stream, with nothing found yet, makes the backup unreadable;
                // any other stream is skipped.
                if (p == 0 && header.IndexOfAnyExcept((byte)0) >= 0)
                {
                    // Only the first stream, with nothing indexed yet, makes the whole backup
                    // unreadable; any other stream is just counted and skipped.
                    if (isFirst && into.Count == 0) { HasUnreadableStream = true; return; }
                    SkippedStreams++;
                    return;
                }
                UnformattedPages++;
            }
            // Progress is reported in bytes counted from the stream's first whole page, and the
            // caller adds the bytes of the streams already done.
            progress((start + pages) * PageSize);
        }
    }

    /// <summary>
    /// A full backup with its differential on top: differential pages replace the full's, and pages
    /// the differential never held resolve to the full's version.
    /// </summary>
    internal PageStore(PageStore full, PageStore differential)
        : this([full, differential])
    { }

    /// <summary>
    /// Any number of backups stacked oldest-first: <c>FULL</c> then <c>DIFFERENTIAL</c>s. A page is
    /// answered by the NEWEST layer that holds one, which is how a restore applies them. The layer is
    /// recorded as a byte, so the set is capped at 255.
    /// </summary>
    internal PageStore(System.Collections.Generic.IReadOnlyList<PageStore> layers)
    {
        // The count must lie between 1 and 255, since the layer is stored in a byte and the top
        // layer's file is needed.
        if (layers.Count is > byte.MaxValue or 0) throw new ArgumentOutOfRangeException(nameof(layers));
        _file = layers[^1]._file;
        _streams = [];
        _layers = [.. layers];
        HasUnreadableStream = layers.Any(s => s.HasUnreadableStream);
        IsIncomplete = layers.Any(s => s.IsIncomplete);
        SkippedStreams = layers.Sum(s => s.SkippedStreams);
        // The newest layer that has seen a thumbprint supplies it.
        TdeThumbprint = layers.Select(s => s.TdeThumbprint).LastOrDefault(t => t != null);
        UnformattedPages = layers.Sum(s => s.UnformattedPages);
    }

    private readonly PageStore[] _layers;

    private bool TryLocate(PageId id, out PageStore source, out long offset, out byte layer)
    {
        if (_layers is not null)
        {
            // Searching from the top down makes the newest backup that holds a page answer for it,
            // as a restore would apply the layers.
            for (int i = _layers.Length - 1; i >= 0; i--)
                if (_layers[i].TryLocate(id, out source, out offset, out byte _))
                {
                    // The layer is the index into the stack, oldest first; it fits a byte because
                    // the constructor caps the stack at 255 layers.
                    layer = (byte)i;
                    return true;
                }
            source = this; offset = 0; layer = 0;
            return false;
        }
        source = this; layer = 0;
        lock (_lock)
        {
            if (_scanned is not null)
            {
                if (_scanned.TryGetValue(id, out var info)) { offset = info.Offset; return true; }
                offset = 0;
                return false;
            }
            // The computed index is asked inside the lock, so a concurrent fallback cannot swap it
            // out halfway through a lookup.
            if (_computed is not null) return _computed.TryLocate(id, out offset);
        }
        offset = 0;
        return false;
    }

    /// <summary>
    /// Reads a page from the store that holds it. A page placed by the computed index must carry its
    /// own id in its header. Where a different page is found there, the computed index is given up for
    /// the linear pass – unless the page is no allocation page and its own PFS says it is not
    /// allocated, in which case it is simply not in the backup.
    /// </summary>
    private bool ReadStored(PageId id, Span<byte> buffer)
    {
        if (!TryLocate(id, out var source, out long offset, out byte layer)) return false;
        source._file.ReadAt(offset, buffer);

        // A scanned index was built from the header at this very offset, so the page needs no
        // second check.
        if (source._computed is null) return true;              // scanned: the header it was indexed by
        // The page is checked against its own header before use: only a computed slot can hold
        // something other than the page asked for.
        if (!PageHeader.LooksValid(buffer)) return false;       // not a readable page header
        var actual = PageId.Read(buffer[32..]);
        if (actual == id) return true;

        // A page that its own PFS marks unallocated may be absent from the backup, so a foreign
        // page at its slot is no evidence that the computed index is wrong.
        if (!ComputedIndex.IsAllocationPage(id) && !source.IsAllocatedInOwnPfs(id)) return false;
        source.FallBack($"page {id} was expected at offset {offset:N0} but page {actual} is there");
        // The fallback has already swapped in the scanned index, so this second call resolves the
        // page from a header that was actually read and cannot fall back again.
        return ReadStored(id, buffer);     // the linear pass makes this name come out right
    }

    /// <summary>
    /// Whether the PFS page covering this page marks it allocated. A PFS page counts as allocated, and
    /// so does a page whose PFS the backup does not hold.
    /// </summary>
    private bool IsAllocatedInOwnPfs(PageId id)
    {
        var pfsId = AllocationPages.PfsPageOf(id);
        // A PFS page covers itself, so it counts as allocated without being read. Without this
        // check, reading it would come back here to ask about itself.
        if (pfsId == id) return true;
        byte[] pfs;
        lock (_pfs)
        {
            if (!_pfs.TryGetValue(pfsId, out pfs))
            {
                var page = new byte[PageSize];
                // Only a page whose header really says PFS is cached; otherwise null is cached, so
                // the missing map is looked up only once. An encrypted PFS page is read here without
                // being decrypted, so it counts as no map and is not cached, since IsAllocated takes
                // the cached pages as decrypted.
                pfs = ReadStored(pfsId, page) && PageHeader.Read(page).Type == PageType.Pfs ? page : null;
                if (pfs is not null && TdeDecryptor.IsEncrypted(pfs)) pfs = null;
                else _pfs[pfsId] = pfs;
            }
        }
        // With no PFS to go by, whatever the index holds for the page is taken as allocated.
        return pfs is null || AllocationPages.IsAllocated(pfs, id);    // no map: trust what holds the page
    }

    /// <summary>
    /// Gives up the computed index for good and indexes the backup by the linear pass instead.
    /// </summary>
    private void FallBack(string reason)
    {
        // The PFS cache is locked before the index, as the PFS checks do: they hold the cache while
        // they read through the index, so the opposite order could deadlock with them.
        lock (_pfs)
        lock (_lock)
        {
            // A second caller that gets here after a fallback has already run finds the computed
            // index gone and does nothing.
            if (_computed is null) return;
            IndexNotes.Add("index scanned after all: " + reason);
            ScanAll(progress: null);
            // Cached PFS pages may have been read through the computed index, so they are dropped
            // once that index is given up.
            lock (_pfs) _pfs.Clear();
            // Holders of a persisted copy of the index are told here, since the computed one they
            // may hold is no longer used.
            IndexInvalidated?.Invoke(this);
        }
    }

    internal event Action<PageStore> IndexInvalidated;

    /// <summary>Every distinct page in this store.</summary>
    public IEnumerable<PageId> PageIds => Infos.Select(p => p.Key);

    /// <summary>The number of distinct pages in this store.</summary>
    public int PageCount => Infos.Count();

    /// <summary>
    /// Whether the page is allocated according to its PFS page. A page with a negative number or an
    /// invalid file id is not; a page whose PFS the backup does not hold counts as allocated.
    /// </summary>
    public bool IsAllocated(PageId id)
    {
        // A negative page number or a file id of zero or below cannot be a real page, so it is
        // never allocated.
        if (id.PageNumber < 0 || id.FileId <= 0) return false;
        var pfsId = AllocationPages.PfsPageOf(id);
        byte[] pfs;
        lock (_pfs)
        {
            if (!_pfs.TryGetValue(pfsId, out pfs))
            {
                var page = new byte[PageSize];
                // This reads through TryRead rather than ReadStored, so an encrypted PFS page is
                // decrypted before its bits are used.
                _pfs[pfsId] = pfs = TryRead(pfsId, page) && PageHeader.Read(page).Type == PageType.Pfs ? page : null;
            }
        }
        return pfs is null || AllocationPages.IsAllocated(pfs, id);
    }

    private readonly object _lock = new();
    private readonly Dictionary<PageId, byte[]> _pfs = [];
    public List<string> IndexNotes { get; } = [];

    /// <summary>For tests and diagnostics: always index by the linear pass.</summary>
    internal static bool ForceScan { get; set; } = Environment.GetEnvironmentVariable("SQLRESTORE_FORCE_SCAN") == "1";

    /// <summary>What the backup holds about one page.</summary>
    public readonly record struct PageInfo(
        long Offset,
        PageType Type,
        byte Level,
        ushort Flags,
        long AllocationUnitId,
        PageId Prev,
        PageId Next,
        byte Layer = 0);

    public IEnumerable<KeyValuePair<PageId, PageInfo>> Infos
    {
        get
        {
            if (_layers is not null)
            {
                var layered = new Dictionary<PageId, PageInfo>();
                for (int i = 0; i < _layers.Length; i++)
                    foreach (var (id, info) in _layers[i].Infos)
                        layered[id] = info with { Layer = (byte)i };
                return layered;
            }
            Dictionary<PageId, PageInfo> scanned;
            ComputedIndex computed;
            lock (_lock) { scanned = _scanned; computed = _computed; }
            if (scanned is not null) return scanned;
            return computed is null ? [] : ReadInfos(computed);
        }
    }

    /// <summary>
    /// Reads the headers of the pages the computed index placed, in runs of adjacent slots so that the
    /// reads stay sequential, and then the extra pages one by one.
    /// </summary>
    private IEnumerable<KeyValuePair<PageId, PageInfo>> ReadInfos(ComputedIndex computed)
    {
        var chunk = new byte[PagesPerRead * PageSize];
        var run = new List<(PageId Id, long Offset)>(PagesPerRead);
        var extra = computed.Extra;
        long unformatted = 0;
        foreach ((PageId Id, long Offset) slot in computed.Slots())
        {
            // A run is flushed when it is full (256 pages) or when the next slot is not directly
            // after the last one, so each run is a single sequential read.
            if (run.Count > 0 && run.Count == PagesPerRead || run.Count > 0 && slot.Offset != run[^1].Offset + PageSize)
            {
                foreach (var p in ReadRun(run, chunk, extra, ref unformatted)) yield return p;
                run.Clear();
            }
            run.Add(slot);
        }
        foreach (var p in ReadRun(run, chunk, extra, ref unformatted)) yield return p;
        // The slots are counted only once the enumeration has run through all of them, so until the
        // infos have been enumerated the count holds only the other streams' pages.
        UnformattedPages = _otherUnformatted + unformatted;

        // The extras come from the other data streams and are read one by one.
        var page = new byte[PageHeader.Size];
        foreach (var (id, offset) in extra)
        {
            _file.ReadAt(offset, page);
            var h = PageHeader.Read(page);
            yield return new(id, new PageInfo(offset, h.Type, h.Level, h.FlagBits,
                                              h.AllocationUnitId, h.PrevPage, h.NextPage));
        }
    }

    private List<KeyValuePair<PageId, PageInfo>> ReadRun(List<(PageId Id, long Offset)> run, byte[] chunk, Dictionary<PageId, long> extra, ref long unformatted)
    {
        var found = new List<KeyValuePair<PageId, PageInfo>>(run.Count);
        if (run.Count == 0) return found;
        _file.ReadSequential(run[0].Offset, chunk.AsSpan(0, run.Count * PageSize));
        for (int i = 0; i < run.Count; i++)
        {
            // THE PAGE IS CONFIRMED BEFORE IT IS USED: its own header has to say it is the page the
            // index put at this offset.
            var header = chunk.AsSpan(i * PageSize, PageHeader.Size);
            // An unformatted slot is counted but not reported; nothing is located there.
            if (!PageHeader.LooksValid(header)) { unformatted++; continue; }    // an unformatted page
            var h = PageHeader.Read(header);
            // A page that the extras also hold is skipped here and reported from the extras, so
            // every page id is yielded only once.
            if (h.PageId != run[i].Id || extra.ContainsKey(h.PageId)) continue; // not the page placed here, or one the extras hold
            found.Add(new(h.PageId, new PageInfo(run[i].Offset, h.Type, h.Level, h.FlagBits,
                                                 h.AllocationUnitId, h.PrevPage, h.NextPage)));
        }
        return found;
    }

    public bool TryGetInfo(PageId id, out PageInfo info)
    {
        Span<byte> h = stackalloc byte[PageHeader.Size];
        // ReadStored may fall back and move the page, so the page is located after that read, where
        // it now is.
        if (ReadStored(id, h) && TryLocate(id, out var source, out long off, out byte layer))
        {
            var hdr = PageHeader.Read(h);
            info = new PageInfo(off, hdr.Type, hdr.Level, hdr.FlagBits, hdr.AllocationUnitId, hdr.PrevPage, hdr.NextPage, layer);
            return true;
        }
        info = default;
        return false;
    }

    public bool Contains(PageId id) { Span<byte> h = stackalloc byte[PageHeader.Size]; return ReadStored(id, h); }

    /// <summary>Reads only the 96-byte header of a page – for building the index cheaply.</summary>
    public bool TryReadHeader(PageId id, Span<byte> header) => ReadStored(id, header[..PageHeader.Size]);

    public bool TryRead(PageId id, Span<byte> page)
    {
        if (!ReadStored(id, page))
            return false;

        // An encrypted page is decrypted in place with the decryptor of the store that holds it, or
        // else with this store's.
        if (TdeDecryptor.IsEncrypted(page))
        {
            // The owner is the layer that holds the page, so each backup's pages are decrypted
            // with its own certificate where one was registered.
            TryLocate(id, out var owner, out _, out _);
            var decryptor = owner.Decryptor ?? Decryptor
                ?? throw new EncryptedBackupException(
                    "This database is encrypted with TDE (certificate thumbprint " + (TdeThumbprint ?? "unknown") +
                    "). Add the certificate and its private key to read it.", TdeThumbprint);
            decryptor.Decrypt(page);
        }
        return true;
    }

    /// <summary>Reads the page as stored, without decrypting.</summary>
    public bool TryReadRaw(PageId id, Span<byte> page) => ReadStored(id, page);

    /// <summary>The decryptor, once a certificate has been registered.</summary>
    public TdeDecryptor Decryptor { get; internal set; }

    /// <summary>The thumbprint of the certificate guarding an encrypted page, once one is seen.</summary>
    public string TdeThumbprint { get; internal set; }

    /// <summary>Reads a page and returns it as a managed array, or null.</summary>
    public byte[] Read(PageId id)
    {
        var b = new byte[PageSize];
        return TryRead(id, b) ? b : null;
    }

    /// <summary>
    /// Whether any page header in the backup carries the encrypted flag.
    /// </summary>
    internal bool HasEncryptedPages()
    {
        if (_layers is not null) return _layers.Any(l => l.HasEncryptedPages());
        lock (_lock)
            if (_scanned is not null) return _encryptedPages > 0;
        // A computed index: look at the first pages rather than materialising all of them.
        return Infos.Take(512).Any(p => TdeDecryptor.IsEncryptedFlags(p.Value.Flags));
    }

    /// <summary>Copies every page of a data file into <paramref name="output"/> at its correct offset.</summary>
    public long WriteDataFile(short fileId, Stream output)
    {
        var page = new byte[PageSize];
        long n = 0;
        // The page list is materialised first, because ReadStored can fall back and replace the
        // index while the loop runs.
        foreach (var (id, _) in Infos.Where(p => p.Key.FileId == fileId).OrderBy(p => p.Key.PageNumber).ToList())
        {
            if (!ReadStored(id, page)) continue;
            // Each page is written at its page number times 8192, for example page 10 at byte
            // 81920. Gaps are left for pages the backup does not hold.
            output.Position = id.PageNumber * (long)PageSize;
            output.Write(page);
            n++;
        }
        return n;
    }

    /// <summary>The index as it stands – the computed one or the scanned one – for persisting.</summary>
    internal (ComputedIndex Computed, Dictionary<PageId, PageInfo> Scanned) Snapshot()
    {
        lock (_lock) return (_computed, _scanned);
    }

    /// <summary>Rebuilds a store from a persisted index – the backup file itself is still read on
    /// demand.</summary>
    internal PageStore(BackupFile file, IReadOnlyList<MtfStream> dataStreams, ComputedIndex computed,
                       Dictionary<PageId, PageInfo> scanned, bool hasUnreadableStream,
                       int skippedStreams, bool isIncomplete, long unformattedPages)
    {
        _file = file;
        _streams = dataStreams;
        _computed = computed;
        _scanned = scanned;
        HasUnreadableStream = hasUnreadableStream;
        SkippedStreams = skippedStreams;
        IsIncomplete = isIncomplete;
        UnformattedPages = unformattedPages;
        _otherUnformatted = unformattedPages;   // saved before any slot was counted
        if (scanned is not null) _encryptedPages = scanned.Values.Count(i => TdeDecryptor.IsEncryptedFlags(i.Flags));
        IndexNotes.Add(computed is not null
            ? "index loaded from the index cache (computed from the allocation pages)"
            : "index loaded from the index cache (scanned)");
    }

    public bool IsComputed => _layers is not null ? _layers.Any(l => l.IsComputed) : _computed is not null;
    /// <summary>
    /// A store is empty only when neither index holds any page; a null index counts as zero pages.
    /// </summary>
    public bool IsEmpty => _layers is not null ? _layers.All(l => l.IsEmpty) : _computed?.SlotCount is not > 0 && _scanned?.Count is not > 0;

    /// <summary>The pages the index itself holds – what its memory use is proportional to.</summary>
    public long IndexMemoryPages => _layers is not null ? _layers.Sum(l => l.IndexMemoryPages) : _scanned?.Count ?? 0;

    /// <summary>
    /// When no count was set, the first access counts the flags over every page and caches the
    /// result.
    /// </summary>
    public int EncryptedPages => _encryptedPages ??= Infos.Count(p => TdeDecryptor.IsEncryptedFlags(p.Value.Flags));
    private int? _encryptedPages;

    /// <summary>Pages in the data streams whose header does not look like a page header.</summary>
    public long UnformattedPages { get; private set; }

    /// <summary>The unformatted pages of the data streams after the first, which a computed index
    /// scans when it is built; the count of its own slots is added to them.</summary>
    private long _otherUnformatted;

    /// <summary>
    /// Whether the first data stream opens with a page that is neither a page header nor all zeros,
    /// so that no page of it could be read.
    /// </summary>
    public bool HasUnreadableStream { get; private set; }

    /// <summary>Data streams whose opening page is unreadable but which are not the first of the set;
    /// they are skipped.</summary>
    public int SkippedStreams { get; private set; }
}
