namespace MelreTec.Model
{
    public enum ErrorBarType
    {
        /// <summary>
        /// StandardDeviation, not None, is value 0 and therefore the default.
        /// </summary>
        StandardDeviation,
        Range,
        None
    }
}
