using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SqlRestore.App.Converters;

/// <summary>
/// Keeps the sort the user chose on a DataGrid when its items are reloaded. A Reset of the
/// items carries no sort, so the chosen SortDescriptions are remembered after each Sorting and
/// put back, together with the columns' sort glyphs, once the grid has been refilled.
/// </summary>
public static class GridSort
{
    public static readonly DependencyProperty KeepProperty =
        DependencyProperty.RegisterAttached(
            "Keep", typeof(bool), typeof(GridSort), new PropertyMetadata(false, OnKeepChanged));

    public static void SetKeep(DataGrid grid, bool value) => grid.SetValue(KeepProperty, value);
    public static bool GetKeep(DataGrid grid) => (bool)grid.GetValue(KeepProperty);

    /// <summary>The sort the user asked for, or null until the grid has been sorted.</summary>
    static readonly DependencyProperty ChosenProperty =
        DependencyProperty.RegisterAttached(
            "Chosen", typeof(List<SortDescription>), typeof(GridSort), new PropertyMetadata(null));

    /// <summary>True while a reapply triggered by the collection's own Reset is in flight.</summary>
    static readonly DependencyProperty PendingProperty =
        DependencyProperty.RegisterAttached(
            "Pending", typeof(bool), typeof(GridSort), new PropertyMetadata(false));

    static void OnKeepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only switching Keep on does anything; setting it back to false leaves the handlers
        // attached, and setting it true twice attaches them twice.
        if (d is not DataGrid grid || e.NewValue is not true)
            return;

        // Sorting fires before the new order exists, so record the choice once the grid has
        // applied it.
        grid.Sorting += (_, _) => grid.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Send,
            () => grid.SetValue(ChosenProperty, grid.Items.SortDescriptions.ToList()));

        // A Reset carries no sort info, so put the remembered sort back after the grid has
        // been refilled.
        ((INotifyCollectionChanged)grid.Items).CollectionChanged += (_, args) =>
        {
            // Pending stops a second Reset, arriving before the queued reapply has run, from
            // queuing another one.
            if (args.Action != NotifyCollectionChangedAction.Reset || (bool)grid.GetValue(PendingProperty))
                return;
            if (grid.GetValue(ChosenProperty) is not List<SortDescription> chosen || chosen.Count == 0)
                return;

            // The flag is set before the reapply is queued, so further Resets in the same burst
            // are skipped until the queued reapply runs.
            grid.SetValue(PendingProperty, true);

            // DataBind priority runs after the refill's Send-level work, so the sort is put back
            // on the reloaded items rather than on the empty list.
            grid.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.DataBind,
                () =>
                {
                    // The flag is cleared first, so a Reset raised by the Reapply below can still
                    // be handled.
                    grid.SetValue(PendingProperty, false);
                    Reapply(grid);
                });
        };
    }

    static void Reapply(DataGrid grid)
    {
        if (grid.GetValue(ChosenProperty) is not List<SortDescription> chosen || chosen.Count == 0)
            return;

        var sorts = grid.Items.SortDescriptions;

        // If a sort is already in place, whether the user's or one the view kept, it is left alone
        // and nothing is added twice.
        if (sorts.Count > 0)
            return;

        foreach (var sort in chosen)
        {
            var column = grid.Columns.FirstOrDefault(
                c => string.Equals(c.SortMemberPath, sort.PropertyName, StringComparison.Ordinal));

            // A remembered sort whose column no longer exists is skipped, which leaves the rest to
            // apply.
            if (column is null)
                continue;

            sorts.Add(sort);
            // Setting SortDescriptions does not draw the header arrow, so the column's glyph is
            // set here by hand.
            column.SortDirection = sort.Direction;
        }
    }
}
