/*
 * Dialog for loading a certificate, driven by a CertificateDialogViewModel. ShowAsync runs it
 * modally and hands back the view model's Result only when Add succeeded. Add_Click copies the
 * PasswordBox text into the view model and closes only if TryAdd returns true. ShowModeless shows
 * the window non-modally with a caller-supplied view model.
 */
using System.Windows;
using SqlRestore.App.Services;
using SqlRestore.App.ViewModels;
using Wpf.Ui.Controls;

namespace SqlRestore.App.Views;

public partial class CertificateDialog : FluentWindow
{
    internal CertificateDialog(CertificateDialogViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    public CertificateDialogViewModel ViewModel => (CertificateDialogViewModel)DataContext;

    public static Task<LoadedCertificate?> ShowAsync(Window? owner, string? requiredThumbprint)
    {
        var dlg = new CertificateDialog(new CertificateDialogViewModel(requiredThumbprint));
        if (owner is not null && owner.IsLoaded)
            dlg.Owner = owner;
        else
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog blocks until the dialog closes, so the returned Task is already complete.
        // Cancel or closing the window yields null.
        return Task.FromResult(dlg.ShowDialog() == true ? dlg.ViewModel.Result : null);
    }

    internal static CertificateDialog ShowModeless(Window? owner, CertificateDialogViewModel vm)
    {
        var dlg = new CertificateDialog(vm) { Owner = owner };
        dlg.Show();
        return dlg;
    }

    void Add_Click(object s, RoutedEventArgs e)
    {
        ViewModel.Password = PasswordInput.Password;
        if (ViewModel.TryAdd())
        {
            DialogResult = true;
            Close();
        }
    }

    void Cancel_Click(object s, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
