using Wpf.Ui.Appearance;

namespace SqlRestore.App.Services;

/// <summary>Applies the theme the settings name: "Light", "Dark", or anything else for the Windows setting.</summary>
public static class ThemeService
{
    public static void Apply(string theme)
    {
        switch (theme)
        {
            case "Light":
                ApplicationThemeManager.Apply(ApplicationTheme.Light);
                break;
            case "Dark":
                ApplicationThemeManager.Apply(ApplicationTheme.Dark);
                break;
            default:
                ApplicationThemeManager.ApplySystemTheme();
                break;
        }
    }
}
