/*
 * Declares the two choices, Append or Replace, for handling a table that already exists.
 */
namespace SqlRestore.Core.Export;

public enum ExistingTableMode
{
    Append,
    Replace,
}
