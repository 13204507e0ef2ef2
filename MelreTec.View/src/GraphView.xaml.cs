/*
 * Code-behind for a DevExpress chart view bound to a GraphViewModel: it handles legend moving and
 * edge resizing, hover cursors, line drawing with the mouse, axis scales, axis-modal editing and
 * copying the chart to the clipboard. A press in chart_MouseLeftButtonDown starts a drawn line, a
 * legend resize or a legend move. chart_MouseMove advances whichever is active and otherwise
 * queues a throttled hover hit test, and a button release or a lost capture commits it. The legend
 * position lives in legendTransform together with _factorX/_factorY, which are fractions of the
 * diagram size that chart_SizeChanged turns back into a position. Saved legend size fractions live
 * on the view model. ObserveViewModel follows the data context so that property changes and view
 * model requests reach ApplyLegendSizeFractions, ResetScales and ChartToClipboard.
 */
using DevExpress.Xpf.Charts;
using MelreTec.Model;
using MelreTec.Services;
using MelreTec.ViewModel;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for GraphView.xaml
    /// </summary>
    public partial class GraphView : WorkflowViewBase
    {
        /// <summary>
        /// The last effective grid spacing per axis, as reported by chart_AxisScaleChanged, which
        /// only ever stores finite positive values. ShowAxisModal falls back to these when the axis
        /// has no matching scale options, and both start at 1.
        /// </summary>
        double _gridSpacingX = 1;
        double _gridSpacingY = 1;

        #region Legend sizing

        // Legend resizing: dragging an edge sizes the items viewport while the opposite edge
        // stays anchored in place.
        private bool _isResizingLegend;
        /// <summary>
        /// Set once ResizeLegendTo has run in the current gesture, so CommitLegendResize saves
        /// nothing when an edge is pressed and released without a move.
        /// </summary>
        private bool _legendResized;
        /// <summary>
        /// The edges grabbed at press time. In legend_SizeChanged a Right flag anchors the left
        /// edge and anything else anchors the right edge; likewise Bottom anchors the top edge and
        /// anything else anchors the bottom edge.
        /// </summary>
        private LegendEdge _resizeEdges;
        /// <summary>
        /// The pointer position at press time, in chart coordinates. Each resize step measures its
        /// delta from here rather than from the previous step, so rounding does not accumulate.
        /// </summary>
        private Point _resizeStartMouse;
        /// <summary>
        /// The translation when a legend move began. CommitLegendDrag compares against it to tell a
        /// real move from a plain click on the legend.
        /// </summary>
        private Vector _dragStartTransform;
        /// <summary>
        /// The legend bounds in chart coordinates at press time. ResizeLegendTo grows them and
        /// legend_SizeChanged uses them as the anchor.
        /// </summary>
        private Rect _resizeStartBounds;
        /// <summary>
        /// The translation when a resize began. CommitLegendResize adds the difference to
        /// _legendResizeOffset.
        /// </summary>
        private Vector _resizeStartTransform;
        /// <summary>
        /// The ScrollViewer whose Width, MaxWidth, Height and MaxHeight the active resize writes.
        /// It is cleared on commit.
        /// </summary>
        private ScrollViewer _resizeViewport;
        /// <summary>
        /// The smallest viewport a drag may produce: the widest and tallest visible key plus one
        /// scroll bar on the axis the flow scrolls along.
        /// </summary>
        private Size _resizeMinViewport;
        /// <summary>
        /// Legend size minus viewport size at press time. It is subtracted from the dragged outer
        /// bounds to get the viewport size.
        /// </summary>
        private Size _resizeChrome;
        /// <summary>
        /// The cached chrome measurement that LegendChrome returns while the viewport has no
        /// laid-out size. It starts as a 0×0 Size.
        /// </summary>
        private Size _legendChrome;
        /// <summary>
        /// The translation added by anchoring compensation across committed resizes.
        /// ApplyLegendSizeFractions subtracts it once both fractions are cleared, and OnLegendMoved
        /// zeroes it after a real move.
        /// </summary>
        private Vector _legendResizeOffset;
        /// <summary>
        /// Cache for LegendViewport. It is replaced when the cached viewport is no longer loaded.
        /// </summary>
        private ScrollViewer _legendViewport;
        /// <summary>
        /// Cache for FindLegendItemsPanel. It is reused only while it is loaded and still under the
        /// requested viewport.
        /// </summary>
        private LegendItemsPanel _legendItemsPanel;
        /// <summary>
        /// The legend translation as a fraction of the diagram's actual size. For example, X = 120
        /// over a 600-wide diagram gives 0.2, so chart_SizeChanged puts the legend at 180 once the
        /// diagram is 900 wide.
        /// </summary>
        private double _factorX;
        private double _factorY;

        // Distance from a legend edge within which a press starts a resize.
        private const double LEGEND_RESIZE_EDGE = 6;

        // Maximum legend width, as a fraction of the chart width, while auto-fit is on.
        private const double LEGEND_DEFAULT_MAX_WIDTH_FRACTION = 0.5;

        /// <summary>Width/height of the legend border that surround the wrapping items area.</summary>
        private Size LegendChrome(ScrollViewer viewport)
        {
            // The legend caption is anchored over the viewport (so it widens with the legend but
            // never triggers wider wrapping) — its width counts as chrome, not as body columns.
            double captionWidth = Math.Max(viewport.ActualWidth,
                legendTitle.Visible == true ? legendTitle.ActualWidth : 0);
            // Measured only once the viewport has been laid out; otherwise the last measurement is kept.
            if (viewport.ActualWidth > 0 && viewport.ActualHeight > 0)
            {
                // For example, a 220×180 legend with a 150-tall, 200-wide viewport and a narrower
                // title gives a 20×30 chrome. Math.Max(0, …) keeps the result non-negative while
                // the legend lags behind its viewport during layout.
                _legendChrome = new Size(
                    Math.Max(0, legend.ActualWidth - captionWidth),
                    Math.Max(0, legend.ActualHeight - viewport.ActualHeight));
            }
            // A zero-sized viewport leaves the cache untouched, so a resize started before layout
            // still gets the last good measurement.
            return _legendChrome;
        }

        /// <summary>
        /// Finds the ScrollViewer inside the legend template. The cached instance is kept while
        /// loaded; otherwise the first ScrollViewer found depth-first under legend is taken, which
        /// is null before the template exists.
        /// </summary>
        private ScrollViewer LegendViewport
        {
            get
            {
                if (_legendViewport != null && _legendViewport.IsLoaded)
                {
                    return _legendViewport;
                }
                _legendViewport = FindDescendant<ScrollViewer>(legend);
                return _legendViewport;
            }
        }

        /// <summary>
        /// Returns the wrapping items panel under the given viewport, or null. A cached panel is
        /// rejected once it is unloaded or belongs to another viewport, for example after the
        /// template is reapplied.
        /// </summary>
        private LegendItemsPanel FindLegendItemsPanel(ScrollViewer viewport)
        {
            if (_legendItemsPanel != null && _legendItemsPanel.IsLoaded && _legendItemsPanel.IsDescendantOf(viewport))
            {
                return _legendItemsPanel;
            }
            _legendItemsPanel = FindDescendant<LegendItemsPanel>(viewport);
            return _legendItemsPanel;
        }

        /// <summary>
        /// Reports whether the items flow vertically. It reads the live panel's Orientation when
        /// there is one. Otherwise any LegendItemsOrientation other than "Horizontal" (ignoring
        /// case), including null or a missing view model, counts as vertical.
        /// </summary>
        private bool LegendItemsFlowVertically(ScrollViewer viewport)
        {
            var panel = FindLegendItemsPanel(viewport);
            if (panel != null)
            {
                return panel.Orientation == Orientation.Vertical;
            }
            // Before the template is applied: mirror Chart Properties's default (vertical).
            return !string.Equals(ViewModel?.ChartPropertiesModalViewModel?.LegendItemsOrientation,
                "Horizontal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the edges lying within LEGEND_RESIZE_EDGE (6) of a point given in legend
        /// coordinates, and only for hits the chart reports as InLegend. A corner yields two flags:
        /// (3, 175) in a 200×180 legend gives Left|Bottom. In a legend under 12 wide, Left wins
        /// over Right, and Top wins over Bottom the same way.
        /// </summary>
        private LegendEdge HitLegendEdge(ChartHitInfo hitInfo, Point inLegend)
        {
            if (hitInfo == null || !hitInfo.InLegend)
            {
                return LegendEdge.None;
            }
            LegendEdge edges = LegendEdge.None;
            if (inLegend.X <= LEGEND_RESIZE_EDGE)
            {
                edges |= LegendEdge.Left;
            }
            else if (inLegend.X >= legend.ActualWidth - LEGEND_RESIZE_EDGE)
            {
                edges |= LegendEdge.Right;
            }
            if (inLegend.Y <= LEGEND_RESIZE_EDGE)
            {
                edges |= LegendEdge.Top;
            }
            else if (inLegend.Y >= legend.ActualHeight - LEGEND_RESIZE_EDGE)
            {
                edges |= LegendEdge.Bottom;
            }
            return edges;
        }

        /// <summary>
        /// Left|Top and Right|Bottom corners share the NW–SE diagonal; the other corners get NE–SW.
        /// Single edges get WE or NS. None falls through to SizeNS, so both callers check for None
        /// first.
        /// </summary>
        private static Cursor LegendResizeCursor(LegendEdge edges)
        {
            bool horizontal = (edges & (LegendEdge.Left | LegendEdge.Right)) != 0;
            bool vertical = (edges & (LegendEdge.Top | LegendEdge.Bottom)) != 0;
            if (horizontal && vertical)
            {
                return (edges == (LegendEdge.Left | LegendEdge.Top) || edges == (LegendEdge.Right | LegendEdge.Bottom)) ?
                    Cursors.SizeNWSE : Cursors.SizeNESW;
            }
            return horizontal ? Cursors.SizeWE : Cursors.SizeNS;
        }

        /// <summary>
        /// Starts a resize only when an edge is hit and the legend has visible keys with a measured
        /// size. It then snapshots the state that ResizeLegendTo and legend_SizeChanged read and
        /// sets the resize cursor. On false the caller treats the press as a possible move.
        /// </summary>
        private bool TryStartLegendResize(ChartHitInfo hitInfo, Point chartPosition, Point inLegend)
        {
            LegendEdge edges = HitLegendEdge(hitInfo, inLegend);
            if (edges == LegendEdge.None)
            {
                return false;
            }
            ScrollViewer viewport = LegendViewport;
            LegendItemsPanel panel = viewport == null ? null : FindLegendItemsPanel(viewport);
            if (panel == null || panel.Children.Count == 0)
            {
                return false;
            }
            // The key lines are small; the smallest viewport the flow still lays out is that
            // content plus the scroll bar on each dimension the scroll viewer may add at runtime.
            Size content = new Size();
            // DesiredSize comes from the last measure pass. Collapsed keys are skipped.
            foreach (UIElement key in panel.Children)
            {
                if (key.Visibility != Visibility.Collapsed)
                {
                    content.Width = Math.Max(content.Width, key.DesiredSize.Width);
                    content.Height = Math.Max(content.Height, key.DesiredSize.Height);
                }
            }
            // No key has been measured yet, so there is no sensible minimum viewport and the
            // resize is refused.
            if (content.Width <= 0 || content.Height <= 0)
            {
                return false;
            }
            _isResizingLegend = true;
            _legendResized = false;
            _resizeEdges = edges;
            _resizeStartMouse = chartPosition;
            _resizeStartBounds = LegendBoundsInChart();
            _resizeStartTransform = new Vector(legendTransform.X, legendTransform.Y);
            _resizeViewport = viewport;
            bool vertical = panel.Orientation == Orientation.Vertical;
            // A vertical flow scrolls vertically, so its scroll bar widens the minimum width; a
            // horizontal flow adds the horizontal bar's height instead.
            _resizeMinViewport = new Size(
                content.Width + (vertical ? SystemParameters.VerticalScrollBarWidth : 0),
                content.Height + (vertical ? 0 : SystemParameters.HorizontalScrollBarHeight));
            _resizeChrome = LegendChrome(viewport);
            // OverrideCursor keeps the resize arrow while the captured pointer strays from the
            // edge zone.
            Mouse.OverrideCursor = LegendResizeCursor(edges);
            return true;
        }

        /// <summary>
        /// Converts the drag delta into a viewport size. The outer bounds grow by dx on a Right
        /// drag and by −dx on a Left drag, and the same holds for height. They are clamped so the
        /// dragged edge stays inside the chart, then chrome is subtracted and the minimum is
        /// applied to the dragged axes. For example, a start width of 200 and chrome of 20, dragged
        /// Right by +50, gives a 230 viewport; dragged Left by +50, it gives 130, or the minimum if
        /// that is larger.
        /// </summary>
        private void ResizeLegendTo(Point chartPosition)
        {
            bool dragsLeft = _resizeEdges.HasFlag(LegendEdge.Left);
            bool dragsRight = _resizeEdges.HasFlag(LegendEdge.Right);
            bool dragsTop = _resizeEdges.HasFlag(LegendEdge.Top);
            bool dragsBottom = _resizeEdges.HasFlag(LegendEdge.Bottom);
            double dx = chartPosition.X - _resizeStartMouse.X;
            double dy = chartPosition.Y - _resizeStartMouse.Y;
            double boundsWidth = _resizeStartBounds.Width + (dragsRight ? dx : dragsLeft ? -dx : 0);
            double boundsHeight = _resizeStartBounds.Height + (dragsBottom ? dy : dragsTop ? -dy : 0);
            if (dragsRight)
            {
                // The right edge stops at the chart's right side, measured from the fixed left
                // edge.
                boundsWidth = Math.Min(boundsWidth, chart.ActualWidth - _resizeStartBounds.Left);
            }
            if (dragsLeft)
            {
                // The left edge stops at chart x = 0, so the width may not exceed the anchored
                // right coordinate.
                boundsWidth = Math.Min(boundsWidth, _resizeStartBounds.Right);
            }
            if (dragsBottom)
            {
                boundsHeight = Math.Min(boundsHeight, chart.ActualHeight - _resizeStartBounds.Top);
            }
            if (dragsTop)
            {
                boundsHeight = Math.Min(boundsHeight, _resizeStartBounds.Bottom);
            }
            // An axis that is not being dragged gets its start bounds minus chrome, which pins it
            // near its size at press time.
            double viewportWidth = boundsWidth - _resizeChrome.Width;
            double viewportHeight = boundsHeight - _resizeChrome.Height;
            if (dragsLeft || dragsRight)
            {
                viewportWidth = Math.Max(_resizeMinViewport.Width, viewportWidth);
            }
            if (dragsTop || dragsBottom)
            {
                viewportHeight = Math.Max(_resizeMinViewport.Height, viewportHeight);
            }
            // Width and MaxWidth are both written so the explicit size overrides the auto-fit cap
            // from ApplyLegendSizeFractions, and Math.Max(1, …) keeps the size positive. The
            // caption's MaxWidth follows so a long title cannot widen the legend beyond the
            // viewport.
            _resizeViewport.MaxWidth = _resizeViewport.Width = Math.Max(1, viewportWidth);
            legendTitle.MaxWidth = _resizeViewport.MaxWidth;
            _resizeViewport.MaxHeight = _resizeViewport.Height = Math.Max(1, viewportHeight);
            // This marks that a size was written, so the release will persist fractions.
            _legendResized = true;
        }

        // When the legend is resized by dragging an edge, the opposite edge stays anchored in place:
        // the position is compensated after every resize pass, while the column/row flow still
        // expands towards the new edge (the out-of-bounds clamp below keeps it inside the chart).
        private void legend_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before layout there are no chart bounds to anchor or clamp against.
            if (chart.ActualWidth <= 0 || chart.ActualHeight <= 0)
            {
                return;
            }
            Rect legendBounds = LegendBoundsInChart();
            double compensateX = 0;
            double compensateY = 0;
            // During a resize, this shifts the legend back by however far its anchored edge moved.
            // For example, a Left drag that widens the legend by 30 pushes its right edge 30 to
            // the right, giving compensateX = −30.
            if (_isResizingLegend)
            {
                compensateX = _resizeEdges.HasFlag(LegendEdge.Right) ?
                    _resizeStartBounds.Left - legendBounds.Left : _resizeStartBounds.Right - legendBounds.Right;
                compensateY = _resizeEdges.HasFlag(LegendEdge.Bottom) ?
                    _resizeStartBounds.Top - legendBounds.Top : _resizeStartBounds.Bottom - legendBounds.Bottom;
                legendBounds.Offset(compensateX, compensateY);
            }
            // The compensated bounds are then pushed back inside the chart on each axis. Overflow
            // on the right or bottom is handled before overflow on the left or top.
            if (legendBounds.Right > chart.ActualWidth)
            {
                compensateX -= (legendBounds.Right - chart.ActualWidth);
            }
            else if (legendBounds.Left < 0)
            {
                compensateX -= legendBounds.Left;
            }
            if (legendBounds.Bottom > chart.ActualHeight)
            {
                compensateY -= (legendBounds.Bottom - chart.ActualHeight);
            }
            else if (legendBounds.Top < 0)
            {
                compensateY -= legendBounds.Top;
            }
            // Returning early without changes avoids writing the transform and firing another
            // layout pass.
            if (compensateX == 0 && compensateY == 0)
            {
                return;
            }
            legendTransform.X += compensateX;
            legendTransform.Y += compensateY;
            // Persist the compensation while not resizing (e.g. items wrapping over more rows when
            // their font size changes), otherwise chart_SizeChanged would recompute the position
            // from stale factors. The resize gesture is committed on release instead.
            if (!_isResizingLegend && diagram.ActualWidth > 0 && diagram.ActualHeight > 0)
            {
                // The factors are relative to the diagram, matching chart_SizeChanged, which
                // multiplies them back.
                _factorX = legendTransform.X / diagram.ActualWidth;
                _factorY = legendTransform.Y / diagram.ActualHeight;
            }
        }

        /// <summary>
        /// Ends a resize: it settles layout, clears the gesture state and cursor, and then, only if
        /// a step actually ran, folds the anchoring shift into _legendResizeOffset. It also
        /// re-derives the position factors and stores the viewport size on the view model as
        /// fractions of the diagram size.
        /// </summary>
        private void CommitLegendResize()
        {
            // Finish any pending layout pass so the committed size is final.
            legend.UpdateLayout();
            // The flag is cleared before the early return so an aborted gesture never leaves the
            // view stuck in resize mode.
            _isResizingLegend = false;
            Mouse.OverrideCursor = null;
            // The legend may grow under a resting pointer (auto-fit resets), which fires no
            // MouseMove — forget the committed pointer position so the next move re-tests.
            _hoverGate.Reset();
            ScrollViewer viewport = _resizeViewport;
            _resizeViewport = null;
            if (viewport == null || !_legendResized || diagram.ActualWidth <= 0 || diagram.ActualHeight <= 0)
            {
                return;
            }
            // Keep the anchoring compensation in the committed position so model re-syncs preserve it.
            _legendResizeOffset += new Vector(legendTransform.X, legendTransform.Y) - _resizeStartTransform;
            _factorX = legendTransform.X / diagram.ActualWidth;
            _factorY = legendTransform.Y / diagram.ActualHeight;
            // The fractions are relative to the diagram, like those ApplyLegendSizeFractions
            // multiplies back. For example, a 240-wide viewport over an 800-wide diagram stores
            // 0.3.
            double fractionX = (viewport.Width / diagram.ActualWidth);
            double fractionY = (viewport.Height / diagram.ActualHeight);
            ViewModel.LegendWidthFraction = fractionX;
            ViewModel.LegendHeightFraction = fractionY;
        }

        // The user moved the legend by dragging: its resize position stops tracking the anchored
        // edge, so the next resize pass no longer compensates back towards the old one.
        private void OnLegendMoved()
        {
            _legendResizeOffset = new Vector(0, 0);
        }

        // Applies the committed legend size fractions (or the auto-fit limits when there are none).
        private void ApplyLegendSizeFractions()
        {
            // Sizing needs the templated viewport and a laid-out chart. It is re-run on viewport
            // Loaded, view model attach, chart size changes, fraction changes and orientation
            // changes, so an early return here is retried later.
            ScrollViewer viewport = LegendViewport;
            if (viewport == null || chart.ActualWidth <= 0 || chart.ActualHeight <= 0)
            {
                return;
            }
            // The viewport scrolls along the flow axis only (LegendItemsPanel.FlowExtent drives the wrapping).
            bool vertical = LegendItemsFlowVertically(viewport);
            // Only the flow axis may scroll. Disabling the cross axis makes the items wrap instead
            // of adding a second scroll bar.
            viewport.VerticalScrollBarVisibility = vertical ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            viewport.HorizontalScrollBarVisibility = vertical ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            // A missing view model or a non-positive fraction means auto-fit on that axis.
            double fractionX = ViewModel?.LegendWidthFraction ?? 0;
            double fractionY = ViewModel?.LegendHeightFraction ?? 0;
            // Auto-fit (no saved fractions): the legend never grows past half the chart width
            // and the full chart height.
            Size chrome = LegendChrome(viewport);
            // For example, a 1000×600 chart with 20×30 chrome allows at most a 480-wide, 570-tall
            // viewport. Math.Max(1, …) keeps the caps positive on tiny charts.
            double maxWidth = Math.Max(1, chart.ActualWidth * LEGEND_DEFAULT_MAX_WIDTH_FRACTION - chrome.Width);
            double maxHeight = Math.Max(1, chart.ActualHeight - chrome.Height);
            // A saved fraction fixes the size only once the diagram has a size to multiply. For
            // example, 0.3 over an 800-wide diagram pins the viewport to 240.
            bool hasFixedWidth = fractionX > 0 && diagram.ActualWidth > 0;
            bool hasFixedHeight = fractionY > 0 && diagram.ActualHeight > 0;
            viewport.MaxWidth = hasFixedWidth ? fractionX * diagram.ActualWidth : maxWidth;
            viewport.MaxHeight = hasFixedHeight ? fractionY * diagram.ActualHeight : maxHeight;
            legendTitle.MaxWidth = viewport.MaxWidth;
            // NaN restores size-to-content, still bounded by the MaxWidth or MaxHeight set above.
            viewport.Width = hasFixedWidth ? viewport.MaxWidth : Double.NaN;
            viewport.Height = hasFixedHeight ? viewport.MaxHeight : Double.NaN;
            // The flow extent is the auto-fit cap along the flow axis whether or not fractions are
            // saved.
            LegendItemsPanel.SetFlowExtent(viewport, vertical ? maxHeight : maxWidth);

            // Clearing both fractions (scale reset): drop the stale resize offset.
            if (fractionX <= 0 && fractionY <= 0 && _legendResizeOffset != new Vector(0, 0))
            {
                // The accumulated anchoring shift is removed so the legend returns to its position
                // before any resize, and the factors are re-derived from that position.
                legendTransform.X -= _legendResizeOffset.X;
                legendTransform.Y -= _legendResizeOffset.Y;
                _legendResizeOffset = new Vector(0, 0);
                if (diagram.ActualWidth > 0 && diagram.ActualHeight > 0)
                {
                    _factorX = legendTransform.X / diagram.ActualWidth;
                    _factorY = legendTransform.Y / diagram.ActualHeight;
                }
            }
        }

        private void legendViewport_Loaded(object sender, RoutedEventArgs e)
        {
            // The viewport is taken straight from the template event, so sizing applies as soon as
            // it exists, without a visual tree search.
            _legendViewport = sender as ScrollViewer;
            ApplyLegendSizeFractions();
        }

        // Mouse wheel over the legend: a vertical flow with overflow scrolls itself, a horizontal
        // flow with overflow scrolls sideways; otherwise the event is redirected to the chart.
        private void legendViewport_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The flow axis is inferred from the bar settings made in ApplyLegendSizeFractions:
            // any vertical setting other than Disabled, including Hidden, counts as a vertical
            // flow.
            ScrollViewer viewport = (ScrollViewer)sender;
            bool vertical = viewport.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled;
            if (vertical)
            {
                // Leaving the event unhandled lets the ScrollViewer scroll the items vertically
                // itself.
                if (viewport.ScrollableHeight > 0)
                {
                    return;
                }
            }
            else if (viewport.ScrollableWidth > 0)
            {
                // Wheel delta is usually ±120 per notch. Subtracting it scrolls right on a
                // downward turn.
                viewport.ScrollToHorizontalOffset(viewport.HorizontalOffset - e.Delta);
                e.Handled = true;
                return;
            }
            // The preview is marked handled so the legend does not consume it. A new MouseWheel
            // event raised on the chart lets the chart's own wheel handling run while the pointer
            // is over the legend.
            e.Handled = true;
            chart.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = chart
            });
        }

        // Hides the legend's automatic scroll bars while rendering (export and clipboard copy).
        private void RenderWithoutLegendScrollBars(Action render)
        {
            // Without a viewport there are no legend scroll bars to hide.
            ScrollViewer viewport = LegendViewport;
            if (viewport == null)
            {
                render();
                return;
            }
            ScrollBarVisibility horizontal = viewport.HorizontalScrollBarVisibility;
            ScrollBarVisibility vertical = viewport.VerticalScrollBarVisibility;
            // Only Auto bars are hidden; a Disabled bar stays Disabled, so the flow axis is
            // unchanged.
            if (horizontal == ScrollBarVisibility.Auto)
            {
                viewport.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
            if (vertical == ScrollBarVisibility.Auto)
            {
                viewport.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
            try
            {
                // Layout is updated before rendering so the capture reflects the hidden bars.
                chart.UpdateLayout();
                render();
            }
            finally
            {
                // Restored in finally, so a render failure still leaves the bars as they were.
                viewport.HorizontalScrollBarVisibility = horizontal;
                viewport.VerticalScrollBarVisibility = vertical;
            }
        }

        private Rect LegendBoundsInChart()
        {
            // The legend rectangle in chart coordinates, taken at its actual size. Every drag,
            // resize and clamp computation works in this space.
            return new Rect(legend.TranslatePoint(new Point(0, 0), chart), new Size(legend.ActualWidth, legend.ActualHeight));
        }

        /// <summary>
        /// A depth-first, pre-order search that returns the first T found under root, descending
        /// into each child before trying its siblings. It returns null when there is none.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T result)
                {
                    return result;
                }
                T found = FindDescendant<T>(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Flags, so a corner grab combines one horizontal and one vertical edge.
        /// </summary>
        [Flags]
        private enum LegendEdge
        {
            None = 0,
            Left = 1,
            Right = 2,
            Top = 4,
            Bottom = 8,
        }
        #endregion

        #region Drawing

        /// <summary>
        /// Null whenever DataContext is not a GraphViewModel. ApplyLegendSizeFractions and
        /// ResetScales check for that.
        /// </summary>
        public GraphViewModel ViewModel => DataContext as GraphViewModel;

        /// <summary>
        /// The drawing-canvas position of the last press or move while drawing. Curved lines only
        /// get control points once it is set.
        /// </summary>
        private Point? _lastMousePosition;
        /// <summary>
        /// The newest pointer position relative to this view, waiting for UpdateHoverCursor.
        /// </summary>
        private Point _pendingHoverPosition;
        /// <summary>
        /// True while one hover hit test is queued on the dispatcher, so moves never queue a second
        /// one.
        /// </summary>
        private bool _hoverHitTestQueued;

        /// <summary>
        /// Presses are checked in order: drawing mode first, then an edge grab (resize), then any
        /// other legend hit (move). Presses elsewhere stay unhandled and are dealt with on release.
        /// </summary>
        private void chart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel.ChartPropertiesModalViewModel.EnableLineDrawing && ViewModel.ChartPropertiesModalViewModel.IsDrawingMode)
            {
                Point drawingCanvasPosition = e.GetPosition(drawingCanvas);
                ViewModel.StartDrawingLine(drawingCanvasPosition);
                _lastMousePosition = drawingCanvasPosition;
                ((UIElement)sender).CaptureMouse();
                e.Handled = true;
            }
            else
            {
                // Kept in chart coordinates, the same space as LegendBoundsInChart and
                // ResizeLegendTo.
                _startDragging = e.GetPosition(chart);
                Point positionInLegend = e.GetPosition(legend);
                ChartHitInfo hitInfo = chart.CalcHitInfo(_startDragging);
                // Grabs on the legend's edges resize it instead of starting a move.
                if (TryStartLegendResize(hitInfo, _startDragging, positionInLegend))
                {
                    ((UIElement)sender).CaptureMouse();
                    e.Handled = true;
                }
                else
                {
                    // Any legend hit that is not on an edge starts a move.
                    _isDragging = hitInfo != null && hitInfo.InLegend;
                    if (_isDragging)
                    {
                        // A grab anchored at its start position: a move is just the drag delta applied
                        // to it, so edge clamping can never warp an anchored legend.
                        _dragStartTransform = new Vector(legendTransform.X, legendTransform.Y);
                        // The grab offset in legend coordinates keeps the same point of the legend
                        // under the pointer throughout the move.
                        _dragGrabOffset = positionInLegend;
                        ((UIElement)sender).CaptureMouse();
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Handles three modes. While drawing with the button held, it updates the line. In drawing
        /// mode without a line, it only shows the crosshair. Otherwise it queues a hover test and
        /// advances a legend resize or move.
        /// </summary>
        private void chart_MouseMove(object sender, MouseEventArgs e)
        {
            if (ViewModel.IsDrawingLine && e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(drawingCanvas);
                // Control points lie CONTROL_POINT_DISTANCE (50) on either side of the midpoint
                // along the perpendicular. For example, start (0,0) and end (100,0) give midpoint
                // (50,0) and perpendicular (0,100), normalized to (0,1), so the control points are
                // (50,50) and (50,−50).
                if (ViewModel.ChartPropertiesModalViewModel.LineType == LineType.Curved && _lastMousePosition.HasValue)
                {
                    var start = new Point(ViewModel.CurrentLine.StartX, ViewModel.CurrentLine.StartY);
                    var end = currentPosition;
                    var midPoint = new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                    var perpendicular = new Vector(-(end.Y - start.Y), end.X - start.X);
                    perpendicular.Normalize();
                    perpendicular *= CONTROL_POINT_DISTANCE;
                    var controlPoint1 = new Point(midPoint.X + perpendicular.X, midPoint.Y + perpendicular.Y);
                    var controlPoint2 = new Point(midPoint.X - perpendicular.X, midPoint.Y - perpendicular.Y);
                    ViewModel.CurrentLine.ControlPoints = new List<Point>
                    {
                        controlPoint1,
                        controlPoint2,
                    };
                }

                // The end point moves with the pointer whether or not control points were set
                // above.
                ViewModel.UpdateDrawingLine(currentPosition);
                _lastMousePosition = currentPosition;
                // SetOverrideCursor skips the assignment when the crosshair is already set, on
                // every move.
                SetOverrideCursor(Cursors.Cross);
                e.Handled = true;
            }
            else if (ViewModel.ChartPropertiesModalViewModel.EnableLineDrawing && ViewModel.ChartPropertiesModalViewModel.IsDrawingMode)
            {
                SetOverrideCursor(Cursors.Cross);
            }
            else
            {
                if (!_isDragging && !_isResizingLegend && ViewModel.ChartPropertiesModalViewModel?.IsDrawingMode != true)
                {
                    // Only the latest position is kept, so a burst of moves before the dispatcher
                    // runs results in one hit test.
                    _pendingHoverPosition = e.GetPosition(this);
                    if (!_hoverHitTestQueued)
                    {
                        _hoverHitTestQueued = true;
                        // Input priority runs the test after pending input, so it uses the newest
                        // recorded position.
                        Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Input,
                            (Action)UpdateHoverCursor);
                    }
                }

                // Resize is checked before move and returns, so a gesture never does both.
                if (e.LeftButton == MouseButtonState.Pressed && _isResizingLegend)
                {
                    ResizeLegendTo(e.GetPosition(chart));
                    return;
                }
                if (e.LeftButton == MouseButtonState.Pressed && _isDragging)
                {
                    var mousePosition = e.GetPosition(chart);
                    Rect bounds = LegendBoundsInChart();
                    // Apply the full drag delta to each axis and clamp the absolute position: once an
                    // edge is reached that axis stops moving while the other keeps going (a slide, like
                    // axis titles), and a legend anchored at its start position is never warped.
                    legendTransform.X += ClampDragTarget(mousePosition.X - _dragGrabOffset.X, bounds.Left, bounds.Width, chart.ActualWidth) - bounds.Left;
                    legendTransform.Y += ClampDragTarget(mousePosition.Y - _dragGrabOffset.Y, bounds.Top, bounds.Height, chart.ActualHeight) - bounds.Top;
                }
            }
        }

        // Clamp a legend's top-left target so it stays within the chart bounds.
        private static double ClampDragTarget(double target, double current, double size, double chartSize)
        {
            // The largest allowed left or top. For example, an 800-wide chart and a 200-wide
            // legend give 600.
            double maxStart = chartSize - size;
            // The legend does not fit on this axis: leave the position untouched.
            if (maxStart < 0)
            {
                // A legend larger than the chart on this axis keeps its position instead of being
                // forced to 0.
                return current;
            }
            return Math.Max(0, Math.Min(target, maxStart));
        }

        // Throttled hover hit testing: the mouse-move handler only records the newest pointer
        // position and arms this single pending dispatcher operation, so each batch of moves
        // costs one hit test.
        private void UpdateHoverCursor()
        {
            // The flag is cleared first so any move after this point queues a fresh test.
            _hoverHitTestQueued = false;
            // Skipped while a gesture or drawing mode owns the cursor, once the pointer has left
            // the chart, or when _hoverGate.ShouldTest declines the pending position.
            if (!IsLoaded || _isDragging || _isResizingLegend || !chart.IsMouseOver
                || ViewModel.ChartPropertiesModalViewModel.IsDrawingMode
                || !_hoverGate.ShouldTest(_pendingHoverPosition.X, _pendingHoverPosition.Y))
            {
                return;
            }
            // The pending position is relative to this view, while the edge test reads the live
            // pointer relative to the legend.
            ChartHitInfo hitInfo = chart.CalcHitInfo(_pendingHoverPosition);
            LegendEdge edges = HitLegendEdge(hitInfo, Mouse.GetPosition(legend));
            // Legend edges take priority; then clickable chart parts get a hand cursor, and
            // anything else clears the override cursor.
            Cursor wanted = edges != LegendEdge.None ? LegendResizeCursor(edges) :
                (hitInfo != null && (hitInfo.InLegend || hitInfo.InAxisLabel || hitInfo.InAxisTitle || hitInfo.InTitle || hitInfo.InSeries)) ?
                Cursors.Hand : null;
            SetOverrideCursor(wanted);
        }

        // Only assigns OverrideCursor when it actually changes.
        private static void SetOverrideCursor(Cursor wanted)
        {
            // Compared by reference, so a cursor that is already set does not trigger a new
            // OverrideCursor assignment.
            if (!ReferenceEquals(Mouse.OverrideCursor, wanted))
            {
                Mouse.OverrideCursor = wanted;
            }
        }

        /// <summary>
        /// Consulted before each hover hit test. Resetting it after gestures, on mouse leave and on
        /// capture loss makes the next move test again.
        /// </summary>
        private readonly HoverHitTestGate _hoverGate = new HoverHitTestGate(3);
        #endregion

        public GraphView()
        {
            // The named elements used by every handler exist only after InitializeComponent.
            InitializeComponent();
            // The legend title lives outside the visual tree of the ChartControl, so it needs an explicit binding.
            legendTitle.SetBinding(DataContextProperty, new Binding("DataContext") { Source = this });

            // Subscriptions follow the view's lifetime: attach on Loaded, detach on Unloaded, so
            // the view model's events stop reaching an unloaded view.
            Loaded += (_, __) => ObserveViewModel(ViewModel);
            Unloaded += (_, __) => ObserveViewModel(null);
            // Window/tab hosts can set the data context after Loaded; the binding only
            // covers the legend title, so the observer must follow the context here.
            DataContextChanged += (_, __) => { if (IsLoaded) ObserveViewModel(ViewModel); };
        }

        #region Observed VM commands and reactions

        /// <summary>
        /// The view model whose events are subscribed. It is kept apart from DataContext so the
        /// previous instance can still be unsubscribed after the context has changed.
        /// </summary>
        private GraphViewModel _observedViewModel;

        /// <summary>
        /// Swaps subscriptions. The same instance is a no-op; otherwise all four handlers are
        /// detached from the previous model and attached to the new one, and legend sizing is
        /// applied. Passing null only detaches. The unsubscribe targets whatever
        /// ChartPropertiesModalViewModel the old model holds at that moment.
        /// </summary>
        private void ObserveViewModel(GraphViewModel viewModel)
        {
            if (ReferenceEquals(_observedViewModel, viewModel))
            {
                return;
            }
            if (_observedViewModel != null)
            {
                _observedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _observedViewModel.ChartPropertiesModalViewModel.PropertyChanged -= OnChartPropertiesChanged;
                _observedViewModel.ResetScaleRequested -= OnResetScaleRequested;
                _observedViewModel.CopyImageRequested -= OnCopyImageRequested;
            }
            _observedViewModel = viewModel;
            if (_observedViewModel != null)
            {
                _observedViewModel.PropertyChanged += OnViewModelPropertyChanged;
                _observedViewModel.ChartPropertiesModalViewModel.PropertyChanged += OnChartPropertiesChanged;
                _observedViewModel.ResetScaleRequested += OnResetScaleRequested;
                _observedViewModel.CopyImageRequested += OnCopyImageRequested;
                ApplyLegendSizeFractions();
            }
        }

        /// <summary>
        /// Raised by the view model to refit both axes.
        /// </summary>
        private void OnResetScaleRequested(object sender, EventArgs e)
        {
            ResetScales();
        }

        /// <summary>
        /// Raised by the view model to copy the chart image.
        /// </summary>
        private void OnCopyImageRequested(object sender, EventArgs e)
        {
            ChartToClipboard();
        }

        /// <summary>
        /// Only the two legend fractions affect this view; other view model properties are ignored
        /// here.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GraphViewModel.LegendWidthFraction) ||
                e.PropertyName == nameof(GraphViewModel.LegendHeightFraction))
            {
                ApplyLegendSizeFractions();
            }
        }

        /// <summary>
        /// An orientation change is deferred to Render priority so the panel's Orientation, which
        /// LegendItemsFlowVertically reads, can update before sizing. Leaving drawing mode clears
        /// the override cursor only if it is still the crosshair.
        /// </summary>
        private void OnChartPropertiesChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ChartPropertiesModalViewModel.LegendItemsOrientation))
            {
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Render,
                    (Action)ApplyLegendSizeFractions);
            }
            else if (e.PropertyName == nameof(ChartPropertiesModalViewModel.IsDrawingMode))
            {
                if (_observedViewModel?.ChartPropertiesModalViewModel.IsDrawingMode != true &&
                    Mouse.OverrideCursor == Cursors.Cross)
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Clears the numeric scale options on both axes, then applies default unresolved scales
        /// when there is no data series. Otherwise it applies the scales the view model resolves
        /// for X (true) and Y (false). It runs on bound-data changes, on reset requests and after a
        /// saved axis edit.
        /// </summary>
        public void ResetScales()
        {
            if (ViewModel == null)
            {
                return;
            }

            // Clearing these first means no earlier manual options linger when ApplyAxis writes
            // the new scale.
            axisX.NumericScaleOptions = null;
            axisY.NumericScaleOptions = null;

            // No plotted series to fit: both axes get unresolved default scales.
            if (ViewModel.DataSeries == null || ViewModel.DataSeries.Count == 0)
            {
                ApplyAxis(axisX, ViewModel.XAxisViewModel, AxisScale.Unresolved(AxisScaleSettings.Default(false)));
                ApplyAxis(axisY, ViewModel.YAxisViewModel, AxisScale.Unresolved(AxisScaleSettings.Default(false)));
                return;
            }

            ApplyAxis(axisX, ViewModel.XAxisViewModel, ViewModel.ResolveAxisScale(true));
            ApplyAxis(axisY, ViewModel.YAxisViewModel, ViewModel.ResolveAxisScale(false));
        }

        /// <summary>
        /// The order matters. Minor count and linear mode are set first, a missing range is filled
        /// from DevExpress's automatic range, then range, manual grid and log mode are written, and
        /// the final scale is handed to the axis view model. MinorDivisions counts divisions while
        /// MinorCount counts ticks, so 5 divisions give 4 minor ticks.
        /// </summary>
        private void ApplyAxis(Axis2D axis, AxisViewModel axisViewModel, AxisScale scale)
        {
            axis.MinorCount = scale.MinorDivisions - 1;
            axis.Logarithmic = false;

            // Without a resolved range, DevExpress's automatic range is used instead.
            if (!scale.HasRange)
            {
                // The returned scale may now carry a range, so the HasRange check below sees the
                // automatic values.
                scale = ApplyDevExpressAutoRange(axis, scale);
            }
            if (scale.HasRange)
            {
                AxisScaleWriter.SetRange(axis, scale.Min, scale.Max, scale.SideMargin);
            }
            if (scale.HasManualGrid)
            {
                AxisScaleWriter.SetManualGrid(axis, scale.MajorStep);
            }
            if (scale.IsLogarithmic)
            {
                axis.Logarithmic = true;
            }

            // The axis view model receives the final scale, including any automatic range filled
            // in above.
            axisViewModel.ApplyScale(scale);
        }

        // Falls back to DevExpress's automatic range when the scale has none of its own:
        // returns the updated scale.
        private AxisScale ApplyDevExpressAutoRange(Axis2D axis, AxisScale scale)
        {
            // SetAuto makes DevExpress compute both ranges. Numeric results become the scale's
            // range through AxisScaleResolver.WithAutoRange.
            axis.ActualWholeRange.SetAuto();
            axis.ActualVisualRange.SetAuto();

            if (axis.ActualVisualRange.ActualMinValue is double autoMin &&
                axis.ActualVisualRange.ActualMaxValue is double autoMax)
            {
                return AxisScaleResolver.WithAutoRange(scale, autoMin, autoMax);
            }

            // A log axis without a numeric automatic range gets a log-safe placeholder.
            if (scale.IsLogarithmic)
            {
                // Returned before the side-margin handling below, so a log axis keeps its current
                // margins.
                return AxisScaleResolver.WithLogSafePlaceholder(scale);
            }

            // Sample Name X axis: fixed half-unit side margins; other axes keep DevExpress's
            // automatic side margins.
            bool isCategoryX = (axis is AxisX2D) && string.Equals(ViewModel.PlotConfigurationViewModel?.SelectedGroup?.XAxisDataType, "Sample Name", StringComparison.OrdinalIgnoreCase);
            // Automatic side margins stay on for every axis except a Sample Name X axis.
            axis.ActualWholeRange.AutoSideMargins = !isCategoryX;
            axis.ActualVisualRange.AutoSideMargins = !isCategoryX;
            if (isCategoryX)
            {
                // A fixed half-unit margin on each side of the category range.
                axis.ActualWholeRange.SideMarginsValue = 0.5;
                axis.ActualVisualRange.SideMarginsValue = 0.5;
            }
            return scale;
        }

        private void chart_BoundDataChanged(object sender, RoutedEventArgs e)
        {
            // New bound data means new extents, so both axes are refitted.
            ResetScales();
        }

        // Remembers the effective grid spacing DevExpress reports per axis, so the axis modal
        // can reopen at the visible spacing.
        private void chart_AxisScaleChanged(object sender, AxisScaleChangedEventArgs e)
        {
            if (!(e is NumericScaleChangedEventArgs numericChange))
            {
                return;
            }
            // The effective spacing is the grid spacing times the alignment; for example, a
            // spacing of 2 with alignment 5 gives 10. Non-finite or non-positive products are
            // ignored so the stored fallback stays usable.
            double gridSpacing = numericChange.GridSpacingChange.NewValue * numericChange.GridAlignmentChange.NewValue;
            if (!Double.IsFinite(gridSpacing) || gridSpacing <= 0)
            {
                return;
            }
            // Any other axis type is ignored.
            if (e.Axis is AxisX2D)
            {
                _gridSpacingX = gridSpacing;
            }
            else if (e.Axis is AxisY2D)
            {
                _gridSpacingY = gridSpacing;
            }
        }

        /// <summary>
        /// Maps an axis line, axis label or axis title hit to its owning Axis2D through Parent. It
        /// returns false for other hits or when that parent is not an Axis2D.
        /// </summary>
        private bool GetAxisHit(ChartHitInfo hitInfo, out Axis2D hitAxis)
        {
            object inner;
            if (hitInfo.InAxis)
            {
                inner = hitInfo.Axis.Parent;
            }
            else if (hitInfo.InAxisLabel)
            {
                inner = hitInfo.AxisLabel.Parent;
            }
            else if (hitInfo.InAxisTitle)
            {
                inner = hitInfo.AxisTitle.Parent;
            }
            else
            {
                hitAxis = null;
                return false;
            }
            hitAxis = inner as Axis2D;
            return hitAxis != null;
        }

        /// <summary>
        /// Releases are handled in order. A line being drawn is finished or cancelled; otherwise a
        /// legend resize or move is committed. Only releases that were not legend gestures go on to
        /// click handling for the diagram, series, title and axes.
        /// </summary>
        private void chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel.IsDrawingLine)
            {
                Point currentPosition = e.GetPosition(drawingCanvas);
                // A release within 5 units of the start is a click and cancels the line. For
                // example, start (10,10) and release (13,14) are exactly 5 apart, which is not
                // more than 5, so the line is cancelled.
                if ((currentPosition - new Point(ViewModel.CurrentLine.StartX, ViewModel.CurrentLine.StartY)).Length > 5.0)
                {
                    ViewModel.FinishDrawingLine(currentPosition);
                }
                else
                {
                    ViewModel.CancelDrawingLine();
                }
                ((IInputElement)sender).ReleaseMouseCapture();
                // The crosshair is restored if drawing mode is still on, so the next line can
                // start right away.
                Mouse.OverrideCursor = ViewModel.ChartPropertiesModalViewModel.IsDrawingMode ? Cursors.Cross : null;
                e.Handled = true;
                return;
            }
            if (_isResizingLegend)
            {
                CommitLegendResize();
                ((IInputElement)sender).ReleaseMouseCapture();
                e.Handled = true;
                return;
            }
            // Read before CommitLegendDrag clears it.
            bool legendWasDragged = _isDragging;
            // Runs on every other release, even without a drag, so the cursor and hover gate are
            // reset after ordinary clicks as well.
            CommitLegendDrag();
            ((IInputElement)sender).ReleaseMouseCapture();
            if (legendWasDragged)
            {
                e.Handled = true;
                return;
            }

            PlotConfigurationViewModel vm = ViewModel.PlotConfigurationViewModel;
            // Groups exist but none of them is drawn: a click in the diagram opens the series modal.
            bool isEditMode = vm.MeasurementSummaryGroupData.Any() &&
                !vm.MeasurementSummaryGroupData.Any(vm.IsDrawn);

            Point currentPosition2 = e.GetPosition(this);
            // The hit test is relative to this view. In edit mode a diagram click opens the series
            // modal and clears hitInfo, so it is recomputed below.
            ChartHitInfo hitInfo = isEditMode || (e.LeftButton == MouseButtonState.Released) ? chart.CalcHitInfo(currentPosition2) : null;
            if (isEditMode && hitInfo != null && hitInfo.InDiagram)
            {
                ViewModel.ShowSeriesModal();
                hitInfo = null;
            }

            if (e.LeftButton == MouseButtonState.Released)
            {
                hitInfo ??= chart.CalcHitInfo(currentPosition2);
                if (hitInfo == null)
                {
                    return;
                }

                // A series hit outside the legend marks the groups sharing that series' analysis
                // type, then opens the series modal. A series whose DataContext is not a
                // DataSeries passes a null owner id.
                if (hitInfo.InSeries && !hitInfo.InLegend)
                {
                    if (ViewModel.PlotConfigurationViewModel.SelectedGroup == null)
                    {
                        return;
                    }

                    var series = hitInfo.Series.DataContext as DataSeries;
                    ViewModel.PlotConfigurationViewModel.SetMeasurementSummaryGroupDataSameAnalysisType(series?.OwnerSeriesId);
                    ViewModel.ShowSeriesModal();
                    ViewModel.PlotConfigurationViewModel.UpdateMeasurementSummarySameAnalysisType();
                }
                else if (hitInfo.InTitle)
                {
                    // Clicking the chart title opens the chart properties modal.
                    ViewModel.ChartPropertiesModal();
                }
                else if (GetAxisHit(hitInfo, out Axis2D axis))
                {
                    // Clicking an axis line, label or title opens that axis's modal.
                    ShowAxisModal(axis);
                }
            }
        }

        /// <summary>
        /// During a gesture the captured pointer may leave the chart, so the cursor is kept.
        /// Otherwise only a non-crosshair override cursor is cleared, so drawing mode keeps its
        /// crosshair.
        /// </summary>
        private void chart_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isDragging || _isResizingLegend)
            {
                return;
            }
            _hoverGate.Reset();
            if (Mouse.OverrideCursor != null && Mouse.OverrideCursor != Cursors.Cross)
            {
                Mouse.OverrideCursor = null;
            }
        }

        // The chart lost its capture without a button release: end any pending legend drag or resize.
        private void chart_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Only capture lost by the chart itself counts, and not when capture moved to one of
            // the chart's descendants.
            if (!ReferenceEquals(e.OriginalSource, chart) || chart.IsMouseCaptureWithin)
            {
                return;
            }
            if (_isDragging)
            {
                CommitLegendDrag();
            }
            if (_isResizingLegend)
            {
                CommitLegendResize();
            }
            // The hover cursor was not updated during capture, so the next move tests again.
            _hoverGate.Reset();
        }
        #endregion
        #region Dragging
        /// <summary>
        /// Distance of a curved line's control points from its midpoint, in drawing-canvas units.
        /// </summary>
        private const double CONTROL_POINT_DISTANCE = 50.0;
        /// <summary>
        /// The press position in chart coordinates, also used for the resize start and the legend
        /// hit test.
        /// </summary>
        private Point _startDragging;
        /// <summary>
        /// True while a legend move owns the pointer. The hover, mouse-leave and release logic all
        /// check it.
        /// </summary>
        private bool _isDragging;

        // Cursor offset inside the legend at grab time.
        private Point _dragGrabOffset;

        /// <summary>
        /// Ends a legend move, or just tidies up after any other release. It detaches the legend
        /// from its resize anchor only if the translation changed, then stores the position factors
        /// so later chart resizes keep the new position.
        /// </summary>
        private void CommitLegendDrag()
        {
            // Only an actual move detaches the legend from its resize anchor.
            if (_isDragging && (legendTransform.X != _dragStartTransform.X || legendTransform.Y != _dragStartTransform.Y))
            {
                // The legend keeps an explicitly resized viewport after being moved, so
                // its new position stops tracking the anchored edge.
                OnLegendMoved();
            }
            // Cleared before the factors are read so legend_SizeChanged treats later layout shifts
            // as resting-state compensation.
            _isDragging = false;
            // Once committed, legend translate is what we keep; use it to re-derive drag factors.
            if (diagram.ActualWidth > 0 && diagram.ActualHeight > 0)
            {
                // For example, X = 150 over a 600-wide diagram stores 0.25.
                _factorX = legendTransform.X / diagram.ActualWidth;
                _factorY = legendTransform.Y / diagram.ActualHeight;
            }
            Mouse.OverrideCursor = null;
            // The capture swallowed the moves that would have updated the hover cursor,
            // so the next move must hit-test again.
            _hoverGate.Reset();
        }
        #endregion

        #region Chart to Clipboard
        /// <summary>
        /// Renders graphRoot at the chart's size into a bitmap at the display DPI and puts it on
        /// the clipboard. Crosshair lines and automatic legend scroll bars are hidden during the
        /// capture. Any exception shows a message instead, and the crosshair settings are restored
        /// in finally.
        /// </summary>
        private void ChartToClipboard()
        {
            // Both default to false, which is what finally restores if reading the options fails.
            bool showArgumentLine = false;
            bool showValueLine = false;

            try
            {
                showArgumentLine = chart.CrosshairOptions.ShowArgumentLine;
                showValueLine = chart.CrosshairOptions.ShowValueLine;

                chart.CrosshairOptions.ShowArgumentLine = false;
                chart.CrosshairOptions.ShowValueLine = false;

                // Layout is settled so ActualWidth and ActualHeight reflect the hidden crosshair
                // lines.
                chart.UpdateLayout();
                Rect bounds = new Rect(0, 0, chart.ActualWidth, chart.ActualHeight);
                DpiScale dpi = VisualTreeHelper.GetDpi(graphRoot);
                // The pixel size scales the logical size by DPI. For example, 800×600 at 150%
                // gives a 1200×900 bitmap at 144 dpi.
                RenderTargetBitmap bmpCopied = new RenderTargetBitmap(
                    (int)Math.Ceiling(bounds.Width * dpi.DpiScaleX),
                    (int)Math.Ceiling(bounds.Height * dpi.DpiScaleY),
                    dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                RenderWithoutLegendScrollBars(() =>
                {
                    DrawingVisual dv = new DrawingVisual();
                    using (DrawingContext dc = dv.RenderOpen())
                    {
                        // A VisualBrush with an absolute Viewbox paints exactly the chart-sized
                        // area of graphRoot, starting at its top-left, into the drawing.
                        VisualBrush visualBrush = new VisualBrush(graphRoot) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = bounds };
                        dc.DrawRectangle(visualBrush, null, bounds);
                    }
                    bmpCopied.Render(dv);
                });
                // Only reached if rendering succeeded; a failure goes to the catch and shows a
                // message.
                Clipboard.SetImage(bmpCopied);
            }
            catch
            {
                DialogService ds = new DialogService();
                ds.Show("Got an exception while copying chart image to clipboard");
            }
            finally
            {
                chart.CrosshairOptions.ShowArgumentLine = showArgumentLine;
                chart.CrosshairOptions.ShowValueLine = showValueLine;
            }
        }
        #endregion
        /// <summary>
        /// Opens the axis modal on an edit copy prefilled with the axis's visible range, grid
        /// spacing and minor divisions. On confirm it copies appearance back and asks the view
        /// model to save the scale settings. It then either resets all scales or applies the edited
        /// scale to this axis only, and finally sets slope-line visibility from both log flags.
        /// </summary>
        public void ShowAxisModal(Axis2D axis)
        {
            bool isAxisX = axis is AxisX2D;
            AxisViewModel axisViewModel = isAxisX ? ViewModel.XAxisViewModel : ViewModel.YAxisViewModel;

            // Only a numeric visible range can be edited; category axes get an information message
            // instead.
            if (!(axis.ActualVisualRange.ActualMinValue is double min && axis.ActualVisualRange.ActualMaxValue is double max))
            {
                new DialogService().ShowInformation("Axis properties", "Cannot modify axis properties for non-numeric axes.");
                return;
            }

            // Reopen the modal with the axis's current grid spacing; fall back to a default
            // step when that spacing is unusable.
            double gridSpacing = isAxisX
                ? (axisX.NumericScaleOptions is ManualNumericScaleOptions manualNumericScaleOptions ? manualNumericScaleOptions.GridSpacing * manualNumericScaleOptions.GridAlignment : _gridSpacingX)
                : (axisY.NumericScaleOptions is ContinuousNumericScaleOptions continuousNumericScaleOptions ? continuousNumericScaleOptions.GridSpacing : _gridSpacingY);
            // For example, a range of 0..10 with a stored spacing of 20 exceeds the range and is
            // replaced by AxisScaleResolver.DefaultMajorStep(0, 10). Log axes always get the
            // default step.
            if (!Double.IsFinite(gridSpacing) || gridSpacing <= 0 || axisViewModel.IsGraphScaleLogarithmic || gridSpacing > (max - min))
            {
                gridSpacing = AxisScaleResolver.DefaultMajorStep(min, max);
            }

            // Edits go to the object from CloneForEdit; appearance is copied back to axisViewModel
            // only after confirmation.
            AxisViewModel axisViewModelCopy = axisViewModel.CloneForEdit();
            axisViewModelCopy.AxisMin = min;
            axisViewModelCopy.AxisMax = max;
            axisViewModelCopy.AxisUnitsMajor = gridSpacing;
            // The +1 inverts the −1 that ApplyAxis applies when writing MinorCount.
            axisViewModelCopy.DivisionsMinor = axis.MinorCount + 1;

            if (!ViewModel.ShowAxisModal(axisViewModelCopy))
            {
                return;
            }

            axisViewModel.ApplyAppearanceFrom(axisViewModelCopy);
            AxisScaleSettings settings = AxisScaleSettings.FromAxis(axisViewModelCopy);
            // A successful save resets the scales; otherwise the edited settings are applied to this axis directly.
            if (ViewModel.SaveAxisScale(settings, isAxisX, axisViewModelCopy.IsGraphScaleLogarithmic != axisViewModel.IsGraphScaleLogarithmic))
            {
                // A saved scale is refitted for both axes through the same path as bound-data
                // changes.
                ResetScales();
            }
            else
            {
                // Only the edited axis has its options cleared, as ResetScales does before
                // applying, and only it receives the edited scale.
                if (isAxisX)
                {
                    axisX.NumericScaleOptions = null;
                }
                else
                {
                    axisY.NumericScaleOptions = null;
                }
                ApplyAxis(axis, axisViewModel, ViewModel.ResolveAxisScale(settings, isAxisX));
            }
            // The slope line is shown only when both axes are logarithmic.
            ViewModel.ShowSlopeLine(ViewModel.XAxisViewModel.IsGraphScaleLogarithmic && ViewModel.YAxisViewModel.IsGraphScaleLogarithmic);
        }

        /// <summary>
        /// A double click on the legend body opens the series modal. Double clicks on a legend edge
        /// are ignored so they stay resize grabs, and other chart areas do nothing here.
        /// </summary>
        private void chart_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ChartHitInfo hitInfo = chart.CalcHitInfo(e.GetPosition(this));

            if (hitInfo != null && hitInfo.InLegend)
            {
                if (HitLegendEdge(hitInfo, e.GetPosition(legend)) != LegendEdge.None)
                {
                    return;
                }
                // Clear any hover cursor before the series modal opens.
                Mouse.OverrideCursor = null;
                ViewModel.ShowSeriesModal();
                return;
            }
        }

        /// <summary>
        /// Ctrl+Z undoes the last line, Ctrl+Y redoes it and Ctrl+Delete removes all lines. Only
        /// the Control bit is tested, so Ctrl+Shift+Z also undoes.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ViewModel.UndoLastLine();
                e.Handled = true;
            }
            else if (e.Key == Key.Y && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ViewModel.RedoLine();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ViewModel.RemoveAllLines();
                e.Handled = true;
            }
        }

        // The legend follows the diagram size through its position factors.
        private void chart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // For example, a factor of 0.25 with an 800-wide diagram puts the legend at X = 200.
            // Sizing is reapplied afterward because the auto-fit caps depend on the chart size.
            legendTransform.X = (_factorX * diagram.ActualWidth);
            legendTransform.Y = (_factorY * diagram.ActualHeight);
            ApplyLegendSizeFractions();
        }

        // Keeps the chart title no wider than the plot pane and centered over the pane
        // while it fits within the chart.
        private void chart_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires after every layout pass, so cheap early returns matter here.
            if (!IsLoaded || chartTitle.ActualWidth <= 0)
            {
                return;
            }
            Rect paneBounds = defaultPane.GetBounds();
            if (paneBounds.IsEmpty || paneBounds.Width <= 0)
            {
                return;
            }
            // Any change larger than half a unit sets MaxWidth and waits for the next pass. The
            // 0.5 tolerance stops rounding from causing repeated layout passes.
            if (Math.Abs(chartTitle.MaxWidth - paneBounds.Width) > 0.5)
            {
                // The next layout pass re-centers the title at its new width.
                chartTitle.MaxWidth = paneBounds.Width;
                return;
            }

            // The title's left edge in chart coordinates without its translation, found by
            // subtracting the current titleTransform.X.
            double chartLeft = chartTitle.TranslatePoint(new Point(0, 0), chart).X - titleTransform.X;
            double maxStart = chart.ActualWidth - chartTitle.ActualWidth;
            // For example, a pane at X 100 and 600 wide with a 200-wide title in an 800-wide chart
            // centres at 300, which lies within 0..600. A title wider than the chart keeps its
            // untranslated position.
            double desiredX = maxStart < 0
                ? chartLeft
                : Math.Max(0, Math.Min(paneBounds.X + (paneBounds.Width - chartTitle.ActualWidth) / 2, maxStart));
            double delta = desiredX - chartLeft;
            // Writing only on real changes keeps the title from re-triggering layout on every
            // pass.
            if (Math.Abs(titleTransform.X - delta) > 0.5)
            {
                titleTransform.X = delta;
            }
        }
    }
}
