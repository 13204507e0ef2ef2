/*
 * Shows a view model's preview plot in a detail chart and, when expanded, in a full-range overview
 * chart, and draws its own overlays for the selected X range and a mouse cursor. View-model
 * property changes, plot changes and theme changes are merged by QueueRefresh into one
 * RefreshCharts call at Render priority. That call rebuilds chart series only when the set of
 * series models changes, then writes axis ranges while _applyingRanges is set, so the chart's Zoom
 * and Scroll events are not read back as user navigation. Zoom, scroll, thumb drags and keys go to
 * the view model's range setters, and its notifications drive the next refresh. The window closes
 * itself when deactivated, unless closing or a child window is opening, and on close it unhooks
 * handlers and disposes the observed view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DevExpress.Xpf.Charts;
using DevExpress.Xpf.Core;
using MelreTec.Common;
using MelreTec.Services;
using MelreTec.ViewModel;
using ThemeManager = MelreTec.Common.ThemeManager;

namespace MelreTec.View
{
  public partial class PreviewGraphView : ThemedWindow
  {
    /// <summary>
    /// The view model whose events are currently hooked, kept apart from DataContext so the old one
    /// can be unhooked when DataContext changes and disposed on close.
    /// </summary>
    PreviewGraphViewModel _observedViewModel;
    /// <summary>
    /// True while a refresh is posted but not yet run, so a burst of notifications produces a
    /// single RefreshCharts.
    /// </summary>
    bool _refreshQueued;
    /// <summary>
    /// Set while this code writes axis ranges or renders the clipboard image; ReadChartNavigation
    /// ignores chart navigation events while it is true.
    /// </summary>
    bool _applyingRanges;
    bool _closed;
    /// <summary>
    /// True once a close request was not cancelled, so OnDeactivated does not call Close again
    /// during closing.
    /// </summary>
    bool _closing;
    /// <summary>
    /// Last applied header arrangement, so grid placement is rewritten only when the compact
    /// decision flips.
    /// </summary>
    bool _compactHeader;
    /// <summary>
    /// Overview plot area in chart pixels, from the last UpdateRangeOverlay; dragging uses its
    /// width to turn pixels into X units.
    /// </summary>
    Rect _overviewPlotBounds;
    /// <summary>
    /// Snapshot of what last positioned the range overlay; clearing _hasOverlayInputs forces the
    /// next UpdateRangeOverlay to redraw.
    /// </summary>
    OverlayInputs _lastOverlayInputs;
    bool _hasOverlayInputs;
    /// <summary>
    /// One model can map to several chart series, one per run of finite points, so each value is a
    /// list.
    /// </summary>
    readonly Dictionary<PreviewPlotSeries, List<XYSeries2D>> _detailSeries = [];
    readonly Dictionary<PreviewPlotSeries, List<XYSeries2D>> _overviewSeries = [];

    public PreviewGraphView()
    {
      InitializeComponent();
      DataContextChanged += OnDataContextChanged;
      Loaded += OnLoaded;
      Closed += OnClosed;
      DetailDiagram.Zoom += DetailDiagram_Zoom;
      DetailDiagram.Scroll += DetailDiagram_Scroll;
      OverviewChart.LayoutUpdated += OverviewChart_LayoutUpdated;
      DetailChart.SizeChanged += DetailChart_SizeChanged;
      // The shared theme manager holds a reference to this window through this handler until
      // OnClosed removes it.
      ThemeManager.Instance.PropertyChanged += Theme_PropertyChanged;
    }

    /// <summary>
    /// Null whenever DataContext is anything else, which is why most handlers check it first.
    /// </summary>
    public PreviewGraphViewModel ViewModel => DataContext as PreviewGraphViewModel;

    /// <summary>
    /// Sizes the window to 85% of its monitor's working area, capped at 1160x800, and centres it.
    /// Worked example: a 1920x1040 pixel working area at 150% scaling becomes 1280x693.33 DIPs,
    /// giving width min(1160, 1088) = 1088, height 589.33, MinWidth 820, MinHeight 560 and Left 96.
    /// Taking the minimum for MinWidth and MinHeight keeps them from exceeding the chosen size on
    /// small screens.
    /// </summary>
    protected override void OnSourceInitialized(System.EventArgs e)
    {
      base.OnSourceInitialized(e);
      // Uses the owner's monitor when there is an owner, otherwise this window's own handle, which
      // exists by the time OnSourceInitialized runs.
      var workingArea = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(Owner ?? this).Handle).WorkingArea;
      // The working area is in device pixels; this matrix converts to DIPs, falling back to
      // identity when there is no presentation source.
      var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
      var bounds = new Rect(
        dpi.Transform(new Point(workingArea.Left, workingArea.Top)),
        dpi.Transform(new Point(workingArea.Right, workingArea.Bottom)));

      var width = System.Math.Min(1160, bounds.Width * 0.85);
      var height = System.Math.Min(800, bounds.Height * 0.85);
      MinWidth = System.Math.Min(820, width);
      MinHeight = System.Math.Min(560, height);
      Width = width;
      Height = height;
      Left = bounds.Left + ((bounds.Width - width) / 2);
      Top = bounds.Top + ((bounds.Height - height) / 2);
    }

    /// <summary>
    /// QueueRefresh only draws once IsLoaded is true, so a refresh queued before loading does
    /// nothing and another must be queued here.
    /// </summary>
    void OnLoaded(object sender, RoutedEventArgs e)
    {
      ObserveViewModel();
      UpdateHeaderLayout();
      QueueRefresh();
    }

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      ObserveViewModel();
      QueueRefresh();
    }

    void ObserveViewModel()
    {
      // Rehooking the same instance would add duplicate handlers, so an unchanged view model is
      // left alone.
      if (ReferenceEquals(_observedViewModel, ViewModel))
        return;
      if (_observedViewModel != null)
      {
        _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _observedViewModel.PlotChanged -= ViewModel_PlotChanged;
      }
      _observedViewModel = ViewModel;
      if (_observedViewModel != null)
      {
        _observedViewModel.PropertyChanged += ViewModel_PropertyChanged;
        _observedViewModel.PlotChanged += ViewModel_PlotChanged;
      }
    }

    void ViewModel_PlotChanged(object sender, System.EventArgs e) => QueueRefresh();

    /// <summary>
    /// Properties whose names start with "Cursor", plus HasCursor and HasCursorContext, only
    /// reposition the cursor overlay synchronously; any other name, including a null name meaning
    /// all properties, queues a full refresh.
    /// </summary>
    void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != null && (e.PropertyName.StartsWith("Cursor", System.StringComparison.Ordinal)
        || e.PropertyName == nameof(PreviewGraphViewModel.HasCursor)
        || e.PropertyName == nameof(PreviewGraphViewModel.HasCursorContext)))
      {
        UpdateCursorOverlay();
      }
      else
      {
        QueueRefresh();
      }
    }

    void Theme_PropertyChanged(object sender, PropertyChangedEventArgs e) => QueueRefresh();

    /// <summary>
    /// Does nothing once closed or while a refresh is already pending.
    /// </summary>
    void QueueRefresh()
    {
      if (_closed || _refreshQueued)
        return;
      _refreshQueued = true;
      Dispatcher.BeginInvoke(DispatcherPriority.Render, new System.Action(() =>
      {
        // The flag is cleared before drawing, so notifications raised during RefreshCharts can
        // queue a further refresh.
        _refreshQueued = false;
        if (!_closed && ViewModel != null && IsLoaded)
          RefreshCharts();
      }));
    }

    /// <summary>
    /// Overview series and axes are touched only while the full trace is expanded; otherwise the
    /// overview keeps what it last had.
    /// </summary>
    void RefreshCharts()
    {
      _applyingRanges = true;
      try
      {
        SynchronizeSeries(DetailDiagram, _detailSeries, ViewModel.PlotSeries, false);
        if (ViewModel.IsFullTraceExpanded)
          SynchronizeSeries(OverviewDiagram, _overviewSeries, ViewModel.OverviewSeries, true);

        if (ViewModel.HasData)
        {
          ApplyAxisRange(DetailAxisX, ViewModel.FullMinimumX, ViewModel.FullMaximumX, ViewModel.MinimumX, ViewModel.MaximumX);
          // The Y whole range is widened to include the visible range, which may be a manual range
          // beyond the data: full Y 0..10 with a manual 5..12 gives a whole range of 0..12.
          ApplyAxisRange(DetailAxisY, System.Math.Min(ViewModel.FullMinimumY, ViewModel.MinimumY), System.Math.Max(ViewModel.FullMaximumY, ViewModel.MaximumY), ViewModel.MinimumY, ViewModel.MaximumY);
          if (ViewModel.IsFullTraceExpanded)
          {
            ApplyAxisRange(OverviewAxisX, ViewModel.FullMinimumX, ViewModel.FullMaximumX, ViewModel.FullMinimumX, ViewModel.FullMaximumX);
            ApplyAxisRange(OverviewAxisY, ViewModel.FullMinimumY, ViewModel.FullMaximumY, ViewModel.FullMinimumY, ViewModel.FullMaximumY);
          }
        }
      }
      finally
      {
        _applyingRanges = false;
      }

      // Clearing the snapshot makes UpdateRangeOverlay redraw even if its inputs look unchanged.
      _hasOverlayInputs = false;
      UpdateHeaderLayout();
      UpdateRangeOverlay();
      UpdateCursorOverlay();
    }

    /// <summary>
    /// Rebuilds all series only when models differ from the rendered keys in count or membership;
    /// otherwise only visibility and brush are reapplied. The "failed" series is added after all
    /// others, because OrderBy on the bool key puts false first, and the sort is stable so the rest
    /// keep their order. A model with no finite points gets an empty list and no chart series.
    /// </summary>
    void SynchronizeSeries(XYDiagram2D diagram, Dictionary<PreviewPlotSeries, List<XYSeries2D>> rendered, IReadOnlyList<PreviewPlotSeries> models, bool overview)
    {
      if (models.Count != rendered.Count || models.Any(model => !rendered.ContainsKey(model)))
      {
        diagram.Series.Clear();
        rendered.Clear();
        foreach (var model in models.OrderBy(candidate => candidate.Id == "failed"))
        {
          var parts = new List<XYSeries2D>();
          foreach (var segment in FiniteRuns(model.Points))
          {
            var series = CreateSeries(model, segment, overview);
            // Only the first segment of a split model appears in the legend, giving one legend
            // entry per model.
            series.ShowInLegend = parts.Count == 0;
            parts.Add(series);
            diagram.Series.Add(series);
          }
          rendered.Add(model, parts);
        }
      }

      // Brushes are reapplied on every refresh, so a theme change, which only queues a refresh,
      // reaches series that are not rebuilt.
      foreach (var model in rendered)
      {
        foreach (var series in model.Value)
        {
          series.Visible = model.Key.IsVisible;
          series.Brush = PreviewSeriesBrushConverter.GetBrush(model.Key.BrushKey);
        }
      }
    }

    /// <summary>
    /// Splits the points at every point with a non-finite X or Y, so each chart series holds only
    /// finite points. The loop runs one step past the end to flush the last run. Example: [a, b,
    /// NaN, c] yields a slice (0, 2) at index 2 and a slice (3, 1) at index 4. An all-finite list
    /// is yielded as is, without a slice; an empty list yields nothing.
    /// </summary>
    static IEnumerable<IReadOnlyList<PreviewPlotPoint>> FiniteRuns(IReadOnlyList<PreviewPlotPoint> points)
    {
      var start = 0;
      for (var index = 0; index <= points.Count; index++)
      {
        if (index < points.Count && double.IsFinite(points[index].X) && double.IsFinite(points[index].Y))
          continue;
        if (index > start)
          yield return start == 0 && index == points.Count
            ? points
            : new PointSlice(points, start, index - start);
        start = index + 1;
      }
    }

    /// <summary>
    /// Read-only view over a range of another list; indexes are offset by start, so no points are
    /// copied.
    /// </summary>
    sealed class PointSlice(IReadOnlyList<PreviewPlotPoint> source, int start, int count) : IReadOnlyList<PreviewPlotPoint>
    {
      public int Count { get; } = count;

      public PreviewPlotPoint this[int index] => source[start + index];

      public IEnumerator<PreviewPlotPoint> GetEnumerator()
      {
        for (var index = 0; index < Count; index++)
          yield return this[index];
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Captures only what decides the range overlay's geometry and tooltips; Y values are left out
    /// because the overlay spans the full plot height.
    /// </summary>
    readonly struct OverlayInputs(Rect bounds, PreviewGraphViewModel model) : System.IEquatable<OverlayInputs>
    {
      public Rect Bounds { get; } = bounds;
      public double MinimumX { get; } = model.MinimumX;
      public double MaximumX { get; } = model.MaximumX;
      public double FullMinimumX { get; } = model.FullMinimumX;
      public double FullMaximumX { get; } = model.FullMaximumX;

      public bool Equals(OverlayInputs other)
        => Bounds.Equals(other.Bounds)
          && MinimumX.Equals(other.MinimumX)
          && MaximumX.Equals(other.MaximumX)
          && FullMinimumX.Equals(other.FullMinimumX)
          && FullMaximumX.Equals(other.FullMaximumX);

      public override bool Equals(object obj) => obj is OverlayInputs other && Equals(other);

      public override int GetHashCode() => System.HashCode.Combine(Bounds, MinimumX, MaximumX, FullMinimumX, FullMaximumX);
    }

    /// <summary>
    /// Line series use a 2-pixel line for overlays, a dash for "window-lr", and markers in the
    /// detail chart only when neither overlay nor "raw". Point series in the overview get built-in
    /// diamond or ring markers for "failed" and "onset". In the detail chart, each point series
    /// gets a custom mark, a size and a legend template looked up by resource key. Both kinds bind
    /// X and Y by property name.
    /// </summary>
    XYSeries2D CreateSeries(PreviewPlotSeries model, IReadOnlyList<PreviewPlotPoint> points, bool overview)
    {
      XYSeries2D result;
      if (model.IsLine)
      {
        var lineStyle = new LineStyle { Thickness = model.IsOverlay ? 2 : 1 };
        if (model.Id == "window-lr")
        {
          lineStyle.DashStyle = new DashStyle([2.5, 2], 0);
          lineStyle.DashCap = PenLineCap.Flat;
        }
        result = new LineSeries2D
        {
          LineStyle = lineStyle,
          MarkerVisible = !overview && !model.IsOverlay && model.Id != "raw",
          MarkerSize = 3,
          ShowIsolatedPoints = true
        };
      }
      else
      {
        var point = new PointSeries2D { MarkerSize = 3 };
        if (overview)
        {
          if (model.Id == "failed")
            point.MarkerModel = new DiamondMarker2DModel();
          else if (model.Id == "onset")
            point.MarkerModel = new RingMarker2DModel();
        }
        else
        {
          var (mark, size, resource) = model.Id switch
          {
            "failed" => (PreviewMark.HaloDiamond, 12, "FailedLegendMark"),
            "window" => (PreviewMark.HollowSquare, 10, "WindowLegendMark"),
            "onset" => (PreviewMark.OffsetTriangle, 12, "OnsetLegendMark"),
            _ => (PreviewMark.HaloCircle, 8, "PassedLegendMark")
          };
          point.MarkerSize = size;
          point.MarkerModel = new PreviewMarker2DModel(mark);
          point.LegendMarkerTemplate = (DataTemplate)FindResource(resource);
        }
        result = point;
      }

      result.DataSource = points;
      result.ArgumentDataMember = nameof(PreviewPlotPoint.X);
      result.ValueDataMember = nameof(PreviewPlotPoint.Y);
      result.ArgumentScaleType = ScaleType.Numerical;
      result.ValueScaleType = ScaleType.Numerical;
      result.DisplayName = model.DisplayName;
      result.Brush = PreviewSeriesBrushConverter.GetBrush(model.BrushKey);
      result.Visible = model.IsVisible;
      return result;
    }

    /// <summary>
    /// Leaves the axis untouched for non-finite or empty ranges, or before the chart has created
    /// its ranges. Side margins are zeroed so the axis ends exactly at the given values. A range is
    /// written only when it differs beyond NearlyEqual, so refreshes that change nothing do not
    /// rewrite it.
    /// </summary>
    static void ApplyAxisRange(Axis2D axis, double fullMin, double fullMax, double min, double max)
    {
      if (!double.IsFinite(fullMin) || !double.IsFinite(fullMax) || !double.IsFinite(min) || !double.IsFinite(max)
        || fullMax <= fullMin || max <= min)
      {
        return;
      }
      var wholeRange = axis.ActualWholeRange;
      var visualRange = axis.ActualVisualRange;
      if (wholeRange == null || visualRange == null)
        return;
      wholeRange.AutoSideMargins = false;
      wholeRange.SideMarginsValue = 0;
      visualRange.AutoSideMargins = false;
      visualRange.SideMarginsValue = 0;
      if (!MatchesRange(wholeRange, fullMin, fullMax))
        wholeRange.SetMinMaxValues(fullMin, fullMax);
      if (!MatchesRange(visualRange, min, max))
        visualRange.SetMinMaxValues(min, max);
    }

    static bool MatchesRange(Range range, double min, double max)
      => range.ActualMinValue is double currentMinimum
        && range.ActualMaxValue is double currentMaximum
        && NearlyEqual(currentMinimum, min)
        && NearlyEqual(currentMaximum, max);

    /// <summary>
    /// Relative tolerance of 1e-9 of the larger magnitude, never below 1e-9 absolute. Example: 1000
    /// and 1000.0000005 differ by 5e-7, within 1e-6, so they count as equal.
    /// </summary>
    static bool NearlyEqual(double left, double right)
      => System.Math.Abs(left - right) <= System.Math.Max(1, System.Math.Max(System.Math.Abs(left), System.Math.Abs(right))) * 1e-9;

    void DetailDiagram_Zoom(object sender, XYDiagram2DZoomEventArgs e) => ReadChartNavigation(e.NewXRange, e.NewYRange);
    void DetailDiagram_Scroll(object sender, XYDiagram2DScrollEventArgs e) => ReadChartNavigation(e.NewXRange, e.NewYRange);

    /// <summary>
    /// Pushes user zoom or scroll into the view model: Y becomes a manual range and X the visible
    /// range. Only valid ranges that differ beyond tolerance are sent, so an event that echoes the
    /// current range calls no setter. The refresh afterwards re-syncs the chart to whatever the
    /// view model accepted.
    /// </summary>
    void ReadChartNavigation(RangeInfo xRange, RangeInfo yRange)
    {
      if (_applyingRanges || _closed || ViewModel == null || !ViewModel.HasData)
        return;
      var minX = xRange.Min;
      var maxX = xRange.Max;
      var minY = yRange.Min;
      var maxY = yRange.Max;
      if (double.IsFinite(minY) && double.IsFinite(maxY) && maxY > minY
        && (!NearlyEqual(minY, ViewModel.MinimumY) || !NearlyEqual(maxY, ViewModel.MaximumY)))
      {
        ViewModel.SetManualYRange(minY, maxY);
      }
      if (double.IsFinite(minX) && double.IsFinite(maxX) && maxX > minX
        && (!NearlyEqual(minX, ViewModel.MinimumX) || !NearlyEqual(maxX, ViewModel.MaximumX)))
      {
        ViewModel.SetXRange(minX, maxX);
      }
      QueueRefresh();
    }

    void OverviewChart_LayoutUpdated(object sender, System.EventArgs e) => UpdateRangeOverlay();

    void DetailChart_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateCursorOverlay();
    }

    /// <summary>
    /// Maps the data corners to chart pixels; screen Y grows downward, so the bottom-left corner
    /// has the larger Y. Returns Empty for a missing diagram, non-finite values or an inverted or
    /// zero-size rectangle.
    /// </summary>
    static Rect PlotBounds(ChartControl chart, double minX, double maxX, double minY, double maxY)
    {
      if (chart.Diagram is not XYDiagram2D diagram || !double.IsFinite(minX) || !double.IsFinite(maxX)
        || !double.IsFinite(minY) || !double.IsFinite(maxY))
      {
        return Rect.Empty;
      }
      var bottomLeft = diagram.DiagramToPoint(minX, minY).Point;
      var topRight = diagram.DiagramToPoint(maxX, maxY).Point;
      if (!double.IsFinite(bottomLeft.X) || !double.IsFinite(bottomLeft.Y)
        || !double.IsFinite(topRight.X) || !double.IsFinite(topRight.Y)
        || topRight.X <= bottomLeft.X || bottomLeft.Y <= topRight.Y)
      {
        return Rect.Empty;
      }
      return new Rect(new Point(bottomLeft.X, topRight.Y), new Point(topRight.X, bottomLeft.Y));
    }

    /// <summary>
    /// Runs on every overview LayoutUpdated, so the snapshot comparison returns early when nothing
    /// relevant changed. X maps linearly: with bounds left 50 and width 400, full X 0..100 and
    /// visible 25..75, startX is 150 and endX is 350. This shades 50..150 and 350..450 and puts the
    /// band at 150..350. Max(0, ...) keeps widths non-negative when the visible range passes the
    /// full range.
    /// </summary>
    void UpdateRangeOverlay()
    {
      if (_closed || ViewModel == null || !ViewModel.IsFullTraceExpanded || !ViewModel.HasData || !OverviewChart.IsVisible)
      {
        _hasOverlayInputs = false;
        RangeOverlay.Visibility = Visibility.Collapsed;
        return;
      }
      _overviewPlotBounds = PlotBounds(OverviewChart, ViewModel.FullMinimumX, ViewModel.FullMaximumX, ViewModel.FullMinimumY, ViewModel.FullMaximumY);
      if (_overviewPlotBounds.IsEmpty)
      {
        _hasOverlayInputs = false;
        RangeOverlay.Visibility = Visibility.Collapsed;
        return;
      }
      var inputs = new OverlayInputs(_overviewPlotBounds, ViewModel);
      if (_hasOverlayInputs && inputs.Equals(_lastOverlayInputs))
        return;
      var rangeChanged = !_hasOverlayInputs || inputs.MinimumX != _lastOverlayInputs.MinimumX
        || inputs.MaximumX != _lastOverlayInputs.MaximumX;
      _lastOverlayInputs = inputs;
      _hasOverlayInputs = true;
      RangeOverlay.Visibility = Visibility.Visible;

      var bounds = _overviewPlotBounds;
      var fullWidth = ViewModel.FullMaximumX - ViewModel.FullMinimumX;
      var startX = bounds.Left + (bounds.Width * (ViewModel.MinimumX - ViewModel.FullMinimumX) / fullWidth);
      var endX = bounds.Left + (bounds.Width * (ViewModel.MaximumX - ViewModel.FullMinimumX) / fullWidth);
      Position(BeforeSelection, bounds.Left, bounds.Top, System.Math.Max(0, startX - bounds.Left), bounds.Height);
      Position(AfterSelection, endX, bounds.Top, System.Math.Max(0, bounds.Right - endX), bounds.Height);
      Position(SelectionBand, startX, bounds.Top, System.Math.Max(0, endX - startX), bounds.Height);
      Canvas.SetLeft(RangeStart, startX - (RangeStart.Width / 2));
      Canvas.SetTop(RangeStart, bounds.Top + (bounds.Height - RangeStart.Height) / 2);
      Canvas.SetLeft(RangeEnd, endX - (RangeEnd.Width / 2));
      Canvas.SetTop(RangeEnd, bounds.Top + (bounds.Height - RangeEnd.Height) / 2);
      // Tooltips are rewritten only when the visible range moved, not when only the plot bounds
      // changed.
      if (rangeChanged)
      {
        RangeStart.ToolTip = $"Start: {ViewModel.MinimumX:0.###}";
        RangeEnd.ToolTip = $"End: {ViewModel.MaximumX:0.###}";
      }
    }

    static void Position(FrameworkElement element, double left, double top, double width, double height)
    {
      Canvas.SetLeft(element, left);
      Canvas.SetTop(element, top);
      element.Width = width;
      element.Height = height;
    }

    /// <summary>
    /// Converts pixel drag to X units: width 400, span 100 and an 8-pixel drag give a shift of 2.
    /// The Tag picks the handle: "start", "end", or any other value to move the whole band.
    /// </summary>
    void RangeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
      if (ViewModel == null || !ViewModel.HasData || _overviewPlotBounds.IsEmpty || _overviewPlotBounds.Width <= 0)
        return;
      var span = ViewModel.FullMaximumX - ViewModel.FullMinimumX;
      var shift = e.HorizontalChange / _overviewPlotBounds.Width * span;
      MoveRange((string)((Thumb)sender).Tag, shift);
    }

    void RangeThumb_KeyDown(object sender, KeyEventArgs e)
    {
      if (ViewModel == null || !ViewModel.HasData)
        return;
      var handle = (string)((Thumb)sender).Tag;
      // Arrow keys step by 1% of the full span, or 10% with Ctrl. Home and End move the handle to
      // the full range's edge, and move the band so its near end reaches that edge. Other keys
      // return unhandled.
      var small = (ViewModel.FullMaximumX - ViewModel.FullMinimumX)
        * (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.10 : 0.01);
      if (e.Key is Key.Left or Key.Right)
        MoveRange(handle, e.Key == Key.Left ? -small : small);
      else if (e.Key == Key.Home)
        MoveRange(handle, ViewModel.FullMinimumX - (handle == "end" ? ViewModel.MaximumX : ViewModel.MinimumX));
      else if (e.Key == Key.End)
        MoveRange(handle, ViewModel.FullMaximumX - (handle == "start" ? ViewModel.MinimumX : ViewModel.MaximumX));
      else
        return;
      e.Handled = true;
    }

    /// <summary>
    /// minimumSpan is the smaller of a millionth of the full span and half the current span,
    /// keeping start below end. Example: full 0..100, visible 40..60, start +30 gives clamp(70, 0,
    /// 59.9999) = 59.9999. A band move clamps the shift so both ends stay inside: +50 becomes +40,
    /// giving 80..100.
    /// </summary>
    void MoveRange(string handle, double shift)
    {
      var minimum = ViewModel.MinimumX;
      var maximum = ViewModel.MaximumX;
      var minimumSpan = System.Math.Min(
        (ViewModel.FullMaximumX - ViewModel.FullMinimumX) * 1e-6,
        (maximum - minimum) / 2);
      if (handle == "start")
        minimum = System.Math.Clamp(minimum + shift, ViewModel.FullMinimumX, maximum - minimumSpan);
      else if (handle == "end")
        maximum = System.Math.Clamp(maximum + shift, minimum + minimumSpan, ViewModel.FullMaximumX);
      else
      {
        shift = System.Math.Clamp(shift, ViewModel.FullMinimumX - minimum, ViewModel.FullMaximumX - maximum);
        minimum += shift;
        maximum += shift;
      }
      // Only the view model changes here; the redraw follows from its notifications.
      ViewModel.SetXRange(minimum, maximum);
    }

    /// <summary>
    /// Outside the plot pane the cursor is cleared; inside, only the X under the mouse is passed,
    /// and the view model picks the cursor point.
    /// </summary>
    void DetailChart_MouseMove(object sender, MouseEventArgs e)
    {
      if (ViewModel == null || !ViewModel.HasVisibleData)
        return;
      var position = e.GetPosition(DetailChart);
      if (!DetailChart.CalcHitInfo(position).InPane)
      {
        ViewModel.ClearCursor();
        return;
      }
      var point = DetailDiagram.PointToDiagram(position);
      ViewModel.UpdateCursor(point.NumericalArgument);
    }

    void DetailChart_MouseLeave(object sender, MouseEventArgs e) => ViewModel?.ClearCursor();

    void UpdateCursorOverlay()
    {
      // Hidden first so every early return leaves the cursor hidden, including when the point lies
      // outside the visible plot area.
      CursorLine.Visibility = Visibility.Collapsed;
      CursorMarker.Visibility = Visibility.Collapsed;
      if (_closed || ViewModel == null || !ViewModel.HasCursor || !DetailChart.IsVisible)
        return;
      var bounds = PlotBounds(DetailChart, ViewModel.MinimumX, ViewModel.MaximumX, ViewModel.MinimumY, ViewModel.MaximumY);
      var point = DetailDiagram.DiagramToPoint(ViewModel.CursorPointX, ViewModel.CursorPointY).Point;
      if (bounds.IsEmpty || !bounds.Contains(point))
        return;
      CursorLine.X1 = CursorLine.X2 = point.X;
      CursorLine.Y1 = bounds.Top;
      CursorLine.Y2 = bounds.Bottom;
      Canvas.SetLeft(CursorMarker, point.X - (CursorMarker.Width / 2));
      Canvas.SetTop(CursorMarker, point.Y - (CursorMarker.Height / 2));
      CursorLine.Visibility = Visibility.Visible;
      CursorMarker.Visibility = Visibility.Visible;
    }

    void ResetZoom_Click(object sender, RoutedEventArgs e) => ViewModel?.ResetZoom();

    void DetailChart_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ViewModel?.ResetZoom();

    void ToggleFullTrace_Click(object sender, RoutedEventArgs e)
    {
      if (ViewModel != null)
        ViewModel.IsFullTraceExpanded = !ViewModel.IsFullTraceExpanded;
    }

    void ToggleInspection_Click(object sender, RoutedEventArgs e)
    {
      if (ViewModel != null)
        ViewModel.IsInspectionExpanded = !ViewModel.IsInspectionExpanded;
    }

    void HeaderGrid_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateHeaderLayout();

    /// <summary>
    /// Measuring with infinite space gives the actions' natural width. The header turns compact
    /// below 390 plus that width: with 300-pixel actions, a 650-pixel header is compact. Compact
    /// mode moves the actions to a second row spanning both columns.
    /// </summary>
    void UpdateHeaderLayout()
    {
      if (HeaderActions == null || MetadataHeader == null || HeaderGrid.ActualWidth <= 0)
        return;
      HeaderActions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
      var compact = HeaderGrid.ActualWidth < 390 + HeaderActions.DesiredSize.Width;
      if (compact == _compactHeader)
        return;
      _compactHeader = compact;
      Grid.SetRow(HeaderActions, compact ? 1 : 0);
      Grid.SetColumn(HeaderActions, compact ? 0 : 1);
      Grid.SetColumnSpan(HeaderActions, compact ? 2 : 1);
      Grid.SetColumnSpan(MetadataHeader, compact ? 2 : 1);
      HeaderActions.Margin = compact ? new Thickness(0, 12, 0, 0) : new Thickness(0);
    }

    /// <summary>
    /// The legend is shown only for the capture, and UpdateLayout makes it part of the render. The
    /// bitmap is sized in physical pixels: 800x500 at 125% becomes 1000x625 at 120 DPI.
    /// _applyingRanges keeps navigation events from this layout pass from reaching the view model.
    /// </summary>
    void CopyImage_Click(object sender, RoutedEventArgs e)
    {
      if (ViewModel == null || !ViewModel.HasVisibleData)
        return;
      _applyingRanges = true;
      try
      {
        CopyLegend.Visible = true;
        DetailChart.UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(DetailChart);
        var bitmap = new RenderTargetBitmap(
          (int)System.Math.Ceiling(DetailChart.ActualWidth * dpi.DpiScaleX),
          (int)System.Math.Ceiling(DetailChart.ActualHeight * dpi.DpiScaleY),
          dpi.PixelsPerInchX,
          dpi.PixelsPerInchY,
          PixelFormats.Pbgra32);
        bitmap.Render(DetailChart);
        Clipboard.SetImage(bitmap);
      }
      catch (System.Exception)
      {
        // Marks a child window as opening so the dialog taking focus does not make OnDeactivated
        // close this window.
        ViewModel.IsOpeningChildWindow = true;
        try
        {
          new DialogService().Show("Got an exception while copying chart image to clipboard");
        }
        finally
        {
          ViewModel.IsOpeningChildWindow = false;
        }
      }
      finally
      {
        // Restores the normal chart and queues a refresh whether or not the copy worked.
        CopyLegend.Visible = false;
        _applyingRanges = false;
        QueueRefresh();
      }
    }

    /// <summary>
    /// Another window taking activation closes this one, unless already closing or the view model
    /// reports a child window opening.
    /// </summary>
    protected override void OnDeactivated(System.EventArgs e)
    {
      base.OnDeactivated(e);
      if (!_closed && !_closing && ViewModel?.IsOpeningChildWindow != true)
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      base.OnClosing(e);
      // Closing handlers may cancel the request, so the flag is set only when it stands.
      _closing = !e.Cancel;
    }

    /// <summary>
    /// Setting _closed stops pending refreshes and overlay updates; the observed view model is
    /// unhooked and disposed here.
    /// </summary>
    void OnClosed(object sender, System.EventArgs e)
    {
      _closed = true;
      ThemeManager.Instance.PropertyChanged -= Theme_PropertyChanged;
      OverviewChart.LayoutUpdated -= OverviewChart_LayoutUpdated;
      if (_observedViewModel != null)
      {
        _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _observedViewModel.PlotChanged -= ViewModel_PlotChanged;
        _observedViewModel.Dispose();
      }
    }
  }
}
