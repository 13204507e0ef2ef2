/*
 * Finds a plotting range for one axis from the finite X or Y values of enabled series.
 * ComputeRange takes the extremes, or in Robust mode with at least eight values the 5th and 95th
 * percentiles. It then runs domain clamping, range validation and padding, followed by clamping
 * and validation a second time. The second pass is needed because padding can push a linear
 * minimum below zero. HasData false means no usable value was found.
 */
namespace MelreTec.ViewModel;

using System;
using System.Collections.Generic;
using MelreTec.Model;

public static class GraphAutoScaleCalculator
{
    private const int RobustMinimumCount = 8;
    private const double RobustLowerPercentile = 0.05;
    private const double RobustUpperPercentile = 0.95;
    private const double PaddingRatio = 0.08;
    private const double MinimumPaddingFraction = 0.02;

    public static AutoScaleResult ComputeRange(
        IEnumerable<DataSeries>? dataSeries,
        bool isXAxis,
        AutoScaleMode mode,
        bool isLogarithmic,
        bool clampMinToZero)
    {
        // Only Robust mode keeps every value, since its percentiles need the sorted list.
        var values = mode == AutoScaleMode.Robust ? new List<double>() : null;
        var count = 0;
        double min = 0;
        double max = 0;
        var smallestPositive = double.PositiveInfinity;

        if (dataSeries != null)
        {
            foreach (var series in dataSeries)
            {
                if (series == null || !series.IsEnabled || series.Values == null)
                {
                    continue;
                }

                foreach (var point in series.Values)
                {
                    if (point == null)
                    {
                        continue;
                    }

                    var value = isXAxis ? point.XValue : point.YValue;
                    if (!double.IsFinite(value))
                    {
                        continue;
                    }

                    if (count == 0)
                    {
                        min = max = value;
                    }
                    else
                    {
                        if (value < min) min = value;
                        if (value > max) max = value;
                    }

                    // The smallest positive value is kept as the floor for a log axis whose data
                    // include zero or negatives.
                    if (value > 0 && value < smallestPositive)
                    {
                        smallestPositive = value;
                    }

                    count++;
                    values?.Add(value);
                }
            }
        }

        if (count == 0)
            return new AutoScaleResult(false, 0, 0, false);

        var usedRobust = values != null && count >= RobustMinimumCount;
        if (usedRobust)
        {
            values!.Sort();
            min = Percentile(values, 0, values.Count,
                RobustLowerPercentile);
            max = Percentile(values, 0, values.Count,
                RobustUpperPercentile);
            // If the percentiles coincide, as with mostly identical values, the full extremes are
            // used instead.
            if (max <= min)
            {
                min = values[0];
                max = values[^1];
            }
        }

        var logFloor = double.IsPositiveInfinity(smallestPositive)
            ? 1e-4
            : smallestPositive;
        // With robust scaling on a log axis and non-positive data, the floor becomes the 5th
        // percentile of the positive values when there are at least eight of them. This keeps a
        // single tiny positive outlier from setting the minimum.
        if (usedRobust && isLogarithmic && values![0] <= 0)
        {
            logFloor = RobustPositiveFloor(values, logFloor);
            min = Math.Max(min, logFloor);
        }

        ApplyDomain(ref min, ref max, isLogarithmic, clampMinToZero, logFloor);
        EnsureValidRange(ref min, ref max, isLogarithmic);
        AddPadding(ref min, ref max, isLogarithmic);
        ApplyDomain(ref min, ref max, isLogarithmic, clampMinToZero, logFloor);
        EnsureValidRange(ref min, ref max, isLogarithmic);

        return new AutoScaleResult(true, min, max, usedRobust);
    }

    private static void AddPadding(
        ref double min,
        ref double max,
        bool isLogarithmic)
    {
        // Log padding is multiplicative, widening each end by 8% in ratio. Linear padding is the
        // larger of 8% of the span and 2% of the largest magnitude, so 10..10 becomes 9.8..10.2
        // and 0..100 becomes -8..108.
        if (isLogarithmic)
        {
            min = min / (1.0 + PaddingRatio);
            max *= 1.0 + PaddingRatio;
            return;
        }

        var span = Math.Abs(max - min);
        var magnitude = Math.Max(Math.Abs(min), Math.Abs(max));
        var padding = Math.Max(span * PaddingRatio,
            MinimumPaddingFraction * magnitude);
        min -= padding;
        max += padding;
    }

    private static void ApplyDomain(
        ref double min,
        ref double max,
        bool isLogarithmic,
        bool clampMinToZero,
        double logFloor)
    {
        // Runs both before and after padding; with clampMinToZero, the padded -8 from 0..100 goes
        // back to 0.
        if (clampMinToZero && min < 0)
        {
            min = 0.0;
        }

        if (isLogarithmic)
        {
            if (min <= 0)
            {
                min = logFloor;
            }

            if (max <= min)
            {
                max = min * 10.0;
            }
        }
    }

    private static void EnsureValidRange(
        ref double min,
        ref double max,
        bool isLogarithmic)
    {
        if (!double.IsFinite(min))
        {
            min = isLogarithmic ? 1e-4 : 0.0;
        }

        if (!double.IsFinite(max))
        {
            max = isLogarithmic ? min * 10.0 : min + 1.0;
        }

        if (isLogarithmic)
        {
            if (min <= 0) min = 1e-4;
            if (max <= min) max = min * 10.0;
        }
        else if (max <= min)
        {
            // A collapsed linear range grows by 20% of |min|, or by 0.2 when min is 0.
            max = min + Math.Abs(min) * 0.2;
            if (max <= min) max = min + 0.2;
        }
    }

    private static double RobustPositiveFloor(
        List<double> sortedValues,
        double smallestPositive)
    {
        var firstPositive = sortedValues.FindIndex(value => value > 0);
        var positiveCount = firstPositive < 0
            ? 0
            : sortedValues.Count - firstPositive;
        if (positiveCount < RobustMinimumCount)
            return smallestPositive;

        return Percentile(sortedValues, firstPositive, positiveCount,
            RobustLowerPercentile);
    }

    private static double Percentile(
        List<double> sortedValues,
        int start,
        int count,
        double percentile)
    {
        // Linear interpolation between neighbours within the slice that begins at start. For
        // example, with 20 values and 0.05, position 0.95 gives v0 + 0.95 × (v1 − v0).
        var position = percentile * (count - 1);
        var low = start + (int)Math.Floor(position);
        var high = start + (int)Math.Ceiling(position);
        if (high == low) return sortedValues[low];

        return sortedValues[low] +
            ((sortedValues[high] - sortedValues[low]) *
                (position - Math.Floor(position)));
    }
}
