using System.Security.Cryptography;
using System.Text;
using SqlRestore.Core.Mtf;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Backup;

/// <summary>
/// The cold‑scan result of a backup set — either the computed allocation bitmap or the
/// GAM/header catalogue — cached on the local disk, keyed by the backup file's path,
/// size and last‑write time, so it survives across process restarts.
/// <para>
/// The cache is a performance aid and is always discardable: any mismatch — another file
/// size, another set layout, a corrupt file — is reported as a miss, the scan runs
/// again and the new result replaces it. Entries are written atomically (temp file +
/// move) and last for as long as the backup file itself is unchanged.
/// </para>
/// </summary>
public static class IndexCache
{
    private const string Magic = "SQLRIDX1";
    private const int Version = 1;

    /// <summary>Turns the disk cache on or off.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Upper bound of the cache folder; the least recently used entries are deleted past it.
    /// <c>0</c> clears the cache.</summary>
    public static long MaxTotalBytes { get; set; } = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Local folder holding the cache ("%LocalAppData%\SqlRestore\index" unless
    /// <c>SQLRESTORE_INDEX_FOLDER</c> points elsewhere).
    /// </summary>
    public static string Folder =>
        Environment.GetEnvironmentVariable("SQLRESTORE_INDEX_FOLDER")
        is { Length: > 0 } o ? o
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SqlRestore", "index");

    /// <summary>
    /// Stable file name of the entry for this backup file version. The name
    /// is a hash <b>of the key</b>, not of the backup itself, so it costs nothing; the
    /// upper‑cased path keeps it insensitive to case, as Windows paths are.
    /// </summary>
    private static string FileOf(BackupFile file)
    {
        // FullName turns a relative path into an absolute one, so the same backup reached through
        // different relative paths maps to the same entry.
        FileInfo fi = new FileInfo(file.Path);
        // Length + write time: a different backup rarely writes to the same file reusing
        // path and size, but metadata costs nothing and makes it impossible.
        string key = $"{fi.FullName.ToUpperInvariant()}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        // The key is hashed as UTF-16 and only the first 32 hex characters (16 bytes, 128 bits) of
        // the SHA-256 are kept as the file name.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.Unicode.GetBytes(key)));
        return Path.Combine(Folder, hash[..32] + ".idx");   // 128 bits are enough as a key
    }

    /// <summary>
    /// Loads the cached page stores of the backup's sets, keyed by set position, or
    /// <c>null</c> when nothing valid is cached and the scan has to run.
    /// </summary>
    internal static Dictionary<int, PageStore>? TryLoad(BackupFile file, IReadOnlyList<BackupSet> sets)
    {
        if (!Enabled)
            return null;
        try
        {
            string path = FileOf(file);
            if (!File.Exists(path))
                return null;

            using FileStream fs = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            // Every byte the reader pulls from the file goes through this stream and into the
            // running hash, in file order.
            HashingStream hs = new HashingStream(fs);
            using BinaryReader r = new BinaryReader(hs, Encoding.UTF8, leaveOpen: true);
            // The read order here must mirror the write order in Save field for field: magic,
            // version, stream length, set count, then each set.
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != Magic
                || r.ReadInt32() != Version || r.ReadInt64() != file.StreamLength)
                return null;
            int setCount = r.ReadInt32();
            if (setCount != sets.Count)
                return null;

            Dictionary<int, PageStore> stores = new Dictionary<int, PageStore>();
            for (int i = 0; i < setCount; i++)
            {
                int position = r.ReadInt32();
                // These 16 bytes are what Guid.ToByteArray wrote in Save.
                Guid guid    = new Guid(r.ReadBytes(16));
                BackupSet? set = sets.FirstOrDefault(s => s.Position == position);
                if (set == null || set.BackupSetGuid != guid)   // the set layout changed -> rescan
                    return null;
                stores[position] = ReadStore(r, file, set);
            }
            // The hash has to be taken before the stored hash is read, because those 8 bytes also
            // pass through the hashing stream and would change it.
            ulong expected = hs.Hash;
            if (r.ReadUInt64() != expected)
                return null;

            // A hit refreshes the write time, which Trim reads as the last use.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return stores;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or InvalidDataException or ArgumentException or OverflowException) {
            // A truncated entry ends in EndOfStreamException, which is an IOException, so it is
            // also treated as a miss.
            return null;       // missing or corrupt entry -> miss
        }
    }

