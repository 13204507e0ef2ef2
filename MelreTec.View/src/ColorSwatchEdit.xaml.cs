using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreTec.View
{
    /// <summary>
    /// Value editor for a color. It shows a small swatch in the current color and an editable
    /// <c>#RRGGBB</c> field. The color's alpha channel is kept when a new value is typed.
    /// </summary>
    public partial class ColorSwatchEdit : UserControl
    {
        /// <summary>
        /// Two-way by default, so a binding receives each committed color without setting Mode in
        /// XAML.
        /// </summary>
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register(
                nameof(Color),
                typeof(Color),
                typeof(ColorSwatchEdit),
                new FrameworkPropertyMetadata(
                    Colors.SteelBlue,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnColorChanged));

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        // Set while the text box is being written from the color, so that write is not parsed back.
        private bool _updatingText;

        public ColorSwatchEdit()
        {
            InitializeComponent();
            // Needed here because OnColorChanged is not raised for the default value, so the box
            // would otherwise start empty.
            UpdateHexText();
        }

        private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ColorSwatchEdit)d).UpdateHexText();
        }

        private void UpdateHexText()
        {
            _updatingText = true;
            try { HexBox.Text = ToHex(Color); }
            finally { _updatingText = false; }
        }

        private void HexBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter applies the typed value without waiting for the box to lose focus.
                CommitHexText();
            }
            else if (e.Key == Key.Escape)
            {
                // Escape drops the typed text by rewriting it from the current Color; marking it
                // handled keeps the key from routing further.
                UpdateHexText();
                e.Handled = true;
            }
        }

        private void HexBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitHexText();
        }

        /// <summary>
        /// Pushes the typed text into <see cref="Color"/>.
        /// <para>
        /// Only called on LostFocus and Enter, not on every keystroke, so partial input is never
        /// applied while the user is still typing. Invalid input reverts to the current color.
        /// </para>
        /// </summary>
        private void CommitHexText()
        {
            // A write from UpdateHexText must never be parsed back into Color.
            if (_updatingText)
            {
                return;
            }

            // Unchanged text → nothing to apply.
            if (string.Equals(HexBox.Text?.Trim(), ToHex(Color), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The current alpha is carried over: with A = 0x80, typing "00FF00" gives ARGB
            // 0x8000FF00.
            if (TryParseHex(HexBox.Text, Color.A, out var parsed))
            {
                // When the value differs, OnColorChanged rewrites the box in canonical form, e.g.
                // "ff8000" shows as "#FF8000".
                Color = parsed;
            }
            else
            {
                // Partial / invalid entry — restore the last good value rather than leaving junk
                // in the box looking like it was accepted.
                UpdateHexText();
            }
        }

        private static string ToHex(Color c)
        {
            // Alpha is left out, so ARGB 0x80FF8000 shows as "#FF8000".
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        // Accepts "#RRGGBB" or "RRGGBB". Keeps the caller's alpha.
        private static bool TryParseHex(string text, byte alpha, out Color color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var v = text.Trim();
            if (v.StartsWith("#", StringComparison.Ordinal))
            {
                v = v.Substring(1);
            }
            // Exactly six digits after an optional '#'; shorthand such as "#FFF" and eight-digit
            // ARGB are rejected.
            if (v.Length != 6)
            {
                return false;
            }

            // Each pair is parsed on its own: "FF8000" gives R = 255, G = 128, B = 0.
            if (!byte.TryParse(v.Substring(0, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var r)) return false;
            if (!byte.TryParse(v.Substring(2, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var g)) return false;
            if (!byte.TryParse(v.Substring(4, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var b)) return false;

            color = Color.FromArgb(alpha, r, g, b);
            return true;
        }
    }
}
