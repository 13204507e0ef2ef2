using System.Windows.Controls;
using DevExpress.Xpf.Core;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for LicenseModalView.xaml
    /// </summary>
    public partial class LicenseModalView : ThemedWindow
    {
        public LicenseModalViewModel ViewModel => DataContext as LicenseModalViewModel;

        public LicenseModalView()
        {
            InitializeComponent();
            // ViewModel is read when focus leaves, not at construction, so a DataContext set later
            // is used; with none, the call is skipped.
            SerialTextBox.LostKeyboardFocus += (sender, args) => ViewModel?.FormatSerialForDisplay();
        }
    }
}
