using System.Buffers.Binary;
using System.Security.Cryptography;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Crypto;

/// <summary>
/// Transparent Data Encryption: encrypted pages are AES-CBC encrypted with the
/// database encryption key; the 96-byte page header stays in the clear.
/// </summary>
/// <remarks>
/// The initialization vector is the 6-byte page id from the page header (offset 32),
/// padded with zeros to 16 bytes.
/// </remarks>
public sealed class TdeDecryptor : IDisposable
{
    public const ushort EncryptedFlag = 0x0800;

    /// <summary>
    /// The boot page is page 9 of file 1.
    /// </summary>
    private const int BootPageNumber = 9;

    private readonly Aes _aes;

    public string Algorithm { get; }

    private TdeDecryptor(byte[] key, string algorithm)
    {
        _aes = Aes.Create();
        _aes.Key = key;
        Algorithm = algorithm;
    }

    /// <summary>The page the database encryption key is stored in.</summary>
    public static PageId BootPage => new(1, BootPageNumber);

    /// <summary>
    /// The flag bits are the 16-bit little-endian value at offset 4 of the page header.
    /// </summary>
    public static bool IsEncrypted(ReadOnlySpan<byte> pageHeader) => IsEncryptedFlags(BinaryPrimitives.ReadUInt16LittleEndian(pageHeader[4..]));

    public static bool IsEncryptedFlags(ushort flagBits) => (flagBits & EncryptedFlag) != 0;

    /// <summary>
    /// Finds the encrypted database encryption key inside a decrypted boot page: the
    /// first run that looks like a certificate-encrypted key blob (a 20-byte thumbprint,
    /// then a length of 128, 256, 384 or 512, the RSA modulus size of the encrypting
    /// certificate).
    /// </summary>
    public static (string Thumbprint, byte[] Key)? FindEncryptedKey(ReadOnlySpan<byte> bootPage)
    {
        // The search starts after the 96-byte page header and takes the first match. Each
        // candidate needs 28 bytes: a length of 20, the thumbprint, and a key length.
        for (var offset = PageHeader.Size; offset + 4 + 20 + 4 <= bootPage.Length; offset++)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(bootPage[offset..]) != 20)
            {
                continue;
            }

            var thumbprint = bootPage.Slice(offset + 4, 20);
            var length = BinaryPrimitives.ReadInt32LittleEndian(bootPage[(offset + 24)..]);

            // The key lengths allowed are the modulus sizes of 1024, 2048, 3072 and 4096-bit RSA.
            if (length is not (128 or 256 or 384 or 512) || offset + 28 + length > bootPage.Length)
            {
                continue;
            }

            // An all-zero thumbprint is what an unused structure looks like.
            if (thumbprint.IndexOfAnyExcept((byte)0) < 0)
            {
                continue;
            }

            return (Convert.ToHexString(thumbprint), bootPage.Slice(offset + 28, length).ToArray());
        }

        return null;
    }

    public static TdeDecryptor Create(CertificateKey certificate, ReadOnlySpan<byte> encryptedKey)
    {
        var symmetricKey = SymmetricKeyBlob.Decrypt(certificate, encryptedKey, "database encryption key");

        // This also rejects a non-AES key before the constructor would use it as an AES key.
        if (!symmetricKey.IsAes)
        {
            throw new CryptographicException("Databases encrypted with " + symmetricKey.Algorithm + " are not supported yet.");
        }

        return new TdeDecryptor(symmetricKey.Key, symmetricKey.Algorithm);
    }

    public void Decrypt(Span<byte> page)
    {
        Span<byte> iv = stackalloc byte[16];
        // stackalloc memory is not guaranteed to be zero, so the IV is cleared before the 6-byte
        // page id is copied in.
        iv.Clear();

        // The page id from the header, the rest of the IV stays zero.
        page.Slice(32, 6).CopyTo(iv);

        Span<byte> data = page[PageHeader.Size..];
        // The ciphertext is decrypted in place with no padding. The data after the header must be
        // a whole number of 16-byte blocks, or DecryptCbc throws.
        _aes.DecryptCbc(data, iv, data, PaddingMode.None);
    }

    public void Dispose() => _aes.Dispose();
}
