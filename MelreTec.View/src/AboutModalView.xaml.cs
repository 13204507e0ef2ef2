/*
 * Code-behind for a themed About window. ViewModel returns the DataContext cast to
 * AboutModalViewModel, or null when it is another type. The hyperlink handler asks the shell to
 * open a fixed web address in the default browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using DevExpress.Xpf.Core;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class AboutModalView : ThemedWindow
    {
        public AboutModalViewModel ViewModel
        {
            get { return DataContext as AboutModalViewModel; }
        }

        public AboutModalView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Open the web site in the system browser through the shell.
            Process.Start(new ProcessStartInfo("http://www.instrument-maker.example") { UseShellExecute = true });
        }
    }
}
