/*
 * Copies measurement summaries and groups for snapshots and exports, and freezes the WPF brushes
 * and dash styles that loaded workflow data holds. The two summary clones differ only in
 * BackColor: the snapshot clone takes a frozen copy from FileSnapshotResources, and the export
 * clone clears it. Group cloning is handed to the group's own snapshot methods. FreezeLoadedData
 * walks summaries, groups, custom dash styles, WRM summaries and four named data series, and
 * freezes each non-null Freezable it finds.
 */
using System.Collections.Generic;
using System.Windows.Media;
using MelreTec.Model;

namespace MelreTec.Services
{
    internal static class FileDataSnapshot
    {
        internal static MeasurementSummaryData CloneSummary(MeasurementSummaryData source)
        {
            MeasurementSummaryData clone = source.Clone();
            clone.BackColor = FileSnapshotResources.FrozenCopy(source.BackColor);
            return clone;
        }

        internal static MeasurementSummaryData CloneExportSummary(MeasurementSummaryData source)
        {
            MeasurementSummaryData clone = source.Clone();
            // The export copy has no background brush at all.
            clone.BackColor = null;
            return clone;
        }

        internal static MeasurementSummaryGroupData CloneExportGroup(MeasurementSummaryGroupData source)
        {
            return source.CloneForExportSnapshot();
        }

        internal static MeasurementSummaryGroupData CloneGroup(MeasurementSummaryGroupData source)
        {
            return source.CloneForReferenceSnapshot();
        }

        internal static void FreezeLoadedData(MeasurementWorkflowData data)
        {
            foreach (MeasurementSummaryData summary in data.MeasurementSummaryData)
            {
                // Freezable.Freeze makes the object unmodifiable and readable from other threads,
                // and it throws InvalidOperationException if the object cannot be frozen.
                summary.BackColor?.Freeze();
            }
            foreach (MeasurementSummaryGroupData group in data.MeasurementSummaryGroupData)
            {
                group.SolidColorBrush?.Freeze();
                group.DashStyle?.Freeze();
                group.ModelFittingData?.ConvergenceColor?.Freeze();
                // A null list is replaced by an empty one, so the loop simply runs zero times.
                foreach (CustomDashStyle style in group.CustomDashStyles ?? new List<CustomDashStyle>())
                {
                    style.Brush?.Freeze();
                    style.DashStyle?.Freeze();
                }
                foreach (MeasurementSummaryData summary in group.WRMData ?? new List<MeasurementSummaryData>())
                {
                    summary.BackColor?.Freeze();
                }
                // A temporary array lets one loop cover the four series, and the ?. operators skip
                // any series that is null.
                foreach (DataSeries series in new DataSeries[] { group.HugginsDataSeries, group.KraemerDataSeries, group.MartinDataSeries, group.SolomonDataSeries })
                {
                    series?.Color?.Freeze();
                    series?.LineType?.Freeze();
                    series?.DashStyle?.Freeze();
                    series?.RegressionDashStyle?.Freeze();
                }
            }
        }
    }
}
