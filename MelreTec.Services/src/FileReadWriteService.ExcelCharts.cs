/*
 * Writes exported measurement series either as one CSV file or as an Excel workbook with one
 * formatted table per series, plus native scatter charts whose points sit on a shared chart-data
 * sheet. In the Excel path, WriteSeriesExportFile first names and fills each worksheet through
 * ToUniqueSheetName and WriteExportTable. A second pass has AddSeriesChart lay each chart's points
 * out on the points sheet, advancing a shared column cursor, before configuring axes and styling;
 * FinishSeriesXml then patches the generated chart XML. EnumerateExcelRows turns values into
 * numbers and records the text lengths that set column widths. ExportToReportDatabaseFile builds a
 * SQLite file in the temp folder and returns its path.
 */
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using MelreTec.Common;
using RSLicensing.Common;
using MelreTec.Model;
using GaldeBex;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;

namespace MelreTec.Services
{
    public partial class FileReadWriteService
    {
        public void WriteSeriesExportFile(string filePath, IReadOnlyList<ExportSeriesSheet> sheets, bool isExcel)
        {
            // The CSV path puts every sheet into one file: the first column holds each sheet's
            // series name, followed by the union of all row keys in first-seen order.
            if (!isExcel)
            {
                var columns = new List<string> { SeriesColumnName };
                // The set rejects duplicates while the list keeps order; rows keyed {A,B} and
                // {B,C} give columns [SeriesColumnName, A, B, C]. A row key equal to
                // SeriesColumnName is absorbed, because column 0 always gets the sheet's series
                // name.
                var columnSet = new HashSet<string>(columns);
                foreach (var key in sheets.SelectMany(s => s.Rows).SelectMany(r => r.Keys))
                    if (columnSet.Add(key)) columns.Add(key);

                // The false argument overwrites an existing file, and UTF8Encoding(true) writes a
                // byte order mark.
                using (var sw = new StreamWriter(filePath, false, new System.Text.UTF8Encoding(true)))
                {
                    sw.WriteLine(CsvFormatting.JoinRow(columns));
                    // Missing keys and null values become empty cells, so rows from sheets with
                    // different columns still line up under the shared header.
                    foreach (var sheet in sheets)
                        foreach (var row in sheet.Rows)
                            sw.WriteLine(CsvFormatting.JoinRow(columns.Select((c, i) => i == 0 ? sheet.SeriesName ?? string.Empty : row.TryGetValue(c, out var v) ? v?.ToString() ?? string.Empty : string.Empty)));
                }
                return;
            }

            using (var package = new ExcelPackage())
            {
                // The chart sheet name is reserved up front and compared case-insensitively, so no
                // series sheet can claim it before the points sheet is added at the end.
                var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ChartDataSheetName };
                var exported = new List<(ExcelWorksheet Worksheet, int LastDataColumn, ReportChartData Chart)>();

                foreach (var sheet in sheets)
                {
                    var worksheet = package.Workbook.Worksheets.Add(ToUniqueSheetName(sheet.SeriesName, sheet.SheetTag, usedSheetNames));
                    // WriteExportTable returns the table's column count, kept here so the chart
                    // can later be placed to the right of the table.
                    exported.Add((worksheet, WriteExportTable(worksheet, sheet.Rows), sheet.Chart));
                }

                // Second pass: the Chart Data sheet holds the points behind a native Excel chart
                // added to each series worksheet that carries chart data. Charts are written last
                // so every series worksheet (and its column count) is known.
                if (exported.Any(w => w.Chart != null && w.Chart.Series.Count > 0))
                {
                    var pointsSheet = package.Workbook.Worksheets.Add(ChartDataSheetName);
                    // The 1-based column cursor is shared by all charts; AddSeriesChart advances
                    // it by ref, so each chart's point blocks follow the previous chart's instead
                    // of overwriting them.
                    var pointsColumn = 1;
                    foreach (var (worksheet, lastDataColumn, chartData) in exported)
                        if (chartData != null && chartData.Series.Count > 0)
                            AddSeriesChart(pointsSheet, ref pointsColumn, worksheet, lastDataColumn, chartData);
                }

                package.SaveAs(new FileInfo(filePath));
            }
        }

