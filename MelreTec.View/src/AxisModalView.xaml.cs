using DevExpress.Xpf.Core;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for AxisModalView.xaml
    /// </summary>
    public partial class AxisModalView : ThemedWindow
    {
        public AxisModalView()
        {
            InitializeComponent();
        }
    }
}
