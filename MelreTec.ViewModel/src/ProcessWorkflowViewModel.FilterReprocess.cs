/*
 * This partial view model runs the data-processing step and the hand-off to analysis. It covers
 * the R2 filter, reprocessing of either the whole data set or the single focused segment, segment
 * averaging, switching between the processing and analysis views, merging loaded reference data,
 * and export. Filtering and reprocessing share the IsFilter and IsReprocessed flags.
 * ToggleFilterAsync undoes reprocessing before it filters, and ToggleReprocessAsync clears the
 * filter before it reprocesses. The async void wrappers catch exceptions and show them in a
 * dialog, while the Task-returning versions let callers such as ProcessSingle await the outcome.
 * Most user actions are recorded through _auditRepository.
 */
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase, IHandle<FilterRequestEvent>, IHandle<ReprocessRequestEvent>, IHandle<AnalysisParameterEvent>, IHandle<CreateNewSeriesEvent>, 
        IHandle<PlotConfigurationEvent>, IHandle<GraphSelectedGroup>, IDragSource, IDropTarget, IHandle<ReprocessSingleRequestEvent>, IHandle<LoadDatabaseEvent>, IHandle<LoadCustomDataEvent>
    {
        /// <summary>
        /// Builds a series by driving CreateNewSeriesModalViewModel's commands in code, without
        /// ever showing the dialog. It snapshots the existing series, publishes
        /// CreateNewSeriesEvent, and finds the new series. It can then add a WRM stage and an
        /// injectability analysis, and finally publishes the plot configuration.
        /// </summary>
        public void CreateExpressSeries(string seriesName, bool applyWRM, bool generateIF)
        {
            // Record which series exist before creating the new one, so the new one
            // can be picked out afterwards. Compared by reference.
            System.Collections.Generic.HashSet<MeasurementSummaryGroupData> existing =
                new System.Collections.Generic.HashSet<MeasurementSummaryGroupData>(
                    PlotConfigurationViewModel.MeasurementSummaryGroupData,
                    System.Collections.Generic.ReferenceEqualityComparer.Instance);

            // The lookup below only finds the new series if the handler has added it by the time
            // this call returns. If it hasn't, focus stays null and the error path below is taken.
            _eventAggregator.PublishOnUIThread(new CreateNewSeriesEvent { SeriesName = seriesName });

            // First series that wasn't there before.
            MeasurementSummaryGroupData focus = PlotConfigurationViewModel.MeasurementSummaryGroupData
                .FirstOrDefault(g => !existing.Contains(g));

            // The modal is constructed only to reuse its commands and is disposed at the end of
            // the using block.
            using (var modal = new CreateNewSeriesModalViewModel(_eventAggregator, SummaryDataGridViewModel, this))
            {
                modal.FocusedRow = focus;

                // Null when the collection gained no series that was absent from the snapshot.
                if (modal.FocusedRow == null)
                {
                    new DialogService().ShowErrorMessage("Express series could not be initialized.");
                    return;
                }

                // Running the WRM command can move FocusedRow. Whatever it leaves there is taken
                // below as the WRM stage.
                if (applyWRM)
                    modal.CreateWRMSeriesClicked.Execute(null);

                if (generateIF)
                {
                    // The injectability analysis must run on the newly created series, so
                    // FocusedRow is put back on it. When applyWRM is false, wrmStage and focus are
                    // the same series.
                    var wrmStage = modal.FocusedRow;
                    modal.FocusedRow = focus;
                    modal.ApplyInjectabilityAnalysisClicked.Execute(null);

                    // If the IF step left focus on the new series, go back to the WRM stage.
                    if (ReferenceEquals(modal.FocusedRow, focus))
                        modal.FocusedRow = wrmStage;
                }

                // Publishes the configuration for whichever row the steps above left focused.
                modal.PublishPlotConfigurationEvent();
            }
        }

        public bool IsSummaryVisible
        {
            get
            {
                return _isSummaryVisible;
            }
            set
            {
                _isSummaryVisible = value;
                NotifyOfPropertyChange(() => IsSummaryVisible);
            }
        }

        /// <summary>
        /// Charts are cleared only when the value actually changes. Grouping and notifications run
        /// on every set, including a set to the same value.
        /// </summary>
        public AverageType AvgType
        {
            get
            {
                return _avgType;
            }
            set
            {
                // Averaging settings may have changed. Clear any existing series.
                if (value != _avgType)
                {
                    ClearAllCharts();
                }

                _avgType = value;
                // Segments are regrouped for the new averaging mode even when the mode is
                // unchanged.
                TryGroupSegments();
                NotifyOfPropertyChange(() => AvgType);
                // IsAverageSegment is derived from AvgType, so it needs its own change
                // notification to refresh bindings.
                NotifyOfPropertyChange(() => IsAverageSegment);
            }
        }

        public bool IsAverageSegment => AvgType == AverageType.Segment;

        public bool IsAnyDataSelected => MeasurementDataGridViewModel.SelectedItems.Count > 0;

        public bool IsFilter
        {
            get
            {
                return _isFilter;
            }
            set
            {
                // The tooltip always describes the opposite action. While the filter is on, the
                // button offers to clear it.
                _isFilter = value;
                NotifyOfPropertyChange(() => IsFilter);

                FilterToolTip = _isFilter ? CLEAR_FILTER_TOOLTIP : APPLY_FILTER_TOOLTIP;
                NotifyOfPropertyChange(() => FilterToolTip);
            }
        }

        public string FilterToolTip
        {
            get; private set;
        }

        public bool IsReprocessed
        {
            get
            {
                return _isReprocessed;
            }
            set
            {
                // Follows the same pattern as IsFilter: when reprocessed, the tooltip offers to
                // undo the reprocessing.
                _isReprocessed = value;
                NotifyOfPropertyChange(() => IsReprocessed);

                ReprocessToolTip = _isReprocessed ? CLEAR_REPROCESS_TOOLTIP : APPLY_REPROCESS_TOOLTIP;
                NotifyOfPropertyChange(() => ReprocessToolTip);
            }
        }

        public string ReprocessToolTip
        {
            get; private set;
        }

        public List<string> XAxisDataType
        {
            get
            {
                return _xAxisDataType;
            }
            set
            {
                _xAxisDataType = value;
                NotifyOfPropertyChange(() => XAxisDataType);
            }
        }
        public List<string> YAxisDataType
        {
            get
            {
                return _yAxisDataType;
            }
            set
            {
                _yAxisDataType = value;
                NotifyOfPropertyChange(() => YAxisDataType);
            }
        }

        /// <summary>
        /// True means the analysis view. The summary grid is shown, and the filter panel and
        /// measurement grid are hidden. False reverses those four visibilities.
        /// </summary>
        public bool IsHide
        {
            get
            {
                return _isHide;
            }
            set
            {
                _isHide = value;
                IsSummaryVisible = value;
                SummaryDataGridViewModel.IsVisible = value;
                IsFilterVisible = !value;
                this.MeasurementDataGridViewModel.IsVisible = !value;
                
                // On entering analysis, the mode resets to basic, the intrinsic and injectability
                // flags are turned off, and summary column filters are cleared before the summary
                // is rebuilt.
                if (value)
                {
                    IsBasic = true;
                    IntrinsicAnalysisWorkflowViewModel.IntrinsicSettingsViewModel.IsIntrinsic = false;
                    InjectabilityAnalysisWorkflowViewModel.InjectionSettingsViewModel.IsInjectability = false;
                    this.SummaryDataGridViewModel.ClearAllColumnFilters();

                    // Captured before RequestSummaryData rebuilds the summary, so
                    // ReconcileSeriesWithSummary receives the selection as it stood beforehand.
                    var selectedBeforeReport = PlotConfigurationViewModel.SelectedGroup;

                    RequestSummaryData();
                    SummaryDataGridViewModel.ExpandAllEvent?.Invoke(this, null);
                    MeasurementDataGridViewModel.ExpandAllEvent?.Invoke(this, null);

                    ReconcileSeriesWithSummary(selectedBeforeReport);
                }
                // Raised when entering and when leaving the analysis view.
                AnalyzeNavigation?.Invoke(this, null);
                NotifyOfPropertyChange(() => IsHide);
            }
        }

        private void SelectAllNonPriming()
        {
            MeasurementDataGridViewModel.SelectAllNoPriming();
        }

        /// <summary>
        /// Reprocesses the single focused segment with the current reprocess
        /// settings, then restores the checked segments.
        /// </summary>
        private async void ProcessSingle()
        {
            // Nothing happens while another operation is busy, or when there is no processed data
            // or no focused row.
            if (_busyService.IsBusy)
                return;

            if (MeasurementDataGridViewModel.MeasurementProcessedData == null
                || MeasurementDataGridViewModel.FocusedRow == null)
            {
                return;
            }

            // Unfiltered rows start with fresh pass/fail data for this reprocess.
            if (!MeasurementDataGridViewModel.FocusedRow.IsFiltered)
            {
                // Filtered rows keep their existing pass/fail data. Only unfiltered rows get a new
                // empty list.
                MeasurementDataGridViewModel.FocusedRow.PassFailDataCollection =
                    new List<PassFailData>();
            }

            // Check states are keyed by (ID, RunID, Segment). They are saved here because clearing
            // the filter and reprocessing can change them.
            var keptSegments = MeasurementDataGridViewModel.CaptureCheckedSegments();
            bool filterCleared = false;

            // Reprocessing off filtered data would mix it with unfiltered rows,
            // so get back to everything first.
            if (IsFilter)
            {
                try
                {
                    // Passing IsFilter true makes this call clear the filter, after undoing any
                    // reprocessing first. A false result means the filter is still on, so the
                    // method stops without reprocessing.
                    if (!await ToggleFilterAsync())
                        return;
                }
                catch (Exception ex)
                {
                    new DialogService().ShowErrorMessage(ex.Message);
                    return;
                }

                filterCleared = true;
            }

            // Read after the filter has been cleared. This row's key is the one dropped from the
            // saved checks in the finally block.
            var focusedRow = MeasurementDataGridViewModel.FocusedRow;
            bool reprocessed = false;

            try
            {
                var reprocessEvent = ReprocessSettingsViewModel.BuildReprocessSingleEvent(
                    ReprocessSettingsViewModel.SettingsData);
                // A null event returns early, but the finally block still runs, so checks are
                // restored and a cleared filter still triggers a summary refresh.
                if (reprocessEvent == null)
                    return;

                // The result is true only when the grid reports the reprocess as handled. Only
                // then are the flag and the audit entry set.
                reprocessed = await MeasurementDataGridViewModel.ReprocessSingleAsync(reprocessEvent);

                if (reprocessed)
                {
                    IsReprocessed = true;
                    _auditRepository.AddAuditEvent("Reprocessed", Environment.UserName,
                        "User reprocessed the selected data.");
                }
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage(ex.Message);
            }
            finally
            {
                // The reprocessed segment's old check state is discarded so its state comes only
                // from the grid. Example: saved {(1,2,3),(1,2,4)}, focused (1,2,3) reprocessed,
                // grid now checks (1,2,5). The restored set is {(1,2,4),(1,2,5)}.
                if (reprocessed && focusedRow != null)
                {
                    keptSegments.Remove((focusedRow.ID, focusedRow.RunID, focusedRow.Segment));
                }

                // Checks made during the operation are merged with the saved ones, and the union
                // is applied to the grid.
                keptSegments.UnionWith(MeasurementDataGridViewModel.CaptureCheckedSegments());
                MeasurementDataGridViewModel.RestoreCheckedSegments(keptSegments);

                // The filter was cleared above, so the summary needs recomputing.
                if (filterCleared)
                    RequestSummaryData();
            }
        }
        
        /// <summary>
        /// An exception escaping an async void method would be raised on the synchronization
        /// context, so it is caught here and shown instead.
        /// </summary>
        private async void ToggleFilter()
        {
            try
            {
                await ToggleFilterAsync();
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the filter state actually flipped. Callers such as ProcessSingle
        /// use this to decide whether to continue.
        /// </summary>
        public async Task<bool> ToggleFilterAsync()
        {
            if (_busyService.IsBusy || MeasurementDataGridViewModel.MeasurementProcessedData == null)
            {
                return false;
            }

            // Filtering works on unreprocessed data, so reprocessing is undone first. If
            // IsReprocessed is still true afterwards, the undo did not happen (busy, missing raw
            // data, or FilterAsync failed) and nothing changes.
            if (IsReprocessed)
            {
                await ToggleReprocessAsync();
                if (IsReprocessed)
                    return false;
            }

            // The current state decides the direction. When the filter is on, a clear event is
            // built. When it is off, an apply event is built.
            bool clearFilter = IsFilter;

            // RequestSummaryDataAsync is handed to the grid so the summary can be refreshed as
            // part of filtering. A false result leaves IsFilter unchanged.
            if (!await MeasurementDataGridViewModel.FilterAsync(FilterSettingsViewModel.CreateFilterEvent(clearFilter),
                RequestSummaryDataAsync))
            {
                return false;
            }

            // The flag is updated only after the grid has accepted the change, so it matches the
            // grid's state.
            IsFilter = !clearFilter;

            _auditRepository.AddAuditEvent(
                clearFilter ? "ClearedR2Filter" : "AppliedR2Filter",
                Environment.UserName,
                clearFilter ? "User cleared the R2 filter" : "User applied the R2 filter");

            return true;
        }

        private async void ToggleReprocess()
        {
            try
            {
                await ToggleReprocessAsync();
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Returns no result. Callers check IsReprocessed afterwards to learn whether the toggle
        /// took effect.
        /// </summary>
        public async Task ToggleReprocessAsync()
        {
            if (_busyService.IsBusy)
            {
                return;
            }

            if (MeasurementDataGridViewModel.MeasurementProcessedData == null)
            {
                return;
            }

            // Reprocessing needs job run info. Data without any entries, such as custom entries,
            // has no raw data to reprocess.
            if (MeasurementDataGridViewModel == null
                || MeasurementDataGridViewModel.JobRunInfoData == null
                || !MeasurementDataGridViewModel.JobRunInfoData.Any())
            {

                IDialogService dialogService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IDialogService>();
                dialogService.ShowErrorMessage("Cannot reprocess: required raw data is not available for custom entries.", "Operation not available");
                return;
            }
            

            // Undoing reprocessing is done as a clear-filter pass over the data, with the summary
            // refresh callback.
            if (IsReprocessed)
            {
                bool handle = await MeasurementDataGridViewModel.FilterAsync(FilterSettingsViewModel.CreateFilterEvent(true),
                RequestSummaryDataAsync);

                if (!handle)
                    return;

                IsReprocessed = false;

                _auditRepository.AddAuditEvent("UndoReprocess", Environment.UserName,
                    "User unreprocessed the selected data.");
            }
            else
            {
                // Before reprocessing, the data is taken back to its unfiltered state. No summary
                // callback is passed at this point.
                bool handled = await MeasurementDataGridViewModel.FilterAsync(
                    FilterSettingsViewModel.CreateFilterEvent(true));

                if (!handled)
                    return;

                // The filter has just been cleared, so the flag and audit trail are updated. This
                // stays in effect even if the reprocess below returns early.
                if (IsFilter)
                {
                    IsFilter = false;

                    _auditRepository.AddAuditEvent("ClearedR2Filter", Environment.UserName,
                        "User cleared the R2 filter");
                }

                // A null event means the current settings could not produce one. The method stops
                // with the filter already cleared and IsReprocessed still false.
                var reprocessEvent = ReprocessSettingsViewModel.BuildReprocessEvent(ReprocessSettingsViewModel.SettingsData);

                if (reprocessEvent == null)
                    return;

                bool handledReprocess = await MeasurementDataGridViewModel.ReprocessAsync(reprocessEvent);

                if (!handledReprocess)
                    return;

                IsReprocessed = true;

                _auditRepository.AddAuditEvent("Reprocessed", Environment.UserName,
                    "User reprocessed the selected data.");
            }
        }

        /// <summary>
        /// Returns false when the user cancels. Otherwise it records the choice and switches to the
        /// analysis view.
        /// </summary>
        public bool TryProceedToAnalysis()
        {
            // Each selected segment is logged until the first FAIL, PING_SET or PRIME_SET segment
            // triggers the warning.
            foreach (var selectedItem in MeasurementDataGridViewModel.SelectedItems)
            {
                _auditRepository.AddAuditEvent("SegsToAnalysis", Environment.UserName,
                    $"User selected segment {selectedItem.Segment} of Run {selectedItem.RunID} of {selectedItem.CustomName}");

                if (selectedItem.State == DataState.FAIL || selectedItem.State == DataState.PING_SET
                    || selectedItem.State == DataState.PRIME_SET)
                {
                    // default option is to cancel to prevent action in case of pressing "Enter" 
                    if (new DialogService().ConfirmWarning($"Failed or priming segments selected",
                        $"You have selected one or more FAILED or PRIMING segments.", "Continue", "Cancel"))
                    {
                        // Continue leaves the loop, so any remaining segments are neither logged
                        // nor checked. The warning is shown at most once.
                        break;
                    }
                    // Cancel leaves IsHide unchanged and writes no ProceedToAnalysis entry.
                    return false;
                }
            }
            

            _auditRepository.AddAuditEvent("ProceedToAnalysis", Environment.UserName, "User clicked to proceed to analysis page");
            
            // Setting IsHide rebuilds the summary and switches the visible panels.
            IsHide = true;
            return true;
        }

        public void ReturnToDataProcessing()
        {
            _auditRepository.AddAuditEvent("ReturnToData", Environment.UserName, "User clicked to return to the data processing page");
            IsHide = false;
        }

        /// <summary>
        /// Toggles between None and Segment after a confirmation. Any other AverageType value falls
        /// through both checks and does nothing.
        /// </summary>
        private void ToggleSegmentAverage()
        {
            if (AvgType == AverageType.None)
            {
                // The click is logged before confirmation. The matching Done entry is written only
                // if the user continues.
                _auditRepository.AddAuditEvent("Average", Environment.UserName, "User clicked the button to Average segments");

                // default option is to cancel to prevent action in case of pressing "Enter" 
                if (!new DialogService().ConfirmWarning($"Change averaging settings?",
                $"Changing averaging settings will clear any existing series.", "Continue", "Cancel"))
                {
                    return;
                }
                // The AvgType setter clears all charts, because the value changes here.
                AvgType = AverageType.Segment;
                _auditRepository.AddAuditEvent("AverageDone", Environment.UserName, "User proceeded with averaging segments");
                return;
            }
            if (AvgType == AverageType.Segment)
            {
                _auditRepository.AddAuditEvent("Unaverage", Environment.UserName, "User clicked the button to unaverage segments");

                // default option is to cancel to prevent action in case of pressing "Enter" 
                if (!new DialogService().ConfirmWarning($"Change averaging settings?",
                $"Changing averaging settings will clear any existing series.", "Continue", "Cancel"))
                {
                    return;
                }

                AvgType = AverageType.None;
                _auditRepository.AddAuditEvent("UnaverageDone", Environment.UserName, "User proceeded with unaveraging segments");
                return;
            }
        }

        /// <summary>
        /// Rebuilds the summary data and expands all groups in the summary grid.
        /// </summary>
        private void DoSummary()
        {
            RequestSummaryData();
            SummaryDataGridViewModel.ExpandAllEvent?.Invoke(this, null);
        }

        private void PublishReprocessRequest()
        {
            // Requests the reprocess modal with the All type, for reprocessing the whole data set
            // rather than one segment.
            _eventAggregator.PublishOnUIThread(new ReprocessRequestEvent() { reprocessModalType = ReprocessModalType.All });
        }

        private void PublishFilterRequest()
        {
            _eventAggregator.PublishOnUIThread(new FilterRequestEvent() { });
        }

        private void LoadReferenceData(MeasurementWorkflowData measurementWorkflowData)
        {
            LoadMeasurementSummaryData(measurementWorkflowData);
        }

        /// <summary>
        /// Merges a loaded workflow into the current data. Loaded job IDs are made unique against
        /// the existing rows first, then the summary rows are combined, loaded root series are
        /// renamed if needed, and the loaded series are added with theme-adjusted colours.
        /// </summary>
        private void LoadMeasurementSummaryData(MeasurementWorkflowData measurementWorkflowData)
        {
            var existingItems = SummaryDataGridViewModel.MeasurementSummaryData;
            FileReadWriteService.MakeLoadedJobIdsUnique(measurementWorkflowData, existingItems);

            var allItems = new List<MeasurementSummaryData>();
            // The grid property is given a new list rather than having rows added to the existing
            // one. Existing rows come first and loaded rows follow.
            SummaryDataGridViewModel.MeasurementSummaryData = new List<MeasurementSummaryData>();
            allItems.AddRange(existingItems);
            allItems.AddRange(measurementWorkflowData.MeasurementSummaryData);
            SummaryDataGridViewModel.MeasurementSummaryData = allItems;
            // Only the loaded rows are passed here, so just they are marked as reference rows.
            SummaryDataGridViewModel.AddReferenceRows(measurementWorkflowData.MeasurementSummaryData);

            // Loaded root series may collide with existing names; rename their families.
            MakeLoadedReferenceNamesUnique(measurementWorkflowData.MeasurementSummaryGroupData);

            // Remap loaded colours to the current theme.
            bool isDark = ThemeManager.Instance.IsDarkMode;
            // Series are visited in SeriesFamily.InTreeOrder order and appended to the plot
            // collection in that order.
            foreach (var d in SeriesFamily.InTreeOrder(measurementWorkflowData.MeasurementSummaryGroupData))
            {
                // Colours are mapped from the other theme into the current one. In dark mode that
                // is fromDark false and toDark true.
                d.Color = ThemeManager.RemapSeriesColor(d.Color, fromDark: !isDark, toDark: isDark);
                PlotConfigurationViewModel.MeasurementSummaryGroupData.Add(d);
            }

            SummaryDataGridViewModel.NotifyGrid();
            SummaryDataGridViewModel.ExpandAllEvent?.Invoke(this, null);
            // Selects the last series in the collection, which is the last one loaded when any
            // were loaded. It is null when the collection is empty.
            PlotConfigurationViewModel.SelectedGroup = PlotConfigurationViewModel.MeasurementSummaryGroupData.LastOrDefault();
        }

        /// <summary>
        /// Gives any loaded root series a name that doesn't collide with an
        /// existing series' reference variants or an earlier loaded one,
        /// renaming the whole variant family together so its members stay
        /// derived names of each other instead of being split apart.
        /// </summary>
        private void MakeLoadedReferenceNamesUnique(List<MeasurementSummaryGroupData> loadedGroups)
        {
            // Seeded only with series already in the plot collection. Loaded names are added
            // family by family below.
            var takenNames = new HashSet<string>(
                PlotConfigurationViewModel.MeasurementSummaryGroupData.Select(g => g.GroupName));

            // Roots are loaded series with no ParentId. ToList takes a snapshot before members are
            // renamed.
            foreach (var root in loadedGroups.Where(g => g.ParentId == null).ToList())
            {
                var family = SeriesFamily.FamilyOf(loadedGroups, root);
                string baseName = SeriesNaming.BaseNameOf(root);
                // A candidate base name is rejected if any family member's name built from it is
                // taken. Every variant of the family must fit at once.
                string unique = SeriesNaming.UniqueBaseName(baseName, candidate =>
                    family.Any(m => takenNames.Contains(
                        SeriesNaming.BuildName(candidate, m.DerivedKind, m.IsReference))));

                // All members are rebuilt from the same base name, keeping each one's DerivedKind
                // and IsReference suffixes.
                if (unique != baseName)
                {
                    foreach (var member in family)
                    {
                        member.GroupName = SeriesNaming.BuildName(unique, member.DerivedKind, member.IsReference);
                    }
                }

                // Final names are reserved whether or not they changed, so a later loaded root
                // cannot take them.
                takenNames.UnionWith(family.Select(g => g.GroupName));
            }
        }

        /// <summary>
        /// Opens the create/update series modal for the series breadcrumb.
        /// </summary>
        public void ShowSummaryModal(MeasurementSummaryGroupData focus = null)
        {
            // ShowDialog blocks until the modal closes. The modal is then disposed.
            using (var vm = new CreateNewSeriesModalViewModel(_eventAggregator, SummaryDataGridViewModel, this, focus))
            {
                WindowManager windowManager = new WindowManager();
                windowManager.ShowDialog(vm);
            }
            
            // Recomputed after the dialog closes, because series may have been created or removed
            // in it.
            SetHasAnySeries(PlotConfigurationViewModel.MeasurementSummaryGroupData.Count > 0);
        }

        public async void ExportToCsv()
        {
            // The click is logged before the empty-data check, so attempts with no data are
            // recorded as well.
            _auditRepository.AddAuditEvent("ExportCSV", Environment.UserName, "User clicked the export to csv button");

            if (SummaryDataGridViewModel.MeasurementSummaryData == null
                || SummaryDataGridViewModel.MeasurementSummaryData.Count == 0)
            {
                new DialogService().ShowErrorMessage("No data available to export.");
                return;
            }

            try
            {
                // CSV export has no chart, so no chart reason is passed. A null result means the
                // user did not continue.
                var exportOptions = ShowExportOptionsModal(isExcel: false, selectedChartUnavailableReason: null);
                if (exportOptions == null)
                    return;

                await ExportData(exportOptions, false);
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage(ex.Message);
            }
        }

        public async void ExportToExcel()
        {
            _auditRepository.AddAuditEvent("ExportExcel", Environment.UserName, "User clicked the export to excel button");

            if (SummaryDataGridViewModel.MeasurementSummaryData == null
                || SummaryDataGridViewModel.MeasurementSummaryData.Count == 0)
            {
                new DialogService().ShowErrorMessage("No data available to export.");
                return;
            }

            try
            {
                // For Excel, the reason the chart option is unavailable is computed first so the
                // modal can disable it.
                var exportOptions = ShowExportOptionsModal(
                    isExcel: true, selectedChartUnavailableReason: GetSelectedSeriesChartUnavailableReason());
                if (exportOptions == null)
                    return;

                await ExportData(exportOptions, true);
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>Concentration pairs from the parent series' analysis parameters, for intrinsic viscosity series.</summary>
        private Dictionary<string, string> GetSeriesConcentrations(MeasurementSummaryGroupData group)
        {
            // Only non-reference intrinsic viscosity series get concentrations. For other series, or
            // when the parent has no parameters, the result is null rather than an empty
            // dictionary.
            if (group == null || group.AnalysisType != AnalysisType.IntrinsicViscosity || group.IsReference)
                return null;

            // The null-conditional yields null when no parent is found.
            var analysisParams = SeriesFamily.ParentOf(PlotConfigurationViewModel.MeasurementSummaryGroupData, group)
                ?.AnalysisParameters;

            if (analysisParams == null || analysisParams.Count == 0)
                return null;

            var result = new Dictionary<string, string>();
            // Parameters without a FirstColumn are skipped. TryAdd keeps the first value for a
            // duplicate key: ("1","0.5") then ("1","0.7") gives {"1":"0.5"}.
            foreach (var parameter in analysisParams.Where(p => p.FirstColumn != null))
            {
                result.TryAdd(parameter.FirstColumn, parameter.SecondColumn);
            }

            return result;
        }

        /// <summary>
        /// Returns null when a chart can be exported. Otherwise it returns the message explaining
        /// why it cannot.
        /// </summary>
        private string GetSelectedSeriesChartUnavailableReason()
        {
            // A series counts as plotted only if it is non-null, enabled and has at least one
            // value.
            if (AnalysisGraph?.DataSeries == null || !AnalysisGraph.DataSeries.Any(s =>
                s != null && s.IsEnabled && s.Values != null && s.Values.Any()))
            {
                return "The graph has nothing plotted.";
            }

            // An enabled bar series blocks chart export. The message links bar series to a Sample
            // Name X axis.
            if (AnalysisGraph.DataSeries.Any(IsUnchartableSeries))
                return "Not available when the X axis is Sample Name.";

            return null;
        }

        /// <summary>
        /// An enabled bar series, which cannot be exported as a chart.
        /// </summary>
        private static bool IsUnchartableSeries(DataSeries series) =>
            series != null && series.IsEnabled && series.IsBar;

        /// <summary>
        /// Shows the export options dialog. It returns the dialog's view model when the user clicks
        /// Continue, and null otherwise.
        /// </summary>
        private ExportOptionsModalViewModel ShowExportOptionsModal(bool isExcel,
            string selectedChartUnavailableReason)
        {
            // Forces the normal arrow cursor while the dialog is open. The finally block removes
            // the override even if ShowDialog throws.
            Mouse.OverrideCursor = Cursors.Arrow;

            var availableGroups = PlotConfigurationViewModel.MeasurementSummaryGroupData;
            bool hasSelectedGroup = PlotConfigurationViewModel.SelectedGroup != null;
            // Without a selected series, the selected-series option is disabled with this reason.
            // A null reason leaves it enabled.
            string selectedGroupReason = hasSelectedGroup ? null : "Select a series to enable.";
            var vm = new ExportOptionsModalViewModel(hasSelectedGroup,
                availableGroups != null && availableGroups.Count > 0, isExcel,
                selectedChartUnavailableReason, selectedGroupReason);

            WindowManager windowManager = new WindowManager();
            try
            {
                windowManager.ShowDialog(vm);
            }
            finally
            {
                // Reset regardless of result
                Mouse.OverrideCursor = null;
            }

            if (!vm.IsContinueClicked)
                return null;

            return vm;
        }
    }
}
