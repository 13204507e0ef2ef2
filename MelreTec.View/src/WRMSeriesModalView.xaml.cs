/*
 * Window code-behind that exposes its DataContext as a typed view-model and expands every group of
 * its data grid once the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class WRMSeriesModalView : ThemedWindow
    {
        /// <summary>
        /// Null when DataContext is unset or holds another type.
        /// </summary>
        public WRMSeriesModalViewModel ViewModel => DataContext as WRMSeriesModalViewModel;

        public WRMSeriesModalView()
        {
            InitializeComponent();
            this.Loaded += WRMSeriesModalView_Loaded;
        }

        private void WRMSeriesModalView_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataGrid.ExpandAllGroups();
        }
    }
}
