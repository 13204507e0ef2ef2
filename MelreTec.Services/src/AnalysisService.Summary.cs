using System;
using System.Collections.Generic;
using System.Linq;

using MelreTec.Common;
using MelreTec.Model;

namespace MelreTec.Services
{
    public partial class AnalysisService
    {
        #region Summary

        /// <summary>
        /// Builds the summary rows from the checked segments. Not averaged (None): one row per
        /// segment. Averaged: the segments of each run are grouped (all together, or by
        /// temperature within tempMargin °C and/or shear rate within shearMargin %) and each
        /// group gives one row with Segment 0 and its spread.
        /// </summary>
        public void CreateSummaryData(
            AverageType averageType,
            bool isGroupByAll,
            bool isGroupByTemperature,
            bool isGroupByShearRate,
            double tempMargin,
            double shearMargin,
            List<MeasurementProcessedData> measurementProcessedData,
            out List<MeasurementSummaryData> measurementSummaryData)
        {
            measurementSummaryData = new List<MeasurementSummaryData>();
            if (measurementProcessedData == null)
            {
                return;
            }

            var checkedRows = measurementProcessedData.Where(r => r.IsSelected && !r.IsSkippedSegment).ToList();
            foreach (var run in checkedRows.GroupBy(r => (r.ID, r.RunID)))
            {
                var runRows = new List<MeasurementSummaryData>();
                var groups = averageType == AverageType.None
                    ? run.Select(r => new List<MeasurementProcessedData> { r }).ToList()
                    : GroupSegments(run.ToList(), isGroupByAll, isGroupByTemperature, isGroupByShearRate, tempMargin, shearMargin);
                foreach (var group in groups)
                {
                    runRows.Add(CreateSummaryRow(averageType, group, measurementSummaryData.Count + runRows.Count));
                }

                ApplyWrmCorrection(runRows);
                measurementSummaryData.AddRange(runRows);
            }
        }

        /// <summary>
        /// Groups the segments of one run. Grouping by all, or by no criterion, gives one group.
        /// Otherwise each segment joins the first group whose first segment lies within the
        /// temperature margin (°C) and the shear-rate margin (percent of that segment's shear
        /// rate) for the criteria switched on.
        /// </summary>
        internal static List<List<MeasurementProcessedData>> GroupSegments(
            List<MeasurementProcessedData> runRows,
            bool isGroupByAll,
            bool isGroupByTemperature,
            bool isGroupByShearRate,
            double tempMargin,
            double shearMargin)
        {
            if (isGroupByAll || (!isGroupByTemperature && !isGroupByShearRate))
            {
                return new List<List<MeasurementProcessedData>> { runRows };
            }

            var groups = new List<List<MeasurementProcessedData>>();
            foreach (var row in runRows.OrderBy(r => r.Segment))
            {
                var group = groups.FirstOrDefault(g =>
                    (!isGroupByTemperature || Math.Abs(row.SensorTemperature_C - g[0].SensorTemperature_C) <= tempMargin)
                    && (!isGroupByShearRate || Math.Abs(row.ShearRate_1_S - g[0].ShearRate_1_S) <= Math.Abs(g[0].ShearRate_1_S) * shearMargin / 100));
                if (group == null)
                {
                    groups.Add(new List<MeasurementProcessedData> { row });
                }
                else
                {
                    group.Add(row);
                }
            }
            return groups;
        }

