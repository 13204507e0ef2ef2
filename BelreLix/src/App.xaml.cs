/*
 * Sets up process-wide settings, theme and status colours when the application is constructed,
 * hooks crash handlers at startup, and releases resources at exit. Unhandled exceptions come in by
 * two routes: dispatcher exceptions reach ShowUnhandledException, which lets the user keep working
 * or close, while exceptions from other threads reach CurrentDomainOnUnhandledException, which
 * always ends the application. The two bool fields are shared by these handlers to stop dialogs
 * from stacking up and to turn repeated failures into a fatal close. When a managed dialog cannot
 * be shown, a plain message box on its own STA thread is used instead.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommonServiceLocator;
using DevExpress.Xpf.Core;
using MelreTec.Common;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.View.Shell;
using MelreTec.ViewModel.Shell;
using GaldeBex;
using ThemeManager = MelreTec.Common.ThemeManager;

namespace BelreLix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// True only while the recoverable-error dialog is open; an exception that arrives during
        /// that time is handled as fatal rather than opening a second dialog.
        /// </summary>
        bool _showingUnhandledError;
        /// <summary>
        /// Set once any fatal path begins and never reset, so later dispatcher exceptions are
        /// marked handled and ignored while shutdown runs.
        /// </summary>
        bool _fatalCloseStarted;

        public App()
        {
            // Makes legacy code-page encodings available to Encoding.GetEncoding, which .NET Core
            // and later do not provide by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            ReportStaging.ApplicationFolderName = "MelreTec Clariti";
            LicenseService.PrewarmLicenseStatus();

            FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;
            CompatibilitySettings.AllowThemePreload = true;
            ThemeManager.Instance.SetCustomStatusColors(
                StatusColorPreferenceStore.LoadPass(),
                StatusColorPreferenceStore.LoadFail(),
                StatusColorPreferenceStore.LoadPriming());

            // Load saved theme (Light or Dark) so logo and status colors use correct theme-specific assets
            ThemeManager.ApplyTheme(ThemePreferenceStore.LoadTheme());
            StartupTimingLog.Mark("Theme applied");
            StartupTimingLog.Mark("App constructed");
        }
        

        void App_OnStartup(object sender, StartupEventArgs e)
        {
            StartupTimingLog.Mark("Startup event");

            // Show early-startup splash as soon as the native Application.Startup
            // event fires, covering the time the bootstrapper needs to configure
            // the container and build the ShellViewModel.
            StartupOverlayHost.StartEarly();

            // Exceptions on the UI dispatcher take the recoverable path; exceptions on other
            // threads take the fatal path below.
            Current.DispatcherUnhandledException += AppDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
        }

        void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Close the early-startup overlay (if still showing) before we try
            // to show the exception dialog.  This path fires for exceptions
            // outside the WPF dispatcher, where DispatcherUnhandledException
            // never fires.
            StartupOverlayHost.TakeEarly()?.Close();

            // ExceptionObject need not be an Exception, so the message falls back to its ToString
            // and then to a fixed text.
            var exception = e.ExceptionObject as Exception;
            var message = exception?.Message ?? e.ExceptionObject?.ToString() ?? "An unknown error occurred.";
            var title = exception?.TargetSite?.ToString() ?? "Unexpected error";
            var dispatcher = Application.Current?.Dispatcher;
            // CheckAccess is false on a background thread, so the dialog is marshalled to the UI
            // thread; with no dispatcher, or when already on it, the else branch runs inline.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // The main thread may be blocked; do not wait forever for it,
                // fall back to a plain message box and exit instead.
                try
                {
                    // Send priority puts the delegate ahead of queued work, and the 10-second
                    // limit makes Invoke throw TimeoutException if the UI thread never runs it.
                    dispatcher.Invoke(() =>
                    {
                        // Set before the dialog so dispatcher exceptions raised while it is open
                        // are ignored instead of opening more dialogs.
                        _fatalCloseStarted = true;
                        try
                        {
                            new DialogService().ShowError("Clariti has to close", message, exception?.ToString());
                        }
                        catch (Exception)
                        {
                            ShowFatalErrorOnSeparateThread(message, exception?.ToString());
                        }

                        // Called before Shutdown, whose OnExit calls RestartIfRequired.
                        Current?.PreventRestart(true);
                        Application.Current?.Shutdown();
                    }, DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(10));
                }
                catch (TimeoutException)
                {
                    MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Ends the process with exit code 1 without waiting any longer for the UI
                    // thread.
                    Environment.Exit(1);
                }
            }
            else
            {
                _fatalCloseStarted = true;
                try
                {
                    new DialogService().ShowError("Clariti has to close", message, exception?.ToString());
                }
                catch (Exception)
                {
                    ShowFatalErrorOnSeparateThread(message, exception?.ToString());
                }

                Current?.PreventRestart(true);
                Application.Current?.Shutdown();
            }
        }

        void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ShowUnhandledException(e);
        }

        void ShowUnhandledException(DispatcherUnhandledExceptionEventArgs e)
        {
            // Marked handled in every branch, including the ignored and fatal ones, so WPF does
            // not end the process itself.
            e.Handled = true;

            if (_fatalCloseStarted)
                return;

            // If the native fatal-error path ever raced us, close the early
            // overlay before showing a managed dialog.
            StartupOverlayHost.TakeEarly()?.Close();

            // Reaching this with the flag set means a new exception arrived while the dialog from
            // an earlier one was still open.
            if (_showingUnhandledError)
            {
                CloseAfterFatalError(e.Exception);
                return;
            }

            _showingUnhandledError = true;
            UnhandledErrorChoice choice;
            try
            {
                var dialogService = new DialogService();
                choice = dialogService.ShowUnhandledError(
                    "Clariti ran into a problem",
                    "You can keep working, but if this happens again the safest option is to close Clariti. " +
                    "Unsaved changes are lost when it closes.",
                    pDetails: e.Exception.ToString());
            }
            catch (Exception)
            {
                // The dialog itself failed, so the fatal path takes over unless another path has
                // already begun shutting down.
                if (!_fatalCloseStarted)
                {
                    CloseAfterFatalError(e.Exception);
                }
                return;
            }
            finally
            {
                // Cleared even after a fatal close; _fatalCloseStarted then blocks any further
                // dialogs.
                _showingUnhandledError = false;
            }

            // Any other choice simply returns and the user keeps working.
            if (choice == UnhandledErrorChoice.Close && !_fatalCloseStarted)
            {
                Current.Shutdown();
            }
        }

        void CloseAfterFatalError(Exception exception)
        {
            // Set before the blocking message box so dispatcher exceptions raised meanwhile are
            // ignored.
            _fatalCloseStarted = true;
            ShowFatalErrorOnSeparateThread(
                "Clariti ran into a problem it cannot recover from and has to close. Unsaved changes are lost.",
                exception?.ToString());
            Current?.PreventRestart(true);
            Application.Current?.Shutdown();
        }

        static void ShowFatalErrorOnSeparateThread(string message, string details)
        {
            // For example, message "A" with details "B" gives A, a blank line, then B; blank
            // details leave the message alone.
            var fullMessage = string.IsNullOrWhiteSpace(details)
                ? message
                : message + Environment.NewLine + Environment.NewLine + details;

            // A fresh STA thread can show a MessageBox independently of the possibly failing UI
            // dispatcher.
            var thread = new Thread(() =>
            {
                MessageBox.Show(
                    fullMessage,
                    "Clariti has to close",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks the caller until the user dismisses the box, so shutdown only follows
            // afterwards.
            thread.Join();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Files and staging are cleaned and the audit connection closed before the timing log
            // closes; the restart check runs last, after base.OnExit.
            FileReadWriteService.CleanupTempFiles();
            ReportStaging.Cleanup();
            CloseAuditDatabase();
            StartupTimingLog.Close();
            base.OnExit(e);

            //restart the app if update was installed
            Current.RestartIfRequired();
        }

        static void CloseAuditDatabase()
        {
            // Returns when no locator provider was ever set, as can happen if the application
            // exits before the container is configured.
            if (!ServiceLocator.IsLocationProviderSet)
                return;

            try
            {
                ServiceLocator.Current.GetInstance<IAuditRepository>().CloseConnection();
            }
            catch (Exception ex)
            {
                // Logged as a warning so the remaining exit steps still run.
                Trace.TraceWarning("Audit database close failed on exit: {0}", ex);
            }
        }

    }
}
