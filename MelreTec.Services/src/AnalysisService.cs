using System;
using System.Collections.Generic;
using System.Linq;

using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;
using RSMath.ModelFit;

namespace MelreTec.Services
{
    /// <summary>
    /// The analysis behind the processing and analysis screens: segment filters and reprocessing,
    /// averages and summaries, intrinsic viscosity, injectability and model fitting. The class
    /// keeps no state, so one instance serves every caller.
    /// </summary>
    public partial class AnalysisService : IAnalysisService
    {
        /// <summary>
        /// Raw samples are 0.2 s apart; the data grid turns OnSetTime back into an index with the
        /// same step.
        /// </summary>
        public const double SAMPLE_INTERVAL_S = 0.2;

        /// <summary>
        /// Factory minimum R² of a reprocessed point when no override is given: the strict filter's
        /// minimum (the lenient preset's override, 0.995, is the default filter's).
        /// </summary>
        private const double FACTORY_MIN_REPROCESS_RSQUARED = 0.998;

        private const string FAILED_RSQUARED = "Failed R-squared threshold";
        private const string FAILED_DEVIATION = "Failed ΔVisc/Visc threshold";
        private const string FAILED_VOLUME = "Failed volume threshold";

        #region Filters

        /// <summary>
        /// A segment passes when its R² slope fit reaches the threshold; its after-steady-state
        /// raw points are split into passed and failed by their own R². A threshold of zero or
        /// less passes everything.
        /// </summary>
        public void FilterRSquared(
            double rSquared,
            ref List<MeasurementRawData> measurementRawData,
            ref List<MeasurementProcessedData> measurementProcessedData)
        {
            if (measurementProcessedData == null)
            {
                return;
            }

            var rawBySegment = LookupRawBySegment(measurementRawData);
            foreach (var row in measurementProcessedData)
            {
                var steadyRows = rawBySegment[(row.ID, row.RunID, row.Segment)]
                    .Where(r => r.MeasurementRawDataTypeId == MeasurementRawDataTypeEnum.after_steady_state)
                    .ToList();
                var passFail = new PassFailData();
                foreach (var raw in steadyRows)
                {
                    if (rSquared > 0 && raw.RSquareSlopeFit < rSquared)
                    {
                        raw.FailReason.Add(FAILED_RSQUARED);
                        passFail.FailedSegments.Add(raw);
                    }
                    else
                    {
                        passFail.PassedSegments.Add(raw);
                    }
                }

                if (row.PassFailDataCollection == null)
                {
                    row.PassFailDataCollection = new List<PassFailData>();
                }
                row.PassFailDataCollection.Add(passFail);
                row.IsFiltered = true;

                bool passed = rSquared <= 0 || row.RSquareSlopFit >= rSquared;
                row.IsValid = passed;
                row.State = passed ? DataState.Default : DataState.FAIL;
                row.IsSelected = passed;
                row.FailedReason = passed ? "" : $"R² {row.RSquareSlopFit} is below {rSquared}";
            }
        }

        /// <summary>
        /// Priming segments (Priming 1 or more) are taken out of the selection whatever the other
        /// filters decided.
        /// </summary>
        public void FilterPriming(
            ref List<MeasurementRawData> measurementRawData,
            ref List<MeasurementProcessedData> measurementProcessedData)
        {
            if (measurementProcessedData == null)
            {
                return;
            }

            foreach (var row in measurementProcessedData.Where(r => r.Priming >= 1))
            {
                row.State = DataState.PRIME_SET;
                row.IsSelected = false;
                row.IsValid = false;
                row.FailedReason = "Priming segment";
            }
        }

        #endregion

        #region Reprocessing

