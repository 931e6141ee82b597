using System.Buffers.Binary;
using System.Text;
using SqlRestore.Core.Backup;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Catalog;

/// <summary>
/// Reads SQL Server's own system tables out of the restored database by walking the data pages of each
/// table's allocation units.
/// </summary>
public static class SystemTables
{
    /// <summary>
    /// Object ids of the system base tables; each is combined with index 0 and 1 to find its
    /// allocation units.
    /// </summary>
    public const int SysRsCols = 3;
    public const int SysRowsets = 5;
    public const int SysAllocUnits = 7;
    public const int SysSchObjs = 34;
    public const int SysCsRowGroups = 35;
    public const int SysColPars = 41;
    public const int SysScalarTypes = 50;
    public const int SysIdxStats = 54;
    public const int SysObjValues = 60;
    public const int SysCsColSegments = 62;
    public const int SysCsDictionaries = 63;
    public const int SysClsObjs = 64;

    /// <summary>sys.column_store_row_groups — one row per rowgroup segment of a CCI.</summary>
    public static List<SysCsRowGroup> ReadCsRowGroups(PageStore pages, AllocationMap map,
        IEnumerable<long> allocationUnits) =>
        Read(pages, map, allocationUnits, r => new SysCsRowGroup(
            I64(r, 4), I32(r, 12), I32(r, 16), I64(r, 20),
            I32(r, 28), I32(r, 32), I32(r, 36),
            I32(r, 40), I64(r, 44)));

    /// <summary>sys.column_store_segments — one row per per-column piece of a rowgroup.</summary>
    public static List<SysCsColSegment> ReadCsColSegments(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysCsColSegments, r => new SysCsColSegment(
            I64(r, 4), I32(r, 12), I32(r, 16), I32(r, 20),
            I32(r, 24), I32(r, 28), I32(r, 32), I64(r, 36),
            BinaryPrimitives.ReadDoubleLittleEndian(r.Fixed(44, 8)),
            I32(r, 52), I32(r, 56),
            I64(r, 60), I64(r, 68), I64(r, 76),
            I64(r, 84), r.Fixed(92, 16).ToArray()));

    /// <summary>sys.column_store_dictionaries — one row per dictionary.</summary>
    public static List<SysCsDictionary> ReadCsDictionaries(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysCsDictionaries, r => new SysCsDictionary(
            HobtId: I64(r, 4), ColumnId: I32(r, 12), DictionaryId: I32(r, 16), Version: I32(r, 20),
            Type: I32(r, 24), Flags: I64(r, 28), LastId: I32(r, 36), EntryCount: I64(r, 40),
            OnDiskSize: I64(r, 48), DataPointer: r.Fixed(56, 16).ToArray()));

    /// <summary>sys.sysschobjs — every table, index and statistics object in the database.</summary>
    public static List<SysSchObj> ReadSchObjs(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysSchObjs, r => new SysSchObj(
            I32(r, 4), Str(r, 1), I32(r, 8),
            Encoding.ASCII.GetString(r.Fixed(17, 2)).TrimEnd(), I32(r, 13),
            I32(r, 19), DateTimeValue(r.Fixed(28, 8)),
            DateTimeValue(r.Fixed(36, 8)), I32(r, 44)));

    /// <summary>sys.sysrowsets — one row per rowset, the partition link between object, rowgroups and AUs.</summary>
    public static List<SysRowset> ReadRowsets(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysRowsets, r => new SysRowset(
            I64(r, 4), r.Fixed(12, 1)[0], I32(r, 13), I32(r, 17), I32(r, 21), I32(r, 25),
            I64(r, 31), r.Fixed(39, 1)[0], I16(r, 41)));

    /// <summary>sys.sysallocunits — the allocation units (IN_ROW / LOB_DATA / ROW_OVERFLOW) of each rowset.</summary>
    public static List<SysAllocUnit> ReadAllocUnits(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysAllocUnits, r => new SysAllocUnit(
            I64(r, 4), r.Fixed(12, 1)[0], I64(r, 13), I32(r, 21),
            I16(r, 25), Ptr(r, 27), Ptr(r, 33), Ptr(r, 39),
            I64(r, 45), I64(r, 53), I64(r, 61)));

