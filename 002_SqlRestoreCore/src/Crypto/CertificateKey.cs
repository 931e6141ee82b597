using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlRestore.Core.Crypto;

/// <summary>
/// A certificate that can decrypt database encryption keys: its public part
/// (the .cer) plus its RSA private key (the .pvk).
/// </summary>
public sealed class CertificateKey : IDisposable
{
    public string Thumbprint { get; }

    public string Subject { get; }

    public RSA PrivateKey { get; }

    private CertificateKey(string thumbprint, string subject, RSA privateKey)
    {
        Thumbprint = thumbprint;
        Subject = subject;
        PrivateKey = privateKey;
    }

    /// <param name="certificatePath">The .cer file.</param>
    /// <param name="privateKeyPath">The .pvk file.</param>
    /// <param name="password">The password of the .pvk file, empty when it has none.</param>
    public static CertificateKey Load(string certificatePath, string privateKeyPath, string password)
    {
        using var certificate = X509CertificateLoader.LoadCertificateFromFile(certificatePath);
        // The public key is checked first, so a certificate without one fails before the private
        // key is read.
        using var publicKey = certificate.GetRSAPublicKey() ?? throw new CryptographicException("The certificate has no RSA key.");
        var privateKey = PvkReader.Read(privateKeyPath, password);

        // The moduli are compared so that a .pvk from another certificate fails here rather than
        // later as a failed decryption of every key.
        if (!publicKey.ExportParameters(false).Modulus.AsSpan().SequenceEqual(privateKey.ExportParameters(false).Modulus!))
        {
            // The private key is disposed here because ownership passes to the returned object
            // only on success.
            privateKey.Dispose();
            throw new CryptographicException("The private key file does not belong to this certificate.");
        }

        // The certificate itself is disposed on return; only its thumbprint and subject strings
        // are kept.
        return new CertificateKey(certificate.Thumbprint, certificate.Subject, privateKey);
    }

    /// <summary>
    /// Decrypts SQL Server's RSA ciphertext, or null when this certificate
    /// is not the one that encrypted it. SQL Server's ciphertext is little-endian,
    /// .NET's is big-endian, so it is reversed first. PKCS#1 v1.5 is tried first,
    /// then the RSA-OAEP variants.
    /// </summary>
    public byte[]? TryDecrypt(ReadOnlySpan<byte> sqlServerCiphertext)
    {
        var bigEndian = sqlServerCiphertext.ToArray();
        // Reversed into a copy so the caller's span is left unchanged.
        Array.Reverse(bigEndian);

        // A wrong certificate makes every padding throw, so reaching the end of the loop means
        // null, not an exception.
        foreach (var padding in new[] { RSAEncryptionPadding.Pkcs1, RSAEncryptionPadding.OaepSHA256, RSAEncryptionPadding.OaepSHA1 })
        {
            try
            {
                return PrivateKey.Decrypt(bigEndian, padding);
            }
            catch (CryptographicException)
            {
                // Try the next padding.
            }
        }

        return null;
    }

    public void Dispose() => PrivateKey.Dispose();
}

/// <summary>
/// Backup data is encrypted with a certificate that is not on this computer
/// (backup certificate encryption, SQL Server 2014+).
/// </summary>
public sealed class EncryptedBackupException(string message, string? thumbprint = null) : Exception(message)
{
    public string? Thumbprint { get; } = thumbprint;
}
