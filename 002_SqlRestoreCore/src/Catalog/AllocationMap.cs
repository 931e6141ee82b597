using SqlRestore.Core.Backup;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Catalog;

/// <summary>
/// The pages that belong to an allocation unit. Pages are found through the unit's IAM chain. When
/// that chain cannot be followed, they come from a scan of the page headers.
/// </summary>
public sealed class AllocationMap(PageStore pages)
{
    /// <summary>Extent size and GAM interval as covered by one IAM page.</summary>
    private const int PagesPerExtent = 8;
    private const int GamIntervalPages = 511232;
    private const int GamExtentsPerInterval = GamIntervalPages / PagesPerExtent;
    private const int HeaderSize = PageHeader.Size;
    private const int PageSize = PageHeader.PageSize;
    public const long SysAllocUnitsId = 458752;
    /// <summary>Offset inside the boot page of the pointer to the first sysallocunits page.</summary>
    public const int BootFirstSysIndexesOffset = HeaderSize + 516;
    private static readonly PageId BootPage = new(1, 9);

    private readonly object _lock = new();
    private readonly Dictionary<long, IReadOnlyList<PageEntry>> _cache = [];
    private Dictionary<long, SysAllocUnit> _units = [];
    private Dictionary<long, List<PageEntry>>? _scanned;

    /// <summary>Sets the allocation units whose IAM chains are followed and clears the cached page lists.</summary>
    public void SetUnits(IEnumerable<SysAllocUnit> units)
    {
        lock (_lock)
        {
            _units = [];
            foreach (SysAllocUnit unit in units) _units.TryAdd(unit.Id, unit);
            _cache.Clear();
        }
    }

    public bool IsAllocated(PageId id) => pages.IsAllocated(id);

    /// <summary>
    /// The pages of an allocation unit, cached. They come from the unit's IAM chain when the unit is
    /// known, and otherwise from a header scan.
    /// </summary>
    public IReadOnlyList<PageEntry> Pages(long allocationUnitId)
    {
        lock (_lock)
        {
            if (_cache.TryGetValue(allocationUnitId, out IReadOnlyList<PageEntry>? cached)) return cached;
            IReadOnlyList<PageEntry> result = Find(allocationUnitId);
            _cache[allocationUnitId] = result;
            return result;
        }
    }

    public IEnumerable<PageEntry> DataPages(long allocationUnitId) =>
        Pages(allocationUnitId).Where(p => p.Type == PageType.Data && p.Level == 0);

    /// <summary>The allocation unit id of a partition, built from its object id and index id.</summary>
    public static long AllocationUnitId(int objectId, int indexId) => ((long)indexId << 48) | ((long)(uint)objectId << 16);

    /// <summary>
    /// Leaf data pages in reading order. For a known allocation unit, clustered tables follow the leaf
    /// chain and heaps follow their IAM pages. In all other cases the map's data pages are ordered by
    /// <see cref="OrderedLeaves"/>.
    /// </summary>
    public IEnumerable<PageEntry> LeafPages(long allocationUnitId, bool clustered)
    {
        SysAllocUnit? unit;
        lock (_lock)
            unit = _scanned == null && !_cache.ContainsKey(allocationUnitId)
                ? _units.GetValueOrDefault(allocationUnitId) : null;
        if (unit == null || unit.FirstIam.IsNull)
            return OrderedLeaves(DataPages(allocationUnitId).ToList(), clustered);
        return clustered ? FollowLeafChain(allocationUnitId, unit) : HeapPages(allocationUnitId, unit);
    }

    /// <summary>Orders pages for reading. Clustered tables follow the leaf chain and unlinked pages come after it; heaps keep the given order.</summary>
    internal static IEnumerable<PageEntry> OrderedLeaves(List<PageEntry> leaves, bool clustered)
    {
        if (!clustered || leaves.Count == 0) return leaves;
        Dictionary<PageId, PageEntry> byId = leaves.ToDictionary(p => p.Id);
        List<PageEntry> ordered = new(leaves.Count);
        HashSet<PageId> seen = [];
        // The chain starts at the page with no previous link; if none has one, the first page in
        // file order is used so the walk still begins somewhere.
        PageEntry current = leaves.FirstOrDefault(p => p.Prev.IsNull);
        if (current.Id.IsNull) current = leaves[0];
        // A page seen twice ends the walk, so a cyclic Next link cannot loop.
        while (!current.Id.IsNull && seen.Add(current.Id))
        {
            ordered.Add(current);
            current = byId.GetValueOrDefault(current.Next);
        }
        // Pages not reached by the chain keep their file order and come after it, so no page is
        // dropped.
        ordered.AddRange(leaves.Where(p => !seen.Contains(p.Id)));
        return ordered;
    }