        /// <summary>
        /// The viscosity a group of segments stands for. None, Segment and Mean: the plain mean.
        /// Significance: the inverse-variance weighted mean (weights 1/σ² from each segment's
        /// standard deviation; the plain mean when any σ is zero). TimeWindow: the mean of the
        /// segments' time-window averages (AvgViscosity_mPa_S, the viscosity where one is missing).
        /// </summary>
        internal static double AverageViscosity(AverageType averageType, IList<MeasurementProcessedData> rows)
        {
            switch (averageType)
            {
                case AverageType.Significance when rows.All(r => r.Std_Viscosity_mPa_S > 0):
                    double weights = rows.Sum(r => 1 / (r.Std_Viscosity_mPa_S * r.Std_Viscosity_mPa_S));
                    return rows.Sum(r => r.Viscosity_mPa_S / (r.Std_Viscosity_mPa_S * r.Std_Viscosity_mPa_S)) / weights;
                case AverageType.TimeWindow:
                    return rows.Average(r => r.AvgViscosity_mPa_S > 0 ? r.AvgViscosity_mPa_S : r.Viscosity_mPa_S);
                default:
                    return rows.Average(r => r.Viscosity_mPa_S);
            }
        }

        private MeasurementSummaryData CreateSummaryRow(AverageType averageType, List<MeasurementProcessedData> group, int index)
        {
            var first = group[0];
            bool isAverage = averageType != AverageType.None;
            var viscosities = group.Select(r => r.Viscosity_mPa_S).ToList();
            var processed = group.Select(r => r.ProcessedViscosity_mPa_S).ToList();
            var shearRates = group.Select(r => r.ShearRate_1_S).ToList();
            var temperatures = group.Select(r => r.SensorTemperature_C).ToList();
            var segments = group.Select(r => r.Segment).ToList();
            var fullScale = group.Where(r => r.PercentageFullScale.HasValue).Select(r => r.PercentageFullScale.Value).ToList();

            double viscosity = AverageViscosity(averageType, group);
            double shearRate = shearRates.Average();
            double processedViscosity = processed.Average();
            // A single segment keeps the spread of its own raw points.
            double sd = isAverage ? CalculateStandardDeviation(viscosities) : first.Std_Viscosity_mPa_S;
            double processedSd = isAverage ? CalculateStandardDeviation(processed) : first.Std_ProcessedViscosity_mPa_S;
            double range = viscosities.Max() - viscosities.Min();

            return new MeasurementSummaryData
            {
                ID = first.ID,
                RunID = first.RunID,
                RowId = isAverage
                    ? MeasurementSummaryData.BuildAveragedRowId(first.ID, first.RunID, segments)
                    : MeasurementSummaryData.BuildRowId(first.ID, first.RunID, first.Segment, index),
                Index = index,
                CustomName = first.CustomName,
                SampleName = first.SampleName,
                VialName = first.VialName,
                ChipID = first.ChipId,
                DateTime = first.DateTime,
                Description = first.Description,
                ShortDescription = first.ShortDescription,
                User = first.User,
                Segment = isAverage ? 0 : first.Segment,
                Segments = segments,
                NumSegments = group.Count,
                Concentration_mg_mL = first.Concentration_mg_mL,
                InverseConcentration_mL_mg = first.Concentration_mg_mL > 0 ? 1 / first.Concentration_mg_mL : 0,
                FlowRate_ul_min = group.Average(r => r.FlowRate_ul_min),
                SensorTemperature_C = temperatures.Average(),
                TargetSensorTemperature_C = first.TargetSensorTemperature_C,
                TargetShearRate_1_S = first.TargetShearRate_1_S,
                ShearRate_1_S = shearRate,
                TrueShearRate_1_S = shearRate,
                Viscosity_mPa_S = viscosity,
                True_Viscosity_mPa_S = viscosity,
                // mPa·s times 1/s over 1000 gives Pa.
                ShearStress_Pa = viscosity * shearRate / 1000.0,
                StandardDeviation = sd,
                RelativeStandardDeviation = viscosity != 0 ? sd / viscosity : 0,
                Range = range,
                PercentRelativeRange = viscosity != 0 ? range / viscosity * 100 : 0,
                ProcessedViscosity_mPa = processedViscosity,
                ProcessedStandardDeviation = processedSd,
                ProcessedRelativeStandardDeviation = processedViscosity != 0 ? processedSd / processedViscosity : 0,
                ProcessedRange = processed.Max() - processed.Min(),
                AvgApparentViscosity = group.Average(r => r.AvgViscosity_mPa_S),
                AvgProcessedViscosity = group.Average(r => r.AvgProcessedViscosity_mPa_S),
                ShearRateStandardDeviation = CalculateStandardDeviation(shearRates),
                ShearRateRange = shearRates.Max() - shearRates.Min(),
                TemperatureStandardDeviation = CalculateStandardDeviation(temperatures),
                TemperatureRange = temperatures.Max() - temperatures.Min(),
                RSquareSlopFit = group.Average(r => r.RSquareSlopFit),
                PercentageFullScale = fullScale.Count > 0 ? fullScale.Average() : (double?)null
            };
        }

