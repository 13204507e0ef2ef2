/*
 * Loads a report's SQLite database into an in-memory ReportDocumentData and classifies the report.
 * Read opens the file read-only and checks sqlite_master for each known table. Each table that is
 * present is selected whole into a DataTable, and its rows are mapped onto typed objects through
 * the GetString, GetInt and GetDouble helpers, which turn missing columns, NULLs and unparseable
 * text into defaults. Chart tables are joined in memory by chart id and series index. When they
 * yield no chart, a single scatter chart is built from the series rows after the connection
 * closes. InferReportType then works on the finished document, preferring the stored type over
 * what the data contains.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace GaldeBex;

/// <summary>One chart of a report: slot, titles, axis settings and its series.</summary>
public class ReportChartData
{
    /// <summary>
    /// Series starts as an empty list, so rows can be appended without null checks, and a chart
    /// with no series rows still enumerates as empty.
    /// </summary>
    public ReportChartData()
    {
        Series = new List<ReportChartSeriesData>();
    }

    /// <summary>
    /// Slot is copied as a plain string from the table. InferReportType treats any chart in slot
    /// "B" as a compare report, and the derived legacy chart is always "A".
    /// </summary>
    public string Slot { get; set; }

    public string Title { get; set; }

    public string XAxisTitle { get; set; }

    public string YAxisTitle { get; set; }

    public bool XLogarithmic { get; set; }

    public bool YLogarithmic { get; set; }

    /// <summary>
    /// The four bounds stay null when the column is missing, NULL or not numeric, so an unset bound
    /// can be told apart from an explicit zero.
    /// </summary>
    public double? XMin { get; set; }

    public double? XMax { get; set; }

    public double? YMin { get; set; }

    public double? YMax { get; set; }

    public bool AutoScale { get; set; }

    public List<ReportChartSeriesData> Series { get; set; }
}

/// <summary>One series of a report chart with its display settings and points.</summary>
public class ReportChartSeriesData
{
    public ReportChartSeriesData()
    {
        Points = new List<ReportChartPointData>();
    }

    public string SeriesName { get; set; }

    /// <summary>
    /// Read from the ColorArgb column for stored charts, or from the first series row's Color
    /// column for the derived legacy chart.
    /// </summary>
    public int ColorArgb { get; set; }

    public int MarkerSize { get; set; }

    public string MarkerKind { get; set; }

    public int LineThickness { get; set; }

    public bool IsLine { get; set; }

    public bool ShowErrorbar { get; set; }

    public bool ShowRegressionLine { get; set; }

    public List<ReportChartPointData> Points { get; set; }
}

/// <summary>One point of a chart series.</summary>
public class ReportChartPointData
{
    public double X { get; set; }

    public double Y { get; set; }

    /// <summary>
    /// Becomes 0 when the column is absent or NULL, because points are read through GetDouble,
    /// which never returns null.
    /// </summary>
    public double ErrorValue { get; set; }
}

/// <summary>
/// Reads a report database (SQLite) into a <see cref="ReportDocumentData"/>: document info,
/// metadata, chart tables and the per-report data tables. Tables that are absent are skipped.
/// </summary>
public class ReportDataReader
{
    /// <summary>
    /// Each table is read only if sqlite_master lists it, so a database carrying any subset of
    /// these tables gives a partly filled document instead of an error. The connection string sets
    /// ReadOnly, so reading does not alter the file.
    /// </summary>
    public ReportDocumentData Read(string dbFilePath)
    {
        ReportDocumentData document = new ReportDocumentData();
        SQLiteConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder
        {
            DataSource = dbFilePath,
            Version = 3,
            ReadOnly = true,
        };
        using (SQLiteConnection connection = new SQLiteConnection(connectionString.ToString()))
        {
            connection.Open();
            // Each reader fills its own collection and does not depend on another reader's output.
            // Only the legacy chart step below needs SeriesRows and Metadata to be loaded first.
            if (TableExists(connection, "ReportDocInfo"))
            {
                ReadDocInfo(connection, document);
            }

            if (TableExists(connection, "ReportMetadata"))
            {
                ReadMetadata(connection, document);
            }

            if (TableExists(connection, "ReportCharts"))
            {
                ReadCharts(connection, document);
            }

            if (TableExists(connection, "SeriesData"))
            {
                ReadSeriesData(connection, document);
            }

            if (TableExists(connection, "JobData"))
            {
                ReadJobData(connection, document);
            }

            if (TableExists(connection, "IntrinsicData"))
            {
                ReadIntrinsicData(connection, document);
            }

            if (TableExists(connection, "IntrinsicData2"))
            {
                ReadIntrinsicData2(connection, document);
            }

            if (TableExists(connection, "InjectabilityData"))
            {
                ReadInjectabilityData(connection, document);
            }

            if (TableExists(connection, "ModelFitData"))
            {
                ReadModelFitData(connection, document);
            }
        }

        // No chart tables: build the legacy scatter chart from the series rows.
        if (document.Charts.Count == 0)
        {
            // By this point the connection is disposed. The chart is built only from SeriesRows
            // and Metadata already in memory. This step also runs when ReportCharts exists but has
            // no rows, and a null result leaves Charts empty.
            ReportChartData? legacyChart = BuildLegacyChart(document);
            if (legacyChart != null)
            {
                document.Charts.Add(legacyChart);
            }
        }

        return document;
    }

    /// <summary>
    /// Determines the report type: the stored type when it parses, otherwise inferred from the
    /// data the document contains.
    /// </summary>
    public static ReportType InferReportType(ReportDocumentData document)
    {
        // ignoreCase is true, so "injectability" matches. A missing or NULL stored type reaches
        // this point as an empty string from GetString, fails to parse and falls through to
        // inference. Enum.TryParse also accepts a numeric string.
        if (document.DocInfo != null && Enum.TryParse(document.DocInfo.ReportType, true, out ReportType reportType))
        {
            return reportType;
        }

        // The checks run in priority order, so a document with both injectability and intrinsic
        // rows is classed as Injectability.
        if (document.InjectabilityRows.Count > 0)
        {
            return ReportType.Injectability;
        }

        if (document.IntrinsicRows.Count > 0 || document.Intrinsic2Rows.Count > 0)
        {
            return ReportType.Intrinsic;
        }

        // The derived legacy chart always uses slot "A", so only stored chart tables can make a
        // report BasicWithCompare.
        if (document.Charts.Any(chart => chart.Slot == "B"))
        {
            return ReportType.BasicWithCompare;
        }

        return ReportType.Basic;
    }

    /// <summary>
    /// Builds a slot "A" chart from the series rows, one series per series id and name, ordered by
    /// series id. Points with a missing coordinate are skipped. Returns null when no series has points.
    /// </summary>
    private static ReportChartData? BuildLegacyChart(ReportDocumentData document)
    {
        if (document.SeriesRows.Count == 0)
        {
            return null;
        }

        // A missing Metadata row or a blank axis name falls back to "X" or "Y". For example, XAxis
        // "Time" with an empty YAxis gives the title "Y vs Time".
        string xLabel = string.IsNullOrWhiteSpace(document.Metadata?.XAxis) ? "X" : document.Metadata.XAxis;
        string yLabel = string.IsNullOrWhiteSpace(document.Metadata?.YAxis) ? "Y" : document.Metadata.YAxis;
        ReportChartData chart = new ReportChartData
        {
            Slot = "A",
            Title = yLabel + " vs " + xLabel,
            XAxisTitle = xLabel,
            YAxisTitle = yLabel,
            AutoScale = true,
        };

        // Grouping on both id and name means rows that share an id but differ in name become
        // separate series. OrderBy is stable, so such groups keep the order in which their first
        // rows were read.
        var groups = document.SeriesRows
            .GroupBy(row => new { row.SeriesId, row.SeriesName })
            .OrderBy(seriesGroup => seriesGroup.Key.SeriesId);
        foreach (var group in groups)
        {
            // Only the colour comes from the data, taken from the group's first row. The marker
            // and line settings are fixed values.
            ReportChartSeriesData seriesData = new ReportChartSeriesData
            {
                SeriesName = group.Key.SeriesName ?? string.Empty,
                ColorArgb = group.First().ColorArgb,
                MarkerSize = 10,
                MarkerKind = "Circle",
                LineThickness = 1,
            };

            foreach (ReportSeriesRow row in group)
            {
                // Only NaN coordinates are skipped here. A NULL or missing XAxisData or YAxisData
                // has already become 0 in GetDouble, so that point is plotted at zero.
                if (double.IsNaN(row.XAxisData) || double.IsNaN(row.YAxisData))
                {
                    continue;
                }

                seriesData.Points.Add(new ReportChartPointData { X = row.XAxisData, Y = row.YAxisData });
            }

            // A series left with no points is dropped. If every series is dropped, the method
            // returns null instead of an empty chart.
            if (seriesData.Points.Count > 0)
            {
                chart.Series.Add(seriesData);
            }
        }

        return chart.Series.Count > 0 ? chart : null;
    }

    private static void ReadDocInfo(SQLiteConnection connection, ReportDocumentData document)
    {
        // Only the first row is used. An empty table leaves DocInfo null, which InferReportType
        // treats as having no stored type.
        DataTable table = Select(connection, "SELECT * FROM ReportDocInfo LIMIT 1");
        if (table.Rows.Count == 0)
        {
            return;
        }

        DataRow row = table.Rows[0];
        document.DocInfo = new ReportDocInfo
        {
            SchemaVersion = GetInt(row, table, "SchemaVersion"),
            ReportType = GetString(row, table, "ReportType"),
            CreatedUtc = GetString(row, table, "CreatedUtc"),
            AppVersion = GetString(row, table, "AppVersion"),
        };
    }

    private static void ReadMetadata(SQLiteConnection connection, ReportDocumentData document)
    {
        DataTable table = Select(connection, "SELECT * FROM ReportMetadata LIMIT 1");
        if (table.Rows.Count == 0)
        {
            return;
        }

        DataRow row = table.Rows[0];
        // Title is filled from the Description column. ExportingUsers is stored on the document
        // itself, not on the metadata object.
        document.Metadata = new ReportMetadata
        {
            XAxis = GetString(row, table, "XAxis"),
            YAxis = GetString(row, table, "YAxis"),
            ImageUrl = GetString(row, table, "ImageUrl"),
            Reporter = GetString(row, table, "Reporter"),
            Title = GetString(row, table, "Description"),
        };
        document.ExportingUsers = GetString(row, table, "ExportingUsers");
    }

    private static void ReadCharts(SQLiteConnection connection, ReportDocumentData document)
    {
        // The three chart tables are read whole and joined in memory: charts by ChartId, and
        // series by the pair of ChartId and SeriesIndex. The ORDER BY clauses set the order of
        // charts in the document, of series within a chart and of points within a series.
        DataTable charts = Select(connection, "SELECT * FROM ReportCharts ORDER BY ChartId");
        // A missing child table is replaced by an empty DataTable, so charts are still returned,
        // just without series or points.
        DataTable series = TableExists(connection, "ReportChartSeries")
            ? Select(connection, "SELECT * FROM ReportChartSeries ORDER BY ChartId, SeriesIndex")
            : new DataTable();
        DataTable points = TableExists(connection, "ReportChartPoints")
            ? Select(connection, "SELECT * FROM ReportChartPoints ORDER BY ChartId, SeriesIndex, PointIndex")
            : new DataTable();

        Dictionary<int, ReportChartData> chartsById = new Dictionary<int, ReportChartData>();
        Dictionary<(int ChartId, int SeriesIndex), ReportChartSeriesData> seriesByKey
            = new Dictionary<(int, int), ReportChartSeriesData>();

        foreach (DataRow row in charts.Rows)
        {
            int chartId = GetInt(row, charts, "ChartId");
            ReportChartData chart = new ReportChartData
            {
                Slot = GetString(row, charts, "Slot"),
                Title = GetString(row, charts, "Title"),
                XAxisTitle = GetString(row, charts, "XAxisTitle"),
                YAxisTitle = GetString(row, charts, "YAxisTitle"),
                XLogarithmic = GetInt(row, charts, "XLog") != 0,
                YLogarithmic = GetInt(row, charts, "YLog") != 0,
                XMin = GetNullableDouble(row, charts, "XMin"),
                XMax = GetNullableDouble(row, charts, "XMax"),
                YMin = GetNullableDouble(row, charts, "YMin"),
                YMax = GetNullableDouble(row, charts, "YMax"),
                AutoScale = GetInt(row, charts, "AutoScale") != 0,
            };
            // If two rows share a ChartId, both charts are added to the document but the
            // dictionary keeps only the later one, so every series for that id attaches to it.
            chartsById[chartId] = chart;
            document.Charts.Add(chart);
        }

        foreach (DataRow row in series.Rows)
        {
            int chartId = GetInt(row, series, "ChartId");
            // A series row whose ChartId matches no chart is ignored, together with any points
            // that would have joined it.
            if (!chartsById.TryGetValue(chartId, out ReportChartData? chart))
            {
                continue;
            }

            ReportChartSeriesData seriesData = new ReportChartSeriesData
            {
                SeriesName = GetString(row, series, "SeriesName"),
                ColorArgb = GetInt(row, series, "ColorArgb"),
                MarkerSize = GetInt(row, series, "MarkerSize"),
                MarkerKind = GetString(row, series, "MarkerKind"),
                LineThickness = GetInt(row, series, "LineThickness"),
                IsLine = GetInt(row, series, "IsLine") != 0,
                ShowErrorbar = GetInt(row, series, "ShowErrorbar") != 0,
                ShowRegressionLine = GetInt(row, series, "ShowRegressionLine") != 0,
            };
            chart.Series.Add(seriesData);
            // In the same way, a repeated SeriesIndex within one chart adds both series, but all
            // points for that key go to the one read last.
            seriesByKey[(chartId, GetInt(row, series, "SeriesIndex"))] = seriesData;
        }

        foreach (DataRow row in points.Rows)
        {
            (int ChartId, int SeriesIndex) key = (GetInt(row, points, "ChartId"), GetInt(row, points, "SeriesIndex"));
            // Points are appended in PointIndex order. A point whose chart and series key is
            // unknown is dropped, and a missing X, Y or ErrorValue becomes 0.
            if (!seriesByKey.TryGetValue(key, out ReportChartSeriesData? seriesData))
            {
                continue;
            }

            seriesData.Points.Add(new ReportChartPointData
            {
                X = GetDouble(row, points, "X"),
                Y = GetDouble(row, points, "Y"),
                ErrorValue = GetDouble(row, points, "ErrorValue"),
            });
        }
    }

    private static void ReadSeriesData(SQLiteConnection connection, ReportDocumentData document)
    {
        // The stored column names carry unit suffixes such as _mg_mL and _1_S that the property
        // names leave out. Most measured values are kept as strings. Concentration, temperature
        // and the two axis values go through GetDouble and default to 0.
        DataTable table = Select(connection, "SELECT * FROM SeriesData");
        foreach (DataRow row in table.Rows)
        {
            document.SeriesRows.Add(new ReportSeriesRow
            {
                Id = GetString(row, table, "ID"),
                IndexValue = GetString(row, table, "IndexValue"),
                SeriesId = GetInt(row, table, "SeriesID"),
                SeriesName = GetString(row, table, "SeriesName"),
                SampleName = GetString(row, table, "SampleName"),
                RunId = GetInt(row, table, "RunID"),
                IsWRM = GetInt(row, table, "IsWRM") != 0,
                Param1 = GetString(row, table, "Param1"),
                Param2 = GetString(row, table, "Param2"),
                Param3 = GetString(row, table, "Param3"),
                Param1Name = GetString(row, table, "Param1Name"),
                Param2Name = GetString(row, table, "Param2Name"),
                Param3Name = GetString(row, table, "Param3Name"),
                Param1Units = GetString(row, table, "Param1Units"),
                Param2Units = GetString(row, table, "Param2Units"),
                Param3Units = GetString(row, table, "Param3Units"),
                Concentration = GetDouble(row, table, "Concentration_mg_mL"),
                SensorTemperature = GetDouble(row, table, "SensorTemperature_C"),
                ShearRate = GetString(row, table, "ShearRate_1_S"),
                TrueShearRate = GetString(row, table, "TrueShearRate_1_S"),
                Viscosity = GetString(row, table, "Viscosity_mPa_S"),
                TrueViscosity = GetString(row, table, "TrueViscosity_mPa_S"),
                NumSegments = GetInt(row, table, "NumSegments"),
                Segment = GetInt(row, table, "Segment"),
                RelativeStandardDeviation = GetString(row, table, "RelativeStandardDeviation"),
                ColorArgb = GetInt(row, table, "Color"),
                XAxisData = GetDouble(row, table, "XAxisData"),
                YAxisData = GetDouble(row, table, "YAxisData"),
                JobName = GetString(row, table, "JobName"),
                JobDescription = GetString(row, table, "JobDescription"),
                InjectionRate = GetString(row, table, "InjectionRate_ml_s"),
                InjectionForce = GetString(row, table, "InjectionForce_N"),
            });
        }
    }

    private static void ReadJobData(SQLiteConnection connection, ReportDocumentData document)
    {
        DataTable table = Select(connection, "SELECT * FROM JobData");
        foreach (DataRow row in table.Rows)
        {
            // JobId and RunId are kept as strings here, while the SeriesData reader reads RunID as
            // an int.
            document.JobRows.Add(new ReportJobRow
            {
                IndexValue = GetString(row, table, "IndexValue"),
                JobId = GetString(row, table, "JobId"),
                Description = GetString(row, table, "Description"),
                Name = GetString(row, table, "Name"),
                RunId = GetString(row, table, "RunId"),
                SampleName = GetString(row, table, "SampleName"),
                Vial = GetString(row, table, "Vial"),
            });
        }
    }

    private static void ReadIntrinsicData(SQLiteConnection connection, ReportDocumentData document)
    {
        DataTable table = Select(connection, "SELECT * FROM IntrinsicData");
        foreach (DataRow row in table.Rows)
        {
            // IV is filled from the n_mL_mg column. Every value in this table, numeric fit results
            // included, is kept as text formatted with the invariant culture.
            document.IntrinsicRows.Add(new ReportIntrinsicRow
            {
                SeriesName = GetString(row, table, "SeriesName"),
                Type = GetString(row, table, "Type"),
                IV = GetString(row, table, "n_mL_mg"),
                Slope = GetString(row, table, "Slope"),
                Constant = GetString(row, table, "Constant"),
                RSquared = GetString(row, table, "RSquared"),
                Rh = GetString(row, table, "Rh_nm"),
                Mw = GetString(row, table, "Mw_Da"),
                Temperature = GetString(row, table, "Temp_C"),
            });
        }
    }

    private static void ReadIntrinsicData2(SQLiteConnection connection, ReportDocumentData document)
    {
        DataTable table = Select(connection, "SELECT * FROM IntrinsicData2");
        foreach (DataRow row in table.Rows)
        {
            document.Intrinsic2Rows.Add(new ReportIntrinsic2Row
            {
                SeriesName = GetString(row, table, "SeriesName"),
                Huggins = GetString(row, table, "Huggins"),
                Kraemer = GetString(row, table, "Kraemer"),
                Martin = GetString(row, table, "Martin"),
                Concentration = GetString(row, table, "Concentration"),
                Viscosity = GetString(row, table, "Viscosity"),
                RSD = GetString(row, table, "RSD"),
                EVF = GetString(row, table, "EVF"),
            });
        }
    }

    private static void ReadInjectabilityData(SQLiteConnection connection, ReportDocumentData document)
    {
        DataTable table = Select(connection, "SELECT * FROM InjectabilityData");
        foreach (DataRow row in table.Rows)
        {
            // Several properties are filled from differently named columns, such as
            // NeedleInnnerDia and OnSetShearRate. A mismatch on either side yields empty strings
            // instead of an error, because GetString returns empty for an unknown column.
            document.InjectabilityRows.Add(new ReportInjectabilityRow
            {
                SeriesName = GetString(row, table, "SeriesName"),
                NeedleLength = GetString(row, table, "NeedleLength"),
                NeedleInnerDiameter = GetString(row, table, "NeedleInnnerDia"),
                BarrelInnerDiameter = GetString(row, table, "PistonRadius"),
                InjectionRate = GetString(row, table, "InjectionRate"),
                ShearRate = GetString(row, table, "ShearRate"),
                PlateauViscosity = GetString(row, table, "PlateauViscosity"),
                NonNewtonianInjectionForce = GetString(row, table, "NonNewtonianInjectionForce"),
                NewtonianInjectionForce = GetString(row, table, "NewtonianInjectionForce"),
                SampleBehavior = GetString(row, table, "SampleBehavior"),
                OnsetShearRate = GetString(row, table, "OnSetShearRate"),
                PowerLawIndex = GetString(row, table, "PowerLawIndex"),
                Offset = GetString(row, table, "Offset"),
                ClusterSize = GetString(row, table, "ClusterSize"),
                Notes = GetString(row, table, "Notes"),
            });
        }
    }

    private static void ReadModelFitData(SQLiteConnection connection, ReportDocumentData document)
    {
        // Sorting by SeriesID and then ParamIndex makes the rows of one series arrive together and
        // in parameter order.
        DataTable table = Select(connection, "SELECT * FROM ModelFitData ORDER BY SeriesID, ParamIndex");
        foreach (DataRow row in table.Rows)
        {
            document.ModelFitRows.Add(new ReportModelFitRow
            {
                SeriesId = GetInt(row, table, "SeriesID"),
                SeriesName = GetString(row, table, "SeriesName"),
                Model = GetString(row, table, "Model"),
                Convergence = GetString(row, table, "Convergence"),
                RSquared = GetString(row, table, "RSquared"),
                ParamIndex = GetInt(row, table, "ParamIndex"),
                ParamName = GetString(row, table, "ParamName"),
                ParamValue = GetString(row, table, "ParamValue"),
            });
        }
    }

    /// <summary>
    /// The table name is bound as a parameter instead of being placed into the SQL text. Only
    /// entries of type 'table' count, so a view with the same name is reported as absent.
    /// </summary>
    private static bool TableExists(SQLiteConnection connection, string tableName)
    {
        using (SQLiteCommand command = new SQLiteCommand(
            "SELECT name FROM sqlite_master WHERE type='table' AND name=@name",
            connection))
        {
            command.Parameters.Add("@name", DbType.String).Value = tableName;
            // ExecuteScalar returns null when no sqlite_master row matches, which is the only case
            // reported as a missing table.
            return command.ExecuteScalar() != null;
        }
    }

    /// <summary>
    /// With SELECT *, the DataTable holds exactly the columns the database has. A column that does
    /// not exist is therefore handled by the Get helpers instead of failing the query.
    /// </summary>
    private static DataTable Select(SQLiteConnection connection, string sql)
    {
        DataTable table = new DataTable();
        using (SQLiteCommand command = new SQLiteCommand(sql, connection))
        using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(command))
        {
            adapter.Fill(table);
        }

        return table;
    }

    /// <summary>
    /// A missing column and a NULL both give an empty string, so a renamed column looks the same as
    /// empty data. Non-text values are formatted with the invariant culture, so a REAL 1.5 becomes
    /// "1.5" whatever the machine's locale.
    /// </summary>
    private static string GetString(DataRow row, DataTable table, string column)
    {
        if (!table.Columns.Contains(column) || row[column] == DBNull.Value)
        {
            return string.Empty;
        }

        return Convert.ToString(row[column], CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Returns 0 for a missing column, a NULL, or text that fails to parse. A REAL is rounded to
    /// the nearest even value on a tie, so 2.6 becomes 3 and 2.5 becomes 2. Only FormatException is
    /// caught, so a value outside the int range raises OverflowException to the caller.
    /// </summary>
    private static int GetInt(DataRow row, DataTable table, string column)
    {
        if (!table.Columns.Contains(column) || row[column] == DBNull.Value)
        {
            return 0;
        }

        try
        {
            return Convert.ToInt32(row[column], CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Turns null into 0.0, so callers of this helper cannot tell a stored zero from a missing
    /// value. Chart bounds are read through GetNullableDouble, which keeps that difference.
    /// </summary>
    private static double GetDouble(DataRow row, DataTable table, string column)
    {
        return GetNullableDouble(row, table, column) ?? 0.0;
    }

    /// <summary>
    /// Text such as "1.5" is parsed with the invariant culture. Text that fails to parse, such as
    /// "n/a", yields null instead of throwing.
    /// </summary>
    private static double? GetNullableDouble(DataRow row, DataTable table, string column)
    {
        if (!table.Columns.Contains(column) || row[column] == DBNull.Value)
        {
            return null;
        }

        try
        {
            return Convert.ToDouble(row[column], CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
