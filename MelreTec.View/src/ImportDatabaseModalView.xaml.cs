using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Grid;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class ImportDatabaseModalView : ThemedWindow
    {
        public ImportDatabaseModalViewModel ViewModel
        {
            get { return DataContext as ImportDatabaseModalViewModel; }
        }

        public ImportDatabaseModalView()
        {
            InitializeComponent();
        }

        // Report the rows that can actually be seen back to the view model whenever the grid's
        // filtering or items change, so the header checkbox reflects only what is on screen.
        private void AvailableDatabaseGrid_FilterChanged(object sender, RoutedEventArgs e)
        {
            ReportVisibleRows();
        }

        private void AvailableDatabaseGrid_ItemsSourceChanged(object sender, ItemsSourceChangedEventArgs e)
        {
            ReportVisibleRows();
        }

        /// <summary>
        /// Walks visible indices, so filtered-out rows are excluded. Rows that are not
        /// DatabaseEntry items are skipped.
        /// </summary>
        private void ReportVisibleRows()
        {
            if (ViewModel == null) return;

            GridControl grid = AvailableDatabaseGrid;

            // Capacity is the visible count, the upper bound on entries added.
            List<DatabaseEntry> visible = new List<DatabaseEntry>(grid.VisibleRowCount);
            for (int visibleIndex = 0; visibleIndex < grid.VisibleRowCount; visibleIndex++)
            {
                DatabaseEntry entry = grid.GetRow(grid.GetRowHandleByVisibleIndex(visibleIndex)) as DatabaseEntry;
                if (entry != null) visible.Add(entry);
            }

            ViewModel.SetVisibleDatabases(visible);
        }

        private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // A null SelectAllState counts as unchecked, so a click from the mixed state checks
            // all visible rows.
            ImportDatabaseModalViewModel viewModel = ViewModel;
            if (viewModel == null) return;

            // Clicking the master checkbox toggles the visible rows between all-checked and
            // all-unchecked.
            viewModel.SetAllVisibleChecked(!viewModel.SelectAllState.GetValueOrDefault());
        }

        // --- Whole-row click-to-toggle ------------------------------------------------------
        // Click anywhere in a row to toggle its checkbox. We latch a press on a row and only
        // toggle if the mouse-up lands on that SAME row, so dragging away before release
        // cancels. Clicks on the checkbox editor are left to its own toggle handling so a
        // checkbox click is not double-toggled.

        private int _pressedRowHandle = int.MinValue;

        /// <summary>
        /// Runs in the preview phase, before the grid handles the press. Records the pressed row,
        /// or int.MinValue for none.
        /// </summary>
        private void AvailableDatabaseGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _pressedRowHandle = HitRowHandle(e.OriginalSource as DependencyObject);
        }

        private void AvailableDatabaseGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            int pressedHandle = _pressedRowHandle;
            // Cleared before any return so a stale press can never pair with a later release.
            _pressedRowHandle = int.MinValue;

            int upHandle = HitRowHandle(e.OriginalSource as DependencyObject);
            // int.MinValue means no row or the checkbox editor, so such releases never toggle.
            if (upHandle == int.MinValue || upHandle != pressedHandle) return;

            // Example: press on handle 3 and release on handle 3 toggles that row; release on
            // handle 4 does nothing.
            DatabaseEntry entry = AvailableDatabaseGrid.GetRow(upHandle) as DatabaseEntry;
            if (entry != null) entry.IsChecked = !entry.IsChecked;
        }

        // Hit-test the grid to the row under a source element. Returns int.MinValue when the
        // element is not on a data row, or is on the checkbox editor itself.
        private int HitRowHandle(DependencyObject source)
        {
            if (source == null) return int.MinValue;

            // Let the checkbox editor handle its own toggle.
            if (LayoutHelper.FindParentObject<CheckBox>(source) != null) return int.MinValue;

            // Assumes the grid's view is a TableView; the cast throws otherwise.
            TableViewHitInfo hitInfo = ((TableView)AvailableDatabaseGrid.View).CalcHitInfo(source);
            if (hitInfo == null || !hitInfo.InRow) return int.MinValue;

            return hitInfo.RowHandle;
        }
    }
}
