/*
 * A minimal IScreen base for workflow steps. Activate and Deactivate only flip IsActive, and
 * PrevIsActive records whether the step was just deactivated. The declared events are never
 * raised, and TryClose and CanClose return without acting.
 */
using Caliburn.Micro;
using System;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Base class for all step view models
    /// </summary>
    public class WorkflowViewModelBase : PropertyChangedBase, IScreen
    {
        private bool _isActive;
        public string DisplayName { get; set; }
        public bool PrevIsActive { get; set; }

        /// <summary>
        /// Virtual, so an override that skips the base call leaves both flags unchanged.
        /// </summary>
        public virtual void Activate()
        {
            PrevIsActive = false;
            IsActive = true;
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
            }
        }

        public event EventHandler<ActivationEventArgs> Activated;

        /// <summary>
        /// The close argument is ignored, so closing and deactivating set the same flags.
        /// </summary>
        public void Deactivate(bool close)
        {
            PrevIsActive = true;
            IsActive = false;
        }

        public event EventHandler<DeactivationEventArgs> AttemptingDeactivation;
        public event EventHandler<DeactivationEventArgs> Deactivated;

        public void TryClose(bool? dialogResult = null)
        {
            return;
        }

        /// <summary>
        /// Returns without invoking the callback.
        /// </summary>
        public void CanClose(Action<bool> callback)
        {
            return;
        }
    }
}
