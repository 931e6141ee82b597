// Stands in for WPF-UI's FluentWindow: a plain WPF window that takes its background and text colour
// from the current theme (see Wpf.Ui.Markup.ThemesDictionary).
using System.Windows;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }
}
