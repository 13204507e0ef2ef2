using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Docking;
using MelreTec.Model;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for DataSelectionWorkflowView.xaml
    /// </summary>
    public partial class DataSelectionWorkflowView : WorkflowViewBase
    {
        public DataSelectionWorkflowView()
        {
            // Loads the XAML content; ViewModel reads null until a DataSelectionWorkflowViewModel
            // is the DataContext.
            InitializeComponent();
        }

        /// <summary>
        /// Returns the data selection workflow data.
        /// </summary>
        public DataSelectionWorkflowViewModel ViewModel => this.DataContext as DataSelectionWorkflowViewModel;
    }

}
