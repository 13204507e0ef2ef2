// Plain stand-in for the DevExpress WPF chart control. It draws nothing: it keeps its diagram,
// titles and legends (as logical children, so bindings inside them see the chart's DataContext),
// and answers hit tests and coordinate questions with "nothing there" because nothing is laid out.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Charts
{
    [ContentProperty(nameof(Diagram))]
    public class ChartControl : Control
    {
        public static readonly DependencyProperty DiagramProperty =
            DependencyProperty.Register(nameof(Diagram), typeof(Diagram), typeof(ChartControl),
                new PropertyMetadata(null, OnLogicalChildChanged));

        public static readonly DependencyProperty LegendProperty =
            DependencyProperty.Register(nameof(Legend), typeof(Legend), typeof(ChartControl),
                new PropertyMetadata(null, OnLogicalChildChanged));

        public static readonly DependencyProperty CrosshairEnabledProperty =
            DependencyProperty.Register(nameof(CrosshairEnabled), typeof(bool?), typeof(ChartControl));

        /// <summary>
        /// Registered but never raised by this stub; DevExpress raises BoundDataChanged after the
        /// chart's bound data has changed.
        /// </summary>
        public static readonly RoutedEvent BoundDataChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(BoundDataChanged), RoutingStrategy.Direct,
                typeof(RoutedEventHandler), typeof(ChartControl));

        public ChartControl()
        {
            Titles = new ObservableCollection<Title>();
            Legends = new ObservableCollection<Legend>();
            Titles.CollectionChanged += OnLogicalCollectionChanged;
            Legends.CollectionChanged += OnLogicalCollectionChanged;
            CrosshairOptions = new CrosshairOptions();
        }

        public event RoutedEventHandler BoundDataChanged
        {
            add => AddHandler(BoundDataChangedEvent, value);
            remove => RemoveHandler(BoundDataChangedEvent, value);
        }

        /// <summary>
        /// Neither AxisScaleChanged nor QueryChartCursor is ever raised by this stub. DevExpress
        /// raises AxisScaleChanged when an axis scale changes, and raises QueryChartCursor as the
        /// mouse moves over the chart so that a handler can choose the cursor.
        /// </summary>
        public event AxisScaleChangedEventHandler AxisScaleChanged;

        public event QueryChartCursorEventHandler QueryChartCursor;

        public Diagram Diagram
        {
            get => (Diagram)GetValue(DiagramProperty);
            set => SetValue(DiagramProperty, value);
        }

        public Legend Legend
        {
            get => (Legend)GetValue(LegendProperty);
            set => SetValue(LegendProperty, value);
        }

        public bool? CrosshairEnabled
        {
            get => (bool?)GetValue(CrosshairEnabledProperty);
            set => SetValue(CrosshairEnabledProperty, value);
        }

        public ObservableCollection<Title> Titles { get; }

        public ObservableCollection<Legend> Legends { get; }

        public CrosshairOptions CrosshairOptions { get; set; }

        /// <summary>
        /// Nothing is laid out, so no point hits a chart element.
        /// </summary>
        public ChartHitInfo CalcHitInfo(Point point)
        {
            return new ChartHitInfo();
        }

        private static void OnLogicalChildChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (ChartControl)d;
            if (e.OldValue != null)
            {
                chart.RemoveLogicalChild(e.OldValue);
            }
            if (e.NewValue != null)
            {
                chart.AddLogicalChild(e.NewValue);
            }
        }

        private void OnLogicalCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (object item in e.OldItems)
                {
                    RemoveLogicalChild(item);
                }
            }
            if (e.NewItems != null)
            {
                foreach (object item in e.NewItems)
                {
                    AddLogicalChild(item);
                }
            }
        }
    }

    public class CrosshairOptions
    {
        public bool ShowArgumentLine { get; set; } = true;

        public bool ShowValueLine { get; set; } = true;
    }

    /// <summary>
    /// What a point on the chart hits; here always nothing.
    /// </summary>
    public class ChartHitInfo
    {
        public bool InAxis { get; }

        public bool InAxisLabel { get; }

        public bool InAxisTitle { get; }

        public bool InDiagram { get; }

        public bool InLegend { get; }

        public bool InPane { get; }

        public bool InSeries { get; }

        public bool InTitle { get; }

        public Axis2D Axis { get; }

        public AxisLabel AxisLabel { get; }

        public AxisTitle AxisTitle { get; }

        public Series Series { get; }

        public SeriesPoint SeriesPoint { get; }
    }

    public class SeriesPoint
    {
        public object Tag { get; }
    }

    public abstract class TitleBase : ContentControl
    {
        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register(nameof(Visible), typeof(bool?), typeof(TitleBase));

        public bool? Visible
        {
            get => (bool?)GetValue(VisibleProperty);
            set => SetValue(VisibleProperty, value);
        }
    }

    public class Title : TitleBase
    {
    }

    public class LegendTitle : TitleBase
    {
    }

    public class AxisTitle : TitleBase
    {
    }

    public class Legend : Control
    {
        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register(nameof(Visible), typeof(bool?), typeof(Legend));

        public static readonly DependencyProperty HorizontalPositionProperty =
            DependencyProperty.Register(nameof(HorizontalPosition), typeof(HorizontalPosition), typeof(Legend));

        public static readonly DependencyProperty VerticalPositionProperty =
            DependencyProperty.Register(nameof(VerticalPosition), typeof(VerticalPosition), typeof(Legend));

        public Legend()
        {
            Titles = new ObservableCollection<LegendTitle>();
        }

        public bool? Visible
        {
            get => (bool?)GetValue(VisibleProperty);
            set => SetValue(VisibleProperty, value);
        }

        public HorizontalPosition HorizontalPosition
        {
            get => (HorizontalPosition)GetValue(HorizontalPositionProperty);
            set => SetValue(HorizontalPositionProperty, value);
        }

        public VerticalPosition VerticalPosition
        {
            get => (VerticalPosition)GetValue(VerticalPositionProperty);
            set => SetValue(VerticalPositionProperty, value);
        }

        public ObservableCollection<LegendTitle> Titles { get; }
    }
}
