using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GaldeBex;
using MelreTec.Common;
using MelreTec.Model;

namespace MelreTec.Services
{
    /// <summary>
    /// Reads/writes working files, summaries and reports.
    /// </summary>
    public partial class FileReadWriteService
    {
        /// <summary>
        /// Writes the export file off the calling thread and tells whether it held any rows. All
        /// Series gives one sheet (or CSV block) per series; the other scopes one table, of the
        /// first series' rows or, for All Data, of every summary row. seriesConcentrations line
        /// up with the snapshot's groups.
        /// </summary>
        public Task<bool> ExportAsync(MeasurementWorkflowData snapshot, IReadOnlyList<IReadOnlyDictionary<string, string>> seriesConcentrations,
            List<MeasurementSummaryGroupData> chartGroups, string filePath, bool isExcel, ExportScope scope, bool isAveragedSegment, bool addChart,
            bool sortByShearRate, bool sortByChipTemp, bool sortByTempAndShear, bool useTempToleranceForSorting, double temperatureTolerance)
        {
            return Task.Run(() =>
            {
                List<MeasurementSummaryGroupData> groups = snapshot.MeasurementSummaryGroupData;
                if (scope == ExportScope.AllSeries)
                {
                    var sheets = new List<ExportSeriesSheet>();
                    for (int index = 0; index < groups.Count; index++)
                    {
                        MeasurementSummaryGroupData group = groups[index];
                        List<Dictionary<string, object>> rows = BuildExportRows(snapshot.MeasurementSummaryData, new[] { group }, isAveragedSegment,
                            sortByShearRate, sortByChipTemp, sortByTempAndShear, false, useTempToleranceForSorting, temperatureTolerance, new[] { seriesConcentrations?.ElementAtOrDefault(index) });
                        if (rows == null)
                        {
                            continue;
                        }
                        sheets.Add(new ExportSeriesSheet
                        {
                            SeriesName = group.GroupName,
                            SheetTag = group.IsReference ? SeriesNaming.ReferenceTag : null,
                            Rows = rows,
                            Chart = addChart ? BuildExportChart(snapshot.MeasurementSummaryData, new[] { group }) : null
                        });
                    }
                    if (sheets.Count == 0)
                    {
                        return false;
                    }
                    WriteSeriesExportFile(filePath, sheets, isExcel);
                    return true;
                }

                List<Dictionary<string, object>> exportRows = BuildExportRows(snapshot.MeasurementSummaryData, groups, isAveragedSegment,
                    sortByShearRate, sortByChipTemp, sortByTempAndShear, scope == ExportScope.AllData, useTempToleranceForSorting, temperatureTolerance, seriesConcentrations);
                if (exportRows == null)
                {
                    return false;
                }
                WriteExportFile(filePath, exportRows, isExcel, addChart ? BuildExportChart(snapshot.MeasurementSummaryData, chartGroups) : null);
                return true;
            });
        }

        /// <summary>
        /// One chart holding a series per group: the plotted X and Y of the group's rows, with the
        /// standard deviation as error. The axes take the first group's data types and scales.
        /// </summary>
        private static ReportChartData BuildExportChart(List<MeasurementSummaryData> summary, IEnumerable<MeasurementSummaryGroupData> groups)
        {
            groups = groups?.ToList() ?? new List<MeasurementSummaryGroupData>();
            MeasurementSummaryGroupData first = groups.FirstOrDefault();
            var chart = new ReportChartData
            {
                Slot = "A",
                XAxisTitle = first?.XAxisDataType,
                YAxisTitle = first?.YAxisDataType,
                XLogarithmic = first?.IsXScaleLogarithmic ?? false,
                YLogarithmic = first?.IsYScaleLogarithmic ?? false
            };
            foreach (MeasurementSummaryGroupData group in groups)
            {
                var color = group.Color;
                var series = new ReportChartSeriesData
                {
                    SeriesName = group.GroupName,
                    ColorArgb = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B).ToArgb(),
                    MarkerSize = group.MarkerSize,
                    MarkerKind = group.MarkerShape,
                    LineThickness = group.LineThickness,
                    IsLine = group.IsLine,
                    ShowErrorbar = group.ErrorBarType != ErrorBarType.None
                };
                var isMember = BuildGroupMembershipTest(group);
                foreach (MeasurementSummaryData row in summary.Where(isMember))
                {
                    series.Points.Add(new ReportChartPointData { X = row.XAxisData, Y = row.YAxisData, ErrorValue = row.StandardDeviation });
                }
                chart.Series.Add(series);
            }
            return chart;
        }

