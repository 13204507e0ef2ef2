/*
 * Converts a bound object to its short type name, so a string becomes "String", and passes null
 * through as null; conversion back is not provided.
 */
using System;
using System.Windows.Data;

namespace MelreTec.View
{
	public class ObjectToTypeStringConverter : IValueConverter 
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
		{
            if (value == null)
                return null;

            return value.GetType().Name;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
		{
            throw new NotImplementedException();
		}
	}
}
