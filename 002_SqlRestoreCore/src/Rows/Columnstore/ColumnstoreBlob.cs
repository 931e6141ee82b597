using System.Buffers.Binary;
using SqlRestore.Core.Compression;

namespace SqlRestore.Core.Rows.Columnstore;

/// <summary>
/// Unwraps Columnstore blobs of a version below zero: after a 4-byte prefix they are a run of chunks,
/// each with its length and stored size, XPRESS Huffman compressed unless stored as is.
/// </summary>
internal static class ColumnstoreBlob
{
    public static byte[] Unwrap(byte[] blob, int version, string what)
    {
        if (version >= 0)
        {
            return blob;
        }

        if (blob.Length < 12)
        {
            throw new InvalidDataException($"Columnstore {what} is shorter than its prefix.");
        }

        using var output = new MemoryStream();
        int at = 4;
        // Chunks run until fewer than 8 bytes remain for another chunk header, so trailing bytes
        // shorter than a header are ignored.
        while (at + 8 <= blob.Length)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(at));
            int xpress = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(at + 4));
            at += 8;
            // Lengths are checked before use so a damaged header cannot read past the blob or grow
            // the output beyond what a byte array holds.
            if (length < 0 || xpress < 0 || at + xpress > blob.Length || output.Length + length > int.MaxValue)
            {
                throw new InvalidDataException($"Columnstore {what} has a damaged chunk ({length}, {xpress} bytes).");
            }

            // A chunk whose stored size equals its length was kept uncompressed and is copied as
            // is.
            if (xpress == length)
            {
                output.Write(blob, at, length); // Stored when compressing would not have paid off.
            }
            else
            {
                var part = new byte[length];
                // The chunk's length sizes the output buffer, so each chunk must decompress to
                // exactly that many bytes.
                XpressHuffman.Decompress(blob.AsSpan(at, xpress), part);
                output.Write(part);
            }

            at += xpress;
        }

        return output.ToArray();
    }
}
