namespace SqlRestore.App.Services;

public static class AppInfo
{
    /// <summary>
    /// Product name shown in the user interface.
    /// </summary>
    public const string ProductName = "RalteVia Restore";

    /// <summary>
    /// The product's web site, opened from Settings.
    /// </summary>
    public const string Website = "https://www.raltevia.example/sqlrestore";
}
