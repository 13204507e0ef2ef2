/*
 * Runs the report workspace: an ordered set of report tabs with at most one active, plus a Recent
 * list. Reports come from two paths: generating from the current plot or opening an existing
 * report file. Generating uses the setup modal, then a chart capture under the busy service
 * through ProcessWorkflowViewModel, and the result either becomes a new tab or replaces a target
 * tab in place. SetActive is the single place that moves the active tab, flags each tab's IsActive
 * and raises ActiveReportChanged. Removing a tab picks a neighbour. Plot data reinitialisation and
 * SelectedGroup changes are pushed to every open tab as stale and template-match flags. The Recent
 * list merges stored history with the default reports folder, scanned off the UI thread.
 */
using MelreTec.Common;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.ViewModel.Shell;
using GaldeBex;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public class ReportWorkflowViewModel : WorkflowViewModelBase
    {
        /// <summary>
        /// Caps the merged Recent list after history and folder entries are de-duplicated.
        /// </summary>
        private const int RecentReportLimit = 10;

        private readonly IAuditRepository _auditRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IBusyService _busyService;
        private readonly ProcessWorkflowViewModel _processWorkflowViewModel;
        /// <summary>
        /// Tab order matters: next/previous cycling and the neighbour chosen on removal both use
        /// indexes into this collection.
        /// </summary>
        private readonly BindableCollection<OpenReport> _openReports = new BindableCollection<OpenReport>();

        /// <summary>
        /// Changed only through SetActive, so it always refers to a tab in _openReports or is null
        /// when none is open.
        /// </summary>
        private OpenReport _activeReport;
        /// <summary>
        /// Invoked at the end of every SetActive call, including when the active report becomes
        /// null.
        /// </summary>
        public EventHandler ActiveReportChanged;

        public ReportWorkflowViewModel(IEventAggregator eventAggregator, IDataRepository dataRepository, IBusyService busyService, ProcessWorkflowViewModel processWorkflowViewModel, IAuditRepository auditRepository)
        {
            _eventAggregator = eventAggregator;
            _busyService = busyService;
            _processWorkflowViewModel = processWorkflowViewModel;
            _auditRepository = auditRepository;

            DataRepository = dataRepository;
            // When a caller sets a preset before Activate runs, Activate consumes it once as an
            // express export.
            PresetMetaData = null;

            // Reinitialised measurement data means charts in already generated reports no longer
            // match the plot.
            _processWorkflowViewModel.MeasurementDataGridViewModel.OnInitializeCompleteEvent += (s, e) => MarkReportsStale();
            _processWorkflowViewModel.PlotConfigurationViewModel.PropertyChanged += (s, e) =>
            {
                // Only SelectedGroup changes are handled, because the selected series determines
                // the report template that CanEditDetails compares against.
                if (e.PropertyName == nameof(PlotConfigurationViewModel.SelectedGroup))
                {
                    RefreshTemplateMatch();
                }
            };
        }

        public IDataRepository DataRepository { get; set; }

        public ReportMetadata PresetMetaData { get; set; }

        /// <summary>Switches the shell back to the graphing view; wired by UserControlView.</summary>
        public Action EnsureAnalyzeView { get; set; }
        /// <summary>Navigates to the Analyze screen (used before showing the Create Report dialog). Wired by UserControlView.</summary>
        public ICommand GoToAnalysisCommand { get; set; }

        /// <summary>Opens a native file picker for a report file; returns the chosen path, or null if cancelled. Wired by UserControlView.</summary>
        public Func<string> BrowseForReportFile { get; set; }

        /// <summary>Saves a report with a save-as dialog; returns true on success. Wired by UserControlView, which drives the busy overlay.</summary>
        public Func<OpenReport, bool> SaveReport { get; set; }

        public IObservableCollection<OpenReport> OpenReports => _openReports;

        public OpenReport ActiveReport => _activeReport;

        public bool HasReport => _activeReport != null;

        /// <summary>True when there's a plotted series to build a report from — gates the Create Report entry points.</summary>
        public bool CanCreateReport => _processWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData.Any();

        /// <summary>Raise when the plot changes so the Create Report buttons enable/disable and the detected type refreshes.</summary>
        public void RefreshCreateReportAvailability()
        {
            NotifyOfPropertyChange(nameof(CanCreateReport));
            NotifyOfPropertyChange(nameof(DetectedReportTypeName));
        }

        /// <summary>
        /// Replaced wholesale by each completed scan, never edited in place; it starts empty, so
        /// HasRecentReports is false until the first scan finishes.
        /// </summary>
        private IReadOnlyList<RecentReport> _recentReports = new List<RecentReport>();
        public IReadOnlyList<RecentReport> RecentReports
        {
            get => _recentReports;
            private set
            {
                _recentReports = value;
                NotifyOfPropertyChange(nameof(RecentReports));
                NotifyOfPropertyChange(nameof(HasRecentReports));
            }
        }

        public bool HasRecentReports => _recentReports.Count > 0;

        public string DetectedReportTypeName => DisplayNameFor(_processWorkflowViewModel.GetReportType());

        public ICommand CreateNewReportClicked => CommandCache.GetOrCreate(this, nameof(CreateNewReportClicked), _ => CreateNewReport());

        public ICommand OpenExistingReportClicked => CommandCache.GetOrCreate(this, nameof(OpenExistingReportClicked), _ => OpenExistingReport());

        /// <summary>
        /// A parameter that isn't a RecentReport is ignored.
        /// </summary>
        public ICommand OpenRecentReportClicked => CommandCache.GetOrCreate(this, nameof(OpenRecentReportClicked), parameter =>
        {
            if (parameter is RecentReport recent)
            {
                OpenReport(recent.FilePath);
            }
        });

        public ICommand ActivateReportClicked => CommandCache.GetOrCreate(this, nameof(ActivateReportClicked), parameter => ActivateReport(parameter as OpenReport));

        public ICommand CloseReportClicked => CommandCache.GetOrCreate(this, nameof(CloseReportClicked), parameter => CloseReport(parameter as OpenReport));

        /// <summary>Called when this view opens; generates the preset report if one is waiting, and refreshes
        /// the recent-reports list.</summary>
        public override void Activate()
        {
            RefreshRecentReports();
            RefreshCreateReportAvailability();

            // The preset is cleared before generation starts, so a later Activate can't generate
            // it a second time.
            if (PresetMetaData != null)
            {
                var preset = PresetMetaData;
                PresetMetaData = null;
                var selected = _processWorkflowViewModel.PlotConfigurationViewModel.SelectedGroup;
                // Only the selected series is included; with no selection the ids are null, and
                // GenerateReportAsync then also leaves the included names null.
                _ = GenerateReportAsync(preset, selected == null ? null : new[] { selected.SeriesId }, isExpressExport: true);
            }
        }

        // Collects details with the modal, captures chart images while the graph is on screen, then generates the report.
        public bool CreateNewReport()
        {
            // A true result means generation has started, not that it finished; false means there
            // is nothing plotted or the modal was cancelled or invalid.
            if (!CanCreateReport) return false;

            EnsureAnalyzeView?.Invoke();

            var graph = _processWorkflowViewModel.AnalysisGraph;
            // Axis labels prefer the axis view model's label and fall back to the graph's own
            // label when that view model is null.
            var modal = new ReportSetupModalViewModel(
                DetectedReportTypeName,
                graph.XAxisViewModel?.AxisLabel ?? graph.XAxisLabel,
                graph.YAxisViewModel?.AxisLabel ?? graph.YAxisLabel,
                BuildSeriesChoices());
            new WindowManager().ShowDialog(modal);
            if (!modal.IsValid) return false;

            _auditRepository.AddAuditEvent("NewReport", Environment.UserName, "User chose to create a new report");
            // Not awaited; GenerateReportAsync shows its own error dialog, so failures don't
            // surface here.
            _ = GenerateReportAsync(ToMetadata(modal), modal.IncludedSeriesIds);
            return true;
        }

        /// <summary>Each plottable series in the plot, named the way the exported report lists it.</summary>
        private List<ReportSeriesChoice> BuildSeriesChoices(
            IReadOnlyCollection<string> previouslyIncludedIds = null,
            IReadOnlyCollection<string> previouslyIncludedNames = null)
        {
            var plot = _processWorkflowViewModel.PlotConfigurationViewModel;
            var analysisType = ProcessWorkflowViewModel.AnalysisTypeFor(_processWorkflowViewModel.GetReportType());
            var selected = plot.SelectedGroup;

            // Only groups whose AnalysisType matches the current report type are offered. When
            // previous ids are given, a group is pre-checked if its id or its name was included
            // before. For example, with ids {"a"} and names {"Run 2"}, a group with id "b" named
            // "Run 2" starts checked. Otherwise a group starts checked when the plot draws it.
            return plot.MeasurementSummaryGroupData
                .Where(g => g.AnalysisType == analysisType)
                .Select(g => new ReportSeriesChoice(
                    g.SeriesId,
                    g.GroupName,
                    new System.Windows.Media.SolidColorBrush(g.Color),
                    previouslyIncludedIds != null
                        ? previouslyIncludedIds.Contains(g.SeriesId) || previouslyIncludedNames?.Contains(g.GroupName) == true
                        : plot.IsDrawn(g),
                    ReferenceEquals(g, selected) ? "The selected series determines the report template." : null,
                    g.MarkerModel))
                .ToList();
        }

        public void EditReportDetails()
        {
            var report = _activeReport;
            // Opened report files are edited by rewriting the file's details, without regenerating
            // charts.
            if (report != null && report.IsFileBacked)
            {
                EditSavedReportDetails(report);
                return;
            }

            // Refreshed first so CanEditDetails reflects the template of the currently selected
            // group.
            RefreshTemplateMatch();
            if (report == null || !report.CanEditDetails) return;

            var modal = CreateEditSetup(
                DetectedReportTypeName,
                report.Metadata,
                BuildSeriesChoices(report.IncludedSeriesIds, report.IncludedSeriesNames),
                false);
            new WindowManager().ShowDialog(modal);
            if (!modal.IsValid) return;

            // Passing the tab as target makes the regenerated report replace this tab instead of
            // opening a new one.
            _ = GenerateReportAsync(ToMetadata(modal), modal.IncludedSeriesIds, target: report);
        }

        /// <summary>The setup form for editing a report's saved title, results description, reporter, image URL and axis labels.</summary>
        private static ReportSetupModalViewModel CreateEditSetup(
            string detectedReportTypeName,
            ReportMetadata metadata,
            IReadOnlyList<ReportSeriesChoice> series,
            bool isFileBacked)
        {
            // Reporter, image URL and auto-scale carry over from the existing metadata, so the
            // modal opens pre-filled.
            var preferences = new ReportPreferences(metadata.Reporter, metadata.ImageUrl, metadata.AutoScaleGraph);
            return new ReportSetupModalViewModel(
                detectedReportTypeName,
                metadata.XAxis,
                metadata.YAxis,
                preferences,
                series,
                isEditMode: true,
                isFileBacked)
            {
                Title = metadata.Title
            };
        }

        private void EditSavedReportDetails(OpenReport report)
        {
            // A report file whose details couldn't be read has null Metadata, so CanEditDetails is
            // false and nothing opens.
            if (!report.CanEditDetails) return;

            // No series choices are passed: editing a saved file changes only its text details,
            // not which series it contains.
            var modal = CreateEditSetup(report.ReportTypeDisplayName, report.Metadata, null, true);
            new WindowManager().ShowDialog(modal);
            if (!modal.IsValid) return;

            var updated = ToMetadata(modal);
            try
            {
                // The tab's metadata is updated only after the file write succeeds; if it throws,
                // the error is shown and the tab keeps its old details.
                new FileReadWriteService().UpdateReportFileDetails(report.DatabaseFilePath, updated);
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage($"Unable to update the report file: {ex.Message}");
                return;
            }

            report.DetailsUpdated(updated);
            // SetActive raises ActiveReportChanged even if this tab was already active, so
            // listeners pick up the new details.
            SetActive(report);
        }

        public void OpenExistingReport()
        {
            var path = BrowseForReportFile?.Invoke();
            if (string.IsNullOrEmpty(path)) return;
            OpenReport(path);
        }

        /// <summary>Opens an existing report file in its own tab (or focuses the tab if it's already open).</summary>
        public void OpenReport(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;

            // Matches checks both the opened path and any saved path, as full paths compared
            // case-insensitively, so reopening the same file focuses its tab.
            var existing = _openReports.FirstOrDefault(r => r.Matches(filePath));
            if (existing != null)
            {
                ActivateReport(existing);
                return;
            }

            if (!File.Exists(filePath))
            {
                new DialogService().ShowErrorMessage($"That report file no longer exists: {filePath}");
                // Refreshing here drops the vanished file from the Recent list when the store no
                // longer reports it.
                RefreshRecentReports();
                return;
            }

            _auditRepository.AddAuditEvent("ViewReport", Environment.UserName, "User opened an existing report");

            // Returns null when the details can't be read; the tab then opens as Basic with an
            // empty display name, so HasReportType is false.
            var details = ReadSavedReportDetails(filePath);
            RecentReportsStore.Add(filePath);
            // Fully qualified because this method's own name, OpenReport, hides the type name
            // inside the class.
            AddAndActivate(MelreTec.ViewModel.OpenReport.FromFile(
                filePath,
                details?.Metadata,
                details?.ReportType ?? ReportType.Basic,
                details == null ? null : DisplayNameFor(details.ReportType)));
        }

        private static SavedReportDetails ReadSavedReportDetails(string filePath)
        {
            try
            {
                return new FileReadWriteService().ReadReportFileDetails(filePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not read the report details from {filePath}: {ex.Message}");
                return null;
            }
        }

        public void ActivateReport(OpenReport report)
        {
            // Ignores null, the already active tab, and any report not held in this collection.
            if (report == null || ReferenceEquals(report, _activeReport) || !_openReports.Contains(report)) return;
            SetActive(report);
        }

        /// <summary>Closes one report tab. Returns false if the user cancels the prompt.</summary>
        public bool CloseReport(OpenReport report)
        {
            if (report == null || !_openReports.Contains(report)) return false;
            // Saved reports pass straight through; unsaved ones prompt, and Cancel or a failed
            // save keeps the tab.
            if (!ConfirmDiscardOrSave(report)) return false;
            RemoveReport(report);
            return true;
        }

        public void CloseActiveReport() => CloseReport(_activeReport);

        public void ActivateNextReport() => ActivateAdjacentReport(1);

        public void ActivatePreviousReport() => ActivateAdjacentReport(-1);

        private void ActivateAdjacentReport(int offset)
        {
            var count = _openReports.Count;
            var current = _openReports.IndexOf(_activeReport);
            if (count < 2 || current < 0) return;
            // C# % keeps the dividend's sign, so adding count wraps negatives. For example, with
            // count 3, current 0 and offset -1, the result is ((-1 % 3) + 3) % 3 = 2, the last
            // tab.
            var index = ((current + offset) % count + count) % count;
            ActivateReport(_openReports[index]);
        }

        /// <summary>Prompts for every unsaved report tab. Returns false if the user cancels a prompt.</summary>
        public bool CloseAllReports()
        {
            // Snapshot taken before prompting, because saving changes IsUnsaved while iterating.
            // Tabs aren't removed here.
            var unsaved = _openReports.Where(r => r.IsUnsaved).ToList();
            // All stops at the first prompt that returns false, so later reports are never asked
            // about after a cancel.
            return unsaved.All(ConfirmDiscardOrSave);
        }

        private bool ConfirmDiscardOrSave(OpenReport report)
        {
            if (!report.IsUnsaved) return true;

            var choice = new DialogService().ConfirmSaveChanges(
                $"Save changes to “{report.Title}”?",
                "This report hasn’t been saved as a report file. If you close it without saving, your changes will be lost.",
                pSaveLabel: "Save",
                pDiscardLabel: "Don't save",
                pCancelLabel: "Cancel");

            if (choice == SaveChangesChoice.Cancel) return false;
            // A missing SaveReport delegate or an unsuccessful save counts as cancel; Don't save
            // falls through to true.
            if (choice == SaveChangesChoice.Save) return SaveReport?.Invoke(report) == true;
            return true;
        }

        private async Task GenerateReportAsync(ReportMetadata metadata, IReadOnlyCollection<string> includedSeriesIds, bool isExpressExport = false, OpenReport target = null)
        {
            try
            {
                // Charts are captured while the graph is on screen.
                EnsureAnalyzeView?.Invoke();

                // Names are resolved from ids before capture, and ids not found in the current
                // groups are dropped; null ids give null names.
                var includedSeriesNames = includedSeriesIds
                    ?.Select(id => SeriesFamily.FindById(
                        _processWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData,
                        id)?.GroupName)
                    .Where(name => name != null)
                    .ToList();

                string reportFilePath = null;

                // reportFilePath is set inside the busy operation. RunAsync returning false is
                // treated as another operation already running.
                var captured = await _busyService.RunAsync(
                    "Capturing charts…",
                    async ct => reportFilePath = await _processWorkflowViewModel.PrepareReportDataAsync(metadata, includedSeriesIds, ct),
                    allowCancel: true);

                if (!captured)
                {
                    new DialogService().ShowErrorMessage("Another operation is still in progress. Please wait for it to finish and try again.");
                    return;
                }

                // An empty path ends without a tab or a message.
                if (string.IsNullOrEmpty(reportFilePath)) return;

                // Read after capture, so the tab records the report type as it is when the capture
                // completes.
                var reportType = _processWorkflowViewModel.GetReportType();
                var displayName = DisplayNameFor(reportType);

                // A report regenerated from an open tab updates that tab in place;
                // anything else becomes a tab of its own.
                if (target != null && _openReports.Contains(target))
                {
                    target.Regenerated(reportFilePath, metadata, includedSeriesIds, includedSeriesNames, reportType, displayName);
                    SetActive(target);
                    return;
                }

                AddAndActivate(MelreTec.ViewModel.OpenReport.Generated(reportFilePath, metadata, includedSeriesIds, includedSeriesNames, reportType, displayName, isExpressExport));
            }
            catch (Exception ex)
            {
                // Also catches exceptions from the capture itself, since it is awaited inside this
                // try.
                new DialogService().ShowErrorMessage($"Unable to build the report: {ex.Message}");
            }
        }

        /// <summary>The report view calls this if the HTML won't render, so the user isn't stranded on a blank page.</summary>
        public void ReportRenderFailed(OpenReport report)
        {
            // If the user cancels the save prompt, the unrenderable tab stays open.
            if (report != null && _openReports.Contains(report) && ConfirmDiscardOrSave(report))
            {
                RemoveReport(report);
            }
        }

        private void AddAndActivate(OpenReport report)
        {
            _openReports.Add(report);
            SetActive(report);
        }

        private void RemoveReport(OpenReport report)
        {
            // The index is taken before removal, so the next tab slides into that slot. For
            // example, with tabs [A, B, C], removing active C (index 2) leaves count 2, and
            // Math.Min(2, 1) selects B.
            var index = _openReports.IndexOf(report);
            var removedActiveReport = ReferenceEquals(report, _activeReport);

            _openReports.Remove(report);

            if (removedActiveReport)
            {
                OpenReport next = _openReports.Count == 0
                    ? null
                    : _openReports[Math.Min(index, _openReports.Count - 1)];
                SetActive(next);
            }
        }

        private void SetActive(OpenReport report)
        {
            // Clearing IsActive on all other tabs keeps at most one flagged as active.
            foreach (var each in _openReports)
            {
                each.IsActive = ReferenceEquals(each, report);
            }

            _activeReport = report;
            NotifyOfPropertyChange(nameof(ActiveReport));
            NotifyOfPropertyChange(nameof(HasReport));

            // With no tab open the Recent list is refreshed, so it is current whenever nothing is
            // showing.
            if (report == null) RefreshRecentReports();

            ActiveReportChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The plot's measurement data was reinitialized, so any report generated before now no longer matches.</summary>
        private void MarkReportsStale()
        {
            foreach (var report in _openReports)
            {
                report.MarkAnalysisStale();
            }
        }

        private void RefreshTemplateMatch()
        {
            var plotReportType = _processWorkflowViewModel.GetReportType();
            foreach (var report in _openReports)
            {
                report.UpdateTemplateMatch(plotReportType);
            }
        }

        /// <summary>Ticket of the latest scan of the Recent list. Files are read on a background thread, and only
        /// the newest scan's results are kept, so a stale scan can't replace a fresher one.</summary>
        private int _recentReportsScan;

        public void RefreshRecentReports() => RefreshRecentReportsAsync();

        private async Task RefreshRecentReportsAsync()
        {
            // Incremented on the UI thread before the background read; the comparison after await
            // discards results from older scans.
            var scan = ++_recentReportsScan;
            // File system reads run on the thread pool to keep the UI responsive.
            var reports = await Task.Run(ScanRecentReports);
            if (scan == _recentReportsScan) RecentReports = reports;
        }

        private static List<RecentReport> ScanRecentReports()
        {
            var reports = new List<RecentReport>();
            try
            {
                // History entries come first and folder files follow, newest first. GroupBy keeps
                // the first occurrence of each path, so a history entry wins over the same file
                // found in the folder.
                var fromHistory = RecentReportsStore.GetExisting().Select(path => new FileInfo(path)).ToList();

                var fromFolder = new List<FileInfo>();
                var folder = DefaultReportsFolder();
                if (Directory.Exists(folder))
                {
                    fromFolder.AddRange(new DirectoryInfo(folder).GetFiles(ReportStaging.ReportFileSearchPattern).OrderByDescending(f => f.LastWriteTime));
                }

                // Duplicates are compared case-insensitively by full path, then at most
                // RecentReportLimit entries are kept.
                reports = fromHistory.Concat(fromFolder)
                    .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .Take(RecentReportLimit)
                    .Select(f => new RecentReport(f.FullName, f.Name, f.LastWriteTime))
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any failure yields an empty list rather than a partial one, because reports is
                // only assigned after the whole query succeeds.
                Console.WriteLine($"Could not list recent reports: {ex.Message}");
            }
            return reports;
        }

        /// <summary>The default folder where reports are saved.</summary>
        private static string DefaultReportsFolder() => ReportPaths.GetDefaultReportsFolder();

        /// <summary>Carries the setup modal's typed details into report metadata.</summary>
        private static ReportMetadata ToMetadata(ReportSetupModalViewModel setup)
        {
            // The title is trimmed, so a whitespace-only title becomes empty, and Regenerated then
            // uses the report type name as the tab title.
            return new ReportMetadata
            {
                Title = setup.Title?.Trim(),
                Reporter = setup.Reporter,
                ImageUrl = setup.ImageUrl,
                AutoScaleGraph = setup.AutoScaleGraph,
                XAxis = setup.XAxisTitle,
                YAxis = setup.YAxisTitle
            };
        }

        /// <summary>The display name of a report type; any other type shows as a standard report.</summary>
        private static string DisplayNameFor(ReportType reportType)
        {
            // Basic and any unlisted type both fall to the default name.
            switch (reportType)
            {
                case ReportType.Intrinsic:
                    return "Intrinsic Viscosity";
                case ReportType.Injectability:
                    return "Injectability";
                default:
                    return "Standard Analysis";
            }
        }
    }

    /// <summary>One entry in the Recent list.</summary>
    public sealed class RecentReport
    {
        /// <summary>
        /// An immutable snapshot of a file's path, name and last write time, taken at scan time.
        /// </summary>
        public RecentReport(string filePath, string name, DateTime modified)
        {
            FilePath = filePath;
            Name = name;
            Modified = modified;
        }

        public string FilePath { get; }
        public string Name { get; }
        public DateTime Modified { get; }
        /// <summary>
        /// "g" is the current culture's short date with short time.
        /// </summary>
        public string ModifiedDisplay => Modified.ToString("g");
    }
}
