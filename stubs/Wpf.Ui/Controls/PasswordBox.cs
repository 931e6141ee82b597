// Stands in for WPF-UI's PasswordBox: WPF's PasswordBox with a Password that can be bound.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class PasswordBox : Border
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((PasswordBox)d).OnPasswordChanged((string?)e.NewValue ?? "")));

    readonly System.Windows.Controls.PasswordBox _box = new();

    public PasswordBox()
    {
        Child = _box;
        _box.PasswordChanged += (_, _) => SetCurrentValue(PasswordProperty, _box.Password);
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    // Only a value from outside goes into the box, so typing keeps the caret where it is.
    void OnPasswordChanged(string value)
    {
        if (_box.Password != value)
            _box.Password = value;
    }
}
