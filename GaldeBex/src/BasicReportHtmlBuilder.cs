using System.Text;

namespace GaldeBex;

/// <summary>
/// "Basic Analysis" template: a single chart panel, the measurement data
/// tables and Jobs.
/// </summary>
public sealed class BasicReportHtmlBuilder : ReportHtmlBuilderBase
{
    public override ReportType ReportType => ReportType.Basic;
    public override string ReportTitle => "Basic Analysis";

    public override string BuildBody(ReportDocumentData document)
    {
        var sb = new StringBuilder();
        // Only chart slot "A" is drawn, and the data tables leave out the injection columns.
        sb.Append(ChartSection(document, "A", "Measurement Plot"));
        sb.Append(SeriesDataTables(document, includeInjectionColumns: false));
        sb.Append(JobsTable(document));
        return sb.ToString();
    }
}
