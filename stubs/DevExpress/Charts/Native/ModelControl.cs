// Plain stand-in for the DevExpress WPF chart control that shows a marker model; it shows nothing.
using System.Windows.Controls;

namespace DevExpress.Xpf.Charts.Native
{
    public class ModelControl : Control
    {
    }
}
