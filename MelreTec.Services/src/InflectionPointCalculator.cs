namespace MelreTec.Services
{
    /// <summary>
    /// Values shared by the intrinsic-viscosity export columns.
    /// </summary>
    public static class InflectionPointCalculator
    {
        /// <summary>
        /// The value written for a row that belongs to no intrinsic-viscosity series.
        /// </summary>
        public const decimal NominalU = 0m;
    }
}
