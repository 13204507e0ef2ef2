namespace MelreTec.Common
{
    /// <summary>
    /// The analysis a page works in and a series group belongs to. Basic is 0, so an event or group
    /// that does not set it is a basic one.
    /// </summary>
    public enum AnalysisType
    {
        /// <summary>Flow curves of the summary rows (viscosity against shear rate or temperature).</summary>
        Basic,
        /// <summary>Intrinsic viscosity: Huggins, Kraemer, Martin and single-point series.</summary>
        IntrinsicViscosity,
        /// <summary>Injectability: injection force (IF) series.</summary>
        Injectability,
        /// <summary>Small-amplitude oscillatory shear.</summary>
        SAOS,
        /// <summary>Stress growth.</summary>
        STRESS_GROWTH
    }
}
