namespace MelreTec.Services
{
    /// <summary>
    /// Reads/writes working files, summaries and reports.
    /// </summary>
    public partial class FileReadWriteService
    {
    }
}
