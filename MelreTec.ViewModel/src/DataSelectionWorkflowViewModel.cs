/*
 * Activates the data selection step. Each activation records the previous active state, marks the
 * step active and refreshes the grid's displayed values. Only the first activation also opens the
 * import-database modal through the grid view model, with an arrow cursor forced while it runs.
 */
using MelreTec.Common;
using MelreTec.Model;

namespace MelreTec.ViewModel
{
    using Caliburn.Micro;
    using System.Windows;
    using System.Windows.Input;
    using ViewModel;

    public class DataSelectionWorkflowViewModel : WorkflowViewModelBase, DataSelectionWorkflow.IDataSelectionWorkflowViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        public DataSelectionWorkflowViewModel(IEventAggregator eventAggregator, DataSelectionGridViewModel dataSelectionGridViewModel)
        {
            _eventAggregator = eventAggregator;
            DataSelectionGridViewModel = dataSelectionGridViewModel;
            FirstTimeActivate = true;
        }

        public DataSelectionGridViewModel DataSelectionGridViewModel { get; set; }
        public bool FirstTimeActivate { get; set; }

        public override void Activate()
        {
            PrevIsActive = IsActive;
            IsActive = true;
            DataSelectionGridViewModel.RefreshDisplayedValues();
            if (FirstTimeActivate)
            {
                // Cleared before the modal opens, so every later Activate, including one raised
                // while the modal is still up, skips the modal.
                FirstTimeActivate = false;
                Mouse.OverrideCursor = Cursors.Arrow;
                ShowImportDatabaseModal();
                Mouse.OverrideCursor = null;
            }
        }

        public void ShowImportDatabaseModal()
        {
            DataSelectionGridViewModel.ShowImportDatabaseModal();
        }
    }
}
