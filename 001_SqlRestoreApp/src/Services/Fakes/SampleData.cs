/*
 * Builds a fixed list of TableInfo records from the Specs array, for a UI preview. The first call
 * to Tables builds the list, and later calls return the cached one. Build walks Specs in order and
 * gives each table an object id, sizes in KB rounded to 8-KB pages, and dates drawn from a Random
 * seeded with that id, so every run produces the same values. ParseColumns turns each spec's
 * semicolon-separated column text into numbered ColumnInfo entries.
 */
using System.Globalization;
using SqlRestore.Core.Inspection;

namespace SqlRestore.App.Services.Fakes;

/// <summary>
/// A plausible section of a real database — Northwind-style with a modern "Store" part added —
/// for the UI preview. Sizes and row counts are hand-tuned to look like a database that has been
/// around for a few years.
/// </summary>
internal static class SampleData
{
    /// <summary>
    /// Stays null until the first call to Tables, then holds the built list.
    /// </summary>
    private static IReadOnlyList<TableInfo>? _tables;

    /// <summary>
    /// The ??= runs Build only while the cache is null, so each later call returns the same list
    /// instance.
    /// </summary>
    public static IReadOnlyList<TableInfo> Tables() => _tables ??= Build();

    // schema, name, rows, bytes-per-row, index-count, column spec
    private static readonly (string Schema, string Name, long Rows, int BytesPerRow, int Indexes, string Columns)[] Specs =
    {
        ("dbo", "Customers", 1_284_512, 412, 3, "CustomerId int id; CustomerNumber varchar(20); CompanyName nvarchar(200); ContactName nvarchar(100); Email nvarchar(256) null; Phone varchar(30) null; CountryCode char(2); City nvarchar(100); CreatedAt datetime2(3); IsActive bit"),
        ("dbo", "Addresses", 2_105_330, 236, 2, "AddressId int id; CustomerId int; Line1 nvarchar(200); Line2 nvarchar(200) null; PostalCode varchar(16); City nvarchar(100); CountryCode char(2); IsDefault bit"),
        ("dbo", "Countries", 249, 96, 0, "CountryCode char(2); Name nvarchar(100); Region nvarchar(50); CurrencyCode char(3)"),
        ("dbo", "Currencies", 168, 72, 0, "CurrencyCode char(3); Name nvarchar(60); Decimals tinyint"),
        ("dbo", "Products", 48_210, 388, 4, "ProductId int id; Sku varchar(32); Name nvarchar(200); CategoryId int; UnitPrice decimal(19,4); Weight decimal(9,3) null; IsDiscontinued bit; ModifiedAt datetime2(3)"),
        ("dbo", "ProductCategories", 312, 120, 1, "CategoryId int id; ParentId int null; Name nvarchar(100)"),
        ("dbo", "ProductImages", 96_440, 22_840, 1, "ImageId int id; ProductId int; FileName nvarchar(260); ContentType varchar(50); Image varbinary(max); UploadedAt datetime2(3)"),
        ("dbo", "ProductTags", 310_520, 24, 1, "ProductId int; TagId int"),
        ("dbo", "Tags", 2_045, 88, 1, "TagId int id; Name nvarchar(50)"),
        ("dbo", "Suppliers", 1_920, 520, 1, "SupplierId int id; SupplierNumber varchar(20); CompanyName nvarchar(200); Email nvarchar(256) null; CountryCode char(2); PaymentTermsDays int"),
        ("dbo", "Warehouses", 14, 210, 0, "WarehouseId int id; Code varchar(10); Name nvarchar(100); City nvarchar(100); CountryCode char(2)"),
        ("dbo", "StockLevels", 612_408, 44, 1, "WarehouseId int; ProductId int; Quantity int; ReservedQuantity int; UpdatedAt datetime2(3)"),
        ("dbo", "PriceLists", 38, 140, 0, "PriceListId int id; Name nvarchar(100); CurrencyCode char(3); ValidFrom date; ValidUntil date null"),
        ("dbo", "PriceListItems", 1_102_388, 52, 1, "PriceListId int; ProductId int; UnitPrice decimal(19,4); MinQuantity int"),
        ("dbo", "Employees", 2_310, 640, 2, "EmployeeId int id; EmployeeNumber varchar(20); FirstName nvarchar(50); LastName nvarchar(80); Email nvarchar(256); DepartmentId int; HiredOn date; IsActive bit"),
        ("dbo", "Departments", 41, 130, 0, "DepartmentId int id; Name nvarchar(100); ManagerId int null"),
        ("dbo", "Documents", 184_220, 31_200, 2, "DocumentId uniqueidentifier; CustomerId int; Title nvarchar(200); Content varbinary(max); CreatedAt datetime2(3)"),
        ("dbo", "Settings", 87, 340, 0, "Name varchar(100); Value nvarchar(max) null; ModifiedAt datetime2(3)"),
        ("dbo", "SchemaVersions", 152, 210, 0, "VersionId int id; ScriptName nvarchar(255); AppliedAt datetime2(3)"),
        ("Sales", "Orders", 8_412_905, 168, 5, "OrderId int id; OrderNumber varchar(20); CustomerId int; OrderDate datetime2(3); Status tinyint; TotalAmount decimal(19,4); CurrencyCode char(3); Notes nvarchar(max) null"),
        ("Sales", "OrderLines", 28_904_117, 74, 2, "OrderLineId bigint id; OrderId int; ProductId int; Quantity int; UnitPrice decimal(19,4); Discount decimal(5,2)"),
        ("Sales", "Invoices", 7_980_331, 152, 3, "InvoiceId int id; InvoiceNumber varchar(20); OrderId int; CustomerId int; InvoiceDate date; DueDate date; TotalAmount decimal(19,4); IsPaid bit"),
        ("Sales", "InvoiceLines", 27_301_884, 70, 1, "InvoiceLineId bigint id; InvoiceId int; ProductId int; Quantity int; UnitPrice decimal(19,4); VatRate decimal(5,2)"),
        ("Sales", "Payments", 7_512_009, 96, 2, "PaymentId int id; InvoiceId int; PaidAt datetime2(3); Amount decimal(19,4); Method varchar(20); Reference varchar(40) null"),
        ("Sales", "Shipments", 6_220_118, 132, 2, "ShipmentId int id; OrderId int; WarehouseId int; ShippedAt datetime2(3) null; Carrier varchar(30); TrackingNumber varchar(40) null"),
        ("Sales", "ShipmentItems", 21_008_442, 40, 1, "ShipmentId int; OrderLineId bigint; Quantity int"),
        ("Sales", "Returns", 210_884, 188, 2, "ReturnId int id; OrderId int; ReturnNumber varchar(20); ReceivedAt datetime2(3) null; Reason nvarchar(200) null"),
        ("Sales", "ReturnLines", 402_119, 56, 1, "ReturnLineId int id; ReturnId int; OrderLineId bigint; Quantity int"),
        ("Sales", "Quotes", 640_002, 172, 2, "QuoteId int id; QuoteNumber varchar(20); CustomerId int; CreatedAt datetime2(3); ValidUntil date; TotalAmount decimal(19,4)"),
        ("Sales", "QuoteLines", 2_011_993, 68, 1, "QuoteLineId int id; QuoteId int; ProductId int; Quantity int; UnitPrice decimal(19,4)"),
        ("Sales", "Discounts", 1_204, 150, 1, "DiscountId int id; Code varchar(20); Percentage decimal(5,2); ValidFrom date; ValidUntil date null"),
        ("Sales", "Carts", 3_102_557, 92, 2, "CartId uniqueidentifier; CustomerId int null; CreatedAt datetime2(3); UpdatedAt datetime2(3)"),
        ("Sales", "CartItems", 9_881_012, 48, 1, "CartId uniqueidentifier; ProductId int; Quantity int; AddedAt datetime2(3)"),
        ("Audit", "EventLog", 41_377_920, 286, 2, "EventId bigint id; OccurredAt datetime2(3); UserName nvarchar(128); EventType varchar(40); ObjectName nvarchar(256) null; Details nvarchar(max) null"),
        ("Audit", "LoginHistory", 12_004_388, 118, 2, "LoginId bigint id; UserName nvarchar(128); LoggedInAt datetime2(3); ClientAddress varchar(45); Succeeded bit"),
        ("Audit", "ChangeLog", 18_662_031, 214, 2, "ChangeId bigint id; TableName nvarchar(128); KeyValue nvarchar(100); ChangedAt datetime2(3); ChangedBy nvarchar(128); OldValue nvarchar(max) null; NewValue nvarchar(max) null"),
        ("Audit", "Errors", 88_310, 1_420, 1, "ErrorId int id; OccurredAt datetime2(3); Source varchar(100); Message nvarchar(max)"),
        ("Audit", "ExportJobs", 4_120, 260, 1, "JobId int id; StartedAt datetime2(3); FinishedAt datetime2(3) null; RowsExported bigint; Status varchar(20)"),
        ("Audit", "DataRetention", 12, 180, 0, "PolicyId int id; TableName nvarchar(128); KeepDays int; LastRunAt datetime2(3) null"),
        ("Audit", "ApiRequests", 23_551_090, 340, 3, "RequestId bigint id; ReceivedAt datetime2(3); Method varchar(10); Path nvarchar(400); status_code smallint; duration_ms int; ClientId uniqueidentifier null"),
    };

