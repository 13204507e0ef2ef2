/*
 * Renders one series marker shape, centred and sized to the element's smaller dimension, by
 * passing Fill and a marker type name to SeriesStylePreview.DrawMarker. Both properties are
 * registered with AffectsRender, so changing either one redraws the glyph.
 */
using System.Windows;
using System.Windows.Media;

namespace MelreTec.View
{
    /// <summary>Draws a single series marker glyph (<see cref="SeriesStylePreview.DrawMarker"/>),
    /// colored by its <see cref="Fill"/>.</summary>
    public class MarkerGlyph : FrameworkElement
    {
        public static readonly DependencyProperty MarkerModelProperty =
            DependencyProperty.Register(nameof(MarkerModel), typeof(object), typeof(MarkerGlyph),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(MarkerGlyph),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public object MarkerModel { get => GetValue(MarkerModelProperty); set => SetValue(MarkerModelProperty, value); }

        public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }

        protected override void OnRender(DrawingContext dc)
        {
            double size = System.Math.Min(ActualWidth, ActualHeight);
            // Nothing is drawn until layout gives a positive size, or while no brush is set.
            if (size <= 0 || Fill == null) return;
            // The model's type name with "Marker2DModel" removed is the shape name, so a
            // CrossMarker2DModel gives "Cross". A null model gives "Circle".
            string markerType = MarkerModel?.GetType().Name.Replace("Marker2DModel", string.Empty) ?? "Circle";
            SeriesStylePreview.DrawMarker(dc, Fill, markerType, new Point(ActualWidth / 2, ActualHeight / 2), size);
        }
    }
}
