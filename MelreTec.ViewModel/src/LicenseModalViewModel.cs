using Caliburn.Micro;
using ColorFont;
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using System;
using System.Windows.Input;
using CommonServiceLocator;
using Box = System.Windows.MessageBox;
using MelreTec.Repositories;
using RSLicensing.Validator;
using RSLicensing.Common;
using System.Windows;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// License screen. Shows the state read from the license service, copies license values, and
    /// validates, registers and audits product keys.
    /// </summary>
    public class LicenseModalViewModel : ViewAware
    {
        readonly private IAuditRepository _auditRepository;
        
        private int _daysRemaining;
        private string _baseString;
        private string _productKey;
        private string _storedKey;
        private int _saltIndex;
        private RunTypes _status;

        private string _copyFeedback;
        private int _copyFeedbackVersion;

        private ILicenseService _licenseService;
        private IEventAggregator _eventAggregator;

        public LicenseModalViewModel()
        {
            _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
            _licenseService = ServiceLocator.Current.GetInstance<ILicenseService>();
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();

            // One call fills the status, days remaining, ID, stored key and keys consumed
            // together.
            _status = _licenseService.GetLicenseStatus(out _daysRemaining, out _baseString, out _storedKey, out _saltIndex);
            SetProductKey();
        }

        public string BaseString
        {
            // Only the display is formatted. The setter and the validator-facing field keep the
            // raw value.
            get => string.IsNullOrEmpty(_baseString) ? string.Empty : _licenseService.FormatSerialNumber(_baseString);
            set
            {
                _baseString = value;
                NotifyOfPropertyChange(() => BaseString);
            }
        }

        public string ProductKey
        {
            get => _productKey;
            set
            {
                // Keep the typed value verbatim during input; formatting happens
                // via FormatSerialForDisplay.
                _productKey = value ?? string.Empty;
                NotifyOfPropertyChange(() => ProductKey);
            }
        }

        public string SaltIndex
        {
            get => $"{_saltIndex}";
            set
            {
                // Precondition: value must be an integer string, otherwise int.Parse throws.
                _saltIndex = int.Parse(value);
                NotifyOfPropertyChange(() => SaltIndex);
            }
        }

        /// <summary>
        /// A file-access problem takes precedence and its message replaces the whole status line.
        /// </summary>
        public string LicenseStatus => HasLicenseFileAccessIssue()
            ? _licenseService.LicenseFileAccessMessage
            : $"{LicenseStatusTitle} - {LicenseStatusDetail}.";

        /// <summary>
        /// Precedence is file-access problem, then registration to another computer, then the
        /// status value.
        /// </summary>
        public string LicenseStatusTitle => HasLicenseFileAccessIssue()
            ? _licenseService.LicenseFileAccessTitle
            : (_licenseService.IsRegisteredToOtherComputer
                ? "License registered to another computer"
                : _status switch
                {
                    RunTypes.subscription => "Subscription active",
                    RunTypes.unknown => "Unknown",
                    _ => _status.ToString()
                });

        public string LicenseStatusDetail => HasLicenseFileAccessIssue()
            ? _licenseService.LicenseFileAccessMessage
            : (_licenseService.IsRegisteredToOtherComputer
                ? "This license was registered to a different computer. Send the ID shown in the License window to MelreTec for a new key."
                : $"{_daysRemaining} days remaining");

        /// <summary>
        /// False whenever there is a file-access problem, even if the last status read was a
        /// subscription.
        /// </summary>
        public bool IsSubscription => !HasLicenseFileAccessIssue() && _status == RunTypes.subscription;

        // Drives the status banner's appearance: a conflicted license surfaces the same
        // "needs attention" treatment as a file-access problem.
        public bool HasLicenseStatusError => HasLicenseFileAccessIssue() || _licenseService.IsRegisteredToOtherComputer;

        /// <summary>
        /// Short-lived confirmation/status line shown after a Copy click. Cleared by the 2,500 ms timer in CopyText.
        /// </summary>
        public string CopyFeedback
        {
            get => _copyFeedback;
            private set
            {
                _copyFeedback = value;
                NotifyOfPropertyChange(() => CopyFeedback);
            }
        }

        // The Copy buttons copy these read-only license values verbatim. Each copy
        // surfaces a confirmation/failure line in CopyFeedback, e.g.
        //   • "Copied"                                (success)
        //   • "Could not copy to the clipboard..."    (Clipboard.SetText threw ExternalException)
        public ICommand CopyIdClicked => CommandCache.GetOrCreate(this, nameof(CopyIdClicked),
            _ => CopyText(BaseString));

        public ICommand CopyKeysConsumedClicked => CommandCache.GetOrCreate(this, nameof(CopyKeysConsumedClicked),
            _ => CopyText(SaltIndex));

        public ICommand CopySerialClicked => CommandCache.GetOrCreate(this, nameof(CopySerialClicked),
            _ => CopyText(FormatProductKey(ProductKey)));

        // Copies a plain-text block the user can paste straight into an email to MelreTec Sales:
        // the license state, days remaining (or, when license data is unavailable, why), the ID,
        // keys consumed, and the serial (labelled as not-applied when it differs from the stored key).
        public ICommand CopyForSalesClicked => CommandCache.GetOrCreate(this, nameof(CopyForSalesClicked),
            _ => CopyText(CreateSalesSummary()));

        /// <summary>
        /// Removes hyphens only. Null becomes empty.
        /// </summary>
        private static string CompactProductKey(string value) => (value ?? string.Empty).Replace("-", string.Empty);

        /// <summary>
        /// Formats a serial as six groups of five hyphen-separated characters. Values with
        /// any other length are returned unchanged, so a malformed key is shown as entered
        /// rather than being misleadingly reflowed into a plausible-looking pattern.
        /// </summary>
        private static string FormatProductKey(string value)
        {
            string compact = CompactProductKey(value);
            // The original input is returned, not the compacted text, so a 29-character entry
            // keeps its own hyphens.
            if (compact.Length != 30)
                return value ?? string.Empty;

            var groups = new string[6];
            for (int i = 0; i < groups.Length; i++)
                groups[i] = compact.Substring(i * 5, 5);
            return string.Join("-", groups);
        }

        /// <summary>
        /// ProductKey is only assigned when the reflow changes it, so an already formatted key
        /// raises no extra notification.
        /// </summary>
        public void FormatSerialForDisplay()
        {
            string formatted = FormatProductKey(ProductKey);
            if (formatted != ProductKey)
                ProductKey = formatted;
        }

        private string CreateSalesSummary()
        {
            var summary = new StringBuilder();
            summary.AppendLine("MelreTec Clariti — License information");
            summary.AppendLine($"License: {LicenseStatusTitle}");
            // With a file-access problem, days remaining would be meaningless, so the access
            // message is reported instead.
            summary.AppendLine(HasLicenseFileAccessIssue()
                ? $"License status: {LicenseStatusDetail}"
                : $"Days remaining: {_daysRemaining}");
            summary.AppendLine($"ID: {BaseString}");
            summary.AppendLine($"Keys consumed: {SaltIndex}");

            // A serial typed into the box but not yet applied gets its own label, so the summary
            // never presents an unvalidated key as the activated one.
            bool isStoredKey = string.IsNullOrEmpty(ProductKey) ||
                string.Equals(CompactProductKey(ProductKey), CompactProductKey(_storedKey), StringComparison.Ordinal);
            // The comparison ignores hyphens but is case-sensitive, so lower-case typing of the
            // stored key is labelled as not applied. An empty box counts as the stored key.
            string serialLabel = isStoredKey ? "Serial" : "Serial (not applied)";
            summary.Append($"{serialLabel}: {FormatProductKey(ProductKey)}");
            return summary.ToString();
        }

        // Clipboard.SetText can throw System.Runtime.InteropServices.ExternalException when another
        // process currently holds the clipboard; surface that to the user rather than letting the
        // exception escape a WPF command handler. A newer copy supersedes the outcome still shown
        // from an earlier one.
        private async void CopyText(string text)
        {
            // Incremented before the early returns, so even an empty or failed copy cancels the
            // pending clear of an earlier "Copied".
            int version = ++_copyFeedbackVersion;

            if (string.IsNullOrEmpty(text))
            {
                // Returns before the timer, so this message and the failure message stay until the
                // next copy.
                CopyFeedback = "There is no value to copy.";
                return;
            }

            try
            {
                Clipboard.SetText(text);
            }
            catch (ExternalException)
            {
                CopyFeedback = "Could not copy to the clipboard. Please try again.";
                return;
            }

            CopyFeedback = "Copied";

            // Resumes on the UI thread through the WPF synchronization context, so CopyFeedback is
            // set there.
            await Task.Delay(2500);

            // A newer copy may have started (and its own outcome been written) while waiting.
            if (version == _copyFeedbackVersion)
                CopyFeedback = string.Empty;
        }

        private void SetProductKey()
        {
            // Outside a subscription the box keeps its current value, which is null on first load.
            if (_status == RunTypes.subscription)
            {
                // Display the stored key in six hyphen-separated groups of five.
                ProductKey = FormatProductKey(_storedKey);
            }
        }

        /// <summary>
        /// Re-reads the license state and pushes fresh status bindings to the screen.
        /// </summary>
        private void RefreshLicenseData(bool updateProductKey = true)
        {
            _status = _licenseService.GetLicenseStatus(out _daysRemaining, out _baseString, out _storedKey,
                out _saltIndex);

            NotifyOfPropertyChange(() => BaseString);
            NotifyOfPropertyChange(() => SaltIndex);
            NotifyLicenseStatus();

            // Pass false to keep whatever the user has typed in the box.
            if (updateProductKey)
                SetProductKey();
        }

        public ICommand ContinueClicked => CommandCache.GetOrCreate(this, nameof(ContinueClicked), 
            _ => CloseWindow());

        /// <summary>
        /// Validates the product key and activates it. When the license file cannot be accessed,
        /// the access message is shown instead.
        /// </summary>
        public ICommand ApplyClicked => CommandCache.GetOrCreate(this, nameof(ApplyClicked), 
            _ => TryRegisterProductKey());

        private void TryRegisterProductKey()
        {
            // Only re-reads when a file-access problem is cached, so a problem resolved since
            // loading does not block activation.
            if (HasLicenseFileAccessIssue())
            {
                // Re-evaluate the license file access first.
                RefreshLicenseData(false);

                if (HasLicenseFileAccessIssue())
                {
                    ShowLicenseFileAccessMessage();
                    // RegisterEvent is published on every exit path, including the early returns.
                    _eventAggregator.PublishOnUIThread(new RegisterEvent());
                    return;
                }
            }

            // Strip the display hyphens before validation.
            string keyToValidate = CompactProductKey(ProductKey);
            ValidationResult validationResult = SerialKeyValidator.ValidateWithResult(
                keyToValidate, ProductTypes.Clariti, 0, _saltIndex, BaseString);

            if (validationResult.IsValid)
            {
                if (_licenseService.RegisterProduct(keyToValidate, validationResult.KeyData))
                {
                    // Calculate days added
                    int daysAdded = (int)(validationResult.KeyData.DurationMonths * 30.5);

                    // Was it an extension or a fresh activation?
                    string message;
                    // _status still holds the state from before this key, because the refresh
                    // happens only after the message is built.
                    if (_status == RunTypes.subscription)
                    {
                        // Already licensed - this is an extension!
                        message = $"Key added! {validationResult.KeyData.DurationMonths} months ({daysAdded} days) " +
                                  "have been added to your existing subscription.";
                    }
                    else
                    {
                        // First activation
                        message = $"Product registered for {validationResult.KeyData.DurationMonths} months ({daysAdded} days).";
                    }

                    new DialogService().ShowInformation("Product registration", message);

                    _auditRepository.AddAuditEvent("SerialAdded", Environment.UserName,
                        $"Successfully registered product with serial code {ProductKey}");

                    // Runs after the dialog and audit. It picks up the new days and redisplays the
                    // stored key in grouped form.
                    RefreshLicenseData();
                }
                else
                {
                    // A valid key that cannot be registered may be due to the license file access.
                    if (HasLicenseFileAccessIssue())
                    {
                        // Returns before the SerialFailed audit, so file-access failures are not
                        // recorded as failed serials.
                        ShowLicenseFileAccessMessage();
                        _eventAggregator.PublishOnUIThread(new RegisterEvent());
                        return;
                    }

                    new DialogService().ShowWarning("Product registration", $"Failed to register product. Please try again.");

                    _auditRepository.AddAuditEvent("SerialFailed", Environment.UserName,
                        $"The serial code {ProductKey} failed to register.");
                }
            }
            else
            {
                // Validation failed - show the validator's error message
                new DialogService().ShowWarning("Product registration", validationResult.ErrorMessage);

                _auditRepository.AddAuditEvent("SerialFailed", Environment.UserName,
                    $"The serial code {ProductKey} is invalid or expired.");
            }

            _eventAggregator.PublishOnUIThread(new RegisterEvent());
        }

        private bool HasLicenseFileAccessIssue()
        {
            // Any non-empty access message counts as a problem.
            return !string.IsNullOrEmpty(_licenseService.LicenseFileAccessMessage);
        }

        private void ShowLicenseFileAccessMessage()
        {
            // Status bindings are refreshed before the warning is shown.
            NotifyLicenseStatus();

            new DialogService().ShowWarning(
                _licenseService.LicenseFileAccessTitle,
                _licenseService.LicenseFileAccessMessage);
        }

        private void NotifyLicenseStatus()
        {
            NotifyOfPropertyChange(() => LicenseStatus);
            NotifyOfPropertyChange(() => LicenseStatusTitle);
            NotifyOfPropertyChange(() => LicenseStatusDetail);
            NotifyOfPropertyChange(() => IsSubscription);
            NotifyOfPropertyChange(() => HasLicenseStatusError);
        }

        private void CloseWindow()
        {
            // Published before closing so listeners get the event even though this view is
            // closing.
            _eventAggregator.PublishOnUIThread(new RegisterEvent());

            ViewAwareExtensions.SafelyCloseWindow(this);
        }
    }
}
