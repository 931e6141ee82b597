using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Controls;
using Wpf.Ui.Appearance;
using System.ComponentModel.Design;

namespace SqlRestore.App.Converters;

/// <summary>
/// The palette, as frozen brushes. A frozen brush has no owning thread, so it can be built off
/// the Dispatcher thread and shared by every converter, and it renders identically.
/// </summary>
public static class Palette
{
    /// <summary>
    /// Once frozen the brush can no longer be changed; anything that needs to vary must build a new
    /// brush.
    /// </summary>
    public static SolidColorBrush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>A translucent wash of <paramref name="solid"/>, frozen. The standard tinted-fill
    /// recipe; lives here so the converters below share one implementation.</summary>
    public static SolidColorBrush Tint(SolidColorBrush solid, byte alpha) =>
        Freeze(Color.FromArgb(alpha, solid.Color.R, solid.Color.G, solid.Color.B));

    public static readonly SolidColorBrush Blue = Freeze(Color.FromRgb(0x00, 0x78, 0xD4));
    public static readonly SolidColorBrush Green = Freeze(Color.FromRgb(0x2E, 0x8B, 0x57));
    public static readonly SolidColorBrush Purple = Freeze(Color.FromRgb(0x7A, 0x4B, 0xD6));
    public static readonly SolidColorBrush Amber = Freeze(Color.FromRgb(0xD2, 0x9A, 0x00));
    public static readonly SolidColorBrush Red = Freeze(Color.FromRgb(0xC0, 0x39, 0x2B));
    public static readonly SolidColorBrush Grey = Freeze(Color.FromRgb(0x80, 0x80, 0x80));
}

/// <summary>
/// Maps a status string to a SolidColorBrush. ConverterParameter "tint" returns the
/// brush at ~20 % alpha for card fills; otherwise the solid.
/// </summary>
public sealed class StatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// A tint alpha of 48 out of 255 is about 19 %; every call builds a new frozen brush rather
    /// than caching it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.Equals(parameter as string, "tint", StringComparison.OrdinalIgnoreCase)
            ? Palette.Tint(Solid(value as string), 48)
            : Solid(value as string);

    /// <summary>
    /// Matches are exact and case-sensitive; an unknown status or null falls back to grey, so a new
    /// status shows grey until it is added here.
    /// </summary>
    public static SolidColorBrush Solid(string? status) => status switch
    {
        "Readable" or "Done" or "Ready" => Palette.Green,
        "Loading" or "Running" or "Copying" or "Exporting" => Palette.Blue,
        "Warning" or "Cancelled" or "Unsupported" => Palette.Amber,
        "Error" or "Failed" => Palette.Red,
        _ => Palette.Grey,
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Maps an InfoBarSeverity to a tinted background brush:
/// rgba(0,120,212,.20) info, rgba(46,139,87,.20) success,
/// rgba(210,154,0,.25) warning, rgba(192,57,43,.20) error.
/// </summary>
public sealed class SeverityToBrushConverter : IValueConverter
{
    /// <summary>
    /// An alpha of 0x33 is 51 of 255, about 20 %; warning uses 0x40, about 25 %, which is the
    /// heavier wash the summary above lists.
    /// </summary>
    static readonly SolidColorBrush Info = Palette.Freeze(Color.FromArgb(0x33, 0x00, 0x78, 0xD4));
    static readonly SolidColorBrush Success = Palette.Freeze(Color.FromArgb(0x33, 0x2E, 0x8B, 0x57));
    static readonly SolidColorBrush Warning = Palette.Freeze(Color.FromArgb(0x40, 0xD2, 0x9A, 0x00));
    static readonly SolidColorBrush Error = Palette.Freeze(Color.FromArgb(0x33, 0xC0, 0x39, 0x2B));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Wpf.Ui.Controls.InfoBarSeverity s ? s switch
        {
            Wpf.Ui.Controls.InfoBarSeverity.Success => Success,
            Wpf.Ui.Controls.InfoBarSeverity.Warning => Warning,
            Wpf.Ui.Controls.InfoBarSeverity.Error => Error,
            _ => Info,
        } : Info;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Maps an InfoBarSeverity to its icon; anything that is not a severity shows the info icon.
/// </summary>
public sealed class SeverityToSymbolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Wpf.Ui.Controls.InfoBarSeverity s ? s switch
        {
            Wpf.Ui.Controls.InfoBarSeverity.Success => Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24,
            Wpf.Ui.Controls.InfoBarSeverity.Warning => Wpf.Ui.Controls.SymbolRegular.Warning24,
            Wpf.Ui.Controls.InfoBarSeverity.Error => Wpf.Ui.Controls.SymbolRegular.ErrorCircle24,
            _ => Wpf.Ui.Controls.SymbolRegular.Info24,
        } : Wpf.Ui.Controls.SymbolRegular.Info24;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
