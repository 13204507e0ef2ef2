/*
 * Code-behind for the series modal window. It shares the list width handling with the new-series
 * window: the width is restored on construction, saved on every close and capped to the window on
 * resize.
 */
using DevExpress.Xpf.Core;
using MelreTec.ViewModel;
using System.ComponentModel;
using System.Windows;

#nullable enable

namespace MelreTec.View
{
    public partial class SeriesModalView : ThemedWindow
    {
        public SeriesModalView()
        {
            InitializeComponent();
            // Restore runs after InitializeComponent because SeriesListColumn exists only once the
            // XAML is loaded.
            SeriesListWidthSetting.Restore(SeriesListColumn);
        }

        public SeriesModalViewModel? ViewModel => DataContext as SeriesModalViewModel;

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            SeriesListWidthSetting.Save(SeriesListColumn);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SeriesListWidthSetting.FitToWindow(RootGrid);
        }
    }
}
