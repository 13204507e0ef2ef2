/*
 * Builds the data and the axis math behind a preview chart. Points pair plotted coordinates with a
 * model point and an order number. Series group points under an id and style flags, signal
 * visibility flips, and answer exact-coordinate hit lookups from an index built on the first
 * lookup. The calculator turns series into padded axis bounds: full bounds from every point, or Y
 * bounds for an X window from visible series only. It also clamps requested ranges into the full
 * range, fits a least-squares line, and picks the point nearest in X with fixed tie-breaking.
 */
namespace MelreTec.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Caliburn.Micro;

    /// <summary>
    /// Immutable plotted point; CreateRegressionLine builds points with a null Source and
    /// SourceOrder -1, so Source is not always present.
    /// </summary>
    public sealed class PreviewPlotPoint
    {
        public PreviewPlotPoint(double x, double y, MelreTec.Model.GraphPoint source, int sourceOrder)
        {
            X = x;
            Y = y;
            Source = source;
            SourceOrder = sourceOrder;
        }

        public double X { get; }
        public double Y { get; }
        public MelreTec.Model.GraphPoint Source { get; }
        public int SourceOrder { get; }
    }

    /// <summary>
    /// One independently visible source or overlay series.
    /// </summary>
    public sealed class PreviewPlotSeries : PropertyChangedBase
    {
        private bool _isVisible;
        /// <summary>
        /// Built lazily by the first FindByCoordinate call and never rebuilt, so it reflects Points
        /// as they were at that first lookup.
        /// </summary>
        private Dictionary<(double X, double Y), PreviewPlotPoint> _pointsByCoordinate;

        public PreviewPlotSeries(string id, string displayName, string brushKey, IReadOnlyList<PreviewPlotPoint> points, bool isVisible, bool isLine, bool isOverlay = false, bool showRegression = false, string units = null)
        {
            Id = id;
            DisplayName = displayName;
            BrushKey = brushKey;
            // A null list becomes an empty array, so Count, indexing and enumeration elsewhere
            // need no null checks.
            Points = points ?? Array.Empty<PreviewPlotPoint>();
            _isVisible = isVisible;
            IsLine = isLine;
            IsOverlay = isOverlay;
            ShowRegression = showRegression;
            Units = units;
        }

        /// <summary>
        /// Raised after the IsVisible property notification, and only when the value actually
        /// changes.
        /// </summary>
        public event EventHandler VisibilityChanged;
        public string Id { get; }
        public string DisplayName { get; }
        public string BrushKey { get; }
        public IReadOnlyList<PreviewPlotPoint> Points { get; }
        public bool IsLine { get; }
        public bool IsOverlay { get; }
        public bool ShowRegression { get; }
        public string Units { get; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Setting the same value again returns early, so neither the property notification
                // nor VisibilityChanged fires twice.
                if (_isVisible == value) return;
                _isVisible = value;
                NotifyOfPropertyChange(nameof(IsVisible));
                VisibilityChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Exact-equality lookup with no tolerance, so a coordinate differing by rounding finds
        /// nothing; non-finite input returns null without building the index.
        /// </summary>
        public PreviewPlotPoint FindByCoordinate(double x, double y)
        {
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                return null;

            var index = _pointsByCoordinate;
            if (index == null)
            {
                index = new Dictionary<(double X, double Y), PreviewPlotPoint>(Points.Count);
                foreach (var point in Points)
                {
                    if (double.IsNaN(point.X) || double.IsInfinity(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.Y))
                        continue;

                    // Normalize signed zero so a chart hit on -0 remains valid for a 0 point.
                    var key = (point.X + 0.0, point.Y + 0.0);
                    // When several points share a coordinate, the first in Points order is kept.
                    if (!index.ContainsKey(key))
                        index.Add(key, point);
                }
                _pointsByCoordinate = index;
            }

            // The query is normalized the same way as the stored keys, so -0.0 and 0.0 map to one
            // key.
            return index.TryGetValue((x + 0.0, y + 0.0), out var match) ? match : null;
        }

        public bool ContainsCoordinate(double x, double y)
        {
            return FindByCoordinate(x, y) != null;
        }
    }

    /// <summary>
    /// A default instance has _hasValue false, so IsValid is false; the calculator returns default
    /// to mean "no data".
    /// </summary>
    public readonly struct PreviewBounds
    {
        private readonly bool _hasValue;

        public PreviewBounds(double minimumX, double maximumX, double minimumY, double maximumY)
        {
            _hasValue = true;
            MinimumX = minimumX;
            MaximumX = maximumX;
            MinimumY = minimumY;
            MaximumY = maximumY;
        }
        public double MinimumX { get; }
        public double MaximumX { get; }
        public double MinimumY { get; }
        public double MaximumY { get; }
        public bool IsValid => _hasValue && IsFinite(MinimumX) && IsFinite(MaximumX) && IsFinite(MinimumY) && IsFinite(MaximumY);
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static class PreviewRangeCalculator
    {
        /// <summary>
        /// Current culture is tried first, then invariant; with NumberStyles.Float no group
        /// separators are allowed, so under a comma-decimal culture "1.5" fails the first parse and
        /// reads as 1.5 invariantly. Text parsing to NaN or infinity is rejected, and failure
        /// leaves seconds as NaN.
        /// </summary>
        public static bool TryParseElapsedSeconds(string text, out double seconds)
        {
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out seconds)
                && IsFinite(seconds))
                return true;

            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds)
                && IsFinite(seconds))
                return true;

            seconds = double.NaN;
            return false;
        }

        /// <summary>
        /// Clamps a requested range into the full range, swapping reversed ends. A non-finite
        /// request yields the full range, and a non-finite full range yields a NaN pair.
        /// </summary>
        public static (double Minimum, double Maximum) NormalizeRange(double minimum, double maximum, double fullMinimum, double fullMaximum)
        {
            if (!IsFinite(fullMinimum) || !IsFinite(fullMaximum))
                return (double.NaN, double.NaN);

            // A single-value full range is widened first so clamping has a non-zero span to work
            // in.
            EnsureSpan(ref fullMinimum, ref fullMaximum);
            if (!IsFinite(minimum) || !IsFinite(maximum))
                return (fullMinimum, fullMaximum);

            if (minimum > maximum)
                (minimum, maximum) = (maximum, minimum);

            minimum = Math.Max(fullMinimum, Math.Min(fullMaximum, minimum));
            maximum = Math.Max(fullMinimum, Math.Min(fullMaximum, maximum));

            // A zero-width range is widened to a small span kept inside the full range.
            if (maximum <= minimum)
            {
                // Example: full 0..100, request 150..200 clamps to 100..100; span is 0.1 and
                // center 100, so minimum is 99.95, maximum is capped at 100, and minimum is then
                // recomputed to 99.9.
                var minimumSpan = Math.Max((fullMaximum - fullMinimum) / 1000.0, 1e-9);
                var center = (minimum + maximum) / 2.0;
                minimum = Math.Max(fullMinimum, center - minimumSpan / 2.0);
                maximum = Math.Min(fullMaximum, minimum + minimumSpan);
                // Recomputing the minimum after the maximum hits the upper edge keeps the full
                // minimum span when the center lies near that edge.
                minimum = Math.Max(fullMinimum, maximum - minimumSpan);
            }

            return (minimum, maximum);
        }

        /// <summary>
        /// Uses every series regardless of visibility or overlay flag. Y values come only from
        /// points whose X is also finite. X is widened only when degenerate, while Y always gets
        /// padding. Returns default when nothing is finite.
        /// </summary>
        public static PreviewBounds CalculateFullBounds(IEnumerable<PreviewPlotSeries> series)
        {
            var allPoints = (series ?? Enumerable.Empty<PreviewPlotSeries>()).SelectMany(item => item.Points).ToList();
            var xValues = allPoints.Where(point => IsFinite(point.X)).Select(point => point.X).ToList();
            var yValues = allPoints.Where(point => IsFinite(point.X) && IsFinite(point.Y)).Select(point => point.Y).ToList();
            if (xValues.Count == 0 || yValues.Count == 0) return default;
            var minX = xValues.Min();
            var maxX = xValues.Max();
            var minY = yValues.Min();
            var maxY = yValues.Max();
            EnsureSpan(ref minX, ref maxX);
            AddPadding(ref minY, ref maxY);
            return new PreviewBounds(minX, maxX, minY, maxY);
        }

        /// <summary>
        /// The X window is returned unchanged; only Y is computed, from visible series whose points
        /// fall inside the window, plus line crossings at the window edges.
        /// </summary>
        public static PreviewBounds CalculateVisibleBounds(IEnumerable<PreviewPlotSeries> series, double minimumX, double maximumX)
        {
            var hasValue = false;
            var minimumY = double.PositiveInfinity;
            var maximumY = double.NegativeInfinity;

            foreach (var currentSeries in series ?? Enumerable.Empty<PreviewPlotSeries>())
            {
                if (!currentSeries.IsVisible) continue;

                var points = currentSeries.Points;
                for (var index = 0; index < points.Count; index++)
                {
                    var point = points[index];
                    if (IsFinite(point.X) && IsFinite(point.Y) && point.X >= minimumX && point.X <= maximumX)
                    {
                        Include(point.Y, ref hasValue, ref minimumY, ref maximumY);
                    }

                    // Crossings use consecutive points in list order. Example: (0,0) to (10,100)
                    // with window 2..4 has no sample inside, but crossings at y 20 and 40 give
                    // 20..40, padded to 19..41.
                    if (!currentSeries.IsLine || index == 0) continue;

                    // Line series also include the points where a segment crosses
                    // the window boundaries, not only samples inside the window.
                    IncludeBoundaryIntersection(points[index - 1], point, minimumX, ref hasValue, ref minimumY, ref maximumY);
                    IncludeBoundaryIntersection(points[index - 1], point, maximumX, ref hasValue, ref minimumY, ref maximumY);
                }
            }

            // No contributing value at all yields an invalid default rather than infinite bounds.
            if (!hasValue) return default;
            AddPadding(ref minimumY, ref maximumY);
            return new PreviewBounds(minimumX, maximumX, minimumY, maximumY);
        }

        /// <summary>
        /// Ordinary least-squares fit over finite points, returned as two endpoints at the smallest
        /// and largest X. Example: (0,1) and (2,5) give means 1 and 3, denominator 2, numerator 4,
        /// slope 2 and intercept 1, so endpoints (0,1) and (2,5).
        /// </summary>
        public static IReadOnlyList<PreviewPlotPoint> CreateRegressionLine(IReadOnlyList<PreviewPlotPoint> points)
        {
            points ??= Array.Empty<PreviewPlotPoint>();

            var finitePoints = points.Where(point => IsFinite(point.X) && IsFinite(point.Y)).ToList();
            if (finitePoints.Count < 2) return Array.Empty<PreviewPlotPoint>();

            var meanX = finitePoints.Average(point => point.X);
            var meanY = finitePoints.Average(point => point.Y);
            var denominator = finitePoints.Sum(point => (point.X - meanX) * (point.X - meanX));
            // A zero denominator means every X is equal, so no slope exists and an empty list is
            // returned.
            if (!IsFinite(denominator) || denominator <= 0) return Array.Empty<PreviewPlotPoint>();
            var slope = finitePoints.Sum(point => (point.X - meanX) * (point.Y - meanY)) / denominator;
            var intercept = meanY - slope * meanX;
            var minimumX = finitePoints.Min(point => point.X);
            var maximumX = finitePoints.Max(point => point.X);
            return new[]
            {
                new PreviewPlotPoint(minimumX, slope * minimumX + intercept, null, -1),
                new PreviewPlotPoint(maximumX, slope * maximumX + intercept, null, -1)
            };
        }

        /// <summary>
        /// Convenience overload that discards the owning series.
        /// </summary>
        public static PreviewPlotPoint FindNearest(IEnumerable<PreviewPlotSeries> series, double x, bool includeOverlayPoints = false)
        {
            return FindNearest(series, x, includeOverlayPoints, out _);
        }

        public static PreviewPlotPoint FindNearest(
            IEnumerable<PreviewPlotSeries> series,
            double x,
            bool includeOverlayPoints,
            out PreviewPlotSeries owner)
        {
            PreviewPlotPoint nearest = null;
            owner = null;
            var nearestDistance = double.PositiveInfinity;
            var nearestPriority = -1;
            foreach (var currentSeries in series ?? Enumerable.Empty<PreviewPlotSeries>())
            {
                // Hidden series are skipped. Overlay series count only when includeOverlayPoints
                // is true and the overlay is not a line, so overlay lines never match.
                if (!currentSeries.IsVisible || (currentSeries.IsOverlay && !(includeOverlayPoints && !currentSeries.IsLine))) continue;

                // Equal distances go to the higher priority series, then to the
                // lower source order.
                var priority = currentSeries.Id switch
                {
                    "raw" => 0,
                    "onset" => 3,
                    "window" => 2,
                    _ => 1
                };
                foreach (var point in currentSeries.Points)
                {
                    if (!IsFinite(point.X) || !IsFinite(point.Y)) continue;
                    // Nearness is measured in X only; Y plays no part.
                    var distance = Math.Abs(point.X - x);
                    // Example: raw and onset points both 0.5 away, so the onset point wins on
                    // priority. With equal priority and equal SourceOrder the first one found is
                    // kept, since every comparison is strict.
                    if (distance < nearestDistance
                        || (distance == nearestDistance && priority > nearestPriority)
                        || (distance == nearestDistance && priority == nearestPriority && nearest != null && point.SourceOrder < nearest.SourceOrder))
                    {
                        nearest = point;
                        owner = currentSeries;
                        nearestDistance = distance;
                        nearestPriority = priority;
                    }
                }
            }
            return nearest;
        }

        private static void IncludeBoundaryIntersection(
            PreviewPlotPoint first,
            PreviewPlotPoint second,
            double boundary,
            ref bool hasValue,
            ref double minimumY,
            ref double maximumY)
        {
            // Vertical segments would divide by zero and non-finite ends cannot be interpolated,
            // so both are skipped.
            if (!IsFinite(first.X) || !IsFinite(first.Y) || !IsFinite(second.X) || !IsFinite(second.Y) || first.X == second.X)
                return;

            // Only a boundary lying within the segment's X extent, ends included, adds a value.
            if (boundary < Math.Min(first.X, second.X) || boundary > Math.Max(first.X, second.X))
                return;

            // Linear interpolation; a boundary equal to an endpoint's X gives exactly that
            // endpoint's Y.
            var ratio = (boundary - first.X) / (second.X - first.X);
            Include(first.Y + ratio * (second.Y - first.Y), ref hasValue, ref minimumY, ref maximumY);
        }

        /// <summary>
        /// Widens the running min and max to cover value and marks that at least one value was
        /// seen.
        /// </summary>
        private static void Include(double value, ref bool hasValue, ref double minimum, ref double maximum)
        {
            hasValue = true;
            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
        }

        /// <summary>
        /// Pads each side by 5% of the span, so 0..20 becomes -1..21. Equal ends are padded by 5%
        /// of the magnitude, at least 1: 10..10 becomes 9..11 and 100..100 becomes 95..105.
        /// </summary>
        private static void AddPadding(ref double minimum, ref double maximum)
        {
            if (minimum == maximum)
            {
                var padding = Math.Max(Math.Abs(minimum) * 0.05, 1.0);
                minimum -= padding;
                maximum += padding;
                return;
            }

            var span = maximum - minimum;
            var scaledPadding = span * 0.05;
            minimum -= scaledPadding;
            maximum += scaledPadding;
        }

        /// <summary>
        /// Same widening as the degenerate case of AddPadding, but a non-zero span is left
        /// untouched.
        /// </summary>
        private static void EnsureSpan(ref double minimum, ref double maximum)
        {
            if (minimum != maximum)
                return;

            var padding = Math.Max(Math.Abs(minimum) * 0.05, 1.0);
            minimum -= padding;
            maximum += padding;
        }

        /// <summary>
        /// Shared finiteness test that the methods above use to skip NaN and infinite values.
        /// </summary>
        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
