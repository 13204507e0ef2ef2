// Plain stand-in for the DevExpress WPF theme manager: an attached ThemeName property that only
// holds the value set; nothing is restyled.
using System.Windows;

namespace DevExpress.Xpf.Core
{
    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeNameProperty =
            DependencyProperty.RegisterAttached("ThemeName", typeof(string), typeof(ThemeManager),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetThemeName(DependencyObject obj, string value)
        {
            obj.SetValue(ThemeNameProperty, value);
        }
    }
}
