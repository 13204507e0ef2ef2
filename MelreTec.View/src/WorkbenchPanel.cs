using System;
using System.Windows;
using System.Windows.Controls;

namespace MelreTec.View
{
    /// <summary>
    /// Arranges exactly two children in a horizontal layout: a fixed-width FIRST
    /// child (the inputs column) on the left, and the remaining width for the
    /// SECOND child (the plot) on the right. Falls back to a vertical stack
    /// (inputs above, plot below) when the available width is less than
    /// <see cref="StackBelowWidth"/>.
    ///
    /// Does not use DockPanel so there's no implicit "fill" behavior on the second
    /// child that would steal half the width.
    /// </summary>
    public class WorkbenchPanel : Panel
    {
        /// <summary>
        /// Set by MeasureOverride and read by ArrangeOverride, so arrange always follows the last
        /// measure's decision instead of re-checking finalSize.
        /// </summary>
        private bool _stacked;

        public static readonly DependencyProperty InputsWidthProperty =
            DependencyProperty.Register(nameof(InputsWidth), typeof(double), typeof(WorkbenchPanel),
                new FrameworkPropertyMetadata(340.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty GapProperty =
            DependencyProperty.Register(nameof(Gap), typeof(double), typeof(WorkbenchPanel),
                new FrameworkPropertyMetadata(24.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Width below which the layout stacks vertically (inputs above plot).
        /// </summary>
        public static readonly DependencyProperty StackBelowWidthProperty =
            DependencyProperty.Register(nameof(StackBelowWidth), typeof(double), typeof(WorkbenchPanel),
                new FrameworkPropertyMetadata(760.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double InputsWidth
        {
            get => (double)GetValue(InputsWidthProperty);
            set => SetValue(InputsWidthProperty, value);
        }

        public double Gap
        {
            get => (double)GetValue(GapProperty);
            set => SetValue(GapProperty, value);
        }

        public double StackBelowWidth
        {
            get => (double)GetValue(StackBelowWidthProperty);
            set => SetValue(StackBelowWidthProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var inputs = InternalChildren.Count > 0 ? InternalChildren[0] : null;
            var plot   = InternalChildren.Count > 1 ? InternalChildren[1] : null;

            double availableWidth = availableSize.Width;
            // An infinite width, as inside a horizontal ScrollViewer, never stacks. With the
            // default 760, a width of 700 stacks and 800 stays side by side.
            _stacked = !double.IsInfinity(availableWidth) && availableWidth < StackBelowWidth;

            if (_stacked)
            {
                // Vertical stack: inputs above plot, both at full width.
                inputs?.Measure(new Size(availableWidth, double.PositiveInfinity));
                plot  ?.Measure(new Size(availableWidth, double.PositiveInfinity));
                double height = (inputs?.DesiredSize.Height ?? 0) + (plot?.DesiredSize.Height ?? 0)
                                + (inputs is not null && plot is not null ? Gap : 0);
                return new Size(availableWidth, height);
            }

            // Horizontal: inputs take a fixed width, plot takes the remainder.
            inputs?.Measure(new Size(InputsWidth, double.PositiveInfinity));

            // With 1000 available, InputsWidth 340 and Gap 24, the plot is measured at 636. The
            // clamp keeps the width at 0 rather than negative if InputsWidth plus Gap exceeds the
            // available width.
            double plotWidth = double.IsInfinity(availableWidth)
                ? double.PositiveInfinity
                : Math.Max(0, availableWidth - InputsWidth - Gap);
            plot?.Measure(new Size(plotWidth, double.PositiveInfinity));

            // Measure must not return infinity, so an unbounded width reports the sum of the
            // parts.
            double desiredWidth = double.IsInfinity(availableWidth)
                ? InputsWidth + Gap + (plot?.DesiredSize.Width ?? 0)
                : availableWidth;
            double desiredHeight = Math.Max(inputs?.DesiredSize.Height ?? 0, plot?.DesiredSize.Height ?? 0);

            return new Size(desiredWidth, desiredHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var inputs = InternalChildren.Count > 0 ? InternalChildren[0] : null;
            var plot   = InternalChildren.Count > 1 ? InternalChildren[1] : null;

            if (_stacked)
            {
                double y = 0;
                if (inputs is not null)
                {
                    inputs.Arrange(new Rect(0, y, finalSize.Width, inputs.DesiredSize.Height));
                    // y only places the plot, so this gap is the space between inputs and plot.
                    y += inputs.DesiredSize.Height + Gap;
                }
                plot?.Arrange(new Rect(0, y, finalSize.Width, plot.DesiredSize.Height));
                return finalSize;
            }

            // Children after the second are neither measured nor arranged. The inputs column is
            // stretched to the full height.
            inputs?.Arrange(new Rect(0, 0, InputsWidth, finalSize.Height));
            // This is the same formula used in MeasureOverride, so the plot is arranged at the
            // width it was measured with.
            double plotWidth = Math.Max(0, finalSize.Width - InputsWidth - Gap);
            plot?.Arrange(new Rect(InputsWidth + Gap, 0, plotWidth, finalSize.Height));
            return finalSize;
        }
    }
}