        /// <summary>
        /// Finds the onset of steady state in each non-priming segment's raw data, then judges the
        /// points after it: each must stay within the ΔVisc/Visc limit, above the R² override and
        /// within the loaded volume. The segment passes when few enough points fail
        /// (MaxFailPct), the drift of a quadratic fit of viscosity over time stays within MaxA and
        /// MaxB, and the cumulative ΔVisc/Visc range stays within MaxCumMinCumDiffOverride.
        /// </summary>
        public void ReprocessData(
            ReprocessEvent message,
            List<JobRunInfoData> jobRunInfoData,
            ref List<MeasurementRawData> measurementRawData,
            ref List<MeasurementProcessedData> measurementProcessedData)
        {
            if (message == null || !message.IsReprocess || measurementProcessedData == null)
            {
                return;
            }

            var rawBySegment = LookupRawBySegment(measurementRawData);
            foreach (var row in measurementProcessedData.Where(r => r.Priming == 0))
            {
                var segmentRows = rawBySegment[(row.ID, row.RunID, row.Segment)].ToList();
                if (segmentRows.Count == 0)
                {
                    continue;
                }

                double factor = jobRunInfoData?.Where(j => j.JobId == row.ID)
                    .Select(j => j.ShearRateToFlowRateFactor).FirstOrDefault() ?? 0;
                ReprocessSegment(message, row, segmentRows, factor);
            }
        }

