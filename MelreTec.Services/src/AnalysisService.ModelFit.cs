using System;
using System.Collections.Generic;
using System.Linq;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using MelreTec.Model;

namespace MelreTec.Services
{
    public partial class AnalysisService
    {
        #region Model fitting

        /// <summary>
        /// Gas constant in kJ/(mol·K), as in ModelFittingData.ArrheniusCurve.
        /// </summary>
        private const double GAS_CONSTANT_KJ = 8.314e-3;

        /// <summary>
        /// Fits the selected model to the points (only those within FitXMin..FitXMax when
        /// UseXRange is set) from the current parameter values, holding the fixed ones, and writes
        /// back the parameters, R², the convergence text and, for Ross-Minton, k/v.
        /// </summary>
        public void ModelFit(double[] xData, double[] yData, ModelFittingData fittingData)
        {
            int count = ModelFittingData.GetParameterCount(fittingData.ModelType);
            if (count == 0 || xData == null || yData == null)
            {
                return;
            }

            SelectFitPoints(xData, yData, fittingData, out double[] x, out double[] y);
            double[] parameters = FitModel(fittingData.ModelType, x, y, fittingData.ParamValues.Take(count).ToArray(),
                fittingData.ParamFixed.Take(count).ToArray(), fittingData.Tolerance, fittingData.Iterations,
                out double rSquared, out bool converged);

            var values = (double[])fittingData.ParamValues.Clone();
            Array.Copy(parameters, values, count);
            fittingData.ParamValues = values;
            fittingData.RSquared = rSquared;
            fittingData.ConvergenceString = converged ? "Converged" : "Not Converged";
            SetAdditionalOutput(fittingData);
        }

        /// <summary>
        /// Puts the free parameters back to the initial guess worked out from the points (fixed
        /// ones keep their values) and marks the model as not fitted ("N/A", R² 0).
        /// </summary>
        public void ResetModelParameters(double[] xData, double[] yData, ModelFittingData fittingData)
        {
            int count = ModelFittingData.GetParameterCount(fittingData.ModelType);
            if (count == 0 || xData == null || yData == null)
            {
                return;
            }

            SelectFitPoints(xData, yData, fittingData, out double[] x, out double[] y);
            double[] guess = InitialGuess(fittingData.ModelType, x, y);
            var values = (double[])fittingData.ParamValues.Clone();
            for (int i = 0; i < count; i++)
            {
                if (!fittingData.ParamFixed[i])
                {
                    values[i] = guess[i];
                }
            }
            fittingData.ParamValues = values;
            fittingData.RSquared = 0;
            fittingData.ConvergenceString = "N/A";
            SetAdditionalOutput(fittingData);
        }

        private static void SelectFitPoints(double[] xData, double[] yData, ModelFittingData fittingData, out double[] x, out double[] y)
        {
            double min = Math.Min(fittingData.FitXMin, fittingData.FitXMax);
            double max = Math.Max(fittingData.FitXMin, fittingData.FitXMax);
            var indices = Enumerable.Range(0, Math.Min(xData.Length, yData.Length))
                .Where(i => double.IsFinite(xData[i]) && double.IsFinite(yData[i]))
                .Where(i => !fittingData.UseXRange || (xData[i] >= min && xData[i] <= max))
                .ToList();
            x = indices.Select(i => xData[i]).ToArray();
            y = indices.Select(i => yData[i]).ToArray();
        }

        /// <summary>
        /// Ross-Minton shows k/v, the fitted (k/v)[η] over [η].
        /// </summary>
        private static void SetAdditionalOutput(ModelFittingData fittingData)
        {
            if (fittingData.ModelType == ModelFitType.RossMinton && fittingData.AdditionalOutput != null)
            {
                fittingData.AdditionalOutput.Value = fittingData.ParamValues[2] / fittingData.ParamValues[1];
            }
        }

