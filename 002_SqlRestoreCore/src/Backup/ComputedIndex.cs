using SqlRestore.Core.Mtf;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Backup;

/// <summary>
/// Where the pages of a backup are, computed from the allocation pages in the set rather than
/// read from a page directory.
///
/// The data stream holds, for each file, the backed-up extents in page order. Each interval's
/// GAM bitmap says which extents are allocated, and for a differential its DCM bitmap says which
/// of them changed. A page's place in the stream is therefore the count of backed-up extents
/// before its own.
/// </summary>
internal sealed class ComputedIndex
{
    /// <summary>Pages in an extent.</summary>
    public const int PagesPerExtent = 8;

    /// <summary>Extents per GAM interval: 7,988 bitmap bytes of 8 bits each.</summary>
    public const int ExtentsPerInterval = 63904;

    /// <summary>Pages in an allocation interval.</summary>
    public const int PagesPerInterval = ExtentsPerInterval * PagesPerExtent;

    /// <summary>Bytes of an allocation bitmap.</summary>
    public const int BitmapBytes = 7988;
    const int WordsPerInterval = 999;
    const int PageSize = PageHeader.PageSize;

    internal sealed class Interval
    {
        /// <summary>First backup page of this interval's extents.</summary>
        public long BasePage { get; init; }
        /// <summary>One bit per extent of the interval, set if the extent is in the backup.</summary>
        public ulong[] Bits { get; init; } = new ulong[WordsPerInterval];
        /// <summary>Cumulative extent count: <c>Prefix[w]</c> extents in all words before w.</summary>
        public int[] Prefix { get; init; } = new int[WordsPerInterval + 1];

        public int ExtentCount => Prefix[WordsPerInterval];

        /// <summary>
        /// Fills the cumulative extent counts from the bits.
        /// </summary>
        public void Finish()
        {
            for (var w = 0; w < WordsPerInterval; w++)
                Prefix[w + 1] = Prefix[w] + System.Numerics.BitOperations.PopCount(Bits[w]);
        }
    }

    internal sealed class FileMap
    {
        public short FileId { get; init; }
        /// <summary>Stream offset of the file's first page.</summary>
        public long Offset { get; init; }
        public List<Interval> Intervals { get; } = new();
        /// <summary>Pages of the file in this backup.</summary>
        public long PageCount => Intervals.Sum(i => (long)i.ExtentCount * PagesPerExtent);
    }

    public Dictionary<short, FileMap> Files { get; } = new();
    /// <summary>Pages located directly, looked up before the maps.</summary>
    public Dictionary<PageId, long> Extra { get; } = new();
    public long StreamLength { get; init; }
    /// <summary>Number of slots, for checking against what the set says.</summary>
    public long SlotCount => Files.Values.Sum(f => f.PageCount) + Extra.Count;
    /// <summary>The set is a differential backup.</summary>
    public bool IsDifferential { get; init; }

    public bool TryLocate(PageId id, out long offset)
    {
        // Pages in Extra win over the maps, even if the maps would place them elsewhere.
        if (Extra.TryGetValue(id, out offset)) return true;
        offset = 0;
        if (id.PageNumber < 0 || !Files.TryGetValue(id.FileId, out var file)) return false;
        var interval = id.PageNumber / PagesPerInterval;
        if (interval >= file.Intervals.Count) return false;
        var inner = id.PageNumber % PagesPerInterval;
        var extent = inner / PagesPerExtent;
        var word = extent / 64;
        var bit = extent % 64;
        var iv = file.Intervals[interval];
        if ((iv.Bits[word] & (1UL << bit)) == 0) return false;
        // The rank is the number of backed-up extents in earlier words plus the set bits below
        // this one in its own word. A bit of 0 gives a mask of 0, so the rank is just
        // Prefix[word].
        var rank = iv.Prefix[word] +
                   System.Numerics.BitOperations.PopCount(iv.Bits[word] & ((1UL << bit) - 1));
        // The page sits at the file's offset plus its stream page times 8,192. Its stream page is
        // the interval's base, then 8 pages for each backed-up extent before it, then its place
        // inside the extent. For example, base 0, rank 3 and page 13 give stream page 0 + 24 + 5 =
        // 29, so the offset is 237,568 past the file's offset.
        offset = file.Offset + (iv.BasePage + rank * (long)PagesPerExtent + inner % PagesPerExtent) * PageSize;
        // Offset is still set when this returns false, for a page whose slot runs past the end of
        // the stream.
        return offset + PageSize <= StreamLength;
    }

