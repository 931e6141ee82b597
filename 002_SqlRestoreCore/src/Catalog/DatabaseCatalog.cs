/*
 * Builds an in-memory catalog of one database from the system tables stored in a backup set's
 * pages, and turns it into per-table summaries and per-table rowset lists for row reading. The
 * constructor reads the core system tables once, while module texts and the columnstore tables are
 * read lazily on first access and then cached. UserTables joins objects, columns, indexes, rowsets
 * and allocation units by id, sums page counts, and decides for each table whether its rows can be
 * read or why not. BaseRowsets hands a row reader the rowsets, column layouts and allocation units
 * of a table's heap or clustered index.
 */
using SqlRestore.Core.Backup;
using SqlRestore.Core.Inspection;

namespace SqlRestore.Core.Catalog;

/// <summary>
/// The metadata of a database read from its own system tables inside a backup set.
/// </summary>
public sealed class DatabaseCatalog
{
    /// <summary>
    /// Fallback schema names, used only when a schema id is not among the class 50 rows read into
    /// Schemas.
    /// </summary>
    private static readonly Dictionary<int, string> BuiltInSchemas = new()
    {
        [1] = "dbo",
        [2] = "guest",
        [3] = "INFORMATION_SCHEMA",
        [4] = "sys",
    };

    /// <summary>
    /// Names for type ids, used by ColumnInfoOf when the id has no entry in the Types table read
    /// from the backup.
    /// </summary>
    private static readonly Dictionary<int, string> SystemTypeNames = new()
    {
        [34] = "image", [35] = "text", [36] = "uniqueidentifier", [40] = "date", [41] = "time",
        [42] = "datetime2", [43] = "datetimeoffset", [48] = "tinyint", [52] = "smallint",
        [56] = "int", [58] = "smalldatetime", [59] = "real", [60] = "money", [61] = "datetime",
        [62] = "float", [98] = "sql_variant", [99] = "ntext", [104] = "bit", [106] = "decimal",
        [108] = "numeric", [122] = "smallmoney", [127] = "bigint", [128] = "hierarchyid",
        [129] = "geometry", [130] = "geography", [165] = "varbinary", [167] = "varchar",
        [173] = "binary", [175] = "char", [189] = "timestamp", [231] = "nvarchar", [239] = "nchar",
        [241] = "xml", [256] = "sysname",
    };

    /// <summary>
    /// Backing fields for the lazy properties below; each is filled by its first read and then
    /// reused.
    /// </summary>
    private Dictionary<int, string>? _moduleTexts;
    private List<SysCsRowGroup>? _csRowGroups;
    private List<SysCsColSegment>? _csColSegments;
    private List<SysCsDictionary>? _csDictionaries;

    /// <summary>
    /// The order matters: the allocation units are read with the map before it has been given any
    /// units, and every later system table read runs after SetUnits.
    /// </summary>
    public DatabaseCatalog(BackupSet set)
    {
        Pages = set.Pages;
        Map = new AllocationMap(Pages);
        AllocationUnits = SystemTables.ReadAllocUnits(Pages, Map);
        Map.SetUnits(AllocationUnits);

        Objects = SystemTables.ReadSchObjs(Pages, Map);
        // Only class 50 rows become schema names, keyed by their id.
        Schemas = SystemTables.ReadClsObjs(Pages, Map)
            .Where(c => c.Class == 50)
            .ToDictionary(c => c.Id, c => c.Name);
        Columns = SystemTables.ReadColPars(Pages, Map);
        Types = SystemTables.ReadScalarTypes(Pages, Map).ToDictionary(t => t.Id);
        Indexes = SystemTables.ReadIdxStats(Pages, Map);
        Rowsets = SystemTables.ReadRowsets(Pages, Map);
        RowsetColumns = SystemTables.ReadRsCols(Pages, Map);

        // File group names come from the backup header, not from the database pages.
        FileGroups = set.Header.FileGroups.ToDictionary(g => g.Id, g => g.Name);
    }

    public PageStore Pages { get; }
    public AllocationMap Map { get; }

