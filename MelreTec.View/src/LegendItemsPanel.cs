using System.Windows;
using System.Windows.Controls;

namespace MelreTec.View
{
    /// <summary>
    /// A small wrap panel for a colour-swatch legend: children are laid out
    /// on a grid of uniform cells, as many per line as the
    /// <see cref="FlowExtentProperty">attached flow extent</see> holds.
    /// </summary>
    public class LegendItemsPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(LegendItemsPanel),
                new FrameworkPropertyMetadata(Orientation.Vertical,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// The extent that the panel may flow along: the available height when
        /// stacked (vertical), the available width when laid out side by side
        /// (horizontal).  Inherited; infinite by default, which puts all children
        /// on one line.
        /// </summary>
        public static readonly DependencyProperty FlowExtentProperty =
            DependencyProperty.RegisterAttached(
                "FlowExtent", typeof(double), typeof(LegendItemsPanel),
                new FrameworkPropertyMetadata(double.PositiveInfinity,
                    FrameworkPropertyMetadataOptions.AffectsMeasure |
                    FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>The axis along which the children are laid out one after another.</summary>
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public static void SetFlowExtent(DependencyObject element, double value)
        {
            element.SetValue(FlowExtentProperty, value);
        }

        public static double GetFlowExtent(DependencyObject element)
        {
            return (double)element.GetValue(FlowExtentProperty);
        }

        private Size _cell;    // one grid cell
        private int _perLine;  // cells per line; zero when there is nothing to show

        /// <summary>
        /// Every visible child is measured with unlimited space, and the largest width and largest
        /// height form one uniform cell, so a single wide child widens every cell.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            _cell = new Size();
            int count = 0;
            foreach (UIElement child in InternalChildren)
            {
                // Collapsed children take no cell; hidden ones still do.
                if (child.Visibility == Visibility.Collapsed) continue;
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _cell.Width = System.Math.Max(_cell.Width, child.DesiredSize.Width);
                _cell.Height = System.Math.Max(_cell.Height, child.DesiredSize.Height);
                ++count;
            }
            // With nothing visible, or only zero-sized children, the panel measures to zero and
            // arrange places nothing.
            if (count == 0 || _cell.Width <= 0 || _cell.Height <= 0)
            {
                _perLine = 0;
                return new Size();
            }

            // The direction the children are laid out along, and the direction
            // they pile up in.
            bool vertical = Orientation == Orientation.Vertical;
            double cellAlong = vertical ? _cell.Height : _cell.Width;
            double cellAcross = vertical ? _cell.Width : _cell.Height;
            // The budget is the smaller of the flow extent and the size
            // available from the parent.
            double budget = System.Math.Min(GetFlowExtent(this), vertical
                ? availableSize.Height : availableSize.Width);
            double available = vertical ? availableSize.Width : availableSize.Height;

            // An infinite budget puts every cell on one line; otherwise each line holds at least
            // one cell, even a cell longer than the budget.
            int cellsPerLine = double.IsInfinity(budget) ? count
                : System.Math.Max(1, CellsThatFit(budget, cellAlong));
            // Ceiling division: 7 cells at 3 per line gives 3 lines.
            int lines = (count + cellsPerLine - 1) / cellsPerLine;
            if (!double.IsInfinity(available))
            {
                // Cap the line count at what fits across, then spread the
                // cells evenly over the lines.
                lines = System.Math.Max(1, System.Math.Min(lines, CellsThatFit(available, cellAcross)));
            }
            // When the across limit caps the lines, the cells are spread over fewer lines and a
            // line can run past the budget: 7 cells, budget fits 3, only 2 lines fit across, gives
            // 4 per line.
            _perLine = (count + lines - 1) / lines;

            double alongSize = _perLine * cellAlong;
            double acrossSize = lines * cellAcross;
            return vertical ? new Size(acrossSize, alongSize) : new Size(alongSize, acrossSize);
        }

        private static int CellsThatFit(double budget, double cell)
        {
            // The small tolerance keeps rounding from losing a cell: a budget of exactly three
            // cells that divides to 2.9999 still yields 3.
            return (int)System.Math.Floor(budget / cell + 1E-3);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_perLine == 0)
            {
                return finalSize;
            }

            bool vertical = Orientation == Orientation.Vertical;
            int index = 0;
            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed) continue;
                int line = index / _perLine, position = index % _perLine;
                Point cell = vertical
                    ? new Point(line * _cell.Width, position * _cell.Height)
                    : new Point(position * _cell.Width, line * _cell.Height);
                // Each child gets the full cell size, not its own desired size.
                child.Arrange(new Rect(cell, _cell));
                ++index;
            }
            return finalSize;
        }
    }
}
