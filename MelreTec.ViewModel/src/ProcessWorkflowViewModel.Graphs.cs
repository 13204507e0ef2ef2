/*
 * Routes event-aggregator messages for the process workflow screen. Filter and reprocess requests
 * open modal dialogs, while plot-configuration and group-selection messages rebuild the analysis
 * graph; database and custom-data loads clear charts and drawn lines. Graph building is dispatched
 * on AnalysisType to a basic, intrinsic-viscosity or injectability builder, and each builder reads
 * the group list held by PlotConfigurationViewModel, so that list must be set before a build.
 * After a rebuild, the matching analysis workflow refreshes its focused row. Database loads also
 * inspect SQLite ReportInfo tables to pick the averaging type, and a helper averages a group's
 * zero-concentration viscosities.
 */
using Caliburn.Micro;
using CommonServiceLocator;
using GongSolutions.Wpf.DragDrop;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase, IHandle<FilterRequestEvent>, IHandle<ReprocessRequestEvent>, IHandle<MelreTec.Event.AnalysisParameterEvent>, IHandle<CreateNewSeriesEvent>, IHandle<PlotConfigurationEvent>, IHandle<GraphSelectedGroup>, IDragSource, IDropTarget, IHandle<ReprocessSingleRequestEvent>, IHandle<LoadDatabaseEvent>, IHandle<LoadCustomDataEvent>
    {
        #region Assign Methods
        public void Handle(FilterRequestEvent message)
        {
            // The modal receives the shared FilterSettingsViewModel plus this view model, and the
            // WindowManager ShowDialog call blocks until the dialog closes.
            var filterModal = new FilterSettingsModalViewModel(FilterSettingsViewModel, this);
            var settingsManager = new WindowManager();
            settingsManager.ShowDialog(filterModal);
        }
        public void Handle(ReprocessRequestEvent message)
        {
            // The message's reprocessModalType is passed through so the modal can vary its content
            // for the requesting caller.
            var reprocessModal = new ReprocessSettingsModalViewModel(ReprocessSettingsViewModel, this, message.reprocessModalType);
            var settingsManager = new WindowManager();
            settingsManager.ShowDialog(reprocessModal);
        }
        public void Handle(ReprocessSingleRequestEvent message)
        {
            // A single-reprocess request is forwarded to the ReprocessSingleClicked command with
            // no parameter.
            ReprocessSingleClicked.Execute(null);
        }
        public void Handle(GraphSelectedGroup message)
        {
            // The chosen group is wrapped in a one-element collection for the synthetic
            // PlotConfigurationEvent built below.
            var selectedGroup = new ObservableCollection<MeasurementSummaryGroupData>();
            selectedGroup.Add(message.SelectedGroup);
            var plotConfigMessage = new PlotConfigurationEvent();
            plotConfigMessage.MeasurementSummaryData = SummaryDataGridViewModel.MeasurementSummaryData;
            plotConfigMessage.MeasurementSummaryGroupData = selectedGroup;
            plotConfigMessage.TickMarks = message.SelectedGroup.TickMark;
            plotConfigMessage.PlotAllCharts = false;
            // With PlotAllCharts false and PlotSelectedGroup true, the basic builder takes its
            // selected-group branch.
            plotConfigMessage.PlotSelectedGroup = true;

            // Unlike the PlotConfigurationEvent handler, this handler does not replace
            // PlotConfigurationViewModel's group list, so the builders work from the list already
            // stored there.
            ConstructGraph(plotConfigMessage);

            CompleteSelectedGroupRefresh();
        }

        public void Handle(PlotConfigurationEvent message)
        {
            // The group list must be stored before ConstructGraph runs, because ConstructGraph
            // reads it and clears all charts when it is empty.
            LoadNewSummaryGroupData(message);
            ConstructGraph(message);
            CompleteSelectedGroupRefresh();
        }
        /// <summary>
        /// Only the Injectability and IntrinsicViscosity workflows have a focused row to refresh;
        /// for Basic analysis this does nothing.
        /// </summary>
        private void CompleteSelectedGroupRefresh()
        {
            if (AnalysisType == AnalysisType.Injectability)
            {
                InjectabilityAnalysisWorkflowViewModel.CompleteFocusedRowRefresh();

                return;
            }
            else if (AnalysisType == AnalysisType.IntrinsicViscosity)
            {
                IntrinsicAnalysisWorkflowViewModel.CompleteFocusedRowRefresh();
            }
        }
        public void Handle(LoadDatabaseEvent message)
        {
            // Prefer explicit machine type from UI when provided.
            var isMicroVisc = false;
            // The flag is reset at the start of every load so a previous MicroViscPro load does
            // not carry over.
            IsMicroViscProData = false;
            // An explicit machine type on the message wins, and the database files are then never
            // queried.
            if (message?.IsMicroViscPro != null)
            {
                isMicroVisc = message.IsMicroViscPro.Value;
                IsMicroViscProData = isMicroVisc;
            }
            else if (message?.FilePaths != null)
            {
                // The repository is resolved from the service locator only when databases have to
                // be inspected.
                var dataRepository = ServiceLocator.Current.GetInstance<IDataRepository>();

                // Check databases for MicroViscPro machine type
                foreach (var dbPath in message.FilePaths)
                {
                    // Verify ReportInfo table exists before querying
                    var tableCheck = dataRepository.DoSelect("SELECT name FROM sqlite_master WHERE type='table' AND name='ReportInfo'", dbPath);

                    // A database without a ReportInfo table, or one returning a null result, is
                    // skipped, and the loop moves on to the next path.
                    if (tableCheck != null && tableCheck.Rows.Count > 0)
                    {
                        // ReportInfo table exists, now check for MachineType column
                        var reportInfo = dataRepository.DoSelect("SELECT * FROM ReportInfo LIMIT 1", dbPath);

                        // Only the first ReportInfo row is read, and that row must carry a
                        // MachineType column.
                        if (reportInfo != null && reportInfo.Rows.Count > 0 && reportInfo.Columns.Contains("MachineType"))
                        {
                            var machineTypeValue = reportInfo.Rows[0]["MachineType"];
                            // DBNull becomes null, so the whitespace check below treats a missing
                            // value as not MicroViscPro.
                            var machineType = machineTypeValue == DBNull.Value ? null : machineTypeValue.ToString();

                            // The comparison ignores case, so "microviscpro" also matches.
                            if (!string.IsNullOrWhiteSpace(machineType) && string.Equals(machineType, "MicroViscPro", StringComparison.OrdinalIgnoreCase))
                            {
                                isMicroVisc = true;
                                IsMicroViscProData = true;
                                // With three paths where the second is MicroViscPro, the third
                                // database is never queried.
                                break; // Found a MicroViscPro database, no need to check others
                            }
                        }
                    }
                }
            }

            // Charts and drawn lines are cleared on every load, whichever branch set the type,
            // including when the message is null.
            ClearAllCharts();
            ClearDrawnLines();

            // MicroViscPro data averages by Mean; everything else, including a null message or no
            // matching database, uses Significance.
            AvgType = isMicroVisc ? AverageType.Mean : AverageType.Significance;
        }

        /// <summary>
        /// Custom data only clears graphics; AvgType and IsMicroViscProData keep their previous
        /// values.
        /// </summary>
        public void Handle(LoadCustomDataEvent message)
        {
            ClearAllCharts();
            ClearDrawnLines();
        }

        private void ClearDrawnLines()
        {
            // Null-conditional calls let this run before the graph or intrinsic view models exist.
            AnalysisGraph?.ClearDrawnLines();
            IntrinsicAnalysisWorkflowViewModel?.ViscosityVsConcentration?.ClearDrawnLines();
        }

        private void LoadNewSummaryGroupData(PlotConfigurationEvent message)
        {
            // This replaces the shared group list that every graph builder reads.
            PlotConfigurationViewModel.MeasurementSummaryGroupData = message.MeasurementSummaryGroupData;
        }

        private void ConstructGraph(PlotConfigurationEvent message)
        {
            // An empty group list clears all charts and no builder runs; an AnalysisType matching
            // none of the three branches draws nothing.
            if (PlotConfigurationViewModel.MeasurementSummaryGroupData.Count == 0)
            {
                ClearAllCharts();
                return;
            }

            if (AnalysisType == AnalysisType.Basic)
            {
                ConstructGraphBasic(message);
                return;
            }
            if (AnalysisType == AnalysisType.IntrinsicViscosity)
            {
                ConstructGraphIV(message);
                return;
            }
            if (AnalysisType == AnalysisType.Injectability)
            {
                ConstructGraphIF(message);
                return;
            }
        }

        /// <summary>
        /// Builds one series for singleSeries and appends it to the collection, and
        /// CreateDataSeries fills the xPoints and yPoints refs. WRM groups use their own WRMData
        /// and fall back to the grid data. Because summaryData is not a ref parameter, reassigning
        /// it leaves the caller's variable unchanged.
        /// </summary>
        private void GenerateSeriesData(
            List<MeasurementSummaryGroupData> groups,
            MeasurementSummaryGroupData singleSeries,
            List<MeasurementSummaryData> summaryData,
            ObservableCollection<DataSeries> dataSeriesCollection,
            ref List<double> xPoints,
            ref List<double> yPoints)
        {
            if (singleSeries == null)
                return;

            if (singleSeries.IsWrmData)
            {
                summaryData = singleSeries.WRMData ?? this.SummaryDataGridViewModel.MeasurementSummaryData;
            }

            var dataSeries = CreateDataSeries(
                singleSeries.XAxisDataType,
                singleSeries.YAxisDataType,
                singleSeries,
                summaryData,
                out xPoints,
                out yPoints);

            dataSeriesCollection.Add(dataSeries);
        }

        public void ConstructGraphBasic(PlotConfigurationEvent message)
        {
            var dataSeriesCollection = new ObservableCollection<DataSeries>();

            List<double> xPoints = new List<double>();
            List<double> yPoints = new List<double>();

            AnalysisGraph.StatusMessage = "";
            // Status is cleared and saved axis scales are reapplied before any series is built.
            AnalysisGraph.ApplySavedAxisScales(AnalysisType.Basic);

            AnalysisGraph.TickMarks = message.TickMarks;

            // The group list is copied, so the builder iterates a snapshot rather than the shared
            // collection.
            var measurementSummaryGroupData = PlotConfigurationViewModel.MeasurementSummaryGroupData.ToList();

            // The last group is the fallback series when neither all charts nor the selected group
            // is requested.
            var lastGroup = PlotConfigurationViewModel.MeasurementSummaryGroupData.LastOrDefault();

            var selectedGroup = PlotConfigurationViewModel.SelectedGroup;

            var summaryData = SummaryDataGridViewModel.MeasurementSummaryData;
            // Axis titles and data resolution depend on whether the selected group holds WRM data;
            // no selection counts as non-WRM.
            var isWrmData = selectedGroup?.IsWrmData ?? false;

            if (selectedGroup != null && EnsureValidAxisTypesForGroup(selectedGroup, out string statusMessage))
            {
                // When the validity check returns true, its message is shown on the graph's status
                // line.
                AnalysisGraph.StatusMessage = statusMessage;
            }

            if(selectedGroup?.XAxisDataType.Contains("Segment") ?? false)
            {
                // A Segment X axis forces the selected group's Y axis to viscosity. This changes
                // the group itself, not a copy.
                selectedGroup.YAxisDataType = "Viscosity (mPa-S)";
            }

            // The activation energy panel is hidden first, so switching away from an Inverse
            // Kelvin axis hides it again.
            this.BasicViewModel.ShowActivationEnergy = false;

            if (selectedGroup?.XAxisDataType.Contains("Inverse Kelvin") ?? false)
            {
                this.BasicViewModel.ShowActivationEnergy = true;
                // An Inverse Kelvin X axis shows the activation energy panel and also forces a
                // viscosity Y axis.
                selectedGroup.YAxisDataType = "Viscosity (mPa-S)";
            }

            var xAxisType = selectedGroup?.XAxisDataType;
            var yAxisType = selectedGroup?.YAxisDataType;

            // The title comes from the resolved axis. Inverse Kelvin titles get a leading "-", and
            // any Segment axis is simply titled "Segment #".
            var xAxisTitle = AxisDisplayNames.ToDisplayName(PlottedAxis.Resolve(xAxisType, isWrmData));
            if (xAxisType?.Contains("Inverse Kelvin") ?? false)
            {
                xAxisTitle = "-" + xAxisTitle;
            }
            if (xAxisType?.Contains("Segment") ?? false)
            {
                xAxisTitle = "Segment #";
            }


            var yAxisTitle = AxisDisplayNames.ToDisplayName(PlottedAxis.Resolve(yAxisType, isWrmData));
            AnalysisGraph.XAxisLabel = xAxisTitle;
            AnalysisGraph.YAxisLabel = yAxisTitle;

            DataSeries plotConfigDataSeries = null;

            // Plotting all charts needs grid data and at least one stored group. The drawn series
            // then replace the snapshot, and every series uses the selected group's axis types.
            if (summaryData != null && message.PlotAllCharts && measurementSummaryGroupData.Any())
            {
                measurementSummaryGroupData = PlotConfigurationViewModel.DrawnSeries(AnalysisType.Basic);

                measurementSummaryGroupData?.ForEach(group =>
                {
                    // Each group picks its own source: WRM groups use their WRMData or the grid,
                    // and other groups always use the grid data.
                    if (group.IsWrmData)
                    {
                        // Use the group's WRM data or preserve the previous summary data
                        summaryData = group.WRMData ?? this.SummaryDataGridViewModel.MeasurementSummaryData;
                    }
                    else
                    {
                        summaryData = this.SummaryDataGridViewModel.MeasurementSummaryData;
                    }

                    AnalysisGraph.XAxisLabel = xAxisTitle;
                    AnalysisGraph.YAxisLabel = yAxisTitle;

                    var dataSeries = CreateDataSeries(
                        xAxisType,
                        yAxisType,
                        group,
                        summaryData,
                        out xPoints,
                        out yPoints);

                    dataSeriesCollection.Add(dataSeries);

                    // Reference equality marks the selected group's series as the one whose points
                    // feed model fitting.
                    if (group == selectedGroup)
                    {
                        plotConfigDataSeries = dataSeries;
                    }
                });
            }
            else if (message.PlotSelectedGroup)
            {
                GenerateSeriesData(
                    measurementSummaryGroupData,
                    selectedGroup,
                    summaryData,
                    dataSeriesCollection,
                    ref xPoints,
                    ref yPoints);

                // In the selected-group branch the collection holds at most one series, so its
                // first entry (or null) is the fitting source.
                plotConfigDataSeries = dataSeriesCollection.FirstOrDefault();
            }
            else
            {
                // The last group is drawn, but plotConfigDataSeries stays null, so no model fit is
                // added.
                GenerateSeriesData(
                    measurementSummaryGroupData,
                    lastGroup,
                    summaryData,
                    dataSeriesCollection,
                    ref xPoints,
                    ref yPoints);
            }

            // Model fitting runs only when a series for the selected group was built.
            if (plotConfigDataSeries != null)
            {
                var modelFittingData = selectedGroup.ModelFittingData;

                this.BasicViewModel.SetModelFittingData(modelFittingData);

                if (plotConfigDataSeries.Values != null)
                {
                    // Points are sorted by X before fitting; X values 3, 1, 2 become 1, 2, 3, and
                    // XValues/YValues stay paired by index.
                    ObservableCollection<PlotPoint> plotPointsOrdered = new ObservableCollection<PlotPoint>(plotConfigDataSeries.Values.OrderBy(p => p.XValue));

                    this.BasicViewModel.YValues = plotPointsOrdered.Select(p => p.YValue).ToArray();
                    this.BasicViewModel.XValues = plotPointsOrdered.Select(p => p.XValue).ToArray();

                    // Without a user X range and with at least two points, the fit spans the first
                    // to last sorted X, for example 1 to 3.
                    if (!modelFittingData.UseXRange && plotPointsOrdered.Count > 1)
                    {
                        modelFittingData.FitXMin = plotPointsOrdered.First().XValue;
                        modelFittingData.FitXMax = plotPointsOrdered.Last().XValue;
                    }

                    // The fit line is appended after the data series; a null result adds nothing.
                    var modelFittingDataSeries = CreateModelFitDataSeries(plotPointsOrdered, modelFittingData, selectedGroup.SeriesId);

                    if (modelFittingDataSeries != null)
                    {
                        dataSeriesCollection.Add(modelFittingDataSeries);
                    }
                }
            }

            // The whole collection is replaced and then announced, so the chart redraws once.
            AnalysisGraph.DataSeries = dataSeriesCollection;
            AnalysisGraph.NotifyDataSeries();
        }

        public void ConstructGraphIF(PlotConfigurationEvent message)
        {
            // The status is cleared first. With no groups, series and axis labels are blanked and
            // the method stops.
            AnalysisGraph.StatusMessage = "";

            if (PlotConfigurationViewModel.MeasurementSummaryGroupData.Count == 0)
            {
                AnalysisGraph.DataSeries = new ObservableCollection<DataSeries>();
                AnalysisGraph.NotifyDataSeries();
                AnalysisGraph.YAxisLabel = "";
                AnalysisGraph.XAxisLabel = "";
                return;
            }

            AnalysisGraph.ApplySavedAxisScales(AnalysisType.Injectability);

            // Without a focused row the method returns after applying axis scales, leaving the
            // previous series in place.
            if (InjectabilityAnalysisWorkflowViewModel.FocusedRow == null)
            {
                return;
            }
            
            // Nothing is drawn unless the current injectability grid has rows.
            if (InjectabilityAnalysisWorkflowViewModel.CurrentSummaryDataGridViewModel.MeasurementSummaryData.Any())
            {
                // The default candidates are the stored groups filtered to Injectability analysis.
                List<MeasurementSummaryGroupData> measurementSummaryGroupDataSeries = PlotConfigurationViewModel.MeasurementSummaryGroupData.Where(g => g.AnalysisType == AnalysisType.Injectability).ToList();

                if (message.PlotAllCharts)
                {
                    // Plot-all replaces the candidates with the drawn series, and nulls are not
                    // removed on this path.
                    measurementSummaryGroupDataSeries = PlotConfigurationViewModel.DrawnSeries(AnalysisType.Injectability);
                }
                else
                {
                    if (message.PlotSelectedGroup)
                    {
                        measurementSummaryGroupDataSeries = new List<MeasurementSummaryGroupData>() { PlotConfigurationViewModel.SelectedGroup };
                    }
                    else
                    {
                        // The last Injectability group may be null when none exist; the RemoveAll
                        // below then leaves an empty list.
                        measurementSummaryGroupDataSeries = new List<MeasurementSummaryGroupData>() { measurementSummaryGroupDataSeries.LastOrDefault() };
                    }

                    measurementSummaryGroupDataSeries.RemoveAll(g => g == null);
                }

                // The message is mutated, and its summary data becomes the default point source
                // for every group below.
                message.MeasurementSummaryData = InjectabilityAnalysisWorkflowViewModel.CurrentSummaryDataGridViewModel.MeasurementSummaryData;

                message.MeasurementSummaryGroupData = new ObservableCollection<MeasurementSummaryGroupData> { InjectabilityAnalysisWorkflowViewModel.FocusedRow };

                // A fresh collection is assigned before series are added, so old series never mix
                // with new ones.
                AnalysisGraph.DataSeries = new ObservableCollection<DataSeries>();

                measurementSummaryGroupDataSeries.ForEach(group =>
                {
                    var plotSummaryData = message.MeasurementSummaryData;
                    if (group.IsWrmData)
                    {
                        // WRM groups plot their own WRMData and fall back to the grid data.
                        plotSummaryData = group.WRMData ?? message.MeasurementSummaryData;
                    }

                    // Points are generated once per group and shared by the focused-row
                    // preparation and all three series builders.
                    Collection<PlotPoint> plotPoints = InjectabilityAnalysisWorkflowViewModel.GeneratePlotPointsFromData(group, plotSummaryData);

                    InjectabilityAnalysisWorkflowViewModel.PrepareFocusedRowGraph(group, plotPoints);

                    // Ideal slope, measured points and plateau line are added in that order, and
                    // each is skipped when its builder returns null.
                    var idealSlopeDataSeries = InjectabilityAnalysisWorkflowViewModel.CreateIdealSlopeLineDataSeries(group, plotPoints);
                    if (idealSlopeDataSeries != null)
                    {
                        AnalysisGraph.DataSeries.Add(idealSlopeDataSeries); 
                    }

                    var graphPointsDataSeries = InjectabilityAnalysisWorkflowViewModel.CreateGraphPointsDataSeries(group, plotPoints);
                    if (graphPointsDataSeries != null)
                    {
                        AnalysisGraph.DataSeries.Add(graphPointsDataSeries);
                    }

                    var plateauLineDataSeries = InjectabilityAnalysisWorkflowViewModel.CreatePlateauLineDataSeries(group, plotPoints);
                    if (plateauLineDataSeries != null)
                    {
                        AnalysisGraph.DataSeries.Add(plateauLineDataSeries);
                    }
                });

                AnalysisGraph.StatusMessage = "";
                AnalysisGraph.TickMarks = message.TickMarks;
                AnalysisGraph.XAxisLabel = "Shear Rate (1/s)";
                // The Y label and chart title follow ShowViscosityOnYAxis, switching between
                // viscosity and shear stress.
                var targetName = InjectabilityAnalysisWorkflowViewModel.ShowViscosityOnYAxis ? "Viscosity (mPa·s)" : "Shear Stress (Pa)";
                AnalysisGraph.YAxisLabel = targetName;
                AnalysisGraph.SetDefaultChartTitle(InjectabilityAnalysisWorkflowViewModel.ShowViscosityOnYAxis ? "Viscosity vs Shear Rate" : "Shear Stress vs Shear Rate");
                AnalysisGraph.NotifyDataSeries();
            }
        }
        #endregion

        /// <summary>
        /// Averages the viscosity of a group's zero-concentration rows into its MediaViscosity.
        /// Reference groups keep rows whose job and run appear in the given summary data with
        /// Param1 set. Other groups keep rows with a _previousParams entry whose FirstColumn ends
        /// with "Run &lt;RunID&gt; - Job &lt;JobID&gt;" and whose SecondColumn is non-null; RunID 2
        /// and JobID 5 match "... Run 2 - Job 5". A null group is ignored.
        /// </summary>
        public void CalculateMediaViscosity(MeasurementSummaryGroupData group, List<MeasurementSummaryData> measurementSummaryData)
        {
            if (group == null) return;

            List<double> mediaViscosityValues = null;

            if (group.IsReference)
            {
                mediaViscosityValues = group.Rows
                    .Where(r => r.Concentration == 0 &&
                                measurementSummaryData.Any(d => d.ID == r.JobID && d.RunID == r.RunID && d.Param1.HasValue))
                    .Select(s => s.Viscosity)
                    .ToList();
            }
            else
            {
                mediaViscosityValues = group.Rows
                   .Where(m => _previousParams
                               .Any(pp => pp.FirstColumn.EndsWith("Run " + m.RunID.ToString() + " - Job " + m.JobID) && pp.SecondColumn != null)
                           && m.Concentration == 0)
                   .Select(s => s.Viscosity)
                   .ToList();
            }

            // Reference equality decides whether the result is also pushed into the intrinsic
            // settings.
            var isSelectedGroup = group == this.PlotConfigurationViewModel?.SelectedGroup;

            if (mediaViscosityValues != null && mediaViscosityValues.Count > 0)
            {
                // Viscosities 1.0 and 1.2 give a media viscosity of 1.1.
                group.MediaViscosity = mediaViscosityValues.Average();

                if (isSelectedGroup)
                {
                    IntrinsicAnalysisWorkflowViewModel.IntrinsicSettingsViewModel.IntrinsicSettings.SetMediaViscosity(mediaViscosityValues.Average());
                }
            }
            else
            {
                // With no qualifying rows, media viscosity becomes 0 rather than keeping an older
                // value.
                group.MediaViscosity = 0;

                if (isSelectedGroup)
                {
                    IntrinsicAnalysisWorkflowViewModel.IntrinsicSettingsViewModel.IntrinsicSettings.SetMediaViscosity(0);
                }
            }
        }
    }
}
