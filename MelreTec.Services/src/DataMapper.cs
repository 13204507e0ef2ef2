using MelreTec.Model;
using System;
using System.Data;
using System.Globalization;

namespace MelreTec.Services
{
    /// <summary>
    /// The data mapper
    /// </summary>
    public class DataMapper : IDataMapper
    {
        /// <summary>
        /// Safely reads a numeric value from a database row column.
        /// The database intentionally stores decimal numbers with a period separator across
        /// all supported Windows locales, so any unreadable value is reported as absent instead
        /// of crashing the import, analysis, or user-setting workflow.
        /// </summary>
        private static bool TryReadDouble(DataRow dataRow, string columnName, out double value)
        {
            // A stored value is formatted invariantly and then reparsed invariantly, so a period
            // is always the decimal separator. DBNull becomes an empty string and fails the parse.
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, but no thousands
            // separators, so "1,5" fails.
            return double.TryParse(
                Convert.ToString(dataRow[columnName], CultureInfo.InvariantCulture),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// The try read decimal.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <param name="columnName">
        /// The column name.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// A <see cref="bool"/>
        /// </returns>
        private static bool TryReadDecimal(DataRow dataRow, string columnName, out decimal value)
        {
            // Parsing to decimal lets the sensor temperature be rounded exactly before it is
            // turned into a double.
            return decimal.TryParse(
                Convert.ToString(dataRow[columnName], CultureInfo.InvariantCulture),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// The try read int.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <param name="columnName">
        /// The column name.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// A <see cref="bool"/>
        /// </returns>
        private static bool TryReadInt(DataRow dataRow, string columnName, out int value)
        {
            // NumberStyles.Integer rejects a decimal point, so "3.0" fails.
            return int.TryParse(
                Convert.ToString(dataRow[columnName], CultureInfo.InvariantCulture),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// The parse double.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <param name="columnName">
        /// The column name.
        /// </param>
        /// <returns>
        /// A <see cref="double"/>
        /// </returns>
        private static double ParseDouble(DataRow dataRow, string columnName)
            => TryReadDouble(dataRow, columnName, out var value) ? value : double.NaN;

        /// <summary>
        /// The parse int.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <param name="columnName">
        /// The column name.
        /// </param>
        /// <returns>
        /// A <see cref="int"/>
        /// </returns>
        private static int ParseInt(DataRow dataRow, string columnName)
            => TryReadInt(dataRow, columnName, out var value) ? value : -1;

        /// <summary>
        /// The map measurement processed data.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <returns>
        /// A <see cref="MeasurementProcessedData"/>
        /// </returns>
        public MeasurementProcessedData? MapMeasurementProcessedData(DataRow dataRow)
        {
            // Every one of these columns must parse, or the whole row is dropped as null. A column
            // missing from the table throws from the DataRow indexer instead of returning false.
            if (!TryReadInt(dataRow, "RunID", out int runId)
                || !TryReadInt(dataRow, "Segment", out int segment)
                || !TryReadDecimal(dataRow, "SensorTemperature_C", out decimal sensorTemperature_c)
                || !TryReadDouble(dataRow, "Viscosity_mPa_S", out double viscosity_mPa_S)
                || !TryReadDouble(dataRow, "ShearRate_1_S", out double shearRate_1_S)
                || !TryReadDouble(dataRow, "ShearStress_Pa", out double shearStress_Pa)
                || !TryReadDouble(dataRow, "FlowRate_ul_min", out double flowRate_ul_min)
                || !TryReadDouble(dataRow, "PercentageFullScale", out double percentageFullScale)
                || !TryReadDouble(dataRow, "MeasuredVolume_ul", out double measuredVolume_ul)
                || !TryReadDouble(dataRow, "RSquareSlopFit", out double rSquareSlopFit)
                || !TryReadDouble(dataRow, "Rate", out double rate)
                || !TryReadInt(dataRow, "Priming", out int priming))
            {
                return null;
            }

            string? id = dataRow["ID"].ToString();
            // Math.Round on a decimal rounds midpoints to even, so 25.125 becomes 25.12 and 25.135
            // becomes 25.14.
            double sensorTemperature = (double)Math.Round(sensorTemperature_c, 2);
            string? dateTime = dataRow["DateTime"].ToString();
            string? sampleName = dataRow["SampleName"].ToString();
            // VialName is optional. A missing column gives an empty name.
            string vialName = dataRow.Table.Columns.Contains("VialName") ? dataRow["VialName"]?.ToString() ?? string.Empty : string.Empty;
            string? customName = dataRow["Name"].ToString();

            // The optional values use different fallbacks: target temperature 0, loaded volume -1,
            // and NaN for syringe and tray temperatures.
            double targetTemperature = TryReadDouble(dataRow, "Temperature", out var targetTemperatureValue) ? targetTemperatureValue : 0;

            double loadedVolumeUl = TryReadDouble(dataRow, "LoadedVolume_ul", out var loadedVolumeUlValue) ? loadedVolumeUlValue : -1;

            double syringeTemperatureC = TryReadDouble(dataRow, "SyringeTemperature_C", out var syringeTemperatureCValue) ? syringeTemperatureCValue : double.NaN;
            double trayTemperatureC = TryReadDouble(dataRow, "TrayTemperature_C", out var trayTemperatureCValue) ? trayTemperatureCValue : double.NaN;

            // && binds tighter than ?:, so a missing column and an unparsable value both give 0.
            int segmentHasSampleRetrieval = dataRow.Table.Columns.Contains("SegmentHasSampleRetrieval") && TryReadInt(dataRow, "SegmentHasSampleRetrieval", out var hasSampleRetrievalValue) ? hasSampleRetrievalValue : 0;

            // A trimmed VialName of "0" is stored as an empty name.
            return new MeasurementProcessedData
            {
                ID = id,
                RunID = runId,
                Segment = segment,
                SensorTemperature_C = sensorTemperature,
                Viscosity_mPa_S = viscosity_mPa_S,
                ShearRate_1_S = shearRate_1_S,
                ShearStress_Pa = shearStress_Pa,
                FlowRate_ul_min = flowRate_ul_min,
                PercentageFullScale = percentageFullScale,
                MeasuredVolume_ul = measuredVolume_ul,
                RSquareSlopFit = rSquareSlopFit,
                SyringeTemperature_C = syringeTemperatureC,
                TrayTemperature_C = trayTemperatureC,
                DateTime = dateTime,
                SampleName = sampleName,
                VialName = string.Equals((vialName ?? string.Empty).Trim(), "0", StringComparison.OrdinalIgnoreCase) ? string.Empty : (vialName ?? string.Empty).Trim(),
                CustomName = customName,
                Rate = rate,
                TargetSensorTemperature_C = targetTemperature,
                Priming = priming,
                LoadedVolume_ul = loadedVolumeUl,
                SegmentHasSampleRetrieval = segmentHasSampleRetrieval
            };
        }

        /// <summary>
        /// The map job run data import from m v r o c data.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <returns>
        /// A <see cref="JobRunData"/>
        /// </returns>
        public JobRunData? MapJobRunDataImportFrommVROCData(DataRow dataRow)
        {
            // This mapping never reads the sampler, cleaning or recipe columns and sets them to
            // empty strings. Unreadable numeric ids become -1.
            return new JobRunData
            {
                RunID = ParseInt(dataRow, "RunId"),
                JobId = dataRow["JobId"].ToString(),
                SampleName = dataRow["SampleName"].ToString(),
                MeasurementProtocolId = ParseInt(dataRow, "MeasurementProtocolId"),
                MeasurementProtocolName = dataRow["MeasurementProtocolName"].ToString(),
                AutoSamplerProtocolName = "",
                CleaningProtocolName = "",
                RecipeName = "",
                ManualSamplerProtocolName = "",
                SegmentData = []
            };
        }

        /// <summary>
        /// The map job run data.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <returns>
        /// A <see cref="JobRunData"/>
        /// </returns>
        public JobRunData? MapJobRunData(DataRow dataRow)
        {
            return new JobRunData
            {
                RunID = ParseInt(dataRow, "RunId"),
                JobId = dataRow["JobId"].ToString(),
                SampleName = dataRow["SampleName"].ToString(),
                MeasurementProtocolId = ParseInt(dataRow, "MeasurementProtocolId"),
                MeasurementProtocolName = dataRow["MeasurementProtocolName"].ToString(),
                AutoSamplerProtocolName = dataRow["AutoSamplerProtocolName"].ToString(),
                CleaningProtocolName = dataRow["CleaningProtocolName"].ToString(),
                RecipeName = dataRow["RecipeName"].ToString(),
                ManualSamplerProtocolName = dataRow["ManualSamplerProtocolName"].ToString(),
                SegmentData = []
            };
        }

        /// <summary>
        /// The map job data.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <returns>
        /// A <see cref="JobData"/>
        /// </returns>
        public JobData? MapJobData(DataRow dataRow)
        {
            // Only CreationUserId 1 maps to "Admin". Any other value, including -1 for an
            // unreadable one, maps to "Other".
            int creationUserId = ParseInt(dataRow, "CreationUserId");
            // The date comes from the ID column and is parsed and formatted with the current
            // culture. If it is not a date, the raw ID text is kept.
            string? date = dataRow["ID"].ToString();
            try
            {
                var parsedDate = DateTime.Parse(date);
                date = parsedDate.ToShortDateString();
            }
            catch (FormatException) { }

            // A missing TempCtrlOn column gives -1 and a missing ViscometerType column gives 1. A
            // present but unparsable value gives -1 for both.
            return new JobData
            {
                JobId = dataRow["ID"].ToString(),
                Name = dataRow["Name"].ToString(),
                Description = dataRow["Description"].ToString(),
                Date = date,
                User = (creationUserId == 1) ? "Admin" : "Other",
                TempCtrlOn = dataRow.Table.Columns.Contains("TempCtrlOn") ? ParseInt(dataRow, "TempCtrlOn") : -1,
                ViscometerType = dataRow.Table.Columns.Contains("ViscometerType") ? ParseInt(dataRow, "ViscometerType") : 1,
                JobRunData = []
            };
        }

        /// <summary>
        /// The map job run info data.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <returns>
        /// A <see cref="JobRunInfoData"/>
        /// </returns>
        public JobRunInfoData? MapJobRunInfoData(DataRow dataRow)
        {
            // Columns are read by position: 0 JobId, 1 user, 2 ChipId, 4 to 6 pressure and channel
            // size, and column 3 is never read. The user id parse uses the current culture, the
            // pressure and size parses use the invariant culture, and failures give -1.
            int runUserId = int.TryParse(dataRow[1].ToString(), out var runUserIdValue) ? runUserIdValue : -1;
            double maxPressure = double.TryParse(Convert.ToString(dataRow[4], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var maxPressureValue) ? maxPressureValue : -1;
            double channelWidth = double.TryParse(Convert.ToString(dataRow[5], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var channelWidthValue) ? channelWidthValue : -1;
            double channelDepth = double.TryParse(Convert.ToString(dataRow[6], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var channelDepthValue) ? channelDepthValue : -1;

            return new JobRunInfoData
            {
                JobId = dataRow[0].ToString(),
                RunUserId = runUserId,
                MaxPressure_Pa = maxPressure,
                ChannelWidth_mm = channelWidth,
                ChannelDepth_um = channelDepth,
                ChipId = dataRow[2].ToString()
            };
        }

        /// <summary>
        /// The map measurement protocol data.
        /// </summary>
        /// <param name="dataRow">
        /// The data row.
        /// </param>
        /// <returns>
        /// A <see cref="MeasurementProtocolData"/>
        /// </returns>
        public MeasurementProtocolData MapMeasurementProtocolData(DataRow dataRow)
        {
            // Unreadable ids come back as -1 and an unreadable margin as NaN, so callers must
            // check for them.
            return new MeasurementProtocolData
            {
                MeasurementProtocolId = ParseInt(dataRow, "MeasurementProtocolId"),
                MeasurementRateTypeId = ParseInt(dataRow, "MeasurementRateTypeId"),
                TempMargin = ParseDouble(dataRow, "TempMargin")
            };
        }

    }
}