    public IReadOnlyList<SysSchObj> Objects { get; }
    public IReadOnlyDictionary<int, string> Schemas { get; }
    public IReadOnlyList<SysColPar> Columns { get; }
    public IReadOnlyDictionary<int, SysScalarType> Types { get; }
    public IReadOnlyList<SysIdxStat> Indexes { get; }
    public IReadOnlyList<SysRowset> Rowsets { get; }
    public IReadOnlyList<SysAllocUnit> AllocationUnits { get; }
    public IReadOnlyList<SysRsCol> RowsetColumns { get; }
    public IReadOnlyDictionary<int, string> FileGroups { get; }

    /// <summary>
    /// Proc, function, view and trigger texts of the database, keyed by object id.
    /// </summary>
    public IReadOnlyDictionary<int, string> ModuleTexts =>
        _moduleTexts ??= SystemTables.ReadModuleTexts(Pages, Map);

    /// <summary>
    /// Rowgroups of every columnstore index of the database.
    /// </summary>
    public IReadOnlyList<SysCsRowGroup> CsRowGroups => _csRowGroups ??= SystemTables.ReadCsRowGroups(
        Pages, Map, Rowsets.Where(r => r.OwnerType == 1 && r.ObjectId == SystemTables.SysCsRowGroups)
            .SelectMany(r => AllocationUnits.Where(a => a.OwnerId == r.RowsetId && a.Type == AuType.InRow))
            .Select(a => a.Id));

    /// <summary>
    /// Column segments of every columnstore index of the database.
    /// </summary>
    public IReadOnlyList<SysCsColSegment> CsColSegments => _csColSegments ??= SystemTables.ReadCsColSegments(Pages, Map);

    /// <summary>
    /// Dictionaries of every columnstore index of the database.
    /// </summary>
    public IReadOnlyList<SysCsDictionary> CsDictionaries => _csDictionaries ??= SystemTables.ReadCsDictionaries(Pages, Map);

    /// <summary>
    /// The reason given for a table whose column layout is not in the backup.
    /// </summary>
    public const string MissingLayoutReason = "The column layout of the table is missing from the backup.";

    /// <summary>
    /// Reads the row counters of the columnstore part of a table, as far as supported.
    /// </summary>
    private long ColumnstoreRowCount(List<SysRowset> columnstoreRowsets,
        Dictionary<long, List<SysRsCol>> rsCols, Dictionary<long, List<SysAllocUnit>> unitsByOwner)
    {
        // The count is base rows, plus delta store rows of qualifying row groups, minus rows found
        // in delete bitmaps; for example 1000 base rows, one qualifying delta store of 50 rows and
        // 3 bitmap rows give 1047.
        long rows = 0;
        foreach (var rs in columnstoreRowsets)
        {
            rows += rs.Rows; // the base data
            // Only row groups of this rowset whose low three status bits equal 1 or 2 add their
            // delta store rows.
            foreach (var group in CsRowGroups.Where(g => g.HobtId == rs.RowsetId
                && (g.Status & 7) is 1 or 2))
            {
                // A delta store rowset that is not in Rowsets adds nothing instead of failing.
                rows += Rowsets.FirstOrDefault(r => r.RowsetId == group.DeltaStoreHobtId)?.Rows ?? 0;
            }
            // rows of the delete bitmaps
            foreach (var bitmap in Rowsets.Where(r => r.OwnerType == 2 && r.ObjectId == rs.ObjectId
                && r.IndexId == rs.IndexId && r.PartitionNumber == rs.PartitionNumber))
            {
                // Matching rowsets of owner type 2, with the same object, index and partition, are
                // read with columns 1 and 2 only, and each row read lowers the total by one.
                var reader = new Rows.RowsetReader(this, bitmap,
                    rsCols.GetValueOrDefault(bitmap.RowsetId) ?? [],
                    unitsByOwner.GetValueOrDefault(bitmap.RowsetId) ?? [],
                    [1, 2]);
                rows -= reader.Rows().Count();
            }
        }
        return rows;
    }

