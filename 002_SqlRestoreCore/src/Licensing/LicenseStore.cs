namespace SqlRestore.Core.Licensing;

/// <summary>
/// Where the state lives: license.json in the user settings folder, as plain
/// JSON.
/// </summary>
public sealed class LicenseStore
{
	public LicenseStore (String? path = null)
	{
		this.Path = path ?? LicenseStore.DefaultPath;
	}

	private static readonly System.Text.Json.JsonSerializerOptions Json =
		new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

	/// <summary>
	/// SQLRESTORE_SETTINGS_FOLDER when set, otherwise %APPDATA%\SqlRestore.
	/// </summary>
	public static String DefaultPath { get; } =
		System.IO.Path.Combine (
				Environment.GetEnvironmentVariable ("SQLRESTORE_SETTINGS_FOLDER") is { Length: > 0 } root
						? System.IO.Path.GetFullPath (root)
						: System.IO.Path.Combine (
								Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData),
								"SqlRestore"),
				"license.json");

	public String Path { get; }

	/// <summary>
	/// The saved state: a new one when there is no file, and one marked
	/// Unreadable when the file cannot be read or parsed.
	/// </summary>
	public LicenseState Load ()
	{
		if (!System.IO.File.Exists (this.Path))
			return new LicenseState ();
		try
		{
			return System.Text.Json.JsonSerializer.Deserialize<LicenseState> (System.IO.File.ReadAllText (this.Path), LicenseStore.Json)
				?? new LicenseState { Unreadable = true };
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
		{
			return new LicenseState { Unreadable = true };
		}
	}

	public void Save (LicenseState state)
	{
		var folder = System.IO.Path.GetDirectoryName (this.Path);
		if (!String.IsNullOrEmpty (folder))
			System.IO.Directory.CreateDirectory (folder);

		// Write to a temporary file, then move it over: a reader must never
		// find it empty or half written.  An antivirus or indexer that still
		// has the old file open can hold it for a moment, so the move is
		// tried a few times before the file is simply written over.
		var json = System.Text.Json.JsonSerializer.Serialize (state, LicenseStore.Json);
		// The temporary file sits beside the target so the move stays in one folder.
		var temp = this.Path + ".tmp";
		System.IO.File.WriteAllText (temp, json);
		// Three tries, 100 ms apart, so a briefly held file gets about 300 ms before the fallback.
		for (var attempt = 0; attempt < 3; attempt++)
		{
			try
			{
				System.IO.File.Move (temp, this.Path, overwrite: true);
				return;
			}
			catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
			{
				Thread.Sleep (100);
			}
		}

		// The fallback writes in place, so a reader can briefly see a partial file; the leftover
		// temporary file is deleted, any failure ignored.
		System.IO.File.WriteAllText (this.Path, json);
		try
		{ System.IO.File.Delete (temp); }
		catch
		{ }
	}
}
