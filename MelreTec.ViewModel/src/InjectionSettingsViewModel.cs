/*
 * Backs the injection settings page: it turns the injection settings and the measured flow-curve
 * points into display values, report notes and diagnostic messages, and keeps the ISO 9626 gauge
 * and wall pickers in step with the needle inner diameter. UpdateCalculations is the single
 * recalculation path. It asks IAnalysisService for shear rate or injection rate, behaviour class,
 * injection forces, chip offset and cluster size, and stores each result in a notifying property
 * whose paired string shows "N/A" for unusable values. The needle pickers and NeedleID update each
 * other through property setters and a change handler, and the _isSyncingNeedlePickers flag stops
 * them looping. Picking a needle also publishes InjectionSettingsCommittedEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Events;
using MelreTec.Services;
using MelreTec.Model;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Injection Settings page ViewModel — analysis results, needle selection, and commands.
    /// Calculation and classification logic is delegated to IAnalysisService.
    /// </summary>
    public class InjectionSettingsViewModel : PropertyChangedBase
    {
        /// <summary>
        /// SampleBehavior is compared against NEWTONIAN to decide whether the Non-Newtonian force
        /// and its issue note apply at all.
        /// </summary>
        private const string NEWTONIAN = "Newtonian";
        private const string NON_NEWTONIAN = "Non-Newtonian";
        private const string NOT_AVAILABLE = "N/A";

        /// <summary>
        /// Sorted by ascending SensorTemp in SetGroupRows, so the first and last rows hold the
        /// minimum and maximum temperature; null until a group is set.
        /// </summary>
        private List<GroupReference> _groupRows;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalysisService _analysisService;
        private bool _isInjectability;

        /// <summary>
        /// Guard for the picker code: while true, the gauge and wall setters only store and notify,
        /// and NeedleID changes are not mirrored back into the pickers.
        /// </summary>
        private bool _isSyncingNeedlePickers;
        private int? _selectedNeedleGauge;
        private string _selectedNeedleWallCode;

        public MeasurementSummaryData summaryData { get; set; }

        public InjectionSettingsViewModel(IEventAggregator eventAggregator)
        {
            // The settings object is created here, so the PropertyChanged subscription below sees
            // every later NeedleID change from file loads or manual entry.
            InjectionSettings = new DynamicallyAssignInjectionSettingsEditorsData(eventAggregator);
            _analysisService = ServiceLocator.Current.GetInstance<IAnalysisService>();
            _eventAggregator = eventAggregator;

            AvailableNeedleGauges = Iso9626NeedleTable.Gauges.ToList();
            AvailableNeedleWalls = new List<Iso9626NeedleTable.Entry>();
            // Keep the dropdowns in sync when NeedleID is loaded from a file or entered manually.
            InjectionSettings.PropertyChanged += OnInjectionSettingsPropertyChanged;
            // Sets the initial picker state from whatever NeedleID the new settings object holds;
            // a diameter with no table match leaves both pickers empty.
            SyncNeedlePickersFromId();

            // All three arrays must have the same length, because HandleErrorCode loops over
            // ErrorBoolArray.Length and indexes the other two with the same index. Slot 2 holds
            // classification messages and slot 4 the offset message.
            ErrorBoolArray = new bool[5];
            ErrorStringArray = new string[5];
            InfoStringArray = new string[5];
        }

        public DynamicallyAssignInjectionSettingsEditorsData InjectionSettings { get; set; }

        /// <summary>
        /// Exposes the settings object's property descriptors so a view can enumerate its
        /// properties.
        /// </summary>
        public IEnumerable<PropertyDescriptor> Properties => 
            TypeDescriptor.GetProperties(InjectionSettings).Cast<PropertyDescriptor>();

        /// <summary>
        /// Each getter call looks the command up through CommandCache by owner and name; the
        /// command parameter is ignored.
        /// </summary>
        public ICommand OpenCalculatorClicked =>
            CommandCache.GetOrCreate(this, nameof(OpenCalculatorClicked), new Action<object>(_ => OpenCalculator()));
        public ICommand OpenHiddenSettingsClicked =>
            CommandCache.GetOrCreate(this, nameof(OpenHiddenSettingsClicked), new Action<object>(_ => OpenHiddenSettings()));

        public bool IsInjectability
        {
            get => _isInjectability;
            set
            {
                _isInjectability = value;
                NotifyOfPropertyChange(nameof(IsInjectability));
            }
        }

        // ISO 9626 'Find Gauge': the two-step needle selection.
        public List<int> AvailableNeedleGauges { get; set; }
        public List<Iso9626NeedleTable.Entry> AvailableNeedleWalls { get; set; }

        public int? SelectedNeedleGauge
        {
            get => _selectedNeedleGauge;
            set
            {
                // Returning on an unchanged value stops both the notification and the wall
                // re-resolution below.
                if (_selectedNeedleGauge == value) return;
                _selectedNeedleGauge = value;
                NotifyOfPropertyChange(nameof(SelectedNeedleGauge));

                // During a programmatic sync only the value and its notification change; the wall
                // list and NeedleID are left to the sync code.
                if (_isSyncingNeedlePickers) return;
                // A user gauge change keeps the current wall code if the new gauge lists it,
                // otherwise falls back to the first wall, or null when the gauge has none.
                var desiredWall = _selectedNeedleWallCode;
                ReplaceAvailableWalls(value);
                if (!AvailableNeedleWalls.Any(w => w.WallCode == desiredWall))
                    desiredWall = AvailableNeedleWalls.FirstOrDefault()?.WallCode;
                // Clearing the backing field makes the assignment below pass the equality check
                // even when the wall code is unchanged, so ApplySelectedNeedleId still runs for
                // the new gauge.
                _selectedNeedleWallCode = null; // force the next assignment to re-resolve
                SelectedNeedleWallCode = desiredWall;
            }
        }

        public string SelectedNeedleWallCode
        {
            get => _selectedNeedleWallCode;
            set
            {
                if (_selectedNeedleWallCode == value) return;
                _selectedNeedleWallCode = value;
                NotifyOfPropertyChange(nameof(SelectedNeedleWallCode));
                // A user pick ends in ApplySelectedNeedleId, which writes NeedleID and publishes
                // the commit event.
                if (_isSyncingNeedlePickers) return;
                ApplySelectedNeedleId();
            }
        }

        private void ReplaceAvailableWalls(int? gauge)
        {
            // The previous flag value is restored rather than cleared, so a call nested inside
            // SyncNeedlePickersFromId leaves that method's guard on.
            var wasSyncing = _isSyncingNeedlePickers;
            _isSyncingNeedlePickers = true;
            try
            {
                // A null gauge yields an empty list, which is the wall list shown when NeedleID
                // matches no table entry.
                AvailableNeedleWalls = gauge.HasValue
                    ? Iso9626NeedleTable.GetWalls(gauge.Value)
                    : new List<Iso9626NeedleTable.Entry>();
                NotifyOfPropertyChange(nameof(AvailableNeedleWalls));
            }
            finally { _isSyncingNeedlePickers = wasSyncing; }
        }

        private void ApplySelectedNeedleId()
        {
            // Both picks are needed to identify a table entry; a half-made selection changes
            // nothing.
            if (!SelectedNeedleGauge.HasValue || SelectedNeedleWallCode == null) return;
            var entry = Iso9626NeedleTable.Find(SelectedNeedleGauge.Value, SelectedNeedleWallCode);
            if (entry == null) return;

            // Writes NeedleID directly so we don't re-enter the OnInjectionSettingsPropertyChanged
            // -> SyncNeedlePickersFromId path.
            _isSyncingNeedlePickers = true;
            // The diameter written is the entry's IDMin, so picking a gauge and wall replaces any
            // manually typed NeedleID with that table value.
            try { InjectionSettings.NeedleID = entry.IDMin; }
            finally { _isSyncingNeedlePickers = false; }

            // Runs only after a table entry was found and NeedleID written, so subscribers see the
            // updated diameter.
            CommitSettings();
        }

        public void CommitSettings()
        {
            // PublishOnUIThread delivers the event on the UI thread, wherever this is called from.
            _eventAggregator.PublishOnUIThread(new InjectionSettingsCommittedEvent());
        }

        private void OnInjectionSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only NeedleID changes matter here, and only those not caused by
            // ApplySelectedNeedleId or a sync already in progress.
            if (e.PropertyName == nameof(DynamicallyAssignInjectionSettingsEditorsData.NeedleID)
                && !_isSyncingNeedlePickers)
            {
                SyncNeedlePickersFromId();
            }
        }

        private void SyncNeedlePickersFromId()
        {
            _isSyncingNeedlePickers = true;
            try
            {
                // The current gauge and wall code are passed along with the diameter to the table
                // lookup, which yields the gauge and wall code to show.
                if (Iso9626NeedleTable.TryFindByNeedleID(InjectionSettings.NeedleID,
                    SelectedNeedleGauge, SelectedNeedleWallCode, out var gauge, out var wallCode))
                {
                    // With the guard set, this setter only stores and notifies, so the wall list
                    // is rebuilt explicitly on the next line.
                    SelectedNeedleGauge = gauge;
                    ReplaceAvailableWalls(gauge);
                    // Cleared so the wall assignment is re-raised against the freshly replaced
                    // wall list, even when the code is unchanged.
                    _selectedNeedleWallCode = null; // force re-resolve within the gauge's wall list
                    SelectedNeedleWallCode = wallCode;
                }
                else
                {
                    // No match clears all three picker values, so the pickers never show a needle
                    // that disagrees with the diameter.
                    SelectedNeedleGauge = null;
                    ReplaceAvailableWalls(null);
                    SelectedNeedleWallCode = null;
                }
            }
            finally { _isSyncingNeedlePickers = false; }
        }

        public string SampleBehavior
        {
            get => _sampleBehavior;
            set
            {
                _sampleBehavior = value;
                NotifyOfPropertyChange(nameof(SampleBehavior));
            }
        }

        public double PlateauViscosity
        {
            get => _plateauViscosity;
            set
            {
                _plateauViscosity = value;
                NotifyOfPropertyChange(nameof(PlateauViscosity));
                NotifyOfPropertyChange(nameof(PlateauViscosityString));
            }
        }

        /// <summary>
        /// Zero or negative viscosity is shown as "N/A"; for example 1.234 is shown as "1.23".
        /// </summary>
        public string PlateauViscosityString =>
            PlateauViscosity <= 0 ? NOT_AVAILABLE : $"{PlateauViscosity:F2}";

        public double OnSetShearRate
        {
            get => _onSetShearRate;
            set
            {
                _onSetShearRate = value;
                NotifyOfPropertyChange(nameof(OnSetShearRate));
                NotifyOfPropertyChange(nameof(OnSetShearRateString));
            }
        }
        /// <summary>
        /// Formatted with no decimals, so 1234.6 is shown as "1235".
        /// </summary>
        public string OnSetShearRateString =>
            OnSetShearRate <= 0 ? NOT_AVAILABLE : $"{OnSetShearRate:F0}";

        public bool[] ErrorBoolArray { get; set; }
        public string[] ErrorStringArray { get; set; }
        public string[] InfoStringArray { get; set; }

        public double NewtonianInjectionForce
        {
            get => _newtonianInjectionForce;
            set
            {
                _newtonianInjectionForce = value;
                NotifyOfPropertyChange(nameof(NewtonianInjectionForce));
                NotifyOfPropertyChange(nameof(NewtonianString));
            }
        }
        /// <summary>
        /// Availability follows PlateauViscosity rather than the force itself, since the Newtonian
        /// force is computed from that viscosity.
        /// </summary>
        public string NewtonianString =>
            PlateauViscosity <= 0 ? NOT_AVAILABLE : $"{NewtonianInjectionForce:F2}";

        public double NonNewtonianInjectionForce
        {
            get => _nonNewtonianInjectionForce;
            set
            {
                _nonNewtonianInjectionForce = value;
                NotifyOfPropertyChange(nameof(NonNewtonianInjectionForce));
                NotifyOfPropertyChange(nameof(NonNewtonianString));
                NotifyOfPropertyChange(nameof(NonNewtonianIssue));
                NotifyOfPropertyChange(nameof(HasNonNewtonianIssue));
            }
        }
        /// <summary>
        /// Reads _lastErrorCode, which is why UpdateCalculations calls HandleErrorCode before
        /// assigning NonNewtonianInjectionForce; its setter's notification then reflects the
        /// current code. Infinity and NaN both show "N/A".
        /// </summary>
        public string NonNewtonianString =>
            SampleBehavior == NEWTONIAN || _lastErrorCode == 3
                || !double.IsFinite(NonNewtonianInjectionForce)
            ? NOT_AVAILABLE : $"{NonNewtonianInjectionForce:F2}";

        /// <summary>
        /// Note for the report entry when the Non-Newtonian injection force is unavailable:
        /// null when the sample is Newtonian, too few points were available, or the force is finite.
        /// </summary>
        public string NonNewtonianIssue
        {
            get
            {
                // A finite force and the Newtonian and too-few-points cases produce no note; only
                // a non-finite force on a classified Non-Newtonian sample does.
                if (SampleBehavior == NEWTONIAN || _lastErrorCode == 3
                    || double.IsFinite(NonNewtonianInjectionForce))
                    return null;
                // Infinity is reported as a problem with the syringe dimensions or rate, and NaN
                // as a fit with no solution at the needle wall shear rate.
                if (!double.IsNaN(NonNewtonianInjectionForce))
                    return "Non-Newtonian force not available: check the syringe dimensions and injection rate.";
                return $"Non-Newtonian force not available: the flow-curve fit has no solution at the needle wall shear rate ({InjectionSettings.InjectionShearRate:F0} 1/s).";
            }
        }

        /// <summary>
        /// True when the Non-Newtonian Injection Force reading is unavailable.
        /// </summary>
        public bool HasNonNewtonianIssue => NonNewtonianIssue != null;

        /// <summary>
        /// Plain-text summary of the notes for the report: the Non-Newtonian issue,
        /// ErrorStringArray[2] and ErrorStringArray[4], one per line. Empty entries are skipped.
        /// </summary>
        public string ReportNotes
        {
            get
            {
                // Notes are gathered in this fixed order: the Non-Newtonian issue first, then the
                // classification message, then the offset message.
                var parts = new[]
                {
                    NonNewtonianIssue,
                    ErrorStringArray[2],
                    ErrorStringArray[4],
                };
                // HandleErrorCode stores empty strings in unused slots, and these are dropped here
                // along with a null issue, so an error-free run gives an empty string.
                return string.Join("\n", parts.Where(note => !string.IsNullOrWhiteSpace(note)));
            }
        }

        public double InjectionTime
        {
            get => _injectionTime;
            set
            {
                _injectionTime = value;
                NotifyOfPropertyChange(nameof(InjectionTime));
                NotifyOfPropertyChange(nameof(InjectionTimeString));
            }
        }
        /// <summary>
        /// Shows "N/A" when the rate is not positive, when the volume is negative, or when the time
        /// is not finite.
        /// </summary>
        public string InjectionTimeString =>
            InjectionSettings.InjectionRate <= 0 || InjectionSettings.LoadedVolume < 0 || !double.IsFinite(InjectionTime)
            ? NOT_AVAILABLE : $"{InjectionTime:F2}";

        public double PowerLawIndex
        {
            get => _powerLawIndex;
            set
            {
                _powerLawIndex = value;
                NotifyOfPropertyChange(nameof(PowerLawIndex));
                NotifyOfPropertyChange(nameof(PowerLawIndexString));
            }
        }
        public string PowerLawIndexString =>
            PowerLawIndex <= 0 ? NOT_AVAILABLE : $"{PowerLawIndex:F2}";

        public double ClusterSize
        {
            get => _clusterSize;
            set
            {
                _clusterSize = value;
                NotifyOfPropertyChange(nameof(ClusterSize));
                NotifyOfPropertyChange(nameof(ClusterSizeString));
                NotifyOfPropertyChange(nameof(ClusterSizeDisplayValue));
            }
        }
        public string ClusterSizeString
        {
            get
            {
                // The label adds the median temperature only when a cluster size exists and the
                // group's temperatures are within 0.2 °C; for example it shows "Cluster radius at
                // 25.1°C".
                return ClusterSize > 0 && IsTemperatureConsistent(out var medianTemp)
                    ? $"Cluster radius at {medianTemp:F1}°C"
                    : "Cluster radius";
            }
        }

        public string ClusterSizeDisplayValue =>
            ClusterSize <= 0 ? NOT_AVAILABLE : $"{ClusterSize:F2}";

        public double ChipOffset
        {
            get => _chipOffset;
            set
            {
                _chipOffset = value;
                NotifyOfPropertyChange(nameof(ChipOffset));
                NotifyOfPropertyChange(nameof(ChipOffsetString));
            }
        }
        /// <summary>
        /// With double.Epsilon as the bound, only an offset of exactly zero shows "N/A"; any other
        /// value, even a tiny one, is formatted.
        /// </summary>
        public string ChipOffsetString =>
            Math.Abs(ChipOffset) < double.Epsilon ? NOT_AVAILABLE : $"{ChipOffset:F2}";

        public string Logs
        {
            get => _logs;
            set
            {
                _logs = value;
                NotifyOfPropertyChange(nameof(Logs));
            }
        }

        private string _sampleBehavior;
        private double _plateauViscosity;
        private double _onSetShearRate;
        private double _newtonianInjectionForce;
        private double _nonNewtonianInjectionForce;
        private double _injectionTime;
        private double _powerLawIndex;
        private double _clusterSize;
        private double _chipOffset;
        private string _logs;

        // Last AnalysisService result code, stored by HandleErrorCode.
        private int _lastErrorCode;

        /// <summary>
        /// Recomputes all derived values (call after changing the injection settings).
        /// </summary>
        public void UpdateCalculations(bool rateChanged = true)
        {
            // Time is volume divided by rate, so a volume of 1.0 at a rate of 0.5 gives 2.0; a
            // rate of zero or less gives 0, which InjectionTimeString shows as "N/A".
            InjectionTime = InjectionSettings.InjectionRate > 0
                ? InjectionSettings.LoadedVolume / InjectionSettings.InjectionRate
                : 0;

            // Without measured points only the injection time is refreshed, and all analysis
            // values keep their previous results.
            if (InjectionSettings.Values == null)
                return;

            // rateChanged picks the direction: true derives the needle wall shear rate from the
            // injection rate, false derives the injection rate from the shear rate.
            if (rateChanged)
            {
                var shearRate = _analysisService.CalculateShearRate(InjectionSettings.InjectionRate, InjectionSettings.NeedleID);
                InjectionSettings.SetInjectionShearRate(shearRate);
            }
            else
            {
                var rate = _analysisService.CalculateInjectionRate(InjectionSettings.InjectionShearRate, InjectionSettings.NeedleID);
                InjectionSettings.SetInjectionRate(rate);
                // The rate has just changed, so the time computed at the top is stale and is
                // recomputed.
                InjectionTime = InjectionSettings.InjectionRate > 0
                    ? InjectionSettings.LoadedVolume / InjectionSettings.InjectionRate
                    : 0;
            }

            // Arguments are turned into BehaviorThresholds here, and Arguments[3] is also used for
            // the offset below. The analysis returns the classification and its result code
            // together.
            var isNewtonian = _analysisService.DetermineBehavior(
                InjectionSettings.Values,
                BehaviorThresholds.FromArray(InjectionSettings.Arguments),
                out var plateauViscosity,
                out var onsetShearRate,
                out var powerLawIndex,
                out var logs,
                out var errorCode);

            SampleBehavior = isNewtonian ? NEWTONIAN : NON_NEWTONIAN;
            OnSetShearRate = onsetShearRate;
            PowerLawIndex = powerLawIndex;
            PlateauViscosity = plateauViscosity;
            Logs = logs;

            // Must come before the forces are assigned because NonNewtonianString reads
            // _lastErrorCode, and before the offset branch because it clears slot 4, which that
            // branch may fill.
            HandleErrorCode(errorCode);

            // Uses the viscosity just stored by the classification step.
            NewtonianInjectionForce = _analysisService.CalculateInjectionForce(
                PlateauViscosity,
                InjectionSettings.InjectionRate,
                InjectionSettings.NeedleLength,
                InjectionSettings.BarrelID,
                InjectionSettings.NeedleID);

            // Stresses and rates are taken in the same point order, so each index pairs one
            // measured point.
            var shearStresses = InjectionSettings.Values.Select(p => p.ShearStress).ToArray();
            var shearRates = InjectionSettings.Values.Select(p => p.ShearRate).ToArray();

            NonNewtonianInjectionForce = _analysisService.CalculateInjectionForceNonNewtonian(
                InjectionSettings.InjectionRate,
                InjectionSettings.NeedleLength,
                InjectionSettings.BarrelID,
                InjectionSettings.NeedleID,
                shearRates,
                shearStresses,
                0);

            // At least four arguments are needed because the offset uses Arguments[3]; otherwise
            // the offset is zero and diagnostic slot 4 explains why.
            if (InjectionSettings.Arguments != null && InjectionSettings.Arguments.Length > 3)
            {
                ChipOffset = _analysisService.CalculateOffset(InjectionSettings.Values, InjectionSettings.Arguments[3]);
            }
            else
            {
                ChipOffset = 0;
                ErrorBoolArray[4] = true;
                ErrorStringArray[4] = "Offset settings are incomplete";
                InfoStringArray[4] = "Offset could not be calculated because hidden setting values are incomplete.";
                NotifyOfPropertyChange(nameof(ErrorBoolArray));
                NotifyOfPropertyChange(nameof(ErrorStringArray));
                NotifyOfPropertyChange(nameof(InfoStringArray));
            }

            // The cluster size needs a consistent group temperature plus a Non-Newtonian sample
            // with a positive plateau viscosity and onset shear rate; in every other case it is
            // zero and shows as "N/A".
            if (IsTemperatureConsistent(out var medianTemp))
            {
                if (!isNewtonian && PlateauViscosity > 0 && OnSetShearRate > 0)
                {
                    ClusterSize = _analysisService.CalculateClusterSize(PlateauViscosity, OnSetShearRate, medianTemp);
                }
                else
                {
                    ClusterSize = 0;
                }
            }
            else
            {
                ClusterSize = 0;
            }

            Console.WriteLine(ClusterSize);
        }

        public void SetGroupRows(MeasurementSummaryGroupData selectedGroup)
        {
            // Sorting here lets IsTemperatureConsistent read the extremes and the median by index;
            // a null group or null rows leaves _groupRows null.
            _groupRows = selectedGroup?.Rows?.OrderBy(r => r.SensorTemp).ToList();
        }

        /// <summary>
        /// Checks if temperatures are consistent (min and max are within 0.2°C).
        /// </summary>
        private bool IsTemperatureConsistent(out double medianTemp)
        {
            medianTemp = 0;

            if (_groupRows == null || !_groupRows.Any())
                return false;

            // Because the rows are sorted ascending, index 0 is the minimum and the last index the
            // maximum.
            var minTemp = _groupRows[0].SensorTemp;
            var maxTemp = _groupRows[_groupRows.Count - 1].SensorTemp;

            // Check if min and max are within range
            var temperatureDifference = Math.Abs(maxTemp - minTemp);
            // A spread of exactly 0.2 counts as consistent; for example 25.0, 25.05 and 25.1
            // differ by about 0.1 and pass.
            if (temperatureDifference > 0.2)
            {
                // Temperatures are not consistent
                return false;
            }

            // Temperatures are consistent; get the median temperature
            medianTemp = GetMedianTemperature();
            return true;
        }

        private double GetMedianTemperature()
        {
            // Integer division picks the middle row: 3 rows give index 1, and 4 rows give index 2,
            // the upper of the two middle rows, with no averaging.
            var middleIndex = _groupRows.Count / 2;
            var medianTemp = _groupRows[middleIndex].SensorTemp;
            return medianTemp;
        }

        private void OpenCalculator()
        {
            // The viscosity and Newtonian force are passed as their current values, and the same
            // InjectionSettings instance is shared with the calculator.
            var ivm = new InjectionCalculatorViewModel(
                _analysisService,
                PlateauViscosity,
                NewtonianInjectionForce,
                InjectionSettings);
            new Caliburn.Micro.WindowManager().ShowDialog(ivm);
        }

        private void OpenHiddenSettings()
        {
            var ivm = new InjectionHiddenSettingsViewModel(InjectionSettings.Arguments);
            // ShowDialog blocks until the dialog closes, so the arguments read afterwards are the
            // dialog's final ones.
            new Caliburn.Micro.WindowManager().ShowDialog(ivm);
            // The dialog's arguments are copied back whatever the dialog result, and then every
            // value is recalculated from the injection rate.
            InjectionSettings.Arguments = ivm.Arguments;
            UpdateCalculations(true);
        }

        /// <summary>
        /// Clears all 5 diagnostic slots, then sets the messages for the given classification code.
        /// </summary>
        private void HandleErrorCode(int errorCode)
        {
            // Stored first so the NonNewtonian display members read the code of the run now in
            // progress.
            _lastErrorCode = errorCode;

            // Every slot is reset, including slot 4, so messages from an earlier run never
            // survive.
            for (int i = 0; i < ErrorBoolArray.Length; i++)
            {
                ErrorBoolArray[i] = false;
                ErrorStringArray[i] = "";
                InfoStringArray[i] = "";
            }

            // All classification messages use slot 2. For example code 3 fills slot 2 and also
            // makes the Non-Newtonian force show "N/A" with no issue note. Any unknown code falls
            // to the default message and includes the number.
            switch (errorCode)
            {
                case 1:
                    ErrorBoolArray[2] = true;
                    ErrorStringArray[2] = "Low confidence in detecting an on-set shear rate";
                    InfoStringArray[2] =
                        "After classifying the sample as Non-Newtonian, the data is expected " +
                        "to show a clear decrease in viscosity at high shear rates. In this " +
                        "case however, the data seems to show a minimal drop in viscosity as " +
                        "the shear rate increases, thus making it difficult to confidently " +
                        "determine the on-set point.";
                    break;
                case 2:
                    ErrorBoolArray[2] = true;
                    ErrorStringArray[2] = "Cannot determine an on-set shear rate due to low quality data";
                    InfoStringArray[2] =
                        "After classifying the sample as Non-Newtonian, erratic spikes in the " +
                        "viscosity-vs-shear rate data can cause shear thickening like " +
                        "predictions when attempting to determine the on-set shear rate.";
                    break;
                case 3:
                    ErrorBoolArray[2] = true;
                    ErrorStringArray[2] = "Not enough valid data points to classify sample behavior";
                    InfoStringArray[2] =
                        "Fewer than two points have a positive shear rate and shear stress " +
                        "after the chip offset correction, so no log-log fit was possible and " +
                        "the sample behavior was not classified.";
                    break;
                case 0:
                    // Clean result — nothing to report.
                    break;
                default:
                    ErrorBoolArray[2] = true;
                    ErrorStringArray[2] = "Unable to classify sample behavior with current settings";
                    InfoStringArray[2] =
                        $"Unexpected classification code: {errorCode}. Please review hidden " +
                        "settings and input data quality.";
                    break;
            }

            // The arrays are changed in place, so these notifications are the only way bound views
            // learn of the new contents.
            NotifyOfPropertyChange(nameof(ErrorBoolArray));
            NotifyOfPropertyChange(nameof(ErrorStringArray));
            NotifyOfPropertyChange(nameof(InfoStringArray));
        }
    }
}
