/*
 * Constructs the start view, loading its XAML content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using SqlRestore.App.ViewModels;

namespace SqlRestore.App.Views;

public partial class StartView
{
    public StartView()
    {
        InitializeComponent();
    }
}
