// Plain stand-in for the DevExpress WPF chart's event arguments, handler types and position enums.
using System;
using System.Windows.Input;

namespace DevExpress.Xpf.Charts
{
    public delegate void AxisScaleChangedEventHandler(object sender, AxisScaleChangedEventArgs e);

    public delegate void QueryChartCursorEventHandler(object sender, QueryChartCursorEventArgs e);

    public delegate void XYDiagram2DZoomEventHandler(object sender, XYDiagram2DZoomEventArgs e);

    public delegate void XYDiagram2DScrollEventHandler(object sender, XYDiagram2DScrollEventArgs e);

    public class AxisScaleChangedEventArgs : EventArgs
    {
        public AxisScaleChangedEventArgs(Axis2D axis)
        {
            Axis = axis;
        }

        public Axis2D Axis { get; }
    }

    public class NumericScaleChangedEventArgs : AxisScaleChangedEventArgs
    {
        public NumericScaleChangedEventArgs(Axis2D axis, ValueChange<double> gridSpacingChange,
            ValueChange<double> gridAlignmentChange)
            : base(axis)
        {
            GridSpacingChange = gridSpacingChange;
            GridAlignmentChange = gridAlignmentChange;
        }

        public ValueChange<double> GridSpacingChange { get; }

        public ValueChange<double> GridAlignmentChange { get; }
    }

    /// <summary>
    /// The new value of a changed setting.
    /// </summary>
    public class ValueChange<T>
    {
        /// <summary>
        /// Only the new value is kept here, while DevExpress's ValueChange also exposes the old
        /// value.
        /// </summary>
        public ValueChange(T newValue)
        {
            NewValue = newValue;
        }

        public T NewValue { get; }
    }

    public class QueryChartCursorEventArgs : EventArgs
    {
        /// <summary>
        /// The cursor to show; a handler may replace it.
        /// </summary>
        public Cursor Cursor { get; set; }
    }

    /// <summary>
    /// The limits of an axis range after navigation.
    /// </summary>
    public class RangeInfo
    {
        public RangeInfo(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }

        public double Max { get; }
    }

    public class XYDiagram2DZoomEventArgs : EventArgs
    {
        public XYDiagram2DZoomEventArgs(RangeInfo newXRange, RangeInfo newYRange)
        {
            NewXRange = newXRange;
            NewYRange = newYRange;
        }

        public RangeInfo NewXRange { get; }

        public RangeInfo NewYRange { get; }
    }

    public class XYDiagram2DScrollEventArgs : EventArgs
    {
        public XYDiagram2DScrollEventArgs(RangeInfo newXRange, RangeInfo newYRange)
        {
            NewXRange = newXRange;
            NewYRange = newYRange;
        }

        public RangeInfo NewXRange { get; }

        public RangeInfo NewYRange { get; }
    }

    /// <summary>
    /// This enum and VerticalPosition each declare one member; DevExpress also has center,
    /// opposite-side and outside positions.
    /// </summary>
    public enum HorizontalPosition
    {
        Left
    }

    public enum VerticalPosition
    {
        Top
    }
}
