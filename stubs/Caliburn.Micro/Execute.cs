// Stands in for Caliburn.Micro 3: Execute (runs work on the UI thread through a hook).
using System;

namespace Caliburn.Micro
{
    /// <summary>
    /// Runs actions on the UI thread. The bootstrapper installs the marshalling hook from the
    /// WPF dispatcher; until then every action runs at once on the calling thread.
    /// </summary>
    internal static class Execute
    {
        private static Action<Action> _onUIThread;
        private static Func<bool> _checkAccess;

        /// <summary>
        /// Installs the marshalling hook: onUIThread runs an action on the UI thread and waits,
        /// checkAccess tells whether the caller is on it. Null arguments remove the hook.
        /// </summary>
        public static void SetUIThreadHook(Action<Action> onUIThread, Func<bool> checkAccess)
        {
            _onUIThread = onUIThread;
            _checkAccess = checkAccess;
        }

        /// <summary>
        /// Installs the hook from the WPF dispatcher of the calling thread.
        /// </summary>
        public static void InitializeWithDispatcher()
        {
            DispatcherHook.Install();
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it; without a hook, or when already on
        /// the UI thread, it runs at once.
        /// </summary>
        public static void OnUIThread(this Action action)
        {
            if (_onUIThread == null || _checkAccess == null || _checkAccess())
            {
                action();
            }
            else
            {
                _onUIThread(action);
            }
        }
    }
}
