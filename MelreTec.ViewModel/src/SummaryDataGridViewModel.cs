/*
 * Backs a summary data grid: it keeps processed measurement data and the summary rows built from
 * it, a row-id lookup, parameter columns, and a list of fit models for the current selection that
 * depends on row and run counts. Summary events from the event aggregator set the processed data,
 * build or accept summary rows, append reference rows that are still in use, then assign the list.
 * That assignment rebuilds the lookup, refreshes the reprocessed flag and raises
 * SummaryDataRebuilt. Analysis-parameter events set column headers and copy parsed values onto
 * rows matched by a sample, run and job key. Selection changes are coalesced onto the dispatcher
 * before the available models are recomputed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

using Caliburn.Micro;

using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using MelreTec.ViewModel.SummaryWorkflow;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Receives SummaryEvent, AnalysisParameterEvent and LoadDatabaseEvent through the
    /// Caliburn.Micro event aggregator once the constructor subscribes it; requests to the view,
    /// such as expand, focus or filter clearing, go out as EventHandler fields or events that the
    /// view attaches to.
    /// </summary>
    public class SummaryDataGridViewModel : PropertyChangedBase,
                                            IHandle<SummaryEvent>,
                                            IHandle<AnalysisParameterEvent>,
                                            IHandle<LoadDatabaseEvent>,
                                            ISummaryDataGridViewModel
    {
        private readonly IEventAggregator       _eventAggregator;
        /// <summary>
        /// Public delegate fields rather than events, so any holder can assign or invoke them;
        /// where this class raises them it passes null as the EventArgs.
        /// </summary>
        public EventHandler                     SelectionChanged;

        private readonly IAnalysisService       _analysisService;
        public EventHandler                     ExpandAllEvent;
        public EventHandler                     CollapseAllEvent;
        public event EventHandler               SummaryDataRebuilt;
        public EventHandler                     UnselectAllRows;
        public EventHandler                     SelectAllMeasuredRows;
        public EventHandler                     SetFocusedRowHandle;

        public SummaryDataGridViewModel(IEventAggregator eventAggregator, IAnalysisService analysisService)
        {
            _analysisService = analysisService;
            _eventAggregator = eventAggregator;
            // Registration with the aggregator is what routes the three IHandle message types to
            // the Handle methods below.
            _eventAggregator.Subscribe(this);

            MeasurementProcessedData = new List<MeasurementProcessedData>();
            MeasurementSummaryData = new List<MeasurementSummaryData>();
            SelectedItems = new ObservableCollection<MeasurementSummaryData>();
            SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;

            IsParam1ColumnVisible = false;
            IsParam2ColumnVisible = false;
            IsParam3ColumnVisible = false;

            // The backing fields are written directly rather than through the setters, so the
            // default labels are set without switching any parameter column to visible;
            // IsParam4ColumnVisible keeps its default of false.
            _parameter1Header = "Param1";
            _parameter2Header = "Param2";
            _parameter3Header = "Param3";
            _parameter4Header = "Param4";

            IsVisible = false;
            IsShowCheckBoxSelectorColumn = true;
        }

        private bool _isVisible;
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                NotifyOfPropertyChange("IsVisible");
            }
        }

        public void ClearAllColumnFilters()
        {
            // The view does the actual filter clearing; this only raises the request, and nothing
            // happens when no handler is attached.
            ClearAllColumnFiltersRequested?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler ClearAllColumnFiltersRequested;

        private bool _animateItem;
        public bool AnimateItem
        {
            get { return _animateItem; }
            set
            {
                _animateItem = value;
                NotifyOfPropertyChange("AnimateItem");
            }
        }

        private List<MeasurementProcessedData> _measurementProcessedData;
        /// <summary>
        /// Set before MeasurementSummaryData in both handlers, because the summary setter derives
        /// IsReprocessed from this list.
        /// </summary>
        public List<MeasurementProcessedData> MeasurementProcessedData
        {
            get { return _measurementProcessedData; }
            set
            {
                _measurementProcessedData = value;
                NotifyOfPropertyChange("MeasurementProcessedData");
            }
        }

        private List<MeasurementSummaryData> _measurementSummaryData;
        /// <summary>
        /// The setter order matters: the id lookup is rebuilt before the change notification, so
        /// bindings and handlers that react to it read a matching SummaryRowsById.
        /// SummaryDataRebuilt fires last, after IsReprocessed has been recomputed. A null list
        /// yields an empty lookup.
        /// </summary>
        public List<MeasurementSummaryData> MeasurementSummaryData
        {
            get { return _measurementSummaryData; }
            set
            {
                _measurementSummaryData = value;
                RebuildSummaryRowsById();
                NotifyOfPropertyChange("MeasurementSummaryData");
                UpdateIsReprocessed();
                SummaryDataRebuilt?.Invoke(this, EventArgs.Empty);
            }
        }

        // Lookup of summary rows by row id, rebuilt whenever MeasurementSummaryData
        // is reassigned. Read-only from outside.
        public IReadOnlyDictionary<string, MeasurementSummaryData> SummaryRowsById { get; private set; } = new Dictionary<string, MeasurementSummaryData>();

        /// <summary>
        /// The first row wins on a duplicate id, and rows with a null or empty RowId are left out,
        /// so rows with ids A, B, A give a lookup of two entries: the first A and B. A fresh
        /// dictionary is built and swapped in rather than editing the old one, so a reader holding
        /// the previous lookup keeps a consistent snapshot.
        /// </summary>
        private void RebuildSummaryRowsById()
        {
            Dictionary<string, MeasurementSummaryData> byId = new Dictionary<string, MeasurementSummaryData>();
            if (_measurementSummaryData != null)
            {
                foreach (MeasurementSummaryData row in _measurementSummaryData)
                {
                    if (!string.IsNullOrEmpty(row.RowId) && !byId.ContainsKey(row.RowId))
                    {
                        byId.Add(row.RowId, row);
                    }
                }
            }
            SummaryRowsById = byId;
        }

        // Reference rows live outside MeasurementSummaryData so a normal
        // re-process can replace that list without wiping them; the listing is appended on
        // each rebuild while the caller's series-row-id set still contains the row.
        private readonly List<MeasurementSummaryData> _referenceRows = new List<MeasurementSummaryData>();

        /// <summary>
        /// Queried on each rebuild that has reference rows pending; when it is unset, an empty set
        /// is used, so every pending reference row is dropped.
        /// </summary>
        public Func<ISet<string>> SeriesRowIds { get; set; }

        /// <summary>
        /// Rows are only stored here; they reach the grid on the next SummaryEvent, through
        /// AppendReferenceRowsInUse.
        /// </summary>
        public void AddReferenceRows(IEnumerable<MeasurementSummaryData> rows)
        {
            _referenceRows.AddRange(rows);
        }

        /// <summary>
        /// Removes matching rows from the pending reference list only; rows already appended to the
        /// current MeasurementSummaryData stay there until the next rebuild.
        /// </summary>
        public void ForgetReferenceRows(Predicate<MeasurementSummaryData> match)
        {
            _referenceRows.RemoveAll(match);
        }

        /// <summary>
        /// Pruning is permanent: a reference row that has no id, or whose id is missing from the
        /// set, is removed from _referenceRows and not just skipped this time. For example, with
        /// reference ids R1 and R2 and a set holding only R1, R2 is forgotten and R1 is appended to
        /// the end of the rebuilt list. The early return avoids calling SeriesRowIds when nothing
        /// is pending.
        /// </summary>
        private void AppendReferenceRowsInUse(List<MeasurementSummaryData> rebuilt)
        {
            if (_referenceRows.Count == 0)
            {
                return;
            }
            ISet<string> inUse = SeriesRowIds?.Invoke() ?? new HashSet<string>();
            _referenceRows.RemoveAll(r => string.IsNullOrEmpty(r.RowId) || !inUse.Contains(r.RowId));
            rebuilt.AddRange(_referenceRows);
        }

        private void UpdateIsReprocessed()
        {
            // True only when the processed list is non-null and at least one entry is reprocessed;
            // the comparison with true turns a null list into false.
            IsReprocessed = _measurementProcessedData?.Any(p => p.IsReprocessed) == true;
        }

        private ObservableCollection<MeasurementSummaryData> _selectedItems;
        public ObservableCollection<MeasurementSummaryData> SelectedItems
        {
            get { return _selectedItems; }
            set
            {
                _selectedItems = value;
                NotifyOfPropertyChange("SelectedItems");
            }
        }

        private MeasurementSummaryData _selectedRow;
        /// <summary>
        /// SelectedRow and FocusedRow raise no change notification, so a binding does not pick up a
        /// value set from code.
        /// </summary>
        public MeasurementSummaryData SelectedRow
        {
            get { return _selectedRow; }
            set { _selectedRow = value; }
        }

        private MeasurementSummaryData _focusedRow;
        public MeasurementSummaryData FocusedRow
        {
            get { return _focusedRow; }
            set { _focusedRow = value; }
        }

        private string _parameter1Header;
        /// <summary>
        /// The string " ()" is the empty-header marker. The AnalysisParameterEvent handler produces
        /// it when both name and units are empty, and ClearAnalysisParameters writes it. It
        /// restores the default label and hides the column; any other value is shown as it is and
        /// makes the column visible. The setter does not announce the header itself, so callers
        /// raise Parameter1Header afterwards.
        /// </summary>
        public string Parameter1Header
        {
            get { return _parameter1Header; }
            set
            {
                if (value == " ()")
                {
                    _parameter1Header = "Param1";
                    IsParam1ColumnVisible = false;
                    NotifyOfPropertyChange("IsParam1ColumnVisible");
                }
                else
                {
                    _parameter1Header = value;
                    IsParam1ColumnVisible = true;
                    NotifyOfPropertyChange("IsParam1ColumnVisible");
                }
            }
        }

        private string _parameter2Header;
        /// <summary>
        /// Same marker rule as Parameter1Header, applied to the second column.
        /// </summary>
        public string Parameter2Header
        {
            get { return _parameter2Header; }
            set
            {
                if (value == " ()")
                {
                    _parameter2Header = "Param2";
                    IsParam2ColumnVisible = false;
                    NotifyOfPropertyChange("IsParam2ColumnVisible");
                }
                else
                {
                    _parameter2Header = value;
                    IsParam2ColumnVisible = true;
                    NotifyOfPropertyChange("IsParam2ColumnVisible");
                }
            }
        }

        private string _parameter3Header;
        /// <summary>
        /// Same marker rule as Parameter1Header, applied to the third column.
        /// </summary>
        public string Parameter3Header
        {
            get { return _parameter3Header; }
            set
            {
                if (value == " ()")
                {
                    _parameter3Header = "Param3";
                    IsParam3ColumnVisible = false;
                    NotifyOfPropertyChange("IsParam3ColumnVisible");
                }
                else
                {
                    _parameter3Header = value;
                    IsParam3ColumnVisible = true;
                    NotifyOfPropertyChange("IsParam3ColumnVisible");
                }
            }
        }

        private string _parameter4Header;
        /// <summary>
        /// Same marker rule as Parameter1Header, applied to the fourth column.
        /// </summary>
        public string Parameter4Header
        {
            get { return _parameter4Header; }
            set
            {
                if (value == " ()")
                {
                    _parameter4Header = "Param4";
                    IsParam4ColumnVisible = false;
                    NotifyOfPropertyChange("IsParam4ColumnVisible");
                }
                else
                {
                    _parameter4Header = value;
                    IsParam4ColumnVisible = true;
                    NotifyOfPropertyChange("IsParam4ColumnVisible");
                }
            }
        }
        /// <summary>
        /// Plain auto-properties that raise nothing themselves; the header setters announce them
        /// after each write.
        /// </summary>
        public bool IsParam1ColumnVisible { get; set; }
        public bool IsParam2ColumnVisible { get; set; }
        public bool IsParam3ColumnVisible { get; set; }
        public bool IsParam4ColumnVisible { get; set; }

        private bool _isShowCheckBoxSelectorColumn;
        public bool IsShowCheckBoxSelectorColumn
        {
            get { return _isShowCheckBoxSelectorColumn; }
            set
            {
                _isShowCheckBoxSelectorColumn = value;
                NotifyOfPropertyChange("IsShowCheckBoxSelectorColumn");
            }
        }

        private bool _isAveraged;
        /// <summary>
        /// Change-guarded; it also announces IsNotAveraged and IsAveragedAndReprocessed, because
        /// both derive from this flag.
        /// </summary>
        public bool IsAveraged
        {
            get { return _isAveraged; }
            set
            {
                if (_isAveraged != value)
                {
                    _isAveraged = value;
                    NotifyOfPropertyChange("IsAveraged");
                    NotifyOfPropertyChange("IsNotAveraged");
                    NotifyOfPropertyChange("IsAveragedAndReprocessed");
                }
            }
        }
        public bool IsNotAveraged
        {
            get { return !_isAveraged; }
        }

        private bool _isReprocessed;
        public bool IsReprocessed
        {
            get { return _isReprocessed; }
            // Private, because the value is only derived from the processed data by
            // UpdateIsReprocessed.
            private set
            {
                if (_isReprocessed != value)
                {
                    _isReprocessed = value;
                    NotifyOfPropertyChange("IsReprocessed");
                    NotifyOfPropertyChange("IsAveragedAndReprocessed");
                }
            }
        }

        /// <summary>
        /// Computed on read with no backing field; it stays current only because IsAveraged and
        /// IsReprocessed both announce it when they change.
        /// </summary>
        public bool IsAveragedAndReprocessed
        {
            get { return IsAveraged && IsReprocessed; }
        }

        private int _focusedRowHandle;
        public int FocusedRowHandle
        {
            get
            {
                return _focusedRowHandle;
            }
            set
            {
                _focusedRowHandle = value;
                NotifyOfPropertyChange("FocusedRowHandle");
            }
        }

        /// <summary>
        /// The grouping flags and margins are read only by CreateSummaryBuilder, at the moment it
        /// is called; they raise no change notification.
        /// </summary>
        public bool IsGroupByTemperature { get; set; }
        public bool IsGroupByAll { get; set; }
        public bool IsGroupByShearRate { get; set; }
        public double TempMargin { get; set; }
        public double ShearMargin { get; set; }

        public List<AvailableModel> _availableModels;
        public List<AvailableModel> AvailableModels
        {
            get { return _availableModels; }
            set
            {
                _availableModels = value;
                NotifyOfPropertyChange("AvailableModels");
            }
        }

        private int _numSelectedSegments;
        public int NumSelectedSegments
        {
            get { return _numSelectedSegments; }
            set
            {
                _numSelectedSegments = value;
                NotifyOfPropertyChange("NumSelectedSegments");
            }
        }

        private int _numSelectedRuns;
        public int NumSelectedRuns
        {
            get { return _numSelectedRuns; }
            set
            {
                _numSelectedRuns = value;
                NotifyOfPropertyChange("NumSelectedRuns");
            }
        }

        private bool _hasTempSweep;
        public bool HasTempSweep
        {
            get { return _hasTempSweep; }
            set
            {
                _hasTempSweep = value;
                NotifyOfPropertyChange("HasTempSweep");
            }
        }

        private bool _hasShearSweep;
        public bool HasShearSweep
        {
            get { return _hasShearSweep; }
            set
            {
                _hasShearSweep = value;
                NotifyOfPropertyChange("HasShearSweep");
            }
        }

        /// <summary>
        /// True from the moment a refresh is queued on the dispatcher until RefreshSelectionSummary
        /// runs, so a burst of selection changes queues only one refresh.
        /// </summary>
        private bool _selectionSummaryRefreshPending;

        /// <summary>
        /// Defers the recomputation to Render priority instead of running it per item: selecting
        /// 200 rows raises 200 collection changes but queues a single RefreshSelectionSummary,
        /// which then sees the final selection. It uses Application.Current, so it needs a running
        /// WPF application.
        /// </summary>
        private void SelectedItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_selectionSummaryRefreshPending) return;
            _selectionSummaryRefreshPending = true;
            Application.Current.Dispatcher.BeginInvoke(
                new Action(RefreshSelectionSummary),
                DispatcherPriority.Render);
        }

        /// <summary>
        /// For callers that need the counts and the model list current now, rather than after the
        /// dispatcher runs; it does nothing when no refresh is pending. The callback already queued
        /// still runs later and recomputes the same values.
        /// </summary>
        public void FlushSelectionSummary()
        {
            if (_selectionSummaryRefreshPending) RefreshSelectionSummary();
        }

        /// <summary>
        /// The flag is cleared first, so a selection change made during the recomputation queues
        /// another refresh.
        /// </summary>
        private void RefreshSelectionSummary()
        {
            _selectionSummaryRefreshPending = false;
            AnimateItem = SelectedItems.Any();
            UpdateAvailableModels(SelectedItems);
        }

        /// <summary>
        /// NumSelectedSegments is the raw row count, while NumSelectedRuns counts distinct job and
        /// run pairs, so three segments of one run give 3 and 1.
        /// </summary>
        private void UpdateAvailableModels(ObservableCollection<MeasurementSummaryData> data)
        {
            List<AvailableModel> result = ComputeAvailableModels(data,
                out int numUniqueRuns, out bool hasShearSweep, out bool hasTempSweep);
            NumSelectedSegments = data.Count;
            NumSelectedRuns = numUniqueRuns;
            HasShearSweep = hasShearSweep;
            HasTempSweep = hasTempSweep;
            AvailableModels = result;
        }

        /// <summary>
        /// Static and free of view-model state, so it can be called with any set of rows. Sweeps
        /// are detected from the data. A shear sweep needs two or more distinct shear-rate strings.
        /// A temperature sweep needs two or more distinct temperatures after rounding to two
        /// decimals, and they must also span at least 1.0. For example, 25.0 and 25.6 are two
        /// distinct values but span only 0.6, so they are no sweep; 25.0 and 37.0 span 12.0 and
        /// count.
        /// </summary>
        public static List<AvailableModel> ComputeAvailableModels(
            IReadOnlyCollection<MeasurementSummaryData> data,
            out int numUniqueRuns, out bool hasShearSweep, out bool hasTempSweep)
        {
            int n = data.Count;
            // Runs are told apart by ID and RunID together: rows (A,1), (A,1), (A,2) and (B,1)
            // give three runs.
            numUniqueRuns = data.Select(m => $"{m.ID} - {m.RunID}").Distinct().Count();

            var temperatures = data.Select(m => Math.Round(m.SensorTemperature_C, 2, MidpointRounding.AwayFromZero)).ToList();
            int uniqueTemperatures = temperatures.Distinct().Count();
            // On an empty set uniqueTemperatures is 0, so the condition stops before Max and Min,
            // which would throw on an empty list.
            hasTempSweep = uniqueTemperatures > 1 && (temperatures.Max() - temperatures.Min()) >= 1.0;

            int uniqueShearRates = data.Select(m => m.ShearRate_1_S_String).Distinct().Count();
            hasShearSweep = uniqueShearRates > 1;

            List<AvailableModel> models = new List<AvailableModel>();
            // Shear and temperature models need one more segment than the model's parameter count;
            // a model with a count of 4 is offered from five selected segments.
            if (n >= 1)
            {
                if (hasShearSweep)
                {
                    if (n >= ModelFittingData.GetParameterCount(ModelFitType.Cross) + 1) models.Add(new AvailableModel(ModelFitType.Cross));
                    if (n >= ModelFittingData.GetParameterCount(ModelFitType.CarreauYasuda) + 1) models.Add(new AvailableModel(ModelFitType.CarreauYasuda));
                    if (n >= ModelFittingData.GetParameterCount(ModelFitType.PowerLaw) + 1) models.Add(new AvailableModel(ModelFitType.PowerLaw));
                }
                if (hasTempSweep)
                {
                    if (n >= ModelFittingData.GetParameterCount(ModelFitType.Arrhenius) + 1) models.Add(new AvailableModel(ModelFitType.Arrhenius));
                }
            }
            // Concentration models are gated on distinct runs, not on segments, so many segments
            // of one run never offer them. They need at least two runs and one more run than their
            // parameter count.
            if (numUniqueRuns >= 2)
            {
                if (numUniqueRuns >= ModelFittingData.GetParameterCount(ModelFitType.RossMinton) + 1) models.Add(new AvailableModel(ModelFitType.RossMinton));
                if (numUniqueRuns >= ModelFittingData.GetParameterCount(ModelFitType.Quadratic) + 1) models.Add(new AvailableModel(ModelFitType.Quadratic));
            }
            return models;
        }


        /// <summary>
        /// Copies names and units from ParameterInfo onto every summary row, reference rows
        /// included, then fills values only for non-reference rows. A row whose key has no
        /// parameter row keeps whatever Param1 to Param4 it already had, unlike the WRM variant,
        /// which clears them.
        /// </summary>
        public void UpdateMeasurementSummaryDataWithParams()
        {
            if (ParameterInfo == null || ParameterInfo.Count == 0)
            {
                return;
            }
            foreach (MeasurementSummaryData row in MeasurementSummaryData)
            {
                row.Param1Name = ParameterInfo[0].Item2;
                row.Param2Name = ParameterInfo[1].Item2;
                row.Param3Name = ParameterInfo[2].Item2;
                row.Param1Units = ParameterInfo[0].Item3;
                row.Param2Units = ParameterInfo[1].Item3;
                row.Param3Units = ParameterInfo[2].Item3;
                if (ParameterInfo.Count >= 4)
                {
                    row.Param4Name = ParameterInfo[3].Item2;
                    row.Param4Units = ParameterInfo[3].Item3;
                }
            }

            // ToLookup keys on FirstColumn. A missing key yields an empty sequence, so
            // FirstOrDefault gives null; with duplicate keys, the first parameter row is used.
            var approvedParams = _analysisParams.ToLookup(a => a.FirstColumn);
            var segmentGroups = MeasurementSummaryData
                .Where(m => !m.ID.Contains("(Ref)"))
                .GroupBy(m => new { m.ID, m.RunID });

            // Every row in every group is visited, so the grouping affects only the order in which
            // rows are filled.
            foreach (var segmentGroup in segmentGroups)
            {
                foreach (var row in segmentGroup)
                {
                    // The match key joins sample name, run and job: a row with SampleName S1,
                    // RunID 3 and ID J7 looks up "S1 - Run 3 - Job J7".
                    string WRM_IDRunID = $"{row.SampleName} - Run {row.RunID} - Job {row.ID}";
                    var paramRow = approvedParams[WRM_IDRunID].FirstOrDefault();
                    if (paramRow != null)
                    {
                        AssignParamsFromColumns(row, paramRow);
                    }
                }
            }
        }

        /// <summary>
        /// Only groups that are WRM data and not reference groups are filled; the other groups are
        /// left untouched.
        /// </summary>
        public void UpdateMeasurementSummaryWRMDataWithParams(List<MeasurementSummaryGroupData> groups)
        {
            foreach (var group in groups)
            {
                if (!group.IsReference && group.IsWrmData)
                {
                    UpdateMeasurementSummaryWRMDataWithParams(group);
                }
            }
        }

        /// <summary>
        /// Same fill as the summary-list version, but over group.WRMData, and a row with no
        /// matching parameter row has all four values cleared to null.
        /// </summary>
        public void UpdateMeasurementSummaryWRMDataWithParams(MeasurementSummaryGroupData group)
        {
            if (ParameterInfo == null || ParameterInfo.Count == 0)
            {
                return;
            }
            foreach (MeasurementSummaryData row in group.WRMData)
            {
                row.Param1Name = ParameterInfo[0].Item2;
                row.Param2Name = ParameterInfo[1].Item2;
                row.Param3Name = ParameterInfo[2].Item2;
                row.Param1Units = ParameterInfo[0].Item3;
                row.Param2Units = ParameterInfo[1].Item3;
                row.Param3Units = ParameterInfo[2].Item3;
                if (ParameterInfo.Count >= 4)
                {
                    row.Param4Name = ParameterInfo[3].Item2;
                    row.Param4Units = ParameterInfo[3].Item3;
                }
            }

            var approvedParams = _analysisParams.ToLookup(a => a.FirstColumn);
            var segmentGroups = group.WRMData
                .Where(m => !m.ID.Contains("(Ref)"))
                .GroupBy(m => new { m.ID, m.RunID });

            foreach (var segmentGroup in segmentGroups)
            {
                foreach (var row in segmentGroup)
                {
                    string WRM_IDRunID = $"{row.SampleName} - Run {row.RunID} - Job {row.ID}";
                    var paramRow = approvedParams[WRM_IDRunID].FirstOrDefault();
                    if (paramRow != null)
                    {
                        AssignParamsFromColumns(row, paramRow);
                    }
                    else
                    {
                        row.Param1 = null;
                        row.Param2 = null;
                        row.Param3 = null;
                        row.Param4 = null;
                    }
                }
            }
        }

        /// <summary>
        /// Each column is parsed on its own with double.TryParse under the current culture. A text
        /// that does not parse, such as an empty cell, gives null for that value only, so "1.5" and
        /// "" yield 1.5 and null.
        /// </summary>
        private static void AssignParamsFromColumns(MeasurementSummaryData row, AnalysisParameters paramRow)
        {
            row.Param1 = double.TryParse(paramRow.SecondColumn, out double param1) ? param1 : (double?)null;
            row.Param2 = double.TryParse(paramRow.ThirdColumn, out double param2) ? param2 : (double?)null;
            row.Param3 = double.TryParse(paramRow.FourthColumn, out double param3) ? param3 : (double?)null;
            row.Param4 = double.TryParse(paramRow.FifthColumn, out double param4) ? param4 : (double?)null;
        }

        /// <summary>
        /// The processed list is replaced before the summary list, so the summary setter recomputes
        /// IsReprocessed as false. The empty summary assignment still rebuilds the lookup and
        /// raises SummaryDataRebuilt.
        /// </summary>
        public void Handle(LoadDatabaseEvent message)
        {
            // A fresh database replaces the whole run; drop any pending reference
            // bookkeeping along with the rows themselves.
            _referenceRows.Clear();
            MeasurementProcessedData = new List<MeasurementProcessedData>();
            MeasurementSummaryData = new List<MeasurementSummaryData>();
        }

        /// <summary>
        /// A message without data is ignored, and the current rows stay in place.
        /// </summary>
        public void Handle(SummaryEvent message)
        {
            if (message.Data == null)
            {
                return;
            }

            // Any non-zero average type counts as averaged.
            IsAveraged = message.AvgType != 0;
            MeasurementProcessedData = message.Data;

            // Prefer rows already built elsewhere; otherwise build them here.
            var rebuilt = message.PreparedSummaryData
                ?? CreateSummaryBuilder(message.AvgType)(_measurementProcessedData);
            // When the rows were prepared elsewhere, that same list is extended with reference
            // rows and kept as MeasurementSummaryData.
            AppendReferenceRowsInUse(rebuilt);
            MeasurementSummaryData = rebuilt;

            // Setting true and then false raises two notifications, so a bound animation can
            // trigger while the value ends as false.
            AnimateItem = true;
            AnimateItem = false;
        }

        /// <summary>
        /// Builds a summary-row factory: runs _analysisService.CreateSummaryData with
        /// grouping flags captured from the current state, freezes the returned brushes
        /// so the result can cross threads, and returns the rows.
        /// </summary>
        public Func<List<MeasurementProcessedData>, List<MeasurementSummaryData>> CreateSummaryBuilder(AverageType averageType)
        {
            // Copying the grouping settings into locals fixes them at call time. Changing
            // IsGroupByTemperature after the builder is made does not affect rows it builds later,
            // and the returned function reads no view-model properties.
            bool groupAll = IsGroupByAll;
            bool groupTemperature = IsGroupByTemperature;
            bool groupShearRate = IsGroupByShearRate;
            double temperatureMargin = TempMargin;
            double shearMargin = ShearMargin;

            return rows =>
            {
                _analysisService.CreateSummaryData(
                    averageType,
                    groupAll,
                    groupTemperature,
                    groupShearRate,
                    temperatureMargin,
                    shearMargin,
                    rows,
                    out List<MeasurementSummaryData> summaryData);

                // Freeze the brushes so the rows can be handed across threads.
                foreach (MeasurementSummaryData item in summaryData)
                {
                    item.BackColor?.Freeze();
                }

                return summaryData;
            };
        }

        /// <summary>
        /// The first parameter row supplies the names and the second supplies the units, both read
        /// from the second to fifth columns. The whole list, including those two rows, becomes the
        /// lookup source for row values. A parameter column whose name and units are both empty
        /// produces the header " ()", which hides that column.
        /// </summary>
        public void Handle(AnalysisParameterEvent message)
        {
            _analysisParams = message.AnalysisParameters;
            List<Tuple<string, string, string, string, string>> parameterInfo = new List<Tuple<string, string, string, string, string>>();
            parameterInfo.Add(new Tuple<string, string, string, string, string>("Param1", message.AnalysisParameters[0].SecondColumn, message.AnalysisParameters[1].SecondColumn, "", ""));
            parameterInfo.Add(new Tuple<string, string, string, string, string>("Param2", message.AnalysisParameters[0].ThirdColumn, message.AnalysisParameters[1].ThirdColumn, "", ""));
            parameterInfo.Add(new Tuple<string, string, string, string, string>("Param3", message.AnalysisParameters[0].FourthColumn, message.AnalysisParameters[1].FourthColumn, "", ""));
            parameterInfo.Add(new Tuple<string, string, string, string, string>("Param4", message.AnalysisParameters[0].FifthColumn, message.AnalysisParameters[1].FifthColumn, "", ""));
            // Each tuple holds a fixed label, the name and the units; the last two items are
            // always empty strings here.
            this.ParameterInfo = parameterInfo;

            Parameter1Header = ParameterInfo[0].Item2 + " (" + ParameterInfo[0].Item3 + ")";
            Parameter2Header = ParameterInfo[1].Item2 + " (" + ParameterInfo[1].Item3 + ")";
            Parameter3Header = ParameterInfo[2].Item2 + " (" + ParameterInfo[2].Item3 + ")";
            Parameter4Header = ParameterInfo[3].Item2 + " (" + ParameterInfo[3].Item3 + ")";
            NotifyOfPropertyChange("Parameter1Header");
            NotifyOfPropertyChange("Parameter2Header");
            NotifyOfPropertyChange("Parameter3Header");
            NotifyOfPropertyChange("Parameter4Header");


            // Runs after the headers, so the rows get the same names and units; ExpandAllEvent is
            // then raised with null arguments to ask the view to expand.
            UpdateMeasurementSummaryDataWithParams();
            ExpandAllEvent?.Invoke(this, null);
        }

        private List<AnalysisParameters> _analysisParams = new List<AnalysisParameters>();

        /// <summary>
        /// Returns the stored list instance itself, not a copy; the next AnalysisParameterEvent or
        /// ClearAnalysisParameters replaces it with a new list.
        /// </summary>
        public List<AnalysisParameters> AppliedAnalysisParameters
        {
            get { return _analysisParams; }
        }

        /// <summary>
        /// Resets each header through the " ()" marker, so all four columns become hidden with
        /// default labels, and clears the values on non-reference rows; the names and units on the
        /// rows are left as they were.
        /// </summary>
        public void ClearAnalysisParameters()
        {
            _analysisParams = new List<AnalysisParameters>();
            this.ParameterInfo = new List<Tuple<string, string, string, string, string>>();
            Parameter1Header = " ()";
            Parameter2Header = " ()";
            Parameter3Header = " ()";
            Parameter4Header = " ()";
            NotifyOfPropertyChange("Parameter1Header");
            NotifyOfPropertyChange("Parameter2Header");
            NotifyOfPropertyChange("Parameter3Header");
            NotifyOfPropertyChange("Parameter4Header");

            var measuredRows = MeasurementSummaryData.Where(m => !m.ID.Contains("(Ref)"));
            foreach (var row in measuredRows)
            {
                row.Param1 = null;
                row.Param2 = null;
                row.Param3 = null;
                row.Param4 = null;
            }
        }

        /// <summary>
        /// Announces MeasurementSummaryData without reassigning it, so after in-place edits the
        /// grid refreshes without rebuilding SummaryRowsById or raising SummaryDataRebuilt.
        /// </summary>
        public void NotifyGrid()
        {
            NotifyOfPropertyChange("MeasurementSummaryData");
        }

        /// <summary>
        /// Holds four entries after an AnalysisParameterEvent and none after
        /// ClearAnalysisParameters; the fill methods return early when it is null or empty.
        /// </summary>
        public List<Tuple<string, string, string, string, string>> ParameterInfo { get; set; }
        public void InvokeSetFocusedRow()
        {
            // Raised with null arguments; the view decides which row gets focus.
            SetFocusedRowHandle?.Invoke(this, null);
        }

        /// <summary>
        /// Display entry for one fit model: the constructor fills the name and description from the
        /// model type, and any type not listed gets "Unknown".
        /// </summary>
        public class AvailableModel
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public ModelFitType ModelFitType { get; set; }

            public AvailableModel(ModelFitType modelFitType)
            {
                ModelFitType = modelFitType;
                switch (modelFitType)
                {
                    case ModelFitType.Cross:
                        Name = "Cross (μ vs τ)";
                        Description = "4-parameter model used to describe the viscosity behavior of shear thinning fluids across a wide range of shear rates.\nThis model prefers a Viscosity vs Shear Rate plotting.";
                        break;
                    case ModelFitType.PowerLaw:
                        Name = "Power Law (μ vs τ)";
                        Description = "Ostwald–de–Waele model μ = K·γ̇^{n−1}. Use for power-law region of shear rate.";
                        break;
                    case ModelFitType.CarreauYasuda:
                        Name = "Carreau-Yasuda (μ vs τ)";
                        Description = "5-parameter model used to describe the viscosity behavior of shear thinning fluids across a wide range of shear rates.\nThis model prefers a Viscosity vs Shear Rate plotting.";
                        break;
                    case ModelFitType.Arrhenius:
                        Name = "Arrhenius (μ vs T)";
                        Description = "This model, similar to the Andrade model, describes the temperature-dependent viscosity behavior of protein solutions. It can be used for predicting viscosity as a function of temperature.\n This model prefers a Viscosity vs Temperature plotting.";
                        break;
                    case ModelFitType.RossMinton:
                        Name = "Ross Minton (μ vs c)";
                        Description = "Also known as the generalized Mooney equation, this model is commonly used to describe the concentration-dependent viscosity behavior of protein solutions.\nThis model prefers a Viscosity vs Concentration plotting.";
                        break;
                    case ModelFitType.Quadratic:
                        Name = "Quadratic (μ vs c)";
                        Description = "This model is a second-degree polynomial equation that can be used to describe the concentration-dependent viscosity behavior of protein solutions.\nThis model prefers a Viscosity vs Concentration plotting.";
                        break;
                    default:
                        Name = "Unknown";
                        Description = "This model is unimplemented.";
                        break;
                }
            }
        }
    }
}
