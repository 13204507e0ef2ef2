/*
 * Workflow view that hides its configuration grid's per-row menu buttons when it is constructed
 * and expands the "Graph Settings" group once it has loaded.
 */
using System.Windows;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for PlotConfigurationView.xaml
    /// </summary>
    public partial class PlotConfigurationView : WorkflowViewBase
    {

        /// <summary>
        /// Null when DataContext is not a PlotConfigurationViewModel.
        /// </summary>
        public PlotConfigurationViewModel ViewModel => DataContext as PlotConfigurationViewModel;

        public PlotConfigurationView()
        {
            InitializeComponent();
            this.Loaded += PlotConfigurationView_Loaded;
            PlotConfigurationGrid.ShowMenuButtonInRows = false;
        }
        private void PlotConfigurationView_Loaded(object sender, RoutedEventArgs e)
        {

            PlotConfigurationGrid.Expand("Graph Settings");

        }

     
    }
}
