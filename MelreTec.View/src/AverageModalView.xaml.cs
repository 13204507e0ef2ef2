/*
 * Themed modal window that exposes its DataContext as an AverageModalViewModel, or null for any
 * other type.
 */
using System.Windows;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class AverageModalView : DevExpress.Xpf.Core.ThemedWindow
    {
        public AverageModalViewModel ViewModel => DataContext as AverageModalViewModel;

        public AverageModalView()
        {
            InitializeComponent();
        }
    }
}
