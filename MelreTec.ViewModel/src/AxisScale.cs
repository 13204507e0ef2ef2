/*
 * An immutable axis scale value. Unresolved copies a settings snapshot with HasRange false, so the
 * scale only becomes usable once a resolver step sets a range.
 */
namespace MelreTec.ViewModel;

public readonly record struct AxisScale(
    bool HasRange,
    bool IsLogarithmic,
    bool IsAuto,
    double Min,
    double Max,
    double SideMargin,
    double MajorStep,
    int MinorDivisions)
{
    /// <summary>
    /// True only for a ranged, fixed (non-auto), linear axis.
    /// </summary>
    public bool HasManualGrid =>
        HasRange && !IsAuto && !IsLogarithmic;

    public static AxisScale Unresolved(AxisScaleSettings settings)
    {
        return new AxisScale(
            false,
            settings.IsLogarithmic,
            settings.IsAuto,
            settings.Min,
            settings.Max,
            settings.SideMargin,
            settings.MajorStep,
            settings.MinorDivisions);
    }
}
