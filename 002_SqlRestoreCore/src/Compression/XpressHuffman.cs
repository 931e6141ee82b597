namespace SqlRestore.Core.Compression;

/// <summary>
/// The LZ77+Huffman decompression of [MS-XCA]. Not read yet.
/// </summary>
public static class XpressHuffman
{
    private const string NotRead = "Xpress Huffman compressed data is not read yet.";

    public static void Decompress(ReadOnlySpan<byte> input, Span<byte> output) => throw new NotSupportedException(NotRead);

    public static byte[] DecompressChunk(ReadOnlySpan<byte> input) => throw new NotSupportedException(NotRead);
}