    /// <summary>
    /// Every page the maps claim, in stream order. Ends early at the end of the stream.
    /// </summary>
    public IEnumerable<(PageId Id, long Offset)> Slots()
    {
        foreach (var file in Files.Values.OrderBy(f => f.Offset))
        for (var i = 0; i < file.Intervals.Count; i++)
        {
            var iv = file.Intervals[i];
            var page = iv.BasePage;
            for (var w = 0; w < WordsPerInterval; w++)
            {
                var bits = iv.Bits[w];
                while (bits != 0)
                {
                    var b = System.Numerics.BitOperations.TrailingZeroCount(bits);
                    bits &= bits - 1;
                    // Page number in the file of the extent's first page, counting from interval
                    // i's start.
                    var first = (i * ExtentsPerInterval + w * 64 + b) * PagesPerExtent;
                    for (var p = 0; p < PagesPerExtent; p++, page++)
                    {
                        var offset = file.Offset + page * PageSize;
                        // Slots stop at the first page that runs past the stream, so pages after
                        // it are never listed.
                        if (offset + PageSize > StreamLength) yield break;
                        yield return (new PageId(file.FileId, first + p), offset);
                    }
                }
            }
        }
    }

    /// <summary>Page numbers that hold allocation maps rather than data.</summary>
    public static bool IsAllocationPage(PageId id)
    {
        var n = id.PageNumber;
        // Pages 0 to 3, 6 and 7 of each interval are taken as allocation pages, as are multiples
        // of 8,088.
        var inner = n % PagesPerInterval;
        return inner == 0 || inner == 1 || inner == 2 || inner == 3 ||
               inner == 6 || inner == 7 || n % AllocationPages.PfsInterval == 0;
    }

