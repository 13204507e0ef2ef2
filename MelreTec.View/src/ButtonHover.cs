/*
 * Defines an attached Brush property that can be set on any dependency object and defaults to
 * Transparent. The code here only stores and returns the value, so any hover effect comes from
 * whatever reads it.
 */
using System.Windows;
using System.Windows.Media;

#nullable enable

namespace MelreTec.View
{
    /// <summary>
    /// Attached brush for button hover visuals.
    /// </summary>
    public static class ButtonHover
    {
        /// <summary>
        /// Registered as "Brush" with owner ButtonHover. The Get/Set pair below lets XAML use it as
        /// ButtonHover.Brush.
        /// </summary>
        public static readonly DependencyProperty BrushProperty =
            DependencyProperty.RegisterAttached(
                "Brush",
                typeof(Brush),
                typeof(ButtonHover),
                new FrameworkPropertyMetadata(Brushes.Transparent));

        public static Brush GetBrush(DependencyObject d) => (Brush)d.GetValue(BrushProperty);

        public static void SetBrush(DependencyObject d, Brush value) => d.SetValue(BrushProperty, value);
    }
}
