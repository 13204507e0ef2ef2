/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using DevExpress.Xpf.Bars;
using System.Windows.Controls;
using System.Windows;

namespace MelreTec.View.Shell
{
    public partial class ApplicationMenuView :UserControl
    {
        public ApplicationMenuView()
        {
            this.InitializeComponent();
        }
    }
}
