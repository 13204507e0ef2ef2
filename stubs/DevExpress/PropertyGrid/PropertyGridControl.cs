// Plain stand-in for the DevExpress WPF property grid. It builds no editors: it keeps the selected
// object, its display switches and its property definitions as set.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.PropertyGrid
{
    [ContentProperty(nameof(PropertyDefinitions))]
    public class PropertyGridControl : Control
    {
        public static readonly DependencyProperty SelectedObjectProperty =
            DependencyProperty.Register(nameof(SelectedObject), typeof(object), typeof(PropertyGridControl));

        public static readonly DependencyProperty ShowMenuButtonInRowsProperty =
            DependencyProperty.Register(nameof(ShowMenuButtonInRows), typeof(bool), typeof(PropertyGridControl));

        public static readonly DependencyProperty ShowCategoriesProperty =
            DependencyProperty.Register(nameof(ShowCategories), typeof(bool), typeof(PropertyGridControl));

        public static readonly DependencyProperty ShowSearchBoxProperty =
            DependencyProperty.Register(nameof(ShowSearchBox), typeof(bool), typeof(PropertyGridControl));

        public static readonly DependencyProperty ShowSettingsButtonProperty =
            DependencyProperty.Register(nameof(ShowSettingsButton), typeof(bool), typeof(PropertyGridControl));

        public static readonly DependencyProperty SortCategoriesProperty =
            DependencyProperty.Register(nameof(SortCategories), typeof(bool), typeof(PropertyGridControl));

        public static readonly DependencyProperty SortPropertiesProperty =
            DependencyProperty.Register(nameof(SortProperties), typeof(bool), typeof(PropertyGridControl));

        public PropertyGridControl()
        {
            PropertyDefinitions = new ObservableCollection<PropertyDefinition>();
        }

        public object SelectedObject
        {
            get => GetValue(SelectedObjectProperty);
            set => SetValue(SelectedObjectProperty, value);
        }

        public bool ShowMenuButtonInRows
        {
            get => (bool)GetValue(ShowMenuButtonInRowsProperty);
            set => SetValue(ShowMenuButtonInRowsProperty, value);
        }

        public bool ShowCategories
        {
            get => (bool)GetValue(ShowCategoriesProperty);
            set => SetValue(ShowCategoriesProperty, value);
        }

        public bool ShowSearchBox
        {
            get => (bool)GetValue(ShowSearchBoxProperty);
            set => SetValue(ShowSearchBoxProperty, value);
        }

        public bool ShowSettingsButton
        {
            get => (bool)GetValue(ShowSettingsButtonProperty);
            set => SetValue(ShowSettingsButtonProperty, value);
        }

        public bool SortCategories
        {
            get => (bool)GetValue(SortCategoriesProperty);
            set => SetValue(SortCategoriesProperty, value);
        }

        public bool SortProperties
        {
            get => (bool)GetValue(SortPropertiesProperty);
            set => SetValue(SortPropertiesProperty, value);
        }

        public ObservableCollection<PropertyDefinition> PropertyDefinitions { get; }

        /// <summary>
        /// There are no rows to expand; the call is accepted.
        /// </summary>
        public void Expand(string path)
        {
        }
    }

    public class PropertyDefinition : DependencyObject
    {
        public static readonly DependencyProperty NestedPropertiesExpandModeProperty =
            DependencyProperty.Register(nameof(NestedPropertiesExpandMode), typeof(NestedPropertiesExpandMode),
                typeof(PropertyDefinition));

        public NestedPropertiesExpandMode NestedPropertiesExpandMode
        {
            get => (NestedPropertiesExpandMode)GetValue(NestedPropertiesExpandModeProperty);
            set => SetValue(NestedPropertiesExpandModeProperty, value);
        }
    }

    public enum NestedPropertiesExpandMode
    {
        ExpandFirstLevel
    }
}
