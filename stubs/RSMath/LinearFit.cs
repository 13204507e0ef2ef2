// Stand-in for the linear model fit of the maker's math library (RSMath.ModelFit.LinearFit),
// which is not available here. Ordinary least squares of y = intercept + slope * x.
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;

namespace RSMath.ModelFit
{
    public static class LinearFit
    {
        /// <summary>
        /// Fits a straight line through the points by least squares.
        /// </summary>
        /// <param name="data">The (x, y) points.</param>
        /// <returns>The slope, the intercept and the coefficient of determination R².</returns>
        public static (double Slope, double Intercept, double RSquared) RunFit(List<(double x, double y)> data)
        {
            double[] x = data.Select(p => p.x).ToArray();
            double[] y = data.Select(p => p.y).ToArray();
            (double intercept, double slope) = Fit.Line(x, y);
            double rSquared = GoodnessOfFit.CoefficientOfDetermination(x.Select(v => intercept + slope * v), y);
            return (slope, intercept, rSquared);
        }
    }
}
