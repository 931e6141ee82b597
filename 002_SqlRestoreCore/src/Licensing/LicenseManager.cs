using System.Threading;
using System.Text.Json.Serialization;

namespace SqlRestore.Core.Licensing;

/// <summary>
/// Holds the license state and keeps it true against the service.
///
/// The state lives in the user's settings.  It is a convenience, not a
/// guarantee: a copied settings file produces exactly the same state as one
/// the service wrote.
/// </summary>
public sealed class LicenseManager
{
	public LicenseManager (LicenseStore store, ILicenseClient client, String productVersion,
			Func<DateTime>? utcNow = null)
	{
		this.m_store = store;
		this.m_client = client;
		this.m_productVersion = productVersion;
		this.m_utcNow = utcNow ?? (() => DateTime.UtcNow);
		this.State = store.Load ();
	}

	private readonly LicenseStore m_store;
	private readonly ILicenseClient m_client;
	private readonly String m_productVersion;
	private readonly Func<DateTime> m_utcNow;

	/// <summary>
	/// The current state.
	/// </summary>
	public LicenseState State { get; private set; }

	/// <summary>
	/// The licensing service this manager talks to.
	/// </summary>
	public String ServiceUrl
	{
		get { return this.m_client.ServiceUrl; }
	}

	/// <summary>
	/// Raised on the thread that made the change, after the state has been
	/// saved.
	/// </summary>
	public event EventHandler? Changed;

	/// <summary>
	/// True when SqlRestore runs on a computer that has no license key and has
	/// not shown the welcome yet.
	///
	/// A state that could not be read is not a first start: what failed was
	/// the file, so "Not licensed" must not be said as fact.
	/// </summary>
	public Boolean ShouldWelcome
	{
		// An unreadable state never triggers the welcome, even with no key, so a broken file is
		// not greeted as a first start.
		get { return !this.State.Unreadable && !this.State.HasKey && !this.State.WelcomeShown; }
	}

	public void MarkWelcomeShown ()
	{
		if (this.State.WelcomeShown)
			return;

		this.State.WelcomeShown = true;
		this.Save ();
	}

	/// <summary>
	/// One start of SqlRestore, counted licensed or not.  A state that could
	/// not be read is not saved.
	/// </summary>
	public void RegisterStart ()
	{
		// Save skips an unreadable state, so its count is lost when the application closes.
		this.State.StartCount++;
		this.Save ();
	}

	public LicenseStatus Status
	{
		get { return LicenseManager.Evaluate (this.State, this.m_utcNow ()); }
	}

	/// <summary>
	/// True when SqlRestore is not the demo copy: a licensed key, or one
	/// still waiting to be verified.
	/// </summary>
	public Boolean IsAllowed
	{
		get
		{
			var status = this.Status;
			return status == LicenseStatus.Licensed || status == LicenseStatus.Unverified;
		}
	}

	/// <summary>
	/// True when the service validates the key, inside its period.
	/// </summary>
	public Boolean IsLicensed
	{
		get { return this.Status == LicenseStatus.Licensed; }
	}

	public Boolean RenewalDue
	{
		get
		{
			// Dates at year 2100 or later, and MinValue, are taken as no real end date, so no
			// renewal is ever due for them.
			return this.HasConfirmedKey
					&& this.State.ExpiresUtc is { } expires && expires != DateTime.MinValue && expires.Year < 2100
					&& expires - this.m_utcNow () <= TimeSpan.FromDays (7);
		}
	}

	/// <summary>
	/// True when the service has said yes to the entered key: licensed now,
	/// or unverified after an earlier yes.
	/// </summary>
	private Boolean HasConfirmedKey
	{
		// An unverified key counts as confirmed only after an earlier yes; a key still awaiting
		// its first answer does not.
		get { return this.Status == LicenseStatus.Licensed || (this.Status == LicenseStatus.Unverified && this.State.LastValidatedUtc is not null && this.State.ServiceStatus == 1); }
	}

	/// <summary>
	/// Days until a licensed key stops being valid: null when the service has
	/// no end date for it (0001-01-01) and for the unlicensed.
	/// </summary>
	public Int32? DaysLeft
	{
		get
		{
			var expires = this.State.HasKey ? this.State.ExpiresUtc : null;
			if (expires is not { } end || end == DateTime.MinValue)
				return null;

			// Rounded up and floored at zero: 1.2 days left shows 2, a date already passed shows
			// 0.
			return Math.Max (0, (Int32)Math.Ceiling ((end - this.m_utcNow ()).TotalDays));
		}
	}

