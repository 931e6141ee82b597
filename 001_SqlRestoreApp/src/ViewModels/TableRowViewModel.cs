using CommunityToolkit.Mvvm.ComponentModel;
using SqlRestore.App.Services;
using SqlRestore.Core.Inspection;

namespace SqlRestore.App.ViewModels;

/// <summary>
/// One table in the table grid. Wraps a <see cref="TableInfo"/> with a check box
/// state, and exposes the wrapped values for binding.
/// </summary>
public partial class TableRowViewModel : ObservableObject
{
    private readonly Action<TableRowViewModel> _checkedChanged;

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// The checkedChanged callback is stored and invoked on each user-driven check change, so it
    /// must not be null.
    /// </summary>
    public TableRowViewModel(TableInfo table, Action<TableRowViewModel> checkedChanged)
    {
        Table = table;
        _checkedChanged = checkedChanged;
    }

    public TableInfo Table { get; }

    public string Schema => Table.Schema;
    public string Name => Table.Name;
    public string FullName => Table.FullName;

    public long RowCount => Table.RowCount;
    public string RowsText => Format.Count(Table.RowCount);

    public long ReservedKB => Table.ReservedKB;
    public long DataKB => Table.DataKB;
    public long IndexKB => Table.IndexKB;
    public long UnusedKB => Table.UnusedKB;

    public string ReservedText => Format.Kilobytes(Table.ReservedKB);
    public string DataText => Format.Kilobytes(Table.DataKB);
    public string IndexText => Format.Kilobytes(Table.IndexKB);
    public string UnusedText => Format.Kilobytes(Table.UnusedKB);

    public DateTime? Created => Table.Created;
    public DateTime? Modified => Table.Modified;
    public string CreatedText => Format.Date(Table.Created);
    public string ModifiedText => Format.Date(Table.Modified);

    /// <summary>False when the table's rows cannot be read.</summary>
    public bool CanReadRows => Table.CanReadRows;
    public string? Unsupported => Table.Unsupported;

    /// <summary>
    /// Runs on every IsChecked change, including ones from the check box binding, so the owner can
    /// react per row.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _checkedChanged(this);

    /// <summary>Set without raising <see cref="OnIsCheckedChanged"/> — for bulk updates.</summary>
    internal void SetCheckedSilently(bool value)
    {
        // Skipping equal values avoids a redundant change notification.
        if (IsChecked == value)
            return;
        // Writing the backing field bypasses the generated setter and its OnIsCheckedChanged hook,
        // so the owner's callback does not run for each row in a bulk update. The binding still
        // needs OnPropertyChanged to refresh the check box.
        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
    }
}
