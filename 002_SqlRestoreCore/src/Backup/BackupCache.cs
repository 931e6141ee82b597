using System.Runtime.CompilerServices;
using SqlRestore.Core.Catalog;
using SqlRestore.Core.Crypto;

namespace SqlRestore.Core.Backup;

/// <summary>
/// Keeps a few opened, decrypted backup files between actions, so a Spec's databases stop
/// re-reading their (possibly network-share) backups for every restore. Capacity is six files,
/// fewer when their indexes take much memory.
/// </summary>
public static class BackupCache
{
    private const int Size = 6;
    private const long MaxPages = 4000000L;
    private sealed class Entry(string key, BackupFile file)
    {
        public string Key { get; } = key;
        public BackupFile File { get; } = file;
        public StripedSets? Stripes { get; set; }
    }

    /// <summary>All files of a <c>BACKUP ... TO DISK = ... STRIPES = n</c>, in stripe order.</summary>
    /// <param name="Sets">The backup sets merged from the stripes read.</param>
    /// <param name="Files">The stripes read, in stripe order.</param>
    /// <param name="Missing">The number of stripes of the family that were not found.</param>
    public sealed record StripedSets(IReadOnlyList<BackupSet> Sets, IReadOnlyList<string> Files, int Missing);

    private static readonly object Lock = new();
    private static readonly LinkedList<Entry> Entries = [];
    /// <summary>
    /// Catalogs are tied weakly to their set, so a catalog stays only as long as its set is
    /// reachable, for example through a cached file or combined set.
    /// </summary>
    private static readonly ConditionalWeakTable<BackupSet, DatabaseCatalog> SetCatalogs = new();
    /// <summary>Full sets combined with differential sets, keyed by their files' names, sizes and modification times.</summary>
    private static readonly LinkedList<(string Key, BackupSet Set)> Combined = [];

    public static BackupFile Open(string path, IReadOnlyCollection<CertificateKey> certificates,
                         Action<long, long>? progress = null) =>
        Get(path, certificates, progress).File;

    /// <summary>Every backup set of the backup; all stripes of a striped backup, in their stripe order.</summary>
    public static StripedSets Sets(string path, IReadOnlyCollection<CertificateKey> certificates, Action<long, long>? progress = null)
    {
        var entry = Get(path, certificates, progress);
        if (!entry.File.IsStriped)
            return new(entry.File.Sets, [entry.File.Path], 0);
        // Locking the entry rather than Lock lets other files be opened meanwhile; Get takes Lock
        // inside, so Lock is never held while waiting for an entry.
        lock (entry) // headers of the stripe files are read at most once
        {
            if (entry.Stripes != null)
                return entry.Stripes;
            var files = FindStripes(entry.File, certificates)
                .Select(f => f == entry.File.Path ? entry.File : Get(f, certificates, progress).File).ToList();
            var sets = BackupFile.MergeStripes(files);
            // Missing counts distinct family sequence numbers not found, so a family of 4 with
            // stripes 1, 2 and 4 present gives 4 - 3 = 1.
            return entry.Stripes = new(sets, [.. files.OrderBy(f => f.FamilySequenceNumber).Select(f => f.Path)],
                entry.File.FamilyCount - files.Select(f => f.FamilySequenceNumber).Distinct().Count());
        }
    }

    /// <summary>The catalog of one set of the backup.</summary>
    /// <exception cref="InvalidOperationException">The backup file on disk has changed since it was opened,
    /// so the set the catalog refers to is gone; the message says to open the backup again.</exception>
    public static DatabaseCatalog Catalog(string path, IReadOnlyCollection<CertificateKey> certificates, int position, Guid? expectedSetGuid = null)
    {
        var set = Sets(path, certificates).Sets.FirstOrDefault(s => s.Position == position)
                  ?? throw new ArgumentException($"The backup has no set at position {position}.");
        // An empty or absent GUID skips the check.
        if (expectedSetGuid is { } expected && expected != Guid.Empty && set.BackupSetGuid != expected)
            throw new InvalidOperationException(
                $"The backup file {Path.GetFileName(path)} has changed since it was opened. Open it again.");
        return Catalog(set);
    }

    /// <summary>The catalog of a set; cached with the cached set, which Combine reuses between actions.</summary>
    public static DatabaseCatalog Catalog(BackupSet set) =>
        SetCatalogs.GetValue(set, static s => new DatabaseCatalog(s));
    public static DatabaseCatalog Catalog(BackupFile file, BackupSet set) => Catalog(set);