        /// <summary>
        /// Reads a reference file off the calling thread, makes its job ids unique against the
        /// rows already loaded, and appends its rows and series to the given collections.
        /// </summary>
        public async Task LoadReferenceSeries(List<MeasurementProcessedData> processedData, List<MeasurementSummaryData> summaryData,
            ObservableCollection<MeasurementSummaryGroupData> groups, string filePath)
        {
            MeasurementWorkflowData loaded = await Task.Run(() => ReadSeriesCollection(filePath));
            // Jobs loaded but not yet summarised count as taken too.
            MakeLoadedJobIdsUnique(loaded, summaryData.Select(r => r.ID).Concat(processedData.Select(p => p.ID)));
            summaryData.AddRange(loaded.MeasurementSummaryData);
            foreach (MeasurementSummaryGroupData group in loaded.MeasurementSummaryGroupData)
            {
                groups.Add(group);
            }
        }

        /// <summary>
        /// Writes the reference snapshot off the calling thread.
        /// </summary>
        public Task SaveReferenceSeries(MeasurementWorkflowData snapshot, string filePath)
        {
            return Task.Run(() => WriteSeriesCollection(filePath, snapshot));
        }

        /// <summary>
        /// Renames every loaded job whose id is already taken by an existing row to "id (2)",
        /// "id (3)"..., in its rows, its series' WRM rows and the series references, so loaded and
        /// existing rows never share a job id.
        /// </summary>
        public static void MakeLoadedJobIdsUnique(MeasurementWorkflowData loaded, IEnumerable<MeasurementSummaryData> existing)
        {
            MakeLoadedJobIdsUnique(loaded, existing.Select(r => r.ID));
        }

        private static void MakeLoadedJobIdsUnique(MeasurementWorkflowData loaded, IEnumerable<string> existingIds)
        {
            var taken = new HashSet<string>(existingIds);
            var loadedIds = new HashSet<string>(loaded.MeasurementSummaryData.Select(r => r.ID));
            var newIds = new Dictionary<string, string>();
            foreach (string id in loadedIds.Where(taken.Contains))
            {
                string candidate;
                int suffix = 2;
                do
                {
                    candidate = $"{id} ({suffix++})";
                }
                while (taken.Contains(candidate) || loadedIds.Contains(candidate) || newIds.ContainsValue(candidate));
                newIds.Add(id, candidate);
            }
            if (newIds.Count == 0)
            {
                return;
            }

            string JobIdFor(string id) => id != null && newIds.TryGetValue(id, out string renamed) ? renamed : id;
            var renamedRowIds = new Dictionary<string, string>();
            IEnumerable<MeasurementSummaryData> rows = loaded.MeasurementSummaryData
                .Concat(loaded.MeasurementSummaryGroupData.SelectMany(g => g.WRMData ?? Enumerable.Empty<MeasurementSummaryData>()));
            foreach (MeasurementSummaryData row in rows.Where(r => r.ID != null && newIds.ContainsKey(r.ID)).ToList())
            {
                RenameJob(row, JobIdFor(row.ID), renamedRowIds);
            }
            foreach (MeasurementSummaryGroupData group in loaded.MeasurementSummaryGroupData)
            {
                ReplayJobRenames(group.Rows, JobIdFor, renamedRowIds);
            }
        }
    }
}
