/*
 * Turns axis settings and plotted series into a concrete AxisScale. Resolve keeps a manual range
 * as given, or asks GraphAutoScaleCalculator for a data range and passes it to WithAutoRange. With
 * no data it returns the unresolved scale with HasRange false. The other With methods adjust an
 * existing scale and return a copy through a with-expression.
 */
namespace MelreTec.ViewModel;

using System;
using System.Collections.Generic;
using MelreTec.Model;

public static class AxisScaleResolver
{
    public static AxisScale Resolve(
        AxisScaleSettings settings,
        IEnumerable<DataSeries> series,
        bool isXAxis,
        AutoScaleMode mode,
        bool clampMinToZero)
    {
        var isLog = settings.IsLogarithmic;

        if (!settings.IsAuto)
        {
            // A zero linear step falls back to a fifth of the span, so 0..100 gives 20.
            // Logarithmic steps are kept as stored.
            var majorStep = isLog || settings.MajorStep > 0
                ? settings.MajorStep
                : DefaultMajorStep(settings.Min, settings.Max);

            var sideMargin = isLog && settings.SideMargin > 1
                ? 0.1
                : settings.SideMargin;

            return new AxisScale(
                true,
                isLog,
                false,
                settings.Min,
                settings.Max,
                sideMargin,
                majorStep,
                settings.MinorDivisions);
        }

        var unresolved = AxisScale.Unresolved(settings);
        var computed = GraphAutoScaleCalculator.ComputeRange(
            series,
            isXAxis,
            mode,
            isLog,
            clampMinToZero);
        return computed.HasData
            ? WithAutoRange(unresolved, computed.Min, computed.Max)
            : unresolved;
    }

    public static AxisScale WithAutoRange(
        AxisScale scale,
        double min,
        double max)
    {
        var isLog = scale.IsLogarithmic;

        if (!double.IsFinite(min)) min = 0;
        if (!double.IsFinite(max)) max = 100;

        // An empty or inverted span is widened: linear 5..5 becomes 5..6, and logarithmic 5..5
        // becomes 5..50.
        if (max <= min)
        {
            max = isLog ? Math.Max(min * 10.0, 1e-4) : min + 1;
        }

        // A logarithmic minimum at or below zero moves to 1e-4, and the maximum is lifted a decade
        // above it if needed.
        if (isLog && min <= 0)
        {
            min = 1e-4;
            if (max <= min) max = min * 10.0;
        }

        return scale with
        {
            HasRange = true,
            Min = min,
            Max = max,
            SideMargin = AutoSideMargin(min, max, isLog),
        };
    }

    public static AxisScale WithZeroBaseline(
        AxisScale scale,
        double dataMin,
        double dataMax)
    {
        if (!scale.HasRange || !scale.IsAuto || scale.IsLogarithmic)
            return scale;

        // Applies only to ranged, auto, linear scales. The side margin is folded into the bounds
        // and then zeroed, and a side whose data never cross zero snaps to zero. For example, Min
        // 2, Max 10, margin 0.8 with data 3..9 gives 0..10.8.
        var min = dataMin >= 0
            ? 0
            : scale.Min - scale.SideMargin;
        var max = dataMax <= 0
            ? 0
            : scale.Max + scale.SideMargin;

        return scale with
        {
            Min = min,
            Max = max,
            SideMargin = 0.0,
        };
    }

    public static AxisScale WithLogSafePlaceholder(AxisScale scale)
    {
        var min = scale.Min > 0 ? scale.Min : 1e-4;
        var max = scale.Max <= min ? min * 10.0 : scale.Max;
        return scale with { HasRange = true, Min = min, Max = max };
    }

    /// <summary>
    /// The logarithmic margin is a fixed 0.1; the linear margin is 10% of the span, so 0..50 gives
    /// 5.
    /// </summary>
    public static double AutoSideMargin(
        double min,
        double max,
        bool isLogarithmic)
    {
        return isLogarithmic
            ? 0.1
            : Math.Abs(max - min) * 0.1;
    }

    public static double DefaultMajorStep(double min, double max)
    {
        return (max - min) / 5.0;
    }

    public static bool ClampsMinToZero(
        string? xAxisDataType,
        string? xAxisLabel)
    {
        // Case-insensitive substring test over the data type and label joined by a space; either
        // one may be null.
        var label = ((xAxisDataType ?? string.Empty) + " " +
            (xAxisLabel ?? string.Empty)).ToLowerInvariant();
        return label.Contains("concentration") ||
               label.Contains("shear rate") ||
               label.Contains("shear stress") ||
               label.Contains("segment");
    }
}
