namespace MelreTec.ViewModel.DataSelectionWorkflow
{
    /// <summary>
    /// Registered in the container for the data selection workflow; ShellViewModel resolves it.
    /// </summary>
    public interface IDataSelectionWorkflowViewModel
    {
    }
}
