using System;
using System.Diagnostics;

using AppCurrent = System.Windows.Application;

namespace Wpf.Core.Helpers;
internal static class AppProcessHelper
{
    private static Process process;
    private static bool isRestartDisabled;
    private static bool canRestart;

    public static Process GetProcess
        => process
        ??= new Process
        {
            StartInfo =
            {
                FileName = GetExecutablePath(),
                UseShellExecute = true,
            }
        };

    /// <summary>
    /// Gets the path of the currently running executable.
    /// </summary>
    /// <returns>
    /// The path of the executable file that started the currently executed process. 
    /// Returns empty if the path can't be found
    /// </returns>
    private static string GetExecutablePath()
    {
        string filePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (filePath == null)
        {
            filePath = Environment.ProcessPath ?? string.Empty;
        }

        return filePath;
    }

    public static void BeginReStart()
    {
        // Create the start info now, while the running process can still report its own path.
        _ = GetProcess;

        // Decided once here; a later PreventRestart(false) does not re-enable it, but
        // PreventRestart() still cancels it.
        canRestart = !isRestartDisabled;
        AppCurrent.Current.Shutdown();
    }

    public static void PreventRestart(bool state = true)
    {
        isRestartDisabled = state;
        if (state)
        {
            canRestart = false;
        }
    }

    public static void RestartIfRequired(int exitCode = 0)
    {
        // Without an earlier BeginReStart, process is null and the app only shuts down with
        // exitCode.
        if (canRestart && process is not null)
        {
            process.Start();
        }
        else
        {
            AppCurrent.Current.Shutdown(exitCode);
        }
    }
}
