/*
 * Adds Application extension methods that forward to AppProcessHelper's static restart state,
 * ignoring the app instance itself.
 */
using Wpf.Core.Helpers;

namespace System.Windows;
public static class ApplicationExtension
{
    public static void PreventRestart(this Application app, bool state = true)
    {
        AppProcessHelper.PreventRestart(state);
    }
    /// <summary>
    /// Starts a new copy of the executable only if a restart was begun and not prevented; otherwise
    /// shuts down with exit code 0.
    /// </summary>
    public static void RestartIfRequired(this Application app)
    {
        AppProcessHelper.RestartIfRequired();
    }
}
