/*
 * Builds the data for a report export from the current analysis, and keeps the graph and the axis
 * lists in step with analysis parameters. PrepareReportDataAsync takes the report type from the
 * selected group's analysis type and may narrow the drawn series to a chosen set. It then captures
 * chart A, builds ReportSeriesData for that report type, captures chart B for intrinsic and
 * injectability reports through SaveSecondaryImageAsync, and writes the database file on a worker
 * thread. Graph state that is changed for a capture is put back in finally blocks and redrawn
 * through PublishConfiguration, which picks a graph builder from AnalysisType. Parameter events
 * rewrite group references and rebuild the axis lists, and ClearAllCharts resets the graph, the
 * selection and the mode flags.
 */
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GaldeBex;
using System.Reflection;
using GongSolutions.Wpf.DragDrop;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase, IHandle<FilterRequestEvent>, IHandle<ReprocessRequestEvent>, IHandle<AnalysisParameterEvent>, IHandle<CreateNewSeriesEvent>, IHandle<PlotConfigurationEvent>, IHandle<GraphSelectedGroup>, IDragSource, IDropTarget, IHandle<ReprocessSingleRequestEvent>, IHandle<LoadDatabaseEvent>, IHandle<LoadCustomDataEvent>
    {
        // Prepares the report data for the current analysis and exports it to a report database file.
        public async Task<string> PrepareReportDataAsync(ReportMetadata metadata, IReadOnlyCollection<string> includedSeriesIds, CancellationToken ct)
        {
            // Records whether this call set DrawnSeriesOverride, so the finally block clears and
            // republishes only an override that this call made.
            bool overridden = false;
            try
            {
                // When a set of series is given, the graph is temporarily limited to those series.
                if (includedSeriesIds != null)
                {
                    // GetReportType reads the selected group's analysis type and AnalysisTypeFor
                    // maps it back to a pass. For example, a selected Injectability group gives
                    // Injectability, so only Injectability groups whose SeriesId is in the given
                    // set are kept.
                    var analysisType = AnalysisTypeFor(GetReportType());
                    var scoped = PlotConfigurationViewModel.MeasurementSummaryGroupData
                        .Where(g => g.AnalysisType == analysisType && includedSeriesIds.Contains(g.SeriesId))
                        .ToList();
                    // Re-render only when the scoped set differs from what the viewport
                    // currently shows.
                    if (!scoped.SequenceEqual(PlotConfigurationViewModel.DrawnSeries(analysisType)))
                    {
                        // The override is set before the republish and the awaited render pass, so
                        // chart A is captured after the redraw. The finally block sets it back to
                        // null whether the call returns, fails or is cancelled.
                        PlotConfigurationViewModel.DrawnSeriesOverride = scoped;
                        overridden = true;
                        PublishConfiguration(true, false);
                        // Waits until the dispatcher reaches ContextIdle, so layout and render
                        // work queued by the publish has run before the chart is captured.
                        await RenderPassAsync();
                    }
                }
                // The checks between steps throw OperationCanceledException, which the catch below
                // turns into a null result. The finally block still restores any override.
                ct.ThrowIfCancellationRequested();

                var exportService = new FileReadWriteService();
                // Chart "A" is captured from the graph as currently drawn, before any axis changes
                // for the report type. SaveSecondaryImageAsync later adds chart "B".
                var capturedCharts = new List<ReportChartData> { AnalysisGraph.CaptureChartData("A", metadata.AutoScaleGraph) };

                ct.ThrowIfCancellationRequested();

                // Blank axis labels in the caller's metadata object are filled in place. The axis
                // view model's label wins, and the graph's plain label is the fallback when no
                // view model exists.
                if (string.IsNullOrEmpty(metadata.XAxis))
                    metadata.XAxis = AnalysisGraph.XAxisViewModel?.AxisLabel ?? AnalysisGraph.XAxisLabel;

                if (string.IsNullOrEmpty(metadata.YAxis))
                    metadata.YAxis = AnalysisGraph.YAxisViewModel?.AxisLabel ?? AnalysisGraph.YAxisLabel;

                // A copy of the summary rows, so later changes to the grid's collection don't
                // change this list. The intrinsic and injectability paths replace it through ref.
                var summaryData = new List<MeasurementSummaryData>(SummaryDataGridViewModel.MeasurementSummaryData);
                ReportSeriesData reportSeriesData = null;
                var shownGroups = new List<MeasurementSummaryGroupData>();

                // GetReportType reads the current selection each time it is called. It is called
                // again after the render pass and for the export.
                switch (GetReportType())
                {
                    case ReportType.Basic:
                        // For a Basic report, the exported groups are the drawn basic series, and
                        // the series data holds only chart series built from the summary copy.
                        shownGroups = PlotConfigurationViewModel.DrawnSeries(MelreTec.Common.AnalysisType.Basic);
                        reportSeriesData = new ReportSeriesData();
                        reportSeriesData.AddToChartSeries(summaryData);
                        break;

                    case ReportType.Intrinsic:
                        // Intrinsic checks run in this order: a drawn intrinsic series exists, its
                        // base series resolves, the base has at least two parameter rows, and
                        // every drawn intrinsic series has its concentrations ready. The first
                        // failure shows an error and returns null, and the finally block still
                        // runs.
                        var intrinsicParentGroup = PlotConfigurationViewModel.DrawnSeries(MelreTec.Common.AnalysisType.IntrinsicViscosity).FirstOrDefault();
                        if (intrinsicParentGroup == null)
                        {
                            new DialogService().ShowErrorMessage("No visible intrinsic series is available for report generation.");
                            return null;
                        }

                        var processingParentGroup = SeriesFamily.ParentOf(
                            PlotConfigurationViewModel.MeasurementSummaryGroupData, intrinsicParentGroup);
                        if (processingParentGroup == null)
                        {
                            new DialogService().ShowErrorMessage(
                                "Unable to resolve base series for intrinsic report generation.");
                            return null;
                        }

                        // At least two parameter rows are required.
                        // RebuildAnalysisParameterAxisTypes pairs entry 0 with entry 1 column by
                        // column when these parameters are broadcast below.
                        var intrinsicParameters = processingParentGroup.AnalysisParameters;
                        if (intrinsicParameters == null || intrinsicParameters.Count < 2)
                        {
                            new DialogService().ShowErrorMessage(
                                "Enter concentrations for " + intrinsicParentGroup.GroupName +
                                " before creating an intrinsic viscosity report.");
                            return null;
                        }

                        foreach (var seriesGroup in PlotConfigurationViewModel.DrawnSeries(MelreTec.Common.AnalysisType.IntrinsicViscosity))
                        {
                            var seriesParent = SeriesFamily.ParentOf(
                                PlotConfigurationViewModel.MeasurementSummaryGroupData, seriesGroup);
                            // The problem text has its trailing periods trimmed, so the message
                            // ends with a single period. For example, "Missing value." becomes
                            // "...report: Missing value.".
                            if (!IvConcentrationTable.IsReady(seriesGroup, seriesParent, out var problem))
                            {
                                new DialogService().ShowErrorMessage(
                                    $"Enter concentrations for {seriesGroup.GroupName} before creating an intrinsic viscosity report: {problem.TrimEnd('.')}.");
                                return null;
                            }
                        }

                        // Broadcasts the base series' parameters as an AnalysisParameterEvent.
                        // This class handles that event in Handle(AnalysisParameterEvent) by
                        // applying the parameters to the groups and rebuilding the axis lists.
                        _eventAggregator.PublishOnUIThread(new AnalysisParameterEvent
                        {
                            AnalysisParameters = intrinsicParameters
                        });

                        // Replaces both summaryData and shownGroups through ref, and creates
                        // reportSeriesData through out.
                        ProcessIntrinsicOrInjectability(
                            MelreTec.Common.AnalysisType.IntrinsicViscosity,
                            ref summaryData,
                            ref shownGroups,
                            out reportSeriesData);
                        break;

                    case ReportType.Injectability:
                        // Injectability goes straight to data building, without the concentration
                        // checks that the intrinsic case makes.
                        ProcessIntrinsicOrInjectability(
                            MelreTec.Common.AnalysisType.Injectability,
                            ref summaryData,
                            ref shownGroups,
                            out reportSeriesData);
                        break;
                }

                ct.ThrowIfCancellationRequested();

                // reportSeriesData stays null only when GetReportType returns none of the three
                // handled cases. In that case nothing is exported and null is returned.
                if (reportSeriesData != null)
                {
                    // Returns null when the selection has no resolvable base series. The report
                    // then carries chart A only.
                    var secondary = await SaveSecondaryImageAsync(metadata.AutoScaleGraph, ct);
                    if (secondary != null) capturedCharts.Add(secondary);

                    ct.ThrowIfCancellationRequested();

                    // These values are read on the UI thread before the worker starts, so the
                    // lambda uses fixed references and does not read view model state from the
                    // worker.
                    var exportGroups = shownGroups;
                    var exportSeriesData = reportSeriesData;
                    var exportCharts = capturedCharts;
                    var exportReportType = GetReportType();

                    _busyService.UpdateMessage("Exporting report data…");
                    // The token passed to Task.Run only stops the export from starting; an export
                    // that is already running is not stopped by it. ConfigureAwait(true) resumes
                    // on the UI context, so the finally block's redraw runs on the dispatcher
                    // thread.
                    var path = await Task.Run(() => exportService.ExportToReportDatabaseFile(
                        exportGroups, metadata, exportSeriesData, exportReportType, exportCharts), ct)
                        .ConfigureAwait(true);

                    ct.ThrowIfCancellationRequested();
                    return path;
                }

                return null;
            }
            catch (OperationCanceledException) { return null; }
            finally
            {
                // Clears the scoped override and redraws the full configuration, whether the call
                // returned, failed or was cancelled.
                if (overridden)
                {
                    PlotConfigurationViewModel.DrawnSeriesOverride = null;
                    PublishConfiguration(true, false);
                }
            }
        }

        // Maps a report type onto the analysis pass whose viewport it is scoped to.
        public static MelreTec.Common.AnalysisType AnalysisTypeFor(ReportType reportType)
        {
            // Any report type other than Intrinsic and Injectability, including Basic, maps to the
            // Basic pass.
            switch (reportType)
            {
                case ReportType.Intrinsic: return MelreTec.Common.AnalysisType.IntrinsicViscosity;
                case ReportType.Injectability: return MelreTec.Common.AnalysisType.Injectability;
                default: return MelreTec.Common.AnalysisType.Basic;
            }
        }

        // Yields to the dispatcher until its pending higher-priority work, including rendering, is done.
        private static async Task RenderPassAsync()
        {
            // An empty delegate queued at ContextIdle completes only after the dispatcher has run
            // its higher-priority queued work. Application.Current must exist, so this needs a
            // running WPF application.
            await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        }

        // Shared intrinsic/injectability report-data preparation: resolves visibility, snapshots
        // summary data ordered by run, and builds the report series payload.
        private void ProcessIntrinsicOrInjectability(MelreTec.Common.AnalysisType analysisType,
            ref List<MeasurementSummaryData> summaryData,
            ref List<MeasurementSummaryGroupData> shownGroups,
            out ReportSeriesData reportSeriesData)
        {
            // visibleGroups is the list that DrawnSeries returns, while shownGroups is a separate
            // copy. This keeps the exported list apart from the drawn one.
            GetVisibleGroups(analysisType, out var visibleGroups, out shownGroups);

            reportSeriesData = new ReportSeriesData();
            // Only these two types add results. Any other type leaves reportSeriesData empty but
            // not null.
            if (analysisType == MelreTec.Common.AnalysisType.IntrinsicViscosity)
                CreateIntrinsicReportData(visibleGroups, reportSeriesData);
            else if (analysisType == MelreTec.Common.AnalysisType.Injectability)
                CreateInjectabilityReportData(visibleGroups, reportSeriesData);

            // The caller's list is replaced with a run-ordered copy of the current summary rows.
            summaryData = new List<MeasurementSummaryData>(
                SummaryDataGridViewModel.MeasurementSummaryData.OrderBy(d => d.RunID));
        }

        // Captures the secondary chart for intrinsic / injectability reports by temporarily
        // switching the base series' axes, then restores the original graph state.
        private async Task<ReportChartData> SaveSecondaryImageAsync(bool autoScaleGraph, CancellationToken ct)
        {
            // The three early returns happen before any state changes, so they sit outside the try
            // and need no restore.
            var reportType = GetReportType();
            if (reportType != ReportType.Injectability && reportType != ReportType.Intrinsic)
                return null;

            if (PlotConfigurationViewModel.SelectedGroup == null)
                return null;

            var basicAnalysisGroup = SeriesFamily.ParentOf(
                PlotConfigurationViewModel.MeasurementSummaryGroupData, PlotConfigurationViewModel.SelectedGroup);
            if (basicAnalysisGroup == null)
                return null;

            // All original values are saved before the try, so the finally block can restore every
            // one of them, including after cancellation or an exception during capture.
            var originalGroup = PlotConfigurationViewModel.SelectedGroup;
            var originalParentXAxisDataType = basicAnalysisGroup.XAxisDataType;
            var originalParentYAxisDataType = basicAnalysisGroup.YAxisDataType;
            var originalChartTitle = AnalysisGraph.ChartPropertiesModalViewModel.TitleContent;
            var originalAxisTitles = AnalysisGraph.GetAxisTitles();
            var originalShowViscosityOnYAxis = InjectabilityAnalysisWorkflowViewModel.ShowViscosityOnYAxis;
            var originalAnalysisType = _analysisType;

            try
            {
                if (reportType == ReportType.Injectability)
                {
                    // Uses ParameterInfo entries 2 and 1 in the same "name (units)" form that
                    // RebuildAnalysisParameterAxisTypes uses, so the values match entries in the
                    // axis lists.
                    basicAnalysisGroup.YAxisDataType = ParameterInfo[2].Item2 + " (" + ParameterInfo[2].Item3 + ")";
                    basicAnalysisGroup.XAxisDataType = ParameterInfo[1].Item2 + " (" + ParameterInfo[1].Item3 + ")";
                    // Flips the viscosity-axis switch, so chart B shows the other Y quantity from
                    // the one on screen. The title follows the new value.
                    InjectabilityAnalysisWorkflowViewModel.ShowViscosityOnYAxis = !originalShowViscosityOnYAxis;
                    AnalysisGraph.ChartPropertiesModalViewModel.TitleContent = InjectabilityAnalysisWorkflowViewModel.ShowViscosityOnYAxis
                            ? "Viscosity vs Shear Rate"
                            : "Shear Stress vs Shear Rate";
                    await RenderPassAsync();
                    ct.ThrowIfCancellationRequested();

                    // The capture result is computed first, and the finally block then restores
                    // the graph before the value reaches the caller.
                    return AnalysisGraph.CaptureChartData("B", autoScaleGraph);
                }
                else
                {
                    // For intrinsic reports the base series is drawn against concentration. The
                    // selection and _analysisType are switched to that basic series, and
                    // ConstructGraph is called with a one-group configuration.
                    basicAnalysisGroup.YAxisDataType = ParameterInfo[2].Item2 + " (" + ParameterInfo[2].Item3 + ")";
                    basicAnalysisGroup.XAxisDataType = "Concentration (mg/mL)";

                    PlotConfigurationViewModel.UpdateSelectedGroup(basicAnalysisGroup);

                    _analysisType = MelreTec.Common.AnalysisType.Basic;

                    // A one-element collection with PlotAllCharts false and PlotSelectedGroup
                    // true, so only the base series goes to ConstructGraph.
                    var configurationGroups = new ObservableCollection<MeasurementSummaryGroupData> { basicAnalysisGroup };

                    var configurationEvent = new PlotConfigurationEvent
                    {
                        MeasurementSummaryData = SummaryDataGridViewModel.MeasurementSummaryData,
                        MeasurementSummaryGroupData = configurationGroups,
                        TickMarks = basicAnalysisGroup.TickMark,
                        PlotAllCharts = false,
                        PlotSelectedGroup = true
                    };

                    ConstructGraph(configurationEvent);
                    await RenderPassAsync();
                    ct.ThrowIfCancellationRequested();

                    return AnalysisGraph.CaptureChartData("B", autoScaleGraph);
                }
            }
            finally
            {
                // Restore the base series' axes, the viscosity-axis switch, the selection and the
                // chart titles, and redraw the graph.
                basicAnalysisGroup.XAxisDataType = originalParentXAxisDataType;
                basicAnalysisGroup.YAxisDataType = originalParentYAxisDataType;
                InjectabilityAnalysisWorkflowViewModel.ShowViscosityOnYAxis = originalShowViscosityOnYAxis;
                _analysisType = originalAnalysisType;
                // PublishConfiguration runs only after the axes, the switch, the analysis type and
                // the selection are restored. The titles are set back after it, so they are the
                // last values written.
                PlotConfigurationViewModel.SelectedGroup = originalGroup;
                PublishConfiguration(true, false);
                AnalysisGraph.ChartPropertiesModalViewModel.TitleContent = originalChartTitle;
                AnalysisGraph.RestoreAxisTitles(originalAxisTitles);
            }
        }

        // Adds the Huggins / Kraemer (and Martin, when present) results and the intrinsic
        // viscosity results of each visible group to reportSeriesData.
        private void CreateIntrinsicReportData(List<MeasurementSummaryGroupData> visibleGroups, ReportSeriesData reportSeriesData)
        {
            foreach (var group in visibleGroups)
            {
                // A non-Solomon group with both Huggins and Kraemer values gets full results. A
                // Solomon group gets only the intrinsic viscosity results. Any other group is
                // skipped without a message.
                if (!group.IsSolomonIV &&
                    group.HugginsDataSeries != null && group.KraemerDataSeries != null &&
                    group.HugginsDataSeries.Values != null && group.KraemerDataSeries.Values != null)
                {
                    // The job id comes from the first row. A group with no rows or a blank job id
                    // is skipped.
                    var jobId = group.Rows.FirstOrDefault()?.JobID;
                    if (string.IsNullOrEmpty(jobId))
                        continue;

                    var sampleNames = GetSampleNames(group);
                    var hugginsData = CreateAdditionalIVSummaryData(group.HugginsDataSeries, jobId, sampleNames);
                    var kraemerData = CreateAdditionalIVSummaryData(group.KraemerDataSeries, jobId, sampleNames);
                    // The Martin series is optional; null is passed when it has no values.
                    var martinData = group.MartinDataSeries?.Values != null
                        ? CreateAdditionalIVSummaryData(group.MartinDataSeries, jobId, sampleNames)
                        : null;
                    var mediaViscosity = IntrinsicAnalysisWorkflowViewModel.IntrinsicSettingsViewModel.IntrinsicSettings.MediaViscosity;

                    reportSeriesData.CreateIntrinsicResults(group.GroupName, hugginsData, kraemerData, martinData,
                        mediaViscosity, SummaryDataGridViewModel.MeasurementSummaryData);
                    reportSeriesData.CreateIntrinsicViscosityResults(group);
                    // Called once for each qualifying group, each time with the whole current
                    // summary set.
                    reportSeriesData.AddToChartSeries(SummaryDataGridViewModel.MeasurementSummaryData);
                }
                else if (group.IsSolomonIV)
                {
                    reportSeriesData.CreateIntrinsicViscosityResults(group);
                    reportSeriesData.AddToChartSeries(SummaryDataGridViewModel.MeasurementSummaryData);
                }
            }
        }

        // Adds the injectability results of each visible group to reportSeriesData.
        private void CreateInjectabilityReportData(List<MeasurementSummaryGroupData> visibleGroups, ReportSeriesData reportSeriesData)
        {
            // Ordered by RunID once, and shared by every group in the loop.
            var summary = SummaryDataGridViewModel.MeasurementSummaryData.OrderBy(d => d.RunID).ToList();
            foreach (var group in visibleGroups)
            {
                // Any single-point (WRM) derived series contributes its generated point rows.
                var displayData = group.IsWrmData ? (group.WRMData ?? summary) : summary;
                // A WRM group with no WRMData falls back to the ordered summary.
                reportSeriesData.CreateInjectabilityResults(group.GroupName, displayData, group.InjectionSettings);
            }
        }

        private void GetVisibleGroups(MelreTec.Common.AnalysisType analysisType,
            out List<MeasurementSummaryGroupData> visibleGroups,
            out List<MeasurementSummaryGroupData> shownGroups)
        {
            // visibleGroups is the same instance that DrawnSeries returned, while shownGroups is a
            // new list with the same items.
            var groups = PlotConfigurationViewModel.DrawnSeries(analysisType);
            visibleGroups = groups;
            shownGroups = new List<MeasurementSummaryGroupData>(groups);
        }

        // Shows the averaging settings dialog; changed settings clear the existing series after confirmation.
        private void ShowAverageModal()
        {
            // GroupByMargin is passed in as the inverse of IsGroupByAll. It is not read back,
            // because IsGroupByAll alone holds that choice.
            var viewModel = new AverageModalViewModel
            {
                GroupByTemperature = IsGroupByTemperature,
                GroupByAll = IsGroupByAll,
                GroupByMargin = !IsGroupByAll,
                GroupByShearRate = IsGroupByShearRate,
                TempMargin = TempMargin,
                ShearMargin = ShearMargin
            };

            var dialog = new WindowManager();
            // ShowDialog blocks until the dialog closes. IsContinueClicked tells Continue apart
            // from any other way of closing it.
            dialog.ShowDialog(viewModel);

            if (viewModel.IsContinueClicked)
            {
                // Nothing changes unless at least one setting differs. GroupByMargin is left out
                // of the comparison because it follows from GroupByAll.
                if (viewModel.GroupByTemperature != IsGroupByTemperature ||
                    viewModel.GroupByAll != IsGroupByAll ||
                    viewModel.GroupByShearRate != IsGroupByShearRate ||
                    viewModel.TempMargin != TempMargin ||
                    viewModel.ShearMargin != ShearMargin)
                {
                    // Confirmation is asked only when series exist. With none, the new settings
                    // are applied straight away.
                    if (PlotConfigurationViewModel.MeasurementSummaryGroupData.Count > 0)
                    {
                        var confirmed = new DialogService().ConfirmWarning(
                            "Change averaging settings?",
                            "Changing averaging settings will clear any existing series.",
                            "Continue",
                            "Cancel");

                        if (!confirmed)
                            return;
                    }

                    IsGroupByTemperature = viewModel.GroupByTemperature;
                    IsGroupByAll = viewModel.GroupByAll;
                    IsGroupByShearRate = viewModel.GroupByShearRate;
                    TempMargin = viewModel.TempMargin;
                    ShearMargin = viewModel.ShearMargin;

                    // Clearing comes before DoSummary, so the summary is rebuilt on an empty graph
                    // with the new settings.
                    ClearAllCharts();
                    DoSummary();
                }
            }
        }

        // Resolves the display sample name for each of a group's rows: by row id first, then by
        // run key, then the row's own sample name.
        private List<string> GetSampleNames(MeasurementSummaryGroupData group)
        {
            // Returns one name per row, in the same order as group.Rows. firstByRun is built once
            // per call rather than once per row. For example, a row whose RowId is unknown but
            // whose run key matches takes the name of that summary row, and "-" replaces any null
            // name.
            var references = group.Rows;
            var rowsById = SummaryDataGridViewModel.SummaryRowsById;
            var firstByRun = SummaryDataGridViewModel.MeasurementSummaryData
                .ToFirstByKey(SummaryRowKey.Run);
            return references
                .Select(row =>
                {
                    if (row.RowId != null && rowsById.TryGetValue(row.RowId, out var owned))
                        return owned.SampleName ?? "-";
                    return firstByRun.TryGetValue(SummaryRowKey.Run(row), out var match)
                        ? match.SampleName ?? "-"
                        : row.SampleName ?? "-";
                })
                .ToList();
        }

        // Matches a group reference back to its row in the summary data by job, run,
        // viscosity and shear rate.
        private bool TryFindSummaryRow(GroupReference row, out MeasurementSummaryData match)
        {
            // match is set to null before the early return, so callers get null whenever the
            // result is false.
            match = null;
            if (row == null || SummaryDataGridViewModel?.MeasurementSummaryData == null)
                return false;

            // Viscosity and shear rate match within 0.001 rather than exactly. For example,
            // 12.3456 against 12.3461 differs by 0.0005 and matches. The first row that satisfies
            // all four tests is taken.
            match = SummaryDataGridViewModel.MeasurementSummaryData.FirstOrDefault(p =>
                p.ID == row.JobID &&
                p.RunID == row.RunID &&
                Math.Abs(p.Viscosity_mPa_S - row.Viscosity) <= 0.001 &&
                Math.Abs(p.ShearRate_1_S - row.ShearRate) <= 0.001);

            return match != null;
        }

        public ReportType GetReportType()
        {
            // A null selection gives a null analysis type, which falls to Basic.
            var selected = PlotConfigurationViewModel.SelectedGroup?.AnalysisType;
            switch (selected)
            {
                case MelreTec.Common.AnalysisType.IntrinsicViscosity: return ReportType.Intrinsic;
                case MelreTec.Common.AnalysisType.Injectability: return ReportType.Injectability;
                default: return ReportType.Basic;
            }
        }

        private void GroupConfigChangeEventHandler(object sender, EventArgs e)
        {
            // Forwards any group configuration change to a full redraw.
            PublishConfiguration(true, false);
        }

        public void PublishConfiguration(bool isFromOtherModal, bool plotSelectedGraph)
        {
            // Does nothing, not even the selected-group refresh, when isFromOtherModal is false.
            if (!isFromOtherModal)
                return;

            // The Basic and intrinsic branches build the same event but pass it to different
            // builders. The injectability branch uses the injectability summary and the
            // same-analysis-type groups, and sets no tick marks.
            if (AnalysisType == MelreTec.Common.AnalysisType.Basic)
            {
                var configurationEvent = new PlotConfigurationEvent
                {
                    MeasurementSummaryData = SummaryDataGridViewModel.MeasurementSummaryData,
                    MeasurementSummaryGroupData = PlotConfigurationViewModel.MeasurementSummaryGroupData,
                    TickMarks = PlotConfigurationViewModel.PlotConfigurationData.TickMarks,
                    PlotAllCharts = isFromOtherModal,
                    PlotSelectedGroup = plotSelectedGraph
                };

                ConstructGraph(configurationEvent);
            }
            
            else if (AnalysisType == MelreTec.Common.AnalysisType.IntrinsicViscosity)
            {
                var configurationEvent = new PlotConfigurationEvent
                {
                    MeasurementSummaryData = SummaryDataGridViewModel.MeasurementSummaryData,
                    MeasurementSummaryGroupData = PlotConfigurationViewModel.MeasurementSummaryGroupData,
                    TickMarks = PlotConfigurationViewModel.PlotConfigurationData.TickMarks,
                    PlotAllCharts = isFromOtherModal,
                    PlotSelectedGroup = plotSelectedGraph
                };

                ConstructGraphIV(configurationEvent);
            }

            else if (AnalysisType == MelreTec.Common.AnalysisType.Injectability)
            {
                
                var configurationEvent = new PlotConfigurationEvent
                {
                    MeasurementSummaryData = InjectabilityAnalysisWorkflowViewModel.CurrentSummaryDataGridViewModel.MeasurementSummaryData,
                    MeasurementSummaryGroupData = PlotConfigurationViewModel.MeasurementSummaryGroupDataSameAnalysisType,
                    PlotAllCharts = isFromOtherModal,
                    PlotSelectedGroup = plotSelectedGraph
                };

                ConstructGraphIF(configurationEvent);
            }
            
            // Runs after whichever branch was taken, and also runs alone when AnalysisType matches
            // none of the three.
            CompleteSelectedGroupRefresh();
            
        }

        public void ClearAllCharts()
        {
            // Clears the graph's series, labels, tick marks, title and scale.
            AnalysisGraph.StatusMessage = "";
            AnalysisGraph.DataSeries = new ObservableCollection<DataSeries>();
            AnalysisGraph.NotifyDataSeries();
            AnalysisGraph.YAxisLabel = "";
            AnalysisGraph.XAxisLabel = "";
            AnalysisGraph.TickMarks = "Off";
            AnalysisGraph.SetDefaultChartTitle("");
            AnalysisGraph.ResetScaleCommand.Execute(null);

            // Resets the intrinsic output and media viscosity, and raises a change notification
            // for MediaViscosity.
            IntrinsicAnalysisWorkflowViewModel.ResetIntrinsicOutputData();
            IntrinsicAnalysisWorkflowViewModel.MediaViscosity = 0;
            IntrinsicAnalysisWorkflowViewModel.NotifyOfPropertyChange(nameof(IntrinsicAnalysisWorkflowViewModel.MediaViscosity));     

            // The null-conditional call skips clearing when no group collection exists.
            PlotConfigurationViewModel.MeasurementSummaryGroupData?.Clear();

            // Turns off the intrinsic, injectability and basic editors, and sets the mode flags
            // back to basic only.
            IntrinsicAnalysisWorkflowViewModel.IntrinsicSettingsViewModel.IsIntrinsic = false;
            InjectabilityAnalysisWorkflowViewModel.InjectionSettingsViewModel.IsInjectability = false;
            BasicViewModel.IsEnabled = false;

            IsBasic = true;
            IsIntrinsic = false;
            IsInjectability = false;

            // The selection is cleared and a notification raised only when one was set.
            if (PlotConfigurationViewModel.SelectedGroup != null)
            {
                PlotConfigurationViewModel.SelectedGroup = null;
                PlotConfigurationViewModel.NotifyOfPropertyChange(nameof(PlotConfigurationViewModel.SelectedGroup));
            }

            IntrinsicAnalysisWorkflowViewModel.NotifyOfPropertyChange(nameof(IntrinsicAnalysisWorkflowViewModel.ShowSinglePointSelector));
            // Marks the workflow as having no series once everything above is cleared.
            SetHasAnySeries(false);
        }

        public void Handle(CreateNewSeriesEvent message)
        {
            AddSelectedRowsToNewGroup(message);
        }

        private void AddXYDataType(string name, string units)
        {
            // With both parts present the entry reads "name (units)", for example "Concentration
            // (mg/mL)". If either part is null, the name alone is added, and that may be null.
            if (name != null && units != null)
            {
                XAxisDataType.Add(name + " (" + units + ")");
                YAxisDataType.Add(name + " (" + units + ")");
            }
            else
            {
                XAxisDataType.Add(name);
                YAxisDataType.Add(name);
            }
        }

        public void Handle(AnalysisParameterEvent message)
        {
            // Parameters go to the groups before the axis lists are rebuilt. A redraw follows only
            // when SkipPlot is false and a group is selected.
            ApplyAnalysisParametersToGroups(message.AnalysisParameters);
            RebuildAnalysisParameterAxisTypes(message.AnalysisParameters);

            if (!message.SkipPlot && PlotConfigurationViewModel.SelectedGroup != null)
                PublishConfiguration(true, false);
        }

        // Rebuild X/Y axis data-type lists and pass them to the graph and plot configuration.
        private void RebuildAnalysisParameterAxisTypes(List<AnalysisParameters> parameters)
        {
            // New lists replace the old ones rather than clearing them, so lists handed out
            // earlier are not changed.
            XAxisDataType = new List<string>();
            YAxisDataType = new List<string>();

            // ParameterInfo is reinitialised before the loop, so the axis lists start from its
            // fresh contents.
            InitializeParemeterInfoList();

            foreach (var item in ParameterInfo)
            {
                XAxisDataType.Add(item.Item2 + " (" + item.Item3 + ")");
                YAxisDataType.Add(item.Item2 + " (" + item.Item3 + ")");
            }

            // With fewer than two rows no parameter columns are added. Entry 0 gives each column's
            // name and entry 1 its units.
            if (parameters != null && parameters.Count >= 2)
            {
                AddXYDataType(parameters[0].SecondColumn, parameters[1].SecondColumn);
                AddXYDataType(parameters[0].ThirdColumn, parameters[1].ThirdColumn);
                AddXYDataType(parameters[0].FourthColumn, parameters[1].FourthColumn);
                AddXYDataType(parameters[0].FifthColumn, parameters[1].FifthColumn);
            }

            // "Sample Name" and "Run #" are added to the X list only.
            XAxisDataType.Add("Sample Name");
            XAxisDataType.Add("Run #");

            PlotConfigurationViewModel.XAxisDataType = XAxisDataType;
            PlotConfigurationViewModel.YAxisDataType = YAxisDataType;

            // The same two list instances go to both the plot configuration and the graph.
            AnalysisGraph.SetXAndYAxisDataTypes(XAxisDataType, YAxisDataType);

            PlotConfigurationViewModel.NotifyOfPropertyChange(nameof(PlotConfigurationViewModel.XAxisDataType));
            PlotConfigurationViewModel.NotifyOfPropertyChange(nameof(PlotConfigurationViewModel.YAxisDataType));

            // The grid's parameter entries are appended after the axis lists are built, so they
            // are not part of these lists.
            ParameterInfo.AddRange(SummaryDataGridViewModel.ParameterInfo);
        }

        // Wire analysis parameters into group references and summary data.
        private void ApplyAnalysisParametersToGroups(List<AnalysisParameters> parameters)
        {
            // For a List, Equals compares references, so any different list instance is stored.
            if (!parameters.Equals(_previousParams))
                _previousParams = parameters;

            // Group references are updated first. Then the summary's WRM data is updated against a
            // snapshot of all groups.
            UpdateGroupReferenceWithAnalysisParams();

            SummaryDataGridViewModel.UpdateMeasurementSummaryWRMDataWithParams(
                PlotConfigurationViewModel.MeasurementSummaryGroupData.ToList());
        }

        public void UpdateGroupReferenceWithAnalysisParams()
        {
            // Groups marked IsReference are left unchanged.
            foreach (var item in PlotConfigurationViewModel.MeasurementSummaryGroupData)
                if (!item.IsReference)
                    UpdateGroupReferenceWithParameterInfo(item);
        }
    }
}
