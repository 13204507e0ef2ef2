// Plain stand-in for the DevExpress WPF chart axes, their ranges and numeric scale options. Nothing is
// drawn or computed: an axis keeps the appearance and scale values set on it, and a range keeps the
// limits set through SetMinMaxValues until SetAuto clears them (there is no data to fit a range to).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevExpress.Xpf.Charts
{
    public abstract class Axis2D : Control
    {
        public static readonly DependencyProperty BrushProperty =
            DependencyProperty.Register(nameof(Brush), typeof(Brush), typeof(Axis2D));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(AxisLabel), typeof(Axis2D));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(AxisTitle), typeof(Axis2D));

        public static readonly DependencyProperty LogarithmicProperty =
            DependencyProperty.Register(nameof(Logarithmic), typeof(bool), typeof(Axis2D));

        public static readonly DependencyProperty LogarithmicBaseProperty =
            DependencyProperty.Register(nameof(LogarithmicBase), typeof(double), typeof(Axis2D),
                new PropertyMetadata(10.0));

        public static readonly DependencyProperty NumericScaleOptionsProperty =
            DependencyProperty.Register(nameof(NumericScaleOptions), typeof(NumericScaleOptionsBase), typeof(Axis2D));

        public Axis2D()
        {
            ActualWholeRange = new Range();
            ActualVisualRange = new Range();
        }

        public Brush Brush
        {
            get => (Brush)GetValue(BrushProperty);
            set => SetValue(BrushProperty, value);
        }

        public AxisLabel Label
        {
            get => (AxisLabel)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public AxisTitle Title
        {
            get => (AxisTitle)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public bool Logarithmic
        {
            get => (bool)GetValue(LogarithmicProperty);
            set => SetValue(LogarithmicProperty, value);
        }

        public double LogarithmicBase
        {
            get => (double)GetValue(LogarithmicBaseProperty);
            set => SetValue(LogarithmicBaseProperty, value);
        }

        public NumericScaleOptionsBase NumericScaleOptions
        {
            get => (NumericScaleOptionsBase)GetValue(NumericScaleOptionsProperty);
            set => SetValue(NumericScaleOptionsProperty, value);
        }

        public bool Interlaced { get; set; }

        public bool TickmarksVisible { get; set; }

        public bool TickmarksMinorVisible { get; set; }

        public bool GridLinesVisible { get; set; }

        public bool GridLinesMinorVisible { get; set; }

        public Brush GridLinesBrush { get; set; }

        public Brush GridLinesMinorBrush { get; set; }

        public LineStyle GridLinesLineStyle { get; set; }

        public LineStyle GridLinesMinorLineStyle { get; set; }

        public int MinorCount { get; set; }

        public Range ActualWholeRange { get; }

        public Range ActualVisualRange { get; }
    }

    public class AxisX2D : Axis2D
    {
    }

    public class AxisY2D : Axis2D
    {
    }

    public class AxisLabel : Control
    {
        public string TextPattern { get; set; }
    }

    /// <summary>
    /// An axis range: the limits set on it, or none (automatic).
    /// </summary>
    public class Range
    {
        public bool AutoSideMargins { get; set; } = true;

        public double SideMarginsValue { get; set; }

        /// <summary>
        /// The lower limit set, or null while the range is automatic.
        /// </summary>
        public object ActualMinValue { get; private set; }

        /// <summary>
        /// The upper limit set, or null while the range is automatic.
        /// </summary>
        public object ActualMaxValue { get; private set; }

        public void SetMinMaxValues(object minValue, object maxValue)
        {
            ActualMinValue = minValue;
            ActualMaxValue = maxValue;
        }

        public void SetAuto()
        {
            ActualMinValue = null;
            ActualMaxValue = null;
        }
    }

    public abstract class NumericScaleOptionsBase
    {
        public bool AutoGrid { get; set; } = true;

        public double GridSpacing { get; set; } = 1;
    }

    public class ContinuousNumericScaleOptions : NumericScaleOptionsBase
    {
    }

    public class ManualNumericScaleOptions : NumericScaleOptionsBase
    {
        public AggregateFunction AggregateFunction { get; set; }

        public double GridAlignment { get; set; } = 1;
    }

    public enum AggregateFunction
    {
        None
    }

    public enum ScaleType
    {
        Numerical
    }

    /// <summary>
    /// Line appearance: thickness, dash pattern and dash caps.
    /// </summary>
    public class LineStyle
    {
        public double Thickness { get; set; } = 1;

        public DashStyle DashStyle { get; set; }

        public PenLineCap DashCap { get; set; }
    }
}
