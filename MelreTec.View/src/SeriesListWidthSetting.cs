/*
 * Keeps the series list column's width in user settings and limits it to the window size. The
 * views call Restore after InitializeComponent, Save while closing, and FitToWindow on each
 * resize. FitToWindow expects the grid to have at least three columns, with the list in the first.
 */
using System.Windows;
using System.Windows.Controls;

#nullable enable

namespace MelreTec.View
{
    internal static class SeriesListWidthSetting
    {
        public static void Restore(ColumnDefinition listColumn)
        {
            double saved = Properties.Settings.Default.SeriesListWidth;

            // Saved widths below the column's MinWidth, such as zero, are ignored, and the width
            // from XAML stays.
            if (saved >= listColumn.MinWidth)
            {
                listColumn.Width = new GridLength(saved);
            }
        }

        public static void Save(ColumnDefinition listColumn)
        {
            // Star and Auto widths are not saved, since their Value is not a pixel width.
            if (!listColumn.Width.IsAbsolute || listColumn.Width.Value < listColumn.MinWidth)
            {
                return;
            }

            Properties.Settings.Default.SeriesListWidth = listColumn.Width.Value;
            Properties.Settings.Default.Save();
        }

        public static void FitToWindow(Grid root)
        {
            if (System.Windows.Media.VisualTreeHelper.GetParent(root) is not FrameworkElement host)
            {
                return;
            }

            ColumnDefinition listColumn = root.ColumnDefinitions[0];
            // Example: a host 900 wide, a second column 5 wide and a third column MinWidth of 300
            // give 595 available. MaxWidth never drops below MinWidth, even in a narrower window.
            double available = host.ActualWidth - root.ColumnDefinitions[1].ActualWidth - root.ColumnDefinitions[2].MinWidth;
            listColumn.MaxWidth = System.Math.Max(listColumn.MinWidth, System.Math.Floor(available));
        }
    }
}
