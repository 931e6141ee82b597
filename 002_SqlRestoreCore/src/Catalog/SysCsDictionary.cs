namespace SqlRestore.Core.Catalog;

/// <summary>
/// sys.column_store_dictionaries row — one per column-store dictionary.
/// </summary>
public sealed record SysCsDictionary(
    long HobtId,
    int ColumnId,
    int DictionaryId,
    int Version,
    int Type,
    long Flags,
    int LastId,
    long EntryCount,
    long OnDiskSize,
    byte[] DataPointer);
