namespace MelreTec.Common
{
    /// <summary>
    /// Turns an axis key, which is the axis title with the data's unit text, into the title shown
    /// to the user.
    /// </summary>
    public static class AxisDisplayNames
    {
        /// <summary>
        /// "Viscosity (mPa-S)" is shown as "Viscosity (mPa·s)". Other keys come back unchanged, null
        /// included.
        /// </summary>
        public static string ToDisplayName(string axisKey)
        {
            return axisKey?.Replace("(mPa-S)", "(mPa·s)");
        }
    }
}
