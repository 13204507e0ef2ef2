using System.Windows.Media;

namespace MelreTec.Common
{
    /// <summary>
    /// Derives the theme-specific shades of a status BASE colour: a pale row tint for the light
    /// theme, a dim row shade for the dark theme, and a marker colour for each theme.
    /// </summary>
    public static class StatusColorDerivation
    {
        // Background of the dark theme (ThemeManager's DarkModeBrush), which the dark shade blends into.
        private static readonly Color DarkBackground = Color.FromRgb(0x2D, 0x2D, 0x30);

        /// <summary>
        /// Row background for the light theme: the base colour mixed 75% towards white.
        /// </summary>
        public static Color LightRowTint(Color baseColor)
        {
            return Mix(baseColor, Colors.White, 0.75);
        }

        /// <summary>
        /// Row background for the dark theme: 25% of the base colour over the dark background.
        /// </summary>
        public static Color DarkRowShade(Color baseColor)
        {
            return Mix(baseColor, DarkBackground, 0.75);
        }

        /// <summary>
        /// Marker for the light theme: the base colour darkened 15%, so it stands out on white.
        /// </summary>
        public static Color LightMarker(Color baseColor)
        {
            return Mix(baseColor, Colors.Black, 0.15);
        }

        /// <summary>
        /// Marker for the dark theme: the base colour lightened 25%, so it stands out on the dark
        /// background.
        /// </summary>
        public static Color DarkMarker(Color baseColor)
        {
            return Mix(baseColor, Colors.White, 0.25);
        }

        /// <summary>
        /// A frozen brush of the colour, shareable across threads and bindings.
        /// </summary>
        public static Brush FrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Moves each channel of from the given fraction of the way towards to; the result is opaque.
        /// </summary>
        private static Color Mix(Color from, Color to, double fraction)
        {
            return Color.FromRgb(
                (byte)System.Math.Round(from.R + (to.R - from.R) * fraction),
                (byte)System.Math.Round(from.G + (to.G - from.G) * fraction),
                (byte)System.Math.Round(from.B + (to.B - from.B) * fraction));
        }
    }
}