        // Turns a series name into a unique Excel sheet name; a trailing sheet tag is kept
        // when the name has to be truncated.
        internal static string ToUniqueSheetName(string seriesName, string sheetTag, ISet<string> usedNames)
        {
            // Removes invalid characters and outer spaces and apostrophes; a null or fully
            // stripped name falls back to SeriesColumnName.
            var cleanedName = new string((seriesName ?? string.Empty).Where(c => !InvalidSheetNameChars.Contains(c)).ToArray()).Trim(' ', '\'');
            if (cleanedName.Length == 0) cleanedName = SeriesColumnName;
            // The tag is treated as an ending only when the cleaned name really ends with it. Tags
            // longer than 15 characters are ignored so they cannot crowd out the base name.
            var ending = !string.IsNullOrEmpty(sheetTag) && cleanedName.EndsWith(sheetTag, StringComparison.Ordinal) ? sheetTag : string.Empty;
            if (ending.Length > 15) ending = string.Empty;
            var baseName = cleanedName.Substring(0, cleanedName.Length - ending.Length);
            var name = FitSheetName(baseName, ending);
            // Add returns false on a clash, which the caller's set decides case-insensitively. The
            // number goes after the tag: if "Batch-A" (tag "-A") is taken, the next try is
            // "Batch-A (2)", and any truncation cuts "Batch", not the tag.
            for (var suffix = 2; !usedNames.Add(name); suffix++)
                name = FitSheetName(baseName, $"{ending} ({suffix})");
            return name;
        }

        private static string FitSheetName(string baseName, string ending)
        {
            if (baseName.Length + ending.Length <= MaxSheetNameLength) return baseName + ending;
            var length = MaxSheetNameLength - ending.Length;
            // When too long, the base is cut so base plus ending fits exactly; the cut steps back
            // one character rather than split a surrogate pair, then drops trailing spaces or
            // apostrophes.
            if (char.IsHighSurrogate(baseName[length - 1])) length--;
            return baseName.Substring(0, length).TrimEnd(' ', '\'') + ending;
        }

        /// <summary>
        /// Header order comes from the first row's keys, and every row must contain each of those
        /// keys. Returns the number of columns written.
        /// </summary>
        private static int WriteExportTable(ExcelWorksheet worksheet, List<Dictionary<string, object>> formattedDataToExport)
        {
            // Get headers from the first row
            var headers = formattedDataToExport[0].Keys.ToList();

            // Write headers
            for (int i = 0; i < headers.Count; i++)
            {
                worksheet.Cells[1, i + 1].Value = headers[i];
            }

            // EnumerateExcelRows fills these lengths as a side effect while the chunks are
            // enumerated, so they hold final values only after the loop.
            var columnMaxLengths = headers.Select(_ => 0d).ToArray();
            var chunkStart = 2;
            // Rows are produced lazily and written 1024 at a time through LoadFromArrays, starting
            // on row 2 below the headers.
            foreach (var chunk in EnumerateExcelRows(formattedDataToExport, headers, columnMaxLengths).Chunk(1024))
            {
                worksheet.Cells[chunkStart, 1].LoadFromArrays(chunk);
                chunkStart += chunk.Length;
            }

            // Header row styling
            var headerRange = worksheet.Cells[1, 1, 1, worksheet.Dimension.End.Column];
            foreach (var cell in headerRange)
            {
                // Non-breaking spaces keep these unit and label phrases together when the wrapped
                // header text breaks.
                cell.Value = cell.Value.ToString()
                    .Replace("mPa s", "mPa\u00A0s")
                    .Replace("App Viscosity", "App\u00A0Viscosity")
                    .Replace("App Shear", "App\u00A0Shear");
            }
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
            headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            headerRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            // Data range horizontal alignment
            var dataRange = worksheet.Cells[2, 1, worksheet.Dimension.End.Row, worksheet.Dimension.End.Column];
            dataRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            // Adjust column widths
            for (int i = 1; i <= headers.Count; i++)
            {
                var column = worksheet.Column(i);
                var columnMaxLength = columnMaxLengths[i - 1];

                // Widths are 0.9 times the longest text, capped at 21: a 30-character column gets
                // 21, a 5-character one 4.5. The Vial column gets at least 10 and never wraps;
                // other columns wrap so longer values fit within the cap.
                if (string.Equals(headers[i - 1], "Vial", StringComparison.OrdinalIgnoreCase))
                {
                    var vialWidth = Math.Max(10, Math.Min(columnMaxLength * 0.9, 21));
                    column.Width = vialWidth;
                    column.Style.WrapText = false;
                }
                else
                {
                    var adjustedWidth = Math.Min(columnMaxLength * 0.9, 21);
                    column.Width = adjustedWidth;
                    column.Style.WrapText = true;
                }
            }

            // Heights
            worksheet.Row(1).Height = 40;

            // Borders
            var borderRange = worksheet.Cells[1, 1, worksheet.Dimension.End.Row, worksheet.Dimension.End.Column];
            // Thin borders go on every cell of the used range, header included.
            borderRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            borderRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            borderRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            borderRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;

            return headers.Count;
        }

