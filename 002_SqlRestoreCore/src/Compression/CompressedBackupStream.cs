using SqlRestore.Core.Crypto;

namespace SqlRestore.Core.Compression;

/// <summary>
/// The unpacked MTF stream of a compressed backup ("MSSQLBAK" container). Not read yet.
/// </summary>
public sealed class CompressedBackupStream : Stream
{
    private const string NotRead = "Compressed backups (WITH COMPRESSION) are not read yet.";

    public CompressedBackupStream(Stream inner) => throw new NotSupportedException(NotRead);

    public CompressedBackupStream(Stream inner, SymmetricKeyBlob key) => throw new NotSupportedException(NotRead);

    public static bool IsCompressedBackup(Stream stream) => false;

    public static uint ReadFlags(Stream stream) => throw new NotSupportedException(NotRead);

    public static bool IsCompressedFlag(uint flags) => throw new NotSupportedException(NotRead);

    public static bool IsEncryptedFlag(uint flags) => throw new NotSupportedException(NotRead);

    public static bool HasEncryptedBlocks(uint flags) => throw new NotSupportedException(NotRead);

    public static (string Thumbprint, byte[] WrappedKey)? ReadEncryptedKey(Stream stream) => throw new NotSupportedException(NotRead);

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException(NotRead);
    public override long Position { get => throw new NotSupportedException(NotRead); set => throw new NotSupportedException(NotRead); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException(NotRead);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(NotRead);
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
