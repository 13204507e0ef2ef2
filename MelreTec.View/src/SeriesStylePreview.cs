/*
 * Custom element that draws a small sample of a chart series style. It places three points across
 * the middle of its area, optionally joins them with a line, and draws error bars and then markers
 * over them, so markers sit on top. Every style input is a dependency property registered with
 * AffectsRender, so changing any of them redraws the preview. DrawMarker is internal and turns a
 * marker caption into a shape, so other code in the assembly can draw the same markers.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

#nullable enable

namespace MelreTec.View
{
    public class SeriesStylePreview : FrameworkElement
    {
        /// <summary>
        /// Registers each property on this type with AffectsRender, which invalidates the visual
        /// and causes OnRender to run again when the value changes. The default must match the
        /// property type, for example int 10 for MarkerSize.
        /// </summary>
        private static DependencyProperty Register(string name, Type type, object defaultValue)
            => DependencyProperty.Register(
                name,
                type,
                typeof(SeriesStylePreview),
                new FrameworkPropertyMetadata(
                    defaultValue,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The caption is matched against DrawMarker's cases, and unrecognised text draws a circle.
        /// </summary>
        public static readonly DependencyProperty MarkerCaptionProperty =
            Register(nameof(MarkerCaption), typeof(string), "Circle");

        /// <summary>
        /// Sizes below 2 are drawn as 2.
        /// </summary>
        public static readonly DependencyProperty MarkerSizeProperty =
            Register(nameof(MarkerSize), typeof(int), 10);

        public static readonly DependencyProperty SeriesBrushProperty =
            Register(nameof(SeriesBrush), typeof(Brush), Brushes.SteelBlue);

        public static readonly DependencyProperty ShowMarkerProperty =
            Register(nameof(ShowMarker), typeof(bool), true);

        public static readonly DependencyProperty ShowLineProperty =
            Register(nameof(ShowLine), typeof(bool), false);

        /// <summary>
        /// A null dash style leaves the line solid.
        /// </summary>
        public static readonly DependencyProperty LineDashStyleProperty =
            Register(nameof(LineDashStyle), typeof(DashStyle), null);

        /// <summary>
        /// Thicknesses below 1 are drawn as 1.
        /// </summary>
        public static readonly DependencyProperty LineThicknessProperty =
            Register(nameof(LineThickness), typeof(int), 2);

        public static readonly DependencyProperty ShowErrorBarsProperty =
            Register(nameof(ShowErrorBars), typeof(bool), true);

        public string? MarkerCaption
        {
            get => (string?)GetValue(MarkerCaptionProperty);
            set => SetValue(MarkerCaptionProperty, value);
        }

        public int MarkerSize
        {
            get => (int)GetValue(MarkerSizeProperty);
            set => SetValue(MarkerSizeProperty, value);
        }

        public Brush? SeriesBrush
        {
            get => (Brush?)GetValue(SeriesBrushProperty);
            set => SetValue(SeriesBrushProperty, value);
        }

        public bool ShowMarker
        {
            get => (bool)GetValue(ShowMarkerProperty);
            set => SetValue(ShowMarkerProperty, value);
        }

        public bool ShowLine
        {
            get => (bool)GetValue(ShowLineProperty);
            set => SetValue(ShowLineProperty, value);
        }

        public DashStyle? LineDashStyle
        {
            get => (DashStyle?)GetValue(LineDashStyleProperty);
            set => SetValue(LineDashStyleProperty, value);
        }

        public int LineThickness
        {
            get => (int)GetValue(LineThicknessProperty);
            set => SetValue(LineThicknessProperty, value);
        }

        public bool ShowErrorBars
        {
            get => (bool)GetValue(ShowErrorBarsProperty);
            set => SetValue(ShowErrorBarsProperty, value);
        }

        /// <summary>
        /// All three sample points sit at half the height. Each error bar reaches 30 percent of the
        /// height above and below its point.
        /// </summary>
        private static readonly double[] SampleHeights = { 0.5, 0.5, 0.5 };
        private static readonly double[] SampleErrorSpans = { 0.3, 0.3, 0.3 };

        protected override void OnRender(DrawingContext dc)
        {
            // A null brush falls back to SteelBlue, the same as the property's default.
            Brush brush = SeriesBrush ?? Brushes.SteelBlue;
            double w = ActualWidth;
            double h = ActualHeight;
            // Nothing is drawn until layout gives the element a non-zero size.
            if (w <= 0 || h <= 0)
            {
                return;
            }

            // rounded to whole pixels so the mock lines up with markers and error bars
            Point[] points = new Point[SampleHeights.Length];
            for (int i = 0; i < points.Length; i++)
            {
                // Points are spaced evenly with equal margins. For a width of 100, X is 25, 50 and
                // 75, and for a height of 40, Y is 20.
                points[i] = new Point(Math.Round(w * (i + 1) / (points.Length + 1)), Math.Round(h * SampleHeights[i]));
            }

            if (ShowLine)
            {
                // A new pen is built on every render, so it always reflects the current thickness
                // and dash style.
                Pen linePen = new Pen(brush, Math.Max(1, LineThickness));
                if (LineDashStyle != null)
                {
                    linePen.DashStyle = LineDashStyle;
                }

                // Joins consecutive points, so three points give two segments.
                for (int i = 1; i < points.Length; i++)
                {
                    dc.DrawLine(linePen, points[i - 1], points[i]);
                }
            }

            if (ShowErrorBars)
            {
                Pen barPen = new Pen(brush, 1.5);
                for (int i = 0; i < points.Length; i++)
                {
                    // For a height of 40 the span is 12, so a point at Y 20 gets a bar from 8 to
                    // 32, with caps 10 pixels wide at both ends.
                    double span = h * SampleErrorSpans[i];
                    Point top = new Point(points[i].X, points[i].Y - span);
                    Point bottom = new Point(points[i].X, points[i].Y + span);
                    dc.DrawLine(barPen, top, bottom);
                    dc.DrawLine(barPen, new Point(top.X - 5, top.Y), new Point(top.X + 5, top.Y));
                    dc.DrawLine(barPen, new Point(bottom.X - 5, bottom.Y), new Point(bottom.X + 5, bottom.Y));
                }
            }

            if (ShowMarker)
            {
                double size = Math.Max(2, MarkerSize);
                foreach (Point p in points)
                {
                    DrawMarker(dc, brush, MarkerCaption, p, size);
                }
            }
        }

        internal static void DrawMarker(DrawingContext dc, Brush brush, string? caption, Point center, double size)
        {
            // Half the size is the radius for the circle and polygon shapes, so most markers fit a
            // size-by-size box centred on the point.
            double half = size / 2;
            switch (caption)
            {
                case "Square":
                    dc.DrawRectangle(brush, null, new Rect(center.X - half, center.Y - half, size, size));
                    break;
                case "Triangle":
                    // Three sides starting at minus pi/2 put the first vertex straight above the
                    // centre, so the triangle points up.
                    dc.DrawGeometry(brush, null, Polygon(center, half, 3, -Math.PI / 2));
                    break;
                case "Polygon":
                    // Six sides starting at angle 0 give a hexagon with vertices at its left and
                    // right.
                    dc.DrawGeometry(brush, null, Polygon(center, half, 6, 0));
                    break;
                case "Star":
                    dc.DrawGeometry(brush, null, Star(center, half));
                    break;
                case "Ring":
                    // The radius is reduced by size/8, which is half of the size/4 pen width
                    // whenever that width exceeds 1.5, so the outer edge of the stroke stays at
                    // half. For example, size 10 gives radius 3.75 and pen width 2.5, putting the
                    // outer edge at 5.
                    dc.DrawEllipse(null, new Pen(brush, Math.Max(1.5, size / 4)), center, half - size / 8, half - size / 8);
                    break;
                case "Cross":
                    Pen crossPen = new Pen(brush, Math.Max(1.5, size / 4));
                    // Two diagonals from corner to corner of the size box form an X.
                    dc.DrawLine(crossPen, new Point(center.X - half, center.Y - half), new Point(center.X + half, center.Y + half));
                    dc.DrawLine(crossPen, new Point(center.X - half, center.Y + half), new Point(center.X + half, center.Y - half));
                    break;
                case "Dollar":
                    // The text uses a font size of 1.4 times the marker size and is centred on the
                    // point by offsetting half its measured width and height.
                    FormattedText dollar = new FormattedText(
                        "$",
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"),
                        size * 1.4,
                        brush,
                        1.0);
                    dc.DrawText(dollar, new Point(center.X - dollar.Width / 2, center.Y - dollar.Height / 2));
                    break;
                default: // Circle and anything unrecognized
                    dc.DrawEllipse(brush, null, center, half, half);
                    break;
            }
        }

        /// <summary>
        /// Builds a closed, filled polygon with vertices on a circle of radius r, starting at
        /// startAngle and spaced 2*pi/sides apart. The first vertex becomes StartPoint, each later
        /// one becomes a line segment, and IsClosed draws the last edge back to the start.
        /// </summary>
        private static Geometry Polygon(Point center, double r, int sides, double startAngle)
        {
            PathFigure figure = new PathFigure { IsClosed = true, IsFilled = true };
            for (int i = 0; i < sides; i++)
            {
                double angle = startAngle + 2 * Math.PI * i / sides;
                Point p = new Point(center.X + r * Math.Cos(angle), center.Y + r * Math.Sin(angle));
                if (i == 0)
                {
                    figure.StartPoint = p;
                }
                else
                {
                    figure.Segments.Add(new LineSegment(p, true));
                }
            }

            return new PathGeometry(new[] { figure });
        }

        /// <summary>
        /// Builds a five-pointed star from ten vertices that alternate between radius r and 0.45 r
        /// in steps of pi/5. It starts straight up, so the outer points fall on even indices.
        /// </summary>
        private static Geometry Star(Point center, double r)
        {
            PathFigure figure = new PathFigure { IsClosed = true, IsFilled = true };
            for (int i = 0; i < 10; i++)
            {
                double rr = i % 2 == 0 ? r : r * 0.45;
                double angle = -Math.PI / 2 + Math.PI * i / 5;
                Point p = new Point(center.X + rr * Math.Cos(angle), center.Y + rr * Math.Sin(angle));
                if (i == 0)
                {
                    figure.StartPoint = p;
                }
                else
                {
                    figure.Segments.Add(new LineSegment(p, true));
                }
            }

            return new PathGeometry(new[] { figure });
        }
    }
}
