/*
 * Declares update checking, downloading and restarting. CheckAsync takes a version to skip and
 * yields a nullable UpdateCheckResult, which DownloadAsync and ApplyAndRestart then take.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SqlRestore.App.Services;

public interface IUpdateService
{
    bool IsSupported { get; }
    string? UnsupportedReason { get; }
    string CurrentVersion { get; }
    Task<UpdateCheckResult?> CheckAsync(string? skipVersion, CancellationToken ct);
    Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct);
    void ApplyAndRestart(UpdateCheckResult update);
}
