namespace SqlRestore.Core.Pages;

/// <summary>
/// The record type held in bits 1-3 of the first status byte of an uncompressed record.
/// </summary>
public enum RecordType : byte
{
    Primary = 0,
    Forwarded = 1,
    ForwardingStub = 2,
    Index = 3,
    BlobFragment = 4,
    GhostIndex = 5,
    GhostData = 6,
    GhostVersion = 7,
}
