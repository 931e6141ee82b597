/*
 * Declares a license check that exposes its service address and asynchronously validates a key
 * against machine name, licensee and version, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SqlRestore.Core.Licensing;

public interface ILicenseClient
{
    string ServiceUrl { get; }

    Task<LicenseValidationResponse> ValidateAsync(string licenseKey, string machineName, string licensedTo, string version, CancellationToken ct = default);
}
