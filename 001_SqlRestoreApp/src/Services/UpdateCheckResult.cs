namespace SqlRestore.App.Services;

/// <summary>A newer version an update service offers.</summary>
public sealed class UpdateCheckResult
{
    public string Version { get; init; } = "";
    public string? ReleaseNotes { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>What the service that found the update needs to download and apply it.</summary>
    public object? Handle { get; init; }
}
