namespace MelreTec.Services
{
    /// <summary>
    /// Segment numbers with a meaning of their own.
    /// </summary>
    public static class MeasurementSegment
    {
        /// <summary>
        /// An averaged summary row stands for several segments and carries segment 0.
        /// </summary>
        public const int Aggregated = 0;
    }
}
