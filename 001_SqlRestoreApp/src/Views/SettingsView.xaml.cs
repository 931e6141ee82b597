/*
 * Constructs the settings view by loading its XAML-defined content through InitializeComponent.
 * This constructor adds no other behaviour.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using SqlRestore.App.ViewModels;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;

namespace SqlRestore.App.Views;

public partial class SettingsView
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
