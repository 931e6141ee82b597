using SqlRestore.Core.Inspection;

namespace SqlRestore.Core.Licensing;

/// <summary>
/// The feature gating, in one place.
///
/// An unlicensed computer's exports and copies stop at a row limit per
/// table, and their tables and files are marked as previews.
/// </summary>
public static class LicenseRules
{
	/// <summary>
	/// Rows each table is limited to on an unlicensed computer.
	/// </summary>
	public const Int32 UnlicensedRowLimit = 1000;

	/// <summary>
	/// Appended to a table's name on an unlicensed export, so the limited
	/// table is never taken for the full one.
	/// </summary>
	public const string PreviewTableSuffix = "_preview";

	/// <summary>
	/// "Orders" becomes "Orders_preview".
	/// </summary>
	public static string PreviewTableName (string name)
	{
		// No check for a name already ending in the suffix: it is appended again.
		return name + LicenseRules.PreviewTableSuffix;
	}

	/// <summary>
	/// The table under its preview name.
	/// </summary>
	public static TableInfo PreviewTable (TableInfo table)
	{
		// A copy with only the name changed; the original record is left as it was.
		return table with
		{
			Name = LicenseRules.PreviewTableName (table.Name)
		};
	}

	/// <summary>
	/// The file-name mark an unlicensed export puts on its files.
	/// </summary>
	public static readonly String PreviewFileMark =
		$" (first {LicenseRules.UnlicensedRowLimit} rows - unlicensed)";

	/// <summary>
	/// "dbo.MyTable.csv" -> "dbo.MyTable (first 1000 rows - unlicensed).csv";
	/// any other name gets the mark at its end.
	/// </summary>
	public static String PreviewFileName (String fileName)
	{
		// The extension test ignores case, so "x.CSV" keeps ".CSV" after the mark.
		if (!fileName.EndsWith (".csv", StringComparison.OrdinalIgnoreCase))
			return fileName + LicenseRules.PreviewFileMark;

		// Four characters is the length of ".csv": "a.csv" gives stem "a" and ending ".csv".
		var stem = fileName[..^4];
		return stem + LicenseRules.PreviewFileMark + fileName[^4..];
	}
}