    /// <summary>sys.sysrscols — the rowset column map: lets a reorganised heap be read by source slot.</summary>
    public static List<SysRsCol> ReadRsCols(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysRsCols, r => new SysRsCol(
            I64(r, 4), I32(r, 12), I32(r, 16), I32(r, 28),
            I32(r, 32), I16(r, 36), I16(r, 38), I32(r, 40),
            I32(r, 44), I32(r, 48), I16(r, 52)));

    /// <summary>sys.sysclsobjs — one row per class object, with its name, schema and subtype.</summary>
    public static List<SysClsObj> ReadClsObjs(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysClsObjs, r => new SysClsObj(
            r.Fixed(4, 1)[0], I32(r, 5), Str(r, 1), I32(r, 9),
            Encoding.ASCII.GetString(r.Fixed(13, 2)).TrimEnd()));

    /// <summary>
    /// sys.sysscalartypes — the named types with their stored type byte, length, precision and scale.
    /// </summary>
    public static List<SysScalarType> ReadScalarTypes(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysScalarTypes, r => new SysScalarType(
            I32(r, 4), I32(r, 8), Str(r, 1),
            r.Fixed(12, 1)[0], I16(r, 13), r.Fixed(15, 1)[0],
            r.Fixed(16, 1)[0]));

    /// <summary>
    /// sys.sysidxstats — one row per index; the name is null when the record marks it so.
    /// </summary>
    public static List<SysIdxStat> ReadIdxStats(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysIdxStats, r => new SysIdxStat(
            I32(r, 4), I32(r, 8), r.IsNull(3) ? null : Str(r, 1),
            I32(r, 12), r.Fixed(21, 1)[0]));

    /// <summary>Keeps only the rows it accepts.</summary>
    private delegate bool Filter(Record r);

    /// <summary>Turns one primary record into a row.</summary>
    private delegate T Parse<T>(Record r);

    /// <summary>
    /// sys.syscolpars — every column and parameter; only the rows whose 16-bit field at offset 8 is zero
    /// are kept.
    /// </summary>
    public static List<SysColPar> ReadColPars(PageStore pages, AllocationMap map) =>
        Read(pages, map, SysColPars, r => new SysColPar(
            I32(r, 4), I32(r, 10), Str(r, 1), r.Fixed(14, 1)[0],
            I32(r, 15), I16(r, 19), r.Fixed(21, 1)[0],
            r.Fixed(22, 1)[0], I32(r, 23), I32(r, 27))
        { DefaultObjectId = I32(r, 37) },
        where: r => I16(r, 8) == 0);

    /// <summary>
    /// Module definition texts by object id, decoded as UTF-8 from the class 1, subid 0 rows; null values
    /// are skipped.
    /// </summary>
    public static Dictionary<int, string> ReadModuleTexts(PageStore pages, AllocationMap map)
    {
        var texts = new Dictionary<int, string>();
        // Only rows whose byte at offset 4 is 1 and whose 32-bit field at offset 9 is 0 are read,
        // which keeps class 1, subid 0.
        var rows = Read(pages, map, SysObjValues, r =>
            {
                // The third variable column is the stored text; a null column is carried through
                // as a null text and dropped below.
                var value = r.Variable(2, out bool isNull);
                return (ObjectId: I32(r, 5), Text: isNull ? null : Encoding.UTF8.GetString(value));
            },
            where: r => r.Fixed(4, 1)[0] == 1 && I32(r, 9) == 0);
        // When an object id appears more than once, the last row read wins because the dictionary
        // entry is overwritten.
        foreach (var (objectId, text) in rows)
        {
            // Null values are skipped so that no object maps to an empty string.
            if (text != null)
                texts[objectId] = text;
        }
        return texts;
    }

