using DevExpress.Xpf.Charts;

namespace MelreTec.View
{
    /// <summary>
    /// Writes a resolved axis scale into a DevExpress axis, shared by the graph and the axis
    /// style preview.
    /// </summary>
    internal static class AxisScaleWriter
    {
        /// <summary>
        /// Fixes the whole and the visual range to min..max with the given side margin on each
        /// end, so the chart neither pads nor zooms on its own.
        /// </summary>
        public static void SetRange(Axis2D axis, double min, double max, double sideMargin)
        {
            axis.ActualWholeRange.AutoSideMargins = false;
            axis.ActualVisualRange.AutoSideMargins = false;
            axis.ActualWholeRange.SideMarginsValue = sideMargin;
            axis.ActualVisualRange.SideMarginsValue = sideMargin;
            axis.ActualWholeRange.SetMinMaxValues(min, max);
            axis.ActualVisualRange.SetMinMaxValues(min, max);
        }

        /// <summary>
        /// Draws the major grid at a fixed step instead of the automatic one. X keeps its points
        /// unaggregated, as the automatic options do.
        /// </summary>
        public static void SetManualGrid(Axis2D axis, double step)
        {
            if (axis is AxisX2D xAxis)
            {
                xAxis.NumericScaleOptions = new ManualNumericScaleOptions
                {
                    AutoGrid = false,
                    GridSpacing = step,
                    AggregateFunction = AggregateFunction.None
                };
            }
            else if (axis is AxisY2D yAxis)
            {
                yAxis.NumericScaleOptions = new ContinuousNumericScaleOptions { AutoGrid = false, GridSpacing = step };
            }
        }
    }
}
