/*
 * Drives a DevExpress preview chart of measurement data. Each non-null GraphEvent received before
 * disposal replaces the point collections, recomputes the axis settings from the selected chart
 * type and tab, and rebuilds PlotSeries and its OverviewSeries copies through CreateSeries and
 * Project. The X range, Y range and cursor are state shared by every public entry point. X changes
 * run NormalizeRange, then UpdateVisibleBounds, then an optional FitVisibleYRange, and the Y fit
 * depends on the visible bounds computed just before it. Reprocess commands are gated by
 * CanReprocess, which combines the busy service with a check that the focused grid row is still
 * the one captured when ProcessWorkflowViewModel was set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Caliburn.Micro;
using DevExpress.Xpf.Charts;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// The constructor subscribes this instance to the aggregator, so GraphEvent messages reach
    /// Handle. Dispose removes that subscription along with the busy-service and per-series
    /// handlers.
    /// </summary>
    public class PreviewGraphViewModel : PropertyChangedBase, IHandle<GraphEvent>, IDisposable
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IBusyService _busyService;
        private string _selChartType;
        private string _reprocessComments;
        private int _selectedTabIndex;
        private bool _disposed;
        private bool _hasCursor;
        /// <summary>
        /// NaN in both cursor coordinates is the "no cursor" state that ClearCursor restores.
        /// </summary>
        private double _cursorPointX = double.NaN;
        private double _cursorPointY = double.NaN;
        private string _cursorXText;
        private string _cursorValueText;
        private string _cursorStatus;
        private string _cursorDetails;
        /// <summary>
        /// Starts true, so the first rebuild and later X changes refit Y to the visible data until
        /// the user sets a manual Y range.
        /// </summary>
        private bool _fitYToVisibleRange = true;
        private bool _isFullTraceExpanded = true;
        private bool _isInspectionExpanded = true;
        private bool _showOnsetPoint = true;
        private bool _showSteadyStateLR = true;
        private bool _showWindow = true;
        private bool _showWindowLR = true;
        /// <summary>
        /// Extents of all visible overview series. They stay NaN while there is no data, and
        /// HasData requires all four to be finite.
        /// </summary>
        private double _fullMinimumX = double.NaN;
        private double _fullMaximumX = double.NaN;
        private double _fullMinimumY = double.NaN;
        private double _fullMaximumY = double.NaN;
        /// <summary>
        /// The current view window. Rebuilds set it to NaN when there is no data.
        /// </summary>
        private double _minimumX = double.NaN;
        private double _maximumX = double.NaN;
        private double _minimumY = double.NaN;
        private double _maximumY = double.NaN;
        /// <summary>
        /// Bounds of the PlotSeries points that fall inside the current X window. FitVisibleYRange
        /// prefers these over the full Y extents.
        /// </summary>
        private PreviewBounds _visibleBounds;
        /// <summary>
        /// The last point the cursor snapped to. UpdateCursor compares it by reference to skip
        /// redundant refreshes.
        /// </summary>
        private PreviewPlotPoint _cursorPoint;
        private ProcessWorkflowViewModel _processWorkflowViewModel;

        /// <summary>
        /// Raised at the end of every rebuild and after any series visibility change, so listeners
        /// can redraw.
        /// </summary>
        public event EventHandler PlotChanged;

        public ProcessWorkflowViewModel ProcessWorkflowViewModel
        {
            get => _processWorkflowViewModel;
            set
            {
                _processWorkflowViewModel = value;
                // Captures the focused row at assignment time. IsCurrentReprocessTarget later
                // compares the focused row to this snapshot by reference, so moving focus to
                // another row disables reprocessing until this property is set again.
                _reprocessTargetRow = value?.MeasurementDataGridViewModel?.FocusedRow;
                NotifyOfPropertyChange(nameof(CanReprocess));
            }
        }

        /// <summary>
        /// Handle replaces these collections wholesale rather than mutating them, which is why
        /// NotifyGraphSourceProperties raises a change for each name. A null input in the event
        /// leaves the matching property null.
        /// </summary>
        public ObservableCollection<GraphPoint> RawDataPoints { get; set; }
        public ObservableCollection<GraphPoint> PressureProfilePoints { get; set; }
        public ObservableCollection<GraphPoint> FilteredDataPoints { get; set; }
        public ObservableCollection<GraphPoint> FailedDataPoints { get; set; }

        public ObservableCollection<GraphPoint> ReprocessedDataPoints { get; set; }
        public ObservableCollection<GraphPoint> FailedReprocessedDataPoints { get; set; }
        public ObservableCollection<GraphPoint> MovingLRWindowPoints { get; set; }
        public ObservableCollection<GraphPoint> MovingLROnsetPoint { get; set; }
        public ObservableCollection<GraphPoint> BelowVolumeThresholdDataPoints { get; set; }

        public ObservableCollection<DataSeries> DataSeries { get; set; }
        public Marker2DModel ReprocessMarkerModel { get; set; }
        public bool IsOpeningChildWindow { get; set; }

        /// <summary>
        /// PlotSeries is the interactive set. OverviewSeries holds a parallel copy of each series
        /// in which non-overlay series are always visible, so full bounds still cover data hidden
        /// in the main plot.
        /// </summary>
        public ObservableCollection<PreviewPlotSeries> PlotSeries { get; }
        public ObservableCollection<PreviewPlotSeries> OverviewSeries { get; }

        /// <summary>
        /// Order matters: the constructor selects the first entry. UpdateAxisProperties reads only
        /// the "Viscosity" prefix and the "Time" suffix, so "Pressure Profile vs Volume" yields the
        /// pressure layout on a volume axis.
        /// </summary>
        public static IReadOnlyList<string> AllChartTypes { get; } = new[]
        {
            "Viscosity vs Time",
            "Viscosity vs Volume",
            "Pressure Profile vs Time",
            "Pressure Profile vs Volume"
        };

        public IReadOnlyList<string> ChartTypes => AllChartTypes;

        public string SelChartType
        {
            get => _selChartType;
            set
            {
                // Values outside ChartTypes, including null, are ignored, and reselecting the
                // current value does not trigger a rebuild.
                if (_disposed || value == _selChartType || !ChartTypes.Contains(value))
                {
                    return;
                }

                _selChartType = value;
                NotifyOfPropertyChange(nameof(SelChartType));
                // Axis properties must be updated before the rebuild because Project reads
                // Argument to pick each point's X.
                UpdateAxisProperties();
                ClearCursor();
                RebuildPreparedSeries(retainRange: false, previousRange: null);
            }
        }

        /// <summary>
        /// Set from GraphEvent.IsReprocessed. SelectedTabIndex only accepts tab 1 while this is
        /// true.
        /// </summary>
        public bool IsVisible { get; set; }
        public DashStyle DashStyle { get; set; }
        public string Argument { get; set; }
        public bool ViscosityVisible { get; set; }
        public bool PressureVisible { get; set; }
        public string AxisXTitle { get; set; }
        public string AxisYTitle { get; set; }
        public string AxisXTextPattern { get; set; }
        public bool ShowCrossHairLabelForRawData { get; set; }

        public string ReprocessComments
        {
            get => _reprocessComments;
            set
            {
                _reprocessComments = value;
                NotifyOfPropertyChange(nameof(ReprocessComments));
            }
        }

        public string JobID
        {
            get => _jobID;
            set
            {
                _jobID = value;
                NotifyOfPropertyChange(nameof(JobID));
            }
        }
        private string _jobID;

        public int Segment
        {
            get => _segment;
            set
            {
                _segment = value;
                NotifyOfPropertyChange(nameof(Segment));
            }
        }
        private int _segment;

        public int RunID
        {
            get => _runID;
            set
            {
                _runID = value;
                NotifyOfPropertyChange(nameof(RunID));
            }
        }
        private int _runID;
        /// <summary>
        /// Snapshot of the focused grid row taken in the ProcessWorkflowViewModel setter.
        /// </summary>
        private MelreTec.Model.MeasurementProcessedData _reprocessTargetRow;

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // Any value other than 1 collapses to 0, and 1 is accepted only for reprocessed
                // data. For example, setting 1 while IsVisible is false yields 0, which is a no-op
                // if already on tab 0.
                var normalized = value == 1 && IsVisible ? 1 : 0;
                if (_disposed || _selectedTabIndex == normalized)
                {
                    return;
                }

                _selectedTabIndex = normalized;
                NotifyOfPropertyChange(nameof(SelectedTabIndex));
                NotifyOfPropertyChange(nameof(IsReprocessedView));
                UpdateAxisProperties();
                ClearCursor();
                RebuildPreparedSeries(retainRange: false, previousRange: null);
            }
        }

        public bool IsReprocessedView => SelectedTabIndex == 1;
        /// <summary>
        /// False after a rebuild with no plottable points, because UpdateFullBounds then leaves
        /// every full extent as NaN.
        /// </summary>
        public bool HasData => PreviewRangeCalculator.IsFinite(FullMinimumX) && PreviewRangeCalculator.IsFinite(FullMaximumX) && PreviewRangeCalculator.IsFinite(FullMinimumY) && PreviewRangeCalculator.IsFinite(FullMaximumY);
        public bool HasVisibleData => _visibleBounds.IsValid;
        /// <summary>
        /// Follows Argument, so the reprocessed view, which always uses Volume, reports "Volume".
        /// </summary>
        public string CursorXLabel => Argument == "TimeSpan" ? "Time" : "Volume";
        /// <summary>
        /// Never null: it is reset to an empty array rather than null, and it only holds entries in
        /// the pressure layout.
        /// </summary>
        public IReadOnlyList<PreviewCursorReading> CursorReadings { get; private set; } = Array.Empty<PreviewCursorReading>();
        public double FullMinimumX => _fullMinimumX;
        public double FullMaximumX => _fullMaximumX;
        public double FullMinimumY => _fullMinimumY;
        public double FullMaximumY => _fullMaximumY;
        public double MinimumX => _minimumX;
        public double MaximumX => _maximumX;
        public double MinimumY => _minimumY;
        public double MaximumY => _maximumY;
        public string RangeLabel => FormatRange(MinimumX, MaximumX);
        public string FullRangeLabel => FormatRange(FullMinimumX, FullMaximumX);
        public bool HasCursor => _hasCursor;
        public double CursorPointX => _cursorPointX;
        public double CursorPointY => _cursorPointY;
        public string CursorXText => _cursorXText;
        public string CursorValueText => _cursorValueText;
        public string CursorStatus => _cursorStatus;
        public string CursorDetails => _cursorDetails;
        /// <summary>
        /// Title, brush and role details are only filled in the reprocessed view, so the context
        /// display depends on both conditions.
        /// </summary>
        public bool HasCursorContext => IsReprocessedView && HasCursor;
        public string CursorTitle { get; private set; }
        public string CursorRoleDetails { get; private set; }
        public string CursorBrushKey { get; private set; }
        public string CursorSymbol { get; private set; }

        /// <summary>
        /// Turning this on refits Y immediately. Turning it off keeps the current Y range.
        /// SetManualYRange clears the backing field directly and raises the change itself.
        /// </summary>
        public bool FitYToVisibleRange
        {
            get => _fitYToVisibleRange;
            set
            {
                if (_disposed || _fitYToVisibleRange == value)
                {
                    return;
                }

                _fitYToVisibleRange = value;
                NotifyOfPropertyChange(nameof(FitYToVisibleRange));
                if (value)
                {
                    FitVisibleYRange();
                }
            }
        }

        /// <summary>
        /// Pure layout state for the expanders, with no disposal check and no effect on the plot
        /// data.
        /// </summary>
        public bool IsFullTraceExpanded
        {
            get => _isFullTraceExpanded;
            set
            {
                if (_isFullTraceExpanded == value)
                {
                    return;
                }

                _isFullTraceExpanded = value;
                NotifyOfPropertyChange(nameof(IsFullTraceExpanded));
            }
        }

        public bool IsInspectionExpanded
        {
            get => _isInspectionExpanded;
            set
            {
                if (_isInspectionExpanded == value)
                {
                    return;
                }

                _isInspectionExpanded = value;
                NotifyOfPropertyChange(nameof(IsInspectionExpanded));
            }
        }

        /// <summary>
        /// Updates the existing onset series in place. CreateSeries also uses this flag as the
        /// default visibility when it next builds the overlay.
        /// </summary>
        public bool ShowOnsetPoint
        {
            get => _showOnsetPoint;
            set
            {
                if (_showOnsetPoint == value)
                {
                    return;
                }

                _showOnsetPoint = value;
                NotifyOfPropertyChange(nameof(ShowOnsetPoint));
                SetSeriesVisibility("onset", value);
            }
        }

        public bool ShowSteadyStateLR
        {
            get => _showSteadyStateLR;
            set
            {
                if (_showSteadyStateLR == value)
                {
                    return;
                }

                _showSteadyStateLR = value;
                NotifyOfPropertyChange(nameof(ShowSteadyStateLR));
                SetSeriesVisibility("steady-lr", value);
            }
        }

        public bool ShowWindow
        {
            get => _showWindow;
            set
            {
                if (_showWindow == value)
                {
                    return;
                }

                _showWindow = value;
                NotifyOfPropertyChange(nameof(ShowWindow));
                // Hiding the window points also forces the window fit off. Showing them again does
                // not restore the fit.
                SetSeriesVisibility("window", value);
                if (!value)
                {
                    ShowWindowLR = false;
                }
            }
        }

        public bool ShowWindowLR
        {
            get => _showWindowLR;
            set
            {
                // The window fit can only be on while the window points are shown. Setting true
                // while ShowWindow is false computes false, so the call does nothing if the fit is
                // already off.
                var nextValue = value && ShowWindow;
                if (_showWindowLR == nextValue)
                {
                    return;
                }

                _showWindowLR = nextValue;
                NotifyOfPropertyChange(nameof(ShowWindowLR));
                SetSeriesVisibility("window-lr", nextValue);
            }
        }

        /// <summary>
        /// Re-evaluated through change notifications from the busy service, from the workflow
        /// setter, in Handle, and in Dispose.
        /// </summary>
        public bool CanReprocess => !_disposed && !_busyService.IsBusy && IsCurrentReprocessTarget() && !IsPrimingTarget();

        /// <summary>
        /// Resolves IBusyService through the common service locator when only the aggregator is
        /// supplied.
        /// </summary>
        public PreviewGraphViewModel(IEventAggregator eventAggregator)
            : this(eventAggregator, CommonServiceLocator.ServiceLocator.Current.GetInstance<IBusyService>())
        {
        }

        public PreviewGraphViewModel(IEventAggregator eventAggregator, IBusyService busyService)
        {
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _busyService = busyService ?? throw new ArgumentNullException(nameof(busyService));
            _eventAggregator.Subscribe(this);
            // This handler keeps CanReprocess current as the busy state changes.
            _busyService.PropertyChanged += OnBusyServicePropertyChanged;

            DashStyle = new DashStyle { Dashes = new DoubleCollection { 4, 2, 4, 2, 4 } };
            ReprocessMarkerModel = new RingMarker2DModel();
            PlotSeries = new ObservableCollection<PreviewPlotSeries>();
            OverviewSeries = new ObservableCollection<PreviewPlotSeries>();
            CursorReadings = Array.Empty<PreviewCursorReading>();
            // Assigning the first chart type runs UpdateAxisProperties and the first rebuild. No
            // point collections exist yet, so every series projects to an empty list.
            SelChartType = ChartTypes[0];
        }

        /// <summary>
        /// Each command property asks CommandCache for a command keyed by this instance and the
        /// property name. The target methods repeat their own guard checks.
        /// </summary>
        public ICommand GoToReprocessClicked => CommandCache.GetOrCreate(this, nameof(GoToReprocessClicked), _ => ShowReprocessTab());
        public ICommand ReprocessRowClicked => CommandCache.GetOrCreate(this, nameof(ReprocessRowClicked), _ => ReprocessSingleRow());
        public ICommand ReprocessParametersClicked => CommandCache.GetOrCreate(this, nameof(ReprocessParametersClicked), _ => ReprocessParameters());

        /// <summary>
        /// Ignored until data exists. The requested pair is normalized by PreviewRangeCalculator
        /// against the full X extents before it is stored.
        /// </summary>
        public void SetXRange(double minimum, double maximum)
        {
            if (_disposed || !HasData)
            {
                return;
            }

            var range = PreviewRangeCalculator.NormalizeRange(minimum, maximum, FullMinimumX, FullMaximumX);
            _minimumX = range.Minimum;
            _maximumX = range.Maximum;
            NotifyRangeChanged();
            // Visible bounds must be recomputed before FitVisibleYRange, which reads them.
            UpdateVisibleBounds();
            if (FitYToVisibleRange)
            {
                FitVisibleYRange();
            }
        }

        /// <summary>
        /// Non-finite inputs are ignored. Unlike SetXRange, this does not require data to be
        /// loaded.
        /// </summary>
        public void SetManualYRange(double minimum, double maximum)
        {
            if (_disposed || !PreviewRangeCalculator.IsFinite(minimum) || !PreviewRangeCalculator.IsFinite(maximum))
            {
                return;
            }

            // Reversed bounds are swapped, so (5, 2) becomes 2..5.
            if (minimum > maximum)
            {
                var temporary = maximum;
                maximum = minimum;
                minimum = temporary;
            }

            // A zero-height range is widened by 5% of the magnitude with a floor of 1. For
            // example, 200..200 becomes 190..210, and 0..0 becomes -1..1.
            if (minimum == maximum)
            {
                var span = Math.Max(Math.Abs(minimum) * 0.05, 1);
                minimum -= span;
                maximum += span;
            }

            // A manual range disables auto-fit, so later X changes leave this Y range in place.
            _fitYToVisibleRange = false;
            _minimumY = minimum;
            _maximumY = maximum;
            NotifyOfPropertyChange(nameof(FitYToVisibleRange));
            NotifyYRangeChanged();
        }

        /// <summary>
        /// Restores the full X extents and always refits Y, whatever FitYToVisibleRange is set to.
        /// </summary>
        public void ResetZoom()
        {
            if (_disposed || !HasData)
            {
                return;
            }

            _minimumX = FullMinimumX;
            _maximumX = FullMaximumX;
            NotifyRangeChanged();
            UpdateVisibleBounds();
            FitVisibleYRange();
        }

        /// <summary>
        /// Snaps a chart X coordinate to the nearest plotted point and fills every cursor property
        /// from it. A non-finite X, or no point found, clears the cursor instead.
        /// </summary>
        public void UpdateCursor(double x)
        {
            if (_disposed || !PreviewRangeCalculator.IsFinite(x))
            {
                ClearCursor();
                return;
            }

            var point = PreviewRangeCalculator.FindNearest(PlotSeries, x, IsReprocessedView, out var series);
            if (point == null)
            {
                ClearCursor();
                return;
            }

            // The same point object as before means nothing changed, so notifications are skipped.
            if (_hasCursor && ReferenceEquals(point, _cursorPoint))
            {
                return;
            }

            _cursorPoint = point;
            _hasCursor = true;
            _cursorPointX = point.X;
            _cursorPointY = point.Y;
            _cursorXText = FormatX(point.X);
            _cursorValueText = FormatValue(point.Y);
            var interpretationSeries = series;
            // Overlay points such as window or onset copy data points. This looks up a non-raw
            // data series at the same coordinate first and falls back to raw, so the status and
            // details describe the underlying measurement.
            if (series.IsOverlay)
            {
                interpretationSeries = PlotSeries.FirstOrDefault(s => !s.IsOverlay && s.Id != "raw" && s.ContainsCoordinate(point.X, point.Y))
                    ?? PlotSeries.FirstOrDefault(s => s.Id == "raw" && s.ContainsCoordinate(point.X, point.Y));
            }

            // The pressure layout always reports "Measured". A null interpretation series also
            // falls through to "Measured".
            _cursorStatus = PressureVisible
                ? "Measured"
                : interpretationSeries?.Id switch
                {
                    "raw" => "Raw",
                    "failed" => "Failed",
                    "passed" => "Passed",
                    _ => "Measured"
                };

            // Details come from the matching point in the interpretation series when there is one,
            // otherwise from the snapped point's own source.
            var source = interpretationSeries?.FindByCoordinate(point.X, point.Y)?.Source ?? point.Source;
            _cursorDetails = BuildCursorDetails(source);
            CursorTitle = IsReprocessedView ? series.DisplayName : null;
            CursorBrushKey = IsReprocessedView ? series.BrushKey : null;
            // Line series show a bar symbol. Other series pick a symbol by id, with a dot as the
            // default.
            CursorSymbol = series.IsLine ? "━" : series.Id switch { "failed" => "◆", "onset" => "▼", "window" => "□", _ => "●" };
            // Flags an onset point that also lies on a visible regression-window point.
            CursorRoleDetails = IsReprocessedView && series.Id == "onset" && PlotSeries.Any(s => s.Id == "window" && s.IsVisible && s.ContainsCoordinate(point.X, point.Y))
                ? "Also in regression window"
                : null;
            // Pressure readings use the snapped point's own source, not the interpretation series'
            // source.
            CursorReadings = BuildPressureReadings(point.Source);
            NotifyCursorChanged();
        }

        /// <summary>
        /// Returns early when nothing is set, so repeated clears raise no notifications.
        /// </summary>
        public void ClearCursor()
        {
            if (!_hasCursor && CursorReadings.Count == 0)
            {
                return;
            }

            _hasCursor = false;
            _cursorPoint = null;
            _cursorPointX = double.NaN;
            _cursorPointY = double.NaN;
            _cursorXText = _cursorValueText = _cursorStatus = _cursorDetails = null;
            CursorTitle = CursorRoleDetails = CursorBrushKey = CursorSymbol = null;
            CursorReadings = Array.Empty<PreviewCursorReading>();
            NotifyCursorChanged();
        }

        /// <summary>
        /// Replaces all graph data from the event and rebuilds once. The X window is kept only when
        /// job, run and segment match and the X argument is unchanged.
        /// </summary>
        public void Handle(GraphEvent message)
        {
            if (_disposed || message == null)
            {
                return;
            }

            // JobID is compared as a string and the run and segment as numbers, all before they
            // are overwritten below.
            var isSameWorkflowLayout = JobID == message.JobID && RunID == message.RunID && Segment == message.Segment;
            (double Minimum, double Maximum)? previousRange = isSameWorkflowLayout
                ? (MinimumX, MaximumX)
                : null;
            var previousArgument = Argument;
            // Tab 1 survives only when the event is reprocessed. For example, a non-reprocessed
            // event requesting tab 1 lands on tab 0.
            var selectedTab = message.SelectedPreviewTabIndex == 1 && message.IsReprocessed ? 1 : 0;
            // Remembers the user's on/off state for data series by id. Overlays are excluded
            // because their defaults come from the Show flags. This map is passed to the rebuild
            // whether or not the layout matches.
            var previousVisibility = PlotSeries
                .Where(s => !s.IsOverlay)
                .ToDictionary(s => s.Id, s => s.IsVisible);

            IsVisible = message.IsReprocessed;
            ReprocessComments = message.Comments;
            JobID = message.JobID;
            Segment = message.Segment;
            RunID = message.RunID;
            RawDataPoints = ToCollection(message.RawData);
            FilteredDataPoints = ToCollection(message.FilteredData);
            FailedDataPoints = ToCollection(message.FailedData);
            ReprocessedDataPoints = ToCollection(message.ReprocessedData);
            FailedReprocessedDataPoints = ToCollection(message.FailedReprocessedData);
            MovingLRWindowPoints = ToCollection(message.MovingLRWindowData);
            MovingLROnsetPoint = ToCollection(message.MovingLROnsetPoint);
            BelowVolumeThresholdDataPoints = ToCollection(message.BelowVolumeThresholdData);
            PressureProfilePoints = ToCollection(message.Pressures);

            // The field is written directly to skip the setter's own rebuild, so only one rebuild
            // runs, at the end of this method.
            _selectedTabIndex = selectedTab;
            NotifyGraphSourceProperties();
            NotifyOfPropertyChange(nameof(SelectedTabIndex));
            NotifyOfPropertyChange(nameof(IsReprocessedView));
            NotifyOfPropertyChange(nameof(CanReprocess));
            UpdateAxisProperties();
            ClearCursor();
            // Argument has just been recomputed for the new tab. For example, moving the same
            // segment from a "vs Time" chart to the reprocessed view switches TimeSpan to Volume
            // and resets the range.
            var retainRange = isSameWorkflowLayout && previousArgument == Argument;
            RebuildPreparedSeries(retainRange, retainRange ? previousRange : null, previousVisibility);
        }

        /// <summary>
        /// Idempotent. After the flag is set, CanReprocess reports false and the public setters and
        /// range methods become no-ops.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _eventAggregator.Unsubscribe(this);
            _busyService.PropertyChanged -= OnBusyServicePropertyChanged;
            foreach (var series in PlotSeries)
            {
                series.VisibilityChanged -= OnSeriesVisibilityChanged;
            }
            NotifyOfPropertyChange(nameof(CanReprocess));
        }

        /// <summary>
        /// A null source stays null. Otherwise the items are copied into a new collection.
        /// </summary>
        private static ObservableCollection<GraphPoint> ToCollection(IEnumerable<GraphPoint> points) =>
            points == null ? null : new ObservableCollection<GraphPoint>(points);

        /// <summary>
        /// Rebuilds both series collections from the current point data, then recomputes full
        /// bounds, the X window and the Y range, and finally raises PlotChanged.
        /// </summary>
        private void RebuildPreparedSeries(bool retainRange, (double Minimum, double Maximum)? previousRange, IReadOnlyDictionary<string, bool> visibility = null)
        {
            // Handlers are detached before clearing, so discarded series no longer call
            // OnSeriesVisibilityChanged.
            foreach (var existing in PlotSeries)
            {
                existing.VisibilityChanged -= OnSeriesVisibilityChanged;
            }
            PlotSeries.Clear();
            OverviewSeries.Clear();

            foreach (var series in CreateSeries(visibility))
            {
                series.VisibilityChanged += OnSeriesVisibilityChanged;
                PlotSeries.Add(series);
                // The overview copy shares the point list. It mirrors visibility only for overlays
                // and is always visible for data series.
                OverviewSeries.Add(new PreviewPlotSeries(series.Id, series.DisplayName, series.BrushKey, series.Points,
                    series.IsOverlay ? series.IsVisible : true, series.IsLine, series.IsOverlay, series.ShowRegression, series.Units));
            }

            UpdateFullBounds();
            if (HasData)
            {
                // A retained range is normalized against the new full extents. Otherwise the view
                // resets to the full X range.
                var target = retainRange && previousRange.HasValue
                    ? PreviewRangeCalculator.NormalizeRange(previousRange.Value.Minimum, previousRange.Value.Maximum,
                        FullMinimumX, FullMaximumX)
                    : (Minimum: FullMinimumX, Maximum: FullMaximumX);
                _minimumX = target.Minimum;
                _maximumX = target.Maximum;
                NotifyRangeChanged();
                UpdateVisibleBounds();
                // Y is refit unless the range is retained, auto-fit is off and a finite manual Y
                // range already exists. Only that combination preserves the user's Y zoom.
                if (!retainRange || FitYToVisibleRange || !PreviewRangeCalculator.IsFinite(MinimumY) || !PreviewRangeCalculator.IsFinite(MaximumY))
                {
                    FitVisibleYRange();
                }
            }
            else
            {
                // With no data, every range goes to NaN so HasData and HasVisibleData both report
                // false.
                _visibleBounds = default;
                _minimumX = _maximumX = _minimumY = _maximumY = double.NaN;
                NotifyRangeChanged();
                NotifyYRangeChanged();
            }

            NotifyOfPropertyChange(nameof(HasData));
            NotifyOfPropertyChange(nameof(HasVisibleData));
            PlotChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Produces one of three layouts: the reprocessed view with viscosity data, overlays and
        /// regression fits; the pressure layout with one series per non-empty channel; or the plain
        /// viscosity layout. The same id keeps its meaning across layouts, so saved visibility
        /// carries over.
        /// </summary>
        private IEnumerable<PreviewPlotSeries> CreateSeries(IReadOnlyDictionary<string, bool> visibility)
        {
            if (IsReprocessedView)
            {
                var raw = Project(RawDataPoints, p => p.Viscosity);
                var passed = Project(ReprocessedDataPoints, p => p.Viscosity);
                var failed = Project(FailedReprocessedDataPoints, p => p.Viscosity);
                var window = Project(MovingLRWindowPoints, p => p.Viscosity);
                var onset = Project(MovingLROnsetPoint, p => p.Viscosity);
                // The arguments after the point list are default visibility, isLine and isOverlay,
                // in that order.
                yield return Series("raw", "Raw", "PreviewRawBrush", raw, true, true, false, visibility);
                yield return Series("passed", "Passed", "PreviewPassedBrush", passed, true, false, false, visibility);
                yield return Series("failed", "Failed", "PreviewFailedBrush", failed, true, false, false, visibility);
                yield return Series("window", "Window points", "PreviewWindowBrush", window, ShowWindow, false, true, visibility);
                yield return Series("onset", "Onset point", "PreviewOnsetBrush", onset, ShowOnsetPoint, false, true, visibility);
                // The fit lines are derived from the projected passed and window points, so they
                // share those points' X axis.
                yield return Series("steady-lr", "Steady-state fit", "PreviewPassedBrush", PreviewRangeCalculator.CreateRegressionLine(passed), ShowSteadyStateLR, true, true, visibility);
                yield return Series("window-lr", "Window fit", "PreviewWindowBrush", PreviewRangeCalculator.CreateRegressionLine(window), ShowWindowLR, true, true, visibility);
            }
            else if (PressureVisible)
            {
                var selectors = new Func<GraphPoint, double?>[] { p => p.Pressure1, p => p.Pressure2, p => p.Pressure3, p => p.Pressure4 };
                for (var i = 0; i < selectors.Length; i++)
                {
                    // A channel is skipped when there are no pressure points or every value is
                    // null or zero. For example, if Pressure3 is always 0, only "pressure-1",
                    // "pressure-2" and "pressure-4" can be produced.
                    if (PressureProfilePoints == null || !PressureProfilePoints.Any(p => selectors[i](p).GetValueOrDefault() != 0))
                    {
                        continue;
                    }

                    // Missing values become NaN. Project builds its list immediately, so each
                    // series holds the values for channel i as it stood at that iteration.
                    var points = Project(PressureProfilePoints, p => selectors[i](p).GetValueOrDefault(double.NaN));
                    if (points.Any(p => PreviewRangeCalculator.IsFinite(p.Y)))
                    {
                        // Pressure series carry "Pa" units. All other series use the default "cP".
                        yield return Series($"pressure-{i + 1}", $"Pressure {i + 1}", $"PreviewPressure{i + 1}Brush", points, true, true, false, visibility, "Pa");
                    }
                }
            }
            else
            {
                yield return Series("raw", "Raw", "PreviewRawBrush", Project(RawDataPoints, p => p.Viscosity), true, true, false, visibility);
                yield return Series("passed", "Passed", "PreviewPassedBrush", Project(FilteredDataPoints, p => p.Viscosity), true, false, false, visibility);
                yield return Series("failed", "Failed", "PreviewFailedBrush", Project(FailedDataPoints, p => p.Viscosity), true, false, false, visibility);
            }
        }

        private PreviewPlotSeries Series(string id, string name, string brushKey, IReadOnlyList<PreviewPlotPoint> points,
            bool defaultVisible, bool isLine, bool isOverlay, IReadOnlyDictionary<string, bool> visibility, string units = "cP")
        {
            // A saved visibility for the id overrides the default. ShowRegression is always passed
            // as false here.
            var isVisible = visibility != null && visibility.TryGetValue(id, out var previous) ? previous : defaultVisible;
            return new PreviewPlotSeries(id, name, brushKey, points, isVisible, isLine, isOverlay, false, units);
        }

        /// <summary>
        /// Maps each GraphPoint to an (X, Y) plot point, keeping the source and its position in the
        /// input sequence.
        /// </summary>
        private IReadOnlyList<PreviewPlotPoint> Project(IEnumerable<GraphPoint> source, Func<GraphPoint, double> ySelector)
        {
            if (source == null)
            {
                return Array.Empty<PreviewPlotPoint>();
            }

            var result = new List<PreviewPlotPoint>();
            var index = 0;
            foreach (var p in source)
            {
                // X stays NaN when Argument is neither known value or the elapsed time fails to
                // parse. The point is still added, so indexes always match source positions.
                double x = double.NaN;
                if (Argument == "Volume")
                {
                    x = p.Volume;
                }
                else if (Argument == "TimeSpan" && PreviewRangeCalculator.TryParseElapsedSeconds(p.TimeSpan, out var seconds))
                {
                    x = seconds;
                }
                result.Add(new PreviewPlotPoint(x, ySelector.Invoke(p), p, index++));
            }
            return result;
        }

        private void UpdateFullBounds()
        {
            // Uses only visible overview series. Data series are always visible there, so in
            // practice only hidden overlays narrow the bounds.
            var full = PreviewRangeCalculator.CalculateFullBounds(OverviewSeries.Where(s => s.IsVisible));
            _fullMinimumX = full.IsValid ? full.MinimumX : double.NaN;
            _fullMaximumX = full.IsValid ? full.MaximumX : double.NaN;
            _fullMinimumY = full.IsValid ? full.MinimumY : double.NaN;
            _fullMaximumY = full.IsValid ? full.MaximumY : double.NaN;
            NotifyOfPropertyChange(nameof(FullMinimumX));
            NotifyOfPropertyChange(nameof(FullMaximumX));
            NotifyOfPropertyChange(nameof(FullMinimumY));
            NotifyOfPropertyChange(nameof(FullMaximumY));
            NotifyOfPropertyChange(nameof(FullRangeLabel));
        }

        /// <summary>
        /// Prefers the bounds inside the current X window and falls back to the full Y extents. If
        /// neither is usable, the Y range is left unchanged but change notifications are still
        /// raised.
        /// </summary>
        private void FitVisibleYRange()
        {
            if (_visibleBounds.IsValid)
            {
                _minimumY = _visibleBounds.MinimumY;
                _maximumY = _visibleBounds.MaximumY;
            }
            else if (PreviewRangeCalculator.IsFinite(FullMinimumY) && PreviewRangeCalculator.IsFinite(FullMaximumY))
            {
                _minimumY = FullMinimumY;
                _maximumY = FullMaximumY;
            }
            NotifyYRangeChanged();
        }

        private void UpdateVisibleBounds()
        {
            _visibleBounds = PreviewRangeCalculator.CalculateVisibleBounds(PlotSeries, MinimumX, MaximumX);
            NotifyOfPropertyChange(nameof(HasVisibleData));
        }

        /// <summary>
        /// Sets visibility by id on both the interactive and overview copies. Full bounds are
        /// recomputed only for overlays, because data-series overview copies never hide.
        /// </summary>
        private void SetSeriesVisibility(string id, bool visible)
        {
            if (_disposed)
            {
                return;
            }

            var interaction = PlotSeries.FirstOrDefault(s => s.Id == id);
            if (interaction != null)
            {
                interaction.IsVisible = visible;
            }

            var overview = OverviewSeries.FirstOrDefault(s => s.Id == id);
            if (overview != null)
            {
                overview.IsVisible = visible;
            }

            if (interaction?.IsOverlay == true)
            {
                UpdateFullBounds();
            }
        }

        /// <summary>
        /// Any visibility change can remove the point under the cursor or change the visible Y
        /// span, so the cursor is cleared and the bounds recomputed.
        /// </summary>
        private void OnSeriesVisibilityChanged(object sender, EventArgs e)
        {
            ClearCursor();
            UpdateVisibleBounds();
            if (FitYToVisibleRange)
            {
                FitVisibleYRange();
            }
            PlotChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateAxisProperties()
        {
            var isReprocessed = IsReprocessedView;
            // The reprocessed view forces viscosity on a Volume axis. Otherwise "Pressure Profile
            // vs Time" gives PressureVisible true, Argument "TimeSpan", and the titles "Time (s)"
            // and "Pressure, Pa".
            ViscosityVisible = isReprocessed || (_selChartType?.StartsWith("Viscosity", StringComparison.OrdinalIgnoreCase) ?? false);
            PressureVisible = !isReprocessed && !ViscosityVisible;
            Argument = isReprocessed ? "Volume" : ((_selChartType?.EndsWith("Time", StringComparison.OrdinalIgnoreCase) ?? false) ? "TimeSpan" : "Volume");
            AxisXTitle = Argument == "TimeSpan" ? "Time (s)" : "Volume, μL";
            AxisYTitle = PressureVisible ? "Pressure, Pa" : "Viscosity (cP)";
            AxisXTextPattern = "{A:0.###}";
            NotifyOfPropertyChange(nameof(ViscosityVisible));
            NotifyOfPropertyChange(nameof(PressureVisible));
            NotifyOfPropertyChange(nameof(Argument));
            NotifyOfPropertyChange(nameof(AxisXTitle));
            NotifyOfPropertyChange(nameof(AxisYTitle));
            NotifyOfPropertyChange(nameof(AxisXTextPattern));
            NotifyOfPropertyChange(nameof(CursorXLabel));
        }

        /// <summary>
        /// After the same guards as CanReprocess, priming rows get an information dialog instead of
        /// a request. Other rows go on to ReprocessSingleRow.
        /// </summary>
        private void ShowReprocessTab()
        {
            if (_disposed || !IsCurrentReprocessTarget() || _busyService.IsBusy)
            {
                return;
            }

            if (IsPrimingTarget())
            {
                // The flag stays set while the dialog is shown and is cleared once the call
                // returns.
                IsOpeningChildWindow = true;
                new DialogService().ShowInformation("Cannot reprocess", "Priming segments cannot be reprocessed.");
                IsOpeningChildWindow = false;
                return;
            }

            ReprocessSingleRow();
        }

        private void ReprocessSingleRow()
        {
            if (!CanReprocess)
            {
                return;
            }

            // Publishes a single-row reprocess request on the UI thread. The handler lives outside
            // this class.
            _eventAggregator.PublishOnUIThread(new ReprocessSingleRequestEvent());
        }

        private void ReprocessParameters()
        {
            if (!CanReprocess)
            {
                return;
            }

            IsOpeningChildWindow = true;
            // Requests the reprocess parameters modal in single mode, with IsOpeningChildWindow
            // set while publishing.
            _eventAggregator.PublishOnUIThread(new ReprocessRequestEvent { reprocessModalType = ReprocessModalType.Single });
            IsOpeningChildWindow = false;
        }

        private bool IsCurrentReprocessTarget()
        {
            var row = ProcessWorkflowViewModel?.MeasurementDataGridViewModel?.FocusedRow;
            // The focused row must be the captured instance and must still match this graph's
            // RunID and Segment.
            return row != null && ReferenceEquals(row, _reprocessTargetRow) && row.RunID == RunID && row.Segment == Segment;
        }

        /// <summary>
        /// A missing row or priming value counts as 0, so only rows with a priming value of 1 or
        /// more are blocked.
        /// </summary>
        private bool IsPrimingTarget() => (ProcessWorkflowViewModel?.MeasurementDataGridViewModel?.FocusedRow?.Priming ?? 0) >= 1;

        private void OnBusyServicePropertyChanged(object sender, PropertyChangedEventArgs e) => NotifyOfPropertyChange(nameof(CanReprocess));

        private IReadOnlyList<PreviewCursorReading> BuildPressureReadings(GraphPoint source)
        {
            // Readings exist only in the pressure layout. A channel is listed when its value is
            // finite and its series exists and is visible, for example "Pressure 2" with "101.5
            // Pa".
            if (!PressureVisible || source == null) return Array.Empty<PreviewCursorReading>();
            var result = new List<PreviewCursorReading>();
            var pressures = new[] { source.Pressure1, source.Pressure2, source.Pressure3, source.Pressure4 };
            for (var i = 0; i < pressures.Length; i++)
            {
                if (pressures[i].HasValue && PreviewRangeCalculator.IsFinite(pressures[i].Value) && PlotSeries.Any(s => s.Id == $"pressure-{i + 1}" && s.IsVisible))
                    result.Add(new PreviewCursorReading($"Pressure {i + 1}", $"{pressures[i].Value:0.###} Pa"));
            }
            return result;
        }

        private string BuildCursorDetails(GraphPoint source)
        {
            // Joins the non-blank fields with newlines. The delta ratio appears only in the
            // reprocessed view, and a null source yields null.
            return source == null
                ? null
                : string.Join(Environment.NewLine, new[]
                {
                    source.DataType,
                    source.RSquared,
                    IsReprocessedView ? source.DeltaViscOverVisc : null,
                    source.FailReason
                }.Where(v => !string.IsNullOrWhiteSpace(v))).TrimEnd();
        }

        /// <summary>
        /// Gives an empty string unless both ends are finite. Otherwise the result is, for example,
        /// "0 s–12.5 s" on a time axis.
        /// </summary>
        private string FormatRange(double min, double max) => PreviewRangeCalculator.IsFinite(min) && PreviewRangeCalculator.IsFinite(max) ? FormatX(min) + "–" + FormatX(max) : string.Empty;
        /// <summary>
        /// Formats with up to three decimals in the current culture, so 1.23456 on a volume axis
        /// gives "1.235 μL" where the decimal separator is a dot.
        /// </summary>
        private string FormatX(double value) => value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " " + (Argument == "TimeSpan" ? "s" : "μL");
        private string FormatValue(double value) => value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " " + (PressureVisible ? "Pa" : "cP");
        /// <summary>
        /// Also raises RangeLabel, which is derived from MinimumX and MaximumX.
        /// </summary>
        private void NotifyRangeChanged()
        {
            NotifyOfPropertyChange(nameof(MinimumX));
            NotifyOfPropertyChange(nameof(MaximumX));
            NotifyOfPropertyChange(nameof(RangeLabel));
        }
        private void NotifyYRangeChanged()
        {
            NotifyOfPropertyChange(nameof(MinimumY));
            NotifyOfPropertyChange(nameof(MaximumY));
        }
        /// <summary>
        /// Raises every cursor-derived property together, including HasCursorContext, so bindings
        /// never see a partial cursor state.
        /// </summary>
        private void NotifyCursorChanged()
        {
            NotifyOfPropertyChange(nameof(HasCursor));
            NotifyOfPropertyChange(nameof(CursorPointX));
            NotifyOfPropertyChange(nameof(CursorPointY));
            NotifyOfPropertyChange(nameof(CursorXText));
            NotifyOfPropertyChange(nameof(CursorValueText));
            NotifyOfPropertyChange(nameof(CursorStatus));
            NotifyOfPropertyChange(nameof(CursorDetails));
            NotifyOfPropertyChange(nameof(CursorReadings));
            NotifyOfPropertyChange(nameof(HasCursorContext));
            NotifyOfPropertyChange(nameof(CursorTitle));
            NotifyOfPropertyChange(nameof(CursorRoleDetails));
            NotifyOfPropertyChange(nameof(CursorBrushKey));
            NotifyOfPropertyChange(nameof(CursorSymbol));
        }

        /// <summary>
        /// Uses literal property names for the replaced collections and adds IsVisible, which
        /// Handle sets without notification.
        /// </summary>
        private void NotifyGraphSourceProperties()
        {
            NotifyOfPropertyChange("RawDataPoints");
            NotifyOfPropertyChange("FilteredDataPoints");
            NotifyOfPropertyChange("FailedDataPoints");
            NotifyOfPropertyChange("ReprocessedDataPoints");
            NotifyOfPropertyChange("FailedReprocessedDataPoints");
            NotifyOfPropertyChange("MovingLRWindowPoints");
            NotifyOfPropertyChange("MovingLROnsetPoint");
            NotifyOfPropertyChange("BelowVolumeThresholdDataPoints");
            NotifyOfPropertyChange("PressureProfilePoints");
            NotifyOfPropertyChange(nameof(IsVisible));
        }
    }
}
