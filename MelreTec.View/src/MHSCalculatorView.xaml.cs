using DevExpress.Xpf.Core;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for MHSCalculatorView.xaml
    /// </summary>
    public partial class MHSCalculatorView : ThemedWindow
    {
        /// <summary>
        /// Themed DevExpress window; the constructor only loads its XAML.
        /// </summary>
        public MHSCalculatorView()
        {
            InitializeComponent();
        }
    }
}
