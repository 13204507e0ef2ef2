using System;
using System.Collections.Generic;
using System.IO;
using Caliburn.Micro;
using GaldeBex;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// One report the user has open: an in-memory report they generated and haven't saved yet, or an
    /// existing report file they opened. Carries everything needed to save, edit or share it.
    /// </summary>
    public sealed class OpenReport : PropertyChangedBase
    {
        private string _savedFilePath;
        private DateTime? _savedAt;
        private bool _isActive;
        private bool _isFileBacked;
        /// <summary>
        /// Both start true, so a new report is editable until the plot changes or its report type
        /// stops matching.
        /// </summary>
        private bool _isAnalysisCurrent = true;
        private bool _templateMatchesPlot = true;

        /// <summary>The display name of the report type (e.g. "Intrinsic Viscosity"), shown as a
        /// label when the report has a title of its own.</summary>
        public string ReportTypeDisplayName { get; private set; } = string.Empty;

        /// <summary>
        /// Instances come only from Generated and FromFile.
        /// </summary>
        private OpenReport()
        {
        }

        /// <summary>A freshly generated report not yet saved as a .rsrpt file.</summary>
        public static OpenReport Generated(string databaseFilePath, ReportMetadata metadata,
            IReadOnlyCollection<string> includedSeriesIds, IReadOnlyCollection<string> includedSeriesNames,
            ReportType reportType, string reportTypeDisplayName, bool isExpressExport)
        {
            var report = new OpenReport();
            // Regenerated always clears IsExpressExportPending, so the express flag has to be set
            // after it, not before.
            report.Regenerated(databaseFilePath, metadata, includedSeriesIds, includedSeriesNames, reportType, reportTypeDisplayName);
            report.IsExpressExportPending = isExpressExport;
            return report;
        }

        /// <summary>An existing report file the user opened.</summary>
        public static OpenReport FromFile(string filePath, ReportMetadata metadata = null,
            ReportType reportType = ReportType.Basic, string reportTypeDisplayName = null)
        {
            // Metadata is null when the file's details couldn't be read; such a tab can't be
            // edited and shows the "Opened from" status. GeneratedAt stays at its default.
            return new OpenReport
            {
                DatabaseFilePath = filePath,
                _savedFilePath = filePath,
                _isFileBacked = true,
                Metadata = metadata,
                ReportType = reportType,
                ReportTypeDisplayName = reportTypeDisplayName ?? string.Empty,
                Title = Path.GetFileNameWithoutExtension(filePath)
            };
        }

        /// <summary>The report file this tab shows.</summary>
        public string DatabaseFilePath { get; private set; }

        /// <summary>Where the report has been saved as a standalone .rsrpt file; null until then (or for opened files, whose path is DatabaseFilePath).</summary>
        public string SavedFilePath => _savedFilePath;

        public ReportMetadata Metadata { get; private set; }

        public IReadOnlyCollection<string> IncludedSeriesIds { get; private set; }

        /// <summary>Group names that were included when this report was generated; used to pre-select series when its details are edited.</summary>
        public IReadOnlyCollection<string> IncludedSeriesNames { get; private set; }

        public ReportType ReportType { get; private set; }

        /// <summary>True when this report has a known type (generated or loaded from a file).</summary>
        public bool HasReportType => !string.IsNullOrEmpty(ReportTypeDisplayName);

        /// <summary>True while the express export of this report is still pending.</summary>
        public bool IsExpressExportPending { get; set; }

        /// <summary>Staging folder used while this report is open.</summary>
        public string StagingFolder { get; set; }

        public DateTime GeneratedAt { get; private set; }

        /// <summary>Shown in the tab and as the default report title.</summary>
        public string Title { get; private set; }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                NotifyOfPropertyChange(nameof(IsActive));
            }
        }

        /// <summary>True when the report exists only in memory (not yet saved as a report file).</summary>
        public bool IsUnsaved => !_isFileBacked && Metadata != null && _savedFilePath == null;

        /// <summary>True when the report was opened from an existing .rsrpt file rather than generated in this session.</summary>
        public bool IsFileBacked => _isFileBacked;

        /// <summary>True when title/reporter/notes/axes are editable: a generated report while its analysis is still current, or any opened report.</summary>
        public bool CanEditDetails => _isFileBacked
            ? Metadata != null
            : Metadata != null && _isAnalysisCurrent && _templateMatchesPlot;

        /// <summary>True when the plot changed after this report was generated; its charts no longer match.</summary>
        public bool IsAnalysisStale => !_isFileBacked && Metadata != null && !_isAnalysisCurrent;

        public string StatusLine
        {
            get
            {
                // A save record takes priority over both the "Opened from" and "Generated" texts.
                // Times use the current culture's short formats, and the date is left out when the
                // save happened today.
                if (_savedAt.HasValue)
                {
                    var folder = FolderName(_savedFilePath);
                    var d = _savedAt.Value;
                    var when = d.Date == DateTime.Now.Date
                        ? d.ToString("t")
                        : $"{d:d} {d:t}";
                    return $"Saved {when}" + (string.IsNullOrEmpty(folder) ? string.Empty : $" · {folder}");
                }

                // This also covers tabs with no metadata, which happens only for opened files
                // whose details were unreadable.
                if (_isFileBacked || Metadata == null)
                {
                    var folder = FolderName(DatabaseFilePath);
                    return "Opened from " + (string.IsNullOrEmpty(folder) ? Path.GetFileName(DatabaseFilePath) : folder);
                }

                if (GeneratedAt.Date == DateTime.Now.Date)
                {
                    return $"Generated today {GeneratedAt:t} · not saved yet";
                }

                return $"Generated {GeneratedAt:d} {GeneratedAt:t} · not saved yet";
            }
        }

        /// <summary>Replaces this tab's contents with a newly generated report.</summary>
        public void Regenerated(string databaseFilePath, ReportMetadata metadata,
            IReadOnlyCollection<string> includedSeriesIds, IReadOnlyCollection<string> includedSeriesNames,
            ReportType reportType, string reportTypeDisplayName)
        {
            DatabaseFilePath = databaseFilePath;
            Metadata = metadata;
            IncludedSeriesIds = includedSeriesIds;
            IncludedSeriesNames = includedSeriesNames;
            ReportType = reportType;
            GeneratedAt = DateTime.Now;
            // The previous staging folder and save record are forgotten, so a regenerated tab is
            // unsaved again.
            StagingFolder = null;
            _savedFilePath = null;
            _savedAt = null;
            _isAnalysisCurrent = true;
            _templateMatchesPlot = true;
            IsExpressExportPending = false;

            // The metadata must not be null here. Without a title, the type name becomes the tab
            // title and the label is cleared so it isn't shown twice; HasReportType is then false.
            // For example, a blank title with "Injectability" gives Title "Injectability" and an
            // empty label.
            var noTitle = string.IsNullOrWhiteSpace(metadata.Title);
            Title = noTitle ? reportTypeDisplayName : metadata.Title;
            ReportTypeDisplayName = noTitle ? string.Empty : reportTypeDisplayName;
            NotifyAll();
        }

        /// <summary>The title/reporter/notes/axes were edited without regenerating the charts.</summary>
        public void DetailsUpdated(ReportMetadata metadata)
        {
            Metadata = metadata;
            // The save state is kept, but the staging folder is dropped because the details
            // changed.
            StagingFolder = null;
            NotifyAll();
        }

        public void MarkSaved(string savedFilePath)
        {
            _savedFilePath = savedFilePath;
            _savedAt = DateTime.Now;
            // Only an opened file moves to the new path. A generated report keeps DatabaseFilePath
            // pointing at its generated file.
            if (_isFileBacked) DatabaseFilePath = savedFilePath;
            NotifyAll();
        }

        /// <summary>The plot changed after this report was generated, so its charts no longer match.</summary>
        public void MarkAnalysisStale()
        {
            // This is one-way; only Regenerated makes the analysis current again.
            _isAnalysisCurrent = false;
            NotifyOfPropertyChange(nameof(CanEditDetails));
            NotifyOfPropertyChange(nameof(IsAnalysisStale));
        }

        /// <summary>Records whether the plot's current report type still matches this report's type.</summary>
        public void UpdateTemplateMatch(ReportType plotReportType)
        {
            bool isTemplateMatching = plotReportType == ReportType;
            // Nothing is raised when the match state is unchanged.
            if (isTemplateMatching == _templateMatchesPlot)
            {
                return;
            }

            _templateMatchesPlot = isTemplateMatching;
            NotifyOfPropertyChange(nameof(CanEditDetails));
        }

        /// <summary>True when this tab already holds the report at the given file path.</summary>
        public bool Matches(string filePath) =>
            SamePath(DatabaseFilePath, filePath) || SamePath(_savedFilePath, filePath);

        private static bool SamePath(string a, string b)
        {
            // An empty path never matches, so an unsaved report's null saved path can't match
            // anything.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Comparing full paths means a relative and an absolute spelling of the same file
            // match, and case is ignored.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the containing folder's name: "C:\Reports\a.rsrpt" gives "Reports". A file in a
        /// drive root gives "" and a null path gives "".
        /// </summary>
        private static string FolderName(string filePath) => Path.GetFileName(Path.GetDirectoryName(filePath) ?? string.Empty);

        /// <summary>
        /// This covers derived properties like IsUnsaved and StatusLine. IsActive raises its own
        /// change.
        /// </summary>
        private void NotifyAll()
        {
            NotifyOfPropertyChange(nameof(DatabaseFilePath));
            NotifyOfPropertyChange(nameof(SavedFilePath));
            NotifyOfPropertyChange(nameof(Title));
            NotifyOfPropertyChange(nameof(ReportTypeDisplayName));
            NotifyOfPropertyChange(nameof(HasReportType));
            NotifyOfPropertyChange(nameof(IsUnsaved));
            NotifyOfPropertyChange(nameof(CanEditDetails));
            NotifyOfPropertyChange(nameof(IsAnalysisStale));
            NotifyOfPropertyChange(nameof(StatusLine));
        }
    }
}
