/*
 * Builds the intrinsic viscosity chart from the measurement groups held by
 * PlotConfigurationViewModel, choosing for each group a single-point series or Huggins and Kraemer
 * series. The choice depends on how many zero and distinct non-zero concentrations its rows carry,
 * and groups that cannot be plotted add a note to the graph's status message. Helpers copy
 * concentrations from parameter rows into group references, redraw the basic graph after an axis
 * picker change, sample a fitted model into a line, turn a series into summary rows and replace
 * saved axis choices that are no longer offered. ReconcileSeriesReferences re-attaches group
 * references to SummaryDataGridViewModel's live rows by RowId, shared segments or run keys. It
 * then removes duplicate references, stale per-row columns and emptied groups.
 */
using Caliburn.Micro;
using DevExpress.Mvvm.Native;
using DevExpress.Xpf.Charts;
using GongSolutions.Wpf.DragDrop;
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using MelreTec.Event;
using System.Windows.Media.Effects;
using Color = System.Windows.Media.Color;
using CommonServiceLocator;

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase,
        IHandle<FilterRequestEvent>, IHandle<ReprocessRequestEvent>, IHandle<AnalysisParameterEvent>,
        IHandle<CreateNewSeriesEvent>, IHandle<PlotConfigurationEvent>, IHandle<GraphSelectedGroup>, IDragSource, IDropTarget, IHandle<ReprocessSingleRequestEvent>,
        IHandle<LoadDatabaseEvent>, IHandle<LoadCustomDataEvent>


    {
        /// <summary>
        /// Rebuilds the intrinsic viscosity graph for the groups the message selects. Each group is
        /// run through its base group's saved concentration parameters before its series are
        /// created, and the graph's series collection is replaced only at the end.
        /// </summary>
        public void ConstructGraphIV(PlotConfigurationEvent message)
        {
            // With no groups at all, the intrinsic outputs and media viscosity are reset and the
            // graph is emptied and notified, so no series from an earlier plot stays on screen.
            if (PlotConfigurationViewModel.MeasurementSummaryGroupData.Count == 0)
            {
                IntrinsicAnalysisWorkflowViewModel.ResetIntrinsicOutputData();   
                IntrinsicAnalysisWorkflowViewModel.MediaViscosity = 0;

                AnalysisGraph.DataSeries = new ObservableCollection<DataSeries>();
                AnalysisGraph.NotifyDataSeries();

                return;
            }

            // Saved scales are applied before any series is built, so the new series are drawn
            // against them.
            AnalysisGraph.ApplySavedAxisScales(AnalysisType.IntrinsicViscosity);

            ObservableCollection<DataSeries> dataSeriesCollection = new ObservableCollection<DataSeries>();
            string YAxisLabel = "Reduced & Inherent Viscosity (mL/g)";
            bool IsSolomon = false;
            // The groups plotted come from PlotConfigurationViewModel; the message's own group
            // list only decides whether anything is drawn. When it is null or empty, the graph
            // keeps its current series.
            if (message.MeasurementSummaryGroupData != null && message.MeasurementSummaryGroupData.Any())
            {
                // This IV-only list is used as it stands only by the final else branch, which
                // keeps just its last group.
                List<MeasurementSummaryGroupData> groupsToPlot = PlotConfigurationViewModel.MeasurementSummaryGroupData.Where(g => g.AnalysisType == AnalysisType.IntrinsicViscosity).ToList();

                if (message.PlotAllCharts)
                {
                    groupsToPlot = PlotConfigurationViewModel.DrawnSeries(AnalysisType.IntrinsicViscosity);
                }
                else if (message.PlotSelectedGroup)
                {
                    groupsToPlot = new List<MeasurementSummaryGroupData> { PlotConfigurationViewModel.SelectedGroup };
                }
                else
                {
                    groupsToPlot = new List<MeasurementSummaryGroupData>() { groupsToPlot.LastOrDefault() };
                }

                // Drops nulls from a null SelectedGroup or from LastOrDefault on an empty list, so
                // the loop never sees a null group.
                groupsToPlot.RemoveAll(g => g == null);
                AnalysisGraph.StatusMessage = "";
                List<AnalysisParameters> lastAppliedParameters = null;
                // Inside this lambda, return skips only the current group; the remaining groups
                // are still processed.
                groupsToPlot?.ToList().ForEach(group =>
                 {
                     // Concentration parameters live on the base group of the series family, so a
                     // derived series reads them from its parent.
                     MeasurementSummaryGroupData baseGroup = SeriesFamily.ParentOf(
                         PlotConfigurationViewModel.MeasurementSummaryGroupData, group);
                     if (baseGroup == null)
                     {
                         AnalysisGraph.StatusMessage += $"Unable to resolve base series for {group.GroupName}. ";
                         return;
                     }

                     var savedAxisParameters = baseGroup.AnalysisParameters;
                     // Fewer than two parameter rows cannot give a concentration series, so the
                     // group is skipped with a prompt.
                     if (savedAxisParameters == null || savedAxisParameters.Count < 2)
                     {
                         AnalysisGraph.StatusMessage += $"Enter concentrations for {group.GroupName}. ";
                         return;
                     }

                     // IsReady lists the rows still lacking a concentration. The trailing period
                     // is trimmed because the message adds its own punctuation.
                     if (!IvConcentrationTable.IsReady(group, baseGroup, out var missingConcentrationIds))
                     {
                         AnalysisGraph.StatusMessage +=
                             $"Enter concentrations for {group.GroupName}: {missingConcentrationIds.TrimEnd('.')}. ";
                         return;
                     }

                     // SkipPlot is set because this event is only used to push the saved
                     // parameters into the grid and the intrinsic model before the series are
                     // built here.
                     AnalysisParameterEvent analysisParameterCalculateEvent = new AnalysisParameterEvent
                     {
                         AnalysisParameters = savedAxisParameters,
                         SkipPlot = true,
                     };
                     // Order matters: the summary grid and the intrinsic model take the parameters
                     // first, then the groups. Only after that are concentrations copied into the
                     // references, so series creation below sees the values just applied.
                     SummaryDataGridViewModel.Handle(analysisParameterCalculateEvent);
                     IntrinsicAnalysisWorkflowViewModel.Handle(analysisParameterCalculateEvent);
                     ApplyAnalysisParametersToGroups(savedAxisParameters);
                     lastAppliedParameters = savedAxisParameters;
                     // This overload reads _previousParams rather than savedAxisParameters.
                     UpdateGroupReferenceWithParameterInfo(group);
                     // The series built here is only tested for a non-null SeriesName and then
                     // discarded. A null name skips the group without any status note.
                     if (IntrinsicAnalysisWorkflowViewModel.CreateViscosityConcentrationDataSeries(group, message.MeasurementSummaryData).SeriesName != null)
                     {
                         // Media viscosity is computed only when not yet positive. A value that is
                         // still not positive afterwards sends the group to the status note in the
                         // else branch.
                         if (group.MediaViscosity <= 0)
                         {
                             CalculateMediaViscosity(group, message.MeasurementSummaryData);
                         }
                         if (group.MediaViscosity > 0)
                         {
                             {
                                 // The row ids are unfiltered, so the concentration checks below
                                 // see every row of the group, not just the visible ones.
                                 var groupRowIds = group.RowIdSet(); // these are unfiltered.
                                 var groupData = message.MeasurementSummaryData.Where(d => groupRowIds.Contains(d.RowId)).ToList();
                                 // Values within ConcentrationTolerance of zero count as a zero
                                 // concentration, so small rounding errors still qualify as the
                                 // solvent point.
                                 bool hasZeroConcentration = groupData.Any(p => Math.Abs(p.Concentration_mg_mL) <= IvConcentrationTable.ConcentrationTolerance);
                                 int nonZeroConcentrationCount = IvConcentrationTable.CountDistinctNonZero(groupData.Select(p => p.Concentration_mg_mL));

                                 // Example: concentrations 0 and 2.5 give one distinct non-zero
                                 // value and a single-point plot. Concentrations 0, 1, 2 and 4
                                 // give three and take the Huggins and Kraemer branch.
                                 if (hasZeroConcentration && nonZeroConcentrationCount == 1)
                                 {
                                     DataSeries singlePointSeries = IntrinsicAnalysisWorkflowViewModel.CreateSinglePointViscosityConcentrationDataSeries(group, message.MeasurementSummaryData);
                                     if (singlePointSeries == null ||
                                         singlePointSeries.Values == null ||
                                         !singlePointSeries.Values.Any())
                                     {
                                         // An empty single-point series skips the group without a
                                         // status note.
                                         return;
                                     }

                                     // The other method series are replaced with empty ones, so a
                                     // group that switched to single-point keeps no stale Huggins,
                                     // Kraemer or Martin data.
                                     group.MarkerSize = 12;
                                     singlePointSeries.IsEnabled = true;
                                     dataSeriesCollection.Add(singlePointSeries);
                                     group.SolomonDataSeries = singlePointSeries;
                                     group.HugginsDataSeries = new DataSeries();
                                     group.KraemerDataSeries = new DataSeries();
                                     group.MartinDataSeries = new DataSeries();
                                     group.IsSolomonIV = true;
                                     // The label and flag are never reset by later groups. If any
                                     // plotted group is single-point, the whole chart uses the [η]
                                     // label and the single-point title.
                                     YAxisLabel = $"[η], mL/g";
                                     IsSolomon = true;
                                 }
                                 else if (hasZeroConcentration && nonZeroConcentrationCount >= 2)
                                 {
                                     group.MarkerSize = 10;
                                     var HugginsSeries = IntrinsicAnalysisWorkflowViewModel.CreateHugginsViscosityConcentrationDataSeries(group, message.MeasurementSummaryData);
                                     HugginsSeries.IsEnabled = true;

                                     dataSeriesCollection.Add(HugginsSeries);
                                     var KraemerSeries = IntrinsicAnalysisWorkflowViewModel.CreateKraemerViscosityConcentrationDataSeries(group, message.MeasurementSummaryData);
                                     KraemerSeries.IsEnabled = true;
                                     dataSeriesCollection.Add(KraemerSeries);

                                     // The Martin series is stored on the group but is neither
                                     // added to the plotted collection nor enabled.
                                     DataSeries MartinSeries = IntrinsicAnalysisWorkflowViewModel.CreateMartinViscosityConcentrationDataSeries(group, message.MeasurementSummaryData);
                                     MartinSeries.IsEnabled = false;

                                     group.HugginsDataSeries = HugginsSeries;
                                     group.KraemerDataSeries = KraemerSeries;
                                     group.MartinDataSeries = MartinSeries;
                                     group.SolomonDataSeries = new DataSeries();
                                     group.IsSolomonIV = false;
                                 }
                                 else
                                 {
                                     // Reached when there is no zero concentration, e.g. 1, 2 and
                                     // 4 mg/mL, or when there is only a zero point.
                                     AnalysisGraph.StatusMessage += $"{group.GroupName} needs a 0 concentration plus one other (single-point IV) or two or more others. ";
                                 }
                             }
                         }
                         else
                         {
                             AnalysisGraph.StatusMessage += $"Media Viscosity is 0 for {group.GroupName} \n";
                         }
                     }
                 });

                // Axis types are rebuilt once, from the parameters of the last group that got past
                // the checks above.
                if (lastAppliedParameters != null)
                {
                    RebuildAnalysisParameterAxisTypes(lastAppliedParameters);
                }

                AnalysisGraph.TickMarks = message.TickMarks;
                AnalysisGraph.XAxisLabel = $"Concentration (mg/mL)";
                AnalysisGraph.YAxisLabel = YAxisLabel;
                // The single-point method in the title is taken from SelectedGroup, not from the
                // group that was plotted.
                string ChartTitle = (IsSolomon) ? $"{PlotConfigurationViewModel.SelectedGroup?.SinglePointMethod.ToString()} Single-Point [η]" : "Huggins & Kraemer Plot for [η]";
                AnalysisGraph.SetDefaultChartTitle(ChartTitle);

                AnalysisGraph.DataSeries = dataSeriesCollection;
                AnalysisGraph.NotifyDataSeries();
            }
    }

    /// <summary>
    /// For each reference, takes the first entry in _previousParams whose FirstColumn ends with
    /// "Run {RunID} - Job {JobID}" and parses SecondColumn as its concentration. Example: a
    /// reference with RunID 3 and JobID 17 matches a FirstColumn ending "Run 3 - Job 17". Text that
    /// cannot be parsed sets 0, and a reference with no matching entry keeps its current
    /// concentration.
    /// </summary>
    public void UpdateGroupReferenceWithParameterInfo(MeasurementSummaryGroupData group)
        {
            foreach (var gr in group.Rows)
            {
                var conc = _previousParams.Where(p => p.FirstColumn.EndsWith($"Run {gr.RunID} - Job {gr.JobID}")).FirstOrDefault();
                if (conc != null)
                {
                    bool concParsed = Double.TryParse(conc.SecondColumn, out double concValue);
                    gr.Concentration = (concParsed) ? concValue : 0;
                }
            }
        }

        /// <summary>
        /// Same matching as the one-argument overload, against the given list; a null list falls
        /// back to _previousParams.
        /// </summary>
        public void UpdateGroupReferenceWithParameterInfo(MeasurementSummaryGroupData group, List<AnalysisParameters> parameters)
        {
            if (parameters == null)
            {
                UpdateGroupReferenceWithParameterInfo(group);
                return;
            }

            foreach (var gr in group.Rows)
            {
                var conc = parameters.Where(p => p.FirstColumn.EndsWith($"Run {gr.RunID} - Job {gr.JobID}")).FirstOrDefault();
                if (conc != null)
                {
                    bool concParsed = Double.TryParse(conc.SecondColumn, out double concValue);
                    gr.Concentration = (concParsed) ? concValue : 0;
                }
            }
        }

        /// <summary>
        /// An empty string leaves that axis of the selected group unchanged. The graph is then
        /// rebuilt for all charts from the current summary rows and groups, and nothing happens
        /// when no group is selected.
        /// </summary>
        public void ReloadBasicGraph(string xDataType, string yDataType)
        {
            MeasurementSummaryGroupData group = PlotConfigurationViewModel?.SelectedGroup;
            if (group == null)
            {
                return;
            }


            // Default picker change.
            if (xDataType != string.Empty)
            {
                group.XAxisDataType = xDataType;
            }
            if (yDataType != string.Empty)
            {
                group.YAxisDataType = yDataType;
            }

            PlotConfigurationEvent plotConfigurationEvent = new PlotConfigurationEvent()
            {
                MeasurementSummaryData = SummaryDataGridViewModel.MeasurementSummaryData,
                MeasurementSummaryGroupData = PlotConfigurationViewModel.MeasurementSummaryGroupData,
                TickMarks = PlotConfigurationViewModel.PlotConfigurationData.TickMarks,
                PlotAllCharts = true,
                PlotSelectedGroup = false
            };

            ConstructGraphBasic(plotConfigurationEvent);
        }

        /// <summary>
        /// Samples the model over the data's X span and returns null when there are fewer than two
        /// points, or when fitting is disabled or of the none type. The first and last points are
        /// taken as the minimum and maximum X, so plotPoints must already be sorted by X.
        /// </summary>
        private DataSeries CreateModelFitDataSeries(
            Collection<PlotPoint> plotPoints,
            ModelFittingData fittingData,
            string ownerSeriesId)
        {
            if (plotPoints == null || plotPoints.Count <= 1)
                return null;

            var fittedPlotPoints = new Collection<PlotPoint>();
            if (!fittingData.IsEnabled)
                return null;

            if (fittingData.IsNoneType)
                return null;

            double dataXMin = plotPoints[0].XValue;
            double dataXMax = plotPoints[plotPoints.Count - 1].XValue;

            // The span is narrowed to its overlap with the fit range, and Min and Max accept the
            // bounds in either order. Example: data from 0 to 10 with FitXMin 8 and FitXMax 2 is
            // sampled from 2 to 8.
            if (fittingData.UseXRange)
            {
                double rangeMin = Math.Min(fittingData.FitXMin, fittingData.FitXMax);
                double rangeMax = Math.Max(fittingData.FitXMin, fittingData.FitXMax);
                dataXMin = Math.Max(dataXMin, rangeMin);
                dataXMax = Math.Min(dataXMax, rangeMax);
            }

            // A converged fit is named by replacing "Model" with "Fit" in the function name.
            // Otherwise the name gets an initial-guess suffix when convergence is "N/A", or a
            // not-converged suffix for any other value.
            bool isConvergedFit = fittingData.ConvergenceString == "Converged";
            string curveName = isConvergedFit
                ? fittingData.ModelFunctionName.Replace("Model", "Fit")
                : fittingData.ModelFunctionName + (fittingData.ConvergenceString == "N/A" ? " – initial guess" : " – not converged");

            // The loop runs from 0 to 50 inclusive, giving 51 evenly spaced points that include
            // both ends. Example: from 2 to 8 the step is 0.12.
            for (int i = 0; i <= 50; i++)
            {
                double ratio = i / 50.0;
                double modelXValue = dataXMin + (dataXMax - dataXMin) * ratio;
                double modelYValue = fittingData.Extrapolate(modelXValue);
                fittedPlotPoints.Add(new PlotPoint
                {
                    XValue = modelXValue,
                    YValue = modelYValue
                });
            }

            // The curve is drawn as a plain 2-pixel line with no markers, and IsUnfittedModelCurve
            // marks curves that did not converge.
            return new DataSeries
            {
                SeriesName = curveName,
                OwnerSeriesId = ownerSeriesId,
                Values = fittedPlotPoints,
                Color = ThemeManager.Instance.ModelFitBrush,
                IsEnabled = true,
                LineType = DashStyles.Solid,
                MarkerModel = null,
                MarkerSize = 0,
                LineThickness = 2,
                DashStyle = DashStyles.Solid,
                IsLine = true,
                ShowErrorbar = false,
                ShowRegressionLine = false,
                IsUnfittedModelCurve = !isConvergedFit
            };
        }


        /// <summary>
        /// Creates one summary row per series point, each with RunID -1, shear rate -1 and a row id
        /// built from jobId and the point index. The point's Y goes into inverse concentration,
        /// viscosity and Y axis data, and its X into concentration and X axis data. The sample name
        /// is taken by index when present and not blank, otherwise "-".
        /// </summary>
        private List<MeasurementSummaryData> CreateAdditionalIVSummaryData(
            DataSeries dataSeries,
            string jobId,
            List<string> sampleName)
        {
            var values = dataSeries.Values.ToArray();
            int count = values.Length;

            var summaryDataList = new List<MeasurementSummaryData>();
            for (int i = 0; i < count; i++)
            {
                summaryDataList.Add(new MeasurementSummaryData
                {
                    ID = jobId,
                    RunID = -1,
                    RowId = MeasurementSummaryData.BuildRowId(
                        jobId, -1, 0, i),
                    SampleName = sampleName != null && i < sampleName.Count && !string.IsNullOrWhiteSpace(sampleName[i])
                        ? sampleName[i]
                        : "-",
                    ShearRate_1_S = -1,
                    InverseConcentration_mL_mg = values[i].YValue,
                    Viscosity_mPa_S = values[i].YValue,
                    YAxisData = values[i].YValue,
                    Concentration_mg_mL = values[i].XValue,
                    XAxisData = values[i].XValue
                });
            }

            return summaryDataList;

        }

        /// <summary>
        /// Replaces the group's saved X or Y axis type when it is no longer valid and a non-blank
        /// default exists. It returns true, with a message naming the axes now in use, only when at
        /// least one was replaced; a null group gives false.
        /// </summary>
        private bool EnsureValidAxisTypesForGroup(MeasurementSummaryGroupData selectedGroup, out string message)
        {
            message = null;
            if (selectedGroup == null)
            {
                return false;
            }

            // Options come from PlotConfigurationViewModel when it is set, then from this view
            // model, else an empty list.
            var xOptions = PlotConfigurationViewModel?.XAxisDataType ?? XAxisDataType ?? new List<string>();
            var yOptions = PlotConfigurationViewModel?.YAxisDataType ?? YAxisDataType ?? new List<string>();
            // ParameterInfo entry 1 supplies the default X axis and entry 2 the default Y axis.
            var defaultXAxis = GetDefaultAxisType(xOptions, 1);
            var defaultYAxis = GetDefaultAxisType(yOptions, 2);

            bool replacedX = false;
            bool replacedY = false;

            if (!IsAxisTypeValid(selectedGroup.XAxisDataType, xOptions, allowXOnlyAxes: true) &&
                !string.IsNullOrWhiteSpace(defaultXAxis))
            {
                selectedGroup.XAxisDataType = defaultXAxis;
                replacedX = true;
            }

            if (!IsAxisTypeValid(selectedGroup.YAxisDataType, yOptions, allowXOnlyAxes: false) &&
                !string.IsNullOrWhiteSpace(defaultYAxis))
            {
                selectedGroup.YAxisDataType = defaultYAxis;
                replacedY = true;
            }

            if (!replacedX && !replacedY)
            {
                return false;
            }

            message = $"Saved axis selection was unavailable. Using {AxisDisplayNames.ToDisplayName(selectedGroup.YAxisDataType)} vs {AxisDisplayNames.ToDisplayName(selectedGroup.XAxisDataType)}.";
            return true;
        }

        private static readonly Dictionary<string, string> ApparentPropertyOfTrueProperty =
            new Dictionary<string, string>
            {
                ["True_Viscosity_mPa_S"] = "Viscosity_mPa_S",
                ["TrueShearRate_1_S"] = "ShearRate_1_S",
            };

        /// <summary>
        /// Blank types are invalid. Explicitly supported types pass even when the options list is
        /// empty. Otherwise a type is valid when some option matches it case-insensitively, either
        /// after normalizing or after removing an empty unit suffix from both.
        /// </summary>
        private static bool IsAxisTypeValid(string axisType, IReadOnlyCollection<string> availableAxisTypes, bool allowXOnlyAxes)
        {
            if (string.IsNullOrWhiteSpace(axisType))
            {
                return false;
            }

            string normalizedAxis = NormalizeAxisLabel(axisType);
            if (IsExplicitlySupportedAxisType(normalizedAxis, allowXOnlyAxes))
            {
                return true;
            }

            if (availableAxisTypes == null || availableAxisTypes.Count == 0)
            {
                return false;
            }

            return availableAxisTypes.Any(option =>
                string.Equals(NormalizeAxisLabel(option), normalizedAxis, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(RemoveEmptyUnitSuffix(option), RemoveEmptyUnitSuffix(normalizedAxis), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// "Sample Name" and "Run #" are accepted only for the X axis. Processed viscosity is
        /// accepted on either axis, with its mPa-S unit or without units.
        /// </summary>
        private static bool IsExplicitlySupportedAxisType(string normalizedAxis, bool allowXOnlyAxes)
        {
            if (allowXOnlyAxes && (
                string.Equals(normalizedAxis, "Sample Name", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedAxis, "Run #", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            string withoutUnits = RemoveEmptyUnitSuffix(normalizedAxis);
            return string.Equals(normalizedAxis, "Processed Viscosity (mPa-S)", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(withoutUnits, "Processed Viscosity", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the label built from ParameterInfo at the given index when it passes validation,
        /// checked without the X-only names even for the X axis. Otherwise it returns the first
        /// non-blank option, or null when none exists.
        /// </summary>
        private string GetDefaultAxisType(IReadOnlyCollection<string> availableAxisTypes, int parameterInfoIndex)
        {
            var defaultAxis = ParameterInfo != null && ParameterInfo.Count > parameterInfoIndex
                ? BuildAxisDisplayLabel(ParameterInfo[parameterInfoIndex], preserveEmptyUnitSuffix: true)
                : null;
            if (IsAxisTypeValid(defaultAxis, availableAxisTypes, allowXOnlyAxes: false))
            {
                return defaultAxis;
            }

            return availableAxisTypes?.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option));
        }

        // Re-attaches every series reference to a live summary row and
        // returns the number of series left.
        public int ReconcileSeriesReferences()
        {
            // With no summary rows, every fallback lookup is empty, so every reference without a
            // live RowId becomes dormant.
            var rows = SummaryDataGridViewModel.MeasurementSummaryData ?? new List<MeasurementSummaryData>();
            var liveById = SummaryDataGridViewModel.SummaryRowsById;

            // Fallback matching keys, built on first use.
            Dictionary<SummaryRowKey, MeasurementSummaryData> byRunShearSeg = null;
            // The three fallback indexes are built lazily, so a pass where every RowId matches
            // never builds them.
            Dictionary<SummaryRowKey, MeasurementSummaryData> byRunShear = null;
            ILookup<(string ID, int RunID), MeasurementSummaryData> byRun = null;

            var groups = PlotConfigurationViewModel.MeasurementSummaryGroupData;
            // A snapshot is iterated because emptied groups are removed from the live collection
            // inside the loop.
            foreach (var group in groups.ToList())
            {
                foreach (var reference in group.Rows ?? Enumerable.Empty<GroupReference>())
                {
                    // An exact RowId match wins and skips every content-based fallback.
                    if (!string.IsNullOrEmpty(reference.RowId) &&
                        liveById.TryGetValue(reference.RowId, out var exact))
                    {
                        AdoptSummaryRow(reference, exact, group);
                        continue;
                    }

                    // No valid RowId: recover the row by content, in decreasing
                    // order of specificity, rather than dropping the series.
                    byRun ??= rows.ToLookup(r => (r.ID, r.RunID));
                    // Segment matching is tried first. The run, shear and viscosity keys are used
                    // only for references without segments, so a reference with segments that
                    // shares none with any row becomes dormant.
                    var match = FindRowBySharedSegments(byRun, reference);
                    if (match == null && (reference.Segments == null || reference.Segments.Count == 0))
                    {
                        // References without segments: first match on run, shear
                        // rate, viscosity and segment, then on run, shear rate and viscosity.
                        byRunShearSeg ??= rows.ToFirstByKey(MelreTec.Model.SummaryRowKey.RunShearViscositySegment);
                        byRunShear ??= rows.ToFirstByKey(MelreTec.Model.SummaryRowKey.RunShearViscosity);
                        byRunShearSeg.TryGetValue(SummaryRowKey.RunShearViscositySegment(reference), out match);
                        if (match == null)
                        {
                            byRunShear.TryGetValue(SummaryRowKey.RunShearViscosity(reference), out match);
                        }
                    }
                    if (match == null)
                    {
                        reference.IsDormant = true;   // re-attaches when matching data is loaded
                        continue;
                    }

                    // Move the series' per-row columns to the recovered RowId.
                    var refColumns = string.IsNullOrEmpty(reference.RowId)
                        ? null
                        : group.WRMData?.FirstOrDefault(w => w.RowId == reference.RowId);
                    // The per-row columns are looked up by the old RowId, so they must be moved
                    // before the reference's RowId is overwritten.
                    if (refColumns != null)
                    {
                        refColumns.RowId = match.RowId;
                    }
                    reference.RowId = match.RowId;
                    AdoptSummaryRow(reference, match, group);
                }

                // Distinct references pointing at the same row are one reference.
                var seen = new HashSet<string>();
                // Keeps the first reference for each RowId and removes later ones. Dormant
                // references and those without a RowId are never removed here. Example: three live
                // references to row "A" become one.
                group.Rows?.RemoveAll(reference => !reference.IsDormant &&
                    !string.IsNullOrEmpty(reference.RowId) &&
                    !seen.Add(reference.RowId));

                // Per-row columns without a surviving reference are stale.
                var keptIds = group.RowIdSet(null, includeDormant: true);
                // Dormant ids are included in keptIds, so columns of dormant references survive
                // until their data is loaded. Columns with a null RowId are always dropped.
                group.WRMData?.RemoveAll(w => w.RowId == null || !keptIds.Contains(w.RowId));

                // A series with no references left is removed.
                if (group.Rows == null || group.Rows.Count == 0)
                {
                    // Removing the group here is safe because the loop runs over a snapshot.
                    groups.Remove(group);
                }
            }

            // The count is taken after empty groups have been removed.
            return groups.Count;
        }

        /// <summary>
        /// Clears dormancy and copies the row's segment, sample, temperature and concentration into
        /// the reference. Segments are copied into a new list only when the row has them, otherwise
        /// the reference keeps its own. Shear rate and viscosity are copied only for groups that
        /// are not WRM data.
        /// </summary>
        private static void AdoptSummaryRow(GroupReference reference, MeasurementSummaryData row, MeasurementSummaryGroupData group)
        {
            reference.IsDormant = false;
            if (row.Segments != null)
            {
                reference.Segments = row.Segments.ToList();
            }
            reference.Segment = row.Segment;
            reference.SampleName = row.SampleName;
            reference.SensorTemp = row.SensorTemperature_C;
            reference.Concentration = row.Concentration_mg_mL;
            // WRM series keep their own shear rate and viscosity.
            if (group.IsWrmData)
            {
                return;
            }
            reference.ShearRate = row.ShearRate_1_S;
            reference.Viscosity = row.Viscosity_mPa_S;
        }

        /// <summary>
        /// Finds the row of the reference's job and run that shares the most
        /// segments with the reference.
        /// </summary>
        private static MeasurementSummaryData FindRowBySharedSegments(
            ILookup<(string ID, int RunID), MeasurementSummaryData> byRun,
            GroupReference reference)
        {
            // Without segments on the reference there is nothing to score, so the caller's
            // key-based fallback applies.
            if (reference.Segments == null || reference.Segments.Count == 0)
            {
                return null;
            }

            var segments = new HashSet<int>(reference.Segments);
            MeasurementSummaryData best = null;
            int bestScore = 0;
            // A job and run pair absent from the lookup yields an empty sequence, so the result is
            // null.
            foreach (var row in byRun[(reference.JobID, reference.RunID)])
            {
                if (row.Segments == null)
                {
                    continue;
                }

                // The score is the number of the row's segments that appear in the reference's
                // set. Example: a reference with {1, 2, 3} scores 2 for a row with {2, 3, 4}.
                var score = row.Segments.Count(segments.Contains);
                if (score == 0)
                {
                    continue;
                }

                // Prefer the largest overlap; among equals, the smallest shear rate.
                if (score > bestScore || (score == bestScore && row.ShearRate_1_S < best.ShearRate_1_S))
                {
                    // best is set before any tie can occur, because a tie needs bestScore above
                    // zero. Example: rows scoring 2 at shear rates 100 and 50 give the row at 50.
                    best = row;
                    bestScore = score;
                }
            }

            return best;
        }

    }
}
