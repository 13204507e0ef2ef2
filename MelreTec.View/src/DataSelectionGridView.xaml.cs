using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Xpf.Charts;
using DevExpress.Xpf.Grid;
using MelreTec.Model;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class DataSelectionGridView : WorkflowViewBase
    {
        /// <summary>Press position of a potential click, null while dragging.</summary>
        private Point? _chartPressPosition;
        
        /// <summary>True when the click press was a double click on empty chart area.</summary>
        private bool _resetZoomOnRelease;

        /// <summary>True while the cursor hovers over a flow curve point, saves hit testing on every move.</summary>
        private bool _cursorOverPoint;

        /// <summary>
        /// Decides when a hover move needs a fresh hit test. It is reset wherever the points under
        /// the cursor may have moved, so the next move tests again.
        /// </summary>
        private readonly HoverHitTestGate _cursorHitGate = new HoverHitTestGate(3);

        public DataSelectionGridView()
        {
            InitializeComponent();
            // The run list is built in this handler, which also runs for the first DataContext,
            // not in the constructor.
            DataContextChanged += ViewDataContextChanged;
        }

        /// <summary>Returns the data selection workflow data.</summary>
        public DataSelectionGridViewModel ViewModel => DataContext as DataSelectionGridViewModel;

        /// <summary>Rebuilds the run list on construction and loader changes and tracks the refresh events of the previous and new model.</summary>
        private void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the replaced model keeps it from refreshing this view or holding it
            // alive through the handlers.
            if (e.OldValue is DataSelectionGridViewModel oldModel)
            {
                oldModel.DataRefreshRequested -= DataRefreshRequested;
                oldModel.PropertyChanged -= ViewModelPropertyChanged;
            }

            if (e.NewValue is DataSelectionGridViewModel newModel)
            {
                newModel.DataRefreshRequested += DataRefreshRequested;
                newModel.PropertyChanged += ViewModelPropertyChanged;
            }

            // Also runs when the new context is no DataSelectionGridViewModel, which leaves the
            // list empty.
            RebuildRunList();
        }

        /// <summary>Refreshes the table after an in place change of its flags that the grid does not detect on its own.</summary>
        private void DataRefreshRequested(object sender, EventArgs e)
        {
            // An empty begin and end pair makes the grid reread its rows without replacing its
            // source.
            DataSelectionGrid.BeginDataUpdate();
            DataSelectionGrid.EndDataUpdate();
        }

        /// <summary>Rebuilds the run list when the loader changed and syncs the focused run, segment and point.</summary>
        private void ViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DataSelectionGridViewModel.JobGroups):
                    RebuildRunList();
                    return;
                case nameof(DataSelectionGridViewModel.FocusedRun):
                    // The zoom is reset first so the new run's curve starts at its full range.
                    ResetChartZoom();
                    ShowFocusedRun();
                    return;
                case nameof(DataSelectionGridViewModel.FocusedRunSegments):
                    // After the grid processed the new source, so the current row is no longer stale and cannot override the focus below
                    _cursorHitGate.Reset();
                    Dispatcher.BeginInvoke((Action)SyncFocusedSegment, DispatcherPriority.Loaded);
                    return;
                case nameof(DataSelectionGridViewModel.FocusedItem):
                    FocusGridRow();
                    return;
            }
        }

        /// <summary>Fills the left panel from the loader, grouped by the job.</summary>
        private void RebuildRunList()
        {
            // Runs of all job groups go into one flat list, and a missing model gives an empty
            // list.
            var runs = new ListCollectionView((ViewModel?.JobGroups ?? Array.Empty<LoadJobGroup>()).SelectMany(g => g.Runs).ToList());
            // The string must name a property of the run items; it is not checked at compile time.
            runs.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            RunList.ItemsSource = runs;
            // The selection must be refreshed after ItemsSource is replaced.
            ShowFocusedRun();
        }

        /// <summary>Refreshes the selected item binding and scrolls the focused run into view.</summary>
        private void ShowFocusedRun()
        {
            // The initial binding update skips a SelectedItem the source did not yet contain during construction
            RunList.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateTarget();

            LoadRunItem run = ViewModel?.FocusedRun;
            // Scrolls only when the list actually holds the focused run as its selection.
            if (run != null && RunList.SelectedItem == run) RunList.ScrollIntoView(run);
        }

        /// <summary>Propagates a new selection to the view model so a click loads the clicked run.</summary>
        private void RunList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Events that only deselect leave the focused run unchanged.
            if (ViewModel is not DataSelectionGridViewModel viewModel || e.AddedItems.Count == 0) return;
            if (e.AddedItems[0] is not LoadRunItem run) return;

            // Assigning only a different run avoids a needless FocusedRun update, which resets the
            // chart zoom.
            if (!ReferenceEquals(viewModel.FocusedRun, run)) viewModel.FocusedRun = run;
        }

        /// <summary>Toggles the selection of the focused run on Space.</summary>
        private void RunList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space) return;
            // Only Space on the item container itself toggles; Space from a nested control passes
            // through.
            if (e.OriginalSource is not ListBoxItem {DataContext: LoadRunItem run}) return;

            if (ViewModel?.ToggleRunSelection is ICommand command && command.CanExecute(run))
            {
                command.Execute(run);
                // Marking it handled keeps the list from also acting on Space.
                e.Handled = true;
            }
        }

        /// <summary>Toggles the selection of the clicked run on a double click.</summary>
        private void RunList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;

            // Elements such as text runs have no visual parent, so the walk falls back to the
            // logical tree for them.
            for (DependencyObject dependencyObject = e.OriginalSource as DependencyObject; dependencyObject != null && !ReferenceEquals(dependencyObject, RunList); dependencyObject = dependencyObject is Visual ? VisualTreeHelper.GetParent(dependencyObject) : LogicalTreeHelper.GetParent(dependencyObject))
            {
                // A click on a button inside an item is not a toggle by double click
                if (dependencyObject is ButtonBase) return;
                if (dependencyObject is not ListBoxItem {DataContext: LoadRunItem run}) continue;

                if (ViewModel?.ToggleRunSelection is ICommand command && command.CanExecute(run))
                {
                    command.Execute(run);
                    e.Handled = true;
                }

                // Stops at the first item found, even when the command cannot execute.
                return;
            }
        }

        /// <summary>Passes the grid row in focus to the view model and clears the selection when the row is a skipped segment.</summary>
        private void TableView_FocusedRowHandleChanged(object sender, FocusedRowHandleChangedEventArgs e)
        {
            DataSelectionGridViewModel viewModel = ViewModel;
            if (viewModel == null) return;

            int focusedHandle = TableView.FocusedRowHandle;
            // An invalid handle or a row that is no segment yields no focused item.
            MeasurementProcessedData selected = DataSelectionGrid.IsValidRowHandle(focusedHandle) ? DataSelectionGrid.GetRow(focusedHandle) as MeasurementProcessedData : null;
            // Skipped segments can hold the grid focus but never become the focused item.
            if (selected is {IsSkippedSegment: true}) selected = null;

            if (!ReferenceEquals(viewModel.FocusedItem, selected)) viewModel.FocusedItem = selected;
        }

        /// <summary>Toggles the selection of the focused segment on Space.</summary>
        private void TableView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space) return;
            if (DataSelectionGrid.CurrentItem is not MeasurementProcessedData data) return;

            if (ViewModel?.ToggleSegmentSelection is ICommand command && command.CanExecute(data))
            {
                command.Execute(data);
                // Marking it handled keeps the grid from also acting on Space.
                e.Handled = true;
            }
        }

        /// <summary>Moves the grid row selection to the focused item.</summary>
        private void FocusGridRow()
        {
            MeasurementProcessedData focused = ViewModel?.FocusedItem;
            // A null focus leaves the grid row where it is instead of clearing it.
            if (focused == null || ReferenceEquals(DataSelectionGrid.CurrentItem, focused)) return;

            DataSelectionGrid.CurrentItem = focused;
        }

        /// <summary>Keeps the selected diagram point and grid row across a rebinding of the rows, the grid reselects its current row when its source changes.</summary>
        private void SyncFocusedSegment()
        {
            DataSelectionGridViewModel viewModel = ViewModel;
            IReadOnlyList<MeasurementProcessedData> segments = viewModel?.FocusedRunSegments;
            if (segments == null) return;

            MeasurementProcessedData focused = viewModel.FocusedItem;
            // The focused item survives when the new segments still contain it.
            if (focused != null && segments.Contains(focused))
            {
                FocusGridRow();
                return;
            }

            // The grids current row is kept whenever it is still part of the new segments
            if (DataSelectionGrid.CurrentItem is MeasurementProcessedData current && !current.IsSkippedSegment)
            {
                // Skipped segments are excluded here as in the row focus handler.
                viewModel.FocusedItem = current;
                return;
            }

            // Neither item belongs to the new segments, so nothing stays focused.
            viewModel.FocusedItem = null;
        }

        /// <summary>Remembers the press position of a potential chart click and flags a double click over empty area.</summary>
        private void FlowCurveChart_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _chartPressPosition = e.GetPosition(FlowCurveChart);
            // A double click on a point is no zoom reset, so the release can select the point.
            _resetZoomOnRelease = e.ClickCount == 2 && HitPoint(_chartPressPosition.Value) == null;
        }

        /// <summary>Selects the hit flow curve point on a click, resets the zoom on an empty double click, dragging zooms the diagram.</summary>
        private void FlowCurveChart_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point? pressPosition = _chartPressPosition;
            bool resetZoom = _resetZoomOnRelease;
            // Both fields are cleared before any return, so a later release without a press in the
            // chart does nothing.
            _chartPressPosition = null;
            _resetZoomOnRelease = false;

            // A release whose press happened outside the chart is ignored.
            if (pressPosition == null) return;

            Vector travelled = e.GetPosition(FlowCurveChart) - pressPosition.Value;
            // Movement beyond the system drag distance counts as a zoom drag, not a click.
            if (Math.Abs(travelled.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(travelled.Y) > SystemParameters.MinimumVerticalDragDistance) return;

            if (resetZoom)
            {
                ResetChartZoom();
                return;
            }

            // Clicks with any modifier key never select a point.
            if (ViewModel is not DataSelectionGridViewModel viewModel || Keyboard.Modifiers != ModifierKeys.None) return;

            FlowCurvePoint point = HitPoint(e.GetPosition(FlowCurveChart));
            // A click on empty area keeps the current focus.
            if (point != null) viewModel.FocusedItem = point.Segment;
        }

        /// <summary>Shows the reset zoom button whenever the diagram is zoomed in either direction.</summary>
        private void FlowCurveDiagram_Zoom(object sender, XYDiagram2DZoomEventArgs e)
        {
            // Zoomed means either axis shows less than its whole range.
            bool zoomed = !CoversWholeRange(FlowCurveAxisX, e.NewXRange) || !CoversWholeRange(FlowCurveAxisY, e.NewYRange);
            ResetZoomButton.Visibility = zoomed ? Visibility.Visible : Visibility.Collapsed;
            // Points moved on screen, so the cached hover result is stale.
            _cursorHitGate.Reset();
        }

        /// <summary>Resets the diagram zoom to its auto range.</summary>
        private void ResetZoomButton_Click(object sender, RoutedEventArgs e)
        {
            ResetChartZoom();
        }

        /// <summary>Back to the auto range and hides the reset zoom button.</summary>
        private void ResetChartZoom()
        {
            FlowCurveAxisX.ActualVisualRange.SetAuto();
            FlowCurveAxisY.ActualVisualRange.SetAuto();
            ResetZoomButton.Visibility = Visibility.Collapsed;
            _cursorHitGate.Reset();
        }

        /// <summary>True when the visual range spans the whole range of the axis.</summary>
        private static bool CoversWholeRange(Axis2D axis, RangeInfo range)
        {
            DevExpress.Xpf.Charts.Range whole = axis.ActualWholeRange;
            // Without a known whole range the axis counts as unzoomed, so the reset button stays
            // hidden.
            if (whole?.ActualMinValue is not double min || whole.ActualMaxValue is not double max) return true;

            const double tolerance = 1e-9;
            // The relative tolerance absorbs rounding: with a whole max of 200 a visual max down
            // to 200 - 2e-7 still counts as whole. A whole min of 0 gets no tolerance.
            return range.Min <= min + Math.Abs(min) * tolerance && range.Max >= max - Math.Abs(max) * tolerance;
        }

        /// <summary>Shows the hand cursor over a flow curve point.</summary>
        private void FlowCurveChart_QueryChartCursor(object sender, QueryChartCursorEventArgs e)
        {
            // A cursor set by the chart during dragging or zooming must not be overridden
            if (Mouse.LeftButton != MouseButtonState.Released || Keyboard.Modifiers != ModifierKeys.None) return;

            Point point = Mouse.GetPosition(FlowCurveChart);
            // Between tests the last result in _cursorOverPoint decides the cursor.
            if (_cursorHitGate.ShouldTest(point.X, point.Y)) _cursorOverPoint = HitPoint(point) != null;

            // Otherwise the chart keeps its own cursor.
            if (_cursorOverPoint) e.Cursor = Cursors.Hand;
        }

        private void FlowCurveChart_MouseLeave(object sender, MouseEventArgs e)
        {
            // After the cursor comes back, the first move tests afresh.
            _cursorHitGate.Reset();
        }

        /// <summary>Returns the flow curve point under the position, null when there is none.</summary>
        private FlowCurvePoint HitPoint(Point position)
        {
            // Only series points tagged with a FlowCurvePoint count; any other hit gives null.
            return FlowCurveChart.CalcHitInfo(position)?.SeriesPoint?.Tag as FlowCurvePoint;
        }
    }
}
