/*
 * Declares a busy-state service that runs async work under a message. Its IsBusy, Message and
 * CanCancel values can be observed through property change notifications.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace MelreTec.Services
{
    public interface IBusyService : INotifyPropertyChanged
    {
        bool IsBusy { get; }
        string Message { get; }
        bool CanCancel { get; }
        Task<bool> RunAsync(string message, Func<Task> work);
        /// <summary>
        /// The token-taking overload can be cancelled only when allowCancel is passed as true,
        /// since it defaults to false.
        /// </summary>
        Task<bool> RunAsync(string message, Func<System.Threading.CancellationToken, Task> work, bool allowCancel = false);
        void UpdateMessage(string message);
        void RequestCancel();
    }
}
