/*
 * Drives series work in the process workflow: building series from summary-grid selections,
 * editing their analysis parameters, highlighting member rows, rendering charts for reports and
 * rebuilding summary data off the UI thread. Series creation enters through
 * AddSelectedRowsToNewGroup, which sends WRM, basic, intrinsic-viscosity and injectability
 * requests down separate checks before handing rows or references to
 * PlotConfigurationViewModel.CreateNewGroup. The parameter modals and the report capture share
 * _previousParams with the rest of the class, and the capture restores it along with selection,
 * tick marks and axis titles when it ends. Summary rebuilds share the _summaryGeneration counter,
 * so only the newest request publishes its result. The axis-label helpers at the end normalise
 * labels built from ParameterInfo tuples.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Caliburn.Micro;
using CommonServiceLocator;
using GongSolutions.Wpf.DragDrop;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using GaldeBex;

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase,
                                                            IHandle<FilterRequestEvent>,
                                                            IHandle<ReprocessRequestEvent>,
                                                            IHandle<AnalysisParameterEvent>,
                                                            IHandle<CreateNewSeriesEvent>,
                                                            IHandle<PlotConfigurationEvent>,
                                                            IHandle<GraphSelectedGroup>,
                                                            IDragSource,
                                                            IDropTarget,
                                                            IHandle<ReprocessSingleRequestEvent>,
                                                            IHandle<LoadDatabaseEvent>,
                                                            IHandle<LoadCustomDataEvent>
    {
        /// <summary>
        /// Renders each series alone to capture its chart for a report, then restores the
        /// original selection, analysis parameters and plot configuration so the on-screen
        /// graph is unchanged.
        /// </summary>
        private async Task<List<ReportChartData>> CaptureSeriesChartsAsync(IReadOnlyList<MeasurementSummaryGroupData> groups)
        {
            // Everything the loop changes is captured first so the finally block can put the
            // on-screen view back even if a render or capture throws partway through the groups.
            var plotConfiguration = PlotConfigurationViewModel;
            var originalGroup = plotConfiguration.SelectedGroup;
            var originalParameters = _previousParams;
            var appliedParameters = SummaryDataGridViewModel.AppliedAnalysisParameters;
            var originalTickMarks = plotConfiguration.PlotConfigurationData.TickMarks;
            var originalAxisTitles = AnalysisGraph.GetAxisTitles();
            var charts = new List<ReportChartData>();

            try
            {
                // The result keeps one entry per input group, in input order, using null where no
                // chart was produced, so callers can match charts to groups by index.
                foreach (var series in groups)
                {
                    // Render this series ALONE: it is the only drawn series, it is selected,
                    // and the renderer is awaited before capturing.
                    plotConfiguration.DrawnSeriesOverride = new[] { series };
                    // Force a wholesale redraw per series so every chart gets a fresh visual
                    // instead of reusing the previous series' point series.
                    AnalysisGraph.DataSeries = new ObservableCollection<DataSeries>();
                    // Selecting the series that is already selected changes nothing, so in
                    // that case redraw it explicitly.
                    bool was = ReferenceEquals(plotConfiguration.SelectedGroup, series);
                    // Setting SelectedGroup normally triggers the redraw; the explicit
                    // GraphOnlyTheSelected call covers the case where the assignment is a no-op.
                    plotConfiguration.SelectedGroup = series;
                    if (was)
                    {
                        plotConfiguration.GraphOnlyTheSelected(series);
                    }

                    // Capturing before this await could snapshot the previous series or a
                    // half-drawn chart.
                    await RenderPassAsync();

                    // Each export image gets the original axis titles, not the ones the
                    // on-screen graph may have switched to for the selected series.
                    AnalysisGraph.RestoreAxisTitles(originalAxisTitles);

                    // A null DataSeries gives null from the ?. chain, which is not equal to false,
                    // so no capture happens; likewise if even one series is unchartable the whole
                    // chart becomes null.
                    ReportChartData chart =
                        AnalysisGraph.DataSeries?.Any(IsUnchartableSeries) == false
                            ? AnalysisGraph.CaptureChartDataWithVisibleRange("Excel")
                            : null;
                    // A chart with no points in ANY series is useless: drop it rather than
                    // exporting a blank render.
                    charts.Add(
                        chart != null && chart.Series.Any(s => s.Points.Count > 0)
                            ? chart
                            : null);
                }
            }
            finally
            {
                // Restore the user's exact view: the applied parameters, _previousParams,
                // the selected series, the tick marks and the axis titles.
                plotConfiguration.DrawnSeriesOverride = null;
                // Two or more applied parameters are re-sent as an AnalysisParameterEvent with
                // SkipPlot set so the parameters are reapplied without replotting; with fewer, or
                // none, the grid's parameters are cleared and the axis types rebuilt from what was
                // applied.
                if (appliedParameters != null && appliedParameters.Count >= 2)
                {
                    _eventAggregator.PublishOnUIThread(new AnalysisParameterEvent
                    {
                        AnalysisParameters = appliedParameters,
                        SkipPlot = true,
                    });
                }
                else
                {
                    SummaryDataGridViewModel.ClearAnalysisParameters();
                    RebuildAnalysisParameterAxisTypes(appliedParameters);
                }
                // Set after the parameter step, so the field ends as the value captured before the
                // loop.
                _previousParams = originalParameters;
                plotConfiguration.SelectedGroup = originalGroup;
                // The silent setter restores tick marks before the configuration is published once
                // here.
                plotConfiguration.PlotConfigurationData.SetTickMarksSilently(originalTickMarks);
                PublishConfiguration(true, false);
                // Done last so the titles end as captured, even if the configuration publish
                // changed them.
                AnalysisGraph.RestoreAxisTitles(originalAxisTitles);
            }

            return charts;
        }

        /// <summary>
        /// Opens the parameter entry dialog for the selected series and stores the result on its
        /// family parent when it has one; clearPreviousParams starts the dialog from an empty list
        /// instead of the series' current parameters.
        /// </summary>
        public void ShowParametersModal(bool clearPreviousParams = false)
        {
            // The first item of a multi-selection wins; the single SelectedGroup is only the
            // fallback.
            var selectedSeries = PlotConfigurationViewModel.SelectedItems?.FirstOrDefault()
                                 ?? PlotConfigurationViewModel.SelectedGroup;
            if (selectedSeries == null)
            {
                new DialogService().ShowErrorMessage("No series selected.");
                return;
            }

            // Parameters live on the family parent when the selected series has one, so a derived
            // series edits its parent's parameters; the rows shown in the dialog still come from
            // the selected series itself.
            var target = SeriesFamily.ParentOf(
                             PlotConfigurationViewModel.MeasurementSummaryGroupData, selectedSeries)
                         ?? selectedSeries;
            // Reference series get their own message; any other series that cannot derive gets the
            // generic one.
            if (!target.CanDeriveSeries)
            {
                new DialogService().ShowErrorMessage(target.IsReference
                    ? "Parameters cannot be edited on a reference series."
                    : "Selected series configuration is unavailable.");
                return;
            }
            // In clear mode both _previousParams and the target's parameters are emptied here,
            // before the row lookup below can end the method early.
            if (clearPreviousParams)
            {
                _previousParams = new List<AnalysisParameters>();
                target.AnalysisParameters = new List<AnalysisParameters>();
            }
            else
            {
                _previousParams = target.AnalysisParameters;
            }
            var selectedData = new List<MeasurementSummaryData>();
            // Series rows are references; only those that resolve to a current summary row through
            // TryFindSummaryRow are passed to the dialog, and the rest are skipped silently.
            foreach (var row in selectedSeries.Rows)
            {
                if (TryFindSummaryRow(row, out var summaryRow))
                {
                    selectedData.Add(summaryRow);
                }
            }

            if (!selectedData.Any())
            {
                new DialogService().ShowErrorMessage("No matching data points were found for the selected series.");
                return;
            }

            var viewModel = new EnterParametersModalViewModel(
                _eventAggregator,
                selectedData,
                _previousParams);
            // The dialog's return value is discarded; the target takes whatever AnalysisParameters
            // the view model holds once the dialog closes.
            _ = new WindowManager().ShowDialog(viewModel);

            target.AnalysisParameters = viewModel.AnalysisParameters;
            // Re-validate to decide whether to allow intrinsic/trendline after the user modifies parameters
            target.ModelFittingData.AllowIntrinsicSeries = CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries(
                viewModel.AnalysisParameters,
                out var _
            );
            PlotConfigurationViewModel.RefreshSeriesSummaries();
        }

        /// <summary>
        /// Works like ShowParametersModal, but always edits SelectedGroup directly: no
        /// multi-selection lookup, no family-parent lookup and no CanDeriveSeries check.
        /// </summary>
        public void ShowModelFittingParametersModal(bool clearPreviousParams = false)
        {
            var series = PlotConfigurationViewModel.SelectedGroup;
            if (series == null)
            {
                new DialogService().ShowErrorMessage("No series selected.");
                return;
            }

            if (clearPreviousParams)
            {
                _previousParams = new List<AnalysisParameters>();
                series.AnalysisParameters = new List<AnalysisParameters>();
            }
            else
            {
                _previousParams = series.AnalysisParameters;
            }

            var seriesData = new List<MeasurementSummaryData>();
            foreach (var reference in series.Rows)
            {
                if (TryFindSummaryRow(reference, out var summaryRow))
                {
                    seriesData.Add(summaryRow);
                }
            }

            if (!seriesData.Any())
            {
                new DialogService().ShowErrorMessage("No matching data points were found for the selected series.");
                return;
            }

            var modal = new EnterParametersModalViewModel(_eventAggregator, seriesData, _previousParams);
            _ = new WindowManager().ShowDialog(modal);

            series.AnalysisParameters = modal.AnalysisParameters;
            // The out value from the check is discarded; only the yes/no answer sets whether an
            // intrinsic series may be built from this series.
            series.ModelFittingData.AllowIntrinsicSeries =
                CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries(modal.AnalysisParameters, out _);
            PlotConfigurationViewModel.RefreshSeriesSummaries();
        }

        // So the header pin button follows the selected series when the selection changes.
        public bool CanPinSeries
        {
            // False when the plot configuration is missing, no series is selected, or the selected
            // series is not a Basic analysis; pinning is only offered for Basic series.
            get
            {
                var pc = PlotConfigurationViewModel;
                if (pc == null)
                {
                    return false;
                }
                return pc.SelectedGroup?.AnalysisType == AnalysisType.Basic;
            }
        }

        public void TogglePinnedSeries(MeasurementSummaryGroupData series)
        {
            PlotConfigurationViewModel?.TogglePin(series);
        }

        /// <summary>
        /// Highlights the summary rows that belong to the selected series with the series'
        /// colour, resets all other rows, and focuses the first highlighted row.
        /// </summary>
        public void ApplyHighlight()
        {
            // Raised first, and before the null check below, so the pin button updates on every
            // selection change even when the grid has no rows.
            NotifyOfPropertyChange(nameof(CanPinSeries));
            var rows = SummaryDataGridViewModel.MeasurementSummaryData;
            if (rows == null)
            {
                return;
            }

            var selectedGroup = PlotConfigurationViewModel.SelectedGroup;
            // The selected group's rows are only highlighted while it still belongs to the group
            // collection; a removed or foreign group resets every row as if nothing were selected.
            HashSet<string> seriesRowIdSet =
                selectedGroup?.Rows != null && PlotConfigurationViewModel.MeasurementSummaryGroupData?.Contains(selectedGroup) == true
                    ? selectedGroup.RowIdSet(null, false)
                    : null;
            if (seriesRowIdSet == null)
            {
                foreach (var d in rows)
                {
                    d.State = DataState.Normal;
                    d.BackColor = Brushes.Transparent;
                }
                return;
            }

            foreach (var d in rows)
            {
                // Rows with a null RowId can never match, so they always return to the normal
                // state.
                if (d.RowId != null && seriesRowIdSet.Contains(d.RowId))
                {
                    d.State = DataState.Highlight;
                    d.BackColor = selectedGroup.SolidColorBrush;
                }
                else
                {
                    d.State = DataState.Normal;
                    d.BackColor = Brushes.Transparent;
                }
            }

            // The first highlighted row in grid order gets focus, so the grid scrolls to the
            // selected series; when no row matched, focus is left where it was.
            var firstSelectedRow = rows.FirstOrDefault(d => d.State == DataState.Highlight);
            if (firstSelectedRow != null)
            {
                SummaryDataGridViewModel.FocusedRowHandle = rows.IndexOf(firstSelectedRow);
                SummaryDataGridViewModel.InvokeSetFocusedRow();
            }
        }
        /// <summary>
        /// Read by BuildAxisDisplayLabel, which uses Item2 as the axis name and Item3 as its unit;
        /// the other items are not read in this file.
        /// </summary>
        public List<Tuple<string, string, string, string, string>> ParameterInfo { get; set; }


        public void UpdatedSelectedDataState()
        {
            // Only raises the change notification; bindings re-read IsAnyDataSelected themselves.
            NotifyOfPropertyChange(nameof(IsAnyDataSelected));
        }

        public void RequestSummaryData()
        {
            // Bump the generation so an older in-flight build can never overwrite this
            // request.
            _summaryGeneration++;
            // The rebuild itself is not started here; the filtered-data request goes out on the
            // event aggregator with the current averaging type.
            _eventAggregator.PublishOnUIThread(new RequestFilteredDataEvent { AvgType = AvgType });
        }

        /// <summary>
        /// Builds the summary rows OFF the UI thread from a snapshot of the filtered
        /// measurements, then publishes SummaryEvent.
        /// </summary>
        private async Task RequestSummaryDataAsync()
        {
            // Example: call A takes generation 5, a later call takes 6 while A is still building;
            // when A resumes, 5 differs from 6 and A's result is dropped.
            var generation = ++_summaryGeneration;
            var source = MeasurementDataGridViewModel.MeasurementProcessedData;
            // Snapshot before building (the collection can be replaced mid-build).
            var snapshot = source.Select(row => row.Clone()).ToList();
            var avgType = AvgType;
            // The builder is created here with the captured averaging type, so a change to AvgType
            // mid-build does not alter this result.
            var buildSummary = SummaryDataGridViewModel.CreateSummaryBuilder(avgType);
            var result = await Task.Run(() => buildSummary(snapshot));
            // Only the latest request publishes, and only if the filtered data is still
            // the rows this summary was built from.
            if (generation != _summaryGeneration || !ReferenceEquals(source, MeasurementDataGridViewModel.MeasurementProcessedData))
            {
                return;
            }
            // Data carries the live collection this summary came from, while PreparedSummaryData
            // carries the rows built from the snapshot.
            _eventAggregator.PublishOnUIThread(new SummaryEvent { Data = source, AvgType = avgType, PreparedSummaryData = result });
        }

        public override void Activate()
        {
            // Raise an event to request selected data from the main model.

            _eventAggregator.PublishOnUIThread(
                new RequestSelectedDataEvent()
            );

            // Grids are expanded on every activation, after the request for selected data has been
            // published.
            ExpandGrids();
        }

        public void ExpandGrids()
        {
            // Both grids are optional here, and either may have no ExpandAllEvent subscriber.
            SummaryDataGridViewModel?.ExpandAllEvent?.Invoke(this, null);
            MeasurementDataGridViewModel?.ExpandAllEvent?.Invoke(this, null);
        }

        private void TryGroupSegments()
        {
            // Requests fresh filtered data, expands both grids, and then reapplies analysis
            // parameters to the summary rows, in that order.
            _eventAggregator.PublishOnUIThread(new RequestFilteredDataEvent { AvgType = AvgType });
            SummaryDataGridViewModel.ExpandAllEvent?.Invoke(this, null);
            MeasurementDataGridViewModel.ExpandAllEvent?.Invoke(this, null);
            SummaryDataGridViewModel.UpdateMeasurementSummaryDataWithParams();
        }

        /// <summary>
        /// The series created when the user chose "one series per run".
        /// </summary>
        public List<MeasurementSummaryGroupData> SeriesToShowAfterModal { get; set; }

        /// <summary>
        /// Returns false only when basic-series creation was cancelled or produced no series;
        /// insufficient-data errors, unhandled analysis types and empty selections all return true
        /// even though no series was created.
        /// </summary>
        private bool AddSelectedRowsToNewGroup(CreateNewSeriesEvent message)
        {
            // Cleared on every call, so a stale per-run list never carries over to a later
            // creation.
            SeriesToShowAfterModal = null;
            const int minimumDataPointCount = 4;
            const int minimumDistinctShearRateCount = 4;
            if (message.IsWRMSeries)
            {
                var wrmSummaryData = CreateWRMSeriesData(message);
                // Only points with a positive viscosity and a positive shear rate count toward the
                // minimum of four; zero or negative points are allowed in the data but are not
                // counted.
                if (wrmSummaryData.Count(row => row.Viscosity_mPa_S > 0 && row.ShearRate_1_S > 0)
                    < minimumDataPointCount)
                {
                    ServiceLocator.Current.GetInstance<IDialogService>().ShowErrorMessage(
                        "Cannot create WRM series.\n"
                        + $"At least {minimumDataPointCount} data points with a positive viscosity and "
                        + "shear rate are required to create a WRM series.",
                        "Insufficient data");
                    return true;
                }

                PlotConfigurationViewModel.CreateNewGroup(
                    wrmSummaryData.ToList(),
                    isWrm: true,
                    parent: message.Parent,
                    analysisType: message.AnalysisType,
                    references: message.Rows,
                    message.SeriesName
                    );
                PlotConfigurationViewModel.NotifyOfPropertyChange(nameof(PlotConfigurationViewModel.MeasurementSummaryGroupData));
            }
            else
            {
                // Match selected summary-grid rows to the rows that are currently displayed.
                // These are the points that can be promoted into a series.
                var currentlyDisplayedData = new HashSet<MeasurementSummaryData>(
                    SummaryDataGridViewModel.MeasurementSummaryData ?? Enumerable.Empty<MeasurementSummaryData>(),
                    ReferenceEqualityComparer.Instance
                );

                var selectedDataFiltered = SummaryDataGridViewModel.SelectedItems
                                                                   .Where(currentlyDisplayedData.Contains)
                                                                   .ToList();

                // One audit event per filtered row is written before any creation step, so the
                // rows are logged even if the user then cancels the series.
                _auditRepository.AddAuditEvents(selectedDataFiltered
                                                .Select(item =>
                                                (
                                                    "SeriesPointSelection",
                                                    $"Added index {item.Index} of run {item.RunID} of {item.CustomName} to potentially be a series/plotted"
                                                ))
                                                .ToList(), Environment.UserName);

                // Creation goes ahead if there are displayed selected rows or referenced rows in
                // the message; with neither, nothing is created and the method still returns true.
                if (selectedDataFiltered.Count > 0 || message.Rows.Count > 0)
                {
                    switch (message.AnalysisType)
                    {
                        case AnalysisType.Basic:
                            {
                                if (!TryCreateBasicSeries(selectedDataFiltered, message))
                                {
                                    return false;
                                }
                                break;
                            }
                        //Just put the selected fitted objects on the graph
                        case AnalysisType.IntrinsicViscosity:
                            {
                                // Intrinsic viscosity series are built from references only, with
                                // an empty data list.
                                PlotConfigurationViewModel.CreateNewGroup(
                                    new List<MeasurementSummaryData>(),
                                    false,
                                    parent: message.Parent,
                                    analysisType: message.AnalysisType,
                                    references: message.Rows,
                                    seriesName: message.SeriesName
                                    );
                                break;
                            }
                        case AnalysisType.Injectability:
                            {
                                var rowsById = SummaryDataGridViewModel.SummaryRowsById;
                                // Referenced rows whose RowId is not in the summary lookup
                                // contribute a shear rate of 0; references with a null RowId are
                                // left out entirely.
                                var distinctShearRates = AnalysisService.CountDistinctShearRates(
                                    message.Rows.Where(reference => reference.RowId != null)
                                               .Select(reference => rowsById.TryGetValue(reference.RowId, out var row)
                                                   ? row.ShearRate_1_S
                                                   : 0));
                                if (distinctShearRates < minimumDistinctShearRateCount)
                                {
                                    ServiceLocator.Current.GetInstance<IDialogService>().ShowErrorMessage(
                                        "Cannot create IF series.\n"
                                        + $"At least {minimumDistinctShearRateCount} distinct shear rates are "
                                        + "required to create an IF series.",
                                        "Insufficient data");
                                    return true;
                                }

                                PlotConfigurationViewModel.CreateNewGroup(
                                    new List<MeasurementSummaryData>(),
                                    false,
                                    parent: message.Parent,
                                    analysisType: message.AnalysisType,
                                    references: message.Rows,
                                    seriesName: message.SeriesName
                                    );
                                break;
                            }
                    }
                    // Analysis types not listed in the switch create nothing but still raise this
                    // notification.
                    PlotConfigurationViewModel.NotifyOfPropertyChange(nameof(PlotConfigurationViewModel.MeasurementSummaryGroupData));

                }
            }

            return true;
        }

        /// <summary>
        /// Creates a basic series from the selected rows. When several runs are selected and
        /// no series name is given, the user chooses between one series and one series per run.
        /// </summary>
        private bool TryCreateBasicSeries(IEnumerable<MeasurementSummaryData> items, CreateNewSeriesEvent message)
        {
            // Each selected row is grouped by the pair of ID and RunID, in grid order; groups are
            // sorted by ID descending under the current culture, then by RunID ascending.
            var selectedRows = new HashSet<MeasurementSummaryData>(items);
            var runGroups = (SummaryDataGridViewModel.MeasurementSummaryData ?? Enumerable.Empty<MeasurementSummaryData>())
                                                     .Where(selectedRows.Contains)
                                                     .GroupBy(m => new { m.ID, m.RunID })
                                                     .OrderByDescending(g => g.Key.ID, StringComparer.CurrentCulture)
                                                     .ThenBy(g => g.Key.RunID)
                                                     .Select(g => g.ToList())
                                                     .ToList();
            // True only when every selected row was found in the displayed data; the split prompt
            // is offered only then, and only for two or more runs with no name supplied.
            var allRowsFound = runGroups.Sum(r => r.Count) == selectedRows.Count;

            if (runGroups.Count >= 2 && allRowsFound && string.IsNullOrEmpty(message.SeriesName))
            {
                var choice = ServiceLocator.Current.GetInstance<IDialogService>().ConfirmSeriesSplit(
                    "Plot selected runs",
                    $"{runGroups.Count} runs are selected.\nPlot them as one series or one series per run?",
                    "One series", "One per run", "Cancel");
                if (choice == SeriesSplitChoice.Cancel)
                {
                    _auditRepository.AddAuditEvent("CancelledSeries", Environment.UserName,
                        "User cancelled creation of the series", null);
                    return false;
                }
                // Any answer other than OneSeries or Cancel builds one series per run; OneSeries
                // falls through to the single-series creation at the end.
                if (choice != SeriesSplitChoice.OneSeries)
                {
                    var takenNames = new HashSet<string>(
                        PlotConfigurationViewModel.MeasurementSummaryGroupData.Select(g => g.GroupName));
                    var splitSeries = new List<MeasurementSummaryGroupData>();
                    foreach (var runRows in runGroups)
                    {
                        var baseName = UniqueSeriesNameForRun(runRows[0], takenNames);
                        // Each name is added as soon as it is chosen, so two runs with the same
                        // sample name still get distinct series names.
                        takenNames.Add(baseName);
                        // Each run gets the models available for its own data.
                        IEnumerable<ModelFitType> allowedModels =
                            SummaryDataGridViewModel.ComputeAvailableModels(
                                    runRows, out _, out _, out _)
                                .Select(m => m.ModelFitType);
                        splitSeries.Add(PlotConfigurationViewModel.CreateNewGroup(
                            runRows,
                            isWrm: false,
                            parent: message.Parent,
                            analysisType: message.AnalysisType,
                            references: message.Rows,
                            seriesName: baseName,
                            allowedModels));
                    }
                    // Each run must show on the graph right away.
                    foreach (var series in splitSeries)
                    {
                        // Pinned so every new per-run series stays drawn instead of only the
                        // selected one.
                        series.IsPinned = true;
                    }
                    _auditRepository.AddAuditEvent("SeriesPerRunCreated", Environment.UserName,
                        $"Created {runGroups.Count} series, one per selected run", null);
                    SeriesToShowAfterModal = splitSeries;
                    return true;
                }
            }

            // The single series uses all selected items, including any not found in the displayed
            // data.
            return PlotConfigurationViewModel.CreateNewGroup(
                items.ToList(),
                isWrm: false,
                parent: message.Parent,
                analysisType: message.AnalysisType,
                references: message.Rows,
                seriesName: message.SeriesName
                ) != null;
        }

        /// <summary>
        /// The run's recorded name, suffixed until it clears the names already held by
        /// existing series.
        /// </summary>
        private static string UniqueSeriesNameForRun(MeasurementSummaryData row, ISet<string> takenNames)
        {
            // Example: sample "S1" with vial display " A" gives "S1 A"; with no sample name and
            // RunID 3 it gives "Run 3". If the name is already taken, "S1 A (Run 3)" is passed on
            // to SeriesNaming.UniqueBaseName with the taken-name check.
            var baseName = string.IsNullOrWhiteSpace(row.SampleName)
                ? $"Run {row.RunID}"
                : row.SampleName + row.VialNameDisplay;
            return takenNames.Contains(baseName)
                ? SeriesNaming.UniqueBaseName(baseName + " (Run " + row.RunID + ")", takenNames.Contains)
                : baseName;
        }

        private List<MeasurementSummaryData> CreateWRMSeriesData(CreateNewSeriesEvent message)
        {
            var analysisService = ServiceLocator.Current.GetInstance<IAnalysisService>();
            // Averaged view -> seed the WRM with one point per averaged group. Otherwise
            // keep the raw-run point list.
            var currentlyHighlightedSummaryRows = message.CurrentlyHighlightedSummaryRows;
            // In an averaged view with highlighted summary rows, those rows seed the WRM series
            // directly, one point per averaged group.
            if (AvgType != AverageType.None
                && currentlyHighlightedSummaryRows != null
                && currentlyHighlightedSummaryRows.Count > 0)
            {
                return analysisService.CreateWRMSummaryDataFromSummaryRows(currentlyHighlightedSummaryRows);
            }

            var currentlyHighlightedRows = message.CurrentlyHighlightedRows;
            // Fewer than four highlighted raw rows gives an empty list, which the caller's
            // minimum-count check then rejects with its error message.
            if (currentlyHighlightedRows.Count < 4)
            {
                return new List<MeasurementSummaryData>();
            }

            // The raw rows are summarised with the view's current averaging, grouping and margin
            // settings, and the output parameter becomes the WRM point list.
            analysisService.CreateSummaryData(
                averageType: AvgType,
                isGroupByAll: IsGroupByAll,
                isGroupByTemperature: IsGroupByTemperature,
                isGroupByShearRate: IsGroupByShearRate,
                tempMargin: TempMargin,
                shearMargin: ShearMargin,
                measurementProcessedData: currentlyHighlightedRows,
                out var wrmSummaryData
                );

            return wrmSummaryData;
        }

        private static string NormalizeAxisLabel(string axisLabel)
        {
            // Null becomes an empty string, so the other label helpers never see null.
            return (axisLabel ?? string.Empty).Trim();
        }

        private static string RemoveEmptyUnitSuffix(string axisLabel)
        {
            // Every " ()" is removed, not only a trailing one; "Viscosity ()" becomes "Viscosity".
            return NormalizeAxisLabel(axisLabel).Replace(" ()", string.Empty).Trim();
        }

        private static string BuildAxisDisplayLabel(Tuple<string, string, string, string, string> paramInfo, bool preserveEmptyUnitSuffix)
        {
            if (paramInfo == null)
            {
                return string.Empty;
            }

            // Example: Item2 "Shear Rate" with Item3 "1/s" gives "Shear Rate (1/s)".
            if (!string.IsNullOrEmpty(paramInfo.Item3))
            {
                return paramInfo.Item2 + " (" + paramInfo.Item3 + ")";
            }

            // With no unit, preserveEmptyUnitSuffix gives "Shear Rate ()" instead of "Shear Rate",
            // keeping the form that RemoveEmptyUnitSuffix strips.
            return preserveEmptyUnitSuffix ? paramInfo.Item2 + " (" + paramInfo.Item3 + ")" : paramInfo.Item2;
        }

        private static bool IsProcessedViscosityAxisLabel(string axisLabel)
        {
            var normalizedAxisLabel = NormalizeAxisLabel(axisLabel);
            if (string.IsNullOrWhiteSpace(normalizedAxisLabel))
            {
                return false;
            }

            var labelWithoutEmptyUnitSuffix = RemoveEmptyUnitSuffix(normalizedAxisLabel);
            // Case-insensitive: "Processed Viscosity (mPa-S)", "processed viscosity" and
            // "Processed Viscosity ()" all match, but the name with any other unit does not.
            return string.Equals(normalizedAxisLabel, "Processed Viscosity (mPa-S)", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(labelWithoutEmptyUnitSuffix, "Processed Viscosity", StringComparison.OrdinalIgnoreCase);
        }
    }
}
