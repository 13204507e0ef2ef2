// Plain stand-in for the DevExpress WPF chart diagram, pane and coordinate results. Nothing is laid out or
// drawn: the diagram keeps its axes, pane and series (as logical children), and coordinate mapping
// answers "not a number" because there is no plot area to map to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Charts
{
    [ContentProperty(nameof(Series))]
    public abstract class Diagram : Control
    {
        /// <summary>
        /// Both series source properties are only stored here. DevExpress builds one series per
        /// item of SeriesItemsSource from SeriesItemTemplate, but this stub never creates series
        /// from them.
        /// </summary>
        public static readonly DependencyProperty SeriesItemsSourceProperty =
            DependencyProperty.Register(nameof(SeriesItemsSource), typeof(IEnumerable), typeof(Diagram));

        public static readonly DependencyProperty SeriesItemTemplateProperty =
            DependencyProperty.Register(nameof(SeriesItemTemplate), typeof(DataTemplate), typeof(Diagram));

        private readonly List<object> _logicalSeries = new List<object>();

        protected Diagram()
        {
            Series = new ObservableCollection<Series>();
            Series.CollectionChanged += OnSeriesChanged;
        }

        public ObservableCollection<Series> Series { get; }

        public IEnumerable SeriesItemsSource
        {
            get => (IEnumerable)GetValue(SeriesItemsSourceProperty);
            set => SetValue(SeriesItemsSourceProperty, value);
        }

        public DataTemplate SeriesItemTemplate
        {
            get => (DataTemplate)GetValue(SeriesItemTemplateProperty);
            set => SetValue(SeriesItemTemplateProperty, value);
        }

        /// <summary>
        /// Adds or removes a child of the diagram in the logical tree.
        /// </summary>
        protected static void OnLogicalChildChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var diagram = (Diagram)d;
            if (e.OldValue != null)
            {
                diagram.RemoveLogicalChild(e.OldValue);
            }
            if (e.NewValue != null)
            {
                diagram.AddLogicalChild(e.NewValue);
            }
        }

        private void OnSeriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Clear reports no old items, so the children are taken from the diagram's own list.
            foreach (object item in _logicalSeries.ToArray())
            {
                if (!Series.Contains((Series)item))
                {
                    _logicalSeries.Remove(item);
                    RemoveLogicalChild(item);
                }
            }
            foreach (Series item in Series)
            {
                if (!_logicalSeries.Contains(item))
                {
                    _logicalSeries.Add(item);
                    AddLogicalChild(item);
                }
            }
        }
    }

    public class XYDiagram2D : Diagram
    {
        public static readonly DependencyProperty AxisXProperty =
            DependencyProperty.Register(nameof(AxisX), typeof(AxisX2D), typeof(XYDiagram2D),
                new PropertyMetadata(null, OnLogicalChildChanged));

        public static readonly DependencyProperty AxisYProperty =
            DependencyProperty.Register(nameof(AxisY), typeof(AxisY2D), typeof(XYDiagram2D),
                new PropertyMetadata(null, OnLogicalChildChanged));

        public static readonly DependencyProperty DefaultPaneProperty =
            DependencyProperty.Register(nameof(DefaultPane), typeof(Pane), typeof(XYDiagram2D),
                new PropertyMetadata(null, OnLogicalChildChanged));

        public static readonly DependencyProperty EnableAxisXNavigationProperty =
            DependencyProperty.Register(nameof(EnableAxisXNavigation), typeof(bool?), typeof(XYDiagram2D));

        public static readonly DependencyProperty EnableAxisYNavigationProperty =
            DependencyProperty.Register(nameof(EnableAxisYNavigation), typeof(bool?), typeof(XYDiagram2D));

        public XYDiagram2D()
        {
            AxisX = new AxisX2D();
            AxisY = new AxisY2D();
            DefaultPane = new Pane();
        }

        /// <summary>
        /// Zoom and Scroll are never raised by this stub, so their handlers do not run; DevExpress
        /// raises them when the user zooms or scrolls the diagram.
        /// </summary>
        public event XYDiagram2DZoomEventHandler Zoom;

        public event XYDiagram2DScrollEventHandler Scroll;

        public AxisX2D AxisX
        {
            get => (AxisX2D)GetValue(AxisXProperty);
            set => SetValue(AxisXProperty, value);
        }

        public AxisY2D AxisY
        {
            get => (AxisY2D)GetValue(AxisYProperty);
            set => SetValue(AxisYProperty, value);
        }

        public Pane DefaultPane
        {
            get => (Pane)GetValue(DefaultPaneProperty);
            set => SetValue(DefaultPaneProperty, value);
        }

        public bool? EnableAxisXNavigation
        {
            get => (bool?)GetValue(EnableAxisXNavigationProperty);
            set => SetValue(EnableAxisXNavigationProperty, value);
        }

        public bool? EnableAxisYNavigation
        {
            get => (bool?)GetValue(EnableAxisYNavigationProperty);
            set => SetValue(EnableAxisYNavigationProperty, value);
        }

        /// <summary>
        /// There is no plot area, so every diagram point maps to a point that is not a number.
        /// </summary>
        public ControlCoordinates DiagramToPoint(double argument, double value)
        {
            return new ControlCoordinates(new Point(double.NaN, double.NaN));
        }

        /// <summary>
        /// There is no plot area, so no screen point maps to diagram values.
        /// </summary>
        public DiagramCoordinates PointToDiagram(Point point)
        {
            return new DiagramCoordinates(double.NaN);
        }
    }

    public class Pane : Control
    {
        public static readonly DependencyProperty DomainBrushProperty =
            DependencyProperty.Register(nameof(DomainBrush), typeof(System.Windows.Media.Brush), typeof(Pane));

        public static readonly DependencyProperty DomainBorderBrushProperty =
            DependencyProperty.Register(nameof(DomainBorderBrush), typeof(System.Windows.Media.Brush), typeof(Pane));

        public System.Windows.Media.Brush DomainBrush
        {
            get => (System.Windows.Media.Brush)GetValue(DomainBrushProperty);
            set => SetValue(DomainBrushProperty, value);
        }

        public System.Windows.Media.Brush DomainBorderBrush
        {
            get => (System.Windows.Media.Brush)GetValue(DomainBorderBrushProperty);
            set => SetValue(DomainBorderBrushProperty, value);
        }

        /// <summary>
        /// The pane is never laid out, so its bounds are empty.
        /// </summary>
        public Rect GetBounds()
        {
            return Rect.Empty;
        }
    }

    public class ControlCoordinates
    {
        public ControlCoordinates(Point point)
        {
            Point = point;
        }

        public Point Point { get; }
    }

    /// <summary>
    /// Only the numerical argument is carried, always NaN from PointToDiagram. DevExpress's
    /// DiagramCoordinates also gives the value and the date-time and qualitative arguments.
    /// </summary>
    public class DiagramCoordinates
    {
        public DiagramCoordinates(double numericalArgument)
        {
            NumericalArgument = numericalArgument;
        }

        public double NumericalArgument { get; }
    }
}
