/*
 * Looks up a cell's field name in a field-to-error dictionary and returns either the error text or
 * whether an error exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace MelreTec.View
{
    public sealed class CellErrorConverter : IMultiValueConverter
    {
        public bool AsMessage { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects the field name first and the error dictionary second; missing or mistyped
            // values leave the message null.
            string fieldName = values.Length > 0 ? values[0] as string : null;
            var errors = values.Length > 1 ? values[1] as IReadOnlyDictionary<string, string> : null;

            string message = null;
            if (fieldName != null && errors != null)
                errors.TryGetValue(fieldName, out message);

            // With AsMessage on, this returns the text or null; with it off, it returns true only
            // when an entry was found.
            return AsMessage ? message : message != null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