    /// <summary>
    /// The metadata of every user table, as far as it can be read.
    /// </summary>
    public List<TableInfo> UserTables()
    {
        // The lookups are built once here so that the per-table loop does not rescan the full
        // system table lists for every table.
        var columnsByObject = Columns.GroupBy(c => c.ObjectId)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.ColumnId).ToList());
        var indexesByObject = Indexes.GroupBy(i => i.ObjectId).ToDictionary(g => g.Key, g => g.ToList());
        var rowsetsByObject = Rowsets.Where(r => r.OwnerType == 1)
            .GroupBy(r => r.ObjectId).ToDictionary(g => g.Key, g => g.ToList());
        var unitsByOwner = AllocationUnits.GroupBy(a => a.OwnerId).ToDictionary(g => g.Key, g => g.ToList());
        var rsColsByOwner = RowsetColumns.GroupBy(c => c.RowsetId).ToDictionary(g => g.Key, g => g.ToList());

        var tables = new List<TableInfo>();
        // Only type "U" objects with status bit 1 clear are listed, sorted by schema id and then
        // by name.
        foreach (var o in Objects.Where(o => o.Type == "U" && (o.Status & 1) == 0)
            .OrderBy(o => o.SchemaId).ThenBy(o => o.Name))
        {
            var cols = columnsByObject.GetValueOrDefault(o.Id) ?? [];
            var idx = indexesByObject.GetValueOrDefault(o.Id) ?? [];
            var rowsets = rowsetsByObject.GetValueOrDefault(o.Id) ?? [];

            // Pages from every rowset and unit count toward reserved and used. Rows and data pages
            // come only from index ids 0 and 1, where in-row units add their data pages and other
            // unit types add their used pages.
            long rows = 0, reserved = 0, used = 0, dataPages = 0;
            foreach (var rs in rowsets)
            {
                foreach (var a in unitsByOwner.GetValueOrDefault(rs.RowsetId) ?? [])
                {
                    reserved += a.ReservedPages;
                    used += a.UsedPages;
                    if (rs.IndexId <= 1) dataPages += a.Type == AuType.InRow ? a.DataPages : a.UsedPages;
                }
                if (rs.IndexId <= 1) rows += rs.Rows;
            }

            // Unsupported runs before the columnstore check, so a table already rejected is never
            // scanned for segments or counted.
            string? unsupported = Unsupported(o, cols, idx, rowsets, rsColsByOwner);

            // A data rowset with compression level 3 sends the table down the columnstore path,
            // where the row count is replaced by ColumnstoreRowCount.
            if (unsupported is null && rowsets.Any(r => r.IndexId <= 1 && r.CompressionLevel == 3))
            {
                var columnstore = rowsets.Where(r => r.IndexId <= 1).ToList();
                // Encodings outside 1 to 5 are listed once each in the reason, for example
                // "encoding 0, 7".
                var badEncodings = CsColSegments.Where(s => columnstore.Any(r => r.RowsetId == s.HobtId)
                    && s.EncodingType is < 1 or > 5)
                    .Select(s => s.EncodingType).Distinct().ToList();
                if (badEncodings.Count > 0)
                {
                    unsupported = $"Columnstore segments with encoding {string.Join(", ", badEncodings)} are not supported yet.";
                }
                else
                {
                    try
                    {
                        // Only these two exception types turn into a reason; any other exception
                        // leaves UserTables.
                        rows = ColumnstoreRowCount(columnstore, rsColsByOwner, unitsByOwner);
                    }
                    catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
                    {
                        unsupported = $"The columnstore metadata of the table cannot be read: {ex.Message}";
                    }
                }
            }

            // Sizes are pages times 8 KB: 10 reserved, 7 used and 5 data pages give ReservedKB 80,
            // DataKB 40, IndexKB 16 and UnusedKB 24. A schema id without a name becomes "schema_"
            // plus the id, such as "schema_7".
            tables.Add(new TableInfo
            {
                ObjectId = o.Id,
                Schema = Schemas.GetValueOrDefault(o.SchemaId) ?? BuiltInSchemas.GetValueOrDefault(o.SchemaId)
                    ?? $"schema_{o.SchemaId}",
                Name = o.Name,
                RowCount = rows,
                ReservedKB = reserved * 8,
                DataKB = dataPages * 8,
                IndexKB = (used - dataPages) * 8,
                UnusedKB = (reserved - used) * 8,
                Created = o.Created,
                Modified = o.Modified,
                IsHeap = !idx.Any(i => i.IndexId == 1),
                IndexCount = idx.Count(i => i.IndexId >= 1 && (i.Status & 1) != 0),
                Columns = cols.Select(ColumnInfoOf).ToList(),
                CanReadRows = unsupported is null,
                Unsupported = unsupported,
                IsMissingFromBackup = unsupported == MissingLayoutReason,
            });
        }
        return tables;
    }

    private ColumnInfo ColumnInfoOf(SysColPar c)
    {
        // A type id found in Types gives its name. Otherwise the built-in names are tried by UType
        // and then by XType, and if neither matches, "type " plus XType is used: a UType of 300
        // that is missing from Types, with XType 167, gives "varchar".
        string typeName = !Types.TryGetValue(c.UType, out var t)
            ? SystemTypeNames.GetValueOrDefault(c.UType) ?? SystemTypeNames.GetValueOrDefault(c.XType)
                ?? $"type {c.XType}"
            : t.Name;
        // the storing type of a user type, not of a clr type in general
        string? systemType = c.UType > 256 && c.XType != 240 && Types.TryGetValue(c.XType, out var xt) ? xt.Name : null;
        // Status bits 1, 4 and 16 fill the three flags in this order, and collation id 0 gives no
        // collation name.
        return new ColumnInfo(c.ColumnId, c.Name, typeName,
            c.Length, c.Precision, c.Scale, (c.Status & 1) == 0,
            (c.Status & 4) != 0, (c.Status & 16) != 0)
        {
            SystemTypeName = systemType,
            Collation = c.CollationId != 0 ? Rows.Collations.Name(c.CollationId) : null,
        };
    }

    /// <summary>
    /// The reason a table cannot be shown, or null if it is supported.
    /// </summary>
    private string? Unsupported(SysSchObj o, List<SysColPar> cols, List<SysIdxStat> idx,
        List<SysRowset> rowsets, Dictionary<long, List<SysRsCol>> rsCols)
    {
        // Checks run in order and the first match gives the reason, so a table with status2 bit
        // 0x8 set gets the memory-optimized reason even if its layout is missing.
        if ((o.Status2 & 0x8) != 0) return "Memory-optimized tables are not supported yet.";
        var dataRowsets = rowsets.Where(r => r.IndexId <= 1).ToList();
        if (dataRowsets.Count == 0) return MissingLayoutReason;
        // Compression levels up to 3 pass; level 3 is handled later in UserTables.
        if (dataRowsets.Any(r => r.CompressionLevel > 3))
        {
            return "Tables with an unknown data compression are not supported.";
        }
        if (cols.Any(c => (c.Status & 0x20) != 0))
        {
            return "Tables with FILESTREAM columns are not supported yet.";
        }
        if (cols.Any(c => (c.Status & 0x10) != 0 && c.XType == 240))
        {
            return "Tables with computed CLR columns are not supported yet.";
        }
        // The sql_variant reason needs both a column with bit 0x2000000 and a column of type 98
        // with bit 0x1000000; one without the other passes.
        if (cols.Any(c => (c.Status & 0x2000000) != 0))
        {
            if (cols.Any(c => (c.Status & 0x1000000) != 0 && c.XType == 98))
            {
                return "Tables with a column set over a sql_variant column are not supported yet.";
            }
        }
        // Each data rowset, not just one of them, must have rowset column rows.
        foreach (var rs in dataRowsets)
        {
            if (!rsCols.ContainsKey(rs.RowsetId)) return MissingLayoutReason;
        }
        // no column info at all means the backup is partial, not the table is empty
        if (cols.Count == 0) return MissingLayoutReason;
        return null;
    }

    /// <summary>
    /// The rowsets of the heap or clustered index of a table, ordered by partition number.
    /// </summary>
    public IEnumerable<(SysRowset Rowset, List<SysRsCol> Columns, List<SysAllocUnit> Units)> BaseRowsets(int objectId)
    {
        // The sequence is lazy and empty when the table has no heap or clustered rowset. Each
        // yielded rowset rescans the full column and unit lists.
        var rowsets = Rowsets.Where(r => r.OwnerType == 1 && r.ObjectId == objectId
            && r.IndexId <= 1).OrderBy(r => r.PartitionNumber);
        foreach (var rs in rowsets)
        {
            // Columns come in ColumnId order.
            var rsCols = RowsetColumns.Where(c => c.RowsetId == rs.RowsetId).OrderBy(c => c.ColumnId).ToList();
            var units = AllocationUnits.Where(a => a.OwnerId == rs.RowsetId).ToList();
            yield return (rs, rsCols, units);
        }
    }
}
