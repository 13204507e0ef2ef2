using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using MelreTec.Model;

namespace MelreTec.Services
{
    public partial class AnalysisService
    {
        #region Injection

        /// <summary>
        /// Boltzmann constant, J/K.
        /// </summary>
        private const double BOLTZMANN = 1.380649e-23;

        /// <summary>
        /// Hagen–Poiseuille through the needle times the plunger area: F = 8·η·L·Q·R² / r⁴, with R
        /// and r the barrel and needle radii. With η in mPa·s, L, R and r in mm and Q in mL/s the
        /// factor is 8e-6 and F is in N (the same factor as InjectionSettings.ViscosityToForceFactor).
        /// </summary>
        public double CalculateInjectionForce(double viscosity, double injectionRate_mls, double needleLength_mm, double barrelID_mm, double needleID_mm)
        {
            return ForcePerViscosityAndRate(needleLength_mm, barrelID_mm, needleID_mm) * viscosity * injectionRate_mls;
        }

        /// <summary>
        /// The Hagen–Poiseuille force turned round for the rate (mL/s).
        /// </summary>
        public double CalculateInjectionRateFromForce(
            double viscosity,
            double injectionForce,
            double needleLength_mm,
            double barrelID_mm,
            double needleID_mm)
        {
            return injectionForce / (ForcePerViscosityAndRate(needleLength_mm, barrelID_mm, needleID_mm) * viscosity);
        }

        private static double ForcePerViscosityAndRate(double needleLength_mm, double barrelID_mm, double needleID_mm)
        {
            return 8e-6 * needleLength_mm * Math.Pow(barrelID_mm / 2, 2) / Math.Pow(needleID_mm / 2, 4);
        }

        /// <summary>
        /// Newtonian wall shear rate in a pipe: γ̇ = 4Q / (π·r³), Q in mm³/s (1 mL = 1000 mm³), r in
        /// mm.
        /// </summary>
        public double CalculateShearRate(double injectionRate_ml_s, double needleID_mm)
        {
            return 4 * injectionRate_ml_s * 1000 / (Math.PI * Math.Pow(needleID_mm / 2, 3));
        }

        /// <summary>
        /// The wall shear rate formula turned round for the rate (mL/s).
        /// </summary>
        public double CalculateInjectionRate(double shearRate, double needleID_mm)
        {
            return shearRate * Math.PI * Math.Pow(needleID_mm / 2, 3) / 4 / 1000;
        }

        /// <summary>
        /// Power-law fluid (τ = K·γ̇ⁿ fitted on the log-log flow curve from onsetIndex on) through
        /// the needle: wall shear rate γ̇_w = (3n + 1)/(4n)·4Q/(π·r³) (Rabinowitsch–Mooney),
        /// τ_w = K·γ̇_wⁿ, pressure drop ΔP = 2·L·τ_w / r and F = ΔP·π·R². For n = 1 this is the
        /// Hagen–Poiseuille force. Fewer than two usable points give NaN.
        /// </summary>
        public double CalculateInjectionForceNonNewtonian(
            double injectionRate_mls,
            double needleLength_mm,
            double barrelID_mm,
            double needleID_mm,
            double[] shearRates,
            double[] shearStresses,
            int onsetIndex)
        {
            var points = Enumerable.Range(Math.Max(0, onsetIndex), Math.Max(0, shearRates.Length - Math.Max(0, onsetIndex)))
                .Where(i => shearRates[i] > 0 && shearStresses[i] > 0)
                .ToList();
            if (!TryLinearFit(points.Select(i => Math.Log(shearRates[i])).ToList(), points.Select(i => Math.Log(shearStresses[i])).ToList(),
                    out double n, out double logK, out _))
            {
                return double.NaN;
            }

            double needleRadius_mm = needleID_mm / 2;
            double wallShearRate = (3 * n + 1) / (4 * n) * CalculateShearRate(injectionRate_mls, needleID_mm);
            double wallStress_Pa = Math.Exp(logK) * Math.Pow(wallShearRate, n);
            double pressureDrop_Pa = 2 * needleLength_mm * wallStress_Pa / needleRadius_mm;
            double barrelRadius_m = barrelID_mm / 2 / 1000;
            return pressureDrop_Pa * Math.PI * barrelRadius_m * barrelRadius_m;
        }

        #endregion

        #region Behaviour