        // Plots the series' points in an Excel scatter chart written from the point data laid
        // out on the "Chart Data" sheet.
        internal static void AddSeriesChart(ExcelWorksheet pointsSheet, ref int pointsColumn, ExcelWorksheet dataSheet, int lastDataColumn, ReportChartData chartData)
        {
            var chart = (ExcelScatterChart)dataSheet.Drawings.AddChart("Series Chart", eChartType.XYScatter);
            // EPPlus positions are zero-based, so column index lastDataColumn + 1 leaves one blank
            // column between the table and the chart.
            chart.SetPosition(0, 0, lastDataColumn + 1, 0);
            chart.SetSize(720, 480);
            if (!string.IsNullOrWhiteSpace(chartData.Title)) chart.Title.Text = chartData.Title;
            chart.Legend.Position = eLegendPosition.Bottom;
            ConfigureChartAxis(chart.XAxis, chartData.XAxisTitle, chartData.XLogarithmic, chartData.XMin, chartData.XMax);
            ConfigureChartAxis(chart.YAxis, chartData.YAxisTitle, chartData.YLogarithmic, chartData.YMin, chartData.YMax);

            var errorSeries = new List<ReportChartSeriesData>();
            var errorRanges = new List<ExcelRange>();
            // Each series takes a block of columns: row 1 holds the source sheet name, row 2 the
            // series name (also the legend label), row 3 the axis titles, and rows 4 onward the
            // points.
            var seriesStartColumn = pointsColumn;
            foreach (var series in chartData.Series)
            {
                // Non-finite points, and non-positive values on a log axis (which cannot be
                // plotted), are dropped. A series left with no points adds nothing to either the
                // sheet or the chart.
                var points = series.Points.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)
                    && (!chartData.XLogarithmic || p.X > 0) && (!chartData.YLogarithmic || p.Y > 0)).ToList();
                if (points.Count == 0) continue;

                // An error column is written only when bars are requested and at least one error
                // is finite and positive; non-finite errors in that column are written as 0.
                var hasError = series.ShowErrorbar && points.Any(p => double.IsFinite(p.ErrorValue) && p.ErrorValue > 0);
                pointsSheet.Cells[1, seriesStartColumn].Value = dataSheet.Name;
                pointsSheet.Cells[1, seriesStartColumn].Style.Font.Italic = true;
                pointsSheet.Cells[2, seriesStartColumn].Value = series.SeriesName;
                pointsSheet.Cells[2, seriesStartColumn].Style.Font.Bold = true;
                pointsSheet.Cells[3, seriesStartColumn].Value = chartData.XAxisTitle;
                pointsSheet.Cells[3, seriesStartColumn + 1].Value = chartData.YAxisTitle;
                if (hasError)
                    pointsSheet.Cells[3, seriesStartColumn + 2].Value = "± Error";
                for (var i = 0; i < points.Count; i++)
                {
                    pointsSheet.Cells[4 + i, seriesStartColumn].Value = points[i].X;
                    pointsSheet.Cells[4 + i, seriesStartColumn + 1].Value = points[i].Y;
                    if (hasError)
                        pointsSheet.Cells[4 + i, seriesStartColumn + 2].Value = double.IsFinite(points[i].ErrorValue) ? points[i].ErrorValue : 0;
                }

