/*
 * Builds a new SQLite report file from measurement summaries, series groups, intrinsic-viscosity
 * results and injectability results, one table after another on a single open connection. The
 * SeriesNames, SeriesData and JobData tables share identifiers. SeriesID is a group's position in
 * measurementSummaryGroupData, and IndexValue is a "J{job}-R{run}" label built the same way in
 * SeriesData and JobData. Group rows are first resolved against lookups built once from the full
 * dataset, which decides the job numbers. A second walk then writes one SeriesData row per
 * resolved row. Each bulk insert prepares one parameterised command, changes only the parameter
 * values per row, and commits all rows in one transaction. WriteModelFitTable and
 * WriteReportSchemaV2Tables then add further tables on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using MathNet.Numerics;
using Newtonsoft.Json;
using MelreTec.Common;
using MelreTec.Model;
using GaldeBex;

namespace MelreTec.Services
{
    public partial class FileReadWriteService
    {
        /// <summary>
        /// Writes every report table into a fresh database at filePath. The intrinsicResults tuple
        /// holds eight strings, read as series name, Huggins, Kraemer, Martin, concentration,
        /// viscosity and EVF, with the eighth, reached through Rest.Item1, as RSD. reportType and
        /// capturedCharts are only passed on to WriteReportSchemaV2Tables at the end. If any step
        /// throws, the open transaction is disposed before Commit, so that table's pending rows are
        /// rolled back. Tables finished earlier stay in the file.
        /// </summary>
        private void CreateReportDatabase(string filePath, List<MeasurementSummaryData> data, List<MeasurementSummaryGroupData> measurementSummaryGroupData, ReportMetadata reportMetadata, List<(string, string, string, string, string, string, string, string)> intrinsicResults, List<(string,InjectionSettings)> injectabilityResults, List<IntrinsicViscosityResults> intrinsicViscosityResults, ReportType reportType, IReadOnlyList<ReportChartData> capturedCharts)
        {
            // Starts from an empty database file. None of the CREATE TABLE statements below use IF
            // NOT EXISTS, so they depend on no table being present yet.
            SQLiteConnection.CreateFile(filePath);
            using (var sQLiteConnection = new SQLiteConnection("Data Source=" + filePath + ";Version=3"))
            {
                // The connection stays open for the whole method, including the two helper calls
                // at the end, and the using block closes it.
                sQLiteConnection.Open();

                // Lists each distinct User once, in order of first appearance. For example, users
                // u1, u2, u1 give "u1, u2". An empty data list gives an empty string.
                var exportingUsers = string.Join(", ", data.Select(item => item.User).Distinct());

                //'Create and insert SeriesNames table
                var tableScript = "CREATE TABLE SeriesNames (SeriesName TEXT(50), SeriesID INT)";
                // The CREATE statement must run before the insert command below is executed
                // against the table.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    sQLiteCommand.ExecuteNonQuery();

                // One parameterised statement is reused for every group, and only the parameter
                // values change between executions.
                tableScript = "INSERT INTO SeriesNames (SeriesName, SeriesID) values (@seriesName, @seriesId)";
                using (var command = new SQLiteCommand(tableScript, sQLiteConnection))
                using (var transaction = sQLiteConnection.BeginTransaction())
                {
                    // The parameter objects are added once, and the loop then assigns their Value
                    // before each ExecuteNonQuery.
                    var paramSeriesName = command.Parameters.Add("@seriesName", DbType.String);
                    var paramSeriesId = command.Parameters.Add("@seriesId", DbType.Int32);

                    // SeriesID is the 0-based position of the group in
                    // measurementSummaryGroupData. Groups A, B, C get 0, 1, 2. The SeriesData loop
                    // below counts the same way over the same list, so the two tables agree on
                    // SeriesID only while both loops visit every group in the same order.
                    var seriesId = 0;
                    foreach (var seriesName in measurementSummaryGroupData)
                    {
                        paramSeriesName.Value = seriesName.GroupName;
                        paramSeriesId.Value = seriesId;
                        command.ExecuteNonQuery();
                        seriesId++;
                    }

                    // All SeriesNames rows become visible together here. If an exception is thrown
                    // before this line, disposing the transaction discards them.
                    transaction.Commit();
                }

                //Create and insert ReportMetadata table
                tableScript = "CREATE TABLE ReportMetadata (XAxis TEXT(50), YAxis TEXT(50), ImageUrl TEXT(50), Reporter TEXT(50), Description TEXT(50), ExportingUsers TEXT(255))";
                // ReportMetadata always receives exactly one row, written from reportMetadata and
                // the joined user list.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    sQLiteCommand.ExecuteNonQuery();

                // Although the column is named Description, it stores reportMetadata.Title, as
                // bound to @description below.
                tableScript = "INSERT INTO ReportMetadata (XAxis, YAxis, ImageUrl, Reporter, Description, ExportingUsers) values (@xaxis, @yaxis, @imageUrl, @reporter, @description, @exportingUsers)";
                using (var command = new SQLiteCommand(tableScript, sQLiteConnection))
                {
                    command.Parameters.Add("@xaxis", DbType.String).Value = reportMetadata.XAxis;
                    command.Parameters.Add("@yaxis", DbType.String).Value = reportMetadata.YAxis;
                    command.Parameters.Add("@imageUrl", DbType.String).Value = reportMetadata.ImageUrl;
                    command.Parameters.Add("@reporter", DbType.String).Value = reportMetadata.Reporter;
                    command.Parameters.Add("@description", DbType.String).Value = reportMetadata.Title;
                    // Holds the comma-separated distinct users computed at the start of the
                    // method.
                    command.Parameters.Add("@exportingUsers", DbType.String).Value = exportingUsers;

                    command.ExecuteNonQuery();
                }



                //Create and insert SeriesData Table
                tableScript = "CREATE TABLE SeriesData (ID TEXT(50), IndexValue TEXT(50), SeriesID INT, SeriesName TEXT(50), SampleName TEXT(50), RunID INT, IsWRM INT, Param1 TEXT(50), Param2 TEXT(50), Param3 TEXT(50), Param1Name TEXT(50), Param2Name TEXT(50), Param3Name TEXT(50), Param1Units TEXT(50), Param2Units TEXT(50), Param3Units TEXT(50), Concentration_mg_mL REAL, InverseConcentration_mL_mg REAL, SensorTemperature_C REAL, ShearRate_1_S TEXT(50), TrueShearRate_1_S TEXT(50), Viscosity_mPa_S TEXT(50), TrueViscosity_mPa_S TEXT(50), NumSegments INT, Segment INT, StandardDeviation REAL, RelativeStandardDeviation TEXT(50), Range REAL, PercentRelativeRange REAL, ShearRateStandardDeviation REAL, ShearRateRange REAL, TemperatureStandardDeviation REAL, TemperatureRange REAL, Color TEXT(50), XAxisData REAL, YAxisData REAL, JobName TEXT(255), JobDescription TEXT(255), InjectionRate_ml_s TEXT(50), InjectionForce_N TEXT(50))";
                // The first column, ID, holds the source row ID. IndexValue holds the job/run
                // label that the JobData table also uses. Color holds a packed ARGB integer.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    sQLiteCommand.ExecuteNonQuery();

                //find out exactly all the data that is needed based on seriesData
                var jobsInSummary = new Dictionary<string, (int, MeasurementSummaryData)>();
                // Maps a source row ID to its 1-based job number. Rows that share an ID share a
                // number, so several runs of one job all get the same "J" value.
                var jobIds = new Dictionary<string, int>();

                // Both lookups are built once from the full dataset. Every group row is then
                // resolved through ResolveReferencedRow with these two structures, here and again
                // in the insert pass, instead of searching data for each row.
                var rowIdIndex = BuildRowIdIndex(data);
                var rowFirstByKey = data.ToFirstByKey(SummaryRowKey.RunShearViscosity);
                // This first pass only collects job numbers and job rows. No SQL runs until the
                // SeriesData insert below, which needs every job number assigned first.
                foreach (var serie in measurementSummaryGroupData)
                    foreach (var row in serie.Rows)
                    {
                        var match = ResolveReferencedRow(row, rowIdIndex, rowFirstByKey);
                        // A group row that cannot be resolved in data is skipped. It gets no job
                        // number here and no SeriesData row later.
                        if (match == null)
                            continue;
                        if (!jobIds.TryGetValue(match.ID, out var jobId))
                        {
                            // Job numbers follow the order in which IDs are first met while
                            // walking the groups and their rows. Resolved IDs X, Y, X give jobs 1,
                            // 2, 1.
                            jobId = jobIds.Count + 1;
                            jobIds.Add(match.ID, jobId);
                        }
                        // The key joins ID, RunID, Description and CustomName with no separator.
                        // For example, ID "A", run 12 and empty texts give "A12". The indexer
                        // assignment lets a later row with the same key replace an earlier one,
                        // while the job number stays the one already tied to that ID.
                        var key = $"{match.ID}{match.RunID}{match.Description}{match.CustomName}";
                        jobsInSummary[key] = (jobId, match);
                    }

                // Parameters are bound by name, so their order in the VALUES list does not need to
                // match the order in which they are added below.
                tableScript = "INSERT INTO SeriesData (ID, IndexValue, SeriesID, SeriesName, SampleName, RunID, IsWRM, Param1, Param2, Param3, Param1Name, Param2Name, Param3Name, Param1Units, Param2Units, Param3Units, Concentration_mg_mL, InverseConcentration_mL_mg, SensorTemperature_C, ShearRate_1_S, TrueShearRate_1_S, Viscosity_mPa_S, TrueViscosity_mPa_S, NumSegments, Segment, StandardDeviation, RelativeStandardDeviation, Range, PercentRelativeRange, ShearRateStandardDeviation, ShearRateRange, TemperatureStandardDeviation, TemperatureRange, Color,  XAxisData, YAxisData, JobName, JobDescription, InjectionRate_ml_s, InjectionForce_N) values (@id, @indexValue, @seriesId, @seriesName, @sampleName, @runId, @isWRM, @param1, @param2, @param3, @param1Name, @param2Name, @param3Name, @param1Units, @param2Units, @param3Units, @concentration, @inverseConcentration, @sensorTemperature, @shearRate, @trueShearRate, @viscosity, @trueViscosity, @numSegments, @segment, @standardDeviation, @relativeStandardDeviation, @range, @percentRelativeRange, @shearRateStandardDeviation, @shearRateRange, @temperatureStandardDeviation, @temperatureRange, @color, @xAxisData, @yAxisData, @jobName, @jobDescription, @injectionRate, @injectionForce)";
                // The command is prepared once for all groups and rows, and the transaction wraps
                // every row inserted into SeriesData.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    using (var transaction = sQLiteConnection.BeginTransaction())
                    {
                        var paramId = sQLiteCommand.Parameters.Add("@id", DbType.String);
                        var paramIndexValue = sQLiteCommand.Parameters.Add("@indexValue", DbType.String);
                        var paramSeriesId = sQLiteCommand.Parameters.Add("@seriesId", DbType.Int32);
                        var paramSeriesName = sQLiteCommand.Parameters.Add("@seriesName", DbType.String);
                        var paramSampleName = sQLiteCommand.Parameters.Add("@sampleName", DbType.String);
                        var paramRunId = sQLiteCommand.Parameters.Add("@runId", DbType.Int32);
                        var paramIsWRM = sQLiteCommand.Parameters.Add("@isWRM", DbType.Int32);
                        var paramParam1 = sQLiteCommand.Parameters.Add("@param1", DbType.String);
                        var paramParam2 = sQLiteCommand.Parameters.Add("@param2", DbType.String);
                        var paramParam3 = sQLiteCommand.Parameters.Add("@param3", DbType.String);
                        var paramParam1Name = sQLiteCommand.Parameters.Add("@param1Name", DbType.String);
                        var paramParam2Name = sQLiteCommand.Parameters.Add("@param2Name", DbType.String);
                        var paramParam3Name = sQLiteCommand.Parameters.Add("@param3Name", DbType.String);
                        var paramParam1Units = sQLiteCommand.Parameters.Add("@param1Units", DbType.String);
                        var paramParam2Units = sQLiteCommand.Parameters.Add("@param2Units", DbType.String);
                        var paramParam3Units = sQLiteCommand.Parameters.Add("@param3Units", DbType.String);
                        var paramConcentration = sQLiteCommand.Parameters.Add("@concentration", DbType.Double);
                        var paramInverseConcentration = sQLiteCommand.Parameters.Add("@inverseConcentration", DbType.Double);
                        var paramSensorTemperature = sQLiteCommand.Parameters.Add("@sensorTemperature", DbType.Double);
                        var paramShearRate = sQLiteCommand.Parameters.Add("@shearRate", DbType.String);
                        var paramTrueShearRate = sQLiteCommand.Parameters.Add("@trueShearRate", DbType.String);
                        var paramViscosity = sQLiteCommand.Parameters.Add("@viscosity", DbType.String);
                        var paramTrueViscosity = sQLiteCommand.Parameters.Add("@trueViscosity", DbType.String);
                        var paramNumSegments = sQLiteCommand.Parameters.Add("@numSegments", DbType.Double);
                        var paramSegment = sQLiteCommand.Parameters.Add("@segment", DbType.Double);
                        var paramStd = sQLiteCommand.Parameters.Add("@standardDeviation", DbType.Double);
                        var paramRelativeStd = sQLiteCommand.Parameters.Add("@relativeStandardDeviation", DbType.String);
                        var paramRange = sQLiteCommand.Parameters.Add("@range", DbType.Double);
                        var paramPercentRelativeRange = sQLiteCommand.Parameters.Add("@percentRelativeRange", DbType.Double);
                        var paramShearRateStd = sQLiteCommand.Parameters.Add("@shearRateStandardDeviation", DbType.Double);
                        var paramShearRateRange = sQLiteCommand.Parameters.Add("@shearRateRange", DbType.Double);
                        var paramTemperatureStd = sQLiteCommand.Parameters.Add("@temperatureStandardDeviation", DbType.Double);
                        var paramTemperatureRange = sQLiteCommand.Parameters.Add("@temperatureRange", DbType.Double);
                        var paramColor = sQLiteCommand.Parameters.Add("@color", DbType.String);
                        var paramXAxisData = sQLiteCommand.Parameters.Add("@xAxisData", DbType.Double);
                        var paramYAxisData = sQLiteCommand.Parameters.Add("@yAxisData", DbType.Double);
                        var paramJobName = sQLiteCommand.Parameters.Add("@jobName", DbType.String);
                        var paramJobDescription = sQLiteCommand.Parameters.Add("@jobDescription", DbType.String);
                        var paramInjectionRate = sQLiteCommand.Parameters.Add("@injectionRate", DbType.String);
                        var paramInjectionForce = sQLiteCommand.Parameters.Add("@injectionForce", DbType.String);

                        // Counts groups exactly as the SeriesNames loop did. It is incremented
                        // once per group at the end of the group's loop, even when the group
                        // writes no rows.
                        var seriesId = 0;
                        var seriesDataId = 0;
                        foreach (var serie in measurementSummaryGroupData)
                        {
                            //most likely not a good idea to do this, but looping over all the WRM data can take forever with enough rows. Instead, pre-indexing speeds it up immensely.
                            var color = serie.Color;
                            // Rebuilds a System.Drawing.Color from the group colour's A, R, G, B
                            // parts so that ToArgb can pack them into one 32-bit integer. For
                            // example, A=255, R=0, G=0, B=255 gives 0xFF0000FF, which is stored as
                            // -16776961.
                            Color runColor = Color.FromArgb(color.A, color.R, color.G, color.B);
                            // WRM lookups are built per group and only for WRM groups. For other
                            // groups they stay null and are never read, because the only use is
                            // guarded by IsWrmData.
                            var wrmRowIdIndex = serie.IsWrmData ? BuildRowIdIndex(serie.WRMData) : null;
                            var wrmFirstByKey = serie.IsWrmData ? serie.WRMData.ToFirstByKey(SummaryRowKey.RunShearViscosity) : null;

                            foreach (var row in serie.Rows)
                            {
                                // Resolved with the same resolver and dataset lookups as the first
                                // pass, so a row skipped there is skipped here too.
                                var dataRow = ResolveReferencedRow(row, rowIdIndex, rowFirstByKey);
                                if (dataRow == null)
                                    continue;

                                // True values default to empty strings. A non-WRM group, or a WRM
                                // group whose row has no match in its WRMData, writes empty
                                // TrueShearRate and TrueViscosity columns.
                                var trueViscosity = "";
                                var trueShearRate = "";
                                if (serie.IsWrmData)
                                {
                                    // The same group row is resolved a second time, against the
                                    // group's own WRMData, and only the two true-value strings are
                                    // taken from that match.
                                    var wrmRow = ResolveReferencedRow(row, wrmRowIdIndex, wrmFirstByKey);
                                    if (wrmRow != null)
                                    {
                                        trueViscosity = wrmRow.True_Viscosity_mPa_S_String;
                                        trueShearRate = wrmRow.TrueShearRate_1_S_String;
                                    }
                                }
                                var key = $"{dataRow.ID}{dataRow.RunID}{dataRow.Description}{dataRow.CustomName}";
                                // The first pass stored every resolved row under this same key, so
                                // a row resolved the same way finds its entry. A row whose key is
                                // missing writes nothing and does not advance seriesDataId.
                                if (jobsInSummary.ContainsKey(key))
                                {
                                    // Item1 is the job number and Item2 is the row stored for the
                                    // key. When keys collided, that is the last one stored, which
                                    // can differ from dataRow in fields outside the key, such as
                                    // VialName.
                                    var jobInSummary = jobsInSummary[key];

                                    paramId.Value = dataRow.ID;

                                    var vialParen = string.Empty;
                                    // The vial suffix is added only for a non-blank vial name that
                                    // is not "0" after trimming. For example, job 2, run 5 and
                                    // vial " A3 " give "J2-R5-Vial/Well A3", while vial "0" or
                                    // blank gives "J2-R5".
                                    if (!string.IsNullOrWhiteSpace(jobInSummary.Item2.VialName))
                                    {
                                        var trimmedVial = jobInSummary.Item2.VialName.Trim();
                                        if (!string.Equals(trimmedVial, "0", StringComparison.OrdinalIgnoreCase))
                                        {
                                            vialParen = "-Vial/Well " + trimmedVial;
                                        }
                                    }

                                    // This label must stay identical to the IndexValue written to
                                    // JobData below, because that column is the shared value that
                                    // links the two tables.
                                    paramIndexValue.Value = $"J{jobInSummary.Item1}-R{jobInSummary.Item2.RunID}{vialParen}";

                                    paramSeriesId.Value = seriesId;
                                    paramSeriesName.Value = serie.GroupName;
                                    paramSampleName.Value = dataRow.SampleName;
                                    paramRunId.Value = dataRow.RunID;
                                    // Stored as an integer flag, where 1 marks a WRM group and 0 a
                                    // plain group.
                                    paramIsWRM.Value = serie.IsWrmData ? 1 : 0;
                                    // A missing parameter value is written as "-". Otherwise the
                                    // nullable's Value is converted with ToString.
                                    paramParam1.Value = dataRow.Param1 == null ? "-" : dataRow.Param1.Value.ToString();
                                    paramParam2.Value = dataRow.Param2 == null ? "-" : dataRow.Param2.Value.ToString();
                                    paramParam3.Value = dataRow.Param3 == null ? "-" : dataRow.Param3.Value.ToString();
                                    paramParam1Name.Value = dataRow.Param1Name;
                                    paramParam2Name.Value = dataRow.Param2Name;
                                    paramParam3Name.Value = dataRow.Param3Name;
                                    paramParam1Units.Value = dataRow.Param1Units;
                                    paramParam2Units.Value = dataRow.Param2Units;
                                    paramParam3Units.Value = dataRow.Param3Units;
                                    paramConcentration.Value = dataRow.Concentration_mg_mL;
                                    paramInverseConcentration.Value = dataRow.InverseConcentration_mL_mg;
                                    // Rounded to two decimal places before storing. For example,
                                    // 25.456 becomes 25.46.
                                    paramSensorTemperature.Value = Math.Round(dataRow.SensorTemperature_C, 2);
                                    paramShearRate.Value = dataRow.ShearRate_1_S_String;
                                    // These strings come from the WRM match resolved above, or are
                                    // empty when there was none.
                                    paramTrueShearRate.Value = trueShearRate;
                                    paramViscosity.Value = dataRow.Viscosity_mPa_S_String;
                                    paramTrueViscosity.Value = trueViscosity;
                                    paramNumSegments.Value = dataRow.NumSegments;
                                    paramSegment.Value = dataRow.Segment;
                                    paramStd.Value = dataRow.StandardDeviation;
                                    paramRelativeStd.Value = dataRow.RelativeStandardDeviation_String;
                                    paramRange.Value = dataRow.Range;
                                    paramPercentRelativeRange.Value = dataRow.PercentRelativeRange;
                                    paramShearRateStd.Value = dataRow.ShearRateStandardDeviation;
                                    paramShearRateRange.Value = dataRow.ShearRateRange;
                                    paramTemperatureStd.Value = dataRow.TemperatureStandardDeviation;
                                    paramTemperatureRange.Value = dataRow.TemperatureRange;
                                    // Every row of a group gets the same packed colour integer,
                                    // computed once per group.
                                    paramColor.Value = runColor.ToArgb();
                                    paramXAxisData.Value = dataRow.XAxisData;
                                    paramYAxisData.Value = dataRow.YAxisData;
                                    paramJobName.Value = dataRow.CustomName;
                                    paramJobDescription.Value = dataRow.Description;
                                    // The injection rate comes from the group's InjectionSettings,
                                    // not from the measurement row.
                                    paramInjectionRate.Value = serie.InjectionSettings.InjectionRate;
                                    // WRM groups use the row's True_Viscosity_mPa_S value, taken
                                    // from dataRow and not from the WRM match, while other groups
                                    // use Viscosity_mPa_S.
                                    var viscosity = serie.IsWrmData ? dataRow.True_Viscosity_mPa_S : dataRow.Viscosity_mPa_S;
                                    // Force is the chosen viscosity multiplied by the group's
                                    // ViscosityToForceFactor. For example, viscosity 12.5 and
                                    // factor 0.8 give 10. The result is passed through
                                    // RoundToSignificantDigits(5) before binding.
                                    var injForce = viscosity * serie.InjectionSettings.ViscosityToForceFactor;
                                    paramInjectionForce.Value = injForce.RoundToSignificantDigits(5);

                                    sQLiteCommand.ExecuteNonQuery();
                                    seriesDataId++;
                                }
                            }
                            // Advanced for every group, including groups where no row was written,
                            // so that SeriesID keeps matching the group's position in SeriesNames.
                            seriesId++;
                        }

                        // Commits all SeriesData rows from every group at once.
                        transaction.Commit();
                    }

                //Create and insert JobData Table
                tableScript = "CREATE TABLE JobData (IndexValue TEXT(50), JobId TEXT(50), Description TEXT(50), Name TEXT(50), RunId Text(50), SampleName TEXT(50), Vial TEXT(50))";
                // JobData holds one row per distinct job/run key collected in the first pass, not
                // one row per measurement.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    sQLiteCommand.ExecuteNonQuery();

                // RunId is declared as text and bound as a string parameter, although RunID is
                // bound as an integer in SeriesData.
                tableScript = "INSERT INTO JobData (IndexValue, JobId, Description, Name, RunId, SampleName, Vial) values (@indexValue, @jobid, @description, @name, @runid, @sampleName, @vial)";
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    using (var transaction = sQLiteConnection.BeginTransaction())
                    {
                        var paramIndexValue = sQLiteCommand.Parameters.Add("@indexValue", DbType.String);
                        var paramId = sQLiteCommand.Parameters.Add("@jobid", DbType.String);
                        var paramDescription = sQLiteCommand.Parameters.Add("@description", DbType.String);
                        var paramName = sQLiteCommand.Parameters.Add("@name", DbType.String);
                        var paramRunId = sQLiteCommand.Parameters.Add("@runid", DbType.String);
                        var paramSampleName = sQLiteCommand.Parameters.Add("@sampleName", DbType.String);
                        var paramVial = sQLiteCommand.Parameters.Add("@vial", DbType.String);

                        // Iterates the dictionary built in the first pass. Each entry's job number
                        // and stored row produce the same IndexValue that SeriesData used for that
                        // key.
                        foreach (var job in jobsInSummary.Values)
                        {
                            // indexValue here is the numeric job number (Item1), which becomes the
                            // "J" part of the label.
                            var indexValue = job.Item1;
                            var jobInSummary = job.Item2;
                            var vialParen = string.Empty;
                            // Repeats the SeriesData vial-suffix rule exactly. Blank or "0" gives
                            // no suffix, and anything else adds "-Vial/Well " plus the trimmed
                            // name.
                            if (!string.IsNullOrWhiteSpace(jobInSummary.VialName))
                            {
                                var trimmedVial = jobInSummary.VialName.Trim();
                                if (!string.Equals(trimmedVial, "0", StringComparison.OrdinalIgnoreCase))
                                {
                                    vialParen = "-Vial/Well " + trimmedVial;
                                }
                            }
                            paramIndexValue.Value = $"J{indexValue}-R{jobInSummary.RunID}{vialParen}";

                            paramId.Value = jobInSummary.ID;
                            paramDescription.Value = jobInSummary.Description;
                            paramName.Value = jobInSummary.CustomName;
                            paramRunId.Value = jobInSummary.RunID;
                            paramSampleName.Value = jobInSummary.SampleName;

                            // The Vial column stores the trimmed name, or an empty string when the
                            // name is blank or "0", so it agrees with whether the label carries a
                            // suffix.
                            var vial = string.IsNullOrWhiteSpace(jobInSummary.VialName) ? string.Empty : jobInSummary.VialName.Trim();
                            if (string.Equals(vial, "0", StringComparison.OrdinalIgnoreCase))
                            {
                                vial = string.Empty;
                            }
                            paramVial.Value = vial;

                            sQLiteCommand.ExecuteNonQuery();
                        }
                        // Commits all JobData rows together.
                        transaction.Commit();
                    }

                //Create and insert IntrinsicData Table
                tableScript = "CREATE TABLE IntrinsicData (SeriesName TEXT(50), Type TEXT(50), n_mL_mg TEXT(50), Slope TEXT(50), Constant TEXT(50), RSquared TEXT(50), Rh_nm TEXT(50), Mw_Da TEXT(50), Temp_C TEXT(50))";
                // IntrinsicData receives two kinds of rows in this order: three fitted-model rows
                // per non-Solomon result, then three estimator rows per Solomon IV group.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    sQLiteCommand.ExecuteNonQuery();

                // This INSERT text stays in tableScript and is reused unchanged by the Solomon
                // block that follows.
                tableScript = "INSERT INTO IntrinsicData (SeriesName, Type, n_mL_mg, Slope, Constant, RSquared, Rh_nm, Mw_Da, Temp_C) values (@seriesName, @type, @n_mL_mg, @slope, @constant, @rsquared, @rh_nm, @mw_da, @tempc)";
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    using (var transaction = sQLiteConnection.BeginTransaction())
                    {
                        // Every column is bound as a string, so numbers are formatted in code
                        // before they are stored.
                        var paramSeriesName = sQLiteCommand.Parameters.Add("@seriesName", DbType.String);
                        var paramType = sQLiteCommand.Parameters.Add("@type", DbType.String);
                        var param_n_mL_mg = sQLiteCommand.Parameters.Add("@n_mL_mg", DbType.String);
                        var paramSlope = sQLiteCommand.Parameters.Add("@slope", DbType.String);
                        var paramConstant = sQLiteCommand.Parameters.Add("@constant", DbType.String);
                        var paramRsquared = sQLiteCommand.Parameters.Add("@rsquared", DbType.String);
                        var paramRhnm = sQLiteCommand.Parameters.Add("@rh_nm", DbType.String);
                        var paramMwDa = sQLiteCommand.Parameters.Add("@mw_da", DbType.String);
                        var paramTempC = sQLiteCommand.Parameters.Add("@tempc", DbType.String);

                        // A result is matched to a group by reference, through the group's
                        // IntrinsicViscosityResults object. A result that no group holds still
                        // gets written, and it is named by its own SeriesName.
                        foreach (var ivr in intrinsicViscosityResults)
                        {
                            // Resolve the group for this particular IVR instance.
                            var matchedGroup = measurementSummaryGroupData.FirstOrDefault(
                                g => ReferenceEquals(g.IntrinsicViscosityResults, ivr));

                            // Solomon IV groups are written separately below.
                            if (matchedGroup != null && matchedGroup.IsSolomonIV)
                                continue;

                            // Uses the matched group's name when there is one, and otherwise falls
                            // back to the result's SeriesName.
                            paramSeriesName.Value = matchedGroup?.GroupName ?? ivr.SeriesName;
                            // A null molecular weight is written as the text "N/A".
                            paramMwDa.Value = ivr.MolecularWeight != null ? ivr.MolecularWeight.ToString() : "N/A";
                            paramTempC.Value = ivr.Temperature.ToString();

                            // Each result produces three rows, Huggins, Kraemer and Martin, by
                            // changing only the type and per-model columns between executions.
                            // Series name, molecular weight and temperature stay bound across all
                            // three.
                            paramType.Value = "Huggins";
                            param_n_mL_mg.Value = ivr.HugginsIV.FormatAs10Power();
                            paramSlope.Value = ivr.HugginsSlope.FormatAs10Power();
                            // The constant and R² use three decimals. For example, 0.41234 becomes
                            // "0.412". The IV and slope go through FormatAs10Power instead.
                            paramConstant.Value = ivr.HugginsConstant.ToString("F3");
                            paramRsquared.Value = ivr.HugginsRSquared.ToString("F3");
                            paramRhnm.Value = ivr.HugginsRh.ToString();

                            sQLiteCommand.ExecuteNonQuery();

                            paramType.Value = "Kraemer";
                            param_n_mL_mg.Value = ivr.KraemerIV.FormatAs10Power();
                            paramSlope.Value = ivr.KraemerSlope.FormatAs10Power();
                            paramConstant.Value = ivr.KraemerConstant.ToString("F3");
                            paramRsquared.Value = ivr.KraemerRSquared.ToString("F3");
                            paramRhnm.Value = ivr.KraemerRh.ToString();

                            sQLiteCommand.ExecuteNonQuery();

                            paramType.Value = "Martin";
                            param_n_mL_mg.Value = ivr.MartinIV.FormatAs10Power();
                            paramSlope.Value = ivr.MartinSlope.FormatAs10Power();
                            paramConstant.Value = ivr.MartinConstant.ToString("F3");
                            paramRsquared.Value = ivr.MartinRSquared.ToString("F3");
                            paramRhnm.Value = ivr.MartinRh.ToString();

                            sQLiteCommand.ExecuteNonQuery();
                        }
                        // Commits the fitted-model rows for all non-Solomon results.
                        transaction.Commit();
                    }

                // Standalone Solomon IV groups: one row per estimator (Billmeyer, Solomon-Ciuta, Deb-Chatterjee).
                // An undefined estimate is written as "n/a".
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    using (var transaction = sQLiteConnection.BeginTransaction())
                    {
                        // tableScript still holds the IntrinsicData INSERT, so this second command
                        // appends Solomon IV rows to the same table inside its own transaction.
                        var paramSeriesName = sQLiteCommand.Parameters.Add("@seriesName", DbType.String);
                        var paramType = sQLiteCommand.Parameters.Add("@type", DbType.String);
                        var param_n_mL_mg = sQLiteCommand.Parameters.Add("@n_mL_mg", DbType.String);
                        var paramSlope = sQLiteCommand.Parameters.Add("@slope", DbType.String);
                        var paramConstant = sQLiteCommand.Parameters.Add("@constant", DbType.String);
                        var paramRsquared = sQLiteCommand.Parameters.Add("@rsquared", DbType.String);
                        var paramRhnm = sQLiteCommand.Parameters.Add("@rh_nm", DbType.String);
                        var paramMwDa = sQLiteCommand.Parameters.Add("@mw_da", DbType.String);
                        var paramTempC = sQLiteCommand.Parameters.Add("@tempc", DbType.String);

                        // Only groups that are both intrinsic-viscosity analyses and flagged
                        // IsSolomonIV reach this loop. These are the groups the loop above
                        // skipped.
                        foreach (var group in measurementSummaryGroupData.Where(g => g.AnalysisType == AnalysisType.IntrinsicViscosity && g.IsSolomonIV))
                        {
                            // The result object is read directly from the group, not matched from
                            // intrinsicViscosityResults.
                            var ivr = group.IntrinsicViscosityResults;

                            // Tuple order: label, IV, Rh, IsNaN.
                            var repSets = new List<(string type, decimal iv, decimal rh, bool isNaN)>
                            {
                                ("Billmeyer", ivr.BillmeyerIV, ivr.BillmeyerRh, ivr.BillmeyerIsNaN),
                                ("Solomon-Ciuta", ivr.SolomonIV, ivr.SolomonRh, ivr.SolomonIsNaN),
                                ("Deb-Chatterjee", ivr.DebChatterjeeIV, ivr.DebChatterjeeRh, ivr.DebChatterjeeIsNaN)
                            };

                            // Name, molecular weight and temperature are bound once per group and
                            // shared by its three estimator rows.
                            paramSeriesName.Value = group.GroupName;
                            paramMwDa.Value = ivr.MolecularWeight != null ? ivr.MolecularWeight.ToString() : "N/A";
                            paramTempC.Value = ivr.Temperature.ToString();

                            // Writes three rows per group, in list order. Slope, Constant and
                            // RSquared are always "-". When an estimator's IsNaN flag is set, both
                            // IV and Rh become "n/a". Otherwise IV goes through FormatAs10Power
                            // and Rh through ToString.
                            foreach (var rep in repSets)
                            {
                                paramType.Value = rep.type;
                                param_n_mL_mg.Value = rep.isNaN ? "n/a" : rep.iv.FormatAs10Power();
                                paramSlope.Value = "-";
                                paramConstant.Value = "-";
                                paramRsquared.Value = "-";
                                paramRhnm.Value = rep.isNaN ? "n/a" : rep.rh.ToString();
                                sQLiteCommand.ExecuteNonQuery();
                            }
                        }
                        // Commits all Solomon estimator rows together.
                        transaction.Commit();
                    }

                //Updated IntrinsicData2
                tableScript = "CREATE TABLE IntrinsicData2 (SeriesName TEXT(50), Huggins TEXT(50), Kraemer TEXT(50), Martin TEXT(50), Concentration TEXT(50), Viscosity TEXT(50), RSD TEXT(50), EVF TEXT(50))";
                // IntrinsicData2 also receives two kinds of rows: the caller's prepared tuples
                // first, then rows computed here for Solomon IV groups.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    sQLiteCommand.ExecuteNonQuery();

                // This INSERT text stays in tableScript and is reused unchanged by the Solomon
                // block after it.
                tableScript = "INSERT INTO IntrinsicData2 (SeriesName, Huggins, Kraemer, Martin, Concentration, Viscosity, RSD, EVF) values (@seriesName, @huggins, @kraemer, @martin, @concentration, @viscosity, @rsd, @evf)";
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    using (var transaction = sQLiteConnection.BeginTransaction())
                    {
                        var paramSeriesName = sQLiteCommand.Parameters.Add("@seriesName", DbType.String);
                        var paramHuggins = sQLiteCommand.Parameters.Add("@huggins", DbType.String);
                        var paramKraemer = sQLiteCommand.Parameters.Add("@kraemer", DbType.String);
                        var paramMartin = sQLiteCommand.Parameters.Add("@martin", DbType.String);
                        var paramConcentration = sQLiteCommand.Parameters.Add("@concentration", DbType.String);
                        var paramViscosity = sQLiteCommand.Parameters.Add("@viscosity", DbType.String);
                        var paramEVF = sQLiteCommand.Parameters.Add("@evf", DbType.String);
                        var paramRSDr = sQLiteCommand.Parameters.Add("@rsd", DbType.String);

                        // One row per tuple, copied as given. Item7 is bound to @evf, and the
                        // eighth element, reached as Rest.Item1, is bound to @rsd.
                        foreach (var intrinsicResult in intrinsicResults)
                        {
                            paramSeriesName.Value = intrinsicResult.Item1;
                            paramHuggins.Value = intrinsicResult.Item2;
                            paramKraemer.Value = intrinsicResult.Item3;
                            paramMartin.Value = intrinsicResult.Item4;
                            paramConcentration.Value = intrinsicResult.Item5;
                            paramViscosity.Value = intrinsicResult.Item6;
                            paramEVF.Value = intrinsicResult.Item7;
                            paramRSDr.Value = intrinsicResult.Rest.Item1;
                            sQLiteCommand.ExecuteNonQuery();
                        }
                        // Commits the caller-supplied rows before the Solomon rows are built.
                        transaction.Commit();
                    }                    
                // Reuses the IntrinsicData2 INSERT still held in tableScript, in a second
                // transaction.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    using (var transaction = sQLiteConnection.BeginTransaction())
                    {
                        var paramSeriesName = sQLiteCommand.Parameters.Add("@seriesName", DbType.String);
                        var paramHuggins = sQLiteCommand.Parameters.Add("@huggins", DbType.String);
                        var paramKraemer = sQLiteCommand.Parameters.Add("@kraemer", DbType.String);
                        var paramMartin = sQLiteCommand.Parameters.Add("@martin", DbType.String);
                        var paramConcentration = sQLiteCommand.Parameters.Add("@concentration", DbType.String);
                        var paramViscosity = sQLiteCommand.Parameters.Add("@viscosity", DbType.String);
                        var paramEVF = sQLiteCommand.Parameters.Add("@evf", DbType.String);
                        var paramRSDr = sQLiteCommand.Parameters.Add("@rsd", DbType.String);

                        // These three columns are set once and never reassigned in this block, so
                        // every Solomon row stores "-" for Huggins, Kraemer and Martin.
                        paramHuggins.Value = "-";
                        paramKraemer.Value = "-";
                        paramMartin.Value = "-";

                        // Standalone Solomon IV groups: one row per unique concentration plus
                        // a final 0-concentration row per group, read from the stored rows.
                        var computedSeries = measurementSummaryGroupData
                            .Where(g => g.AnalysisType == AnalysisType.IntrinsicViscosity && g.IsSolomonIV);
                        // Each Solomon group writes its non-zero concentration rows first, then
                        // exactly one zero-concentration row.
                        foreach (var serie in computedSeries)
                        {
                            // Resolve the serie's own rows from the shared dataset.
                            Func<MeasurementSummaryData, bool> belongsToGroup = BuildGroupMembershipTest(serie);
                            // The group's rows are selected from the full dataset with the
                            // membership predicate built for that group, not taken from
                            // serie.Rows.
                            List<MeasurementSummaryData> rows = data.Where(d => belongsToGroup(d)).ToList();

                            // Unique-concentration rows: average visc, EVF and RSD.
                            var uniqueRows = rows
                                .Where(p => Math.Abs(p.Concentration_mg_mL) > 0.0001)
                                .GroupBy(p => p.Concentration_mg_mL)
                                .Select(g => new
                                {
                                    Conc = g.Key,
                                    Visc = g.Average(x => x.Viscosity_mPa_S),
                                    EVF = g.Average(x => x.EffectiveVolumeFraction),
                                    RSD = g.Average(x => x.RSDIV)
                                });

                            // uniqueRows keeps rows with concentration magnitude above 0.0001,
                            // groups them by the exact double value and averages viscosity, EVF
                            // and RSDIV. For example, two rows at 2.0 with viscosities 1.2 and 1.4
                            // become one row with concentration "2" and viscosity 1.3. The query
                            // runs lazily, when the loop below enumerates it.
                            paramSeriesName.Value = serie.GroupName;
                            // The series name was bound just above and stays the same for the
                            // group's zero-concentration row as well.
                            foreach (var result in uniqueRows)
                            {
                                paramConcentration.Value = result.Conc.ToString();
                                // Viscosity and EVF are passed as strings through
                                // MeasurementSummaryData.ToSignificantDigits with 4 digits.
                                paramViscosity.Value = MeasurementSummaryData.ToSignificantDigits(result.Visc, 4);
                                paramEVF.Value = MeasurementSummaryData.ToSignificantDigits(result.EVF, 4);
                                // A NaN average RSD is stored as "-". Otherwise it uses three
                                // decimals. A single NaN RSDIV in a concentration makes that
                                // concentration's average NaN.
                                paramRSDr.Value = double.IsNaN(result.RSD) ? "-" : result.RSD.ToString("F3");

                                sQLiteCommand.ExecuteNonQuery();
                            }

                            // 0-concentration row: average of the group's 0-conc rows;
                            // falls back to the group's media viscosity when no 0-conc row exists.
                            var zeroConcRows = rows.Where(p => Math.Abs(p.Concentration_mg_mL) <= 0.0001).ToList();
                            // Solvent viscosity is the mean of the group's near-zero rows. With
                            // none, it falls back to MediaViscosity when that is positive, and to
                            // 0 otherwise. For example, no zero rows with MediaViscosity 0.89
                            // gives 0.89, while MediaViscosity -1 gives 0.
                            double solventVisc = zeroConcRows.Any()
                                ? zeroConcRows.Average(z => z.Viscosity_mPa_S)
                                : (serie.MediaViscosity > 0 ? serie.MediaViscosity : 0);

                            // The zero row always has EVF and RSD written as "-", and its
                            // concentration as the literal "0".
                            paramConcentration.Value = "0";
                            paramViscosity.Value = MeasurementSummaryData.ToSignificantDigits(solventVisc, 4);
                            paramEVF.Value = "-";
                            paramRSDr.Value = "-";

                            sQLiteCommand.ExecuteNonQuery();
                        }
                        // Commits the Solomon rows of every group together.
                        transaction.Commit();
                    }

                //Create and insert InjectabilityData Table
                tableScript = "CREATE TABLE InjectabilityData (SeriesName TEXT(50), NeedleLength TEXT(50), NeedleInnnerDia TEXT(50), PistonRadius TEXT(50), InjectionRate TEXT(50), ShearRate TEXT(50), PlateauViscosity TEXT(50), NonNewtonianInjectionForce TEXT(50), NewtonianInjectionForce TEXT(50), SampleBehavior TEXT(50), OnSetShearRate TEXT(50), PowerLawIndex TEXT(50), Offset TEXT(50), ClusterSize TEXT(50), LoadedVolume REAL, InjectionTime TEXT(50), Notes TEXT)";
                // Notes is the only unbounded TEXT column, and LoadedVolume the only REAL column.
                // Every other column holds text.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    sQLiteCommand.ExecuteNonQuery();

                tableScript = "INSERT INTO InjectabilityData (SeriesName, NeedleLength, NeedleInnnerDia, PistonRadius, InjectionRate, ShearRate, PlateauViscosity, NonNewtonianInjectionForce, NewtonianInjectionForce, SampleBehavior, OnSetShearRate, PowerLawIndex, Offset, ClusterSize, LoadedVolume, InjectionTime, Notes) values (@seriesName, @needleLength, @needleInnnerDia, @pistonRadius, @injectionRate, @shearRate, @plateauVisc, @NNIF, @NIF, @SB, @OSSR, @PowerLawIndex, @Offset, @ClusterSize, @loadedVolume, @injectionTime, @notes)";
                // One prepared command, with one row per tuple in injectabilityResults.
                using (var sQLiteCommand = new SQLiteCommand(tableScript, sQLiteConnection))
                    using (var transaction = sQLiteConnection.BeginTransaction())
                    {
                        var paramSeriesName = sQLiteCommand.Parameters.Add("@seriesName", DbType.String);
                        var paramNeedleLength = sQLiteCommand.Parameters.Add("@needleLength", DbType.String);
                        var paramNeedleInnerDia = sQLiteCommand.Parameters.Add("@needleInnnerDia", DbType.String);
                        // This parameter fills the PistonRadius column, and the loop assigns it
                        // the settings' BarrelID value.
                        var paramBarrelID = sQLiteCommand.Parameters.Add("@pistonRadius", DbType.String);
                        var paramInjectionRate = sQLiteCommand.Parameters.Add("@injectionRate", DbType.String);
                        var paramPlateauVisc = sQLiteCommand.Parameters.Add("@plateauVisc", DbType.String);
                        var paramNNIF = sQLiteCommand.Parameters.Add("@NNIF", DbType.String);
                        var paramShearRate = sQLiteCommand.Parameters.Add("@shearRate", DbType.String);
                        var paramNIF = sQLiteCommand.Parameters.Add("@NIF", DbType.String);
                        var paramSB = sQLiteCommand.Parameters.Add("@SB", DbType.String);
                        var paramOSSR = sQLiteCommand.Parameters.Add("@OSSR", DbType.String);
                        var paramPowerLawIndex = sQLiteCommand.Parameters.Add("@PowerLawIndex", DbType.String);
                        var paramOffset = sQLiteCommand.Parameters.Add("@Offset", DbType.String);
                        var paramClusterSize = sQLiteCommand.Parameters.Add("@ClusterSize", DbType.String);
                        var paramLoadedVolume = sQLiteCommand.Parameters.Add("@loadedVolume", DbType.Double);
                        var paramInjectionTime = sQLiteCommand.Parameters.Add("@injectionTime", DbType.String);
                        var paramNotes = sQLiteCommand.Parameters.Add("@notes", DbType.String);

                        foreach (var injectabilityResult in injectabilityResults)
                        {
                            // Item1 is the series name, and Item2 is the InjectionSettings object
                            // that supplies every other column.
                            paramSeriesName.Value = injectabilityResult.Item1;
                            paramNeedleLength.Value = injectabilityResult.Item2.NeedleLength;
                            paramNeedleInnerDia.Value = injectabilityResult.Item2.NeedleID;
                            paramBarrelID.Value = injectabilityResult.Item2.BarrelID;
                            paramInjectionRate.Value = injectabilityResult.Item2.InjectionRate;
                            paramPlateauVisc.Value = injectabilityResult.Item2.PlateauViscosity;
                            paramNNIF.Value = injectabilityResult.Item2.NonNewtonianInjectionForce;
                            // The injection shear rate is rounded with Round(0) before it is bound
                            // to the ShearRate column.
                            paramShearRate.Value = injectabilityResult.Item2.InjectionShearRate.Round(0);
                            paramNIF.Value = injectabilityResult.Item2.NewtonianInjectionForce;
                            paramSB.Value = injectabilityResult.Item2.SampleBehavior;
                            paramOSSR.Value = injectabilityResult.Item2.OnSetShearRate;
                            paramPowerLawIndex.Value = injectabilityResult.Item2.PowerLawIndex;
                            paramOffset.Value = injectabilityResult.Item2.Offset;
                            paramClusterSize.Value = injectabilityResult.Item2.ClusterSize;
                            // Bound as a double to match the REAL column.
                            paramLoadedVolume.Value = injectabilityResult.Item2.LoadedVolume;
                            paramInjectionTime.Value = injectabilityResult.Item2.InjectionTime;
                            // A null Notes value is bound as DBNull.Value so that the column
                            // stores SQL NULL.
                            paramNotes.Value = injectabilityResult.Item2.Notes ?? (object)DBNull.Value;
                            sQLiteCommand.ExecuteNonQuery();
                        }
                        // Commits all injectability rows together.
                        transaction.Commit();
                    }

                // Model-fit rows are written on the same open connection after every table above
                // has been committed.
                WriteModelFitTable(sQLiteConnection, measurementSummaryGroupData);

                // Runs last, while the connection is still open inside the using block. reportType
                // and capturedCharts are read only by this call.
                WriteReportSchemaV2Tables(sQLiteConnection, reportType, capturedCharts);
            }
        }
    }
}
