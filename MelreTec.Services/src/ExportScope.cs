namespace MelreTec.Common
{
    /// <summary>
    /// Which rows an export holds: the selected series, every series, or all summary data.
    /// </summary>
    public enum ExportScope
    {
        SeriesOnly,
        AllSeries,
        AllData
    }
}
