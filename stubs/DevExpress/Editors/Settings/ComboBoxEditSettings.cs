// Plain stand-in for the DevExpress WPF editor settings that bar items use to describe their editor.
// No editor is built; the settings keep the values set.
using System.Collections;
using System.Windows;

namespace DevExpress.Xpf.Editors.Settings
{
    public abstract class BaseEditSettings : FrameworkContentElement
    {
    }

    public class ComboBoxEditSettings : BaseEditSettings
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ComboBoxEditSettings));

        public static readonly DependencyProperty DisplayMemberProperty =
            DependencyProperty.Register(nameof(DisplayMember), typeof(string), typeof(ComboBoxEditSettings));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string DisplayMember
        {
            get => (string)GetValue(DisplayMemberProperty);
            set => SetValue(DisplayMemberProperty, value);
        }
    }
}
