/*
 * Builds the "Basic Analysis with Comparison" report body: a second chart from slot "B" and a
 * per-row summary table join the blocks the base class provides. BuildBody fixes the section
 * order. The summary table draws on the same SeriesRows that feed the per-series tables, and it
 * includes a parameter column only when some row names that parameter.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace GaldeBex;

/// <summary>
/// "Basic Analysis with Comparison" template. Adds a second chart
/// (comparison) and a "Measurement Data Summary" table with
/// Index/Sample/Concentration/params/Viscosity columns.
/// </summary>
public sealed class BasicWithCompareReportHtmlBuilder : ReportHtmlBuilderBase
{
    public override ReportType ReportType => ReportType.BasicWithCompare;
    public override string ReportTitle => "Basic Analysis with Comparison";

    public override string BuildBody(ReportDocumentData document)
    {
        var sb = new StringBuilder();
        sb.Append(ChartSection(document, "A", "Measurement Plot"));
        // Slot "B" is matched case-insensitively like slot "A". If the document has no chart in
        // that slot, the section shows a not-available note instead of being dropped.
        sb.Append(ChartSection(document, "B", "Comparison Plot"));
        sb.Append(SeriesDataTables(document, includeInjectionColumns: false));
        sb.Append(BuildSummaryTable(document));
        sb.Append(JobsTable(document));
        return sb.ToString();
    }

    private static string BuildSummaryTable(ReportDocumentData document)
    {
        // Unlike the measurement tables, an empty row list yields no heading at all, so the whole
        // section disappears.
        if (document.SeriesRows.Count == 0)
            return string.Empty;

        // A parameter column appears when any row names it. Once shown, it appears for every row,
        // and blank values render as an em-dash through Num.
        bool hasParam1 = document.SeriesRows.Any(r => !string.IsNullOrWhiteSpace(r.Param1Name));
        bool hasParam2 = document.SeriesRows.Any(r => !string.IsNullOrWhiteSpace(r.Param2Name));
        bool hasParam3 = document.SeriesRows.Any(r => !string.IsNullOrWhiteSpace(r.Param3Name));

        var sb = new StringBuilder();
        sb.Append("<h3 class=\"section\">Measurement Data Summary</h3>");
        sb.Append("<table><thead><tr>")
          .Append("<th>Index</th><th>ID</th><th>Sample Name</th><th class=\"r\">Segment</th>")
          .Append("<th class=\"r\">Concentration (mg/mL)</th>");
        // The header label is taken from the first row's name and units only.
        if (hasParam1) sb.Append("<th class=\"r\">").Append(ParamHeader(document.SeriesRows[0].Param1Name, document.SeriesRows[0].Param1Units)).Append("</th>");
        if (hasParam2) sb.Append("<th class=\"r\">").Append(ParamHeader(document.SeriesRows[0].Param2Name, document.SeriesRows[0].Param2Units)).Append("</th>");
        if (hasParam3) sb.Append("<th class=\"r\">").Append(ParamHeader(document.SeriesRows[0].Param3Name, document.SeriesRows[0].Param3Units)).Append("</th>");
        sb.Append("<th class=\"r\">Viscosity (mPa·s)</th></tr></thead><tbody>");

        foreach (var r in document.SeriesRows)
        {
            sb.Append("<tr>")
              .Append("<td class=\"num idx\">").Append(Dash(r.IndexValue)).Append("</td>")
              .Append("<td class=\"num\">").Append(Dash(r.Id)).Append("</td>")
              .Append("<td>").Append(Dash(r.SampleName)).Append("</td>")
              .Append("<td class=\"num r\">").Append(r.Segment.ToString(CultureInfo.InvariantCulture)).Append("</td>")
              .Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.FormatNumber(r.Concentration)).Append("</td>");
            if (hasParam1) sb.Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.Param1)).Append("</td>");
            if (hasParam2) sb.Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.Param2)).Append("</td>");
            if (hasParam3) sb.Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.Param3)).Append("</td>");
            sb.Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.Viscosity)).Append("</td></tr>");
        }

        sb.Append("</tbody></table>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds "name (units)", or just the name when units are blank, then HTML-encodes it. For
    /// example, "Temperature" with "°C" becomes "Temperature (°C)".
    /// </summary>
    private static string ParamHeader(string name, string units)
    {
        string label = string.IsNullOrWhiteSpace(units) ? name : name + " (" + units + ")";
        return HtmlTemplateProvider.Encode(label);
    }
}
