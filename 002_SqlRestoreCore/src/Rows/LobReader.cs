using System.Buffers.Binary;
using SqlRestore.Core.Backup;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Rows;

/// <summary>
/// Reads off-row LOB values: <c>text</c> and <c>ntext</c>, <c>image</c>, and the
/// off-row form of <c>varchar(max)</c>, <c>nvarchar(max)</c> and <c>varbinary(max)</c>.
/// </summary>
/// <remarks>
/// A <c>text</c>, <c>ntext</c> or <c>image</c> column holds a sixteen-byte pointer to the
/// value's root record; a max type's in-row root lists the records that hold its data.
/// <br/>
/// A page that is not in the backup is reported as a <see cref="MissingPageException"/>.
/// </remarks>
public sealed class LobReader(PageStore pages, CancellationToken cancellation = default)
{
    /// <summary>SQL Server's own limit on an off-row LOB column.</summary>
    public const long MaxLength = 0x7FFFFFFF;

    private const int Text16Length = 16;
    private const byte RootTree = 2;
    private const byte RootInline = 4;
    private const int InlineHeader = 12;
    private const int LobPointerLength = 12;
    private const int LobDataRecordHeader = 20;
    private const int DataFragmentHeader = 14;
    private const int IntermediateEntriesStart = 20;
    private const int IntermediatePointerLength = 16;
    private const int InlineEntriesStart = 24;

    private const int RecordData = 0;
    private const int Intermediate = 2;
    private const int DataFragment = 3;
    private const int RootRecord = 5;

    private readonly Dictionary<PageId, byte[]?> _cache = new();

    /// <summary>
    /// Discards the LOB page cache.
    /// </summary>
    public void ResetCache()
    {
        _cache.Clear();
    }

    /// <summary>
    /// The value of an off-row LOB, from its root pointer.
    /// </summary>
    public byte[]? Read(ReadOnlySpan<byte> pointer, bool isTextType)
    {
        // Each read gets its own visited set, so one value's cycle check does not affect another.
        var value = new Value();
        // A max column converted from text, ntext or image keeps the 16-byte text pointers of the
        // rows written before the change; an in-row root is never 16 bytes (12 plus 12 per entry).
        if (isTextType || pointer.Length == Text16Length)
        {
            if (pointer.Length != Text16Length)
            {
                throw new InvalidDataException($"A text pointer of {pointer.Length} bytes.");
            }

            // A text pointer's page and slot start eight bytes in.
            var (page, slot) = Pointer(pointer, 8);
            ReadTextRecord(value, page, slot, 0);
        }
        else
        {
            ReadInlineRoot(value, pointer);
        }

        // Returns an empty array, not null, when no records contributed data.
        return value.Data.ToArray();
    }

    /// <summary>
    /// The value whose root is one LOB record.
    /// </summary>
    public byte[]? ReadRecord(PageId page, int slot)
    {
        var value = new Value();
        ReadTextRecord(value, page, slot, 0);
        return value.Data.ToArray();
    }

    private void ReadInlineRoot(Value value, ReadOnlySpan<byte> p)
    {
        byte type = p[0];
        if (type is not (RootTree or RootInline))
        {
            throw new InvalidDataException($"An in-row LOB root of type {type}.");
        }

        // Every twelve-byte entry after the header names a record; a trailing partial entry is
        // ignored.
        for (int at = InlineHeader; at + LobPointerLength <= p.Length; at += LobPointerLength)
        {
            var (page, slot) = Pointer(p, at + 4);
            // A null page marks an unused entry and is skipped.
            if (!page.IsNull)
            {
                ReadTextRecord(value, page, slot, 0);
            }
        }
    }

