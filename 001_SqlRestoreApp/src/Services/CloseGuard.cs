using System.Windows;
using System.Windows.Threading;

namespace SqlRestore.App.Services;

/// <summary>
/// Window-close handling: the view model decides whether the window may close now, and a close it
/// postpones is performed later through the dispatcher rather than reentrantly from inside Closing.
/// </summary>
public static class CloseGuard
{
    /// <summary>
    /// Hooks <c>Closing</c> on <paramref name="window"/>. The view model is resolved when the window
    /// closes rather than captured, so the DataContext change on startup is seen.
    /// </summary>
    public static void Attach(Window window, Func<ViewModels.MainViewModel?> viewModel)
    {
        window.Closing += (_, e) => OnClosing(window, viewModel(), e);
    }

    private static void OnClosing(Window window, ViewModels.MainViewModel? vm, System.ComponentModel.CancelEventArgs e)
    {
        // A close another handler already cancelled is left alone, and with no view model yet the
        // window simply closes.
        if (e.Cancel || vm is null)
            return;

        // When AllowClose refuses, it keeps the callback so it can close the window itself once
        // the running work allows it.
        if (!vm.AllowClose(() => CloseLaterAsync(window)))
            e.Cancel = true;
    }

    /// <summary>
    /// Closes <paramref name="window"/> at background priority, once the current Closing handler has
    /// returned, provided the window is still loaded or visible.
    /// </summary>
    public static async Task CloseLaterAsync(Window window) =>
        await window.Dispatcher.InvokeAsync(() =>
        {
            // By the time this runs the window may already be closed; calling Close on a closed
            // window throws.
            if (window.IsLoaded || window.IsVisible)
                window.Close();
        }, DispatcherPriority.Background);
}
