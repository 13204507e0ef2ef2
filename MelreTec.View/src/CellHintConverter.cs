/*
 * Maps a column's field name to a short input hint text.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelreTec.View
{
    public sealed class CellHintConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching is exact and case-sensitive; a non-string value becomes null here and, like
            // any unknown name, falls to the default and yields no hint.
            switch (value as string)
            {
                case "SampleName": return "Type sample name";
                case "RunId": return "Type run ID";
                case "Temperature": return "Type temp";
                case "ShearRate": return "Type shear rate";
                case "Viscosity": return "Type viscosity";
                case "StdDev": return "Type std dev";
                default: return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