    private static IReadOnlyList<TableInfo> Build()
    {
        var list = new List<TableInfo>();
        // The id is raised before each table is built, so the first table gets 613577224. With 40
        // specs the last id is 1861581670, which is still inside the int range.
        var objectId = 581577110;
        // Base creation time; each table's Created value lands up to 899 days and 599 minutes
        // after it.
        var created = new DateTime(2019, 3, 11, 9, 14, 0);

        foreach (var (schema, name, rows, bytesPerRow, indexes, columnsSpec) in Specs)
        {
            objectId += 32000114;
            // Seeding with the object id makes each table's random values repeat from run to run.
            // The calls are made in a fixed order (NextDouble, then Next four times), so
            // reordering or adding calls changes every value that follows.
            var rng = new Random(objectId);

            // Sizes in KB, data pages ~92 % used; everything rounded to whole 8-KB pages.
            var dataPages = Math.Max(8L, (long)Math.Ceiling(rows * (double)bytesPerRow / 1024 / 0.92 / 8) * 8);
            // Example for Customers: 1,284,512 rows × 412 bytes ≈ 516,815 KB, divided by 0.92
            // gives ≈ 561,756, rounded up to a whole page gives 561,760 KB of data. With 3 indexes
            // the index factor is 0.04 + 0.21 = 0.25, so 140,440 KB plus one extra page gives
            // 140,448. Tables with no index get 0 here, and tables with indexes get at least 16.
            var indexPages = Math.Max(indexes == 0 ? 0 : 16, (long)(dataPages * (0.04 + 0.07 * indexes) / 8) * 8 + (indexes == 0 ? 0 : 8));
            // Unused space is 0.5 % to 2.5 % of data plus index, rounded down to whole pages, with
            // a floor of one page (8 KB).
            var unusedPages = Math.Max(8, (long)((dataPages + indexPages) * (0.005 + rng.NextDouble() * 0.02) / 8) * 8);

            // Heaps are picked by table name. Because a heap has no clustered index, IndexCount
            // adds nothing for it, so ProductTags reports 1 index while Tags, which also has 1 in
            // its spec, reports 2.
            var isHeap = name == "ProductTags" || name == "ShipmentItems";           // heaps: no clustered index
            // Only Documents is marked this way; it sets CanReadRows to false and fills the
            // Unsupported message.
            var unsupported = name == "Documents";                                   // compressed rows => demo the "only structure" state

            // Both offsets come from the table's own seeded generator, so a table's creation time
            // is stable from run to run.
            var tableCreated = created.AddDays(rng.Next(0, 900)).AddMinutes(rng.Next(0, 600));
            // The modification time falls within a 40-day window from a fixed start, plus up to
            // 1,399 minutes.
            var modified = new DateTime(2026, 9, 1).AddDays(rng.Next(0, 40)).AddMinutes(rng.Next(0, 1400));

            // ReservedKB is the sum of data, index and unused KB, so the three parts always add up
            // to the total shown.
            list.Add(new TableInfo
            {
                ObjectId = objectId,
                Schema = schema,
                Name = name,
                RowCount = rows,
                DataKB = dataPages,
                IndexKB = indexPages,
                UnusedKB = unusedPages,
                ReservedKB = dataPages + indexPages + unusedPages,
                Created = tableCreated,
                Modified = modified,
                IsHeap = isHeap,
                IndexCount = indexes + (isHeap ? 0 : 1),
                Columns = ParseColumns(columnsSpec),
                CanReadRows = !unsupported,
                Unsupported = unsupported ? "The rows of this table are stored with page compression, which cannot be read yet." : null,
            });
        }

        // The list keeps the order of Specs.
        return list;
    }

