/*
 * Produces synthetic rows for a table from its column metadata alone, so reading and export can
 * run without a server. ReadRowsAsync waits an optional start-up delay, then streams one object
 * array per row in column order, asking Value for each cell. Value settles nulls and identity
 * values first, then chooses by SQL type name, and for character columns by exact column name,
 * with a word-and-number fallback such as "desk-42". Because the generator is seeded with the
 * table's object id, each read of a table yields the same rows in the same order.
 */
using System.Runtime.CompilerServices;
using SqlRestore.Core.Inspection;

namespace SqlRestore.App.Services.Fakes;

/// <summary>
/// A synthetic <see cref="ITableReader"/>: it shapes rows from the table's own metadata, with
/// values picked by column name the way a sample database would use them. No SQL Server is
/// involved, which is the point.
/// </summary>
public sealed class FakeTableReader : ITableReader
{
    /// <summary>
    /// Simulates the wait before the first row arrives; zero or a negative span skips it.
    /// </summary>
    private readonly TimeSpan _firstRowDelay;

    public FakeTableReader()
        : this(TimeSpan.FromMilliseconds(350)) { }

    public FakeTableReader(TimeSpan firstRowDelay) => _firstRowDelay = firstRowDelay;

    public async IAsyncEnumerable<object[]> ReadRowsAsync(BackupSetSummary set, TableInfo table,
        int? maxRows = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Refuses unreadable tables before any delay, using the table's own reason when it has
        // one.
        if (!table.CanReadRows)
            throw new NotSupportedException(table.Unsupported
                ?? $"The rows of {table.FullName} cannot be read yet.");

        if (_firstRowDelay > TimeSpan.Zero)
            await Task.Delay(_firstRowDelay, cancellationToken);

        // For example, maxRows 100 on a 5,000-row table gives 100 rows; with no cap every counted
        // row is produced.
        var total = maxRows is { } cap ? Math.Min(cap, table.RowCount) : table.RowCount;
        // One generator feeds every cell in turn, so a value depends on column order and row
        // position as well as on the seed.
        var random = new Random(table.ObjectId);

        for (var row = 0L; row < total; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Hands control back once every 500 rows, after row indices 499, 999 and so on, so a
            // long read does not run entirely synchronously.
            if (row % 500 == 499) await Task.Yield();          // keep the progress bar honest

            var values = new object[table.Columns.Count];
            for (var i = 0; i < values.Length; i++)
                values[i] = Value(table.Columns[i], row, random);
            yield return values;
        }
    }

    private static readonly string[] Companies = ["Northwind Traders", "Contoso Ltd", "Fabrikam", "Adventure Works", "Tailspin Toys", "Wide World Importers", "Litware Inc", "Proseware", "Coho Winery", "Alpine Ski House", "Woodgrove Bank", "Lucerne Publishing", "Blue Yonder Airlines", "Fourth Coffee", "Margie's Travel"];
    private static readonly string[] FirstNames = ["Anna", "Bram", "Chloe", "Daan", "Emma", "Finn", "Julia", "Lars", "Mila", "Noah", "Olivia", "Ruben", "Sara", "Thomas", "Yara"];
    private static readonly string[] LastNames = ["de Vries", "Jansen", "Bakker", "Visser", "Smit", "Meijer", "Mulder", "de Boer", "Peters", "Hendriks", "Dekker", "Brouwer"];
    private static readonly string[] Cities = ["Amsterdam", "Rotterdam", "Utrecht", "Eindhoven", "Antwerp", "Brussels", "Cologne", "Hamburg", "London", "Paris", "Lyon", "New York"];
    private static readonly string[] Countries = ["NL", "NL", "NL", "BE", "DE", "GB", "FR", "US"];
    private static readonly string[] CurrencyCodes = ["EUR", "EUR", "EUR", "USD", "GBP"];
    private static readonly string[] Words = ["bracket", "cable", "desk", "lamp", "chair", "monitor", "adapter", "printer", "router", "notebook", "pen", "battery", "speaker", "keyboard"];
    private static readonly string[] EventTypes = ["Login", "Update", "Insert", "Delete", "Export", "PermissionChange"];
    private static readonly string[] Methods = ["GET", "GET", "GET", "POST", "PUT", "DELETE"];
    private static readonly string[] Carriers = ["PostNL", "DHL", "UPS", "DPD", "FedEx"];

