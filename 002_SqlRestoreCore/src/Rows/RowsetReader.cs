using System.Globalization;
using System.Text.RegularExpressions;
using SqlRestore.Core.Backup;
using SqlRestore.Core.Catalog;
using SqlRestore.Core.Crypto;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Rows;

/// <summary>
/// Decoded column defaults: the value a column declared NOT NULL with a DEFAULT takes
/// in a row written before a schema change added the column. The declared default is
/// recovered from the catalog's stored definition text when the default is a single
/// literal, exactly as SQL Server writes it; any other default shape is reported as
/// unknown (null), because inventing a value would be less honest than omitting it.
/// </summary>
public static partial class MissingColumnDefault
{
    /// <summary>
    /// The decoded, wide-typed value of a single-literal declared default, or null
    /// when the definition is not such a literal or does not decode under the stated
    /// type. The literal must cover the whole definition: sys.syscomments stores the
    /// expression the way the user wrote it, so "newid()" and "1 + 1" are not
    /// single literals and are correctly refused rather than partially read.
    /// </summary>
    public static object? FromDefinition(string? definition, byte xtype, byte scale)
    {
        if (definition is null)
        {
            return null;
        }
        var text = definition.Trim();
        // Strips only parentheses that wrap the whole text, so "((0))" becomes "0". The Balanced
        // check keeps "(1)+(2)" intact, because its outer pair does not match.
        while (text.Length >= 2 && text[0] == '(' && text[^1] == ')' && Balanced(text[1..^1]))
        {
            text = text[1..^1].Trim();
        }
        var strings = StringLiteral().Match(text);
        if (strings.Success)
        {
            // A doubled quote inside the literal stands for one quote, so 'it''s' reads as it's.
            // The N prefix is accepted but ignored, so N'x' and 'x' give the same string.
            var raw = strings.Groups[1].Value.Replace("''", "'");
            return xtype switch
            {
                TypeId.Text or TypeId.NText
                    or TypeId.Char or TypeId.Varchar
                    or TypeId.NChar or TypeId.NVarchar => raw,
                TypeId.Date => DateTime.TryParse(
                    raw, CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var d) ? d.Date : null,
                TypeId.DateTime2 or TypeId.SmallDateTime or TypeId.DateTime
                    => DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var d2) ? d2 : null,
                TypeId.UniqueIdentifier => Guid.TryParse(raw, out var g) ? g : null,
                _ => null,
            };
        }
        // The regex ensures the whole text is one plain number before parsing. NumberStyles.Float
        // alone would also accept surrounding whitespace. A number too large for decimal fails
        // TryParse and yields null.
        if (!NumberLiteral().IsMatch(text) ||
            !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var number))
        {
            return null;
        }
        try
        {
            // Casts from decimal truncate any fraction and throw OverflowException when out of
            // range. For example, 1.9 becomes 1 for Int, and 300 on a TinyInt goes to the catch
            // below.
            return xtype switch
            {
                TypeId.Bit => number != 0m,
                TypeId.TinyInt => (byte)number,
                TypeId.SmallInt => (short)number,
                TypeId.Int => (int)number,
                TypeId.BigInt => (long)number,
                // A decimal holds at most 28 fraction digits, so a larger scale rounds to 28.
                TypeId.Decimal or TypeId.Numeric =>
                    Math.Round(number, Math.Min(scale, (byte)28)),
                TypeId.Money or TypeId.SmallMoney =>
                    Math.Round(number, 4),
                TypeId.Float => (double)number,
                TypeId.Real => (float)number,
                _ => null,
            };
        }
        catch (OverflowException)
        {
            // An out-of-range default is not a decodable value; null stands in.
            return null;
        }
    }

    /// <summary>
    /// Parentheses inside quoted text are not counted. A negative depth means a closing parenthesis
    /// comes before its opening one, as in "1)+(2".
    /// </summary>
    private static bool Balanced(string s)
    {
        var depth = 0;
        var quoted = false;
        foreach (var c in s)
        {
            if (c == '\'')
            {
                // A doubled quote toggles twice, so it leaves the quoted state unchanged.
                quoted = !quoted;
            }
            else if (!quoted && c == '(')
            {
                depth++;
            }
            else if (!quoted && c == ')' && --depth < 0)
            {
                return false;
            }
        }
        return depth == 0;
    }

    [GeneratedRegex("^N?'((?:[^']|'')*)'$", RegexOptions.CultureInvariant)]
    private static partial Regex StringLiteral();

    /// <summary>
    /// A numeric literal, deliberately without 0x hex: a hex default on a numeric
    /// column does not type-check and so cannot appear in valid stored DDL, and
    /// treating it as a value would mean trusting the prefix alone.
    /// </summary>
    [GeneratedRegex(@"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberLiteral();
}

/// <summary>
/// Enumerates the rows of one rowset: walks the data pages, resolves each record to
/// its final form, and decodes every column the caller named by catalog identity.
/// Forwarding is handled by indirecting to the stub's target. The reader does not
/// track which rows a runtime consumed; that bookkeeping, and the warnings and
/// metrics it feeds, are query concerns and stay there.
/// </summary>
public sealed class RowsetReader
{
    private readonly PageStore _pages;
    private readonly AllocationMap _map;
    private readonly LobReader _lobs;
    private readonly SysRowset _rowset;
    private readonly List<SysAllocUnit> _units;
    /// <summary>
    /// -1 means no output slot holds the rendered column set.
    /// </summary>
    private readonly int _columnSetOutput = -1;
    private readonly List<ColumnLayout> _layout;
    private readonly List<ColumnLayout> _sparse;
    private readonly HashSet<int> _sparseIds;
    private readonly int _outputColumns;
    private readonly bool _compressed;
    /// <summary>
    /// Ghost data records, deleted rows the page still holds until ghost cleanup removes them,
    /// are read as rows too.
    /// </summary>
    private readonly bool _allowDeleted;
    /// <summary>
    /// The scratch buffer is shared by compressed page and record parsing and may be replaced
    /// through ref. One reader must therefore not be enumerated concurrently.
    /// </summary>
    private int[] _scratch = new int[64];

    /// <summary>Rows dropped because a page they need is missing.</summary>
    public int SkippedRows { get; private set; }

    public RowsetReader(
        DatabaseCatalog catalog,
        SysRowset rowset,
        List<SysRsCol> rowsetColumns,
        List<SysAllocUnit> units,
        IReadOnlyList<int> outputColumns,
        CancellationToken cancellation = default,
        bool withDefinitions = true,
        bool allowDeleted = false)
    {
        _pages = catalog.Pages;
        _map = catalog.Map;
        _lobs = new LobReader(_pages, cancellation);
        _rowset = rowset;
        _units = units;
        _outputColumns = outputColumns.Count;
        _compressed = rowset.CompressionLevel != 0;
        _allowDeleted = allowDeleted;
        _layout = [];
        _sparse = [];
        // Dropped columns and the uniqueifier are never mapped to an output, even when requested.
        var rsById = rowsetColumns.Where(c => !c.IsDropped && !c.IsUniqueifier)
            .ToDictionary(c => c.ColumnId);
        // Definitions are consulted only for column-set decoding and sparse settlement;
        // a tail scan needs neither, and indexing every column of every queried table
        // would cost more than the scan it serves.
        var columns = withDefinitions
            ? catalog.Columns.Where(c => c.ObjectId == rowset.ObjectId).ToDictionary(c => c.ColumnId)
            : new Dictionary<int, SysColPar>();
        _sparseIds = rowsetColumns.Where(c => c.IsSparse).Select(c => c.ColumnId).ToHashSet();
        for (var i = 0; i < outputColumns.Count; i++)
        {
            columns.TryGetValue(outputColumns[i], out var definition);
            // A column carrying this status bit gets no layout of its own. Its output slot
            // receives the rendered column set instead.
            if (definition is not null && (definition.Status & 0x2000000) != 0)
            {
                _columnSetOutput = i;
                continue;
            }
            // A requested column with no live rowset column gets no layout, so its output stays
            // null.
            if (rsById.TryGetValue(outputColumns[i], out var column))
            {
                _layout.Add(LayoutOf(i, column, definition, catalog));
            }
        }
        if (_columnSetOutput >= 0 || _layout.Any(l => l.Column.IsSparse))
        {
            // Sparse decoding needs the name of every sparse column, queried or not,
            // and only the queried ones surface in their own right.
            foreach (var column in rowsetColumns.Where(c => c.IsSparse && !c.IsDropped)
                .OrderBy(c => c.ColumnId))
            {
                // Reusing the queried layout keeps its output index. Unqueried sparse columns get
                // -1, which means the value feeds only the column set.
                var queried = _layout.FirstOrDefault(l => l.Column == column);
                _sparse.Add(queried ?? LayoutOf(-1, column,
                    columns.GetValueOrDefault(column.ColumnId), catalog));
            }
        }
    }

    private static ColumnLayout LayoutOf(int output, SysRsCol c, SysColPar? d,
        DatabaseCatalog catalog)
    {
        // The default is only resolved for NOT NULL columns that have a default object. Every
        // other column missing from an old row reads as null.
        object? missing = null;
        if (d is
            {
                IsNotNull: true, DefaultObjectId: not 0
            })
        {
            missing = MissingColumnDefault.FromDefinition(
                catalog.ModuleTexts.GetValueOrDefault(d.DefaultObjectId),
                c.XType, c.TiScale);
        }
        return new ColumnLayout(output, c, d, c.XType,
            ValueDecoder.FixedLength(c.XType, c.TiLength, c.TiPrecision, c.TiScale),
            ValueDecoder.IsTextType(c.XType), missing);
    }

    public IEnumerable<object?[]> Rows()
    {
        // One page buffer is reused for every page, so decoded values must not keep references
        // into it.
        var page = new byte[PageHeader.PageSize];
        foreach (var entry in LeafPages())
        {
            // An unreadable leaf page is skipped whole and is not counted in SkippedRows.
            if (!_pages.TryRead(entry.Id, page))
            {
                continue;
            }
            var header = PageHeader.Read(page);
            var ci = _compressed ? CompressionInfo.Read(page, ref _scratch) : null;
            for (var slot = 0; slot < header.SlotCount; slot++)
            {
                var bytes = Record.At(page, slot);
                if (bytes.IsEmpty)
                {
                    continue;
                }
                object?[]? row;
                try
                {
                    row = _compressed
                        ? DecodeSlot(bytes, ci)
                        : DecodeSlot(bytes);
                }
                catch (MissingPageException)
                {
                    SkippedRows++;
                    continue;
                }
                catch (Exception e) when (e is not OperationCanceledException and not EncryptedBackupException
                    and not NotSupportedException && e is not InvalidDataException)
                {
                    // Names the unreadable record rather than surfacing a bare decoder
                    // message with no location; EncryptedBackupException outranks this
                    // so an encrypted image's message survives, and NotSupportedException
                    // outranks this so its own message is kept rather than being renamed
                    // corruption at the row boundary.
                    throw new InvalidDataException(
                        $"The backup is damaged: row {slot} on page {entry.Id} cannot " +
                        $"be read ({e.Message}).", e);
                }
                // Null covers non-primary records and stubs whose target is gone or not a
                // forwarded record.
                if (row is not null)
                {
                    yield return row;
                }
            }
        }
    }

    internal object?[]? DecodeSlot(ReadOnlySpan<byte> bytes)
    {
        var record = new Record(bytes);
        // Forwarded records fall to null here. They decode only through their stub, so each row is
        // yielded once.
        return record.Type switch
        {
            RecordType.Primary => Decode(record),
            RecordType.GhostData when _allowDeleted => Decode(record),
            RecordType.ForwardingStub => ReadForwarded(record.ForwardingTarget()),
            _ => null,
        };
    }

    internal object?[]? DecodeSlot(ReadOnlySpan<byte> bytes, CompressionInfo? ci)
    {
        var record = new CompressedRecord(bytes, ref _scratch);
        return record.Type switch
        {
            CompressedRecordType.Primary => Decode(record, ci),
            CompressedRecordType.GhostData when _allowDeleted => Decode(record, ci),
            CompressedRecordType.ForwardingStub => ReadForwarded(record.ForwardingTarget()),
            _ => null,
        };
    }

    /// <summary>
    /// A stub's target is another slot that may itself be deleted or a stub again;
    /// only a live forwarded slot decodes.
    /// </summary>
    private object?[]? ReadForwarded((PageId Page, int Slot) target)
    {
        // A missing target page drops the row without counting it in SkippedRows.
        var page = _pages.Read(target.Page);
        if (page is null)
        {
            return null;
        }
        var bytes = Record.At(page, target.Slot);
        if (bytes.IsEmpty)
        {
            return null;
        }
        if (_compressed)
        {
            // The target page has its own compression info, so the current page's info cannot be
            // reused.
            var ci = CompressionInfo.Read(page, ref _scratch);
            var record = new CompressedRecord(bytes, ref _scratch);
            // Only one hop is followed. A target that is itself a stub yields no row.
            return record.Type == CompressedRecordType.Forwarded
                ? Decode(record, ci) : null;
        }
        var plain = new Record(bytes);
        return plain.Type == RecordType.Forwarded ? Decode(plain) : null;
    }

    private IEnumerable<AllocationMap.PageEntry> LeafPages() =>
        _units.Where(a => a.Type == AuType.InRow)
            .SelectMany(au => _map.LeafPages(au.Id, _rowset.IndexId != 0));

    /// <summary>
    /// A compressed record's columns sit in CD array order, which is the null bitmap order of an
    /// uncompressed record. On a PAGE compressed page a column with an anchor value stores each
    /// value as the length of the anchor prefix it shares followed by the rest, or as the empty
    /// code when it is the anchor value itself; a symbol stands for a page dictionary entry,
    /// itself stored that way.
    /// </summary>
    private object?[] Decode(CompressedRecord r, CompressionInfo? ci)
    {
        var row = new object?[_outputColumns];
        foreach (var c in _layout)
        {
            var column = c.Column;
            var at = column.LeafNullBit;
            if (r.IsBeyondColumnCount(at))
            {
                row[c.Output] = c.Missing;
                continue;
            }
            var raw = r.Value(at, out var code, out var complex);
            switch (code)
            {
                case CdCode.Null:
                    row[c.Output] = null;
                    continue;
                case CdCode.BitOne:
                    raw = [1];
                    break;
                // A symbol outside the dictionary, or on a page without one, fails as damage.
                case CdCode.Symbol1:
                    raw = ci!.Dictionary[raw[0]];
                    break;
                case CdCode.Symbol2:
                    raw = ci!.Dictionary[ShortInt(raw, out _)];
                    break;
            }
            // Off-row data is stored uncompressed on LOB pages, as for an uncompressed row.
            if (complex)
            {
                row[c.Output] = ValueDecoder.Decode(c.XType, _lobs.Read(raw, c.IsTextType),
                    column.TiPrecision, column.TiScale, column.CollationId);
                continue;
            }
            if (code is not CdCode.BitOne && ci?.Anchor(at) is { } anchor)
            {
                raw = code == CdCode.Empty ? anchor : [.. anchor.AsSpan(0, ShortInt(raw, out var skip)), .. raw[skip..]];
            }
            row[c.Output] = CompressedValueDecoder.Decode(c.XType, raw, column.TiLength,
                column.TiPrecision, column.TiScale, column.CollationId);
        }
        return row;
    }

    /// <summary>
    /// Anchor prefix lengths and two-byte symbols take one byte, or two big-endian bytes with the
    /// top bit of the first set, as the record's column count does.
    /// </summary>
    private static int ShortInt(ReadOnlySpan<byte> value, out int size)
    {
        size = (value[0] & 0x80) != 0 ? 2 : 1;
        return size == 2 ? ((value[0] & 0x7F) << 8) | value[1] : value[0];
    }

    private object?[] Decode(Record r)
    {
        var row = new object?[_outputColumns];
        foreach (var c in _layout)
        {
            // Sparse columns decode from the trailing vector below.
            if (c.Column.IsSparse)
            {
                continue;
            }
            var column = c.Column;
            // This check must come before IsNull. A row older than the column has no null bit for
            // it.
            if (r.IsBeyondColumnCount(column.LeafNullBit))
            {
                // The row predates the column: it was written before a schema change
                // added the column, so the column takes its declared default, or null.
                row[c.Output] = c.Missing;
                continue;
            }
            if (r.IsNull(column.LeafNullBit))
            {
                row[c.Output] = null;
                continue;
            }
            // A positive offset means fixed-length storage. Otherwise the negated offset is the
            // variable column index.
            if (column.LeafOffset > 0)
            {
                var fixedBytes = r.Fixed(column.LeafOffset, c.FixedLength);
                // An empty fixed slice is read as null rather than decoded.
                if (fixedBytes.IsEmpty)
                {
                    row[c.Output] = null;
                    continue;
                }
                // Bit columns share a byte, so each one reads its own bit position.
                row[c.Output] = c.XType == TypeId.Bit
                    ? (fixedBytes[0] & (1 << column.LeafBitPosition)) != 0
                    : ValueDecoder.Decode(c.XType, fixedBytes,
                        column.TiPrecision, column.TiScale, column.CollationId);
            }
            else
            {
                var raw = r.Variable(-column.LeafOffset, out var off);
                // Off-row data means the in-row bytes are a pointer, and the value is fetched from
                // LOB pages.
                if (off)
                {
                    raw = _lobs.Read(raw, c.IsTextType);
                }
                row[c.Output] = ValueDecoder.Decode(c.XType, raw,
                    column.TiPrecision, column.TiScale, column.CollationId);
            }
        }
        if (_sparse.Count > 0)
        {
            DecodeSparse(r, row);
        }
        return row;
    }

    private void DecodeSparse(Record r, object?[] row)
    {
        // The sparse vector is the last variable slot; a forwarded record carries one
        // more slot after it, so there the scan also looks one slot back.
        var end = r.Type == RecordType.Forwarded ? 1 : 0;
        ReadOnlySpan<byte> vector = default;
        var entries = new Dictionary<int, SparseVector.Entry>();
        // A plain record scans only the last variable slot. A forwarded one also scans the slot
        // before it. Slot 1 is always the lower bound.
        for (var slot = r.VariableCount; slot >= Math.Max(1, r.VariableCount - end); slot--)
        {
            var candidate = r.Variable(slot, out var found);
            if (found && SparseVector.Looks(candidate))
            {
                var parsed = SparseVector.Parse(candidate);
                // A vector is accepted only when every key is a known sparse column. Otherwise
                // entries stay empty and every sparse value is null.
                if (parsed.Keys.All(_sparseIds.Contains))
                {
                    vector = candidate;
                    entries = parsed;
                    break;
                }
            }
        }
        // Values are gathered for the column set only when a column set is output.
        var settled = _columnSetOutput >= 0
            ? new List<ColumnSetXml.SparseValue>(_sparse.Count) : null;
        foreach (var column in _sparse)
        {
            object? value = null;
            if (entries.TryGetValue(column.Column.ColumnId, out var e))
            {
                var bytes = vector.Slice(e.Start, e.End - e.Start);
                if (e.Complex)
                {
                    bytes = _lobs.Read(bytes, column.IsTextType);
                }
                value = ValueDecoder.Decode(column.XType, bytes,
                    column.Column.TiPrecision, column.Column.TiScale, column.Column.CollationId);
            }
            // Columns with output -1 exist only for the column set and are not written to the row.
            if (column.Output >= 0)
            {
                row[column.Output] = value;
            }
            // A column without a catalog definition is named by its id, for example c12.
            settled?.Add(new ColumnSetXml.SparseValue(
                column.Definition?.Name ?? $"c{column.Column.ColumnId}",
                column.XType, column.Column.TiScale, value));
        }
        if (settled is not null)
        {
            row[_columnSetOutput] = ColumnSetXml.Render(settled);
        }
    }

    private static string Hex(ReadOnlySpan<byte> b) =>
        Convert.ToHexString(b[..Math.Min(b.Length, 48)]) + (b.Length > 48 ? "..." : "");

    private sealed record ColumnLayout(
        int Output, SysRsCol Column, SysColPar? Definition, byte XType, int FixedLength,
        bool IsTextType, object? Missing);
}
