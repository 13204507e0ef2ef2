/*
 * Builds one chart series for the analysis graph from a group of measurement summary rows.
 * CreateDataSeries keeps only the rows whose RowId belongs to the group and resolves the axis
 * labels to property names. A Sample Name X axis produces labelled bars averaged per sample
 * identity; any other axis pair produces X/Y points with optional error bars. Any failure sets
 * AnalysisGraph.StatusMessage and returns an empty DataSeries instead of throwing. As side
 * effects, the method writes XAxisData/YAxisData onto each plotted row and resets or refreshes the
 * activation energy fields on BasicViewModel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MelreTec.Common;
using MelreTec.Model;
using MelreTec.Events;
using MelreTec.Services;
using GongSolutions.Wpf.DragDrop;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using MelreTec.Event;
using Caliburn.Micro;
using Extensions = MelreTec.Common.Extensions;
#pragma warning disable IDE1006

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase, IHandle<FilterRequestEvent>,
         IHandle<ReprocessRequestEvent>, IHandle<AnalysisParameterEvent>,
        IHandle<CreateNewSeriesEvent>,
        IHandle<PlotConfigurationEvent>,
        IHandle<GraphSelectedGroup>,
        IDragSource,
        IDropTarget,
        IHandle<ReprocessSingleRequestEvent>,
        IHandle<LoadDatabaseEvent>,
        IHandle<LoadCustomDataEvent>
    {
        #region helper methods
        /// <summary>
        /// On the numeric path, xPoints and yPoints receive the plotted values in row order,
        /// index-aligned with the returned points. On the Sample Name path they come back empty. A
        /// null group gives empty lists and an empty series.
        /// </summary>
        private DataSeries CreateDataSeries(string xType, string yType, MeasurementSummaryGroupData group, List<MeasurementSummaryData> data, out List<double> xPoints, out List<double> yPoints)
        {
            if (group != null)
            {
                xPoints = new List<double>();
                yPoints = new List<double>();
                // Filled in the same order as the rows that produce xPoints, so index i of this
                // list is the error for point i.
                List<double> plottedErrorValues = new List<double>();
                bool hasErrorBar = false;

                // Sample Name is categorical: runs are averaged per sample identity and
                // plotted as labelled bars.
                if (xType != null && yType != null && xType == "Sample Name")
                {
                    string sampleNameYProperty;
                    // The processed viscosity label maps straight to its property and skips
                    // PlottedAxis resolution and normalisation.
                    if (IsProcessedViscosityAxisLabel(yType))
                    {
                        sampleNameYProperty = ProcessedViscosityProperty;
                    }
                    else
                    {
                        // Every other Y label is first mapped for WRM or non-WRM data, then
                        // normalised before the property lookup. A lookup failure reports its own
                        // message.
                        var sampleNameYLabel = NormalizeAxisLabel(PlottedAxis.Resolve(yType, group.IsWrmData));
                        if (!TryResolveAxisProperty(sampleNameYLabel, out sampleNameYProperty, out var sampleNameYErr))
                        {
                            AnalysisGraph.StatusMessage = sampleNameYErr;
                            return new DataSeries();
                        }
                    }
                    // A null accessor means the resolved name is not a readable property of
                    // MeasurementSummaryData.
                    var sampleNameYAccessor = PropertyAccessorCache.GetAccessor(typeof(MeasurementSummaryData), sampleNameYProperty);
                    if (sampleNameYAccessor == null)
                    {
                        AnalysisGraph.StatusMessage = "Invalid Y-axis parameter: " + AxisDisplayNames.ToDisplayName(yType);
                        return new DataSeries();
                    }

                    var sampleNameRowIds = group.RowIdSet();
                    // Restricts the rows to this group and drops those without a sample name. If
                    // no row has a name, a dedicated message is shown.
                    var named = data.Where(d => d.RowId != null && sampleNameRowIds.Contains(d.RowId))
                        .Where(d => !string.IsNullOrEmpty(d.SampleName))
                        .ToList();
                    if (named.Count == 0)
                    {
                        AnalysisGraph.StatusMessage = NoSampleNamesMessage;
                        return new DataSeries();
                    }
                    // When Y is processed viscosity, only reprocessed rows count. For any other
                    // property, every named row is eligible.
                    var eligible = named
                        .Where(d => sampleNameYProperty != ProcessedViscosityProperty || d.IsReprocessed)
                        .ToList();
                    if (eligible.Count == 0)
                    {
                        AnalysisGraph.StatusMessage = NoProcessedViscosityMessage;
                        return new DataSeries();
                    }

                    // A bar is identified by sample name plus job ID plus RunID. The same name
                    // measured in two runs therefore becomes two bars, not one.
                    var byIdentity = eligible.GroupBy(d => new { d.SampleName, d.ID, d.RunID });
                    // Names that occur in more than one identity get a qualified label. For
                    // example, "S1" in runs 1 and 2 of job 7 becomes "S1 (Run 1, Job 7)" and "S1
                    // (Run 2, Job 7)".
                    var duplicateNames = new HashSet<string>(
                        byIdentity.GroupBy(g => g.Key.SampleName).Where(g => g.Count() > 1).Select(g => g.Key),
                        StringComparer.OrdinalIgnoreCase);
                    var sampleNameSeries = byIdentity
                        .Select(g =>
                        {
                            // Null values and values that fail conversion with a format or cast
                            // error are dropped. If none remain, the average is 0, so the bar
                            // still appears at zero height.
                            var values = g.Select(s => sampleNameYAccessor(s))
                                .Where(v => v != null)
                                .Select(v => { try { return (double?)Convert.ToDouble(v); } catch (FormatException) { return (double?)null; } catch (InvalidCastException) { return (double?)null; } })
                                .Where(v => v.HasValue)
                                .Select(v => v.Value)
                                .ToList();
                            return new
                            {
                                g.Key.SampleName,
                                JobID = g.Key.ID,
                                g.Key.RunID,
                                Encountered = g.Min(s => s.Index),
                                AverageYValue = values.Any() ? values.Average() : 0,
                                Label = duplicateNames.Contains(g.Key.SampleName)
                                    ? $"{g.Key.SampleName} (Run {g.Key.RunID}, Job {g.Key.ID})"
                                    : g.Key.SampleName,
                            };
                        })
                        .OrderBy(x => x.RunID)
                        .ThenBy(x => x.JobID)
                        .ThenBy(x => x.Encountered)
                        .ThenBy(x => x.SampleName, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Bar points carry only the label and the averaged Y value. No X value is set.
                    var sampleNamePoints = new System.Collections.ObjectModel.Collection<PlotPoint>();
                    foreach (var row in sampleNameSeries)
                    {
                        sampleNamePoints.Add(new PlotPoint
                        {
                            SampleName = row.Label,
                            YValue = row.AverageYValue,
                        });
                    }

                    // Rendered as bars only: line, error bar and regression line are all switched
                    // off.
                    var sampleNameDataSeries = new DataSeries
                    {
                        SeriesName = group.GroupName,
                        OwnerSeriesId = group.SeriesId,
                        Values = sampleNamePoints,
                        Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(group.Color.A, group.Color.R, group.Color.G, group.Color.B)),
                        LineType = group.GetLineType(),
                        IsEnabled = true,
                        MarkerModel = group.MarkerModel,
                        MarkerSize = group.MarkerSize,
                        LineThickness = group.LineThickness,
                        DashStyle = group.DashStyle,
                        IsLine = false,
                        ShowErrorbar = false,
                        ShowRegressionLine = false,
                        IsBar = true,
                    };

                    return sampleNameDataSeries;
                }

                if (xType != null && yType != null)
                {
                    // Resolve each combo label to the semantic axis the run actually produces:
                    // WRM runs have their own X/Y axes, so the generic labels map differently.
                    xType = PlottedAxis.Resolve(xType, group.IsWrmData);
                    // From here on, xType and yType hold the resolved labels. That matters for the
                    // Param messages, the Inverse Kelvin check and the IsLine test further down.
                    yType = PlottedAxis.Resolve(yType, group.IsWrmData);

                    var xAxisLabel = NormalizeAxisLabel(xType);
                    var yAxisLabel = NormalizeAxisLabel(yType);
                    // "Run #" is matched after normalisation and ignoring case. It reads RunID
                    // directly rather than going through the property lookup.
                    var isRunIndexX = string.Equals(xAxisLabel, "Run #", StringComparison.OrdinalIgnoreCase);
                    string yProperty;
                    string xProperty;
                    if (isRunIndexX)
                    {
                        xProperty = "RunID";
                    }
                    else if (!TryResolveAxisProperty(xAxisLabel, out xProperty, out var xAxisError))
                    {
                        AnalysisGraph.StatusMessage = xAxisError;
                        return new DataSeries();
                    }
                    if (!TryResolveAxisProperty(yAxisLabel, out yProperty, out var yAxisError))
                    {
                        AnalysisGraph.StatusMessage = yAxisError;
                        return new DataSeries();
                    }
                    // Clears any earlier status, so every message set below comes from this call.
                    AnalysisGraph.StatusMessage = "";
                    var groupRowIds = group.RowIdSet();
                    data = data.Where(d => d.RowId != null && groupRowIds.Contains(d.RowId)).ToList();
                    // The Param handling checks only Param1 on the Y side but Param1 to Param4 on
                    // the X side. Rows missing a needed parameter are removed before plotting.
                    if (yProperty == "Param1"  || xProperty == "Param1" || xProperty == "Param2" || xProperty == "Param3" || xProperty == "Param4" )
                    {
                        // Defaults to runs lacking Param1. When X is Param2, Param3 or Param4,
                        // that parameter's missing runs replace the list.
                        var NoParamRunID = data.Where(d => !d.Param1.HasValue).Select(x => x.RunID).Distinct();
                        // The label used in messages: the Y label when Y is Param1, otherwise the
                        // X label.
                        string temp = yProperty == "Param1" ? yType : xType;
                        if (xProperty == "Param2")
                        {
                            NoParamRunID = data.Where(d => !d.Param2.HasValue).Select(x => x.RunID).Distinct();
                        }
                        if (xProperty == "Param3")
                        {
                            NoParamRunID = data.Where(d => !d.Param3.HasValue).Select(x => x.RunID).Distinct();
                        }
                        if (xProperty == "Param4")
                        {
                            NoParamRunID = data.Where(d => !d.Param4.HasValue).Select(x => x.RunID).Distinct();
                        }

                        StringBuilder infoBuilder = new StringBuilder();
                        foreach (var run in NoParamRunID)
                        {
                            // One line per run with a missing value, for example "Run 3 : No
                            // <label>".
                            infoBuilder.AppendFormat("Run {0} : No {1}\n", run, temp);
                        }
                        string infoMsg = infoBuilder.ToString();
                        int oldDataCount = data.Count;
                        // With Y as Param1 and X as Param2, both filters apply, so a row must have
                        // both parameters to survive.
                        if (xProperty == "Param1" || yProperty == "Param1")
                        {
                            data = data.Where(d => d.Param1.HasValue).ToList();
                        }
                        if (xProperty == "Param2")
                        {
                            data = data.Where(d => d.Param2.HasValue).ToList();
                        }
                        if (xProperty == "Param3")
                        {
                            data = data.Where(d => d.Param3.HasValue).ToList();
                        }
                        if (xProperty == "Param4")
                        {
                            data = data.Where(d => d.Param4.HasValue).ToList();
                        }
                        // Removing every row is an error. Removing only some still plots the rest
                        // and shows the per-run list as information.
                        if (data.Count == 0)
                        {
                            AnalysisGraph.StatusMessage = $"No {temp} for any Runs.";
                            return new DataSeries();
                        }
                        if (data.Count < oldDataCount)
                        {
                            AnalysisGraph.StatusMessage = infoMsg;
                        }

                    }

                    if (isRunIndexX)
                    {
                        // Run # needs exactly one point per job and run.
                        var forkedRun = data.GroupBy(d => (d.ID, d.RunID)).FirstOrDefault(run => run.Count() > 1);
                        if (forkedRun != null)
                        {
                            AnalysisGraph.StatusMessage = RunNotFullyAveragedMessage;
                            return new DataSeries();
                        }
                    }

                    var newdata = new List<MeasurementSummaryData>();


                    // Only rows where both X and Y read as numbers are kept. newdata stays
                    // index-aligned with xPoints and yPoints, which the error values rely on.
                    foreach (var summary in data)
                    {
                        if (TryGetNumericPropertyValue(summary, xProperty, out double xvalue)
                            && TryGetNumericPropertyValue(summary, yProperty, out double yvalue))
                        {
                            newdata.Add(summary);
                            xPoints.Add(xvalue);
                            yPoints.Add(yvalue);
                            // Writes the plotted values back onto the summary objects passed in,
                            // so other code can read them from the shared rows.
                            summary.XAxisData = xvalue;
                            summary.YAxisData = yvalue;
                        }

                    }

                    // The empty-result message names processed viscosity specially, because
                    // unprocessed runs simply lack that value.
                    if (xPoints.Count == 0 || yPoints.Count == 0)
                    {
                        AnalysisGraph.StatusMessage = xProperty == ProcessedViscosityProperty || yProperty == ProcessedViscosityProperty
                            ? NoProcessedViscosityMessage
                            : $"No numeric points available for {AxisDisplayNames.ToDisplayName(xAxisLabel)} vs {AxisDisplayNames.ToDisplayName(yAxisLabel)}.";
                        return new DataSeries();
                    }
                    // Reset on every call, so the activation energy panel shows only while the X
                    // axis is an inverse Kelvin axis.
                    BasicViewModel.ShowActivationEnergy = false;
                    if (xType.Contains("Inverse Kelvin"))
                    {
                        BasicViewModel.ShowActivationEnergy = true;
                        // A linear fit of Y against inverse temperature. The energy is the negated
                        // gas constant times the slope, so a slope of -2000 gives 2000 times the
                        // constant. Both it and R² are rounded to four significant digits.
                        CommonServiceLocator.ServiceLocator.Current.GetInstance<IAnalysisService>().LinearFitForActivationEnergy(xPoints, yPoints, out var slope, out var intercept, out var rSquared);
                        BasicViewModel.ActivationEnergy = -Extensions.RoundToSignificantDigits(UNIV_GAS_CONSTANT * slope, 4);
                        BasicViewModel.RSquared = Extensions.RoundToSignificantDigits(rSquared, 4);
                    }

                    // Error values are computed whenever the Y type supports them and the group
                    // picks an error bar type. They are only shown when averaging is TimeWindow.
                    bool supportsErrorBar = PlotConfigurationViewModel.DATATYPES_WITH_ERROR_BAR.Contains(yAxisLabel);
                    hasErrorBar = supportsErrorBar && AvgType == AverageType.TimeWindow;
                    if (supportsErrorBar && group.ErrorBarType != ErrorBarType.None)
                    {
                        if (TryResolveAxisErrorProperty(yAxisLabel, group.ErrorBarType, out var yErrorProperty, out var errorAxisError))
                        {
                            // Each error is scaled into the units of the plotted Y property. Rows
                            // without a numeric error get NaN, which becomes 0 below.
                            plottedErrorValues = newdata.Select(
                                s => TryGetNumericPropertyValue(s, yErrorProperty, out double resolvedError)
                                    ? ScaleErrorToPlottedValue(s, yProperty, resolvedError)
                                    : double.NaN).ToList();
                        }
                        else if (!string.IsNullOrWhiteSpace(errorAxisError))
                        {
                            // A failed error lookup that has a message reports it, but the points
                            // are still plotted without error values.
                            AnalysisGraph.StatusMessage = errorAxisError;
                        }
                    }
                }
                // If xType or yType was null, xPoints is empty here, giving a styled series with
                // no points.
                var newPoints = new System.Collections.ObjectModel.Collection<PlotPoint>();
                int pointCount = 0;
                foreach (var t1 in xPoints)
                {
                    // STDV errors are used as they are. Any other non-None type is halved, so a
                    // resolved value of 4 plots as ±2. Missing, NaN or hidden errors become 0.
                    newPoints.Add(new PlotPoint
                    {
                        XValue = t1,
                        YValue = yPoints[pointCount],
                        ErrorValue = hasErrorBar && plottedErrorValues.Count > pointCount && !double.IsNaN(plottedErrorValues[pointCount])
                            ? (group.ErrorBarType == ErrorBarType.STDV
                                ? plottedErrorValues[pointCount]
                                : plottedErrorValues[pointCount] / 2.0)
                            : 0
                    });
                    pointCount++;
                }


                // Points are joined by a line only when the group asks for it and X is not a
                // segment number or Run #. Those two axes are discrete positions.
                var dataseries = new DataSeries
                {
                    SeriesName = group.GroupName,
                    OwnerSeriesId = group.SeriesId,
                    Values = newPoints,
                    Color = new SolidColorBrush(Color.FromArgb(group.Color.A, group.Color.R, group.Color.G, group.Color.B)),
                    LineType = group.GetLineType(),
                    IsEnabled = true,
                    MarkerModel = group.MarkerModel,
                    MarkerSize = group.MarkerSize,
                    LineThickness = group.LineThickness,
                    DashStyle = group.DashStyle,
                    IsLine = xType?.Contains("Segment #") != true && xType != "Run #" && group.IsLine,
                    ShowErrorbar = hasErrorBar,

                    ShowRegressionLine = false,
                };

                return dataseries;
            }
            // A null group yields empty point lists and an unstyled empty series, without touching
            // the status message.
            xPoints = new List<double>();
            yPoints = new List<double>();
            return new DataSeries();
        }
        #endregion
    }
}
