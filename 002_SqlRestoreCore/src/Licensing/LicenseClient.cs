using System.Net.Http.Json;
using System.Threading;

namespace SqlRestore.Core.Licensing;

/// <summary>
/// Talks to the licensing service.
///
/// POST /ValidateLicense with { ProductID, PublicKey, MachineName, Message },
/// and the service answers with license_status (0 = no, 1 = yes, 2 = deactivated, 3 = expired).
/// </summary>
public sealed class LicenseClient : ILicenseClient, IDisposable
{
	private static readonly System.Text.Json.JsonSerializerOptions Json =
		new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };

	private readonly HttpClient m_http;

	public LicenseClient (String? serviceUrl = null, TimeSpan? timeout = null)
			: this (serviceUrl, timeout, null)
	{
	}

	/// <summary>
	/// For the tests: replaces the network.
	/// </summary>
	internal LicenseClient (String? serviceUrl, TimeSpan? timeout, HttpMessageHandler? handler)
	{
		this.ServiceUrl =
			String.IsNullOrWhiteSpace (serviceUrl)
					? "https://license-service.example/api"
					: serviceUrl.Trim ().TrimEnd ('/');

		// A handler, when given, replaces the network; the client still owns it and disposes it
		// with itself.
		this.m_http =
			handler is null
					? new HttpClient ()
					: new HttpClient (handler);
		this.m_http.Timeout = timeout ?? TimeSpan.FromSeconds (10);
	}

	public String ServiceUrl { get; }

	public async Task<LicenseValidationResponse> ValidateAsync (
		String licenseKey, String machineName, String? licensedTo, String version,
		CancellationToken ct = default)
	{
		using var request = new HttpRequestMessage (HttpMethod.Post, this.ServiceUrl + "/ValidateLicense");
		request.Content = JsonContent.Create (
							new
							{
								ProductID = "SqlRestore",
								PublicKey = licenseKey,
								MachineName = machineName,

								// Not used by the service: kept for the service records.
								Message = "SqlRestore " + version
							});

		using var response = await this.m_http.SendAsync (request, ct).ConfigureAwait (false);
		// Only 401 is read as a verdict; every other failing status throws below so the caller
		// keeps its last known state.
		if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
		{
			// The service turned the key away: that is an answer -- the key
			// is not valid -- not a failure to find out the key's state.
			return new LicenseValidationResponse
			{
				license_status = 0,
				license_message = "AZF01-License key rejected by the license service"
			};
		}

		response.EnsureSuccessStatusCode ();
		return LicenseClient.Read (await response.Content.ReadAsStringAsync (ct).ConfigureAwait (false));
	}

	/// <summary>
	/// Reads an answer the service itself made.
	///
	/// The service answers with one fixed shape for everything it decides.
	/// An answer that is not that shape is not the service's: a hotel Wi-Fi
	/// login page, a captive portal, a proxy.  Taken as an answer it would
	/// revoke a key that was fine.
	/// </summary>
	public static LicenseValidationResponse Read (String json)
	{
		LicenseValidationResponse? response = null;
		try
		{
			using var document = System.Text.Json.JsonDocument.Parse (json);
			// The answer counts as the service's only when it is a JSON object carrying
			// license_status in any casing; valid JSON of another shape is treated like a portal
			// page.
			if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
					&& document.RootElement.EnumerateObject ().Any (p => p.Name.Equals ("license_status", StringComparison.OrdinalIgnoreCase)))
			{
				response = System.Text.Json.JsonSerializer.Deserialize<LicenseValidationResponse> (json, LicenseClient.Json);
			}
		}
		catch (System.Text.Json.JsonException)
		{
			// Not JSON at all: it is not the service's either.
		}

		if (response is null)
		{
			// Not the service's answer: throw, and the caller keeps the last
			// known state instead of revoking on it.
			throw new HttpRequestException ("the answer was not one of the license service");
		}

		// Only a "no" is checked for failure codes; a yes, deactivated or expired answer is taken
		// as given whatever its message says.
		if (response.license_status == 0
				&& LicenseClient.IsServiceFailure (response.license_message))
		{
			// "No", but it is not No: a service that could not see its records
			// answers "no" and names the reason with these codes.  Read as an
			// answer, it would throw the key away.
			throw new HttpRequestException (
					"the license service could not look the key up (" + response.license_message + ")");
		}

		return response;
	}

	private static Boolean IsServiceFailure (String? message)
	{
		// The codes are matched as prefixes of the message, ignoring case, so "AZF04-..." counts.
		return message is not null
				&& new[] { "AZF03", "AZF04", "AZF06" }.Any (code => message.StartsWith (code, StringComparison.OrdinalIgnoreCase));
	}

	public void Dispose ()
	{
		this.m_http.Dispose ();
	}
}
