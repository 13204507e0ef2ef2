/*
 * Renders the body of an intrinsic viscosity report. It places the sample parameter grid and two
 * charts from the base builder first, then a reduced-data section and a results table built here,
 * then the jobs table. The reduced-data section draws on Intrinsic2Rows and shows one small table
 * per series. The results table draws on IntrinsicRows with one line per row. Each of the two is
 * left out entirely when its own list is empty, independently of the other.
 */
using System.Text;

namespace GaldeBex;

public sealed class IntrinsicReportHtmlBuilder : ReportHtmlBuilderBase
{
    public override ReportType ReportType => ReportType.Intrinsic;

    public override string ReportTitle => "Intrinsic Viscosity Analysis";

    public override string BuildBody(ReportDocumentData document)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(SampleParametersGrid(document));
        builder.Append(ChartSection(document, "A", "Intrinsic Viscosity Analysis"));
        builder.Append(ChartSection(document, "B", "Viscosity vs Concentration"));
        builder.Append(BuildReducedDataTable(document));
        builder.Append(BuildResultsTable(document));
        builder.Append(JobsTable(document));
        return builder.ToString();
    }

    private static string BuildReducedDataTable(ReportDocumentData document)
    {
        if (document.Intrinsic2Rows.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder();
        builder.Append("<h3 class=\"section\">Reduced Viscosity Data</h3>");
        // GroupBy keeps series in the order each name first appears and keeps rows in list order
        // within a group, so rows of one series need not be adjacent. For example, rows for S1,
        // S2, S1 give an S1 block with two rows followed by an S2 block. A null series name forms
        // its own group.
        foreach (IGrouping<string, ReportIntrinsic2Row> group in document.Intrinsic2Rows.GroupBy(r => r.SeriesName))
        {
            // The group's row count is passed to SeriesBlockOpen. The trailing </div> appended
            // after the table has no opener in this method, because the series-name div is closed
            // on its own line.
            builder.Append(SeriesBlockOpen(group.Count()));
            // The key is encoded directly, with null shown as blank, unlike the series cells in
            // the results table, which go through Dash.
            builder.Append("<div class=\"series-name\">").Append(HtmlTemplateProvider.Encode(group.Key ?? string.Empty)).Append("</div>");
            builder.Append("<table><thead><tr>");
            builder.Append("<th class=\"r\">Concentration (mg/mL)</th><th class=\"r\">Viscosity (mPa·s)</th><th class=\"r\">EVF</th>");
            builder.Append("<th class=\"r\">Huggins (mL/mg)</th><th class=\"r\">Kraemer (mL/mg)</th><th class=\"r\">Martin (mL/mg)</th><th class=\"r\">RSD (%)</th>");
            builder.Append("</tr></thead><tbody>");
            foreach (ReportIntrinsic2Row row in group)
            {
                builder.Append("<tr>");
                builder.Append("<td class=\"num r\">").Append(Num(row.Concentration)).Append("</td>");
                builder.Append("<td class=\"num r\">").Append(Num(row.Viscosity)).Append("</td>");
                builder.Append("<td class=\"num r\">").Append(Num(row.EVF)).Append("</td>");
                builder.Append("<td class=\"num r\">").Append(Num(row.Huggins)).Append("</td>");
                builder.Append("<td class=\"num r\">").Append(Num(row.Kraemer)).Append("</td>");
                builder.Append("<td class=\"num r\">").Append(Num(row.Martin)).Append("</td>");
                builder.Append("<td class=\"num r\">").Append(Num(row.RSD)).Append("</td>");
                builder.Append("</tr>");
            }

            builder.Append("</tbody></table></div>");
        }

        return builder.ToString();
    }

    private static string BuildResultsTable(ReportDocumentData document)
    {
        if (document.IntrinsicRows.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder();
        builder.Append("<h3 class=\"section\">Intrinsic Viscosity Results</h3>");
        builder.Append("<table><thead><tr>");
        // The nine header cells are matched one for one by the cells appended for each row below.
        // The header text is fixed markup, so symbols such as η and ² are written literally.
        builder.Append("<th>Series</th><th>Type</th><th class=\"r\">[η] (mL/mg)</th><th class=\"r\">Slope</th>");
        builder.Append("<th class=\"r\">Constant</th><th class=\"r\">R²</th><th class=\"r\">R<sub>h</sub> (nm)</th>");
        builder.Append("<th class=\"r\">M<sub>w</sub> (Da)</th><th class=\"r\">Temp (°C)</th>");
        builder.Append("</tr></thead><tbody>");
        foreach (ReportIntrinsicRow row in document.IntrinsicRows)
        {
            builder.Append("<tr>");
            builder.Append("<td>").Append(Dash(row.SeriesName)).Append("</td>");
            builder.Append("<td>").Append(Dash(row.Type)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.IV)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.Slope)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.Constant)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.RSquared)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.Rh)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.Mw)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.Temperature)).Append("</td>");
            builder.Append("</tr>");
        }

        builder.Append("</tbody></table>");
        return builder.ToString();
    }
}