        #endregion

        #region WRM

        /// <summary>
        /// Copies of the given summary rows with the Weissenberg–Rabinowitsch–Mooney true shear
        /// rate and viscosity worked out across all of them.
        /// </summary>
        public List<MeasurementSummaryData> CreateWRMSummaryDataFromSummaryRows(List<MeasurementSummaryData> summaryRows)
        {
            var rows = (summaryRows ?? new List<MeasurementSummaryData>()).Select(r => r.Clone()).ToList();
            ApplyWrmCorrection(rows);
            return rows;
        }

        /// <summary>
        /// Number of distinct positive shear rates.
        /// </summary>
        public static int CountDistinctShearRates(IEnumerable<double> shearRates)
        {
            return shearRates.Where(s => s > 0).Distinct().Count();
        }

        private static void ApplyWrmCorrection(List<MeasurementSummaryData> rows)
        {
            var valid = rows.Where(r => r.ShearRate_1_S > 0 && r.Viscosity_mPa_S > 0).OrderBy(r => r.ShearRate_1_S).ToList();
            var (trueShearRates, trueViscosities) = WrmCorrect(
                valid.Select(r => r.ShearRate_1_S).ToArray(),
                valid.Select(r => r.Viscosity_mPa_S).ToArray());
            for (int i = 0; i < valid.Count; i++)
            {
                valid[i].TrueShearRate_1_S = trueShearRates[i];
                valid[i].True_Viscosity_mPa_S = trueViscosities[i];
            }
        }

        /// <summary>
        /// Weissenberg–Rabinowitsch–Mooney correction for a slit channel:
        /// γ̇_true = γ̇_app·(2n + 1)/(3n), with n = d ln τ / d ln γ̇_app taken from a line through each
        /// point and its neighbours on the log-log flow curve; η_true = τ / γ̇_true. The points must
        /// be sorted by shear rate; a single point, or a local n that is not positive, is left as is.
        /// </summary>
        internal static (double[] TrueShearRates, double[] TrueViscosities) WrmCorrect(double[] shearRates, double[] viscosities)
        {
            int count = shearRates.Length;
            var trueShearRates = (double[])shearRates.Clone();
            var trueViscosities = (double[])viscosities.Clone();
            double[] logShear = shearRates.Select(s => Math.Log(s)).ToArray();
            double[] logStress = shearRates.Select((s, i) => Math.Log(s * viscosities[i] / 1000.0)).ToArray();
            for (int i = 0; i < count; i++)
            {
                int from = Math.Max(0, i - 1);
                int to = Math.Min(count - 1, i + 1);
                var x = logShear.Skip(from).Take(to - from + 1).ToList();
                var y = logStress.Skip(from).Take(to - from + 1).ToList();
                if (!TryLinearFit(x, y, out double n, out _, out _) || !(n > 0))
                {
                    continue;
                }
                trueShearRates[i] = shearRates[i] * (2 * n + 1) / (3 * n);
                trueViscosities[i] = viscosities[i] * shearRates[i] / trueShearRates[i];
            }
            return (trueShearRates, trueViscosities);
        }

        #endregion
    }
}
