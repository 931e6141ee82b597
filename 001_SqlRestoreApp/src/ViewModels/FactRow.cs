/*
 * An immutable label and value pair whose equality compares both strings.
 */
namespace SqlRestore.App.ViewModels;

public sealed record FactRow(string Label, string Value);
