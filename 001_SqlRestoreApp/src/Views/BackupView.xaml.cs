/*
 * Code-behind for the backup view that builds the preview DataGrid's columns from the attached
 * BackupViewModel's PreviewColumns. Attach keeps at most one view model subscribed to
 * PropertyChanged, and rebuilds the columns on attach and whenever PreviewColumns changes.
 * CopyGuard gates copying from the grid on the view model's license, and a blocked copy asks the
 * view model to request one.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SqlRestore.App.Services;
using SqlRestore.App.ViewModels;
using Wpf.Ui.Controls;
using DataGrid = Wpf.Ui.Controls.DataGrid;
using TextBlock = System.Windows.Controls.TextBlock;

namespace SqlRestore.App.Views;

public partial class BackupView
{
    BackupViewModel? _viewModel;
    /// <summary>
    /// Holds the names behind the current columns so that an unchanged list does not rebuild the
    /// grid. It starts empty.
    /// </summary>
    IReadOnlyList<string> _previewNames = [];

    public BackupView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as BackupViewModel);
        // Detaching on Unload removes this view's handler from the view model.
        Unloaded += (_, _) => Attach(null);
        // The binding can be set after DataContext; re-attach when the view is actually shown.
        Loaded += (_, _) => Attach(DataContext as BackupViewModel);
        // With no view model attached, copying is allowed.
        CopyGuard.Attach(PreviewGrid, isAllowed: () => _viewModel?.License.IsAllowed ?? true,
            onBlocked: () => _viewModel?.RequirePreviewCopyLicenseAsync());
    }

    void Attach(BackupViewModel? vm)
    {
        // Attaching the same instance again returns here, so the handler is never subscribed
        // twice.
        if (ReferenceEquals(vm, _viewModel))
            return;
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelChanged;
        _viewModel = vm;
        if (vm is null)
            return;
        vm.PropertyChanged += OnViewModelChanged;
        BuildPreviewColumns(vm.PreviewColumns);
    }

    void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BackupViewModel.PreviewColumns) && sender is BackupViewModel vm)
            BuildPreviewColumns(vm.PreviewColumns);
    }

    // Columns bind to [0], [1], ... and are only rebuilt when the column names change.
    void BuildPreviewColumns(IReadOnlyList<string> names)
    {
        // An equal name list, for example ["Id","Name"] arriving again, keeps the existing
        // columns. An empty list with no columns returns here immediately.
        if (PreviewGrid.Columns.Count == names.Count && _previewNames.SequenceEqual(names))
            return;
        _previewNames = names;
        PreviewGrid.Columns.Clear();
        var cellStyle = (Style)FindResource("CellText");
        for (int i = 0; i < names.Count; i++)
        {
            PreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = new TextBlock { Text = names[i] },
                Binding = new Binding($"[{i}]") { Mode = BindingMode.OneTime },
                ElementStyle = cellStyle,
                MaxWidth = 360,
                MinWidth = 60,
                // Clicking a header must not sort the preview rows.
                SortMemberPath = null,
                CanUserSort = false,
            });
        }
    }
}