    /// <summary>The full backup's header plus the differential's tail; cached, collections shared.</summary>
    public static BackupSet Combine(string fullPath, int fullPosition, string differentialPath, int differentialPosition,
        IReadOnlyCollection<CertificateKey> certificates, Action<long, long>? progress = null)
    {
        var full = Sets(fullPath, certificates, progress);
        var differential = Sets(differentialPath, certificates, progress);
        // The key holds every stripe's name, size and write time, so a changed stripe on either
        // side yields a new combined set.
        var key = $"{VersionKey(full.Files)}#{fullPosition}#{VersionKey(differential.Files)}#{differentialPosition}#{CertificateKey(certificates)}";
        lock (Lock)
        {
            foreach (var item in Combined)
                if (item.Key == key)
                    return item.Set;
            var fullSet = full.Sets.FirstOrDefault(s => s.Position == fullPosition)
                      ?? throw new ArgumentException($"The full backup has no set at position {fullPosition}.");
            var differentialSet = differential.Sets.FirstOrDefault(s => s.Position == differentialPosition)
                      ?? throw new ArgumentException($"The differential backup has no set at position {differentialPosition}.");
            var set = BackupSet.Combine(fullSet, differentialSet);
            Combined.AddFirst((key, set));
            // Holds at most six combined sets, dropping the oldest added.
            while (Combined.Count > Size)
                Combined.RemoveLast();
            return set;
        }
    }

    /// <summary>Disposes every backup file kept; for freeing memory, not needed for correctness.</summary>
    public static void Clear()
    {
        lock (Lock)
        {
            foreach (var entry in Entries)
                entry.File.Dispose();
            Entries.Clear();
            // Combined sets are dropped with the files so their sets and catalogs can be
            // collected.
            Combined.Clear();
        }
    }

    /// <summary>The stripes of the media family found in the folder of the given stripe, in family sequence order.</summary>
    private static List<string> FindStripes(BackupFile stripe, IReadOnlyCollection<CertificateKey> certificates)
    {
        // Seeded with the given stripe, so the dictionary keeps the first file seen per sequence
        // number and returns paths sorted by it.
        var paths = new SortedDictionary<int, string> { [stripe.FamilySequenceNumber] = stripe.Path };
        var folder = Path.GetDirectoryName(Path.GetFullPath(stripe.Path)) ?? ".";
        foreach (var candidate in Directory.EnumerateFiles(folder))
        {
            // Stops scanning the folder once every stripe of the family has been found.
            if (paths.Count == stripe.FamilyCount) break;
            if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(stripe.Path), StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                var (mediaSetId, _, familySequenceNumber) = BackupFile.ReadMediaInfo(candidate, certificates);
                if (mediaSetId == stripe.MediaSetId && !paths.ContainsKey(familySequenceNumber))
                    paths[familySequenceNumber] = candidate;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                    or EncryptedBackupException or ArgumentException) { }
        }
        return [.. paths.Values];
    }

    private static string VersionKey(IEnumerable<string> files) =>
        string.Join("+", files.Select(f => { var info = new FileInfo(f); return $"{info.FullName.ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"; }));

    private static string CertificateKey(IReadOnlyCollection<CertificateKey> certificates) =>
        string.Join(",", certificates.Select(c => c.Thumbprint).Order());

    private static Entry Get(string path, IReadOnlyCollection<CertificateKey> certificates, Action<long, long>? progress)
    {
        var info = new FileInfo(path);
        // The key changes when the file's length, write time or certificate set changes, so a
        // rewritten backup is reopened instead of served from the cache.
        var key = string.Join("|", [info.FullName.ToUpperInvariant(), info.Length, info.LastWriteTimeUtc.Ticks, CertificateKey(certificates)]);
        lock (Lock)
        {
            for (var node = Entries.First; node != null; node = node.Next)
            {
                if (node.Value.Key != key) continue;
                // Moving a hit to the front keeps the list in recency order, so eviction from the
                // back drops the least recently used file.
                Entries.Remove(node);
                Entries.AddFirst(node);
                // A hit reports progress as complete so callers showing a progress bar still
                // finish it.
                progress?.Invoke(1, 1);
                return node.Value;
            }
            var entry = new Entry(key, BackupFile.Open(path, certificates, progress));
            Entries.AddFirst(entry);
            // Evicts least recently used files until at most six remain and their summed index
            // memory pages stay within MaxPages; the newest entry is always kept, even if it alone
            // exceeds the page limit.
            while (Entries.Count > Size
                   || (Entries.Count > 1 && Entries.Sum(e => e.File.Sets.Sum(s => s.Pages.IndexMemoryPages)) > MaxPages))
                Entries.RemoveLast();
            return entry;
        }
    }
}