    /// <summary>Reads the rows of a system table from its allocation units for index 0 and 1.</summary>
    private static List<T> Read<T>(PageStore pages, AllocationMap map, int objectId, Parse<T> parse,
        Filter where = null) =>
        Read(pages, map, new[] { 0, 1 }.Select(indexId => AllocationMap.AllocationUnitId(objectId, indexId)),
            parse, where);

    /// <summary>Reads every primary record on the data pages of the given allocation units.</summary>
    private static List<T> Read<T>(PageStore pages, AllocationMap map, IEnumerable<long> allocationUnits,
        Parse<T> parse, Filter where = null)
    {
        // Rows come back in allocation-unit order, then page order, then slot order, with no
        // de-duplication across units.
        var rows = new List<T>();
        // One 8 KB buffer is reused for every page, so each record is parsed into a row before the
        // next page overwrites it.
        var buffer = new byte[PageHeader.PageSize];
        // Both index 0 and index 1 units are walked, so a table stored either as a heap or as a
        // clustered index is read, and each is read once.
        foreach (long unit in allocationUnits)
        {
            foreach (var page in map.DataPages(unit))
            {
                // Pages that cannot be read are skipped, so a partly damaged table still yields
                // the rows it has left.
                if (!pages.TryRead(page.Id, buffer))
                    continue;
                var header = PageHeader.Read(buffer);
                for (int slot = 0; slot < header.SlotCount; slot++)
                {
                    // Slots can come back empty, for example after a delete; these are passed
                    // over.
                    var bytes = Record.At(buffer, slot);
                    if (bytes.IsEmpty)
                        continue;
                    var record = new Record(bytes);
                    // Only primary records hold the catalog columns at the fixed offsets the
                    // parsers use, so other record types are ignored.
                    if (record.Type != RecordType.Primary)
                        continue;
                    // The filter runs before the parse, so the parser never sees a rejected row.
                    if (where == null || where(record))
                        rows.Add(parse(record));
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// Offsets passed to these helpers are byte positions inside the record's fixed part, read
    /// little-endian. A column that older versions do not store (such as sysschobjs.status2 before
    /// SQL Server 2012) lies past the fixed part and reads as zero.
    /// </summary>
    private static int I32(Record r, int at) => r.Fixed(at, 4) is { Length: 4 } b ? BinaryPrimitives.ReadInt32LittleEndian(b) : 0;

    private static long I64(Record r, int at) => r.Fixed(at, 8) is { Length: 8 } b ? BinaryPrimitives.ReadInt64LittleEndian(b) : 0;

    private static short I16(Record r, int at) => r.Fixed(at, 2) is { Length: 2 } b ? BinaryPrimitives.ReadInt16LittleEndian(b) : (short)0;

    /// <summary>
    /// Names are stored as UTF-16LE in the variable part; varIndex counts variable columns from the
    /// record's start, and the null flag is discarded here.
    /// </summary>
    private static string Str(Record r, int varIndex) => Encoding.Unicode.GetString(r.Variable(varIndex, out _));

    /// <summary>
    /// A page pointer takes six bytes in the fixed part.
    /// </summary>
    private static PageId Ptr(Record r, int at) => PageId.Read(r.Fixed(at, 6));

    /// <summary>A datetime value: 1/300-second ticks since midnight, then days since 1900-01-01.</summary>
    public static DateTime DateTimeValue(ReadOnlySpan<byte> b)
    {
        // The first four bytes are the time of day in ticks; the date part comes second.
        int ticks = BinaryPrimitives.ReadInt32LittleEndian(b);
        // The day count follows the four tick bytes, so the span must hold at least eight bytes.
        int days = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(4));
        // Days are counted from 1900-01-01, so a value of 0 days is that date and negative days
        // fall before it.
        var date = new DateTime(1900, 1, 1).AddDays(days);
        // Converts 1/300-second ticks to milliseconds with rounding, e.g. 300 ticks give 1000 ms
        // and 1 tick gives 3.33, rounded to 3 ms.
        return date.AddMilliseconds(Math.Round(ticks * 10d / 3d));
    }
}
