using System;
using System.Globalization;
using System.Windows.Data;

namespace MelreTec.View
{
    /// <summary>
    /// Maps a visible-row count to the Height of a grid: the header plus one row height per
    /// row, capped at the row limit passed as the converter parameter.
    /// </summary>
    public class RowCountToGridHeightConverter : IValueConverter
    {
        // Header and row heights of the grid.
        private const double HeaderHeight = 32.0;
        private const double RowHeight = 24.0;

        /// <summary>
        /// Example: 10 rows with parameter 5 gives 32 + 5 × 24 = 152; 0 rows gives 32 + 24 = 56.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-int value counts as zero rows.
            int rows = value is int ? (int)value : 0;

            int max;
            // A missing or non-numeric parameter means no cap.
            if (!(parameter != null && int.TryParse(parameter.ToString(), out max)))
            {
                max = int.MaxValue;
            }

            // Floor of one row: an empty table still keeps its header and one row.
            return HeaderHeight + Math.Max(1, Math.Min(rows, max)) * RowHeight;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
