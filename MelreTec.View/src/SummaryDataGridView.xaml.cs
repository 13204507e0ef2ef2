/*
 * Code-behind for a grid of MeasurementSummaryData rows that keeps read-only rows out of the
 * selection, tints empty Param1–Param3 cells pink, and carries out requests raised by the view
 * model. On Loaded it hooks the view model's expand, collapse, clear-filter, select, unselect and
 * focus requests to grid calls. Each hook is removed before it is added, so repeated Loaded events
 * leave one handler per request. Focus moves in the grid flow back the other way into the view
 * model's FocusedRow.
 */
using System;
using System.Windows;
using DevExpress.Xpf.Core.ConditionalFormatting;
using DevExpress.Xpf.Grid;
using MelreTec.Model;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class SummaryDataGridView
    {
        public SummaryDataGridViewModel ViewModel => DataContext as SummaryDataGridViewModel;

        /// <summary>
        /// Format conditions go on TableView here in the constructor, while the view-model hooks
        /// wait for Loaded because DataContext may not be set yet.
        /// </summary>
        public SummaryDataGridView()
        {
            InitializeComponent();
            Loaded += SummaryDataGridView_Loaded;
            InitializeFormatCondition();

            TableView.CanUnselectRow += TableView_CanUnselectRow;
            TableView.CanSelectRow += TableView_CanSelectRow;
        }

        private void TableView_CanUnselectRow(object sender, CanUnselectRowEventArgs e)
        {
            // Only a MeasurementSummaryData whose IsReadOnly is false passes the pattern; null, a
            // read-only row or any other row object fails it, so such a row keeps its current
            // selection state.
            e.CanUnselectRow = (e.Row as MeasurementSummaryData) is {
                                   IsReadOnly: false
                               };
        }

        private void TableView_CanSelectRow(object sender, CanSelectRowEventArgs e)
        {
            // Same rule as for unselecting: null, read-only rows and rows of other types cannot be
            // added to the selection.
            e.CanSelectRow = (e.Row as MeasurementSummaryData) is {
                                 IsReadOnly: false
                             };
        }

        private void InitializeFormatCondition()
        {
            // The three conditions differ only in column; FieldName limits the pink background to
            // that column's cell, and IsNullOrEmpty matches both null and empty values.
            var condition1 = new FormatCondition {
                Expression = "IsNullOrEmpty([Param1])",
                FieldName = "Param1",
                Format = new DevExpress.Xpf.Core.ConditionalFormatting.Format()
                {
                    Background = System.Windows.Media.Brushes.Pink
                }
            };
            TableView.FormatConditions.Add(condition1);
            
            var condition2 = new FormatCondition {
                Expression = "IsNullOrEmpty([Param2])",
                FieldName = "Param2",
                Format = new DevExpress.Xpf.Core.ConditionalFormatting.Format()
                {
                    Background = System.Windows.Media.Brushes.Pink
                }
            };
            TableView.FormatConditions.Add(condition2);
            
            var condition3 = new FormatCondition {
                Expression = "IsNullOrEmpty([Param3])",
                FieldName = "Param3",
                Format = new DevExpress.Xpf.Core.ConditionalFormatting.Format()
                {
                    Background = System.Windows.Media.Brushes.Pink
                }
            };
            TableView.FormatConditions.Add(condition3);
        }
        
        private void SummaryDataGridView_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when Loaded fires again, for
            // example after the view leaves and re-enters the visual tree.
            ViewModel.ExpandAllEvent -= ExpandAll; 
            ViewModel.ExpandAllEvent += ExpandAll;
            ViewModel.CollapseAllEvent -= CollapseAll; 
            ViewModel.CollapseAllEvent += CollapseAll;
            ViewModel.UnselectAllRows -= UnselectAllRowsEventHandler;
            ViewModel.UnselectAllRows += UnselectAllRowsEventHandler;
            ViewModel.SelectAllMeasuredRows -= SelectAllMeasuredRowsEventHandler;
            ViewModel.SelectAllMeasuredRows += SelectAllMeasuredRowsEventHandler;
            if (DataContext is SummaryDataGridViewModel viewModel)
            {
                viewModel.ClearAllColumnFiltersRequested -= ViewModel_ClearAllColumnFiltersRequested;
                viewModel.ClearAllColumnFiltersRequested += ViewModel_ClearAllColumnFiltersRequested;
            }
            SummaryDataGrid.ExpandAllGroups();
            // Assigning null drops every handler already on SetFocusedRowHandle, including any
            // other subscriber's, so afterwards only this view's handler runs.
            ViewModel.SetFocusedRowHandle = null;
            ViewModel.SetFocusedRowHandle += SetFocusedRowEventHandler;
        }

        private void ViewModel_ClearAllColumnFiltersRequested(object sender, EventArgs e)
        {
            foreach (var col in SummaryDataGrid.Columns)
            {
                SummaryDataGrid.ClearColumnFilter(col);
            }
        }

        private void SetFocusedRowEventHandler(object sender, System.EventArgs e)
        {
            // The view model holds a position in the source list; GetRowHandleByListIndex turns it
            // into the grid's row handle, which differs from the list index once sorting or
            // grouping reorders rows.
            TableView.FocusedRowHandle = SummaryDataGrid.GetRowHandleByListIndex(ViewModel.FocusedRowHandle);
        }

        private void UnselectAllRowsEventHandler(object sender, System.EventArgs eventArgs)
        {
            this.UnselectAllRows();
        }
        
        private void SelectAllMeasuredRowsEventHandler(object sender, System.EventArgs eventArgs)
        {
            // Everything is selected first and read-only rows are then removed; BeginSelection and
            // EndSelection group these changes into one selection update.
            SummaryDataGrid.BeginSelection();
            SummaryDataGrid.SelectAll();
            foreach (var i in SummaryDataGrid.GetSelectedRowHandles())
            {
                if ((SummaryDataGrid.GetRow(i) is MeasurementSummaryData { IsReadOnly: true }))
                {
                    SummaryDataGrid.UnselectItem(i);
                }
            }
            SummaryDataGrid.EndSelection();
        }
        
        private void ExpandAll(object sender, System.EventArgs eventArgs)
        {
            SummaryDataGrid.ExpandAllGroups();
        }
        
        private void CollapseAll(object sender, System.EventArgs eventArgs)
        {
            SummaryDataGrid.CollapseAllGroups();
        }
        
        private void TableOptions_OnFocusedRowHandleChanged(object sender, FocusedRowHandleChangedEventArgs e)
        {
            // A null RowData, or a row that is not MeasurementSummaryData, sets FocusedRow to
            // null.
            ViewModel.FocusedRow = e.RowData?.Row as MeasurementSummaryData;
        }
        
        private void UnselectAllRows()
        {
            SummaryDataGrid.UnselectAll();
        }
    }
}
