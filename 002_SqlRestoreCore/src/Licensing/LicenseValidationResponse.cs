namespace SqlRestore.Core.Licensing;

/// <summary>
/// The service's answer, as the service itself writes it: snake_case.
///
/// Status meanings: 0 = not valid, 1 = valid, 2 = deactivated, 3 = expired.
/// </summary>
public sealed class LicenseValidationResponse
{
	/// <summary>
	/// Deserialised case-insensitively, so "License_Status" fills it too.
	/// </summary>
	public Int32 license_status { get; set; }

	/// <summary>When this key stops being valid; null when the service has none.</summary>
	public DateTime? license_expirationdate { get; set; }

	public String? license_message { get; set; }

	public String? licensed_to { get; set; }
}
