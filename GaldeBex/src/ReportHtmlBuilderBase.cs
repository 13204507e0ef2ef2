/*
 * Renders the shared pieces of the HTML reports as strings, which each layout's BuildBody
 * concatenates in its own order: chart sections, per-series measurement tables with their
 * model-fit blocks, the jobs table and a sample-properties grid. Text values are HTML-encoded.
 * Display formatting funnels through two rules: Dash turns blank text into an em-dash, and
 * Num/FormatNumber turn numeric text into plain decimals. The helpers are static and read only the
 * ReportDocumentData passed in. Sections with no data either vanish or show an explanatory note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GaldeBex;

/// <summary>
/// Base class for the HTML report layouts. Each subclass produces an HTML
/// body from a ReportDocumentData snapshot.
/// </summary>
public abstract class ReportHtmlBuilderBase : IReportHtmlBuilder
{
    /// <summary>
    /// A plot/series block produced by <see cref="SeriesDataTables"/> with this
    /// many data rows or fewer is wrapped in <c>.series-block.keep</c>
    /// so a page break never lands in the middle of a small group. Larger
    /// groups stay breakable.
    /// </summary>
    private const int KeepWholeMaxRows = 12;

    public abstract ReportType ReportType { get; }
    public abstract string ReportTitle { get; }
    public abstract string BuildBody(ReportDocumentData document);

    protected static string E(string text)
        => HtmlTemplateProvider.Encode(text);

    /// <summary>Presentation-only: blank/missing values shown as an em-dash.</summary>
    protected static string Dash(string text)
        => string.IsNullOrWhiteSpace(text) ? "—" : E(text);

    /// <summary>
    /// A series with 12 rows gets the keep class, while one with 13 gets the plain breakable block.
    /// The caller must close the div after the table.
    /// </summary>
    protected static string SeriesBlockOpen(int rowCount)
        => rowCount <= KeepWholeMaxRows ? "<div class=\"series-block keep\">" : "<div class=\"series-block\">";

    /// <summary>
    /// Presentation-only: numeric values go through <see cref="FormatNumber"/>.
    /// Non-numeric cell values pass through unchanged (encoded).
    /// </summary>
    protected static string Num(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "—";
        // Parsing uses the invariant culture, so "1.5" is numeric but "1,5" is not and is shown
        // encoded as written. Text such as "n/a", "NaN" or "Infinity" is also echoed rather than
        // formatted, which keeps non-finite values away from FormatNumber.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || double.IsNaN(value) || double.IsInfinity(value))
            return E(text);
        return ReportHtmlBuilderBase.FormatNumber(value);
    }

    /// <summary>
    /// Shared numeric display rule: FormatNumber, plain decimal rounded to a
    /// magnitude-dependent number of decimal places. Never scientific notation.
    /// </summary>
    internal static string FormatNumber(double value)
    {
        // Zero is special-cased because Log10(0) is negative infinity and would break the
        // magnitude calculation.
        if (value == 0)
            return "0";

        // magnitude is the power of ten of the leading digit: 1234.5 gives 3, and 0.004567 gives
        // -3. Values of 1 or more keep 2 decimals. Smaller ones keep 2 - magnitude decimals, about
        // three significant digits, so 0.004567 keeps 5 decimals and becomes 0.00457.
        int magnitude = (int)Math.Floor(Math.Log10(Math.Abs(value)));
        int decimals = magnitude >= 0
            ? 2
            : Math.Min(2 - magnitude, 12);

        // The cap of 12 keeps the digit count within what Math.Round accepts and matches the
        // twelve optional digits of the format string, so tiny values such as 1e-13 round to zero.
        // The format drops trailing zeros, so 2.50 prints as "2.5" and 3.00 as "3".
        double rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        return rounded.ToString("0.############", CultureInfo.InvariantCulture);
    }

    protected static string ChartSection(ReportDocumentData document, string slot, string heading)
    {
        var sb = new StringBuilder();
        sb.Append("<h3 class=\"section\">").Append(E(heading)).Append("</h3>");
        // Slot names match case-insensitively, and only the first chart in a slot is used.
        var chart = document.Charts.FirstOrDefault(c => string.Equals(c.Slot, slot, StringComparison.OrdinalIgnoreCase));
        if (chart != null)
        {
            sb.Append("<div class=\"chart\">").Append(SvgChartBuilder.Build(chart)).Append("</div>");
        }
        else
        {
            sb.Append("<div class=\"note\">This chart is not available in this report file — it was created by an earlier version of the exporting application that did not save chart data.</div>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// "Measurement Data" heading, one sub-table per series. A model-fit
    /// block from <paramref name="document"/>'s
    /// <see cref="ReportDocumentData.ModelFitRows"/> is rendered below each
    /// series' data table — see <see cref="ModelFitBlock"/>.
    /// </summary>
    protected static string SeriesDataTables(ReportDocumentData document, bool includeInjectionColumns)
    {
        var sb = new StringBuilder();
        sb.Append("<h3 class=\"section\">Measurement Data</h3>");
        if (document.SeriesRows.Count == 0)
        {
            sb.Append("<div class=\"note\">No measurement data rows are present in this report file.</div>");
            return sb.ToString();
        }

        // Rows group by the pair of id and name, so rows that share an id but not a name form
        // separate tables. OrderBy is stable, so such groups keep their first-appearance order,
        // and rows inside a group keep list order.
        var grouped = document.SeriesRows
            .GroupBy(r => new { r.SeriesId, r.SeriesName })
            .OrderBy(g => g.Key.SeriesId);

        foreach (var group in grouped)
        {
            var rows = group.ToList();
            // A single WRM row is enough to add the true-value columns to the whole series table,
            // header and every row alike.
            var isWrm = rows.Any(r => r.IsWRM);
            // The swatch color and the series name come from the group's first row.
            var first = rows[0];

            sb.Append(SeriesBlockOpen(rows.Count));
            sb.Append("<div class=\"series-name\"><span class=\"dot\" style=\"background:")
              .Append(SvgChartBuilder.ArgbToHex(first.ColorArgb)).Append("\"></span>")
              .Append(Dash(first.SeriesName));
            sb.Append("</div>");
            sb.Append("<table><thead><tr>")
              .Append("<th>Index</th><th>Sample Name</th><th class=\"r\">Run ID</th><th class=\"r\">Chip Temp (°C)</th>")
              .Append("<th class=\"r\">Shear Rate (1/s)</th><th class=\"r\">Viscosity (mPa·s)</th>");
            if (isWrm)
            {
                sb.Append("<th class=\"r\">True Shear Rate (1/s)</th><th class=\"r\">True Viscosity (mPa·s)</th>");
            }
            sb.Append("<th class=\"r\">RSD (%)</th>");
            if (includeInjectionColumns)
            {
                sb.Append("<th class=\"r\">Injection Rate (mL/s)</th><th class=\"r\">Injection Force (N)</th>");
            }
            sb.Append("</tr></thead><tbody>");

            foreach (var r in rows)
            {
                sb.Append("<tr>")
                  .Append("<td class=\"num idx\">").Append(Dash(r.IndexValue)).Append("</td>")
                  .Append("<td>").Append(Dash(r.SampleName)).Append("</td>")
                  .Append("<td class=\"num r\">").Append(r.RunId.ToString(CultureInfo.InvariantCulture)).Append("</td>")
                  .Append("<td class=\"num r\">").Append(r.SensorTemperature.ToString("0.00", CultureInfo.InvariantCulture)).Append("</td>")
                  .Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.ShearRate)).Append("</td>")
                  .Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.Viscosity)).Append("</td>");
                if (isWrm)
                {
                    sb.Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.TrueShearRate)).Append("</td>")
                      .Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.TrueViscosity)).Append("</td>");
                }
                sb.Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.RelativeStandardDeviation)).Append("</td>");
                if (includeInjectionColumns)
                {
                    sb.Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.InjectionRate)).Append("</td>")
                      .Append("<td class=\"num r\">").Append(ReportHtmlBuilderBase.Num(r.InjectionForce)).Append("</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</tbody></table>");
            // The model-fit block is looked up by series id alone. It sits inside the block div,
            // so it stays with its table when the block is kept whole.
            sb.Append(ModelFitBlock(document, group.Key.SeriesId));
            sb.Append("</div>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// The per-series model-fit block, rendered from this series' own
    /// <see cref="ReportModelFitRow"/>s. Empty for series without a fit.
    /// </summary>
    private static string ModelFitBlock(ReportDocumentData document, int seriesId)
    {
        // Ordering by ParamIndex puts the parameters in display order. The first of them supplies
        // the model name, convergence and R² for the whole block.
        var rows = document.ModelFitRows.Where(r => r.SeriesId == seriesId).OrderBy(r => r.ParamIndex).ToList();
        if (rows.Count == 0)
            return string.Empty;

        var first = rows[0];
        // Any convergence text other than "Converged" (in any case), including blank, reports "did
        // not converge" and suppresses the parameter values and R².
        bool converged = string.Equals(first.Convergence, "Converged", StringComparison.OrdinalIgnoreCase);

        var sb = new StringBuilder();
        sb.Append("<div class=\"model-fit\"><span class=\"label\">Model fit</span> ")
          .Append(Dash(first.Model)).Append(" · ")
          .Append(converged ? "Converged" : "did not converge");
        if (converged)
        {
            sb.Append("<div class=\"model-fit-values\">");
            foreach (var r in rows)
            {
                sb.Append("<span>").Append(E(r.ParamName)).Append(" <span class=\"num\">").Append(Dash(r.ParamValue)).Append("</span></span>");
            }
            // R² is shown as stored, not reformatted through Num, and is hidden when blank or
            // "n/a".
            if (!string.IsNullOrWhiteSpace(first.RSquared) && !string.Equals(first.RSquared, "n/a", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("<span>R² <span class=\"num\">").Append(E(first.RSquared)).Append("</span></span>");
            }
            sb.Append("</div>");
        }
        sb.Append("</div>");
        return sb.ToString();
    }

    protected static string JobsTable(ReportDocumentData document)
    {
        // With no jobs, the whole section, heading included, is omitted rather than noted.
        if (document.JobRows.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();
        sb.Append("<h3 class=\"section\">Jobs</h3>");
        sb.Append("<table><thead><tr>")
          .Append("<th>Index</th><th>Job ID</th><th>Job Name</th><th>Description</th><th>Sample</th><th>Vial/Well</th>")
          .Append("</tr></thead><tbody>");
        foreach (var j in document.JobRows)
        {
            sb.Append("<tr>")
              .Append("<td class=\"num idx\">").Append(Dash(j.IndexValue)).Append("</td>")
              .Append("<td class=\"num\">").Append(Dash(j.JobId)).Append("</td>")
              .Append("<td>").Append(Dash(j.Name)).Append("</td>")
              .Append("<td>").Append(Dash(j.Description)).Append("</td>")
              .Append("<td>").Append(Dash(j.SampleName)).Append("</td>")
              .Append("<td class=\"num\">").Append(Dash(j.Vial)).Append("</td>")
              .Append("</tr>");
        }
        sb.Append("</tbody></table>");
        return sb.ToString();
    }

    /// <summary>
    /// "Sample Properties" grid of compact stat cells — the report-wide
    /// sample-parameter set (Param1..3). A cell's value is the single shared
    /// value across rows, or a "min – max" range when rows differ, numerically
    /// formatted via <see cref="Num"/>. Returns empty when no parameter column
    /// is in use.
    /// </summary>
    protected static string SampleParametersGrid(ReportDocumentData document)
    {
        var first = document.SeriesRows.FirstOrDefault();
        if (first == null)
            return string.Empty;

        // Names and units come from the first row, while each value summary spans all rows. The
        // tuple's Item1 is the name.
        var slots = new[]
        {
            (first.Param1Name, ParameterSummary(document.SeriesRows.Select(r => r.Param1)), first.Param1Units),
            (first.Param2Name, ParameterSummary(document.SeriesRows.Select(r => r.Param2)), first.Param2Units),
            (first.Param3Name, ParameterSummary(document.SeriesRows.Select(r => r.Param3)), first.Param3Units),
        };
        // A slot is shown only when the first row names it, whatever values other rows hold.
        var cells = slots.Where(p => !string.IsNullOrWhiteSpace(p.Item1)).ToList();
        if (cells.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();
        sb.Append("<h3 class=\"section\">Sample Properties</h3><div class=\"meta\">");
        foreach (var (name, value, units) in cells)
        {
            string label = string.IsNullOrWhiteSpace(units) ? name : name + " (" + units + ")";
            sb.Append("<div><div class=\"label\">").Append(E(label)).Append("</div><div class=\"val num\">").Append(value).Append("</div></div>");
        }
        sb.Append("</div>");
        return sb.ToString();
    }

    private static string ParameterSummary(IEnumerable<string> values)
    {
        // Values are trimmed and deduplicated as exact strings, so "1.0" and "1" are distinct
        // here. Zero or one distinct value goes to Num, which gives an em-dash or the single
        // formatted value.
        var distinct = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct().ToList();
        if (distinct.Count <= 1)
            return ReportHtmlBuilderBase.Num(distinct.FirstOrDefault());

        var numbers = new List<(string Text, double Value)>();
        foreach (var v in distinct)
        {
            // Parsing follows the same invariant rules as Num, so "1,5" counts as non-numeric.
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
            {
                // Mixed/non-numeric values — no well-defined range, show the list as-is.
                return E(string.Join(", ", distinct));
            }
            numbers.Add((v, n));
        }
        // Strings that parse to equal numbers, such as "1.0" and "1", collapse back to one value
        // through the equality test below. Otherwise, for example, "5", "10" and "7.5" yield "5 –
        // 10".
        var min = numbers.MinBy(n => n.Value);
        var max = numbers.MaxBy(n => n.Value);
        if (min.Value == max.Value)
            return ReportHtmlBuilderBase.Num(min.Text);
        return ReportHtmlBuilderBase.Num(min.Text) + " – " + ReportHtmlBuilderBase.Num(max.Text);
    }
}
