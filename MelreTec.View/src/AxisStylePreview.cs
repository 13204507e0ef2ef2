/*
 * Renders a live chart preview of one axis being edited in a dialog. It pairs the edited axis with
 * the other axis and draws the supplied chart data. Every bound property change goes through one
 * callback, which may mark the series dirty and then queues a single refresh on the dispatcher.
 * Refresh decides which view model drives the X scale and which drives the Y scale, and checks the
 * draft. It rebuilds the chart series only when they are dirty, then reapplies axis appearance and
 * scale. Property-changed handlers on the two axis view models and on ThemeManager are attached
 * only while the control is loaded.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.Xpf.Charts;
using MelreTec.Common;
using MelreTec.Model;
using MelreTec.ViewModel;
using GaldeBex;

namespace MelreTec.View
{
    /// <summary>
    /// Reusable chart-only preview for one selected axis. Its axis settings and chart series are
    /// supplied by the active axis dialog.
    /// </summary>
    public sealed class AxisStylePreview : UserControl
    {
        /// <summary>
        /// Every property registered here uses OnPreviewInputChanged, so any change queues a
        /// refresh. Only some of them also force the chart series to be rebuilt.
        /// </summary>
        public static readonly DependencyProperty AxisProperty =
            DependencyProperty.Register(nameof(Axis), typeof(AxisViewModel), typeof(AxisStylePreview),
                new PropertyMetadata(null, OnPreviewInputChanged));

        public static readonly DependencyProperty ChartDataProperty =
            DependencyProperty.Register(nameof(ChartData), typeof(ReportChartData), typeof(AxisStylePreview),
                new PropertyMetadata(null, OnPreviewInputChanged));

        public static readonly DependencyProperty OtherAxisProperty =
            DependencyProperty.Register(nameof(OtherAxis), typeof(AxisViewModel), typeof(AxisStylePreview),
                new PropertyMetadata(null, OnPreviewInputChanged));

        public static readonly DependencyProperty AutoScaleModeProperty =
            DependencyProperty.Register(nameof(AutoScaleMode), typeof(AutoScaleMode), typeof(AxisStylePreview),
                new PropertyMetadata(AutoScaleMode.Robust, OnPreviewInputChanged));

        public static readonly DependencyProperty ClampXToZeroProperty =
            DependencyProperty.Register(nameof(ClampXToZero), typeof(bool), typeof(AxisStylePreview),
                new PropertyMetadata(false, OnPreviewInputChanged));

        public static readonly DependencyProperty HasCategoricalXAxisProperty =
            DependencyProperty.Register(nameof(HasCategoricalXAxis), typeof(bool), typeof(AxisStylePreview),
                new PropertyMetadata(false, OnPreviewInputChanged));

        /// <summary>
        /// A non-empty message replaces the chart with that text. Changing it does not mark the
        /// series dirty, so the existing series are reused once the message clears.
        /// </summary>
        public static readonly DependencyProperty ValidationMessageProperty =
            DependencyProperty.Register(nameof(ValidationMessage), typeof(string), typeof(AxisStylePreview),
                new PropertyMetadata(null, OnPreviewInputChanged));

        /// <summary>
        /// Defaults to true. When it is false, Refresh stops after applying the theme brushes, so
        /// the chart or message that was last shown stays on screen.
        /// </summary>
        public static readonly DependencyProperty IsDraftValidProperty =
            DependencyProperty.Register(nameof(IsDraftValid), typeof(bool), typeof(AxisStylePreview),
                new PropertyMetadata(true, OnPreviewInputChanged));

        private readonly ChartControl _chart;
        private readonly XYDiagram2D _diagram;
        private readonly AxisX2D _axisX;
        private readonly AxisY2D _axisY;
        private readonly TextBlock _emptyState;
        /// <summary>
        /// Holds the instances the handler is currently attached to, kept apart from Axis and
        /// OtherAxis so the handler can be detached from the old instance after either property
        /// changes.
        /// </summary>
        private AxisViewModel? _observedAxis;
        private AxisViewModel? _observedOtherAxis;
        /// <summary>
        /// Collapses a burst of changes into one dispatcher callback.
        /// </summary>
        private bool _refreshQueued;
        /// <summary>
        /// A copy of the chart points used only by AxisScaleResolver. It is rebuilt only when
        /// ChartData is replaced, and unlike the drawn series it keeps non-finite values.
        /// </summary>
        private List<DataSeries> _snapshotSeries = new List<DataSeries>();
        /// <summary>
        /// Starts true so the first refresh after loading builds the series.
        /// </summary>
        private bool _seriesDirty = true;

        public AutoScaleMode AutoScaleMode
        {
            get => (AutoScaleMode)GetValue(AutoScaleModeProperty);
            set => SetValue(AutoScaleModeProperty, value);
        }

        public AxisViewModel? Axis
        {
            get => (AxisViewModel?)GetValue(AxisProperty);
            set => SetValue(AxisProperty, value);
        }

        public ReportChartData? ChartData
        {
            get => (ReportChartData?)GetValue(ChartDataProperty);
            set => SetValue(ChartDataProperty, value);
        }

        public bool ClampXToZero
        {
            get => (bool)GetValue(ClampXToZeroProperty);
            set => SetValue(ClampXToZeroProperty, value);
        }

        public bool HasCategoricalXAxis
        {
            get => (bool)GetValue(HasCategoricalXAxisProperty);
            set => SetValue(HasCategoricalXAxisProperty, value);
        }

        public string? ValidationMessage
        {
            get => (string?)GetValue(ValidationMessageProperty);
            set => SetValue(ValidationMessageProperty, value);
        }

        public bool IsDraftValid
        {
            get => (bool)GetValue(IsDraftValidProperty);
            set => SetValue(IsDraftValidProperty, value);
        }

        public AxisViewModel? OtherAxis
        {
            get => (AxisViewModel?)GetValue(OtherAxisProperty);
            set => SetValue(OtherAxisProperty, value);
        }

        public AxisStylePreview()
        {
            // Both axes are created with a base-10 log setting, but ApplyAxisScale decides whether
            // logarithmic scaling is actually turned on.
            _axisX = new AxisX2D { LogarithmicBase = 10 };
            _axisY = new AxisY2D { LogarithmicBase = 10, Interlaced = false };
            _diagram = new XYDiagram2D
            {
                AxisX = _axisX,
                AxisY = _axisY,
                EnableAxisXNavigation = false,
                EnableAxisYNavigation = false,
                DefaultPane = new Pane
                {
                    DomainBrush = Brushes.Transparent,
                    DomainBorderBrush = Brushes.Transparent
                }
            };

            // The chart has a fixed 700x475 size and is scaled uniformly by the Viewbox. Fonts
            // therefore shrink with it: at 350 pixels wide, the 18-pixel axis labels render at
            // about 9 pixels.
            _chart = new ChartControl
            {
                Diagram = _diagram,
                CrosshairEnabled = false,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Width = 700,
                Height = 475
            };
            _emptyState = new TextBlock
            {
                Text = "No chart points are available for this preview.",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false
            };
            // Binding the foreground to ThemeManager lets the message colour follow theme changes
            // without waiting for a refresh.
            _emptyState.SetBinding(TextBlock.ForegroundProperty,
                new System.Windows.Data.Binding(nameof(ThemeManager.MutedTextBrush))
                {
                    Source = ThemeManager.Instance
                });

            Grid root = new Grid();

            root.Children.Add(new Viewbox
            {
                Child = _chart,
                Stretch = Stretch.Uniform
            });
            // Added after the Viewbox so it draws over the chart; it is not hit-testable, so it
            // never blocks the chart.
            root.Children.Add(_emptyState);

            Content = root;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// The changed property decides whether series must be rebuilt. Axis identity, chart data,
        /// auto-scale mode and X clamping all affect the filtered points or the resolved ranges,
        /// while the remaining properties only need a redraw.
        /// </summary>
        private static void OnPreviewInputChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            AxisStylePreview preview = (AxisStylePreview)source;
            if (args.Property == AxisProperty || args.Property == OtherAxisProperty)
            {
                // Re-subscribes to both axes, because Axis and OtherAxis share one handler and one
                // pair of observed fields.
                preview.ObserveAxis();
                preview._seriesDirty = true;
            }
            if (args.Property == ChartDataProperty)
            {
                // The snapshot is built at once, even while unloaded, so the scale resolver always
                // sees the latest data.
                preview._snapshotSeries = CreateSnapshotSeries(preview.ChartData);
                preview._seriesDirty = true;
            }
            if (args.Property == AutoScaleModeProperty || args.Property == ClampXToZeroProperty)
            {
                preview._seriesDirty = true;
            }
            // Does nothing while unloaded; OnLoaded queues its own refresh to catch up.
            preview.QueueRefresh();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // While unloaded, ObserveAxis records instances without subscribing. Clearing the
            // fields skips detaching handlers that were never attached before ObserveAxis
            // subscribes to the current pair.
            _observedAxis = null;
            _observedOtherAxis = null;
            ObserveAxis();
            // Removing before adding leaves exactly one theme subscription if Loaded is raised
            // more than once.
            ThemeManager.Instance.PropertyChanged -= Theme_PropertyChanged;
            ThemeManager.Instance.PropertyChanged += Theme_PropertyChanged;
            QueueRefresh();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_observedAxis != null)
            {
                _observedAxis.PropertyChanged -= Axis_PropertyChanged;
            }
            if (_observedOtherAxis != null)
            {
                _observedOtherAxis.PropertyChanged -= Axis_PropertyChanged;
            }
            _observedAxis = null;
            _observedOtherAxis = null;
            ThemeManager.Instance.PropertyChanged -= Theme_PropertyChanged;
        }

        /// <summary>
        /// Detaches from both previously observed instances, records the current Axis and
        /// OtherAxis, and attaches only when loaded.
        /// </summary>
        private void ObserveAxis()
        {
            if (_observedAxis != null)
            {
                _observedAxis.PropertyChanged -= Axis_PropertyChanged;
            }
            if (_observedOtherAxis != null)
            {
                _observedOtherAxis.PropertyChanged -= Axis_PropertyChanged;
            }

            _observedAxis = Axis;
            _observedOtherAxis = OtherAxis;
            if (_observedAxis != null && IsLoaded)
            {
                _observedAxis.PropertyChanged += Axis_PropertyChanged;
            }
            if (_observedOtherAxis != null && IsLoaded)
            {
                _observedOtherAxis.PropertyChanged += Axis_PropertyChanged;
            }
        }

        private void Axis_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these two properties change which points survive filtering or which axis is X.
            // Every other change just reapplies appearance and scale on the existing series.
            if (e.PropertyName == nameof(AxisViewModel.IsGraphScaleLogarithmic) ||
                e.PropertyName == nameof(AxisViewModel.IsYAxis))
            {
                _seriesDirty = true;
            }
            QueueRefresh();
        }

        private void Theme_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            QueueRefresh();
        }

        /// <summary>
        /// Posts at Render priority, so several changes in one pass cause a single Refresh.
        /// </summary>
        private void QueueRefresh()
        {
            if (!IsLoaded || _refreshQueued)
            {
                return;
            }
            _refreshQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new Action(() =>
                {
                    // The flag is cleared before Refresh runs, so a change raised during Refresh
                    // can queue a further pass.
                    _refreshQueued = false;
                    // The control may have been unloaded between queuing and running this
                    // callback.
                    if (IsLoaded)
                    {
                        Refresh();
                    }
                }));
        }

        private void Refresh()
        {
            // Theme brushes are applied first so they are current even on the early-return paths
            // below.
            _chart.Background = ThemeManager.Instance.PopUpBrush;
            _diagram.DefaultPane.DomainBrush = ThemeManager.Instance.PopUpBrush;

            // The checks run in a fixed order: sample-name chart, external message, invalid draft,
            // font size, manual range. The first one that fails decides what is shown.
            if (HasCategoricalXAxis)
            {
                _chart.Visibility = Visibility.Collapsed;
                _emptyState.Text = "Preview is unavailable for sample-name charts.";
                _emptyState.Visibility = Visibility.Visible;
                return;
            }
            if (!string.IsNullOrEmpty(ValidationMessage))
            {
                _chart.Visibility = Visibility.Collapsed;
                _emptyState.Text = ValidationMessage;
                _emptyState.Visibility = Visibility.Visible;
                return;
            }
            if (!IsDraftValid)
            {
                return;
            }

            AxisViewModel? draftAxis = Axis;
            // When Axis is null this is false, so the null Axis is treated as the X side and
            // OtherAxis as the Y side.
            bool draftIsY = draftAxis?.IsYAxis == true;
            AxisViewModel? xScaleAxis = draftIsY ? OtherAxis : Axis;
            AxisViewModel? yScaleAxis = draftIsY ? Axis : OtherAxis;
            // Each log flag falls back from the view model, to the chart data, to false. For
            // example, with no X view model and ChartData.XLogarithmic set to true, the X axis is
            // logarithmic.
            bool xLogarithmic = xScaleAxis?.IsGraphScaleLogarithmic
                ?? ChartData?.XLogarithmic
                ?? false;
            bool yLogarithmic = yScaleAxis?.IsGraphScaleLogarithmic
                ?? ChartData?.YLogarithmic
                ?? false;

            // A missing axis or font counts as size 12, so it passes whenever 12 lies within the
            // dialog's bounds.
            if (!HasValidFontSize(xScaleAxis) || !HasValidFontSize(yScaleAxis))
            {
                _chart.Visibility = Visibility.Collapsed;
                _emptyState.Text = "Enter a font size between 1 and 200 pixels.";
                _emptyState.Visibility = Visibility.Visible;
                return;
            }

            // The log flag is passed in because a manual minimum of zero or less is only invalid
            // on a logarithmic scale.
            if (IsInvalidManualRange(xScaleAxis, xLogarithmic) ||
                IsInvalidManualRange(yScaleAxis, yLogarithmic))
            {
                _chart.Visibility = Visibility.Collapsed;
                _emptyState.Text = "Enter a valid range to preview.";
                _emptyState.Visibility = Visibility.Visible;
                return;
            }

            _chart.Visibility = Visibility.Visible;
            // The flag is cleared before rebuilding, so a change raised during the rebuild marks
            // the series dirty again.
            if (_seriesDirty)
            {
                _seriesDirty = false;
                RebuildSeries(xLogarithmic, yLogarithmic);
            }
            _emptyState.Text = "No chart points are available for this preview.";
            // Shown when every series was dropped because it had no usable points.
            _emptyState.Visibility = _diagram.Series.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Appearance is applied before scale on each axis; ApplyAxisScale turns logarithmic
            // scaling off and back on while it resets the range.
            ApplyAxisAppearance(_axisX, xScaleAxis, ChartData?.XAxisTitle);
            ApplyAxisScale(_axisX, xScaleAxis, true, xLogarithmic);
            ApplyAxisAppearance(_axisY, yScaleAxis, ChartData?.YAxisTitle);
            ApplyAxisScale(_axisY, yScaleAxis, false, yLogarithmic);
        }

        /// <summary>
        /// Rebuilds the chart series from ChartData, keeping only points that can be drawn on the
        /// chosen scales. A series left with no points is skipped rather than added empty.
        /// </summary>
        private void RebuildSeries(bool xLogarithmic, bool yLogarithmic)
        {
            _diagram.Series.Clear();
            IEnumerable<ReportChartSeriesData> serieses = ChartData?.Series ?? Enumerable.Empty<ReportChartSeriesData>();
            foreach (ReportChartSeriesData series in serieses)
            {
                // A null series or a null point list gives a null result here, which the check
                // below treats like an empty list.
                List<PreviewPoint>? points = series?.Points?
                    .Where(point => point != null && IsUsable(point.X, point.Y, xLogarithmic, yLogarithmic))
                    .Select(point => new PreviewPoint
                    {
                        X = point.X,
                        Y = point.Y,
                        ErrorValue = point.ErrorValue
                    })
                    .ToList();
                if (points == null || points.Count == 0)
                {
                    continue;
                }

                // A null series was already skipped above, since its points came out null, so the
                // null-forgiving operator holds.
                XYSeries2D chartSeries = series!.IsLine ? new LineSeries2D
                {
                    MarkerVisible = true,
                    ShowIsolatedPoints = true
                } : new PointSeries2D();
                chartSeries.DataSource = points;
                chartSeries.ArgumentDataMember = nameof(PreviewPoint.X);
                chartSeries.ValueDataMember = nameof(PreviewPoint.Y);
                chartSeries.ArgumentScaleType = ScaleType.Numerical;
                chartSeries.ValueScaleType = ScaleType.Numerical;
                chartSeries.DisplayName = series.SeriesName ?? string.Empty;
                // ColorArgb is packed as AARRGGBB, and each shift-and-cast takes one byte. For
                // example, 0xFF336699 gives alpha 255, red 0x33, green 0x66, blue 0x99.
                chartSeries.Brush = new SolidColorBrush(Color.FromArgb(
                    (byte)(series.ColorArgb >> 24),
                    (byte)(series.ColorArgb >> 16),
                    (byte)(series.ColorArgb >> 8),
                    (byte)series.ColorArgb));
                chartSeries.ShowInLegend = false;

                if (chartSeries is LineSeries2D line)
                {
                    // Thickness is kept at 1 or more and marker size at 2 or more, so zero or
                    // negative settings still draw visibly.
                    line.LineStyle = new LineStyle { Thickness = Math.Max(1, series.LineThickness) };
                    line.MarkerSize = Math.Max(2, series.MarkerSize);
                }
                if (chartSeries is PointSeries2D point)
                {
                    point.MarkerModel = CreateMarker(series.MarkerKind);
                    point.MarkerSize = Math.Max(2, series.MarkerSize);
                }

                // The same ErrorValue is used for both the positive and negative members, so the
                // error bars are symmetric.
                if (series.ShowErrorbar)
                {
                    chartSeries.Indicators.Add(new DataSourceBasedErrorBars
                    {
                        NegativeErrorDataMember = nameof(PreviewPoint.ErrorValue),
                        PositiveErrorDataMember = nameof(PreviewPoint.ErrorValue),
                        Direction = ErrorBarDirection.Both,
                        Brush = chartSeries.Brush,
                        EndStyle = ErrorBarEndStyle.Cap
                    });
                }
                _diagram.Series.Add(chartSeries);
            }
        }

        /// <summary>
        /// Copies the chart data into DataSeries for the scale resolver. Null chart data or a null
        /// series list gives an empty list. Null series and null points are dropped, but non-finite
        /// coordinates are kept.
        /// </summary>
        private static List<DataSeries> CreateSnapshotSeries(ReportChartData? chartData)
        {
            return chartData?.Series?
                .Where(series => series != null)
                .Select(series => new DataSeries
                {
                    IsEnabled = true,
                    Values = (series.Points ?? Enumerable.Empty<ReportChartPointData>())
                        .Where(point => point != null)
                        .Select(point => new PlotPoint
                        {
                            XValue = point.X,
                            YValue = point.Y,
                            ErrorValue = point.ErrorValue
                        })
                        .ToList()
                })
                .ToList() ?? new List<DataSeries>();
        }

        private static void ApplyAxisAppearance(Axis2D target, AxisViewModel? draft, string? snapshotTitle)
        {
            target.TickmarksVisible = draft?.TickmarksMajorVisible ?? true;
            target.TickmarksMinorVisible = draft?.TickmarksMinorVisible ?? true;
            target.GridLinesVisible = draft?.GridLinesMajorVisible ?? true;
            target.GridLinesMinorVisible = draft?.GridLinesMinorVisible ?? true;
            target.GridLinesBrush = draft?.GridLinesMajorBrush ?? ThemeManager.Instance.GridLineBrush;
            target.GridLinesMinorBrush = draft?.GridLinesMinorBrush ?? ThemeManager.Instance.GridLineBrush;
            target.GridLinesLineStyle = new LineStyle
            {
                Thickness = Math.Max(1, draft?.GridLinesMajorLineThickness ?? 1),
                DashStyle = draft?.GridLinesMajorDashStyle ?? DashStyles.Solid
            };
            target.GridLinesMinorLineStyle = new LineStyle
            {
                Thickness = Math.Max(1, draft?.GridLinesMinorLineThickness ?? 1),
                DashStyle = draft?.GridLinesMinorDashStyle ?? DashStyles.Solid
            };
            target.Brush = draft?.AxisBrush ?? ThemeManager.Instance.ForegroundBrush;
            // Label size is fixed at 18 regardless of the draft font. X labels format the argument
            // and Y labels the value, with up to six decimal places and no trailing zeros.
            target.Label = new AxisLabel
            {
                FontSize = 18.0,
                Foreground = ThemeManager.Instance.ForegroundBrush,
                TextPattern = target is AxisX2D ? "{A:0.######}" : "{V:0.######}"
            };
            target.Title = CreateTitle(target, draft, snapshotTitle);
        }

        /// <summary>
        /// Resolves the range and grid from the axis settings, or from defaults when there is no
        /// axis. It resolves against all snapshot points, not the filtered series. X clamping is
        /// passed only for the X axis.
        /// </summary>
        private void ApplyAxisScale(Axis2D target, AxisViewModel? axis, bool isXAxis, bool logarithmic)
        {
            AxisScaleSettings settings = axis != null
                ? AxisScaleSettings.FromAxis(axis)
                : AxisScaleSettings.Default(logarithmic);
            AxisScale scale = AxisScaleResolver.Resolve(
                settings,
                _snapshotSeries,
                isXAxis,
                AutoScaleMode,
                isXAxis && ClampXToZero);
            // Minor divisions count the intervals between major ticks, while MinorCount counts the
            // ticks. For example, 5 divisions gives 4 minor ticks.
            target.MinorCount = scale.MinorDivisions - 1;
            // Logarithmic scaling is off while the scale options and range are reset, and is set
            // from the resolved scale only at the end.
            target.Logarithmic = false;
            // Restores automatic grid options first, so a manual grid from an earlier refresh does
            // not carry over when the current settings have none.
            ResetNumericScaleOptions(target);
            // An explicit range is applied only when the resolver produced one whose maximum is
            // finite and above the minimum. Otherwise both ranges go back to automatic with zero
            // side margins.
            if (scale.HasRange && double.IsFinite(scale.Max) && scale.Max > scale.Min)
            {
                // A non-finite side margin is replaced by zero padding.
                double padding = double.IsFinite(scale.SideMargin) ? scale.SideMargin : 0.0;
                AxisScaleWriter.SetRange(target, scale.Min, scale.Max, padding);
                // A manual grid needs both the resolver's flag and a positive major step in the
                // settings.
                if (scale.HasManualGrid && settings.MajorStep > 0)
                {
                    AxisScaleWriter.SetManualGrid(target, scale.MajorStep);
                }
            }
            else
            {
                target.ActualWholeRange.AutoSideMargins = true;
                target.ActualVisualRange.AutoSideMargins = true;
                target.ActualWholeRange.SideMarginsValue = 0.0;
                target.ActualVisualRange.SideMarginsValue = 0.0;
                target.ActualWholeRange.SetAuto();
                target.ActualVisualRange.SetAuto();
            }

            target.Logarithmic = scale.IsLogarithmic;
        }

        /// <summary>
        /// A null axis or an auto-scaled axis is never invalid. For example, min 0 and max 100 is
        /// invalid on a log scale but valid on a linear one, and min 5 with max 5 is invalid on
        /// either.
        /// </summary>
        private static bool IsInvalidManualRange(AxisViewModel? axis, bool logarithmic)
        {
            return axis != null && !axis.IsAxisScaleAuto &&
                (!double.IsFinite(axis.AxisMin) || !double.IsFinite(axis.AxisMax) ||
                axis.AxisMax <= axis.AxisMin ||
                (logarithmic && axis.AxisMin <= 0.0));
        }

        private static void ResetNumericScaleOptions(Axis2D axis)
        {
            if (axis is AxisX2D xAxis)
            {
                // The X axis gets manual numeric options with aggregation turned off, so points
                // that share an argument are not merged.
                xAxis.NumericScaleOptions = new ManualNumericScaleOptions
                {
                    AutoGrid = true,
                    AggregateFunction = AggregateFunction.None
                };
            }
            else if (axis is AxisY2D yAxis)
            {
                yAxis.NumericScaleOptions = new ContinuousNumericScaleOptions { AutoGrid = true };
            }
        }

        /// <summary>
        /// For example, the point (0, 5) is usable on linear axes but dropped when the X axis is
        /// logarithmic, and NaN on either axis is always dropped.
        /// </summary>
        private static bool IsUsable(double x, double y, bool xLogarithmic, bool yLogarithmic)
        {
            return double.IsFinite(x) && double.IsFinite(y) &&
                (!xLogarithmic || x > 0.0) &&
                (!yLogarithmic || y > 0.0);
        }

        private static bool HasValidFontSize(AxisViewModel? axis)
        {
            // A missing axis or missing font info counts as 12, the same default CreateTitle uses
            // for the title size.
            double fontSize = axis?.FontInfo?.Size ?? 12.0;
            return double.IsFinite(fontSize) &&
                fontSize >= AxisModalViewModel.MinTitleFontSize &&
                fontSize <= AxisModalViewModel.MaxTitleFontSize;
        }

        /// <summary>
        /// Any unmatched name, including null, falls back to a circle marker.
        /// </summary>
        private static Marker2DModel CreateMarker(string markerKind)
        {
            switch (markerKind)
            {
                case "Square":
                    return new SquareMarker2DModel();
                case "Triangle":
                    return new TriangleMarker2DModel();
                case "Diamond":
                    return new DiamondMarker2DModel();
                case "Ring":
                    return new RingMarker2DModel();
                default:
                    return new CircleMarker2DModel();
            }
        }

        private static AxisTitle CreateTitle(
            Axis2D target,
            AxisViewModel? draft,
            string? snapshotTitle)
        {
            // The title text comes from the draft label, then the chart data's title, then an
            // empty string. The font properties fall back to Segoe UI, normal weight, style and
            // stretch, size 12, and the theme foreground.
            AxisTitle title = new AxisTitle
            {
                Content = draft?.AxisLabel ?? snapshotTitle ?? string.Empty,
                FontFamily = draft?.FontInfo?.Family ?? new FontFamily("Segoe UI"),
                FontWeight = draft?.FontInfo?.Weight ?? FontWeights.Normal,
                FontStyle = draft?.FontInfo?.Style ?? FontStyles.Normal,
                FontStretch = draft?.FontInfo?.Stretch ?? FontStretches.Normal,
                FontSize = draft?.FontInfo?.Size ?? 12.0,
                Foreground = draft?.FontInfo?.BrushColor ?? ThemeManager.Instance.ForegroundBrush
            };
            // Rotation is applied only to the Y title, and only when there is a draft to supply
            // the angle.
            if (target is AxisY2D && draft != null)
            {
                title.ContentTemplate = CreateYAxisTitleTemplate(draft.Angle);
            }
            return title;
        }

        /// <summary>
        /// Builds a template that shows the title content rotated by the given angle. Because it
        /// uses a LayoutTransform, layout reserves space for the rotated size; an angle of -90
        /// gives vertical text that reads bottom to top.
        /// </summary>
        private static DataTemplate CreateYAxisTitleTemplate(double angle)
        {
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
            content.SetValue(FrameworkElement.LayoutTransformProperty, new RotateTransform(angle));
            DataTemplate template = new DataTemplate();
            template.VisualTree = content;
            return template;
        }

        /// <summary>
        /// A flat object for chart binding. Its property names are used as the argument, value and
        /// error data members, so renaming a property also changes those bindings through nameof.
        /// </summary>
        private sealed class PreviewPoint
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double ErrorValue { get; set; }
        }
    }
}
