// Stands in for WPF-UI's TitleBar. The stand-in windows keep the system's title bar with its
// buttons, so this only shows the title inside the window.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class TitleBar : Border
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar),
        new PropertyMetadata(null, (d, e) => ((TitleBar)d)._text.Text = (string?)e.NewValue));

    readonly TextBlock _text = new() { Margin = new Thickness(12, 8, 12, 8), FontWeight = FontWeights.SemiBold };

    public TitleBar() => Child = _text;

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
