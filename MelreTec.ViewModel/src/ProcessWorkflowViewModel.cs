/*
 * Coordinates the processed-data tab. The constructor receives the measurement grid, summary grid,
 * filter and reprocess settings, plot configuration, graph and the intrinsic and injectability
 * workflows, and links them to each other and back to this instance. It subscribes to the event
 * aggregator so the declared IHandle events reach this class. It also hooks the grid's
 * load-complete callback, the summary grid's rebuild event and the theme's IsDarkMode change, so
 * each of those leads back into this class. Drag and drop reorders plot series while keeping a
 * parent series and its children together. After a load, it re-runs the filter, restores a
 * Reload's checked segments and reconciles the selected series. AnalysisType switches which of the
 * three analysis views is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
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

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase, IHandle<FilterRequestEvent>, IHandle<ReprocessRequestEvent>, IHandle<AnalysisParameterEvent>, IHandle<CreateNewSeriesEvent>, IHandle<PlotConfigurationEvent>, IHandle<GraphSelectedGroup>,
        IDragSource, IDropTarget, IHandle<ReprocessSingleRequestEvent>, IHandle<LoadDatabaseEvent>, IHandle<LoadCustomDataEvent>
    {
        public EventHandler AnalyzeNavigation;
        public bool IsMicroViscProData { get; set; } = false;
        public List<AnalysisParameters> _previousParams = new List<AnalysisParameters>();

        private const double UNIV_GAS_CONSTANT = 8.3144598; // J/K/mol

        private const string ProcessedViscosityProperty = "ProcessedViscosity_mPa";
        private const string NoProcessedViscosityMessage = "No processed viscosity yet. Reprocess the data to plot it.";
        private const string NoSampleNamesMessage = "None of the selected runs has a sample name. Choose another X axis to plot them.";
        private const string RunNotFullyAveragedMessage = "Run # needs one point per run. Turn on Segment averaging and choose All segments in Averaging settings.";

        private const string CLEAR_FILTER_TOOLTIP = "Clear filter";
        private const string APPLY_FILTER_TOOLTIP = "Apply filter";
        private const string CLEAR_REPROCESS_TOOLTIP = "Undo reprocess";
        private const string APPLY_REPROCESS_TOOLTIP = "Reprocess all";

        private readonly IEventAggregator _eventAggregator;
        private readonly IAuditRepository _auditRepository;
        private readonly IBusyService _busyService;
        /// <summary>
        /// Read from the preference store once, when the view model is created; the
        /// DefaultPreviewChartType setter writes changes back to the same store.
        /// </summary>
        private string _defaultPreviewChartType = PreviewChartPreferenceStore.Load();

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessWorkflowViewModel"/> class.
        /// </summary>
        public ProcessWorkflowViewModel(IEventAggregator eventAggregator, MeasurementDataGridViewModel measurementDataGridViewModel, SummaryDataGridViewModel summaryDataGridViewModel, FilterSettingsViewModel filterSettingsViewModel, ReprocessSettingsViewModel reprocessSettingsViewModel, GraphViewModel analysisGraph, PlotConfigurationViewModel plotConfigurationViewModel, IntrinsicAnalysisWorkflowViewModel intrinsicAnalysisWorkflowViewModel, InjectabilityAnalysisWorkflowViewModel injectabilityAnalysisWorkflowViewModel, IBusyService busyService)
        {
            this._eventAggregator = eventAggregator;
            // Subscribing registers this instance for every IHandle event it declares, such as
            // filter, reprocess, series-creation and load requests.
            _eventAggregator.Subscribe(this);
            this._busyService = busyService;

            // Must run before ParameterInfo is handed to the plot configuration further down,
            // otherwise that view model would receive the list before it is built.
            InitializeParemeterInfoList();

            // Processsed Tab Graph Setup
            this.MeasurementDataGridViewModel = measurementDataGridViewModel;
            // Back-reference set right after assignment, so anything the grid does later can
            // already reach this workflow.
            this.MeasurementDataGridViewModel.ProcessWorkflowViewModel = this;
            this.SummaryDataGridViewModel = summaryDataGridViewModel;
            this.FilterSettingsViewModel = filterSettingsViewModel;
            this.ReprocessSettingsViewModel = reprocessSettingsViewModel;
            this.AnalysisGraph = analysisGraph;
            this.PlotConfigurationViewModel = plotConfigurationViewModel;
            this.AnalysisGraph.PlotConfigurationViewModel = plotConfigurationViewModel; //set Plot Configuration View Model in analysis graph.

            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();

            this.IntrinsicAnalysisWorkflowViewModel = intrinsicAnalysisWorkflowViewModel;
            this.InjectabilityAnalysisWorkflowViewModel = injectabilityAnalysisWorkflowViewModel;

            this.BasicViewModel = new BasicViewModel(this);

            // ParameterInfo is assigned before UpdateXAndYAxisDataTypes, and the graph copies the
            // X and Y types only after that update, so the graph and the plot configuration start
            // on the same axes.
            this.PlotConfigurationViewModel.ParameterInfo = this.ParameterInfo;
            this.PlotConfigurationViewModel.UpdateXAndYAxisDataTypes();
            this.PlotConfigurationViewModel.GroupConfigChangeEvent += GroupConfigChangeEventHandler;
            this.AnalysisGraph.SetXAndYAxisDataTypes(this.PlotConfigurationViewModel.XAxisDataType, this.PlotConfigurationViewModel.YAxisDataType);

            // The grid is given OnInitializeCompleteAsync, which resets the filter state, restores
            // any Reload baseline and reconciles the series.
            this.MeasurementDataGridViewModel.InitializeCompletedAsync = OnInitializeCompleteAsync;

            // When the grid rebuilds its rows, reapply a highlight if a chart point / legend item is held.
            this.SummaryDataGridViewModel.SummaryDataRebuilt += (s, e) => ReconcileAndApplyHighlight();
            // Supply which series rows are selectable for plotting, so the union is
            // recomputed when a series or the Dependant option changes too.
            this.SummaryDataGridViewModel.SeriesRowIds = () => new HashSet<string>(
                (this.PlotConfigurationViewModel.MeasurementSummaryGroupData ?? Enumerable.Empty<MeasurementSummaryGroupData>()).SelectMany(g => g.RowIdSet()));

            // IsHide starts false, which also means OnInitializeCompleteAsync skips its series
            // reconcile until IsHide is set.
            IsHide = false;
            IsSummaryVisible = false;

            // Series colours are stored explicitly, so remap them whenever the theme
            // actually flips.
            _lastThemeWasDark = ThemeManager.Instance.IsDarkMode;
            // PropertyChangedEventManager holds the subscription weakly, so the ThemeManager
            // singleton does not keep this view model alive. Passing string.Empty listens to every
            // property, and ThemeManager_PropertyChanged filters for IsDarkMode.
            PropertyChangedEventManager.AddHandler(ThemeManager.Instance, ThemeManager_PropertyChanged, string.Empty);

            // All three flags start true here. OnInitializeCompleteAsync later clears
            // IsInjectability and IsIntrinsic, and SetAnalysisType keeps exactly one of them set.
            this.IsBasic = true;
            this.IsInjectability = true;
            this.IsIntrinsic = true;
            this.PlotConfigurationViewModel.Parent = this;
            this.IsFilterVisible = true;

            // These setters forward straight to SummaryDataGridViewModel, so they can only run
            // after that view model was assigned above.
            this.IsGroupByAll = false; //start as unchecked
            this.IsGroupByTemperature = true;
            this.IsGroupByShearRate = true;

            // Starts with segment averaging and the default margins from AverageModalViewModel;
            // both margins are forwarded to the summary grid by their setters.
            this.AvgType = AverageType.Segment;
            this.TempMargin = AverageModalViewModel.DefaultTempMargin;
            this.ShearMargin = AverageModalViewModel.DefaultShearMargin;

            // Back-references let both analysis workflows reach this view model and its plot
            // configuration.
            this.IntrinsicAnalysisWorkflowViewModel.ProcessWorkflowViewModel = this;
            this.InjectabilityAnalysisWorkflowViewModel.ProcessWorkflowViewModel = this;

            this.IsFilter = false;
            this.IsReprocessed = false;

            //Build Summary Data
            this.DoSummary();
        }

        #region dragdrop
        /// <summary>
        /// The dragged item itself becomes the drag data, which TryGetSeriesDrop later casts back
        /// to a series; an item of any other type makes every drop be rejected.
        /// </summary>
        public void StartDrag(IDragInfo dragInfo)
        {
            dragInfo.Effects = DragDropEffects.Move;
            dragInfo.Data = dragInfo.SourceItem;
        }

        /// <summary>
        /// Every drag may start; the series rules are applied only while hovering and when
        /// dropping.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            return true;
        }

        public void Dropped(IDropInfo dropInfo)
        {
        }

        public void DragCancelled()
        {
        }

        /// <summary>
        /// Returning false tells the drag-drop library that this handler did not deal with the
        /// exception.
        /// </summary>
        public bool TryCatchOccurredException(Exception exception)
        {
            return false;
        }

        public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
        {
        }

        public void DragOver(IDropInfo dropInfo)
        {
            // Uses the same test as Drop, so the Move cursor appears exactly where Drop will act.
            dropInfo.Effects = TryGetSeriesDrop(dropInfo, out _, out _) ? DragDropEffects.Move : DragDropEffects.None;
        }

        public void Drop(IDropInfo dropInfo)
        {
            // Drop applies the rule itself and ignores an invalid drop, rather than relying on the
            // cursor that DragOver showed.
            if (!TryGetSeriesDrop(dropInfo, out var source, out var target)) return;

            var groups = this.PlotConfigurationViewModel.MeasurementSummaryGroupData;
            // A non-null parent means the source is a child series. Null means it is a top-level
            // series, which may have children of its own.
            var sourceParent = SeriesFamily.ParentOf(groups, source);

            if (sourceParent != null)
            {
                // Dropping a child. Onto its own parent moves it to the top of the
                // family; onto a sibling moves it to that sibling's place.
                var oldIndex = groups.IndexOf(source);
                // Example: with [P, A, B, C], where A, B and C are children of P, dropping C onto
                // P gives old 3 and new 1, so the list becomes [P, C, A, B]. Dropping A onto C
                // gives old 1 and new 3, so it becomes [P, B, C, A].
                var newIndex = ReferenceEquals(target, sourceParent) ? groups.IndexOf(sourceParent) + 1 : groups.IndexOf(target);
                // Example: dropping the first child A onto its parent P gives old 1 and new 1, so
                // nothing moves and the selection is left as it was.
                if (oldIndex == newIndex) return;

                groups.Move(oldIndex, newIndex);
            }
            else
            {
                // Dropping a parent. Its whole family moves next to the family of the
                // series it was dropped onto.
                MoveSeriesFamily(source, SeriesFamily.ParentOf(groups, target) ?? target);
            }

            // Reached only after something moved; the dragged series becomes the selected one.
            this.PlotConfigurationViewModel.SelectedGroup = source;
        }

        /// <summary>A series can be dropped onto another series: a child onto its own
        /// parent or a sibling, a parent onto any series outside its own family.
        /// Anything else cancels.</summary>
        private bool TryGetSeriesDrop(IDropInfo dropInfo, out MeasurementSummaryGroupData source,
                                      out MeasurementSummaryGroupData target)
        {
            // Data holds the SourceItem that StartDrag stored.
            source = dropInfo.Data as MeasurementSummaryGroupData;
            target = dropInfo.TargetItem as MeasurementSummaryGroupData;
            // Non-series items, and a series dropped onto itself, are rejected.
            if (source == null || target == null || ReferenceEquals(source, target)) return false;

            var groups = this.PlotConfigurationViewModel.MeasurementSummaryGroupData;
            var sourceParent = SeriesFamily.ParentOf(groups, source);

            if (sourceParent != null)
            {
                // A child stays within its own family.
                return ReferenceEquals(target, sourceParent)
                    || ReferenceEquals(SeriesFamily.ParentOf(groups, target), sourceParent);
            }

            // A parent cannot land inside its own family.
            var lands = SeriesFamily.ParentOf(groups, target) ?? target;
            // lands is the root of the target's family: the target's parent, or the target itself
            // when it has none. Example: with parent P and child p1, dragging P onto p1 gives
            // lands P and is rejected; dragging P onto another parent Q, or onto Q's child, gives
            // lands Q and is accepted.
            return !ReferenceEquals(lands, source);
        }

        /// <summary>
        /// Moves a whole series family together, so a parent cannot be separated from
        /// its children, or end up interleaved with another parent's children, by
        /// dragging its row.
        /// </summary>
        private void MoveSeriesFamily(MeasurementSummaryGroupData root, MeasurementSummaryGroupData targetRoot)
        {
            var groups = this.PlotConfigurationViewModel.MeasurementSummaryGroupData;
            var family = SeriesFamily.FamilyOf(groups, root);

            // Comparing the two roots' positions decides the direction. Both branches move the
            // members one at a time, in the order FamilyOf returns them.
            if (groups.IndexOf(root) < groups.IndexOf(targetRoot))
            {
                // Moving forwards: the family lands behind the target's family.
                var index = SeriesFamily.LastIndexOfFamily(groups, targetRoot);
                // Each move takes an item from in front of the index, so the same index keeps
                // pointing just past the target family. Example: [P, p1, Q, q1] with family [P,
                // p1] and index 3 becomes [p1, Q, q1, P] and then [Q, q1, P, p1].
                foreach (var member in family) groups.Move(groups.IndexOf(member), index);
            }
            else
            {
                // Moving backwards: the family lands in front of the target.
                int index = groups.IndexOf(targetRoot);
                // Example: [Q, q1, P, p1] with family [P, p1] and index 0 becomes [P, Q, q1, p1]
                // and then [P, p1, Q, q1], so the family sits in front of the target's whole
                // family.
                foreach (var member in family) groups.Move(groups.IndexOf(member), index++);
            }
        }

        public void DragEnter(IDropInfo dropInfo)
        {
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }
        #endregion

        #region initialize
        /// <summary>
        /// Runs once the processed data has finished loading.
        /// </summary>
        private async Task OnInitializeCompleteAsync()
        {
            // The load starts with the intrinsic and injectability views switched off.
            this.IsInjectability = false;
            this.IsIntrinsic = false;

            // Captured before the filter runs, so the reconcile at the end can keep the same
            // series if it still exists.
            var previouslySelected = this.PlotConfigurationViewModel.SelectedGroup;

            // Both flags are cleared before ToggleFilterAsync, so the toggle always sees IsFilter
            // false.
            this.IsFilter = false;
            this.IsReprocessed = false;

            var ok = await ToggleFilterAsync();
            if (!ok)
            {
                // A failed toggle throws only when there are processed rows. With an empty or
                // missing list, loading carries on: the baseline restore is skipped because ok is
                // false, and only the series reconcile can still run.
                if (this.MeasurementDataGridViewModel.MeasurementProcessedData?.Count > 0)
                {
                    throw new InvalidOperationException("The selected data could not finish initializing.");
                }
            }

            // Put the grid back the way it was shown.
            var reloadBaseline = this.MeasurementDataGridViewModel.PendingReloadBaseline;
            // A restore needs both a successful toggle and a baseline left by a Reload; without a
            // baseline the grid keeps the state the toggle produced.
            if (ok && reloadBaseline != null)
            {
                await RestoreReloadBaselineAsync(reloadBaseline);
            }

            // Rebuild the condition series against the new rows under `previouslySelected`.
            if (IsHide) ReconcileSeriesWithSummary(previouslySelected);
        }

        /// <summary>
        /// Puts the processed grid back the way it was displayed before a Reload: which
        /// segments were kept and whether the filter was active.
        /// </summary>
        private async Task RestoreReloadBaselineAsync(MeasurementDataGridViewModel.ReloadBaseline baseline)
        {
            var grid = this.MeasurementDataGridViewModel;

            // Segments in the baseline keep the check they had; the others keep their
            // current selection.
            var keptSegments = new HashSet<(string ID, int RunID, int Segment)>();
            // Becomes true once any current row was also loaded in the baseline, which means the
            // reloaded rows overlap what was shown.
            var reloadedAfterDisplay = false;
            foreach (var row in grid.MeasurementProcessedData)
            {
                var key = (row.ID, row.RunID, row.Segment);
                bool wasLoaded = baseline.Loaded.Contains(key);
                reloadedAfterDisplay |= wasLoaded;

                // Example: a row in baseline.Loaded but not in baseline.Checked is dropped even if
                // it is selected now. A row missing from baseline.Loaded is kept only if it is
                // selected now.
                if (wasLoaded ? baseline.Checked.Contains(key) : row.IsSelected)
                {
                    keptSegments.Add(key);
                }
            }

            // Leave the display alone when none of its rows is in the baseline, or when
            // the filter was on and the checks already match.
            bool unchanged = !reloadedAfterDisplay
                || (baseline.IsFilter && keptSegments.SetEquals(grid.CaptureCheckedSegments()));
            // Returning here skips both the filter step and the summary request.
            if (unchanged) return;

            // Restore what was shown when it was unfiltered. An already-filtered display
            // instead gets the Reload's fresh rows under the Reload's settings, which
            // are still in place because nothing has changed them since.
            if (!baseline.IsFilter)
            {
                // Only an unfiltered baseline re-runs the filter. A failure throws the same error
                // as OnInitializeCompleteAsync.
                bool filtered = await grid.FilterAsync(
                    this.FilterSettingsViewModel.CreateFilterEvent(true));
                if (!filtered)
                {
                    throw new InvalidOperationException("The selected data could not finish initializing.");
                }
                this.IsFilter = false; // leave the unfiltered state Reload asked for
            }

            // The checks are restored after the filter step, and the summary is requested
            // afterwards so it reflects the restored checks.
            grid.RestoreCheckedSegments(keptSegments);
            await RequestSummaryDataAsync();
        }

        /// <summary>
        /// Called when a rebuild lands. Rebuilds the condition series against the new
        /// rows, then applies the held highlight.
        /// </summary>
        private void ReconcileAndApplyHighlight()
        {
            // Series references are reconciled only when series exist. ApplyHighlight runs either
            // way, so it always sees the rebuilt rows.
            if (this.PlotConfigurationViewModel.MeasurementSummaryGroupData?.Count > 0)
            {
                ReconcileSeriesReferences();
                this.PlotConfigurationViewModel.RefreshSeriesSummaries();
            }

            // Re-runs the held highlight against the reconciled rows (or drops it if
            // the held item's group no longer exists).
            ApplyHighlight();
        }

        /// <summary>
        /// Reconciles the condition series after the grid rebuilds. If none remain the
        /// plot is cleared; if the previous series is gone the selection falls back to
        /// the first one. Applying the highlight is left to the caller.
        /// </summary>
        private void ReconcileSeriesWithSummary(MeasurementSummaryGroupData previouslySelected)
        {
            var groups = this.PlotConfigurationViewModel.MeasurementSummaryGroupData;
            // With no series left, the graph and the charts are cleared and the highlight is
            // reapplied before returning, since no selection can be restored.
            if (groups.Count == 0)
            {
                // No series left to show.
                this.AnalysisGraph.ClearDataSeries();
                ClearAllCharts();
                ApplyHighlight();
                return;
            }

            // Example: if the rebuild removed the previously selected series, or nothing was
            // selected, the first series becomes selected.
            var selection = (previouslySelected != null && groups.Contains(previouslySelected))
                ? previouslySelected : groups.First();
            this.PlotConfigurationViewModel.RestoreSelection(selection);
        }
        #endregion

        private void InitializeParemeterInfoList()
        {
            // The order of these entries is the order stored in ParameterInfo, which the
            // constructor hands to the plot configuration.
            var infoList = new List<Tuple<string, string, string, string, string>>();
            //       <Variable Name, Display Name, Unit, Stdev,           Range>
            infoList.Add(new Tuple<string, string, string, string, string>("SensorTemperature_C", "Chip Temperature", "C", "TemperatureStandardDeviation", "TemperatureRange"));
            infoList.Add(new Tuple<string, string, string, string, string>("ShearRate_1_S", "App. Shear Rate", "1/s", "ShearRateStandardDeviation", "ShearRateRange"));
            infoList.Add(new Tuple<string, string, string, string, string>("Viscosity_mPa_S", "Viscosity", "mPa-S", "StandardDeviation", "Range"));
            infoList.Add(new Tuple<string, string, string, string, string>("TrueShearRate_1_S", "True Shear Rate", "1/s", "ShearRateStandardDeviation", "ShearRateRange"));
            infoList.Add(new Tuple<string, string, string, string, string>("True_Viscosity_mPa_S", "True Viscosity", "mPa-S", "StandardDeviation", "Range"));
            infoList.Add(new Tuple<string, string, string, string, string>("InverseKelvin_1_K", "Inverse Kelvin", "1/K", "", ""));
            infoList.Add(new Tuple<string, string, string, string, string>("Segment_Double", "Segment #", "", "", ""));
            infoList.Add(new Tuple<string, string, string, string, string>("FlowRate_ul_min", "Flow Rate", "ul/min", "", ""));
            // Processed viscosity has its own standard-deviation and range properties, while raw
            // and true viscosity share StandardDeviation and Range.
            infoList.Add(new Tuple<string, string, string, string, string>(ProcessedViscosityProperty, "Processed Viscosity", "mPa-S", "ProcessedStandardDeviation", "ProcessedRange"));
            infoList.Add(new Tuple<string, string, string, string, string>("ShearStress_Pa", "Shear Stress", "Pa", "", ""));
            this.ParameterInfo = infoList;
        }

        #region Chart Theme Remapping

        // Tracks the last applied brightness so a re-fire of the event for the same
        // value doesn't trigger a redundant remap pass.
        private bool _lastThemeWasDark;

        private void ThemeManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsDarkMode changes trigger a remap, because the subscription receives
            // notifications for every property.
            if (e.PropertyName == nameof(ThemeManager.IsDarkMode))
            {
                RemapSeriesColorsForTheme();
            }
        }

        /// <summary>
        /// Walks the in-memory MeasurementSummaryGroupData list and remaps every
        /// series' Color to the equivalent on the new theme's palette. No-op when
        /// brightness didn't actually change.
        /// </summary>
        private void RemapSeriesColorsForTheme()
        {
            var isDark = ThemeManager.Instance.IsDarkMode;
            // Example: two IsDarkMode notifications that both report dark remap the colours only
            // once, since the second finds _lastThemeWasDark already true.
            if (isDark == _lastThemeWasDark) return;

            var groups = this.PlotConfigurationViewModel?.MeasurementSummaryGroupData;
            var anyChanged = false;
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    // Each colour is mapped from the old brightness to the new one, so
                    // _lastThemeWasDark must still hold the old value here.
                    var remapped = ThemeManager.RemapSeriesColor(group.Color, _lastThemeWasDark, isDark);
                    if (remapped != group.Color)
                    {
                        group.Color = remapped;
                        anyChanged = true;
                    }
                }
            }

            // Updated even when there are no groups, so the next flip is compared against the
            // current theme.
            _lastThemeWasDark = isDark;

            // Republish + refresh when anything actually changed so charts repaint.
            if (anyChanged)
            {
                // Charts are republished and the highlight reapplied only if at least one colour
                // actually changed.
                PublishConfiguration(true, false);
                ApplyHighlight();
            }
        }

        #endregion

        #region Properties

        public MeasurementDataGridViewModel MeasurementDataGridViewModel { get; set; } //processed tab
        public SummaryDataGridViewModel SummaryDataGridViewModel { get; set; } //processed tab
        public FilterSettingsViewModel FilterSettingsViewModel { get; set; }
        public ReprocessSettingsViewModel ReprocessSettingsViewModel { get; set; }

        private PlotConfigurationViewModel _plotConfigurationViewModel;
        public PlotConfigurationViewModel PlotConfigurationViewModel
        {
            get { return this._plotConfigurationViewModel; }
            set
            {
                // The change notification fires only when a different instance is assigned.
                if (!ReferenceEquals(this._plotConfigurationViewModel, value))
                {
                    this._plotConfigurationViewModel = value;
                    this.NotifyOfPropertyChange(() => this.PlotConfigurationViewModel);
                }
            }
        }

        public IntrinsicAnalysisWorkflowViewModel IntrinsicAnalysisWorkflowViewModel { get; set; }
        public InjectabilityAnalysisWorkflowViewModel InjectabilityAnalysisWorkflowViewModel { get; set; }
        public BasicViewModel BasicViewModel { get; set; }

        /// <summary>
        /// Each command is obtained from CommandCache under this instance and its own name, and
        /// delegates to a method of this workflow.
        /// </summary>
        public ICommand SelectAllClicked => CommandCache.GetOrCreate(this, nameof(SelectAllClicked), _ =>
        {
            SelectAllNonPriming();
        });

        public ICommand ReprocessSingleClicked => CommandCache.GetOrCreate(this, nameof(ReprocessSingleClicked), _ =>
        {
            ProcessSingle();
        });

        public ICommand ToggleFilterClicked => CommandCache.GetOrCreate(this, nameof(ToggleFilterClicked), _ =>
        {
            ToggleFilter();
        });

        public ICommand ToggleReprocessClicked => CommandCache.GetOrCreate(this, nameof(ToggleReprocessClicked), _ =>
        {
            ToggleReprocess();
        });

        public ICommand ReprocessParameterClicked => CommandCache.GetOrCreate(this, nameof(ReprocessParameterClicked), _ =>
        {
            PublishReprocessRequest();
        });

        public ICommand FilterParameterClicked => CommandCache.GetOrCreate(this, nameof(FilterParameterClicked), _ =>
        {
            PublishFilterRequest();
        });

        public ICommand ToggleSegmentAverageClicked => CommandCache.GetOrCreate(this, nameof(ToggleSegmentAverageClicked), _ =>
        {
            this.ToggleSegmentAverage();
        });

        public ICommand SegmentAverageParameterClicked => CommandCache.GetOrCreate(this, nameof(SegmentAverageParameterClicked), _ =>
        {
            this.ShowAverageModal();
        });

        public ICommand ExportToCsvCommand => CommandCache.GetOrCreate(this, nameof(ExportToCsvCommand), _ =>
        {
            this.ExportToCsv();
        });

        public ICommand ExportToExcelCommand => CommandCache.GetOrCreate(this, nameof(ExportToExcelCommand), _ =>
        {
            this.ExportToExcel();
        });

        public ICommand CreateNewSeriesClicked => CommandCache.GetOrCreate(this, nameof(CreateNewSeriesClicked), _ =>
        {
            // Build the new series then open its editor straight away.
            var groups = this.PlotConfigurationViewModel.MeasurementSummaryGroupData;
            // The snapshot compares by reference, so the new series is found even if it compares
            // equal to an existing one.
            var existing = new HashSet<MeasurementSummaryGroupData>(groups, ReferenceEqualityComparer.Instance);
            // Example: with [A, B], creating C makes C the first group missing from the snapshot,
            // and its editor opens. If creation returns false, no editor opens.
            if (AddSelectedRowsToNewGroup(new CreateNewSeriesEvent()) && groups.Count() > 0)
            {
                ShowSummaryModal(groups.FirstOrDefault(g => !existing.Contains(g)));
            }
        });

        public void RefreshCurrentAnalysisGraph()
        {
            // Without a selected series there is nothing to redraw.
            if (this.PlotConfigurationViewModel?.SelectedGroup == null) return;
            PublishConfiguration(true, false);
        }

        public ICommand LoadReferenceDataClicked => CommandCache.GetOrCreate(this, nameof(LoadReferenceDataClicked), _ =>
        {
            this.LoadReferenceSeriesClicked();
        });

        public ICommand SaveReferenceDataClicked => CommandCache.GetOrCreate(this, nameof(SaveReferenceDataClicked), _ =>
        {
            this.SaveReferenceSeriesClicked();
        });

        public AnalysisType AnalysisType
        {
            get { return _analysisType; }
            set
            {
                // Setting the property always refreshes the graph; call SetAnalysisType directly
                // to switch without a refresh.
                SetAnalysisType(value, refreshGraph: true);
            }
        }

        public void SetAnalysisType(AnalysisType value, bool refreshGraph)
        {
            // Each branch sets all three Is flags and both settings flags, leaving exactly one
            // analysis active, and BasicViewModel is enabled only for Basic. Example:
            // IntrinsicViscosity gives IsBasic false, IsIntrinsic true and IsInjectability false.
            _analysisType = value;
            if (value == AnalysisType.Basic)
            {
                this.BasicViewModel.IsEnabled = true;
                // IsWRM follows the selected series, and is false when nothing is selected.
                this.BasicViewModel.IsWRM = this.PlotConfigurationViewModel.SelectedGroup?.IsWrmData ?? false;
                this.IntrinsicAnalysisWorkflowViewModel.IntrinsicSettingsViewModel.IsIntrinsic = false;
                this.InjectabilityAnalysisWorkflowViewModel.InjectionSettingsViewModel.IsInjectability = false;
                this.IsBasic = true;
                this.IsIntrinsic = false;
                this.IsInjectability = false;
            }
            else if (value == AnalysisType.IntrinsicViscosity)
            {
                this.BasicViewModel.IsEnabled = false;
                this.IntrinsicAnalysisWorkflowViewModel.IntrinsicSettingsViewModel.IsIntrinsic = true;
                this.InjectabilityAnalysisWorkflowViewModel.InjectionSettingsViewModel.IsInjectability = false;
                this.IsBasic = false;
                this.IsIntrinsic = true;
                this.IsInjectability = false;
                // The workflow is focused on the current selection, which may be null, and is told
                // whether to redraw.
                this.IntrinsicAnalysisWorkflowViewModel.SetFocusedRow(this.PlotConfigurationViewModel.SelectedGroup, refreshGraph);
            }
            else if (value == AnalysisType.Injectability)
            {
                this.BasicViewModel.IsEnabled = false;
                this.InjectabilityAnalysisWorkflowViewModel.InjectionSettingsViewModel.IsInjectability = true;
                this.IntrinsicAnalysisWorkflowViewModel.IntrinsicSettingsViewModel.IsIntrinsic = false;
                this.IsBasic = false;
                this.IsIntrinsic = false;
                this.IsInjectability = true;
                this.InjectabilityAnalysisWorkflowViewModel.SetFocusedRow(this.PlotConfigurationViewModel.SelectedGroup, refreshGraph);
            }
            else
            {
                throw new Exception($"Unhandled Analysis Type: {value}");
            }
        }

        public GraphViewModel AnalysisGraph
        {
            get { return _analysisGraph; }
            set
            {
                _analysisGraph = value;
                NotifyOfPropertyChange("AnalysisGraph");
            }
        }

        public bool IsFilterVisible
        {
            get { return _isFilterVisible; }
            set
            {
                _isFilterVisible = value;
                NotifyOfPropertyChange("IsFilterVisible");
            }
        }

        /// <summary>The chart types offered by the Results preview selector.</summary>
        public IReadOnlyList<string> PreviewChartTypes => PreviewGraphViewModel.AllChartTypes;

        /// <summary>
        /// User preference for the default preview chart type. Persisted immediately so
        /// the next app launch starts with this type. Unknown values are ignored.
        /// </summary>
        public string DefaultPreviewChartType
        {
            get => _defaultPreviewChartType;
            set
            {
                // Unchanged values return before saving, and values outside AllChartTypes are
                // ignored, so this setter only saves a listed type.
                if (value == _defaultPreviewChartType) return;
                if (!PreviewGraphViewModel.AllChartTypes.Contains(value)) return;

                _defaultPreviewChartType = value;
                // Saved before the notification, so the preference is already persisted if a
                // listener throws.
                PreviewChartPreferenceStore.Save(value);
                NotifyOfPropertyChange(nameof(DefaultPreviewChartType));
            }
        }

        public bool IsGroupByTemperature
        {
            get { return _isGroupByTemperature; }
            set
            {
                _isGroupByTemperature = value;
                // Forwards to the summary grid without raising a change notification of its own;
                // the other grouping and margin setters below do the same.
                this.SummaryDataGridViewModel.IsGroupByTemperature = value;
            }
        }
        public bool IsGroupByAll
        {
            get { return _isGroupByAll; }
            set
            {
                _isGroupByAll = value;
                this.SummaryDataGridViewModel.IsGroupByAll = value;
            }
        }

        public bool IsGroupByShearRate
        {
            get { return _isGroupByShearRate; }
            set
            {
                _isGroupByShearRate = value;
                this.SummaryDataGridViewModel.IsGroupByShearRate = value;
            }
        }

        public double TempMargin
        {
            get { return _tempMargin; }
            set
            {
                _tempMargin = value;
                this.SummaryDataGridViewModel.TempMargin = value;
            }
        }
        public double ShearMargin
        {
            get { return _shearMargin; }
            set
            {
                _shearMargin = value;
                this.SummaryDataGridViewModel.ShearMargin = value;
            }
        }

        public bool IsBasic
        {
            get { return _isBasic; }
            set
            {
                _isBasic = value;
                NotifyOfPropertyChange("IsBasic");
            }
        }

        public bool IsInjectability
        {
            get { return _isInjectability; }
            set
            {
                _isInjectability = value;
                NotifyOfPropertyChange("IsInjectability");
            }
        }

        public bool IsIntrinsic
        {
            get { return _isIntrinsic; }
            set
            {
                _isIntrinsic = value;
                NotifyOfPropertyChange("IsIntrinsic");
            }
        }

        /// <summary>
        /// True only while there is at least one series and additional analysis has not been
        /// opened.
        /// </summary>
        public bool PulseAdditionalAnalysis => _hasAnySeries && !_additionalAnalysisOpened;

        private void SetHasAnySeries(bool value)
        {
            _hasAnySeries = value;
            // PulseAdditionalAnalysis is computed from this field, so its notification is raised
            // here.
            NotifyOfPropertyChange(nameof(PulseAdditionalAnalysis));
        }

        public void MarkAdditionalAnalysisOpened()
        {
            // Repeat calls return early and raise no notification.
            if (_additionalAnalysisOpened) return;
            _additionalAnalysisOpened = true;
            NotifyOfPropertyChange(nameof(PulseAdditionalAnalysis));
        }

        private AnalysisType _analysisType;
        private GraphViewModel _analysisGraph;
        private bool _isFilterVisible;
        private bool _isGroupByTemperature;
        private bool _isGroupByAll;
        private bool _isGroupByShearRate;
        private double _tempMargin;
        private double _shearMargin;
        private bool _isBasic;
        private bool _isInjectability;
        private bool _isIntrinsic;
        private bool _hasAnySeries = false;
        private bool _additionalAnalysisOpened = false;
        #endregion

        #region Helper Methods
        private bool _isSummaryVisible = false;
        private AverageType _avgType;
        private bool _isFilter;
        private bool _isReprocessed;
        private List<string> _xAxisDataType;
        private List<string> _yAxisDataType;
        private bool _isHide;
        private int _summaryGeneration;
        #endregion
    }
}
