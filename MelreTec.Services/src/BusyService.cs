using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace MelreTec.Services
{
    /// <summary>
    /// Defines a service that tracks application busy states for asynchronous operations.
    /// </summary>
    public interface IBusyService : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets a value indicating whether the application is currently busy.
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Gets a value indicating whether cancellation has been requested for the current work.
        /// </summary>
        bool CanCancel { get; }

        /// <summary>
        /// Gets an optional message shown to the user while the application is busy.
        /// </summary>
        string? Message { get; }

        /// <summary>
        /// Runs the supplied work and marks the service as busy while that work is in progress.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="work">
        /// The work.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/><see cref="bool"/> indicating whether the work was started.
        /// </returns>
        Task<bool> RunAsync(string message, Func<Task> work);

        /// <summary>
        /// Runs the supplied cancellable work and marks the service as busy while that work is in progress.
        /// </summary>
        /// <param name="message">
        /// The optional message displayed during the operation.
        /// </param>
        /// <param name="work">
        /// The work to execute. The provided token can be used to stop the operation when cancellation is requested.
        /// </param>
        /// <returns>
        /// A task that completes with <see langword="true"/> when the work was started; otherwise
        /// <see langword="false"/> if another operation is already running.
        /// </returns>
        Task<bool> RunAsync(string message, Func<CancellationToken, Task> work, bool allowCancel = false);

        /// <summary>
        /// Updates the active operation's feedback message without starting or stopping the busy state.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        void UpdateMessage(string message);

        /// <summary>
        /// Requests cancellation of the active operation when cancellation is supported.
        /// </summary>
        void RequestCancel();
    }

    /// <summary>
    /// Provides a single application-wide busy state that can be bound by UI controls while
    /// long-running operations execute.
    /// </summary>
    public sealed class BusyService : IBusyService
    {
        /// <summary>
        /// These back the bindable properties. Each change raises PropertyChanged on whichever
        /// thread sets it.
        /// </summary>
        private bool _isBusy;
        private bool _canCancel;
        private string? _message;
        private CancellationTokenSource? _cancellation;

        /// <summary>
        /// Raised when a busy state property changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Gets a value indicating whether an operation is currently running.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Setting the same value raises no notification, so resetting an idle service
                // stays silent.
                if (_isBusy == value)
                {
                    return;
                }

                _isBusy = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current operation can be cancelled.
        /// </summary>
        public bool CanCancel
        {
            get => _canCancel;
            private set
            {
                if (_canCancel == value)
                {
                    return;
                }

                _canCancel = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanCancel)));
            }
        }

        /// <summary>
        /// Gets feedback for the current operation; this can be updated while it is running.
        /// </summary>
        public string? Message
        {
            get => _message;
            private set
            {
                if (_message == value)
                {
                    return;
                }

                _message = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
            }
        }

        /// <summary>
        /// Runs the supplied task and keeps the application marked as busy until it finishes.
        /// If another operation is already active, the new operation is rejected without changing
        /// the current busy state.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="work">
        /// The work.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/>
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The exception.
        /// </exception>
        public Task<bool> RunAsync(string message, Func<Task> work)
        {
            ArgumentNullException.ThrowIfNull(work);

            // This wrapper ignores the token and disables cancellation, so RequestCancel has no
            // effect during this run.
            return RunAsync(message, _ => work(), allowCancel: false);
        }

        /// <summary>
        /// Runs the supplied cancellable work and keeps the application marked as busy until it finishes.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="work">
        /// The work.
        /// </param>
        /// <param name="allowCancel">
        /// The allow cancel.
        /// </param>
        /// <returns>
        /// A <see cref="Task{TResult}"/>
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The exception.
        /// </exception>
        public async Task<bool> RunAsync(
            string message,
            Func<CancellationToken, Task> work,
            bool allowCancel = false)
        {
            ArgumentNullException.ThrowIfNull(work);

            // A rejected call leaves the running operation's message, cancel flag and token source
            // untouched.
            if (IsBusy)
            {
                return false;
            }

            // Each run gets a new source, so a cancel request from an earlier run cannot reach
            // this one.
            var cancellation = new CancellationTokenSource();
            _cancellation = cancellation;
            // Message and CanCancel are set before IsBusy, so anything reacting to IsBusy already
            // sees them.
            Message = message;
            CanCancel = allowCancel;
            IsBusy = true;

            try
            {
                // Continuing on the captured context keeps the property resets in the finally
                // block on the caller's thread, usually the UI thread. Exceptions from the work,
                // including OperationCanceledException, propagate after the reset, so true means
                // the work completed normally.
                await work(cancellation.Token).ConfigureAwait(true);
                return true;
            }
            finally
            {
                // The reset sits in finally, so the busy state clears even when the work throws.
                IsBusy = false;
                CanCancel = false;
                Message = null;
                // The field is cleared before Dispose, so later RequestCancel calls find nothing
                // to cancel.
                _cancellation = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Updates the current operation's feedback message without starting or stopping busy handling.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        public void UpdateMessage(string message)
        {
            // There is no busy check. A message set while idle stays until the next run replaces
            // it.
            Message = message;
        }
        /// <summary>
        /// Requests cancellation of the current operation when cancellation is enabled.
        /// </summary>
        public void RequestCancel()
        {
            // This does nothing unless the current run allowed cancellation. CanCancel is always
            // false while idle.
            if (!CanCancel)
            {
                return;
            }

            try
            {
                // Cancel only signals the token, and the work stops only if it observes the token.
                _cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The operation completed between the button state and cancellation request.
            }
        }
    }
}