    /// <summary>
    /// Computes the index from the allocation pages in the set, or returns null with the reason.
    /// </summary>
    public static ComputedIndex? TryBuild(BackupFile file, BackupHeader header, MtfStream stream,
        out string reason, out bool incomplete)
    {
        incomplete = false;
        // The stream length past a whole number of pages is taken as a header ahead of the page
        // data.
        var headerBytes = stream.Length % PageSize;
        var dataOffset = stream.DataOffset + headerBytes;
        var dataPages = (stream.Length - headerBytes) / PageSize;
        // Pages of the data stream that the file on disk actually holds.
        var onDisk = Math.Max(0L, Math.Min(stream.Length - headerBytes, file.StreamLength - dataOffset)) / PageSize;
        var dbFiles = header.Files.Where(f => f.Type == BackupFileType.Data).ToList();
        if (dbFiles.Count == 0 || dataPages == 0) { reason = "the set lists no data files"; return null; }
        if (dbFiles.Select(f => f.FileId).Distinct().Count() != dbFiles.Count ||
            dbFiles.Any(f => f.FileId is <= 0 or > short.MaxValue))
        { reason = "the file list has odd file ids"; return null; }

        var index = new ComputedIndex { StreamLength = file.StreamLength, IsDifferential = header.IsDifferential };
        incomplete = onDisk < dataPages;
        var buffer = new byte[PageSize];
        long cursor = 0; // pages of the stream claimed so far, across files
        var truncated = false;
        foreach (var dbFile in dbFiles)
        {
            var dataPagesInFile = dbFile.BackupSizeBytes / PageSize;
            // Rounds up, so a partial last extent still counts as one.
            var extents = (dbFile.SizeBytes / PageSize + PagesPerExtent - 1) / PagesPerExtent;
            if (dataPagesInFile % PagesPerExtent != 0 || extents <= 0)
            { reason = $"file {dbFile.FileId} has {dataPagesInFile} pages in the backup and {extents} extents"; return null; }
            // Cursor counts stream pages used by earlier files, so each file's pages must fit
            // after them.
            if (cursor + dataPagesInFile > dataPages)
            { reason = $"the file list adds up to more pages than the data stream holds ({cursor + dataPagesInFile} > {dataPages})"; return null; }
            var map = new FileMap { FileId = (short)dbFile.FileId, Offset = dataOffset + cursor * PageSize };
            index.Files[map.FileId] = map;

            long have = 0;
            // Stops early once the allocation maps account for every page the file list gives.
            var intervals = (int)((extents + ExtentsPerInterval - 1) / ExtentsPerInterval);
            for (var i = 0; i < intervals && have < dataPagesInFile; i++)
            {
                var interval = new Interval { BasePage = have };
                // The first interval's GAM page comes after the file header and the PFS page.
                var gam = i == 0 ? 2 : 0;
                // The GAM is read from the stream before this interval's bits are known. This
                // works because extent 0 is always claimed, so the interval's first backed-up page
                // is its page 0.
                var gamPage = cursor + have + gam;
                // The stream ends before this GAM. The index keeps the intervals read so far, and
                // this file and all later ones stop here.
                if (gamPage >= onDisk) { incomplete = true; truncated = true; break; }
                file.ReadAt(dataOffset + gamPage * PageSize, buffer);
                if (!PageHeader.LooksValid(buffer) || PageHeader.Read(buffer).Type != PageType.Gam ||
                    PageHeader.Read(buffer).PageId != new PageId(map.FileId, i * PagesPerInterval + gam))
                { reason = $"no GAM page of file {dbFile.FileId} at stream page {gamPage} (found {Describe(buffer)})"; return null; }

                // Inverted so that a set bit means the extent is in the backup, the same sense as
                // Bits.
                ReadBitmap(buffer, interval.Bits, invert: true);
                // A differential holds only the extents its DCM page marks as changed, besides the
                // extents claimed below.
                ulong[]? diff = null;
                if (header.IsDifferential)
                {
                    // The DCM sits at page 6 of the interval, inside extent 0, which is at the
                    // head of the interval's stream pages.
                    var dcmPage = cursor + have + 6;
                    file.ReadAt(dataOffset + dcmPage * PageSize, buffer);
                    if (!PageHeader.LooksValid(buffer) || PageHeader.Read(buffer).Type != PageType.DiffMap ||
                        PageHeader.Read(buffer).PageId != new PageId(map.FileId, i * PagesPerInterval + 6))
                    { reason = $"no DCM page of file {dbFile.FileId} at stream page {dcmPage} (found {Describe(buffer)})"; return null; }
                    diff = new ulong[WordsPerInterval];
                    ReadBitmap(buffer, diff, invert: false);
                }

                // Extents of this interval: up to the next interval, or the file's end.
                var scope = Math.Min(ExtentsPerInterval, extents - (long)i * ExtentsPerInterval);
                var claimed = new ulong[WordsPerInterval];
                // Marks every extent that holds a PFS page, so it is kept even if the GAM shows it
                // free. The loop visits page 0, then page 1, then each later multiple of 8,088
                // counted from the file's start. For the first interval that gives e = 0, 1, 8088,
                // 16176 and so on, which are extents 0, 0, 1011, 2022.
                for (long e = 0; e < scope * PagesPerExtent;)
                {
                    var en = (int)(e / PagesPerExtent);
                    claimed[en / 64] |= 1UL << (en % 64);
                    // Page 0 is not a PFS page, so the walk moves to page 1, the first interval's
                    // PFS page, before stepping by 8,088.
                    if (e == 0) e = 1;
                    // Next PFS page: one every 8,088 pages.
                    e += AllocationPages.PfsInterval - ((long)i * PagesPerInterval + e) % AllocationPages.PfsInterval;
                }
                // Allocation pages always lie in extent 0, so it is always present. A differential
                // holds it and the PFS extents whether or not they changed, so the DCM mask keeps
                // them.
                claimed[0] |= 1; // extent 0 holds the allocation pages
                for (var w = 0; w < WordsPerInterval; w++) interval.Bits[w] |= claimed[w];
                if (diff != null)
                    for (var w = 0; w < WordsPerInterval; w++) interval.Bits[w] &= diff[w] | claimed[w];
                // Bits past the interval's extents name no extent and are cleared.
                for (var n = (int)scope; n < WordsPerInterval * 64; n++)
                    interval.Bits[n / 64] &= ~(1UL << (n % 64));
                interval.Finish();
                map.Intervals.Add(interval);
                have += interval.ExtentCount * (long)PagesPerExtent;
            }
            // Later files are left out of the index. Verify still runs on what was built.
            if (truncated) break;
            // A mismatch means the bitmaps and the file list disagree, so every later offset would
            // be wrong.
            if (have != dataPagesInFile)
            { reason = $"the allocation pages of file {dbFile.FileId} give {have} pages, the file list says {dataPagesInFile}"; return null; }
            cursor += dataPagesInFile;
        }

        if (!Verify(file, index, out reason)) return null;
        reason = "";
        return index;
    }

