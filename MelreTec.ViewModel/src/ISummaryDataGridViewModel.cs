namespace MelreTec.ViewModel.SummaryWorkflow
{
    /// <summary>
    /// Registered in the container for the summary data grid; ShellViewModel resolves it.
    /// </summary>
    public interface ISummaryDataGridViewModel
    {
    }
}
