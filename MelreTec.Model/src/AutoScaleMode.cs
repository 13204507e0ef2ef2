namespace MelreTec.Model
{
    /// <summary>
    /// User-selectable axis fit mode. Robust pads each axis to its central mass; FullRange
    /// spans everything.
    /// </summary>
    public enum AutoScaleMode
    {
        /// <summary>
        /// Robust comes first, so it is the enum's default value 0.
        /// </summary>
        Robust,
        FullRange,
    }
}
