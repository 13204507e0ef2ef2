/*
 * Code-behind for the new-series modal window. It restores and saves the series list column width
 * through SeriesListWidthSetting and caps that width on every resize. After closing, it has the
 * view model publish the plot configuration, close and dispose.
 */
using DevExpress.Xpf.Core;
using MelreTec.ViewModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

#nullable enable

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for CreateNewSeriesModalView.xaml
    /// </summary>
    public partial class CreateNewSeriesModalView : ThemedWindow
    {
        public CreateNewSeriesModalViewModel? ViewModel => DataContext as CreateNewSeriesModalViewModel;

        public CreateNewSeriesModalView()
        {
            InitializeComponent();
            SeriesListWidthSetting.Restore(SeriesListColumn);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled only when the concentration editor reports that its pending
            // edit could not be committed. A null view model or editor lets the window close, and
            // the width is saved only for closes that go ahead.
            if (ViewModel?.IvConcentrations?.CommitPending() == false)
            {
                e.Cancel = true;
                return;
            }

            SeriesListWidthSetting.Save(SeriesListColumn);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SeriesListWidthSetting.FitToWindow(RootGrid);
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Dispose comes last, so publishing and closing run on a view model that has not yet
            // been disposed.
            ViewModel.PublishPlotConfigurationEvent();
            ViewModel.CloseWindow();
            ViewModel.Dispose();
        }
    }
}