        /// <summary>
        /// Classifies the flow curve. The chip offset is taken off the shear stress first; fewer
        /// than two points left with a positive shear rate and stress give error code 3. A log-log
        /// slope (τ against γ̇) of at least NewtonianThreshold with R² of at least
        /// RSquaredThreshold is Newtonian, its plateau the mean viscosity. Otherwise the plateau is
        /// the longest low-shear run whose slope stays at or above MixedPlateauThreshold and whose
        /// viscosities stay within MixedPercentDifference of their mean; its last shear rate is the
        /// onset and the power-law index is the slope from there on. No such run means full shear
        /// thinning (no plateau; code 1 when the slope is above FullThinningThreshold). A drop
        /// below EdgeCasePercentDifference after the plateau is taken as Newtonian when the
        /// plateau fit R² reaches EdgeCaseLowShearThreshold or the whole fit R² reaches
        /// EdgeCaseHighShearThreshold. After the onset, an index above 1 gives code 2 (erratic,
        /// thickening-like data) and one at or above MixedOnsetShearThreshold code 1 (little
        /// drop). Missing thresholds give code 4.
        /// </summary>
        public bool DetermineBehavior(
            ObservableCollection<PlotPoint> data,
            BehaviorThresholds thresholds,
            out double plateauViscosity,
            out double onSetShearRate,
            out double powerLawIndex,
            out string logs,
            out int errorCode)
        {
            plateauViscosity = 0;
            onSetShearRate = 0;
            powerLawIndex = 0;
            errorCode = 0;
            var log = new StringBuilder();
            try
            {
                if (thresholds == null)
                {
                    log.AppendLine("Behaviour thresholds are missing.");
                    errorCode = 4;
                    return false;
                }

                double offset = CalculateOffset(data, thresholds.MinimumLogDifference);
                var points = (data ?? new ObservableCollection<PlotPoint>())
                    .Select(p => (shearRate: p.ShearRate, stress: p.ShearStress - offset))
                    .Where(p => p.shearRate > 0 && p.stress > 0)
                    .OrderBy(p => p.shearRate)
                    .ToList();
                log.AppendLine($"Offset {offset:G4} Pa; {points.Count} usable points.");
                if (points.Count < 2)
                {
                    errorCode = 3;
                    return false;
                }

                double[] logShear = points.Select(p => Math.Log(p.shearRate)).ToArray();
                double[] logStress = points.Select(p => Math.Log(p.stress)).ToArray();
                double[] viscosity = points.Select(p => p.stress * 1000 / p.shearRate).ToArray();
                TryLinearFit(logShear, logStress, out double slopeAll, out _, out double rSquaredAll);
                powerLawIndex = slopeAll;
                log.AppendLine($"Whole curve: n = {slopeAll:G4}, R² = {rSquaredAll:G4}.");
                if (slopeAll >= thresholds.NewtonianThreshold && rSquaredAll >= thresholds.RSquaredThreshold)
                {
                    plateauViscosity = viscosity.Average();
                    log.AppendLine("Newtonian.");
                    return true;
                }

                int plateauCount = 1;
                double plateauRSquared = double.NaN;
                for (int k = 2; k <= points.Count; k++)
                {
                    TryLinearFit(logShear.Take(k).ToList(), logStress.Take(k).ToList(), out double slope, out _, out double rSquared);
                    double mean = viscosity.Take(k).Average();
                    bool flat = viscosity.Take(k).All(v => Math.Abs(v - mean) <= thresholds.MixedPercentDifference * mean);
                    if (slope < thresholds.MixedPlateauThreshold || !flat)
                    {
                        break;
                    }
                    plateauCount = k;
                    plateauRSquared = rSquared;
                }

                if (plateauCount < 2)
                {
                    log.AppendLine("No plateau: shear thinning over the whole range.");
                    if (slopeAll > thresholds.FullThinningThreshold)
                    {
                        errorCode = 1;
                    }
                    return false;
                }

                double plateau = viscosity.Take(plateauCount).Average();
                double drop = (plateau - viscosity[viscosity.Length - 1]) / plateau;
                if (plateauCount == points.Count
                    || (drop < thresholds.EdgeCasePercentDifference
                        && (plateauRSquared >= thresholds.EdgeCaseLowShearThreshold || rSquaredAll >= thresholds.EdgeCaseHighShearThreshold)))
                {
                    plateauViscosity = viscosity.Average();
                    log.AppendLine($"Plateau over the whole range (drop {drop:P1}): Newtonian.");
                    return true;
                }

                plateauViscosity = plateau;
                onSetShearRate = points[plateauCount - 1].shearRate;
                TryLinearFit(logShear.Skip(plateauCount - 1).ToList(), logStress.Skip(plateauCount - 1).ToList(), out double slopeAfter, out _, out _);
                powerLawIndex = slopeAfter;
                log.AppendLine($"Plateau {plateau:G4} mPa·s up to {onSetShearRate:G4} 1/s, then n = {slopeAfter:G4}.");
                if (slopeAfter > 1)
                {
                    errorCode = 2;
                }
                else if (slopeAfter >= thresholds.MixedOnsetShearThreshold || drop < thresholds.EdgeCasePercentDifference)
                {
                    errorCode = 1;
                }
                return false;
            }
            finally
            {
                logs = log.ToString();
            }
        }

        /// <summary>
        /// The chip's stress offset: the intercept of a straight line of shear stress against shear
        /// rate through the low-shear points, those within minimumLogDifference decades of the
        /// lowest shear rate. Data spanning less than that, or with fewer than two such points,
        /// give 0.
        /// </summary>
        public double CalculateOffset(ObservableCollection<PlotPoint> data, double minimumLogDifference)
        {
            var points = (data ?? new ObservableCollection<PlotPoint>()).Where(p => p.ShearRate > 0).OrderBy(p => p.ShearRate).ToList();
            if (points.Count < 2 || Math.Log10(points[points.Count - 1].ShearRate / points[0].ShearRate) < minimumLogDifference)
            {
                return 0;
            }

            var lowShear = points.Where(p => Math.Log10(p.ShearRate / points[0].ShearRate) <= minimumLogDifference).ToList();
            return TryLinearFit(lowShear.Select(p => p.ShearRate).ToList(), lowShear.Select(p => p.ShearStress).ToList(), out _, out double intercept, out _)
                ? intercept
                : 0;
        }

        /// <summary>
        /// Cluster radius (nm) from the onset of shear thinning at a Péclet number of one, γ̇_c = D_r,
        /// with the Stokes–Einstein–Debye rotational diffusion D_r = k_B·T / (8π·η₀·r³):
        /// r = (k_B·T / (8π·η₀·γ̇_c))^(1/3), η₀ the plateau viscosity in mPa·s and T in °C.
        /// </summary>
        public double CalculateClusterSize(double plateauViscosity, double onSetShearRate, double chipTemperature)
        {
            double temperature_K = chipTemperature + 273.15;
            double viscosity_Pa_s = plateauViscosity / 1000;
            return Math.Cbrt(BOLTZMANN * temperature_K / (8 * Math.PI * viscosity_Pa_s * onSetShearRate)) * 1e9;
        }

        #endregion
    }
}
