namespace SqlRestore.App.Services;

public static class AppInfo
{
    /// <summary>
    /// Product name shown in the user interface.
    /// </summary>
    public const string ProductName = "RalteVia Restore";
}
