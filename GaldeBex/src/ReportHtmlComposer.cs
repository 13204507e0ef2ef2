/*
 * Turns a report database file into a folder that a browser can open directly. ComposeToFolder
 * reads the file, infers the report type and picks the matching body builder. It then copies the
 * template's static assets into the folder, fills the page shell's tokens, and writes report.html
 * beside the assets. Token values are encoded here for HTML or CSS, except those that are markup
 * already produced by a builder or a helper in this class. The footer brand follows the product
 * name until it is set separately.
 */
using System.Globalization;
using System.Text;

namespace GaldeBex;

public class ReportHtmlComposer
{
    private readonly HtmlTemplateProvider _templates;
    private readonly ReportDataReader _reader;
    private string? _footerBrand;

    public ReportHtmlComposer()
        : this(new HtmlTemplateProvider())
    {
    }

    public string ProductName { get; set; } = "MelreTec";

    public ReportHtmlComposer(HtmlTemplateProvider templates)
    {
        _templates = templates;
        _reader = new ReportDataReader();
    }

    public string FooterBrand
    {
        // Falls back to ProductName while no brand has been set; assigning null restores that
        // fallback.
        get => _footerBrand ?? ProductName;
        set => _footerBrand = value;
    }

    public ComposedReport ComposeToFolder(string dbFilePath, string stagingFolder)
    {
        ReportDocumentData document = _reader.Read(dbFilePath);
        ReportType reportType = ReportDataReader.InferReportType(document);
        IReportHtmlBuilder builder = CreateBuilder(reportType);

        // The folder is created before anything is copied or written, so callers may pass a path
        // that does not exist yet.
        Directory.CreateDirectory(stagingFolder);
        foreach ((string relativePath, Func<Stream> open) in _templates.EnumerateStaticAssets())
        {
            string destination = Path.Combine(stagingFolder, relativePath);
            // Asset paths may contain subfolders, so each destination's parent directory is
            // created first. File.Create overwrites an existing file of the same name.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using (Stream source = open())
            using (FileStream output = File.Create(destination))
            {
                source.CopyTo(output);
            }
        }

        // A non-blank metadata title wins, trimmed; otherwise the builder's own fixed title is
        // used.
        string title = string.IsNullOrWhiteSpace(document.Metadata?.Title)
            ? builder.ReportTitle
            : document.Metadata!.Title!.Trim();
        // Uses local time with invariant month names, so the text does not change with the
        // machine's culture.
        string generatedText = "Generated " + DateTime.Now.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);
        // Most values are HTML-encoded for page markup, and the two CSS tokens go through
        // EncodeCssString. SPECIMEN_CELLS, USER_IMAGE and BODY are markup built elsewhere and go
        // in as they are. StageUserImage runs while this initializer is evaluated, after the
        // assets are copied, and BuildBody runs last.
        Dictionary<string, string> tokens = new Dictionary<string, string>
        {
            ["TITLE"] = HtmlTemplateProvider.Encode(ProductName + " — " + title),
            ["FOOTER_BRAND"] = HtmlTemplateProvider.Encode(FooterBrand),
            ["REPORT_TITLE"] = HtmlTemplateProvider.Encode(title),
            ["REPORTER"] = ValueOrDash(document.Metadata?.Reporter),
            ["EXPORTING_USERS"] = ValueOrDash(document.ExportingUsers),
            ["SPECIMEN_CELLS"] = BuildSpecimenCells(document, builder.ReportTitle, ProductName),
            ["USER_IMAGE"] = StageUserImage(document, stagingFolder),
            ["GENERATED"] = generatedText,
            ["FOOTER_LEFT_CSS"] = HtmlTemplateProvider.EncodeCssString(FooterBrand + " · " + title),
            ["GENERATED_CSS"] = HtmlTemplateProvider.EncodeCssString(generatedText),
            ["BODY"] = builder.BuildBody(document)
        };

