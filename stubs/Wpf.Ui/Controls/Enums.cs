// Stands in for the enums of WPF-UI's Wpf.Ui.Controls namespace that the app uses.
namespace Wpf.Ui.Controls;

/// <summary>How serious an info bar's message is.</summary>
public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}

/// <summary>The button of a <see cref="MessageBox"/> that closed it; None when it was closed otherwise.</summary>
public enum MessageBoxResult
{
    None,
    Primary,
    Secondary,
}

/// <summary>The backdrop material a window asks for.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}

/// <summary>
/// The icons the app shows. Each value is the icon's code point in the Segoe Fluent Icons and Segoe
/// MDL2 Assets fonts that Windows ships, so <see cref="SymbolIcon"/> can draw it as a character.
/// </summary>
public enum SymbolRegular
{
    Info24 = 0xE946,
    Warning24 = 0xE7BA,
    ErrorCircle24 = 0xEA39,
    CheckmarkCircle24 = 0xE930,
}