    /// <summary>Clustered leaf pages taken from the unit's first page along the forward links. Pages the chain missed are taken from the map.</summary>
    private IEnumerable<PageEntry> FollowLeafChain(long auid, SysAllocUnit unit)
    {
        HashSet<PageId> seen = [];
        byte[] header = new byte[HeaderSize];
        bool complete = false;
        // The chain counts only when the unit's first page has no previous page.
        if (LeafEntry(auid, unit.FirstPage, header) is { Prev.IsNull: true } first)
            for (PageEntry? cursor = first; cursor is { } entry && seen.Add(entry.Id); cursor = LeafEntry(auid, entry.Next, header))
            {
                yield return entry;
                if (entry.Next.IsNull) { complete = true; break; }
            }
        // An incomplete chain is completed with the remaining pages from the map.
        if (complete) yield break;
        foreach (PageEntry page in OrderedLeaves(DataPages(auid).ToList(), clustered: true))
            if (!seen.Contains(page.Id)) yield return page;
    }

    /// <summary>A heap's pages from its IAM pages, in file and page order. When the chain cannot be read, the map's data pages are used.</summary>
    private IEnumerable<PageEntry> HeapPages(long auid, SysAllocUnit unit)
    {
        List<PageId>? candidates = IamCandidates(unit.FirstIam);
        if (candidates == null) { foreach (PageEntry p in DataPages(auid)) yield return p; yield break; }
        // The candidate list can hold the same page from a single page slot and a bitmap extent;
        // sorting puts duplicates side by side so the check against the last id drops them.
        candidates.Sort((a, b) => a.FileId == b.FileId ? a.PageNumber.CompareTo(b.PageNumber) : a.FileId.CompareTo(b.FileId));
        byte[] header = new byte[HeaderSize];
        PageId last = default;
        foreach (PageId id in candidates)
        {
            if (id == last) continue;
            last = id;
            if (LeafEntry(auid, id, header) is { } page) yield return page;
        }
    }

    /// <summary>A leaf data page of the allocation unit, if the page is allocated and its header can be read.</summary>
    private PageEntry? LeafEntry(long auid, PageId id, byte[] header)
    {
        // Null, unallocated or unreadable pages give null, which ends a chain walk or skips the
        // page.
        if (id.IsNull || !IsAllocated(id) || !pages.TryReadHeader(id, header)) return null;
        PageHeader leaf = PageHeader.Read(header);
        return leaf.Type == PageType.Data && leaf.Level == 0 && leaf.AllocationUnitId == auid
            ? new PageEntry(id, leaf.Type, leaf.Level, leaf.PrevPage, leaf.NextPage) : null;
    }

