using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;

namespace MelreTec.ViewModel
{
    public class DataSelectionGridViewModel : PropertyChangedBase,
        IHandle<RequestSelectedDataEvent>,
        IHandle<LoadDatabaseEvent>,
        IHandle<LoadCustomDataEvent>,
        IHandle<AppendCustomDataEvent>,
        IHandle<RemoveDatabaseEvent>
    {
        private readonly IDataRepository _dataRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAuditRepository _auditRepository;

        // Precomputed indexes for the selection state machine. Keyed O(1) lookups replace
        // linear Equals scans across the (potentially large) tracked selection and all rows.
        private readonly Dictionary<(string, int, int), int> _trackedIndex = new Dictionary<(string, int, int), int>();
        private readonly Dictionary<(string, int), int> _runSelectionCounts = new Dictionary<(string, int), int>();
        private Dictionary<(string, int, int), List<MeasurementProcessedData>> _rowsByKey = new Dictionary<(string, int, int), List<MeasurementProcessedData>>();
        private ILookup<(string, int), int> _recordedSegmentsByRun;

        // Left-hand view: the data table, grouped Job > Run. View-only - it never touches
        // the selection, the chart or the cache. JobGroups holds the FILTERED view the
        // table binds to; AllJobGroups is the unfiltered set the search re-filters.
        private List<LoadJobGroup> _allJobGroups = new List<LoadJobGroup>();
        private IReadOnlyList<LoadJobGroup> _jobGroups = new LoadJobGroup[0];
        private string _searchText = "";
        public IReadOnlyList<LoadJobGroup> JobGroups
        {
            get { return _jobGroups; }
            private set
            {
                _jobGroups = value;
                NotifyOfPropertyChange(nameof(JobGroups));
                NotifyOfPropertyChange(nameof(HasNoSearchMatches));
                NotifyOfPropertyChange(nameof(NoSearchMatchesText));
                NotifyOfPropertyChange(nameof(HasListedRuns));
                NotifyOfPropertyChange(nameof(SelectAllRunsState));
                NotifyOfPropertyChange(nameof(SelectAllRunsLabel));
                NotifyOfPropertyChange(nameof(SelectAllRunsCountText));
            }
        }

        public bool HasListedRuns
        {
            get { return _jobGroups.Count > 0; }
        }

        public string SelectAllRunsLabel
        {
            get { return _searchText.Trim().Length == 0 ? "Select all runs" : "Select all matching runs"; }
        }

        /// <summary>
        /// How many of the listed runs hold any selection; empty while no run is listed.
        /// </summary>
        public string SelectAllRunsCountText
        {
            get
            {
                int runCount = 0;
                int selectedCount = 0;
                // Counts listed runs only. A run counts as selected when any of its segments is
                // selected.
                foreach (var run in _jobGroups.SelectMany(group => group.Runs))
                {
                    runCount++;
                    if (run.SelectedCount > 0) selectedCount++;
                }

                if (runCount == 0)
                {
                    return "";
                }

                return $"{selectedCount} of {runCount} {(runCount == 1 ? "run" : "runs")} selected";
            }
        }

        public bool? SelectAllRunsState
        {
            get
            {
                bool anyChecked = false;
                // With no listed groups the state is false, never true.
                bool allChecked = _jobGroups.Count > 0;
                foreach (var group in _jobGroups)
                {
                    if (group.IsChecked != false) anyChecked = true;
                    if (group.IsChecked != true) allChecked = false;
                }

                if (allChecked)
                {
                    return true;
                }

                // Null (indeterminate) when at least one listed group is checked or partly checked
                // but not all are fully checked. False only when every group is unchecked.
                return anyChecked ? null : (bool?)false;
            }
        }

        /// <summary>
        /// True while a search is typed but nothing matches, so the left pane can say
        /// that instead of leaving the operator staring at a void with no explanation.
        /// </summary>
        public bool HasNoSearchMatches
        {
            // True only when data is loaded and the filter lists nothing. An empty file set shows
            // no "no matches" text.
            get { return _jobGroups.Count == 0 && _allJobGroups.Count > 0; }
        }

        public string NoSearchMatchesText
        {
            get { return "No runs match “" + _searchText.Trim() + "”."; }
        }

        /// <summary>
        /// Bound <c>UpdateSourceTrigger=PropertyChanged</c>, so every keystroke lands
        /// here. The filter recomputes only when the TERM changes, not when the raw text
        /// does: a trailing space must not re-run the filter.
        /// </summary>
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                value = value ?? "";
                if (_searchText == value) return;

                // Only a change in the trimmed term re-filters. Typing "abc " after "abc" stores
                // the text but keeps the filtered list.
                bool termChanged = _searchText.Trim() != value.Trim();

                _searchText = value;
                NotifyOfPropertyChange(nameof(SearchText));

                if (termChanged)
                {
                    ApplySearchFilter();
                }
            }
        }

        /// <summary>
        /// Placeholder axes until a run with plottable points sets a real range. The minimum stays
        /// above zero for the log shear-rate axis.
        /// </summary>
        private double _chartMinShearRate = 1;
        private double _chartMaxShearRate = 10;
        private double _chartMaxViscosity = 1;

        private MeasurementProcessedData _focusedItem;

        /// <summary>
        /// The segment highlighted on the chart.
        /// </summary>
        public MeasurementProcessedData FocusedItem
        {
            get { return _focusedItem; }
            set
            {
                _focusedItem = value;
                NotifyOfPropertyChange(nameof(FocusedItem));
                RefreshFocusedPoints();
            }
        }

        /// <summary>
        /// The focused run - the runs-table selection. Nothing to do with the
        /// data selection; this only decides which run the segment table lists
        /// and which run the chart shows.
        /// </summary>
        private LoadRunItem _focusedRun;
        private IReadOnlyList<MeasurementProcessedData> _focusedRunSegments = new MeasurementProcessedData[0];

        /// <summary>
        /// The run the operator clicked, by key, so a search that hides it can
        /// restore it when it comes back into view. Keyed, not held as a reference:
        /// a rebuild hands back NEW run objects.
        /// </summary>
        private (string JobId, int RunID)? _pickedRunKey;

        public LoadRunItem FocusedRun
        {
            get { return _focusedRun; }
            set
            {
                // Only an operator pick is remembered. Focus moves made by the search or a rebuild
                // go through SetFocusedRun and leave the remembered pick alone.
                _pickedRunKey = value == null ? (ValueTuple<string, int>?)null : (value.JobId, value.RunID);
                SetFocusedRun(value);
            }
        }

        /// <summary>
        /// Moves the focus without touching the operator's remembered pick.
        /// </summary>
        private void SetFocusedRun(LoadRunItem value)
        {
            _focusedRun = value;
            FocusedRunSegments = value == null ? new MeasurementProcessedData[0] : BuildSegmentRows(value);
            NotifyOfPropertyChange(nameof(FocusedRun));
            NotifyOfPropertyChange(nameof(HasFocusedRun));

            // A listed run always has at least one segment, since each run is built from a
            // non-empty group of rows, so Segments[0] exists.
            if (value == null)
            {
                FocusedItem = null;
            }
            else if (FocusedItem == null || !value.Segments.Contains(FocusedItem))
            {
                // Only ever moves when it has to: switching runs replaces the segments.
                // Clicking a point inside the run is left alone.
                FocusedItem = value.Segments[0];
            }

            // Runs after FocusedItem has settled. It ends by refreshing the focused-point series,
            // so the highlight matches the new run.
            RebuildChartPoints();
        }

        public bool HasFocusedRun => FocusedRun != null;

        /// <summary>
        /// The segment rows beneath the runs table: every recorded segment of the run in
        /// order, plus a placeholder for each missing position below the highest recorded
        /// one. The positions come from all the data, so a filter that hides a segment
        /// still leaves its place in the list. Placeholders carry no values.
        /// </summary>
        public IReadOnlyList<MeasurementProcessedData> FocusedRunSegments
        {
            get { return _focusedRunSegments; }
            private set
            {
                _focusedRunSegments = value;
                NotifyOfPropertyChange(nameof(FocusedRunSegments));
            }
        }

        private IReadOnlyList<MeasurementProcessedData> BuildSegmentRows(LoadRunItem run)
        {
            IReadOnlyList<MeasurementProcessedData> rows = run.Segments;

            // Positions come from _allProcessedData, so this set is never empty for a listed run,
            // and Max cannot throw. A segment that the sample-retrieval filter hides still counts
            // as recorded, so it gets neither a row nor a placeholder. Recorded 1, 2, 3, 5 with 3
            // hidden gives rows 1, 2, a placeholder at 4, and 5.
            var recordIds = new HashSet<int>(_recordedSegmentsByRun[(run.JobId, run.RunID)]);
            int maxRecordId = recordIds.Max();
            List<MeasurementProcessedData> filled = null;
            // Positions start at 1 and stop below the highest recorded one, so nothing is added
            // past the last real segment and segment 0 is never filled.
            for (int position = 1; position < maxRecordId; position++)
            {
                if (recordIds.Contains(position))
                {
                    continue;
                }

                filled = filled ?? new List<MeasurementProcessedData>(rows);
                filled.Add(new MeasurementProcessedData
                {
                    ID = run.JobId,
                    RunID = run.RunID,
                    Segment = position,
                    IsSkippedSegment = true
                });
            }

            // With no gap the run's own Segments list is returned as it is, not a copy. Only a
            // filled list needs re-sorting.
            return filled == null
                ? rows
                : (IReadOnlyList<MeasurementProcessedData>)filled.OrderBy(row => row.Segment).ToList();
        }

        private IReadOnlyList<FlowCurvePoint> _selectedPoints = new FlowCurvePoint[0];
        private IReadOnlyList<FlowCurvePoint> _excludedPoints = new FlowCurvePoint[0];

        /// <summary>
        /// The one point carried on top of both series, as its own data source: swapping
        /// it would otherwise mean rebuilding every point to move one.
        /// </summary>
        private IReadOnlyList<FlowCurvePoint> _focusedPoints = new FlowCurvePoint[0];

        private string _chartFailedNote = "";

        /// <summary>
        /// The focused run's plottable points, split by whether they are selected.
        /// </summary>
        public IReadOnlyList<FlowCurvePoint> SelectedPoints
        {
            get { return _selectedPoints; }
            private set { _selectedPoints = value; NotifyOfPropertyChange(nameof(SelectedPoints)); }
        }
        public IReadOnlyList<FlowCurvePoint> ExcludedPoints
        {
            get { return _excludedPoints; }
            private set { _excludedPoints = value; NotifyOfPropertyChange(nameof(ExcludedPoints)); }
        }
        public IReadOnlyList<FlowCurvePoint> FocusedPoints
        {
            get { return _focusedPoints; }
            private set { _focusedPoints = value; NotifyOfPropertyChange(nameof(FocusedPoints)); }
        }
        public string ChartFailedNote
        {
            get { return _chartFailedNote; }
            private set { _chartFailedNote = value; NotifyOfPropertyChange(nameof(ChartFailedNote)); }
        }
        public string SelectionSummaryText
        {
            get
            {
                return LoadRunItem.FormatSelection(
                    TrackedSelectedItems?.Count ?? 0,
                    _measurementProcessedData?.Count ?? 0);
            }
        }

        public ICommand ToggleRunSelection => CommandCache.GetOrCreate(this, nameof(ToggleRunSelection),
            (Action<object>)(p => ToggleRun(p as LoadRunItem)));

        public ICommand ToggleJobSelection => CommandCache.GetOrCreate(this, nameof(ToggleJobSelection),
            (Action<object>)(p => ToggleJob(p as LoadJobGroup)));

        public ICommand ToggleAllRunsSelection => CommandCache.GetOrCreate(this, nameof(ToggleAllRunsSelection),
            (Action<object>)(_ => ToggleAllRuns()));

        public ICommand ToggleSegmentSelection => CommandCache.GetOrCreate(this, nameof(ToggleSegmentSelection),
            (Action<object>)(p => ToggleSegment(p as MeasurementProcessedData)));

        /// <summary>
        /// The segment table's own Select All / Select None pair. They act on the focused
        /// run only - segment numbers repeat across runs. The tree's own select-all is the
        /// whole-file control.
        /// </summary>
        public ICommand SelectAllSegments => CommandCache.GetOrCreate(this, nameof(SelectAllSegments),
            (Action<object>)(_ => ApplySelectionChange(FocusedRun?.Segments, null)));

        /// <summary>
        /// Segments holds real rows only, never the gap placeholders from FocusedRunSegments. With
        /// no focused run both lists are null and nothing changes.
        /// </summary>
        public ICommand SelectNoSegments => CommandCache.GetOrCreate(this, nameof(SelectNoSegments),
            (Action<object>)(_ => ApplySelectionChange(null, FocusedRun?.Segments)));

        public ICommand ClearSelectionClicked => CommandCache.GetOrCreate(this, nameof(ClearSelectionClicked),
            (Action<object>)(_ => ClearSelection()));

        /// <summary>
        /// Expands/collapses the run-details panel (the right-hand segment + plot
        /// panes) by swapping the detail column's width between a fixed pane and a
        /// collapsed sliver; every run/segment selection property is deliberately
        /// left untouched, so collapsing and re-expanding never clears or reorders
        /// anything.
        /// </summary>
        public ICommand ToggleRunDetails => CommandCache.GetOrCreate(this, nameof(ToggleRunDetails),
            (Action<object>)(_ => IsRunDetailsVisible = !IsRunDetailsVisible));

        private bool _isRunDetailsVisible = true;

        public bool IsRunDetailsVisible
        {
            get { return _isRunDetailsVisible; }
            set
            {
                _isRunDetailsVisible = value;
                NotifyOfPropertyChange(nameof(IsRunDetailsVisible));

                // Only the column width changes, 560 expanded and 28 collapsed. No selection or
                // focus state is touched.
                RunDetailsItemWidth = new GridLength(value ? 560 : 28);
            }
        }

        private GridLength _runDetailsItemWidth = new GridLength(560);

        public GridLength RunDetailsItemWidth
        {
            get { return _runDetailsItemWidth; }
            set
            {
                _runDetailsItemWidth = value;
                NotifyOfPropertyChange(nameof(RunDetailsItemWidth));
            }
        }

        public bool IsDataSelected
        {
            get { return TrackedSelectedItems.Count > 0; }
        }

        public void InvokeSelection(int itemCount)
        {
            if (itemCount > 0)
            {
                DataSelected?.Invoke(this, new EventArgs());
            }
            else
            {
                // Null EventArgs is how subscribers tell an empty selection from a non-empty one.
                DataSelected?.Invoke(this, null);
            }
        }

        public event EventHandler DataSelected;

        /// <summary>
        /// Raised once the displayed values and the chart points have been refreshed.
        /// </summary>
        public event EventHandler DataRefreshRequested;

        public DataSelectionGridViewModel(IDataRepository dataRepository, IEventAggregator eventAggregator, IAuditRepository auditRepository)
        {
            _dataRepository = dataRepository;
            _eventAggregator = eventAggregator;
            _auditRepository = auditRepository;
            _eventAggregator.Subscribe(this);
            // The data is set before the tracked collection, so the first rebuild runs with an
            // empty index and the selection sync skips a null collection. The TrackedSelectedItems
            // setter then recounts the runs that rebuild made.
            MeasurementProcessedData = new List<MeasurementProcessedData>();
            TrackedSelectedItems = new System.Collections.ObjectModel.ObservableCollection<MeasurementProcessedData>();
        }

        /// <summary>
        /// The rows the session shows, after the sample-retrieval filter. Everything the
        /// table and Statistics read as "every row" goes through here. Setting it replaces
        /// the whole data set; _allProcessedData keeps the unfiltered lot.
        /// </summary>
        public List<MeasurementProcessedData> MeasurementProcessedData
        {
            get { return _measurementProcessedData; }
            set
            {
                _allProcessedData = value ?? new List<MeasurementProcessedData>();
                RefreshMeasurementProcessedData();
            }
        }

        public bool IsExcludeSampleRetrieval
        {
            get { return _isExcludeSampleRetrieval; }
            set
            {
                if (_isExcludeSampleRetrieval != value)
                {
                    _isExcludeSampleRetrieval = value;
                    NotifyOfPropertyChange(nameof(IsExcludeSampleRetrieval));
                    RefreshMeasurementProcessedData();
                }
            }
        }

        public ICommand ToggleExcludeSampleRetrievalClicked => CommandCache.GetOrCreate(this, nameof(ToggleExcludeSampleRetrievalClicked),
            (Action<object>)(_ => IsExcludeSampleRetrieval = !IsExcludeSampleRetrieval));

        public string ExcludeSampleRetrievalTooltip =>
            _isExcludeSampleRetrieval
                ? "Sample retrieval segments are hidden - click to show them"
                : "Click to hide sample retrieval segments";

        public bool HasSampleRetrievalSegments =>
            _allProcessedData != null && _allProcessedData.Any(m => m.SegmentHasSampleRetrieval == 1);

        /// <summary>
        /// What makes a row unique for the selection bookkeeping: a run's segments all
        /// share a RunID, while ID distinguishes same-named runs from different files.
        /// This is the one definition every lookup uses.
        /// </summary>
        private static (string, int, int) SelectionKey(MeasurementProcessedData data)
            => (data.ID, data.RunID, data.Segment);

        private static (string, int) RunKey(MeasurementProcessedData data)
            => (data.ID, data.RunID);

        // Kept whole: the sample-retrieval filter can be toggled either way
        // without requerying the database.
        private List<MeasurementProcessedData> _allProcessedData = new List<MeasurementProcessedData>();

        // The visible subset: what the table and Statistics operate on.
        private List<MeasurementProcessedData> _measurementProcessedData;
        private bool _isExcludeSampleRetrieval;

        private void RefreshMeasurementProcessedData()
        {
            // A filter switched on while no sample-retrieval rows exist is switched back off, so
            // the toggle never stays on with nothing to hide.
            if (_isExcludeSampleRetrieval && !HasSampleRetrievalSegments)
            {
                _isExcludeSampleRetrieval = false;
                NotifyOfPropertyChange(nameof(IsExcludeSampleRetrieval));
            }

            // Reset the focused item to avoid stale reference exceptions
            var previousFocusedItem = _focusedItem;
            // The focus is cleared before the row lists are replaced, so nothing reads a row from
            // the old data while the indexes are rebuilt.
            FocusedItem = null;

            _measurementProcessedData = ApplySampleRetrievalFilter(_allProcessedData);

            // Recorded segment positions per run, taken from ALL the data, so toggling
            // the filter never has to rebuild this. See FocusedRunSegments.
            _recordedSegmentsByRun = _allProcessedData
                .ToLookup(RunKey, row => row.Segment);

            // Order matters here. The row index must exist before the flag sync and before
            // SyncSelectionWithVisibleData looks rows up by key. The run items are rebuilt before
            // the focused segment is re-pointed into them.
            RebuildRowIndex();
            SyncRowSelectionFlags();
            RebuildRunItems();

            // The focused segment is a row reference; re-point it by key before the
            // reconcile below - which can drop a hidden row from the selection.
            RestoreFocusedSegment(previousFocusedItem);
            // Runs last. If it drops rows, its TrackedSelectedItems assignment rebuilds the
            // tracked indexes and recounts every run built above.
            SyncSelectionWithVisibleData();

            NotifyOfPropertyChange(nameof(MeasurementProcessedData));
            NotifyOfPropertyChange(nameof(SelectionSummaryText));
            NotifyOfPropertyChange(nameof(HasSampleRetrievalSegments));
            NotifyOfPropertyChange(nameof(ExcludeSampleRetrievalTooltip));
            NotifyOfPropertyChange(nameof(HasExistingData));
        }

        private List<MeasurementProcessedData> ApplySampleRetrievalFilter(List<MeasurementProcessedData> data)
        {
            if (data == null || !_isExcludeSampleRetrieval)
            {
                return data ?? new List<MeasurementProcessedData>();
            }

            return data.Where(m => m.SegmentHasSampleRetrieval != 1).ToList();
        }

        private void RebuildRowIndex()
        {
            var index = new Dictionary<(string, int, int), List<MeasurementProcessedData>>();
            if (_measurementProcessedData != null)
            {
                foreach (var row in _measurementProcessedData)
                {
                    var key = SelectionKey(row);
                    if (!index.TryGetValue(key, out var rows))
                    {
                        rows = new List<MeasurementProcessedData>(1);
                        index.Add(key, rows);
                    }
                    rows.Add(row);
                }
            }
            _rowsByKey = index;
        }

        /// <summary>
        /// Rebuilds the O(1) tracked-selection index and the per-run selection counts
        /// from TrackedSelectedItems, collapsing duplicate rows on the way: a row with
        /// the same key must not be double-tracked.
        /// </summary>
        private void RebuildTrackedIndexes()
        {
            _trackedIndex.Clear();
            _runSelectionCounts.Clear();
            if (_trackedSelectedItems == null) return;

            // Duplicates are removed from the collection itself, keeping the first row with each
            // key. Decrementing i after RemoveAt keeps every stored index equal to the row's
            // position in _trackedSelectedItems, which RemoveTrackedAt relies on.
            for (int i = 0; i < _trackedSelectedItems.Count; i++)
            {
                var row = _trackedSelectedItems[i];
                var key = SelectionKey(row);
                if (_trackedIndex.ContainsKey(key))
                {
                    _trackedSelectedItems.RemoveAt(i--);
                    continue;
                }
                _trackedIndex[key] = i;
                var r = RunKey(row);
                _runSelectionCounts.TryGetValue(r, out int n);
                _runSelectionCounts[r] = n + 1;
            }
        }

        private void SyncRowSelectionFlags()
        {
            if (_measurementProcessedData == null) return;
            foreach (var row in _measurementProcessedData)
            {
                row.IsLoadSelected = _trackedIndex.ContainsKey(SelectionKey(row));
            }
        }

        /// <summary>
        /// Rebuilds the whole left-hand view from _measurementProcessedData: one
        /// entry per run, its segments ordered by Segment, grouped into job headers.
        /// </summary>
        private void RebuildRunItems()
        {
            // Held across the rebuild so the focus lands on the same run in the new
            // tree. Matched by key, so a run that is no longer listed drops the focus
            // and the table falls back to its first run.
            var previousFocusedRun = _focusedRun;

            var items = new List<LoadRunItem>();
            var byKey = new Dictionary<(string, int), LoadRunItem>();
            var groups = new List<LoadJobGroup>();

            foreach (var jobRows in _measurementProcessedData.GroupBy(r => r.ID))
            {
                var runItems = jobRows
                    .GroupBy(r => r.RunID)
                    .OrderBy(g => g.Key)
                    .Select(g => new LoadRunItem(g.OrderBy(r => r.Segment).ToList()))
                    .ToList();

                foreach (var runItem in runItems)
                {
                    runItem.UpdateSelection(CountSelected(runItem));
                    byKey[(runItem.JobId, runItem.RunID)] = runItem;
                    items.Add(runItem);
                }

                groups.Add(new LoadJobGroup(jobRows.First(), runItems));
            }

            _runItems = items;
            _runItemsByKey = byKey;
            _allJobGroups = groups;
            FilterJobGroups();

            // Resolve the focused run back to the tree, never the stale object; when it
            // is no longer listed the operator's pick is forgotten.
            LoadRunItem restored = null;
            if (previousFocusedRun != null)
            {
                byKey.TryGetValue((previousFocusedRun.JobId, previousFocusedRun.RunID), out restored);
            }

            // The pick is forgotten only when the rebuild loses the run. A search that hides it
            // keeps the key, so the run can come back.
            if (!IsListed(restored))
            {
                _pickedRunKey = null;
            }

            // The focus is set after FilterJobGroups, so the fallback is the first run the current
            // search still lists.
            SetFocusedRun(IsListed(restored) ? restored : FirstListedRun());
        }

        private void RestoreFocusedSegment(MeasurementProcessedData previousFocusedItem)
        {
            if (previousFocusedItem == null || _focusedRun == null) return;

            var key = SelectionKey(previousFocusedItem);
            var restored = _focusedRun.Segments.FirstOrDefault(segment =>
                SelectionKey(segment) == key);
            // A row no longer present under the focused run leaves the focus as SetFocusedRun
            // placed it.
            if (restored != null) FocusedItem = restored;
        }

        /// <summary>
        /// Recomputes the FILTERED view behind the table from AllJobGroups, then puts
        /// the focus somewhere it can be seen. Runs only from the search box and never
        /// touches _runItems, so the selection and Statistics still see every run.
        /// </summary>
        private void ApplySearchFilter()
        {
            FilterJobGroups();

            // Whatever the operator had picked, when it is visible; otherwise the first
            // run left on screen.
            LoadRunItem picked = null;
            // The pick is looked up among all runs and then checked against the filtered view, so
            // a hidden pick leaves the focus where it is.
            if (_pickedRunKey is var key && key != null)
            {
                _runItemsByKey.TryGetValue(key.Value, out picked);
            }

            if (IsListed(picked))
            {
                if (picked != _focusedRun) SetFocusedRun(picked);
            }
            else if (!IsListed(_focusedRun))
            {
                // Nothing listed: an empty title and an empty second table beat one left
                // quoting a run that is hidden.
                SetFocusedRun(FirstListedRun());
            }
        }

        /// <summary>
        /// True while the run is still on screen: the table binds Runs, and both this and
        /// FirstListedRun must agree on it.
        /// </summary>
        private static bool IsListed(LoadRunItem run)
            => run != null && run.Group.Runs.Contains(run);

        private LoadRunItem FirstListedRun()
            => JobGroups.FirstOrDefault()?.Runs.FirstOrDefault();

        /// <summary>
        /// Sets each group's visible runs from the search term without touching any
        /// selection. Runs against AllJobGroups - never _jobGroups, which is itself this
        /// method's output - so re-running it is idempotent.
        /// </summary>
        private void FilterJobGroups()
        {
            string term = _searchText.Trim();
            var visible = new List<LoadJobGroup>();

            foreach (var group in _allJobGroups)
            {
                // An empty term shares the group's AllRuns list. Each group's Runs is reassigned
                // even when the group ends up hidden, so IsListed is false for its runs.
                IReadOnlyList<LoadRunItem> shown = term.Length == 0
                    ? group.AllRuns
                    : group.AllRuns.Where(run => RunMatches(run, term)).ToList();
                group.Runs = shown;
                if (shown.Count > 0) visible.Add(group);
            }

            JobGroups = visible;
        }

        /// <summary>
        /// Matches what the operator SEES: the run's own sample name, its RunID, the
        /// chip - and the job's name and description.
        /// </summary>
        private static bool RunMatches(LoadRunItem run, string term)
        {
            // The match is ordinal and case-insensitive. RunID uses the invariant culture, so a
            // typed number matches its digits as shown.
            return Contains(run.SampleName, term)
                || Contains(run.RunID.ToString(CultureInfo.InvariantCulture), term)
                || Contains(run.Representative.ChipId, term)
                || Contains(run.JobName, term)
                || Contains(run.Representative.JobDescription, term);
        }

        private static bool Contains(string value, string term)
            => value != null && value.Contains(term, StringComparison.OrdinalIgnoreCase);

        private int CountSelected(LoadRunItem run)
        {
            int count = 0;
            foreach (var row in run.Segments)
            {
                if (_trackedIndex.ContainsKey(SelectionKey(row))) count++;
            }
            return count;
        }

        /// <summary>
        /// Recounts the given runs' tri-state, refreshes their job headers and the
        /// select-all state, and - only when one of the runs is the FOCUSED one - the
        /// chart's points.
        /// </summary>
        private void RefreshRunSelection(IEnumerable<LoadRunItem> runs)
        {
            // The chart is rebuilt only when the focused run is among the recounted runs. A change
            // to any other run leaves the plotted points as they are.
            bool focusedChanged = false;
            var jobs = new HashSet<LoadJobGroup>();
            foreach (var run in runs)
            {
                run.UpdateSelection(CountSelected(run));
                jobs.Add(run.Group);
                focusedChanged |= ReferenceEquals(run, _focusedRun);
            }

            foreach (var job in jobs) job.RefreshIsChecked();
            NotifyOfPropertyChange(nameof(SelectAllRunsState));

            // The select-all count and the Selected/Total line refresh once for the
            // whole batch.
            NotifyOfPropertyChange(nameof(SelectAllRunsCountText));
            NotifyOfPropertyChange(nameof(SelectionSummaryText));

            if (focusedChanged) RebuildChartPoints();
        }

        /// <summary>
        /// Repartitions the focused run's segments by tracked membership, in segment
        /// order - the lists the chart series consume - and counts the segments that
        /// cannot be plotted. Called when the focus or the selection changes.
        /// </summary>
        private void RebuildChartPoints()
        {
            var selected = new List<FlowCurvePoint>();
            var excluded = new List<FlowCurvePoint>();
            var run = _focusedRun;
            int failedCount = 0, noValueCount = 0, noShearRateCount = 0;
            if (run != null)
            {
                foreach (var segment in run.Segments)
                {
                    // Whether a point can be drawn is answered in LoadRunItem.IsPlottable;
                    // this loop only files the reason it was dropped.
                    if (!LoadRunItem.IsPlottable(segment))
                    {
                        if (segment.HasViscosityFailure) failedCount++;
                        else if (segment.IsViscosityMissing) noValueCount++;
                        else noShearRateCount++;
                        continue;
                    }

                    var point = new FlowCurvePoint(segment);
                    if (_trackedIndex.ContainsKey(SelectionKey(segment))) selected.Add(point);
                    else excluded.Add(point);
                }
            }
            SelectedPoints = selected;
            ExcludedPoints = excluded;

            // The range has to cover both series, selected and excluded alike, or a point
            // turned off slides off the edge when it leaves the selection.
            UpdateChartRange(selected.Concat(excluded));
            ChartFailedNote = FormatNotPlottedNote(failedCount, noValueCount, noShearRateCount);

            RefreshFocusedPoints();
        }

        /// <summary>
        /// Pads the chart's visible shear-rate/viscosity range around the focused run's
        /// plottable points - so the points sit comfortably inside the axes rather than
        /// hugging an edge. Shear rate is logarithmic, so its padding is multiplicative
        /// (a few percent each side); viscosity is linear, so its padding is additive.
        /// Never drops below zero (a negative viscosity or shear rate isn't meaningful).
        /// </summary>
        private void UpdateChartRange(IEnumerable<FlowCurvePoint> points)
        {
            var pts = points.ToList();
            // With nothing plottable the axes keep whatever range they last had, so an empty run
            // shows the previous run's range, or the 1-10 / 0-1 defaults.
            if (pts.Count == 0)
            {
                return;
            }

            // Shear rate is logarithmic, so its padding is multiplicative. The second
            // term opens a single-point run, whose log span is zero, to one decade.
            double minLog = Math.Log10(pts.Min(p => p.ShearRate));
            double maxLog = Math.Log10(pts.Max(p => p.ShearRate));
            double logSpan = maxLog - minLog;
            // Opens a narrow shear-rate spread to a span of exactly one decade: (1 - s) / 2 beats
            // 0.08 * s whenever s is below about 0.86 decades. For a single point at 100 the span
            // is 0 and the margin 0.5, giving about 31.6 to 316. For points at 1 and 1000 the span
            // is 3 and the margin 0.24, giving about 0.575 to 1738.
            double shearMargin = Math.Max(logSpan * 0.08, (1 - logSpan) / 2d);
            ChartMinShearRate = Math.Pow(10, minLog - shearMargin);
            ChartMaxShearRate = Math.Pow(10, maxLog + shearMargin);

            // Viscosity is linear: 8% of the span, at least 2% of the maximum so a
            // tight cluster still keeps off the edge of the axis.
            double minVisc = pts.Min(p => p.Viscosity);
            double maxVisc = pts.Max(p => p.Viscosity);
            // The 2% floor covers a flat or single-point run, whose span is zero. Points from 10
            // to 20 give a margin of max(0.8, 0.4) = 0.8, so 9.2 to 20.8. A single point at 50
            // gives a margin of 1, so 49 to 51.
            double viscMargin = Math.Max((maxVisc - minVisc) * 0.08, maxVisc * 0.02);
            ChartMinViscosity = Math.Max(0, minVisc - viscMargin);
            ChartMaxViscosity = maxVisc + viscMargin;
        }

        public double ChartMinShearRate
        {
            get { return _chartMinShearRate; }
            private set { _chartMinShearRate = value; NotifyOfPropertyChange(nameof(ChartMinShearRate)); }
        }
        public double ChartMaxShearRate
        {
            get { return _chartMaxShearRate; }
            private set { _chartMaxShearRate = value; NotifyOfPropertyChange(nameof(ChartMaxShearRate)); }
        }
        private double _chartMinViscosity = 0;
        public double ChartMinViscosity
        {
            get { return _chartMinViscosity; }
            private set { _chartMinViscosity = value; NotifyOfPropertyChange(nameof(ChartMinViscosity)); }
        }
        public double ChartMaxViscosity
        {
            get { return _chartMaxViscosity; }
            private set { _chartMaxViscosity = value; NotifyOfPropertyChange(nameof(ChartMaxViscosity)); }
        }

        /// <summary>
        /// Explains points left off the graph rather than leaving an unexplained gap:
        /// failed points, points with no viscosity value, and points with no shear rate
        /// cannot be placed on the log-log curve. Empty when every point rendered.
        ///
        /// The three causes are reported separately so the operator knows which
        /// parameter to look at.
        /// </summary>
        private static string FormatNotPlottedNote(int failedCount, int noValueCount, int noShearRateCount)
        {
            var parts = new List<string>(3);
            if (failedCount > 0) parts.Add($"{failedCount} failed");
            if (noValueCount > 0) parts.Add($"{noValueCount} with no value");
            if (noShearRateCount > 0) parts.Add($"{noShearRateCount} with no shear rate");
            return parts.Count == 0 ? "" : "Not plotted: " + string.Join(", ", parts);
        }

        /// <summary>
        /// Puts the focused segment, when it can be plotted, into its own one-point series.
        /// </summary>
        private void RefreshFocusedPoints()
        {
            var point = _focusedItem;
            FocusedPoints = point == null || !LoadRunItem.IsPlottable(point)
                ? (IReadOnlyList<FlowCurvePoint>)new FlowCurvePoint[0] : new[] { new FlowCurvePoint(point) };
        }

        /// <summary>
        /// Drops every tracked row the visible data no longer holds, so nothing stays
        /// selected that the table cannot show.
        /// </summary>
        private void SyncSelectionWithVisibleData()
        {
            if (_trackedSelectedItems == null) return;

            var visibleSelection = new System.Collections.ObjectModel.ObservableCollection<MeasurementProcessedData>();
            bool dropped = false;
            // Membership is tested by key against the visible rows. A tracked row object from
            // older data survives as long as a visible row shares its key.
            foreach (var item in _trackedSelectedItems)
            {
                if (_rowsByKey.ContainsKey(SelectionKey(item)))
                {
                    visibleSelection.Add(item);
                }
                else
                {
                    item.IsLoadSelected = false;
                    dropped = true;
                }
            }

            // Nothing dropped means no reassignment, so no index rebuild, no recount and no
            // DataSelected event.
            if (!dropped) return;

            TrackedSelectedItems = visibleSelection;
            InvokeSelection(TrackedSelectedItems.Count);
        }

        public System.Collections.ObjectModel.ObservableCollection<MeasurementProcessedData> TrackedSelectedItems
        {
            get { return _trackedSelectedItems; }
            set
            {
                _trackedSelectedItems = value;
                RebuildTrackedIndexes();
                SyncRowSelectionFlags();
                RefreshRunSelection(_runItems);
                NotifyOfPropertyChange(nameof(TrackedSelectedItems));
                NotifyOfPropertyChange(nameof(IsDataSelected));
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<MeasurementProcessedData> _trackedSelectedItems;

        public ICommand AddManualDataClicked => CommandCache.GetOrCreate(this, nameof(AddManualDataClicked),
            (Action<object>)(_ => ShowManualDataEntryModal()));

        public ICommand ExpressExportClicked => CommandCache.GetOrCreate(this, nameof(ExpressExportClicked),
            (Action<object>)(_ => ExpressExport()));

        public ICommand LoadDatabaseClicked => CommandCache.GetOrCreate(this, nameof(LoadDatabaseClicked),
            (Action<object>)(_ => ShowImportDatabaseModal()));

        public bool HasExistingData => MeasurementProcessedData != null && MeasurementProcessedData.Count > 0;

        // Every run in the visible data, as a flat list and by key.
        private IReadOnlyList<LoadRunItem> _runItems = new LoadRunItem[0];

        /// <summary>By key for the same reason every other lookup here is keyed.</summary>
        private Dictionary<(string, int), LoadRunItem> _runItemsByKey = new Dictionary<(string, int), LoadRunItem>();


        #region Selection state machine

        // Every lookup below is O(1) against the indexes rebuilt by
        // RebuildTrackedIndexes / RebuildRowIndex.
        private void ApplySelectionChange(IEnumerable<MeasurementProcessedData> added,
                                          IEnumerable<MeasurementProcessedData> removed,
                                          List<(string, string)> pendingAuditEvents = null)
        {
            // The audit list can arrive pre-filled. ClearSelection passes its summary row this way
            // so that it is written in the same batch as, and ahead of, the per-run rows.
            var auditEvents = pendingAuditEvents ?? new List<(string, string)>();

            // Only runs whose membership really changed refresh.
            var affectedRuns = new HashSet<LoadRunItem>();
            bool changed = false;

            // Removals run before additions, so an item passed in both lists ends up selected.
            if (removed != null)
            {
                foreach (var item in removed)
                {
                    if (Untrack(item, auditEvents))
                    {
                        changed = true;
                        AddAffectedRun(item, affectedRuns);
                    }
                }
            }

            if (added != null)
            {
                foreach (var item in added)
                {
                    if (Track(item, auditEvents))
                    {
                        changed = true;
                        AddAffectedRun(item, affectedRuns);
                    }
                }
            }

            // The audit batch is written before the UI refresh. It is written whenever it holds
            // entries, including pre-filled ones, even if no row's membership changed.
            if (auditEvents.Count > 0)
            {
                _auditRepository.AddAuditEvents(auditEvents, Environment.UserName);
            }

            // Nothing moved, so no tri-state recount and no DataSelected event.
            if (!changed) return;

            RefreshRunSelection(affectedRuns);
            NotifyOfPropertyChange(nameof(IsDataSelected));
            InvokeSelection(_trackedSelectedItems.Count);
        }

        private void AddAffectedRun(MeasurementProcessedData item, HashSet<LoadRunItem> affectedRuns)
        {
            if (_runItemsByKey.TryGetValue(RunKey(item), out var run))
            {
                affectedRuns.Add(run);
            }
        }

        /// <summary>
        /// Toggles one run row immediately from its CURRENT checkbox state: a checked
        /// run is deselected, anything else is selected whole.
        /// </summary>
        private void ToggleRun(LoadRunItem run)
        {
            if (run == null) return;

            // Indeterminate counts as not checked, so a partly selected run becomes fully
            // selected.
            if (run.IsChecked == true)
            {
                ApplySelectionChange(null, run.Segments);
            }
            else
            {
                ApplySelectionChange(run.Segments, null);
            }
        }

        private void ToggleJob(LoadJobGroup group)
        {
            if (group == null) return;

            // Only the runs the search leaves listed under this job are toggled.
            var rows = group.Runs.SelectMany(run => run.Segments).ToList();
            if (group.IsChecked == true)
            {
                ApplySelectionChange(null, rows);
            }
            else
            {
                ApplySelectionChange(rows, null);
            }
        }

        /// <summary>
        /// Select-all / select-none over the runs the search leaves listed. From
        /// checked it selects none; from unchecked or indeterminate it selects all.
        /// </summary>
        private void ToggleAllRuns()
        {
            var rows = JobGroups.SelectMany(group => group.Runs)
                               .SelectMany(run => run.Segments).ToList();

            // Acts on the listed runs only. With a search typed, runs it hides keep their
            // selection.
            if (SelectAllRunsState == true)
            {
                ApplySelectionChange(null, rows);
            }
            else
            {
                ApplySelectionChange(rows, null);
            }
        }

        private void ToggleSegment(MeasurementProcessedData segment)
        {
            if (segment == null) return;

            // Gap rows are rebuilt on every table refresh and never enter the selection
            // machine: a selection holding one would survive refreshes as a dead entry.
            if (segment.IsSkippedSegment) return;

            // The toggle direction comes from tracked membership by key, not from the row's
            // IsLoadSelected flag.
            if (_trackedIndex.ContainsKey(SelectionKey(segment)))
            {
                ApplySelectionChange(null, new[] { segment });
            }
            else
            {
                ApplySelectionChange(new[] { segment }, null);
            }
        }

        /// <summary>
        /// Adds one row to the selection; false when it was already tracked. The first
        /// row of a run to be selected writes an audit entry.
        /// </summary>
        private bool Track(MeasurementProcessedData item, List<(string, string)> auditEvents)
        {
            if (item == null) return false;

            var key = SelectionKey(item);

            // Rows can be duplicated across the table: every row with this key tracks
            // together.
            SetRowsSelected(key, true);

            // The flags are set before the membership check, so every duplicate row with this key
            // shows as selected even when the key was already tracked.
            if (_trackedIndex.ContainsKey(key)) return false;

            _trackedSelectedItems.Add(item);
            _trackedIndex[key] = _trackedSelectedItems.Count - 1;
            var runKey = RunKey(item);
            _runSelectionCounts.TryGetValue(runKey, out int count);
            _runSelectionCounts[runKey] = count + 1;
            // A count of zero before this add means the run just gained its first selected row.
            // That is the only time a "SelectedItem" audit row is written, so selecting every
            // segment of a run writes one entry.
            if (count == 0)
            {
                auditEvents.Add(("SelectedItem", $"Selected Run {item.RunID} of {item.CustomName}"));
            }
            return true;
        }

        /// <summary>
        /// Removes one row's selection. O(1): swap-with-last + index fix-up.
        /// </summary>
        private bool Untrack(MeasurementProcessedData item, List<(string, string)> auditEvents)
        {
            if (item == null) return false;

            var key = SelectionKey(item);
            // The row flags are cleared even when the key is not tracked, so stale checkboxes are
            // reset either way.
            SetRowsSelected(key, false);

            if (!_trackedIndex.TryGetValue(key, out int index)) return false;

            RemoveTrackedAt(index, key);

            var runKey = RunKey(item);
            if (_runSelectionCounts.TryGetValue(runKey, out int count))
            {
                // Leaving the last selected row of a run removes the count entry and writes
                // "RemovedItem". Partial deselections write nothing.
                if (count <= 1)
                {
                    _runSelectionCounts.Remove(runKey);
                    auditEvents.Add(("RemovedItem", $"Removed Run {item.RunID} of {item.CustomName}"));
                }
                else
                {
                    _runSelectionCounts[runKey] = count - 1;
                }
            }
            return true;
        }

        /// <summary>
        /// Swap-with-last keeps removal O(1), but the tracked list loses its order. Removing B from
        /// [A, B, C, D] gives [A, D, C], and D's index entry is moved from 3 to 1. The key is
        /// removed last, because when index == last the moved row is the removed row itself.
        /// </summary>
        private void RemoveTrackedAt(int index, (string, int, int) key)
        {
            int last = _trackedSelectedItems.Count - 1;
            if (index != last)
            {
                var moved = _trackedSelectedItems[last];
                _trackedSelectedItems[index] = moved;
                _trackedIndex[SelectionKey(moved)] = index;
            }
            _trackedSelectedItems.RemoveAt(last);
            _trackedIndex.Remove(key);
        }

        private void SetRowsSelected((string, int, int) key, bool isSelected)
        {
            if (_rowsByKey.TryGetValue(key, out var rows))
            {
                foreach (var row in rows)
                {
                    row.IsLoadSelected = isSelected;
                }
            }
        }

        #endregion

        /// <summary>
        /// Recomputes every value the view DISPLAYS without touching the selection.
        /// See LoadRunItem.RefreshStatistics for why this must not rebuild the runs.
        /// </summary>
        public void RefreshDisplayedValues()
        {
            // With no runs there is nothing to recount or plot, and DataRefreshRequested is not
            // raised.
            if (_runItems.Count == 0) return;

            foreach (var run in _runItems)
            {
                run.RefreshStatistics();
            }

            // The plotted values just moved, so the plot moves with them.
            RebuildChartPoints();

            // The focused run's segment rows are the only ones on screen.
            if (_focusedRun != null)
            {
                foreach (var row in _focusedRun.Segments)
                {
                    row.RaiseAllPropertiesChanged();
                }
            }

            // Raised last, after the run statistics, the chart points and the segment rows have
            // all been refreshed.
            DataRefreshRequested?.Invoke(this, null);
        }

        public void Handle(RequestSelectedDataEvent message)
        {
            // The rows come back in visible-data order, not selection order. Every visible row
            // sharing a tracked key is included, duplicates too.
            var response = new SelectedDataResponse
            {
                Data = MeasurementProcessedData.Where(opd => _trackedIndex.ContainsKey(SelectionKey(opd))).ToList()
            };
            _eventAggregator.PublishOnUIThread(response);
        }

        public void Handle(LoadDatabaseEvent message)
        {
            // ProcessedData wins when supplied. Otherwise the repository loads every listed file.
            var data = message.ProcessedData ?? _dataRepository.GetMeasurementProcessedDataMultipleFiles(message.FilePaths.ToList());

            // The old selection is cleared through the state machine while the old rows and run
            // items are still indexed. That way each run's "RemovedItem" audit row is written and
            // the old rows' checkboxes are cleared before the data is replaced.
            ApplySelectionChange(null, _trackedSelectedItems.ToList());
            MeasurementProcessedData = data;
        }

        public void Handle(LoadCustomDataEvent message)
        {
            MeasurementProcessedData = message.Data ?? new List<MeasurementProcessedData>();
            // Selecting everything by assigning the collection bypasses Track, so no per-run audit
            // rows are written for this load. The collection holds the rows the filter shows, not
            // the hidden ones.
            TrackedSelectedItems = new System.Collections.ObjectModel.ObservableCollection<MeasurementProcessedData>(MeasurementProcessedData);
            InvokeSelection(MeasurementProcessedData.Count);
        }

        public void Handle(AppendCustomDataEvent message)
        {
            var newData = message.Data ?? new List<MeasurementProcessedData>();
            var existingData = _allProcessedData ?? new List<MeasurementProcessedData>();

            // Number the appended rows after the last segment already held for their run.
            foreach (var run in newData.GroupBy(r => (r.ID, r.RunID)))
            {
                // The highest segment is taken over all held rows, hidden sample-retrieval ones
                // included, so appended numbers never collide with a hidden segment. If a run
                // already holds 1 to 4, two appended rows become 5 and 6. A run not held yet
                // starts at 1.
                int next = existingData
                    .Where(r => r.ID == run.Key.ID && r.RunID == run.Key.RunID)
                    .Select(r => r.Segment)
                    .DefaultIfEmpty(0)
                    .Max();

                foreach (var row in run)
                {
                    // The incoming row objects are renumbered in place, before they are merged in.
                    row.Segment = ++next;
                }
            }

            var combined = new List<MeasurementProcessedData>(existingData);
            combined.AddRange(newData);
            MeasurementProcessedData = combined;

            // The appended rows the current filter shows arrive selected.
            var addedRows = ApplySampleRetrievalFilter(newData).Where(item => !_trackedIndex.ContainsKey(SelectionKey(item))).ToList();
            ApplySelectionChange(addedRows, null);
            NotifyOfPropertyChange(nameof(TrackedSelectedItems));
            InvokeSelection(MeasurementProcessedData.Count);
        }

        public void Handle(RemoveDatabaseEvent message)
        {
            // Replacing the data with an empty list sends it through the usual refresh. The sync
            // there drops every tracked row without writing audit rows.
            MeasurementProcessedData = new List<MeasurementProcessedData>();
        }

        public void ShowImportDatabaseModal()
        {
            var importModalViewModel = new ImportDatabaseModalViewModel(_eventAggregator);
            WindowManager manager = new WindowManager();
            manager.ShowDialog(importModalViewModel);
        }

        public void ExpressExport()
        {
            _auditRepository.AddAuditEvent("ExpressExportClicked", Environment.UserName, "User clicked the Generate Express Export Glyph.", null);
            var expressConfigModalViewModel = new ExpressConfigurationViewModel(_eventAggregator);
            WindowManager manager = new WindowManager();
            manager.ShowDialog(expressConfigModalViewModel);
        }

        public void ShowManualDataEntryModal()
        {
            var hasExistingData = this.HasExistingData;
            var manualDataEntryModalViewModel = new ManualDataEntryModalViewModel(_eventAggregator, hasExistingData);
            WindowManager manager = new WindowManager();
            manager.ShowDialog(manualDataEntryModalViewModel);
        }

        /// <summary>
        /// Empties TrackedSelectedItems in one step, unchecking every row, and records
        /// an audit entry for clearing the whole selection.
        /// </summary>
        public void ClearSelection()
        {
            // A second click on a cleared selection would otherwise stack another
            // 'RemovedAllItems' audit row.
            if (_trackedSelectedItems == null || _trackedSelectedItems.Count == 0)
            {
                return;
            }

            // A copy is taken because ApplySelectionChange removes from _trackedSelectedItems
            // while it walks the removal list.
            var entriesToRemove = _trackedSelectedItems.ToList();

            // The summary entry goes first; the per-run removals are appended after it.
            var pendingAuditEvents = new List<(string, string)>
            {
                ("RemovedAllItems", "Removed all selected runs")
            };
            ApplySelectionChange(null, entriesToRemove, pendingAuditEvents);
        }
    }
}
