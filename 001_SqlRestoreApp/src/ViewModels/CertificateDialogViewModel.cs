namespace SqlRestore.App.ViewModels;

using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlRestore.App.Services;

/// <summary>
/// Asks for a certificate of the user - the .cer file, the private key and the password of the private key.
///
/// These are the files written by BACKUP CERTIFICATE .. TO FILE. When a .cer file is chosen and a .pvk file
/// with the same name lies next to it, that file is taken as the private key.
/// </summary>
/// <param name="requiredThumbprint">
/// The thumbprint written in the backup, when known. When given, only the certificate with this thumbprint
/// can be added.
/// </param>
public partial class CertificateDialogViewModel(string? requiredThumbprint) : ObservableObject
{
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanAdd))]
	private string certificatePath = "";

	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanAdd))]
	private string privateKeyPath = "";

	[ObservableProperty] public partial string? Error { get; set; }

	public string? RequiredThumbprint { get; } = requiredThumbprint;

	public bool HasRequiredThumbprint => this.RequiredThumbprint is not null;

	public string Intro => this.HasRequiredThumbprint
		? "This backup can only be read with the certificate that encrypted it and its private key. Choose the files written by BACKUP CERTIFICATE and enter the password of the private key."
		: "Encrypted backups (TDE, or made WITH ENCRYPTION) can only be read with the certificate that encrypted them and its private key. Choose the files written by BACKUP CERTIFICATE and enter the password of the private key.";

	public string? Password { get; set; }

	/// <summary>
	/// Only checks that both paths are filled in; whether the files exist and open is left to
	/// TryAdd.
	/// </summary>
	public bool CanAdd => this.CertificatePath.Trim().Length > 0 && this.PrivateKeyPath.Trim().Length > 0;

	/// <summary>The certificate that was added, if any.</summary>
	public LoadedCertificate? Result { get; private set; }

	[RelayCommand]
	private void BrowseCertificate()
	{
		var path = DialogService.OpenFile("Certificate files (*.cer;*.crt)|*.cer;*.crt|All files (*.*)|*.*", FolderOf(this.CertificatePath));
		if (path is not null) this.CertificatePath = path;
	}

	[RelayCommand]
	private void BrowsePrivateKey()
	{
		// With no key chosen yet, the browser opens in the certificate's folder, where the .pvk
		// usually lies.
		var path = DialogService.OpenFile("Private key files (*.pvk)|*.pvk|All files (*.*)|*.*", FolderOf(this.PrivateKeyPath) ?? FolderOf(this.CertificatePath));
		if (path is not null) this.PrivateKeyPath = path;
	}

	partial void OnCertificatePathChanged(string value)
	{
		// Only fills an empty key path, so a key the user chose is never replaced when the
		// certificate path changes later.
		if (this.PrivateKeyPath.Length == 0 && value.EndsWith(".cer", StringComparison.OrdinalIgnoreCase))
		{
			// the files are usually backed up (and thus picked out) together
			var keyFile = Path.ChangeExtension(value.Trim().Trim('"'), ".pvk");
			if (File.Exists(keyFile)) this.PrivateKeyPath = keyFile;
		}
		// A changed path makes the last error stale.
		this.Error = null;
	}

	partial void OnPrivateKeyPathChanged(string value) => this.Error = null;

	private static string? FolderOf(string path)
	{
		try
		{
			// Path.GetDirectoryName can throw ArgumentException on illegal characters in typed
			// text; that case is caught below and gives no start folder.
			var folder = path.Length > 0 ? Path.GetDirectoryName(path.Trim().Trim('"')) : null;
			return folder is not null && folder.Length > 0 && Directory.Exists(folder) ? folder : null;
		}
		catch (ArgumentException) { return null; }
	}

	/// <returns>True when the certificate was added.</returns>
	public bool TryAdd()
	{
		try
		{
			var loaded = CertificateService.Load(this.CertificatePath, this.PrivateKeyPath, this.Password);
			if (this.RequiredThumbprint is not null
				&& !loaded.Key.Thumbprint.Equals(this.RequiredThumbprint, StringComparison.OrdinalIgnoreCase))
			{
				// Shows both thumbprints and the subject, so the user can see which certificate
				// they picked and which one the backup needs.
				this.Error = $"This is the certificate {loaded.Key.Thumbprint} ({loaded.Key.Subject}), but the backup needs the certificate {this.RequiredThumbprint}.";
				// The rejected certificate is never handed out as Result, so it is disposed here;
				// on success the caller owns Result and its key.
				loaded.Key.Dispose();
				return false;
			}
			this.Result = loaded;
			this.Error = null;
			return true;
		}
		catch (CertificateException error)
		{
			this.Error = error.Message;
			return false;
		}
	}
}
