/*
 * Checks AnalysisService arithmetic on inputs whose answers can be worked out by hand: r² and
 * priming filters, onset reprocessing, averages and deviations, summary grouping, WRM, intrinsic
 * viscosity, activation energy, needle injection, flow behaviour, offset, cluster size and model
 * fitting. The small factories below fix job J1, run 1 and the shear rate or viscosity, so only
 * the field a test varies drives its result. Methods that take lists by ref are read back through
 * the same variables afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>
    /// AnalysisService (jobs 5, 6, 7, 9, 11, 12) on data whose results are worked out by hand.
    /// Summary rows and ModelFittingData hold WPF brushes and visibilities, so summary grouping,
    /// WRM and model fitting are tested on the rules below them.
    /// </summary>
    public class AnalysisServiceTests
    {
        private readonly IAnalysisService _service = new AnalysisService();

        /// <summary>
        /// Each raw point uses shear rate 100 and the after-steady-state type. Its DateTime joins
        /// the segment with a fresh Guid, so no two points share one. rSquared defaults to a
        /// perfect 1.
        /// </summary>
        private static MeasurementRawData Raw(int segment, double viscosity, double rSquared = 1) => new MeasurementRawData
        {
            ID = "J1", RunID = 1, Segment = segment, Viscosity_mPa_S = viscosity, RSquareSlopeFit = rSquared,
            ShearRate_1_S = 100, DateTime = $"{segment}-{Guid.NewGuid()}",
            MeasurementRawDataTypeId = MeasurementRawDataTypeEnum.after_steady_state
        };

        /// <summary>
        /// Every processed row has viscosity 10. rSquared and priming are the fields the filter
        /// test varies.
        /// </summary>
        private static MeasurementProcessedData Processed(int segment, double rSquared = 1, int priming = 0) => new MeasurementProcessedData
        {
            ID = "J1", RunID = 1, Segment = segment, RSquareSlopFit = rSquared, Priming = priming, Viscosity_mPa_S = 10
        };

        [Fact]
        public void FilterPassesSegmentsAtTheRSquaredThresholdAndDropsFailedAndPrimingOnes()
        {
            // Raw points: segment 1 at 0.999, segment 2 one at 0.95 and one at 0.999, segment 3 at
            // 1. Processed rows: 0.99 (exactly the threshold), 0.95, and 0.999 with priming 1.
            var raw = new List<MeasurementRawData> { Raw(1, 10, 0.999), Raw(2, 10, 0.95), Raw(2, 10, 0.999), Raw(3, 10) };
            var processed = new List<MeasurementProcessedData> { Processed(1, 0.99), Processed(2, 0.95), Processed(3, 0.999, priming: 1) };

            _service.FilterRSquared(0.99, ref raw, ref processed);
            _service.FilterPriming(ref raw, ref processed);

            // Segment 1 at exactly 0.99 stays Default, so equality passes. Segment 3 passes r² but
            // ends PRIME_SET after the priming pass, and only the Default row stays selected.
            Assert.Equal(new[] { DataState.Default, DataState.FAIL, DataState.PRIME_SET }, processed.Select(p => p.State));
            Assert.Equal(new[] { true, false, false }, processed.Select(p => p.IsSelected));
            // Segment 2's two raw points split: the 0.95 one fails and the 0.999 one passes.
            var failed = Assert.Single(processed[1].PassFailDataCollection.SelectMany(p => p.FailedSegments));
            Assert.Equal(0.95, failed.RSquareSlopeFit);
            Assert.Single(processed[1].PassFailDataCollection.SelectMany(p => p.PassedSegments));
        }

        [Fact]
        public void ReprocessFindsTheOnsetAndAveragesTheSteadyPointsOrFailsADriftingSegment()
        {
            // Segment 1 falls 20, 15 and then holds at 10 for eight points. Segment 2 climbs by 1
            // from 10 to 19 and never settles.
            var steady = new[] { 20.0, 15, 10, 10, 10, 10, 10, 10, 10, 10 }.Select(v => Raw(1, v));
            var drifting = Enumerable.Range(0, 10).Select(i => Raw(2, 10 + i));
            var raw = steady.Concat(drifting).ToList();
            var processed = new List<MeasurementProcessedData> { Processed(1), Processed(2) };
            var message = new ReprocessEvent { IsReprocess = true, DeltaViscOverViscMaxOnSet = 0.3, MaxFailPct = 5, MaxA = 0.0001, MaxB = 0.007, WindowFactor = 6 };

            _service.ReprocessData(message, new List<JobRunInfoData>(), ref raw, ref processed);

            // The expected onset is 0.4 and the processed viscosity is 10, the value of every
            // settled point. The drifting segment 2 is failed with a reason.
            Assert.Equal(0.4, processed[0].OnSetTime, 9);
            Assert.Equal(10, processed[0].ProcessedViscosity_mPa_S, 9);
            Assert.Equal(DataState.Default, processed[0].State);
            Assert.True(processed[0].IsReprocessed);
            Assert.Equal(DataState.FAIL, processed[1].State);
            Assert.NotEmpty(processed[1].FailedReason);
        }

        [Fact]
        public void AveragesAndStandardDeviationsComeFromTheSegmentsRawPoints()
        {
            var raw = new[] { 1.0, 2, 3, 5 }.Select(v => Raw(1, v)).ToList();
            var processed = new List<MeasurementProcessedData> { new MeasurementProcessedData { ID = "J1", RunID = 1, Segment = 1, OnSetTime = 0.4 } };

            _service.CalculateStandardDeviationFromRaw(ref processed, ref raw);
            _service.CalculateAverageViscosity(ref processed, ref raw);
            _service.CalculateAverageProcessedViscosity(ref processed, ref raw);

            // All four points give 11 / 4 = 2.75. The processed figures come from 3 and 5 only,
            // the points after the 0.4 onset: mean 4 and sample deviation √((1 + 1) / 1) = √2.
            Assert.Equal(2.75, processed[0].AvgViscosity_mPa_S, 9);
            Assert.Equal(4, processed[0].AvgProcessedViscosity_mPa_S, 9);
            Assert.Equal(Math.Sqrt(2), processed[0].Std_ProcessedViscosity_mPa_S, 9);
            // Squared deviations from 2.75 sum to 8.75; 8.75 / 4 = 2.1875, and ×4/3 makes it the
            // sample variance 8.75 / 3.
            Assert.Equal(Math.Sqrt(2.1875 * 4 / 3), processed[0].Std_Viscosity_mPa_S, 9);
            // Mean 5 and squared deviations summing to 32, divided by n − 1 = 7. A single value
            // gives 0, not a division by zero.
            Assert.Equal(Math.Sqrt(32.0 / 7), _service.CalculateStandardDeviation(new[] { 2.0, 4, 4, 4, 5, 5, 7, 9 }), 9);
            Assert.Equal(0, _service.CalculateStandardDeviation(new[] { 3.0 }));
        }

        [Fact]
        public void SummaryGroupsSegmentsWithinTheMarginsAndWeighsBySignificance()
        {
            var rows = new List<MeasurementProcessedData>
            {
                new MeasurementProcessedData { Segment = 1, SensorTemperature_C = 25.00, ShearRate_1_S = 100, Viscosity_mPa_S = 10, Std_Viscosity_mPa_S = 1 },
                new MeasurementProcessedData { Segment = 2, SensorTemperature_C = 25.05, ShearRate_1_S = 100.5, Viscosity_mPa_S = 20, Std_Viscosity_mPa_S = 2 },
                new MeasurementProcessedData { Segment = 3, SensorTemperature_C = 30.00, ShearRate_1_S = 100, Viscosity_mPa_S = 8, Std_Viscosity_mPa_S = 1 },
                new MeasurementProcessedData { Segment = 4, SensorTemperature_C = 25.00, ShearRate_1_S = 200, Viscosity_mPa_S = 9, Std_Viscosity_mPa_S = 1 },
            };

            // Second flag only: segments 1, 2 and 4 lie within 0.1 of 25 °C, and segment 3 at 30
            // °C stands alone. Adding the third flag splits off segment 4 at shear 200, while 100
            // and 100.5 stay within 1, giving three groups. Setting the first flag as well puts
            // all four rows together.
            var byTemperature = AnalysisService.GroupSegments(rows, false, true, false, 0.1, 1);
            var byBoth = AnalysisService.GroupSegments(rows, false, true, true, 0.1, 1);
            var all = AnalysisService.GroupSegments(rows, true, true, true, 0.1, 1);

            Assert.Equal(new[] { new[] { 1, 2, 4 }, new[] { 3 } }, byTemperature.Select(g => g.Select(r => r.Segment).ToArray()));
            Assert.Equal(3, byBoth.Count);
            Assert.Single(all);
            // (10/1² + 20/2²) / (1/1² + 1/2²) = 15 / 1.25
            Assert.Equal(12, AnalysisService.AverageViscosity(AverageType.Significance, rows.Take(2).ToList()), 9);
            Assert.Equal(15, AnalysisService.AverageViscosity(AverageType.Mean, rows.Take(2).ToList()), 9);
        }

        [Fact]
        public void WrmTurnsAPowerLawSampleIntoItsTrueShearRateAndViscosity()
        {
            double[] shearRates = { 10, 100, 1000, 10000 };
            // Shear stress then grows as s^0.5, a power law with flow index n = 0.5.
            double[] viscosities = shearRates.Select(s => 100 * Math.Pow(s, -0.5)).ToArray();

            var (trueShearRates, trueViscosities) = AnalysisService.WrmCorrect(shearRates, viscosities);

            // n = 0.5: (2n + 1)/(3n) = 4/3
            for (int i = 0; i < shearRates.Length; i++)
            {
                Assert.Equal(shearRates[i] * 4 / 3, trueShearRates[i], 6);
                // The viscosity scales by 3/4, the inverse of the shear-rate factor, so their
                // product (the shear stress) is unchanged.
                Assert.Equal(viscosities[i] * 0.75, trueViscosities[i], 6);
            }
            // The repeated 100 counts once and the zero rate not at all.
            Assert.Equal(2, AnalysisService.CountDistinctShearRates(new[] { 100.0, 100, 200, 0 }));
        }

        [Fact]
        public void HugginsKraemerAndMartinGiveTheIntrinsicViscosityAndConstantOfALine()
        {
            // Huggins: η_sp / c = [η] + kH·[η]²·c, with [η]² = 0.0025.
            double[] c = { 0, 1, 2, 4 };
            // [η] = 0.05 mL/mg; kH = 0.4, kK = 0.15, kM = 0.3.
            var huggins = c.Select(x => (x, 1 + x * (0.05 + 0.4 * 0.0025 * x))).ToList();
            // Kraemer: ln η_r / c = [η] − kK·[η]²·c.
            var kraemer = c.Select(x => (x, Math.Exp(x * (0.05 - 0.15 * 0.0025 * x)))).ToList();
            // Martin: η_sp / c = [η]·exp(kM·[η]·c).
            var martin = c.Select(x => (x, 1 + x * 0.05 * Math.Exp(0.3 * 0.05 * x))).ToList();

            _service.CalculateHugginsIntrinsicViscosity(huggins, out double ivH, out double r2H, out double kH, out var pairsH);
            _service.CalculateKraemerIntrinsicViscosity(kraemer, out double ivK, out double r2K, out double kK, out _);
            _service.CalculateMartinIntrinsicViscosity(martin, out double ivM, out double r2M, out double kM, out _);

            // The curves are exact, so each fit returns the chosen [η] and constant with R² = 1.
            Assert.Equal(new[] { 0.05, 0.4, 1 }, new[] { Math.Round(ivH, 9), Math.Round(kH, 9), Math.Round(r2H, 9) });
            Assert.Equal(new[] { 0.05, 0.15, 1 }, new[] { Math.Round(ivK, 9), Math.Round(kK, 9), Math.Round(r2K, 9) });
            Assert.Equal(new[] { 0.05, 0.3, 1 }, new[] { Math.Round(ivM, 9), Math.Round(kM, 9), Math.Round(r2M, 9) });
            // The zero-concentration point is left out.
            Assert.Equal(3, pairsH.Count);

            // Only c = 0 and c = 1 are passed. Once the zero point is left out a single point
            // remains, too few for a line, so the result is NaN.
            _service.CalculateHugginsIntrinsicViscosity(huggins.Take(2).ToList(), out double tooFew, out _, out _, out _);
            Assert.True(double.IsNaN(tooFew));
        }

        [Fact]
        public void SinglePointMethodsAndVolumeFractionFollowTheirPublishedEquations()
        {
            // (2.1 + 2.3) / 2 = 2.2, and 2.2 / 2 gives the single value 1.1. A first argument of 0
            // gives an empty list.
            var relative = _service.CalculateReducedIntrinsicViscosity(2, new Dictionary<double, List<double>> { [2] = new List<double> { 2.1, 2.3 } });

            Assert.Equal(1.1, Assert.Single(relative), 9);
            Assert.Empty(_service.CalculateReducedIntrinsicViscosity(0, new Dictionary<double, List<double>> { [2] = new List<double> { 2 } }));
            // η_r = 1.1, η_sp = 0.1, c = 2
            Assert.Equal(0.048241, _service.CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod.Billmeyer, 1.1, 0.1, 2), 6);
            // Solomon–Ciuta: √(2·(0.1 − 0.09531)) / 2 ≈ 0.048424.
            Assert.Equal(0.048424, _service.CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod.SolomonCiuta, 1.1, 0.1, 2), 6);
            // Deb–Chatterjee: (3·0.09531 + 1.5·0.01 − 3·0.1)^(1/3) / 2 ≈ 0.048814.
            Assert.Equal(0.048814, _service.CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod.DebChatterjee, 1.1, 0.1, 2), 6);
            Assert.True(double.IsNaN(_service.CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod.Billmeyer, 1.1, 0.1, 0)));

            // Rh from [η] = 0.05 mL/mg and M = 1000 Da gives φ = c·[η]/2.5.
            double rh = Math.Cbrt(3 * 1000 * 0.05 / 18.91865498);
            // With c = 10: 10·0.05 / 2.5 = 0.2. A negative molecular weight returns 0.
            Assert.Equal(0.2, _service.CalculateEffectiveVolumeFraction(10, rh, 1000), 4);
            Assert.Equal(0, _service.CalculateEffectiveVolumeFraction(10, rh, -1));
        }

        [Fact]
        public void ActivationEnergyFitIsTheLineOfLogViscosityAgainstInverseKelvin()
        {
            // ln η = 2 + 3000/T, plotted against x = -1/T.
            var x = new List<double> { -1 / 288.15, -1 / 298.15, -1 / 308.15 };
            // y is passed as η, not ln η. The expected slope −3000 and intercept 2 show that the
            // line is fitted to ln y.
            var y = x.Select(v => Math.Exp(2 - 3000 * v)).ToList();

            _service.LinearFitForActivationEnergy(x, y, out double slope, out double intercept, out double rSquared);

            Assert.Equal(-3000, slope, 6);
            Assert.Equal(2, intercept, 6);
            Assert.Equal(1, rSquared, 9);
        }

        [Fact]
        public void InjectionThroughANeedleFollowsHagenPoiseuilleAndThePowerLaw()
        {
            // Arguments are viscosity 1, rate 0.3, needle length 12.7, syringe diameter 6.35
            // (radius 3.175) and needle bore 0.241 (radius 0.1205). 3.048e-5 · 10.0806 / 2.1084e-4
            // ≈ 1.4573.
            double force = _service.CalculateInjectionForce(1, 0.3, 12.7, 6.35, 0.241);
            // 8e-6 · 12.7 · 0.3 · 3.175² / 0.1205⁴
            Assert.Equal(1.4573, force, 4);
            // Solving the same equation for the rate recovers 0.3.
            Assert.Equal(0.3, _service.CalculateInjectionRateFromForce(1, force, 12.7, 6.35, 0.241), 9);
            double shearRate = _service.CalculateShearRate(0.3, 0.241);
            // Wall shear rate 4Q/(πr³), with the rate 0.3 entering as 300.
            Assert.Equal(4 * 300 / (Math.PI * Math.Pow(0.1205, 3)), shearRate, 6);
            Assert.Equal(0.3, _service.CalculateInjectionRate(shearRate, 0.241), 9);

            // A Newtonian flow curve (n = 1) gives the Hagen–Poiseuille force back.
            double[] rates = { 100, 1000, 10000 };
            // Stress / rate × 1000 is 5 throughout, so the force is five times the viscosity-1
            // force. A last argument of 2 instead of 0 gives NaN.
            double[] stresses = rates.Select(r => 5 * r / 1000).ToArray();
            Assert.Equal(5 * force, _service.CalculateInjectionForceNonNewtonian(0.3, 12.7, 6.35, 0.241, rates, stresses, 0), 6);
            Assert.True(double.IsNaN(_service.CalculateInjectionForceNonNewtonian(0.3, 12.7, 6.35, 0.241, rates, stresses, 2)));
        }

        /// <summary>
        /// Shear stress is viscosity × shear rate / 1000, the same scaling the injection test uses.
        /// </summary>
        private static ObservableCollection<PlotPoint> FlowCurve(Func<double, double> viscosity, params double[] shearRates) =>
            new ObservableCollection<PlotPoint>(shearRates.Select(s => new PlotPoint { ShearRate = s, Viscosity = viscosity(s), ShearStress = viscosity(s) * s / 1000 }));

        /// <summary>
        /// These are ten thresholds unpacked by FromArray. The missing-threshold test passes null
        /// instead.
        /// </summary>
        private static readonly BehaviorThresholds Thresholds = BehaviorThresholds.FromArray(new[] { 0.9856, 0.998, 0.9551, 0.28, 0.9551, 0.9, 0.05, 0.999, 0.9998, 0.04 });

        [Fact]
        public void BehaviourOfNewtonianPowerLawAndMixedSamples()
        {
            // A constant 12 returns true, with plateau 12, no onset, n = 1 and code 0.
            Assert.True(_service.DetermineBehavior(FlowCurve(s => 12, 10, 100, 1000), Thresholds, out double plateau, out double onset, out double n, out _, out int code));
            Assert.Equal((12, 0, 1, 0), (Math.Round(plateau, 9), onset, Math.Round(n, 9), code));

            // A pure power law returns false, with n = 0.5 and neither plateau nor onset.
            Assert.False(_service.DetermineBehavior(FlowCurve(s => 100 * Math.Pow(s, -0.5), 10, 100, 1000, 10000), Thresholds, out plateau, out onset, out n, out _, out code));
            Assert.Equal((0, 0, 0.5, 0), (plateau, onset, Math.Round(n, 9), code));

            // The curve is flat at 100 up to shear 100, then falls as (s/100)^−0.5. This gives
            // plateau 100, onset 100 and n = 0.5.
            Assert.False(_service.DetermineBehavior(FlowCurve(s => s <= 100 ? 100 : 100 * Math.Pow(s / 100, -0.5), 1, 10, 100, 1000, 10000), Thresholds, out plateau, out onset, out n, out _, out code));
            Assert.Equal((100, 100, 0.5, 0), (Math.Round(plateau, 9), onset, Math.Round(n, 9), code));
        }

        [Fact]
        public void BehaviourReportsTooFewPointsAndMissingThresholds()
        {
            // A single point yields code 3. Null thresholds yield code 4 plus a log.
            _service.DetermineBehavior(FlowCurve(s => 12, 100), Thresholds, out _, out _, out _, out _, out int tooFew);
            _service.DetermineBehavior(FlowCurve(s => 12, 10, 100), null, out _, out _, out _, out string logs, out int missing);

            Assert.Equal(3, tooFew);
            Assert.Equal(4, missing);
            Assert.NotEmpty(logs);
        }

        [Fact]
        public void OffsetIsTheLowShearInterceptAndClusterSizeFollowsStokesEinsteinDebye()
        {
            // Shear stress 0.002·s + 0.5 is a line with intercept 0.5.
            var data = new ObservableCollection<PlotPoint>(new[] { 10.0, 12, 15, 100 }.Select(s => new PlotPoint { ShearRate = s, ShearStress = 0.002 * s + 0.5 }));

            Assert.Equal(0.5, _service.CalculateOffset(data, 0.28), 9);
            // The same data with 3 as the second argument gives 0.
            Assert.Equal(0, _service.CalculateOffset(data, 3));
            // (k_B · 298.15 K / (8π · 0.01 Pa·s · 1e4 1/s))^(1/3) = 11.79 nm
            Assert.Equal(11.79, _service.CalculateClusterSize(10, 1e4, 25), 2);
        }

        [Fact]
        public void ModelFitRecoversAPowerLawHoldsFixedParametersAndNeedsEnoughPoints()
        {
            // y = 10·x^−0.5. The free fit starts at (5, 0.8) and reaches 10 and 0.5 with R² = 1.
            double[] x = { 1, 10, 100, 1000 };
            double[] y = x.Select(v => 10 * Math.Pow(v, -0.5)).ToArray();

            var fitted = AnalysisService.FitModel(ModelFitType.PowerLaw, x, y, new[] { 5, 0.8 }, new[] { false, false }, 1e-12, 10000, out double rSquared, out bool converged);
            // With the second parameter held at 0.5, the first still reaches 10.
            var heldN = AnalysisService.FitModel(ModelFitType.PowerLaw, x, y, new[] { 5, 0.5 }, new[] { false, true }, 1e-12, 10000, out _, out _);
            // Three points are given for the four-parameter Cross model. The out value named
            // tooFew is the converged flag, expected false.
            AnalysisService.FitModel(ModelFitType.Cross, x.Take(3).ToArray(), y.Take(3).ToArray(), new[] { 10, 1, 1, 0.1 }, new bool[4], 1e-12, 10000, out _, out bool tooFew);

            Assert.True(converged);
            Assert.Equal(new[] { 10, 0.5, 1 }, new[] { Math.Round(fitted[0], 6), Math.Round(fitted[1], 6), Math.Round(rSquared, 6) });
            Assert.Equal(new[] { 10, 0.5 }, heldN.Select(v => Math.Round(v, 6)));
            Assert.False(tooFew);
        }
    }
}
