/*
 * Byte-backed codes with explicit values, where 2 through 9 have no named member.
 */
namespace SqlRestore.Core.Pages;

public enum CdCode : byte
{
    Null = 0,
    Empty = 1,
    Long = 10,
    BitOne = 11,
    Symbol1 = 12,
    Symbol2 = 13,
}
