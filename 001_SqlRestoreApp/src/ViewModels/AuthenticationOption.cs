namespace SqlRestore.App.ViewModels;

using SqlRestore.App.Models;

/// <summary>An authentication kind with the label shown in the UI.</summary>
public sealed record AuthenticationOption(AuthenticationMode Mode, string Label);