        private void ReprocessSegment(ReprocessEvent message, MeasurementProcessedData row, List<MeasurementRawData> rows, double shearRateToFlowRateFactor)
        {
            // Percent settings: the onset is found with DeltaViscOverViscMaxOnSet; the points after
            // it are judged by DeltaViscOverViscPctOverride when given, else by the onset limit.
            double onsetLimit = (message.DeltaViscOverViscMaxOnSet ?? 0.3) / 100.0;
            double deviationLimit = (message.DeltaViscOverViscPctOverride ?? message.DeltaViscOverViscMaxOnSet ?? 0.3) / 100.0;
            double[] viscosity = rows.Select(r => r.Viscosity_mPa_S).ToArray();
            int count = viscosity.Length;
            int window = WindowSize(count, message.WindowFactor);
            double finalViscosity = viscosity.Skip(count - window).Average();

            // ΔVisc/Visc of every point against the final (steady) viscosity, and its running sum
            // of point-to-point changes.
            double cumulative = 0;
            for (int i = 0; i < count; i++)
            {
                rows[i].DeltaViscosityToViscosity = finalViscosity != 0 ? (viscosity[i] - finalViscosity) / finalViscosity : 0;
                if (i > 0 && viscosity[i] != 0)
                {
                    cumulative += (viscosity[i] - viscosity[i - 1]) / viscosity[i];
                }
                rows[i].CumulativeDeltaViscosityToViscosity = cumulative;
                rows[i].FailReason = new List<string>();
            }

            int onset = message.IsSmart
                ? FindOnsetByMovingRegression(viscosity, window, message.Slope, message.MSE)
                : FindOnsetByDeviation(rows, onsetLimit);
            row.OnSetMethod = message.IsSmart ? 3 : 1;
            row.OnSetTime = onset * SAMPLE_INTERVAL_S;
            double meanShearRate = rows.Skip(1).Select(r => r.ShearRate_1_S).DefaultIfEmpty(0).Average();
            // µL/min times seconds over 60 gives µL, the same volume the data grid draws.
            double flowRate_ul_min = shearRateToFlowRateFactor * meanShearRate;
            row.DispensedVolumeAtOnSetTime = flowRate_ul_min * row.OnSetTime / 60;

            var afterOnset = rows.Skip(onset).ToList();
            double onsetViscosity = afterOnset.Average(r => r.Viscosity_mPa_S);
            double rSquaredLimit = message.MinReprocessRSquaredOverride ?? FACTORY_MIN_REPROCESS_RSQUARED;
            var passFail = new PassFailData();
            for (int i = 0; i < afterOnset.Count; i++)
            {
                var raw = afterOnset[i];
                raw.DeltaViscosityAfterOnSet = onsetViscosity != 0 ? (raw.Viscosity_mPa_S - onsetViscosity) / onsetViscosity : 0;
                double volume = flowRate_ul_min * (onset + i) * SAMPLE_INTERVAL_S / 60;
                if (Math.Abs(raw.DeltaViscosityAfterOnSet) > deviationLimit)
                {
                    raw.FailReason.Add(FAILED_DEVIATION);
                }
                if (rSquaredLimit > 0 && raw.RSquareSlopeFit < rSquaredLimit)
                {
                    raw.FailReason.Add(FAILED_RSQUARED);
                }
                if (row.MeasuredVolume_ul > 0 && volume > row.MeasuredVolume_ul)
                {
                    raw.FailReason.Add(FAILED_VOLUME);
                }

                if (raw.FailReason.Count == 0)
                {
                    passFail.PassedReprocessedSegments.Add(raw);
                }
                else
                {
                    passFail.FailedReprocessedSegments.Add(raw);
                }
            }
            passFail.PassedSegments.AddRange(rows.Where(r => r.MeasurementRawDataTypeId == MeasurementRawDataTypeEnum.after_steady_state));

            var maxDelta = afterOnset.OrderByDescending(r => r.DeltaViscosityAfterOnSet).First();
            var minDelta = afterOnset.OrderBy(r => r.DeltaViscosityAfterOnSet).First();
            var maxCum = afterOnset.OrderByDescending(r => r.CumulativeDeltaViscosityToViscosity).First();
            var minCum = afterOnset.OrderBy(r => r.CumulativeDeltaViscosityToViscosity).First();
            row.MaxDeltaViscosityAfterOnSet = maxDelta.DeltaViscosityAfterOnSet;
            row.MaxDeltaViscosityAfterOnSetTime = maxDelta.DateTime;
            row.MinDeltaViscosityAfterOnSet = minDelta.DeltaViscosityAfterOnSet;
            row.MinDeltaViscosityAfterOnSetTime = minDelta.DateTime;
            row.InitialCumDeltaViscOverVisc = afterOnset[0].CumulativeDeltaViscosityToViscosity;
            row.MaxCumDeltaViscOverVisc = maxCum.CumulativeDeltaViscosityToViscosity;
            row.MaxCumDeltaViscOverViscTime = maxCum.DateTime;
            row.MinCumDeltaViscOverVisc = minCum.CumulativeDeltaViscosityToViscosity;
            row.MinCumDeltaViscOverViscTime = minCum.DateTime;

            var reasons = new List<string>();
            double failPct = 100.0 * passFail.FailedReprocessedSegments.Count / afterOnset.Count;
            if (failPct > message.MaxFailPct)
            {
                reasons.Add($"{failPct:F1}% of the points failed (limit {message.MaxFailPct}%)");
            }
            if (message.MaxCumMinCumDiffOverride.HasValue
                && row.MaxCumDeltaViscOverVisc - row.MinCumDeltaViscOverVisc > message.MaxCumMinCumDiffOverride.Value)
            {
                reasons.Add("Cumulative ΔVisc/Visc range is above " + message.MaxCumMinCumDiffOverride.Value);
            }
            // Drift: viscosity = a·t² + b·t + c after the onset, with a and b relative to c.
            if (afterOnset.Count >= 3 && onsetViscosity != 0)
            {
                double[] time = Enumerable.Range(0, afterOnset.Count).Select(i => i * SAMPLE_INTERVAL_S).ToArray();
                double[] coefficients = MathNet.Numerics.Fit.Polynomial(time, afterOnset.Select(r => r.Viscosity_mPa_S).ToArray(), 2);
                if (Math.Abs(coefficients[2] / coefficients[0]) > message.MaxA || Math.Abs(coefficients[1] / coefficients[0]) > message.MaxB)
                {
                    reasons.Add("Viscosity drifts after the onset");
                }
            }

            var passed = passFail.PassedReprocessedSegments;
            bool isValid = reasons.Count == 0 && passed.Count > 0;
            row.PassFailDataCollection = new List<PassFailData> { passFail };
            row.ProcessedViscosity_mPa_S = passed.Count > 0 ? passed.Average(r => r.Viscosity_mPa_S) : 0;
            row.AvgProcessedViscosity_mPa_S = row.ProcessedViscosity_mPa_S;
            row.Std_ProcessedViscosity_mPa_S = CalculateStandardDeviation(passed.Select(r => r.Viscosity_mPa_S));
            if (passed.Count > 0)
            {
                row.RSquareSlopFit = passed.Average(r => r.RSquareSlopeFit);
            }
            row.QualityType = isValid ? 0 : 1;
            row.IsValid = isValid;
            row.IsReprocessed = true;
            row.IsReprocessOptionSelected = true;
            row.State = isValid ? DataState.Default : DataState.FAIL;
            row.IsSelected = isValid;
            row.FailedReason = string.Join("; ", reasons);
            row.ReprocessComments = $"Onset at {row.OnSetTime:0.0} s; {passFail.FailedReprocessedSegments.Count} of {afterOnset.Count} points failed";
        }

