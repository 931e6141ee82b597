namespace SqlRestore.App.ViewModels;

/// <summary>A theme as the settings file stores it, with the label shown for it.</summary>
public sealed record ThemeOption(string Value, string Label);
