namespace MelreTec.Common
{
    /// <summary>
    /// How the processed segments are averaged into summary rows. None is 0, and every other value
    /// counts as averaged.
    /// </summary>
    public enum AverageType
    {
        /// <summary>No averaging: one summary row per segment.</summary>
        None,
        /// <summary>The segments of a run are averaged together.</summary>
        Segment,
        /// <summary>Averaged by mean (MicroViscPro data).</summary>
        Mean,
        /// <summary>Averaged by significance (all other instruments).</summary>
        Significance,
        /// <summary>Averaged over a time window; the only mode that shows error bars.</summary>
        TimeWindow
    }
}
