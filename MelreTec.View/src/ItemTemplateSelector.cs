/*
 * Picks a menu bar item template for MenuItemInfo data by looking up a keyed resource from the
 * container, and defers other items to the base selector.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public class ItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Order matters: a checkable item gets the check template even if it also has
            // sub-items, and an empty SubItems list falls through to the plain button template.
            if (item is MenuItemInfo && (item as MenuItemInfo).IsCheckable)
            {
                return this.GetTemplateResource(container, "BarCheckItemTemplate");
            }
            if (item is MenuItemInfo && (item as MenuItemInfo).SubItems != null &&
              (item as MenuItemInfo).SubItems.Count > 0)
            {
                return this.GetTemplateResource(container, "BarSubItemTemplate");
            }
            if (item is MenuItemInfo)
            {
                return this.GetTemplateResource(container, "BarButtonItemTemplate");
            }
            return base.SelectTemplate(item, container);
        }
        
        DataTemplate GetTemplateResource(object container, string key)
        {
            // Any failure, including a resource that is not a DataTemplate or an unsupported
            // container, is caught and returns null, so the caller gets no template rather than an
            // exception.
            try
            {
                if (container is FrameworkElement)
                {
                    return (DataTemplate)((FrameworkElement)container).TryFindResource(key);
                }
                else if (container is FrameworkContentElement)
                {
                    return (DataTemplate)((FrameworkContentElement)container).TryFindResource(key);
                }
                throw new ArgumentException("container should be either FrameworkElement or FrameworkContentElement");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
