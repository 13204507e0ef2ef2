/*
 * Turns a ReportChartData into one SVG string. It drops points that cannot be placed on the
 * chart's scales and measures the legend to size the canvas. It then builds an AxisScale for each
 * axis and appends the title, the grid and tick labels, the plot frame, the axis titles, the
 * clipped series and the legend, in that order, so later elements paint over earlier ones. The
 * local MapX/MapY closures capture both scales and the plot bounds, and the drawing helpers
 * receive those closures instead of recomputing positions. All numbers pass through F and all
 * captions through Escape; each call uses its own StringBuilder and shares no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GaldeBex;

// Builds a standalone SVG document for a report chart: an x/y plot area with axis
// and point scaling, log-scale support, gridlines, series markers, error bars, an
// optional fitted regression line and a legend beneath the plot.
public static class SvgChartBuilder
{
    /// <summary>
    /// Width is fixed for every document. Height is only the minimum canvas height for charts,
    /// because Build can grow the canvas for tall legends, while the placeholder document always
    /// uses it unchanged.
    /// </summary>
    private const double Width = 1200;
    private const double Height = 540;
    private const double MarginLeft = 92;
    private const double MarginRight = 28;
    private const double MarginTop = 54;
    /// <summary>
    /// The plot keeps at least this height however many legend rows are needed; the canvas grows
    /// instead of the plot shrinking below it.
    /// </summary>
    private const double MinPlotHeight = 260;
    /// <summary>
    /// The band below the plot that holds tick labels and the x-axis title; the legend's first row
    /// sits 18 px below this band.
    /// </summary>
    private const double AxisTitleBand = 44;
    private const double LegendRowHeight = 26;
    /// <summary>
    /// MeasureLegendRows and AppendLegend both size items from these three values, so they must
    /// stay shared; if the two sizing rules disagree, the legend can wrap into more rows than the
    /// canvas was sized for.
    /// </summary>
    private const double LegendCharWidth = 8.2;
    private const double LegendSwatchWidth = 34;
    private const double LegendItemGap = 26;

    /// <summary>
    /// Ink is used for text, Rule for the frame, tick marks and the placeholder caption, and the
    /// two grid colors for major and minor gridlines.
    /// </summary>
    private const string InkColor = "#1a1d21";
    private const string RuleColor = "#8d949c";
    private const string MajorGridColor = "#dde1e6";
    private const string MinorGridColor = "#eef0f3";

    // Returns an SVG document rendering the supplied series.  When no chart data is
    // supplied, or no series has a drawable point, a placeholder document with a
    // "No chart data available" caption is returned.
    public static string Build(ReportChartData chart)
    {
        bool hasData = chart is not null
            && chart.Series.Count > 0
            && chart.Series.Any(s => s.Points.Count > 0);

        // A null chart, an empty series list or series with no points at all yields the
        // placeholder.
        if (!hasData)
        {
            return NoDataSvg();
        }

        // Keep only the points that can actually be placed on this chart's scales.
        var series = chart!.Series
            .Select(s => (Series: s, Points: s.Points
                .Where(p => IsDrawable(p, chart.XLogarithmic, chart.YLogarithmic))
                .ToList()))
            .Where(s => s.Points.Count > 0)
            .ToList();

        // Every remaining point was NaN, infinite or non-positive on a log axis, so nothing can be
        // plotted.
        if (series.Count == 0)
        {
            return NoDataSvg();
        }

        // The available width equals the plot span (plotLeft to plotRight), the same span
        // AppendLegend wraps within, so the measured row count matches the drawn one.
        int legendRows = MeasureLegendRows(series.Select(s => s.Series.SeriesName).ToList(), Width - MarginLeft - MarginRight);

        // The area below the plot holds the tick labels, the x-axis title and the legend
        // rows; the canvas grows taller when the legend needs more room than the default
        // height leaves for a plot of minimum height.
        double plotTop = MarginTop;
        // Example: one legend row gives 44 + 26 + 26 = 96, so totalHeight = max(540, 54 + 260 +
        // 96) = 540 and plotBottom = 444. Up to six rows fit the default height; eight rows give
        // 278, so totalHeight = 592 and plotBottom = 314, which keeps the plot at exactly 260.
        double legendAreaHeight = AxisTitleBand + 26.0 + legendRows * LegendRowHeight;
        double totalHeight = Math.Max(Height, MarginTop + MinPlotHeight + legendAreaHeight);
        double plotBottom = totalHeight - legendAreaHeight;

        var svg = new StringBuilder(64 * 1024);
        svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ")
           .Append(F(Width)).Append(' ').Append(F(totalHeight)).Append("\" font-family=\"inherit\" role=\"img\">");

        double plotLeft = MarginLeft;
        double plotRight = Width - MarginRight;

        // With AutoScale on, the explicit bounds are ignored and BuildAxis pads and rounds the
        // range from the data alone.
        var xAxis = BuildAxis(
            chart.XLogarithmic,
            chart.AutoScale ? null : chart.XMin,
            chart.AutoScale ? null : chart.XMax,
            series.SelectMany(s => s.Points).Select(p => p.X));
        // For series that show error bars, the y range also covers the whisker ends, so bars that
        // reach past the points still fall inside the axis. WhiskerExtents leaves out a
        // non-positive lower end on a log axis.
        var yAxis = BuildAxis(
            chart.YLogarithmic,
            chart.AutoScale ? null : chart.YMin,
            chart.AutoScale ? null : chart.YMax,
            series.SelectMany(s => s.Points).Select(p => p.Y)
                .Concat(series.Where(s => s.Series.ShowErrorbar)
                    .SelectMany(s => s.Points)
                    .Where(p => !double.IsNaN(p.ErrorValue))
                    .SelectMany(p => WhiskerExtents(p, chart.YLogarithmic))));

        // Maps a data-space value onto pixel space (y is flipped - SVG grows downward).
        double MapX(double v) => plotLeft + ((Transform(v, xAxis.Logarithmic) - xAxis.TMin) / (xAxis.TMax - xAxis.TMin) * (plotRight - plotLeft));
        // Example: with TMin 0, TMax 10, plotTop 54 and plotBottom 444, the value 10 maps to 54
        // and the value 0 maps to 444. BuildAxis widens a zero-width range, so the divisor here is
        // not zero.
        double MapY(double v) => plotBottom - ((Transform(v, yAxis.Logarithmic) - yAxis.TMin) / (yAxis.TMax - yAxis.TMin) * (plotBottom - plotTop));

        if (!string.IsNullOrWhiteSpace(chart.Title))
        {
            // The title baseline at y = 32 sits inside the 54 px top margin, centred over the
            // plot.
            svg.Append("<text x=\"").Append(F((plotLeft + plotRight) / 2.0)).Append("\" y=\"").Append(F(32)).Append("\" text-anchor=\"middle\" font-size=\"22\" font-weight=\"600\" fill=\"")
               .Append(InkColor).Append("\">").Append(Escape(chart.Title)).Append("</text>");
        }

        // The grid goes down first so that the frame, the series and the markers paint over it.
        AppendGridAndTicks(svg, xAxis, yAxis, plotLeft, plotTop, plotRight, plotBottom, MapX, MapY);

        svg.Append("<rect x=\"").Append(F(plotLeft)).Append("\" y=\"").Append(F(plotTop)).Append("\" width=\"").Append(F(plotRight - plotLeft))
           .Append("\" height=\"").Append(F(plotBottom - plotTop)).Append("\" fill=\"none\" stroke=\"")
           .Append(RuleColor).Append("\" stroke-width=\"1\"/>");

        if (!string.IsNullOrWhiteSpace(chart.XAxisTitle))
        {
            // This baseline lies between the tick labels (plotBottom + 24) and the legend's first
            // row (plotBottom + 62).
            svg.Append("<text x=\"").Append(F((plotLeft + plotRight) / 2.0)).Append("\" y=\"").Append(F(plotBottom + 52)).Append("\" text-anchor=\"middle\" font-size=\"18\" fill=\"")
               .Append(InkColor).Append("\">").Append(Escape(chart.XAxisTitle)).Append("</text>");
        }

        if (!string.IsNullOrWhiteSpace(chart.YAxisTitle))
        {
            double titleY = (plotTop + plotBottom) / 2.0;
            // Rotating by -90 degrees about (22, titleY) makes the title read bottom to top,
            // centred on the plot's vertical middle inside the left margin.
            svg.Append("<text x=\"22\" y=\"").Append(F(titleY)).Append("\" text-anchor=\"middle\" font-size=\"18\" fill=\"")
               .Append(InkColor).Append("\" transform=\"rotate(-90 22 ").Append(F(titleY)).Append(")\">")
               .Append(Escape(chart.YAxisTitle)).Append("</text>");
        }

        // Series are drawn inside this clip, so lines, markers and whiskers beyond an explicit
        // axis bound are cut at the frame instead of spilling into the margins.
        svg.Append("<clipPath id=\"plotClip\"><rect x=\"").Append(F(plotLeft)).Append("\" y=\"").Append(F(plotTop)).Append("\" width=\"")
           .Append(F(plotRight - plotLeft)).Append("\" height=\"").Append(F(plotBottom - plotTop)).Append("\"/></clipPath>");
        svg.Append("<g clip-path=\"url(#plotClip)\">");
        foreach (var s in series)
        {
            AppendSeries(svg, s.Series, s.Points, MapX, MapY, xAxis, yAxis);
        }
        svg.Append("</g>");

        // Example: the legend top is plotBottom + 62. With r rows, the last row sits at plotBottom
        // + 36 + 26r, which stays inside the 70 + 26r reserved below the plot.
        AppendLegend(svg, series.Select(s => s.Series).ToList(), plotLeft, plotRight, plotBottom + AxisTitleBand + 18);

        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Yields the whisker ends used to widen the y range. Example: Y = 2 and error 3 on a log axis
    /// skips the lower end -1 and yields only 5; on a linear axis it yields -1 and 5. A zero error
    /// yields nothing. This matches the clamping in AppendSeries.
    /// </summary>
    private static IEnumerable<double> WhiskerExtents(ReportChartPointData point, bool logarithmic)
    {
        double error = Math.Abs(point.ErrorValue);
        if (error <= 0)
        {
            yield break;
        }

        double low = point.Y - error;
        if (!logarithmic || low > 0)
        {
            yield return low;
        }

        yield return point.Y + error;
    }

    // An axis range in "transformed" space - the data variable itself for a linear axis,
    // log10 of the variable for a logarithmic one.
    internal sealed class AxisScale
    {
        public bool Logarithmic;
        public double Min;     // data-space lower value of the axis range
        public double Max;     // data-space upper value of the axis range
        public double TMin;    // transformed lower bound
        public double TMax;    // transformed upper bound
        /// <summary>
        /// Tick values are stored in data space, not in transformed space, so they go straight
        /// through MapX/MapY and FormatTick.
        /// </summary>
        public List<double> MajorTicks = new();
        public List<double> MinorTicks = new();
    }

    // Builds an axis range with its tick positions: nice-number linear ticks with five
    // minor steps per major step, or integer powers of 10 as majors with 2-9 x those
    // powers as minors on a logarithmic axis.
    internal static AxisScale BuildAxis(bool logarithmic, double? explicitMin, double? explicitMax, IEnumerable<double> values)
    {
        var valueList = values.ToList();
        // Min and Max throw on an empty sequence; Build only calls this after at least one
        // drawable point has survived filtering.
        double min = valueList.Min();
        double max = valueList.Max();
        double rangeMin = explicitMin ?? min;
        double rangeMax = explicitMax ?? max;
        // A fixed bound keeps its exact value: it is neither padded nor rounded out to a tick or a
        // decade.
        bool minFixed = explicitMin.HasValue;
        bool maxFixed = explicitMax.HasValue;

        if (logarithmic)
        {
            if (rangeMin <= 0)
            {
                // A non-positive bound cannot be logged. It falls back to the smallest positive
                // value (or 0.001 if there is none) and is then treated as free, so it is rounded
                // to a decade. Example: an explicit min of 0 with values 3 and 40 becomes 3, and
                // the axis then starts at 1.
                rangeMin = valueList.Where(v => v > 0).DefaultIfEmpty(0.001).Min();
                minFixed = false;
            }
            if (rangeMax <= 0)
            {
                // Likewise, a non-positive max becomes the largest positive value, or 1 if there
                // is none.
                rangeMax = valueList.Where(v => v > 0).DefaultIfEmpty(1).Max();
                maxFixed = false;
            }
        }
        // Reversed explicit bounds are swapped, so everything below can assume min <= max.
        if (rangeMin > rangeMax)
        {
            (rangeMin, rangeMax) = (rangeMax, rangeMin);
        }

        var axis = new AxisScale { Logarithmic = logarithmic };

        if (logarithmic)
        {
            double lo = Math.Log10(rangeMin);
            double hi = Math.Log10(rangeMax);
            if (!minFixed)
            {
                // Free bounds snap outward to whole decades. Example: values 3..40 give log values
                // 0.477..1.602, hence lo = 0 and hi = 2, an axis from 1 to 100. The 1e-9 nudges
                // keep an exact power such as 100, whose log may land a hair above or below 2,
                // from being pushed out a decade.
                lo = Math.Floor(lo + 1e-9);
            }
            if (!maxFixed)
            {
                hi = Math.Ceiling(hi - 1e-9);
            }
            // A single decade would give a zero span. Example: all values equal to 10 give lo = hi
            // = 1, which widens to 0..2, that is, 1..100.
            if (Math.Abs(hi - lo) < 1e-9)
            {
                lo -= 1;
                hi += 1;
            }
            axis.Min = Math.Pow(10, lo);
            axis.Max = Math.Pow(10, hi);
            axis.TMin = lo;
            axis.TMax = hi;

            ComputeLogTicks(axis);
        }
        else
        {
            if (Math.Abs(rangeMax - rangeMin) < 1e-12)
            {
                // A zero-width range is padded by 10% of its value, or by 1 around zero. Example:
                // 50 becomes 45..55, and 0 becomes -1..1.
                double pad = Math.Abs(rangeMin) > 1e-12 ? Math.Abs(rangeMin) * 0.1 : 1.0;
                rangeMin -= pad;
                rangeMax += pad;
            }
            else if (!minFixed && !maxFixed)
            {
                // The 5% padding applies only when neither bound is fixed. Example: 0..100 becomes
                // -5..105.
                double pad = (rangeMax - rangeMin) * 0.05;
                rangeMin -= pad;
                rangeMax += pad;
            }

            // Example: -5..105 gives span NiceNumber(110) = 200 and interval NiceNumber(33.3,
            // round) = 50, so the ticks are -50, 0, 50, 100, 150. Free bounds then widen to
            // -50..150, with minor ticks every 10.
            var baseTicks = ComputeLinearTicks(rangeMin, rangeMax, 7);
            if (!minFixed)
            {
                // Free bounds extend to the outermost ticks so the range ends on a gridline. A
                // fixed bound keeps its exact value, and ticks beyond it are dropped by the filter
                // below.
                rangeMin = Math.Min(rangeMin, baseTicks.First());
            }
            if (!maxFixed)
            {
                rangeMax = Math.Max(rangeMax, baseTicks.Last());
            }

            axis.Min = rangeMin;
            axis.Max = rangeMax;
            axis.TMin = rangeMin;
            axis.TMax = rangeMax;
            axis.MajorTicks = baseTicks.Where(t => t >= rangeMin - 1e-12 && t <= rangeMax + 1e-12).ToList();

            // Falls back to the full range as the step when only one tick was produced.
            double step = baseTicks.Count > 1 ? (baseTicks[1] - baseTicks[0]) : (rangeMax - rangeMin);
            double minorStep = step / 5.0;
            // Minors start at the first base tick, which can lie below a fixed minimum, so each
            // candidate is checked against rangeMin. Values within minorStep/100 of a major are
            // skipped, which absorbs the drift from repeated addition.
            for (double v = baseTicks.First(); v <= rangeMax + 1e-12; v += minorStep)
            {
                if (v >= rangeMin - 1e-12 && !axis.MajorTicks.Any(mt => Math.Abs(mt - v) < minorStep / 100.0))
                {
                    axis.MinorTicks.Add(v);
                }
            }
        }

        return axis;
    }

    // Computes evenly spaced ticks covering [min, max] at a round interval
    // (1, 2, 5 or 10 x 10^n) chosen for roughly targetCount ticks.
    public static List<double> ComputeLinearTicks(double min, double max, int targetCount)
    {
        // Clamping keeps targetCount - 1 from being zero or negative in the division below.
        if (targetCount < 2) targetCount = 2;
        // The span is rounded up to a round number first, and the interval is then rounded to the
        // nearest round number.
        double span = NiceNumber(max - min, false);
        double interval = NiceNumber(span / (targetCount - 1), true);
        double start = Math.Floor(min / interval) * interval;
        double end = Math.Ceiling(max / interval) * interval;
        var ticks = new List<double>();
        // The extra half interval keeps floating-point drift from dropping the last tick, which
        // sits at end.
        for (double v = start; v <= end + interval / 2.0; v += interval)
        {
            // Accumulated error can leave a tiny residue where zero belongs; snapping it makes the
            // label read 0 instead of being formatted with an exponent by FormatTick.
            ticks.Add(Math.Abs(v) < interval * 1e-9 ? 0.0 : v);
        }
        return ticks;
    }

    private static double NiceNumber(double value, bool round)
    {
        // For non-positive, NaN or infinite input it returns 1, so callers still get a usable
        // positive interval.
        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
        {
            return 1;
        }
        double exponent = Math.Floor(Math.Log10(value));
        double fraction = value / Math.Pow(10, exponent);
        // With round set, the fraction goes to the nearest of 1, 2, 5 or 10 using midpoints 1.5, 3
        // and 7; otherwise it goes to the smallest of them that is not below the fraction.
        // Example: 33.3 has exponent 1 and fraction 3.33, so it rounds to 5, giving 50.
        double nice = round
            ? (fraction < 1.5 ? 1 : fraction < 3 ? 2 : fraction < 7 ? 5 : 10)
            : (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10);
        return nice * Math.Pow(10, exponent);
    }

    // Integer powers of 10 are majors, 2-9 x each power are minors, both restricted
    // to the axis range.
    private static void ComputeLogTicks(AxisScale axis)
    {
        // The loop starts one decade below a non-integer TMin so that minors in that partial
        // decade are still found. Example: a fixed min of 3 gives TMin 0.477; 1 is not a major,
        // but 3 through 9 are kept as minors.
        int start = (int)Math.Floor(axis.TMin - 1e-9);
        int end = (int)Math.Ceiling(axis.TMax + 1e-9);
        for (int e = start; e <= end; e++)
        {
            double poweredValue = Math.Pow(10, e);
            // Only integer exponents inside the range become majors.
            if (e >= axis.TMin - 1e-9 && e <= axis.TMax + 1e-9)
            {
                axis.MajorTicks.Add(poweredValue);
            }
            // Minors are generated for every visited decade, whether or not its power of ten lies
            // in range.
            for (int m = 2; m <= 9; m++)
            {
                double minorValue = m * poweredValue;
                double t = Math.Log10(minorValue);
                if (t >= axis.TMin - 1e-9 && t <= axis.TMax + 1e-9)
                {
                    axis.MinorTicks.Add(minorValue);
                }
            }
        }
    }

    private static void AppendGridAndTicks(
        StringBuilder svg,
        AxisScale xAxis,
        AxisScale yAxis,
        double plotLeft,
        double plotTop,
        double plotRight,
        double plotBottom,
        Func<double, double> mapX,
        Func<double, double> mapY)
    {
        // All minor lines are drawn before any major line, so majors paint over minors where they
        // cross.
        foreach (var minor in xAxis.MinorTicks)
        {
            double x = mapX(minor);
            svg.Append("<line x1=\"").Append(F(x)).Append("\" y1=\"").Append(F(plotTop)).Append("\" x2=\"").Append(F(x)).Append("\" y2=\"").Append(F(plotBottom))
               .Append("\" stroke=\"").Append(MinorGridColor).Append("\" stroke-width=\"1\"/>");
        }
        foreach (var minor in yAxis.MinorTicks)
        {
            double y = mapY(minor);
            svg.Append("<line x1=\"").Append(F(plotLeft)).Append("\" y1=\"").Append(F(y)).Append("\" x2=\"").Append(F(plotRight)).Append("\" y2=\"").Append(F(y))
               .Append("\" stroke=\"").Append(MinorGridColor).Append("\" stroke-width=\"1\"/>");
        }

        foreach (var major in xAxis.MajorTicks)
        {
            double x = mapX(major);
            svg.Append("<line x1=\"").Append(F(x)).Append("\" y1=\"").Append(F(plotTop)).Append("\" x2=\"").Append(F(x)).Append("\" y2=\"").Append(F(plotBottom))
               .Append("\" stroke=\"").Append(MajorGridColor).Append("\" stroke-width=\"1\"/>");
            // Each major gets a 6 px tick outside the frame, with its label 24 px below the frame,
            // centred.
            svg.Append("<line x1=\"").Append(F(x)).Append("\" y1=\"").Append(F(plotBottom)).Append("\" x2=\"").Append(F(x)).Append("\" y2=\"").Append(F(plotBottom + 6))
               .Append("\" stroke=\"").Append(RuleColor).Append("\" stroke-width=\"1\"/>");
            svg.Append("<text x=\"").Append(F(x)).Append("\" y=\"").Append(F(plotBottom + 24)).Append("\" text-anchor=\"middle\" font-size=\"15\" fill=\"")
               .Append(InkColor).Append("\">").Append(Escape(FormatTick(major))).Append("</text>");
        }

        foreach (var major in yAxis.MajorTicks)
        {
            double y = mapY(major);
            svg.Append("<line x1=\"").Append(F(plotLeft)).Append("\" y1=\"").Append(F(y)).Append("\" x2=\"").Append(F(plotRight)).Append("\" y2=\"").Append(F(y))
               .Append("\" stroke=\"").Append(MajorGridColor).Append("\" stroke-width=\"1\"/>");
            // Y labels are right-aligned 10 px left of the frame; the +5 roughly centres the text
            // vertically on its baseline.
            svg.Append("<line x1=\"").Append(F(plotLeft - 6)).Append("\" y1=\"").Append(F(y)).Append("\" x2=\"").Append(F(plotLeft)).Append("\" y2=\"").Append(F(y))
               .Append("\" stroke=\"").Append(RuleColor).Append("\" stroke-width=\"1\"/>");
            svg.Append("<text x=\"").Append(F(plotLeft - 10)).Append("\" y=\"").Append(F(y + 5)).Append("\" text-anchor=\"end\" font-size=\"15\" fill=\"")
               .Append(InkColor).Append("\">").Append(Escape(FormatTick(major))).Append("</text>");
        }
    }

    private static void AppendSeries(
        StringBuilder svg,
        ReportChartSeriesData series,
        List<ReportChartPointData> points,
        Func<double, double> mapX,
        Func<double, double> mapY,
        AxisScale xAxis,
        AxisScale yAxis)
    {
        string strokeHex = ArgbToHex(series.ColorArgb);
        // An unset marker size falls back to 10 px for sizing markers and error-bar caps;
        // line series with no marker size draw no markers.
        int markerSize = series.MarkerSize > 0 ? series.MarkerSize : 10;
        // Example: marker size 4 gives radius 2.5 (the floor), and size 10 gives radius 5.
        double markerRadius = Math.Max(2.5, markerSize / 2.0);

        if (series.ShowErrorbar)
        {
            // Caps are at least 3 px each side of the bar, so they stay visible for small markers.
            double capHalf = Math.Max(3, markerRadius);
            foreach (var point in points)
            {
                double errorSize = Math.Abs(point.ErrorValue);
                if (errorSize <= 0)
                {
                    // A zero error draws no bar for that point.
                    continue;
                }
                double px = mapX(point.X);
                double upper = point.Y + errorSize;
                double lower = point.Y - errorSize;
                if (yAxis.Logarithmic && lower <= 0)
                {
                    // On a log axis, a lower end at or below zero is clamped to the point itself,
                    // so the bar is drawn only upward and its lower cap sits on the point.
                    // WhiskerExtents leaves the same end out of the y range.
                    lower = point.Y;
                }
                double pyUpper = mapY(upper);
                double pyLower = mapY(lower);
                svg.Append("<line x1=\"").Append(F(px)).Append("\" y1=\"").Append(F(pyUpper)).Append("\" x2=\"").Append(F(px)).Append("\" y2=\"").Append(F(pyLower))
                   .Append("\" stroke=\"").Append(strokeHex).Append("\" stroke-width=\"1.2\"/>");
                svg.Append("<line x1=\"").Append(F(px - capHalf)).Append("\" y1=\"").Append(F(pyUpper)).Append("\" x2=\"").Append(F(px + capHalf)).Append("\" y2=\"")
                   .Append(F(pyUpper)).Append("\" stroke=\"").Append(strokeHex).Append("\" stroke-width=\"1.2\"/>");
                svg.Append("<line x1=\"").Append(F(px - capHalf)).Append("\" y1=\"").Append(F(pyLower)).Append("\" x2=\"").Append(F(px + capHalf)).Append("\" y2=\"")
                   .Append(F(pyLower)).Append("\" stroke=\"").Append(strokeHex).Append("\" stroke-width=\"1.2\"/>");
            }
        }

        // Error bars are drawn first, then the line, markers and fit, so each later layer paints
        // over the earlier ones. The path joins points in list order, not sorted by x.
        if (series.IsLine && points.Count > 1)
        {
            var path = new StringBuilder();
            for (int i = 0; i < points.Count; i++)
            {
                path.Append(i == 0 ? "M" : "L").Append(F(mapX(points[i].X))).Append(' ').Append(F(mapY(points[i].Y)));
            }
            // A thickness below 1, including 0, is raised to 1 px.
            double strokeWidth = Math.Max(1, series.LineThickness);
            svg.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"").Append(strokeHex).Append("\" stroke-width=\"")
               .Append(F(strokeWidth)).Append("\" stroke-linejoin=\"round\"/>");
        }

        // Non-line series always get markers, using the 10 px fallback when unset; line series get
        // markers only when they set MarkerSize.
        if (series.MarkerSize > 0 || !series.IsLine)
        {
            foreach (var point in points)
            {
                AppendMarker(svg, series.MarkerKind, mapX(point.X), mapY(point.Y), markerRadius, strokeHex);
            }
        }

        // The fit needs at least two points; a set whose x values are all equal is rejected inside
        // by the denominator check.
        if (series.ShowRegressionLine && points.Count > 1)
        {
            AppendRegressionLine(svg, points, mapX, mapY, xAxis, yAxis, strokeHex);
        }
    }

    // A least-squares linear fit computed in the chart's transformed space (log10 for
    // log axes, raw value for linear ones), drawn as a dashed line between the points'
    // minimum and maximum x values.
    private static void AppendRegressionLine(
        StringBuilder svg,
        List<ReportChartPointData> points,
        Func<double, double> mapX,
        Func<double, double> mapY,
        AxisScale xAxis,
        AxisScale yAxis,
        string strokeHex)
    {
        // Points were filtered by IsDrawable, so every value here is positive whenever its axis is
        // logarithmic.
        var xValues = points.Select(p => Transform(p.X, xAxis.Logarithmic)).ToList();
        var yValues = points.Select(p => Transform(p.Y, yAxis.Logarithmic)).ToList();
        double n = xValues.Count;
        double sumX = xValues.Sum();
        double sumY = yValues.Sum();
        double sumXY = xValues.Zip(yValues, (x, y) => x * y).Sum();
        double sumXX = xValues.Sum(x => x * x);
        // This is n squared times the variance of x, so it is zero when all x values are equal; a
        // vertical fit cannot be expressed and is skipped. Example: (1,2), (2,4), (3,6) give denom
        // 42 - 36 = 6, slope (84 - 72) / 6 = 2 and intercept 0.
        double denom = n * sumXX - sumX * sumX;
        if (Math.Abs(denom) < 1e-12)
        {
            return;
        }
        double slope = (n * sumXY - sumX * sumY) / denom;
        double intercept = (sumY - slope * sumX) / n;
        double fitMinT = xValues.Min();
        double fitMaxT = xValues.Max();
        double fitMinTy = slope * fitMinT + intercept;
        double fitMaxTy = slope * fitMaxT + intercept;

        // The endpoints return to data space because mapX/mapY apply the transform again. A fit on
        // log axes is therefore still a straight line on the plot.
        double px1 = mapX(InverseTransform(fitMinT, xAxis.Logarithmic));
        double py1 = mapY(InverseTransform(fitMinTy, yAxis.Logarithmic));
        double px2 = mapX(InverseTransform(fitMaxT, xAxis.Logarithmic));
        double py2 = mapY(InverseTransform(fitMaxTy, yAxis.Logarithmic));
        svg.Append("<line x1=\"").Append(F(px1)).Append("\" y1=\"").Append(F(py1)).Append("\" x2=\"").Append(F(px2)).Append("\" y2=\"").Append(F(py2))
           .Append("\" stroke=\"").Append(strokeHex).Append("\" stroke-width=\"1.5\" stroke-dasharray=\"7 5\"/>");
    }

    private static void AppendMarker(StringBuilder svg, string kind, double x, double y, double r, string strokeHex)
    {
        // Kinds match case-insensitively; a null or unknown kind falls through to a filled circle.
        // r is the half-size, so each shape spans about 2r.
        switch ((kind ?? string.Empty).ToUpperInvariant())
        {
            case "SQUARE":
                svg.Append("<rect x=\"").Append(F(x - r)).Append("\" y=\"").Append(F(y - r)).Append("\" width=\"").Append(F(2 * r))
                   .Append("\" height=\"").Append(F(2 * r)).Append("\" fill=\"").Append(strokeHex).Append("\"/>");
                break;
            case "TRIANGLE":
                // The triangle's apex sits r above the centre and its base r below it.
                svg.Append("<path d=\"M").Append(F(x)).Append(' ').Append(F(y - r)).Append("L").Append(F(x + r)).Append(' ').Append(F(y + r))
                   .Append("L").Append(F(x - r)).Append(' ').Append(F(y + r)).Append("Z\" fill=\"").Append(strokeHex).Append("\"/>");
                break;
            case "CROSS":
                svg.Append("<path d=\"M").Append(F(x - r)).Append(' ').Append(F(y - r)).Append("L").Append(F(x + r)).Append(' ').Append(F(y + r))
                   .Append("M").Append(F(x - r)).Append(' ').Append(F(y + r)).Append("L").Append(F(x + r)).Append(' ').Append(F(y - r))
                   .Append("\" stroke=\"").Append(strokeHex).Append("\" stroke-width=\"").Append(F(Math.Max(1.5, r / 2.0)))
                   .Append("\" fill=\"none\"/>");
                break;
            case "STAR":
                AppendStar(svg, x, y, r, strokeHex);
                break;
            case "RING":
                // The ring is drawn at 0.8 r with a stroke of at least 1.5 px and no fill.
                svg.Append("<circle cx=\"").Append(F(x)).Append("\" cy=\"").Append(F(y)).Append("\" r=\"").Append(F(r * 0.8))
                   .Append("\" fill=\"none\" stroke=\"").Append(strokeHex).Append("\" stroke-width=\"").Append(F(Math.Max(1.5, r / 2.5))).Append("\"/>");
                break;
            case "POLYGON":
                AppendRegularPolygon(svg, x, y, r, 5, strokeHex);
                break;
            case "CIRCLE":
            default:
                svg.Append("<circle cx=\"").Append(F(x)).Append("\" cy=\"").Append(F(y)).Append("\" r=\"").Append(F(r)).Append("\" fill=\"")
                   .Append(strokeHex).Append("\"/>");
                break;
        }
    }

    private static void AppendStar(StringBuilder svg, double x, double y, double r, string strokeHex)
    {
        var path = new StringBuilder();
        // Ten vertices 36 degrees apart alternate between the outer radius r and the inner 0.45 r,
        // starting straight up at -pi/2 because SVG y grows downward.
        for (int i = 0; i < 10; i++)
        {
            double angle = -Math.PI / 2.0 + i * Math.PI / 5.0;
            double radius = i % 2 == 0 ? r : r * 0.45;
            path.Append(i == 0 ? "M" : "L").Append(F(x + radius * Math.Cos(angle))).Append(' ').Append(F(y + radius * Math.Sin(angle)));
        }
        path.Append('Z');
        svg.Append("<path d=\"").Append(path).Append("\" fill=\"").Append(strokeHex).Append("\"/>");
    }

    private static void AppendRegularPolygon(StringBuilder svg, double x, double y, double r, int sides, string strokeHex)
    {
        var path = new StringBuilder();
        for (int i = 0; i < sides; i++)
        {
            // The first vertex points straight up; the polygon marker uses this with five sides.
            double angle = -Math.PI / 2.0 + i * 2.0 * Math.PI / sides;
            path.Append(i == 0 ? "M" : "L").Append(F(x + r * Math.Cos(angle))).Append(' ').Append(F(y + r * Math.Sin(angle)));
        }
        path.Append('Z');
        svg.Append("<path d=\"").Append(path).Append("\" fill=\"").Append(strokeHex).Append("\"/>");
    }

    private static string NoDataSvg()
    {
        // The placeholder always uses the default Height, since there is no legend to make room
        // for.
        return new StringBuilder()
            .Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(F(Width)).Append(' ').Append(F(Height))
            .Append("\" font-family=\"inherit\" role=\"img\">")
            .Append("<text x=\"").Append(F(Width / 2.0)).Append("\" y=\"").Append(F(Height / 2.0)).Append("\" text-anchor=\"middle\" font-size=\"20\" fill=\"")
            .Append(RuleColor).Append("\">No chart data available</text></svg>")
            .ToString();
    }

    // Approximate legend measure: swatch + 8.2 px/char + 26 px gap, wrapping onto as
    // many rows as it takes to keep every item within the available width.
    private static int MeasureLegendRows(List<string> names, double availableWidth)
    {
        int rows = 1;
        double rowWidth = 0;
        foreach (var name in names)
        {
            double itemWidth = LegendSwatchWidth + (name ?? string.Empty).Length * LegendCharWidth + LegendItemGap;
            // A null name counts as empty. An item that alone exceeds the width still takes a row,
            // because a row is only closed once it holds something. Example: 20-character names
            // are 224 px each, so four fit in 1080 px and the fifth wraps.
            if (rowWidth > 0 && rowWidth + itemWidth > availableWidth)
            {
                rows++;
                rowWidth = 0;
            }
            rowWidth += itemWidth;
        }
        return rows;
    }

    private static void AppendLegend(StringBuilder svg, List<ReportChartSeriesData> series, double left, double right, double top)
    {
        double x = left;
        double y = top;

        foreach (var s in series)
        {
            string name = s.SeriesName ?? string.Empty;
            double itemWidth = LegendSwatchWidth + name.Length * LegendCharWidth + LegendItemGap;
            // x > left and x + itemWidth > right are the same tests MeasureLegendRows applies to
            // its running row width, so both wrap at the same items.
            if (x > left && x + itemWidth > right)
            {
                x = left;
                y += LegendRowHeight;
            }

            string strokeHex = ArgbToHex(s.ColorArgb);
            if (s.IsLine)
            {
                svg.Append("<line x1=\"").Append(F(x)).Append("\" y1=\"").Append(F(y)).Append("\" x2=\"").Append(F(x + 24)).Append("\" y2=\"").Append(F(y))
                   .Append("\" stroke=\"").Append(strokeHex).Append("\" stroke-width=\"2\"/>");
            }
            // This follows the same marker rule as AppendSeries, so the legend swatch matches the
            // plotted series; the marker is centred on the 24 px line at radius 6.
            if (!s.IsLine || s.MarkerSize > 0)
            {
                AppendMarker(svg, s.MarkerKind, x + 12, y, 6, strokeHex);
            }
            svg.Append("<text x=\"").Append(F(x + LegendSwatchWidth)).Append("\" y=\"").Append(F(y + 5)).Append("\" font-size=\"15\" fill=\"")
               .Append(InkColor).Append("\">").Append(Escape(name)).Append("</text>");

            x += itemWidth;
        }
    }

    private static bool IsDrawable(ReportChartPointData point, bool xLog, bool yLog)
    {
        // NaN or infinite coordinates can never be placed, and non-positive values have no
        // logarithm on a log axis.
        if (double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.X) || double.IsInfinity(point.Y))
        {
            return false;
        }
        if (xLog && point.X <= 0)
        {
            return false;
        }
        if (yLog && point.Y <= 0)
        {
            return false;
        }
        return true;
    }

    private static double Transform(double value, bool logarithmic) => logarithmic ? Math.Log10(value) : value;
    private static double InverseTransform(double value, bool logarithmic) => logarithmic ? Math.Pow(10, value) : value;

    // Converts a packed 0xAARRGGBB int into an SVG "#RRGGBB" color (alpha is dropped).
    internal static string ArgbToHex(int argb)
    {
        // Masking after each shift discards the alpha byte, which also makes negative ints (alpha
        // of 0x80 or more) safe. Example: 0xFF3366CC gives "#3366cc" in lowercase.
        int r = (argb >> 16) & 0xFF;
        int g = (argb >> 8) & 0xFF;
        int b = argb & 0xFF;
        return string.Format(CultureInfo.InvariantCulture, "#{0:x2}{1:x2}{2:x2}", r, g, b);
    }

    internal static string FormatTick(double value)
    {
        double magnitude = Math.Abs(value);
        // Example: 250000 gives "2.5E+5" and 0.0005 gives "5E-4"; 12.345678 gives "12.34568", and
        // zero gives "0".
        if (magnitude != 0 && (magnitude >= 100000 || magnitude < 0.001))
        {
            return value.ToString("0.##E+0", CultureInfo.InvariantCulture);
        }
        return value.ToString("0.#####", CultureInfo.InvariantCulture);
    }

    // Invariant numeric formatting: SVG attribute values are dot-decimal.
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Escape(string text)
    {
        // Null and empty strings both give empty output.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // The ampersand is replaced first so the entities produced by the later replacements are
        // not escaped again.
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }
}