    /// <summary>
    /// Each entry reads as name, type, then the optional whole-word flags "null" and "id" in any
    /// order. An entry with fewer than two tokens makes the parts[1] lookup throw.
    /// </summary>
    private static IReadOnlyList<ColumnInfo> ParseColumns(string definition)
    {
        var columns = new List<ColumnInfo>();
        // Incremented before use, so the first column gets ordinal 1.
        var ordinal = 0;

        // Trimming and dropping empty entries lets a trailing semicolon or extra spaces pass
        // without producing blank columns.
        foreach (var item in definition.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = item.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var name = parts[0];
            var typeSpec = parts[1];
            // These checks match whole tokens, so a column named e.g. "Valid" or "Idle" does not
            // set a flag.
            var isIdentity = parts.Contains("id");
            var isNullable = parts.Contains("null");

            var baseType = typeSpec;
            short maxLength = 0;
            byte precision = 0, scale = 0;

            // A '(' at position 0 is not treated as an argument list, so such a type keeps its
            // full text as the base type.
            var paren = typeSpec.IndexOf('(');
            if (paren > 0)
            {
                baseType = typeSpec[..paren];
                // The range skips the parenthesis and the final character, so "decimal(19,4)"
                // yields the arguments "19" and "4". The type text has to end with ')' for this to
                // work.
                var args = typeSpec[(paren + 1)..^1].Split(',');
                if (baseType is "decimal" or "numeric")
                {
                    // For decimal(19,4) this gives precision 19 and scale 4, and maxLength stays
                    // 0. A single argument, as in decimal(9), leaves the scale at 0.
                    precision = byte.Parse(args[0], CultureInfo.InvariantCulture);
                    scale = args.Length > 1 ? byte.Parse(args[1], CultureInfo.InvariantCulture) : (byte)0;
                }
                else if (baseType is "datetime2" or "time" or "datetimeoffset")
                {
                    // For datetime2(3) the only argument is the fractional-seconds scale, here 3,
                    // and maxLength stays 0.
                    scale = byte.Parse(args[0], CultureInfo.InvariantCulture);
                }
                else
                {
                    // "max" maps to -1 and is never doubled. Other lengths are in bytes, so
                    // nvarchar(200) gives 400 while varchar(20) and char(2) keep 20 and 2. A value
                    // above 16383 for nvarchar or nchar would wrap when cast to short.
                    var declared = args[0] == "max" ? -1 : short.Parse(args[0], CultureInfo.InvariantCulture);
                    maxLength = declared == -1 ? (short)-1 : (short)(baseType is "nvarchar" or "nchar" ? declared * 2 : declared);
                }
            }
            else
            {
                // Fixed byte widths for types declared without arguments. Any type not listed, for
                // example a bare datetime2 or time, gets 0.
                maxLength = baseType switch
                {
                    "int" => 4,
                    "bigint" => 8,
                    "smallint" => 2,
                    "tinyint" => 1,
                    "bit" => 1,
                    "date" => 3,
                    "uniqueidentifier" => 16,
                    _ => 0,
                };

                // bare datetime2 defaults to scale 7
                if (baseType == "datetime2")
                {
                    scale = 7;
                }
            }

            // The pre-increment numbers the columns 1, 2, 3… in the order they appear in the spec.
            columns.Add(new ColumnInfo(++ordinal, name, baseType, maxLength, precision, scale, isNullable, isIdentity, false));
        }

        // An empty definition returns an empty list rather than throwing.
        return columns;
    }
}
