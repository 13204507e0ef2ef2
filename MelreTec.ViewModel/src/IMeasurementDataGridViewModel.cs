namespace MelreTec.ViewModel.FilterWorkflow
{
    /// <summary>
    /// Registered in the container for the measurement data grid; ShellViewModel resolves it.
    /// </summary>
    public interface IMeasurementDataGridViewModel
    {
    }
}