    /// <summary>
    /// Persists the scan result of every set in the index file. The file only appears
    /// complete (a whole temporary file is moved into place). Best effort: a failed write
    /// only costs another scan next time.
    /// </summary>
    internal static void Save(BackupFile file, IReadOnlyList<BackupSet> sets)
    {
        if (!Enabled)
            return;
        try
        {
            // A set with data but no index yet is not finished scanning: nothing to cache.
            bool unfinished = sets.Any(s => {
                (ComputedIndex? bitmap, Dictionary<PageId, PageStore.PageInfo>? entries) = s.Pages.Snapshot();
                // A set with no data streams counts as finished even when it has no index; it is
                // saved as kind 0.
                return bitmap == null && entries == null && s.DataStreams.Count > 0;
            });
            if (unfinished)
                return;

            Directory.CreateDirectory(Folder);
            string path = FileOf(file);
            string temp = path + ".tmp";
            using (FileStream fs = new FileStream(
                       temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                HashingStream hs = new HashingStream(fs);
                using (BinaryWriter w = new BinaryWriter(hs, Encoding.UTF8, leaveOpen: true))
                {
                    w.Write(Encoding.ASCII.GetBytes(Magic));
                    w.Write(Version);
                    w.Write(file.StreamLength);
                    w.Write(sets.Count);
                    foreach (BackupSet set in sets)
                    {
                        w.Write(set.Position);
                        w.Write(set.BackupSetGuid.ToByteArray());
                        WriteStore(w, set.Pages);
                    }
                    w.Flush();          // the hash covers everything written so far
                    // Hash is read before its own 8 bytes are written, so it covers exactly the
                    // bytes that TryLoad hashes before it reads the trailing value.
                    w.Write(hs.Hash);
                }
            }
            // The move happens after both writer and stream are disposed, so the entry only
            // appears once all its bytes are on disk.
            File.Move(temp, path, overwrite: true);
            // Trimming after the move means the new entry has the newest write time and is the
            // last to be evicted.
            Trim(MaxTotalBytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Best effort: without an entry the next run simply scans again.
        }
    }

    /// <summary>Discards the disk entry of a backup file.</summary>
    internal static void Invalidate(BackupFile file)
    {
        try
        {
            File.Delete(FileOf(file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Deletes every cache entry.</summary>
    public static void Clear()
    {
        // With a limit of 0, every non-empty entry is deleted. A zero-length .idx file keeps the
        // total at 0 and is left in place.
        Trim(0);
    }

    /// <summary>Number of cache entries and their total size in bytes.</summary>
    public static (int files, long bytes) Usage()
    {
        try
        {
            // Only finished ".idx" entries are counted; temporary files are not.
            FileInfo[] files = new DirectoryInfo(Folder).Exists
                ? new DirectoryInfo(Folder).GetFiles("*.idx") : Array.Empty<FileInfo>();
            return (files.Length, files.Sum(f => f.Length));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (0, 0);
        }
    }

    // -------------------------------------------------------------- internals

    /// <summary>
    /// Trims the cache folder until its total fits in <paramref name="maxBytes"/>: the
    /// <b>least</b> recently used entries go first (LastWriteTime stands for "used" — a hit
    /// refreshes it). Leftover temporary <c>.tmp</c> files are always deleted.
    /// </summary>
    private static void Trim(long maxBytes)
    {
        try
        {
            DirectoryInfo dir = new DirectoryInfo(Folder);
            if (!dir.Exists)
                return;
            // The "*.idx*" pattern also matches ".idx.tmp" files. Ordering is newest first, so the
            // running total reaches the limit on the oldest files.
            List<FileInfo> entries = dir.GetFiles("*.idx*")
                .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            long kept = 0;
            foreach (FileInfo f in entries)
            {
                // Deleted files still count toward the total, so once the limit is passed every
                // older file goes as well. Example: with a limit of 100 and newest-first sizes 60,
                // 30, 50, 10, the totals are 60, 90, 140 and 150, so the last two are deleted.
                kept += f.Length;
                if (kept <= maxBytes && !f.Name.EndsWith(".tmp",
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // A file that cannot be deleted with an IOException is skipped, and trimming
                // continues with the rest.
                try { f.Delete(); } catch (IOException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void WriteStore(BinaryWriter w, PageStore pages)
    {
        (ComputedIndex? bitmap, Dictionary<PageId, PageStore.PageInfo>? entries) = pages.Snapshot();
        // These four fields are read back in this same order and with the same types at the start
        // of ReadStore.
        w.Write(pages.HasUnreadableStream);
        w.Write(pages.SkippedStreams);
        w.Write(pages.IsIncomplete);
        w.Write(pages.UnformattedPages);
        if (bitmap != null)    // computed allocation bitmap
        {
            // The kind byte (1 bitmap, 2 catalogue, 0 none) must match the branches in ReadStore.
            w.Write((byte)1);
            w.Write(bitmap.IsDifferential);
            w.Write(bitmap.StreamLength);
            w.Write(bitmap.Files.Count);
            foreach (ComputedIndex.FileMap m in bitmap.Files.Values)
            {
                w.Write(m.FileId);
                w.Write(m.Offset);
                w.Write(m.Intervals.Count);
                foreach (ComputedIndex.Interval iv in m.Intervals)
                {
                    w.Write(iv.BasePage);
                    w.Write(iv.Bits.Length);
                    foreach (ulong u in iv.Bits)
                        w.Write(u);
                }
            }
            w.Write(bitmap.Extra.Count);
            foreach ((PageId pid, long offset) in bitmap.Extra)
            {
                w.Write(pid.FileId);
                w.Write(pid.PageNumber);
                w.Write(offset);
            }
        }
        else if (entries != null)    // page header catalogue
        {
            w.Write((byte)2);
            w.Write(entries.Count);
            foreach ((PageId pid, PageStore.PageInfo info) in entries)
            {
                w.Write(pid.FileId);
                w.Write(pid.PageNumber);
                w.Write(info.Offset);
                w.Write((byte)info.Type);
                w.Write(info.Level);
                w.Write(info.Flags);
                w.Write(info.AllocationUnitId);
                w.Write(info.Prev.FileId);
                w.Write(info.Prev.PageNumber);
                w.Write(info.Next.FileId);
                w.Write(info.Next.PageNumber);
            }
        }
        else
            w.Write((byte)0);   // no index for this set
    }

    private static PageStore ReadStore(BinaryReader r, BackupFile file, BackupSet set)
    {
        bool unreadable = r.ReadBoolean();
        int skipped     = r.ReadInt32();
        bool incomplete = r.ReadBoolean();
        long unformatted = r.ReadInt64();
        byte kind       = r.ReadByte();
        ComputedIndex? bitmap = null;
        Dictionary<PageId, PageStore.PageInfo>? entries = null;
        if (kind == 1)
        {
            bool diff   = r.ReadBoolean();
            long streamLength = r.ReadInt64();
            bitmap = new ComputedIndex { IsDifferential = diff, StreamLength = streamLength };
            // The count limits reject corrupt counts before they drive a loop or an allocation.
            // 32,767 is the largest value a short FileId can take.
            int maps = Checked(r.ReadInt32(), short.MaxValue);
            for (int i = 0; i < maps; i++)
            {
                var m = new ComputedIndex.FileMap { FileId = r.ReadInt16(), Offset = r.ReadInt64() };
                int ivs = Checked(r.ReadInt32(), 1_048_576);
                for (int k = 0; k < ivs; k++)
                {
                    var iv = new ComputedIndex.Interval { BasePage = r.ReadInt64() };
                    // A word count that doesn't match is rejected before any bits are read, so the
                    // reader never goes out of step with the layout.
                    int words = r.ReadInt32();
                    // An interval's bitmap has a fixed size; anything else is a corrupt entry.
                    if (words != iv.Bits.Length)
                        throw new InvalidDataException("bitmap size");
                    for (int w = 0; w < words; w++)
                        iv.Bits[w] = r.ReadUInt64();
                    // Finish runs only after all of the interval's words have been filled in.
                    iv.Finish();
                    m.Intervals.Add(iv);
                }
                bitmap.Files[m.FileId] = m;
            }
            int ext = Checked(r.ReadInt32(), 16_777_216);
            for (int i = 0; i < ext; i++)
                bitmap.Extra[new PageId(r.ReadInt16(), r.ReadInt32())] = r.ReadInt64();
        }
        else if (kind == 2)
        {
            // int.MaxValue rejects only negative counts. Any larger bad count fails later, at the
            // end of the stream or at the hash; the dictionary is sized for no more entries than the
            // file holds at 38 bytes each, so such a count cannot ask for more memory than there is.
            int pages = Checked(r.ReadInt32(), int.MaxValue);
            entries   = new Dictionary<PageId, PageStore.PageInfo>((int)Math.Min(pages, r.BaseStream.Length / 38));
            for (int i = 0; i < pages; i++)
            {
                PageId id = new PageId(r.ReadInt16(), r.ReadInt32());
                entries[id] = new PageStore.PageInfo(
                    r.ReadInt64(), (PageType)r.ReadByte(), r.ReadByte(), r.ReadUInt16(),
                    r.ReadInt64(), new PageId(r.ReadInt16(), r.ReadInt32()),
                    new PageId(r.ReadInt16(), r.ReadInt32()), 0);
            }
        }
        else if (kind != 0)
            throw new InvalidDataException("index kind");
        return new PageStore(file, set.DataStreams, bitmap, entries, unreadable, skipped,
                              incomplete, unformatted);
    }

    private static int Checked(int value, int max)
    {
        if (value < 0 || value > max)
            throw new InvalidDataException("count");
        return value;
    }

    /// <summary>Stream pass-through that calculates a FNV-1a-64 hash — integrity, not security.</summary>
    private sealed class HashingStream : Stream
    {
        private readonly Stream inner;
        /// <summary>
        /// This is the FNV-1a 64-bit offset basis. Every hash starts from it on both write and
        /// read.
        /// </summary>
        public ulong Hash { get; private set; } = 14695981039346656037UL;

        public HashingStream(Stream inner) => this.inner = inner;

        private void Update(ReadOnlySpan<byte> data)
        {
            ulong h = Hash;
            foreach (byte b in data)
                h = (h ^ b) * 1099511628211UL;
            Hash = h;
        }

        public override int Read(Span<byte> buffer)
        {
            int n = inner.Read(buffer);
            // Only the n bytes actually read are hashed. At the end of the stream n is 0 and the
            // hash is unchanged.
            Update(buffer[..n]);
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Update(buffer);
            inner.Write(buffer);
        }

        public override void Write(byte[] buffer, int offset, int count)
            => Write(buffer.AsSpan(offset, count));

        public override void Flush() => inner.Flush();
        public override bool CanRead  => inner.CanRead;
        /// <summary>
        /// Seeking is refused because the hash is only valid over one sequential pass through the
        /// bytes.
        /// </summary>
        public override bool CanSeek  => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length   => inner.Length;
        public override long Position
        {
            get => inner.Position;
            set => throw new NotSupportedException();
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