    /// <summary>Reads the allocation bitmap of <paramref name="page"/>, inverted if asked.</summary>
    static void ReadBitmap(ReadOnlySpan<byte> page, ulong[] bits, bool invert)
    {
        var at = PageHeader.SlotOffset(page, 1) + 4; // a bitmap page's record starts past its header
        // The bitmap must start after the 96-byte page header and fit inside the page.
        if (at < PageHeader.Size || at + BitmapBytes > PageSize)
            throw new InvalidDataException("An allocation page with its bitmap out of place.");
        for (var w = 0; w < WordsPerInterval; w++)
        {
            ulong v = 0;
            for (var b = 0; b < 8; b++)
            {
                var n = w * 8 + b;
                // The last word gets only 4 of its 8 bytes, and its high bytes stay zero before
                // any inversion.
                if (n < BitmapBytes) v |= (ulong)page[at + n] << (8 * b);
            }
            bits[w] = invert ? ~v : v;
        }
    }

    static string Describe(ReadOnlySpan<byte> page) =>
        PageHeader.LooksValid(page)
            ? $"page {PageHeader.Read(page).PageId} of type {PageHeader.Read(page).Type}"
            : page.IndexOfAnyExcept((byte)0) >= 0 ? "no page" : "an empty page";

    /// <summary>
    /// Reads a sample of extents through the index and checks the first page of each against its
    /// own header, so a wrong prefix count cannot slide through. Sampling takes extents evenly
    /// spread over each file and 128 more at random.
    /// </summary>
    static bool Verify(BackupFile file, ComputedIndex index, out string reason)
    {
        var pfsCache = new Dictionary<PageId, byte[]>();
        var page = new byte[PageHeader.Size];
        // A fixed seed picks the same sample every time, so a failure repeats.
        var rng = new Random(12345);
        var verified = 0;

        foreach (var map in index.Files.Values)
        {
            var ranges = new List<(int First, long Start)>();
            for (var i = 0; i < map.Intervals.Count; i++)
            {
                var iv = map.Intervals[i];
                long start = iv.BasePage;
                for (var w = 0; w < WordsPerInterval; w++)
                {
                    var bits = iv.Bits[w];
                    while (bits != 0)
                    {
                        var b = System.Numerics.BitOperations.TrailingZeroCount(bits);
                        bits &= bits - 1;
                        ranges.Add((i * ExtentsPerInterval + w * 64 + b, map.Offset + start * PageSize));
                        start += PagesPerExtent;
                    }
                }
            }
            if (ranges.Count == 0) continue;
            // Takes about 128 evenly spread extents, or all of them when there are fewer than 128.
            var step = Math.Max(1, ranges.Count / 128);
            var sample = new SortedSet<int>();
            for (var n = 0; n < ranges.Count; n += step) sample.Add(n);
            for (var n = 0; n < 128; n++) sample.Add(rng.Next(ranges.Count));
            foreach (var i in sample)
            {
                var (first, offset) = ranges[i];
                // Extents past the end of the stream cannot be read and are not counted against
                // the index.
                if (offset + PageSize > index.StreamLength) continue;
                var want = new PageId(map.FileId, first * PagesPerExtent);
                file.ReadAt(offset, page);
                // An unreadable header gives no page id to compare, so the extent is passed over.
                if (!PageHeader.LooksValid(page)) continue;
                var got = PageHeader.Read(page).PageId;
                if (got == want) { verified++; continue; }
                // A page its PFS marks as free may hold anything; an allocation page or an
                // allocated page out of place is corruption.
                if (!IsAllocationPage(want) && !IsAllocated(file, index, pfsCache, want))
                    continue;
                reason = $"page {want} should be at offset {offset:N0} but page {got} is there";
                return false;
            }
        }
        reason = "";
        return true;
    }

