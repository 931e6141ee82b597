using System.IO;
using System.Text.Json;
using SqlRestore.App.Models;

namespace SqlRestore.App.Services;

/// <summary>
/// settings.json, in the same folder as the engine's license.json: SQLRESTORE_SETTINGS_FOLDER when
/// set, otherwise %APPDATA%\SqlRestore.
/// </summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string? OverrideFolder => Environment.GetEnvironmentVariable("SQLRESTORE_SETTINGS_FOLDER") is { Length: > 0 } root
        ? Path.GetFullPath(root)
        : null;

    /// <summary>True when SQLRESTORE_SETTINGS_FOLDER points the settings somewhere else, as tests and trials do.</summary>
    public static bool IsOverridden => OverrideFolder is not null;

    public static string Folder => OverrideFolder
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SqlRestore");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>The saved settings; the defaults when there is no file or it cannot be read.</summary>
    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DebugLog.Write("settings not read: " + ex.Message);
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
    }
}
