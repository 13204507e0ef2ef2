// Plain stand-in for the DevExpress WPF themed window: an ordinary WPF Window with no theming.
using System.Windows;

namespace DevExpress.Xpf.Core
{
    public class ThemedWindow : Window
    {
    }
}
