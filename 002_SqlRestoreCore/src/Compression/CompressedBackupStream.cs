using System.Buffers.Binary;
using SqlRestore.Core.Crypto;

namespace SqlRestore.Core.Compression;

/// <summary>
/// The unpacked MTF stream of a compressed backup ("MSSQLBAK" container), read-only and
/// seekable. Opening walks the record headers once to build the table of records; a read decodes
/// only the records it needs, since every record decodes on its own.
/// </summary>
public sealed class CompressedBackupStream : Stream
{
    private const int FirstRecord = 0x1E0;
    // The only flag word seen: a compressed container without encryption (two samples).
    private const uint CompressedFlags = 3;

    private readonly Stream _inner;
    // The records that produce output, in order: where their output starts, where their bytes
    // are in the file, their compressed length (-1 for a raw 512-byte block) and output length.
    private readonly List<(long Start, long FileOffset, int Stored, int Length)> _records = new();
    private int _current = -1;
    private byte[] _data = [];
    private long _position;

    public CompressedBackupStream(Stream inner)
    {
        _inner = inner;
        long length = inner.Length, at = FirstRecord, start = 0;
        while (at < length)
        {
            // Padding, raw blocks and compressed records need 4 bytes of header; an index record 36.
            var header = ReadAt(inner, at, (int)Math.Min(36, length - at));
            if (header == null || header.Length < 4)
                throw new InvalidDataException($"The compressed backup ends inside its record at offset {at}.");
            byte kind = header[0];
            long total;
            if (kind == 0x21)
            {
                int stored = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
                _records.Add((start, at + 28, stored, header[1] * 512));
                start += header[1] * 512;
                total = 28 + stored;
            }
            else if (kind == 0x24)
                total = 24 + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
            else if (kind == 0x2C)
                // A header cut short counts as running to past the end of the file.
                total = header.Length == 36 ? 24 + BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(32)) : length;
            else if (at % 512 == 0 && header.AsSpan(0, 4).IndexOfAnyExceptInRange((byte)'A', (byte)'Z') < 0)
            {
                // A raw MTF block (SFMB in the samples), copied as it is.
                _records.Add((start, at, -1, 512));
                start += 512;
                total = 512;
            }
            else
                throw new InvalidDataException($"The compressed backup holds a record of unknown kind 0x{kind:X2} at offset {at}. " +
                    "It may be encrypted, or written in a form that cannot be read yet.");
            if (at + total > length)
                throw new InvalidDataException($"The compressed backup ends inside its record at offset {at}.");
            at += total;
        }
        Length = start;
    }

    /// <summary>
    /// Would read a container whose blocks are encrypted with <paramref name="key"/>; how such a
    /// container keeps its records is not known (no sample), so it is refused.
    /// </summary>
    public CompressedBackupStream(Stream inner, SymmetricKeyBlob key)
        => throw new NotSupportedException("Encrypted compressed backups cannot be read yet: the layout of their encrypted records is not known.");

    public static bool IsCompressedBackup(Stream stream) => ReadAt(stream, 0, 8) is { } magic && "MSSQLBAK"u8.SequenceEqual(magic);

    public static uint ReadFlags(Stream stream)
        => ReadAt(stream, 0x0C, 4) is { } word ? BinaryPrimitives.ReadUInt32LittleEndian(word)
            : throw new InvalidDataException("The compressed backup ends inside its file header.");

    public static bool IsCompressedFlag(uint flags) => flags == CompressedFlags;

    // No bit of the flag word is known to mark encryption: only unencrypted containers have been
    // seen. An encrypted one is expected to fail the record walk and be reported as unreadable.
    public static bool IsEncryptedFlag(uint flags) => false;

    public static bool HasEncryptedBlocks(uint flags) => false;

    // Where an encrypted container keeps its certificate thumbprint and wrapped key is not known.
    public static (string Thumbprint, byte[] WrappedKey)? ReadEncryptedKey(Stream stream) => null;

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length { get; }
    public override long Position { get => _position; set => _position = value; }
    public override void Flush() { }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_position >= Length || count == 0) return 0;
        // The last record starting at or before the position holds it.
        int lo = 0, hi = _records.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_records[mid].Start <= _position) lo = mid; else hi = mid - 1;
        }
        var data = Record(lo);
        int within = (int)(_position - _records[lo].Start), n = Math.Min(count, data.Length - within);
        data.AsSpan(within, n).CopyTo(buffer.AsSpan(offset));
        _position += n;
        return n;
    }

    /// <summary>The output of one record; the last one is kept, as reads mostly go forward.</summary>
    private byte[] Record(int index)
    {
        if (index == _current) return _data;
        var (_, fileOffset, stored, length) = _records[index];
        var raw = ReadAt(_inner, fileOffset, stored < 0 ? length : stored)
            ?? throw new InvalidDataException($"The compressed backup ends inside its record at offset {fileOffset}.");
        var data = raw;
        if (stored >= 0)
        {
            data = new byte[length];
            try { XpressHuffman.Decompress(raw, data); }
            catch (InvalidDataException e)
            {
                throw new InvalidDataException($"The compressed record at offset {fileOffset - 28} is damaged: {e.Message}", e);
            }
        }
        (_current, _data) = (index, data);
        return data;
    }

    public override long Seek(long offset, SeekOrigin origin)
        => Position = offset + (origin == SeekOrigin.Current ? _position : origin == SeekOrigin.End ? Length : 0);

    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }

    /// <summary><paramref name="count"/> bytes at <paramref name="offset"/>, or null when the stream ends first.</summary>
    private static byte[]? ReadAt(Stream stream, long offset, int count)
    {
        var bytes = new byte[count];
        stream.Position = offset;
        return stream.ReadAtLeast(bytes, count, throwOnEndOfStream: false) == count ? bytes : null;
    }
}
