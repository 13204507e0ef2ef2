using System;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Resolves an axis label chosen in the combo boxes to the axis a series actually plots. A WRM
    /// series carries the corrected values, so its apparent shear rate and viscosity are plotted
    /// as the true shear rate and true viscosity.
    /// </summary>
    public static class PlottedAxis
    {
        private const string AppShearRate = "App. Shear Rate (1/s)";
        private const string Viscosity = "Viscosity (mPa-S)";
        private const string TrueShearRate = "True Shear Rate (1/s)";
        private const string TrueViscosity = "True Viscosity (mPa-S)";

        /// <summary>
        /// Returns the label unchanged (null included) unless the series is WRM data and the label
        /// is the apparent shear rate or viscosity.
        /// </summary>
        public static string Resolve(string axisLabel, bool isWrmData)
        {
            if (!isWrmData || axisLabel == null)
            {
                return axisLabel;
            }

            string label = axisLabel.Trim();
            if (string.Equals(label, AppShearRate, StringComparison.OrdinalIgnoreCase))
            {
                return TrueShearRate;
            }
            if (string.Equals(label, Viscosity, StringComparison.OrdinalIgnoreCase))
            {
                return TrueViscosity;
            }
            return axisLabel;
        }
    }
}
