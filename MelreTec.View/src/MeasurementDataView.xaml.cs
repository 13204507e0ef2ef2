/*
 * Multi-binding converter that returns true only when exactly two values are bound, the first is a
 * ManualEntryRow, and both are the same object. Converting back throws.
 */
using System;
using System.Windows.Data;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public sealed class SelectedEntryRowConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => values.Length == 2 && values[0] is ManualEntryRow row && (object)row == values[1];

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
