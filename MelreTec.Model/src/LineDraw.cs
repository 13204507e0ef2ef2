/*
 * Models a line a view can bind to: endpoints, an optional control point, color, thickness, dash
 * style, visibility and arrowheads. Each setter raises PropertyChanged for its own property.
 * Changing an endpoint, the control points or the line type rebuilds a frozen PathGeometry, while
 * a thickness change rebuilds it only for arrow types. BeginGeometryUpdate and EndGeometryUpdate
 * let callers change several coordinates and rebuild once. LineColor and DrawLineStyle derive
 * LineBrush and StrokeDashArray.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace MelreTec.Model;
[Serializable]
public class LineDraw : INotifyPropertyChanged
{
    private double _startX;
    private double _startY;
    private double _endX;
    private double _endY;
    private Color _lineColor;
    private SolidColorBrush _lineBrush;
    private int _lineThickness;
    private bool _isVisible;
    private DrawLineStyle _drawLineStyle;
    private DoubleCollection _strokeDashArray;
    private LineType _lineType;
    private List<Point> _controlPoints;
    private PathGeometry _pathGeometry;
    /// <summary>
    /// True between BeginGeometryUpdate and EndGeometryUpdate. While it is set, UpdatePathGeometry
    /// returns without building anything.
    /// </summary>
    private bool _suspendGeometryUpdates;

    public LineDraw()
    {
        LineColor = Colors.Black;
        LineThickness = 2;
        DrawLineStyle = DrawLineStyle.Solid;
        IsVisible = true;
        // LineType is set while ControlPoints is still null. This works only because Straight
        // never reads ControlPoints. A default outside Straight and the arrow types would need
        // ControlPoints assigned first.
        LineType = LineType.Straight;
        ControlPoints = new List<Point>();
        UpdateStrokeDashArray();
    }

    public double StartX
    {
        get { return _startX; }
        set { _startX = value; UpdatePathGeometry(); OnPropertyChanged(); }
    }

    public double StartY
    {
        get { return _startY; }
        set { _startY = value; UpdatePathGeometry(); OnPropertyChanged(); }
    }

    public double EndX
    {
        get { return _endX; }
        set { _endX = value; UpdatePathGeometry(); OnPropertyChanged(); }
    }

    public double EndY
    {
        get { return _endY; }
        set { _endY = value; UpdatePathGeometry(); OnPropertyChanged(); }
    }

    public List<Point> ControlPoints
    {
        get { return _controlPoints; }
        set { _controlPoints = value; UpdatePathGeometry(); OnPropertyChanged(); }
    }

    public PathGeometry PathGeometry
    {
        get { return _pathGeometry; }
        private set { _pathGeometry = value; OnPropertyChanged(); }
    }

    public LineType LineType
    {
        get { return _lineType; }
        set { _lineType = value; UpdatePathGeometry(); OnPropertyChanged(); }
    }

    public Color LineColor
    {
        get { return _lineColor; }
        // Each color change makes a new brush, so LineBrush follows LineColor unless LineBrush is
        // set directly afterwards.
        set { _lineColor = value; LineBrush = new SolidColorBrush(value); OnPropertyChanged(); }
    }

    public SolidColorBrush LineBrush
    {
        get { return _lineBrush; }
        set { _lineBrush = value; OnPropertyChanged(); }
    }

    public int LineThickness
    {
        get { return _lineThickness; }
        set
        {
            _lineThickness = value;
            // Only arrowheads depend on thickness, since their length is four times it, so the
            // other types skip the rebuild.
            if (LineType == LineType.ArrowOnEnd || LineType == LineType.ArrowOnBothEnds)
            {
                UpdatePathGeometry();
            }
            OnPropertyChanged();
        }
    }

    public bool IsVisible
    {
        get { return _isVisible; }
        set { _isVisible = value; OnPropertyChanged(); }
    }

    public DrawLineStyle DrawLineStyle
    {
        get { return _drawLineStyle; }
        set
        {
            _drawLineStyle = value;
            UpdateStrokeDashArray();
            OnPropertyChanged();
        }
    }

    public DoubleCollection StrokeDashArray
    {
        get { return _strokeDashArray; }
        private set { _strokeDashArray = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// WPF dash arrays are in multiples of stroke thickness: Dashed draws 4 on and 2 off, and
    /// Dotted 1 on and 2 off. Solid uses null for a continuous stroke. Any other value keeps the
    /// previous array.
    /// </summary>
    private void UpdateStrokeDashArray()
    {
        switch (_drawLineStyle)
        {
            case DrawLineStyle.Solid:
                StrokeDashArray = null;
                break;
            case DrawLineStyle.Dashed:
                StrokeDashArray = new DoubleCollection { 4, 2 };
                break;
            case DrawLineStyle.Dotted:
                StrokeDashArray = new DoubleCollection { 1, 2 };
                break;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Calls do not nest: one EndGeometryUpdate resumes updates however many times this was called.
    /// PropertyChanged still fires for each coordinate while updates are suspended.
    /// </summary>
    public void BeginGeometryUpdate()
    {
        _suspendGeometryUpdates = true;
    }

    public void EndGeometryUpdate()
    {
        _suspendGeometryUpdates = false;
        UpdatePathGeometry();
    }

    private void UpdatePathGeometry()
    {
        if (_suspendGeometryUpdates)
        {
            return;
        }

        PathGeometry geometry = new PathGeometry();
        PathFigure figure = new PathFigure { StartPoint = new Point(StartX, StartY) };

        // Arrow types always use a straight segment. Other types curve through the first control
        // point only, ignoring any extra points, and fall back to a straight segment when there
        // are none.
        if (LineType == LineType.Straight || LineType == LineType.ArrowOnEnd || LineType == LineType.ArrowOnBothEnds)
        {
            figure.Segments.Add(new LineSegment(new Point(EndX, EndY), true));
        }
        else if (ControlPoints.Count > 0)
        {
            figure.Segments.Add(new QuadraticBezierSegment(ControlPoints[0], new Point(EndX, EndY), true));
        }
        else
        {
            figure.Segments.Add(new LineSegment(new Point(EndX, EndY), true));
        }

        geometry.Figures.Add(figure);

        if (LineType == LineType.ArrowOnEnd || LineType == LineType.ArrowOnBothEnds)
        {
            // The end arrow points from start toward end. ArrowOnBothEnds adds a second arrow at
            // the start, pointing the other way.
            AddArrowToGeometry(geometry, new Point(EndX, EndY), new Point(StartX, StartY), LineThickness);
            if (LineType == LineType.ArrowOnBothEnds)
            {
                AddArrowToGeometry(geometry, new Point(StartX, StartY), new Point(EndX, EndY), LineThickness);
            }
        }

        // Freezing makes the geometry read-only, so later changes replace PathGeometry with a new
        // object instead of editing this one.
        geometry.Freeze();
        PathGeometry = geometry;
    }

    private void AddArrowToGeometry(PathGeometry geometry, Point tipPoint, Point fromPoint, double lineThickness)
    {
        // Builds a closed triangle: the tip, plus two corners arrowLength back along the line and
        // arrowLength / 2 to either side. For thickness 2 and a line from (0,0) to (10,0):
        // direction is (1,0), perpendicular is (0,1), and the corners are (2,4) and (2,-4).
        double arrowLength = lineThickness * 4;
        Vector direction = new Vector(tipPoint.X - fromPoint.X, tipPoint.Y - fromPoint.Y);
        direction.Normalize();

        Vector perpendicular = new Vector(-direction.Y, direction.X);

        PathFigure arrowFigure = new PathFigure
        {
            StartPoint = tipPoint,
            IsClosed = true
        };

        arrowFigure.Segments.Add(new LineSegment(new Point(
            tipPoint.X - direction.X * arrowLength + perpendicular.X * arrowLength / 2,
            tipPoint.Y - direction.Y * arrowLength + perpendicular.Y * arrowLength / 2), true));

        arrowFigure.Segments.Add(new LineSegment(new Point(
            tipPoint.X - direction.X * arrowLength - perpendicular.X * arrowLength / 2,
            tipPoint.Y - direction.Y * arrowLength - perpendicular.Y * arrowLength / 2), true));

        geometry.Figures.Add(arrowFigure);
    }
}
