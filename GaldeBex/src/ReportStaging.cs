/*
 * Each staging folder is a new GUID-named directory under a per-user Reports root in local
 * application data. It is recorded in a process-wide list guarded by a lock on that list. Cleanup
 * deletes the recorded folders, then deletes every remaining subfolder of the root, including ones
 * not created in this session.
 */
namespace GaldeBex;

/// <summary>
/// Provides the writable folder used while composing a report's browser files.
/// </summary>
public static class ReportStaging
{
    private static readonly List<string> SessionFolders = new List<string>();

    public static string ApplicationFolderName { get; set; } = "MelreTec";

    public const string ReportFileExtension = ".rsrpt";

    public const string ReportFileSearchPattern = "*" + ReportFileExtension;

    /// <summary>
    /// The root is recomputed on each read, so changing ApplicationFolderName moves both where new
    /// folders go and where Cleanup sweeps.
    /// </summary>
    public static string RootFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationFolderName,
            "Reports");

    public static string CreateStagingFolder()
    {
        // The N format gives 32 hex digits without hyphens.
        string folder = Path.Combine(RootFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        lock (SessionFolders)
        {
            SessionFolders.Add(folder);
        }

        return folder;
    }

    public static void Cleanup()
    {
        List<string> toDelete;
        lock (SessionFolders)
        {
            // The list is copied and emptied under the lock, so the slow deletions run outside it.
            toDelete = new List<string>(SessionFolders);
            SessionFolders.Clear();
        }

        foreach (string folder in toDelete)
        {
            TryDelete(folder);
        }

        try
        {
            if (Directory.Exists(RootFolder))
            {
                foreach (string leftover in Directory.GetDirectories(RootFolder))
                {
                    TryDelete(leftover);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Report staging sweep failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Errors are logged and swallowed, so one folder that cannot be deleted does not stop the
    /// others.
    /// </summary>
    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to delete report staging folder " + folder + ": " + ex.Message);
        }
    }
}
