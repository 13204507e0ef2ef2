using System.Windows;
using DevExpress.Xpf.Core;

namespace MelreTec.View
{
    /// <summary>
    /// Read-only reference key for the status colors.
    /// </summary>
    public partial class StatusColorsModalView : ThemedWindow
    {
        public StatusColorsModalView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes without setting DialogResult, since the window only shows the key.
        /// </summary>
        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
