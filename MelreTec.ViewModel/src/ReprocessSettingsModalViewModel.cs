/*
 * Edits the shared reprocess settings in a modal. The constructor copies the current SettingsData
 * of ReprocessSettingsViewModel into bindable properties, and the user edits those. The preset
 * commands reload the properties from the default or lenient preset without touching the shared
 * object. Save-and-close writes every property back into the shared object, logs audit events,
 * closes the window, and can rerun reprocessing for all rows or for one row. Edits stay in this
 * view model until save; only Save assigns to the shared settings object.
 */
using Caliburn.Micro;
using MelreTec.Events;
using MelreTec.Repositories;
using MelreTec.Services;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Color = System.Windows.Media.Color;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Every bindable property is a plain backing field plus change notification; none of the
    /// setters validate or clamp the value.
    /// </summary>
    public class ReprocessSettingsModalViewModel : ViewAware
    {

        #region Bindable Properties

        public double CoeffSecondOrder
        {
            get { return _coeffSecondOrder; }
            set
            {
                _coeffSecondOrder = value;
                NotifyOfPropertyChange(() => CoeffSecondOrder);
            }
        }
        public double CoeffFirstOrder
        {
            get { return _coeffFirstOrder; }
            set
            {
                _coeffFirstOrder = value;
                NotifyOfPropertyChange(() => CoeffFirstOrder);
            }
        }
        public double DeltaViscOverViscOnSet
        {
            get { return _deltaViscOverViscOnSet; }
            set
            {
                _deltaViscOverViscOnSet = value;
                NotifyOfPropertyChange(() => DeltaViscOverViscOnSet);
            }
        }
        public double MaxFailPct
        {
            get { return _maxFailPct; }
            set
            {
                _maxFailPct = value;
                NotifyOfPropertyChange(() => MaxFailPct);
            }
        }

        /// <summary>
        /// Null means "use the factory value". A non-null number is a user override, and
        /// IsFactoryDeltaViscOverViscOverride is derived from whether this is null.
        /// </summary>
        public double? DeltaViscOverViscOverride
        {
            get => _deltaViscOverViscOverride;
            set
            {
                _deltaViscOverViscOverride = value;
                NotifyOfPropertyChange(() => DeltaViscOverViscOverride);
                // The flag's getter reads the same field, so the flag must be re-notified whenever
                // the override changes, or a bound checkbox would show a stale state.
                NotifyOfPropertyChange(() => IsFactoryDeltaViscOverViscOverride);
            }
        }
        /// <summary>
        /// Setting true clears the override. Setting false assigns nothing, so if the override was
        /// null the getter still returns true until DeltaViscOverViscOverride is given a number.
        /// </summary>
        public bool IsFactoryDeltaViscOverViscOverride
        {
            get => !_deltaViscOverViscOverride.HasValue;
            set
            {
                if (value)
                {
                    _deltaViscOverViscOverride = null;
                }
                // Both properties are notified even when nothing changed, so the editor and the
                // checkbox re-read the field together.
                NotifyOfPropertyChange(() => DeltaViscOverViscOverride);
                NotifyOfPropertyChange(() => IsFactoryDeltaViscOverViscOverride);
            }
        }
        public double? MinReprocessRSquaredOverride
        {
            get => _minimumReprocessRSquaredOverride;
            set
            {
                _minimumReprocessRSquaredOverride = value;
                NotifyOfPropertyChange(() => MinReprocessRSquaredOverride);
                NotifyOfPropertyChange(() => IsFactoryMinReprocessRSquaredOverride);
            }
        }
        /// <summary>
        /// Same pairing as the delta viscosity flag: true clears the override, false leaves the
        /// field as it is.
        /// </summary>
        public bool IsFactoryMinReprocessRSquaredOverride
        {
            get => !_minimumReprocessRSquaredOverride.HasValue;
            set
            {
                if (value)
                {
                    _minimumReprocessRSquaredOverride = null;
                }
                NotifyOfPropertyChange(() => MinReprocessRSquaredOverride);
                NotifyOfPropertyChange(() => IsFactoryMinReprocessRSquaredOverride);
            }
        }
        /// <summary>
        /// Unlike the two overrides above, this one and MaxCumMinCumDiffOverride have no factory
        /// flag; null only reaches them through Load or the editor.
        /// </summary>
        public double? MaxFailPctOverride
        {
            get => _maxFailPctOverride;
            set
            {
                _maxFailPctOverride = value;
                NotifyOfPropertyChange(() => MaxFailPctOverride);
            }
        }
        public double? MaxCumMinCumDiffOverride
        {
            get => _maxCumMinCumDiffOverride;
            set
            {
                _maxCumMinCumDiffOverride = value;
                NotifyOfPropertyChange(() => MaxCumMinCumDiffOverride);
            }
        }
        public double Slope
        {
            get => _slope;
            set
            {
                _slope = value;
                NotifyOfPropertyChange(() => Slope);
            }
        }
        public double MSE
        {
            get => _mse;
            set
            {
                _mse = value;
                NotifyOfPropertyChange(() => MSE);
            }
        }
        public double WindowFactor
        {
            get => _windowFactor;
            set
            {
                _windowFactor = value;
                NotifyOfPropertyChange(() => WindowFactor);
            }
        }
        /// <summary>
        /// IsSmart and IsNotSmart share _isSmart, but each setter notifies only its own name. A
        /// change made through one does not refresh bindings on the other.
        /// </summary>
        public bool IsSmart
        {
            get => _isSmart;
            set
            {
                _isSmart = value;
                NotifyOfPropertyChange(() => IsSmart);
            }
        }
        /// <summary>
        /// Setting false makes IsSmart true, and vice versa, but only IsNotSmart is notified here.
        /// </summary>
        public bool IsNotSmart
        {
            get => !_isSmart;
            set
            {
                _isSmart = !value;
                NotifyOfPropertyChange(() => IsNotSmart);
            }
        }

        /// <summary>
        /// Backing fields for the bindable properties above. They hold the modal's working copy,
        /// separate from the shared settings object.
        /// </summary>
        private double _coeffSecondOrder;
        private double _coeffFirstOrder;
        private double _deltaViscOverViscOnSet;
        private double _maxFailPct;
        private double? _deltaViscOverViscOverride;
        private double? _minimumReprocessRSquaredOverride;
        private double? _maxFailPctOverride;
        private double? _maxCumMinCumDiffOverride;
        private double _slope;
        private double _mse;
        private double _windowFactor;
        private bool _isSmart;
        #endregion

        #region Commands

        /// <summary>
        /// Each command getter calls CommandCache.GetOrCreate with this instance and the command's
        /// name. The parameter passed in by the view is ignored.
        /// </summary>
        public ICommand SaveCloseClicked => CommandCache.GetOrCreate(this, nameof(SaveCloseClicked),
            new Action<object>((e) =>
            {
                SaveAndClose();
            }));

        public ICommand LoadDefaultClicked => CommandCache.GetOrCreate(this, nameof(LoadDefaultClicked),
            new Action<object>((e) =>
            {
                LoadDefaultSettings();
            }));

        public ICommand LoadLenientClicked => CommandCache.GetOrCreate(this, nameof(LoadLenientClicked),
            new Action<object>((e) =>
            {
                LoadLenientSettings();
            }));

        #endregion

        /// <summary>
        /// Owner of the shared settings object. Save writes into whatever its SettingsData refers
        /// to at save time.
        /// </summary>
        private readonly ReprocessSettingsViewModel _reprocessSettingsViewModel;
        private readonly ProcessWorkflowViewModel _processWorkflowViewModel;
        /// <summary>
        /// Decides which reprocess command SaveAndClose runs after saving.
        /// </summary>
        private readonly ReprocessModalType _reprocessModalType;
        private readonly IAuditRepository _auditRepository;

        public ReprocessSettingsModalViewModel(ReprocessSettingsViewModel reprocessSettingsViewModel, ProcessWorkflowViewModel processWorkflowViewModel, ReprocessModalType reprocessModalType)
        {
            _reprocessSettingsViewModel = reprocessSettingsViewModel;
            _processWorkflowViewModel = processWorkflowViewModel;
            _reprocessModalType = reprocessModalType;
            // Resolved through the service locator rather than passed into the constructor, so a
            // registration must exist before this modal is created.
            _auditRepository = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAuditRepository>();

            // The initial editor values come from the current shared settings, not from a preset.
            Load(_reprocessSettingsViewModel.SettingsData);
        }

        /// <summary>
        /// The order matters: write the settings first, then close, then rerun. The rerun commands
        /// run after Save has updated the shared object.
        /// </summary>
        private void SaveAndClose()
        {
            // This event is logged on every save, even when no value changed; the per-value events
            // come from Save.
            _auditRepository.AddAuditEvent(
                eventType: "ReprocessSettingsChanged",
                eventUser: Environment.UserName,
                eventComment: "User pressed save and apply from the reprocess settings.");

            Save(_reprocessSettingsViewModel.SettingsData);

            this.SafelyCloseWindow();
            // A rerun is triggered only when the workflow already holds reprocessed results.
            // Otherwise the new settings wait for the next reprocess.
            if (_processWorkflowViewModel.IsReprocessed)
            {
                switch (_reprocessModalType)
                {
                    case ReprocessModalType.All:
                        {
                            // IsReprocessed is cleared before ToggleReprocessClicked runs, so the
                            // toggle starts from the not-reprocessed state.
                            _processWorkflowViewModel.IsReprocessed = false;
                            _processWorkflowViewModel.ToggleReprocessClicked.Execute(null);
                            break;
                        }
                    case ReprocessModalType.Single:
                        {
                            _processWorkflowViewModel.ReprocessSingleClicked.Execute(null);
                            break;
                        }
                    // Any other modal type only saves and closes.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Presets fill only this modal's properties; the shared settings and the presets
        /// themselves are left unchanged until the user saves.
        /// </summary>
        private void LoadDefaultSettings()
        {
            Load(_reprocessSettingsViewModel.DEFAULT_SETTINGS);
        }

        private void LoadLenientSettings()
        {
            Load(_reprocessSettingsViewModel.LENIENT_SETTINGS);
        }

        /// <summary>
        /// Assigns through the property setters rather than the fields, so every binding is
        /// notified. Setting the nullable overrides also refreshes their factory flags.
        /// </summary>
        private void Load(DynamicallyAssignedReprocessSettingsEditorsData settingsData)
        {
            CoeffSecondOrder = settingsData.MaxA;
            CoeffFirstOrder = settingsData.MaxB;
            DeltaViscOverViscOnSet = settingsData.DeltaViscOverViscPctOnSet;
            MaxFailPct = settingsData.MaxFailPct;
            DeltaViscOverViscOverride = settingsData.DeltaViscOverViscPctOverride;
            MaxFailPctOverride = settingsData.MaxFailPctOverride;
            MinReprocessRSquaredOverride = settingsData.MinReprocessRSquaredOverride;
            MaxCumMinCumDiffOverride = settingsData.MaxCumMinCumDiffOverride;
            Slope = settingsData.Slope;
            MSE = settingsData.MSE;
            WindowFactor = settingsData.WindowFactor;
            IsSmart = settingsData.IsSmart;
            // IsSmart's setter does not notify IsNotSmart, so this assignment is what refreshes
            // the IsNotSmart binding.
            IsNotSmart = !IsSmart;
        }

        /// <summary>
        /// Each old value is captured just before it is overwritten, then the old and new values
        /// are compared to log one audit event per changed setting. The double comparisons are
        /// exact. For example, an old MaxFailPct of 5 and a new one of 5 logs nothing, while 5
        /// against 25 logs "to 25".
        /// </summary>
        private void Save(DynamicallyAssignedReprocessSettingsEditorsData settingsData)
        {
            double oldCoeffSecondOrder = settingsData.MaxA;
            settingsData.MaxA = CoeffSecondOrder;
            double oldCoeffFirstOrder = settingsData.MaxB;
            settingsData.MaxB = CoeffFirstOrder;
            double oldDeltaViscOverViscOnSet = settingsData.DeltaViscOverViscPctOnSet;
            settingsData.DeltaViscOverViscPctOnSet = DeltaViscOverViscOnSet;
            double oldMaxFailPct = settingsData.MaxFailPct;
            settingsData.MaxFailPct = MaxFailPct;
            double? oldMinReprocessRSquaredOverride = settingsData.MinReprocessRSquaredOverride;
            settingsData.MinReprocessRSquaredOverride = MinReprocessRSquaredOverride;
            double? oldMaxFailPctOverride = settingsData.MaxFailPctOverride;
            settingsData.MaxFailPctOverride = MaxFailPctOverride;
            double? oldDeltaViscOverViscOverride = settingsData.DeltaViscOverViscPctOverride;
            settingsData.DeltaViscOverViscPctOverride = DeltaViscOverViscOverride;
            double? oldMaxCumMinCumDiffOverride = settingsData.MaxCumMinCumDiffOverride;
            settingsData.MaxCumMinCumDiffOverride = MaxCumMinCumDiffOverride;
            double oldSlope = settingsData.Slope;
            settingsData.Slope = Slope;
            double oldMSE = settingsData.MSE;
            settingsData.MSE = MSE;
            double oldWindowFactor = settingsData.WindowFactor;
            settingsData.WindowFactor = WindowFactor;
            bool oldIsSmart = settingsData.IsSmart;
            settingsData.IsSmart = IsSmart;

            // Audit events are added in this fixed order, which differs from the assignment order
            // above.
            if (oldCoeffSecondOrder != CoeffSecondOrder)
                _auditRepository.AddAuditEvent(
                    eventType: "CoeffSecondOrderChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Coefficient Second Order to {CoeffSecondOrder}");

            if (oldCoeffFirstOrder != CoeffFirstOrder)
                _auditRepository.AddAuditEvent(
                    eventType: "CoeffFirstOrderChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Coefficient First Order to {CoeffFirstOrder}");

            if (oldDeltaViscOverViscOnSet != DeltaViscOverViscOnSet)
                _auditRepository.AddAuditEvent(
                    eventType: "DeltaViscOverViscOnSetChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Delta Viscosity Over Viscosity Onset to {DeltaViscOverViscOnSet}");

            if (oldMaxFailPct != MaxFailPct)
                _auditRepository.AddAuditEvent(
                    eventType: "MaxFailPctChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Maximum Fail Percentage to {MaxFailPct}");

            // On double? the lifted != treats two nulls as equal and null against a number as
            // different. Going from null to 0.995 logs an event, and a value reset to null logs a
            // message with an empty value.
            if (oldMinReprocessRSquaredOverride != MinReprocessRSquaredOverride)
                _auditRepository.AddAuditEvent(
                    eventType: "MinReprocessRSquaredOverrideChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Minimum Reprocess R-Squared Override to {MinReprocessRSquaredOverride}");

            if (oldMaxCumMinCumDiffOverride != MaxCumMinCumDiffOverride)
                _auditRepository.AddAuditEvent(
                    eventType: "MaxCumMinCumDiffOverrideChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Max Cum-Min Cum Difference Override to {MaxCumMinCumDiffOverride}");

            if (oldMaxFailPctOverride != MaxFailPctOverride)
                _auditRepository.AddAuditEvent(
                    eventType: "MaxFailPctOverrideChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Maximum Fail Percentage Override to {MaxFailPctOverride}");

            if (oldDeltaViscOverViscOverride != DeltaViscOverViscOverride)
                _auditRepository.AddAuditEvent(
                    eventType: "DeltaViscOverViscOverrideChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Delta Viscosity Over Viscosity Override to {DeltaViscOverViscOverride}");

            if (oldSlope != Slope)
                _auditRepository.AddAuditEvent(
                    eventType: "SlopeChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Slope to {Slope}");

            if (oldMSE != MSE)
                _auditRepository.AddAuditEvent(
                    eventType: "MSEChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed MSE to {MSE}");

            if (oldWindowFactor != WindowFactor)
                _auditRepository.AddAuditEvent(
                    eventType: "WindowFactorChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Window Factor to {WindowFactor}");

            // The bool is logged as "enabled" or "disabled" rather than True or False.
            if (oldIsSmart != IsSmart)
                _auditRepository.AddAuditEvent(
                    eventType: "IsSmartChanged",
                    eventUser: Environment.UserName,
                    eventComment: $"User changed Smart Processing to {(IsSmart ? "enabled" : "disabled")}");
        }
    }
}