        /// <summary>
        /// The model's value at x, in the parameter order of ModelFittingData.ParamNames.
        /// </summary>
        internal static double ModelValue(ModelFitType modelType, IList<double> p, double x)
        {
            switch (modelType)
            {
                case ModelFitType.Cross:
                    return ModelFittingData.FourParameterLogisticCurve(p[0], p[1], p[2], p[3], x);
                case ModelFitType.CarreauYasuda:
                    return ModelFittingData.FiveParameterLogisticCurve(p[0], p[1], p[2], p[3], p[4], x);
                case ModelFitType.PowerLaw:
                    return ModelFittingData.PowerLawViscosityCurve(p[0], p[1], x);
                case ModelFitType.RossMinton:
                    return ModelFittingData.RossMintonModelCurve(p[0], p[1], p[2], x);
                case ModelFitType.Quadratic:
                    return ModelFittingData.QuadraticCurve(p[0], p[1], p[2], x);
                case ModelFitType.Arrhenius:
                    return ModelFittingData.ArrheniusCurve(p[0], p[1], x);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Least squares by Levenberg–Marquardt (MathNet.Numerics) from the initial values, holding
        /// the fixed parameters. Returns the parameters; R² is 1 − SS_res/SS_tot. Fewer points than
        /// free parameters, or a fit that stops without converging, report not converged.
        /// </summary>
        internal static double[] FitModel(ModelFitType modelType, double[] x, double[] y, double[] initial, bool[] isFixed,
            double tolerance, int iterations, out double rSquared, out bool converged)
        {
            double[] parameters = (double[])initial.Clone();
            converged = false;
            // Power laws are undefined at zero shear rate.
            var indices = Enumerable.Range(0, x.Length).Where(i => modelType != ModelFitType.PowerLaw || x[i] > 0).ToList();
            double[] fitX = indices.Select(i => x[i]).ToArray();
            double[] fitY = indices.Select(i => y[i]).ToArray();
            int free = isFixed.Count(f => !f);
            if (free > 0 && fitX.Length >= free)
            {
                try
                {
                    var objective = ObjectiveFunction.NonlinearModel(
                        (p, xs) => Vector<double>.Build.Dense(xs.Count, i => ModelValue(modelType, p, xs[i])),
                        Vector<double>.Build.DenseOfArray(fitX),
                        Vector<double>.Build.DenseOfArray(fitY));
                    var minimizer = new LevenbergMarquardtMinimizer(gradientTolerance: tolerance, stepTolerance: tolerance,
                        functionTolerance: tolerance, maximumIterations: iterations);
                    var result = minimizer.FindMinimum(objective, Vector<double>.Build.DenseOfArray(initial), isFixed: isFixed.ToList());
                    var point = result.MinimizingPoint.ToArray();
                    if (point.All(double.IsFinite))
                    {
                        parameters = point;
                        converged = result.ReasonForExit != ExitCondition.ExceedIterations
                            && result.ReasonForExit != ExitCondition.InvalidValues;
                    }
                }
                catch (Exception)
                {
                    converged = false;
                }
            }
            else if (free == 0)
            {
                converged = fitX.Length > 0;
            }

            rSquared = RSquared(modelType, parameters, fitX, fitY);
            return parameters;
        }

        private static double RSquared(ModelFitType modelType, double[] parameters, double[] x, double[] y)
        {
            if (y.Length == 0)
            {
                return 0;
            }
            double mean = y.Average();
            double residual = x.Select((v, i) => Math.Pow(y[i] - ModelValue(modelType, parameters, v), 2)).Sum();
            double total = y.Sum(v => (v - mean) * (v - mean));
            return total > 0 ? 1 - residual / total : 0;
        }

        /// <summary>
        /// Starting values from the data. Cross and Carreau-Yasuda: η0 and η∞ the highest and
        /// lowest y, the time constant 1/median x. Power law: the log-log line (n = slope + 1).
        /// Ross-Minton: x/ln(y/η_s) is linear in x with intercept 1/[η] and slope −f/[η], η_s the
        /// y of the lowest x. Quadratic: the least-squares parabola. Arrhenius: ln y against
        /// 1/(R·T) is a line with slope E_a and intercept ln A.
        /// </summary>
        internal static double[] InitialGuess(ModelFitType modelType, double[] x, double[] y)
        {
            double[] guess = new double[Math.Max(1, ModelFittingData.GetParameterCount(modelType))];
            if (x.Length == 0)
            {
                return guess;
            }

            var sortedX = x.OrderBy(v => v).ToArray();
            double medianX = sortedX[sortedX.Length / 2];
            double timeConstant = medianX != 0 ? 1 / medianX : 1;
            switch (modelType)
            {
                case ModelFitType.Cross:
                    return new[] { y.Max(), 1, timeConstant, y.Min() };
                case ModelFitType.CarreauYasuda:
                    return new[] { y.Max(), 2, timeConstant, y.Min(), 0.5 };
                case ModelFitType.PowerLaw:
                {
                    var points = Enumerable.Range(0, x.Length).Where(i => x[i] > 0 && y[i] > 0).ToList();
                    TryLinearFit(points.Select(i => Math.Log(x[i])).ToList(), points.Select(i => Math.Log(y[i])).ToList(),
                        out double slope, out double intercept, out _);
                    return double.IsFinite(slope) ? new[] { Math.Exp(intercept), slope + 1 } : new[] { y.Average(), 1.0 };
                }
                case ModelFitType.RossMinton:
                {
                    int lowest = Array.IndexOf(x, x.Min());
                    double solvent = y[lowest];
                    var points = Enumerable.Range(0, x.Length).Where(i => x[i] != 0 && solvent > 0 && y[i] > solvent).ToList();
                    TryLinearFit(points.Select(i => x[i]).ToList(), points.Select(i => x[i] / Math.Log(y[i] / solvent)).ToList(),
                        out double slope, out double intercept, out _);
                    double iv = 1 / intercept;
                    return double.IsFinite(iv) && double.IsFinite(slope) ? new[] { solvent, iv, -slope * iv } : new[] { solvent, 0.01, 0.0 };
                }
                case ModelFitType.Quadratic:
                {
                    if (x.Distinct().Count() < 3)
                    {
                        return new[] { 0.0, 0.0, y.Average() };
                    }
                    double[] c = MathNet.Numerics.Fit.Polynomial(x, y, 2);
                    return new[] { c[2], c[1], c[0] };
                }
                case ModelFitType.Arrhenius:
                {
                    var points = Enumerable.Range(0, x.Length).Where(i => y[i] > 0).ToList();
                    TryLinearFit(points.Select(i => 1 / (GAS_CONSTANT_KJ * (x[i] + 273.15))).ToList(), points.Select(i => Math.Log(y[i])).ToList(),
                        out double slope, out double intercept, out _);
                    return double.IsFinite(slope) ? new[] { Math.Exp(intercept), slope } : new[] { y.Average(), 0.0 };
                }
                default:
                    return guess;
            }
        }

        #endregion
    }
}
