using Caliburn.Micro;
using MelreTec.Events;
using MelreTec.ViewModel.FilterWorkflow;
using System.Windows;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Holds the mutable filter settings, starting from the default values, along with two presets
    /// that differ only in MinimumRsquared (0.995 for default, 0.998 for strict). It also turns the
    /// current settings into FilterEvent objects.
    /// </summary>
    public class FilterSettingsViewModel : PropertyChangedBase,IFilterSettingsViewModel
    {
        private readonly IEventAggregator _eventAggregator;

        public DynamicallyAssignedFilterEditorsData SettingsData { get; set; }

        public readonly DynamicallyAssignedFilterEditorsData DEFAULT_SETTINGS = new DynamicallyAssignedFilterEditorsData { MinimumRsquared = 0.995, MaximumDeviation = 3, RSD = 1, MaxiumumPressure = 2 };

        public readonly DynamicallyAssignedFilterEditorsData STRICT_SETTINGS = new DynamicallyAssignedFilterEditorsData { MinimumRsquared = 0.998, MaximumDeviation = 3, RSD = 1, MaxiumumPressure = 2 };

        public FilterSettingsViewModel(IEventAggregator eventAggregator) {
            _eventAggregator = eventAggregator;
            SettingsData = new DynamicallyAssignedFilterEditorsData(DEFAULT_SETTINGS);
        }

        /// <summary>
        /// This always publishes on the UI thread with IsClearFilter set to true, carrying the
        /// current settings values.
        /// </summary>
        public void ClearFilter()
        {
            _eventAggregator.PublishOnUIThread(ConstructFilterEvent(true,SettingsData));            
        }

        /// <summary>
        /// This builds the event without publishing it, so the caller decides whether and where to
        /// send it.
        /// </summary>
        public FilterEvent CreateFilterEvent(bool clearFilter)
        {
            return ConstructFilterEvent(clearFilter, SettingsData);
        }

        /// <summary>
        /// The settings' MaxiumumPressure value becomes the event's PressureThreshold, and the
        /// other three values are mapped field by field.
        /// </summary>
        private FilterEvent ConstructFilterEvent(bool isClearFilter, DynamicallyAssignedFilterEditorsData settingsData)
        {
            return new FilterEvent
            {
                IsClearFilter = isClearFilter,
                MinimumRSquared = settingsData.MinimumRsquared,
                MaximumDeviation = settingsData.MaximumDeviation,
                RSD = settingsData.RSD,
                PressureThreshold = settingsData.MaxiumumPressure
            };
        }       
    }
}