    /// <summary>
    /// A uniform choice from the array. Lists repeat entries to weight the odds; for example,
    /// Countries yields NL three times in eight.
    /// </summary>
    private static T Pick<T>(T[] values, Random random) => values[random.Next(values.Length)];

    private static object Value(ColumnInfo column, long row, Random random)
    {
        // Nullable columns come out null about 15 times in 100, and this draw happens before the
        // identity and type rules.
        if (column.IsNullable && random.Next(100) < 15)
            return null!;

        var name = column.Name;
        var type = column.TypeName;

        // Identity values follow the row index, not the generator. Row 0 gives 1,000,001 for
        // bigint and 1 for any other type.
        if (column.IsIdentity)
            return type == "bigint" ? (object)(1_000_000 + row + 1) : (int)row + 1;

        // Types not listed here, such as the character types, leave the switch and are chosen by
        // column name afterwards.
        switch (type)
        {
            case "int":
                // The checks run in order and match case-sensitively, so a name ending in "Id"
                // wins over Quantity, Days or Ms. Any name containing "Ms" falls into the
                // milliseconds range.
                if (name.EndsWith("Id", StringComparison.Ordinal)) return random.Next(1, 250_000);
                if (name.Contains("Quantity", StringComparison.Ordinal)) return random.Next(1, 40);
                if (name.Contains("Days", StringComparison.Ordinal)) return Pick([14, 30, 30, 60, 90, 365], random);
                if (name.Contains("Ms", StringComparison.Ordinal)) return random.Next(3, 2400);
                return random.Next(0, 10_000);
            case "bigint":
                return name.EndsWith("Id", StringComparison.Ordinal) ? 1_000_000L + random.Next(0, 9_000_000) : random.Next(0, 5_000_000);
            case "smallint":
                // Repeated entries weight the pick, so 200 comes up three times in eight.
                return (short)Pick([200, 200, 200, 201, 204, 400, 404, 500], random);
            case "tinyint":
                // Between 1 and 5 inclusive.
                return (byte)random.Next(1, 6);
            case "bit":
                // True in about 80 of 100 rows.
                return random.Next(100) < 80;
            case "decimal":
            case "numeric":
                // Percent-like names draw from a short weighted list. Weight gets three decimals
                // below 25. Everything else gets two decimals, from 0.95 to just under 4,000.95
                // for totals and Amount, or to just under 400.95 otherwise.
                if (name.Contains("Discount", StringComparison.Ordinal) || name.Contains("Rate", StringComparison.Ordinal) || name.Contains("Percentage", StringComparison.Ordinal))
                    return Pick([0m, 0m, 5m, 10m, 21m, 9m], random);
                if (name == "Weight") return Math.Round((decimal)(random.NextDouble() * 25), 3);
                return Math.Round((decimal)(random.NextDouble() * (name.Contains("Total", StringComparison.Ordinal) || name == "Amount" ? 4_000 : 400)) + 0.95m, 2);
            case "date":
                // Falls within 1,000 days of a fixed start day; the datetime branch below adds a
                // random time of day.
                return new DateTime(2024, 1, 1).AddDays(random.Next(0, 1000));
            case "datetime":
            case "datetime2":
                return new DateTime(2024, 1, 1).AddDays(random.Next(0, 1000)).AddSeconds(random.Next(0, 86_400)).AddMilliseconds(random.Next(0, 1000));
            case "uniqueidentifier":
                // Built from sixteen generator bytes, so it repeats with the seed like every other
                // value.
                var bytes = new byte[16]; random.NextBytes(bytes);
                return new Guid(bytes);
            // Blobs hold between 2,000 and 89,999 random bytes.
            case "binary" or "varbinary":
                var blob = new byte[random.Next(2_000, 90_000)]; random.NextBytes(blob);
                return blob;
        }

