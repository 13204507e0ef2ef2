namespace MelreTec.ViewModel.FilterWorkflow
{
    /// <summary>
    /// Registered in the container for the reprocess settings; ShellViewModel resolves it.
    /// </summary>
    public interface IReprocessSettingsViewModel
    {
    }
}
