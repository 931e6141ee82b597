namespace SqlRestore.App.ViewModels;

/// <summary>Column view row.</summary>
public sealed record ColumnRow(int Id, string Name, string Type, string Nullable, string Notes);
