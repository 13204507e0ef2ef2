using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using MelreTec.Events;
using MelreTec.Model;
using CommonServiceLocator;
using MelreTec.Common;
using MelreTec.Repositories;
using MelreTec.Services;

namespace MelreTec.ViewModel
{
    public class CreateNewSeriesModalViewModel : ViewAware, IDisposable
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IAuditRepository _auditRepository;
        private IvConcentrationsViewModel _ivConcentrations;
        private MeasurementSummaryGroupData _focusedRow;

        private List<MeasurementProcessedData> CurrentMeasurementProcessedData { get; set; } = new List<MeasurementProcessedData>();
        private List<MeasurementSummaryData> CurrentMeasurementSummaryData { get; set; } = new List<MeasurementSummaryData>();

        public CreateNewSeriesModalViewModel(
            IEventAggregator eventAggregator,
            SummaryDataGridViewModel summaryDataGridViewModel,
            ProcessWorkflowViewModel processWorkflowViewModel,
            MeasurementSummaryGroupData focus = null)
        {
            _eventAggregator = eventAggregator;
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();

            ProcessWorkflowViewModel = processWorkflowViewModel;
            SummaryDataGridViewModel = summaryDataGridViewModel;

            SummaryDataGridViewModel.IsShowCheckBoxSelectorColumn = true;
            SummaryDataGridViewModel.UnselectAllRows?.Invoke(this, null);

            var plotVm = ProcessWorkflowViewModel.PlotConfigurationViewModel;
            // Subscribing before the focus is set means the FocusedRow assignment below already
            // writes SelectedGroup back while this modal is listening. The equality checks in the
            // handler and in the FocusedRow setter stop the two from setting each other in a loop.
            plotVm.PropertyChanged += PlotConfigurationViewModel_PropertyChanged;

            // Start the modal focused on the series given or already chosen on the plot configuration, else on the first series.
            FocusedRow = focus
                ?? plotVm.SelectedGroup
                ?? plotVm.MeasurementSummaryGroupData?.FirstOrDefault();
        }