        // The character columns, judged by what they are called — which is all a sample needs.
        return name switch
        {
            "CompanyName" => Pick(Companies, random),
            "ContactName" or "ChangedBy" => $"{Pick(FirstNames, random)} {Pick(LastNames, random)}",
            "FirstName" => Pick(FirstNames, random),
            "LastName" => Pick(LastNames, random),
            "Email" => $"{Pick(FirstNames, random).ToLowerInvariant()}.{Pick(LastNames, random).Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant()}@{Pick(["contoso.com", "fabrikam.nl", "example.org", "northwind.de"], random)}",
            "Phone" => $"+31 6 {random.Next(1000, 9999)} {random.Next(1000, 9999)}",
            "CountryCode" => Pick(Countries, random),
            "CurrencyCode" => Pick(CurrencyCodes, random),
            "City" => Pick(Cities, random),
            "Line1" => $"{Pick(["Keizersgracht", "Coolsingel", "Main Street", "Rue de Rivoli", "Hauptstrasse", "Damrak"], random)} {random.Next(1, 400)}",
            "Line2" => $"Floor {random.Next(1, 12)}",
            "PostalCode" => $"{random.Next(1000, 9999)} {(char)('A' + random.Next(26))}{(char)('A' + random.Next(26))}",
            "UserName" => @"CORP\" + Pick(FirstNames, random).ToLowerInvariant() + "." + Pick(LastNames, random).Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant(),
            "EventType" => Pick(EventTypes, random),
            "Method" => column.MaxLength <= 10 ? Pick(Methods, random) : Pick(["iDEAL", "Card", "Bank transfer", "PayPal"], random),
            "Carrier" => Pick(Carriers, random),
            "Status" => Pick(["Completed", "Completed", "Running", "Failed"], random),
            "ClientAddress" => $"10.{random.Next(0, 255)}.{random.Next(0, 255)}.{random.Next(1, 255)}",
            "Path" => $"/api/v2/{Pick(["orders", "customers", "products", "invoices"], random)}/{random.Next(1, 90_000)}",
            "ContentType" => Pick(["image/jpeg", "image/png", "image/webp"], random),
            "FileName" => $"product-{random.Next(1, 48_000)}-{random.Next(1, 6)}.jpg",
            "ScriptName" => $"V{row + 1:000}__{Pick(["add_index", "alter_orders", "seed_countries", "add_audit"], random)}.sql",
            "TableName" => Pick(["Sales.Orders", "dbo.Customers", "dbo.Products", "Sales.Invoices"], random),
            "Source" => Pick(["WebShop", "Importer", "Scheduler", "Api"], random),
            "Region" => Pick(["Europe", "Americas", "Asia", "Africa", "Oceania"], random),
            "Code" => $"{Pick(["AMS", "RTM", "UTR", "ANT", "HAM"], random)}{random.Next(1, 9)}",
            "Title" or "Name" when Pick(Words, random) is var word => $"{char.ToUpperInvariant(word[0])}{word[1..]} {Pick(Words, random)} {random.Next(10, 999)}",
            "Value" => Pick(["true", "false", "30", "EUR", "https://shop.example.org"], random),
            "Reason" => Pick(["Damaged", "Wrong size", "Not as described", "Changed mind"], random),
            _ when name.EndsWith("Number", StringComparison.Ordinal) && name != "TrackingNumber" => $"{name[..Math.Min(3, name.Length)].ToUpperInvariant()}-{2024 + random.Next(0, 3)}-{random.Next(100_000, 999_999)}",
            _ when name == "Sku" => $"SKU-{random.Next(10_000, 99_999)}",
            _ when name is "Reference" or "TrackingNumber" or "KeyValue" => $"{random.Next(100_000_000, 999_999_999)}",
            _ when column.MaxLength == -1 => Pick(["Delivered to the reception desk.", "Customer asked for an invoice in English.", "Retried after a timeout.", "{\"old\":\"Pending\",\"new\":\"Paid\"}"], random),
            _ => $"{Pick(Words, random)}-{random.Next(1, 999)}",
        };
    }
}