	/// <summary>
	/// The one-line state the About dialog shows.
	/// </summary>
	public String StatusText
	{
		get
		{
			return this.Status switch
			{
				LicenseStatus.NotLicensed =>
					"Not licensed - free preview. Export and copy write the first " +
						$"{LicenseRules.UnlicensedRowLimit:N0} rows of each table; a license key writes all rows.",
				LicenseStatus.Licensed =>
					String.IsNullOrWhiteSpace (this.State.LicensedTo)
							? "Licensed" + this.ExpiryText ()
							: "Licensed to " + this.State.LicensedTo + this.ExpiryText (),
				LicenseStatus.Expired =>
					"License expired" + this.ExpiredOn (),
				LicenseStatus.Deactivated =>
					"License deactivated" + this.MessageSuffix (),
				LicenseStatus.Unverified =>
					this.State.LastValidatedUtc is null
							? "License key entered, verification pending" + this.MessageSuffix ()
							: "License could not be re-verified since " +
								$"{this.State.LastValidatedUtc:yyyy-MM-dd}" + this.MessageSuffix (),
				LicenseStatus.Unreadable =>
					"The license file could not be read. Restart the application, or enter your license key again.",
				_ =>
					"License key invalid" + this.MessageSuffix ()
			};
		}
	}

	private String ExpiredOn ()
	{
		// A year of 1900 or earlier is treated as no date, so nothing follows "License expired".
		return this.State.ExpiresUtc is { } d && d.Year > 1900 ? $" on {d:yyyy-MM-dd}" : "";
	}

	private String ExpiryText ()
	{
		return this.State.ExpiresUtc is { } d && d != DateTime.MinValue && d.Year < 2100 ? $", valid until {d:yyyy-MM-dd}" : "";
	}

	private String MessageSuffix ()
	{
		return String.IsNullOrWhiteSpace (this.State.Message) ? "" : " (" + this.State.Message + ")";
	}

	/// <summary>
	/// Asks the service about the entered key.
	///
	/// A refused call, an unreadable answer, and a service that can not be
	/// reached are all swallowed and leave the last known state standing.
	/// </summary>
	public async Task<LicenseStatus> ValidateAsync (CancellationToken ct = default)
	{
		if (!this.State.HasKey)
		{
			// With no key there is nothing to ask; listeners are still told so they refresh.
			this.RaiseChanged ();
			return this.Status;
		}

		var sent = this.State.LicenseKey!;
		// Set before the call, so even a failed attempt leaves its time behind.
		this.State.LastAttemptUtc = this.m_utcNow ();

		try
		{
			var response =
				await this.m_client.ValidateAsync (sent, this.State.MachineName, this.State.LicensedTo, this.m_productVersion, ct)
						.ConfigureAwait (false);

			// The key may have been replaced while the call was out.
			if (!this.KeyUnchanged (sent))
				return this.Status;

			this.State.ServiceStatus = response.license_status;
			this.State.Message = response.license_message;
			// An end date is kept only for yes and expired answers and only after 1900; any other
			// answer clears it.
			this.State.ExpiresUtc =
				(response.license_status is 1 or 3)
						&& response.license_expirationdate is { } expires && expires.Year > 1900
								? DateTime.SpecifyKind (expires, DateTimeKind.Utc)
								: null;
			if (!String.IsNullOrWhiteSpace (response.licensed_to))
				this.State.LicensedTo = response.licensed_to;
			// Set only on a real answer; a failed attempt leaves it alone, so the thirty-day
			// window counts from the last answer.
			this.State.LastValidatedUtc = this.m_utcNow ();
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			// The state is what the service last said: no connection, no
			// change.  The message lets the About dialog say WHY the last
			// attempt could not be made -- a timed out call is said to be
			// one, so it can be told from a service that could not be
			// reached at all.
			if (!this.KeyUnchanged (sent))
				return this.Status;

			this.State.Message = ex is OperationCanceledException
					? "License service not reachable: no answer within the time limit"
					: "License service not reachable: " + ex.Message;
		}

		// The failure path also saves, so the reason stays readable after a restart.
		this.Save ();

		return this.Status;
	}

	/// <summary>
	/// Takes a key in and validates it.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// The key is not a GUID.  The service is not asked about a thing that
	/// can not be one.
	/// </exception>
	public Task<LicenseStatus> ApplyKeyAsync (String key, CancellationToken ct = default)
	{
		key = key.Trim ();
		if (!Guid.TryParse (key, out var parsed))
			throw new ArgumentException ("A license key looks like 12345678-1234-1234-1234-123456789abc.");

		// Canonical text: what the service is sent is the key in the "D"
		// formatting, not whatever casing or braces were pasted.
		var text = parsed.ToString ();
		// Re-entering the same key, in any casing, keeps its verdict and only asks again.
		if (!String.Equals (text, this.State.LicenseKey, StringComparison.OrdinalIgnoreCase))
		{
			this.State.LicenseKey = text;
			this.State.KeyEnteredUtc = this.m_utcNow ();

			// A fresh key has no verdict of its own yet.
			this.State.Unreadable = false;
			this.State.LastValidatedUtc = null;
			this.State.ServiceStatus = 0;
			this.State.ExpiresUtc = null;
			this.State.Message = null;
			// The machine is recorded per key entry, not per validation.
			this.State.MachineName = Environment.MachineName;
		}

		return this.ValidateAsync (ct);
	}

