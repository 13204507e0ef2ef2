/*
 * Renders the body of an injectability report as an HTML fragment. It places two chart sections
 * first, then the syringe geometry and injectability characteristics tables built here from the
 * document's injectability rows, then the series-data tables with includeInjectionColumns set, and
 * finally the jobs table from the base builder. Each table built here shows one line per
 * injectability row, in list order. Each one disappears, heading included, when there are no such
 * rows. Free-text notes from the rows are collected under the characteristics table as a bullet
 * list labelled by series.
 */
using System.Text;

namespace GaldeBex;

public sealed class InjectabilityReportHtmlBuilder : ReportHtmlBuilderBase
{
    public override ReportType ReportType => ReportType.Injectability;

    public override string ReportTitle => "Injectability Analysis";

    /// <summary>
    /// Sections appear in the page in the order they are appended. The two tables built in this
    /// class return an empty string when there is nothing to show, so an omitted section leaves no
    /// stray markup.
    /// </summary>
    public override string BuildBody(ReportDocumentData document)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(ChartSection(document, "A", "Injection Force Analysis"));
        builder.Append(ChartSection(document, "B", "Alternate View"));
        builder.Append(BuildSyringeGeometryTable(document));
        builder.Append(BuildCharacteristicsTable(document));
        builder.Append(SeriesDataTables(document, includeInjectionColumns: true));
        builder.Append(JobsTable(document));
        return builder.ToString();
    }

    private static string BuildSyringeGeometryTable(ReportDocumentData document)
    {
        if (document.InjectabilityRows.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder();
        builder.Append("<h3 class=\"section\">Syringe Geometry</h3>");
        builder.Append("<table><thead><tr>");
        // The header cells and the cells appended for each row below must stay in the same order
        // and count. Numeric headers carry the r class to line up with their num r cells.
        builder.Append("<th>Series</th><th class=\"r\">Needle Length</th><th class=\"r\">Needle Inner Ø</th>");
        builder.Append("<th class=\"r\">Barrel Inner Ø</th><th class=\"r\">Injection Rate (mL/s)</th><th class=\"r\">Est. Shear Rate (1/s)</th>");
        builder.Append("</tr></thead><tbody>");
        foreach (ReportInjectabilityRow row in document.InjectabilityRows)
        {
            builder.Append("<tr>");
            builder.Append("<td>").Append(Dash(row.SeriesName)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.NeedleLength)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.NeedleInnerDiameter)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.BarrelInnerDiameter)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.InjectionRate)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.ShearRate)).Append("</td>");
            builder.Append("</tr>");
        }

        builder.Append("</tbody></table>");
        return builder.ToString();
    }

    private static string BuildCharacteristicsTable(ReportDocumentData document)
    {
        if (document.InjectabilityRows.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder();
        builder.Append("<h3 class=\"section\">Injectability Characteristics</h3>");
        builder.Append("<table><thead><tr>");
        // There are nine columns, kept in step with the nine cells appended per row below. The
        // Offset and ClusterSize values land under the Chip Offset and Cluster Radius headings.
        builder.Append("<th>Series</th><th class=\"r\">Plateau Viscosity (mPa·s)</th><th class=\"r\">Non-Newtonian IF (N)</th>");
        builder.Append("<th class=\"r\">Newtonian IF (N)</th><th>Behavior</th><th class=\"r\">Onset Shear Rate (1/s)</th>");
        builder.Append("<th class=\"r\">Power-Law Index</th><th class=\"r\">Chip Offset</th><th class=\"r\">Cluster Radius</th>");
        builder.Append("</tr></thead><tbody>");
        foreach (ReportInjectabilityRow row in document.InjectabilityRows)
        {
            builder.Append("<tr>");
            builder.Append("<td>").Append(Dash(row.SeriesName)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.PlateauViscosity)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.NonNewtonianInjectionForce)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.NewtonianInjectionForce)).Append("</td>");
            builder.Append("<td>").Append(Dash(row.SampleBehavior)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.OnsetShearRate)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.PowerLawIndex)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.Offset)).Append("</td>");
            builder.Append("<td class=\"num r\">").Append(Num(row.ClusterSize)).Append("</td>");
            builder.Append("</tr>");
        }

        builder.Append("</tbody></table>");
        // Each row's Notes text is split on CR or LF and empty pieces are dropped, so a CRLF pair
        // yields no blank entry. The pieces are then trimmed, and lines that held only spaces are
        // filtered out. For example, "a\r\n  \r\nb" gives "a", "  ", "b", which trim to "a", "",
        // "b", leaving "a" and "b", each tagged with the row's series name. Null Notes count as
        // empty, and order follows rows first, then lines.
        List<(string Series, string Line)> notes = document.InjectabilityRows
            .SelectMany(row => (row.Notes ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => (row.SeriesName, line.Trim())))
            .Where(note => note.Item2.Length > 0)
            .ToList();
        // The list is written only when at least one note survives, so a report with no notes gets
        // no empty ul element.
        if (notes.Count > 0)
        {
            builder.Append("<ul class=\"table-notes\">");
            foreach ((string series, string line) in notes)
            {
                builder.Append("<li><span class=\"series\">").Append(Dash(series)).Append(":</span> ").Append(E(line)).Append("</li>");
            }

            builder.Append("</ul>");
        }

        return builder.ToString();
    }
}
