/*
 * Holds the application's shared reprocess settings and turns any settings object into reprocess
 * events. It subscribes to the event aggregator at construction and starts SettingsData from
 * DEFAULT_SETTINGS. On each LoadDatabaseEvent it decides whether the data comes from a
 * MicroViscPro machine, using the event's flag or querying each SQLite file's ReportInfo table,
 * and replaces SettingsData with one built from LENIENT_SETTINGS or DEFAULT_SETTINGS. The two
 * build methods copy a settings object into a ReprocessEvent or a ReprocessSingleRowEvent, falling
 * back to DEFAULT_SETTINGS where the source yields null.
 */
using Caliburn.Micro;
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Repositories;
using MelreTec.ViewModel.FilterWorkflow;
using System;
using System.Linq;

namespace MelreTec.ViewModel
{
    public class ReprocessSettingsViewModel : PropertyChangedBase, IReprocessSettingsViewModel, IHandle<LoadDatabaseEvent>
    {
        #region Bindable Properties
        public DynamicallyAssignedReprocessSettingsEditorsData SettingsData { get; set; }
        /// <summary>
        /// These readonly fields fix only the reference. The modal reads preset values into its own
        /// properties, and SettingsData is built from a preset through the constructor instead of
        /// referencing it.
        /// </summary>
        public readonly DynamicallyAssignedReprocessSettingsEditorsData DEFAULT_SETTINGS = new DynamicallyAssignedReprocessSettingsEditorsData()
        {
            DeltaViscOverViscPctOverride = null,
            MinReprocessRSquaredOverride = null,
            MaxFailPctOverride = null,
            MaxCumMinCumDiffOverride = 0.045,

            MaxA = 0.0001,
            MaxB = 0.007,
            DeltaViscOverViscPctOnSet = 0.3,
            MaxFailPct = 5,
            Slope = 0.5,
            MSE = 1,
            WindowFactor = 6,
            IsSmart = false,
        };

        /// <summary>
        /// Chosen in Handle when a MicroViscPro load is detected. Unlike the default preset, it
        /// sets the delta viscosity and R-squared overrides instead of leaving them null.
        /// </summary>
        public readonly DynamicallyAssignedReprocessSettingsEditorsData LENIENT_SETTINGS = new DynamicallyAssignedReprocessSettingsEditorsData()
        {
            DeltaViscOverViscPctOverride = 10,
            MinReprocessRSquaredOverride = 0.995,
            MaxFailPctOverride = null,
            MaxCumMinCumDiffOverride = 0.06,

            MaxA = 0.001,
            MaxB = 0.07,
            DeltaViscOverViscPctOnSet = 0.5,
            MaxFailPct = 25,
            Slope = 0.5,
            MSE = 1,
            WindowFactor = 6,
            IsSmart = false,
        };

        /// <summary>
        /// A null settings object yields null. After that check, the ?? fallbacks apply only to the
        /// nullable override values. For example, a null MinReprocessRSquaredOverride falls back to
        /// DEFAULT_SETTINGS, which is also null, so the event carries null.
        /// DeltaViscOverViscMaxOnSet has no fallback.
        /// </summary>
        public ReprocessEvent BuildReprocessEvent(DynamicallyAssignedReprocessSettingsEditorsData settingsData)
        {


            if (settingsData == null) return null;

            ReprocessEvent reprocessEvent = new ReprocessEvent
            {
                IsReprocess = true,
                DeltaViscOverViscMaxOnSet = settingsData?.DeltaViscOverViscPctOnSet,
                MaxFailPct = settingsData?.MaxFailPct ?? DEFAULT_SETTINGS.MaxFailPct,
                MaxA = settingsData?.MaxA ?? DEFAULT_SETTINGS.MaxA,
                MaxB = settingsData?.MaxB ?? DEFAULT_SETTINGS.MaxB,
                MinReprocessRSquaredOverride = settingsData?.MinReprocessRSquaredOverride ?? DEFAULT_SETTINGS.MinReprocessRSquaredOverride,
                MaxCumMinCumDiffOverride = settingsData?.MaxCumMinCumDiffOverride ?? DEFAULT_SETTINGS.MaxCumMinCumDiffOverride,
                DeltaViscOverViscPctOverride = settingsData?.DeltaViscOverViscPctOverride ?? DEFAULT_SETTINGS.DeltaViscOverViscPctOverride,
                Slope = settingsData?.Slope ?? DEFAULT_SETTINGS.Slope,
                MSE = settingsData?.MSE ?? DEFAULT_SETTINGS.MSE,
                WindowFactor = settingsData?.WindowFactor ?? DEFAULT_SETTINGS.WindowFactor,
                IsSmart = settingsData?.IsSmart ?? DEFAULT_SETTINGS.IsSmart,
            };

            return reprocessEvent;
        }

