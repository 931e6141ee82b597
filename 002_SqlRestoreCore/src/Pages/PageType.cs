namespace SqlRestore.Core.Pages;

/// <summary>
/// The page type byte at offset 1 of every page header, as SQL Server writes it.
/// </summary>
public enum PageType : byte
{
    Data = 1,
    Index = 2,
    Text = 3,
    BlobOff = 4,
    Gam = 8,
    Iam = 10,
    Pfs = 11,
    Boot = 13,
    DiffMap = 16,
}
