namespace SqlRestore.Core.Rows;

/// <summary>
/// xml values, stored by SQL Server as binary XML ([MS-BINXML]). Not read yet.
/// </summary>
public static class BinaryXml
{
    public static string Decode(ReadOnlySpan<byte> data) =>
        throw new NotSupportedException("xml values (binary XML) are not read yet.");
}
