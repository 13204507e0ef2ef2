using System;
using System.Windows.Input;
using Caliburn.Micro;

namespace MelreTec.ViewModel.Shell
{
    /// <summary>
    /// One row of the left-hand rail: the shell's visible map of the analysis pipeline.
    /// </summary>
    public sealed class PipelineStep : PropertyChangedBase
    {
        private readonly ShellViewModel _shell;
        private readonly Func<bool> _isDone;
        private readonly Func<string> _doneCaption;
        private readonly string _lockedCaption;
        private readonly string _todoCaption;
        private bool _isStale;

        /// <summary>
        /// isDone and doneCaption are evaluated on every read of IsDone, Marker and Caption. The
        /// rail therefore updates only when Refresh raises those properties.
        /// </summary>
        public PipelineStep(
            ShellViewModel shell,
            ModuleDescription module,
            int number,
            string displayName,
            Func<bool> isDone,
            Func<string> doneCaption,
            string lockedCaption,
            string todoCaption,
            bool showSeparator)
        {
            _shell = shell;
            Module = module;
            Number = number;
            DisplayName = displayName;
            _isDone = isDone;
            _doneCaption = doneCaption;
            _lockedCaption = lockedCaption;
            _todoCaption = todoCaption;
            ShowSeparator = showSeparator;
        }

        public ModuleDescription Module { get; }
        public int Number { get; }
        public string DisplayName { get; }

        /// <summary>
        /// Whether the rail draws a separator at this step.
        /// </summary>
        public bool ShowSeparator { get; }

        /// <summary>
        /// Compared by reference: the step is current only when the shell holds this exact
        /// ModuleDescription instance.
        /// </summary>
        public bool IsCurrent => ReferenceEquals(_shell.SelectedModule, Module);

        public bool IsDone => _isDone();

        // A disabled module is locked, unless it is the one already open.
        public bool IsLocked => !Module.IsEnabled && !IsCurrent;

        public bool IsUnlocked => !IsLocked;

        /// <summary>
        /// Set by the shell when the step's results need refreshing.
        /// </summary>
        public bool IsStale
        {
            get => _isStale;
            set
            {
                // The early return keeps a repeated assignment from raising notifications.
                if (_isStale == value) return;
                _isStale = value;
                NotifyOfPropertyChange(nameof(IsStale));
                NotifyOfPropertyChange(nameof(Caption));
            }
        }

        /// <summary>
        /// The number until the step's been done — afterwards it becomes a ✓.
        /// </summary>
        public string Marker => IsDone ? "✓" : Number.ToString();

        public string Caption
        {
            get
            {
                // Locked takes priority over stale, and stale over done or to-do. A stale step
                // that is done still shows ✓ as its Marker.
                if (IsLocked) return _lockedCaption;
                if (IsStale) return "Needs refresh";
                return IsDone ? _doneCaption() : _todoCaption;
            }
        }

        public ICommand NavigateClicked => CommandCache.GetOrCreate(this, nameof(NavigateClicked), _ => Navigate());

        private void Navigate()
        {
            if (IsLocked) return;

            // Already on this step: re-open its import dialog instead.
            if (IsCurrent)
            {
                (Module.ModuleItem as DataSelectionWorkflowViewModel)?.ShowImportDatabaseModal();
                return;
            }

            // Nothing here raises notifications for this change. IsCurrent and the other computed
            // properties update when Refresh is called.
            _shell.SelectedModule = Module;
        }

        /// <summary>
        /// Re-raises every computed property, because none of them can notify on their own. IsStale
        /// is left out because its setter already notifies.
        /// </summary>
        public override void Refresh()
        {
            NotifyOfPropertyChange(nameof(IsCurrent));
            NotifyOfPropertyChange(nameof(IsDone));
            NotifyOfPropertyChange(nameof(IsLocked));
            NotifyOfPropertyChange(nameof(IsUnlocked));
            NotifyOfPropertyChange(nameof(Marker));
            NotifyOfPropertyChange(nameof(Caption));
        }
    }
}
