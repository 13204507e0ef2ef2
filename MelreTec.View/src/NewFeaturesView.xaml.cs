using DevExpress.Xpf.Core;
using System.Windows;
using System.Windows.Controls;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for NewFeaturesView.xaml
    /// </summary>
    public partial class NewFeaturesView : ThemedWindow
    {

        /// <summary>
        /// The window's XAML shows the release features of NewFeaturesViewModel.
        /// </summary>
        public NewFeaturesView()
        {
            InitializeComponent();

        }
    }
}
