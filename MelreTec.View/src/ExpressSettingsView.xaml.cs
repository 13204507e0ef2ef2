/*
 * Themed window code-behind whose constructor only loads the XAML-defined layout.
 */
using System.Windows;

namespace MelreTec.View
{
    public partial class ExpressSettingsView : DevExpress.Xpf.Core.ThemedWindow
    {
        public ExpressSettingsView()
        {
            InitializeComponent();
        }
    }
}
