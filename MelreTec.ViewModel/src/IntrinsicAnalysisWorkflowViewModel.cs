/*
 * Runs the intrinsic-viscosity analysis for one focused measurement group. Focusing a group finds
 * its analysis parameters and averages its zero-concentration rows into a media viscosity. It then
 * loads that value and the group's molecular weight into the intrinsic settings panel and may ask
 * the process workflow to rebuild the IV chart. Messages about changed analysis parameters or plot
 * settings re-run the same path: media viscosity, then per-concentration statistics, then the
 * settings item list. The public Create...DataSeries builders turn a group and summary rows into
 * chart series, and as a side effect they write fitted intrinsic viscosities, constants and
 * hydrodynamic radii onto the group's results. Shared state is the focused row, a pending-refresh
 * flag and a flag that stops the method selector from re-plotting while it is synced from the row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Media;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Model;
using MelreTec.Services;
using System.Collections.ObjectModel;
using MelreTec.Events;
using DevExpress.Xpf.Charts;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Receives both handled message types because the constructor subscribes this instance to the
    /// event aggregator.
    /// </summary>
    public class IntrinsicAnalysisWorkflowViewModel : WorkflowViewModelBase, IHandle<AnalysisParameterEvent>, IHandle<IntrinsicPlotConfigurationEvent>
    {


        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalysisService _analysisService;
        /// <summary>
        /// Backing store for FocusedRow. Only SetFocusedRow assigns it, so media viscosity and the
        /// settings panel are always recomputed when it changes.
        /// </summary>
        private MeasurementSummaryGroupData _focusedRow;
        /// <summary>
        /// Set to true only around the selector sync in SetFocusedRow. Loading a row's stored
        /// method then raises the change notification without calling ApplySinglePointMethod, which
        /// would write the method back and re-plot.
        /// </summary>
        private bool _suppressSinglePointMethodChange;
        private SinglePointIVMethod _selectedSinglePointMethod;
        /// <summary>
        /// Concentrations closer than this absolute difference are treated as equal, and values
        /// within it of zero count as zero. Example: 1.00000 and 1.00005 differ by 5e-5 and merge,
        /// while 1.0 and 1.001 stay apart.
        /// </summary>
        private const double IntrinsicConcentrationTolerance = 1e-4;
        /// <summary>
        /// True from the moment a non-null row is focused until CompleteFocusedRowRefresh has run,
        /// so that method does its work at most once per focus change.
        /// </summary>
        private bool _focusedRowRefreshPending;

        /// <summary>
        /// Must be assigned before a row is focused or a message arrives. SetFocusedRow,
        /// SetReducedViscosity and the series builders dereference it directly; only
        /// ShowSinglePointSelector and CalculateMediaViscosity use the null-conditional operator.
        /// </summary>
        public ProcessWorkflowViewModel ProcessWorkflowViewModel { get; set; }
        public SummaryDataGridViewModel CurrentSummaryDataGridViewModel { get; set; }
        public IntrinsicSettingsViewModel IntrinsicSettingsViewModel { get; set; }
        public GraphViewModel ViscosityVsConcentration { get; set; }

        /// <summary>
        /// Value and label pairs in display order. The enum value is what SelectedSinglePointMethod
        /// receives from a selector bound to this list.
        /// </summary>
        public IReadOnlyList<KeyValuePair<SinglePointIVMethod, string>> SinglePointMethodOptions { get; }

        /// <summary>
        /// Changing this stores the method on the focused row and re-plots that group, except while
        /// SetFocusedRow is loading the row's own method.
        /// </summary>
        public SinglePointIVMethod SelectedSinglePointMethod
        {
            get => _selectedSinglePointMethod;
            set
            {
                // An unchanged value returns early, so neither a notification nor a re-plot
                // happens.
                if (_selectedSinglePointMethod == value)
                {
                    return;
                }

                _selectedSinglePointMethod = value;
                NotifyOfPropertyChange(nameof(SelectedSinglePointMethod));

                // The notification is raised before this check, so the UI shows the row's method
                // even when the apply step is suppressed.
                if (_suppressSinglePointMethodChange)
                {
                    return;
                }

                ApplySinglePointMethod(value);
            }
        }

        /// <summary>
        /// Reads the plot configuration's selected group, not FocusedRow. It is true only for a
        /// group that uses single-point IV, is part of an intrinsic series and is not the reference
        /// group.
        /// </summary>
        public bool ShowSinglePointSelector
        {
            get
            {
                MeasurementSummaryGroupData selectedGroup = ProcessWorkflowViewModel?.PlotConfigurationViewModel?.SelectedGroup;
                return selectedGroup != null && selectedGroup.IsSolomonIV && selectedGroup.IsIntrinsicSeries && !selectedGroup.IsReference;
            }
        }

        public ObservableCollection<MeasurementSummaryGroupData> MeasurementSummaryGroupData { get; set; }

        /// <summary>
        /// Copied into IsEnabled of the Huggins and single-point series.
        /// </summary>
        public bool IsHugginsPlotEnabled { get; set; }
        /// <summary>
        /// Copied into IsEnabled of the Kraemer and Martin series.
        /// </summary>
        public bool IsKaremerPlotEnabled { get; set; }
        /// <summary>
        /// Holds the last value from IntrinsicPlotConfigurationEvent. The calculations in this
        /// class read the group's own MediaViscosity instead.
        /// </summary>
        public double MediaViscosity { get; set; }

        /// <summary>
        /// The analysis service comes from the service locator, so one must be registered before
        /// construction. The settings' PlotEnableEvent is hooked here, so the settings object must
        /// already exist.
        /// </summary>
        public IntrinsicAnalysisWorkflowViewModel(IEventAggregator eventAggregator, SummaryDataGridViewModel summaryDataGridViewModel, IntrinsicSettingsViewModel intrinsicSettingsViewModel)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.Subscribe(this);
            _analysisService = ServiceLocator.Current.GetInstance<IAnalysisService>();
            CurrentSummaryDataGridViewModel = summaryDataGridViewModel;
            IntrinsicSettingsViewModel = intrinsicSettingsViewModel;
            IntrinsicSettingsViewModel.IntrinsicSettings.PlotEnableEvent += PlotEnabledEventHandler;
            ViscosityVsConcentration = new GraphViewModel();
            ViscosityVsConcentration.XAxisLabel = "Concentration (mg/mL)";
            ViscosityVsConcentration.YAxisLabel = "η (mPa s)";
            IsHugginsPlotEnabled = true;
            IsKaremerPlotEnabled = true;
            SinglePointMethodOptions = new List<KeyValuePair<SinglePointIVMethod, string>>
            {
                new KeyValuePair<SinglePointIVMethod, string>(SinglePointIVMethod.Billmeyer, "Billmeyer"),
                new KeyValuePair<SinglePointIVMethod, string>(SinglePointIVMethod.SolomonCiuta, "Solomon-Ciuta"),
                new KeyValuePair<SinglePointIVMethod, string>(SinglePointIVMethod.DebChatterjee, "Deb-Chatterjee")
            };
            // Assigns the backing field directly, so no notification and no ApplySinglePointMethod
            // call happen during construction.
            _selectedSinglePointMethod = SinglePointIVMethod.Billmeyer;
        }

        /// <summary>
        /// Turns both plot families back on and rebuilds the graph for the focused row, with the
        /// event's other flags left at their defaults. If FocusedRow is null, the group collection
        /// holds a single null entry.
        /// </summary>
        private void PlotEnabledEventHandler(object sender, EventArgs e)
        {
            IsHugginsPlotEnabled = true;
            IsKaremerPlotEnabled = true;
            PlotConfigurationEvent plotConfigurationEvent = new PlotConfigurationEvent
            {
                MeasurementSummaryData = CurrentSummaryDataGridViewModel.MeasurementSummaryData,
                MeasurementSummaryGroupData = new ObservableCollection<MeasurementSummaryGroupData>
                {
                    FocusedRow
                }
            };
            ConstructGraph(plotConfigurationEvent);
        }

        /// <summary>
        /// Stores the chosen method on the focused row, re-plots only that group, and then
        /// refreshes the settings item list and the selector visibility. Nothing happens when the
        /// focused row is missing, does not use single-point IV, or there is no summary data.
        /// </summary>
        private void ApplySinglePointMethod(SinglePointIVMethod method)
        {
            List<MeasurementSummaryData> summaryData = CurrentSummaryDataGridViewModel?.MeasurementSummaryData;

            if (FocusedRow == null || !FocusedRow.IsSolomonIV || summaryData == null || summaryData.Count == 0)
            {
                return;
            }

            // Written before plotting because CreateSinglePointViscosityConcentrationDataSeries
            // picks its plotted value from group.SinglePointMethod.
            FocusedRow.SinglePointMethod = method;

            PlotConfigurationEvent plotConfigurationEvent = new PlotConfigurationEvent
            {
                MeasurementSummaryData = summaryData,
                MeasurementSummaryGroupData = new ObservableCollection<MeasurementSummaryGroupData>
                {
                    FocusedRow
                },
                PlotSelectedGroup = true,
                PlotAllCharts = false
            };

            ConstructGraph(plotConfigurationEvent);

            // Runs after the rebuild, so the item list is built from the row as it stands after
            // plotting.
            IntrinsicSettingsViewModel.IntrinsicSettings.SetIVItemList(FocusedRow);
            NotifyOfPropertyChange(nameof(ShowSinglePointSelector));
        }

        /// <summary>
        /// Recomputes figures for the focused row from the new parameter list and is ignored when
        /// nothing is focused. Non-reference rows also pass the parameters to the group reference
        /// before media viscosity is computed.
        /// </summary>
        public void Handle(AnalysisParameterEvent message)
        {
            if (FocusedRow != null)
            {
                List<AnalysisParameters> analysisParameters = message.AnalysisParameters;
                if (!FocusedRow.IsReference)
                {
                    ProcessWorkflowViewModel.UpdateGroupReferenceWithParameterInfo(FocusedRow, analysisParameters);
                }
                // Media viscosity has to be set first, because SetReducedViscosity does nothing
                // while the row's media viscosity is zero.
                CalculateMediaViscosity(FocusedRow, analysisParameters);
                SetReducedViscosity(FocusedRow);
                IntrinsicSettingsViewModel.IntrinsicSettings.SetIVItemList(FocusedRow);
            }
        }

        /// <summary>
        /// Setting this always refreshes the graph. To bind without plotting, call SetFocusedRow
        /// with refreshGraph false and finish with CompleteFocusedRowRefresh.
        /// </summary>
        public MeasurementSummaryGroupData FocusedRow
        {
            get => _focusedRow;
            set => SetFocusedRow(value, refreshGraph: true);
        }

        /// <summary>
        /// The order is fixed. It commits molecular weight, switches rows, finds parameters (the
        /// row's own or its parent series'), and computes media viscosity. It then loads the new
        /// row's values into the settings, optionally plots, and finally syncs the method selector
        /// without re-plotting.
        /// </summary>
        public void SetFocusedRow(MeasurementSummaryGroupData value, bool refreshGraph)
        {
            // Called while _focusedRow still refers to the previously focused row.
            IntrinsicSettingsViewModel.IntrinsicSettings.CommitMolecularWeight();
            _focusedRow = value;
            // A refresh is pending only for a real row. A null row resets the settings outputs and
            // stops here.
            _focusedRowRefreshPending = value != null;
            if (value == null)
            {
                ResetIntrinsicOutputData();
                return;
            }

            List<AnalysisParameters> parameters = value.AnalysisParameters;
            // A row without its own parameters borrows them from the parent that
            // SeriesFamily.ParentOf finds among the plot configuration's groups. If there is no
            // parent, parameters stays null.
            if (parameters == null || parameters.Count == 0)
            {
                parameters = SeriesFamily.ParentOf(
                    ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData, value)?.AnalysisParameters;
            }

            // Reference rows never update the group reference, and neither does a row with no
            // parameters found.
            if (parameters != null && !value.IsReference)
            {
                ProcessWorkflowViewModel.UpdateGroupReferenceWithParameterInfo(value, parameters);
            }

            // Runs even when parameters is null. CalculateMediaViscosity then falls back to the
            // workflow's _previousParams for non-reference rows.
            CalculateMediaViscosity(value, parameters);

            IntrinsicSettingsViewModel.IntrinsicSettings.LoadMolecularWeight(value.IntrinsicViscosityResults.MolecularWeight);
            // A media viscosity of zero or below means no zero-concentration row qualified, so the
            // settings outputs are reset as well.
            if (value.MediaViscosity > 0)
            {
                IntrinsicSettingsViewModel.IntrinsicSettings.SetMediaViscosity(value.MediaViscosity);
            }
            else
            {
                IntrinsicSettingsViewModel.IntrinsicSettings.SetMediaViscosity(0);
                ResetIntrinsicOutputData();
            }

            // The graph and the reduced-viscosity refresh run only for positive media viscosity.
            // With refreshGraph false the pending flag stays set for a later
            // CompleteFocusedRowRefresh call.
            if (refreshGraph && _focusedRow.MediaViscosity > 0)
            {
                PlotConfigurationEvent plotConfigurationEvent = new PlotConfigurationEvent
                {
                    MeasurementSummaryData = CurrentSummaryDataGridViewModel.MeasurementSummaryData,
                    MeasurementSummaryGroupData = new ObservableCollection<MeasurementSummaryGroupData>
                    {
                        FocusedRow
                    }
                };
                ConstructGraph(plotConfigurationEvent);
                // Clears the pending flag, so a later CompleteFocusedRowRefresh call does nothing.
                CompleteFocusedRowRefresh();
            }

            // The suppress flag brackets the assignment, so the row's stored method is shown
            // without ApplySinglePointMethod writing it back and re-plotting.
            _suppressSinglePointMethodChange = true;
            SelectedSinglePointMethod = value.SinglePointMethod;
            _suppressSinglePointMethodChange = false;
            NotifyOfPropertyChange(nameof(ShowSinglePointSelector));
        }

        /// <summary>Call once after the manager bind sequence so RSD/effective φ match the bound <see cref="FocusedRow"/>.</summary>
        public void CompleteFocusedRowRefresh()
        {
            // Does nothing when no row is focused or the refresh for this focus has already run.
            if (FocusedRow == null || !_focusedRowRefreshPending)
                return;
            // The pending flag is cleared even when media viscosity is zero, so repeated calls
            // stay no-ops until a row is focused again.
            if (FocusedRow.MediaViscosity > 0)
            {
                SetReducedViscosity(FocusedRow);
                IntrinsicSettingsViewModel.IntrinsicSettings.SetIVItemList(FocusedRow);
            }

            _focusedRowRefreshPending = false;
        }

        /// <summary>
        /// Groups the row's viscosities by concentration, then computes the mean, the standard
        /// deviation and an effective volume fraction for each concentration. It writes the
        /// deviation and fraction onto the matching summary rows and sends the per-concentration
        /// list to the settings. Reference rows pick data by runs that have Param1. Other rows pick
        /// runs whose "Run X - Job Y" label appears in the parent series' parameters. Nothing is
        /// sent while media viscosity is zero.
        /// </summary>
        private void SetReducedViscosity(MeasurementSummaryGroupData row)
        {
            if (row == null)
            {
                return;
            }

            if (row.IsReference)
            {
                // Run keys of the group's rows. Only summary rows from those runs that also have a
                // Param1 value take part.
                HashSet<SummaryRowKey> runKeys = row.Rows.ToKeySet(SummaryRowKey.Run);
                List<MeasurementSummaryData> datas = CurrentSummaryDataGridViewModel.MeasurementSummaryData
                    .Where(d => runKeys.Contains(SummaryRowKey.Run(d)) && d.Param1 != null)
                    .ToList();

                if (datas.Any())
                {
                    HashSet<string> rowIds = row.RowIdSet();
                    // Concentrations are grouped by exact double equality here, not by the
                    // tolerance. Example: rows at 2.0, 2.0 and 5.0 with viscosities 1.1, 1.3 and
                    // 2.0 give {2.0: [1.1, 1.3], 5.0: [2.0]}.
                    Dictionary<double, List<double>> concentrationVsViscosityByDose = datas.Where(d => rowIds.Contains(d.RowId)).Select(n => new { Key = n.Concentration_mg_mL, Value = n.Viscosity_mPa_S }).GroupBy(a => a.Key).ToDictionary(g => g.Key, g => g.Select(a => a.Value).ToList());
                    if (row.MediaViscosity > 0)
                    {
                        double conc = 0;
                        double averageViscosity = 0;
                        double viscositySD = 0;
                        double effectiveVolumeFraction = 0;
                        // Picks the value that the matching CalculateHydrodynamicRadius call
                        // stored for the active method. Single-point rows use the Billmeyer,
                        // Solomon-Ciuta or Deb-Chatterjee value; all other rows use the Kraemer
                        // value. This is what CalculateEffectiveVolumeFraction receives as its
                        // intrinsicViscosity argument.
                        double intrinsicViscosity =
                            row.IsSolomonIV
                                ? row.SinglePointMethod == SinglePointIVMethod.Billmeyer
                                    ? (double)row.IntrinsicViscosityResults.BillmeyerRh
                                    : row.SinglePointMethod == SinglePointIVMethod.SolomonCiuta
                                        ? (double)row.IntrinsicViscosityResults.SolomonRh
                                        : (double)row.IntrinsicViscosityResults.DebChatterjeeRh
                                : (double)row.IntrinsicViscosityResults.KraemerRh;
                        // A missing molecular weight becomes -1, so the loop below sets each
                        // effective volume fraction to 0 instead of calling the service.
                        double molecularWeight = IntrinsicSettingsViewModel.IntrinsicSettings.MolecularWeight ?? -1;
                        List<(double concentration, double averageViscosity, double viscositySD, double effectiveVolumeFraction)> mVDataList = new List<(double concentration, double averageViscosity, double viscositySD, double effectiveVolumeFraction)>();

                        foreach (KeyValuePair<double, List<double>> runseries in concentrationVsViscosityByDose)
                        {
                            conc = runseries.Key;
                            // Mean of all readings taken at this exact concentration.
                            averageViscosity = runseries.Value.Average();
                            viscositySD = _analysisService.CalculateStandardDeviation(runseries.Value);

                            if (molecularWeight <= 0)
                            {
                                effectiveVolumeFraction = 0;
                            }
                            else
                            {
                                effectiveVolumeFraction = _analysisService.CalculateEffectiveVolumeFraction(conc, intrinsicViscosity, molecularWeight);
                            }
                            // The write-back uses the tolerance rather than exact equality, so a
                            // summary row at 2.00005 still receives the figures computed for 2.0.
                            foreach (MeasurementSummaryData data in datas.Where(d => Math.Abs(d.Concentration_mg_mL - conc) < IntrinsicConcentrationTolerance).ToList())
                            {
                                data.EffectiveVolumeFraction = effectiveVolumeFraction;
                                data.RSDIV = viscositySD;
                            }
                            mVDataList.Add((conc, averageViscosity, viscositySD, effectiveVolumeFraction));
                        }
                        // Replaces the settings list with one tuple per distinct concentration, in
                        // dictionary enumeration order.
                        IntrinsicSettingsViewModel.IntrinsicSettings.SetViscosityList(mVDataList);
                    }
                }
            }
            else
            {
                // The parent series supplies the parameter list. Without a parent, or with an
                // empty list, nothing is computed for this row.
                MeasurementSummaryGroupData ownerRun = SeriesFamily.ParentOf(
                    ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData, row);
                if (ownerRun == null || ownerRun.AnalysisParameters == null || !ownerRun.AnalysisParameters.Any())
                {
                    return;
                }

                List<AnalysisParameters> seriesParams = ownerRun.AnalysisParameters;
                HashSet<SummaryRowKey> runKeys = row.Rows.ToKeySet(SummaryRowKey.Run);
                List<MeasurementSummaryData> datas = CurrentSummaryDataGridViewModel.MeasurementSummaryData
                    .Where(d =>
                    {
                        if (!runKeys.Contains(SummaryRowKey.Run(d))) return false;
                        // Matches a parameter entry whose FirstColumn ends with, for example, "Run
                        // 3 - Job 12" for RunID 3 and ID 12, and whose SecondColumn has a value.
                        string suffix = "Run " + d.RunID + " - Job " + d.ID;
                        return seriesParams.Any(pp => pp.FirstColumn.EndsWith(suffix) && pp.SecondColumn != null);
                    })
                    .ToList();

                if (datas.Any())
                {
                    HashSet<string> rowIds = row.RowIdSet();
                    Dictionary<double, List<double>> concentrationVsViscosityByDose = datas.Where(d => rowIds.Contains(d.RowId)).Select(n => new { Key = n.Concentration_mg_mL, Value = n.Viscosity_mPa_S }).GroupBy(a => a.Key).ToDictionary(g => g.Key, g => g.Select(a => a.Value).ToList());
                    if (row.MediaViscosity > 0)
                    {
                        double conc = 0;
                        double averageViscosity = 0;
                        double viscositySD = 0;
                        double effectiveVolumeFraction = 0;
                        // Same method-based choice as in the reference branch above.
                        double intrinsicViscosity =
                            row.IsSolomonIV
                                ? row.SinglePointMethod == SinglePointIVMethod.Billmeyer
                                    ? (double)row.IntrinsicViscosityResults.BillmeyerRh
                                    : row.SinglePointMethod == SinglePointIVMethod.SolomonCiuta
                                        ? (double)row.IntrinsicViscosityResults.SolomonRh
                                        : (double)row.IntrinsicViscosityResults.DebChatterjeeRh
                                : (double)row.IntrinsicViscosityResults.KraemerRh;
                        double molecularWeight = IntrinsicSettingsViewModel.IntrinsicSettings.MolecularWeight ?? -1;
                        List<(double concentration, double averageViscosity, double viscositySD, double effectiveVolumeFraction)> mVDataList = new List<(double concentration, double averageViscosity, double viscositySD, double effectiveVolumeFraction)>();

                        foreach (KeyValuePair<double, List<double>> runseries in concentrationVsViscosityByDose)
                        {
                            conc = runseries.Key;
                            averageViscosity = runseries.Value.Average();
                            viscositySD = _analysisService.CalculateStandardDeviation(runseries.Value);

                            if (molecularWeight <= 0)
                            {
                                effectiveVolumeFraction = 0;
                            }
                            else
                            {
                                effectiveVolumeFraction = _analysisService.CalculateEffectiveVolumeFraction(conc, intrinsicViscosity, molecularWeight);
                            }
                            // Tolerance-based write-back, as in the reference branch.
                            foreach (MeasurementSummaryData data in datas.Where(d => Math.Abs(d.Concentration_mg_mL - conc) < IntrinsicConcentrationTolerance).ToList())
                            {
                                data.EffectiveVolumeFraction = effectiveVolumeFraction;
                                data.RSDIV = viscositySD;
                            }
                            mVDataList.Add((conc, averageViscosity, viscositySD, effectiveVolumeFraction));
                        }
                        IntrinsicSettingsViewModel.IntrinsicSettings.SetViscosityList(mVDataList);
                    }
                }
            }
        }

        /// <summary>
        /// Copies either media viscosity or molecular weight from the settings onto the focused
        /// row, re-plots that group, and then recomputes the reduced-viscosity list and the item
        /// list. Only MediaViscosity is updated when nothing is focused.
        /// </summary>
        public void Handle(IntrinsicPlotConfigurationEvent message)
        {
            MediaViscosity = message.MediaViscosity;
            // Built before the null check, but only used when a row is focused.
            ObservableCollection<MeasurementSummaryGroupData> measurementSummaryGroup = new ObservableCollection<MeasurementSummaryGroupData> { FocusedRow };
            if (FocusedRow != null)
            {
                // Exactly one of the two branches runs per message: false copies media viscosity
                // and true copies molecular weight.
                if (!message.UseMolecularWeight)
                {
                    FocusedRow.MediaViscosity = IntrinsicSettingsViewModel.IntrinsicSettings.MediaViscosity;
                }
                if (message.UseMolecularWeight)
                {
                    FocusedRow.IntrinsicViscosityResults.MolecularWeight = IntrinsicSettingsViewModel.IntrinsicSettings.MolecularWeight;
                }
                ConstructGraph(new PlotConfigurationEvent()
                {
                    MeasurementSummaryData = CurrentSummaryDataGridViewModel.MeasurementSummaryData,
                    MeasurementSummaryGroupData = measurementSummaryGroup,
                    PlotSelectedGroup = true
                });
                // Runs after the rebuild and reads the row's stored results and the settings'
                // molecular weight.
                SetReducedViscosity(FocusedRow);
                IntrinsicSettingsViewModel.IntrinsicSettings.SetIVItemList(FocusedRow);
            }
        }

        /// <summary>
        /// Draws raw viscosity against concentration for the group's own rows, one point per
        /// matching row in the order of data. Zero concentrations are included. Returns an empty
        /// series when group is null or data has no items.
        /// </summary>
        public DataSeries CreateViscosityConcentrationDataSeries(MeasurementSummaryGroupData group, List<MeasurementSummaryData> data)
        {
            if (group != null && data.Any())
            {
                List<double> concentrationList = new List<double>();
                List<double> viscosityList = new List<double>();
                HashSet<string> rowIds = group.RowIdSet();
                List<MeasurementSummaryData> ownMeasurementSummaryData = data.Where(d => rowIds.Contains(d.RowId)).ToList();
                concentrationList = ownMeasurementSummaryData.Select(s => s.Concentration_mg_mL).ToList();
                viscosityList = ownMeasurementSummaryData.Select(s => s.Viscosity_mPa_S).ToList();
                Collection<PlotPoint> plotPointCollection = new Collection<PlotPoint>();
                int index = 0;
                // Both lists come from the same filtered list, so the running index pairs each
                // concentration with its own viscosity.
                foreach (double concentration in concentrationList)
                {
                    plotPointCollection.Add(new PlotPoint() { XValue = concentration, YValue = viscosityList[index] });
                    index++;
                }

                return new DataSeries
                {
                    SeriesName = group.GroupName,
                    OwnerSeriesId = group.SeriesId,
                    Values = new Collection<PlotPoint>(plotPointCollection),
                    Color = group.SolidColorBrush,
                    IsEnabled = true,
                    IsLine = true,
                    MarkerModel = group.MarkerModel,
                    MarkerSize = 5,
                    DashStyle = new DashStyle(),
                    LineThickness = 2
                };
            }
            else
            {
                return new DataSeries();
            }

        }

        /// <summary>
        /// Computes single-point intrinsic viscosities under all three methods for the group's one
        /// nonzero concentration. Each result is stored, as 0 when it is not finite, together with
        /// its hydrodynamic radius. Returns a one-point series for the row's selected method.
        /// Returns null with a status message when media viscosity is not positive, when there is
        /// not exactly one distinct nonzero concentration, or when the selected result is not
        /// finite.
        /// </summary>
        public DataSeries CreateSinglePointViscosityConcentrationDataSeries(MeasurementSummaryGroupData group, List<MeasurementSummaryData> data)
        {
            if (group == null || data == null || data.Count == 0)
            {
                return null;
            }

            if (group.MediaViscosity <= 0)
            {
                ProcessWorkflowViewModel.AnalysisGraph.StatusMessage = "Media Viscosity is 0 for " + group.GroupName;
                return null;
            }

            // Drops the group's zero-concentration rows by RowId, then drops summary values that
            // are zero within the tolerance.
            HashSet<string> nonZeroRowIds = group.RowIdSet(r => r.Concentration != 0);
            List<MeasurementSummaryData> filteredSamples = data
                .Where(d => nonZeroRowIds.Contains(d.RowId))
                .Where(d => Math.Abs(d.Concentration_mg_mL) > IntrinsicConcentrationTolerance)
                .ToList();

            if (!filteredSamples.Any())
            {
                ProcessWorkflowViewModel.AnalysisGraph.StatusMessage = "Single-point IV requires exactly two concentrations: 0 and one non-zero.";
                return null;
            }

            // Sorts, then keeps a concentration only when no kept value lies within the tolerance
            // of it. Example: 2.0, 2.00005 and 2.0 give [2.0], while 2.0 and 4.0 give two entries
            // and fail the next check.
            List<double> uniqueConcentrations = filteredSamples
                .Select(p => p.Concentration_mg_mL)
                .OrderBy(concentration => concentration)
                .Aggregate(new List<double>(), (acc, concentration) =>
                {
                    if (!acc.Any(existing => Math.Abs(existing - concentration) <= IntrinsicConcentrationTolerance))
                    {
                        acc.Add(concentration);
                    }

                    return acc;
                });

            if (uniqueConcentrations.Count != 1)
            {
                ProcessWorkflowViewModel.AnalysisGraph.StatusMessage = "Single-point IV requires exactly two concentrations: 0 and one non-zero.";
                return null;
            }

            double selectedConcentration = uniqueConcentrations[0];

            // A single-entry map keyed by the chosen concentration. It holds every viscosity
            // within the tolerance of that concentration, in the shape the service's
            // reduced-viscosity call takes.
            Dictionary<double, List<double>> viscosityByConcentration = new Dictionary<double, List<double>>
            {
                [selectedConcentration] = filteredSamples
                    .Where(p => Math.Abs(p.Concentration_mg_mL - selectedConcentration) <= IntrinsicConcentrationTolerance)
                    .Select(p => p.Viscosity_mPa_S)
                    .ToList()
            };

            // Only the first returned value is used below; an empty or null result is reported and
            // stops here.
            List<double> reducedViscosityList = _analysisService.CalculateReducedIntrinsicViscosity(group.MediaViscosity, viscosityByConcentration);
            if (reducedViscosityList == null || reducedViscosityList.Count == 0)
            {
                ProcessWorkflowViewModel.AnalysisGraph.StatusMessage = "Single-point IV requires exactly two concentrations: 0 and one non-zero.";
                return null;
            }

            double reducedViscosity = reducedViscosityList[0];
            // One less than the service's first value. Both this and the first value are passed to
            // each method call.
            double relativeViscosityMinusOne = reducedViscosity - 1;
            double xValueForPlot = viscosityByConcentration.Keys.First();
            // All three methods are computed and stored on every call, whichever one is selected.
            double billmeyerIntrinsicViscosity = _analysisService.CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod.Billmeyer, reducedViscosity, relativeViscosityMinusOne, xValueForPlot);
            double solomonIntrinsicViscosity = _analysisService.CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod.SolomonCiuta, reducedViscosity, relativeViscosityMinusOne, xValueForPlot);
            double debChatterjeeIntrinsicViscosity = _analysisService.CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod.DebChatterjee, reducedViscosity, relativeViscosityMinusOne, xValueForPlot);
            bool billmeyerIsNaN = double.IsNaN(billmeyerIntrinsicViscosity) || double.IsInfinity(billmeyerIntrinsicViscosity);
            bool solomonIsNaN = double.IsNaN(solomonIntrinsicViscosity) || double.IsInfinity(solomonIntrinsicViscosity);
            bool debChatterjeeIsNaN = double.IsNaN(debChatterjeeIntrinsicViscosity) || double.IsInfinity(debChatterjeeIntrinsicViscosity);
            double selectedIntrinsicViscosity = group.SinglePointMethod == SinglePointIVMethod.Billmeyer
                ? billmeyerIntrinsicViscosity
                : group.SinglePointMethod == SinglePointIVMethod.SolomonCiuta
                    ? solomonIntrinsicViscosity
                    : debChatterjeeIntrinsicViscosity;
            bool selectedMethodIsNaN = group.SinglePointMethod == SinglePointIVMethod.Billmeyer
                ? billmeyerIsNaN
                : group.SinglePointMethod == SinglePointIVMethod.SolomonCiuta
                    ? solomonIsNaN
                    : debChatterjeeIsNaN;

            group.IntrinsicViscosityResults.SeriesName = group.GroupName;
            group.IntrinsicViscosityResults.BillmeyerIsNaN = billmeyerIsNaN;
            group.IntrinsicViscosityResults.SolomonIsNaN = solomonIsNaN;
            group.IntrinsicViscosityResults.DebChatterjeeIsNaN = debChatterjeeIsNaN;
            // A non-finite result is stored as 0, and the matching IsNaN flag records that this 0
            // stands for a non-finite value.
            group.IntrinsicViscosityResults.BillmeyerIV = billmeyerIsNaN ? 0 : (decimal)billmeyerIntrinsicViscosity;
            group.IntrinsicViscosityResults.SolomonIV = solomonIsNaN ? 0 : (decimal)solomonIntrinsicViscosity;
            group.IntrinsicViscosityResults.DebChatterjeeIV = debChatterjeeIsNaN ? 0 : (decimal)debChatterjeeIntrinsicViscosity;
            // The radii are reset first, so a method that fails now does not keep a radius from an
            // earlier call.
            group.IntrinsicViscosityResults.BillmeyerRh = 0;
            group.IntrinsicViscosityResults.SolomonRh = 0;
            group.IntrinsicViscosityResults.DebChatterjeeRh = 0;

            if (!billmeyerIsNaN)
            {
                // A missing molecular weight passes 0, which CalculateHydrodynamicRadius turns
                // into a radius of 0.
                double radius = CalculateHydrodynamicRadius(group.IntrinsicViscosityResults.MolecularWeight ?? 0, billmeyerIntrinsicViscosity);
                group.IntrinsicViscosityResults.BillmeyerRh = (decimal)Extensions.RoundToSignificantDigits(radius, 4);
            }

            if (!solomonIsNaN)
            {
                double radius = CalculateHydrodynamicRadius(group.IntrinsicViscosityResults.MolecularWeight ?? 0, solomonIntrinsicViscosity);
                group.IntrinsicViscosityResults.SolomonRh = (decimal)Extensions.RoundToSignificantDigits(radius, 4);
            }

            if (!debChatterjeeIsNaN)
            {
                double radius = CalculateHydrodynamicRadius(group.IntrinsicViscosityResults.MolecularWeight ?? 0, debChatterjeeIntrinsicViscosity);
                group.IntrinsicViscosityResults.DebChatterjeeRh = (decimal)Extensions.RoundToSignificantDigits(radius, 4);
            }

            // Checked after all results are stored, so the group's values are updated even when no
            // point is plotted.
            if (selectedMethodIsNaN || double.IsNaN(selectedIntrinsicViscosity) || double.IsInfinity(selectedIntrinsicViscosity))
            {
                ProcessWorkflowViewModel.AnalysisGraph.StatusMessage = "Single-point IV calculation produced an invalid result for selected method.";
                return null;
            }

            Collection<PlotPoint> plotPointCollection = new Collection<PlotPoint>();
            // Scaled by 1000 for the y axis, the same factor the fitted series apply to their fit
            // lines.
            double yValueInMilliPascalSecond = selectedIntrinsicViscosity * 1000;
            plotPointCollection.Add(new PlotPoint()
            {
                XValue = xValueForPlot,
                YValue = yValueInMilliPascalSecond
            });

            if (data.Count > 0)
            {
                // The temperature comes from the first summary row in data, which may not belong
                // to this group.
                IntrinsicSettingsViewModel.IntrinsicSettings.SetTemperature(data[0].SensorTemperature_C.RoundToSignificantDigits(4));
                group.IntrinsicViscosityResults.Temperature = IntrinsicSettingsViewModel.IntrinsicSettings.Temperature;
            }

            // A single marker point whose enabled state follows IsHugginsPlotEnabled. Its name
            // combines the method and the group name.
            return new DataSeries
            {
                SeriesName = group.SinglePointMethod.ToString() + " - " + group.GroupName,
                OwnerSeriesId = group.SeriesId,
                Values = new Collection<PlotPoint>(plotPointCollection),
                IsEnabled = IsHugginsPlotEnabled,
                Color = new SolidColorBrush(group.Color),
                IsLine = false,
                MarkerModel = new CircleMarker2DModel(),
                MarkerSize = group.MarkerSize,
                DashStyle = group.DashStyle,
                LineThickness = group.LineThickness,
                ShowRegressionLine = true,
                RegressionDashStyle = DashStyles.Dot
            };
        }

        /// <summary>
        /// Uses the averaged, nonzero, distinct-concentration points and divides each viscosity by
        /// media viscosity. It fits them through the service's Huggins call and returns the fit
        /// line. The fitted IV, derived slope, constant, radius and R squared are stored on the
        /// group, with non-finite outputs stored as 0. On failure it returns an empty series and
        /// sets the helper's status message.
        /// </summary>
        public DataSeries CreateHugginsViscosityConcentrationDataSeries(MeasurementSummaryGroupData group, List<MeasurementSummaryData> data)
        {
            if (!TryGetGroupedConcentrationViscosityPoints(group, data, out List<(double concentration, double viscosity)> points, out string errorMessage))
            {
                ProcessWorkflowViewModel.AnalysisGraph.StatusMessage = errorMessage;
                return new DataSeries();
            }

            // Media viscosity is positive here because the helper returned true only after
            // checking it.
            List<(double concentration, double relativeViscosityMinusOne)> dataPairs = points
                .Select(point => (concentration: point.concentration,
                    relativeViscosityMinusOne: point.viscosity / group.MediaViscosity))
                .ToList();

            _analysisService.CalculateHugginsIntrinsicViscosity(dataPairs, out double huggins, out double hugginsRSquared, out double hugginsSlope,
                out List<(double x, double y)> fitLinePoints);

            Collection<PlotPoint> plotPointCollection = new Collection<PlotPoint>();
            foreach ((double x, double y) in fitLinePoints)
            {
                // Fit-line y values are multiplied by 1000 and rounded to 6 decimal places for
                // plotting.
                plotPointCollection.Add(new PlotPoint() { XValue = x, YValue = Math.Round(y * 1000, 6) });
            }
            // Non-finite fit outputs are zeroed before anything derived from them is stored.
            if (double.IsNaN(hugginsSlope) || double.IsInfinity(hugginsSlope)) hugginsSlope = 0.0;
            if (double.IsNaN(huggins) || double.IsInfinity(huggins)) huggins = 0.0;
            if (double.IsNaN(hugginsRSquared) || double.IsInfinity(hugginsRSquared)) hugginsRSquared = 0.0;

            group.IntrinsicViscosityResults.SeriesName = group.GroupName;
            group.IntrinsicViscosityResults.HugginsIV = (decimal)Extensions.RoundToSignificantDigits(huggins, 4);
            // HugginsSlope stores slope × IV squared, while HugginsConstant stores the raw slope.
            // Example: a slope of 0.4 and an IV of 2.5 give 0.4 × 6.25 = 2.5.
            double huggins_ive = hugginsSlope * Math.Pow(huggins, 2);
            group.IntrinsicViscosityResults.HugginsSlope = (decimal)Extensions.RoundToSignificantDigits(huggins_ive, 4);
            group.IntrinsicViscosityResults.HugginsConstant = (decimal)Extensions.RoundToSignificantDigits(hugginsSlope, 4);
            // The variable is reused to hold the hydrodynamic radius computed from the Huggins IV.
            huggins_ive = CalculateHydrodynamicRadius(group.IntrinsicViscosityResults.MolecularWeight ?? 0, huggins);
            group.IntrinsicViscosityResults.HugginsRh = (decimal)Extensions.RoundToSignificantDigits(huggins_ive, 4);
            group.IntrinsicViscosityResults.HugginsRSquared =
                (decimal)Extensions.RoundToSignificantDigits(hugginsRSquared, 4);

            if (data.Count > 0)
            {
                IntrinsicSettingsViewModel.IntrinsicSettings.SetTemperature(data[0].SensorTemperature_C.RoundToSignificantDigits(4));
                group.IntrinsicViscosityResults.Temperature = IntrinsicSettingsViewModel.IntrinsicSettings.Temperature;
            }

            return new DataSeries
            {
                SeriesName = "Huggins - " + group.GroupName,
                OwnerSeriesId = group.SeriesId,
                Values = new Collection<PlotPoint>(plotPointCollection),
                IsEnabled = IsHugginsPlotEnabled,
                Color = new SolidColorBrush(group.Color),
                IsLine = false,
                MarkerModel = new CircleMarker2DModel(),
                MarkerSize = group.MarkerSize,
                DashStyle = group.DashStyle,
                LineThickness = group.LineThickness,
                ShowRegressionLine = true,
                RegressionDashStyle = DashStyles.Dot
            };
        }

        /// <summary>
        /// Takes the cube root of 3 × molecular weight × intrinsic viscosity divided by a fixed
        /// constant, keeping the sign of the viscosity. Returns 0 when molecular weight is zero or
        /// below.
        /// </summary>
        public double CalculateHydrodynamicRadius(double molecularWeight, double intrinsicViscosity)
        {
            if (molecularWeight <= 0)
            {
                return 0;
            }
            int sign = 1;
            // Math.Pow with a negative base and an exponent of 1/3 returns NaN. The product is
            // therefore made positive and the sign is reapplied after the root, so an IV of -2
            // gives the negative of the radius for +2.
            if (intrinsicViscosity < 0)
            {
                sign = -1;
            }
            double hydrodynamicRadius = (3 * molecularWeight * intrinsicViscosity * sign) / 18.91865498;
            return sign * Math.Pow(hydrodynamicRadius, 1.0 / 3);
        }

        /// <summary>
        /// Same pipeline as the Huggins builder, but it uses the service's Kraemer fit and stores
        /// Kraemer fields. It does not update the temperature.
        /// </summary>
        public DataSeries CreateKraemerViscosityConcentrationDataSeries(MeasurementSummaryGroupData group, List<MeasurementSummaryData> data)
        {
            if (!TryGetGroupedConcentrationViscosityPoints(group, data, out List<(double concentration, double viscosity)> points, out string errorMessage))
            {
                ProcessWorkflowViewModel.AnalysisGraph.StatusMessage = errorMessage;
                return new DataSeries();
            }

            List<(double concentration, double relativeViscosityMinusOne)> dataPairs = points
                .Select(point => (concentration: point.concentration,
                    relativeViscosityMinusOne: point.viscosity / group.MediaViscosity))
                .ToList();

            _analysisService.CalculateKraemerIntrinsicViscosity(dataPairs, out double kraemerIV, out double kraemerRSquared, out double kraemerSlope,
                out List<(double x, double y)> fitLinePoints);

            Collection<PlotPoint> plotPointCollection = new Collection<PlotPoint>();
            foreach ((double x, double y) in fitLinePoints)
            {
                plotPointCollection.Add(new PlotPoint() { XValue = x, YValue = Math.Round(y * 1000, 6) });
            }
            if (double.IsNaN(kraemerSlope) || double.IsInfinity(kraemerSlope)) kraemerSlope = 0.0;
            if (double.IsNaN(kraemerIV) || double.IsInfinity(kraemerIV)) kraemerIV = 0.0;
            if (double.IsNaN(kraemerRSquared) || double.IsInfinity(kraemerRSquared)) kraemerRSquared = 0.0;

            group.IntrinsicViscosityResults.KraemerIV = (decimal)Extensions.RoundToSignificantDigits(kraemerIV, 4);
            // KraemerSlope stores the negated product -slope × IV squared. Example: a slope of
            // -0.1 and an IV of 3 give 0.1 × 9 = 0.9.
            double kraemer_ive = -kraemerSlope * Math.Pow(kraemerIV, 2);
            group.IntrinsicViscosityResults.KraemerSlope = (decimal)Extensions.RoundToSignificantDigits(kraemer_ive, 4);
            group.IntrinsicViscosityResults.KraemerConstant = (decimal)Extensions.RoundToSignificantDigits(kraemerSlope, 4);
            kraemer_ive = CalculateHydrodynamicRadius(group.IntrinsicViscosityResults.MolecularWeight ?? 0, kraemerIV);
            group.IntrinsicViscosityResults.KraemerRh = (decimal)Extensions.RoundToSignificantDigits(kraemer_ive, 4);
            group.IntrinsicViscosityResults.KraemerRSquared =
                (decimal)Extensions.RoundToSignificantDigits(kraemerRSquared, 4);

            // Square markers and a dashed regression style, with the enabled state following
            // IsKaremerPlotEnabled.
            return new DataSeries
            {
                SeriesName = "Kraemer - " + group.GroupName,
                OwnerSeriesId = group.SeriesId,
                Values = new Collection<PlotPoint>(plotPointCollection),
                IsEnabled = IsKaremerPlotEnabled,
                Color = new SolidColorBrush(group.Color),
                IsLine = false,
                MarkerModel = new SquareMarker2DModel(),
                MarkerSize = group.MarkerSize,
                DashStyle = group.DashStyle,
                LineThickness = group.LineThickness,
                ShowRegressionLine = true,
                RegressionDashStyle = DashStyles.Dash
            };
        }

        /// <summary>
        /// Fits the Martin form through the service. When the IV is positive, it plots IV ×
        /// e^(slope × IV × c) × 1000 at each grouped concentration. If that yields no finite point,
        /// it plots the exponential of the service's fit line instead. Results are stored on the
        /// group in the same way as the other fits.
        /// </summary>
        public DataSeries CreateMartinViscosityConcentrationDataSeries(MeasurementSummaryGroupData group,
            List<MeasurementSummaryData> data)
        {
            if (!TryGetGroupedConcentrationViscosityPoints(group, data, out List<(double concentration, double viscosity)> points, out string errorMessage))
            {
                ProcessWorkflowViewModel.AnalysisGraph.StatusMessage = errorMessage;
                return new DataSeries();
            }

            List<(double concentration, double relativeViscosityMinusOne)> dataPairs = points
                .Select(point => (concentration: point.concentration,
                    relativeViscosityMinusOne: point.viscosity / group.MediaViscosity))
                .ToList();

            _analysisService.CalculateMartinIntrinsicViscosity(dataPairs, out double martinIV, out double martinRSquared, out double martinSlope,
                out List<(double x, double y)> fitLinePoints);

            if (double.IsNaN(martinSlope) || double.IsInfinity(martinSlope)) martinSlope = 0.0;
            if (double.IsNaN(martinIV) || double.IsInfinity(martinIV)) martinIV = 0.0;
            if (double.IsNaN(martinRSquared) || double.IsInfinity(martinRSquared)) martinRSquared = 0.0;

            Collection<PlotPoint> plotPointCollection = new Collection<PlotPoint>();
            // The curve is computed only for a positive IV. Example: an IV of 0.002, a slope of
            // 0.5 and c = 10 give 0.002 × e^0.01 × 1000 ≈ 2.0201.
            if (martinIV > 0)
            {
                foreach (double xPoint in points.Select(point => point.concentration))
                {
                    double yPoint = martinIV * Math.Exp(martinSlope * martinIV * xPoint) * 1000;
                    if (!(double.IsNaN(yPoint) || double.IsInfinity(yPoint)))
                    {
                        plotPointCollection.Add(new PlotPoint() { XValue = xPoint, YValue = Math.Round(yPoint, 6) });
                    }
                }
            }

            // The fallback also covers the case where every curve point was non-finite.
            if (!plotPointCollection.Any())
            {
                foreach ((double x, double logRatioPoint) in fitLinePoints)
                {
                    double yPoint = Math.Exp(logRatioPoint) * 1000;
                    if (!(double.IsNaN(yPoint) || double.IsInfinity(yPoint)))
                    {
                        plotPointCollection.Add(new PlotPoint() { XValue = x, YValue = Math.Round(yPoint, 6) });
                    }
                }
            }

            group.IntrinsicViscosityResults.SeriesName = group.GroupName;
            group.IntrinsicViscosityResults.MartinIV = (decimal)Extensions.RoundToSignificantDigits(martinIV, 4);
            // MartinSlope stores slope × IV, which is not squared as in the Huggins and Kraemer
            // fields. MartinConstant stores the raw slope.
            double martinIve = martinSlope * martinIV;
            group.IntrinsicViscosityResults.MartinSlope = (decimal)Extensions.RoundToSignificantDigits(martinIve, 4);
            group.IntrinsicViscosityResults.MartinConstant = (decimal)Extensions.RoundToSignificantDigits(martinSlope, 4);
            martinIve = CalculateHydrodynamicRadius(group.IntrinsicViscosityResults.MolecularWeight ?? 0, martinIV);
            group.IntrinsicViscosityResults.MartinRh = (decimal)Extensions.RoundToSignificantDigits(martinIve, 4);
            group.IntrinsicViscosityResults.MartinRSquared =
                (decimal)Extensions.RoundToSignificantDigits(martinRSquared, 4);

            if (data.Count > 0)
            {
                IntrinsicSettingsViewModel.IntrinsicSettings.SetTemperature(data[0].SensorTemperature_C.RoundToSignificantDigits(4));
                group.IntrinsicViscosityResults.Temperature = IntrinsicSettingsViewModel.IntrinsicSettings.Temperature;
            }

            // The regression line is off; the series points themselves trace the curve.
            return new DataSeries
            {
                SeriesName = "Martin - " + group.GroupName,
                OwnerSeriesId = group.SeriesId,
                Values = new Collection<PlotPoint>(plotPointCollection),
                IsEnabled = IsKaremerPlotEnabled,
                Color = new SolidColorBrush(group.Color),
                IsLine = false,
                MarkerModel = new TriangleMarker2DModel(),
                MarkerSize = group.MarkerSize,
                DashStyle = group.DashStyle,
                LineThickness = group.LineThickness,
                ShowRegressionLine = false,
                RegressionDashStyle = DashStyles.DashDot
            };
        }

        /// <summary>
        /// Builds the averaged (concentration, viscosity) points that the fitted series share. It
        /// reads concentration from the column labelled as concentration and drops zero and
        /// non-finite values. It then merges neighbours within the tolerance and requires at least
        /// two distinct concentrations. On failure groupedPoints is an empty list and errorMessage
        /// says why.
        /// </summary>
        private bool TryGetGroupedConcentrationViscosityPoints(MeasurementSummaryGroupData group, List<MeasurementSummaryData> data,
            out List<(double concentration, double viscosity)> groupedPoints, out string errorMessage)
        {
            groupedPoints = new List<(double concentration, double viscosity)>();
            errorMessage = string.Empty;

            if (group == null || data == null || data.Count == 0)
            {
                errorMessage = "No data available to create an IV series.";
                return false;
            }

            if (group.MediaViscosity <= 0)
            {
                errorMessage = "Media Viscosity is 0 for " + group.GroupName;
                return false;
            }

            // Only the first data row's parameter labels decide which column is read for every
            // row.
            if (!TryResolveConcentrationProperty(data.FirstOrDefault(), out string concentrationPropertyName))
            {
                errorMessage = "Unable to resolve concentration data for IV series.";
                return false;
            }

            HashSet<string> groupRowIds = group.RowIdSet();
            var samplePoints = data
                .Where(d => groupRowIds.Contains(d.RowId))
                .Select(row =>
                {
                    // The concentration is read through the resolved property name, which may be a
                    // parameter column rather than Concentration_mg_mL.
                    bool hasConcentration = TryGetConcentrationValue(row, concentrationPropertyName, out double concentration);
                    return (
                        hasConcentration: hasConcentration,
                        concentration: concentration,
                        viscosity: row.Viscosity_mPa_S);
                })
                .Where(point => point.hasConcentration
                                && Math.Abs(point.concentration) > IntrinsicConcentrationTolerance
                                && !double.IsNaN(point.concentration)
                                && !double.IsInfinity(point.concentration)
                                && !double.IsNaN(point.viscosity)
                                && !double.IsInfinity(point.viscosity))
                .OrderBy(point => point.concentration)
                .ToList();

            if (!samplePoints.Any())
            {
                errorMessage = " Need at least 2 Runs with non - zero distinct concentrations to create an IV series.";
                return false;
            }

            // Walks the sorted points. Each point joins the last cluster when it lies within the
            // tolerance of that cluster's current average; otherwise it starts a new cluster.
            // Example: 1.0, 1.00008 and 1.00012 form one cluster (averages 1.0, then 1.00004),
            // while 2.0 starts another.
            var groups = new List<Tuple<List<double>, List<double>>>();
            foreach (var point in samplePoints)
            {
                if (!groups.Any())
                {
                    groups.Add(Tuple.Create(new List<double> { point.concentration }, new List<double> { point.viscosity }));
                    continue;
                }

                var lastGroup = groups.Last();
                double groupAverage = lastGroup.Item1.Average();
                if (Math.Abs(point.concentration - groupAverage) <= IntrinsicConcentrationTolerance)
                {
                    lastGroup.Item1.Add(point.concentration);
                    lastGroup.Item2.Add(point.viscosity);
                }
                else
                {
                    groups.Add(Tuple.Create(new List<double> { point.concentration }, new List<double> { point.viscosity }));
                }
            }

            // Each cluster becomes one point made of its mean concentration and mean viscosity,
            // and re-sorting keeps the points in ascending order.
            groupedPoints = groups
                .Select(groupData => (
                    concentration: groupData.Item1.Average(),
                    viscosity: groupData.Item2.Average()))
                .OrderBy(point => point.concentration)
                .ToList();

            // A line fit needs at least two distinct concentrations.
            if (groupedPoints.Count < 2)
            {
                errorMessage = " Need at least 2 Runs with non - zero distinct concentrations to create an IV series.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Chooses Param1, Param2 or Param3 when its label contains "Concentration" in any case,
        /// with the first match winning. Otherwise it keeps Concentration_mg_mL. Returns false for
        /// a null row or when the chosen name is not a property of MeasurementSummaryData.
        /// </summary>
        private bool TryResolveConcentrationProperty(MeasurementSummaryData row, out string propertyName)
        {
            propertyName = nameof(MeasurementSummaryData.Concentration_mg_mL);
            if (row == null)
            {
                return false;
            }

            var parameterNames = new List<Tuple<string, string>>
            {
                Tuple.Create(row.Param1Name, nameof(MeasurementSummaryData.Param1)),
                Tuple.Create(row.Param2Name, nameof(MeasurementSummaryData.Param2)),
                Tuple.Create(row.Param3Name, nameof(MeasurementSummaryData.Param3))
            };

            var parameter = parameterNames.FirstOrDefault(item =>
                !string.IsNullOrWhiteSpace(item.Item1)
                && item.Item1.IndexOf("Concentration", StringComparison.OrdinalIgnoreCase) >= 0);
            if (parameter != null)
            {
                propertyName = parameter.Item2;
            }
            // Checked by reflection, so a label pointing at a property name the type lacks fails
            // the lookup.
            return typeof(MeasurementSummaryData).GetProperty(propertyName) != null;
        }

        /// <summary>
        /// Reads the property through a cached accessor. A double, float or decimal value is
        /// converted directly. Any other value is parsed from its ToString text, so numeric text
        /// succeeds and anything else returns false with 0.
        /// </summary>
        private bool TryGetConcentrationValue(MeasurementSummaryData row, string propertyName, out double concentration)
        {
            concentration = 0;
            if (row == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            var accessor = PropertyAccessorCache.GetAccessor(row.GetType(), propertyName);
            if (accessor == null)
            {
                return false;
            }

            var value = accessor(row);
            if (value == null)
            {
                return false;
            }

            if (value is double)
            {
                double v = (double)value;
                concentration = v;
                return true;
            }
            if (value is float)
            {
                concentration = (float)value;
                return true;
            }
            if (value is decimal)
            {
                concentration = Convert.ToDouble((decimal)value);
                return true;
            }
            // This double.TryParse overload uses the current culture, so the decimal separator
            // follows the machine's settings.
            return double.TryParse(value.ToString(), out concentration);
        }

        /// <summary>
        /// Every re-plot in this class goes through the process workflow's IV graph builder.
        /// </summary>
        private void ConstructGraph(PlotConfigurationEvent message)
        {
            ProcessWorkflowViewModel.ConstructGraphIV(message);
        }
        /// <summary>
        /// Replaces the group collection with an empty one only when there is no summary data;
        /// otherwise the collection is left unchanged.
        /// </summary>
        public override void Activate()
        {
            if (!CurrentSummaryDataGridViewModel.MeasurementSummaryData.Any())
            {
                MeasurementSummaryGroupData = new ObservableCollection<MeasurementSummaryGroupData>();
            }
        }

        public void ResetIntrinsicOutputData()
        {
            IntrinsicSettingsViewModel.IntrinsicSettings.ResetValues();
        }

        /// <summary>
        /// Media viscosity is the mean viscosity of the group's qualifying zero-concentration rows.
        /// It is written to both the settings and the group, and becomes 0 when no row qualifies.
        /// Example: zero-concentration viscosities of 0.89, 0.91 and 0.90 give 0.90.
        /// </summary>
        public void CalculateMediaViscosity(MeasurementSummaryGroupData group, List<AnalysisParameters> parameters = null)
        {
            if (group == null)
            {
                return;
            }
            List<double> viscosityList = null;
            if (group.IsReference)
            {
                // Reference groups count zero-concentration rows from any run that has a summary
                // row with a Param1 value.
                HashSet<SummaryRowKey> runsWithParam1 = CurrentSummaryDataGridViewModel.MeasurementSummaryData
                    .Where(d => d.Param1 != null)
                    .ToKeySet(SummaryRowKey.Run);
                viscosityList = group.Rows
                .Where(r => r.Concentration == 0 && runsWithParam1.Contains(SummaryRowKey.Run(r)))
                .Select(s => s.Viscosity)
                .ToList();
            }
            else
            {
                // Non-reference groups use the passed parameters, or else the workflow's
                // _previousParams. With neither, the list stays null and media viscosity becomes
                // 0.
                List<AnalysisParameters> parameterSource = parameters ?? ProcessWorkflowViewModel?._previousParams;
                if (parameterSource != null)
                {
                    viscosityList = group.Rows
                        .Where(m =>
                        {
                            if (m.Concentration != 0) return false;
                            // Builds a label such as "Run 3 - Job 12" from the group row's RunID
                            // and JobID and looks for a parameter entry ending with it.
                            string suffix = "Run " + m.RunID + " - Job " + m.JobID;
                            return parameterSource.Any(pp => pp.FirstColumn.EndsWith(suffix)
                                && pp.SecondColumn != null);
                        })
                        .Select(s => s.Viscosity)
                        .ToList();
                }
            }
            if (viscosityList != null && viscosityList.Count > 0)
            {
                double mediaViscosity = viscosityList.Average();
                IntrinsicSettingsViewModel.IntrinsicSettings.SetMediaViscosity(mediaViscosity);
                group.MediaViscosity = mediaViscosity;
            }
            else
            {
                // Setting 0 makes the fitted and single-point builders reject this group, since
                // they require media viscosity above 0.
                IntrinsicSettingsViewModel.IntrinsicSettings.SetMediaViscosity(0);
                group.MediaViscosity = 0;
            }
        }
    }
}
