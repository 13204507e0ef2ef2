namespace MelreTec.ViewModel
{
    /// <summary>
    /// Registered in the container for the plot configuration; ShellViewModel resolves it.
    /// </summary>
    public interface IPlotConfigurationViewModel
    {
    }
}
