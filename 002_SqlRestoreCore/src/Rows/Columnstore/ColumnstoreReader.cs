/*
 * Rebuilds table rows from a clustered columnstore rowset, one row group at a time in row group id
 * order. Rows first gathers deleted row numbers from the delete bitmap rowsets. It then sends open
 * and closed groups to RowsetReader through their delta store, and decodes compressed groups
 * itself. For a compressed group, CompressedRows loads each segment blob once, checks its row
 * count against the group, and takes dictionaries from a cache shared across groups; Value then
 * turns one segment entry into a typed value according to the segment's encoding. The layout built
 * at construction decides which output slot each column fills.
 */
namespace SqlRestore.Core.Rows.Columnstore;

using System.Buffers.Binary;
using SqlRestore.Core.Catalog;
using SqlRestore.Core.Crypto;
using SqlRestore.Core.Pages;

/// <summary>
/// Reads the rows of a clustered columnstore rowset out of its row groups: the
/// compressed ones, decoded through their segments and dictionaries, and the delta
/// stores, which are read as ordinary row store data. Row groups in other states are
/// skipped.
/// </summary>
internal sealed class ColumnstoreReader(
    DatabaseCatalog catalog,
    SysRowset rowset,
    List<SysRsCol> rowsetColumns,
    IReadOnlyList<int> outputColumns,
    CancellationToken cancellation)
{
    /// <summary>
    /// One LOB reader is shared by segment blobs, dictionary blobs and off-row dictionary values.
    /// </summary>
    private readonly LobReader _lobs = new(catalog.Pages, cancellation);

    /// <summary>
    /// Segment metadata for this rowset. CompressedRows looks it up by row group id, so SegmentId
    /// is matched against RowGroupId. This Dictionary constructor throws if two segments share a
    /// key.
    /// </summary>
    private readonly Dictionary<(int SegmentId, int ColumnId), SysCsColSegment> _segments = new(catalog.CsColSegments
        .Where(s => s.HobtId == rowset.RowsetId)
        .Select(s => new KeyValuePair<(int, int), SysCsColSegment>((s.SegmentId, s.ColumnId), s)));

    /// <summary>
    /// Dictionary metadata for this rowset, keyed by hobt column id and dictionary id; duplicate
    /// keys throw here as well.
    /// </summary>
    private readonly Dictionary<(int ColumnId, int DictionaryId), SysCsDictionary> _dictionaryMeta = new(catalog.CsDictionaries
        .Where(d => d.HobtId == rowset.RowsetId)
        .Select(d => new KeyValuePair<(int, int), SysCsDictionary>((d.ColumnId, d.DictionaryId), d)));

    private readonly List<ColumnLayout> _layout = BuildLayout(catalog, rowset, rowsetColumns, outputColumns);
    /// <summary>
    /// Decoded dictionaries, filled lazily by Dictionary and kept for the life of the reader, so
    /// row groups that share a dictionary decode it only once.
    /// </summary>
    private readonly Dictionary<(int ColumnId, int DictionaryId), ColumnstoreDictionary> _dictionaries = [];

    /// <summary>
    /// Maps each output column that the rowset still holds to its segment column, with
    /// the stored default that stands in where a row group has no segment for it.
    /// </summary>
    private static List<ColumnLayout> BuildLayout(
        DatabaseCatalog catalog, SysRowset rowset, List<SysRsCol> rowsetColumns, IReadOnlyList<int> outputColumns)
    {
        var layout = new List<ColumnLayout>();
        // Dropped columns are left out, so an output column that names one gets no layout entry
        // and stays null in compressed rows. ToDictionary throws on duplicate column ids.
        var columns = rowsetColumns.Where(c => !c.IsDropped).ToDictionary(c => c.ColumnId);
        var parameters = catalog.Columns.Where(c => c.ObjectId == rowset.ObjectId).ToDictionary(c => c.ColumnId);

        for (var output = 0; output < outputColumns.Count; output++)
        {
            // An output column id that the rowset does not hold is skipped, and its slot in every
            // compressed row stays null.
            if (!columns.TryGetValue(outputColumns[output], out var column))
                continue;

            object? missing = null;
            // Only a NOT NULL column with a default object gets a non-null value for row groups
            // that lack its segment; every other column gets NULL there.
            if (parameters.TryGetValue(column.ColumnId, out var parameter) && parameter.IsNotNull && parameter.DefaultObjectId != 0)
                missing = MissingColumnDefault.FromDefinition(
                    catalog.ModuleTexts.GetValueOrDefault(parameter.DefaultObjectId), column.XType, column.TiScale);

            // IsInteger is worked out once per column here rather than once per row in Value.
            layout.Add(new ColumnLayout(output, column, column.HobtColumnId, ColumnstoreValues.IsInteger(column), missing));
        }

        return layout;
    }

    public IEnumerable<object[]> Rows()
    {
        // Rows is an iterator, so this runs on the first MoveNext and reads every delete bitmap in
        // full before any row is produced.
        var deleted = DeletedRows();

        foreach (var group in catalog.CsRowGroups.Where(g => g.HobtId == rowset.RowsetId).OrderBy(g => g.RowGroupId))
        {
            cancellation.ThrowIfCancellationRequested();

            // Only the low three status bits choose the handling; for example, status 0x0B masks
            // to 3 and is read as compressed. Groups whose state is 0 or 4 to 7 yield no rows.
            switch (group.Status & 0x7)
            {
                case 1:
                case 2: // open and closed row groups keep their rows in a delta store
                    foreach (var row in DeltaStoreRows(group))
                        yield return row;
                    break;
                case 3: // compressed
                    // A group with no deleted rows receives a null set, which CompressedRows
                    // treats as nothing deleted.
                    foreach (var row in CompressedRows(group, deleted.GetValueOrDefault(group.RowGroupId)))
                        yield return row;
                    break;
            }
        }
    }

    /// <summary>
    /// A delta store is an ordinary B-tree, read by the rowset reader.
    /// </summary>
    private IEnumerable<object[]> DeltaStoreRows(SysCsRowGroup group)
    {
        var store = catalog.Rowsets.FirstOrDefault(r => r.RowsetId == group.DeltaStoreHobtId)
            ?? throw new InvalidDataException(
                $"The delta store of row group {group.RowGroupId} is missing from the backup.");

        var columns = catalog.RowsetColumns.Where(c => c.RowsetId == store.RowsetId).OrderBy(c => c.ColumnId).ToList();
        var units = catalog.AllocationUnits.Where(a => a.OwnerId == store.RowsetId).ToList();

        // The same output column ids are passed, so delta store rows fill the same slots as
        // compressed rows.
        return new RowsetReader(catalog, store, columns, units, outputColumns, cancellation, allowDeleted: true).Rows();
    }

    /// <summary>
    /// Marked-deleted row numbers per row group, from the delete bitmap rowsets.
    /// </summary>
    private Dictionary<int, HashSet<int>> DeletedRows()
    {
        var result = new Dictionary<int, HashSet<int>>();

        // Delete bitmaps are the rowsets with owner type 2 on the same object, index and
        // partition; when several match, their row numbers merge into one map.
        foreach (var bitmap in catalog.Rowsets.Where(r =>
            r.OwnerType == 2 && r.ObjectId == rowset.ObjectId &&
            r.IndexId == rowset.IndexId && r.PartitionNumber == rowset.PartitionNumber))
        {
            var columns = catalog.RowsetColumns.Where(c => c.RowsetId == bitmap.RowsetId).OrderBy(c => c.ColumnId).ToList();
            var units = catalog.AllocationUnits.Where(a => a.OwnerId == bitmap.RowsetId).ToList();
            // Columns 1 and 2 are read as row group id and row number.
            var reader = new RowsetReader(catalog, bitmap, columns, units, [1, 2], cancellation, allowDeleted: false);

            foreach (var row in reader.Rows())
            {
                // A row such as (5, 17) marks row 17 of row group 5. Rows whose two values are not
                // both int are ignored.
                if (row[0] is int d && row[1] is int r)
                {
                    if (!result.TryGetValue(d, out var set))
                        result[d] = set = [];
                    set.Add(r);
                }
            }
        }

        return result;
    }

    private IEnumerable<object[]> CompressedRows(SysCsRowGroup group, HashSet<int>? deleted)
    {
        // Columns without a segment in this row group take their stored default, or NULL.
        var segments = new ColumnSegment?[_layout.Count];
        var dictionaries = new (ColumnstoreDictionary? Primary, ColumnstoreDictionary? Secondary)[_layout.Count];

        for (var c = 0; c < _layout.Count; c++)
        {
            var layout = _layout[c];
            // With no segment for this column in this group, segments[c] stays null and every row
            // takes the layout's Missing value.
            if (!_segments.TryGetValue((group.RowGroupId, layout.SegmentColumnId), out var meta))
                continue;

            cancellation.ThrowIfCancellationRequested();
            segments[c] = new ColumnSegment(meta, _lobs.Read(meta.DataPointer, true));

            // Ids are indexed by row from 0 to group.RowCount - 1, so a segment with a different
            // count cannot be read row by row.
            if (meta.RowCount != group.RowCount)
                throw new InvalidDataException(
                    $"The segment of column {layout.Column.ColumnId} in row group {group.RowGroupId} has " +
                    $"{meta.RowCount} rows instead of {group.RowCount}.");

            // A negative dictionary id yields a null entry, so a segment may have no dictionary,
            // one, or two.
            dictionaries[c] = (Dictionary(layout.SegmentColumnId, meta.PrimaryDictionaryId), Dictionary(layout.SegmentColumnId, meta.SecondaryDictionaryId));
        }

        for (var row = 0; row < group.RowCount; row++)
        {
            // Deleted row numbers are zero-based positions within the row group, the same index
            // used for the segment ids.
            if (deleted is not null && deleted.Contains(row))
                continue;
            // Cancellation is checked once every 1024 rows, at rows 0, 1024, 2048 and so on.
            if ((row & 0x3FF) == 0)
                cancellation.ThrowIfCancellationRequested();

            // Slots of output columns without a layout entry stay null.
            var result = new object[outputColumns.Count];
            for (var c = 0; c < _layout.Count; c++)
            {
                var layout = _layout[c];
                var segment = segments[c];

                if (segment is null)
                {
                    result[layout.Output] = layout.Missing;
                    continue;
                }

                try
                {
                    result[layout.Output] = Value(layout, segment, dictionaries[c], row);
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not NotSupportedException and not InvalidDataException and not EncryptedBackupException)
                {
                    // Any other failure is wrapped with the row, column and group where it
                    // happened. Cancellation and the three listed exception types pass through
                    // unchanged.
                    throw new InvalidDataException(
                        $"The backup is damaged: row {row} of column {layout.Column.ColumnId} in row group " +
                        $"{group.RowGroupId} cannot be read ({ex.Message}).", ex);
                }
            }
            // Each row gets a new array, so a caller may keep it after asking for the next row.
            yield return result;
        }
    }

    private ColumnstoreDictionary? Dictionary(int segmentColumn, int dictionaryId)
    {
        if (dictionaryId < 0)
            return null;

        if (_dictionaries.TryGetValue((segmentColumn, dictionaryId), out var cached))
            return cached;

        if (!_dictionaryMeta.TryGetValue((segmentColumn, dictionaryId), out var meta))
            throw new InvalidDataException(
                $"Columnstore dictionary {dictionaryId} of column {segmentColumn} is missing from the backup.");

        // Only a dictionary that was built successfully is cached; missing metadata throws on
        // every request.
        return _dictionaries[(segmentColumn, dictionaryId)] = new ColumnstoreDictionary(meta, _lobs.Read(meta.DataPointer, true));
    }

    /// <summary>
    /// The value an off-row dictionary entry points to, unwrapped from its descriptor.
    /// </summary>
    private static byte[] OffRowValue(byte[] descriptor) =>
        ColumnstoreBlob.Unwrap(descriptor, -1, "off-row value");

    /// <summary>
    /// One value of a segment row. String segments carry the value bytes themselves;
    /// all other encodings carry ids, and the segment null marker is NULL. Value
    /// encoding scales the id by the magnitude; dictionary encodings map ids to
    /// dictionary entries.
    /// </summary>
    private object? Value(ColumnLayout l, ColumnSegment seg,
        (ColumnstoreDictionary? Primary, ColumnstoreDictionary? Secondary) dicts, int row)
    {
        var col = l.Column;
        var meta = seg.Meta;

        // Encoding 5 stores the value bytes of each row directly, and nulls are recorded by the
        // segment's own null marker rather than by an id.
        if (meta.EncodingType == 5)
            return seg.IsNullString(row)
                ? null
                : ValueDecoder.Decode(col.XType, seg.StringAt(row), col.TiPrecision, col.TiScale, col.CollationId);

        var id = seg.Ids[row];
        var hasNull = (meta.Status & 1) != 0;

        // For encoding 4, a null datetimeoffset is recognised by the raw id equalling seg.IdBase.
        // The comparison is made before BaseId is added.
        if (meta.EncodingType == 4 && hasNull && col.XType == TypeId.DateTimeOffset && id == seg.IdBase)
            return null; // NULL datetimeoffset values

        // Encoding 4 offsets every id by BaseId before the null test and decoding; for example,
        // raw 10 with BaseId 1000 becomes 1010.
        if (meta.EncodingType == 4)
            id += meta.BaseId;

        // Null is the id equal to the segment's NullValue, and it counts only when status bit 0 is
        // set.
        if (hasNull && id == meta.NullValue)
            return null;

        switch (meta.EncodingType)
        {
            case 1:
                if (!l.IsInteger)
                    throw new NotSupportedException(
                        $"Columnstore value encoding on a column of type {col.XType} is not supported.");
                if (col.XType is TypeId.Real or TypeId.Float) // real, float: ids hold the scaled double
                    return ColumnstoreValues.FromScaledFloat(col, id + meta.BaseId, meta.Magnitude);
                // Example: id 7 with BaseId 100 and Magnitude 10 gives (7 + 100) * 10 = 1070,
                // which is then converted to the column's type.
                return ColumnstoreValues.FromInteger(col, (long)((id + meta.BaseId) * meta.Magnitude));

            case 2:
                // The primary dictionary wins when it holds the id; otherwise the secondary is
                // used.
                var dict = dicts.Primary?.Contains(id) == true ? dicts.Primary : dicts.Secondary;
                if (dict is null || !(dicts.Primary?.Contains(id) == true || dicts.Secondary?.Contains(id) == true))
                    throw new InvalidDataException($"Columnstore id {id} of column {col.ColumnId} is in no dictionary.");
                // A numeric dictionary is valid only for a column whose columnstore form is an
                // integer.
                if (!dict.IsNumeric || !l.IsInteger)
                    throw new InvalidDataException(
                        $"Columnstore column {col.ColumnId} has a numeric dictionary for a non-numeric value.");
                return ColumnstoreValues.FromInteger(col, dict.Integer(id));

            case 3:
                // String ids are looked up in the primary dictionary first, then in the secondary.
                var entry = dicts.Primary?.Contains(id) == true ? dicts.Primary
                    : dicts.Secondary?.Contains(id) == true ? dicts.Secondary
                    : null;
                if (entry is null)
                {
                    // An id below every dictionary entry is an empty value; other unknown
                    // ids are corruption.
                    var firstId = (dicts.Primary ?? dicts.Secondary)?.FirstId;
                    // Example: with FirstId 5, id 3 decodes as an empty value, while an id of 9
                    // that neither dictionary holds throws.
                    if (firstId is not null && id < firstId)
                        return ValueDecoder.Decode(col.XType, [], col.TiPrecision, col.TiScale, col.CollationId);
                    throw new InvalidDataException($"Columnstore id {id} of column {col.ColumnId} is in no dictionary.");
                }
                if (entry.IsNumeric)
                    throw new InvalidDataException(
                        $"Columnstore column {col.ColumnId} has a numeric dictionary for a string value.");
                var bytes = entry.Bytes(id, out var off);
                // An off-row entry returns a descriptor instead of bytes. The record at its root
                // and slot is read through the LOB reader and then unwrapped into the value bytes.
                if (off is { } descriptor)
                    bytes = OffRowValue(_lobs.ReadRecord(descriptor.Root, descriptor.Slot));
                return ValueDecoder.Decode(col.XType, bytes, col.TiPrecision, col.TiScale, col.CollationId);

            case 4:
                if (!l.IsInteger)
                    throw new NotSupportedException(
                        $"Columnstore 64-bit values on a column of type {col.XType} are not supported.");
                // By this point the id already includes BaseId, added above.
                return ColumnstoreValues.FromInteger(col, id);

            default:
                // Unknown encodings throw NotSupportedException, which the catch in CompressedRows
                // lets through without wrapping.
                throw new NotSupportedException($"Columnstore encoding {meta.EncodingType} is not supported.");
        }
    }

    /// <param name="SegmentColumnId">The column's hobt column id, which keys its segments.</param>
    private sealed record ColumnLayout(int Output, SysRsCol Column, int SegmentColumnId, bool IsInteger, object? Missing);
}
