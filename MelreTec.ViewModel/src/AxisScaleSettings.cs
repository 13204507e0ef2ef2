/*
 * Normalizes one axis's stored scale options into an immutable settings object and can write them
 * back. Every instance passes through the private constructor. It replaces missing or non-finite
 * values and, for a manual axis only, repairs a range its scale cannot show; an auto axis keeps
 * its stored range as given. Load picks the X or Y fields of a group, WithLogarithmic and FromAxis
 * rebuild through the same constructor, and PersistTo stores the result.
 */
namespace MelreTec.ViewModel;

using System;
using MelreTec.Common;
using MelreTec.Model;

public sealed class AxisScaleSettings
{
    private AxisScaleSettings(
        bool isLogarithmic,
        bool isAuto,
        double? min,
        double? max,
        double? sideMargin,
        double? majorStep,
        int? minorDivisions)
    {
        // Missing or non-finite bounds become 0 and 100. On a manual axis, logarithmic 0..0
        // becomes 1e-4..1e-3 and linear 5..3 becomes 5..6.
        var minimum = min is { } m && double.IsFinite(m) ? m : 0;
        var maximum = max is { } v && double.IsFinite(v) ? v : 100;
        if (!isAuto)
        {
            if (isLogarithmic)
            {
                if (minimum <= 0) minimum = 1e-4;
                if (maximum <= minimum) maximum = minimum * 10.0;
            }
            else if (maximum <= minimum)
            {
                maximum = minimum + 1;
            }
        }

        IsLogarithmic = isLogarithmic;
        IsAuto = isAuto;
        Min = minimum;
        Max = maximum;
        // Margin and step become 0 when missing, negative or non-finite; divisions default to 2
        // and are held within 2..100.
        SideMargin = FiniteNonNegative(sideMargin);
        MajorStep = FiniteNonNegative(majorStep);
        MinorDivisions = Math.Clamp(minorDivisions ?? 2, 2, 100);
    }

    public bool IsLogarithmic { get; }
    public bool IsAuto { get; }
    public double Min { get; }
    public double Max { get; }
    public double SideMargin { get; }
    public double MajorStep { get; }
    public int MinorDivisions { get; }

    public static AxisScaleSettings Default(bool isLogarithmic)
    {
        return new AxisScaleSettings(
            isLogarithmic,
            true,
            null,
            null,
            null,
            null,
            null);
    }

    public static AxisScaleSettings Load(
        MeasurementSummaryGroupData? group,
        bool isXAxis,
        AnalysisType analysisType)
    {
        if (group == null)
        {
            // With no group the axis is auto, and it is logarithmic only for SAOS analyses.
            return Default(analysisType == AnalysisType.SAOS);
        }

        // An axis counts as auto when the group has no custom scale for it.
        var settings = isXAxis
            ? new AxisScaleSettings(
                group.IsXScaleLogarithmic,
                !group.HasCustomXAxisScale,
                group.XAxisMin,
                group.XAxisMax,
                group.XAxisMargin,
                group.XAxisMajorStep,
                group.XAxisMinorDivisions)
            : new AxisScaleSettings(
                group.IsYScaleLogarithmic,
                !group.HasCustomYAxisScale,
                group.YAxisMin,
                group.YAxisMax,
                group.YAxisMargin,
                group.YAxisMajorStep,
                group.YAxisMinorDivisions);

        // A stress-growth Y axis is made logarithmic when the X data type mentions Inverse Kelvin,
        // whatever the stored Y setting.
        if (!isXAxis &&
            analysisType == AnalysisType.STRESS_GROWTH &&
            (group.XAxisDataType?.Contains("Inverse Kelvin") ?? false))
        {
            settings = settings.WithLogarithmic(true);
        }

        return settings;
    }

    /// <summary>
    /// Rebuilding through the constructor re-applies normalization, so switching a manual 0..100
    /// axis to logarithmic yields 1e-4..100.
    /// </summary>
    public AxisScaleSettings WithLogarithmic(bool isLogarithmic)
    {
        return new AxisScaleSettings(
            isLogarithmic,
            IsAuto,
            Min,
            Max,
            SideMargin,
            MajorStep,
            MinorDivisions);
    }

    public static AxisScaleSettings FromAxis(AxisViewModel axis)
    {
        return new AxisScaleSettings(
            axis.IsGraphScaleLogarithmic,
            axis.IsAxisScaleAuto,
            axis.AxisMin,
            axis.AxisMax,
            axis.SideMarginsValue,
            axis.AxisUnitsMajor,
            axis.DivisionsMinor);
    }

    public void PersistTo(MeasurementSummaryGroupData group, bool isXAxis)
    {
        // An auto axis stores a null margin and step and leaves the stored min and max untouched,
        // so earlier values there are kept.
        var sideMargin = IsAuto ? (double?)null : SideMargin;
        var majorStep = IsAuto ? (double?)null : MajorStep;

        if (isXAxis)
        {
            group.IsXScaleLogarithmic = IsLogarithmic;
            group.HasCustomXAxisScale = !IsAuto;
            if (!IsAuto)
            {
                group.XAxisMin = Min;
                group.XAxisMax = Max;
            }
            group.XAxisMargin = sideMargin;
            group.XAxisMajorStep = majorStep;
            group.XAxisMinorDivisions = MinorDivisions;
        }
        else
        {
            group.IsYScaleLogarithmic = IsLogarithmic;
            group.HasCustomYAxisScale = !IsAuto;
            if (!IsAuto)
            {
                group.YAxisMin = Min;
                group.YAxisMax = Max;
            }
            group.YAxisMargin = sideMargin;
            group.YAxisMajorStep = majorStep;
            group.YAxisMinorDivisions = MinorDivisions;
        }
    }

    private static double FiniteNonNegative(double? value)
    {
        return value is { } finite &&
               double.IsFinite(finite) &&
               finite >= 0
               ? finite
               : 0;
    }
}
