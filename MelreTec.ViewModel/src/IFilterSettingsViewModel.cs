namespace MelreTec.ViewModel.FilterWorkflow
{
    /// <summary>
    /// Registered in the container for the filter settings; ShellViewModel resolves it.
    /// </summary>
    public interface IFilterSettingsViewModel
    {
    }
}
