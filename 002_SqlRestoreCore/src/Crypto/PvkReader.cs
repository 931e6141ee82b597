using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SqlRestore.Core.Crypto;

/// <summary>
/// Reads certificate private keys stored in the proprietary .pvk format, used by
/// SQL Server's backup and TDE certificates. .NET has no PVK support of its own.
/// </summary>
/// <remarks>
/// Format: a 24-byte header — magic 0xB0B5F11E, reserved, key type, encrypted flag
/// (non-zero = a password is needed), salt length, key length, all little-endian —
/// followed by the salt and the (then encrypted) private key blob: an 8-byte BLOBHEADER
/// plus an RSAPUBKEY plus the key material the way Windows CryptoAPI writes it
/// (all numbers little-endian).
/// </remarks>
public static class PvkReader
{
    private const uint Magic = 0xB0B5F11E;
    private const int HeaderSize = 24;
    private const int BlobHeaderSize = 8;

    /// <summary>
    /// Reads a .pvk file. An encrypted key is decrypted with RC4, keyed by the SHA-1
    /// hash of salt and password: first as a 128-bit key, then as a 40-bit key padded
    /// with zeros.
    /// </summary>
    public static RSA Read(byte[] pvk, string password)
    {
        if (pvk.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(pvk) != Magic)
        {
            throw new InvalidDataException("This is not a private key (.pvk) file.");
        }

        // Offsets 12, 16 and 20 are the encrypted flag, the salt length and the key length from
        // the 24-byte header.
        var encrypted = BinaryPrimitives.ReadUInt32LittleEndian(pvk.AsSpan(12)) != 0;
        var saltLength = BinaryPrimitives.ReadInt32LittleEndian(pvk.AsSpan(16));
        var keyLength = BinaryPrimitives.ReadInt32LittleEndian(pvk.AsSpan(20));

        // The sum is computed as a long so that large lengths from a damaged file cannot overflow
        // past the bounds check.
        if (saltLength < 0 || keyLength <= BlobHeaderSize || HeaderSize + (long)saltLength + keyLength > pvk.Length)
        {
            throw new InvalidDataException("The private key file is damaged.");
        }

        var salt = pvk.AsSpan(HeaderSize, saltLength);
        var blob = pvk.AsSpan(HeaderSize + saltLength, keyLength).ToArray();

        if (!encrypted)
        {
            return Import(blob);
        }

        // An encrypted key with no password fails here, instead of being reported as a wrong
        // password.
        if (string.IsNullOrEmpty(password))
        {
            throw new CryptographicException("The private key file needs a password.");
        }

        // The password is turned into bytes as ASCII, so non-ASCII characters become '?' and two
        // such passwords can produce the same key.
        byte[] secret = [.. salt, .. Encoding.ASCII.GetBytes(password)];
        byte[] hash = SHA1.HashData(secret);
        // The 40-bit variant takes 5 hash bytes followed by 11 zero bytes, which keeps the RC4 key
        // at 16 bytes.
        byte[][] keys = [hash[..16], [.. hash[..5], .. new byte[11]]];

        foreach (var key in keys)
        {
            // Each attempt works on a fresh copy because RC4 decrypts in place.
            var decrypted = (byte[])blob.Clone();
            // Only the part after the 8-byte BLOBHEADER is encrypted.
            Rc4(key, decrypted.AsSpan(BlobHeaderSize));

            // The "RSA2" magic of a private RSAPUBKEY is the only check that a password is
            // correct.
            if (Encoding.ASCII.GetString(decrypted, BlobHeaderSize, 4) == "RSA2")
            {
                return Import(decrypted);
            }
        }

        throw new CryptographicException("The password of the private key file is wrong.");
    }

    public static RSA Read(string path, string password) => Read(File.ReadAllBytes(path), password);

    private static RSA Import(byte[] privateKeyBlob)
    {
        // BLOBHEADER (8) + RSAPUBKEY (12), then the key as of CryptoAPI.
        if (privateKeyBlob.Length < 20)
        {
            throw new InvalidDataException("The private key file is damaged.");
        }

        // Offset 12 is the bit length and offset 16 the public exponent, both inside the
        // RSAPUBKEY.
        var bits = BinaryPrimitives.ReadInt32LittleEndian(privateKeyBlob.AsSpan(12));
        var exponent = BinaryPrimitives.ReadUInt32LittleEndian(privateKeyBlob.AsSpan(16));
        var size = bits / 8;
        var halfSize = bits / 16;
        var pos = 20;

        byte[] Next(int length)
        {
            // AsSpan throws if the blob is too short, which the bounds check below rules out
            // first.
            var value = privateKeyBlob.AsSpan(pos, length).ToArray();
            pos += length;
            Array.Reverse(value);
            return value;
        }

        // The fields are 2 of full modulus size (modulus and D) plus 5 of half size (P, Q, DP, DQ,
        // InverseQ). For 2048 bits that is 20 + 512 + 640 = 1172 bytes.
        if (bits is < 512 or > 16384 || bits % 16 != 0 || pos + 2 * size + 5 * halfSize > privateKeyBlob.Length)
        {
            throw new InvalidDataException("The private key file is damaged.");
        }

        var parameters = new RSAParameters
        {
            Modulus = Next(size),
            P = Next(halfSize),
            Q = Next(halfSize),
            DP = Next(halfSize),
            DQ = Next(halfSize),
            InverseQ = Next(halfSize),
            D = Next(size),
            Exponent = TrimLeadingZeros([.. BitConverter.GetBytes(exponent).Reverse()]),
        };

        var rsa = RSA.Create();
        rsa.ImportParameters(parameters);
        return rsa;
    }

    private static byte[] TrimLeadingZeros(byte[] v)
    {
        var i = 0;

        // At least one byte is always kept, so an exponent of zero stays a single zero byte.
        while (i < v.Length - 1 && v[i] == 0)
        {
            i++;
        }

        return v[i..];
    }

    private static void Rc4(ReadOnlySpan<byte> key, Span<byte> data)
    {
        Span<byte> s = stackalloc byte[256];

        for (var i = 0; i < 256; i++)
        {
            s[i] = (byte)i;
        }

        var j = 0;

        for (var i = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }

        var i2 = 0;
        var j2 = 0;

        for (var n = 0; n < data.Length; n++)
        {
            i2 = (i2 + 1) & 0xFF;
            j2 = (j2 + s[i2]) & 0xFF;
            (s[i2], s[j2]) = (s[j2], s[i2]);
            data[n] ^= s[(s[i2] + s[j2]) & 0xFF];
        }
    }
}
