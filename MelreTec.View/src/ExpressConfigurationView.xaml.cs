/*
 * Code-behind for a themed window whose constructor only calls InitializeComponent, so its layout
 * and bindings come from the XAML.
 */
using MelreTec.Services;
using System.Windows;
using System.Windows.Controls;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for ExpressConfigurationView.xaml
    /// </summary>
    public partial class ExpressConfigurationView : DevExpress.Xpf.Core.ThemedWindow
    {
        public ExpressConfigurationView() 
        {
            InitializeComponent();
        }
    }

}
