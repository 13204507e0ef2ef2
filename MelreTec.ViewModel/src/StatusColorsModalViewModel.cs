using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using Caliburn.Micro;
using DevExpress.Mvvm;
using MelreTec.Common;
using MelreTec.ViewModel.Shell;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Backing state for the PASS/FAIL/Priming custom-color modal. Each row edits a
    /// single BASE color chosen by the user and hands it to <see cref="ThemeManager"/>.
    /// A null row means "Classic" and the regime keeps its default status color.
    /// </summary>
    public class StatusColorsModalViewModel : ViewAware
    {
        // The neutral mid-grey is Priming's BASE: #808080.
        internal static readonly System.Windows.Media.Color DefaultPassBase = MelreTec.Common.StatusColorPresets.Classic.PassBase;
        /// <summary>
        /// Pass and Fail defaults come from the Classic preset. Priming has no preset entry, so its
        /// default is fixed here.
        /// </summary>
        internal static readonly System.Windows.Media.Color DefaultFailBase = MelreTec.Common.StatusColorPresets.Classic.FailBase;
        internal static readonly System.Windows.Media.Color DefaultPrimingBase = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#808080");

        private Color _passPick;
        private Color _failPick;
        private Color _primingPick;

        // The one-tap palette-preset library, built once per modal instance for the current theme.
        public IReadOnlyList<StatusColorPresetOption> Presets { get; } = BuildPresets();

        public StatusColorsModalViewModel()
        {
            // Seed the swatches from the persisted choice (or the Classic default when
            // none is stored), so reopening the modal shows the actual current color.
            _passPick = MelreTec.Common.ThemeManager.Instance.CustomPassColor ?? DefaultPassBase;
            _failPick = MelreTec.Common.ThemeManager.Instance.CustomFailColor ?? DefaultFailBase;
            _primingPick = MelreTec.Common.ThemeManager.Instance.CustomPrimingColor ?? DefaultPrimingBase;

            ResetPassCommand = new DelegateCommand(() => Reset(StatusColorKind.Pass));
            ResetFailCommand = new DelegateCommand(() => Reset(StatusColorKind.Fail));
            ResetPrimingCommand = new DelegateCommand(() => Reset(StatusColorKind.Priming));
            ResetAllCommand = new DelegateCommand(ResetAll);
            ApplyPresetCommand = new DelegateCommand<StatusColorPresetOption>(ApplyPreset);
        }

        /// <summary>PASS base color. Changing it applies the whole derived pass regime.</summary>
        public Color PassPick
        {
            get => _passPick;
            set
            {
                // The guard skips only when the value is unchanged and a custom base is already
                // stored. Picking the Classic default while the row is Classic still applies it,
                // which turns the row custom.
                if (_passPick == value && IsPassCustom) return;
                _passPick = value;
                Apply(StatusColorKind.Pass, value);
            }
        }

        /// <summary>FAIL base color. Changing it applies the whole derived fail regime.</summary>
        public Color FailPick
        {
            get => _failPick;
            set
            {
                if (_failPick == value && IsFailCustom) return;
                _failPick = value;
                Apply(StatusColorKind.Fail, value);
            }
        }

        /// <summary>Priming base color. Changing it applies the derived priming regime.</summary>
        public Color PrimingPick
        {
            get => _primingPick;
            set
            {
                if (_primingPick == value && IsPrimingCustom) return;
                _primingPick = value;
                Apply(StatusColorKind.Priming, value);
            }
        }

        /// <summary><c>true</c> while a Pass base is in effect (not Classic).</summary>
        public bool IsPassCustom => ThemeManager.Instance.CustomPassColor.HasValue;

        /// <summary><c>true</c> while a Fail base is in effect (not Classic).</summary>
        public bool IsFailCustom => ThemeManager.Instance.CustomFailColor.HasValue;

        /// <summary><c>true</c> while a Priming base is in effect (not Classic).</summary>
        public bool IsPrimingCustom => ThemeManager.Instance.CustomPrimingColor.HasValue;

        public ICommand ResetPassCommand { get; }
        public ICommand ResetFailCommand { get; }
        public ICommand ResetPrimingCommand { get; }
        public ICommand ResetAllCommand { get; }
        public ICommand ApplyPresetCommand { get; }

        /// <summary>
        /// ThemeManager is updated before NotifyRow because the IsXxxCustom getters read
        /// ThemeManager, not a local field.
        /// </summary>
        private void Apply(StatusColorKind kind, Color baseColor)
        {
            ThemeManager.Instance.SetCustomStatusColor(kind, baseColor);
            Persist(kind, baseColor);
            // Each single-row change is flushed straight away. Only ResetAll batches its writes
            // into one flush.
            StatusColorPreferenceStore.Flush();
            NotifyRow(kind);
        }

        /// <summary>
        /// Pass false for flush only when the caller flushes once itself after several resets.
        /// </summary>
        private void Reset(StatusColorKind kind, bool flush = true)
        {
            // Passing null clears the override, so the row reports Classic (IsXxxCustom becomes
            // false).
            ThemeManager.Instance.SetCustomStatusColor(kind, null);
            Persist(kind, null);
            if (flush) StatusColorPreferenceStore.Flush();

            // Snap the swatch back to the Classic default too, so the picker never
            // shows a stale custom color for a row that is no longer overridden.
            switch (kind)
            {
                case StatusColorKind.Pass: _passPick = DefaultPassBase; break;
                case StatusColorKind.Fail: _failPick = DefaultFailBase; break;
                case StatusColorKind.Priming: _primingPick = DefaultPrimingBase; break;
            }
            NotifyRow(kind);
        }

        /// <summary>
        /// Each row is reset without flushing, then one flush writes all three.
        /// </summary>
        private void ResetAll()
        {
            Reset(StatusColorKind.Pass, false);
            Reset(StatusColorKind.Fail, false);
            Reset(StatusColorKind.Priming, false);
            StatusColorPreferenceStore.Flush();
        }

        private void ApplyPreset(StatusColorPresetOption preset)
        {
            // A null preset, such as an unbound command parameter, is ignored.
            if (preset is null) return;
            // Palette PASS/FAIL only - Priming has no preset. A preset without a base color
            // (Classic) resets the row instead.
            if (preset.Pass is Color pass) PassPick = pass; else Reset(StatusColorKind.Pass, true);
            if (preset.Fail is Color fail) FailPick = fail; else Reset(StatusColorKind.Fail, true);
        }

        /// <summary>
        /// A kind outside the three cases persists nothing.
        /// </summary>
        private static void Persist(StatusColorKind kind, Color? color)
        {
            switch (kind)
            {
                case StatusColorKind.Pass: StatusColorPreferenceStore.SetPass(color); break;
                case StatusColorKind.Fail: StatusColorPreferenceStore.SetFail(color); break;
                case StatusColorKind.Priming: StatusColorPreferenceStore.SetPriming(color); break;
            }
        }

        /// <summary>
        /// Both properties are raised because IsXxxCustom has no backing field. Bindings only
        /// re-read it when told to.
        /// </summary>
        private void NotifyRow(StatusColorKind kind)
        {
            switch (kind)
            {
                case StatusColorKind.Pass:
                    NotifyOfPropertyChange(nameof(PassPick));
                    NotifyOfPropertyChange(nameof(IsPassCustom));
                    break;
                case StatusColorKind.Fail:
                    NotifyOfPropertyChange(nameof(FailPick));
                    NotifyOfPropertyChange(nameof(IsFailCustom));
                    break;
                case StatusColorKind.Priming:
                    NotifyOfPropertyChange(nameof(PrimingPick));
                    NotifyOfPropertyChange(nameof(IsPrimingCustom));
                    break;
            }
        }

        /// <summary>
        /// Builds the card list from the shared <see cref="StatusColorPresets"/> library. Each card's
        /// swatches are the derived Marker brushes for the current theme rather than bare base colors.
        /// </summary>
        private static IReadOnlyList<StatusColorPresetOption> BuildPresets()
        {
            // The theme is read once when the instance is built, so the card swatches show the
            // shades for the theme that was active at construction.
            var dark = ThemeManager.Instance.IsDarkMode;
            var options = new List<StatusColorPresetOption>();
            // Classic cards get null Pass and Fail. ApplyPreset turns those nulls into row resets.
            foreach (var p in StatusColorPresets.All)
                options.Add(new StatusColorPresetOption
                {
                    Name = p.Name,
                    Rationale = p.Rationale,
                    Pass = p.IsClassic ? (Color?)null : p.PassBase,
                    Fail = p.IsClassic ? (Color?)null : p.FailBase,
                    PassSwatch = StatusColorDerivation.FrozenBrush(p.Marker(StatusColorKind.Pass, dark)),
                    FailSwatch = StatusColorDerivation.FrozenBrush(p.Marker(StatusColorKind.Fail, dark)),
                });
            return options;
        }
    }

    /// <summary>
    /// One card in the color-preset library. <see cref="Pass"/>/<see cref="Fail"/> are the BASE
    /// colors applied on one-tap (null for Classic). <see cref="PassSwatch"/>/<see cref="FailSwatch"/>
    /// are frozen swatches rendering the derived <i>Marker</i> shade.
    /// </summary>
    public class StatusColorPresetOption
    {
        public string Name { get; set; }
        public string Rationale { get; set; }
        public Color? Pass { get; set; }
        public Color? Fail { get; set; }
        public System.Windows.Media.Brush PassSwatch { get; set; }
        public System.Windows.Media.Brush FailSwatch { get; set; }
    }

    /// <summary>
    /// Command wrapper built from delegates. With no CanExecuteDelegate the command is always
    /// enabled.
    /// </summary>
    public class SimpleCommand : ICommand
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public SimpleCommand(Action<object> pExecuteMethod)
        {
            this.ExecuteDelegate = pExecuteMethod;
        }

        /// <summary>
        /// Method to check whether the Command can be executed
        /// </summary>
        public Predicate<object> CanExecuteDelegate { get; set; }

        /// <summary>
        /// Method to be executed
        /// </summary>
        public Action<object> ExecuteDelegate { get; set; }

        /// <summary>
        /// Checks if command can be executes
        /// </summary>
        /// <param name="parameter">Parameter used by command</param>
        /// <returns>Return true or false</returns>
        public bool CanExecute(object parameter)
        {
            if (CanExecuteDelegate != null)
                return CanExecuteDelegate(parameter);

            // if there is no can execute default to true
            return true;
        }
        #region ICommand Members

        /// <summary>
        /// Event handler
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Subscribers are forwarded to CommandManager.RequerySuggested, so WPF decides when
            // CanExecute is re-queried. There is no explicit raise method.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Executes command
        /// </summary>
        /// <param name="parameter">Parameter used by command</param>
        public void Execute(object parameter)
        {
            // With no ExecuteDelegate, Execute does nothing.
            if (ExecuteDelegate != null)
                ExecuteDelegate(parameter);
        }
        #endregion
    }
}
