// Plain stand-in for the DevExpress WPF bars (menus and toolbars). Nothing is drawn: the manager and
// toolbars keep their items and bars, items keep their content and command, and PerformClick does
// what a click does (raises ItemClick, then runs the command); links name their item by BarItemName.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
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

    public abstract class BarItem : FrameworkContentElement
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(object), typeof(BarItem));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(BarItem));

        public event ItemClickEventHandler ItemClick;

        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        /// <summary>
        /// Does what a click on the item does: raises ItemClick, then runs the command if it can run.
        /// </summary>
        public void PerformClick()
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs());
            if (Command != null && Command.CanExecute(null))
            {
                Command.Execute(null);
            }
        }
    }

    public class BarButtonItem : BarItem
    {
    }

    public class BarCheckItem : BarItem
    {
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

    /// <summary>
    /// A toolbar that holds its items directly.
    /// </summary>
    [ContentProperty(nameof(Items))]
    public class ToolBarControl : Control
    {
        public ToolBarControl()
        {
            Items = new ObservableCollection<BarItem>();
        }

        public ObservableCollection<BarItem> Items { get; }
    }

    public class BarSubItem : BarItem
    {
        public BarSubItem()
        {
            ItemLinks = new ObservableCollection<BarItemLinkBase>();
        }

        public ObservableCollection<BarItemLinkBase> ItemLinks { get; }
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
    /// A context menu that opens at the element it is shown for.
    /// </summary>
    public class PopupMenu : ContextMenu
    {
        public void ShowPopup(UIElement control)
        {
            PlacementTarget = control;
            IsOpen = true;
        }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs : EventArgs
    {
    }
}
