// Plain stand-in for the DevExpress WPF bars (menus and toolbars). The manager keeps its items and bars
// and draws nothing; a toolbar lists its items; an item shows its content and a left click on it (or
// PerformClick) does what a click does: raise ItemClick, then run the command with its parameter.
// Links name their item by BarItemName. A popup menu opens at the element it is shown for.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Editors.Settings;

namespace DevExpress.Xpf.Bars
{
    public class BarManager : Control
    {
        public static readonly DependencyProperty DXContextMenuProperty =
            DependencyProperty.RegisterAttached("DXContextMenu", typeof(PopupMenu), typeof(BarManager));

        public BarManager()
        {
            Items = new ObservableCollection<BarItem>();
            Bars = new ObservableCollection<Bar>();
        }

        public ObservableCollection<BarItem> Items { get; }

        public ObservableCollection<Bar> Bars { get; }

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
