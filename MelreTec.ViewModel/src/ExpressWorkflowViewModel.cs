/*
 * Runs an express export from one ExpressExportEvent by driving the processing workflow step by
 * step, then hands off to the report module. Each step is awaited in order: select the data, clear
 * any active filter, undo any reprocess, apply filtering or reprocessing as the event's settings
 * ask, proceed to analysis, select the measured rows, and create a series. Any failing step stops
 * the run early. A local flag, set by the data grid's OperationErrorReported event, keeps a step
 * that already reported its own error from showing a second stop dialog.
 */
using Caliburn.Micro;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using MelreTec.ViewModel.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MelreTec.ViewModel
{
    public class ExpressWorkflowViewModel : IHandle<ExpressExportEvent>
    {
        private readonly IEventAggregator eventAggregator;
        private readonly ShellViewModel shellViewModel;
        private readonly ProcessWorkflowViewModel processWorkflowViewModel;

        public ExpressWorkflowViewModel(IEventAggregator eventAggregator, ShellViewModel shellViewModel, ProcessWorkflowViewModel processWorkflowViewModel)
        {
            this.eventAggregator = eventAggregator;
            // Subscribing here registers this instance, so Handle runs for each ExpressExportEvent
            // published for as long as the instance is subscribed.
            this.eventAggregator.Subscribe(this);
            this.shellViewModel = shellViewModel;
            this.processWorkflowViewModel = processWorkflowViewModel;
        }

        /// <summary>
        /// Being async void, callers cannot await this method or observe its exceptions, so every
        /// failure is turned into a dialog inside it.
        /// </summary>
        public async void Handle(ExpressExportEvent message)
        {
            MeasurementDataGridViewModel loadDataViewModel = processWorkflowViewModel.MeasurementDataGridViewModel;
            bool errorAlreadyShown = false;
            // The flag is set when the grid reports an operation error during a step, and
            // EnsureCompleted then skips its own message.
            EventHandler errorReportedHandler = (_, __) => errorAlreadyShown = true;
            Action<string> showStopped = reason => new DialogService().ShowErrorMessage(reason, "Express export stopped");

            try
            {
                // The handler is attached before the first step and removed in finally, so every
                // return path and every exception detaches it.
                loadDataViewModel.OperationErrorReported += errorReportedHandler;

                // Express owns the full workflow: load selection, clear any
                // existing filter/reprocess-undo state, then prepare the current
                // load consistently with the user's configured workflow.
                shellViewModel.SelectedModule = shellViewModel.DataProcessingModule;
                // Awaiting only waits for the load to end; success is judged separately by
                // SelectedDataLoadSucceeded.
                await processWorkflowViewModel.MeasurementDataGridViewModel.SelectedDataLoad;
                if (!EnsureCompleted(loadDataViewModel.SelectedDataLoadSucceeded, errorAlreadyShown,
                        "Express export stopped because the selected data did not finish loading. Wait for any current operation to finish, check your selection, and try Express again.",
                        showStopped))
                    return;
                // The flag is reset after each step that passes, so an error reported during one
                // step does not mute the stop message of a later step.
                errorAlreadyShown = false;

                // The same toggle both clears and applies a filter, so it is called here only when
                // a filter is already on, which turns it off; its bool result is treated as
                // success.
                if (processWorkflowViewModel.IsFilter &&
                    !EnsureCompleted(await processWorkflowViewModel.ToggleFilterAsync(), errorAlreadyShown,
                        "Express export stopped because the initial filter could not be cleared. Wait for any current operation to finish and try Express again.",
                        showStopped))
                    return;
                errorAlreadyShown = false;

                // The result of ToggleReprocessAsync is not used, so the undo counts as successful
                // only if IsReprocessed is false afterwards.
                if (processWorkflowViewModel.IsReprocessed)
                {
                    await processWorkflowViewModel.ToggleReprocessAsync();
                    if (!EnsureCompleted(!processWorkflowViewModel.IsReprocessed, errorAlreadyShown,
                            "Express export stopped because the earlier reprocess could not be undone. Wait for any current operation to finish and try Express again.",
                            showStopped))
                        return;
                    errorAlreadyShown = false;
                }

                // When neither option is set, the filter toggle still runs as preparation and then
                // all rows are selected. When both options are set, only the filter branch runs
                // because of the else-if.
                if (!message.SettingData.IsFilter && !message.SettingData.IsReprocess)
                {
                    if (!EnsureCompleted(await processWorkflowViewModel.ToggleFilterAsync(), errorAlreadyShown,
                            "Express export stopped because data preparation did not finish. Wait for any current operation to finish and try Express again.",
                            showStopped))
                        return;
                    processWorkflowViewModel.SelectAllClicked.Execute(null);
                }
                else
                {
                    if (message.SettingData.IsFilter)
                    {
                        if (!EnsureCompleted(await processWorkflowViewModel.ToggleFilterAsync(), errorAlreadyShown,
                                "Express export stopped because filtering did not finish. Wait for any current operation to finish and try Express again.",
                                showStopped))
                            return;
                    }
                    else if (message.SettingData.IsReprocess)
                    {
                        await processWorkflowViewModel.ToggleReprocessAsync();
                        // Reprocessing counts as finished only if IsReprocessed is true after the
                        // toggle.
                        if (!EnsureCompleted(processWorkflowViewModel.IsReprocessed, errorAlreadyShown,
                                "Express export stopped because reprocessing did not finish. Wait for any current operation to finish and try Express again.",
                                showStopped))
                            return;
                    }
                }

                // A false result ends the run without a dialog from this method.
                if (!processWorkflowViewModel.TryProceedToAnalysis())
                    return;

                // Rows that are not read-only count as passing data. An empty list stops the run
                // before any series is created.
                var validSummary = processWorkflowViewModel.SummaryDataGridViewModel.MeasurementSummaryData.Where(row => !row.IsReadOnly).ToList();
                if (validSummary.Count == 0)
                {
                    new DialogService().ShowWarning("Export error", "No passing data found!\nImprove feedback!.");
                    return;
                }

                // If no handler is attached, this call does nothing.
                processWorkflowViewModel.SummaryDataGridViewModel.SelectAllMeasuredRows?.Invoke(this, null);

                // Ordinal comparison makes group names that differ only in case count as different
                // names.
                var existingGroups = new HashSet<string>(
                    processWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData.Select(g => g.GroupName),
                    StringComparer.Ordinal);
                // The set's Contains method is passed as the test that UniqueBaseName uses to
                // decide whether a name is already taken.
                string seriesName = SeriesNaming.UniqueBaseName(
                    ExpressSeriesName(validSummary.Select(row => row.SampleName)),
                    existingGroups.Contains);
                processWorkflowViewModel.CreateExpressSeries(seriesName, message.SettingData.IsWRM, message.SettingData.GenerateIF);

                // Awaiting an empty operation at ContextIdle priority lets dispatcher work queued
                // at higher priority, such as work queued while the series was created, run before
                // the module switch.
                await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                // The metadata is set before the switch to the report module, so it is already in
                // place when the report module is selected.
                shellViewModel.ReportWorkflowViewModel.PresetMetaData = message.MetaData;
                shellViewModel.SelectedModule = shellViewModel.ReportModule;
            }
            catch (Exception error)
            {
                // An exception from any step produces this single dialog, and finally still
                // removes the handler.
                new DialogService().ShowError("Export error", $"Express export failed: {error.Message}");
            }
            finally
            {
                loadDataViewModel.OperationErrorReported -= errorReportedHandler;
            }
        }

        /// <summary>Returns true when the step completed; otherwise shows the reason,
        /// unless an error was already shown, and returns false.</summary>
        private static bool EnsureCompleted(bool completed, bool errorAlreadyShown, string reason, Action<string> showStopped)
        {
            if (completed)
                return true;
            if (!errorAlreadyShown)
                showStopped(reason);
            return false;
        }

        /// <summary>
        /// Express series are keyed on the selected sample name(s) so repeated runs
        /// on different samples remain distinguishable in the report, instead of
        /// overwriting one shared "Express" group.
        /// </summary>
        private static string ExpressSeriesName(IEnumerable<string> sampleNames)
        {
            // Blank names are dropped and duplicates are merged by ordinal comparison. For
            // example, "A", "A", " " and "B" give 2 names, which yields "2 samples [Express]"; "A"
            // and null give "A [Express]"; and no usable name gives "Express".
            var distinctNames = sampleNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            return distinctNames.Count switch
            {
                0 => "Express",
                1 => $"{distinctNames[0]} [Express]",
                _ => $"{distinctNames.Count} samples [Express]",
            };
        }
    }
}