        /// <summary>
        /// Unlike BuildReprocessEvent, this has no null check. A null argument produces an event
        /// whose values all come from DEFAULT_SETTINGS (MaxFailPct 5, MaxCumMinCumDiffOverride
        /// 0.045), except DeltaViscOverViscMaxOnSet, which stays null.
        /// </summary>
        public ReprocessSingleRowEvent BuildReprocessSingleEvent(DynamicallyAssignedReprocessSettingsEditorsData settingsData)
        {
            ReprocessSingleRowEvent reprocessEvent = new ReprocessSingleRowEvent
            {
                IsReprocess = true,
                DeltaViscOverViscMaxOnSet = settingsData?.DeltaViscOverViscPctOnSet,
                MaxFailPct = settingsData?.MaxFailPct ?? DEFAULT_SETTINGS.MaxFailPct,
                MaxA = settingsData?.MaxA ?? DEFAULT_SETTINGS.MaxA,
                MaxB = settingsData?.MaxB ?? DEFAULT_SETTINGS.MaxB,
                MinReprocessRSquaredOverride = settingsData?.MinReprocessRSquaredOverride ?? DEFAULT_SETTINGS.MinReprocessRSquaredOverride,
                MaxCumMinCumDiffOverride = settingsData?.MaxCumMinCumDiffOverride ?? DEFAULT_SETTINGS.MaxCumMinCumDiffOverride,
                DeltaViscOverViscPctOverride = settingsData?.DeltaViscOverViscPctOverride ?? DEFAULT_SETTINGS.DeltaViscOverViscPctOverride,
                Slope = settingsData?.Slope ?? DEFAULT_SETTINGS.Slope,
                MSE = settingsData?.MSE ?? DEFAULT_SETTINGS.MSE,
                WindowFactor = settingsData?.WindowFactor ?? DEFAULT_SETTINGS.WindowFactor,
                IsSmart = settingsData?.IsSmart ?? DEFAULT_SETTINGS.IsSmart,
            };

            return reprocessEvent;
        }
        #endregion

        private readonly IEventAggregator _eventAggregator;
        private readonly IDataRepository _dataRepository;

        public ReprocessSettingsViewModel(IEventAggregator eventAggregator, IDataRepository dataRepository)
        {
            _eventAggregator = eventAggregator;
            _dataRepository = dataRepository;

            // Subscribing registers this instance so Handle receives LoadDatabaseEvent messages.
            _eventAggregator.Subscribe(this);

            SettingsData = new DynamicallyAssignedReprocessSettingsEditorsData(DEFAULT_SETTINGS);
        }

        /// <summary>
        /// Every load resets SettingsData to a preset, discarding any saved user edits.
        /// </summary>
        public void Handle(LoadDatabaseEvent message)
        {
            // Check uVP
            bool isUVP = false;

            // An explicit flag on the event wins over inspecting the database files, even when the
            // flag is false.
            if (message?.IsMicroViscPro != null)
            {
                isUVP = message.IsMicroViscPro.Value;
            }
            else if (message?.FilePaths != null)
            {
                // One MicroViscPro file is enough: the loop stops at the first match, and files
                // without the table are skipped.
                foreach (var filePath in message.FilePaths)
                {
                    var checkTable = _dataRepository.DoSelect(
                        "SELECT name FROM sqlite_master WHERE type='table' AND name='ReportInfo'",
                        filePath);

                    // If ReportInfo table not found, it might be an old database version
                    // No need to print errors for this as we expect it to exist in most cases
                    if (checkTable == null || checkTable.Rows.Count == 0)
                        continue;
                        
                    var machineInfoTable = _dataRepository.DoSelect("SELECT * FROM ReportInfo LIMIT 1", filePath);
                    // Only the first ReportInfo row is read, and a missing MachineType column
                    // leaves isUVP unchanged.
                    if (machineInfoTable != null && machineInfoTable.Rows.Count > 0 && machineInfoTable.Columns.Contains("MachineType"))
                    {
                        // A database NULL becomes a C# null, which the whitespace check then
                        // rejects.
                        string machineType = machineInfoTable.Rows[0]["MachineType"] == DBNull.Value ? null : machineInfoTable.Rows[0]["MachineType"].ToString();
                        if (!string.IsNullOrWhiteSpace(machineType) &&
                            string.Equals(machineType, "MicroViscPro", StringComparison.OrdinalIgnoreCase))
                        {
                            isUVP = true;
                            break;
                        }
                    }
                }
            }

            // The whole object is replaced rather than edited in place, so code holding the
            // previous SettingsData reference keeps the old values.
            SettingsData = new DynamicallyAssignedReprocessSettingsEditorsData(isUVP ? LENIENT_SETTINGS : DEFAULT_SETTINGS);
            // Needed because SettingsData is an auto-property that does not raise notifications
            // itself.
            NotifyOfPropertyChange(() => SettingsData);
        }
    }
}
