// Stands in for Caliburn.Micro 3: Screen.
using System;

namespace Caliburn.Micro
{
    /// <summary>
    /// A view-aware model with a display name, activation, deactivation and closing.
    /// </summary>
    public class Screen : ViewAware, IScreen
    {
        private string _displayName;
        private bool _isActive;

        public Screen()
        {
            _displayName = GetType().FullName;
        }

        public virtual string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                NotifyOfPropertyChange(nameof(DisplayName));
            }
        }

        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                _isActive = value;
                NotifyOfPropertyChange(nameof(IsActive));
            }
        }

        /// <summary>
        /// True once the first activation has run OnInitialize.
        /// </summary>
        private bool IsInitialized { get; set; }

        public event EventHandler<ActivationEventArgs> Activated;

        public event EventHandler<DeactivationEventArgs> AttemptingDeactivation;

        public event EventHandler<DeactivationEventArgs> Deactivated;

        public void Activate()
        {
            if (IsActive)
            {
                return;
            }
            if (!IsInitialized)
            {
                IsInitialized = true;
                OnInitialize();
            }
            IsActive = true;
            OnActivate();
            Activated?.Invoke(this, new ActivationEventArgs());
        }

        public void Deactivate(bool close)
        {
            if (!IsActive && !(close && IsInitialized))
            {
                return;
            }
            AttemptingDeactivation?.Invoke(this, new DeactivationEventArgs());
            IsActive = false;
            OnDeactivate(close);
            Deactivated?.Invoke(this, new DeactivationEventArgs());
        }

        /// <summary>
        /// Answers true; override to refuse closing.
        /// </summary>
        public virtual void CanClose(Action<bool> callback)
        {
            callback(true);
        }

        /// <summary>
        /// Closes the window attached to this screen, with the dialog result when one is given.
        /// </summary>
        public virtual void TryClose(bool? dialogResult = null)
        {
            object view = GetView();
            if (view != null)
            {
                WpfViews.CloseView(view, dialogResult);
            }
        }

        /// <summary>
        /// Called on the first activation.
        /// </summary>
        protected virtual void OnInitialize()
        {
        }

        /// <summary>
        /// Called on each activation.
        /// </summary>
        protected virtual void OnActivate()
        {
        }

        /// <summary>
        /// Called on each deactivation.
        /// </summary>
        protected virtual void OnDeactivate(bool close)
        {
        }
    }
}
