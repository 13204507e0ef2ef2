// Stand-in for the helpers in GongSolutions.Wpf.DragDrop.Utilities of the GongSolutions.Wpf.DragDrop
// library, which is not available here: finding the item under the mouse.
using System.Windows;
using System.Windows.Controls;

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    public static class ItemsControlExtensions
    {
        /// <summary>
        /// In an ItemsControl, the item whose container holds the element the mouse is on (null
        /// between items); on any other element, its data context.
        /// </summary>
        public static object GetItemUnder(this FrameworkElement element, object originalSource)
        {
            if (element is ItemsControl itemsControl)
            {
                DependencyObject container = originalSource is DependencyObject source
                    ? ItemsControl.ContainerFromElement(itemsControl, source)
                    : null;
                return container == null ? null : itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            }

            return element.DataContext;
        }
    }
}
