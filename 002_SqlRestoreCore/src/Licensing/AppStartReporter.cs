using System.Net.Http.Json;

namespace SqlRestore.Core.Licensing;

/// <summary>
/// Reports that a computer has started SqlRestore.
///
/// Sent whether or not the computer has a license key, so the licensing
/// service can tell the free preview copies from the licensed ones apart.
///
/// This is fire and forget and never shown to the user.
/// </summary>
public sealed record AppStartReport(
	string Product,
	string Version,
	Guid InstallId,
	string? LicenseKey,
	string ComputerName,
	string TimeZone,
	int UtcOffsetMinutes,
	string Culture,
	string OsVersion,
	string RuntimeVersion)
{
	/// <summary>
	/// The computer's identity and the bare facts that distinguish one computer
	/// from another: the operating system, the runtime, the clock, the culture,
	/// the computer's name and any license key it carries.
	/// </summary>
	public static AppStartReport ForThisComputer (String version, Guid installId, String? licenseKey, DateTime utcNow)
	{
		// The key is trimmed and a blank one is sent as null, so a computer with whitespace in its
		// settings counts as having no key.
		return new AppStartReport (
			"SqlRestore",
			version,
			installId,
			String.IsNullOrWhiteSpace (licenseKey) ? null : licenseKey.Trim (),
			Environment.MachineName,
			TimeZoneInfo.Local.Id,
			(Int32)TimeZoneInfo.Local.GetUtcOffset (utcNow).TotalMinutes,
			System.Globalization.CultureInfo.CurrentCulture.Name,
			System.Runtime.InteropServices.RuntimeInformation.OSDescription,
			Environment.Version.ToString ());
	}
}

/// <summary>
/// Tells the licensing service that a computer has started SqlRestore.
/// </summary>
public sealed class AppStartReporter : IDisposable
{
	/// <summary>
	/// One client per reporter, disposed with it; each report reuses its connections.
	/// </summary>
	private readonly HttpClient m_http;

	public AppStartReporter (String? serviceUrl = null, TimeSpan? timeout = null, System.Net.Http.HttpMessageHandler? handler = null)
	{
		// A trailing slash is cut so that appending "/AppStart" never yields a double slash.
		this.ServiceUrl =
			String.IsNullOrWhiteSpace (serviceUrl)
					? "https://license-service.example/api"
					: serviceUrl.Trim ().TrimEnd ('/');

		this.m_http =
			handler is null
					? new HttpClient ()
					: new HttpClient (handler);
		// Without a timeout of its own a slow service would hold the report for the default
		// hundred seconds; ten is the cap unless one is given.
		this.m_http.Timeout = timeout ?? TimeSpan.FromSeconds (10);
	}

	public String ServiceUrl { get; }

	/// <summary>
	/// True when the report was taken in.
	///
	/// A report that fails, or a service that can not be reached, is no
	/// reason to interrupt the application: the false is simply returned.
	/// </summary>
	public async Task<Boolean> ReportAsync (AppStartReport report, CancellationToken ct = default)
	{
		// Every exception, cancellation included, becomes false: the caller only ever learns taken
		// in or not.
		try
		{
			using var response =
				await this.m_http.PostAsJsonAsync (
						this.ServiceUrl + "/AppStart",
						new
						{
							report.Product,
							report.Version,
							InstallId = report.InstallId.ToString (),
							report.LicenseKey,
							report.ComputerName,
							report.TimeZone,
							report.UtcOffsetMinutes,
							report.Culture,
							report.OsVersion,
							report.RuntimeVersion
						},
						ct).ConfigureAwait (false);

			// Any non-success status, a rejection included, is false, the same as no answer.
			return response.IsSuccessStatusCode;
		}
		catch (Exception)
		{
			// A report that can not be made must not stop the application
			// starting.
			return false;
		}
	}

	public void Dispose ()
	{
		this.m_http.Dispose ();
	}
}
