// Stand-in for ColorFont.FontInfo of the ColorFont font-and-colour picker library, which is not
// available here: a plain set of font values together with the text brush.
using System.Windows;
using System.Windows.Media;

namespace ColorFont
{
    public class FontInfo
    {
        public FontInfo()
        {
        }

        public FontInfo(FontFamily family, double size, FontStyle style, FontStretch stretch, FontWeight weight, SolidColorBrush brushColor)
        {
            Family = family;
            Size = size;
            Style = style;
            Stretch = stretch;
            Weight = weight;
            BrushColor = brushColor;
        }

        public FontFamily Family { get; set; }

        public double Size { get; set; }

        public FontStyle Style { get; set; }

        public FontStretch Stretch { get; set; }

        public FontWeight Weight { get; set; }

        public SolidColorBrush BrushColor { get; set; }
    }
}
