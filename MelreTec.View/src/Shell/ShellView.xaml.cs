using System;
using System.Windows;
using MelreTec.ViewModel.Shell;

namespace MelreTec.View.Shell
{
    /// <summary>
    /// Main window, shown by the bootstrapper for the ShellViewModel.
    /// </summary>
    public partial class ShellView : Window
    {
        public ShellView()
        {
            InitializeComponent();
            ContentRendered += ShellView_ContentRendered;
        }

        public ShellViewModel ViewModel => DataContext as ShellViewModel;

        /// <summary>
        /// Once the shell is drawn the early startup overlay closes, the exit request of the view
        /// model is hooked and the startup dialogs are shown.
        /// </summary>
        private void ShellView_ContentRendered(object sender, EventArgs e)
        {
            ContentRendered -= ShellView_ContentRendered;
            StartupOverlayHost.TakeEarly()?.Close();
            ViewModel.CloseWindow += (s, args) => Close();
            ViewModel.InitializeStartupSettings();
        }
    }
}