        /// <summary>
        /// The plot configuration's own row selection moving somewhere else (a row pressed on the plots)
        /// is mirrored back into the modal, so the two never disagree.
        /// </summary>
        private void PlotConfigurationViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(PlotConfigurationViewModel.SelectedGroup)) return;

            var group = ProcessWorkflowViewModel.PlotConfigurationViewModel.SelectedGroup;
            // FocusedRow is written only on a real change because the setter itself sets
            // SelectedGroup, which raises this event again; the check ends that round trip.
            if (_focusedRow != group) FocusedRow = group;
        }

        public void Dispose()
        {
            // Without this the plot configuration keeps a reference to the modal through the
            // handler and keeps pushing its selection into a closed dialog.
            ProcessWorkflowViewModel.PlotConfigurationViewModel.PropertyChanged -= PlotConfigurationViewModel_PropertyChanged;
        }

        public ICommand DeleteClicked => CommandCache.GetOrCreate(this, nameof(DeleteClicked), _ =>
        {
            DeleteRow();
        });

        public ICommand RenameClicked => CommandCache.GetOrCreate(this, nameof(RenameClicked), _ =>
        {
            RenameFocusedSeries();
        });

        public ICommand CreateWRMSeriesClicked => CommandCache.GetOrCreate(this, nameof(CreateWRMSeriesClicked), _ =>
        {
            CreateWRMSeriesData();
        });

        public ICommand ViewWRMDataClicked => CommandCache.GetOrCreate(this, nameof(ViewWRMDataClicked), _ =>
        {
            DisplayWRMData();
        });

        public ICommand ApplyIntrinsicAnalysisClicked => CommandCache.GetOrCreate(this, nameof(ApplyIntrinsicAnalysisClicked), _ =>
        {
            _auditRepository.AddAuditEvent("IVClicked", Environment.UserName, "User clicked create IV series button");
            var parent = FocusedParentFor(DerivedSeriesKind.Intrinsic);
            if (parent == null) return;

            // MicroViscPro: leave out the leading segments and, with four or more segments, the last
            // segment for IV analysis
            var rowsToUse = parent.Rows;
            if (ProcessWorkflowViewModel.IsMicroViscProData && parent.Rows != null && parent.Rows.Count > 0)
            {
                // Group rows by run first since MicroViscPro might have multiple runs
                var rowsGroupedByRun = parent.Rows.GroupBy(r => new { r.JobID, r.RunID }).ToList();
                // Runs are told apart by JobID and RunID together, so equal RunIDs from different
                // jobs are filtered separately, although the warning text names only the RunID.
                var filteredRows = new List<GroupReference>();
                bool hasRunsWithLimitedSegments = false;
                var runsWithWarnings = new List<string>();
                
                foreach (var runGroup in rowsGroupedByRun)
                {
                    // Get segment numbers for this run
                    var segments = runGroup.Select(r => r.Segment).Distinct().OrderBy(s => s).ToList();
                    var segmentCount = segments.Count;
                    
                    // Determine which segments to exclude based on segment count
                    var segmentsToExclude = new HashSet<int>();
                    var segmentSet = new HashSet<int>(segments);
                    
                    // GroupBy never yields an empty group, so Last is safe. Exclusions go by
                    // segment number, not by position: segments 1 to 7 drop 1, 2, 3 and 7 and keep
                    // 4, 5, 6; segments 2 to 7 drop 2, 3 and 7 and keep 4, 5, 6; segments 1 to 5
                    // keep 3 and 4. A run with a single segment matches no branch, keeps that
                    // segment and raises no warning.
                    var lastSegment = segments.Last();
                    
                    // Track if this run has limited segments (requires special handling)
                    bool hasLimitedSegments = false;
                    
                    // Determine segments to exclude based on segment count
                    // For 6+ segments: exclude segments 1, 2, 3, and last
                    // For 5 segments: exclude segments 1, 2, and last (use 3, 4)
                    // For 4 segments: exclude segment 1 and last (use 2, 3)
                    // For 3 segments: exclude segment 1 only (use 2, 3)
                    // For 2 segments: exclude segment 1 only (use 2)
                    if (segmentCount >= 6)
                    {
                        if (segmentSet.Contains(1)) segmentsToExclude.Add(1);
                        if (segmentSet.Contains(2)) segmentsToExclude.Add(2);
                        if (segmentSet.Contains(3)) segmentsToExclude.Add(3);
                        segmentsToExclude.Add(lastSegment);
                    }
                    else if (segmentCount == 5)
                    {
                        if (segmentSet.Contains(1)) segmentsToExclude.Add(1);
                        if (segmentSet.Contains(2)) segmentsToExclude.Add(2);
                        segmentsToExclude.Add(lastSegment);
                        hasLimitedSegments = true;
                    }
                    else if (segmentCount == 4)
                    {
                        if (segmentSet.Contains(1)) segmentsToExclude.Add(1);
                        segmentsToExclude.Add(lastSegment);
                        hasLimitedSegments = true;
                    }
                    else if (segmentCount == 3)
                    {
                        if (segmentSet.Contains(1)) segmentsToExclude.Add(1);
                        hasLimitedSegments = true;
                    }
                    else if (segmentCount == 2)
                    {
                        if (segmentSet.Contains(1)) segmentsToExclude.Add(1);
                        hasLimitedSegments = true;
                    }
                    
                    // If run has limited segments, it will use fewer segments
                    if (hasLimitedSegments)
                    {
                        hasRunsWithLimitedSegments = true;
                        var usedSegments = segments.Where(s => !segmentsToExclude.Contains(s)).ToList();
                        runsWithWarnings.Add($"Run {runGroup.Key.RunID}: {segmentCount} segments, using {string.Join(", ", usedSegments)}");
                    }
                    
                    // Filter this run and add to filtered collection
                    var filteredRun = runGroup.Where(r => !segmentsToExclude.Contains(r.Segment)).ToList();
                    filteredRows.AddRange(filteredRun);
                }
                
                // Show warning about segment usage if any runs have limited segments
                if (hasRunsWithLimitedSegments)
                {
                    var warningMessage = "Warning: Some runs have fewer than 6 segments:\n\n" +
                        string.Join("\n", runsWithWarnings) + "\n\n" +
                        "For best results, at least 6 segments per run are recommended.\n\n" +
                        "Do you want to continue?";
                    
                    var dialogService = new DialogService();
                    // Cancelling here publishes nothing and leaves the focus where it was.
                    if (!dialogService.Confirm("MicroVISC Pro - Limited segments", warningMessage, "Continue", pDestructive: false, pCancelLabel: "Cancel"))
                    {
                        return; // User cancelled
                    }
                }
                
                // If no rows remain, show an error
                if (filteredRows.Count == 0)
                {
                    var dialogService = new DialogService();
                    dialogService.ShowError("Error", "No segments remain after exclusion. Cannot proceed with analysis.");
                    return;
                }
                
                rowsToUse = filteredRows;
            }

            _eventAggregator.PublishOnUIThread(new CreateNewSeriesEvent
            {
                Parent = parent,
                CurrentlyHighlightedRows = CurrentMeasurementProcessedData,
                AnalysisType = AnalysisType.IntrinsicViscosity,
                Rows = rowsToUse?.Select(r => r.Clone()).ToList(),
            });

            FocusDerivedSeries(parent, DerivedSeriesKind.Intrinsic);
        });

        public ICommand EditAdditionalParametersClicked => CommandCache.GetOrCreate(this, nameof(EditAdditionalParametersClicked), _ =>
        {
            _auditRepository.AddAuditEvent("EditParamsClicked", Environment.UserName, "User clicked the edit parameters button");
            // Parameters are edited only on a series that can derive others and that has captured
            // datapoints.
            if (FocusedRow == null || !FocusedRow.CanDeriveSeries) return;

            var data = CurrentMeasurementProcessedData;
            if (data == null || data.Count == 0) return;

            ProcessWorkflowViewModel.ShowParametersModal(false);
        });

        public ICommand ApplyInjectabilityAnalysisClicked => CommandCache.GetOrCreate(this, nameof(ApplyInjectabilityAnalysisClicked), _ =>
        {
            _auditRepository.AddAuditEvent("IFClicked", Environment.UserName, "User clicked create IF series button");
            var parent = FocusedParentFor(DerivedSeriesKind.Injectability);
            if (parent == null) return;
            _eventAggregator.PublishOnUIThread(new CreateNewSeriesEvent
            {
                Parent = parent,
                CurrentlyHighlightedRows = CurrentMeasurementProcessedData,
                AnalysisType = AnalysisType.Injectability,
                Rows = parent.Rows?.Select(r => r.Clone()).ToList(),
            });

            FocusDerivedSeries(parent, DerivedSeriesKind.Injectability);
        });

        public ProcessWorkflowViewModel ProcessWorkflowViewModel { get; set; }

        public SummaryDataGridViewModel SummaryDataGridViewModel { get; set; }

        // Jump the modal's selection back to the series being derived from.
        public ICommand SelectParentClicked => CommandCache.GetOrCreate(this, nameof(SelectParentClicked), _ =>
        {
            var parent = FocusedParent;
            if (parent != null) FocusedRow = parent;
        });

        public MeasurementSummaryGroupData WrmSeries => FocusedChildOfKind(DerivedSeriesKind.Wrm);

        public MeasurementSummaryGroupData InjectabilitySeries => FocusedChildOfKind(DerivedSeriesKind.Injectability);

        public MeasurementSummaryGroupData IntrinsicSeries => FocusedChildOfKind(DerivedSeriesKind.Intrinsic);

        public MeasurementSummaryGroupData FocusedParent => SeriesFamily.ParentOf(ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData, FocusedRow);

        private MeasurementSummaryGroupData FocusedChildOfKind(DerivedSeriesKind kind) =>
            SeriesFamily.ChildOfKind(ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData, FocusedRow, kind);

        /// <summary>
        /// The concentration selector for an intrinsic-viscosity series — present only while an
        /// IV series is the focused series, so the panel shows and hides with the focus.
        /// </summary>
        public IvConcentrationsViewModel IvConcentrations
        {
            get => _ivConcentrations;
            private set
            {
                _ivConcentrations = value;
                NotifyOfPropertyChange(nameof(IvConcentrations));
            }
        }

        public MeasurementSummaryGroupData FocusedRow
        {
            set
            {
                // This is captured before the field is overwritten. It gates only the IV panel
                // rebuild, so assigning the same series again keeps its concentration panel, while
                // the captured rows, the plot selection and the notifications are still refreshed.
                bool isChanged = _focusedRow != value;

                _focusedRow = value;

                if (value != null)
                {
                    CaptureFocusedRows(value);
                }
                else
                {
                    // A null focus leaves empty lists rather than null, so the tools that read
                    // them see a count of 0 and return.
                    CurrentMeasurementSummaryData = new List<MeasurementSummaryData>();
                    CurrentMeasurementProcessedData = new List<MeasurementProcessedData>();
                }

                var plotVm = ProcessWorkflowViewModel.PlotConfigurationViewModel;

                // The plot tracks the modal's focus, so the overlay drawn behind the plot follows.
                if (value != null && plotVm.SelectedGroup != value)
                {
                    // A null focus leaves the plot's own selection as it was; only SelectedItems
                    // is emptied below.
                    plotVm.SelectedGroup = value;
                }

                var selectedItems = ProcessWorkflowViewModel.PlotConfigurationViewModel.SelectedItems;
                if (selectedItems != null)
                {
                    // SelectedItems ends up holding at most the focused series.
                    selectedItems.Clear();
                    if (value != null)
                        selectedItems.Add(value);
                }

                // A new panel is built for each new intrinsic focus; moving to any other kind sets
                // it to null, which hides the panel.
                if (isChanged)
                {
                    // The IV panel is rebuilt whenever the focus changes, and only for an intrinsic series.
                    IvConcentrations = value?.DerivedKind == DerivedSeriesKind.Intrinsic
                        ? new IvConcentrationsViewModel(value, ProcessWorkflowViewModel)
                        : null;
                }

                NotifyOfPropertyChange(nameof(FocusedRow));
                NotifyFocusedFamily();
            }

            get => _focusedRow;
        }

        private void NotifyFocusedFamily()
        {
            NotifyOfPropertyChange(nameof(WrmSeries));
            NotifyOfPropertyChange(nameof(InjectabilitySeries));
            NotifyOfPropertyChange(nameof(IntrinsicSeries));
            NotifyOfPropertyChange(nameof(FocusedParent));
        }

        /// <summary>
        /// After a series is derived make the derived series the focus, so the modal's tools (Analysis
        /// parameters, Edit concentration) act on what was just created and the new series reads as
        /// published into the grid and the plot.
        /// </summary>
        private void FocusDerivedSeries(MeasurementSummaryGroupData parent, DerivedSeriesKind kind)
        {
            var derived = SeriesFamily.ChildOfKind(
                ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData,
                parent,
                kind);
            // When no child of that kind is found after publishing, the focus stays on the parent.
            if (derived != null)
            {
                FocusedRow = derived;
            }
        }

        private void DeleteRow()
        {
            _auditRepository.AddAuditEvent("DeleteClicked", Environment.UserName, "User clicked delete series button");
            if (FocusedRow == null) return;
            var message = "Are you sure you want to delete this series?";

            // The series derived from the focused one, which are deleted together with it.
            var derived = SeriesFamily
                .ChildrenOf(ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData, FocusedRow)
                .ToList();
            // Children are collected before the confirmation so the prompt can list them by name;
            // with none, the plain message stays.
            if (derived.Any())
            {
                message = "Deleting the original series will also delete the series derived from it:\n- " +
                          string.Join("\n- ", derived.Select(g => g.GroupName)) + "\nContinue?";
            }

            var confirmed = new DialogService().Confirm(
                "Delete series?",
                message,
                "Delete",
                pDestructive: true,
                pCancelLabel: "Cancel");
            if (!confirmed)
            {
                return;
            }

            var list = ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData;

            // The parent to fall back to and the position of the row being deleted, captured
            // before any rows are removed from the list.
            var parent = SeriesFamily.ParentOf(list, FocusedRow);
            // The parent and index are taken from the list before any removal. After it, ParentOf
            // could no longer find the deleted row and IndexOf would return -1.
            int deletedIndex = list.IndexOf(FocusedRow);

            _auditRepository.AddAuditEvent("DeleteClicked", Environment.UserName, "User deleted series: " + FocusedRow.GroupName);
            foreach (var childRow in derived)
            {
                _auditRepository.AddAuditEvent("DeleteClicked", Environment.UserName, "User deleted series: " + childRow.GroupName);
                ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData.Remove(childRow);
            }

            // This must run while the focused row is still in the list: it looks up the row's
            // parent there and builds the still-used set from every other series in it.
            RemoveSummaryDataForReferenceSeries();
            ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData.Remove(FocusedRow);

            NotifyFocusedFamily();
            // With no series left there is nothing to focus, so the selection is cleared, the
            // charts are emptied and the modal is closed.
            if (ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData.Count == 0)
            {
                ProcessWorkflowViewModel.PlotConfigurationViewModel.SelectedGroup = null;
                ProcessWorkflowViewModel.PlotConfigurationViewModel.Parent.ClearAllCharts();
                CloseWindow();
            }
            else
            {
                var cfg = ProcessWorkflowViewModel.PlotConfigurationViewModel;
                // Focus falls back to the deleted series' parent when it had one, else to its
                // neighbour in the list.
                var next = parent ?? SeriesNearest(list, deletedIndex);
                cfg.SelectedGroup = next;
                FocusedRow = next;
                cfg.Parent.PublishConfiguration(true, false);
            }
        }

        /// <summary>
        /// The series now at a deleted row's position; when the deleted one was last, the parent of
        /// the new last series, or that series itself.
        /// </summary>
        private static MeasurementSummaryGroupData SeriesNearest(
            IList<MeasurementSummaryGroupData> groups,
            int deletedIndex)
        {
            // This is called only with a non-empty list, so the clamped index is at least 0.
            // Example: in [A, B, C], deleting B (index 1) leaves [A, C] and gives C. Deleting C
            // (index 2) leaves [A, B]; the index is past the end, so the result is B's parent, or
            // B itself when it has none.
            var at = groups[Math.Min(deletedIndex, groups.Count - 1)];
            return deletedIndex >= groups.Count ? SeriesFamily.ParentOf(groups, at) ?? at : at;
        }

        /// <summary>
        /// Reference rows that are no longer used after deleting the focused row.
        /// </summary>
        private void RemoveSummaryDataForReferenceSeries()
        {
            // Only a standalone reference series owns its rows outright; a run series' reference
            // rows also feed the run's own parents (a WRM series' fit, say), so they stay.
            if (!FocusedRow.IsReference || SeriesFamily.ParentOf(ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData, FocusedRow) != null)
            {
                return;
            }

            // Determine which row IDs are still in use by other series
            var stillUsed = new HashSet<string>(
                ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData
                    .Where(g => g != FocusedRow)
                    .SelectMany(g => g.RowIdSet(null, true)));

            // A summary row goes only when it belongs to one of the focused series' jobs and runs
            // (JobID matched against ID, together with RunID) and no other series still lists its
            // RowId.
            Predicate<MeasurementSummaryData> condition = x =>
                FocusedRow.Rows.Any(r => r.JobID == x.ID && r.RunID == x.RunID)
                && !stillUsed.Contains(x.RowId);

            SummaryDataGridViewModel.MeasurementSummaryData.RemoveAll(condition);
            // The same predicate is applied to both stores so the grid data and the reference rows
            // stay in step.
            SummaryDataGridViewModel.ForgetReferenceRows(condition);

            var measurementSummaryData = new List<MeasurementSummaryData>(SummaryDataGridViewModel.MeasurementSummaryData);
            // Clearing the property and then assigning a new list gives any binding a different
            // instance, so the grid reloads instead of keeping its cached rows.
            SummaryDataGridViewModel.MeasurementSummaryData = null;
            SummaryDataGridViewModel.MeasurementSummaryData = measurementSummaryData;
            SummaryDataGridViewModel.ExpandAllEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Rename the focused base series: the base takes the typed name and each derived series keeps
        /// its suffix (see <see cref="SeriesNaming"/>). A reference series is named too. No-op if no
        /// name is given or the new name collides with an existing series.
        /// </summary>
        public void RenameFocusedSeries()
        {
            var group = FocusedRow;
            // Only base series can be renamed; the names of derived series follow from the base
            // through SeriesNaming.
            if (group == null || !group.IsBaseData)
            {
                return;
            }

            var config = ProcessWorkflowViewModel.PlotConfigurationViewModel;
            var modal = new SeriesNameModalViewModel(
                config.MeasurementSummaryGroupData.Select(m => m.GroupName).ToList());

            new WindowManager().ShowDialog(modal);
            if (!modal.IsValid)
            {
                return;
            }

            var newBaseName = modal.SeriesName;

            // Resolve the family — this group plus any series derived from it — and where each name lands.
            var renames = SeriesFamily
                .FamilyOf(config.MeasurementSummaryGroupData, group)
                .Select(member => (Group: member, Name: SeriesNaming.BuildName(newBaseName, member.DerivedKind, member.IsReference)))
                .ToList();
            var renamedGroups = renames.Select(r => r.Group).ToList();
            // Names held by the family itself are left out, so a member may take a name that
            // another member holds now. The comparison is ordinal: "Run A" and "run a" count as
            // different names.
            var takenByOthers = new HashSet<string>(
                config.MeasurementSummaryGroupData.Where(g => !renamedGroups.Contains(g)).Select(g => g.GroupName),
                StringComparer.Ordinal);

            // Require every name to be available before changing anything, so a collision never
            // leaves the series half renamed.
            foreach (var (_, name) in renames)
            {
                // This is checked before the audit event and before any GroupName changes, so one
                // collision aborts the whole rename.
                if (takenByOthers.Contains(name))
                {
                    new DialogService().ShowInformation("Series exists", $"A series with the name '{name}' already exists.");
                    return;
                }
            }

            _auditRepository.AddAuditEvent("RenameSeries", Environment.UserName, $"User renamed series '{group.GroupName}' to '{renames[0].Name}'");
            foreach (var (member, name) in renames)
            {
                member.GroupName = name;
            }

            // Re-publish so the series selector picks up the names. A fresh collection is assigned
            // (mirroring RemoveSummaryDataForReferenceSeries) rather than re-pointing at the same one,
            // which would let the binding keep its stale cached items.
            var renamedList = new ObservableCollection<MeasurementSummaryGroupData>(config.MeasurementSummaryGroupData);
            // Assigning the same collection instance again would not give the selector a new list
            // to read.
            config.MeasurementSummaryGroupData = renamedList;
            NotifyFocusedFamily();
        }

        private void DisplayWRMData()
        {
            _auditRepository.AddAuditEvent("DisplayWRM", Environment.UserName, "User clicked display WRM data button");
            if (FocusedRow == null || FocusedRow.WRMData == null)
            {
                new DialogService().ShowInformation("WRM data", "No WRM data is available for the selected series.");
                return;
            }

            var modal = new WRMSeriesModalViewModel(FocusedRow.WRMData);
            new WindowManager().ShowDialog(modal);
        }

        private void CreateWRMSeriesData()
        {
            _auditRepository.AddAuditEvent("WRMClicked", Environment.UserName, "User clicked Apply WRM Icon");
            var parent = FocusedParentFor(DerivedSeriesKind.Wrm);
            if (parent == null) return;
            _eventAggregator.PublishOnUIThread(new CreateNewSeriesEvent
            {
                Parent = parent,
                IsWRMSeries = true,
                CurrentlyHighlightedRows = CurrentMeasurementProcessedData,
                CurrentlyHighlightedSummaryRows = CurrentMeasurementSummaryData,
            });

            // Match the other tools: the new series becomes the focus.
            FocusDerivedSeries(parent, DerivedSeriesKind.Wrm);
        }

        /// <summary>
        /// The series a derived series of the given kind would be calculated from: the focused series,
        /// provided it is one that series can be derived from. Returns null, after telling the user,
        /// when nothing is focused or the focused series is a derived or reference series.
        ///
        /// When a series of that kind has already been derived from the focused series, that series
        /// becomes the focus instead and null is returned.
        /// </summary>
        private MeasurementSummaryGroupData FocusedParentFor(DerivedSeriesKind kind)
        {
            var group = FocusedRow;
            if (group == null)
            {
                new DialogService().ShowInformation("Missing series", "No series is selected.");
                return null;
            }

            if (!group.CanDeriveSeries)
            {
                new DialogService().ShowInformation(
                    "Cannot create series",
                    "WRM, IF and IV series can only be created from an original series, not from a derived or reference series.");
                return null;
            }

            var current = SeriesFamily.ChildOfKind(
                ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData,
                group,
                kind);
            // Asking for a kind that already exists moves the focus to that series as a side
            // effect, and the caller then publishes nothing.
            if (current != null)
            {
                // A series of this kind already exists for the focused one: show it rather than derive again.
                FocusedRow = current;
                return null;
            }

            return group;
        }

        private void CaptureFocusedRows(MeasurementSummaryGroupData row)
        {
            // A series with no rows yields empty captures rather than an exception.
            var rows = row.Rows ?? new List<GroupReference>();
            var rowsById = SummaryDataGridViewModel.SummaryRowsById;

            // The focused series' own rows, found by identity rather than geometry — see GroupReference.
            CurrentMeasurementSummaryData = rows
                .Select(r => r.RowId)
                .Where(id => !string.IsNullOrEmpty(id) && rowsById.ContainsKey(id))
                .Select(id => rowsById[id])
                .Distinct()
                .ToList();

            // The individual datapoints, for the analysis parameter editor.
            var segmentKeys = new HashSet<(string JobId, int RunId, int Segment)>(
                rows.Where(r => r.Segment != 0).Select(r => (r.JobID, r.RunID, r.Segment)));

            // Rows whose Segment is 0 take no part in the datapoint match. With no keys left, the
            // processed data is not scanned at all and the summary-data fallback below is used.
            // Distinct above keeps a summary row only once when several references share its
            // RowId.
            var matched = segmentKeys.Count == 0
                ? new List<MeasurementProcessedData>()
                : SummaryDataGridViewModel.MeasurementProcessedData
                    .Where(m => segmentKeys.Contains((m.ID, m.RunID, m.Segment)))
                    .ToList();

            // A derived series that could not be traced back to any raw rows (one whose source rows
            // were deleted with it, say) is edited from its own summary data rather than from nothing.
            CurrentMeasurementProcessedData = matched.Count > 0
                ? matched
                : CurrentMeasurementSummaryData.Select(s => new MeasurementProcessedData(s)).ToList();
        }

        public ICommand CloseClicked => CommandCache.GetOrCreate(this, nameof(CloseClicked), _ =>
        {
            CloseWindow();
        });

        public void PublishPlotConfigurationEvent()
        {
            var measurementSummaryGroups = ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData;

            // Some calculations have two answers with no single "main" one — the IV analysis yields
            // both the Martin and Huggins lines — so publishing shows only the first the calculation
            // added, in the order it added them. The arithmetic is unaffected: rows map to series
            // whatever is drawn, so every group stays searchable in the series selector to switch to
            // later, and its own Compute button still reaches it.
            var shownOnApply = (ProcessWorkflowViewModel.SeriesToShowAfterModal ?? new List<MeasurementSummaryGroupData>())
                .Where(measurementSummaryGroups.Contains)
                .ToList();
            // The list is consumed once: after clearing it, a later publish falls back to the
            // focused series.
            ProcessWorkflowViewModel.SeriesToShowAfterModal = null;

            bool drawnOnApply = shownOnApply.Count > 0;
            // A focused series that is no longer in the list, such as one just deleted, is not
            // reselected.
            var focusedInList = measurementSummaryGroups.Contains(FocusedRow) ? FocusedRow : null;
            var selected = drawnOnApply ? shownOnApply[0] : focusedInList;

            var plotVm = ProcessWorkflowViewModel.PlotConfigurationViewModel;

            // A base series calculated upon keeps the plot selection its analysis was started from
            // — quadrant clicks and populateParameters resolve from that group, and its Compute
            // button must not show the series it published itself. Only intrinsic viscosity is
            // exempt: its Martin/Huggins inner picker is searched within the selected group, and
            // its Huggins result is about a specific series by design, so deriving on the latest
            // chart keeps that known-good workflow configuration path.
            bool selfSelected = drawnOnApply
                && plotVm.SelectedGroup != selected
                && selected.AnalysisType != AnalysisType.IntrinsicViscosity;

            // selfSelected is computed above from the selection as it stood before this
            // assignment. Computed after it, the group would be compared with itself and the flag
            // would always be false.
            if (selected != null)
            {
                SetXAndYDataTypes(selected);
                plotVm.SelectedGroup = selected;
            }
            else if (!drawnOnApply && plotVm.DrawsPinnedSeries(selected))
            {
                // No selection, but a pinned series is still drawn: all charts need to redraw.
                drawnOnApply = true;
            }

            // In this case SelectedGroup and the axis types have still been set, but no
            // PlotConfigurationEvent is published from here.
            if (selfSelected)
            {
                return;
            }

            _eventAggregator.PublishOnUIThread(new PlotConfigurationEvent
            {
                PlotAllCharts = drawnOnApply,
                PlotSelectedGroup = !drawnOnApply,
                MeasurementSummaryData = SummaryDataGridViewModel.MeasurementSummaryData,
                MeasurementSummaryGroupData = ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData,
                TickMarks = ProcessWorkflowViewModel.PlotConfigurationViewModel.PlotConfigurationData.TickMarks,
            });
        }

        public void CloseWindow() => this.SafelyCloseWindow();

        public void SetXAndYDataTypes(MeasurementSummaryGroupData last)
        {
            string xAxisType = ProcessWorkflowViewModel.PlotConfigurationViewModel.XAxisDataType[1];
            string yAxisType = ProcessWorkflowViewModel.PlotConfigurationViewModel.YAxisDataType[2];

            if (last.AnalysisType == AnalysisType.IntrinsicViscosity)
            {
                if (ProcessWorkflowViewModel.ParameterInfo.Where(p => (p.Item2 + " (" + p.Item3 + ")").Contains("Concentration")).Select(x => x.Item1).SingleOrDefault() == null)
                    return;

                xAxisType = ProcessWorkflowViewModel.ParameterInfo.Where(p => (p.Item2 + " (" + p.Item3 + ")").Contains("Concentration")).Select(x => x.Item2 + " (" + x.Item3 + ")").SingleOrDefault();

                yAxisType = ProcessWorkflowViewModel.ParameterInfo[2].Item2 + " (" + ProcessWorkflowViewModel.ParameterInfo[2].Item3 + ")";
            }

            ProcessWorkflowViewModel.PlotConfigurationViewModel.PlotConfigurationData.SetXAxisDataType(xAxisType);
            ProcessWorkflowViewModel.PlotConfigurationViewModel.PlotConfigurationData.SetYAxisDataType(yAxisType);
        }

        /// <summary>
        /// The first two parameter entries are skipped; the remaining SecondColumn texts are
        /// checked as concentrations.
        /// </summary>
        public static bool IsDataGoodForCreatingIVSeries(List<AnalysisParameters> analysisParameters, out string errorMessage)
            => IsDataGoodForCreatingIVSeries(analysisParameters.Skip(2).Select(p => p.SecondColumn), out errorMessage);

        public static bool IsDataGoodForCreatingIVSeries(IEnumerable<string> concentrationTexts, out string errorMessage)
        {
            errorMessage = string.Empty;

            // double.TryParse uses the current culture, so "1,5" and "1.5" parse differently
            // depending on the user's settings. Any text that does not parse, including an empty
            // cell, fails the whole check.
            var concentrations = concentrationTexts
                .Select(text => double.TryParse(text, out var value) ? (double?)value : null)
                .ToList();

            if (concentrations.Any(c => !c.HasValue))
            {
                errorMessage = "All segments must have an assigned concentration.";
                return false;
            }

            int total = concentrations.Count;
            int zeroCount = concentrations.Count(c => c == 0);

            // Examples: "0", "1.5", "3" passes as multi-point; "0", "2" passes as single-point;
            // "0", "0", "2" fails with two zeros. A single value, or none at all, always fails
            // here.
            bool validMultiPoint = total >= 3 && zeroCount == 1;
            bool validSinglePoint = total == 2 && zeroCount == 1;

            if (!(validMultiPoint || validSinglePoint))
            {
                errorMessage = "At least 3 runs with exactly one 0, or 2 runs with exactly one 0 for single-point IV.";
                return false;
            }

            // Negativity is tested only after the count rule, so "0", "-1", "2" reports the
            // negative value rather than the count message.
            if (concentrations.Any(c => c < 0))
            {
                errorMessage = "Negative concentrations are not allowed.";
                return false;
            }

            return true;
        }
    }
}
