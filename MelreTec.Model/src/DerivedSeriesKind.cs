namespace MelreTec.Model
{
    /// <summary>
    /// What a derived series carries. A base series is None; the other values are the curves
    /// derived from a parent series, one series node each.
    /// </summary>
    public enum DerivedSeriesKind
    {
        /// <summary>A base series.</summary>
        None = 0,

        /// <summary>WRM correction curve.</summary>
        Wrm = 1,

        /// <summary>Injection force curve.</summary>
        Injectability = 2,

        /// <summary>Intrinsic viscosity curve.</summary>
        Intrinsic = 3,

        /// <summary>Linear-equivalent curve of files from older versions.</summary>
        Complex = 4,

        /// <summary>Mean or standard-deviation curve of files from older versions.</summary>
        Aggregate = 5,

        /// <summary>Increasing or decreasing curve of files from older versions.</summary>
        Direction = 6,
    }
}