        string html = HtmlTemplateProvider.ReplaceTokens(_templates.LoadPageShell(), tokens);
        string htmlPath = Path.Combine(stagingFolder, "report.html");
        // Written as UTF-8 without a byte order mark, replacing any report.html already in the
        // folder.
        File.WriteAllText(htmlPath, html, new UTF8Encoding(false));
        return new ComposedReport(reportType, stagingFolder, htmlPath);
    }

    /// <summary>
    /// Any value other than the three listed gets the basic builder.
    /// </summary>
    public static IReportHtmlBuilder CreateBuilder(ReportType reportType)
    {
        switch (reportType)
        {
            case ReportType.BasicWithCompare:
                return new BasicWithCompareReportHtmlBuilder();
            case ReportType.Intrinsic:
                return new IntrinsicReportHtmlBuilder();
            case ReportType.Injectability:
                return new InjectabilityReportHtmlBuilder();
            default:
                return new BasicReportHtmlBuilder();
        }
    }

    private static string ValueOrDash(string? text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? "—"
            : HtmlTemplateProvider.Encode(text);
    }

    private static string BuildSpecimenCells(ReportDocumentData document, string reportTitle, string productName)
    {
        string dateText = "—";
        // RoundtripKind keeps a UTC marker or offset if the text has one. Text without one parses
        // as Unspecified, which ToLocalTime treats as UTC. Missing or unparsable text leaves the
        // dash.
        if (!string.IsNullOrWhiteSpace(document.DocInfo?.CreatedUtc)
            && DateTime.TryParse(document.DocInfo!.CreatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime created))
        {
            dateText = created.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        }

        string temperatureText = "—";
        if (document.SeriesRows.Count > 0)
        {
            // Averages over every series row, not per series. For example, readings 25.0, 25.1 and
            // 25.25 give 75.35 / 3 = 25.1166…, shown as "25.12 °C".
            temperatureText = document.SeriesRows.Average(r => r.SensorTemperature)
                .ToString("0.00", CultureInfo.InvariantCulture) + " °C";
        }

        int seriesCount = document.SeriesRows.Select(r => r.SeriesId).Distinct().Count();
        // When jobs exist, the job count is used. Otherwise runs are counted as distinct Id and
        // RunId pairs: rows (1, run 1), (1, run 1) and (1, run 2) give the keys 1|1 and 1|2, a
        // count of 2.
        int runCount = document.JobRows.Count > 0
            ? document.JobRows.Count
            : document.SeriesRows.Select(r => r.Id + "|" + r.RunId.ToString(CultureInfo.InvariantCulture)).Distinct().Count();
        string appVersion = string.IsNullOrWhiteSpace(document.DocInfo?.AppVersion)
            ? productName
            : productName + " " + document.DocInfo!.AppVersion;

        (string Label, string Value)[] pairs =
        {
            ("Report Type", reportTitle),
            ("Date", dateText),
            ("Temperature", temperatureText),
            ("Series", seriesCount.ToString(CultureInfo.InvariantCulture)),
            ("Runs", runCount.ToString(CultureInfo.InvariantCulture)),
            ("Software", appVersion)
        };

        StringBuilder builder = new StringBuilder();
        foreach ((string label, string value) in pairs)
        {
            // Labels and values are encoded here, which is why the composer inserts this fragment
            // unencoded.
            builder.Append("<div><div class=\"label\">").Append(HtmlTemplateProvider.Encode(label))
                .Append("</div><div class=\"val\">").Append(HtmlTemplateProvider.Encode(value))
                .Append("</div></div>");
        }

        return builder.ToString();
    }

    private static string StageUserImage(ReportDocumentData document, string stagingFolder)
    {
        string? imageUrl = document.Metadata?.ImageUrl;
        if (string.IsNullOrWhiteSpace(imageUrl) || !File.Exists(imageUrl))
        {
            return string.Empty;
        }

        try
        {
            // The copy is named user-image plus the original extension and sits next to
            // report.html, so the relative src resolves there. Composing into the same folder
            // again overwrites it.
            string stagedName = "user-image" + Path.GetExtension(imageUrl);
            File.Copy(imageUrl, Path.Combine(stagingFolder, stagedName), overwrite: true);
            return "<div class=\"user-image\"><img src=\"" + stagedName + "\" alt=\"Attached image\" /></div>";
        }
        catch (Exception ex)
        {
            // A failed copy is logged, and the report is still composed without the image.
            Console.WriteLine("Failed to stage report user image '" + imageUrl + "': " + ex.Message);
            return string.Empty;
        }
    }
}
