/*
 * Gives names to the byte-sized type ids that SQL Server's catalog reports for a column's type, so
 * code that reads catalog rows can test against a name rather than a bare number. Each one is a
 * compile-time constant, so it can serve as a switch case label, and its value is copied into any
 * assembly that uses it when that assembly is built.
 */
namespace SqlRestore.Core.Rows;

/// <summary>
/// SQL Server's system type ids (sys.types.system_type_id), as the catalog stores them.
/// </summary>
public static class TypeId
{
    public const byte Text = 35;
    public const byte UniqueIdentifier = 36;
    public const byte Date = 40;
    public const byte Time = 41;
    public const byte DateTime2 = 42;
    public const byte DateTimeOffset = 43;
    public const byte TinyInt = 48;
    public const byte SmallInt = 52;
    public const byte Int = 56;
    public const byte SmallDateTime = 58;
    public const byte Real = 59;
    public const byte Money = 60;
    public const byte DateTime = 61;
    public const byte Float = 62;
    public const byte NText = 99;
    public const byte Bit = 104;
    public const byte Decimal = 106;
    public const byte Numeric = 108;
    public const byte SmallMoney = 122;
    public const byte BigInt = 127;
    public const byte Varchar = 167;
    public const byte Binary = 173;
    public const byte Char = 175;
    public const byte Timestamp = 189;
    public const byte NVarchar = 231;
    public const byte NChar = 239;
    public const byte Xml = 241;
}
