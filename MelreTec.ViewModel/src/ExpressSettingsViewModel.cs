/*
 * Backs the advanced export settings dialog. The constructor turns the filter and reprocess flags
 * into a three-slot choice array and copies the WRM and IF flags into bindable properties. Save
 * and Close writes all four back into the settings it was given, then closes the window. The
 * reprocess and filter buttons only publish request events for other handlers and change no
 * settings.
 */
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;

namespace MelreTec.ViewModel
{
    using Caliburn.Micro;
    using System.Windows;
    using System.Windows.Input;
    using ThemedMessageBox = MelreTec.Common.ThemedMessageBox;
    using ThemeManager = MelreTec.Common.ThemeManager;

    public class ExpressSettingsViewModel : ViewAware
    {
        /// <summary>
        /// Slot 0 means neither filter nor reprocess, slot 1 means filter and slot 2 means
        /// reprocess. The property hands out this same array, so element changes made through it
        /// are what SaveSettings reads.
        /// </summary>
        bool[] _processingTypeArray;
        public bool[] ProcessingTypeArray => _processingTypeArray;

        readonly IEventAggregator _eventAggregator;
        readonly ExpressSettingsData _exportSettings;
        public bool ApplyWRM { get; set; }
        public bool GenerateIF { get; set; }

        public ICommand ReprocessParametersClicked => CommandCache.GetOrCreate(this, nameof(ReprocessParametersClicked), PublishReprocessRequest);
        public ICommand FilterParametersClicked => CommandCache.GetOrCreate(this, nameof(FilterParametersClicked), PublishFilterRequest);
        public ICommand SaveCloseClicked => CommandCache.GetOrCreate(this, nameof(SaveCloseClicked), CloseWindow);

        public ExpressSettingsViewModel(IEventAggregator eventAggregator, ref ExpressSettingsData exportSettings)
        {
            _eventAggregator = eventAggregator;

            _exportSettings = exportSettings;
            // Filter wins when both flags are set. With IsFilter and IsReprocess both true the
            // array is {false, true, false}, and saving then clears IsReprocess.
            if (exportSettings.IsFilter) // Filter
                _processingTypeArray = new bool[3] { false, true, false };
            else if (exportSettings.IsReprocess) // Reprocess
                _processingTypeArray = new bool[3] { false, false, true };
            else
                _processingTypeArray = new bool[3] { true, false, false };

            ApplyWRM = exportSettings.IsWRM;
            GenerateIF = exportSettings.GenerateIF;
        }

        private void CloseWindow(object _)
        {
            SaveSettings();
            this.SafelyCloseWindow();
        }

        private void PublishReprocessRequest(object _)
        {
            _eventAggregator.PublishOnUIThread(new ReprocessRequestEvent { reprocessModalType = ReprocessModalType.None });
        }

        private void PublishFilterRequest(object _)
        {
            _eventAggregator.PublishOnUIThread(new FilterRequestEvent());
        }

        private void SaveSettings()
        {
            _exportSettings.IsFilter = _processingTypeArray[1];
            _exportSettings.IsReprocess = _processingTypeArray[2];
            _exportSettings.IsWRM = ApplyWRM;
            _exportSettings.GenerateIF = GenerateIF;
        }
    }
}
