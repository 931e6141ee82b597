/*
 * Main window code-behind that keeps the window size and maximized state in App.Settings and opens
 * backup files dropped onto it. OnLoaded applies the stored geometry, and OnClosing writes it back
 * and calls SaveSettings, but only when the close was not cancelled. The drag handlers share one
 * timer with SetDragOver so the view model's IsDragOver flag tracks whether an acceptable file is
 * being dragged over the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SqlRestore.App.Services;
using SqlRestore.App.ViewModels;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace SqlRestore.App;

public partial class MainWindow : FluentWindow
{
    readonly DispatcherTimer _dragLeave;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        CloseGuard.Attach(this, () => ViewModel);
        Closing += OnClosing;

        DragEnter += OnDragOver;
        DragOver += OnDragOver;
        // DragLeave also fires when the pointer moves onto a child element. The timer waits 120
        // ms, and a DragEnter or DragOver arriving in that time stops it, so the highlight does
        // not flicker.
        _dragLeave = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _dragLeave.Tick += (_, _) => { _dragLeave.Stop(); SetDragOver(false); };
        DragLeave += (_, _) => _dragLeave.Start();
        Drop += OnDrop;
    }

    MainViewModel? ViewModel => DataContext as MainViewModel;

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        var s = App.Settings;
        // The stored size is applied only when both values exist and exceed 400×300. A stored
        // width of 350, for example, keeps the XAML default size.
        if (s.WindowWidth is double w && w > 400 && s.WindowHeight is double h && h > 300)
        {
            Width = w;
            Height = h;
        }
        if (s.WindowMaximized)
            WindowState = WindowState.Maximized;
        // While the theme is on System, keep the backdrop live so switching Windows between
        // light and dark is picked up without a restart.
        if (s.Theme == "System")
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        // Only persist the geometry once the close is certain; CloseGuard may veto it.
        if (e.Cancel)
            return;
        var s = App.Settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // The size is stored only in the Normal state, so closing while maximized or minimized
        // keeps the previously stored size.
        if (WindowState == WindowState.Normal)
        {
            s.WindowWidth = Width;
            s.WindowHeight = Height;
        }
        ViewModel?.SaveSettings();
    }

    static string? DroppedBackup(DragEventArgs e)
    {
        // Returns null when there is no file list or it is empty. Otherwise it returns the first
        // path that IsBackupFile accepts, or null if none passes.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths)
            return null;
        return paths.FirstOrDefault(MainViewModel.IsBackupFile);
    }

    void OnDragOver(object? sender, DragEventArgs e)
    {
        _dragLeave.Stop();
        bool accept = DroppedBackup(e) is not null;
        e.Effects = accept ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        SetDragOver(accept);
    }

    void SetDragOver(bool value)
    {
        // Writes only on a real change, so the repeated DragOver events do not keep resetting the
        // property.
        if (ViewModel is { } vm && vm.IsDragOver != value)
            vm.IsDragOver = value;
    }

    void OnDrop(object? sender, DragEventArgs e)
    {
        _dragLeave.Stop();
        SetDragOver(false);
        if (DroppedBackup(e) is not { } path || ViewModel is not { } vm)
            return;
        e.Handled = true;
        Activate();
        // The open is started but not awaited, so the drop handler returns at once.
        _ = vm.OpenBackupAsync(path);
    }
}
