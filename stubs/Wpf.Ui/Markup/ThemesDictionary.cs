// Stands in for WPF-UI's ThemesDictionary: the theme's brushes by key, for the light or the dark theme.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    ApplicationTheme _theme;

    public ThemesDictionary() => Fill();

    public ApplicationTheme Theme
    {
        get => _theme;
        set { _theme = value; Fill(); }
    }

    void Fill()
    {
        bool dark = _theme == ApplicationTheme.Dark;
        // Replaced rather than changed, so DynamicResource references pick up the new brush.
        this["ApplicationBackgroundBrush"] = Brush(dark ? 0xFF202020u : 0xFFF3F3F3u);
        this["TextFillColorPrimaryBrush"] = Brush(dark ? 0xFFFFFFFFu : 0xE4000000u);
        this["TextFillColorSecondaryBrush"] = Brush(dark ? 0xC5FFFFFFu : 0x9E000000u);
        this["CardBackgroundFillColorDefaultBrush"] = Brush(dark ? 0xFF2B2B2Bu : 0xFFFFFFFFu);
        this["ControlStrokeColorDefaultBrush"] = Brush(dark ? 0x12FFFFFFu : 0x0F000000u);
    }

    static SolidColorBrush Brush(uint argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }
}
