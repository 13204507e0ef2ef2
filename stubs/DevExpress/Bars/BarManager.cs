// Plain stand-in for the DevExpress WPF bars (menus and toolbars). The manager keeps its items and bars
// and shows its main-menu bar as a plain WPF Menu; a toolbar lists its items; an item shows its content and a left click on it (or
// PerformClick) does what a click does: raise ItemClick, then run the command with its parameter.
// Links name their item by BarItemName. A popup menu opens at the element it is shown for.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using DevExpress.Xpf.Editors.Settings;

namespace DevExpress.Xpf.Bars
{
    public class BarManager : ContentControl
    {
        public static readonly DependencyProperty DXContextMenuProperty =
            DependencyProperty.RegisterAttached("DXContextMenu", typeof(PopupMenu), typeof(BarManager));

        public BarManager()
        {
            Items = new ObservableCollection<BarItem>();
            Bars = new ObservableCollection<Bar>();
            Loaded += (sender, e) => ShowMainMenu();
        }

        public ObservableCollection<BarItem> Items { get; }

        public ObservableCollection<Bar> Bars { get; }

        /// <summary>
        /// Shows the main-menu bar as a WPF Menu: a sub item becomes a menu holding its links, a
        /// button item a menu entry that runs its command, an edit item with combo-box settings a
        /// combo box bound to its edit value. The items take the manager's data context.
        /// </summary>
        private void ShowMainMenu()
        {
            foreach (BarItem item in Items)
            {
                item.SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
                if (item is BarEditItem editItem && editItem.EditSettings != null)
                {
                    editItem.EditSettings.SetBinding(FrameworkContentElement.DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
                }
            }

            Menu menu = new Menu();
            foreach (BarItemLinkBase link in Bars.Where(bar => bar.IsMainMenu).SelectMany(bar => bar.ItemLinks))
            {
                menu.Items.Add(CreateMenuEntry(link));
            }

            Content = menu;
        }

        private object CreateMenuEntry(BarItemLinkBase link)
        {
            BarItem item = Items.FirstOrDefault(i => i.Name == link.BarItemName);
            if (item is BarEditItem editItem && editItem.EditSettings is ComboBoxEditSettings settings)
            {
                ComboBox comboBox = new ComboBox { DisplayMemberPath = settings.DisplayMember, MinWidth = 120 };
                comboBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ComboBoxEditSettings.ItemsSource)) { Source = settings });
                comboBox.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(BarEditItem.EditValue)) { Source = editItem, Mode = BindingMode.TwoWay });
                return comboBox;
            }

            MenuItem menuItem = new MenuItem { Header = item?.Content };
            if (item is BarSubItem subItem)
            {
                foreach (BarItemLinkBase subLink in subItem.ItemLinks)
                {
                    menuItem.Items.Add(CreateMenuEntry(subLink));
                }
            }
            else if (item != null)
            {
                menuItem.Click += (sender, e) => item.PerformClick();
            }

            return menuItem;
        }

        public static PopupMenu GetDXContextMenu(UIElement element)
        {
            return (PopupMenu)element.GetValue(DXContextMenuProperty);
        }

        public static void SetDXContextMenu(UIElement element, PopupMenu value)
        {
            element.SetValue(DXContextMenuProperty, value);
        }
    }

    public class Bar : FrameworkContentElement
    {
        public static readonly DependencyProperty IsMainMenuProperty =
            DependencyProperty.Register(nameof(IsMainMenu), typeof(bool), typeof(Bar));

        public Bar()
        {
            ItemLinks = new ObservableCollection<BarItemLinkBase>();
        }

        public bool IsMainMenu
        {
            get => (bool)GetValue(IsMainMenuProperty);
            set => SetValue(IsMainMenuProperty, value);
        }

        public ObservableCollection<BarItemLinkBase> ItemLinks { get; }
    }

    public abstract class BarItem : ContentControl
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(BarItem));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(BarItem));

        public event ItemClickEventHandler ItemClick;

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// Does what a click on the item does: raises ItemClick, then runs the command with the
        /// command parameter if it can run.
        /// </summary>
        public void PerformClick()
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs());
            if (Command != null && Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            PerformClick();
        }
    }

    public class BarButtonItem : BarItem
    {
    }

    public class BarCheckItem : BarItem
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(BarCheckItem));

        public bool? IsChecked
        {
            get => (bool?)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }
    }

    public class BarEditItem : BarItem
    {
        public static readonly DependencyProperty EditValueProperty =
            DependencyProperty.Register(nameof(EditValue), typeof(object), typeof(BarEditItem),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty EditSettingsProperty =
            DependencyProperty.Register(nameof(EditSettings), typeof(BaseEditSettings), typeof(BarEditItem));

        public object EditValue
        {
            get => GetValue(EditValueProperty);
            set => SetValue(EditValueProperty, value);
        }

        public BaseEditSettings EditSettings
        {
            get => (BaseEditSettings)GetValue(EditSettingsProperty);
            set => SetValue(EditSettingsProperty, value);
        }
    }

    public class BarSubItem : BarItem
    {
        public BarSubItem()
        {
            ItemLinks = new ObservableCollection<BarItemLinkBase>();
        }

        public ObservableCollection<BarItemLinkBase> ItemLinks { get; }
    }

    /// <summary>
    /// A toolbar that lists the items it holds.
    /// </summary>
    public class ToolBarControl : ItemsControl
    {
    }

    public abstract class BarItemLinkBase : FrameworkContentElement
    {
        public static readonly DependencyProperty BarItemNameProperty =
            DependencyProperty.Register(nameof(BarItemName), typeof(string), typeof(BarItemLinkBase));

        public string BarItemName
        {
            get => (string)GetValue(BarItemNameProperty);
            set => SetValue(BarItemNameProperty, value);
        }
    }

    public class BarButtonItemLink : BarItemLinkBase
    {
    }

    public class BarSubItemLink : BarItemLinkBase
    {
    }

    public class BarEditItemLink : BarItemLinkBase
    {
    }

    /// <summary>
    /// A context menu whose entries come from ItemLinksSource through the ItemTemplate.
    /// </summary>
    public class PopupMenu : ContextMenu
    {
        public static readonly DependencyProperty ItemLinksSourceProperty =
            DependencyProperty.Register(nameof(ItemLinksSource), typeof(IEnumerable), typeof(PopupMenu),
                new PropertyMetadata(null, (d, e) => ((PopupMenu)d).ItemsSource = (IEnumerable)e.NewValue));

        public IEnumerable ItemLinksSource
        {
            get => (IEnumerable)GetValue(ItemLinksSourceProperty);
            set => SetValue(ItemLinksSourceProperty, value);
        }

        /// <summary>
        /// Opens the menu at the element; the menu takes the element's DataContext, so its bindings
        /// resolve against what the element shows.
        /// </summary>
        public void ShowPopup(UIElement control)
        {
            PlacementTarget = control;
            if (control is FrameworkElement element)
            {
                DataContext = element.DataContext;
            }
            IsOpen = true;
        }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs : EventArgs
    {
    }
}