    /// <summary>The file's PFS bit for a page, read through the index.</summary>
    static bool IsAllocated(BackupFile file, ComputedIndex index, Dictionary<PageId, byte[]> pfs, PageId id)
    {
        var pfsPage = AllocationPages.PfsPageOf(id);
        if (!pfs.TryGetValue(pfsPage, out var pfsBytes))
        {
            // A PFS page that cannot be found or read counts as allocated, so the mismatch is
            // treated as an error.
            if (!index.TryLocate(pfsPage, out var at)) return true;
            pfsBytes = new byte[PageSize];
            file.ReadAt(at, pfsBytes);
            if (!PageHeader.LooksValid(pfsBytes) || PageHeader.Read(pfsBytes).PageId != pfsPage ||
                PageHeader.Read(pfsBytes).Type != PageType.Pfs) return true;
            pfs[pfsPage] = pfsBytes;
        }
        return AllocationPages.IsAllocated(pfsBytes, id);
    }
}

/// <summary>
/// Page numbers that hold allocation maps rather than data: one PFS page per 8,088 pages, and
/// GAM, SGAM, DCM and BCM pages at the start of the file and every 511,232 pages.
/// </summary>
public static class AllocationPages
{
    public const int PfsInterval = 8088;

    /// <summary>
    /// The PFS page that describes <paramref name="id"/>: page 1 for a file's first 8,088 pages,
    /// and otherwise the start of its PFS interval.
    /// </summary>
    public static PageId PfsPageOf(PageId id)
    {
        var n = id.PageNumber;
        // A file's first PFS page is page 1, not 0, because page 0 is the file header.
        var start = n < PfsInterval ? 1 : n / PfsInterval * PfsInterval;
        return new PageId(id.FileId, start);
    }

    /// <summary>A PFS page's bit for one page: the byte is at <c>100 + page mod interval</c>.</summary>
    public static bool IsAllocated(ReadOnlySpan<byte> pfsPage, PageId id)
    {
        var n = id.PageNumber;
        var start = n < PfsInterval ? 0 : n / PfsInterval * PfsInterval;
        // One byte per page after a 100-byte offset, with bit 0x40 marking the page as allocated.
        return (pfsPage[100 + (n - start)] & 0x40) != 0;
    }
}
