/*
 * Code-behind for a grouped measurement grid that connects the grid to its view model. When the
 * view loads, it subscribes to the view model's filter, expand-all, collapse-all and refresh
 * events. It also clears the selected row, expands every group and sets the grid's selection from
 * each row's data state. Afterwards the view model drives the grid through those events, and focus
 * changes in the grid flow back into the view model's FocusedRow.
 */
using System;
using System.Collections;
using System.Windows;
using DevExpress.Xpf.Grid;
using MelreTec.Common;
using MelreTec.Model;
using MelreTec.ViewModel;

namespace MelreTec.View;

public partial class MeasurementDataGridView : WorkflowViewBase
{
    public MeasurementDataGridView()
    {
        InitializeComponent();
        Loaded += MeasurementDataGridView_Loaded;
    }

    /// <summary>
    /// Returns null when DataContext is not a MeasurementDataGridViewModel; the Loaded handler uses
    /// it without a null check.
    /// </summary>
    public MeasurementDataGridViewModel ViewModel => DataContext as MeasurementDataGridViewModel;

    public void ToggleColumnChooser()
    {
        ColumnChooserPanel.Visibility = ColumnChooserPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void CloseColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        ColumnChooserPanel.Visibility = Visibility.Collapsed;
    }

    private void MeasurementDataGridView_Loaded(object sender, RoutedEventArgs e)
    {
        // Each handler is removed before it is added, so a Loaded event that fires more than once
        // still leaves one subscription per event.
        ViewModel.FilterEvent -= FilterEvent;
        ViewModel.FilterEvent += FilterEvent;
        ViewModel.SelectedRow = null;
        MeasurementDataGrid.ExpandAllGroups();
        SetCheckboxAsSelected();
        ViewModel.ExpandAllEvent -= ExpandAll;
        ViewModel.ExpandAllEvent += ExpandAll;
        ViewModel.CollapseAllEvent -= CollapseAll;
        ViewModel.CollapseAllEvent += CollapseAll;
        ViewModel.DataRefreshRequested -= DataRefreshRequested;
        ViewModel.DataRefreshRequested += DataRefreshRequested;
    }

    private void DataRefreshRequested(object sender, EventArgs eventArgs)
    {
        // An empty Begin/End pair makes the grid re-read its data source.
        MeasurementDataGrid.BeginDataUpdate();
        MeasurementDataGrid.EndDataUpdate();
    }

    private void ExpandAll(object sender, EventArgs eventArgs)
    {
        MeasurementDataGrid.ExpandAllGroups();
    }

    private void CollapseAll(object sender, EventArgs eventArgs)
    {
        MeasurementDataGrid.CollapseAllGroups();
    }

    private void FilterEvent(object sender, EventArgs eventArgs)
    {
        SetCheckboxAsSelected();
    }

    /// <summary>
    /// Occurs when the value of the <see cref="TableView.FocusedRowHandle"/> property has been changed.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="DevExpress.Xpf.Grid.FocusedRowHandleChangedEventArgs"/> instance containing the event data.</param>
    private void TableOptions_OnFocusedRowHandleChanged(object sender, FocusedRowHandleChangedEventArgs e)
    {
        // The focused row in the view model becomes null when the focused row is not a
        // MeasurementProcessedData.
        var focusedRowData = e.RowData.Row as MeasurementProcessedData;
        ViewModel.FocusedRow = focusedRowData;
    }
    
    private void SetCheckboxAsSelected()
    {
        // Only IList sources can be walked by index; any other source leaves the selection
        // unchanged.
        if (!(MeasurementDataGrid.ItemsSource is IList collection)) return;

        // The selection changes are batched, and finally ensures EndSelection runs even if a call
        // in the loop throws.
        MeasurementDataGrid.BeginSelection();
        try
        {
            for (var i = 0; i < collection.Count; i++)
            {
                var rowHandle = MeasurementDataGrid.GetRowHandleByListIndex(i);
                var data = collection[i] as MeasurementProcessedData;
                // The grid's invalid handle means the list item has no row in the grid's current
                // view, so only the item's own IsSelected flag is cleared.
                if (rowHandle == Int32.MinValue)
                {
                    if (data != null)
                    {
                        data.IsSelected = false;
                    }

                    continue;
                }

                // Only select the allowed datasets
                if (data?.State == DataState.Default || data?.State == DataState.CustomSelected)
                {
                    MeasurementDataGrid.SelectItem(rowHandle);
                }
                else
                {
                    MeasurementDataGrid.UnselectItem(rowHandle);
                }
            }
        }
        finally
        {
            MeasurementDataGrid.EndSelection();
        }
    }

}