    private void ReadTextRecord(Value value, PageId page, int slot, int depth)
    {
        cancellation.ThrowIfCancellationRequested();
        // The depth limit stops a damaged tree from exhausting the stack.
        if (depth > 16)
        {
            throw new InvalidDataException("The backup is damaged: a LOB tree deeper than 16 levels.");
        }

        // A record seen twice in one value means a cycle, so reading stops instead of looping.
        if (!value.Visited.Add((page, slot)))
        {
            throw new InvalidDataException($"The backup is damaged: LOB record {page}:{slot} points at itself.");
        }

        var raw = PageOf(page) ?? throw new MissingPageException(
            page.ToString(),
            $"A value stored outside the row is on page {page}, which is not in this backup.");
        var header = PageHeader.Read(raw);
        if (slot >= header.SlotCount)
        {
            throw new InvalidDataException($"LOB slot {slot} is beyond page {page}.");
        }

        int offset = PageHeader.SlotOffset(raw, slot);
        // At least fourteen bytes must fit, to read the record length and the type at offset
        // twelve.
        if (offset < PageHeader.Size || offset + 14 > raw.Length)
        {
            throw new InvalidDataException(
                $"The backup is damaged: LOB slot {slot} of page {page} points outside the page.");
        }

        var record = raw.AsSpan(offset);
        int length = BinaryPrimitives.ReadUInt16LittleEndian(record[2..]);
        // The stated length must cover the type field and stay on the page.
        if (length > record.Length || length < 14)
        {
            throw new InvalidDataException($"A LOB record of {length} bytes at {page}:{slot}.");
        }

        record = record[..length];
        int type = BinaryPrimitives.ReadUInt16LittleEndian(record[12..]);
        switch (type)
        {
            case RecordData: // A length, then that many bytes of data.
            {
                int used = BinaryPrimitives.ReadUInt16LittleEndian(record[14..]);
                // The used length is clamped so a damaged count cannot read past the record.
                Append(value, record.Slice(LobDataRecordHeader, Math.Clamp(used, 0, record.Length - LobDataRecordHeader)), page, slot);
                break;
            }
            case DataFragment:
                Append(value, record[DataFragmentHeader..], page, slot);
                break;
            case Intermediate:
            {
                int count = BinaryPrimitives.ReadUInt16LittleEndian(record[16..]);
                for (int i = 0; i < count; i++)
                {
                    int at = IntermediateEntriesStart + (IntermediatePointerLength * i);
                    // A count that runs past the record stops at the last whole entry.
                    if (at + IntermediatePointerLength > record.Length)
                    {
                        break;
                    }

                    // Children are read in order, so the value's bytes are appended in the order
                    // the tree lists them.
                    var (childPage, childSlot) = Pointer(record, at + 8);
                    ReadTextRecord(value, childPage, childSlot, depth + 1);
                }

                break;
            }
            case RootRecord:
            {
                int count = BinaryPrimitives.ReadUInt16LittleEndian(record[16..]);
                for (int i = 0; i < count; i++)
                {
                    int at = InlineEntriesStart + (LobPointerLength * i);
                    if (at + LobPointerLength > record.Length)
                    {
                        break;
                    }

                    var (childPage, childSlot) = Pointer(record, at + 4);
                    ReadTextRecord(value, childPage, childSlot, depth + 1);
                }

                break;
            }
            default:
                throw new InvalidDataException($"A LOB record of type {type} at {page}:{slot}.");
        }
    }

    private static void Append(Value value, ReadOnlySpan<byte> chunk, PageId page, int slot)
    {
        // The check comes before the write, so the stream never grows past the column limit.
        if (value.Data.Length + chunk.Length > MaxLength)
        {
            throw new InvalidDataException(
                $"The backup is damaged: the LOB value at {page}:{slot} is longer than 2 GB.");
        }

        value.Data.Write(chunk);
    }

    /// <summary>
    /// A LOB pointer's page number (four bytes, low first), file number (two) and slot (two).
    /// </summary>
    private static (PageId Page, int Slot) Pointer(ReadOnlySpan<byte> b, int at)
    {
        // The file number sits four bytes after the page number, and the slot two bytes after
        // that.
        return (new PageId(
            BinaryPrimitives.ReadInt16LittleEndian(b[(at + 4)..]),
            BinaryPrimitives.ReadInt32LittleEndian(b[at..])),
            BinaryPrimitives.ReadUInt16LittleEndian(b[(at + 6)..]));
    }

    private byte[]? PageOf(PageId id)
    {
        if (_cache.TryGetValue(id, out byte[]? page))
        {
            return page;
        }

        page = pages.Read(id);
        // A page missing from the store is not cached, so it is asked for again next time.
        if (page != null)
        {
            // Keep the cache small.
            if (_cache.Count > 256)
            {
                _cache.Clear();
            }

            _cache[id] = page;
        }

        return page;
    }

    private sealed class Value
    {
        public readonly MemoryStream Data = new();
        public readonly HashSet<(PageId, int)> Visited = [];
    }
}
