/*
 * Lists backup kinds with implicit values from zero, so Unknown is 4 and FullWithDifferential is
 * 5.
 */
namespace SqlRestore.Core.Inspection;

public enum BackupKind
{
    Full,
    Differential,
    Log,
    File,
    Unknown,
    FullWithDifferential,
}
