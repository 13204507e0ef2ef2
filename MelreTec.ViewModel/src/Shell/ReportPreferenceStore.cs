/*
 * Reads and writes the report preferences (reporter name, logo path and graph auto-scaling) in the
 * application settings, and returns them as a read-only ReportPreferences snapshot.
 */
namespace MelreTec.ViewModel.Shell;

public sealed class ReportPreferences
{
    public ReportPreferences(string reporter, string logoPath, bool autoScaleGraph)
    {
        Reporter = reporter;
        LogoPath = logoPath;
        AutoScaleGraph = autoScaleGraph;
    }
    public string Reporter { get; }
    public string LogoPath { get; }
    public bool AutoScaleGraph { get; }
}

public static class ReportPreferenceStore
{
    public const bool DefaultAutoScaleGraph = true;

    public static ReportPreferences Load()
    {
        // Null string settings become empty strings, so Reporter and LogoPath are never null when
        // they come from here.
        return new ReportPreferences(
            Properties.Settings.Default.ReportReporter ?? "",
            Properties.Settings.Default.ReportLogoPath ?? "",
            Properties.Settings.Default.ReportAutoScaleGraph);
    }

    public static void Save(string reporter, string logoPath, bool autoScaleGraph)
    {
        // Null arguments are stored as empty strings, which keeps the settings consistent with
        // what Load returns.
        Properties.Settings.Default.ReportReporter = reporter ?? "";
        Properties.Settings.Default.ReportLogoPath = logoPath ?? "";
        Properties.Settings.Default.ReportAutoScaleGraph = autoScaleGraph;
        // All three values are persisted by this one Save call; without it the assignments above
        // would only change the in-memory settings.
        Properties.Settings.Default.Save();
    }
}