                // Five points occupy rows 4–8, so last = 8.
                var last = 3 + points.Count;
                // Series.Add takes the Y range first and the X range second.
                var excelSeries = (ExcelScatterChartSerie)chart.Series.Add(pointsSheet.Cells[4, seriesStartColumn + 1, last, seriesStartColumn + 1],
                    pointsSheet.Cells[4, seriesStartColumn, last, seriesStartColumn]);
                excelSeries.HeaderAddress = pointsSheet.Cells[2, seriesStartColumn];
                StyleChartSerie(excelSeries, series);
                // Point series with a regression line get a native linear trendline.
                if (series.ShowRegressionLine && !series.IsLine && points.Count >= 2)
                    excelSeries.TrendLines.Add(eTrendLine.Linear);
                // These two lists stay index-aligned with the chart's series, using a null range
                // where there are no error bars; FinishSeriesXml depends on that pairing.
                errorSeries.Add(series);
                errorRanges.Add(hasError ? pointsSheet.Cells[4, seriesStartColumn + 2, last, seriesStartColumn + 2] : null);
                var seriesColumns = hasError ? 3 : 2;
                for (var column = seriesStartColumn; column < seriesStartColumn + seriesColumns; column++)
                    pointsSheet.Column(column).Width = 20;
                // One blank column separates blocks: a block starting at column 1 with an error
                // column uses columns 1–3, and the next starts at 5.
                seriesStartColumn += seriesColumns + 1;
            }

            // Writes the cursor back so the next chart's blocks begin after this chart's.
            pointsColumn = seriesStartColumn;
            FinishSeriesXml(chart.ChartXml, errorSeries, errorRanges);
        }

        // Axis limits and log-scale handling: log bounds must be > 0 and an invalid range
        // is dropped.
        private static void ConfigureChartAxis(ExcelChartAxis axis, string title, bool logarithmic, double? min, double? max)
        {
            if (!string.IsNullOrWhiteSpace(title)) axis.Title.Text = title;
            axis.MajorTickMark = eAxisTickMark.Out;
            axis.MinorTickMark = eAxisTickMark.None;
            axis.Crosses = eCrosses.Min;
            if (logarithmic) axis.LogBase = 10;
            // A lifted comparison with null is false, so a missing bound stays null and a
            // non-positive one becomes null.
            if (logarithmic) { min = min > 0 ? min : null; max = max > 0 ? max : null; }
            // Rounding needs both bounds in a valid range; otherwise any single surviving bound is
            // applied unchanged at the end.
            if (min.HasValue && max.HasValue && max > min && double.IsFinite(max.Value - min.Value))
            {
                if (logarithmic)
                {
                    // A range spanning a decade or more snaps to powers of ten (0.03..450 becomes
                    // 0.01..1000). A narrower range rounds outward to two significant digits
                    // (3.456..8.91 becomes 3.4..9.0).
                    var tenX = max.Value / min.Value >= 10;
                    min = tenX ? Math.Pow(10, Math.Floor(Math.Log10(min.Value))) : RoundToTwoSignificantDigits(min.Value, Math.Floor);
                    max = tenX ? Math.Pow(10, Math.Ceiling(Math.Log10(max.Value))) : RoundToTwoSignificantDigits(max.Value, Math.Ceiling);
                }
                else
                {
                    // Flooring the raw min off zero creates ticks like 7.8947368421053E-05;
                    // snap the bounds to a rounded step instead.
                    var step = RoundAxisStep((max.Value - min.Value) / 5);
                    // For min 0.3 and max 2.6, the rough step 0.46 rounds to 0.25, so decimals =
                    // 3, min = 0.25 and max = 2.75.
                    var decimals = 2 - (int)Math.Floor(Math.Log10(step));
                    min = RoundAxisBound(Math.Floor(min.Value / step) * step, decimals);
                    max = RoundAxisBound(Math.Ceiling(max.Value / step) * step, decimals);
                    // Excel otherwise derives its own step with a long double rounding tail,
                    // even from exact bounds (0.6595478101391544 instead of 0.6595).
                    axis.MajorUnit = step;
                }
            }
            // Rounds a rough step to 1, 2, 2.5 or 5 times a power of ten.
            static double RoundAxisStep(double rough)
            {
                // Magnitude is the power of ten at or below the rough step; a rough step of 37
                // gives magnitude 10, nice 3.7, and step 25.
                var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
                var nice = rough / magnitude;
                return (nice >= 5 ? 5 : nice >= 2.5 ? 2.5 : nice >= 2 ? 2 : 1) * magnitude;
            }
            static double RoundToTwoSignificantDigits(double value, Func<double, double> round)
            {
                // The factor makes value / factor have two digits before the point: 3.456 uses
                // factor 0.1, giving 34.56.
                var decimals = (int)Math.Floor(Math.Log10(value)) - 1;
                var factor = Math.Pow(10, decimals);
                return RoundAxisBound(round(value / factor) * factor, -decimals);
            }
            // Math.Round accepts at most 15 digits, so tinier values are returned as they are.
            // Negative decimals clamp to 0 because those bounds are already whole multiples of the
            // factor.
            static double RoundAxisBound(double value, int decimals) =>
                decimals <= 15 ? Math.Round(value, Math.Max(decimals, 0)) : value;
            if (min.HasValue) axis.MinValue = min.Value;
            if (max.HasValue) axis.MaxValue = max.Value;
        }

        // Carries the series' colour and marker into the native chart.
        private static void StyleChartSerie(ExcelScatterChartSerie serie, ReportChartSeriesData series)
        {
            var colour = Color.FromArgb(series.ColorArgb);
            // A line series with no marker size shows no markers.
            var marker = series.IsLine && series.MarkerSize <= 0 ? eMarkerStyle.None : ToExcelMarker(series.MarkerKind);
            serie.Marker = marker;
            if (marker != eMarkerStyle.None)
            {
                // Sizes are scaled by 0.75 (8 becomes 6) and clamped to Excel's 2–72 marker range.
                serie.MarkerSize = Math.Clamp((int)Math.Round(series.MarkerSize * 0.75), 2, 72);
                serie.MarkerColor = colour;
                serie.MarkerLineColor = colour;
            }
            if (series.IsLine)
            {
                serie.LineColor = colour;
                // Thickness is raised to at least 1 before scaling, so 2 becomes 1.5 and 0 becomes
                // 0.75.
                serie.LineWidth = Math.Max(series.LineThickness, 1) * .75;
            }
        }

        // Excel has fewer symbols than the in-app chart; the closest geometric match is used.
        private static eMarkerStyle ToExcelMarker(string markerKind) => markerKind switch
        {
            "Square" => eMarkerStyle.Square,
            "Triangle" => eMarkerStyle.Triangle,
            "Star" => eMarkerStyle.Star,
            "Cross" => eMarkerStyle.X,
            "Polygon" or "Diamond" => eMarkerStyle.Diamond,
            _ => eMarkerStyle.Circle
        };

        // Fixes the chart XML afterwards: removes the line noFill left on line series and
        // inserts custom plus/minus error bars before c:xVal, drawn in the series colour.
        private static void FinishSeriesXml(XmlDocument chartXml, IList<ReportChartSeriesData> series, IList<ExcelRange> errorRanges)
        {
            var namespaces = new XmlNamespaceManager(chartXml.NameTable);
            namespaces.AddNamespace("c", ChartNamespace);
            namespaces.AddNamespace("a", DrawingNamespace);
            // The ser nodes appear in the order AddSeriesChart added them, so index i matches the
            // same index in series and errorRanges.
            var chartSeries = chartXml.SelectNodes("//c:scatterChart/c:ser", namespaces);
            for (var i = 0; i < chartSeries.Count && i < errorRanges.Count; i++)
            {
                // Only line series lose the no-fill outline; point series keep it, so no
                // connecting line is drawn between their markers.
                if (series[i].IsLine)
                    foreach (System.Xml.XmlNode empty in chartSeries[i].SelectNodes("c:spPr/a:ln/a:noFill", namespaces))
                        empty.ParentNode.RemoveChild(empty);
                if (errorRanges[i] == null) continue;
                // The absolute address includes the sheet name, as a chart formula reference
                // needs. The same range feeds both plus and minus, so the bars are symmetric.
                var reference = errorRanges[i].FullAddressAbsolute;
                // The mask drops the alpha byte, leaving the RGB colour as six hex digits.
                var hex = (series[i].ColorArgb & 0xFFFFFF).ToString("X6");
                var errorBars = chartXml.CreateElement("c", "errBars", ChartNamespace);
                errorBars.AppendChild(ChartValueElement(chartXml, "errDir", "y"));
                errorBars.AppendChild(ChartValueElement(chartXml, "errBarType", "both"));
                errorBars.AppendChild(ChartValueElement(chartXml, "errValType", "cust"));
                errorBars.AppendChild(ChartValueElement(chartXml, "noEndCap", "0"));
                errorBars.AppendChild(ErrorRangeElement(chartXml, "plus", reference));
                errorBars.AppendChild(ErrorRangeElement(chartXml, "minus", reference));
                var properties = chartXml.CreateElement("c", "spPr", ChartNamespace);
                var line = chartXml.CreateElement("a", "ln", DrawingNamespace);
                // DrawingML widths are in EMU, and 12700 EMU equal one point.
                line.SetAttribute("w", "12700");
                var fill = chartXml.CreateElement("a", "solidFill", DrawingNamespace);
                var color = chartXml.CreateElement("a", "srgbClr", DrawingNamespace);
                color.SetAttribute("val", hex);
                fill.AppendChild(color);
                line.AppendChild(fill);
                properties.AppendChild(line);
                errorBars.AppendChild(properties);
                // The chart schema orders errBars before xVal within a scatter series, so the bars
                // must be inserted at this position to keep the XML valid.
                var xValues = chartSeries[i].SelectSingleNode("c:xVal", namespaces);
                chartSeries[i].InsertBefore(errorBars, xValues);
            }
        }
        private static XmlElement ChartValueElement(XmlDocument doc, string name, string value) { var e = doc.CreateElement("c", name, ChartNamespace); e.SetAttribute("val", value); return e; }
        /// <summary>
        /// Builds a plus or minus element wrapping a numRef whose formula is the cell reference.
        /// </summary>
        private static XmlElement ErrorRangeElement(XmlDocument doc, string name, string reference) { var e = doc.CreateElement("c", name, ChartNamespace); var r = doc.CreateElement("c", "numRef", ChartNamespace); var f = doc.CreateElement("c", "f", ChartNamespace); f.InnerText = reference; r.AppendChild(f); e.AppendChild(r); return e; }

        /// <summary>
        /// Lazily yields one array per row in header order, widening columnMaxLengths as it goes.
        /// Null values leave an empty cell and do not count toward width.
        /// </summary>
        internal static IEnumerable<object[]> EnumerateExcelRows(List<Dictionary<string, object>> rows, IList<string> headers, double[] columnMaxLengths)
        {
            // Listed text columns keep their original value; without this, text such as "007"
            // would be parsed and stored as the number 7.
            var keepAsText = headers.Select(h => ExcelTextColumns.Contains(h)).ToArray();
            foreach (var dataRow in rows)
            {
                var rowValues = new object[headers.Count];
                for (int i = 0; i < headers.Count; i++)
                {
                    var value = dataRow[headers[i]];
                    if (value != null)
                    {
                        var text = System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                        // Parsing with the invariant culture turns "1.5" into 1.5 regardless of
                        // machine locale; text that is not numeric keeps its original object.
                        rowValues[i] = !keepAsText[i] && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : value;
                        columnMaxLengths[i] = Math.Max(columnMaxLengths[i], text.Length);
                    }
                }
                yield return rowValues;
            }
        }

        public string ExportToReportDatabaseFile(List<MeasurementSummaryGroupData> measurementSummaryGroupData,
            ReportMetadata reportMetadata, ReportSeriesData reportSeriesData, ReportType reportType,
            IReadOnlyList<ReportChartData> capturedCharts)
        {
            // A GUID in "N" format gives 32 hex digits without hyphens, so concurrent exports
            // cannot collide on a file name.
            var dbFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sqlite");

            // The path is recorded in tempFiles before the database is created, so it is tracked
            // even if creation throws.
            tempFiles.Add(dbFileName);

            CreateReportDatabase(dbFileName, reportSeriesData.ChartSeriesData, measurementSummaryGroupData,
                reportMetadata, reportSeriesData.IntrinsicResults, reportSeriesData.InjectabilityResults,
                reportSeriesData.IntrinsicViscosityResults, reportType, capturedCharts);

            return dbFileName;
        }
    }
}
