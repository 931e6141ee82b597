using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SqlRestore.App.Models;
using SqlRestore.Core.Crypto;

namespace SqlRestore.App.Services;

/// <summary>A certificate on disk whose private key was loaded, ready to decrypt a backup.</summary>
/// <param name="Key">What the engine uses to decrypt a backup that names this certificate.</param>
/// <param name="Saved">What the list keeps: where the files are and how to unlock the key next time.</param>
public sealed record LoadedCertificate(CertificateKey Key, SavedCertificate Saved);

/// <summary>
/// Loads the certificate and private key the operator points at, and proves they belong together.
///
/// SQL Server writes the two as a pair: BACKUP CERTIFICATE produces the .cer and the .pvk.
/// </summary>
public static class CertificateService
{
    /// <summary>
    /// Loads one certificate. Throws <see cref="CertificateException"/> when the files are missing, belong
    /// to different certificates, or the password is wrong — never a raw stack trace, because the operator
    /// reads this message.
    /// </summary>
    public static LoadedCertificate Load(string certificatePath, string privateKeyPath, string password)
    {
        // Paths pasted from Explorer's "Copy as path" arrive wrapped in quotes; stripping them and
        // surrounding spaces lets File.Exists see the real path.
        certificatePath = certificatePath.Trim().Trim('"');
        privateKeyPath = privateKeyPath.Trim().Trim('"');

        if (certificatePath.Length == 0)
            throw new CertificateException("Choose the certificate file (.cer).");
        if (privateKeyPath.Length == 0)
            throw new CertificateException("Choose the private key file (.pvk).");
        if (!File.Exists(certificatePath))
            throw new CertificateException($"The certificate file does not exist: {certificatePath}");
        if (!File.Exists(privateKeyPath))
            throw new CertificateException($"The private key file does not exist: {privateKeyPath}");

        // The .cer carries the expiry; the private key file does not.
        DateTime? notAfter;
        // The certificate is opened once on its own just to read NotAfter, and disposed at once;
        // an unreadable .cer is reported here, before the key pair is tried.
        try
        {
            using var cert = X509CertificateLoader.LoadCertificateFromFile(certificatePath);
            notAfter = cert.NotAfter;
        }
        catch (CryptographicException)
        {
            throw new CertificateException("The certificate file could not be read. Choose the .cer file written by BACKUP CERTIFICATE.");
        }

        CertificateKey key;
        try
        {
            key = CertificateKey.Load(certificatePath, privateKeyPath, password);
        }
        catch (CryptographicException mismatch) when (mismatch.Message.Contains("does not belong", StringComparison.OrdinalIgnoreCase))
        {
            throw new CertificateException("The private key file does not belong to this certificate. Choose the .pvk file that was written together with this .cer file.");
        }
        catch (CryptographicException badPassword) when (badPassword.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            // An empty password gets its own message, since the operator has most likely left the
            // field blank rather than typed the wrong one.
            throw new CertificateException(string.IsNullOrEmpty(password)
                ? "The private key file is protected with a password. Enter the password used in BACKUP CERTIFICATE … ENCRYPTION BY PASSWORD."
                : "The password is wrong for this private key file.");
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or IOException)
        {
            throw new CertificateException($"The certificate could not be loaded: {ex.Message}");
        }

        var saved = new SavedCertificate
        {
            CertificatePath = Path.GetFullPath(certificatePath),
            PrivateKeyPath = Path.GetFullPath(privateKeyPath),
            ProtectedPassword = CredentialProtector.Protect(password),
            Thumbprint = key.Thumbprint,
            Subject = key.Subject,
            NotAfter = notAfter,
            Added = DateTime.Now,
        };

        return new LoadedCertificate(key, saved);
    }

    /// <summary>
    /// Loads every saved certificate that still loads. One that no longer loads is skipped and reported
    /// through <paramref name="problems"/>, so one unreadable certificate does not lock the operator out of
    /// every backup set that the others could have decrypted.
    /// </summary>
    public static IReadOnlyList<CertificateKey> LoadAll(IEnumerable<SavedCertificate> saved, ICollection<string>? problems = null)
    {
        var keys = new List<CertificateKey>();
        foreach (var entry in saved)
        {
            try
            {
                // Each saved entry goes back through Load, so it gets the same existence, pairing
                // and password checks as when it was first added.
                var loaded = Load(entry.CertificatePath, entry.PrivateKeyPath, CredentialProtector.Unprotect(entry.ProtectedPassword));
                keys.Add(loaded.Key);
            }
            catch (CertificateException ex)
            {
                // The saved subject and thumbprint name the entry, because the certificate itself
                // may be the part that no longer loads.
                problems?.Add($"{entry.Subject} ({entry.Thumbprint}): {ex.Message}");
            }
        }
        return keys;
    }
}

/// <summary>A certificate could not be loaded. The message is the operator's; the one callers show.</summary>
public sealed class CertificateException : Exception
{
    public CertificateException(string message) : base(message) { }
}
