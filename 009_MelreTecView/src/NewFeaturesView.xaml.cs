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
        /// The window's XAML holds only an empty Grid.
        /// </summary>
        public NewFeaturesView()
        {
            InitializeComponent();

        }
    }
}
