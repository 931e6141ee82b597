/*
 * Declares an asynchronous, cancellable stream of rows, each an object array, read from one table
 * of a backup set, with an optional maxRows limit.
 */
using System.Collections.Generic;
using System.Threading;

namespace SqlRestore.Core.Inspection;

public interface ITableReader
{
    IAsyncEnumerable<object?[]> ReadRowsAsync(BackupSetSummary set, TableInfo table, int? maxRows = null, CancellationToken cancellationToken = default);
}
