/*
 * Describes one database file recorded in a backup, with its size and its backup size.
 */
namespace SqlRestore.Core.Inspection;

public sealed record DatabaseFileInfo(
    int FileId,
    string LogicalName,
    string PhysicalName,
    string Type,
    string? FileGroup,
    long SizeBytes,
    long BackupSizeBytes);
