/*
 * Byte-backed record kinds numbered 0 to 7, where GhostForwarded and GhostIndex sit directly after
 * Forwarded and Index.
 */
namespace SqlRestore.Core.Pages;

public enum CompressedRecordType : byte
{
    Primary = 0,
    GhostEmpty = 1,
    ForwardingStub = 2,
    GhostData = 3,
    Forwarded = 4,
    GhostForwarded = 5,
    Index = 6,
    GhostIndex = 7,
}
