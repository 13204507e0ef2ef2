// Plain stand-in for the DevExpress WPF chart series and error-bar indicators. Nothing is drawn: a
// series keeps its data source, data members, appearance and indicators as set.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevExpress.Xpf.Charts
{
    public abstract class Series : Control
    {
        public static readonly DependencyProperty DataSourceProperty =
            DependencyProperty.Register(nameof(DataSource), typeof(object), typeof(Series));

        public static readonly DependencyProperty DisplayNameProperty =
            DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(Series));

        public static readonly DependencyProperty ArgumentDataMemberProperty =
            DependencyProperty.Register(nameof(ArgumentDataMember), typeof(string), typeof(Series));

        public static readonly DependencyProperty ValueDataMemberProperty =
            DependencyProperty.Register(nameof(ValueDataMember), typeof(string), typeof(Series));

        public static readonly DependencyProperty BrushProperty =
            DependencyProperty.Register(nameof(Brush), typeof(Brush), typeof(Series));

        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register(nameof(Visible), typeof(bool), typeof(Series),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ShowInLegendProperty =
            DependencyProperty.Register(nameof(ShowInLegend), typeof(bool), typeof(Series),
                new PropertyMetadata(true));

        public object DataSource
        {
            get => GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        public string DisplayName
        {
            get => (string)GetValue(DisplayNameProperty);
            set => SetValue(DisplayNameProperty, value);
        }

        public string ArgumentDataMember
        {
            get => (string)GetValue(ArgumentDataMemberProperty);
            set => SetValue(ArgumentDataMemberProperty, value);
        }

        public string ValueDataMember
        {
            get => (string)GetValue(ValueDataMemberProperty);
            set => SetValue(ValueDataMemberProperty, value);
        }

        public Brush Brush
        {
            get => (Brush)GetValue(BrushProperty);
            set => SetValue(BrushProperty, value);
        }

        public bool Visible
        {
            get => (bool)GetValue(VisibleProperty);
            set => SetValue(VisibleProperty, value);
        }

        public bool ShowInLegend
        {
            get => (bool)GetValue(ShowInLegendProperty);
            set => SetValue(ShowInLegendProperty, value);
        }

        public ScaleType ArgumentScaleType { get; set; }

        public ScaleType ValueScaleType { get; set; }

        public DataTemplate LegendMarkerTemplate { get; set; }
    }

    public abstract class XYSeries2D : Series
    {
        public XYSeries2D()
        {
            Indicators = new ObservableCollection<Indicator>();
        }

        public ObservableCollection<Indicator> Indicators { get; }
    }

    public class PointSeries2D : XYSeries2D
    {
        public Marker2DModel MarkerModel { get; set; }

        public int MarkerSize { get; set; }
    }

    public class LineSeries2D : XYSeries2D
    {
        public LineStyle LineStyle { get; set; }

        public bool MarkerVisible { get; set; }

        public int MarkerSize { get; set; }

        public bool ShowIsolatedPoints { get; set; }
    }

    public abstract class Indicator
    {
        public Brush Brush { get; set; }
    }

    public class DataSourceBasedErrorBars : Indicator
    {
        public string NegativeErrorDataMember { get; set; }

        public string PositiveErrorDataMember { get; set; }

        public ErrorBarDirection Direction { get; set; }

        public ErrorBarEndStyle EndStyle { get; set; }
    }

    public enum ErrorBarDirection
    {
        Both
    }

    public enum ErrorBarEndStyle
    {
        Cap
    }
}
