// Stands in for WPF-UI's SystemThemeWatcher: while the watched window is open, a change of the
// Windows light or dark setting is applied to the application.
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public static class SystemThemeWatcher
{
    /// <summary>The backdrop and accent arguments are taken as given: plain WPF has no backdrop or accent to update.</summary>
    public static void Watch(Window window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccents = true)
    {
        UserPreferenceChangedEventHandler changed = (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
                window.Dispatcher.InvokeAsync(ApplicationThemeManager.ApplySystemTheme);
        };
        SystemEvents.UserPreferenceChanged += changed;
        // A static event would keep the window alive, so the handler goes with the window.
        window.Closed += (_, _) => SystemEvents.UserPreferenceChanged -= changed;
    }
}
