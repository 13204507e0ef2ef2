using System;
using System.Collections.Generic;
using System.Linq;

using MelreTec.Model;

namespace MelreTec.Services
{
    public partial class AnalysisService
    {
        #region Intrinsic viscosity

        /// <summary>
        /// Avogadro constant, 1/mol.
        /// </summary>
        private const double AVOGADRO = 6.02214076e23;

        /// <summary>
        /// Kraemer: ln(η_rel)/c = [η] − k_K·[η]²·c. The points are (c in mg/mL, η_rel); the
        /// intercept is [η] (mL/mg) and KK = −slope/[η]². Pairs are (c, ln(η_rel)/c).
        /// </summary>
        public void CalculateKraemerIntrinsicViscosity(
            List<(double x, double y)> points,
            out double IV_K,
            out double R2_Kraemer,
            out double KK,
            out List<(double, double)> pairs)
        {
            pairs = TransformPoints(points, (c, relative) => Math.Log(relative) / c);
            TryLinearFit(pairs.Select(p => p.Item1).ToList(), pairs.Select(p => p.Item2).ToList(), out double slope, out IV_K, out R2_Kraemer);
            KK = -slope / (IV_K * IV_K);
        }

        /// <summary>
        /// Huggins: η_sp/c = [η] + k_H·[η]²·c with η_sp = η_rel − 1. The intercept is [η] and
        /// KH = slope/[η]². Pairs are (c, η_sp/c).
        /// </summary>
        public void CalculateHugginsIntrinsicViscosity(
            List<(double x, double y)> points,
            out double IV_H,
            out double R2_Huggins,
            out double KH,
            out List<(double, double)> pairs)
        {
            pairs = TransformPoints(points, (c, relative) => (relative - 1) / c);
            TryLinearFit(pairs.Select(p => p.Item1).ToList(), pairs.Select(p => p.Item2).ToList(), out double slope, out IV_H, out R2_Huggins);
            KH = slope / (IV_H * IV_H);
        }

        /// <summary>
        /// Martin: ln(η_sp/c) = ln[η] + k_M·[η]·c. [η] = exp(intercept) and KM = slope/[η]. Pairs are
        /// (c, ln(η_sp/c)).
        /// </summary>
        public void CalculateMartinIntrinsicViscosity(
            List<(double x, double y)> points,
            out double IV_M,
            out double R2_Martin,
            out double KM,
            out List<(double, double)> pairs)
        {
            pairs = TransformPoints(points, (c, relative) => Math.Log((relative - 1) / c));
            TryLinearFit(pairs.Select(p => p.Item1).ToList(), pairs.Select(p => p.Item2).ToList(), out double slope, out double intercept, out R2_Martin);
            IV_M = Math.Exp(intercept);
            KM = slope / IV_M;
        }

        /// <summary>
        /// Points at zero concentration, and any that give a value that is not finite, are left
        /// out.
        /// </summary>
        private static List<(double, double)> TransformPoints(List<(double x, double y)> points, Func<double, double, double> transform)
        {
            return (points ?? new List<(double x, double y)>())
                .Where(p => p.x != 0)
                .Select(p => (p.x, transform(p.x, p.y)))
                .Where(p => double.IsFinite(p.Item2))
                .ToList();
        }

        /// <summary>
        /// The relative viscosity (mean viscosity over the media viscosity) of each concentration,
        /// in the dictionary's order. A media viscosity of zero or less gives an empty list.
        /// </summary>
        public List<double> CalculateReducedIntrinsicViscosity(double mediaViscosity, Dictionary<double, List<double>> dictConcViscosity)
        {
            if (mediaViscosity <= 0 || dictConcViscosity == null)
            {
                return new List<double>();
            }

            return dictConcViscosity.Values
                .Where(viscosities => viscosities != null && viscosities.Count > 0)
                .Select(viscosities => viscosities.Average() / mediaViscosity)
                .ToList();
        }

        /// <summary>
        /// Single-point [η] (mL/mg for c in mg/mL) from one concentration:
        /// Billmeyer (1949): [η] = (η_sp + 3·ln η_r) / (4c);
        /// Solomon–Ciuta (1962): [η] = √(2(η_sp − ln η_r)) / c;
        /// Deb–Chatterjee (1968): [η] = (3·ln η_r + 1.5·η_sp² − 3·η_sp)^(1/3) / c.
        /// A zero concentration gives NaN.
        /// </summary>
        public double CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod method, double eta_r, double eta_sp, double concentration)
        {
            if (concentration == 0)
            {
                return double.NaN;
            }

            switch (method)
            {
                case SinglePointIVMethod.Billmeyer:
                    return (eta_sp + 3 * Math.Log(eta_r)) / (4 * concentration);
                case SinglePointIVMethod.SolomonCiuta:
                    return Math.Sqrt(2 * (eta_sp - Math.Log(eta_r))) / concentration;
                default:
                    return Math.Cbrt(3 * Math.Log(eta_r) + 1.5 * eta_sp * eta_sp - 3 * eta_sp) / concentration;
            }
        }

        /// <summary>
        /// Effective volume fraction of hard spheres of hydrodynamic radius r (nm) at concentration
        /// c (mg/mL) and molecular weight M (Da): φ = c·N_A·(4/3)π·r³ / M, with c in g/cm³ and r in
        /// cm. With r from [η] (r³ = 3M[η]/(10πN_A)) this equals c·[η]/2.5 (Einstein). A missing
        /// molecular weight (passed as -1) gives 0.
        /// </summary>
        public double CalculateEffectiveVolumeFraction(double concentration, double r, double molecularWeight)
        {
            if (molecularWeight <= 0)
            {
                return 0;
            }
            double concentration_g_cm3 = concentration / 1000.0;
            double radius_cm = r * 1e-7;
            return concentration_g_cm3 * AVOGADRO * 4.0 / 3.0 * Math.PI * Math.Pow(radius_cm, 3) / molecularWeight;
        }

        /// <summary>
        /// Arrhenius: ln η = ln A + (E_a/R)·(1/T). Fits ln(y) against x (points with y ≤ 0 are left
        /// out); activationEnergy returns the slope, which the caller scales by −R for the x of
        /// −1/T it plots, and intercept returns ln A.
        /// </summary>
        public void LinearFitForActivationEnergy(List<double> x_data, List<double> y_data, out double activationEnergy, out double intercept, out double rSquared)
        {
            var points = x_data.Select((x, i) => (x, y: y_data[i])).Where(p => p.y > 0).ToList();
            TryLinearFit(points.Select(p => p.x).ToList(), points.Select(p => Math.Log(p.y)).ToList(), out activationEnergy, out intercept, out rSquared);
        }

        #endregion
    }
}