	/// <summary>
	/// Forgets the license key and everything the service said about it,
	/// LicensedTo too: it is licensee details, to be cleared with the key.
	/// </summary>
	public void RemoveKey ()
	{
		this.State.LicenseKey = null;
		this.State.KeyEnteredUtc = null;
		this.State.LastValidatedUtc = null;
		this.State.ServiceStatus = 0;
		this.State.ExpiresUtc = null;
		this.State.LicensedTo = null;
		this.State.Message = null;
		this.Save ();
	}

	/// <summary>
	/// The state under its rules.
	///
	/// A key never answered is Unverified for three days after it was
	/// entered, then Invalid.  A key the service said yes to is Licensed for
	/// thirty days after the last answer, then Unverified, and Expired once
	/// its end date has passed.
	/// </summary>
	public static LicenseStatus Evaluate (LicenseState s, DateTime utcNow)
	{
		if (s.HasKey)
		{
			// Never validated: a key newly entered gets a grace window to be
			// asked about.
			if (s.LastValidatedUtc is null)
			{
				// A missing entry time counts as now, so such a key stays Unverified. Entered on
				// the 1st at noon, it turns Invalid after the 4th at noon.
				return utcNow - (s.KeyEnteredUtc ?? utcNow) <= TimeSpan.FromDays (3)
					? LicenseStatus.Unverified
					: LicenseStatus.Invalid;
			}

			switch (s.ServiceStatus)
			{
				case 2: // deactivated
					return LicenseStatus.Deactivated;

				case 3: // expired
					return LicenseStatus.Expired;

				case 1: // yes
					// An end date wins over the thirty days: a yes whose end date has passed is
					// Expired whenever it was answered.
					return s.ExpiresUtc is { } end && end != DateTime.MinValue && end < utcNow
							? LicenseStatus.Expired
							: (utcNow - s.LastValidatedUtc.Value) <= TimeSpan.FromDays (30) ? LicenseStatus.Licensed : LicenseStatus.Unverified;

				default:
					return LicenseStatus.Invalid;
			}
		}

		// Only a keyless state reports Unreadable; a key entered since is judged on its own.
		return s.Unreadable ? LicenseStatus.Unreadable : LicenseStatus.NotLicensed;
	}

	private void Save ()
	{
		// A settings file that will not write is no reason to stop the check:
		// the state is simply asked about again next time.
		try
		{
			// An unreadable state is never written, so it cannot overwrite the file that failed to
			// read.
			if (!this.State.Unreadable)
				this.m_store.Save (this.State);
		}
		catch
		{
			// Not fatal: the state is simply asked about again next time.
		}

		// Listeners hear of the change even when the write failed.
		this.RaiseChanged ();
	}

	private void RaiseChanged ()
	{
		var changed = this.Changed;
		if (changed is null)
			return;

		// Each handler is called on its own so one exception cannot end the loop.
		foreach (EventHandler handler in changed.GetInvocationList ())
		{
			try
			{
				handler (this, EventArgs.Empty);
			}
			catch
			{
				// One misbehaving subscriber must not stop the others
				// hearing about the state.
			}
		}
	}

	private Boolean KeyUnchanged (String sent)
	{
		// Keys are compared ignoring case, matching how ApplyKeyAsync spots a repeated key.
		return String.Equals (this.State.LicenseKey, sent, StringComparison.OrdinalIgnoreCase);
	}
}

/// <summary>
/// What SqlRestore knows about its license, as last saved.
/// </summary>
public sealed class LicenseState
{
	/// <summary>
	/// The computer the key was entered on.
	/// </summary>
	public String MachineName { get; set; } = Environment.MachineName;

	/// <summary>Entered by the user; null when none has.</summary>
	public String? LicenseKey { get; set; }

	/// <summary>When the key was put in, in UTC.</summary>
	public DateTime? KeyEnteredUtc { get; set; }

	/// <summary>Who the service says the key is for.</summary>
	public String? LicensedTo { get; set; }

	/// <summary>
	/// When the key stops working, in UTC: the service's license_expirationdate.
	/// </summary>
	public DateTime? ExpiresUtc { get; set; }

	/// <summary>
	/// The service's last license_status: 0 = no, 1 = yes, 2 = deactivated,
	/// 3 = expired.
	/// </summary>
	public Int32 ServiceStatus { get; set; }

	/// <summary>
	/// The service's last validation message, or why the service could not
	/// be reached.
	/// </summary>
	public String? Message { get; set; }

	public DateTime? LastValidatedUtc { get; set; }

	public DateTime? LastAttemptUtc { get; set; }

	/// <summary>
	/// True once the welcome has been shown; see LicenseManager.ShouldWelcome.
	/// </summary>
	public Boolean WelcomeShown { get; set; }

	public Int32 StartCount { get; set; }

	/// <summary>
	/// The file could not be read: the state is not saved, and without a key
	/// it reads as LicenseStatus.Unreadable until a key is entered again.
	/// </summary>
	[JsonIgnore]
	public Boolean Unreadable { get; set; }

	/// <summary>
	/// Computed from the key, so not written to the file; a blank key counts as none.
	/// </summary>
	[JsonIgnore]
	public Boolean HasKey
	{
		get { return !String.IsNullOrWhiteSpace (this.LicenseKey); }
	}
}
