using System.Diagnostics;
using System.IO;

namespace SqlRestore.App.Services;

/// <summary>
/// File logging for startup diagnosis — disabled by default.
///
/// The operator turns it on with <c>SQLRESTORE_DEBUG=1</c>; when it is off <see cref="Write"/> returns
/// before doing any work, so no call site needs its own guard.
/// </summary>
public static class DebugLog
{
    /// <summary>
    /// Read once when the type is first used, so changing the variable afterwards has no effect
    /// until restart.
    /// </summary>
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("SQLRESTORE_DEBUG") == "1";

    public static string FilePath { get; } = Path.Combine(Path.GetTempPath(), "sqlrestore-debug.log");

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        if (!Enabled)
            return;

        // Wall-clock time, then seconds since this class was first used, e.g. "09:14:02.137 +
        // 1.254s", which shows how long startup steps take.
        var line = $"{DateTime.Now:HH:mm:ss.fff} +{Clock.Elapsed.TotalSeconds,8:0.000}s  {message}{Environment.NewLine}";
        // The lock keeps lines from different threads from interleaving or colliding on the shared
        // file.
        lock (Gate)
        {
            try { File.AppendAllText(FilePath, line); }
            catch { /* diagnostics must never take the app down */ }
        }
    }
}