        /// <summary>
        /// The moving window is Count / windowFactor samples, never fewer than 3 nor more than
        /// Count, the same window the data grid draws.
        /// </summary>
        private static int WindowSize(int count, double windowFactor)
        {
            int window = windowFactor > 0 && count / windowFactor >= 3 ? (int)(count / windowFactor) : 3;
            return Math.Max(1, Math.Min(window, count));
        }

        /// <summary>
        /// The onset is the first point from which every later point stays within the ΔVisc/Visc
        /// limit of the final viscosity.
        /// </summary>
        private static int FindOnsetByDeviation(List<MeasurementRawData> rows, double limit)
        {
            int onset = rows.Count - 1;
            while (onset > 0 && Math.Abs(rows[onset - 1].DeltaViscosityToViscosity) <= limit)
            {
                onset--;
            }
            return onset;
        }

        /// <summary>
        /// Moving linear regression: the onset is the start of the first window whose slope (in
        /// percent of its mean per second) and mean squared error (in percent of its mean) are both
        /// within the limits. Without such a window the last window is taken.
        /// </summary>
        private static int FindOnsetByMovingRegression(double[] viscosity, int window, double slopeLimit, double mseLimit)
        {
            double[] time = Enumerable.Range(0, window).Select(i => i * SAMPLE_INTERVAL_S).ToArray();
            for (int start = 0; start + window <= viscosity.Length; start++)
            {
                double[] part = viscosity.Skip(start).Take(window).ToArray();
                double mean = part.Average();
                if (window < 2 || mean == 0)
                {
                    return start;
                }
                var (intercept, slope) = MathNet.Numerics.Fit.Line(time, part);
                double mse = time.Select((t, i) => Math.Pow(part[i] - (intercept + slope * t), 2)).Average();
                if (Math.Abs(slope / mean) * 100 <= slopeLimit && mse / (mean * mean) * 100 <= mseLimit)
                {
                    return start;
                }
            }
            return viscosity.Length - window;
        }

        #endregion

        #region Averages and standard deviations

        /// <summary>
        /// Sample standard deviation (n - 1); fewer than two values give 0.
        /// </summary>
        public double CalculateStandardDeviation(IEnumerable<double> values)
        {
            var list = values?.ToList() ?? new List<double>();
            if (list.Count < 2)
            {
                return 0;
            }
            double mean = list.Average();
            return Math.Sqrt(list.Sum(v => (v - mean) * (v - mean)) / (list.Count - 1));
        }

        /// <summary>
        /// From the pass/fail points hanging off each row: the passed original points give
        /// Std_Viscosity_mPa_S and the passed reprocessed points Std_ProcessedViscosity_mPa_S.
        /// Rows without such points keep their values.
        /// </summary>
        public void CalculateStandardDeviation(ref List<MeasurementProcessedData> processedData)
        {
            if (processedData == null)
            {
                return;
            }

            foreach (var row in processedData.Where(r => r.PassFailDataCollection != null && r.PassFailDataCollection.Count > 0))
            {
                var passed = row.PassFailDataCollection.SelectMany(p => p.PassedSegments).ToList();
                var passedReprocessed = row.PassFailDataCollection.SelectMany(p => p.PassedReprocessedSegments).ToList();
                if (passed.Count > 0)
                {
                    row.Std_Viscosity_mPa_S = CalculateStandardDeviation(passed.Select(r => r.Viscosity_mPa_S));
                }
                if (passedReprocessed.Count > 0)
                {
                    row.Std_ProcessedViscosity_mPa_S = CalculateStandardDeviation(passedReprocessed.Select(r => r.Viscosity_mPa_S));
                }
            }
        }

