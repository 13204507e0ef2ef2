using DevExpress.Xpf.Core;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for InjectionCalculatorView.xaml
    /// </summary>
    public partial class InjectionCalculatorView :ThemedWindow
    {
        /// <summary>
        /// Themed DevExpress window; the constructor only loads its XAML.
        /// </summary>
        public InjectionCalculatorView()
        {
            InitializeComponent();
        }
    }
}
