/*
 * Backs a measurement data grid: it loads job run info and selected processed rows from data
 * files, reads their raw samples, applies filters and reprocessing through the analysis service,
 * and builds the graph data published for a chosen row. Filtering works on clones on a pool thread
 * and copies results back onto the live row instances on the UI thread, while reprocessing changes
 * the live rows on a pool thread and notifies afterwards. Generation counters for load, selection
 * and filter let an awaited filter or load notice that newer work began and drop its result.
 * Baseline value snapshots keyed by ID, RunID and Segment are what filter resets restore, and a
 * selection cache with file stamps lets an identical reload skip rereading.
 */
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.ViewModel.FilterWorkflow;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
   /// <summary>
   /// Subscribes itself to the aggregator in the constructor and handles five message types; two
   /// handlers are async void, so the errors they meet are caught inside and shown through
   /// ShowOperationError rather than propagated.
   /// </summary>
   public class MeasurementDataGridViewModel : PropertyChangedBase, IMeasurementDataGridViewModel, IHandle<FilterEvent>, IHandle<RequestFilteredDataEvent>,
      IHandle<SelectedDataResponse>, IHandle<LoadDatabaseEvent>, IHandle<LoadCustomDataEvent>
   {
      private readonly IDataRepository _dataRepository;
      private readonly IEventAggregator _eventAggregator;
      private readonly IAnalysisService _analysisService;
      /// <summary>
      /// Gates every long operation: IsBusy makes filter and reprocess calls return false at once,
      /// and a false result from RunAsync is treated as the work not having completed.
      /// </summary>
      private readonly IBusyService _busyService;
      private const string REPROCESSING_MESSAGE = "Reprocessing…";
      private const string LOADING_MESSAGE = "Loading data…";
      private const string FILTERING_MESSAGE = "Filtering data…";
      public EventHandler FilterEvent;
      /// <summary>
      /// Raised near the end of a selected-data load, after the new rows are bound and reset to
      /// unchecked but before the max/min viscosity flags are set.
      /// </summary>
      public EventHandler OnInitializeCompleteEvent;
      /// <summary>
      /// Awaited right after OnInitializeCompleteEvent; if it throws while the load is still
      /// current, the exception reaches Handle(SelectedDataResponse) and is shown as a load error,
      /// and if the load was superseded meanwhile it is swallowed.
      /// </summary>
      public Func<Task> InitializeCompletedAsync { get; set; }
      /// <summary>
      /// Records which segments were loaded and which were checked just before a reload replaces
      /// the rows, plus the workflow's IsFilter flag; segments are keyed by ID, RunID and Segment.
      /// </summary>
      public sealed class ReloadBaseline
      {
         public ReloadBaseline(HashSet<(string ID, int RunID, int Segment)> loaded,
            HashSet<(string ID, int RunID, int Segment)> checkedSegments, bool isFilter)
         { Loaded = loaded; Checked = checkedSegments; IsFilter = isFilter; }
         public HashSet<(string ID, int RunID, int Segment)> Loaded { get; }
         public HashSet<(string ID, int RunID, int Segment)> Checked { get; }
         public bool IsFilter { get; }
      }
      /// <summary>
      /// Set by CaptureReloadBaseline; cleared when custom data is loaded, when the workflow
      /// reports reprocessed data at capture time, or when a selected-data load finishes
      /// successfully with rows.
      /// </summary>
      public ReloadBaseline PendingReloadBaseline { get; private set; }
      /// <summary>
      /// Completes when the running Handle(SelectedDataResponse) loop, including requests queued
      /// into it, has finished; with no load started it is already complete.
      /// </summary>
      public Task SelectedDataLoad => _selectedDataLoadTcs?.Task ?? Task.CompletedTask;
      /// <summary>
      /// Reset at the start of each selected-data request that is not skipped as unchanged and by
      /// ResetLoadedData, and set true only as the last step of a load that stayed current.
      /// </summary>
      public bool SelectedDataLoadSucceeded { get; private set; }
      /// <summary>
      /// Raised after each error dialog shown by ShowOperationError.
      /// </summary>
      public event EventHandler OperationErrorReported;
      public ProcessWorkflowViewModel ProcessWorkflowViewModel { get; set; }
      /// <summary>
      /// The list bound to the grid; callers raise the change notification themselves after
      /// assigning it.
      /// </summary>
      private List<MeasurementProcessedData> _measurementProcessedData;
      private List<MeasurementRawData> _measurementRawData;
      private List<JobRunInfoData> _jobRunInfoData;
      /// <summary>
      /// True when no thresholds are in effect; graph building then ignores pass/fail data and
      /// leaves the filtered, reprocessed, threshold, window and onset series empty.
      /// </summary>
      private bool _isNoFilters;
      /// <summary>
      /// The live row instances that filters copy their results onto; after a successful load it is
      /// the same list as _measurementProcessedData.
      /// </summary>
      private List<MeasurementProcessedData> _originalProcessedData;
      /// <summary>
      /// Unfiltered field values of the loaded rows; ClearFilter and ResetFilterRows restore rows
      /// from it when a key matches.
      /// </summary>
      private Dictionary<(string ID, int RunID, int Segment), ProcessedFieldSnapshot>
         _originalProcessedSnapshots;
      private MeasurementProcessedData _selectedRow;
      /// <summary>
      /// Segment lookups cached against the list they were built from; a different list reference
      /// forces a rebuild, and the raw lookup is also rebuilt when _rawDataVersion moves on.
      /// </summary>
      private List<MeasurementProcessedData> _processedBySegmentSource;
      private ILookup<(string ID, int RunID, int Segment), MeasurementProcessedData> _processedBySegment;
      private IEnumerable<MeasurementRawData> _rawBySegmentSource;
      private ILookup<(string ID, int RunID, int Segment), MeasurementRawData> _rawBySegment;
      /// <summary>
      /// Incremented on every raw data assignment, even of the same list, so GetSegmentRows never
      /// serves a lookup built before the assignment.
      /// </summary>
      private int _rawDataVersion;
      public EventHandler ExpandAllEvent;
      public EventHandler CollapseAllEvent;
      public EventHandler DataRefreshRequested;
      /// <summary>
      /// Only one selected-data loop runs at a time: while it runs, later responses are parked in
      /// _pendingSelectedData, where only the newest is kept, and _selectedDataLoadTcs backs
      /// SelectedDataLoad.
      /// </summary>
      private bool _selectedDataLoadRunning;
      private SelectedDataResponse _pendingSelectedData;
      private TaskCompletionSource<bool> _selectedDataLoadTcs;
      /// <summary>
      /// ApplyFilterAsync and LoadSelectedDataAsync copy these counters at their start and compare
      /// them afterwards; any increment by a newer load, selection or filter-affecting action makes
      /// the earlier result stale so it is not applied.
      /// </summary>
      private int _loadGeneration;
      private int _selectionGeneration;
      private int _filterGeneration;
      /// <summary>
      /// Lets IsUnchangedSelection and LoadSelectedDataAsync skip rereading raw data; dropped on
      /// reset, when raw data is replaced without keepCache, and after a reprocess error.
      /// </summary>
      private SelectionCache _selectionCache;
      private bool _isVisible;
      /// <summary>
      /// Window divisor stored by the last reprocess that had raw data; ConstructGraphEvent divides
      /// the segment's row count by it to size the moving window.
      /// </summary>
      private double _windowFactor;

      /// <summary>
      /// Immutable copy of the twelve numeric fields that filtering and reprocessing rewrite, so a
      /// row can be compared against or reset to an earlier state without cloning the whole row.
      /// </summary>
      private readonly struct ProcessedFieldSnapshot
      {
         private readonly double _trayTemperature_C, _sensorTemperature_C,
            _viscosity_mPa_S, _shearRate_1_S, _flowRate_ul_min, _rSquareSlopFit,
            _processedViscosity_mPa_S, _std_ProcessedViscosity_mPa_S,
            _std_Viscosity_mPa_S, _avgViscosity_mPa_S, _avgProcessedViscosity_mPa_S;
         private readonly double? _shearStress_Pa;

         public ProcessedFieldSnapshot(MeasurementProcessedData source)
         {
            _trayTemperature_C = source.TrayTemperature_C;
            _sensorTemperature_C = source.SensorTemperature_C;
            _viscosity_mPa_S = source.Viscosity_mPa_S;
            _shearRate_1_S = source.ShearRate_1_S;
            _flowRate_ul_min = source.FlowRate_ul_min;
            _shearStress_Pa = source.ShearStress_Pa;
            _rSquareSlopFit = source.RSquareSlopFit;
            _processedViscosity_mPa_S = source.ProcessedViscosity_mPa_S;
            _std_ProcessedViscosity_mPa_S = source.Std_ProcessedViscosity_mPa_S;
            _std_Viscosity_mPa_S = source.Std_Viscosity_mPa_S;
            _avgViscosity_mPa_S = source.AvgViscosity_mPa_S;
            _avgProcessedViscosity_mPa_S = source.AvgProcessedViscosity_mPa_S;
         }

         /// <summary>
         /// Writes all twelve fields back, a null shear stress included.
         /// </summary>
         public void RestoreTo(MeasurementProcessedData target)
         {
            target.TrayTemperature_C = _trayTemperature_C;
            target.SensorTemperature_C = _sensorTemperature_C;
            target.Viscosity_mPa_S = _viscosity_mPa_S;
            target.ShearRate_1_S = _shearRate_1_S;
            target.FlowRate_ul_min = _flowRate_ul_min;
            target.ShearStress_Pa = _shearStress_Pa;
            target.RSquareSlopFit = _rSquareSlopFit;
            target.ProcessedViscosity_mPa_S = _processedViscosity_mPa_S;
            target.Std_ProcessedViscosity_mPa_S = _std_ProcessedViscosity_mPa_S;
            target.Std_Viscosity_mPa_S = _std_Viscosity_mPa_S;
            target.AvgViscosity_mPa_S = _avgViscosity_mPa_S;
            target.AvgProcessedViscosity_mPa_S = _avgProcessedViscosity_mPa_S;
         }

         /// <summary>
         /// Compares bit patterns, so a NaN equals a NaN with the same bits while 0.0 and -0.0
         /// differ; a null shear stress only matches null.
         /// </summary>
         public bool Matches(MeasurementProcessedData row) =>
            SameBits(_trayTemperature_C, row.TrayTemperature_C) &&
            SameBits(_sensorTemperature_C, row.SensorTemperature_C) &&
            SameBits(_viscosity_mPa_S, row.Viscosity_mPa_S) &&
            SameBits(_shearRate_1_S, row.ShearRate_1_S) &&
            SameBits(_flowRate_ul_min, row.FlowRate_ul_min) &&
            _shearStress_Pa.HasValue == row.ShearStress_Pa.HasValue &&
            (!_shearStress_Pa.HasValue ||
             SameBits(_shearStress_Pa.Value, row.ShearStress_Pa.Value)) &&
            SameBits(_rSquareSlopFit, row.RSquareSlopFit) &&
            SameBits(_processedViscosity_mPa_S, row.ProcessedViscosity_mPa_S) &&
            SameBits(_std_ProcessedViscosity_mPa_S, row.Std_ProcessedViscosity_mPa_S) &&
            SameBits(_std_Viscosity_mPa_S, row.Std_Viscosity_mPa_S) &&
            SameBits(_avgViscosity_mPa_S, row.AvgViscosity_mPa_S) &&
            SameBits(_avgProcessedViscosity_mPa_S, row.AvgProcessedViscosity_mPa_S);

         private static bool SameBits(double left, double right) =>
            BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);
      }
      /// <summary>
      /// A reusable result of one selected-data load: the row instances in order with their keys
      /// and values, the file stamps taken before reading, the raw data read and the baseline
      /// snapshots built from it.
      /// </summary>
      private sealed class SelectionCache
      {
         private readonly MeasurementProcessedData[] _rows;
         private readonly (string ID, int RunID, int Segment, int Priming)[] _keys;
         private ProcessedFieldSnapshot[] _rowValues;
         public readonly SourceFileStamp[] Sources;
         public readonly List<MeasurementRawData> RawData;
         /// <summary>
         /// Reinstated as _originalProcessedSnapshots when the cache is reused, so a reused
         /// selection resets to the same baseline.
         /// </summary>
         public readonly Dictionary<(string, int, int), ProcessedFieldSnapshot> Baseline;

         public SelectionCache(List<MeasurementProcessedData> rows, SourceFileStamp[] sources,
            List<MeasurementRawData> rawData,
            Dictionary<(string, int, int), ProcessedFieldSnapshot> baseline)
         {
            // The row array and keys are fixed here; only the value snapshots change later,
            // through RefreshRows.
            _rows = rows.ToArray();
            _keys = rows.Select(row => (row.ID, row.RunID, row.Segment, row.Priming)).ToArray();
            Sources = sources;
            RawData = rawData;
            Baseline = baseline;
            RefreshRows(rows);
         }
         /// <summary>
         /// Requires the same count and the same instances in the same order with unchanged ID,
         /// RunID, Segment and Priming; with compareValues every numeric field must also match the
         /// last RefreshRows. Example: the same rows reordered fail the reference check at the
         /// first moved index.
         /// </summary>
         public bool MatchesRows(List<MeasurementProcessedData> rows, bool compareValues)
         {
            if (rows is null || rows.Count != _rows.Length) return false;
            for (int i = 0; i < rows.Count; i++)
               if (!ReferenceEquals(_rows[i], rows[i]) || _keys[i] != (rows[i].ID, rows[i].RunID, rows[i].Segment, rows[i].Priming) ||
                   (compareValues && !_rowValues[i].Matches(rows[i]))) return false;
            return true;
         }
         /// <summary>
         /// Replaces the array instead of editing it, so a Clone taken earlier keeps the values it
         /// saw; RestorePreviousState relies on this.
         /// </summary>
         public void RefreshRows(List<MeasurementProcessedData> rows) =>
            _rowValues = rows.Select(row => new ProcessedFieldSnapshot(row)).ToArray();
         /// <summary>
         /// Shallow copy: the arrays, raw data and baseline are shared with the original.
         /// </summary>
         public SelectionCache Clone() => (SelectionCache)MemberwiseClone();
      }
      /// <summary>
      /// Identifies a file's state by full path compared case-insensitively, existence, length, and
      /// UTC write and creation ticks; a missing file stores zeros, so two stamps of the same
      /// missing path are equal.
      /// </summary>
      private readonly struct SourceFileStamp : IEquatable<SourceFileStamp>
      {
         private readonly string _path;
         private readonly bool _exists;
         private readonly long _length;
         private readonly long _modified;
         private readonly long _created;
         public SourceFileStamp(string path)
         {
            var info = new FileInfo(Path.GetFullPath(path));
            _path = info.FullName;
            _exists = info.Exists;
            _length = info.Exists ? info.Length : 0;
            _modified = info.Exists ? info.LastWriteTimeUtc.Ticks : 0;
            _created = info.Exists ? info.CreationTimeUtc.Ticks : 0;
         }
         public bool Equals(SourceFileStamp other) =>
            StringComparer.OrdinalIgnoreCase.Equals(_path, other._path) && _exists == other._exists &&
            _length == other._length && _modified == other._modified && _created == other._created;
      }
      /// <summary>
      /// Everything needed to undo a filter whose summary step failed: the live and bound lists,
      /// cloned row values including IsSelected, the selection, raw data, both flags and a cache
      /// clone.
      /// </summary>
      private sealed class FilterRollbackState
      {
         public readonly List<MeasurementProcessedData> LiveRows;
         public readonly List<MeasurementProcessedData> BoundRows;
         public readonly List<MeasurementProcessedData> Values;
         public readonly MeasurementProcessedData[] Selection;
         public readonly List<MeasurementRawData> RawData;
         public readonly bool NoFilters;
         public readonly bool IsReprocess;
         public readonly SelectionCache Cache;

         public FilterRollbackState(MeasurementDataGridViewModel owner)
         {
            LiveRows = owner._originalProcessedData;
            BoundRows = owner._measurementProcessedData;
            // The clones only carry values and flags; the restore writes them back into the same
            // live instances.
            Values = LiveRows.Select(row => row.Clone()).ToList();
            Selection = owner.SelectedItems.ToArray();
            RawData = owner._measurementRawData;
            NoFilters = owner._isNoFilters;
            IsReprocess = owner.IsReprocess;
            Cache = owner._selectionCache?.Clone();
         }
      }
      /// <summary>
      /// Gives three stamps per path, for the file and its -wal and -journal sidecars, so two paths
      /// give six stamps. Null means the state cannot be stamped: no paths, a main file missing, or
      /// a path, access or I/O error; callers then never reuse or store a cache.
      /// </summary>
      private static SourceFileStamp[] CaptureSourceFiles(string[] paths)
      {
         if (paths.Length == 0) return null;
         try
         {
            var stamps = new List<SourceFileStamp>(paths.Length * 3);
            foreach (var path in paths)
            {
               if (!File.Exists(path)) return null;
               stamps.Add(new SourceFileStamp(path));
               stamps.Add(new SourceFileStamp(path + "-wal"));
               stamps.Add(new SourceFileStamp(path + "-journal"));
            }
            return stamps.ToArray();
         }
         catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException) { return null; }
      }
      /// <summary>
      /// After a filter, clear or reprocess changes row values in place, re-snapshots the cache's
      /// values so it still describes the bound rows; a cache built for other instances is left
      /// untouched.
      /// </summary>
      private void RefreshSelectionCacheRows()
      {
         if (_selectionCache is { } cache && cache.MatchesRows(_measurementProcessedData, false))
            cache.RefreshRows(_measurementProcessedData);
      }
      /// <summary>
      /// Null input gives an empty dictionary; for duplicate keys the first row wins because of
      /// TryAdd.
      /// </summary>
      private static Dictionary<(string ID, int RunID, int Segment), ProcessedFieldSnapshot>
         BuildProcessedSnapshots(IEnumerable<MeasurementProcessedData> rows)
      {
         var snapshots = new Dictionary<(string, int, int), ProcessedFieldSnapshot>();
         if (rows is null) return snapshots;
         foreach (var row in rows) snapshots.TryAdd(BuildSnapshotKey(row), new ProcessedFieldSnapshot(row));
         return snapshots;
      }
      /// <summary>
      /// sources and targets must be parallel lists of equal length: for each index whose source
      /// instance belongs to baselineRows by reference, the snapshot for the source's key is
      /// written into the target. Rows that were not in the previous load keep their values.
      /// </summary>
      private static void RestoreFromBaseline(List<MeasurementProcessedData> sources,
         List<MeasurementProcessedData> targets,
         List<MeasurementProcessedData> baselineRows,
         Dictionary<(string ID, int RunID, int Segment), ProcessedFieldSnapshot> baseline)
      {
         if (baselineRows is null || baseline is null) return;
         var baselineSet = new HashSet<MeasurementProcessedData>(
            baselineRows, ReferenceEqualityComparer.Instance);
         for (int i = 0; i < sources.Count; i++)
            if (baselineSet.Contains(sources[i]) && baseline.TryGetValue(BuildSnapshotKey(sources[i]), out var values))
               values.RestoreTo(targets[i]);
      }

      /// <summary>
      /// A null ID maps to an empty string so it can still serve as a key; CaptureCheckedSegments
      /// and the segment lookups use the ID as it stands.
      /// </summary>
      private static (string ID, int RunID, int Segment) BuildSnapshotKey(
         MeasurementProcessedData row)
      {
         return (row.ID ?? string.Empty, row.RunID, row.Segment);
      }


      /// <summary>
      /// Setting it, null included, publishes a graph event built from the current raw data; no
      /// change notification is raised for SelectedRow itself.
      /// </summary>
      public MeasurementProcessedData SelectedRow
      {
         get => _selectedRow;
         set
         {
            _selectedRow = value;

            _eventAggregator.PublishOnUIThread(ConstructGraphEvent(value, _measurementRawData));
         }
      }
      private MeasurementProcessedData _focusedRow;
      public MeasurementProcessedData FocusedRow
      {
         get => _focusedRow;
         set
         {
            _focusedRow = value;
            NotifyOfPropertyChange(() => FocusedRow);
         }
      }
      public bool IsVisible
      {
         get => _isVisible;
         set
         {
            _isVisible = value;
            NotifyOfPropertyChange(() => IsVisible);
         }
      }
      /// <summary>
      /// Assigning does not notify; callers raise NotifyOfPropertyChange once the rows are ready.
      /// </summary>
      public List<MeasurementProcessedData> MeasurementProcessedData
      {
         get => _measurementProcessedData;
         set => _measurementProcessedData = value;
      }
      public List<MeasurementRawData> MeasurementRawData
      {
         get => _measurementRawData;
         set => SetRawData(value, false);
      }
      /// <summary>
      /// Replacing the list with another reference drops the selection cache unless keepCache is
      /// set, because the bound raw data would no longer be the cached set; the version bump
      /// happens even for the same list.
      /// </summary>
      private void SetRawData(List<MeasurementRawData> data, bool keepCache)
      {
         if (!keepCache && !ReferenceEquals(_measurementRawData, data))
            _selectionCache = null;
         _measurementRawData = data;
         _rawDataVersion++;
      }
      public List<JobRunInfoData> JobRunInfoData
      {
         get => _jobRunInfoData;
         set => _jobRunInfoData = value;
      }
      /// <summary>
      /// Grid multi-selection; each change runs SelectedItems_CollectionChanged, which mirrors it
      /// onto IsSelected of every row in the affected segments.
      /// </summary>
      public ObservableCollection<MeasurementProcessedData> SelectedItems { get; set; }
      /// <summary>
      /// Starts below any real version so the first GetSegmentRows call builds its lookup.
      /// </summary>
      private int _rawBySegmentVersion = -1;
      private Task<bool> _filterCompletion = Task.FromResult(false);

      /// <summary>
      /// Paths of the loaded data files; empty for custom data, which makes CaptureSourceFiles
      /// return null and so disables the selection cache.
      /// </summary>
      private string[] filePaths = Array.Empty<string>();

      /// <summary>
      /// SelectedItems is created after subscribing, and assigning SelectedRow null already
      /// publishes an empty graph event.
      /// </summary>
      public MeasurementDataGridViewModel(IDataRepository dataRepository, IEventAggregator eventAggregator, IAnalysisService analysisService, IBusyService busyService)
      {
         _dataRepository = dataRepository;
         _eventAggregator = eventAggregator;
         _analysisService = analysisService;
         _busyService = busyService;

         _eventAggregator.Subscribe(this);
         SelectedItems = new ObservableCollection<MeasurementProcessedData>();
         SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;
         SelectedRow = null;
         _isNoFilters = true;
         IsVisible = true;
      }

      /// <summary>
      /// Opens the preview window for FocusedRow.
      /// </summary>
      public ICommand EditClicked => CommandCache.GetOrCreate(this, nameof(EditClicked),
         _ => ShowPreviewGraphModal());

      /// <summary>
      /// Checks every non-priming row and unchecks priming rows. State is Default only while
      /// FilterEvent and the change notification run, then every row returns to StateLess while
      /// IsSelected stays. Bumping the filter generation makes a filter still in flight discard its
      /// result.
      /// </summary>
      public void SelectAllNoPriming()
      {
         _filterGeneration++;
         if (MeasurementProcessedData != null && MeasurementProcessedData.Count > 0)
         {
            foreach (var measurementProcessedData in MeasurementProcessedData)
            {
               if (measurementProcessedData.Priming == 0)
               {
                  measurementProcessedData.State = DataState.Default;
                  measurementProcessedData.IsSelected = true;
               }
               else
               {
                  measurementProcessedData.State = DataState.StateLess;
                  measurementProcessedData.IsSelected = false;
               }
            }

            FilterEvent?.Invoke(this, null);
            NotifyOfPropertyChange(() => MeasurementProcessedData);
            // Listeners read State during the synchronous calls above; this loop clears it again.
            foreach (var t in MeasurementProcessedData)
            {
               t.State = DataState.StateLess;
            }
         }
      }

      /// <summary>
      /// Uses IsSelected, not State; with no bound rows the set is empty.
      /// </summary>
      public HashSet<(string ID, int RunID, int Segment)> CaptureCheckedSegments()
      {
         var checkedSegments = new HashSet<(string, int, int)>();
         if (_measurementProcessedData is not null)
            foreach (var row in _measurementProcessedData.Where(row => row.IsSelected))
               checkedSegments.Add((row.ID, row.RunID, row.Segment));
         return checkedSegments;
      }

      /// <summary>
      /// Only a successful load with rows yields a baseline, and after reprocessing it is cleared
      /// instead. It has to run before ResetLoadedData, which clears SelectedDataLoadSucceeded.
      /// </summary>
      private void CaptureReloadBaseline()
      {
         if (!SelectedDataLoadSucceeded || _measurementProcessedData?.Count is not > 0) return;
         if (ProcessWorkflowViewModel?.IsReprocessed ?? false) { PendingReloadBaseline = null; return; }
         PendingReloadBaseline = new ReloadBaseline(
            new HashSet<(string, int, int)>(_measurementProcessedData.Select(row =>
               (row.ID, row.RunID, row.Segment))),
            CaptureCheckedSegments(),
            ProcessWorkflowViewModel?.IsFilter ?? false);
      }

      /// <summary>
      /// Sets IsSelected to membership in segments and, for rows whose checked state by State
      /// differs, changes State only while FilterEvent runs; the finally puts each changed row's
      /// State back even if a listener throws. Example: a StateLess row in segments is Default
      /// during the event and StateLess afterwards, with IsSelected left true.
      /// </summary>
      public void RestoreCheckedSegments(ISet<(string ID, int RunID, int Segment)> segments)
      {
         if (_measurementProcessedData is null || segments is null) return;
         var changed = new List<(MeasurementProcessedData Row, DataState State)>();
         foreach (var row in _measurementProcessedData)
         {
            var shouldBeChecked = segments.Contains((row.ID, row.RunID, row.Segment));
            var isChecked = row.State == DataState.Default || row.State == DataState.CustomSelected;
            if (shouldBeChecked != isChecked)
            {
               changed.Add((row, row.State));
               row.State = shouldBeChecked ? DataState.Default : DataState.StateLess;
            }
            row.IsSelected = shouldBeChecked;
         }
         try { FilterEvent?.Invoke(this, null); }
         finally
         {
            foreach (var (row, state) in changed)
               row.State = state;
         }
      }
      /// <summary>
      /// Publishes the FocusedRow graph on tab 0 under a wait cursor, then opens the preview view
      /// model through WindowManager.ShowWindow with the workflow and the stored chart type.
      /// </summary>
      private void ShowPreviewGraphModal()
      {
         var vm = new PreviewGraphViewModel(_eventAggregator)
         {
            ProcessWorkflowViewModel = ProcessWorkflowViewModel,
            SelChartType = PreviewChartPreferenceStore.Load()
         };

         // Set wait cursor for parent window
         Mouse.OverrideCursor = Cursors.Wait;

         _eventAggregator.PublishOnUIThread(ConstructGraphEvent(FocusedRow, _measurementRawData, 0));

         Mouse.OverrideCursor = null;

         var manager = new WindowManager();
         manager.ShowWindow(vm, null, null);
      }

      /// <summary>
      /// Invalidates the previous load: bumps all three generations so in-flight filters and loads
      /// are discarded, drops the cache, lookups, snapshots, raw data and parked request, and
      /// clears the row and focus fields directly so no graph event is published.
      /// </summary>
      private void ResetLoadedData()
      {
         SelectedDataLoadSucceeded = false;
         _selectionCache = null;
         _selectionGeneration++;
         _filterGeneration++;
         if (_measurementProcessedData != null)
         {
            foreach (var processedData in _measurementProcessedData)
            {
               processedData.PassFailDataCollection = new List<PassFailData>();
            }
         }

         // Goes through the setter, so the raw version moves on and any cache is dropped.
         MeasurementRawData = new List<MeasurementRawData>();
         _originalProcessedSnapshots = null;
         _processedBySegmentSource = null;
         _processedBySegment = null;
         _rawBySegmentSource = null;
         _rawBySegment = null;
         _rawBySegmentVersion = -1;

         _selectedRow = null;
         _focusedRow = null;
         NotifyOfPropertyChange(() => FocusedRow);
         _loadGeneration++;
         _pendingSelectedData = null;
      }

      /// <summary>
      /// Starts a database load with baseline capture, reset, an empty grid and job run info per
      /// path; the grid stays empty until a SelectedDataResponse supplies rows.
      /// </summary>
      public void Handle(LoadDatabaseEvent message)
      {
         CaptureReloadBaseline();
         ResetLoadedData();

         MeasurementProcessedData = new List<MeasurementProcessedData>();
         _originalProcessedData = MeasurementProcessedData;
         var paths = message?.FilePaths ?? Array.Empty<string>();
         var preloaded = message?.JobRunInfoDataPerFile;
         JobRunInfoData = new List<JobRunInfoData>();
         var jobIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         for (int i = 0; i < paths.Length; i++)
         {
            // Preloaded info is used by index when the event carries it for that file, otherwise
            // the repository reads it; a null list is skipped.
            var list = preloaded is not null && i < preloaded.Count
               ? preloaded[i]
               : _dataRepository.GetJobRunInfoData(paths[i]);
            if (list is null)
               continue;
            foreach (var item in list)
            {
               // Job ids are deduplicated case-insensitively across files, the first file winning,
               // and blank ids are dropped. Example: JOB1 in file one and job1 in file two keep
               // only the first entry.
               if (!string.IsNullOrWhiteSpace(item.JobId) && jobIds.Add(item.JobId))
                  JobRunInfoData.Add(item);
            }
         }
         filePaths = paths.ToArray();
      }

      /// <summary>
      /// Shows rows supplied directly: no reload baseline is kept and there are no file paths, so
      /// no selection cache is stored and raw data reads have no file to query. Snapshots are taken
      /// at once from the given rows, and null Data becomes an empty list.
      /// </summary>
      public void Handle(LoadCustomDataEvent message)
      {
         PendingReloadBaseline = null;
         ResetLoadedData();

         MeasurementProcessedData = message.Data ?? new List<MeasurementProcessedData>();
         _originalProcessedData = MeasurementProcessedData;
         _originalProcessedSnapshots = BuildProcessedSnapshots(_originalProcessedData);

         JobRunInfoData = new List<JobRunInfoData>();
         filePaths = new string[0];
         NotifyOfPropertyChange(() => MeasurementProcessedData);
      }

      /// <summary>
      /// Returns rows to their unfiltered state: pass/fail data is cleared on the bound list, the
      /// live list is rebound, and each row's flags, reasons and comments are reset and its values
      /// restored from the baseline. With notify false the caller raises the refresh events itself,
      /// as ReprocessAsync does.
      /// </summary>
      private void ClearFilter(bool notify = true)
      {
         _filterGeneration++;
         var snapshots = _originalProcessedSnapshots;
         // Runs on the bound list before rebinding, which matters when it is a different list from
         // _originalProcessedData.
         MeasurementProcessedData.ForEach(m => { m.PassFailDataCollection = new List<PassFailData>(); });
         MeasurementProcessedData = _originalProcessedData;

         foreach (var processedData in _measurementProcessedData)
         {
            processedData.State = DataState.StateLess;
            processedData.IsSelected = false;
            processedData.IsReprocessed = false;
            processedData.IsFiltered = false;
            processedData.IsReprocessOptionSelected = false;
            processedData.FailedReason = "";
            processedData.ReprocessComments = "";
            if (snapshots?.TryGetValue(BuildSnapshotKey(processedData), out var values) == true)
               values.RestoreTo(processedData);
         }

         _isNoFilters = true;
         IsReprocess = false;
         RefreshSelectionCacheRows();
         if (notify)
         {
            DataRefreshRequested?.Invoke(this, null);
            FilterEvent?.Invoke(this, null);
            NotifyOfPropertyChange(() => MeasurementProcessedData);
         }
      }

      /// <summary>
      /// async void entry from the aggregator; ApplyFilterAsync catches its own errors.
      /// </summary>
      public async void Handle(FilterEvent message) => await FilterAsync(message);

      /// <summary>
      /// Resolves to true only when the filter, and the summary if given, completed for the current
      /// generation.
      /// </summary>
      public Task<bool> FilterAsync(MelreTec.Events.FilterEvent message, Func<Task> completeSummary = null)
         => _filterCompletion = ApplyFilterAsync(message, completeSummary);

      private async Task<bool> ApplyFilterAsync(MelreTec.Events.FilterEvent message, Func<Task> completeSummary)
      {
         // Refuses while busy or with no rows, returning false without touching any row.
         if (message is null || _busyService.IsBusy || _measurementProcessedData is null || _measurementProcessedData.Count == 0)
         {
            return false;
         }

         // The generations and list references captured here decide at the end whether the result
         // still applies.
         var generation = ++_filterGeneration;
         var loadGeneration = _loadGeneration;
         var selectionGeneration = _selectionGeneration;
         var liveRows = _originalProcessedData;
         var rawSource = _measurementRawData;
         bool preparingSummary = false;
         // Copies the thresholds so later changes to the event object cannot reach the pool
         // thread.
         var settings = new MelreTec.Events.FilterEvent
         {
            MinimumRSquared = message.MinimumRSquared,
            MaximumDeviation = message.MaximumDeviation,
            RSD = message.RSD,
            PressureThreshold = message.PressureThreshold,
            IsClearFilter = message.IsClearFilter
         };
         try
         {
            // Work happens on clones, so the grid never shows half-filtered values.
            var processedData = liveRows.Select(row => row.Clone()).ToList();
            // A clear needs no raw data; otherwise an array snapshot isolates the pool thread from
            // changes to the list.
            var rawSnapshot = settings.IsClearFilter ? null : rawSource.ToArray();
            var rawData = rawSource;
            var baseline = _originalProcessedSnapshots;
            // Rollback state is only needed when a summary step may fail after rows were updated.
            var previousState = completeSummary is null ? null : new FilterRollbackState(this);
            bool applied = false;
            // The & operand is read after the await, so the result is true only if RunAsync
            // returned true and the work found itself still current at its end.
            return await _busyService.RunAsync(FILTERING_MESSAGE, async () =>
            {
               // Prebuilt work runs on the pool, the complete summary and every
               // observable mutation stay on the UI thread.
               if (settings.IsClearFilter) ResetFilterRows(processedData, baseline);
               else rawData = await Task.Run(() => RunFilter(settings, rawSnapshot, ref processedData, baseline));
               // Stale when a generation moved on or the live rows or raw list were replaced
               // meanwhile; nothing is applied and applied stays false.
               if (!IsCurrent(generation, loadGeneration, selectionGeneration) ||
                   !ReferenceEquals(liveRows, _originalProcessedData) ||
                   !ReferenceEquals(rawSource, _measurementRawData))
                  return;

               // Copy each completed row back to its existing live instance.
               // Screen components and analysis state continue to observe the
               // rows they were already bound to.
               for (int i = 0; i < liveRows.Count; i++)
                  ApplyFilterResult(processedData[i], liveRows[i]);
               // Rebinds the live list in case another was bound; the index copy above assumes the
               // filtered clones keep the count and order of liveRows.
               MeasurementProcessedData = liveRows;
               // keepCache leaves the selection cache in place, whose raw data is the unfiltered
               // set from the load.
               if (!ReferenceEquals(_measurementRawData, rawData)) SetRawData(rawData, true);
               // Example: MinimumRSquared 0.98 with the other three at 0 gives false; all four at
               // 0 or below, or a clear, gives true.
               _isNoFilters = settings.IsClearFilter ||
                  (settings.MinimumRSquared <= 0 && settings.MaximumDeviation <= 0 && settings.RSD <= 0 && settings.PressureThreshold <= 0);
               IsReprocess = false;
               RefreshSelectionCacheRows();
               // Checks follow the State each row ended with: Default and CustomSelected count as
               // checked.
               foreach (var row in liveRows) row.IsSelected =
                  row.State == DataState.Default || row.State == DataState.CustomSelected;
               DataRefreshRequested?.Invoke(this, null);
               FilterEvent?.Invoke(this, null);
               NotifyOfPropertyChange(() => MeasurementProcessedData);

               if (completeSummary is not null)
               {
                  // On failure the previous rows, selection and cache come back if the run is
                  // still current, and the rethrow makes the outer catch report a summary error.
                  try { preparingSummary = true; await completeSummary(); }
                  catch { if (IsCurrent(generation, loadGeneration, selectionGeneration)) RestorePreviousState(previousState); throw; }
               }
               applied = IsCurrent(generation, loadGeneration, selectionGeneration);
            }) & applied;
         }
         catch (Exception ex)
         {
            // Errors from superseded runs are dropped silently; the dialog names summary or
            // filtering depending on how far the run got.
            if (IsCurrent(generation, loadGeneration, selectionGeneration))
               ShowOperationError(preparingSummary ? "Summary error" : "Filter error",
                  (preparingSummary ? "Summary preparation" : "Filtering") + " failed.\n\n" + ex.Message);
            return false;
         }
      }

      /// <summary>
      /// All three generations must still match; any single bump makes a result stale.
      /// </summary>
      private bool IsCurrent(int generation, int loadGeneration, int selectionGeneration) =>
         generation == _filterGeneration && loadGeneration == _loadGeneration &&
         selectionGeneration == _selectionGeneration;

      /// <summary>
      /// Runs on a pool thread. Raw rows are cloned so the analysis service can change them,
      /// processed clones are reset to the baseline so thresholds apply to unfiltered values, then
      /// R² and priming filters, max/min flags and standard deviations run in that order. Returns
      /// the filtered raw list, which the ref calls may have replaced.
      /// </summary>
      private List<MeasurementRawData> RunFilter(MelreTec.Events.FilterEvent settings,
         MeasurementRawData[] rawSnapshot, ref List<MeasurementProcessedData> processedData,
         Dictionary<(string, int, int), ProcessedFieldSnapshot> baseline)
      {
         var measurementRowData = rawSnapshot.Select(row => row.Clone()).ToList();
         ResetFilterRows(processedData, baseline);
         _analysisService.FilterRSquared(settings.MinimumRSquared, ref measurementRowData, ref processedData);
         _analysisService.FilterPriming(ref measurementRowData, ref processedData);
         DetermineMaxMinViscosity(processedData);
         _analysisService.CalculateStandardDeviation(ref processedData);
         return measurementRowData;
      }

      /// <summary>
      /// Copies the saved values back into the same live instances and restores lists and flags,
      /// then rebuilds SelectedItems; clearing it deselects every row through the collection
      /// handler, so IsSelected is restored from the saved values last.
      /// </summary>
      private void RestorePreviousState(FilterRollbackState previous)
      {
         for (int i = 0; i < previous.LiveRows.Count; i++) ApplyFilterResult(previous.Values[i], previous.LiveRows[i]);
         MeasurementProcessedData = previous.BoundRows;
         SetRawData(previous.RawData, true);
         _isNoFilters = previous.NoFilters;
         IsReprocess = previous.IsReprocess;
         SelectedItems.Clear();
         foreach (var row in previous.Selection) SelectedItems.Add(row);
         for (int i = 0; i < previous.LiveRows.Count; i++)
            previous.LiveRows[i].IsSelected = previous.Values[i].IsSelected;
         // The clone still holds the value snapshots from before the filter, because RefreshRows
         // swaps arrays.
         _selectionCache = previous.Cache;
         DataRefreshRequested?.Invoke(this, null);
         NotifyOfPropertyChange(() => MeasurementProcessedData);
      }

      /// <summary>
      /// The same reset as ClearFilter without any notification, for rows not bound to the grid,
      /// such as the clones a filter works on.
      /// </summary>
      private static void ResetFilterRows(List<MeasurementProcessedData> rows,
         Dictionary<(string ID, int RunID, int Segment), ProcessedFieldSnapshot> snapshots)
      {
         foreach (var row in rows)
         {
            row.PassFailDataCollection = new List<PassFailData>();
            row.State = DataState.StateLess;
            row.IsSelected = false; row.IsReprocessed = false; row.IsFiltered = false;
            row.IsReprocessOptionSelected = false; row.FailedReason = "";
            row.ReprocessComments = "";
            if (snapshots?.TryGetValue(BuildSnapshotKey(row), out var values) == true) values.RestoreTo(row);
         }
      }

      /// <summary>
      /// Field values go through a snapshot, then flags and texts are copied;
      /// PassFailDataCollection is handed over by reference, not copied.
      /// </summary>
      private static void ApplyFilterResult(MeasurementProcessedData source, MeasurementProcessedData target)
      {
         new ProcessedFieldSnapshot(source).RestoreTo(target);
         target.PassFailDataCollection = source.PassFailDataCollection;
         target.State = source.State; target.IsSelected = source.IsSelected;
         target.IsReprocessed = source.IsReprocessed; target.IsFiltered = source.IsFiltered;
         target.IsReprocessOptionSelected = source.IsReprocessOptionSelected;
         target.IsValid = source.IsValid;
         target.FailedReason = source.FailedReason; target.ReprocessComments = source.ReprocessComments;
         target.IsMaxViscosity = source.IsMaxViscosity; target.IsMinViscosity = source.IsMinViscosity;
      }

      /// <summary>
      /// Whole-grid reprocess; single-row events are refused here and belong to
      /// ReprocessSingleAsync. The filter is cleared silently first, so reprocessing starts from
      /// baseline values, and with IsReprocess false the method only clears and refreshes.
      /// </summary>
      public async Task<bool> ReprocessAsync(ReprocessEvent message)
      {
         if (message is ReprocessSingleRowEvent)
         {
            return false;
         }

         if (_busyService.IsBusy)
         {
            return false;
         }

         if (_measurementProcessedData is null || _measurementProcessedData.Count == 0)
         {
            return false;
         }

         // notify false: the refresh events are raised once, after the work.
         ClearFilter(false);
         IsReprocess = message.IsReprocess;

         try
         {
            if (message.IsReprocess)
            {
               // A shallow copy of the list; each row is cloned on the pool thread so the stored
               // raw rows stay unchanged.
               var rawDataSource = PrepareReprocessData();

               var jobRunInfoData = JobRunInfoData;

               var processedData = _measurementProcessedData;
               // Unlike filtering, the live processed rows themselves are changed on the pool
               // thread inside SuppressNotificationsOnCurrentThread; bindings learn of the changes
               // through the calls after the await.
               if (!await _busyService.RunAsync(REPROCESSING_MESSAGE, () => Task.Run(() =>
               {
                  using (MelreTec.Model.MeasurementProcessedData.SuppressNotificationsOnCurrentThread())
                  {
                     if (rawDataSource is not null)
                     {
                        var worker = rawDataSource.Select(item => item.Clone()).ToList();
                        RunReprocessData(message, jobRunInfoData, worker, processedData);
                     }
                     _analysisService.CalculateStandardDeviation(ref processedData);
                  }
               })))
               {
                  // Rows were already reset by ClearFilter, so the grid is refreshed even when the
                  // work did not complete.
                  DataRefreshRequested?.Invoke(this, null);
                  FilterEvent?.Invoke(this, null);
                  NotifyOfPropertyChange(() => MeasurementProcessedData);
                  return false;
               }

               // The ref calls may hand back a different list, which becomes the bound one.
               _measurementProcessedData = processedData;

               if (!(rawDataSource is null))
               {
                  // Raw data was reprocessed, so graphs show filtered series again and size the
                  // moving window with this factor.
                  _isNoFilters = false;
                  _windowFactor = message.WindowFactor;
               }
            }

            NotifyOfPropertyChange(() => MeasurementProcessedData);

            // Per-row notification for values changed on the pool thread.
            foreach (var item in _measurementProcessedData)
            {
               item.RaiseReprocessResultsChanged();
            }

            DataRefreshRequested?.Invoke(this, null);
            FilterEvent?.Invoke(this, null);
            this.ProcessWorkflowViewModel?.RequestSummaryData();
            RefreshSelectionCacheRows();
         }
         catch (Exception ex)
         {
            // Rows may be partly reprocessed, so the cache can no longer describe them.
            _selectionCache = null;
            ShowReprocessError(ex);
            return false;
         }

         return true;
      }

      /// <summary>
      /// Reprocesses only FocusedRow, which must be set before the call because it is reset ahead
      /// of the try block. Max/min flags are recomputed over the whole list since they are chosen
      /// per ID and RunID, and the graph is republished on tab 1.
      /// </summary>
      public async Task<bool> ReprocessSingleAsync(ReprocessSingleRowEvent message)
      {
         if (_busyService.IsBusy)
         {
            return false;
         }

         if (_measurementProcessedData is null || _measurementProcessedData.Count == 0)
         {
            return false;
         }

         _filterGeneration++;
         FocusedRow.State = DataState.StateLess;
         FocusedRow.IsSelected = false;
         FocusedRow.IsValid = false;
         FocusedRow.FailedReason = "";
         // These stay as set when the row is a priming row, since nothing is then reprocessed.
         _isNoFilters = true;
         IsReprocess = true;
         var processedData = _measurementProcessedData;
         var jobRunInfoData = JobRunInfoData;
         try
         {
            // Clones of this segment's raw rows only.
            var reprocessedRawData = PrepareReprocessData(FocusedRow);
            // Null for priming rows; throws when the row's key is no longer in the list, which the
            // catch turns into a reprocess error.
            var singleRow = PrepareSingleRow(FocusedRow, processedData);

            List<MeasurementProcessedData> seg = new List<MeasurementProcessedData>
            {
               FocusedRow
            };

            if (!await _busyService.RunAsync(REPROCESSING_MESSAGE, () => Task.Run(() =>
            {
               using (MelreTec.Model.MeasurementProcessedData.SuppressNotificationsOnCurrentThread())
               {
                  if (singleRow is not null)
                  {
                     _analysisService.ReprocessData(message, jobRunInfoData, ref reprocessedRawData, ref singleRow);
                     DetermineMaxMinViscosity(processedData);
                  }
                  // Standard deviation is recalculated for the focused row alone.
                  _analysisService.CalculateStandardDeviation(ref seg);
               }
            }))) return false;
            if (singleRow is not null)
            {
               _isNoFilters = false;
               _windowFactor = message.WindowFactor;
            }

            // The row's values changed on the pool thread, so all its properties are raised;
            // reassigning FocusedRow notifies the focus binding.
            seg[0].RaiseAllPropertiesChanged();
            FocusedRow = seg[0];
            // Checked only when reprocessing left it Default or CustomSelected.
            seg[0].IsSelected = seg[0].State == DataState.Default || seg[0].State == DataState.CustomSelected;
            DataRefreshRequested?.Invoke(this, null);
            FilterEvent?.Invoke(this, null);
            NotifyOfPropertyChange(() => MeasurementProcessedData);

            _eventAggregator.PublishOnUIThread(ConstructGraphEvent(FocusedRow, _measurementRawData, 1));
            RefreshSelectionCacheRows();
         }
         catch (Exception ex)
         {
            _selectionCache = null;
            ShowReprocessError(ex);
            return false;
         }

         return true;
      }


      private bool _isReprocess;
      public bool IsReprocess
      {
         get => _isReprocess;
         set
         {
            _isReprocess = value;
            NotifyOfPropertyChange(() => IsReprocess);
         }
      }


      /// <summary>
      /// Within this class only compared with the empty string, to learn whether any row has a
      /// non-blank ID.
      /// </summary>
      private string ConstructIdList(List<MeasurementProcessedData> processedData)
      {
         var ids = processedData.Select(p => p.ID).Distinct().ToList();
         return ConstructIdListFromIds(ids);
      }

      /// <summary>
      /// Builds an IN predicate over distinct non-blank IDs, doubling any single quote inside them.
      /// Example: A and O'B give ID in ('A','O''B'), one ID gives ID in ('A'), and no usable ID
      /// gives an empty string. Distinct here is case-sensitive.
      /// </summary>
      private string ConstructIdListFromIds(IEnumerable<string> ids)
      {
         List<string> escapedIds = ids?.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Select(id => id.Replace("'", "''")).ToList() ?? new List<string>();
         string newIdListOutput = "";
         if (escapedIds.Any())
         {
            int count = escapedIds.Count;
            int index = 0;
            if (count == 1)
            {
               newIdListOutput = newIdListOutput + "ID in ('" + escapedIds.FirstOrDefault() + "')";
            }
            else
            {
               foreach (var s in escapedIds)
               {
                  if (index == 0)
                     newIdListOutput = newIdListOutput + "ID in ('" + s + "',";
                  else if (index == count - 1)
                     newIdListOutput = newIdListOutput + "'" + s + "')";
                  else
                     newIdListOutput = newIdListOutput + "'" + s + "',";

                  index++;
               }
            }
         }

         return newIdListOutput;
      }

      /// <summary>
      /// Example: ID J1, run 3, segment 2 gives J1|3|2; the sets and maps built from it compare
      /// case-insensitively.
      /// </summary>
      private static string BuildSegmentKey(string id, int runId, int segment)
      {
         return $"{id}|{runId}|{segment}";
      }

      /// <summary>
      /// Rows with blank IDs are left out, so their segments are never requested.
      /// </summary>
      private static HashSet<string> BuildSelectedSegmentKeys(IEnumerable<MeasurementProcessedData> processedData)
      {
         return new HashSet<string>(processedData
            .Where(p => !string.IsNullOrWhiteSpace(p.ID))
            .Select(p => BuildSegmentKey(p.ID, p.RunID, p.Segment)), StringComparer.OrdinalIgnoreCase);
      }

      /// <summary>
      /// First row per key wins; the value is that row's ID as written, used to choose which IDs to
      /// query for unresolved segments.
      /// </summary>
      private static Dictionary<string, string> BuildSegmentKeyToJobIdMap(IEnumerable<MeasurementProcessedData> processedData)
      {
         var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
         foreach (var item in processedData.Where(p => !string.IsNullOrWhiteSpace(p.ID)))
         {
            var key = BuildSegmentKey(item.ID, item.RunID, item.Segment);
            if (!map.ContainsKey(key))
            {
               map[key] = item.ID;
            }
         }

         return map;
      }

      /// <summary>
      /// Keeps the first of each group of rows equal under RawRowKey, in input order, and skips
      /// null rows; null input gives an empty list.
      /// </summary>
      private static List<MeasurementRawData> DeduplicateRawRows(IEnumerable<MeasurementRawData> rows)
      {
         var deduped = new List<MeasurementRawData>();
         var seen = new HashSet<RawRowKey>();

         if (rows == null)
         {
            return deduped;
         }

         foreach (var row in rows)
         {
            if (row == null)
               continue;

            var key = new RawRowKey(row);

            if (seen.Add(key))
            {
               deduped.Add(row);
            }
         }

         return deduped;
      }
      /// <summary>
      /// Clones so the analysis service can rewrite them without changing the stored raw rows.
      /// </summary>
      private List<MeasurementRawData> PrepareReprocessData(MeasurementProcessedData focusedRow)
      {
         return GetSegmentRows(_measurementRawData, focusedRow).Select(item => item.Clone()).ToList();
      }

      /// <summary>
      /// Priming rows, with Priming 1 or more, are not reprocessed. Otherwise the list slot with
      /// the same ID, RunID and Segment is set to focusedRow, so the list holds the instance being
      /// changed, and a one-row list is returned.
      /// </summary>
      private List<MeasurementProcessedData> PrepareSingleRow(MeasurementProcessedData focusedRow, List<MeasurementProcessedData> processedData)
      {
         if (focusedRow.Priming >= 1)
         {
            return null;
         }

         var rowIndex = processedData.FindIndex(mp => mp.Segment == focusedRow.Segment && mp.ID == focusedRow.ID && mp.RunID == focusedRow.RunID);
         if (rowIndex < 0)
         {
            throw new InvalidOperationException("The selected row is no longer in the grid. Re-apply the filter and try again.");
         }
         processedData[rowIndex] = focusedRow;
         return new List<MeasurementProcessedData> { processedData[rowIndex] };
      }

      /// <summary>
      /// Shallow copy, or null with no raw data, in which case ReprocessAsync only recalculates
      /// standard deviations.
      /// </summary>
      private List<MeasurementRawData> PrepareReprocessData()
      {

         if (_measurementRawData == null)
            return null;

         return _measurementRawData.ToList();
      }

      /// <summary>
      /// Order matters: priming filtering and the max/min flags work on the reprocessed values.
      /// </summary>
      private void RunReprocessData(ReprocessEvent message, List<JobRunInfoData> jobRunInfoData, List<MeasurementRawData> reprocessedRawData, List<MeasurementProcessedData> processedData)
      {
         _analysisService.ReprocessData(message, jobRunInfoData, ref reprocessedRawData, ref processedData);
         _analysisService.FilterPriming(ref reprocessedRawData, ref processedData);
         DetermineMaxMinViscosity(processedData);
      }

      private void ShowReprocessError(Exception ex)
      {
         ShowOperationError("Reprocess error", "Reprocessing failed.\n\n" + ex.Message);
      }

      /// <summary>
      /// Replies with the bound list itself, not a copy.
      /// </summary>
      public void Handle(RequestFilteredDataEvent message)
      {
         _eventAggregator.PublishOnUIThread(new SummaryEvent
         {
            Data = _measurementProcessedData,
            AvgType = message.AvgType,
         });
      }
      /// <summary>
      /// Entry for a new row selection. Once a load has succeeded, an identical selection over
      /// unchanged files is ignored. Otherwise the baseline is captured and the generations bumped,
      /// which makes a load in progress discard its result; a request arriving meanwhile is parked
      /// and run when the current load returns, and each failure is shown without ending the loop.
      /// </summary>
      public async void Handle(SelectedDataResponse message)
      {
         if (SelectedDataLoadSucceeded && !_selectedDataLoadRunning && IsUnchangedSelection(message.Data)) return;
         CaptureReloadBaseline();
         SelectedDataLoadSucceeded = false;
         _selectionGeneration++;
         _filterGeneration++;
         // With no grid list nothing is loaded and SelectedDataLoad reports completed.
         if (MeasurementProcessedData is null)
         {
            _selectedDataLoadTcs = null;
            return;
         }
         if (_selectedDataLoadRunning) { _pendingSelectedData = message; return; }
         _selectedDataLoadRunning = true;
         var tcs = new TaskCompletionSource<bool>();
         _selectedDataLoadTcs = tcs;
         try
         {
            var request = message;

            while (request is not null)
            {
               _pendingSelectedData = null;
               try
               {
                  await LoadSelectedDataAsync(request);
               }
               catch (Exception ex)
               {
                  ShowSelectedDataError(ex);
               }

               // Only the newest parked request survives; earlier ones were overwritten.
               request = _pendingSelectedData;
            }
         }
         finally
         {
            // A successful load with rows clears the reload baseline.
            if (SelectedDataLoadSucceeded && _measurementProcessedData?.Count > 0) PendingReloadBaseline = null;
            _pendingSelectedData = null;
            _selectedDataLoadRunning = false;
            tcs.TrySetResult(true);
         }
      }

      /// <summary>
      /// True only for the same row instances, keys and values as the cache and identical stamps
      /// for every file and sidecar; a missing file or stamp error counts as changed.
      /// </summary>
      private bool IsUnchangedSelection(List<MeasurementProcessedData> requested)
      {
         var cache = _selectionCache;
         if (cache is null || !cache.MatchesRows(requested, true)) return false;
         var sources = CaptureSourceFiles(filePaths.ToArray());
         return sources is not null && sources.SequenceEqual(cache.Sources);
      }

      /// <summary>
      /// Loads raw data for the chosen rows and derives averages and deviations on clones, reusing
      /// the cache when rows and files are unchanged. Nothing the grid sees changes until the busy
      /// work has run, and only if no newer load or selection has started.
      /// </summary>
      private async Task LoadSelectedDataAsync(SelectedDataResponse message)
      {
         var generation = _loadGeneration;
         var selectionGeneration = _selectionGeneration;
         var processedData = message.Data.ToList();
         var paths = filePaths.ToArray();
         var rawData = _measurementRawData;
         bool rawDataReplaced = false;
         var cache = _selectionCache;
         var previousRows = _originalProcessedData;
         var previousBaseline = _originalProcessedSnapshots;
         SelectionCache completedCache = null;
         SourceFileStamp[] sourcesToCache = null;
         List<MeasurementProcessedData> originalProcessedDataCloned = null;
         Dictionary<(string ID, int RunID, int Segment), ProcessedFieldSnapshot> snapshots = null;
         Func<Task> work = () =>
         {
            var sources = CaptureSourceFiles(paths);
            // Cache hit: no reading or recalculation, the cached raw data and baseline are reused.
            if (cache is not null && cache.MatchesRows(processedData, true) && sources is not null && sources.SequenceEqual(cache.Sources))
            {
               rawData = cache.RawData;
               snapshots = cache.Baseline;
               rawDataReplaced = true;
               completedCache = cache;
               return Task.CompletedTask;
            }
            // Clones of rows that were in the previous load get their baseline values back, so
            // calculations never start from filtered values.
            originalProcessedDataCloned = processedData.Select(item => item.Clone()).ToList();
            RestoreFromBaseline(processedData, originalProcessedDataCloned,
               previousRows, previousBaseline);
            return Task.Run(() =>
            {
               // With only blank IDs there is nothing to query, and the current raw data feeds the
               // calculations.
               if (ConstructIdList(originalProcessedDataCloned) != "")
               {
                  rawData = ReadSelectedRawData(originalProcessedDataCloned, paths);
                  rawDataReplaced = true;
               }

               _analysisService.CalculateStandardDeviationFromRaw(ref originalProcessedDataCloned, ref rawData);
               _analysisService.CalculateAverageViscosity(ref originalProcessedDataCloned, ref rawData);
               _analysisService.CalculateAverageProcessedViscosity(ref originalProcessedDataCloned, ref rawData);
               // The computed averages and deviations live in the clones and these snapshots; the
               // bound rows are not updated with them here but take them when ClearFilter or a
               // filter reset restores from _originalProcessedSnapshots.
               snapshots = BuildProcessedSnapshots(originalProcessedDataCloned);
               // Stamps taken after reading must equal those from before, so a file changed during
               // the read is not cached.
               var stampsAfter = CaptureSourceFiles(paths);
               if (rawDataReplaced && sources is not null && stampsAfter is not null && sources.SequenceEqual(stampsAfter))
                  sourcesToCache = sources;
            });
         };
         bool ran = false;
         // Up to 50 attempts 100 ms apart, about five seconds, while RunAsync keeps returning
         // false; stops early once the load or selection is superseded.
         for (int attempt = 0; attempt < 50 && !ran && generation == _loadGeneration && selectionGeneration == _selectionGeneration; attempt++)
         {
            ran = await _busyService.RunAsync(LOADING_MESSAGE, work);
            if (!ran) await Task.Delay(100);
         }
         // Superseded loads return silently; the newer request reports its own outcome.
         if (generation != _loadGeneration || selectionGeneration != _selectionGeneration) return;
         if (!ran)
         {
            ShowSelectedDataError(new InvalidOperationException("Another operation is still running. " +
               "Select Data Processing again once it has finished."));
            return;
         }
         // Rows of the previous load missing from the new selection get their baseline values back
         // in place, so they do not keep filtered values.
         var removed = previousRows?.Except<MeasurementProcessedData>(processedData, ReferenceEqualityComparer.Instance).ToList();
         if (removed?.Count > 0) RestoreFromBaseline(removed, removed, previousRows, previousBaseline);
         MeasurementProcessedData = processedData;
         // The setter drops the cache, so the new cache is assigned only after it.
         if (rawDataReplaced && !ReferenceEquals(_measurementRawData, rawData)) MeasurementRawData = rawData;
         _originalProcessedSnapshots = snapshots;
         // Keeps a reused cache, or builds one only when fresh reading happened over files that
         // did not change.
         _selectionCache = completedCache ?? (sourcesToCache is null ? null
            : new SelectionCache(processedData, sourcesToCache, rawData, snapshots));

         // A fresh load starts with nothing checked.
         foreach (var item in _measurementProcessedData)
         {
            item.State = DataState.StateLess;
            item.IsSelected = false;
         }
         NotifyOfPropertyChange(() => MeasurementProcessedData);
         // From here the new list is the live set that filters write back to.
         _originalProcessedData = _measurementProcessedData;
         OnInitializeCompleteEvent?.Invoke(this, null);
         // An exception from the callback is swallowed only when the load was superseded
         // meanwhile; otherwise it reaches Handle(SelectedDataResponse), which shows it.
         try { if (InitializeCompletedAsync is not null) await InitializeCompletedAsync(); }
         catch when (generation != _loadGeneration || selectionGeneration != _selectionGeneration) { return; }
         if (generation != _loadGeneration || selectionGeneration != _selectionGeneration) return;
         DetermineMaxMinViscosity(_measurementProcessedData);
         ProcessWorkflowViewModel?.ExpandGrids();
         // Set last, so a failure in any earlier step leaves the load marked unsuccessful.
         SelectedDataLoadSucceeded = true;
      }

      /// <summary>
      /// Reads files in order, each time asking only for IDs of segments not yet found, keeping
      /// rows of requested segment keys only; a segment found in one file is not looked up in later
      /// ones. Example: with J1|1|0 and J2|1|0 selected and file A holding J1, file B is queried
      /// for J2 alone. Stops once every segment is found.
      /// </summary>
      private List<MeasurementRawData> ReadSelectedRawData(List<MeasurementProcessedData> processedData, string[] paths)
      {
         var combinedRawData = new List<MeasurementRawData>();
         var selectedSegmentKeys = BuildSelectedSegmentKeys(processedData);
         var segmentKeyToJobId = BuildSegmentKeyToJobIdMap(processedData);
         var unresolvedSegmentKeys = new HashSet<string>(selectedSegmentKeys, StringComparer.OrdinalIgnoreCase);

         foreach (var path in paths)
         {
            if (!unresolvedSegmentKeys.Any())
            {
               break;
            }

            var idsForCurrentPath = unresolvedSegmentKeys
               .Select(key => segmentKeyToJobId.TryGetValue(key, out var id) ? id : null)
               .Where(id => !string.IsNullOrWhiteSpace(id))
               .Distinct(StringComparer.OrdinalIgnoreCase)
               .ToList();

            var idPredicate = ConstructIdListFromIds(idsForCurrentPath);
            if (string.IsNullOrWhiteSpace(idPredicate))
            {
               break;
            }

            // The query matches by ID, so rows of other segments with the same ID are dropped
            // here; a null result counts as no rows.
            var rowsFromPath = (_dataRepository.GetMeasurementRawDataWithIdList(path, idPredicate) ??
                                new List<MeasurementRawData>())
               .Where(raw => unresolvedSegmentKeys.Contains(BuildSegmentKey(raw.ID, raw.RunID, raw.Segment)))
               .ToList();

            combinedRawData.AddRange(rowsFromPath);

            foreach (var rowKey in rowsFromPath.Select(raw => BuildSegmentKey(raw.ID, raw.RunID, raw.Segment)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
               unresolvedSegmentKeys.Remove(rowKey);
            }
         }

         return DeduplicateRawRows(combinedRawData);
      }

      private void ShowSelectedDataError(Exception ex)
      {
         ShowOperationError("Load data error", "Loading the selected data failed.\n\n" + ex.Message);
      }

      /// <summary>
      /// Shows the error dialog, then raises OperationErrorReported.
      /// </summary>
      private void ShowOperationError(string title, string message)
      {
         new DialogService().ShowError(title, message, null);
         OperationErrorReported?.Invoke(this, EventArgs.Empty);
      }
      /// <summary>
      /// Clears both flags on every row, then for each ID and RunID, among checked non-priming rows
      /// with positive viscosity, flags the highest and lowest value on the first row of that ID
      /// and RunID, in list order, with priming 0 and exactly that viscosity. Example: 4.1, 3.9 and
      /// 5.2 flag 5.2 as max and 3.9 as min; a single eligible row gets both flags.
      /// </summary>
      private void DetermineMaxMinViscosity(List<MeasurementProcessedData> measurementProcessedData)
      {
         measurementProcessedData.ForEach(pd => pd.IsMaxViscosity = pd.IsMinViscosity = false);
         var viscosities = measurementProcessedData.Where(mpd => mpd.Viscosity_mPa_S > 0 &&
            (mpd.State == DataState.Default || mpd.State == DataState.CustomSelected) && mpd.Priming == 0);
         var groupedIds = viscosities.GroupBy(g => new { g.ID, g.RunID }).ToList();
         var selected = measurementProcessedData.ToLookup(m => (m.ID, m.RunID));

         foreach (var group in groupedIds)
         {
            var result = group.ToList();
            var max = result.Max(s => s.Viscosity_mPa_S);
            var min = result.Min(s => s.Viscosity_mPa_S);
            var mpd = selected[(group.Key.ID, group.Key.RunID)];

            mpd.First(m => m.Viscosity_mPa_S == max && m.Priming == 0).IsMaxViscosity = true;
            mpd.First(m => m.Viscosity_mPa_S == min && m.Priming == 0).IsMinViscosity = true;
         }
      }

      /// <summary>
      /// Removed rows are deselected before added rows are selected, and the action name goes only
      /// with the old items, so a Reset is handled once. ProcessWorkflowViewModel must be set
      /// before SelectedItems changes.
      /// </summary>
      private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         SetSelection(e.OldItems, false, e.Action.ToString());
         SetSelection(e.NewItems, true, "");
         ProcessWorkflowViewModel.UpdatedSelectedDataState();
      }

      /// <summary>
      /// With items, each item's whole segment follows isSelected. With no items and a Reset, as
      /// Clear produces, every row is deselected and rows of segments still in SelectedItems are
      /// selected again.
      /// </summary>
      private void SetSelection(IList items, bool isSelected, string action)
      {
         if (items != null)
         {
            foreach (MeasurementProcessedData item in items)
            {
               SetSegmentSelection(item, isSelected);
            }
         }
         else if (action == "Reset")
         {
            if (MeasurementProcessedData != null && MeasurementProcessedData.Any())
            {
               MeasurementProcessedData.ForEach(x => x.IsSelected = isSelected);

               foreach (MeasurementProcessedData item in SelectedItems)
               {
                  SetSegmentSelection(item, !isSelected);
               }
            }
         }
      }

      /// <summary>
      /// The lookup ignores Priming, so all rows sharing ID, RunID and Segment change together; it
      /// is rebuilt when a different list is bound, not when the same list is edited.
      /// </summary>
      private void SetSegmentSelection(MeasurementProcessedData item, bool isSelected)
      {
         var processedData = MeasurementProcessedData;
         if (!ReferenceEquals(_processedBySegmentSource, processedData))
         {
            _processedBySegmentSource = processedData;
            _processedBySegment = processedData.ToLookup(m => (m.ID, m.RunID, m.Segment));
         }
         foreach (var row in _processedBySegment[(item.ID, item.RunID, item.Segment)])
         {
            row.IsSelected = isSelected;
         }
      }

      /// <summary>
      /// A key with no rows gives an empty sequence from the lookup.
      /// </summary>
      private IEnumerable<MeasurementRawData> GetSegmentRows(IEnumerable<MeasurementRawData> collection,
         MeasurementProcessedData dataRow)
      {
         if (!ReferenceEquals(_rawBySegmentSource, collection) ||
             _rawBySegmentVersion != _rawDataVersion)
         {
            _rawBySegmentSource = collection;
            _rawBySegmentVersion = _rawDataVersion;
            _rawBySegment = collection.ToLookup(c => (c.ID, c.RunID, c.Segment));
         }
         return _rawBySegment[(dataRow.ID, dataRow.RunID, dataRow.Segment)];
      }

      /// <summary>
      /// Caches formatted text by the value's bit pattern and digit count, so repeated values in
      /// one graph are formatted once.
      /// </summary>
      private static string ToSignificantDigits(double value, int significantDigits, Dictionary<(long, int), string> cache)
      {
         var key = (BitConverter.DoubleToInt64Bits(value), significantDigits);
         if (!cache.TryGetValue(key, out var result))
            cache[key] = result = ToSignificantDigits(value, significantDigits);
         return result;
      }

      /// <summary>
      /// Builds the graph payload for one row from its segment's raw rows: timeline, cumulative
      /// volume, pre-filter series with and without pressures, then filtered, failed, reprocessed,
      /// threshold, moving window and onset series. Volume and TimeSpan are written only on clones,
      /// so stored raw rows stay unchanged. A null row, null collection or no raw rows yields an
      /// event with null RawData.
      /// </summary>
      private GraphEvent ConstructGraphEvent(MeasurementProcessedData dataRow, IEnumerable<MeasurementRawData> collection, int tabIndex = 0)
      {
         if (dataRow == null)
         {
            return new GraphEvent
            {
               RawData = null
            };
         }

         if (collection == null)
         {
            return new GraphEvent
            {
               RawData = null
            };
         }

         var matchingRows = GetSegmentRows(collection, dataRow);
         var rawRows = DeduplicateRawRows(matchingRows);

         if (!rawRows.Any())
         {
            return new GraphEvent
            {
               RawData = null
            };
         }

         var sigDigitsCache = new Dictionary<(long, int), string>();

         var dataTime = DateTime.Now;
         string date_format = "MM/dd/yy HH:mm:ss.f";
         var provider = new System.Globalization.DateTimeFormatInfo();
         DateTime.TryParseExact(rawRows.FirstOrDefault().DateTime, date_format, provider, System.Globalization.DateTimeStyles.None, out dataTime);
         List<MeasurementRawData> passList = new List<MeasurementRawData>();
         List<MeasurementRawData> passReprocessedList = new List<MeasurementRawData>();
         List<MeasurementRawData> failList = new List<MeasurementRawData>();
         List<MeasurementRawData> failReprocessedList = new List<MeasurementRawData>();
         // Pass/fail rows come from the row's filter results; with no filters active the lists
         // stay empty.
         failList = SetupPassFailData(dataRow, passList, passReprocessedList, failList, ref failReprocessedList);


         var seriesPreFilteredList = rawRows.Select(item => item.Clone()).ToList();
         var failListClone = failList.Select(item => item.Clone()).ToList();
         var passReprocessedClone = passReprocessedList.Select(item => item.Clone()).ToList();
         var failReprocessedClone = failReprocessedList.Select(item => item.Clone()).ToList();
         // Gives the clones relative times of 0, 0.2, 0.4 s and so on; prefilteredRows sees them
         // because the array holds the same instances.
         var seriesPreFilteredData = SetupDataTimeline(seriesPreFilteredList);
         // First job entry for the row's ID; 0 when none matches, which makes every volume from
         // the second row on 0.
         var shearRateToFlowRateFactor =
             JobRunInfoData.Where(j => j.JobId == dataRow.ID)
                 .Select(s => s.ShearRateToFlowRateFactor)
                 .FirstOrDefault();
         double previousVolume = 0;
         var graphEventData = new GraphEvent();
         graphEventData.JobID = dataRow.SampleName;
         graphEventData.Segment = dataRow.Segment;
         graphEventData.RunID = dataRow.RunID;
         // The first row is left out of the average.
         var avgShearRate = seriesPreFilteredList.Skip(1).Select(x => x.ShearRate_1_S).ToList();
         var initialShearRate = shearRateToFlowRateFactor * (avgShearRate.Any() ? avgShearRate.Average() : 0);
         var prefilteredRows = seriesPreFilteredList;
         // Cumulative volume from the second row on at one constant rate; row 0 keeps its own
         // value. Example: a factor of 2 and an average shear rate of 30 give 60, so each step
         // adds SAMPLE_INTERVAL_S and row i gets i times it, rounded to four decimals.
         for (int i = 1; i < seriesPreFilteredList.Count(); i++)
         {
            prefilteredRows[i].Volume = Math.Round(previousVolume + initialShearRate * AnalysisService.SAMPLE_INTERVAL_S / 60, 4);
            previousVolume = prefilteredRows[i].Volume;
         }

         // When failed rows carry no volumes, an empty list included, each takes the volume of the
         // first segment row with the same DateTime text; every failed row's DateTime must occur
         // there, or First throws.
         if (failListClone.All(fc => fc.Volume == 0))
         {
            var groupedByDateTime = prefilteredRows.ToLookup(s => s.DateTime);

            foreach (var seriesPreFilteredItem in failListClone)
            {
               var vol = groupedByDateTime[seriesPreFilteredItem.DateTime].First();
               seriesPreFilteredItem.Volume = vol.Volume;
            }
         }

         var seriesPre = new List<GraphPoint>(seriesPreFilteredData.Length);
         var seriesPrePressures = new List<GraphPoint>(seriesPreFilteredData.Length);
         // Maps DateTime, viscosity and the concatenated pressure texts to relative time;
         // CreateGraphPoints rebuilds the same text to look times up, so both key formats must
         // stay identical. A null pressure adds nothing to the text.
         var timeSpanByRawKey = new Dictionary<string, string>(seriesPreFilteredData.Length);

         foreach (var raw in seriesPreFilteredData)
         {
            var pressures = raw.PressureS1_Pa.ToString() + raw.PressureS2_Pa + raw.PressureS3_Pa + raw.PressureS4_Pa;
            var segmentText = "Segment: " + raw.Segment;
            var rSquaredText = "RSquared: " + ToSignificantDigits(raw.RSquareSlopeFit, 4, sigDigitsCache);
            var dataTypeText = "Data type: " + raw.MeasurementRawDataTypeId.EnumName;

            seriesPre.Add(new GraphPoint
            {
               DateTime = raw.DateTime,
               TimeSpan = raw.TimeSpan,
               Viscosity = raw.Viscosity_mPa_S,
               Pressures = pressures,
               Segment = segmentText,
               RSquared = rSquaredText,
               DataType = dataTypeText,
               Volume = raw.Volume
            });

            seriesPrePressures.Add(new GraphPoint
            {
               DateTime = raw.DateTime,
               TimeSpan = raw.TimeSpan,
               Viscosity = raw.Viscosity_mPa_S,
               Pressures = pressures,
               Segment = segmentText,
               RSquared = rSquaredText,
               DataType = dataTypeText,
               Pressure1 = raw.PressureS1_Pa,
               Pressure2 = raw.PressureS2_Pa,
               Pressure3 = raw.PressureS3_Pa,
               Pressure4 = raw.PressureS4_Pa,
               Volume = raw.Volume
            });

            // TryAdd keeps the first time when two rows share a key.
            timeSpanByRawKey.TryAdd(raw.DateTime + raw.Viscosity_mPa_S + pressures, raw.TimeSpan);
         }

         graphEventData.RawData = seriesPre;
         graphEventData.Pressures = seriesPrePressures;
         var seriesFilteredList = new List<MeasurementRawData>();
         // Onset time in samples, rounded and clamped into the segment. Example: with 50 rows an
         // onset past the end selects row 49 and a negative one row 0.
         var indexOffSet = (int)Math.Round(dataRow.OnSetTime / AnalysisService.SAMPLE_INTERVAL_S);
         if (indexOffSet < 0) indexOffSet = 0;

         if (prefilteredRows.Count == 0)
            indexOffSet = 0;
         else if (indexOffSet >= prefilteredRows.Count)
            indexOffSet = prefilteredRows.Count - 1;

         if (!_isNoFilters && dataRow.OnSetMethod == 3)
         {
            // Window length is rows divided by _windowFactor, truncated but at least 3, and
            // limited to the rows from the onset on. Example: 100 rows and factor 10 give 10 rows;
            // 20 rows give 3.
            var wf = prefilteredRows.Count / _windowFactor < 3 ? 3 : (int)(prefilteredRows.Count / _windowFactor);
            var count = Math.Max(0, Math.Min(wf, prefilteredRows.Count - indexOffSet));
            for (int j = 0; j < count; j++)
               seriesFilteredList.Add(prefilteredRows[indexOffSet + j]);
         }
         var seriesWindowData = CreateGraphPoints(seriesFilteredList, timeSpanByRawKey, true, shearRateToFlowRateFactor, sigDigitsCache);
         // A single point at the onset, only with filters active and an onset method other than 0.
         var seriesOnsetData = (_isNoFilters || dataRow.OnSetMethod == 0 || !prefilteredRows.Any())
            ? new List<GraphPoint>()
            : CreateGraphPoints(new List<MeasurementRawData> { prefilteredRows[indexOffSet] }, timeSpanByRawKey, true, shearRateToFlowRateFactor, sigDigitsCache);
         var series1 = new List<GraphPoint>();
         if (!_isNoFilters)
         {
            // After-steady-state rows whose DateTime is not among the failed rows.
            var failKeys = new HashSet<string>(failListClone.Select(r => r.DateTime));
            series1 = CreateGraphPoints(prefilteredRows
                                          .Where(c => c.MeasurementRawDataTypeId.EnumName == MeasurementRawDataTypeEnum.after_steady_state.EnumName
                                                      && !failKeys.Contains(c.DateTime))
                                          .ToList(), timeSpanByRawKey, true, shearRateToFlowRateFactor, sigDigitsCache);
         }

         var series2 = CreateGraphPoints(failListClone, timeSpanByRawKey, false, shearRateToFlowRateFactor, sigDigitsCache);
         var series3 = _isNoFilters ? new List<GraphPoint>() : CreateGraphPoints(passReprocessedClone, timeSpanByRawKey, true, shearRateToFlowRateFactor, sigDigitsCache);
         // Failed reprocessed rows are split: a reason containing the threshold text keeps a row
         // out of series4, while series5 takes rows whose reason list includes exactly that text.
         var series4 = CreateGraphPoints(failReprocessedClone.Where(c => c.FailReason == null || !c.FailReason.Any(reason => reason != null && reason.Contains(("Failed volume threshold")))).ToList(), timeSpanByRawKey, false, shearRateToFlowRateFactor, sigDigitsCache);
         var thresholdFailedList = failReprocessedClone.Where(c => c.FailReason != null && c.FailReason.Contains("Failed volume threshold")).ToList();
         var series5 = _isNoFilters ? new List<GraphPoint>() : CreateGraphPoints(thresholdFailedList, timeSpanByRawKey, false, shearRateToFlowRateFactor, sigDigitsCache);

         graphEventData.FilteredData = series1;
         graphEventData.FailedData = series2;
         graphEventData.ReprocessedData = series3;
         graphEventData.FailedReprocessedData = series4;
         graphEventData.BelowVolumeThresholdData = series5;
         // Shown as reprocessed only when both the option and the result flag are set.
         graphEventData.IsReprocessed = dataRow.IsReprocessOptionSelected && dataRow.IsReprocessed;

         // Window data is kept only for onset method 3, the onset point for any method but 0.
         graphEventData.MovingLRWindowData = _isNoFilters || dataRow.OnSetMethod != 3 ? new List<GraphPoint>() : seriesWindowData;
         graphEventData.MovingLROnsetPoint = _isNoFilters || dataRow.OnSetMethod == 0 ? new List<GraphPoint>() : seriesOnsetData;
         graphEventData.Comments = dataRow.ReprocessComments;

         // Raised on every graph built from raw rows, including those from the SelectedRow setter.
         NotifyOfPropertyChange("PassFailDataList");
         graphEventData.SelectedPreviewTabIndex = tabIndex;
         return graphEventData;
      }

      /// <summary>
      /// isClean leaves FailReasons empty; otherwise distinct reasons are listed. ΔVisc/Visc is
      /// shown as a percentage, so 0.01234 becomes 1.234% at four significant digits, and a row
      /// whose key is absent from timeSpanByRawKey gets a null TimeSpan.
      /// </summary>
      private static List<GraphPoint> CreateGraphPoints(List<MeasurementRawData> data, Dictionary<string, string> timeSpanByRawKey, bool isClean,
         double shearRateToFlowRate, Dictionary<(long, int), string> sigDigitsCache)
      {
         return data
           .Select(c => new GraphPoint
           {
              DateTime = c.DateTime,
              TimeSpan = timeSpanByRawKey.TryGetValue(c.DateTime + c.Viscosity_mPa_S.ToString() + c.PressureS1_Pa.ToString() + c.PressureS2_Pa.ToString() + c.PressureS3_Pa.ToString() + c.PressureS4_Pa.ToString(), out var ts) ? ts : null,
              Viscosity = c.Viscosity_mPa_S,
              Segment = "Segment: " + c.Segment,
              RSquared = "RSquared: " + ToSignificantDigits(c.RSquareSlopeFit, 4, sigDigitsCache),
              DataType = "Data type: " + c.MeasurementRawDataTypeId.EnumName,
              Volume = c.Volume,
              DeltaViscOverVisc = "ΔVisc/Visc: " + ToSignificantDigits((c.DeltaViscosityToViscosity * 100), 4, sigDigitsCache) + "%",
              FailReasons = isClean
                  ? new List<string>()
                  : c.FailReason != null
                      ? c.FailReason.Distinct().ToList()
                      : new List<string>()

           }).ToList();
      }

      /// <summary>
      /// Overwrites TimeSpan on the given instances with seconds from zero in 200 ms steps,
      /// ignoring their recorded times: rows 0, 1 and 2 get 0, 0.2 and 0.4, written in the current
      /// culture's number format.
      /// </summary>
      private MeasurementRawData[] SetupDataTimeline(IEnumerable<MeasurementRawData> collection)
      {
         //Recalculate Time
         var dataTime = default(DateTime);
         var rawData = collection.ToArray();
         for (int i = 0; i < rawData.Count(); i++)
         {
            rawData[i].TimeSpan = TimeSpan.FromTicks(dataTime.Ticks).TotalSeconds.ToString();
            dataTime = dataTime.AddMilliseconds(200);
         }

         return rawData;
      }

      /// <summary>
      /// With filters active, collects the four kinds of rows from every pass/fail entry into the
      /// caller's lists. The fail list is returned rather than changed in place because the
      /// no-filter branch replaces it, and the failed reprocessed list comes back through ref; both
      /// are deduplicated with the type's default equality.
      /// </summary>
      private List<MeasurementRawData> SetupPassFailData(MeasurementProcessedData dataRow, List<MeasurementRawData> passCollection, List<MeasurementRawData> passReprocessedCollection, List<MeasurementRawData> failCollection, ref List<MeasurementRawData> failReprocessedCollection)
      {
         if (!_isNoFilters)
         {
            if (dataRow.PassFailDataCollection.Any())
            {
               foreach (var passFailData in dataRow.PassFailDataCollection)
               {
                  if (passFailData.PassedSegments.Any())
                  {
                     passCollection.AddRange(passFailData.PassedSegments);
                  }

                  if (passFailData.PassedReprocessedSegments.Any())
                  {
                     passReprocessedCollection.AddRange(passFailData.PassedReprocessedSegments);
                  }

                  if (passFailData.FailedSegments.Any())
                  {
                     failCollection.AddRange(passFailData.FailedSegments);
                  }

                  if (passFailData.FailedReprocessedSegments.Any())
                  {
                     failReprocessedCollection.AddRange(passFailData.FailedReprocessedSegments);
                  }


               }
            }
         }
         else
         {
            failCollection = new List<MeasurementRawData>();
            failReprocessedCollection = new List<MeasurementRawData>();
         }
         failReprocessedCollection = failReprocessedCollection.Distinct().ToList();
         return failCollection.Distinct().ToList();
      }

      /// <summary>The value as text with exactly significantDigits significant digits (MelreTec.Common.Extensions).</summary>
      public static string ToSignificantDigits(double value, int significantDigits)
         => value.ToSignificantDigits(significantDigits);

      /// <summary>
      /// Value key for raw rows: ID, RunID, Segment, DateTime text, data type name, viscosity and
      /// shear rate as bit patterns, and four nullable pressures. Null strings become empty, so a
      /// null and an empty ID are equal.
      /// </summary>
      private readonly struct RawRowKey : IEquatable<RawRowKey>
      {
         private readonly string _id;
         private readonly int _runId;
         private readonly int _segment;
         private readonly string _dateTime;
         private readonly string _dataTypeName;
         private readonly long _viscosityBits;
         private readonly long _shearRateBits;
         private readonly double? _pressureS1_Pa;
         private readonly double? _pressureS2_Pa;
         private readonly double? _pressureS3_Pa;
         private readonly double? _pressureS4_Pa;

         public RawRowKey(MeasurementRawData row)
         {
            _id = row.ID ?? "";
            _runId = row.RunID;
            _segment = row.Segment;
            _dateTime = row.DateTime ?? "";
            _dataTypeName = row.MeasurementRawDataTypeId?.EnumName ?? "";
            _viscosityBits = BitConverter.DoubleToInt64Bits(row.Viscosity_mPa_S);
            _shearRateBits = BitConverter.DoubleToInt64Bits(row.ShearRate_1_S);
            _pressureS1_Pa = row.PressureS1_Pa;
            _pressureS2_Pa = row.PressureS2_Pa;
            _pressureS3_Pa = row.PressureS3_Pa;
            _pressureS4_Pa = row.PressureS4_Pa;
         }

         public bool Equals(RawRowKey other)
         {
            return _runId == other._runId &&
                   _segment == other._segment &&
                   _viscosityBits == other._viscosityBits &&
                   _shearRateBits == other._shearRateBits &&
                   string.Equals(_id, other._id, StringComparison.Ordinal) &&
                   string.Equals(_dateTime, other._dateTime, StringComparison.Ordinal) &&
                   string.Equals(_dataTypeName, other._dataTypeName, StringComparison.Ordinal) &&
                   PressureEquals(_pressureS1_Pa, other._pressureS1_Pa) &&
                   PressureEquals(_pressureS2_Pa, other._pressureS2_Pa) &&
                   PressureEquals(_pressureS3_Pa, other._pressureS3_Pa) &&
                   PressureEquals(_pressureS4_Pa, other._pressureS4_Pa);
         }

         public override bool Equals(object obj)
         {
            return obj is RawRowKey other && Equals(other);
         }

         /// <summary>
         /// Hashes exactly the fields Equals compares, in the same forms; changing one of the two
         /// requires changing the other.
         /// </summary>
         public override int GetHashCode()
         {
            var hash = new HashCode();

            hash.Add(_id, StringComparer.Ordinal);
            hash.Add(_runId);
            hash.Add(_segment);
            hash.Add(_dateTime, StringComparer.Ordinal);
            hash.Add(_dataTypeName, StringComparer.Ordinal);
            hash.Add(_viscosityBits);
            hash.Add(_shearRateBits);
            AddPressure(ref hash, _pressureS1_Pa);
            AddPressure(ref hash, _pressureS2_Pa);
            AddPressure(ref hash, _pressureS3_Pa);
            AddPressure(ref hash, _pressureS4_Pa);

            return hash.ToHashCode();
         }

         /// <summary>
         /// Two nulls are equal, a null and a value never are, and values compare by bits.
         /// </summary>
         private static bool PressureEquals(double? left, double? right)
         {
            if (left.HasValue != right.HasValue)
               return false;

            return !left.HasValue || BitConverter.DoubleToInt64Bits(left.Value) == BitConverter.DoubleToInt64Bits(right.Value);
         }

         /// <summary>
         /// HasValue goes in first so a null pressure hashes differently from a present one.
         /// </summary>
         private static void AddPressure(ref HashCode hash, double? value)
         {
            hash.Add(value.HasValue);

            if (value.HasValue)
            {
               hash.Add(BitConverter.DoubleToInt64Bits(value.Value));
            }
         }
      }
   }


}
