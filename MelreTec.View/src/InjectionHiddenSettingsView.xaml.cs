using System.Windows;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for InjectionHiddenSettingsView.xaml
    /// </summary>
    public partial class InjectionHiddenSettingsView : Window
    {
        /// <summary>
        /// A plain WPF window, unlike the themed calculator windows.
        /// </summary>
        public InjectionHiddenSettingsView()
        {
            InitializeComponent();
        }
    }
}
