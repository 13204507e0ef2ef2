using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using MelreTec.Common;
using MelreTec.Model;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// One point of a flow curve: a segment's shear rate and viscosity.
    /// </summary>
    public class FlowCurvePoint
    {
        /// <summary>
        /// Rate and viscosity are copied at construction and do not follow later changes to the
        /// segment.
        /// </summary>
        public FlowCurvePoint(MeasurementProcessedData segment)
        {
            Segment = segment;
            ShearRate = segment.ShearRate_1_S;
            Viscosity = segment.Viscosity_mPa_S;
        }

        public double ShearRate { get; }
        public double Viscosity { get; }
        public MeasurementProcessedData Segment { get; }
    }

    // --------------------------------------------------------------------
    // PropertyChangedBase notifying wrappers for the Load Data tree view.
    // Groups provide a single header CheckBox; runs are selectable leaves.
    // --------------------------------------------------------------------
    public class LoadJobGroup : PropertyChangedBase
    {
        private IReadOnlyList<LoadRunItem> _runs;
        /// <summary>
        /// Null means some shown runs are checked or partly checked, but not all of them.
        /// </summary>
        private bool? _isChecked = false;

        /// <summary>
        /// Every run's Group is set to this instance, so a run shared with a later group ends up
        /// pointing at that later group.
        /// </summary>
        internal LoadJobGroup(MeasurementProcessedData firstRow, IReadOnlyList<LoadRunItem> allRuns)
        {
            JobId = firstRow.ID;
            JobName = firstRow.CustomName;

            // Job-level summary: date, user and chip, skipping empty parts
            var dateText = firstRow.DateTime?.Trim() ?? "";
            var chipId = firstRow.ChipId;
            // Null or whitespace parts are dropped. An empty date, user "U" and chip "7" give "U,
            // chip 7".
            SummaryText = string.Join(", ",
                new[] { dateText, firstRow.User, string.IsNullOrWhiteSpace(chipId) ? null : "chip " + chipId }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));

            AllRuns = allRuns;
            _runs = allRuns;
            foreach (var run in allRuns)
                run.Group = this;
        }

        public string JobId { get; }
        public string JobName { get; }
        public string SummaryText { get; }

        /// <summary>
        /// The job's full run list, kept independently of the currently shown <see cref="Runs"/>.
        /// </summary>
        internal IReadOnlyList<LoadRunItem> AllRuns { get; }

        public IReadOnlyList<LoadRunItem> Runs
        {
            get => _runs;
            internal set
            {
                _runs = value;
                NotifyOfPropertyChange(() => Runs);
                // The header state follows only the runs currently shown, so hidden runs never
                // affect it.
                RefreshIsChecked();
            }
        }

        public bool? IsChecked
        {
            get => _isChecked;
            private set
            {
                if (_isChecked == value) return;

                _isChecked = value;
                NotifyOfPropertyChange(() => IsChecked);
            }
        }

        internal void RefreshIsChecked()
        {
            var anyChecked = false;
            // With no runs shown, both flags stay false and the header shows false, not true.
            var allChecked = _runs.Count > 0;

            foreach (var run in _runs)
            {
                // A partly selected run (null) counts toward "any" but breaks "all", so the group
                // becomes null.
                if (run.IsChecked != false) anyChecked = true;
                if (run.IsChecked != true) allChecked = false;
            }

            IsChecked = allChecked ? true : (anyChecked ? (bool?)null : false);
        }
    }

    /// <summary>
    /// One run within a job, with its segments; the first segment represents the run.
    /// </summary>
    public class LoadRunItem : PropertyChangedBase
    {
        private const double SparklineWidth = 80d;
        private const double SparklineTop = 2d;
        private const double SparklineBottom = 26d;
        private const double SparklineMinimumRelativeSpan = .1d;
        private const double ShearStepTolerance = .02d;

        public bool? IsChecked { get; private set; } = false;

        /// <summary>
        /// The list must be non-empty, because segments[0] throws otherwise. The first segment
        /// supplies all identity fields.
        /// </summary>
        internal LoadRunItem(IReadOnlyList<MeasurementProcessedData> segments)
        {
            Segments = segments;
            Representative = segments[0];
            JobId = Representative.ID;
            JobName = Representative.CustomName;
            RunID = Representative.RunID;
            SampleName = Representative.DisplaySampleName;
            Title = string.IsNullOrEmpty(SampleName) ? $"Run {RunID}" : $"Run {RunID}, {SampleName}";
            VialName = Representative.VialName;

            SegmentCount = segments.Count;
            SegmentCountText = FormatSegmentCount(SegmentCount);
            // SelectedCount starts at 0 to match this text, so an initial UpdateSelection(0) is a
            // no-op.
            SelectionText = FormatSelection(0, SegmentCount);

            ComputeStatistics();
        }

        /// <summary>
        /// Recomputes segment statistics after a segment's viscosity or failure state changes.
        /// </summary>
        internal void RefreshStatistics()
        {
            // Notifications are raised after recomputing so bindings read the new values.
            // HasFailures is derived, so it needs its own notification.
            ComputeStatistics();
            NotifyOfPropertyChange(() => FailedCount);
            NotifyOfPropertyChange(() => HasFailures);
            NotifyOfPropertyChange(() => FailedText);
            NotifyOfPropertyChange(() => HasMedian);
            NotifyOfPropertyChange(() => MedianViscosityText);
            NotifyOfPropertyChange(() => SparklinePoints);
        }

        /// <summary>
        /// Run statistics over the <see cref="Segments"/> list: failed-segment count, median non-failed
        /// viscosity (formatted to 4 significant digits), and a sparkline of viscosity versus shear rate.
        /// The sparkline buckets plottable segments into rate steps (a new bucket starts when a rate exceeds
        /// the current bucket start by more than 2%) and takes each bucket's median viscosity.
        /// The y-axis span is at least 10% of the midpoint of the bucket medians so near-flat runs draw as
        /// flat lines. Fewer than two rate steps produce no sparkline.
        /// </summary>
        private void ComputeStatistics()
        {
            FailedCount = Segments.Count(s => s.HasViscosityFailure);
            FailedText = FailedCount > 0 ? $"{FailedCount} failed" : "";

            // The median skips failed segments and those with a missing viscosity. The sparkline
            // below is built from the full Segments list instead.
            var nonFailed = Segments.Where(s => !s.HasViscosityFailure && !s.IsViscosityMissing).ToList();
            HasMedian = nonFailed.Count > 0;
            MedianViscosityText = HasMedian
                ? Median(nonFailed.Select(s => s.Viscosity_mPa_S).ToList()).ToSignificantDigits(4)
                : "";

            SparklinePoints = BuildSparkline(Segments);
        }

        public string JobId { get; }
        public string JobName { get; }
        public int RunID { get; }

        /// <summary>The sample name only (representative's <c>DisplaySampleName</c>).</summary>
        public string SampleName { get; }

        /// <summary>The run's display title — "Run N" or "Run N, Sample".</summary>
        public string Title { get; }
        public string VialName { get; }
        public MeasurementProcessedData Representative { get; }
        public IReadOnlyList<MeasurementProcessedData> Segments { get; }

        public int SegmentCount { get; }

        /// <summary>Segments with a recorded viscosity failure.</summary>
        public int FailedCount { get; private set; }
        public bool HasFailures => FailedCount > 0;
        public string SegmentCountText { get; }
        public string FailedText { get; private set; }

        /// <summary>True when at least one non-failed segment carries a viscosity value.</summary>
        public bool HasMedian { get; private set; }
        public string MedianViscosityText { get; private set; }

        /// <summary>Sparkline polyline; null when fewer than two rate steps.</summary>
        public PointCollection SparklinePoints { get; private set; }

        public LoadJobGroup Group { get; internal set; }

        public int SelectedCount { get; private set; }
        public string SelectionText { get; private set; }

        internal void UpdateSelection(int selectedCount)
        {
            // Repeating the same count raises no notifications. IsChecked changes only through
            // this method.
            if (SelectedCount == selectedCount) return;

            SelectedCount = selectedCount;
            // With 5 segments, 0 gives false, 3 gives null, and 5 or more gives true.
            IsChecked = selectedCount == 0 ? false : (selectedCount < SegmentCount ? (bool?)null : true);
            SelectionText = FormatSelection(selectedCount, SegmentCount);

            NotifyOfPropertyChange(() => SelectedCount);
            NotifyOfPropertyChange(() => IsChecked);
            NotifyOfPropertyChange(() => SelectionText);
        }

        internal static string FormatSegmentCount(int count) =>
            count == 1 ? "1 segment" : $"{count} segments";

        /// <summary>
        /// FormatSelection(2, 5) gives "2 of 5 segments selected", and FormatSelection(0, 1) gives
        /// "0 of 1 segment selected".
        /// </summary>
        internal static string FormatSelection(int selected, int total) =>
            $"{selected} of {FormatSegmentCount(total)} selected";

        /// <summary>
        /// A segment joins the sparkline only when it has a usable viscosity (> 0) AND a valid rate (> 0).
        /// Failed segments are not excluded.
        /// </summary>
        internal static bool IsPlottable(MeasurementProcessedData segment) =>
            segment.Viscosity_mPa_S > 0 && segment.ShearRate_1_S > 0;

        /// <summary>
        /// Buckets plottable segments into rate steps, then maps each bucket's median viscosity onto a
        /// 0–<see cref="SparklineWidth"/> × 2–26 px polyline (log x and a floored linear y).
        /// Fewer than two rate steps yield null.
        /// </summary>
        private static PointCollection BuildSparkline(IEnumerable<MeasurementProcessedData> segments)
        {
            // 1) Bucket: each bucket is (rate at its start, median viscosity of its segments).
            var buckets = new List<(double Rate, double MedianViscosity)>();
            // The initial 0 is never compared, because the bucket is empty until the first segment
            // sets the start.
            var bucketStart = 0d;
            var bucket = new List<double>();
            foreach (var segment in segments.Where(IsPlottable).OrderBy(s => s.ShearRate_1_S))
            {
                // The 2% is measured from the bucket's first rate, not the previous one, so drift
                // cannot widen a bucket. For example, 10, 10.1 and 10.15 share a bucket, and 10.3
                // starts a new one.
                if (bucket.Count > 0 && segment.ShearRate_1_S > bucketStart * (1 + ShearStepTolerance))
                {
                    buckets.Add((bucketStart, Median(bucket)));
                    bucket.Clear();
                }
                // Segments arrive in ascending rate order, so a bucket's start is its lowest rate.
                if (bucket.Count == 0)
                    bucketStart = segment.ShearRate_1_S;
                bucket.Add(segment.Viscosity_mPa_S);
            }
            if (bucket.Count > 0)
                buckets.Add((bucketStart, Median(bucket)));
            if (buckets.Count < 2)
                return null;

            // 2) Y range across bucket medians, floored so near-flat runs stay flat.
            var minY = buckets.Min(s => s.MedianViscosity);
            var maxY = buckets.Max(s => s.MedianViscosity);
            // Medians are always positive, so range > 0 and the division below is defined. Medians
            // of 100 and 102 span 2, below the floor of 101 × 0.1 = 10.1, so range becomes 10.1.
            var range = Math.Max(maxY - minY, (maxY + minY) / 2 * SparklineMinimumRelativeSpan);
            // This is the value drawn at SparklineBottom, with padding split evenly below min and
            // above max. For the example above it is (202 − 10.1) / 2 = 95.95.
            var yCenter = (maxY + minY - range) / 2; // ensures the padded range contains both min and max
            var logStart = Math.Log10(buckets[0].Rate);
            // Bucket rates strictly increase and are positive, so logSpan > 0 whenever two buckets
            // exist.
            var logSpan = Math.Log10(buckets.Last().Rate) - logStart;

            // 3) Map to pixels: log x across the width, linear y between top and bottom.
            var points = new PointCollection(buckets.Count);
            foreach (var point in buckets)
            {
                // Rates 1, 10 and 100 map to x = 0, 40 and 80.
                var x = (Math.Log10(point.Rate) - logStart) / logSpan * SparklineWidth;
                // WPF y grows downward, so higher viscosity draws higher. In the example, 100 maps
                // to y ≈ 16.4 and 102 maps to y ≈ 11.6.
                var y = SparklineBottom - (point.MedianViscosity - yCenter) / range * (SparklineBottom - SparklineTop);
                points.Add(new Point(x, y));
            }

            // A frozen collection cannot be edited. Any change needs a new collection and a
            // SparklinePoints notification.
            points.Freeze(); // frozen for safe WPF access
            return points;
        }

        private static double Median(List<double> values)
        {
            // This sorts the caller's list in place. An empty list would index −1 and throw, but
            // callers only pass non-empty lists.
            values.Sort();
            var mid = values.Count / 2;
            // {4, 1, 3, 2} gives (2 + 3) / 2 = 2.5.
            return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2;
        }
    }

    internal static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // A null source or action does nothing rather than throwing.
            if (source == null || action == null) return;

            foreach (var item in source)
                action(item);
        }
    }
}
