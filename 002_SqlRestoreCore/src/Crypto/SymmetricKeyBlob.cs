using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SqlRestore.Core.Crypto;

/// <summary>
/// A SQL Server symmetric key as a key blob: a BLOBHEADER carrying the algorithm id,
/// the key length and the raw key.
/// </summary>
public sealed record SymmetricKeyBlob(string Algorithm, byte[] Key)
{
    public bool IsAes => Algorithm.StartsWith("AES", StringComparison.Ordinal);

    /// <summary>
    /// Decrypts a key that a certificate encrypted (what sits in backup
    /// encryption-key tables and in database boot pages) and reads its key blob.
    /// </summary>
    public static SymmetricKeyBlob Decrypt(CertificateKey certificate, ReadOnlySpan<byte> encryptedKey, string what)
    {
        var blob = certificate.TryDecrypt(encryptedKey)
            ?? throw new CryptographicException("The certificate does not decrypt the " + what + ".");

        return Parse(blob) ?? throw new CryptographicException("Unknown " + what + " format.");
    }

    public static SymmetricKeyBlob? Parse(ReadOnlySpan<byte> blob)
    {
        // BLOBHEADER (with its algorithm id) + key size + the key itself.
        if (blob.Length < 12 || blob[0] != 8)
        {
            return null;
        }

        var algId = BinaryPrimitives.ReadUInt32LittleEndian(blob[4..]);
        var keyLength = BinaryPrimitives.ReadInt32LittleEndian(blob[8..]);

        // A length of zero or less, or one that runs past the end, returns null so that Decrypt
        // can report it as an unknown format.
        if (keyLength <= 0 || 12 + keyLength > blob.Length)
        {
            return null;
        }

        var algorithm = algId switch
        {
            0x660E => "AES_128",
            0x660F => "AES_192",
            0x6610 => "AES_256",
            0x6603 => "TRIPLE_DES_3KEY",
            _ => $"0x{algId:X}",
        };

        return new SymmetricKeyBlob(algorithm, blob.Slice(12, keyLength).ToArray());
    }

    public Aes CreateAes()
    {
        if (!IsAes)
        {
            throw new CryptographicException("Data encrypted with " + Algorithm + " cannot be read yet; only AES is supported.");
        }

        var aes = Aes.Create();
        // Setting the key selects AES-128, 192 or 256 from its length.
        aes.Key = Key;
        return aes;
    }
}
