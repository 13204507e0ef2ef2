// Plain stand-in for the DevExpress WPF docking layout: a manager, groups and panels that simply show
// their content (a group lists its panels); ItemHeight and the caption switch are kept as set.
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Docking
{
    public class DockLayoutManager : ContentControl
    {
    }

    public class LayoutGroup : ItemsControl
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(LayoutGroup),
                new PropertyMetadata(Orientation.Horizontal));

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }
    }

    public class LayoutPanel : ContentControl
    {
        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register(nameof(ItemHeight), typeof(GridLength), typeof(LayoutPanel),
                new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public static readonly DependencyProperty ShowCaptionProperty =
            DependencyProperty.Register(nameof(ShowCaption), typeof(bool), typeof(LayoutPanel),
                new PropertyMetadata(true));

        public GridLength ItemHeight
        {
            get => (GridLength)GetValue(ItemHeightProperty);
            set => SetValue(ItemHeightProperty, value);
        }

        public bool ShowCaption
        {
            get => (bool)GetValue(ShowCaptionProperty);
            set => SetValue(ShowCaptionProperty, value);
        }
    }
}
