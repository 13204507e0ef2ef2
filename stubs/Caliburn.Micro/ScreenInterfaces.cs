// Stands in for Caliburn.Micro 3: IHaveDisplayName, IActivate, IDeactivate, IClose, IGuardClose, IScreen,
// ActivationEventArgs and DeactivationEventArgs.
using System;

namespace Caliburn.Micro
{
    /// <summary>
    /// Has a name to show (a window title, for example).
    /// </summary>
    public interface IHaveDisplayName
    {
        string DisplayName { get; set; }
    }

    /// <summary>
    /// Can be activated.
    /// </summary>
    public interface IActivate
    {
        bool IsActive { get; }

        void Activate();

        event EventHandler<ActivationEventArgs> Activated;
    }

    /// <summary>
    /// Can be deactivated, and closed while deactivating.
    /// </summary>
    public interface IDeactivate
    {
        event EventHandler<DeactivationEventArgs> AttemptingDeactivation;

        void Deactivate(bool close);

        event EventHandler<DeactivationEventArgs> Deactivated;
    }

    /// <summary>
    /// Can ask to be closed.
    /// </summary>
    public interface IClose
    {
        void TryClose(bool? dialogResult = null);
    }

    /// <summary>
    /// Tells, through the callback, whether it may close.
    /// </summary>
    public interface IGuardClose : IClose
    {
        void CanClose(Action<bool> callback);
    }

    /// <summary>
    /// A screen: named, activated, deactivated and closed by its conductor or window.
    /// </summary>
    public interface IScreen : IHaveDisplayName, IActivate, IDeactivate, IGuardClose, INotifyPropertyChangedEx
    {
    }

    public class ActivationEventArgs : EventArgs
    {
    }

    public class DeactivationEventArgs : EventArgs
    {
    }
}
