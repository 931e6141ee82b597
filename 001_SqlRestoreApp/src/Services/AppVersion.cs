using System.Reflection;

namespace SqlRestore.App.Services;

/// <summary>
/// The version the release build stamps into the executable. <see cref="Current"/> is the
/// full semantic version (for example "0.4.2"); when the build was done without one — a
/// plain developer build — it falls back to the assembly version.
/// </summary>
public static class AppVersion
{
    public static string Current { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Prefers the informational version because it can carry prerelease text that the numeric
        // assembly version cannot.
        if (informational is not null)
        {
            // SourceLink appends "+<commit>"; keep only the version part.
            return informational.Split('+')[0];
        }

        var version = asm.GetName().Version;
        return version?.ToString(3) ?? "0.0.0";
    }
}
