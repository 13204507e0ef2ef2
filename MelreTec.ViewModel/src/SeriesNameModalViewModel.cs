/*
 * Checks a series name typed into a modal against the names already in use, blank input and
 * reserved tags. When a check fails, it shows the matching error text and the window stays open.
 * When every check passes, it marks the name valid, writes an audit entry and closes the window.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using MelreTec.Repositories;
using System.Linq;
using MelreTec.Model;
using CommonServiceLocator;


namespace MelreTec.ViewModel
{
    public class SeriesNameModalViewModel : ViewAware
    {
        private readonly IAuditRepository _auditRepository;
        private List<string> _existingNames;
        private bool _isError;
        private string _errorText;

        public SeriesNameModalViewModel(List<string> existingNames)
        {
            // Resolved through the service locator at construction, so `IAuditRepository` must be
            // registered before this modal is created.
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();


            // The caller's list is stored by reference and must be non-null before
            // `VerifyAndClose` runs.
            ExistingNames = existingNames;
            IsValid = false;
        }

        public string SeriesName { get; set; }
        public bool IsValid { get; set; }

        public List<string> ExistingNames
        {
            get { return _existingNames; }
            set { _existingNames = value; }
        }


        public bool IsError
        {
            get { return _isError; }
            set
            {
                _isError = value;
                NotifyOfPropertyChange("IsError");
            }

        }

        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                NotifyOfPropertyChange("ErrorText");
            }

        }

        public System.Windows.Input.ICommand ContinueClicked => CommandCache.GetOrCreate(this, "ContinueClicked", new Action<object>(o =>
        {
            VerifyAndClose();
        }));

        public void VerifyAndClose()
        {
            // The duplicate check runs first and uses the default ordinal string equality. "Series
            // A" and "series a" therefore count as different names.
            if (_existingNames.Contains(SeriesName))
            {
                IsError = true;
                ErrorText = "You cannot have duplicate series names.";
            }
            else
            {
                // Only null or empty text is refused here, so a name made only of spaces gets
                // through this step.
                if (string.IsNullOrEmpty(SeriesName))
                {
                    IsError = true;
                    ErrorText = "You cannot have a blank series name.";
                }
                else
                    if (SeriesNaming.ContainsReservedTag(SeriesName))
                {
                    IsError = true;
                    ErrorText = "You cannot use (WRM), (IF), (IV), (Ref) or (Reference) in a series name.";
                }
                else
                {
                    // `IsValid` is set before the window closes, so the caller reads true
                    // afterwards. On any error it stays false.
                    IsValid = true;
                    IsError = false;
                    ErrorText = string.Empty;

                    // The audit entry is written only when the name is accepted.
                    _auditRepository.AddAuditEvent(
                        "Graph Created",
                        System.Environment.UserName,
                        $"User created series and graph '{SeriesName}'",
                        null);
                    this.SafelyCloseWindow();

                }
            }
        }
    }
}
