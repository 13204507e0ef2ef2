/*
 * Drives the export of measurement summary data to Excel or CSV, and the loading and saving of
 * reference series files. Every handler returns at once while `_busyService` reports busy, shows
 * its file dialog first and then hands the slow file work to `_busyService.RunAsync`. Export works
 * out which groups to write and which to chart from the chosen scope and the selected group,
 * checks for data before and after writing, and then opens the saved file in its associated
 * application. Errors are reported through `DialogService` rather than being rethrown.
 */
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase,
      IHandle<FilterRequestEvent>,
      IHandle<ReprocessRequestEvent>,
       IHandle<AnalysisParameterEvent>,
      IHandle<CreateNewSeriesEvent>,
      IHandle<PlotConfigurationEvent>,
       IHandle<GraphSelectedGroup>,
       IDragSource, IDropTarget,
     IHandle<ReprocessSingleRequestEvent>,
     IHandle<LoadDatabaseEvent>,
     IHandle<LoadCustomDataEvent>
    {
        #region Export

        private async Task ExportData(ExportOptionsModalViewModel options, bool isExcel)
        {
            try
            {
                if (_busyService.IsBusy)
                {
                    return;
                }

                var fileReadWriteService = new FileReadWriteService();
                var scope = options.Scope;
                var selectedGroup = PlotConfigurationViewModel.SelectedGroup;
                // A null group collection is treated as empty, so the scope switch below always
                // works on a list.
                var allGroups = PlotConfigurationViewModel.MeasurementSummaryGroupData?.ToList() ?? new List<MeasurementSummaryGroupData>();

                List<MeasurementSummaryGroupData> exportGroups;
                // The group order matters. With groups A, B and C and B selected, AllData gives B,
                // A, C, while SeriesOnly gives only B. Without a selection, AllData falls back to
                // every group, and SeriesOnly falls to the empty default.
                switch (scope)
                {
                    case ExportScope.SeriesOnly when selectedGroup != null:
                        exportGroups = new List<MeasurementSummaryGroupData> { selectedGroup };
                        break;
                    case ExportScope.AllData when selectedGroup != null:
                        exportGroups = allGroups.Where(group => group != selectedGroup).Prepend(selectedGroup).ToList();
                        break;
                    case ExportScope.AllSeries:
                    case ExportScope.AllData:
                        exportGroups = allGroups;
                        break;
                    default:
                        exportGroups = new List<MeasurementSummaryGroupData>();
                        break;
                }

                // Only AllSeries charts every exported group. The other scopes chart just the
                // selected group, or nothing when no group is selected.
                var chartGroups = scope == ExportScope.AllSeries
                    ? exportGroups
                    : selectedGroup != null
                        ? new List<MeasurementSummaryGroupData> { selectedGroup }
                        : new List<MeasurementSummaryGroupData>();

                string emptyMessage;
                switch (scope)
                {
                    case ExportScope.AllSeries:
                        emptyMessage = "No data available in the series to export.";
                        break;
                    case ExportScope.AllData:
                        emptyMessage = "No data available to export.";
                        break;
                    default:
                        emptyMessage = "No data available in the selected series to export.";
                        break;
                }

                // `&&` binds tighter than `||`, so AllData goes ahead with no groups as long as
                // summary rows exist. Any scope stops when the summary grid is empty.
                if (scope != ExportScope.AllData && exportGroups.Count == 0 || SummaryDataGridViewModel.MeasurementSummaryData.Count == 0)
                {
                    new DialogService().Show(emptyMessage);
                    return;
                }

                // A cancelled save dialog ends the export silently.
                if (!fileReadWriteService.ShowExportSaveDialog(isExcel, scope, out var filePath))
                {
                    return;
                }

                var snapshot = fileReadWriteService.CaptureExportSnapshot(SummaryDataGridViewModel.MeasurementSummaryData, exportGroups);
                // The concentrations follow `exportGroups` item for item, so they line up with the
                // snapshot's groups.
                var seriesConcentrations = exportGroups.Select(GetSeriesConcentrations).ToList();
                var averagedSegment = AvgType == AverageType.Segment;
                // A chart is only ever added to Excel output, whatever the option says.
                var addChart = isExcel && options.AddChart;
                var hasRows = false;

                // `hasRows` is set inside the lambda, so it holds the export's result only when
                // `completed` is true. When `completed` is false, the steps below neither show a
                // message nor open the file.
                var completed = await _busyService.RunAsync(isExcel ? "Exporting to Excel…" : "Exporting to CSV…",
                    async () => hasRows = await fileReadWriteService.ExportAsync(snapshot, seriesConcentrations, chartGroups, filePath, isExcel, scope, averagedSegment, addChart,
                        options.SortByShear, options.SortByTemp, options.SortByTempAndShear, options.UseTempToleranceForSorting, options.TemperatureTolerance));

                // The pre-check passed but nothing was written, for example after filtering by
                // scope, so the same scope-specific message is shown and the file is not opened.
                if (completed && !hasRows)
                {
                    new DialogService().Show(emptyMessage);
                    return;
                }

                if (completed)
                {
                    try
                    {
                        // Shell execute opens the file with whatever application the system
                        // associates with its extension. If that fails, the file is still saved
                        // and only a message is shown.
                        Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                        new DialogService().ShowErrorMessage("Saved to " + filePath + " but no application is registered to open it.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures anywhere above, including the dialogs and the snapshot, and
                // shows the full exception text.
                new DialogService().ShowError("Error", "Error exporting file.", ex.ToString());
            }
        }

        #endregion

        #region Command Handlers

        private async void LoadReferenceSeriesClicked()
        {
            if (_busyService.IsBusy)
            {
                return;
            }

            // The audit entry is written before the file dialog, so a cancelled load is still
            // recorded.
            _auditRepository.AddAuditEvent("LoadRef", Environment.UserName, "User clicked load reference series button", null);

            var service = new FileReadWriteService();
            if (!service.ShowLoadSeriesDialog(out var path))
            {
                return;
            }

            var source = MeasurementDataGridViewModel.MeasurementProcessedData;

            try
            {
                // `InvalidDataException` messages are shown as they are. Other failures are
                // prefixed with the file name, so the user knows which file could not be read.
                await _busyService.RunAsync("Loading reference data…", () => service.LoadReferenceSeries(source, SummaryDataGridViewModel.MeasurementSummaryData, PlotConfigurationViewModel.MeasurementSummaryGroupData, path));
            }
            catch (InvalidDataException ex)
            {
                new DialogService().ShowErrorMessage(ex.Message);
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage(
                    "Could not read '" + Path.GetFileName(path) + "': " + ex.Message);
            }
        }

        private async void SaveReferenceSeriesClicked()
        {
            if (_busyService.IsBusy)
            {
                return;
            }

            _auditRepository.AddAuditEvent("SaveRef", Environment.UserName, "User clicked save reference series button", null);

            // Refuses to save when no groups exist, before any dialog is shown.
            if (PlotConfigurationViewModel.MeasurementSummaryGroupData.Count == 0)
            {
                new DialogService().ShowInformation("No series found", "There are no series to save. Please create a series before saving.");
                return;
            }

            try
            {
                var service = new FileReadWriteService();
                // Copies the groups once, so the save dialog and the snapshot see the same set.
                var groups = PlotConfigurationViewModel.MeasurementSummaryGroupData.ToList();

                if (!service.ShowSaveSeriesDialog(groups, out var path))
                {
                    return;
                }

                var snapshot = service.CaptureReferenceSnapshot(SummaryDataGridViewModel.MeasurementSummaryData, groups);
                await _busyService.RunAsync("Saving reference data…", () => service.SaveReferenceSeries(snapshot, path));
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage(ex.Message);
            }
        }

        #endregion
    }
}
