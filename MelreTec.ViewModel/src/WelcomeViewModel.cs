/*
 * Holds the state of the welcome screen. The three click commands only forward to the
 * StartNewAnalysis, OpenSavedReport and OpenRecentReport delegates, which the code that creates
 * this screen assigns. Each command uses a null-conditional call, so a click before its delegate
 * is set does nothing. The license notice and the recent-report list are coerced from null to
 * empty. Their derived flags, IsLicenseFileAccessBlocked and HasRecentReports, are re-raised from
 * the setters they depend on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Caliburn.Micro;
using MelreTec.Common;

namespace MelreTec.ViewModel
{
    public class WelcomeViewModel : Screen
    {
        public const int RecentReportLimit = 5;

        private bool _isLicenseExpired;
        private string _licenseFileAccessTitle;
        private string _licenseFileAccessMessage;

        /// <summary>
        /// Each of these stays null until assigned, and the matching command then ignores clicks.
        /// </summary>
        public Action StartNewAnalysis
        {
            get; set;
        }
        public Action OpenSavedReport
        {
            get; set;
        }
        public Action<RecentReport> OpenRecentReport
        {
            get; set;
        }

        public bool IsLicenseExpired
        {
            get => _isLicenseExpired;
            set
            {
                _isLicenseExpired = value;
                NotifyOfPropertyChange(() => IsLicenseExpired);
            }
        }

        /// <summary>
        /// Heading of the license file access notice; empty when there is none.
        /// </summary>
        public string LicenseFileAccessTitle
        {
            get => _licenseFileAccessTitle;
            set
            {
                // Null is stored as "", so callers and bindings only need to test for an empty
                // string.
                _licenseFileAccessTitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => LicenseFileAccessTitle);
            }
        }

        /// <summary>
        /// Body of the license file access notice; empty when there is none.
        /// </summary>
        public string LicenseFileAccessMessage
        {
            get => _licenseFileAccessMessage;
            set
            {
                _licenseFileAccessMessage = value ?? string.Empty;
                NotifyOfPropertyChange(() => LicenseFileAccessMessage);
                // IsLicenseFileAccessBlocked depends only on the message, so only this setter
                // re-raises it. Setting a title with a null message leaves the notice unblocked.
                NotifyOfPropertyChange(() => IsLicenseFileAccessBlocked);
            }
        }

        /// <summary>
        /// True while a license file access message is set.
        /// </summary>
        public bool IsLicenseFileAccessBlocked => !string.IsNullOrEmpty(_licenseFileAccessMessage);

        /// <summary>
        /// Starts true. The setter raises a change even when the value is unchanged.
        /// </summary>
        private bool _canNavigate = true;
        public bool CanNavigate
        {
            get => _canNavigate;
            set
            {
                _canNavigate = value;
                NotifyOfPropertyChange(() => CanNavigate);
            }
        }

        /// <summary>
        /// Recently opened reports.
        /// </summary>
        private IReadOnlyList<RecentReport> _recentReports = new List<RecentReport>();
        public IReadOnlyList<RecentReport> RecentReports
        {
            get => _recentReports;
            set
            {
                // Null becomes an empty list, so HasRecentReports can read Count without a null
                // check. Both notifications fire because HasRecentReports is derived from this
                // list.
                _recentReports = value ?? new List<RecentReport>();
                NotifyOfPropertyChange(() => RecentReports);
                NotifyOfPropertyChange(() => HasRecentReports);
            }
        }

        public bool HasRecentReports => _recentReports.Count > 0;

        public ICommand StartNewAnalysisClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(StartNewAnalysisClicked), _ =>
                {
                    StartNewAnalysis?.Invoke();
                });
            }
        }

        public ICommand OpenSavedReportClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(OpenSavedReportClicked), _ =>
                {
                    OpenSavedReport?.Invoke();
                });
            }
        }

        /// <summary>
        /// Opens the recent report passed as the command parameter.
        /// </summary>
        public ICommand OpenRecentReportClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(OpenRecentReportClicked), (parameter) =>
                {
                    // Any parameter that is not a RecentReport, including null, is ignored without
                    // an error.
                    if (parameter is RecentReport recent)
                        OpenRecentReport?.Invoke(recent);
                });
            }
        }

    }
}
