/*
 * Gathers the report name, reporter and logo path for an express export and sends them on. The
 * export settings start from the defaults below and are edited by the advanced options dialog.
 * Export closes this window and publishes an ExpressExportEvent carrying the report metadata and
 * whatever settings are current at that moment. The window gets the current theme once its view
 * loads.
 */
using Caliburn.Micro;
using Microsoft.Win32;
using MelreTec.Events;
using GaldeBex;
using System.Windows;
using System.Windows.Input;
using ThemedMessageBox = MelreTec.Common.ThemedMessageBox;
using ThemeManager = MelreTec.Common.ThemeManager;

namespace MelreTec.ViewModel
{
    public class ExpressConfigurationViewModel : ViewAware
    {
        public string ReportName { get; set; }
        public string ReporterName { get; set; }
        public string LogoURL { get; set; }
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Initial export settings for the session; changed through the advanced options window.
        /// </summary>
        private readonly ExpressSettingsData DEFAULT_SETTINGS = new ExpressSettingsData()
        {
            IsFilter = true,
            IsReprocess = false,
            IsWRM = false,
            GenerateIF = false
        };

        private ExpressSettingsData _exportSettings;

        public ExpressConfigurationViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _exportSettings = DEFAULT_SETTINGS;
        }

        public ICommand AdvancedOptionsClicked => CommandCache.GetOrCreate(this, nameof(AdvancedOptionsClicked), OpenAdvancedOptionsWindow);
        public ICommand ExportClicked => CommandCache.GetOrCreate(this, nameof(ExportClicked), Export);
        public ICommand SelectClicked => CommandCache.GetOrCreate(this, nameof(SelectClicked), SelectLogo);

        private void OpenAdvancedOptionsWindow(object _)
        {
            var windowManager = new WindowManager();
            // The settings field is passed by ref. The dialog reads its initial choices from it
            // and writes them back only through its Save and Close command, so closing the dialog
            // any other way keeps the previous settings.
            var expressSettingsViewModel = new ExpressSettingsViewModel(_eventAggregator, ref _exportSettings);
            windowManager.ShowDialog(expressSettingsViewModel);
        }

        private void Export(object _)
        {
            this.SafelyCloseWindow();
            // Title is trimmed and stays null when no name was entered. The logo is whatever path
            // was last set, which may be null.
            var metadata = new ReportMetadata
            {
                XAxis = null, //report default
                YAxis = null, //report default

                Reporter = ReporterName,
                Title = ReportName?.Trim(),

                ImageUrl = LogoURL,
                AutoScaleGraph = true
            };

            _eventAggregator.PublishOnUIThread(new ExpressExportEvent(metadata, _exportSettings));
        }

        private void SelectLogo(object _)
        {
            var openFileDlg = new OpenFileDialog();
            openFileDlg.Multiselect = false;
            openFileDlg.Filter = "Image Files(*.JPG;*.JPEG;*.PNG)|*.JPG;*.JPEG;*.PNG";
            openFileDlg.Title = "Please select a *.jpeg image file to import";
            // ShowDialog returns a nullable bool, and a cancelled or null result leaves LogoURL
            // unchanged.
            if (openFileDlg.ShowDialog() ?? false)
            {
                LogoURL = openFileDlg.FileName;
                // LogoURL is an auto-property with no notification of its own, so the view learns
                // of the new path only through this call.
                NotifyOfPropertyChange(nameof(LogoURL));
            }
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            
            // Handle window chrome theming for ExpressConfigurationView
            if (view is Window window)
            {
                ThemeManager.ApplyThemeToNewWindow(window);
            }
        }
    }
}
