namespace MelreTec.ViewModel.Shell
{
    /// <summary>
    /// Registered in the container for the application menu; ShellViewModel resolves it.
    /// </summary>
    public interface IApplicationMenuViewModel
    {
    }
}
