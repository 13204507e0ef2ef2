/*
 * Lists the database files found in a fixed local folder as checkable entries, and lets the user
 * load, import, remove or enter custom data from a modal window. The folder is rescanned after
 * each remove or import, which replaces the whole entry list and drops earlier checks. Checked
 * state, an optional filtered subset and the busy flag feed derived properties, and
 * UpdateProperties or SetBusy announces every change to them so bound controls refresh. Loading
 * and importing run their file work on a background task through the busy service, then publish an
 * event or rescan, and write audit records.
 */
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// One row in the database list: a display name and a full file path fixed at construction,
    /// plus a check state that the owning view model watches.
    /// </summary>
    public class DatabaseEntry : PropertyChangedBase
    {
        private bool _isChecked;

        public DatabaseEntry(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Returning on an unchanged value skips the notification, so the owner does not
                // recompute its derived properties when nothing changed.
                if (_isChecked == value)
                    return;

                _isChecked = value;
                NotifyOfPropertyChange(nameof(IsChecked));
            }
        }
    }
    /// <summary>
    /// Holds the modal's state and actions; all selection state lives in the DatabaseEntry objects
    /// of AvailableDatabases rather than in a separate list.
    /// </summary>
    public class ImportDatabaseModalViewModel : ViewAware
    {
        private const string DEFAULT_PATH = @"C:\ProgramData\MelreTec Clariti\db\";

        private readonly IEventAggregator _eventAggregator;
        private readonly IAuditRepository _auditRepository;
        private readonly IBusyService _busyService;
        /// <summary>
        /// Set only through SetBusy; LoadDatabase and ImportDatabase return at once while it is
        /// true, and it disables every action guard.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Protected entries are matched by exact, case-sensitive equality with DatabaseEntry.Name,
        /// which is the file name without its extension.
        /// </summary>
        private readonly HashSet<string> _defaultDatabases = new HashSet<string>
            {
                "Sample Ross Minton Data (SDS)",
                "Sample Shear Rate Sweep (B05 mAb)",
                "Sample Shear Rate Sweep (E02 mAb)",
                "Sample Intrinsic Viscosity (NaC)",
                "Sample Temperature Sweep Data (B05 PEO)"
            };

        private bool IsDefaultDatabase(string databaseName)
        {
            return _defaultDatabases.Contains(databaseName);
        }

        /// <summary>
        /// Never null: with no list loaded it yields an empty sequence. It is re-evaluated on each
        /// read, so callers that need a stable set take a ToList snapshot.
        /// </summary>
        public IEnumerable<DatabaseEntry> CheckedDatabases => AvailableDatabases?.Where(entry => entry.IsChecked) ?? Enumerable.Empty<DatabaseEntry>();
        public bool AnyItemSelected => CheckedDatabases.Any();
        /// <summary>
        /// Removes the trailing separator of the fixed folder path for display.
        /// </summary>
        public string DatabaseFolder => DEFAULT_PATH.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>
        /// Null means no filter is set; it is cleared whenever AvailableDatabases is replaced,
        /// because the old subset would point at discarded entries.
        /// </summary>
        private IReadOnlyList<DatabaseEntry> _visibleDatabases;
        /// <summary>
        /// Falls back to the full list and then to an empty array, so the filter-aware members
        /// below never see null.
        /// </summary>
        private IReadOnlyList<DatabaseEntry> VisibleDatabases => _visibleDatabases ?? (IReadOnlyList<DatabaseEntry>)AvailableDatabases ?? Array.Empty<DatabaseEntry>();

        /// <summary>
        /// Copies the given sequence so later changes to the caller's collection do not alter the
        /// subset; passing null removes the filter.
        /// </summary>
        public void SetVisibleDatabases(IEnumerable<DatabaseEntry> visible)
        {
            _visibleDatabases = visible?.ToList();
            UpdateProperties();
        }

        /// <summary>
        /// Only the visible subset is changed, so checks on entries hidden by the filter stay as
        /// they were; each IsChecked change also fires OnEntryChanged.
        /// </summary>
        public void SetAllVisibleChecked(bool isChecked)
        {
            foreach (var database in VisibleDatabases)
                database.IsChecked = isChecked;

            UpdateProperties();
        }

        /// <summary>
        /// Tri-state value for a select-all box over the visible entries: with 3 visible and 1
        /// checked it is null; with none visible the count is 0, so it is false.
        /// </summary>
        public bool? SelectAllState
        {
            get
            {
                var visible = VisibleDatabases;
                var checkedCount = visible.Count(entry => entry.IsChecked);
                if (checkedCount == 0)
                    return false;
                if (checkedCount == visible.Count)
                    return true;
                return null;
            }
        }

        /// <summary>
        /// Example: 5 databases with a filter showing 2 gives "2 of 5 databases"; with no filter
        /// and one file it gives "1 database".
        /// </summary>
        public string DatabaseCountText
        {
            get
            {
                var total = AvailableDatabases?.Count ?? 0;
                var totalText = total == 1 ? "1 database" : $"{total} databases";
                var visibleCount = VisibleDatabases.Count;
                return visibleCount == total ? totalText : $"{visibleCount} of {totalText}";
            }
        }

        /// <summary>
        /// Counts checks across all entries, then subtracts the checked visible ones: 4 checked
        /// with 3 of them visible gives "4 selected, 1 hidden by filter".
        /// </summary>
        public string SelectionText
        {
            get
            {
                var checkedCount = CheckedDatabases.Count();
                if (checkedCount == 0)
                    return "None selected";

                var hiddenSelections = checkedCount - VisibleDatabases.Count(entry => entry.IsChecked);
                return hiddenSelections == 0
                    ? $"{checkedCount} selected"
                    : $"{checkedCount} selected, {hiddenSelections} hidden by filter";
            }
        }

        /// <summary>
        /// Load and remove need a selection and an idle view model; import and custom entry need
        /// only the idle state, so UpdateProperties does not refresh those two.
        /// </summary>
        public bool CanLoadDatabase => AnyItemSelected && !_isBusy;
        public bool CanImportDatabase => !_isBusy;
        public bool CanRemoveDatabase => AnyItemSelected && !_isBusy;
        public bool CanEnterCustomData => !_isBusy;

        public List<DatabaseEntry> AvailableDatabases
        {
            get => _availableDatabases;
            set
            {
                // Detaching handlers from the outgoing entries stops them from refreshing this
                // view model after they are replaced.
                if (_availableDatabases != null)
                {
                    foreach (var entry in _availableDatabases)
                        entry.PropertyChanged -= OnEntryChanged;
                }

                _availableDatabases = value;

                if (_availableDatabases != null)
                {
                    foreach (var entry in _availableDatabases)
                        entry.PropertyChanged += OnEntryChanged;
                }

                _visibleDatabases = null;

                NotifyOfPropertyChange(nameof(AvailableDatabases));
                UpdateProperties();
            }
        }

        private List<DatabaseEntry> _availableDatabases;


        /// <summary>
        /// Only check-state changes affect the derived properties, so other notifications are
        /// ignored.
        /// </summary>
        private void OnEntryChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DatabaseEntry.IsChecked))
                UpdateProperties();
        }

        /// <summary>
        /// Each command ignores its parameter and calls the matching private method.
        /// </summary>
        public ICommand ImportDatabaseClicked => CommandCache.GetOrCreate(this, nameof(ImportDatabaseClicked), _ => ImportDatabase());
        public ICommand RemoveDatabaseClicked => CommandCache.GetOrCreate(this, nameof(RemoveDatabaseClicked), _ => RemoveDatabase());
        public ICommand LoadDatabaseClicked => CommandCache.GetOrCreate(this, nameof(LoadDatabaseClicked), _ => LoadDatabase());
        public ICommand EnterCustomDataClicked => CommandCache.GetOrCreate(this, nameof(EnterCustomDataClicked), _ => EnterCustomData());

        /// <summary>
        /// Services other than the event aggregator come from the service locator, and the first
        /// folder scan runs before the view binds.
        /// </summary>
        public ImportDatabaseModalViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
            _busyService = ServiceLocator.Current.GetInstance<IBusyService>();
            InitializeAvailableDatabases();
        }

        /// <summary>
        /// Raises notifications for every property derived from check state or the filter; call it
        /// after any change to either.
        /// </summary>
        public void UpdateProperties()
        {
            NotifyOfPropertyChange(nameof(AnyItemSelected));
            NotifyOfPropertyChange(nameof(SelectAllState));
            NotifyOfPropertyChange(nameof(DatabaseCountText));
            NotifyOfPropertyChange(nameof(SelectionText));
            NotifyOfPropertyChange(nameof(CanLoadDatabase));
            NotifyOfPropertyChange(nameof(CanRemoveDatabase));
        }

        /// <summary>
        /// Refreshes all four action guards, since each of them reads the busy flag.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            _isBusy = isBusy;
            NotifyOfPropertyChange(nameof(CanLoadDatabase));
            NotifyOfPropertyChange(nameof(CanImportDatabase));
            NotifyOfPropertyChange(nameof(CanRemoveDatabase));
            NotifyOfPropertyChange(nameof(CanEnterCustomData));
        }

        /// <summary>
        /// If any selected name is protected, nothing is deleted at all, and only the protected
        /// names are listed in the audit record.
        /// </summary>
        private void RemoveDatabase()
        {
            // The snapshot is taken before the dialogs, so the deletion set cannot change while
            // they are open.
            var selectedItems = CheckedDatabases.ToList();
            if (selectedItems.Any(item => IsDefaultDatabase(item.Name)))
            {
                new DialogService().ShowWarning("Protected databases", "One or more selected databases are default system databases that cannot be removed.");
                _auditRepository.AddAuditEvent(
                    "AttemptedRemoveProtectedDatabase",
                    Environment.UserName,
                    "User attempted to remove one or more protected system databases.",
                    "Protected databases: " + string.Join(", ", selectedItems.Where(item => IsDefaultDatabase(item.Name)).Select(item => item.Name))
                );
                return;
            }

            // A cancelled confirmation is audited and leaves the files untouched.
            if (!new DialogService().Confirm(
                "Delete database?",
                "Are you sure you want to delete this database?",
                "Delete",
                true,
                "Cancel"))
            {
                _auditRepository.AddAuditEvent(
                    "CancelledDatabaseRemoval",
                    Environment.UserName,
                    "User cancelled database removal operation.",
                    null
                );
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Files are deleted in selection order; an I/O or access error stops the loop, so
                // earlier files stay deleted and later ones are not attempted.
                foreach (var item in selectedItems)
                {
                    File.Delete(item.Path);
                    _auditRepository.AddAuditEvent(
                        "RemovedDatabase",
                        Environment.UserName,
                        $"User removed database '{item.Name}'.",
                        $"Database path: {item.Path}"
                    );
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                new DialogService().ShowError("Delete database error", "Cannot delete this database. Make sure file is not in use and try again.");
                return;
            }
            finally
            {
                // Rescanning in finally makes the list match the folder even after a partial
                // failure; the removal event is published only when every deletion succeeded.
                InitializeAvailableDatabases();
                Mouse.OverrideCursor = null;
            }
            _eventAggregator.PublishOnUIThread(new RemoveDatabaseEvent());
        }

        /// <summary>
        /// Runs as async void, so the outer catch is what keeps load exceptions from escaping; the
        /// selection is copied before awaiting so it cannot change mid-load.
        /// </summary>
        private async void LoadDatabase()
        {
            if (_isBusy) return;
            var items = CheckedDatabases.ToList();
            var filePaths = items.Select(item => item.Path).ToArray();
            var fileNames = string.Join(", ", items.Select(item => item.Name));

            SetBusy(true);
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // These locals are assigned inside the background lambda and read after the await.
                List<MeasurementProcessedData> processedData = null;
                List<List<JobRunInfoData>> jobRunInfoDataPerFile = null;
                bool isMicroViscPro = false;

                var completed = await _busyService.RunAsync($"Loading {fileNames}…", () => Task.Run(() =>
                {
                    var dataRepository = ServiceLocator.Current.GetInstance<IDataRepository>();
                    // Indexes are ensured for each file before any query against it.
                    foreach (var path in filePaths)
                        dataRepository.EnsureIndexes(path);

                    processedData = dataRepository.GetMeasurementProcessedDataMultipleFiles(filePaths.ToList());
                    // One job-run list per file, in the same order as filePaths, so consumers can
                    // pair them by index.
                    jobRunInfoDataPerFile = new List<List<JobRunInfoData>>(filePaths.Length);
                    foreach (var path in filePaths)
                        jobRunInfoDataPerFile.Add(dataRepository.GetJobRunInfoData(path));

                    // Check whether any of the files is a MicroViscPro database
                    isMicroViscPro = IsMicroViscProDatabase(dataRepository, filePaths);
                }));

                // When the busy service reports the run did not complete, nothing is published and
                // the window stays open; finally still clears the cursor and busy state.
                if (!completed) return;

                _eventAggregator.PublishOnUIThread(new LoadDatabaseEvent()
                {
                    FilePaths = filePaths,
                    ProcessedData = processedData,
                    JobRunInfoDataPerFile = jobRunInfoDataPerFile,
                    IsMicroViscPro = isMicroViscPro
                });

                // Audit failures are caught on their own so they neither show the load error
                // dialog nor stop the window from closing.
                try
                {
                    var user = Environment.UserName;
                    // Backslashes and quotes are escaped so each path becomes a JSON string:
                    // C:\db\a.db becomes "C:\\db\\a.db" inside the Files array.
                    var details = "{\"Files\":[" + string.Join(",", filePaths.Select(f => "\"" + f.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")) + "]}";
                    _auditRepository.AddAuditEvent(
                        "DatabaseLoaded",
                        user,
                        "Loaded database(s): " + fileNames,
                        details
                    );
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Failed to log database load: " + ex.Message);
                }

                CloseWindow();
            }
            catch (Exception ex)
            {
                new DialogService().ShowError("Load database error", "Cannot load the selected database(s). Make sure the files are not in use and try again.\n\n" + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                SetBusy(false);
            }
        }

        /// <summary>
        /// Returns true at the first file whose ReportInfo table has a first row with a matching
        /// MachineType, compared case-insensitively; an empty array or no match gives false.
        /// </summary>
        private static bool IsMicroViscProDatabase(IDataRepository dataRepository, string[] filePaths)
        {
            foreach (var filePath in filePaths)
            {
                // The table is looked up in sqlite_master first, so a file without ReportInfo is
                // skipped instead of being queried for a missing table.
                var tableExists = dataRepository.DoSelect(
                    "SELECT name FROM sqlite_master WHERE type='table' AND name='ReportInfo'",
                    filePath);

                if (tableExists == null || tableExists.Rows.Count == 0)
                    continue;

                var reportInfo = dataRepository.DoSelect("SELECT * FROM ReportInfo LIMIT 1", filePath);
                if (reportInfo == null || reportInfo.Rows.Count == 0 || !reportInfo.Columns.Contains("MachineType"))
                    continue;

                // DBNull is turned into null so the blank check below skips rows without a machine
                // type.
                var machineType = reportInfo.Rows[0]["MachineType"] == DBNull.Value ? null : reportInfo.Rows[0]["MachineType"].ToString();
                if (!string.IsNullOrWhiteSpace(machineType) && machineType.Equals("MicroViscPro", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Item1 of each tuple is the database name and Item2 its source file path; if the picker
        /// returns false, importedCount stays 0 and a no-import audit entry is written.
        /// </summary>
        private async void ImportDatabase()
        {
            if (_isBusy) return;
            var importedCount = 0;
            var importedDatabases = new List<Tuple<string, string>>();
            var fileReadWriteService = new FileReadWriteService();
            // Files are written into the fixed folder, which InitializeAvailableDatabases then
            // rescans.
            string destination = DEFAULT_PATH;
            List<Tuple<string, string>> databases;

            try
            {
                if (fileReadWriteService.LoadMultipleDatabase(out databases))
                {
                    importedCount = databases.Count;
                    importedDatabases = databases;
                    SetBusy(true);
                    Mouse.OverrideCursor = Cursors.Wait;
                    try
                    {
                        var joinedNames = string.Join(", ", importedDatabases.Select(db => db.Item1));
                        var completed = await _busyService.RunAsync(
                            $"Importing {joinedNames}…",
                            () => Task.Run(() =>
                            {
                                foreach (var database in databases)
                                {
                                    var extension = Path.GetExtension(database.Item2);
                                    var filename = Path.GetFileName(database.Item2);
                                    var path = Path.GetDirectoryName(database.Item2);
                                    // Excel workbooks are converted into the folder, while any
                                    // other file is copied as it is; the extension test ignores
                                    // case.
                                    if (string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase))
                                        fileReadWriteService.ImportFromExcelIntoSqlite(filename, path, destination);
                                    else
                                        fileReadWriteService.CopyFile(filename, path, destination);
                                }
                            }));

                        // Returning here skips the rescan and every audit entry for this import.
                        if (!completed) return;

                        InitializeAvailableDatabases();
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                        SetBusy(false);
                    }
                }

                // Audit records are written after the busy state is cleared, one per picked file,
                // with the same Excel test choosing the action type.
                if (importedCount > 0)
                {
                    foreach (var database in importedDatabases)
                    {
                        var dbName = database.Item1;
                        var sourcePath = database.Item2;

                        var extension = Path.GetExtension(sourcePath);
                        var filename = Path.GetFileName(sourcePath);

                        var actionType = string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase) ? "ImportedFromExcel" : "ImportedFile";

                        _auditRepository.AddAuditEvent(
                            actionType,
                            Environment.UserName,
                            $"User imported database '{dbName}' from file '{filename}'.",
                            $"Source path: {sourcePath}, Destination path: {destination}"
                        );

                    }
                }
                else
                {
                    _auditRepository.AddAuditEvent(
                        "DidNotImport",
                        Environment.UserName,
                        "The user did not import any database.",
                        null
                    );
                }
            }
            catch (Exception e)
            {
                // Any failure in picking, importing or auditing ends here, and audit entries not
                // yet written are skipped.
                new DialogService().ShowError("Import database error", "Cannot import the selected database(s). Make sure the files are not in use and try again.\n\n" + e.Message);
            }

        }

        /// <summary>
        /// The manual entry dialog is modal; this window closes only when that dialog reports
        /// submitted data.
        /// </summary>
        private void EnterCustomData()
        {
            var vm = new ManualDataEntryModalViewModel(_eventAggregator);
            new WindowManager().ShowDialog(vm);
            if (vm.DataSubmitted)
            {
                CloseWindow();
            }
        }

        /// <summary>
        /// CreateDirectory lets the scan work on first run and does nothing when the folder exists;
        /// only top-level .db files are listed, each named by its file name without extension.
        /// </summary>
        private void InitializeAvailableDatabases()
        {
            Directory.CreateDirectory(DEFAULT_PATH);
            var dbFiles = Directory.GetFiles(DEFAULT_PATH, "*.db").ToList();
            List<DatabaseEntry> availableDatabases = new List<DatabaseEntry>();

            foreach (var dbFile in dbFiles)
            {
                availableDatabases.Add(
                    new DatabaseEntry(
                        Path.GetFileNameWithoutExtension(dbFile), dbFile
                    )
                );
            }

            // Assigning through the property setter rewires handlers, clears the filter and raises
            // notifications.
            AvailableDatabases = availableDatabases;
        }

        private void CloseWindow()
        {
            this.SafelyCloseWindow();
        }
    }
}