    private IReadOnlyList<PageEntry> Find(long auid)
    {
        // Once a scan has run, every lookup uses it, even for units that have an IAM chain.
        if (_scanned != null)
            return _scanned.GetValueOrDefault(auid) ?? [];
        try
        {
            if (_units.TryGetValue(auid, out SysAllocUnit? unit))
            {
                // A known unit without an IAM page has no pages.
                if (unit!.FirstIam.IsNull) return [];
                List<PageEntry>? result = FromIamChain(auid, unit.FirstIam);
                if (result != null) return result;
                return Scan($"the IAM chain of allocation unit {auid} from {unit.FirstIam} cannot be followed")
                    .GetValueOrDefault(auid) ?? [];
            }
            // Before the units are loaded, sysallocunits can only be found from the boot page.
            if (auid == SysAllocUnitsId && _units.Count == 0)
            {
                List<PageEntry>? bootChain = FromBootPage();
                if (bootChain != null) return bootChain;
                return Scan("the pages of sysallocunits cannot be followed from the boot page")
                    .GetValueOrDefault(auid) ?? [];
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            return Scan($"allocation unit {auid}: {ex.Message}").GetValueOrDefault(auid) ?? [];
        }
        // An unknown unit that is not sysallocunits gets an empty list without a scan.
        return [];
    }

    /// <summary>The sysallocunits pages, from the chain that starts at the boot page. Returns <c>null</c> when the chain cannot be followed.</summary>
    private List<PageEntry>? FromBootPage()
    {
        byte[]? boot = pages.Read(BootPage);
        if (boot == null || PageHeader.Read(boot).Type != PageType.Boot) return null;
        PageId first = PageId.Read(boot.AsSpan(BootFirstSysIndexesOffset, 6));
        // A negative page number means the pointer cannot be trusted as a page id.
        if (first.IsNull || first.PageNumber < 0) return null;
        List<PageEntry> result = [];
        HashSet<PageId> seen = [];
        Span<byte> header = stackalloc byte[HeaderSize];
        for (PageId id = first; !id.IsNull && seen.Add(id); id = PageHeader.Read(header).NextPage)
        {
            if (!pages.TryReadHeader(id, header)) return null;
            PageHeader sysAu = PageHeader.Read(header);
            if (sysAu.Type != PageType.Data || sysAu.AllocationUnitId != SysAllocUnitsId) return null;
            // Unallocated pages on the chain are still followed for their Next link, but are not
            // returned.
            if (IsAllocated(id)) result.Add(new(id, sysAu.Type, sysAu.Level, sysAu.PrevPage, sysAu.NextPage));
        }
        return result;
    }

    /// <summary>The pages linked through an allocation unit's IAM chain. Returns <c>null</c> when the chain cannot be followed.</summary>
    private List<PageEntry>? FromIamChain(long auid, PageId firstIam)
    {
        List<PageId>? candidates = IamCandidates(firstIam);
        if (candidates == null) return null;

        List<PageEntry> result = [];
        // A page named both in a single page slot and in a marked extent is listed once.
        HashSet<PageId> seen = [];
        Span<byte> header = stackalloc byte[HeaderSize];
        foreach (PageId id in candidates)
        {
            // The bitmaps name every page of a marked extent, so pages of other units or
            // unallocated pages are filtered here.
            if (!seen.Add(id) || !IsAllocated(id) || !pages.TryReadHeader(id, header)) continue;
            PageHeader page = PageHeader.Read(header);
            if (page.Type is PageType.Data or PageType.Index or PageType.Text or PageType.BlobOff
                && page.AllocationUnitId == auid)
                result.Add(new(id, page.Type, page.Level, page.PrevPage, page.NextPage));
        }
        Sort(result);
        return result;
    }

    /// <summary>Every page an IAM chain names, from its single page slots and its extent bitmaps. Returns <c>null</c> when the chain cannot be read.</summary>
    private List<PageId>? IamCandidates(PageId firstIam)
    {
        List<PageId> candidates = [];
        HashSet<PageId> visited = [];
        byte[] buffer = new byte[PageSize];
        // The visited set ends a looping chain instead of reading forever.
        for (PageId iam = firstIam; !iam.IsNull && visited.Add(iam);)
        {
            if (!pages.TryRead(iam, buffer)) return null;
            PageHeader header = PageHeader.Read(buffer);
            if (header.Type != PageType.Iam) return null;

            int single = PageHeader.SlotOffset(buffer, 0);
            int bitmap = PageHeader.SlotOffset(buffer, 1);
            // The single page slot record holds the base extent at offset 40 and eight 6-byte page
            // ids from offset 46; the bitmap record has a 4-byte prefix and one bit per extent of
            // the GAM interval. Both must fit in the page, or the chain counts as unreadable.
            if (header.SlotCount < 2 || single < HeaderSize || single + 46 + 8 * 6 > PageSize
                || bitmap < HeaderSize || bitmap + 4 + GamExtentsPerInterval / 8 > PageSize)
                return null;

            PageId baseExtent = PageId.Read(buffer.AsSpan(single + 40, 6));
            // An IAM page covers one GAM interval, so its base page must be a multiple of 511232;
            // for example, 1022464 is the start of the third interval.
            if (baseExtent.FileId <= 0 || baseExtent.PageNumber < 0 || baseExtent.PageNumber % GamIntervalPages != 0)
                return null;
            for (int i = 0; i < 8; i++)
            {
                PageId page = PageId.Read(buffer.AsSpan(single + 46 + i * 6, 6));
                if (!page.IsNull && page.FileId > 0 && page.PageNumber >= 0) candidates.Add(page);
            }
            int bits = bitmap + 4;
            // 511232 pages over 8 per extent gives 63904 extents, read as 7988 bitmap bytes, low
            // bit first.
            for (int extent = 0; extent < GamExtentsPerInterval; extent++)
            {
                if ((buffer[bits + extent / 8] & (1 << (extent % 8))) == 0) continue;
                // Bit n maps to the eight pages starting at base + n * 8; with base 511232, bit 3
                // gives pages 511256 to 511263.
                int first = baseExtent.PageNumber + extent * PagesPerExtent;
                for (int i = 0; i < PagesPerExtent; i++) candidates.Add(new(baseExtent.FileId, first + i));
            }
            iam = header.NextPage;
        }
        return candidates;
    }

    private Dictionary<long, List<PageEntry>> Scan(string reason)
    {
        // The scan runs at most once; the first reason is kept.
        if (_scanned != null) return _scanned;
        ScanReason = reason;
        Dictionary<long, List<PageEntry>> result = [];
        foreach ((PageId id, PageStore.PageInfo info) in pages.Infos)
            if (info.Type is PageType.Data or PageType.Index or PageType.Text or PageType.BlobOff && IsAllocated(id))
            {
                if (!result.TryGetValue(info.AllocationUnitId, out List<PageEntry>? list))
                    result[info.AllocationUnitId] = list = [];
                list.Add(new(id, info.Type, info.Level, info.Prev, info.Next));
            }
        foreach (List<PageEntry> list in result.Values) Sort(list);
        // Lists cached from IAM chains are cleared so all later lookups come from the scan.
        _cache.Clear();
        return _scanned = result;
    }

    /// <summary>Why the map could not be read from IAM pages; <c>null</c> when it was.</summary>
    public string? ScanReason { get; private set; }

    private static void Sort(List<PageEntry> list) =>
        list.Sort((a, b) => a.Id.FileId == b.Id.FileId ? a.Id.PageNumber.CompareTo(b.Id.PageNumber) : a.Id.FileId.CompareTo(b.Id.FileId));

    public readonly record struct PageEntry(PageId Id, PageType Type, byte Level, PageId Prev, PageId Next);
}
