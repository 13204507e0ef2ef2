using System;
using System.Globalization;
using System.Windows;

namespace MelreTec.View
{
    /// <summary>
    /// Collapses the element when the value is true and shows it otherwise.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : BaseValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;
    }
}