        /// <summary>
        /// Std_Viscosity_mPa_S over the after-steady-state raw points of each segment, and
        /// Std_ProcessedViscosity_mPa_S over the points from the onset on.
        /// </summary>
        public void CalculateStandardDeviationFromRaw(
            ref List<MeasurementProcessedData> processedData,
            ref List<MeasurementRawData> measurementRawData)
        {
            ForEachSegment(processedData, measurementRawData, (row, steady, afterOnset) =>
            {
                row.Std_Viscosity_mPa_S = CalculateStandardDeviation(steady.Select(r => r.Viscosity_mPa_S));
                row.Std_ProcessedViscosity_mPa_S = CalculateStandardDeviation(afterOnset.Select(r => r.Viscosity_mPa_S));
            });
        }

        /// <summary>
        /// Mean viscosity of the after-steady-state raw points of each segment.
        /// </summary>
        public void CalculateAverageViscosity(
            ref List<MeasurementProcessedData> processedData,
            ref List<MeasurementRawData> measurementRawData)
        {
            ForEachSegment(processedData, measurementRawData, (row, steady, afterOnset) =>
            {
                if (steady.Count > 0)
                {
                    row.AvgViscosity_mPa_S = steady.Average(r => r.Viscosity_mPa_S);
                }
            });
        }

        /// <summary>
        /// Mean viscosity of each segment's raw points from its onset (OnSetTime) on.
        /// </summary>
        public void CalculateAverageProcessedViscosity(
            ref List<MeasurementProcessedData> processedData,
            ref List<MeasurementRawData> measurementRawData)
        {
            ForEachSegment(processedData, measurementRawData, (row, steady, afterOnset) =>
            {
                if (afterOnset.Count > 0)
                {
                    row.AvgProcessedViscosity_mPa_S = afterOnset.Average(r => r.Viscosity_mPa_S);
                }
            });
        }

        private static void ForEachSegment(
            List<MeasurementProcessedData> processedData,
            List<MeasurementRawData> rawData,
            Action<MeasurementProcessedData, List<MeasurementRawData>, List<MeasurementRawData>> action)
        {
            if (processedData == null || rawData == null)
            {
                return;
            }

            var rawBySegment = LookupRawBySegment(rawData);
            foreach (var row in processedData)
            {
                var rows = rawBySegment[(row.ID, row.RunID, row.Segment)].ToList();
                var steady = rows.Where(r => r.MeasurementRawDataTypeId == MeasurementRawDataTypeEnum.after_steady_state).ToList();
                int onset = Math.Max(0, Math.Min((int)(row.OnSetTime / SAMPLE_INTERVAL_S), rows.Count - 1));
                action(row, steady, rows.Skip(onset).ToList());
            }
        }

        private static ILookup<(string, int, int), MeasurementRawData> LookupRawBySegment(List<MeasurementRawData> rawData)
        {
            return (rawData ?? new List<MeasurementRawData>()).ToLookup(r => (r.ID, r.RunID, r.Segment));
        }

        /// <summary>
        /// Least-squares line through the points (the RSMath stand-in). Fewer than two points, or
        /// all at one x, give false with NaN results.
        /// </summary>
        private static bool TryLinearFit(IList<double> x, IList<double> y, out double slope, out double intercept, out double rSquared)
        {
            slope = intercept = rSquared = double.NaN;
            if (x.Count < 2 || x.Distinct().Count() < 2)
            {
                return false;
            }
            var fit = LinearFit.RunFit(x.Select((v, i) => (v, y[i])).ToList());
            slope = fit.Slope;
            intercept = fit.Intercept;
            rSquared = fit.RSquared;
            return true;
        }

        #endregion
    }
}
