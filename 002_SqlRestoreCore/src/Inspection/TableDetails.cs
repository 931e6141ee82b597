using System.Buffers.Binary;
using System.Text;

using SqlRestore.Core.Catalog;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Inspection;

/// <summary>
/// Completes the table picture from other catalog rows: what each column
/// <i>actually</i> is (sparse, a column set, and for a computed column whether
/// it is persisted and its formula), and which indexes are clustered, a primary
/// key or a unique constraint, with their key columns in order and whether each
/// sorts descending.
/// </summary>
public static class TableDetails
{
    /// <summary>sysschobjs.id of sys.sysiscols.</summary>
    private const int SysIsCols = 55;
    /// <summary>sysschobjs.id of sys.sysobjvalues — the computed-column formulas.</summary>
    private const int SysObjValues = SystemTables.SysObjValues;

    /// <summary>
    /// Fills in the column flags and computed formulas, and replaces each table's
    /// indexes with those read from the catalog.
    /// </summary>
    /// <remarks>
    /// Nothing is invented: when the index columns or the formulas cannot be
    /// read, both are left empty and only what the other catalog rows tell is
    /// filled in.
    /// </remarks>
    public static List<TableInfo> Add(DatabaseCatalog catalog,
        IReadOnlyList<TableInfo> tables)
    {
        Dictionary<(int, int), string> computed;
        List<IndexColumnRow> indexColumns;
        // Both reads share one try block. If either one throws, both results are discarded, so the
        // index keys are dropped even when only the formulas failed.
        try
        {
            indexColumns = ReadIndexColumns(catalog);
            computed = ReadComputedDefinitions(catalog);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Nothing invented — without these rows no formula and no index key is listed.
            indexColumns = [];
            computed = [];
        }
        // A KeyOrdinal of 0 marks a column that is not part of the key, so it is filtered out. The
        // rest are sorted so that key position 1 comes first.
        Dictionary<(int, int), List<IndexColumnRow>> indexKeys = indexColumns
            .Where(c => c.KeyOrdinal > 0)
            .GroupBy(c => (c.ObjectId, c.IndexId))
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.KeyOrdinal).ToList());
        Dictionary<int, List<SysIdxStat>> indexesByObject =
            catalog.Indexes.GroupBy(i => i.ObjectId).ToDictionary(
                g => g.Key, g => g.ToList());
        // the column definitions (lengths, precision — and the status flags that
        // identify a sparse column or a column set), keyed by object and then by
        // column: every column of every table is reached by ObjectId and ColumnId
        // below, so a dictionary keeps that lookup off a per-column scan of
        // sys.syscolpars. "First" keeps the first definition a (object, column)
        // pair has.
        Dictionary<int, Dictionary<int, SysColPar>> definitionsByObject =
            catalog.Columns.GroupBy(c => c.ObjectId).ToDictionary(
                g => g.Key,
                g => g.GroupBy(c => c.ColumnId).ToDictionary(
                    c => c.Key, c => c.First()));
        // Which columns each table's storage actually holds, per storage rowset
        // (heap/clustered index; index 0/1 only): the tables are walked below
        // per object — one object per table — and the rowsets they live in are
        // few, while the rowset columns are many, so the chain lookup stays off
        // a scan of them all too.
        Dictionary<int, List<long>> rowsetsByObject = catalog.Rowsets
            .Where(r => r.OwnerType == 1 && r.IndexId <= 1)
            .GroupBy(r => r.ObjectId)
            .ToDictionary(g => g.Key, g => g.Select(r => r.RowsetId).ToList());
        Dictionary<long, List<SysRsCol>> rowsetColumns =
            catalog.RowsetColumns.GroupBy(c => c.RowsetId).ToDictionary(
                g => g.Key, g => g.ToList());
        var result = new List<TableInfo>(tables.Count);

        foreach (TableInfo table in tables)
        {
            var definitions = definitionsByObject.GetValueOrDefault(table.ObjectId)
                ?? [];
            // A computed column counts as persisted only when its id appears, not dropped, among
            // the rowset columns of the heap or clustered index. An unpersisted computed column
            // has no stored slot there.
            HashSet<int> storedIds = (rowsetsByObject.GetValueOrDefault(table.ObjectId) ?? [])
                .SelectMany(r => rowsetColumns.GetValueOrDefault(r) ?? [])
                .Where(c => !c.IsDropped)
                .Select(c => c.ColumnId)
                .ToHashSet();
            var columns = table.Columns.Select(c =>
            {
                // A column with no sys.syscolpars definition gets status 0, which reads as neither
                // sparse nor a column set.
                int status = definitions.GetValueOrDefault(c.ColumnId)?.Status ?? 0;
                return c with
                {
                    IsSparse = (status & 0x1000000) != 0,
                    IsColumnSet = (status & 0x2000000) != 0,
                    IsPersisted = c.IsComputed && storedIds.Contains(c.ColumnId),
                    ComputedDefinition = c.IsComputed
                        ? computed.GetValueOrDefault((table.ObjectId, c.ColumnId))
                        : null,
                };
            }).ToList();

            // Indexes, in index id order — an index row whose key columns could
            // not be listed stays out rather than listing a different set.
            var indexes = new List<IndexInfo>();
            foreach (SysIdxStat i in (indexesByObject.GetValueOrDefault(table.ObjectId) ?? [])
                .OrderBy(x => x.IndexId))
            {
                // 1 clustered, 2 nonclustered; anything else is skipped
                if ((i.Status & 0x1) == 0
                    || i.Type is not (1 or 2)
                    || i.Name is not { } indexName)
                {
                    continue;
                }
                bool isPrimaryKey = (i.Status & 0x20) != 0;
                bool isUniqueConstraint = (i.Status & 0x40) != 0;
                bool isClustered = i.Type == 1;
                // A nonclustered index that is neither a primary key nor a unique constraint is
                // not reported.
                if (!isPrimaryKey && !isUniqueConstraint && !isClustered)
                {
                    continue;
                }

                // If no key rows exist for this index, for example because sys.sysiscols could not
                // be read, the index is omitted.
                if (indexKeys.TryGetValue((table.ObjectId, i.IndexId), out List<IndexColumnRow>? keys))
                {
                    var cols = keys.Select(k =>
                    {
                        ColumnInfo? col = columns.FirstOrDefault(c => c.ColumnId == k.ColumnId);
                        return col is null ? null : new IndexKeyColumn(
                            col.ColumnId, col.Name, k.IsDescending);
                    }).ToList();
                    // It is all or nothing. If one key column id is missing from the table's
                    // columns, the whole index is left out, so a partial key list is never
                    // reported as the index.
                    if (cols.All(k => k is not null))
                    {
                        indexes.Add(new IndexInfo(
                            i.IndexId, indexName, isClustered,
                            (i.Status & 0x8) != 0,
                            isPrimaryKey, isUniqueConstraint, cols!));
                    }
                }
            }

            // The indexes read here replace any indexes the table already carried, even when the
            // list ends up empty.
            result.Add(table with { Columns = columns, Indexes = indexes });
        }

        return result;
    }

    /// <summary>
    /// sys.sysiscols' rows: for each index of each table, its columns with
    /// their key position and status (0x4 for a descending key column).
    /// </summary>
    public static List<IndexColumnRow> ReadIndexColumns(DatabaseCatalog catalog) =>
        Read(catalog, SysIsCols, r =>
            r.FixedEnd < 25 ? null
            : new IndexColumnRow(
                Int32(r, 4),          // the object
                Int32(r, 8),          // the index
                Int32(r, 12),         // the index column
                Int32(r, 16),         // status — 0x4 descending
                Int32(r, 20),         // the column
                r.Fixed(24, 1)[0]));  // key position

    /// <summary>
    /// sys.sysobjvalues, which holds each table's computed-column formula:
    /// unless a row is of kind 2 and carries a second variable part, it has
    /// nothing to report.
    /// </summary>
    public static Dictionary<(int Object, int Column), string> ReadComputedDefinitions(
        DatabaseCatalog catalog)
    {
        var definitions = new Dictionary<(int, int), string>();
        foreach (var (key, formula) in Read<((int, int), string?)>(catalog, SysObjValues, r =>
        {
            // The row is used only when the byte at offset 4 is 2. The object id is at offset 5
            // and the column id at offset 9, so this layout is unaligned and unlike sys.sysiscols.
            if (r.Fixed(4, 1)[0] != 2 || r.VariableCount < 2)
            {
                return default;
            }
            ReadOnlySpan<byte> text = r.Variable(2, out bool isNull);
            return ((Int32(r, 5), Int32(r, 9)),
                isNull ? null : Encoding.Unicode.GetString(text));
        }))
        {
            // Parse<T> with a value tuple cannot return null, so every row, rejected ones
            // included, comes back here. A rejected row arrives as default, a (0, 0) key with a
            // null formula, and this check is what keeps it out.
            if (formula is not null)
            {
                // When two rows carry the same (object, column) pair, the later one read replaces
                // the earlier.
                definitions[key] = formula;
            }
        }
        return definitions;
    }

    private delegate T? Parse<T>(Record record);

    /// <summary>Every primary record of a catalog table's heap or clustered index.</summary>
    private static List<T> Read<T>(DatabaseCatalog catalog, int objectId, Parse<T> parse)
    {
        var result = new List<T>();
        // The buffer holds one 8192-byte page and is reused for every page read.
        Span<byte> page = stackalloc byte[PageHeader.PageSize];
        // A catalog table's rows live in either its heap (index 0) or its clustered index (1), so
        // both allocation units are walked and whichever holds pages contributes.
        foreach (int index in new[] { 0, 1 })
        {
            long unit = AllocationMap.AllocationUnitId(objectId, index);
            foreach (AllocationMap.PageEntry entry in catalog.Map.DataPages(unit))
            {
                // A page that cannot be read is skipped, and its rows are simply absent from the
                // result. No error is raised.
                if (!catalog.Pages.TryRead(entry.Id, page))
                {
                    continue;
                }

                var header = PageHeader.Read(page);
                for (int slot = 0; slot < header.SlotCount; slot++)
                {
                    ReadOnlySpan<byte> row = Record.At(page, slot);
                    if (row.IsEmpty)
                    {
                        continue;
                    }

                    var record = new Record(row);
                    // Only primary records are parsed. Other record types are passed over.
                    if (record.Type != RecordType.Primary)
                    {
                        continue;
                    }

                    if (parse(record) is { } value)
                    {
                        result.Add(value);
                    }
                }
            }
        }
        return result;
    }

    private static int Int32(Record r, int at) => BinaryPrimitives.ReadInt32LittleEndian(r.Fixed(at, 4));

    public sealed record IndexColumnRow(int ObjectId, int IndexId, int IndexColumnId,
        int Status, int ColumnId, byte KeyOrdinal)
    {
        /// <summary>sys.sysiscols.status 0x4 — the key column sorts descending.</summary>
        public bool IsDescending => (Status & 0x4) != 0;
    }
}
