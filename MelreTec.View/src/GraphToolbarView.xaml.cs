/*
 * Toolbar user control whose click handler opens the DevExpress popup menu attached to the clicked
 * element as its context menu, placed directly below that element.
 */
using MelreTec.ViewModel;
using DevExpress.Xpf.Bars;
using System.Windows;
using System.Windows.Controls;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for GraphToolbarView.xaml
    /// </summary>
    public partial class GraphToolbarView : UserControl
    {

        public GraphToolbarView()
        {
            InitializeComponent();
        }

        private void DropDownButton_Click(object sender, RoutedEventArgs e)
        {
            var buttonEdit = (UIElement)sender;
            PopupMenu popupMenu = BarManager.GetDXContextMenu(buttonEdit) as PopupMenu;
            // An element with no attached PopupMenu does nothing when clicked.
            if (popupMenu != null)
            {
                popupMenu.PlacementTarget = buttonEdit;
                popupMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                popupMenu.ShowPopup(buttonEdit);
            }
        }
    }
}
