// Stands in for WPF-UI's SymbolIcon: draws a SymbolRegular icon as a character of the Windows icon font.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Info24, (d, e) => ((SymbolIcon)d).Text = ((char)(int)(SymbolRegular)e.NewValue).ToString()));

    public SymbolIcon()
    {
        // The newer font first; Windows 10 has only the older one.
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        Text = ((char)(int)Symbol).ToString();
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
