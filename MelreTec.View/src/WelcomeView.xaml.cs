/*
 * Code-behind for the welcome screen: it loads its markup and exposes DataContext as a
 * WelcomeViewModel, or null otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelreTec.Common;
using MelreTec.Model;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class WelcomeView : WorkflowViewBase
    {
        public WelcomeViewModel ViewModel => DataContext as WelcomeViewModel;

        public WelcomeView()
        {
            InitializeComponent();
        }
    }
}
