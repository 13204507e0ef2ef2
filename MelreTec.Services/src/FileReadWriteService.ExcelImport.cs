/*
 * Imports an mVROC Excel workbook into a new SQLite database. The method first reads the Summary
 * sheet's labelled cells, segment table and measurement-protocol table into in-memory DataTables.
 * It then copies a template database to the destination and writes each table in its own
 * transaction. Raw rows are streamed straight from the per-segment sheets by InsertRawExcelRows,
 * and an index on the raw data is added last. Parsing fails before the template is copied, and any
 * later failure deletes the partly written destination file before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using MelreTec.Model;
using MelreTec.Common;
using System.Globalization;
using System.Data;
using OfficeOpenXml;
using System.Diagnostics;

namespace MelreTec.Services
{
    public partial class FileReadWriteService
    {
        /// <summary>
        /// Builds the destination database in one pass: validate, parse the Summary sheet, copy
        /// sampleDbPath to destinationDbPath, then insert. The timestamp string in time serves as
        /// the Job ID, the JobRun JobId and the ID of every measurement row, which ties the tables
        /// together. Cell text that fails to parse as a number becomes 0, and a missing label keeps
        /// the default set below.
        /// </summary>
        internal void ImportExcelWorkbook(FileInfo file, string sampleDbPath, string destinationDbPath)
        {
            // Set only after the copy succeeds, so the catch block deletes only a file this call
            // created and never one that already existed.
            var copiedDb = false;
            try
            {

                // Everything from parsing to the final index runs inside this using block, so the
                // package stays open while InsertRawExcelRows reads the segment sheets.
                using (var package = new ExcelPackage(file))
                {
                    var summarySheet = package.Workbook.Worksheets["Summary"];
                    // A workbook counts as mVROC only if it has a sheet named Summary and its A1
                    // cell is not blank.
                    if (summarySheet == null || summarySheet.Cells[1, 1].Text.Trim() == "")
                    {
                        throw new Exception("Not a valid mVROC file. Please choose another.");
                    }
                    // The sensor check runs only when A2 carries the "Sensor ID:" label, and a
                    // workbook without that label passes.
                    if(summarySheet.Cells[2, 1].Text.Trim().Equals("Sensor ID:"))
                    {
                        var id = summarySheet.Cells[2, 2].Text.Trim();
                        // Case-sensitive: the ID must contain at least one of the capital letters
                        // A, B, C or E. For example, "X1C" passes and "x1c" is rejected.
                        if(!id.Contains("A") && !id.Contains("B") && !id.Contains("C") && !id.Contains("E"))
                        {
                            throw new Exception("Not a valid mVROC file. Please choose another.");
                        }
                    }

                    // Staging tables whose column order matches the positional Rows.Add calls
                    // below. Reordering columns here without changing those calls would put values
                    // in the wrong columns.
                    var measurementProcessedData = new DataTable("MeasurementProcessedData");
                    measurementProcessedData.Columns.Add("ID", typeof(string));
                    measurementProcessedData.Columns.Add("RunID", typeof(int));
                    measurementProcessedData.Columns.Add("Segment", typeof(int));
                    measurementProcessedData.Columns.Add("SensorTemperature_C", typeof(double));
                    measurementProcessedData.Columns.Add("Viscosity_mPa_S", typeof(double));
                    measurementProcessedData.Columns.Add("ShearRate_1_S", typeof(double));
                    measurementProcessedData.Columns.Add("ShearStress_Pa", typeof(double));
                    measurementProcessedData.Columns.Add("FlowRate_ul_min", typeof(double));
                    measurementProcessedData.Columns.Add("PercentageFullScale", typeof(double));
                    measurementProcessedData.Columns.Add("RSquareSlopFit", typeof(double));

                    // One row per protocol step. The step ID and the step order both take the
                    // running step number.
                    var measurementStep = new DataTable("MeasurementStep");
                    measurementStep.Columns.Add("MeasurementStepId", typeof(int));
                    measurementStep.Columns.Add("MeasurementProtocolId", typeof(int));
                    measurementStep.Columns.Add("MeasurementStepOrder", typeof(int));
                    measurementStep.Columns.Add("Rate", typeof(double));
                    measurementStep.Columns.Add("WaitTime", typeof(double));
                    measurementStep.Columns.Add("MeasurementTime", typeof(double));
                    measurementStep.Columns.Add("Priming", typeof(int));
                    measurementStep.Columns.Add("Temperature", typeof(double));

                    // Pairs each "Segment N" sheet with the moment it was found.
                    // InsertRawExcelRows adds each raw row's seconds offset to that moment to form
                    // the row's timestamp.
                    var segments = new List<Tuple<ExcelWorksheet, DateTime>>();

                    // Gets a single row, keyed by the import timestamp.
                    var job = new DataTable("Job");
                    job.Columns.Add("ID", typeof(string));
                    job.Columns.Add("Name", typeof(string));
                    job.Columns.Add("Description", typeof(string));
                    job.Columns.Add("TempCtrlOn", typeof(int));

                    // Gets a single run row whose JobId is the same timestamp as the Job row.
                    var jobRun = new DataTable("JobRun");
                    jobRun.Columns.Add("RunID", typeof(int));
                    jobRun.Columns.Add("JobId", typeof(string));
                    jobRun.Columns.Add("VialName", typeof(string));
                    jobRun.Columns.Add("SampleName", typeof(string));
                    jobRun.Columns.Add("MeasurementProtocolId", typeof(int));
                    jobRun.Columns.Add("AverageViscosity", typeof(double));

                    // Gets a single row of chip and channel geometry for the job.
                    var jobRunInfo = new DataTable("JobRunInfo");
                    jobRunInfo.Columns.Add("JobId", typeof(string));
                    jobRunInfo.Columns.Add("ChipId", typeof(string));
                    jobRunInfo.Columns.Add("MaxPressure_Pa", typeof(double));
                    jobRunInfo.Columns.Add("ChannelWidth_mm", typeof(double));
                    jobRunInfo.Columns.Add("ChannelDepth_um", typeof(double));

                    // Gets a single protocol row, which the run and every step point to through
                    // jobRunProtocolId.
                    var measurementProtocol = new DataTable("MeasurementProtocol");
                    measurementProtocol.Columns.Add("MeasurementProtocolId", typeof(int));
                    measurementProtocol.Columns.Add("MeasurementProtocolName", typeof(string));
                    measurementProtocol.Columns.Add("MeasurementRateTypeId", typeof(int));

                    // Defaults used when a labelled cell is missing or unparsable. The chip
                    // geometry values start at 1, so the width derivation below does not divide by
                    // zero when depth is absent.
                    int measurementRateTypeId = 1;
                    int cellStart = 1;
                    string time = "";
                    int segmentCount = 0;
                    string syringeSize = "";
                    int jobRunId = 1;
                    string sampleName = "Sample Name";
                    int jobRunProtocolId = 1;
                    string vial = "01";
                    double totalViscosity = 0;
                    double fullScaleChannelPressure_Pa = 1;
                    double channelDepth_um = 1;
                    double channelWidth_mm = 1;
                    string chipId = "Chip ID";
                    string protocolName = "Protocol Name";
                    // Stays -1 when the protocol has no step rows. Otherwise it is set to 0 or 1
                    // by the step loop.
                    int jobRunTempCtrlOn = -1;

                    // This is the same Summary sheet that was validated above, fetched again by
                    // name.
                    var worksheet = package.Workbook.Worksheets["Summary"];
                    // A1 was already required to be non-blank, so this block runs for every
                    // workbook that passed validation.
                    if (worksheet.Cells[cellStart, 1].Text.Trim() != "")
                    {
                        // Each field is read only when its label sits in the expected cell of
                        // column A, and the value is taken from column B of the same row.
                        if (worksheet.Cells[cellStart, 1].Text.Trim().Equals("Sample ID:"))
                        {
                            sampleName = worksheet.Cells[cellStart, 2].Text.Trim();
                        }
                        // The timestamp becomes the shared ID, so its format must stay the same as
                        // the UTC ISO-style string written in both branches.
                        if (worksheet.Cells[3, 1].Text.Trim().Equals("Time Stamp:"))
                        {
                            var timeString = worksheet.Cells[3, 2].Text.Trim();
                            if (string.IsNullOrEmpty(timeString))
                            {
                                // Use current time. The time stamp is optional.
                                time =
                                    DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
                            }
                            else
                            {
                                // The sheet writes times with letters as separators. For example,
                                // "10h30m45s" becomes "10:30:45 " after these replacements, which
                                // the invariant-culture parser accepts.
                                timeString = timeString.Replace('_', '/');
                                timeString = timeString.Replace('h', ':');
                                timeString = timeString.Replace('m', ':');
                                timeString = timeString.Replace('s', ' ');
                                // A string that still fails to parse throws here, before the
                                // template is copied, so no destination file is left behind.
                                var timeDateTime = DateTime.Parse(timeString,
                                    CultureInfo.InvariantCulture);
                                // Only relabels the parsed value as UTC without shifting the clock
                                // time, so the stored ID shows the same wall-clock time as the
                                // sheet.
                                var utcTime = DateTime.SpecifyKind(timeDateTime, DateTimeKind.Utc);
                                time = utcTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
                            }
                        }
                        // The same cell that passed the letter check above becomes the stored
                        // ChipId.
                        if (worksheet.Cells[2, 1].Text.Trim().Equals("Sensor ID:"))
                        {
                            chipId = worksheet.Cells[2, 2].Text.Trim();
                        }
                        // If the text does not parse, the default of 1 Pa is kept.
                        if (worksheet.Cells[6, 1].Text.Trim().Equals("Full Scale Pressure, Pa:"))
                        {
                            var value = worksheet.Cells[6, 2].Text.Trim();
                            double temp;
                            if (double.TryParse(value, out temp))
                            {
                                fullScaleChannelPressure_Pa = temp;
                            }
                        }
                        // Depth is read before the width calculation below, which depends on it.
                        if (worksheet.Cells[5, 1].Text.Trim().Equals("Flow Channel Depth, um:"))
                        {
                            var depthValue = worksheet.Cells[5, 2].Text.Trim();
                            double tempDouble;
                            if (double.TryParse(depthValue, out tempDouble))
                            {
                                channelDepth_um = tempDouble;
                            }
                        }
                        // Channel width is derived only when the segment table starts at row 14
                        // and its first row is segment 1. It uses that row's flow rate in column 4
                        // and shear rate in column 7.
                        if (worksheet.Cells[14, 1].Text.Trim().Equals("Segment")
                            && worksheet.Cells[15, 1].Text.Trim().Equals("1"))
                        {
                            double segment1FlowRate;
                            double.TryParse(worksheet.Cells[15, 4].Text.Trim(), out segment1FlowRate);
                            double segment1ShearRate;
                            double.TryParse(worksheet.Cells[15, 7].Text.Trim(), out segment1ShearRate);
                            if (segment1ShearRate != 0 && channelDepth_um != 0)
                            {
                                // For example, a flow rate of 200 and 1000 1/s with a depth of 50 um give 200
                                // / 1000 * 100000 / 2500 = 8. When either divisor is 0, the
                                // default of 1 is kept.
                                channelWidth_mm = segment1FlowRate / segment1ShearRate * 100000 / (channelDepth_um * channelDepth_um);
                            }
                        }
                        // Kept as text because it only becomes part of the job name built after
                        // parsing.
                        if (worksheet.Cells[4, 1].Text.Trim().Equals("Syringe Size, ml:"))
                        {
                            syringeSize = worksheet.Cells[4, 2].Text.Trim();
                        }
                        // The segment header is looked for starting from row 14. The label is
                        // checked again on the returned row, so the loop below runs only when that
                        // row really reads "Segment".
                        cellStart = FindMarkerRow(worksheet, 14, "Segment");
                        if (worksheet.Cells[cellStart, 1].Text.Trim().Equals("Segment"))
                        {
                            cellStart++;
                            // Reads segment rows until the first blank cell in column A.
                            // segmentCount counts these rows and later decides how many "Segment
                            // N" sheets must exist.
                            for (; worksheet.Cells[cellStart, 1].Text.Trim() != ""; cellStart++)
                            {
                                segmentCount += 1;
                                int segment;
                                // Column layout of a segment row: 1 segment, 2 sensor temperature,
                                // 4 flow rate, 5 shear stress, 6 percent of full scale, 7 shear
                                // rate, 8 viscosity, 11 R-square. Columns 3, 9 and 10 are not
                                // read.
                                int.TryParse(worksheet.Cells[cellStart, 1].Text.Trim(),
                                    out segment);
                                double sensorTemperature_C;
                                double.TryParse(worksheet.Cells[cellStart, 2].Text.Trim(),
                                    out sensorTemperature_C);
                                double flowRate;
                                double.TryParse(worksheet.Cells[cellStart, 4].Text.Trim(),
                                    out flowRate);
                                double shearStress;
                                double.TryParse(worksheet.Cells[cellStart, 5].Text.Trim(),
                                    out shearStress);
                                double percentageFullScale;
                                double.TryParse(worksheet.Cells[cellStart, 6].Text.Trim(),
                                    out percentageFullScale);
                                double shearRate;
                                double.TryParse(worksheet.Cells[cellStart, 7].Text.Trim(),
                                    out shearRate);
                                double viscosity;
                                double.TryParse(worksheet.Cells[cellStart, 8].Text.Trim(),
                                    out viscosity);
                                double rSquare;
                                double.TryParse(worksheet.Cells[cellStart, 11].Text.Trim(),
                                    out rSquare);
                                // Values are passed in the DataTable's column order, which differs
                                // from the sheet's column order: viscosity comes before shear rate
                                // here.
                                measurementProcessedData.Rows.Add(time, jobRunId, segment, sensorTemperature_C,
                                    viscosity, shearRate, shearStress,
                                    flowRate, percentageFullScale, rSquare);
                                // Summed so that JobRun can store the mean. For example,
                                // viscosities 2.0, 3.0 and 4.0 over 3 segments give 3.0.
                                totalViscosity += viscosity;
                            }
                        }

                        // The protocol block is found the same way. If the label is absent,
                        // protocolName keeps its default.
                        cellStart = FindMarkerRow(worksheet, 14, "Measurement Protocol Name:");
                        if (worksheet.Cells[cellStart, 1].Text.Trim()
                            .Equals("Measurement Protocol Name:"))
                        {
                            protocolName = worksheet.Cells[cellStart, 2].Text.Trim();
                            // Replaces "N/A" with a fixed name so the stored protocol is never
                            // named "N/A".
                            if (protocolName == "N/A")
                            {
                                protocolName = "Protocol 1";
                            }
                        }
                        // The row after the protocol name states what the step rates mean: 1 for
                        // flow rate and 2 for shear rate. Any other text leaves the default of 1.
                        cellStart++;
                        if (worksheet.Cells[cellStart, 1].Text.Trim().Equals("Flow Rate, ul/min"))
                        {
                            measurementRateTypeId = 1;
                        }
                        else if (worksheet.Cells[cellStart, 1].Text.Trim()
                            .Equals("Shear Rate, 1/s"))
                        {
                            measurementRateTypeId = 2;
                        }
                        // Steps start on the row after the rate-type header and run until column A
                        // is blank.
                        cellStart++;
                        int stepNumber = 1;
                        // Column layout of a step row: 1 rate, 2 measurement time, 3 wait time, 4
                        // temperature.
                        for (; worksheet.Cells[cellStart, 1].Text.Trim() != ""; cellStart++)
                        {
                            double rate;
                            double.TryParse(worksheet.Cells[cellStart, 1].Text.Trim(), out rate);
                            double measurementTime;
                            double.TryParse(worksheet.Cells[cellStart, 2].Text.Trim(),
                                out measurementTime);
                            double waitTime;
                            double.TryParse(worksheet.Cells[cellStart, 3].Text.Trim(), out waitTime);
                            double temperature;
                            // A step without a numeric temperature gets 25.0 and marks temperature
                            // control off. Each step overwrites the flag, so the last step row
                            // decides the job's TempCtrlOn value.
                            if (!double.TryParse(worksheet.Cells[cellStart, 4].Text.Trim(),
                                out temperature))
                            {
                                temperature = 25.0;
                                jobRunTempCtrlOn = 0;
                            }
                            else
                            {
                                jobRunTempCtrlOn = 1;
                            }
                            // Priming is always stored as 0, and every step belongs to the single
                            // protocol.
                            measurementStep.Rows.Add(stepNumber, jobRunProtocolId, stepNumber, rate, waitTime, measurementTime, 0, temperature);
                            stepNumber += 1;
                        }

                        // Every segment counted in the Summary table must have a matching sheet
                        // named "Segment 1", "Segment 2" and so on. A missing sheet aborts the
                        // import before the database is copied.
                        for (int segCount = 0; segCount < segmentCount; segCount++)
                        {
                            var segNum = segCount + 1;
                            var sheet = package.Workbook.Worksheets[$"Segment {segNum}"];
                            if (sheet == null)
                            {
                                throw new Exception("Excel sheet " + $"Segment {segNum}" + "Not found. Cannot import this mVROC data.");
                            }
                            // The start moment is taken per sheet as the local time of this loop,
                            // not read from the workbook.
                            segments.Add(Tuple.Create(sheet, DateTime.Now));
                        }
                    }

                    // For example, "run.xlsx" with a syringe size of "5" gives
                    // "run_5mlSyringeSize". This value is used as both the job's name and its
                    // description.
                    var dbName = $"{Path.GetFileNameWithoutExtension(file.Name)}_{syringeSize}mlSyringeSize";

                    var jobId = time;
                    job.Rows.Add(jobId, dbName, dbName, jobRunTempCtrlOn);
                    // The average guards against zero segments, in which case 0 is stored instead
                    // of dividing by zero.
                    jobRun.Rows.Add(jobRunId, time, vial, sampleName, jobRunProtocolId, (segmentCount>0 ? totalViscosity/segmentCount : 0));
                    measurementProtocol.Rows.Add(jobRunProtocolId, protocolName, measurementRateTypeId);
                    jobRunInfo.Rows.Add(jobId, chipId, fullScaleChannelPressure_Pa, channelWidth_mm, channelDepth_um);

                    try
                    {
                        // Overwrite is disabled, so an existing destination file is never
                        // replaced.
                        File.Copy(sampleDbPath, destinationDbPath, false);
                        copiedDb = true;
                    }
                    catch (IOException ex) when (File.Exists(destinationDbPath))
                    {
                        // Only an IOException raised while the destination already exists is
                        // rewrapped with this message. Other copy failures propagate as they are.
                        throw new IOException("Filename \'" + destinationDbPath + "\' already exists at the destination.\nPlease rename the file and try again.", ex);
                    }
                    // Every insert below uses this one connection to the copied template, so the
                    // template must already contain all of the tables and columns named in the
                    // SQL.
                    using (var con = new SQLiteConnection("data source=" + destinationDbPath))
                    {
                        con.Open();

                        // Each table is written by one command inside its own transaction.
                        // Parameters are added once and only their values are rebound for each
                        // row.
                        using (var command = new SQLiteCommand(
                            "INSERT INTO MeasurementProtocol" +
                            " (MeasurementProtocolId, MeasurementProtocolName, MeasurementRateTypeId, MeasurementProtocolDescription, CreationUserId, CreationTime)" +
                            " values (@measurementProtocolId, @measurementProtocolName, @measurementRateTypeId, @measurementProtocolDescription, 1, '')", con))
                        {
                            using (var transaction = con.BeginTransaction())
                            {
                                var measurementProtocolId = command.Parameters.Add("@measurementProtocolId", DbType.Int32);
                                var measurementProtocolName = command.Parameters.Add("@measurementProtocolName", DbType.String);
                                var measurementRateTypeIdParam = command.Parameters.Add("@measurementRateTypeId", DbType.Int32);
                                // The description and the creation fields are the same for every
                                // protocol row, so they are bound once or written as literals in
                                // the SQL.
                                command.Parameters.Add("@measurementProtocolDescription", DbType.String).Value = "";
                                foreach (DataRow row in measurementProtocol.Rows)
                                {
                                    measurementProtocolId.Value = row["MeasurementProtocolId"];
                                    measurementProtocolName.Value = row["MeasurementProtocolName"];
                                    measurementRateTypeIdParam.Value = row["MeasurementRateTypeId"];
                                    command.ExecuteNonQuery();
                                }

                                transaction.Commit();
                            }
                        }

                        // Step rows are copied from the staging table in order, with each
                        // parameter rebound from the same-named column.
                        using (var command = new SQLiteCommand(
                            "INSERT INTO MeasurementStep" +
                            " (MeasurementStepId, MeasurementProtocolId, MeasurementStepOrder, Rate, WaitTime, MeasurementTime, Priming, Temperature)" +
                            " values (@measurementStepId, @measurementProtocolId, @measurementStepOrder, @rate, @waitTime, @measurementTime, @priming, @temperature)", con))
                        {
                            using (var transaction = con.BeginTransaction())
                            {
                                var measurementStepId = command.Parameters.Add("@measurementStepId", DbType.Int32);
                                var measurementProtocolIdParam = command.Parameters.Add("@measurementProtocolId", DbType.Int32);
                                var measurementStepOrderParam = command.Parameters.Add("@measurementStepOrder", DbType.Int32);
                                var rateParam = command.Parameters.Add("@rate", DbType.Double);
                                var waitTimeParam = command.Parameters.Add("@waitTime", DbType.Double);
                                var measurementTime = command.Parameters.Add("@measurementTime", DbType.Double);
                                var priming = command.Parameters.Add("@priming", DbType.Int32);
                                var temperature = command.Parameters.Add("@temperature", DbType.Double);

                                foreach (DataRow row in measurementStep.Rows)
                                {
                                    measurementStepId.Value = row["MeasurementStepId"];
                                    measurementProtocolIdParam.Value = row["MeasurementProtocolId"];
                                    measurementStepOrderParam.Value = row["MeasurementStepOrder"];
                                    rateParam.Value = row["Rate"];
                                    waitTimeParam.Value = row["WaitTime"];
                                    measurementTime.Value = row["MeasurementTime"];
                                    priming.Value = row["Priming"];
                                    temperature.Value = row["Temperature"];
                                    command.ExecuteNonQuery();
                                }

                                transaction.Commit();
                            }
                        }

                        // SeqNo, user, template and retired flags, tray and viscometer type are
                        // fixed literals. Only the ID, name, description, creation time and
                        // TempCtrlOn come from the workbook.
                        using (var command = new SQLiteCommand(
                            "INSERT INTO Job" +
                            " (ID, Name, Description, SeqNo, CreationUserId, IsTemplate, Retired, TrayId, CreationTime, TempCtrlOn, ViscometerType)" +
                            " values (@id, @name, @description, 1, 1, 0, 0, 1, @creationTime, @tempCtrlOn, 2)", con))
                        {
                            using (var transaction = con.BeginTransaction())
                            {
                                var idParam = command.Parameters.Add("@id", DbType.String);
                                var nameParam = command.Parameters.Add("@name", DbType.String);
                                var descriptionParam = command.Parameters.Add("@description", DbType.String);
                                var creationTimeParam = command.Parameters.Add("@creationTime", DbType.String);
                                var tempCtrlOnParam = command.Parameters.Add("@tempCtrlOn", DbType.Int32);

                                foreach (DataRow row in job.Rows)
                                {
                                    idParam.Value = row["ID"];
                                    nameParam.Value = row["Name"];
                                    descriptionParam.Value = row["Description"];
                                    // CreationTime is the current local time of day as a
                                    // culture-dependent long-time string, not the workbook
                                    // timestamp.
                                    creationTimeParam.Value = DateTime.Now.ToLongTimeString();
                                    tempCtrlOnParam.Value = row["TempCtrlOn"];
                                    command.ExecuteNonQuery();
                                }

                                transaction.Commit();
                            }
                        }

                        // The syringe type, run user and temperature limits are fixed literals for
                        // every import.
                        using (var command = new SQLiteCommand(
                            "INSERT INTO JobRunInfo" +
                            " (JobId, ChipId, MaxPressure_Pa, ChannelWidth_mm, ChannelDepth_um, SyringeTypeId, RunUserId, MinTemperature_C, MaxTemperature_C)" +
                            $" values (@jobId, @chipId, @maxPressure_Pa, @channelWidth_mm, @channelDepth_um, 1, 1, 4.0, 70.0)", con))
                        {
                            using (var transaction = con.BeginTransaction())
                            {
                                var jobIdParam = command.Parameters.Add("@jobId", DbType.String);
                                var chipIdParam = command.Parameters.Add("@chipId", DbType.String);
                                var maxPressureParam = command.Parameters.Add("@maxPressure_Pa", DbType.Double);
                                var channelWidthParam = command.Parameters.Add("@channelWidth_mm", DbType.Double);
                                var channelDepthParam = command.Parameters.Add("@channelDepth_um", DbType.Double);

                                foreach (DataRow row in jobRunInfo.Rows)
                                {
                                    jobIdParam.Value = row["JobId"];
                                    chipIdParam.Value = row["ChipId"];
                                    maxPressureParam.Value = row["MaxPressure_Pa"];
                                    channelWidthParam.Value = row["ChannelWidth_mm"];
                                    channelDepthParam.Value = row["ChannelDepth_um"];
                                    command.ExecuteNonQuery();
                                }
                                transaction.Commit();
                            }
                        }

                        // Writes the single run row that links the job ID to the protocol and
                        // holds the average viscosity.
                        using (var command = new SQLiteCommand(
                            "INSERT INTO JobRun" +
                            " (RunId, JobId, VialName, SampleName, MeasurementProtocolId, AverageViscosity)" +
                            " values (@runId, @jobId, @vialName, @sampleName, @measurementProtocolId, @averageViscosity)", con))
                        {
                            using (var transaction = con.BeginTransaction())
                            {
                                var runIdParam = command.Parameters.Add("@runId", DbType.Int32);
                                var jobIdParam = command.Parameters.Add("@jobId", DbType.String);
                                var vialNameParam = command.Parameters.Add("@vialName", DbType.String);
                                var sampleNameParam = command.Parameters.Add("@sampleName", DbType.String);
                                var measurementProtocolIdParam = command.Parameters.Add("@measurementProtocolId", DbType.Int32);
                                var averageViscosity = command.Parameters.Add("@averageViscosity", DbType.Double);

                                foreach (DataRow row in jobRun.Rows)
                                {
                                    runIdParam.Value = row["RunID"];
                                    jobIdParam.Value = row["JobId"];
                                    vialNameParam.Value = row["VialName"];
                                    sampleNameParam.Value = row["SampleName"];
                                    measurementProtocolIdParam.Value = row["MeasurementProtocolId"];
                                    averageViscosity.Value = row["AverageViscosity"];
                                    command.ExecuteNonQuery();
                                }
                                transaction.Commit();
                            }
                        }

                        // The order of the parameters added below must match the indexes that
                        // InsertRawExcelRows uses (0 to 13). Adding them in a different order
                        // would store values in the wrong columns.
                        var commandText = "INSERT INTO MeasurementRawData (ID, RunID, Segment, SensorTemperature_c, Viscosity_mPa_S, ShearRate_1_S, ShearStress_Pa, PressureS1_Pa, PressureS2_Pa, PressureS3_Pa, PressureS4_Pa, RSquareSlopeFit, MeasurementRawDataTypeId, DateTime) values (@iD, @runID, @segment, @sensorTemperature_c, @viscosity_mPa_S, @shearRate_1_S, @shearStress_Pa, @pressureS1_Pa, @pressureS2_Pa, @pressureS3_Pa, @pressureS4_Pa, @rSquareSlopeFit, @measurementRawDataTypeId, @dateTime)";
                        // Times only the raw-data insert, which reads every row of every segment
                        // sheet.
                        var stopwatch = new Stopwatch();
                        stopwatch.Start();
                        using (var command = new SQLiteCommand(commandText, con))
                        {
                            using (var transaction = con.BeginTransaction())
                            {
                                // The parameters are only declared here. Their values are set for
                                // each row inside InsertRawExcelRows.
                                command.Parameters.Add("@iD", DbType.String);
                                command.Parameters.Add("@runID", DbType.Int32);
                                command.Parameters.Add("@segment", DbType.Int32);
                                command.Parameters.Add("@sensorTemperature_c", DbType.Double);
                                command.Parameters.Add("@viscosity_mPa_S", DbType.Double);
                                command.Parameters.Add("@shearRate_1_S", DbType.Double);
                                command.Parameters.Add("@shearStress_Pa", DbType.Double);
                                command.Parameters.Add("@pressureS1_Pa", DbType.Double);
                                command.Parameters.Add("@pressureS2_Pa", DbType.Double);
                                command.Parameters.Add("@pressureS3_Pa", DbType.Double);
                                command.Parameters.Add("@pressureS4_Pa", DbType.Double);
                                command.Parameters.Add("@rSquareSlopeFit", DbType.Double);
                                command.Parameters.Add("@measurementRawDataTypeId", DbType.Int32);
                                command.Parameters.Add("@dateTime", DbType.String);

                                // The import timestamp is passed as the ID so raw rows join to the
                                // Job and processed rows on the same key.
                                InsertRawExcelRows(command, segments, time);

                                transaction.Commit();
                            }
                        }
                        // Reports the elapsed raw-insert time on the console. The text counts one
                        // transaction because all raw rows are committed together.
                        Console.WriteLine("{0} seconds with one transaction.", stopwatch.Elapsed.TotalSeconds);

                        // MeasuredVolume and the syringe and tray temperatures are fixed literals,
                        // and the remaining values come from the Summary segment table.
                        commandText = "INSERT INTO MeasurementProcessedData (ID, RunID, Segment, SensorTemperature_c, Viscosity_mPa_S, ShearRate_1_S, ShearStress_Pa, FlowRate_ul_min, PercentageFullScale, RSquareSlopFit, MeasuredVolume_ul, DateTime, SyringeTemperature_C, TrayTemperature_C) values (@iD, @runID, @segment, @sensorTemperature_c, @viscosity_mPa_S, @shearRate_1_S, @shearStress_Pa, @flowRate_ul_min, @percentageFullScale, @rSquareSlopeFit, 1.0, @dateTime, 25.0, 25.0)";
                        using (var command = new SQLiteCommand(commandText, con))
                        {
                            using (var transaction = con.BeginTransaction())
                            {
                                var iDParam = command.Parameters.Add("@iD", DbType.String);
                                var runIDParam = command.Parameters.Add("@runID", DbType.Int32);
                                var segmentParam = command.Parameters.Add("@segment", DbType.Int32);
                                var sensorTemperature_c = command.Parameters.Add("@sensorTemperature_c", DbType.Double);
                                var viscosity_mPa_S = command.Parameters.Add("@viscosity_mPa_S", DbType.Double);
                                var shearRate_1_S = command.Parameters.Add("@shearRate_1_S", DbType.Double);
                                var shearStress_Pa = command.Parameters.Add("@shearStress_Pa", DbType.Double);
                                var flowRate_ul_min = command.Parameters.Add("@flowRate_ul_min", DbType.Double);
                                var percentageFullScale = command.Parameters.Add("@percentageFullScale", DbType.Double);
                                var rSquareSlopeFit = command.Parameters.Add("@rSquareSlopeFit", DbType.Double);
                                var dateTime = command.Parameters.Add("@dateTime", DbType.String);

                                foreach (DataRow row in measurementProcessedData.Rows)
                                {
                                    iDParam.Value = row["ID"];
                                    runIDParam.Value = row["RunID"];
                                    segmentParam.Value = row["Segment"];
                                    sensorTemperature_c.Value = row["SensorTemperature_C"];
                                    viscosity_mPa_S.Value = row["Viscosity_mPa_S"];
                                    shearRate_1_S.Value = row["ShearRate_1_S"];
                                    shearStress_Pa.Value = row["ShearStress_Pa"];
                                    flowRate_ul_min.Value = row["FlowRate_ul_min"];
                                    percentageFullScale.Value = row["PercentageFullScale"];
                                    rSquareSlopeFit.Value = row["RSquareSlopFit"];
                                    // Each processed row gets the current local time of day, not a
                                    // time taken from the sheet.
                                    dateTime.Value = DateTime.Now.ToLongTimeString();
                                    command.ExecuteNonQuery();
                                }

                                transaction.Commit();
                            }
                        }
                        //Need to create an index after import to get query performance up enough for the 
                        //graphing
                        using (var command = new SQLiteCommand("CREATE INDEX IF NOT EXISTS IX_MeasurementRawData_ID_RunID_Segment ON MeasurementRawData (ID, RunID, Segment);", con))
                        {
                            command.ExecuteNonQuery();
                        }
                        // The connection is closed here, before the using block ends, and it is
                        // disposed anyway on any exception path.
                        con.Close();
                        
                    }
                }
            }
            catch
            {
                // Runs for any failure, including a parse error, a missing sheet or a failed
                // insert. Because the connection's using block has already ended, the copied file
                // can be deleted before the original exception is rethrown unchanged.
                if (copiedDb)
                {
                    File.Delete(destinationDbPath);
                }
                throw;
            }
        }

        /// <summary>
        /// Streams raw rows from each segment sheet into command, which must already hold the 14
        /// parameters in the order the caller adds them. Segment numbers come from the list
        /// position (index + 1), RunID is always 1, and the caller's transaction must be open for
        /// the inserts to be committed together.
        /// </summary>
        internal static void InsertRawExcelRows(SQLiteCommand command,
            IReadOnlyList<Tuple<ExcelWorksheet, DateTime>> segments, string id)
        {
            // Maps parameters 3 to 11 to sheet columns: temperature from column 2, viscosity from
            // 5, shear rate from 3, shear stress from 4, pressures S1 to S4 from 7 to 10, and
            // R-square from 6.
            var rawValueColumns = new[] { 2, 5, 3, 4, 7, 8, 9, 10, 6 };
            for (var segCount = 0; segCount < segments.Count; ++segCount)
            {
                var sheet = segments[segCount].Item1;
                var start = segments[segCount].Item2;
                // Raw data starts on row 3 of each segment sheet.
                var cellStart = 3;
                for (var rawDataTypeId = 0; rawDataTypeId < 2; rawDataTypeId++)
                {
                    // A sheet holds two blocks separated by one blank row. After the first block,
                    // cellStart sits on that blank row, so adding 1 moves to the first row of the
                    // second block, which is stored with type 1.
                    if (rawDataTypeId == 1)
                    {
                        cellStart = cellStart + 1;
                    }

                    // Each block ends at the first blank cell in column A. If the row after the
                    // separator is also blank, the second block inserts nothing.
                    while (sheet.Cells[cellStart, 1].Text.Trim() != "")
                    {
                        double time;
                        // Column 1 holds the row's offset in seconds from the segment start. Text
                        // that does not parse gives 0, so the row is stamped with the start time
                        // itself.
                        double.TryParse(sheet.Cells[cellStart, 1].Text.Trim(), out time);
                        // ID, RunID and segment are rebound on every row because the same command
                        // object is reused for every segment.
                        command.Parameters[0].Value = id;
                        command.Parameters[1].Value = 1;
                        command.Parameters[2].Value = (segCount + 1);
                        for (var i = 0; i < rawValueColumns.Length; i++)
                        {
                            double number;
                            double.TryParse(sheet.Cells[cellStart, rawValueColumns[i]].Text.Trim(), out number);
                            // Unparsable or blank cells in the mapped columns are stored as 0.
                            command.Parameters[i + 3].Value = number;
                        }
                        // 0 marks rows from the first block and 1 marks rows from the second.
                        command.Parameters[12].Value = rawDataTypeId;
                        // For example, a start of 10:00:00.000 with a time value of 1.5 gives
                        // "…10:00:01.500" after the two-digit month, day and year, formatted with
                        // the invariant culture.
                        command.Parameters[13].Value = start.AddSeconds(time).ToString("MM/dd/yy HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        command.ExecuteNonQuery();
                        // Advances to the next row. The row reached after the loop ends is the
                        // blank separator that the next pass steps over.
                        cellStart = cellStart + 1;
                    }
                }
            }
        }
    }
}
