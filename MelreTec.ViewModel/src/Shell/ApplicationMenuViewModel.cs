/*
 * Provides the commands and theme selection behind the application menu. Most commands open a
 * dialog through a new WindowManager, the manual opens as a single reused non-modal window, and
 * exit is published as an ExitEvent. The selected theme is loaded from the preference store at
 * construction, and choosing a theme applies and saves it. A weak subscription to the ThemeManager
 * keeps the selection in step when the theme changes elsewhere, without applying or saving it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Caliburn.Micro;
using MelreTec.Events;
using System.Reflection;
using System.Windows.Input;
using System.ComponentModel;
using System.Linq;
using MelreTec.ViewModel;
using MelreTec.ViewModel.Shell;
using MelreTec.Common;

namespace MelreTec.ViewModel.Shell {

    public class ApplicationMenuViewModel : PropertyChangedBase, IApplicationMenuViewModel {

        private readonly IEventAggregator _eventAggregator;

        public ICommand FileExit => CommandCache.GetOrCreate(this, nameof(FileExit), _ => ExitProgram());

        public ICommand AboutRSAnalysis => CommandCache.GetOrCreate(this, nameof(AboutRSAnalysis), _ => ShowAboutModal());

        public ICommand LicenseInformation => CommandCache.GetOrCreate(this, nameof(LicenseInformation), _ => ShowLicenseInformationModal());

        public ICommand Manual => CommandCache.GetOrCreate(this, nameof(Manual), _ => ShowManual());

        public ICommand AuditSection => CommandCache.GetOrCreate(this, nameof(AuditSection), _ => ShowAuditLogin());

        public ICommand StatusColors => CommandCache.GetOrCreate(this, nameof(StatusColors), _ => ShowStatusColorsModal());

        private ThemeItem _currentTheme;
        public ThemeItem CurrentTheme {
            get => _currentTheme;
            // Null is ignored so a cleared selection never drops the theme; applying is skipped
            // while syncing from the ThemeManager.
            set {
                if (value == null || _currentTheme == value) return;
                _currentTheme = value;
                NotifyOfPropertyChange(() => CurrentTheme);
                if (!_suppressApply) {
                    ApplyTheme(value.Theme);
                }
            }
        }

        /// <summary>
        /// Set only while OnThemeManagerPropertyChanged notifies, so a selection set during that
        /// notification does not apply and save the theme again.
        /// </summary>
        private bool _suppressApply;

        public List<ThemeItem> AvailableThemes { get; }

        public ApplicationMenuViewModel(IEventAggregator eventAggregator) {
            AvailableThemes = new List<ThemeItem> {
                new() { Name = "Light theme", Theme = "Win11Light" },
                new() { Name = "Dark theme", Theme = "Win11Dark" }
            };

            _eventAggregator = eventAggregator;

            var savedTheme = ThemePreferenceStore.LoadTheme();
            // Unknown or missing saved names fall back to the first theme; this assignment goes
            // through the setter, so the chosen theme is applied and saved at startup.
            CurrentTheme = AvailableThemes.FirstOrDefault(theme => theme.Theme == savedTheme)
                           ?? AvailableThemes[0];

            PropertyChangedEventManager.AddHandler(ThemeManager.Instance, OnThemeManagerPropertyChanged, string.Empty);
        }

        private void OnThemeManagerPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(ThemeManager.CurrentTheme)) return;

            var applied = ThemeManager.Instance.CurrentTheme;
            var match = AvailableThemes.FirstOrDefault(t => t.Theme == applied);

            // Themes not in AvailableThemes leave the selection unchanged.
            if (match == null || ReferenceEquals(match, _currentTheme)) return;

            _suppressApply = true;
            _currentTheme = match;

            // The finally block clears the flag even if a handler throws, so later user selections
            // still apply.
            try {
                NotifyOfPropertyChange(() => CurrentTheme);
            } finally {
                _suppressApply = false;
            }
        }

        private void ShowAboutModal() {
            // Uses the informational version when present and non-empty, otherwise the entry
            // assembly's version number.
            var version = Assembly.GetEntryAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            if (string.IsNullOrEmpty(version))
                version = Assembly.GetEntryAssembly().GetName().Version.ToString();

            var aboutModal = new AboutModalViewModel { Version = version };
            var windowManager = new WindowManager();
            windowManager.ShowDialog(aboutModal);
        }

        private void ShowManual() {
            // Only one manual window is kept: an open one is restored if minimized and brought
            // forward instead of opening another.
            var existingManual = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.DataContext is TipsModalViewModel);

            if (existingManual != null) {
                if (existingManual.WindowState == WindowState.Minimized)
                    existingManual.WindowState = WindowState.Normal;
                existingManual.Activate();
            }
            else {
                var tipsViewModel = new TipsModalViewModel();
                var windowManager = new WindowManager();
                // Opened non-modally, unlike the other menu windows, so the manual can stay open
                // beside the main window.
                windowManager.ShowWindow(tipsViewModel);
            }
        }

        private void ShowLicenseInformationModal() {
            var licenseModal      = new LicenseModalViewModel();
            var windowManager     = new WindowManager();
            windowManager.ShowDialog(licenseModal);
        }

        private void ShowStatusColorsModal() {
            new WindowManager().ShowDialog(new StatusColorsModalViewModel());
        }

        private void ShowAuditLogin() {
            var auditLoginViewModel = new AuditLoginViewModel();
            var windowManager = new WindowManager();
            windowManager.ShowDialog(auditLoginViewModel);
        }

        public ICommand ShowNewFeatures => CommandCache.GetOrCreate(this, nameof(ShowNewFeatures), _ => ShowNewFeaturesWindow());

        private void ShowNewFeaturesWindow() {
            var vm = new NewFeaturesViewModel(showCheckbox: false);
            new WindowManager().ShowDialog(vm);
        }

        private void ExitProgram() {
            // Exit is published as an event on the UI thread rather than handled here, leaving
            // shutdown to its subscribers.
            _eventAggregator.PublishOnUIThread(new ExitEvent());
        }

        /// <summary>
        /// Applies the theme before saving it as the preference loaded at the next construction.
        /// </summary>
        private void ApplyTheme(string themeName) {
            ThemeManager.ApplyTheme(themeName);
            ThemePreferenceStore.SaveTheme(themeName);
        }
    }

    /// <summary>
    /// Pairs the label shown in the menu with the theme name passed to the ThemeManager and the
    /// preference store.
    /// </summary>
    public class ThemeItem {

        public string Name { get; set; }
        public string Theme { get; set; }

    }

}
