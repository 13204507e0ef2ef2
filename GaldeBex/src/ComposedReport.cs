/*
 * Immutable result of composing a report: the inferred report type, the folder holding its files,
 * and the written HTML path.
 */
namespace GaldeBex;

public sealed class ComposedReport
{
    public ComposedReport(ReportType reportType, string stagingFolder, string htmlPath)
    {
        ReportType = reportType;
        StagingFolder = stagingFolder;
        HtmlPath = htmlPath;
    }

    public ReportType ReportType { get; }

    public string StagingFolder { get; }

    public string HtmlPath { get; }
}
