/*
 * Backs the login dialog for the audit log. Username and Password come from the view, and each
 * change also re-raises CanLogin, which is true only when both are non-empty. Login compares the
 * pair with AuditCredentials.Matches and writes one audit event for each outcome: success,
 * mismatch or exception. On success it closes this dialog and queues the audit window to open on
 * the UI dispatcher.
 */
using System;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Repositories;
using MelreTec.Services;

namespace MelreTec.ViewModel.Shell
{
    public class AuditLoginViewModel : ViewAware
    {
        private readonly IAuditRepository _auditRepository;
        private string _username;
        private string _password;
        private bool _isError;
        private string _errorMessage;

        /// <summary>
        /// The repository comes from the global service locator, so IAuditRepository must be
        /// registered before this dialog is constructed.
        /// </summary>
        public AuditLoginViewModel()
        {
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
        }

        public string Username
        {
            get => _username;
            set { _username = value; NotifyOfPropertyChange(() => Username); NotifyOfPropertyChange(() => CanLogin); }
        }

        public string Password
        {
            get => _password;
            set { _password = value; NotifyOfPropertyChange(() => Password); NotifyOfPropertyChange(() => CanLogin); }
        }

        public bool IsError
        {
            get => _isError;
            set { _isError = value; NotifyOfPropertyChange(() => IsError); }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set { _errorMessage = value; NotifyOfPropertyChange(() => ErrorMessage); }
        }

        /// <summary>
        /// A whitespace-only value still counts as filled in, because only null and "" are
        /// rejected.
        /// </summary>
        public bool CanLogin => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);

        public System.Windows.Input.ICommand LoginCommand => CommandCache.GetOrCreate(this, nameof(LoginCommand), _ =>
        {
            Login();
        });

        public System.Windows.Input.ICommand CancelCommand => CommandCache.GetOrCreate(this, nameof(CancelCommand), _ =>
        {
            Cancel();
        });

        /// <summary>
        /// If anything in the check, the logging or the close throws, the outer catch shows the
        /// message and logs an "AuditLoginError" event instead.
        /// </summary>
        private void Login()
        {
            try
            {
                if (AuditCredentials.Matches(Username, Password))
                {
                    // This category marks access to the Audit log specifically.
                    _auditRepository.AddAuditEvent("AuditLogin", Environment.UserName, "Successful login to Audit section");

                    // Close login window
                    this.SafelyCloseWindow();

                    // Open audit window on the UI thread
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // This runs later, after Login has returned, so the outer catch cannot see
                        // its errors; failures here are shown in a dialog and are not logged.
                        try
                        {
                            var auditViewModel = new AuditViewModel();
                            var windowManager = new WindowManager();
                            windowManager.ShowWindow(auditViewModel);
                        }
                        catch (Exception ex)
                        {
                            new DialogService().ShowError("Error", $"Error opening audit view: {ex.Message}");
                        }
                    }));
                }
                else
                {
                    // IsError is set here and left set, so a later successful attempt does not
                    // clear it.
                    IsError = true;
                    ErrorMessage = "Invalid username or password";

                    // Only the typed username goes into this entry.
                    _auditRepository.AddAuditEvent("AuditLoginFailed", Environment.UserName,
                        AuditCredentials.FailedLoginDescription(Username));
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                ErrorMessage = $"Login error: {ex.Message}";

                _auditRepository.AddAuditEvent("AuditLoginError", Environment.UserName,
                    $"Error during login: {ex.Message}");
            }
        }

        /// <summary>
        /// Closing through Cancel writes no audit event.
        /// </summary>
        private void Cancel()
        {
            this.SafelyCloseWindow();
        }
    }
}
