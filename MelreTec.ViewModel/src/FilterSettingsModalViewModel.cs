/*
 * Backs a modal dialog that edits the minimum R² of the shared filter settings held by
 * FilterSettingsViewModel. The value is read from those settings when the dialog is built, can be
 * replaced by the strict or default preset, and is written back on save. Only MinimumRsquared is
 * read and written, so the other fields of the settings keep their values.
 */
using Caliburn.Micro;
using MelreTec.ViewModel.FilterWorkflow;
using System.Windows;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public class FilterSettingsModalViewModel : ViewAware
    {   
        private readonly FilterSettingsViewModel _filterSettingsViewModel;

        private readonly ProcessWorkflowViewModel _processWorkflowViewModel;

        private double _minimumRsquared;

        /// <summary>
        /// CommandCache.GetOrCreate is keyed on this instance and the property name.
        /// </summary>
        public ICommand LoadStrictClicked => CommandCache.GetOrCreate(this, nameof(LoadStrictClicked), _ => LoadStrict());
        public ICommand LoadDefaultClicked => CommandCache.GetOrCreate(this, nameof(LoadDefaultClicked), _ => LoadDefault());
        public ICommand SaveAndCloseClicked => CommandCache.GetOrCreate(this, nameof(SaveAndCloseClicked), _ => SaveAndClose());


        public double MinimumRsquared { 
            get
            {
                return _minimumRsquared;
            } 
            
            set
            {
                _minimumRsquared = value;
                NotifyOfPropertyChange(nameof(MinimumRsquared));
            }
        }

        public FilterSettingsModalViewModel(FilterSettingsViewModel filterSettingsViewModel, ProcessWorkflowViewModel processWorkflowViewModel) 
        {
            _filterSettingsViewModel = filterSettingsViewModel;
            _processWorkflowViewModel = processWorkflowViewModel;
            // The dialog starts from the current shared settings rather than from a preset.
            Load(_filterSettingsViewModel.SettingsData);
        }

        /// <summary>
        /// This copies only the preset's MinimumRsquared (0.998) into the dialog and leaves the
        /// shared settings unchanged until the user saves.
        /// </summary>
        private void LoadStrict()
        {
            Load(_filterSettingsViewModel.STRICT_SETTINGS);
        }

        private void LoadDefault()
        {
            Load(_filterSettingsViewModel.DEFAULT_SETTINGS);
        }

        private void SaveAndClose()
        {
            // The value is saved before the window closes and before the workflow is touched.
            Save(_filterSettingsViewModel.SettingsData);
            this.SafelyCloseWindow();
            // Only when a filter is active is the flag cleared and the toggle command executed,
            // after the new minimum R² has been stored in the shared settings.
            if (_processWorkflowViewModel.IsFilter) 
            {
                _processWorkflowViewModel.IsFilter = false;
                _processWorkflowViewModel.ToggleFilterClicked.Execute(null);
            }
        }

        private void Load(DynamicallyAssignedFilterEditorsData settingsData)
        {            
            MinimumRsquared = settingsData.MinimumRsquared;
        }

        private void Save(DynamicallyAssignedFilterEditorsData settingsData)
        {
            settingsData.MinimumRsquared = MinimumRsquared;
        }
    }
}
