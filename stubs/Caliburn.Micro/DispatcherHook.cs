// Stands in for Caliburn.Micro 3: the WPF dispatcher side of Execute (only reached when the UI runs).
using System.Windows.Threading;

namespace Caliburn.Micro
{
    internal static class DispatcherHook
    {
        public static void Install()
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Execute.SetUIThreadHook(action => dispatcher.Invoke(action), () => dispatcher.CheckAccess());
        }
    }
}
